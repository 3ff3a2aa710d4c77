/*
 * Holds one mount placement layout: model offset, rotation and scale, seat offset and rotation,
 * anchors, a reference size and pack placement. It can be copied, compared, range-checked, sent in
 * a package, and loaded from or saved to per-species config. Write and Read carry only Enabled and
 * the five model and seat vectors, so the other fields come back at their defaults.
 */
using UnityEngine;

namespace RenteNo;

/// <summary>Plain value layout for the preset packet and panel state.</summary>
internal sealed class PlacementPreset
{
  internal string Style = "classic";
  internal bool Enabled;
  /// <summary>
  /// Scale starts at one so a fresh preset leaves the model at its own size. Position and Rotation
  /// start at zero.
  /// </summary>
  internal Vector3 Position, Rotation, Scale = Vector3.one;
  internal Vector3 Seat, SeatRotation;
  internal string Anchor = "";
  internal string SeatAnchor = "";
  /// <summary>
  /// Reference must stay at least .001 on each axis for Valid to pass.
  /// </summary>
  internal Vector3 Reference = Vector3.one;
  internal PackPlacement Packs = new PackPlacement();

  internal PlacementPreset Copy() => new PlacementPreset
  {
    Style = Style, Enabled = Enabled, Position = Position, Rotation = Rotation, Scale = Scale, Seat = Seat,
    SeatRotation = SeatRotation, Anchor = Anchor, SeatAnchor = SeatAnchor, Reference = Reference, Packs = Packs.Copy(),
  };

  /// <summary>
  /// Folds each rotation angle into -180..180 with Mathf.DeltaAngle, so 350 becomes -10 and 190
  /// becomes -170. It changes this instance and returns it, which lets calls chain.
  /// </summary>
  internal PlacementPreset Normalize()
  {
    Rotation = Wrapped(Rotation);
    SeatRotation = Wrapped(SeatRotation);
    return this;
  }

  /// <summary>Euler components are treated as cyclic angles, not Unity's [0,360] storage.</summary>
  private static Vector3 Wrapped(Vector3 v) => new Vector3(Mathf.DeltaAngle(0f, v.x), Mathf.DeltaAngle(0f, v.y), Mathf.DeltaAngle(0f, v.z));

  /// <summary>
  /// The vector comparisons use Unity's Vector3 equality, which allows a tiny tolerance. Strings
  /// are compared exactly, and pack placement is compared through its own Same.
  /// </summary>
  internal bool Same(PlacementPreset other) =>
    Style == other.Style && Enabled == other.Enabled && Position == other.Position && Rotation == other.Rotation &&
    Scale == other.Scale && Seat == other.Seat && SeatRotation == other.SeatRotation &&
    Anchor == other.Anchor && SeatAnchor == other.SeatAnchor && Reference == other.Reference && Packs.Same(other.Packs);

  /// <summary>
  /// Offsets must stay within ±20 and rotations within ±360 per axis, and every vector must be
  /// finite. Normalized rotations always fall inside this range.
  /// </summary>
  internal bool Valid() =>
    StyleIds.Valid(Style) && Vec(Position, 20f) && Vec(Seat, 20f) && Vec(Rotation, 360f) && Vec(SeatRotation, 360f) &&
    ScaleValid(Scale) && PresetRules.Anchor(Anchor) && PresetRules.Anchor(SeatAnchor) && Packs.Valid() &&
    Reference.x >= .001f && Reference.y >= .001f && Reference.z >= .001f && SaddleGeometry.Finite(Reference);

  internal static bool ScaleValid(Vector3 scale) => SaddleGeometry.Finite(scale) && scale.x >= .001f && scale.y >= .001f && scale.z >= .001f && scale.x <= 1000f && scale.y <= 1000f && scale.z <= 1000f;
  private static bool Vec(Vector3 v, float max) => MovementMath.Finite(v.x) && MovementMath.Finite(v.y) && MovementMath.Finite(v.z) && Mathf.Abs(v.x) <= max && Mathf.Abs(v.y) <= max && Mathf.Abs(v.z) <= max;

  /// <summary>
  /// The write order must match Read exactly, because the package is read back in sequence.
  /// </summary>
  internal void Write(ZPackage p)
  {
    p.Write(Enabled); p.Write(Position); p.Write(Rotation); p.Write(Scale); p.Write(Seat); p.Write(SeatRotation);
  }

  internal static PlacementPreset Read(ZPackage p) => new PlacementPreset
  {
    Enabled = p.ReadBool(), Position = p.ReadVector3(), Rotation = p.ReadVector3(), Scale = p.ReadVector3(), Seat = p.ReadVector3(), SeatRotation = p.ReadVector3(),
  };

  /// <summary>Read the species' calibrated placement from config. For Bjorn, legacy scale config (format below 2) is converted using the reference size.</summary>
  internal static PlacementPreset Config(string species, Vector3 reference)
  {
    var p = species == "Bjorn"
      ? new PlacementPreset { Enabled = Plugin.PlacementEnabled.Value, Position = Plugin.ModelPosition.Value, Rotation = Plugin.ModelRotation.Value, Scale = Plugin.ModelScale.Value, Seat = Plugin.SeatPosition.Value, SeatRotation = Plugin.SeatRotation.Value }
      : new PlacementPreset { Enabled = Plugin.LoxPlacement.Value, Position = Plugin.LoxModelPosition.Value, Rotation = Plugin.LoxModelRotation.Value, Scale = Plugin.LoxModelScale.Value, Seat = Plugin.LoxSeatPosition.Value, SeatRotation = Plugin.LoxSeatRotation.Value };
    // Older Bjorn scale values, stored with a format below 2, are turned into ratios of the
    // reference size. Any species other than "Bjorn" reads the Lox settings instead.
    if (species == "Bjorn" && Plugin.BjornScaleFormat.Value < 2) p.Scale = MountPlacement.Ratio(p.Scale, reference);
    return p.Normalize();
  }

  /// <summary>Persist the layout to the species' config.</summary>
  internal void SaveConfig(string species)
  {
    if (species == "Bjorn")
    {
      Plugin.ModelPosition.Value = Position; Plugin.ModelRotation.Value = Rotation; Plugin.ModelScale.Value = Scale;
      Plugin.SeatPosition.Value = Seat; Plugin.SeatRotation.Value = SeatRotation; Plugin.PlacementEnabled.Value = Enabled;
      // Marks the saved scale as the ratio format, so later Config calls skip the conversion.
      Plugin.BjornScaleFormat.Value = 2;
    }
    else
    {
      Plugin.LoxModelPosition.Value = Position; Plugin.LoxModelRotation.Value = Rotation; Plugin.LoxModelScale.Value = Scale;
      Plugin.LoxSeatPosition.Value = Seat; Plugin.LoxSeatRotation.Value = SeatRotation; Plugin.LoxPlacement.Value = Enabled;
    }
  }
}
