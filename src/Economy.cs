/*
 * Holds serializable mount data and the checks that bound it. A registry snapshot contains species
 * records, and each record owns a storage capacity. Pack placements describe where packs sit. Each
 * record's Valid method range-checks its fields, and a snapshot is valid only when all its species
 * are valid and their prefab names are unique. MountBridgeRules collects small predicates over
 * names, scopes, keys, levels and despawning.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenteNo;

[System.Serializable]
internal sealed class StorageCapacity
{
    public int slots = 6;
    public int columns = 3;
    public int pairs = 1;
    public float weight;
    /// <summary>
    /// Ceiling division: 7 slots in 3 columns gives (7 + 2) / 3 = 3 rows.
    /// </summary>
    internal int Rows => (slots + columns - 1) / columns;
    /// <summary>
    /// Rows may not exceed 6, so 48 slots need 8 columns, while 13 slots in 2 columns (7 rows) are
    /// rejected.
    /// </summary>
    internal bool Valid() => slots >= 1 && slots <= 48 && columns >= 2 && columns <= 8 && Rows <= 6 &&
                             pairs >= 1 && pairs <= 2 && MovementMath.Finite(weight) && weight >= 0 && weight <= 1000000;
    internal StorageCapacity Copy() => new StorageCapacity { slots = slots, columns = columns, pairs = pairs, weight = weight };
    /// <summary>
    /// Outgoing moves are never refused. For incoming ones, both limits scale with equippedPairs,
    /// not the pairs field: 6 slots with 2 pairs allow 12 stacks, and a weight of 100 allows up to
    /// 200.001, where the margin absorbs float rounding. A weight of 0 means no weight limit.
    /// </summary>
    internal bool Accept(int stacks, float totalWeight, int equippedPairs, bool incoming)
    {
        return !incoming || (stacks <= slots * equippedPairs && (weight == 0 || totalWeight <= weight * equippedPairs + .001f));
    }
}

[System.Serializable]
internal sealed class MountSpeciesRecord
{
    public string prefab = "";
    public string name = "";
    public string dependency = "";
    public bool tameable;
    public bool breeding;
    public bool riding;
    public string attachment = "";
    public string levelSource = "administrative fallback";
    public int levelCap = 3;
    public bool saddles;
    public bool storage;
    public bool automatic;
    public bool controls;
    public StorageCapacity capacity = new StorageCapacity();
    public float[] reference = { 1, 1, 1 };
    /// <summary>
    /// Saddles or storage are valid only on a species that can be ridden, since &amp;&amp; binds
    /// tighter than || in the last clause.
    /// </summary>
    internal bool Valid() => levelCap >= 1 && levelCap <= 1000 && levelSource != null && levelSource.Length <= 256 &&
                             MountBridgeRules.Prefab(prefab) && name != null && name.Length <= 256 && dependency != null && dependency.Length <= 256 &&
                             PresetRules.Anchor(attachment) && PresetRules.Vector(reference, .001, 10000) &&
                             capacity != null && capacity.Valid() && (!saddles && !storage || riding);
}

[System.Serializable]
internal sealed class MountRegistrySnapshot
{
    public int format = 1;
    public int revision;
    public string scope = "";
    public List<MountSpeciesRecord> species = new List<MountSpeciesRecord>();
    /// <summary>
    /// Duplicates are found with case-sensitive string equality, so two records for one prefab
    /// invalidate the whole snapshot.
    /// </summary>
    internal bool Valid() => format == 1 && revision >= 0 && MountBridgeRules.Scope(scope) && species != null && species.Count <= 256 &&
                              species.All(s => s != null && s.Valid()) && species.Select(s => s.prefab).Distinct().Count() == species.Count;
}

[System.Serializable]
internal sealed class PackPlacement
{
    public bool enabled;
    public string anchor = "";
    public float[] position = new float[3];
    public float[] rotation = new float[3];
    public float[] scale = { 1, 1, 1 };
    public float spacing;
    internal bool Valid() => PresetRules.Anchor(anchor) && PresetRules.Vector(position, -20, 20) &&
                             PresetRules.Vector(rotation, -360, 360) && PresetRules.Vector(scale, .01, 100) && MovementMath.Finite(spacing) && spacing >= -10 && spacing <= 10;
    internal bool Same(PackPlacement p) => p != null && enabled == p.enabled && anchor == p.anchor && spacing == p.spacing &&
        position.SequenceEqual(p.position) && rotation.SequenceEqual(p.rotation) && scale.SequenceEqual(p.scale);
    internal PackPlacement Copy() => new PackPlacement
    {
        enabled = enabled, anchor = anchor, position = (float[])position.Clone(), rotation = (float[])rotation.Clone(),
        scale = (float[])scale.Clone(), spacing = spacing
    };
}

internal static class MountBridgeRules
{
    /// <summary>
    /// Rejecting '/' and ':' keeps a prefab from breaking the '/'-separated keys and ':'-separated
    /// scopes below.
    /// </summary>
    internal static bool Prefab(string value) => value != null && value.Length > 0 && value.Length <= 128 && value.Trim() == value &&
        !value.Any(c => char.IsControl(c) || "/\\:|".Contains(c));
    internal static bool Scope(string value)
    {
        // Needs exactly one colon, with a 32-digit hexadecimal GUID without hyphens before it and
        // a non-zero 64-bit world number after it; a world part of 0 fails.
        return value != null && value.Length <= 128 && value.Split(':').Length == 2 &&
               System.Guid.TryParseExact(value.Split(':')[0], "N", out _) && long.TryParse(value.Split(':')[1], out long world) && world != 0;
    }
    internal static bool Detect(bool selected, bool loaded, bool juvenile, bool native, bool declared, bool monster) =>
        selected && loaded && !juvenile && (native || (declared && monster));
    internal static bool Selected(string list, string prefab) => list == "*" || (list ?? "").Split(',')
        .Select(s => s.Trim()).Contains(prefab, System.StringComparer.Ordinal);
    internal static string Key(string scope, string species, string style) => scope + "/" + species + "/" + style;
    internal static bool ScopedKey(string key)
    {
        string[] parts = (key ?? "").Split('/');
        // Inverts Key. Neither a valid scope nor a valid prefab can contain '/', so a well-formed
        // key splits into exactly three parts.
        return parts.Length == 3 && Scope(parts[0]) && Prefab(parts[1]) && StyleIds.Supports(parts[1], parts[2]);
    }
    internal static bool Shortcut(bool down, bool shift, bool admin, bool input) => down && shift && admin && input;
    /// <summary>
    /// Clamps into 1..cap and treats a cap below 1 as 1: requested 5 with cap 3 gives 3, and
    /// requested 0 gives 1.
    /// </summary>
    internal static int Level(int requested, int cap) => System.Math.Max(1, System.Math.Min(System.Math.Max(1, cap), requested));
    internal static bool CanDespawn(bool marked, bool occupied, bool realItems) => marked && !occupied && !realItems;
}
