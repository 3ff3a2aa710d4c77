/*
 * Lists the primary and secondary attacks of every inventory item plus the unarmed weapon,
 * dropping repeats by a key built from item, animation and secondary flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteNo;

/// <summary>Collects the distinct weapon attacks a humanoid can perform.</summary>
internal static class WizardActions
{
    /// <summary>
    /// Uses the drop prefab's name when there is one, otherwise the shared name, so copies of one
    /// item share a key.
    /// </summary>
    internal static string Key(MountCapabilities.WeaponAttack attack)
    {
        return (attack.Weapon.m_dropPrefab ? Utils.GetPrefabName(attack.Weapon.m_dropPrefab) : attack.Weapon.m_shared.m_name)
            + "|" + attack.Animation + "|" + attack.Secondary;
    }

    internal static List<MountCapabilities.WeaponAttack> Attacks(Humanoid human)
    {
        List<MountCapabilities.WeaponAttack> attacks = new();
        if (!human || human.GetInventory() is null)
        {
            return attacks;
        }
        // The list is copied so the unarmed weapon can be appended last; null items and items
        // without shared data are skipped.
        List<ItemDrop.ItemData> items = human.GetInventory().GetAllItems().ToList();
        if (human.m_unarmedWeapon)
        {
            items.Add(human.m_unarmedWeapon.m_itemData);
        }
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (ItemDrop.ItemData item in items.Where(i => i?.m_shared != null))
        {
            foreach (bool secondary in new[] { false, true })
            {
                Attack attack = secondary ? item.m_shared.m_secondaryAttack : item.m_shared.m_attack;
                if (attack is null || string.IsNullOrEmpty(attack.m_attackAnimation))
                {
                    continue;
                }
                MountCapabilities.WeaponAttack weaponAttack = new(item, secondary, attack.m_attackAnimation);
                // Add returns false for a repeated key, so the first occurrence wins and order
                // follows the inventory, primary before secondary.
                if (seen.Add(Key(weaponAttack)))
                {
                    attacks.Add(weaponAttack);
                }
            }
        }
        return attacks;
    }
}
