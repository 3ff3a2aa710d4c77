/*
 * Checks the plugin's own calculations without driving the game UI. It covers the logarithmic
 * mapping between calibration factors and slider positions, strict parsing and formatting of typed
 * numbers, and a text draft that keeps rejected input. It also covers placement presets: angle
 * wrapping, bounds, the binary round trip, and the per-axis scale ratio.
 */
using UnityEngine;
using Xunit;

namespace RenteNo.Tests;

/// <summary>The plugin's own engine-side rules: calibration numbers, placement maths.</summary>
public class EngineRulesTests
{
    [Fact]
    public void CalibrationSlidersAreLogarithmicAndTypedNumbersAreStrict()
    {
        // The three points show a logarithmic scale centred on 1: a factor of 0.001 sits at the
        // slider's start, 1 at its middle and 1000 at its end.
        Assert.Equal(0, CalibrationMath.Slider(0.001), 9);
        Assert.Equal(0.5, CalibrationMath.Slider(1), 9);
        Assert.Equal(1, CalibrationMath.Slider(1000), 9);
        // Factor inverts Slider, so 0.025 survives the round trip to nine decimals.
        Assert.Equal(0.025, CalibrationMath.Factor(CalibrationMath.Slider(0.025)), 9);
        // Surrounding spaces are trimmed and a lone comma is taken as the decimal separator, so "
        // 1,5 " reads as 1.5.
        Assert.True(CalibrationMath.Parse(" 1,5 ", 0, 10, out double comma));
        Assert.Equal(1.5, comma);
        // Mixing a comma with a point is rejected, as is a value above the maximum (11 > 10) and
        // NaN even with the widest possible range.
        Assert.False(CalibrationMath.Parse("1,5.0", 0, 10, out _));
        Assert.False(CalibrationMath.Parse("11", 0, 10, out _));
        Assert.False(CalibrationMath.Parse("NaN", double.MinValue, double.MaxValue, out _));
        Assert.True(CalibrationMath.Parse(CalibrationMath.Format(0.1), 0, 1, out double back));
        Assert.Equal(0.1f, (float)back);
        // A failed commit must keep the user's text and flag the draft invalid and dirty rather
        // than resetting it to the previous value 2.
        var draft = new NumericDraft(2);
        draft.Edit("abc");
        Assert.False(draft.Commit(0, 10, out _));
        Assert.True(draft.Invalid && draft.Dirty && draft.Text == "abc");
        draft.Edit("2,5");
        Assert.True(draft.Commit(0, 10, out double committed));
        // A successful commit rewrites the text in point form ("2,5" becomes "2.5") and clears
        // both flags.
        Assert.True(committed == 2.5 && draft.Text == "2.5" && !draft.Dirty && !draft.Invalid);
    }

    [Fact]
    public void PlacementPresetsWrapAnglesStayInBoundsAndTravelIntact()
    {
        // Normalize wraps each angle: 350 becomes -10 and -370 becomes -10, while 180 is kept as
        // it is.
        var preset = new PlacementPreset { Enabled = true, Position = new Vector3(0.1f, 1.2f, -0.3f), Rotation = new Vector3(350f, -370f, 180f), Scale = Vector3.one * 0.93f, Seat = new Vector3(0f, 0.4f, 0.1f) }.Normalize();
        Assert.Equal(new Vector3(-10f, -10f, 180f), preset.Rotation);
        Assert.True(preset.Valid());
        // A height of 21 is outside the accepted position bounds; a zero scale component or one of
        // 1001 is also refused.
        Assert.False(new PlacementPreset { Position = new Vector3(0f, 21f, 0f) }.Valid());
        Assert.False(PlacementPreset.ScaleValid(new Vector3(1f, 0f, 1f)));
        Assert.False(PlacementPreset.ScaleValid(Vector3.one * 1001f));
        var package = new ZPackage();
        preset.Write(package);
        // The preset is written into one ZPackage and read back from a second one built on its
        // bytes, so the comparison covers the whole serialised form.
        var read = PlacementPreset.Read(new ZPackage(package.GetArray()));
        Assert.True(read.Same(preset));
        // Ratio divides per axis: 2/1, 3/2 and 4/8 give (2, 1.5, 0.5).
        Assert.Equal(new Vector3(2f, 1.5f, 0.5f), MountPlacement.Ratio(new Vector3(2f, 3f, 4f), new Vector3(1f, 2f, 8f)));
    }
}
