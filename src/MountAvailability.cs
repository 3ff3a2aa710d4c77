/*
 * Reports which creature species can't be used as mounts, and why. Unavailable gathers candidate
 * names from the extra mount catalog, custom mounts, LetMeTameYou's custom tames and tameable
 * non-player prefabs without Growup in the scene. It keeps only well-formed names that the
 * registry doesn't allow and administrative taming doesn't already offer. Explain builds the
 * reasons for one species as newline-separated lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using LetMeTameYou;

namespace RenteNo;

internal static class SynchronizationAccess
{
    /// <summary>
    /// True on a host with a local player, or when Jotunn's synchronization reports the client as
    /// admin; false until configuration is ready.
    /// </summary>
    internal static bool Admin => Plugin.ConfigReady && ZNet.instance &&
        ((ZNet.instance.IsServer() && Player.m_localPlayer) || SynchronizationManager.Instance.PlayerIsAdmin);
}

internal static class MountAvailability
{
    internal static IEnumerable<string> Unavailable()
    {
        var names = new HashSet<string>(CreatureMapCatalog.AdditionalMounts, StringComparer.Ordinal);
        names.UnionWith(Setup.customMounts.Keys);
        names.UnionWith(LetMeTameYou.LetMeTameYou.customTamesList.Keys);
        if (ZNetScene.instance)
            foreach (UnityEngine.GameObject prefab in ZNetScene.instance.m_prefabs)
                if (prefab && prefab.GetComponent<Character>() && prefab.GetComponent<Tameable>() && !prefab.GetComponent<Growup>() && !prefab.GetComponent<Player>())
                    names.Add(prefab.name);
        HashSet<string> selectable = new HashSet<string>(AdministrativeTaming.Catalog(), StringComparer.Ordinal);
        // Ordinal sorting keeps the order independent of culture and of hash-set iteration.
        return names.Where(n => MountBridgeRules.Prefab(n) && !MountRegistry.Allowed(n) && !selectable.Contains(n)).OrderBy(n => n, StringComparer.Ordinal);
    }

    internal static string Explain(string species)
    {
        UnityEngine.GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(species) : null;
        if (!prefab || !prefab.GetComponent<Character>()) return Texts.T("Prefab de créature absent des mods chargés.", "Creature prefab is absent from loaded mods.");
        var missing = new List<string>();
        Tameable tameable = prefab.GetComponent<Tameable>();
        // These checks form an else-if chain, so at most one taming reason is reported: the first
        // that applies.
        if (!AdministrativeTaming.Permitted(species))
            missing.Add(Texts.T("Apprivoisement administratif interdit par la configuration du serveur.", "Administrative taming is forbidden by the server configuration."));
        else if (!AdministrativeTaming.Supported(prefab))
            missing.Add(Texts.T("Apprivoisement : initialisation de l’IA requise dans LetMeTameYou.", "Taming: this AI requires initialization through LetMeTameYou."));
        else if (!tameable)
            missing.Add(Texts.T("La commande tame peut apprivoiser cet individu. Pour l’apprivoisement par nourriture, configurer cette espèce dans LetMeTameYou.", "The tame command can tame this individual. Configure this species in LetMeTameYou for food-based taming."));
        // Riding counts as declared when the prefab has a saddle or the species is listed among
        // the custom mounts.
        if (!tameable || !tameable.m_saddle)
            if (!Setup.customMounts.ContainsKey(species)) missing.Add(Texts.T("Monte non déclarée : configurer la selle et l’attache dans MountUpRestored.", "Riding is not declared: configure a saddle and attachment in MountUpRestored."));
        if (!MountBridgeRules.Selected(MountRegistry.Allow.Value, species)) missing.Add(Texts.T("Monte exclue par Allowed mounted prefabs sur ce serveur.", "Riding is excluded by this server's Allowed mounted prefabs."));
        // The registry message appears only when no other reason was found, so an allowed species
        // with no problems yields an empty string.
        if (missing.Count == 0 && !MountRegistry.Allowed(species))
            missing.Add(Texts.T("Monture pas encore disponible dans le registre serveur : vérifier le squelette et les diagnostics MOUNT BRIDGE.", "Mount is not yet in the server registry: check its rig and MOUNT BRIDGE diagnostics."));
        return string.Join("\n", missing);
    }
}
