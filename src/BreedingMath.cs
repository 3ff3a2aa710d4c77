/*
 * Pure helpers for animal breeding: they pick a sex, decide who can carry or mate, and turn the
 * seconds left into a display string.
 */
namespace RenteNo;

internal static class BreedingMath {
  /// <summary>
  /// Pregnancy forces Female, and an existing Male or Female is kept; otherwise a mode of None
  /// gives Unknown, and the roll gives Male below 0.5 and Female from 0.5 up.
  /// </summary>
  internal static AnimalSex Assignment(AnimalSex old, bool pregnant, SexMode mode, double roll)
    => pregnant ? AnimalSex.Female
    : old is AnimalSex.Male or AnimalSex.Female ? old
    : mode == SexMode.None ? AnimalSex.Unknown
    : roll < 0.5 ? AnimalSex.Male : AnimalSex.Female;

  internal static bool CanCarry(SexMode mode, AnimalSex sex)
    => mode != SexMode.MaleFemale || sex == AnimalSex.Female;

  internal static bool Compatible(SexMode mode, AnimalSex a, AnimalSex b, bool distinct)
    => distinct && (mode != SexMode.MaleFemale || (a == AnimalSex.Female && b == AnimalSex.Male));

  internal static string Remaining(double seconds, bool french) {
    if (seconds <= 0) return french ? "Naissance imminente" : "Birth imminent";
    if (seconds < 60) return french ? "Moins d’une minute" : "Less than a minute";
    // Minutes round up, so 3661 seconds gives 62 minutes, shown as "1 h 02 min".
    int minutes = (int)System.Math.Ceiling(seconds / 60);
    return minutes < 60
      ? minutes + " min" : minutes / 60 + " h " + (minutes % 60).ToString("00") + " min";
  }
}
