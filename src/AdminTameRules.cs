/*
 * Parses two comma-separated lists of prefab IDs into allow and deny sets, recording "*" in either
 * list as a flag. Allows then requires a non-Player, valid prefab ID that is not excluded and is
 * allowed by name or by the wildcard.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RenteNo;

/// <summary>
/// Administratively configured tame eligibility layered over native tame providers. An exclusion
/// always wins over an allowance, and "*" stands for every species in either list.
/// </summary>
internal sealed class AdminTameRules
{
    private readonly bool all;
    private readonly bool none;
    private readonly HashSet<string> allow = new(StringComparer.Ordinal);
    private readonly HashSet<string> deny = new(StringComparer.Ordinal);

    internal AdminTameRules(string allowed, string forbidden)
    {
        void Read(string text, HashSet<string> target)
        {
            // Null text or more than 32768 characters is rejected; blank items, as in
            // "Lox,,Troll", are skipped, and the 256 limit is checked after adding, so duplicates
            // count once.
            if (text == null || text.Length > 32768)
                throw new ArgumentException("Administrative tame list exceeds its limit");
            foreach (string value in text.Split(','))
            {
                string item = value.Trim();
                if (item.Length == 0) continue;
                if (item != "*" && !MountBridgeRules.Prefab(item))
                    throw new ArgumentException("Invalid administrative tame prefab ID");
                target.Add(item);
            }
            if (target.Count > 256)
                throw new ArgumentException("At most 256 administrative tame entries are supported");
        }

        Read(allowed, allow);
        Read(forbidden, deny);
        all = allow.Contains("*");
        none = deny.Contains("*");
    }
    internal bool Excludes(string species) => none || deny.Contains(species);
    internal bool Allows(string species) =>
        species != "Player" && MountBridgeRules.Prefab(species) && !Excludes(species) &&
        (all || allow.Contains(species));
}
