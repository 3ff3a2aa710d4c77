/*
 * Runs a self-contained check pass over mount saddlebag storage. It builds a temporary item
 * database, a fixture player and tamed mounts with hand-made ZDOs, then drives equipping,
 * capacity, removal, recovery drops and TAB input routing through MountPacks and MountPackStorage.
 * Harmony prefixes in this class stand in for key, GUI visibility, input, binding, targeting and
 * request methods; they read shared static fields and bump counters that the checks compare.
 * Inspect snapshots the global state it changes and restores it in finally, destroying every
 * object and ZDO it created, including recovery drops newer than its starting snapshot. The
 * database and local player are installed before mounts are built, and the input patches are
 * applied only after the storage checks.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo;

// Isolated checks for release 0.1.35 using Jotunn item resolution, native item
// data, ZDOs and recovery drops. Input, GUI and ownership timing are simulated;
// there is no rendered inventory, riding or two-client coverage.
internal static class Release035Diagnostics
{
    /// <summary>
    /// Keys the Key prefix reports as pressed. Checks add and remove entries to simulate TAB,
    /// Shift+TAB and right Shift.
    /// </summary>
    private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
    /// <summary>
    /// Fixture characters mapped to their storage. Bind, Target, Open and Remove intercept calls
    /// only for entries here and let every other call reach the original method. The map is cleared
    /// in finally.
    /// </summary>
    private static readonly Dictionary<Character, MountPackStorage> fixtures =
        new Dictionary<Character, MountPackStorage>();
    /// <summary>
    /// The simulated GUI. Show and Close intercept only this instance.
    /// </summary>
    private static InventoryGui gui;
    private static Player player;
    /// <summary>
    /// Values returned by the IsVisible and TakeInput prefixes. Checks set them before each
    /// MountPacks.Input call.
    /// </summary>
    private static bool visible, inputAllowed;
    /// <summary>
    /// Counters raised by the Show, Open, Remove and Reset prefixes. The TAB checks compare them
    /// with snapshots taken before each Input call.
    /// </summary>
    private static int shows, opens, removals, resets;
    /// <summary>
    /// The storage passed to the most recent intercepted open or remove request.
    /// </summary>
    private static MountPackStorage selected;

    /// <summary>
    /// Prefix shared by GetKeyDown and GetKey. It returns false so Harmony skips the original
    /// method, which makes a held key read as both down and pressed on every call.
    /// </summary>
    private static bool Key(KeyCode key, ref bool __result) { __result = held.Contains(key); return false; }
    private static bool Visible(ref bool __result) { __result = visible; return false; }
    private static bool Input(Player __instance, ref bool __result)
    {
        // Returning true lets native TakeInput run for any player other than the fixture player.
        if (__instance != player) return true;
        __result = inputAllowed;
        return false;
    }
    private static bool Bind(Character c, ref MountPackStorage __result)
    {
        // Storage that is not registered as a fixture falls through to the real Bind.
        if (!fixtures.TryGetValue(c, out MountPackStorage storage)) return true;
        __result = storage;
        return false;
    }
    private static bool Target(Player player, ref Character __result)
    {
        // Resolves the ridden saddle's character first and the hovered object's parent Character
        // second. Passing true includes inactive objects, which the fixture hierarchy is. The
        // result is null unless the character is a fixture.
        if (player != Release035Diagnostics.player) return true;
        Sadle sadle = player.GetDoodadController() as Sadle;
        GameObject hover = player.GetHoverObject();
        Character c = sadle ? sadle.GetCharacter()
            : hover ? hover.GetComponentInParent<Character>(true) : null;
        __result = c && fixtures.ContainsKey(c) ? c : null;
        return false;
    }
    private static bool Show(InventoryGui __instance, Container container)
    {
        // Marks the GUI visible, counts the call and records the container as current without
        // running the native Show. A null container leaves Current null, which the on-foot check
        // relies on.
        if (__instance != gui) return true;
        visible = true;
        ++shows;
        MountPacks.Current(__instance) = container;
        return false;
    }
    private static bool Close(InventoryGui __instance)
    {
        // Releases the current container's lease and clears Current, so a later check can observe
        // CanEdit turning false.
        if (__instance != gui) return true;
        Container current = MountPacks.Current(__instance);
        if (current) current.SetInUse(false);
        MountPacks.Current(__instance) = null;
        return false;
    }
    private static bool Open(MountPackStorage __instance)
    {
        // Records the request instead of sending it, so routing can be counted without any network
        // round trip.
        if (!fixtures.Values.Contains(__instance)) return true;
        ++opens;
        selected = __instance;
        return false;
    }
    private static bool Remove(MountPackStorage __instance)
    {
        // Same recording as Open, counted in removals.
        if (!fixtures.Values.Contains(__instance)) return true;
        ++removals;
        selected = __instance;
        return false;
    }
    private static bool Reset(string name)
    {
        // Counts only resets of the "Inventory" button. The original method is skipped for every
        // name while the patch is active.
        if (name == "Inventory") ++resets;
        return false;
    }

    /// <summary>
    /// Clones the prefab's item data from the active ObjectDB.instance, so the id must be
    /// registered there, and sets the drop prefab, the stack and quality 1.
    /// </summary>
    internal static ItemDrop.ItemData NewItem(string id, int amount = 1)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = amount;
        data.m_quality = 1;
        return data;
    }

    /// <summary>
    /// Calls the private ReceiveOpen as if the local session had been granted the open lease for
    /// the fixture player. A new random token is used unless one is passed; passing the pending
    /// request's token simulates the grant for that request.
    /// </summary>
    internal static void GrantOpen(MountPackStorage storage, string token = null)
    {
        AccessTools.Method(typeof(MountPackStorage), "ReceiveOpen").Invoke(storage,
            new object[] { ZDOMan.GetSessionID(), player.GetPlayerID(), token ?? Guid.NewGuid().ToString("N") });
    }

    /// <summary>
    /// root parents every created object. Any thrown exception, including a failed Check, is logged
    /// rather than propagated.
    /// </summary>
    internal static void Inspect(Transform root)
    {
        int checks = 0;
        // Global state snapshot; every value captured from here to the keyboard shortcuts is
        // written back in finally.
        bool priorConfig = Plugin.ConfigReady, priorEnding = PlacementLifecycle.Ending;
        bool wasLocalExists = Player.m_localPlayerExists; Player priorLocal = Player.m_localPlayer;
        ObjectDB priorDb = ObjectDB.instance; InventoryGui priorGui = InventoryGui.instance;
        int priorColumns = MountPacks.Columns.Value, priorRows = MountPacks.Rows.Value, priorPairs = MountPacks.MaxPairs.Value;
        KeyboardShortcut priorOpen = MountPacks.OpenKey.Value, priorRemove = MountPacks.RemoveKey.Value;
        List<GameObject> objects = new List<GameObject>();
        List<ZDO> records = new List<ZDO>();
        // Private scene maps reached by reflection. NV adds views to the instance map and finally
        // removes them; the prefab map is temporarily pointed at the test database's bag prefab.
        var instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance);
        var prefabs = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance);
        FieldInfo dbField = AccessTools.Field(typeof(ObjectDB), "m_instance");
        FieldInfo guiField = AccessTools.Field(typeof(InventoryGui), "m_instance");
        // Remembers whether the bag prefab hash was already registered, so the finally block can
        // either restore that entry or remove the one added here.
        bool priorBagPrefab = prefabs.TryGetValue(StringExtensionMethods.GetStableHashCode("Ellavex_MountSaddlebags"), out GameObject priorBag);
        // Instance IDs of drops that already existed, so cleanup destroys only drops created
        // during the run.
        HashSet<int> oldDrops = new HashSet<int>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(d => d.GetInstanceID()));
        // Every bag gets a new random ticket in custom data. Distinct tickets are what let the
        // duplicate-request check tell two bags apart.
        ItemDrop.ItemData Bag()
        {
            ItemDrop.ItemData data = NewItem("Ellavex_MountSaddlebags");
            data.m_customData["zf_pack_ticket_v1"] = Guid.NewGuid().ToString("N"); return data;
        }
        // Bag items currently in the scene that have a valid network view. Recovery counting works
        // on the difference between two calls.
        ItemDrop[] Drops() => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => MountPacks.IsItem(d.m_itemData) && d.GetComponent<ZNetView>() && d.GetComponent<ZNetView>().IsValid()).ToArray();
        // A dedicated Harmony id, so UnpatchSelf removes only these prefixes.
        var hooks = new Harmony("RenteNo.fixture035");
        try
        {
            // Throws with the label on the first failure, ending the run at the catch. checks
            // counts passes for the success message.
            void Check(bool value, string label)
            { if (!value) throw new InvalidOperationException(label); checks++; }
            // Patches a method with a prefix from this class looked up by name. args selects an
            // overload where the name alone is ambiguous.
            void Patch(Type type, string method, string prefix, Type[] args = null) => hooks.Patch(AccessTools.Method(type, method, args),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(Release035Diagnostics), prefix)));
            // Instantiates under root, restores the plain name (NV hashes the name to form the
            // prefab hash), moves the object to 1000001 on every axis and records it for
            // destruction.
            GameObject Unit(string name)
            { var p = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(name), root, false); p.name = name; p.transform.position = Vector3.one * 1000001f; objects.Add(p); return p; }
            // Builds a network identity by hand. It reuses or adds a ZNetView, creates a ZDO owned
            // by the local session with 500 health and registers it in records and the scene map.
            // It then injects the ZDO and wires m_nview on Character, Tameable and BaseAI, plus
            // Tameable's character, by reflection.
            ZNetView NV(GameObject go)
            {
                var view = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
                var zdo = ZDOMan.instance.CreateNewZDO(go.transform.position, StringExtensionMethods.GetStableHashCode(go.name));
                zdo.SetPrefab(go.name.GetStableHashCode()); zdo.SetOwner(ZDOMan.GetSessionID()); zdo.Set(ZDOVars.s_health, 500f);
                records.Add(zdo); AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo); instances[zdo] = view;
                foreach (Type t in new[] { typeof(Character), typeof(Tameable), typeof(BaseAI) })
                { Component c = go.GetComponent(t); if (c) AccessTools.Field(t, "m_nview").SetValue(c, view); }
                if (go.GetComponent<Tameable>()) AccessTools.Field(typeof(Tameable), "m_character").SetValue(go.GetComponent<Tameable>(), go.GetComponent<Character>());
                return view;
            }
            // A tamed, saddled mount: the tamed flag is set both on the Character field and on the
            // ZDO, the saddle flag only on the ZDO. fixtures.Add makes the storage visible to the
            // Bind, Open and Remove prefixes.
            MountPackStorage Mount(string species)
            {
                var go = Unit(species); var view = NV(go); var c = go.GetComponent<Character>();
                AccessTools.Field(typeof(Character), "m_tamed").SetValue(c, true); view.GetZDO().Set(ZDOVars.s_tamed, true);
                view.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
                MountPackStorage storage = go.AddComponent<MountPackStorage>(); storage.Initialize(c, view); fixtures.Add(c, storage); return storage;
            }

            // Default limits, shortcuts and recipe.
            Check(((ConfigEntryBase)MountPacks.Columns).DefaultValue.Equals(3) && ((ConfigEntryBase)MountPacks.Rows).DefaultValue.Equals(2) && ((ConfigEntryBase)MountPacks.MaxPairs).DefaultValue.Equals(1), "six slots per pair and one-pair default");
            Check(((ConfigEntryBase)MountPacks.OpenKey).DefaultValue.Equals(new KeyboardShortcut(KeyCode.Tab))
                && ((ConfigEntryBase)MountPacks.RemoveKey).DefaultValue.Equals(new KeyboardShortcut(KeyCode.Tab, KeyCode.LeftShift)), "requested TAB and Shift+TAB defaults");
            Check(((ConfigEntryBase)MountPacks.Cost).DefaultValue.Equals("Iron:10,LeatherScraps:20,BronzeNails:20,TrollHide:15"), "requested common Bjorn/Lox recipe default");
            // Forces live values to the defaults for the run; finally restores the prior values.
            Plugin.ConfigReady = true; PlacementLifecycle.Ending = false; MountPacks.Columns.Value = 3; MountPacks.Rows.Value = 2; MountPacks.MaxPairs.Value = 1;
            // A private database holding only the six items the checks use.
            GameObject dbObj = new GameObject("ZF_035_item_database"); dbObj.transform.SetParent(root, false); objects.Add(dbObj); ObjectDB db = dbObj.AddComponent<ObjectDB>();
            foreach (string id in new[] { "Iron", "LeatherScraps", "BronzeNails", "TrollHide", "FineWood", "Ellavex_MountSaddlebags" })
                db.m_items.Add(PrefabManager.Instance.GetPrefab(id));
            // UpdateRegisters rebuilds the name lookup before the database is installed as the
            // static instance that NewItem and the storage resolve items against.
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>()); dbField.SetValue(null, db);
            // Points the scene's bag hash at the test database's prefab.
            prefabs[StringExtensionMethods.GetStableHashCode("Ellavex_MountSaddlebags")] = db.GetItemPrefab("Ellavex_MountSaddlebags");
            // Rebuilds the recipe against the installed database and reads it from the private
            // CustomItem field.
            MountPacks.RefreshRecipe(); Recipe recipe = ((CustomItem)AccessTools.Field(typeof(MountPacks), "item").GetValue(null)).Recipe.Recipe;
            // Exactly four resources, each with the amount from the default cost string.
            Check(recipe.m_resources.Length == 4 && recipe.m_resources.Any(r => r.m_resItem.name == "Iron" && r.m_amount == 10)
                && recipe.m_resources.Any(r => r.m_resItem.name == "LeatherScraps" && r.m_amount == 20)
                && recipe.m_resources.Any(r => r.m_resItem.name == "BronzeNails" && r.m_amount == 20)
                && recipe.m_resources.Any(r => r.m_resItem.name == "TrollHide" && r.m_amount == 15), "actual registered recipe resolves all four native materials and amounts");

            // The player ID is read back from the ZDO's s_playerID, which GrantOpen passes on.
            GameObject life = Unit("Player"); ZNetView lifeView = NV(life); player = life.GetComponent<Player>();
            lifeView.GetZDO().Set(ZDOVars.s_playerID, 731035L); Check(player.GetPlayerID() == 731035L, "fixture player ID uses native ZDO storage");
            // Installed as the local player; restored in finally.
            Player.m_localPlayer = player; Player.m_localPlayerExists = true;

            // One full cycle per species. MaxPairs is reset to 1 because the previous iteration
            // ends with it at 2.
            foreach (string species in new[] { "Bjorn", "Lox", "Asksvin", "Moose" })
            {
                MountPacks.MaxPairs.Value = 1; MountPackStorage storage = Mount(species); ZDO zdo = storage.View.GetZDO();
                // Two bags with different tickets; the second serves as the duplicate.
                ItemDrop.ItemData initial = Bag(), duplicate = Bag();
                // One pair of a 3 by 2 grid yields 3 * 2 = 6 slots.
                Check(storage.Apply(initial) && storage.PairCount == 1 && storage.EnsureContainer() && storage.Load()
                    && storage.Inventory.GetWidth() * storage.Inventory.GetHeight() == 6, species + " first pair exposes six native slots");
                // Raw first-partition bytes, used to prove that the denied Apply writes nothing.
                byte[] original = zdo.GetByteArray("zf_mount_pack_items_v1");
                Check(!storage.Apply(duplicate) && storage.PairCount == 1 && zdo.GetByteArray("zf_mount_pack_items_v1").SequenceEqual(original),
                    species + " second pair denied under default limit without writes");
                // With the limit raised to 2, the duplicate arrives through the transfer path with
                // its own ticket.
                MountPacks.MaxPairs.Value = 2;
                string duplicateTicket = duplicate.m_customData["zf_pack_ticket_v1"];
                PackTransfers.Receive(storage, ZDOMan.GetSessionID(), duplicateTicket, MountPackCodec.Unit(duplicate));
                // Two 3 by 2 grids stack vertically: width 3 and height 2 + 2 = 4, giving twelve
                // slots.
                Check(storage.PairCount == 2 && storage.EnsureContainer() && storage.Load()
                    && storage.Inventory.GetWidth() == 3 && storage.Inventory.GetHeight() == 4, species + " second craftable pair exposes twelve slots");
                // Replaying the same ticket must not add a pair; the receipts string must hold a
                // single entry.
                PackTransfers.Receive(storage, ZDOMan.GetSessionID(), duplicateTicket, MountPackCodec.Unit(duplicate));
                Check(storage.PairCount == 2 && zdo.GetString("zf_mount_pack_receipts_v1", "").Split(';').Length == 1,
                    species + " second pair's duplicate request cannot create a third pair");
                // A third bag fails at the limit of 2.
                Check(!storage.Apply(Bag()) && storage.PairCount == 2, species + " third pair rejected");
                // Grants the lease before the grid is edited.
                GrantOpen(storage);
                // Row 2 lies in the second pair, so FineWood at (1,2) is stored at (1,0) in that
                // pair's local grid, while Iron at (0,0) stays in the first.
                Check(storage.Inventory.AddItem(NewItem("Iron", 10), new Vector2i(0, 0))
                    && storage.Inventory.AddItem(NewItem("FineWood", 11), new Vector2i(1, 2)), species + " deposit into both native grid partitions");
                // The first pair uses the base key, the second uses DataKey(1). Each partition
                // decodes on its own as a 3 by 2 grid.
                byte[] first = zdo.GetByteArray("zf_mount_pack_items_v1"), second = zdo.GetByteArray(MountPackStorage.DataKey(1));
                Check(MountPackCodec.Read(first, 3, 2).CountItems("$item_iron") == 10
                    && MountPackCodec.Read(second, 3, 2).CountItems("$item_finewood") == 11, species + " each pair has its own persisted local grid and cargo");
                // Releases the lease so later resizing and removal are not blocked by an open
                // reader.
                storage.SetInUse(false);

                // Capacity/limit lowering never hides or relocates one filled pair.
                MountPacks.MaxPairs.Value = 1; MountPacks.Columns.Value = 2; MountPacks.Rows.Value = 1;
                // Both pairs hold items, so the pair count, the 12 slots and both byte partitions
                // must stay unchanged.
                storage.ResizeEmpty();
                Check(storage.PairCount == 2 && storage.Inventory.GetWidth() * storage.Inventory.GetHeight() == 12
                    && zdo.GetByteArray("zf_mount_pack_items_v1").SequenceEqual(first) && zdo.GetByteArray(MountPackStorage.DataKey(1)).SequenceEqual(second),
                    species + " lowering pair limit and capacity preserves filled equipment");
                // Drop(false) fails when no pair is empty.
                Check(!storage.Drop(false), species + " no filled pair removable");
                // Restores the limit and capacity for the following steps.
                MountPacks.MaxPairs.Value = 2; MountPacks.Columns.Value = 3; MountPacks.Rows.Value = 2;

                // Missing prefabs for either partition must leave both raw partitions untouched.
                GameObject wood = db.GetItemPrefab("FineWood"); db.m_items.Remove(wood);
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>());
                // Release and Initialize rebuild the storage so that Load decodes from the ZDO
                // again. Load must fail and neither partition may change.
                storage.Release(); storage.Initialize(storage.GetComponent<Character>(), storage.GetComponent<ZNetView>()); storage.EnsureContainer();
                Check(!storage.Load() && zdo.GetByteArray("zf_mount_pack_items_v1").SequenceEqual(first)
                    && zdo.GetByteArray(MountPackStorage.DataKey(1)).SequenceEqual(second), species + " missing second-pair item fails closed without partial data replacement");
                // With FineWood restored, a rebuild loads both cargos again.
                db.m_items.Add(wood); AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>());
                storage.Release(); storage.Initialize(storage.GetComponent<Character>(), storage.GetComponent<ZNetView>());
                Check(storage.EnsureContainer() && storage.Load() && storage.Inventory.CountItems("$item_iron") == 10
                    && storage.Inventory.CountItems("$item_finewood") == 11, species + " reload restores both pair contents");

                // Removing the emptied first pair keeps the filled second pair,
                // which then occupies the first six slots; a new pair can then be
                // equipped and removed again while empty.
                GrantOpen(storage); storage.Inventory.RemoveItem(storage.Inventory.GetItemAt(0, 0)); storage.SetInUse(false);
                // Removing the Iron at (0,0) empties the first pair. Dropping it moves the second
                // pair's bytes to the base key, and the base item string becomes the duplicate
                // bag's unit.
                Check(storage.Drop(false) && storage.PairCount == 1
                    && zdo.GetByteArray("zf_mount_pack_items_v1").SequenceEqual(second)
                    && zdo.GetString("zf_mount_pack_item_v1", "") == MountPackCodec.Unit(duplicate),
                    species + " empty first pair removed and filled second pair retained exactly");
                // The remaining pair is back to six slots with its 11 FineWood.
                Check(storage.EnsureContainer() && storage.Load() && storage.Inventory.GetWidth() * storage.Inventory.GetHeight() == 6
                    && storage.Inventory.CountItems("$item_finewood") == 11, species + " retained pair now occupies first six slots");
                // A new empty bag is accepted as the second pair.
                Check(storage.Apply(Bag()) && storage.EnsureContainer() && storage.Load() && storage.PairCount == 2,
                    species + " empty second pair can be equipped again");
                // Dropping removes the empty last pair and leaves the first partition
                // byte-identical.
                Check(storage.Drop(false) && storage.PairCount == 1
                    && zdo.GetByteArray("zf_mount_pack_items_v1").SequenceEqual(second),
                    species + " empty last pair removed without changing filled first pair");

                // A recovered pack restores its cargo as the second pair. Death
                // without either cargo prefab drops one recovery item per pack.
                Inventory recovery = new Inventory("recovery", null, 3, 2); recovery.AddItem(NewItem("Iron", 7), new Vector2i(2, 1));
                // The recovered bag carries a packed 3 by 2 cargo of 7 Iron at (2,1); Apply
                // restores it into the second pair.
                var recoveredBag = Bag(); recoveredBag.m_customData["zf_pack_cargo_v1"] = MountPackCodec.Pack(recovery);
                Check(storage.Apply(recoveredBag) && storage.PairCount == 2, species + " recovered second pair restores its contents");
                // Fresh snapshots: the first partition holds the FineWood, the second the
                // recovered Iron.
                first = zdo.GetByteArray("zf_mount_pack_items_v1"); second = zdo.GetByteArray(MountPackStorage.DataKey(1));
                // Removing both FineWood and Iron leaves neither cargo decodable into items.
                db.m_items.Remove(wood); GameObject iron = db.GetItemPrefab("Iron"); db.m_items.Remove(iron);
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>());
                // Marks the animal dead by reflection and snapshots drops so that only new ones
                // are counted.
                ItemDrop[] before = Drops(); AccessTools.Field(typeof(Character), "m_isDead").SetValue(storage.Animal, true);
                // The death path must unequip every pair even though no cargo item can be built.
                Check(storage.Drop(true) && !storage.Equipped && storage.PairCount == 0, species + " death without either cargo prefab recovers both raw partitions");
                ItemDrop[] drops = Drops().Where(d => !before.Contains(d)).ToArray();
                // One recovery item per pair: two pairs give exactly two drops.
                Check(drops.Length == 2, species + " exactly two native network recovery items, no duplicated cargo");
                // Restores the prefabs, then unpacks each drop's cargo and re-encodes it so it can
                // be compared byte for byte with the raw partitions.
                db.m_items.Add(wood); db.m_items.Add(iron); AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>());
                var preserved = drops.Select(d => MountPackCodec.Save(MountPackCodec.Unpack(d.m_itemData.m_customData["zf_pack_cargo_v1"]))).ToArray();
                // Each raw partition matches exactly one drop, so no cargo was duplicated or
                // swapped.
                Check(preserved.Count(x => x.SequenceEqual(first)) == 1 && preserved.Count(x => x.SequenceEqual(second)) == 1,
                    species + " each physical bag restores exactly its own cargo");
                // Detaches the storage before the next species.
                storage.Release();
            }

            // Legacy version-1 equipment keeps an occupied slot outside the
            // default grid; once emptied it adopts the six-slot default.
            MountPackStorage legacy = Mount("Lox"); Inventory old = new Inventory("legacy", null, 4, 2);
            // Column 3 lies outside the three-column default grid, so this slot can only fit a
            // grid at least four wide.
            ItemDrop.ItemData legacyWood = NewItem("FineWood", 17); legacyWood.m_customData["original"] = "keep"; old.AddItem(legacyWood, new Vector2i(3, 1));
            byte[] retained = MountPackCodec.Save(old); ZDO legacyZdo = legacy.View.GetZDO();
            // Writes the old layout directly: a bool flag, explicit width and height, one item
            // partition and one bag unit.
            legacyZdo.Set("zf_mount_packs_v1", true); legacyZdo.Set("zf_mount_pack_width_v1", 4); legacyZdo.Set("zf_mount_pack_height_v1", 2);
            legacyZdo.Set("zf_mount_pack_items_v1", retained); legacyZdo.Set("zf_mount_pack_item_v1", MountPackCodec.Unit(Bag()));
            // The old bool-only layout counts as one pair.
            Check(legacy.PairCount == 1 && legacy.EnsureContainer() && legacy.Load(), "legacy v1 bool-only equipment initializes one pair");
            // The occupied slot keeps the 4 by 2 grid of 8 slots and its bytes.
            legacy.ResizeEmpty(); Check(legacy.Inventory.GetWidth() * legacy.Inventory.GetHeight() == 8 && legacyZdo.GetByteArray("zf_mount_pack_items_v1").SequenceEqual(retained), "legacy occupied slot outside six-slot default is retained");
            // Once emptied under a granted lease and released, resizing adopts the 3 by 2 default.
            GrantOpen(legacy); legacy.Inventory.RemoveAll(); legacy.SetInUse(false); legacy.ResizeEmpty();
            Check(legacy.Inventory.GetWidth() * legacy.Inventory.GetHeight() == 6, "emptied legacy pair adopts six slots");

            // Newly equipped saddlebags can wait for their container wrapper, and
            // a cancelled lease is released even before it exists.
            MountPackStorage pending = Mount("Bjorn"); Check(pending.Apply(Bag()) && !pending.Container, "new equipment can await its container wrapper");
            // Writes a reader session and token as if a lease were held; SetInUse(false) must
            // clear both without a container.
            pending.View.GetZDO().Set("zf_mount_pack_reader_v1", ZDOMan.GetSessionID()); pending.View.GetZDO().Set("zf_mount_pack_reader_token_v2", Guid.NewGuid().ToString("N"));
            pending.SetInUse(false);
            Check(pending.View.GetZDO().GetLong("zf_mount_pack_reader_v1", 0L) == 0L && pending.View.GetZDO().GetString("zf_mount_pack_reader_token_v2", "").Length == 0,
                "cancelled lease released even before container initialization");
            pending.Release();

            // Key, GUI, input, binding and request paths are patched so TAB
            // routing can be observed without a rendered inventory.
            GameObject uiObj = new GameObject("ZF_035_simulated_GUI"); uiObj.SetActive(false); uiObj.transform.SetParent(root, false); objects.Add(uiObj);
            // The object is inactive before AddComponent, so Unity does not run the component's
            // Awake. The instance is installed as the static GUI.
            gui = uiObj.AddComponent<InventoryGui>(); guiField.SetValue(null, gui);
            // The GetKeyDown and GetKey overloads taking a KeyCode and a bool are both served by
            // the held set.
            Patch(typeof(ZInput), "GetKeyDown", nameof(Key), new[] { typeof(KeyCode), typeof(bool) });
            Patch(typeof(ZInput), "GetKey", nameof(Key), new[] { typeof(KeyCode), typeof(bool) });
            // IsVisible is answered from visible; ResetButtonStatus is counted for "Inventory".
            Patch(typeof(ZInput), "ResetButtonStatus", nameof(Reset)); Patch(typeof(InventoryGui), "IsVisible", nameof(Visible));
            Patch(typeof(InventoryGui), "Show", nameof(Show));
            Patch(typeof(InventoryGui), "CloseContainer", nameof(Close));
            Patch(typeof(Player), "TakeInput", nameof(Input));
            // Binding and request methods are intercepted only for fixture storage.
            Patch(typeof(MountPacks), "Bind", nameof(Bind));
            Patch(typeof(MountPackStorage), "RequestOpen", nameof(Open));
            Patch(typeof(MountPackStorage), "RequestRemove", nameof(Remove));
            // Sets the shortcuts explicitly so the routing checks are independent of the user's
            // configuration.
            MountPacks.OpenKey.Value = new KeyboardShortcut(KeyCode.Tab);
            MountPacks.RemoveKey.Value = new KeyboardShortcut(KeyCode.Tab, KeyCode.LeftShift);
            inputAllowed = true;
            // Hover points straight at the mount object.
            HarmonyLib.AccessTools.Field(typeof(Player), "m_hovering").SetValue(player, legacy.gameObject);
            // TAB held, GUI hidden, all counters zeroed.
            held.Add(KeyCode.Tab); visible = false; resets = removals = opens = shows = 0;
            // The delegate MountPacks cached; check 298 confirms the TakeInput patch takes effect
            // through it.
            Func<Player, bool> takeInput = (Func<Player, bool>)AccessTools.Field(typeof(MountPacks), "TakeInput").GetValue(null);
            Check(ZInput.GetKeyDown(KeyCode.Tab) && !InventoryGui.IsVisible() && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() && !MountPanel.Blocked, "scoped UI fixture key/lifecycle guard preconditions");
            Check(takeInput(player), "scoped UI fixture patches the cached native input delegate");
            Check(((Humanoid)player).GetHoverObject() == legacy.gameObject, "scoped UI fixture native hover field");
            // The inactive hierarchy hides the Character from the default lookup, so native
            // targeting finds nothing; the Target prefix is applied only after this check.
            Check(!legacy.gameObject.GetComponentInParent<Character>() && !MountPacks.Target(player), "native targeting excludes an inactive fixture hierarchy");
            Patch(typeof(MountPacks), "Target", nameof(Target));
            Check(MountPacks.Target(player) == legacy.Animal, "scoped simulated target resolver for inactive rigs");
            // Bind resolves through the fixtures map, and the mount must be usable and saddled.
            Check(MountPacks.Bind(legacy.Animal) == legacy && legacy.Usable && legacy.Saddled, "scoped UI fixture storage preconditions");
            // An on-foot TAB must show the player GUI once, request the hovered mount once and
            // reset the Inventory button once. Current stays null because Show received no
            // container.
            MountPacks.Input(gui);
            Check(shows == 1 && opens == 1 && resets == 1 && selected == legacy && MountPacks.Current(gui) == null,
                "simulated on-foot TAB opens player GUI and requests hovered mount without native toggle conflict; shows=" + shows + " opens=" + opens + " resets=" + resets);
            // With no hover target, TAB must leave all counters unchanged.
            visible = false; HarmonyLib.AccessTools.Field(typeof(Player), "m_hovering").SetValue(player, null);
            int priorShows = shows, priorOpens = opens, priorResets = resets;
            MountPacks.Input(gui);
            Check(shows == priorShows && opens == priorOpens && resets == priorResets, "TAB without a hovered equipped mount leaves native player inventory input untouched");
            // Uses the mount's own saddle if it has one, otherwise an inactive child Sadle.
            Sadle simulatedSadle = legacy.Animal.GetComponent<Tameable>().m_saddle;
            if (!simulatedSadle)
            {
                GameObject saddleObj = new GameObject("ZF_035_simulated_saddle"); saddleObj.SetActive(false); saddleObj.transform.SetParent(legacy.transform, false); objects.Add(saddleObj);
                simulatedSadle = saddleObj.AddComponent<Sadle>();
            }
            // Links the saddle to the mount and makes it the player's doodad controller, so Target
            // takes its ridden branch.
            HarmonyLib.AccessTools.Field(typeof(Sadle), "m_character").SetValue(simulatedSadle, legacy.Animal);
            HarmonyLib.AccessTools.Field(typeof(Player), "m_doodadController").SetValue(player, simulatedSadle);
            MountPacks.Input(gui);
            Check(shows == priorShows + 1 && opens == priorOpens + 1 && selected == legacy, "simulated mounted TAB selects ridden mount without a hover target");
            // Shift held while mounted: a remove request is expected instead of an open.
            visible = false; held.Add(KeyCode.LeftShift); priorOpens = opens; priorShows = shows;
            MountPacks.Input(gui);
            Check(removals == 1 && opens == priorOpens && shows == priorShows, "mounted Shift+TAB requests empty pair removal rather than opening inventory");
            // Right Shift alone must also match the default remove shortcut.
            held.Remove(KeyCode.LeftShift); held.Add(KeyCode.RightShift); MountPacks.Input(gui); Check(removals == 2, "right Shift accepted for default remove shortcut"); held.Remove(KeyCode.RightShift);
            // Blocked input must produce no reset and no show.
            visible = false; inputAllowed = false; priorResets = resets; MountPacks.Input(gui); Check(resets == priorResets && shows == priorShows, "blocked native input leaves TAB untouched"); inputAllowed = true;
            // With the mount's container open, Shift+TAB must close it through the Close prefix,
            // release the lease so CanEdit is false, and then request removal.
            GrantOpen(legacy); visible = true; MountPacks.Current(gui) = legacy.Container; held.Add(KeyCode.LeftShift); MountPacks.Input(gui);
            Check(removals == 3 && MountPacks.Current(gui) == null && !legacy.CanEdit, "Shift+TAB from open mount inventory closes/releases it before removal request");
            held.Remove(KeyCode.LeftShift);
            // Plain TAB in a visible GUI must do nothing, leaving the close to native handling.
            GrantOpen(legacy); visible = true; MountPacks.Current(gui) = legacy.Container; priorResets = resets; MountPacks.Input(gui);
            Check(resets == priorResets && MountPacks.Current(gui) == legacy.Container, "unmodified TAB in visible GUI remains available to native close behavior");
            // Closes the mount inventory and hides the GUI before the queued-open checks.
            MountPacks.Close(legacy); visible = false;

            // Queued open completes through a generated token; cancellation
            // releases the current native lease before a late server result.
            string token = Guid.NewGuid().ToString("N");
            // Sets the private pending-open state by hand: owner session, a deadline 10 seconds
            // ahead, the request token and the requesting GUI.
            HarmonyLib.AccessTools.Field(typeof(MountPackStorage), "openOwner").SetValue(legacy, ZDOMan.GetSessionID());
            HarmonyLib.AccessTools.Field(typeof(MountPackStorage), "openRequested").SetValue(legacy, Time.realtimeSinceStartup + 10f);
            HarmonyLib.AccessTools.Field(typeof(MountPackStorage), "openToken").SetValue(legacy, token);
            HarmonyLib.AccessTools.Field(typeof(MountPackStorage), "requestedGui").SetValue(legacy, gui);
            var accept = HarmonyLib.AccessTools.Method(typeof(MountPackStorage), "ReceiveOpenResult");
            // A result with another token must leave waitingOpen at 0.
            accept.Invoke(legacy, new object[] { ZDOMan.GetSessionID(), Guid.NewGuid().ToString("N"), true });
            Check((float)HarmonyLib.AccessTools.Field(typeof(MountPackStorage), "waitingOpen").GetValue(legacy) == 0f, "unrelated open result ignored");
            // The matching token sets waitingOpen to a time after now.
            accept.Invoke(legacy, new object[] { ZDOMan.GetSessionID(), token, true });
            Check((float)HarmonyLib.AccessTools.Field(typeof(MountPackStorage), "waitingOpen").GetValue(legacy) > Time.realtimeSinceStartup, "matching open result accepted");
            // Closing the player GUI must cancel the pending attachment.
            MountPacks.CancelGui(gui);
            Check((float)HarmonyLib.AccessTools.Field(typeof(MountPackStorage), "waitingOpen").GetValue(legacy) == 0f, "closing player inventory cancels pending mount attachment");
            // A grant carrying the cancelled token, followed by one Update tick, must release that
            // lease, clear the reader and leave the GUI closed.
            GrantOpen(legacy, token);
            HarmonyLib.AccessTools.Method(typeof(MountPackStorage), "Update").Invoke(legacy, Array.Empty<object>());
            Check(!legacy.CanEdit && legacyZdo.GetLong("zf_mount_pack_reader_v1", 0L) == 0L && MountPacks.Current(gui) == null, "late cancelled grant releases its own lease without reopening GUI");
            // A repeated result for the cancelled token must not restart the wait.
            accept.Invoke(legacy, new object[] { ZDOMan.GetSessionID(), token, true });
            Check((float)HarmonyLib.AccessTools.Field(typeof(MountPackStorage), "waitingOpen").GetValue(legacy) == 0f, "late result cannot resurrect cancelled request");
            // Reports how many checks passed and what the run covers.
            Plugin.Info(string.Format("ISOLATED 035 {0} pair/capacity/recipe and simulated TAB routing checks passed. Native item codecs/ZDOs/recovery drops; UI/key/ownership timing simulated. No loaded world, rendered inventory, riding or two-client qualification.", checks));
        }
        catch (Exception e) { Plugin.Error("ISOLATED 035 FAILED " + e); }
        finally
        {
            // Cleared first, while gui still refers to the fixture.
            if (gui) MountPacks.Current(gui) = null;
            // Unpatching first lets every later cleanup call run the native methods; then the
            // static fixture state is reset.
            hooks.UnpatchSelf(); held.Clear(); fixtures.Clear(); gui = null; selected = null; player = null;
            // Recovery drops created during the run are collected here so the loops below destroy
            // their objects and destroy their ZDOs.
            foreach (ItemDrop d in Drops().Where(d => !oldDrops.Contains(d.GetInstanceID())))
            { if (!objects.Contains(d.gameObject)) objects.Add(d.gameObject); ZDO zdo = d.GetComponent<ZNetView>().GetZDO(); if (!records.Contains(zdo)) records.Add(zdo); }
            // MountPacks.End runs before the prior local player is restored.
            MountPacks.End(); Player.m_localPlayer = priorLocal; Player.m_localPlayerExists = wasLocalExists;
            // Reinstalls the prior item database and GUI instances.
            dbField.SetValue(null, priorDb); guiField.SetValue(null, priorGui);
            // Restores the config values captured at the start.
            MountPacks.Columns.Value = priorColumns; MountPacks.Rows.Value = priorRows; MountPacks.MaxPairs.Value = priorPairs;
            MountPacks.OpenKey.Value = priorOpen; MountPacks.RemoveKey.Value = priorRemove;
            // Destroys every recorded object, including recovery drops added just above; objects
            // already destroyed are skipped.
            foreach (GameObject o in objects) if (o) UnityEngine.Object.DestroyImmediate(o);
            // Unregisters each recorded ZDO from the scene map before destroying it.
            foreach (ZDO zdo in records) { instances.Remove(zdo); ZDOMan.instance.DestroyZDO(zdo); }
            // Restores the prior bag prefab entry, or removes the one added here.
            if (priorBagPrefab) prefabs[StringExtensionMethods.GetStableHashCode("Ellavex_MountSaddlebags")] = priorBag; else prefabs.Remove(StringExtensionMethods.GetStableHashCode("Ellavex_MountSaddlebags"));
            // Rebuilding the recipe after the database is restored resolves it against the prior
            // items, then the prior lifecycle flags are restored.
            MountPacks.RefreshRecipe(); Plugin.ConfigReady = priorConfig; PlacementLifecycle.Ending = priorEnding;
        }
    }
}
