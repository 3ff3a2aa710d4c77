/*
 * Builds the path of a player's personal preset file and loads that library. If only a legacy
 * profile file exists, its library is loaded and handed to the caller for writing under the
 * account path.
 */
namespace RenteNo{
using System;
using System.IO;
using System.Linq;

internal static class PersonalPresetStorage
{
  internal static string AccountFile(string persistentDataRoot, string platformKey)
  {
    // Exactly 64 hex digits are required, so the key cannot put separators or dots into the file
    // name.
    if (string.IsNullOrWhiteSpace(persistentDataRoot) || platformKey is null ||
       platformKey.Length != 64 ||
       !platformKey.All(Uri.IsHexDigit))
      throw new ArgumentException("A local game data root and hashed platform identity are required");
    return Path.Combine(persistentDataRoot, "RenteNo",
       "personal", platformKey + ".json");
  }

  internal static PersonalPresets Load(string accountFile,
    string legacyProfileFile, Action<string, string> persist, out bool inherited)
  {
    inherited = false;
    string source;
    // The account file wins when both files exist; when neither exists, null is returned rather
    // than an empty library.
    if (File.Exists(accountFile))
      source = accountFile;
    else if (File.Exists(legacyProfileFile))
    {
      source = legacyProfileFile;
      inherited = true;
    }
    else return null;

    var personal = PresetJson.FromJson<PersonalPresets>(File.ReadAllText(source));
    if (!PresetRules.Valid(personal))
      throw new InvalidDataException("Invalid personal library; source file retained");
    // A legacy library is written to the account file through persist only after it validates;
    // this method does not touch the legacy file, and inherited tells the caller the data came
    // from it.
    if (inherited) persist(accountFile, PresetJson.ToJson(personal, true));
    return personal;
  }
}
}
