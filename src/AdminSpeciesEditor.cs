/*
 * Reads one species' settings out of three saved host settings (sex overrides, natural food and
 * species activities) and applies an admin edit to them. Save compares its previous snapshot with
 * a fresh Read and refuses if they differ. It then rebuilds only the setting strings whose facet
 * changed and passes all three to MountAdministration.SaveServerSettings in one call. The caller
 * must set previous to the values read when the edit began, and replacement to the complete
 * desired state rather than just the changed fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using BepInEx.Configuration;

namespace RenteNo;

/// <summary>
/// One species' complete sex, food, breeding, riding and saddlebag setting. Reads concrete values
/// from the saved host settings; an absent entry becomes Inherit, no food rule, null or zero.
/// </summary>
[DataContract]
internal sealed class SpeciesChoices
{
    [DataMember(IsRequired = true)]
    public string sex = "Inherit";
    [DataMember]
    public NaturalFoodRule food;
    [DataMember]
    public bool? breeding;
    [DataMember]
    public bool? riding;
    [DataMember]
    public int spawnPairs;

    /// <summary>
    /// Food rules are compared through NaturalFoodRule.Same when this side has one; a null food
    /// equals only another null food.
    /// </summary>
    internal bool Same(SpeciesChoices other) =>
        sex == other.sex && breeding == other.breeding && riding == other.riding &&
        spawnPairs == other.spawnPairs &&
        (food is null ? other.food is null : food.Same(other.food));

    /// <summary>
    /// Each call parses the current setting strings again, so the result reflects whatever was
    /// saved last. A species absent from the activity rules reads with null breeding and riding and
    /// 0 spawn pairs.
    /// </summary>
    internal static SpeciesChoices Read(string species)
    {
        Dictionary<string, SexMode> sex = SpeciesSexRules.Parse(AnimalSexState.SpeciesOverrides.Value);
        NaturalFoodRules.Parse(NaturalFoodSettings.Saved.Value).TryGetValue(species, out NaturalFoodRule food);
        SpeciesActivityRules.Parse(SpeciesActivitySettings.Saved.Value).TryGetValue(species,
            out SpeciesActivities activities);
        return new SpeciesChoices
        {
            sex = sex.TryGetValue(species, out SexMode mode) ? mode.ToString() : "Inherit",
            food = food,
            breeding = activities?.breeding,
            riding = activities?.riding,
            spawnPairs = activities?.spawnPairs ?? 0
        };
    }
}

/// <summary>
/// Admin edit of one species: only the facets that differ are rewritten, and the three host
/// settings are saved together.
/// </summary>
[DataContract]
internal sealed class AdminSpeciesEdit
{
    [DataMember(IsRequired = true)]
    public SpeciesChoices previous;
    [DataMember(IsRequired = true)]
    public SpeciesChoices replacement;

    /// <summary>
    /// Host settings bound to one target species (dialogs may run concurrently; another
    /// administrator's just-saved change must refuse, never overwrite).
    /// </summary>
    internal void Save(string species)
    {
        if (previous is null || replacement is null || !AdministrativeTaming.Permitted(species))
            throw new ArgumentException("Species excluded or unsupported.");
        SpeciesChoices value = replacement;
        // If another administrator saved riding = true after this dialog read riding = null, the
        // fresh read no longer matches previous, and the save throws before anything is written.
        if (!previous.Same(SpeciesChoices.Read(species)))
            throw new InvalidOperationException("Another administrator changed this setting. Reopen the species editor.");

        var sex = SpeciesSexRules.Parse(AnimalSexState.SpeciesOverrides.Value);
        // The sex map is rewritten only when the text changed: "Inherit" deletes the species'
        // entry, and only the three listed names are parsed into SexMode.
        if (value.sex != previous.sex)
        {
            if (species == "Deer") throw new InvalidOperationException("Deer sex follows stars.");
            if (value.sex == "Inherit") sex.Remove(species);
            else if (new[] { "Disabled", "MaleFemale", "Hermaphrodite" }.Contains(value.sex))
                sex[species] = (SexMode)Enum.Parse(typeof(SexMode), value.sex);
            else throw new ArgumentException("Invalid species sex rule");
        }
        // An unchanged sex choice keeps the stored string as it is instead of serializing the
        // parsed map again.
        string overrides = value.sex == previous.sex
            ? AnimalSexState.SpeciesOverrides.Value
            : PresetJson.ToJson(sex.ToDictionary(pair => pair.Key, pair => pair.Value.ToString()), false);

        string food = NaturalFoodSettings.Saved.Value;
        // Food rules are compared by their serialized JSON, so two rule objects with equal content
        // count as unchanged.
        if (PresetJson.ToJson(previous.food, false) != PresetJson.ToJson(value.food, false))
        {
            food = NaturalFoodSettings.Edited(species, new NaturalFoodEdit
            {
                previous = previous.food,
                replacement = value.food
            });
        }
        string activities = SpeciesActivitySettings.Saved.Value;
        // Each activity edit receives the string produced by the one before it, so breeding and
        // riding changes in the same save both survive; the bool argument is false for breeding
        // and true for riding.
        if (previous.breeding != value.breeding)
            activities = SpeciesActivitySettings.Edited(activities, species, false,
                new SpeciesActivityEdit { previous = previous.breeding, replacement = value.breeding });
        if (previous.riding != value.riding)
            activities = SpeciesActivitySettings.Edited(activities, species, true,
                new SpeciesActivityEdit { previous = previous.riding, replacement = value.riding });
        // Saddlebag pairs are limited to 0..2 and to the species' pack limit, and none may be set
        // while riding is explicitly disabled.
        if (previous.spawnPairs != value.spawnPairs)
        {
            // The riding test uses the new value: riding == null allows pairs, but riding == false
            // with spawnPairs = 1 throws, and spawnPairs = 2 throws for a species whose PackLimit
            // is 1.
            if (value.spawnPairs < 0 || value.spawnPairs > 2 ||
                (value.spawnPairs > 0 && (value.riding == false ||
                 value.spawnPairs > MountAdministration.PackLimit(species))))
                throw new ArgumentException("Test saddlebag count exceeds this species' capacity.");
            var all = SpeciesActivityRules.Parse(activities);
            if (!all.TryGetValue(species, out SpeciesActivities current)) current = new SpeciesActivities();
            current.spawnPairs = value.spawnPairs;
            // An entry with no pairs, no explicit riding or breeding and no keepYoung is removed
            // rather than stored empty.
            if (current.spawnPairs > 0 || current.riding.HasValue || current.breeding.HasValue ||
                current.keepYoung) all[species] = current; else all.Remove(species);
            activities = PresetJson.ToJson(all, false);
            SpeciesActivityRules.Parse(activities);
        }

        MountAdministration.SaveServerSettings(
            (AnimalSexState.SpeciesOverrides, overrides),
            (NaturalFoodSettings.Saved, food),
            (SpeciesActivitySettings.Saved, activities));
    }
}
