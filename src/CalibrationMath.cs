/*
 * Parses, formats and maps calibration factors onto a logarithmic slider. NumericDraft holds the
 * text of one numeric field through begin, edit, commit or cancel.
 */
namespace RenteNo;

internal static class CalibrationMath {
  internal const double MinimumFactor = 0.001;
  internal const double MaximumFactor = 1000.0;

  internal static bool Parse(string text, double min, double max, out double value) {
    value = 0;
    string trimmed = text.Trim();
    // Text with both separators is ambiguous and is rejected. A lone comma is read as the decimal
    // point, so "1,5" gives 1.5.
    if (trimmed.Contains(",") && trimmed.Contains(".")) return false;
    return double.TryParse(trimmed.Replace(',', '.'), System.Globalization.NumberStyles.Float,
      System.Globalization.CultureInfo.InvariantCulture, out value) &&
      MovementMath.Finite(value) && value >= min && value <= max;
  }

  internal static string Format(double value)
    => ((float)value).ToString("G9", System.Globalization.CultureInfo.InvariantCulture);

  /// <summary>
  /// The scale is logarithmic from 0.001 to 1000: a factor of 1 maps to 0.5, and each tenfold step
  /// moves the slider by one sixth.
  /// </summary>
  internal static double Slider(double factor)
    => (System.Math.Log(factor) - System.Math.Log(MinimumFactor)) /
      System.Math.Log(MaximumFactor / MinimumFactor);

  internal static double Factor(double slider)
    => System.Math.Exp(System.Math.Log(MinimumFactor) +
      slider * System.Math.Log(MaximumFactor / MinimumFactor));

  internal static double Relative(double absolute, double reference) => absolute / reference;
  internal static double Scaled(double reference, double factor) => reference * factor;

  internal static string Status(string name, string status)
    => name + " (" + status.Trim() + ")";
}

internal sealed class NumericDraft {
  internal string Text;
  internal bool Editing, Dirty, Invalid;
  double original;
  internal NumericDraft(double value) {
    this.original = value;
    Text = CalibrationMath.Format(value);
  }
  internal void Begin(double value) {
    // An unsaved edit survives a new Begin; only a clean draft picks up the new value.
    if (!Dirty) Reset(value);
    original = value;
    Editing = true;
  }
  internal void Edit(string text) {
    Text = text;
    Dirty = true;
    Invalid = false;
  }
  internal void Reset(double value) {
    original = value;
    Text = CalibrationMath.Format(value);
    Editing = Dirty = Invalid = false;
  }
  internal void Cancel(double value) => Reset(value);
  internal bool Commit(double min, double max, out double value) {
    // A failed parse keeps the typed text and the editing state and only sets Invalid, which the
    // next Edit clears.
    if (!CalibrationMath.Parse(Text, min, max, out value)) {
      Invalid = true;
      return false;
    }
    Reset(value);
    return true;
  }
}
