/*
 * Stores saddlebag inventories in the game's native inventory byte format, checks them strictly
 * before loading, and sends Container calls for MountPackContainer to its Storage component
 * through Harmony prefixes. Read parses each item record itself, checking the prefab, stack,
 * quality, durability and slot. It then loads the bytes natively and requires the re-saved bytes
 * to match the input, so data the native loader would drop or change is rejected. Combine stacks
 * two pack halves vertically into one inventory and Slice splits them back; both end with a Save
 * then Read round trip. Pack and Unpack wrap raw bytes with a magic int, schema 1 and the
 * dimensions as base64, while Unit and ReadUnit carry one single-count item.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RenteNo
{
    internal static class MountPackCodec
    {
        /// <summary>
        /// MaxBytes caps freshly saved inventories; MaxPacket caps incoming byte arrays and base64
        /// text lengths.
        /// </summary>
        internal const int MaxBytes = 98304;
        internal const int MaxPacket = 262144;
        internal const string Cargo = "zf_pack_cargo_v1";
        internal const string CargoWeight = "zf_pack_weight_v1";
        internal const string Ticket = "zf_pack_ticket_v1";
        private const int Magic = 0x5A465047;
        // Apply this exact executable build's native 109/110 writer before
        // comparing its canonical bytes with the submitted inventory.
        private static int NativeFormat
        {
            // An empty 2×1 inventory is saved and its leading int, the version tag this build
            // writes, is read back. The probe runs again on every access.
            get
            {
                var p = new ZPackage();
                new Inventory("format probe", null, 2, 1).Save(p);
                p.SetPos(0);
                return p.ReadInt();
            }
        }

        // A vertical front/rear pair stacks but never exceeds a valid pack side.
        internal static bool Dimensions(int width, int height, int pairs = 1)
            => pairs >= 1 && pairs <= 2 && width >= 2 && width <= 8
                && height >= pairs && height <= 6 * pairs && height % pairs == 0;

        /// <summary>
        /// Throws instead of truncating when the native encoding exceeds MaxBytes.
        /// </summary>
        internal static byte[] Save(Inventory inventory)
        {
            var p = new ZPackage();
            inventory.Save(p);
            if (p.Size() > MaxBytes) throw new InvalidDataException("Saddlebag data exceeds the storage limit");
            return p.GetArray();
        }

        internal static Inventory Read(byte[] bytes, int width, int height, Sprite background = null,
            int pairs = 1)
        {
            // Six bytes is the minimum: a 4-byte version int plus a 2-byte item count. ObjectDB
            // must exist to resolve prefab names.
            if (!Dimensions(width, height, pairs) || bytes == null || bytes.Length < 6
                || bytes.Length > MaxPacket || !ObjectDB.instance)
                throw new InvalidDataException("Saddlebag dimensions, size or item database unavailable");
            var p = new ZPackage(bytes);
            int version = p.ReadInt(), expected = NativeFormat;
            // Only 109 and 110 are accepted, and never a version newer than this build writes;
            // data tagged 110 read on a build that writes 109 is rejected.
            if ((version != 109 && version != 110) || version > expected)
                throw new InvalidDataException("Unsupported native item format; stored data preserved");
            int count = p.ReadUShort();
            // An 8×6 grid allows at most 48 item records.
            if (count > width * height) throw new InvalidDataException("Too many saddlebag stacks");
            var occupied = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                // Load returns the prefab name as Item1 and the item data as Item2.
                var loaded = ItemDrop.ItemData.Load(p, (Version.Item)version);
                var free = loaded.Item2;
                var prefab = ObjectDB.instance.GetItemPrefab(loaded.Item1);
                // The slot key is y*width+x; at width 4, slot (3,1) gives 7, and a second item on
                // the same slot fails occupied.Add.
                if (!prefab || !prefab.GetComponent<ItemDrop>() || free.m_stack <= 0 || free.m_quality <= 0
                    || !MovementMath.Finite(free.m_durability) || free.m_durability < 0f
                    || free.m_gridPos.x < 0 || free.m_gridPos.x >= width || free.m_gridPos.y < 0
                    || free.m_gridPos.y >= height || !occupied.Add(free.m_gridPos.y * width + free.m_gridPos.x))
                    throw new InvalidDataException("Missing item prefab or invalid item/slot; stored data preserved");
            }
            // Every byte must have been consumed by the records above.
            if (p.GetPos() != p.Size()) throw new InvalidDataException("Trailing saddlebag data");
            // Use the native loader only after independently validating the
            // complete stack. The live pack is never modified.
            var inventory = new Inventory("$zf_mount_packs", background, width, height);
            // A fresh package over the same bytes is used, since p has already been read to its
            // end.
            inventory.Load(new ZPackage(bytes));
            if (inventory.NrOfItems() != count)
                throw new InvalidDataException("Native inventory did not retain every item");
            var saved = new ZPackage();
            inventory.Save(saved);
            var expectedBytes = bytes;
            if (version != expected)
            {
                // These append-only native versions differ only in that tag.
                // The stored packet remains untouched; comparison is against the
                // exact executable's canonical encoding.
                expectedBytes = (byte[])bytes.Clone();
                // Only the first four bytes, the version int, are replaced in the clone; the rest
                // must match byte for byte.
                Buffer.BlockCopy(BitConverter.GetBytes(expected), 0, expectedBytes, 0, 4);
            }
            if (!saved.GetArray().SequenceEqual(expectedBytes))
                throw new InvalidDataException("Native inventory would alter an item; stored data preserved");
            return inventory;
        }

        // Both stacked cavities become one native inventory built from independent clones.
        internal static Inventory Combine(Inventory first, Inventory second,
            Sprite background = null)
        {
            // A null second half means a single pair.
            int pairs = second == null ? 1 : 2;
            // Each dimension takes the larger of the two halves: 4×3 and 5×2 give 5 wide and 3
            // rows per pair, so the combined inventory is 5×6.
            int rowsPerPair = Math.Max(first.GetWidth(),
                (second as Inventory)?.GetWidth() ?? 0),
                slotRows = Math.Max(first.GetHeight(), (second as Inventory)?.GetHeight() ?? 0);
            if (!Dimensions(rowsPerPair, slotRows, 1))
                throw new InvalidDataException("Invalid per-pair capacity");
            var combined = new Inventory("$zf_mount_packs", background, rowsPerPair, slotRows * pairs);
            for (int pair = 0; pair < pairs; pair++)
            foreach (var source in (pair == 0 ? first : second).GetAllItems())
            {
                var item = source.Clone();
                // Items of the second half move down by slotRows; with 3 rows, slot (1,0) becomes
                // (1,3).
                item.m_gridPos = new Vector2i(item.m_gridPos.x, item.m_gridPos.y + pair * slotRows);
                // Items are appended straight to the item list, so no native stacking or slot
                // search runs.
                combined.GetAllItems().Add(item);
            }
            // Round-trip through the canonical format.
            return Read(Save(combined), rowsPerPair, slotRows * pairs, background, pairs);
        }

        internal static Inventory Slice(Inventory combined, int pair, int pairs)
        {
            if (!Dimensions(combined.GetWidth(), combined.GetHeight(), pairs)
                || pair < 0 || pair >= pairs) throw new InvalidDataException("Invalid pair partition");
            // Height 6 with 2 pairs gives 3 rows; pair 1 takes y 3 to 5 and shifts them to 0 to 2.
            int rows = combined.GetHeight() / pairs;
            var slice = new Inventory("$zf_mount_packs", null, combined.GetWidth(), rows);
            foreach (var item in combined.GetAllItems().Where(i => i.m_gridPos.y >= pair * rows
                && i.m_gridPos.y < (pair + 1) * rows))
            {
                var copy = item.Clone();
                copy.m_gridPos = new Vector2i(copy.m_gridPos.x, copy.m_gridPos.y - pair * rows);
                slice.GetAllItems().Add(copy);
            }
            // The slice is re-read as a single pair with no background.
            return Read(Save(slice), slice.GetWidth(), rows);
        }

        internal static string Pack(Inventory inventory)
            => PackRaw(Save(inventory), inventory.GetWidth(), inventory.GetHeight());

        internal static string PackRaw(byte[] bytes, int width, int height)
        {
            if (bytes.Length > MaxBytes) throw new InvalidDataException("Recovery inventory exceeds the storage limit");
            var p = new ZPackage();
            p.Write(Magic);
            // Unpack requires this schema number 1 after the magic int.
            p.Write(1);
            p.Write(width);
            p.Write(height);
            p.Write(bytes);
            return p.GetBase64();
        }

        internal static Inventory Unpack(string text)
        {
            // The text length is bounded before decoding, so oversized input is never decoded.
            if (text == null || text.Length > MaxPacket) throw new InvalidDataException("Recovery payload size");
            var p = new ZPackage(System.Convert.FromBase64String(text));
            if (p.Size() > MaxPacket || p.ReadInt() != Magic || p.ReadInt() != 1)
                throw new InvalidDataException("Recovery payload schema");
            int width = p.ReadInt(), height = p.ReadInt();
            byte[] bytes = p.ReadByteArray();
            // Bytes left after the array are rejected, like trailing data in Read.
            if (p.GetPos() != p.Size()) throw new InvalidDataException("Trailing recovery payload");
            return Read(bytes, width, height);
        }

        internal static string Unit(ItemDrop.ItemData item)
        {
            // The 2×1 size matches ReadUnit's expected dimensions, since Read requires a width of
            // at least 2.
            var one = new Inventory("transfer", null, 2, 1);
            var copy = item.Clone();
            // Only the clone is set to a stack of 1 at the origin slot; the source item is left
            // unchanged.
            copy.m_stack = 1;
            copy.m_gridPos = new Vector2i(0, 0);
            one.GetAllItems().Add(copy);
            var snapshot = new ZPackage();
            one.Save(snapshot);
            string packed = snapshot.GetBase64();
            if (packed.Length > MaxPacket) throw new InvalidDataException("Transfer payload exceeds the limit");
            return packed;
        }

        internal static ItemDrop.ItemData ReadUnit(string text)
        {
            if (text == null || text.Length > MaxPacket) throw new InvalidDataException("Transfer payload size");
            // Read validates the payload first; after that there must be exactly one item, with a
            // stack of 1, that MountPacks accepts as a pack item.
            var inventory = Read(Convert.FromBase64String(text), 2, 1);
            if (inventory.NrOfItems() != 1 || inventory.GetAllItems()[0].m_stack != 1)
                throw new InvalidDataException("Exactly one saddlebag item required");
            var item = inventory.GetAllItems()[0];
            if (!MountPacks.IsItem(item)) throw new InvalidDataException("Unexpected transfer item");
            return item;
        }

        internal static bool CanAdd(Inventory inventory, ItemDrop.ItemData item)
        {
            // A pack item that already carries cargo data is refused outright.
            if (MountPacks.IsItem(item) && item.m_customData.ContainsKey(Cargo)) return false;
            var itemBytes = new ZPackage();
            item.Save(itemBytes);
            var current = new ZPackage();
            inventory.Save(current);
            // The limit is estimated as the current inventory's size plus the item's own encoding,
            // against MaxBytes.
            return current.Size() + itemBytes.Size() <= MaxBytes;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class PackInventoryInput
    {
        /// <summary>
        /// First priority makes pack input handling run before other Update prefixes.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Prefix(InventoryGui __instance) => MountPacks.Input(__instance);
    }
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class CancelPendingPackInventory
    {
        [HarmonyPrefix]
        static void Prefix(InventoryGui __instance) => MountPacks.CancelGui(__instance);
    }
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class PackContainerAwake
    {
        /// <summary>
        /// Returning false skips the native Awake only for MountPackContainer.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(Container __instance) => !(__instance is MountPackContainer);
    }
    [HarmonyPatch(typeof(Container), "Save")]
    internal static class PackContainerSave
    {
        [HarmonyPrefix]
        static bool Prefix(Container __instance)
        {
            var pack = __instance as MountPackContainer;
            if (pack == null) return true;
            // The native Save is skipped and the pack's Storage saves instead when present.
            if (pack.Storage) pack.Storage.Save();
            return false;
        }
    }
    [HarmonyPatch(typeof(Container), "Load")]
    internal static class PackContainerLoad
    {
        [HarmonyPrefix]
        static bool Prefix(Container __instance, ref bool __result)
        {
            var pack = __instance as MountPackContainer;
            if (pack == null) return true;
            // The result is false when there is no Storage.
            __result = pack.Storage && pack.Storage.Load();
            return false;
        }
    }
    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    internal static class PackContainerUse
    {
        [HarmonyPrefix]
        static bool Prefix(Container __instance, bool inUse)
        {
            var pack = __instance as MountPackContainer;
            if (pack == null) return true;
            if (pack.Storage) pack.Storage.SetInUse(inUse);
            return false;
        }
    }
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class PackContainerInteract
    {
        [HarmonyPrefix]
        static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            var pack = __instance as MountPackContainer;
            if (pack == null) return true;
            // The call succeeds only for a non-hold interaction by the local player with Storage
            // and InventoryGui present. If the GUI is already visible, it returns true without
            // requesting an open.
            __result = !hold && character == Player.m_localPlayer && pack.Storage && InventoryGui.instance;
            if (__result && !InventoryGui.IsVisible())
            {
                InventoryGui.instance.Show(null, 1);
                pack.Storage.RequestOpen(InventoryGui.instance);
            }
            return false;
        }
    }
}
