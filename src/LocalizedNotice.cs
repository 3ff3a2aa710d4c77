/*
 * Carries a bilingual message across processes as a prefixed JSON string, so each receiver can
 * resolve it in its own language. Encode turns the arguments into strings and serializes both
 * texts with the prefix. Resolve returns unprefixed text unchanged; otherwise it deserializes,
 * picks the format string for the target language through the catalogue and fills in the
 * arguments.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace RenteNo
{
    // Host-neutral wrapper for text whose bilingual parts cross process boundaries.
    [Serializable]
    internal sealed class LocalizedNotice
    {
        /// <summary>
        /// Marker that Resolve looks for with an ordinal comparison.
        /// </summary>
        internal const string Prefix = "ZF_TEXT052:";
        public string english = "", french = "";
        public string[] arguments = Array.Empty<string>();
        public bool localizeError;

        internal static string Encode(string french, string english, params object[] arguments)
        {
            // Arguments are turned into strings in the sender's current culture, so numbers are
            // formatted before they are sent. A null result becomes an empty string.
            string[] encoded = Array.ConvertAll(arguments,
                a => Convert.ToString(a, CultureInfo.CurrentCulture) ?? "");
            return Prefix + PresetJson.ToJson(new LocalizedNotice { english = english,
                french = french, arguments = encoded }, false);
        }

        internal static string Resolve(string value, TranslationCatalog catalog, string language)
        {
            if (!value.StartsWith(Prefix, StringComparison.Ordinal)) return value;
            try
            {
                LocalizedNotice notice = PresetJson.FromJson<LocalizedNotice>(value.Substring(Prefix.Length));
                // Missing fields or more than 16 arguments leave the raw text as it is.
                if (notice == null || notice.english == null || notice.french == null ||
                    notice.arguments == null || notice.arguments.Length > 16) return value;
                // When the flag is set and there is exactly one argument, that argument is itself
                // looked up in the catalogue.
                if (notice.localizeError && notice.arguments.Length == 1)
                    notice.arguments[0] = catalog.Get(language, notice.arguments[0]);
                return string.Format(CultureInfo.CurrentCulture,
                    catalog.Pair(language, notice.french, notice.english), notice.arguments);
            }
            catch (FormatException) { return value; }
            catch (SerializationException) { return value; }
        }
    }
}
