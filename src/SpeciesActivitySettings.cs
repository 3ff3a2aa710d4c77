/*
 * Keeps the administrator's per-species breeding and riding overrides. A config entry stores them
 * as JSON, StartupRules validates that text at startup, and Activate parses JSON into the active
 * table that Breeding, Riding and TryGet read. Save checks an edit against the species prefab and
 * the exclusions, then writes the merged JSON back through the server setting. An exclusion turns
 * an enabled override into inherit for breeding and into refusal for riding.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RenteNo;

internal static class SpeciesActivitySettings
{
    internal static ConfigEntry<string> Saved;
    private static Dictionary<string, SpeciesActivities> active = new();
    internal static IEnumerable<KeyValuePair<string, SpeciesActivities>> Entries => active;
    internal static bool HasRules => active.Count != 0;
    internal static bool TryGet(string species, out SpeciesActivities rule) =>
        active.TryGetValue(species, out rule);

    internal static void Configure(ConfigFile config)
    {
        // The default "{}" means no species has an override.
        Saved = config.Bind(
            "Server Rules", "Species breeding and riding overrides", "{}",
            new ConfigDescription(
                "Per-species choices saved by the Shift + F9 administrator menu and applied to " +
                "the running world. Missing fields inherit the current server rules. Explicit " +
                "exclusions have priority.",
                null, new ConfigurationManagerAttributes
                { IsAdminOnly = true }));
    }

    internal static string StartupRules()
    {
        // The parse here only validates; on failure the error is logged and an empty object is
        // used, so startup continues without overrides.
        try { SpeciesActivityRules.Parse(Saved.Value); return Saved.Value; }
        catch (Exception e)
        {
            Plugin.Error("Invalid species permissions: " + e.Message);
            return "{}";
        }
    }

    /// <summary>
    /// The whole table is replaced, and if Parse throws, the previous table stays active.
    /// </summary>
    internal static void Activate(string json) =>
        active = SpeciesActivityRules.Parse(json);

    internal static bool? Breeding(string species)
    {
        if (!active.TryGetValue(species, out SpeciesActivities rule)) return null;
        // Null means inherit the server rule; an enabled breeding override on a species excluded
        // from the food override becomes null, while a disabling override stays false.
        return rule.breeding == true && AdministrativeTaming.ExcludesFoodOverride(species)
            ? null
            : rule.breeding;
    }

    internal static bool? Riding(string species)
    {
        if (!active.TryGetValue(species, out SpeciesActivities rule)) return null;
        // Unlike breeding, an enabled riding override that meets any exclusion becomes an explicit
        // false rather than null.
        return rule.riding == true && (AdministrativeTaming.ExcludesFoodOverride(species) ||
                MountUpSetup.Removed(species) || AutomaticSaddles.PostureDisabled(species))
            ? false : rule.riding;
    }

    internal static void Save(string species, bool riding, string data)
    {
        // Data that does not parse into an edit is rejected before anything is written.
        SpeciesActivityEdit edit = PresetJson.FromJson<SpeciesActivityEdit>(data) ??
            throw new ArgumentException("Invalid species permissions.");
        MountAdministration.SaveServerSetting(Saved, Edited(Saved.Value, species, riding, edit));
    }

    internal static string Edited(string json, string species, bool riding, SpeciesActivityEdit edit)
    {
        // This needs ZNetScene.instance; the prefab may be null for an unknown species.
        GameObject prefab = ZNetScene.instance.GetPrefab(species);
        // Any set replacement, true or false, requires an eligible, permitted species.
        if (edit.replacement.HasValue &&
            (!NaturalFoodSettings.Eligible(prefab) || !AdministrativeTaming.Permitted(species)))
            throw new InvalidOperationException("Species excluded or unsupported.");
        if (riding && edit.replacement == true && (MountRegistry.ForbiddenSpecies(species) ||
                MountUpSetup.Removed(species) || AutomaticSaddles.PostureDisabled(species)))
            throw new InvalidOperationException("An explicit server exclusion forbids riding this species.");
        if (riding && edit.replacement == true && !AutomaticSaddles.CanEquip(prefab))
            throw new InvalidOperationException("No compatible saddle attachment is available for this creature.");
        Procreation procreation = prefab ? prefab.GetComponent<Procreation>() : null;
        // A breeding edit also clears breeding data for species whose prefab has no Procreation or
        // no offspring.
        bool clearBreeding = !riding && (!procreation || !procreation.m_offspring);
        return SpeciesActivityRules.Edit(json, species, riding, edit, clearBreeding);
    }
}
