/*
 * Runs a self-contained check of the mount pack feature. Inspect first saves every global it will
 * change: config values, the local player, the ObjectDB and InventoryGui singletons, and one scene
 * prefab-cache entry. It then installs a small item registry and inactive fixtures under root, and
 * runs a chain of Expect assertions over defaults, the recipe, pair capacity and persistence,
 * death recovery, legacy data, lease cancelling and TAB routing. The static fields are shared
 * between Inspect and the Harmony prefixes: Inspect sets the inputs, and the prefixes report
 * counters and the selected storage. The first failed Expect throws and skips the remaining
 * checks, while finally always restores the saved state and destroys what was created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace RenteNo
{
    // Runs the pack, recipe and input checks against an isolated temporary item registry and inactive fixtures,
    // and removes everything it created afterwards.
    internal static class Release035Diagnostics
    {
        /// <summary>
        /// Keys the Key prefix reports as pressed. Tests add and remove Tab and either Shift to
        /// simulate chords such as Shift+TAB.
        /// </summary>
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        /// <summary>
        /// Maps each fixture Character to its storage. The Bind, Target, Open and Remove prefixes
        /// intercept only members of this map and let every other call run the original.
        /// </summary>
        private static readonly Dictionary<Character, MountPackStorage> fixtures = new Dictionary<Character, MountPackStorage>();
        /// <summary>
        /// Inactive simulated GUI. The Show and Close prefixes act only when their instance is this
        /// object.
        /// </summary>
        private static InventoryGui gui;
        private static Player player;
        private static bool visible, inputAllowed;
        /// <summary>
        /// Call counters that the prefixes increment. Checks compare them before and after each
        /// MountPacks.Input call.
        /// </summary>
        private static int shows, opens, removals, resets;
        /// <summary>
        /// Last fixture storage passed to the intercepted RequestOpen or RequestRemove.
        /// </summary>
        private static MountPackStorage selected;

        /// <summary>
        /// Each prefix returning false skips the original, so __result becomes the value the caller
        /// sees. Key is patched onto both GetKeyDown and GetKey, so a held key reads as pressed and
        /// as newly pressed on every call.
        /// </summary>
        private static bool Key(KeyCode key, ref bool __result) { __result = held.Contains(key); return false; }
        private static bool Visible(ref bool __result) { __result = visible; return false; }
        /// <summary>
        /// Only the fixture player's TakeInput is overridden. Any other player falls through to the
        /// original.
        /// </summary>
        private static bool Input(Player __instance, ref bool __result) { if (__instance != player) return true; __result = inputAllowed; return false; }
        private static bool Bind(Character c, ref MountPackStorage __result) { MountPackStorage s; if (!fixtures.TryGetValue(c, out s)) return true; __result = s; return false; }
        /// <summary>
        /// Replacement target resolver for inactive rigs. A saddle the player is riding wins over
        /// the hover object, and the hover lookup passes true to include inactive parents. Any
        /// character not in fixtures yields null.
        /// </summary>
        private static bool Target(Player player, ref Character __result)
        {
            if (player != Release035Diagnostics.player) return true;
            var sadle = player.GetDoodadController() as Sadle; var hover = player.GetHoverObject();
            var c = sadle ? sadle.GetCharacter() : hover ? hover.GetComponentInParent<Character>(true) : null;
            __result = c && fixtures.ContainsKey(c) ? c : null; return false;
        }
        /// <summary>
        /// Marks the GUI visible, counts the call and stores the container as the current one,
        /// without running the real Show.
        /// </summary>
        private static bool Show(InventoryGui __instance, Container container)
        {
            if (__instance != gui) return true;
            visible = true; shows++; MountPacks.Current(__instance) = container; return false;
        }
        /// <summary>
        /// Releases the lease of the previously current container through SetInUse(false), then
        /// clears the current slot.
        /// </summary>
        private static bool Close(InventoryGui __instance)
        {
            if (__instance != gui) return true;
            var old = MountPacks.Current(__instance); if (old) old.SetInUse(false); MountPacks.Current(__instance) = null; return false;
        }
        /// <summary>
        /// Instead of sending a network open request, counts it and records which fixture storage
        /// asked.
        /// </summary>
        private static bool Open(MountPackStorage __instance)
        {
            if (!fixtures.Values.Contains(__instance)) return true;
            opens++; selected = __instance; return false;
        }
        private static bool Remove(MountPackStorage __instance)
        {
            if (!fixtures.Values.Contains(__instance)) return true;
            removals++; selected = __instance; return false;
        }
        /// <summary>
        /// Suppresses every button reset and counts only those for the "Inventory" button, which
        /// the TAB checks expect exactly once when opening.
        /// </summary>
        private static bool Reset(string name) { if (name == "Inventory") resets++; return false; }

        /// <summary>
        /// root is the parent of all spawned objects. Every passed Expect increments checks, which
        /// appears in the final log line.
        /// </summary>
        internal static void Inspect(Transform root)
        {
            int checks = 0;
            // Snapshot of globals and config values. Finally writes each of them back whether the
            // checks pass or throw.
            bool oldReady = Plugin.ConfigReady, oldEnding = PlacementLifecycle.Ending, exists = Player.m_localPlayerExists;
            var oldPlayer = Player.m_localPlayer;
            var oldDb = ObjectDB.instance; var oldGui = InventoryGui.instance;
            int oldColumns = MountPacks.Columns.Value, oldRows = MountPacks.Rows.Value, oldPairs = MountPacks.MaxPairs.Value;
            KeyboardShortcut oldOpen = MountPacks.OpenKey.Value, oldRemove = MountPacks.RemoveKey.Value;

            var objects = new List<GameObject>(); var records = new List<ZDO>();
            // Private scene maps read through reflection. Track inserts fixture records into
            // instances, and the bag prefab is placed into named so lookups by hash resolve to the
            // test registry's prefab.
            var instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance);
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance);
            var dbField = AccessTools.Field(typeof(ObjectDB), "m_instance"); var guiField = AccessTools.Field(typeof(InventoryGui), "m_instance");
            // oldCache records whether a bag entry existed before the run, so finally either
            // restores oldBag or removes the entry.
            bool oldCache = named.TryGetValue("Ellavex_MountSaddlebags".GetStableHashCode(), out var oldBag);
            // Instance IDs of drops that existed before the run. Finally collects only drops
            // created during it.
            var old = new HashSet<int>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(d => d.GetInstanceID()));
            // Each bag gets a fresh random ticket. PackTransfers.Receive keys its duplicate check
            // on this ticket (see the repeated Receive below).
            ItemDrop.ItemData Bag() { var bag = MItem("Ellavex_MountSaddlebags", 1); bag.m_customData["zf_pack_ticket_v1"] = Guid.NewGuid().ToString("N"); return bag; }
            // Only pack items whose network view holds a valid record count as recovery drops.
            ItemDrop[] Drops() { return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => MountPacks.IsItem(d.m_itemData) && d.GetComponent<ZNetView>() && d.GetComponent<ZNetView>().IsValid()).ToArray(); }
            // A dedicated Harmony id, so UnpatchSelf in finally removes exactly these prefixes and
            // no other patches.
            var hooks = new Harmony("RenteNo.fixture035");
            void Expect(bool value, string label)
            {
                if (!value) throw new InvalidOperationException(label);
                checks++;
            }
            // args selects an overload, needed for the ZInput key methods that take a KeyCode and
            // a bool.
            void Patch(Type type, string method, string prefix, Type[] args = null)
            {
                hooks.Patch(AccessTools.Method(type, method, args), prefix: new HarmonyMethod(AccessTools.Method(typeof(Release035Diagnostics), prefix)));
            }
            // Instantiates the registered prefab under root at (1000001, 1000001, 1000001). It
            // keeps the prefab name, which Track hashes, and adds the object to the cleanup list.
            GameObject Spawn(string name)
            {
                var spawned = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(name), root, false);
                spawned.name = name; spawned.transform.position = Vector3.one * 1000001f; objects.Add(spawned); return spawned;
            }
            // Creates a record owned by this session with 500 health and the name hash as prefab.
            // It then wires the view into the private view fields of Character, Tameable and
            // BaseAI, so those components read this record.
            ZNetView Track(GameObject target)
            {
                var view = target.GetComponent<ZNetView>() ?? target.AddComponent<ZNetView>();
                var record = ZDOMan.instance.CreateNewZDO(target.transform.position, target.name.GetStableHashCode());
                record.SetPrefab(target.name.GetStableHashCode()); record.SetOwner(ZDOMan.GetSessionID()); record.Set(ZDOVars.s_health, 500f);
                records.Add(record);
                // Registered in the scene's instance map. Cleanup removes every record here before
                // destroying it.
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, record); instances[record] = view;
                foreach (var type in new[] { typeof(Character), typeof(Tameable), typeof(BaseAI) })
                {
                    var component = target.GetComponent(type);
                    if (component) AccessTools.Field(type, "m_nview").SetValue(component, view);
                }
                // Tameable also needs its character reference, which is set here directly.
                if (target.GetComponent<Tameable>()) AccessTools.Field(typeof(Tameable), "m_character").SetValue(target.GetComponent<Tameable>(), target.GetComponent<Character>());
                return view;
            }
            // Marks the animal tamed and saddled both on the component and in its record, then
            // attaches and initializes storage. The fixture is registered in fixtures so the
            // prefixes recognize it.
            MountPackStorage Fixture(string kind)
            {
                var body = Spawn(kind); var view = Track(body); var character = body.GetComponent<Character>();
                AccessTools.Field(typeof(Character), "m_tamed").SetValue(character, true);
                view.GetZDO().Set(ZDOVars.s_tamed, true); view.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
                var storage = body.AddComponent<MountPackStorage>(); storage.Initialize(character, view);
                fixtures.Add(character, storage); return storage;
            }
            try
            {
                // Checks the declared config defaults, not the current values: 3 columns × 2 rows
                // gives six slots per pair, with one pair allowed.
                Expect(MountPacks.Columns.DefaultValue.Equals(3) && MountPacks.Rows.DefaultValue.Equals(2) && MountPacks.MaxPairs.DefaultValue.Equals(1), "six slots per pair and one-pair default");
                Expect(MountPacks.OpenKey.DefaultValue.Equals(new KeyboardShortcut(KeyCode.Tab)) && MountPacks.RemoveKey.DefaultValue.Equals(new KeyboardShortcut(KeyCode.Tab, KeyCode.LeftShift)), "requested TAB and Shift+TAB defaults");
                Expect(MountPacks.Cost.DefaultValue.Equals("Iron:10,LeatherScraps:20,BronzeNails:20,TrollHide:15"), "requested common Bjorn/Lox recipe default");
                // Forces the config to those defaults so the capacity numbers below hold no matter
                // what the user configured.
                Plugin.ConfigReady = true; PlacementLifecycle.Ending = false; MountPacks.Columns.Value = 3; MountPacks.Rows.Value = 2; MountPacks.MaxPairs.Value = 1;
                // Replace the process-global database with a tiny isolated registry containing the real vanilla
                // materials and mod item, so the registered recipe is checked without touching the live database.
                var dbGo = new GameObject("ZF_035_item_database"); dbGo.transform.SetParent(root, false); objects.Add(dbGo);
                // FineWood is included only as cargo for the deposit checks. The other four are
                // the recipe materials.
                var db = dbGo.AddComponent<ObjectDB>(); foreach (string id in new[] { "Iron", "LeatherScraps", "BronzeNails", "TrollHide", "FineWood", "Ellavex_MountSaddlebags" }) db.m_items.Add(Jotunn.Managers.PrefabManager.Instance.GetPrefab(id));
                // UpdateRegisters builds the registry's lookup tables before it is installed as
                // the static instance.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>()); dbField.SetValue(null, db);
                named["Ellavex_MountSaddlebags".GetStableHashCode()] = db.GetItemPrefab("Ellavex_MountSaddlebags");
                // Refresh the same recipe after installing the isolated registry so its stable material hashes resolve.
                MountPacks.RefreshRecipe();
                // Reads the recipe held by the private static item field, so the check covers the
                // object actually registered.
                var recipe = ((CustomItem)AccessTools.Field(typeof(MountPacks), "item").GetValue(null)).Recipe.Recipe;
                // Requires exactly four resources, each matching the material name and amount in
                // the default cost string.
                Expect(recipe.m_resources.Length == 4 && recipe.m_resources.Any(r => r.m_resItem.name == "Iron" && r.m_amount == 10) && recipe.m_resources.Any(r => r.m_resItem.name == "LeatherScraps" && r.m_amount == 20) && recipe.m_resources.Any(r => r.m_resItem.name == "BronzeNails" && r.m_amount == 20) && recipe.m_resources.Any(r => r.m_resItem.name == "TrollHide" && r.m_amount == 15), "actual registered recipe resolves all four native materials and amounts");
                var playerGo = Spawn("Player"); var playerView = Track(playerGo); player = playerGo.GetComponent<Player>();
                // Writing 731035 into the player record and reading it back through GetPlayerID
                // shows the ID comes from the record.
                playerView.GetZDO().Set(ZDOVars.s_playerID, 731035L); Expect(player.GetPlayerID() == 731035L, "fixture player ID uses native ZDO storage");
                Player.m_localPlayer = player; Player.m_localPlayerExists = true;

                // Each species runs the whole pair lifecycle, starting from a pair limit of 1.
                foreach (string species in new[] { "Bjorn", "Lox", "Asksvin", "Moose" })
                {
                    MountPacks.MaxPairs.Value = 1; var m = Fixture(species); var z = m.View.GetZDO();
                    var first = Bag(); var second = Bag();
                    // The first pair must load a 3 × 2 grid, which is 6 slots.
                    Expect(m.Apply(first) && m.PairCount == 1 && m.EnsureContainer() && m.Load() && m.Inventory.GetWidth() * m.Inventory.GetHeight() == 6, species + " first pair exposes six native slots");
                    // The raw grid bytes are captured first, so the rejected second Apply can be
                    // shown to have written nothing.
                    var firstBytes = z.GetByteArray("zf_mount_pack_items_v1"); Expect(!m.Apply(second) && m.PairCount == 1 && z.GetByteArray("zf_mount_pack_items_v1", null).SequenceEqual(firstBytes), species + " second pair denied under default limit without writes");
                    // Once the limit is raised to 2, the second bag arrives through the transfer
                    // path with its own ticket.
                    MountPacks.MaxPairs.Value = 2; var t = second.m_customData["zf_pack_ticket_v1"]; PackTransfers.Receive(m, ZDOMan.GetSessionID(), t, MountPackCodec.Unit(second));
                    // Pairs stack vertically: width stays 3 and height doubles to 4, which is 12
                    // slots.
                    Expect(m.PairCount == 2 && m.EnsureContainer() && m.Load() && m.Inventory.GetWidth() == 3 && m.Inventory.GetHeight() == 4, species + " second craftable pair exposes twelve slots");
                    // Replaying the same ticket keeps two pairs, and the receipts string still
                    // holds a single entry.
                    PackTransfers.Receive(m, ZDOMan.GetSessionID(), t, MountPackCodec.Unit(second)); Expect(m.PairCount == 2 && z.GetString("zf_mount_pack_receipts_v1", "").Split(';').Length == 1, species + " second pair's duplicate request cannot create a third pair");
                    Expect(!m.Apply(Bag()) && m.PairCount == 2, species + " third pair rejected");
                    // WriteOpen grants an edit lease first. Slot (0,0) lies in pair one (rows
                    // 0–1), and (1,2) lies in pair two (rows 2–3).
                    WriteOpen(m); Expect(m.Inventory.AddItem(MItem("Iron", 10), new Vector2i(0, 0)) && m.Inventory.AddItem(MItem("FineWood", 11), new Vector2i(1, 2)), species + " deposit into both native grid partitions");
                    // Pair one persists under the items_v1 key and pair two under DataKey(1). Each
                    // decodes as its own 3 × 2 grid.
                    var first12 = z.GetByteArray("zf_mount_pack_items_v1"); var last12 = z.GetByteArray(MountPackStorage.DataKey(1));
                    var d12 = MountPackCodec.Read(first12, 3, 2, null, 1); var f12 = MountPackCodec.Read(last12, 3, 2, null, 1);
                    Expect(d12.CountItems("$item_iron") == 10 && f12.CountItems("$item_finewood") == 11, species + " each pair has its own persisted local grid and cargo");
                    // Lowering the pair limit or capacity must never orphan the retained bytes of filled pairs.
                    m.SetInUse(false);
                    // Shrinks the limit to 1 and capacity to 2 × 1 while both pairs hold items.
                    MountPacks.MaxPairs.Value = 1; MountPacks.Columns.Value = 2; MountPacks.Rows.Value = 1; m.ResizeEmpty();
                    // Both pairs and 12 slots remain, and both raw grids stay byte-identical.
                    Expect(m.PairCount == 2 && m.Inventory.GetWidth() * m.Inventory.GetHeight() == 12 && z.GetByteArray("zf_mount_pack_items_v1", null).SequenceEqual(first12) && z.GetByteArray(MountPackStorage.DataKey(1), null).SequenceEqual(last12), species + " lowering pair limit and capacity preserves filled equipment");
                    Expect(!m.Drop(false), species + " no filled pair removable");
                    MountPacks.MaxPairs.Value = 2; MountPacks.Columns.Value = 3; MountPacks.Rows.Value = 2;
                    // Removing FineWood from the registry makes pair two's cargo unresolvable.
                    var trapMaterial = db.GetItemPrefab("FineWood"); db.m_items.Remove(trapMaterial); AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>());
                    // Release then Initialize forces a fresh load from the stored bytes.
                    m.Release(); m.Initialize(m.GetComponent<Character>(), m.GetComponent<ZNetView>()); m.EnsureContainer();
                    // The load must fail, leaving both stored grids unchanged.
                    Expect(!m.Load() && z.GetByteArray("zf_mount_pack_items_v1", null).SequenceEqual(first12) && z.GetByteArray(MountPackStorage.DataKey(1), null).SequenceEqual(last12), species + " missing second-pair item fails closed without partial data replacement");
                    // Restoring FineWood makes the same bytes loadable again.
                    db.m_items.Add(trapMaterial); AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>());
                    m.Release(); m.Initialize(m.GetComponent<Character>(), m.GetComponent<ZNetView>());
                    Expect(m.EnsureContainer() && m.Load() && m.Inventory.CountItems("$item_iron") == 10 && m.Inventory.CountItems("$item_finewood") == 11, species + " reload restores both pair contents");
                    // Taking the 10 iron out of (0,0) leaves pair one empty.
                    WriteOpen(m); m.Inventory.RemoveItem(m.Inventory.GetItemAt(0, 0)); m.SetInUse(false);
                    // Dropping the empty pair shifts pair two's bytes under the items_v1 key and
                    // its bag description under item_v1.
                    Expect(m.Drop(false) && m.PairCount == 1 && z.GetByteArray("zf_mount_pack_items_v1", null).SequenceEqual(last12) && z.GetString("zf_mount_pack_item_v1") == MountPackCodec.Unit(second), species + " empty first pair removed and filled second pair retained exactly");
                    Expect(m.EnsureContainer() && m.Load() && m.Inventory.GetWidth() * m.Inventory.GetHeight() == 6 && m.Inventory.CountItems("$item_finewood") == 11, species + " retained pair now occupies first six slots");
                    Expect(m.Apply(Bag()) && m.EnsureContainer() && m.Load() && m.PairCount == 2, species + " empty second pair can be equipped again");
                    // The re-equipped second pair is empty, so it is the one removed, and the
                    // filled first pair keeps its bytes.
                    Expect(m.Drop(false) && m.PairCount == 1 && z.GetByteArray("zf_mount_pack_items_v1", null).SequenceEqual(last12), species + " empty last pair removed without changing filled first pair");

                    // A 3 × 2 grid with 7 iron at (2,1), stored on the bag as cargo that Apply
                    // loads into the new pair.
                    var recovery = new Inventory("recovery", null, 3, 2); recovery.AddItem(MItem("Iron", 7), new Vector2i(2, 1));
                    var bag = Bag(); bag.m_customData["zf_pack_cargo_v1"] = MountPackCodec.Pack(recovery); Expect(m.Apply(bag) && m.PairCount == 2, species + " recovered second pair restores its contents");
                    // Capture the exact two raw grids.
                    first12 = z.GetByteArray("zf_mount_pack_items_v1"); last12 = z.GetByteArray(MountPackStorage.DataKey(1));
                    // Remove the cargo material prefabs, so neither pair's contents can be instantiated on death.
                    var iron = db.GetItemPrefab("Iron");
                    // trapMaterial was added back earlier, so this removes both cargo materials
                    // and neither pair's items can be created.
                    db.m_items.Remove(trapMaterial); db.m_items.Remove(iron); AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>());
                    // The drop list is captured before the animal's private dead flag is set.
                    var before = Drops(); AccessTools.Field(typeof(Character), "m_isDead").SetValue(m.Animal, true);
                    Expect(m.Drop(true) && !m.Equipped && m.PairCount == 0, species + " death without either cargo prefab recovers both raw partitions");
                    // Exactly two new drops must appear, one for each pair.
                    var recovered = Drops().Where(d => !before.Contains(d)).ToArray(); Expect(recovered.Length == 2, species + " exactly two native network recovery items, no duplicated cargo");
                    db.m_items.Add(trapMaterial); db.m_items.Add(iron); AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>());
                    // Each drop's cargo is unpacked and re-saved so it can be compared byte for
                    // byte with the captured grids.
                    var alternatives = recovered.Select(d => MountPackCodec.Save(MountPackCodec.Unpack(d.m_itemData.m_customData["zf_pack_cargo_v1"]))).ToArray();
                    // Each raw grid must match exactly one drop, which rules out duplicated or
                    // swapped cargo.
                    Expect(alternatives.Count(x => x.SequenceEqual(first12)) == 1 && alternatives.Count(x => x.SequenceEqual(last12)) == 1, species + " each physical bag restores exactly its own cargo");
                    m.Release();
                }

                // A pair equipped by an older version keeps its whole cargo under the single legacy key. Bool-only
                // equipment must initialize pair one and retain the original bytes.
                var m2 = Fixture("Lox"); var cargo = new Inventory("legacy", null, 4, 2); var keep = MItem("FineWood", 17); keep.m_customData["original"] = "keep"; cargo.AddItem(keep, new Vector2i(3, 1));
                // Legacy layout: a 4 × 2 grid with the item at (3,1), a column outside the default
                // 3 × 2.
                var legacy = MountPackCodec.Save(cargo); var lz = m2.View.GetZDO();
                // Only the bool flag and legacy keys are written, with no pair count.
                lz.Set("zf_mount_packs_v1", true); lz.Set("zf_mount_pack_width_v1", 4); lz.Set("zf_mount_pack_height_v1", 2);
                lz.Set("zf_mount_pack_items_v1", legacy); lz.Set("zf_mount_pack_item_v1", MountPackCodec.Unit(Bag()));
                Expect(m2.PairCount == 1 && m2.EnsureContainer() && m2.Load(), "legacy v1 bool-only equipment initializes one pair");
                // The occupied fourth column keeps the grid at 8 slots, and the legacy bytes stay
                // unchanged.
                m2.ResizeEmpty(); Expect(m2.Inventory.GetWidth() * m2.Inventory.GetHeight() == 8 && lz.GetByteArray("zf_mount_pack_items_v1", null).SequenceEqual(legacy), "legacy occupied slot outside six-slot default is retained");
                // With the grid emptied, ResizeEmpty falls back to the configured 3 × 2.
                WriteOpen(m2); m2.Inventory.RemoveAll(); m2.SetInUse(false); m2.ResizeEmpty(); Expect(m2.Inventory.GetWidth() * m2.Inventory.GetHeight() == 6, "emptied legacy pair adopts six slots");

                // Cancelling must clear a pending open lease even before the container exists.
                var m3 = Fixture("Bjorn"); Expect(m3.Apply(Bag()) && !m3.Container, "new equipment can await its container wrapper");
                // Simulates a pending lease: this session as reader plus a random token.
                m3.View.GetZDO().Set("zf_mount_pack_reader_v1", ZDOMan.GetSessionID()); m3.View.GetZDO().Set("zf_mount_pack_reader_token_v2", Guid.NewGuid().ToString("N"));
                // SetInUse(false) must clear both the reader and the token even without a
                // container.
                m3.SetInUse(false); Expect(m3.View.GetZDO().GetLong("zf_mount_pack_reader_v1") == 0L && m3.View.GetZDO().GetString("zf_mount_pack_reader_token_v2").Length == 0, "cancelled lease released even before container initialization");
                m3.Release();

                // An inactive simulated inventory root keeps the player's real UI untouched and runs no Start,
                // Update or rendering.
                var guiGo = new GameObject("ZF_035_simulated_GUI"); guiGo.SetActive(false); guiGo.transform.SetParent(root, false); objects.Add(guiGo);
                gui = guiGo.AddComponent<InventoryGui>(); guiField.SetValue(null, gui);
                // From here on, key state, GUI visibility, input permission, binding and the
                // network open and remove requests come from the prefixes and the shared fields.
                Patch(typeof(ZInput), "GetKeyDown", nameof(Key), new[] { typeof(KeyCode), typeof(bool) });
                Patch(typeof(ZInput), "GetKey", nameof(Key), new[] { typeof(KeyCode), typeof(bool) });
                Patch(typeof(ZInput), "ResetButtonStatus", nameof(Reset));
                Patch(typeof(InventoryGui), "IsVisible", nameof(Visible));
                Patch(typeof(InventoryGui), "Show", nameof(Show));
                Patch(typeof(InventoryGui), "CloseContainer", nameof(Close));
                Patch(typeof(Player), "TakeInput", nameof(Input));
                Patch(typeof(MountPacks), "Bind", nameof(Bind));
                Patch(typeof(MountPackStorage), "RequestOpen", nameof(Open));
                Patch(typeof(MountPackStorage), "RequestRemove", nameof(Remove));
                MountPacks.OpenKey.Value = new KeyboardShortcut(KeyCode.Tab); MountPacks.RemoveKey.Value = new KeyboardShortcut(KeyCode.Tab, KeyCode.LeftShift);
                inputAllowed = true; var go = m2.gameObject;
                // Sets up on-foot TAB: the player hovers m2, Tab is held, the GUI is hidden and
                // all counters start at zero.
                var hoverField = AccessTools.Field(typeof(Player), "m_hovering"); hoverField.SetValue(player, go); held.Add(KeyCode.Tab); visible = false; shows = opens = removals = resets = 0;
                // MountPacks caches a TakeInput delegate. The next check confirms the prefix on
                // Player.TakeInput still applies through it.
                var take = (Func<Player, bool>)AccessTools.Field(typeof(MountPacks), "TakeInput").GetValue(null);
                Expect(ZInput.GetKeyDown(KeyCode.Tab) && !InventoryGui.IsVisible() && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() && !MountPanel.Blocked, "scoped UI fixture key/lifecycle guard preconditions");
                Expect(take(player), "scoped UI fixture patches the cached native input delegate");
                Expect(player.GetHoverObject() == go, "scoped UI fixture native hover field");
                // The native resolver skips the inactive fixture, which is why the Target prefix
                // is installed only after this check.
                Expect(!go.GetComponentInParent<Character>() && !MountPacks.Target(player), "native targeting excludes an inactive fixture hierarchy");
                Patch(typeof(MountPacks), "Target", nameof(Target));
                Expect(MountPacks.Target(player) == m2.Animal, "scoped simulated target resolver for inactive rigs");
                Expect(MountPacks.Bind(m2.Animal) == m2 && m2.Usable && m2.Saddled, "scoped UI fixture storage preconditions");
                // Expected: one Show, one open request, one Inventory reset, and no current
                // container, since the open is only requested.
                MountPacks.Input(gui);
                Expect(shows == 1 && opens == 1 && resets == 1 && selected == m2 && MountPacks.Current(gui) == null, "simulated on-foot TAB opens player GUI and requests hovered mount without native toggle conflict; shows=" + shows + " opens=" + opens + " resets=" + resets);
                visible = false; hoverField.SetValue(player, null);
                int oldShows = shows, oldOpens = opens, oldResets = resets;
                // With nothing hovered, none of the three counters may move.
                MountPacks.Input(gui); Expect(shows == oldShows && opens == oldOpens && resets == oldResets, "TAB without a hovered equipped mount leaves native player inventory input untouched");
                // A saddle is used if the prefab has one; otherwise an inactive one is built under
                // the mount and added to cleanup.
                var saddle = m2.Animal.GetComponent<Tameable>().m_saddle;
                if (!saddle)
                {
                    var art = new GameObject("ZF_035_simulated_saddle"); art.SetActive(false); art.transform.SetParent(m2.transform, false);
                    objects.Add(art); saddle = art.AddComponent<Sadle>();
                }
                AccessTools.Field(typeof(Sadle), "m_character").SetValue(saddle, m2.Animal);
                // Setting the player's controller to the saddle makes Target resolve the ridden
                // mount without hovering.
                AccessTools.Field(typeof(Player), "m_doodadController").SetValue(player, saddle);
                MountPacks.Input(gui); Expect(shows == oldShows + 1 && opens == oldOpens + 1 && selected == m2, "simulated mounted TAB selects ridden mount without a hover target");
                visible = false; held.Add(KeyCode.LeftShift); oldOpens = opens; oldShows = shows;
                // With Shift also held, a removal is requested and neither Show nor open runs.
                MountPacks.Input(gui); Expect(removals == 1 && opens == oldOpens && shows == oldShows, "mounted Shift+TAB requests empty pair removal rather than opening inventory");
                held.Remove(KeyCode.LeftShift); held.Add(KeyCode.RightShift); MountPacks.Input(gui); Expect(removals == 2, "right Shift accepted for default remove shortcut"); held.Remove(KeyCode.RightShift);
                // With TakeInput reporting false, TAB must not reset buttons or show the GUI.
                visible = false; inputAllowed = false; oldResets = resets; MountPacks.Input(gui); Expect(resets == oldResets && shows == oldShows, "blocked native input leaves TAB untouched"); inputAllowed = true;
                // Simulates the mount inventory already open in a visible GUI before Shift+TAB.
                WriteOpen(m2); visible = true; MountPacks.Current(gui) = m2.Container; held.Add(KeyCode.LeftShift); MountPacks.Input(gui);
                // Shift+TAB must close the GUI, which releases the lease through the Close prefix,
                // and then request removal.
                Expect(removals == 3 && MountPacks.Current(gui) == null && !m2.CanEdit, "Shift+TAB from open mount inventory closes/releases it before removal request");
                held.Remove(KeyCode.LeftShift); WriteOpen(m2); visible = true; MountPacks.Current(gui) = m2.Container;
                // Plain TAB while visible must leave the current container alone.
                oldResets = resets; MountPacks.Input(gui); Expect(resets == oldResets && MountPacks.Current(gui) == m2.Container, "unmodified TAB in visible GUI remains available to native close behavior");
                MountPacks.Close(m2); visible = false;

                // Only the matching open result is accepted. After cancellation a late grant releases its own lease
                // without opening the GUI.
                string ticket = Guid.NewGuid().ToString("N");
                // Sets up private pending-open state: this session as owner, a deadline 10 seconds
                // ahead, the expected token and the requesting GUI.
                AccessTools.Field(typeof(MountPackStorage), "openOwner").SetValue(m2, ZDOMan.GetSessionID());
                AccessTools.Field(typeof(MountPackStorage), "openRequested").SetValue(m2, Time.realtimeSinceStartup + 10f);
                AccessTools.Field(typeof(MountPackStorage), "openToken").SetValue(m2, ticket);
                AccessTools.Field(typeof(MountPackStorage), "requestedGui").SetValue(m2, gui);
                var apply = AccessTools.Method(typeof(MountPackStorage), "ReceiveOpenResult");
                // A result carrying a different token must leave waitingOpen at 0.
                apply.Invoke(m2, new object[] { ZDOMan.GetSessionID(), Guid.NewGuid().ToString("N"), true });
                Expect((float)AccessTools.Field(typeof(MountPackStorage), "waitingOpen").GetValue(m2) == 0f, "unrelated open result ignored");
                apply.Invoke(m2, new object[] { ZDOMan.GetSessionID(), ticket, true });
                // The matching token sets waitingOpen to a future time.
                Expect((float)AccessTools.Field(typeof(MountPackStorage), "waitingOpen").GetValue(m2) > Time.realtimeSinceStartup, "matching open result accepted");
                MountPacks.CancelGui(gui); Expect((float)AccessTools.Field(typeof(MountPackStorage), "waitingOpen").GetValue(m2) == 0f, "closing player inventory cancels pending mount attachment");
                // A grant with the cancelled ticket arrives after cancelling, and Update is
                // invoked to process it.
                WriteOpen(m2, ticket); AccessTools.Method(typeof(MountPackStorage), "Update").Invoke(m2, Array.Empty<object>());
                Expect(!m2.CanEdit && lz.GetLong("zf_mount_pack_reader_v1") == 0L && MountPacks.Current(gui) == null, "late cancelled grant releases its own lease without reopening GUI");
                apply.Invoke(m2, new object[] { ZDOMan.GetSessionID(), ticket, true }); Expect((float)AccessTools.Field(typeof(MountPackStorage), "waitingOpen").GetValue(m2) == 0f, "late result cannot resurrect cancelled request");
                Plugin.Info($"ISOLATED 035 {checks} pair/capacity/recipe and simulated TAB routing checks passed. Native item codecs/ZDOs/recovery drops; UI/key/ownership timing simulated. No loaded world, rendered inventory, riding or two-client qualification.");
            }
            catch (Exception ex) { Plugin.Error("ISOLATED 035 FAILED " + ex); }
            finally
            {
                // Runs whether the checks passed or threw. It clears the shared static state and
                // removes every prefix before any cleanup code calls patched methods.
                if (gui) MountPacks.Current(gui) = null; hooks.UnpatchSelf(); held.Clear(); fixtures.Clear(); gui = null; selected = null; player = null;
                // Recovery drops created during the run are added to the object and record lists,
                // so they are destroyed with the fixtures.
                foreach (var box in Drops().Where(d => !old.Contains(d.GetInstanceID()))) { if (!objects.Contains(box.gameObject)) objects.Add(box.gameObject); var z = box.GetComponent<ZNetView>().GetZDO(); if (!records.Contains(z)) records.Add(z); }
                MountPacks.End(); Player.m_localPlayer = oldPlayer; Player.m_localPlayerExists = exists; dbField.SetValue(null, oldDb); guiField.SetValue(null, oldGui);
                MountPacks.Columns.Value = oldColumns; MountPacks.Rows.Value = oldRows; MountPacks.MaxPairs.Value = oldPairs; MountPacks.OpenKey.Value = oldOpen; MountPacks.RemoveKey.Value = oldRemove;
                // DestroyImmediate removes the objects now instead of at the end of the frame.
                foreach (var o in objects) if (o) UnityEngine.Object.DestroyImmediate(o);
                // Each record leaves the instance map before it is destroyed.
                foreach (var z in records) { instances.Remove(z); ZDOMan.instance.DestroyZDO(z); }
                // Puts the prefab cache back to its state before the run.
                if (oldCache) named["Ellavex_MountSaddlebags".GetStableHashCode()] = oldBag; else named.Remove("Ellavex_MountSaddlebags".GetStableHashCode());
                // Rebuilds the recipe against the restored registry.
                MountPacks.RefreshRecipe();
                Plugin.ConfigReady = oldReady; PlacementLifecycle.Ending = oldEnding;
            }
        }
        /// <summary>
        /// Builds a quality-1 stack by cloning the prefab's item data, so changes to the stack or
        /// custom data stay off the template. It needs ObjectDB.instance to contain the id.
        /// </summary>
        internal static ItemDrop.ItemData MItem(string id, int amount = 1)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(id); var drop = prefab.GetComponent<ItemDrop>();
            var item = drop.m_itemData.Clone(); item.m_dropPrefab = prefab; item.m_stack = amount; item.m_quality = 1; return item;
        }
        /// <summary>
        /// Invokes the private grant handler as this session on behalf of the fixture player, with
        /// a fresh random token unless one is given. It needs player to be set, which finally
        /// clears.
        /// </summary>
        internal static void WriteOpen(MountPackStorage storage, string token = null)
        {
            var method = AccessTools.Method(typeof(MountPackStorage), "ReceiveOpen");
            method.Invoke(storage, new object[] { ZDOMan.GetSessionID(), player.GetPlayerID(), token ?? Guid.NewGuid().ToString("N") });
        }
    }
}
