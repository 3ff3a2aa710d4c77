/*
 * Applies a host-chosen identity to a spawned creature. It throws unless the options pass
 * validation for the species mode, prefab, level and pack limit and the creature's ZDO is obtained
 * as owner. It then stores any explicit sex and a trimmed, non-blank name, and refreshes
 * sex-dependent body and stats where supported.
 */
using System;

namespace RenteNo;

internal static class AdminSpawnIdentity
{
    internal static void Apply(Character animal, AdminCreatureOptions options)
    {
        var prefab = Utils.GetPrefabName(animal.gameObject);
        if (!options.Valid(AnimalSexState.SpeciesMode(prefab), prefab, animal.GetLevel(), MountAdministration.PackLimit(prefab))
            || !CreatureState.Owner(animal, out var zdo)) throw new InvalidOperationException("Invalid spawn identity or owner");
        if (options.sex != "Automatic") zdo.Set("zf_sex_v1", (int)(AnimalSex)Enum.Parse(typeof(AnimalSex), options.sex));
        AnimalSexState.Ensure(animal);
        if (options.name.Trim().Length > 0) { zdo.Set(ZDOVars.s_tamedName, options.name.Trim()); zdo.Set(ZDOVars.s_tamedNameAuthor, "host"); }
        if (SexBody.Supported(animal)) { SexBody.Bind(animal).Refresh(); SexStats.Refresh(animal); }
    }
}
