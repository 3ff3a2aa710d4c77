/*
 * Packs a French/English message pair and its arguments into a prefixed JSON string that can
 * travel as plain text and be rendered later in the reader's language. Resolve passes through any
 * string without the prefix, and returns the raw string when the payload is malformed or does not
 * format.
 */
using System;
using System.Globalization;

namespace RenteNo;

[Serializable]
internal sealed class LocalizedNotice
{
    internal const string Prefix = "ZF_TEXT052:";
    public string english = "";
    public string french = "";
    public string[] arguments = Array.Empty<string>();
    public bool localizeError;

    internal static string Encode(string french, string english,
        params object[] arguments)
    {
        // Arguments are turned into text with the sender's culture here, so numbers arrive already
        // formatted; a null argument becomes an empty string.
        string[] parameters = Array.ConvertAll(
            arguments, a => Convert.ToString(
                a, CultureInfo.CurrentCulture) ?? "");
        return Prefix + PresetJson.ToJson(new LocalizedNotice
        {
            english = english,
            french = french,
            arguments = parameters
        }, false);
    }

    internal static string Resolve(string value, TranslationCatalog catalog,
        string language)
    {
        if (!value.StartsWith(Prefix, StringComparison.Ordinal)) return value;
        try
        {
            var notice = PresetJson.FromJson<LocalizedNotice>(
                value.Substring(Prefix.Length));
            // Payloads with null fields or more than 16 arguments are shown raw.
            if (notice == null || notice.english == null ||
                notice.french == null || notice.arguments == null ||
                notice.arguments.Length > 16) return value;
            // Localize the diagnostic token only for display.
            if (notice.localizeError && notice.arguments.Length == 1)
                notice.arguments[0] = catalog.Get(language, notice.arguments[0]);
            // If the chosen template uses a placeholder index beyond the arguments, string.Format
            // throws FormatException and the raw string is returned instead.
            return string.Format(CultureInfo.CurrentCulture,
                catalog.Pair(
                    language, notice.french, notice.english),
                notice.arguments);
        }
        catch (FormatException) {}
        catch (System.Runtime.Serialization.SerializationException) {}
        return value;
    }
}
