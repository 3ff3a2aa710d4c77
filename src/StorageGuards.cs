/*
 * Harmony patches that confine the game's inventory, container, saddle and death handling whenever
 * a saddlebag store (MountPackStorage, found through MountPacks.Active or on the animal) is
 * involved. Item additions and grid drops into or out of a pack inventory are refused unless the
 * store is editable, the item passes MountPackCodec.CanAdd, and it fits. Saddle use and removal
 * are routed through PackTransfers and the store's own Drop, and death drops the bags first. Hover
 * text, weight and tooltips are extended from pack data. MountPackRecovery writes a JSON journal
 * of a pair's saved data and later marks it with the ZDO that received it.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// One prefix serves both StackAll and TakeAll and tells them apart by __originalMethod.Name,
    /// replacing the vanilla behaviour only for pack containers.
    /// </summary>
    [HarmonyPatch]
    static class PackContainerNativeTransfers
    {
        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> Targets()
        {
            yield return AccessTools.Method(typeof(Container), nameof(Container.StackAll));
            yield return AccessTools.Method(typeof(Container), nameof(Container.TakeAll));
        }
        [HarmonyPrefix]
        static bool Prefix(Container __instance, MethodBase __originalMethod)
        {
            if (!(__instance is MountPackContainer c)) return true;
            // A missing or locked store still returns false, so the vanilla method is skipped and
            // nothing moves.
            if (!c.Storage || !c.Storage.CanEdit) return false;
            // StackAll tops up stacks in the pack from the player's inventory, while TakeAll moves
            // every item from the pack into the player's inventory; the final false keeps vanilla
            // from repeating the transfer.
            if (__originalMethod.Name == nameof(Container.StackAll)) c.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), false);
            else Player.m_localPlayer.GetInventory().MoveAll(c.GetInventory());
            return false;
        }
    }

    [HarmonyPatch]
    static class PackGuiValidity
    {
        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> Targets()
        {
            // These GUI methods are resolved by string name, so a renamed game method would give a
            // null target.
            foreach (string name in new[] { "UpdateContainer", "OnSelectedItem", "OnTakeAll", "OnStackAll" })
                yield return AccessTools.Method(typeof(InventoryGui), name);
        }
        /// <summary>
        /// Priority.First puts this check ahead of other prefixes, and a false from ValidGui skips
        /// the GUI method entirely.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Prefix(InventoryGui __instance) { return MountPacks.ValidGui(__instance); }
    }

    [HarmonyPatch]
    static class PackInventorySizeLimit
    {
        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> Targets()
        {
            yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) });
            yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) });
            yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });
        }
        /// <summary>
        /// Shared by the three AddItem overloads, each of which names its item parameter item,
        /// which is how Harmony binds it here.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            foreach (MountPackStorage p in MountPacks.Active)
                if (p && p.Inventory == __instance)
                {
                    // A locked store rejects every add, reporting false to the caller.
                    if (!p.CanEdit) { __result = false; return false; }
                    // An item already held by this inventory skips the size checks; a new one must
                    // pass the codec and fit with nothing replaced, otherwise the add is refused
                    // with a message.
                    if (!__instance.GetAllItems().Contains(item) && (!MountPackCodec.CanAdd(__instance, item) || !p.Fits(item, null))) { __result = false; MountPacks.Message("Objet trop volumineux ou sacoches de récupération imbriquées interdites.", "Item data too large, or nested recovery bags are not allowed."); return false; }
                }
            return true;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    static class PackGridPreflight
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            Inventory target = __instance.GetInventory();
            // Either side may be a pack; when neither is, vanilla runs unchanged.
            MountPackStorage from = Find(fromInventory), into = Find(target);
            if (!from && !into) return true;
            // The item already in the target slot, if any, is swapped back into the source
            // inventory, so both directions are checked.
            ItemDrop.ItemData replacement = target.GetItemAt(pos.x, pos.y);
            // Refused when either pack is locked, when a new item entering the target pack fails
            // the codec or does not fit once the replaced item leaves, or when the replaced item
            // going back into a source pack fails the same checks. Dragging a sword from the
            // player onto an axe in a pack checks only that the sword fits with the axe removed.
            if ((from && !from.CanEdit) || (into && !into.CanEdit) || (into && !target.GetAllItems().Contains(item) && (!MountPackCodec.CanAdd(target, item) || !into.Fits(item, replacement))) || (from && replacement != null && !fromInventory.GetAllItems().Contains(replacement) && (!MountPackCodec.CanAdd(fromInventory, replacement) || !from.Fits(replacement, item))))
            { __result = false; MountPacks.Message("Transfert indisponible ou objet trop volumineux.", "Transfer unavailable or item data too large."); return false; }
            return true;
        }
        /// <summary>
        /// Linear search by reference over the active stores; null means the inventory is not a
        /// pack.
        /// </summary>
        static MountPackStorage Find(Inventory inventory)
        {
            foreach (MountPackStorage p in MountPacks.Active) if (p && p.Inventory == inventory) return p;
            return null;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
    static class EquipMountPacks
    {
        [HarmonyPrefix]
        static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Tameable supplies its own Character; the saddle patch below passes the saddle's
            // character, so both reach the same handler.
            return PackTransfers.Use(__instance.GetComponent<Character>(), user, item, ref __result);
        }
    }

    [HarmonyPatch(typeof(Sadle), "UseItem")]
    static class EquipMountPacksFromSaddle
    {
        [HarmonyPrefix]
        static bool Prefix(Sadle __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            return PackTransfers.Use(__instance.GetCharacter(), user, item, ref __result);
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.DropSaddle))]
    static class KeepLoadedMountPacks
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Prefix(Tameable __instance, ref bool __result)
        {
            MountPackStorage st = __instance.GetComponent<MountPackStorage>();
            // Only the network owner of a living animal is blocked; dead animals take the OnDeath
            // path instead.
            if (st && st.View && st.View.IsValid() && st.View.IsOwner() && !__instance.GetComponent<Character>().IsDead() && st.BlocksSaddleRemoval())
            { __result = false; MountPacks.Message("Vider et fermer les sacoches avant de retirer la selle.", "Empty and close the saddlebags before removing the saddle."); return false; }
            return true;
        }

        [HarmonyPostfix]
        static void Postfix(Tameable __instance, bool __result)
        {
            MountPackStorage st = __instance.GetComponent<MountPackStorage>();
            // After vanilla has dropped the saddle, pairs are dropped while the store stays
            // equipped and Drop succeeds, capped at two attempts so a store that never clears
            // cannot loop.
            if (__result && st && !__instance.GetComponent<Character>().IsDead())
                for (int limit = 0; limit < 2 && st.Equipped && st.Drop(false); limit++) {}
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class RecoverMountPacks
    {
        /// <summary>
        /// A higher priority than First makes this run before other OnDeath prefixes, so the bags
        /// are dropped with the death flag while the animal is still intact.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First + 5)]
        static void Prefix(Character __instance)
        {
            MountPackStorage st = __instance.GetComponent<MountPackStorage>();
            if (st) st.Drop(true);
        }
    }

    [HarmonyPatch]
    static class MountPackHints
    {
        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> Targets()
        {
            yield return AccessTools.Method(typeof(Tameable), "GetHoverText");
            yield return AccessTools.Method(typeof(Sadle), "GetHoverText");
        }
        /// <summary>
        /// Priority.Last minus five runs after other postfixes, so the lines are appended to the
        /// final text.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last - 5)]
        static void Postfix(Component __instance, ref string __result)
        {
            Character c = __instance is Sadle saddle ? saddle.GetCharacter() : __instance.GetComponent<Character>();
            MountPackStorage st = c ? c.GetComponent<MountPackStorage>() : null;
            // Shown only for equipped bags within 10 units of the local player.
            if (!st || !st.Equipped || !Player.m_localPlayer || Vector3.Distance(Player.m_localPlayer.transform.position, c.transform.position) > 10f) return;
            string title = Texts.T("Sacoches", "Saddlebags");
            // Skips appending when the text already carries the title.
            if (__result.Contains(title)) return;
            // Produces, for example, "[E] Saddlebags · 2 pair(s)" followed by the item count
            // against LimitText when an inventory is open.
            __result += "\n[<color=yellow>" + MountPacks.KeyLabel(MountPacks.OpenKey.Value) + "</color>] " + title + " · " + st.PairCount + Texts.T(" paire(s)", " pair(s)");
            if (st.Inventory != null) __result += " (" + st.Inventory.NrOfItems() + " / " + st.LimitText + ")";
            __result += "\n[<color=yellow>" + MountPacks.KeyLabel(MountPacks.RemoveKey.Value) + "</color>] " + Texts.T("Retirer une paire vide", "Remove an empty pair");
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
    static class RecoveredPackWeight
    {
        [HarmonyPostfix]
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // The added weight is parsed with the invariant culture; "12.5" adds 12.5, while
            // malformed, non-finite, zero or negative values leave the weight unchanged.
            if (!MountPacks.IsItem(__instance) || !__instance.m_customData.TryGetValue("zf_pack_weight_v1", out string s) || !float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float added) || !MovementMath.Finite(added) || added <= 0f) return;
            __result += added;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(int) })]
    static class RecoveredPackTooltip
    {
        [HarmonyPostfix]
        static void Postfix(ItemDrop.ItemData __instance, ref string __result)
        {
            // The hint appears only on pack items that carry saved cargo data.
            if (MountPacks.IsItem(__instance) && __instance.m_customData.ContainsKey("zf_pack_cargo_v1")) __result += "\n" + Texts.T("Contenu conservé. Équiper sur un Bjorn, Lox, Asksvin ou Moose sellé pour rouvrir les sacoches.", "Contents retained. Equip on a saddled Bjorn, Lox, Asksvin or Moose to reopen the bags.");
        }
    }

    /// <summary>
    /// Serialized to JSON as one pair's recovery snapshot; nativeItems holds the pair's raw data in
    /// base64, and deliveredZdo stays empty until Delivered fills it.
    /// </summary>
    [Serializable]
    sealed class MountPackRecoveryRecord
    {
        public int format = 1, width, height, pair, equippedPairs;
        public long world;
        public string animal = "", species = "", timeUtc = "", nativeItems = "", bag = "", deliveredZdo = "";
        public Vector3 position;
        public float weight;
    }

    static class MountPackRecovery
    {
        /// <summary>
        /// Copies the pair's data, bag, weight and size from the animal's ZDO into a new file named
        /// by world ID and a fresh GUID, so each call writes its own journal. Returns the path, or
        /// an empty string after reporting through Fault when writing fails.
        /// </summary>
        internal static string Record(MountPackStorage storage, int pair = 0)
        {
            ZDO z = storage.View.GetZDO();
            MountPackRecoveryRecord r = new MountPackRecoveryRecord { world = ZNet.instance ? ZNet.instance.GetWorldUID() : 0L, animal = z.GetString("zf_mount_pack_animal_v1", ""), species = Utils.GetPrefabName(storage.gameObject), position = storage.transform.position, width = z.GetInt("zf_mount_pack_width_v1", 0), height = z.GetInt("zf_mount_pack_height_v1", 0), pair = pair, equippedPairs = storage.PairCount, weight = z.GetFloat(MountPackStorage.WeightKey(pair), 0), timeUtc = DateTime.UtcNow.ToString("O"), bag = z.GetString(MountPackStorage.BagKey(pair), ""), nativeItems = Convert.ToBase64String(z.GetByteArray(MountPackStorage.DataKey(pair), null) ?? Array.Empty<byte>()) };
            string file = Path.Combine(PresetLibrary.Folder, "storage-recovery", "death-" + r.world + "-" + Guid.NewGuid().ToString("N") + ".json");
            try { PresetLibrary.Write(file, PresetJson.ToJson(r, false)); return file; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Runtime.Serialization.SerializationException || e is FormatException || e is InvalidDataException) { storage.Fault("Cannot write death recovery journal: " + e.Message, false); return ""; }
        }

        /// <summary>
        /// Reads the journal back, records the delivering ZDO and rewrites it; an empty path from a
        /// failed Record returns at once, and I/O or parse failures are logged rather than thrown.
        /// </summary>
        internal static void Delivered(string file, string zdo)
        {
            if (file.Length == 0) return;
            try { MountPackRecoveryRecord r = PresetJson.FromJson<MountPackRecoveryRecord>(File.ReadAllText(file)); r.deliveredZdo = zdo; PresetLibrary.Write(file, PresetJson.ToJson(r, false)); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Runtime.Serialization.SerializationException || e is FormatException || e is InvalidDataException) { Plugin.Error("SADDLEBAG recovery item created; journal not marked delivered: " + file + " reason=" + e.Message); }
        }
    }
}
