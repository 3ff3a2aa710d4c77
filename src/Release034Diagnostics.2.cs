/*
 * Runs an isolated self-test of the mount saddlebag storage feature inside a loaded scene,
 * counting passed checks and stopping at the first one that fails. Inspect first saves the global
 * state it will change: the local player, the ObjectDB instance, three storage config values and
 * two plugin flags. It then installs a private item database built from real prefabs and tests, in
 * order, the inventory codec, ward access, and a full storage lifecycle for each of several animal
 * prefabs. Every object and ZDO it creates goes into lists that its finally block destroys, and
 * that block restores all saved state whether the checks passed or threw. Item builds fresh item
 * data from whichever ObjectDB is installed at the time of the call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// The class has no fields, so all fixture state lives in locals of Inspect and each run starts
    /// from the live game state.
    /// </summary>
    internal static class Release034Diagnostics
    {
        /// <summary>
        /// Harmony prefix: assigning __result and returning false skips the original method, so the
        /// patched call reports true. It is attached only around the cheat-flag roundtrip check and
        /// removed in that block's finally.
        /// </summary>
        private static bool AchievementContext(ref bool __result)
        {
            __result = true;
            return false;
        }

        /// <summary>
        /// root parents every GameObject the test creates. The checks depend on one another in
        /// sequence: the item database swap, the local player and the per-animal state all carry
        /// forward, so reordering steps changes what later checks observe.
        /// </summary>
        internal static void Inspect(Transform root)
        {
            // Counts successful Check calls, including those made by Fail, and is reported in the
            // success log.
            var checks = 0;
            // The test owns everything in these two lists: GameObjects are destroyed and ZDOs are
            // unregistered and destroyed in the finally block.
            var objects = new List<GameObject>();
            var records = new List<ZDO>();
            // Private scene map from ZDO to view. Fixture views are inserted here so scene lookups
            // find them, and removed again during cleanup.
            var instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances")
                .GetValue(ZNetScene.instance);
            // Private hash-to-prefab map; the bag prefab is registered here for the duration of
            // the test and removed at the end.
            var prefabs = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")
                .GetValue(ZNetScene.instance);
            // Handle to ObjectDB's static instance field, used both to install the fixture
            // database and to put the original back.
            var oldItemDB = AccessTools.Field(typeof(ObjectDB), "m_instance");
            // Instance IDs of every ItemDrop present before the test, so cleanup can tell which
            // bag drops the test made, even if a check threw before a drop was added to the lists.
            var oldDrops = new HashSet<int>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Select(d => d.GetInstanceID()));

            // On false, throws with the label as the message, so the first failing check ends the
            // run and its label appears in the error log; the counter only rises on success.
            void Check(bool value, string label)
            {
                if (!value) throw new InvalidOperationException(label);
                checks++;
            }

            // Passes only when the action throws; any exception type counts. Check sits outside
            // the try, so when the action returns normally, the resulting failure is not swallowed
            // by the catch.
            void Fail(Action action, string label)
            {
                var failed = false;
                try
                {
                    action();
                }
                catch (Exception)
                {
                    failed = true;
                }
                Check(failed, label);
            }

            // Clones a registered prefab under root and resets its name; without this, Unity's
            // "(Clone)" suffix would change the stable hash that ViewFor derives from go.name.
            // Every instance is placed at the same fixed point, (1e6, 1e6, 1e6) scaled slightly.
            GameObject Instance(string name)
            {
                var instance = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(name), root, false);
                instance.name = name;
                instance.transform.position = Vector3.one * 1.000001e+06f;
                objects.Add(instance);
                return instance;
            }

            // Gives the object a network identity without spawning through the scene: it reuses or
            // adds a ZNetView, creates a locally owned ZDO whose prefab hash comes from the
            // object's name, and injects that ZDO into the view and the scene map. The ZDO is
            // recorded for cleanup.
            ZNetView ViewFor(GameObject go)
            {
                var view = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
                var zdo = ZDOMan.instance.CreateNewZDO(go.transform.position, StringExtensionMethods.GetStableHashCode(go.name));
                zdo.SetPrefab(StringExtensionMethods.GetStableHashCode(go.name));
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(ZDOVars.s_health, 500f);
                records.Add(zdo);
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo);
                instances[zdo] = view;
                // For whichever of these three components is present, its private view field is
                // pointed at the fixture view, so it reads and writes the fixture ZDO.
                foreach (var type in new[] { typeof(Character), typeof(Tameable), typeof(BaseAI) })
                {
                    var component = go.GetComponent(type);
                    if (component) AccessTools.Field(type, "m_nview").SetValue(component, view);
                }
                // Tameable also gets its character reference wired explicitly, to the Character on
                // the same object.
                if (go.GetComponent<Tameable>())
                    AccessTools.Field(typeof(Tameable), "m_character").SetValue(go.GetComponent<Tameable>(), go.GetComponent<Character>());
                return view;
            }

            // These values are captured before the try so the finally block can restore them
            // however far the test got.
            var previousPlayer = Player.m_localPlayer;
            var previousPlayerExists = Player.m_localPlayerExists;
            bool oldConfigReady = Plugin.ConfigReady;
            bool oldLifecycleEnding = PlacementLifecycle.Ending;
            var oldItemInstance = ObjectDB.instance;
            var oldColumns = MountPacks.Columns.Value;
            var oldRows = MountPacks.Rows.Value;
            var oldMaxPairs = MountPacks.MaxPairs.Value;
            try
            {
                // Fixed config for the run: a 4 by 2 grid and one pair, matching the width 4 and
                // height 2 passed to every codec Read below.
                Plugin.ConfigReady = true;
                PlacementLifecycle.Ending = false;
                MountPacks.Columns.Value = 4;
                MountPacks.Rows.Value = 2;
                MountPacks.MaxPairs.Value = 1;
                // A private ObjectDB holding only the listed items keeps lookups deterministic. It
                // also lets later steps remove one prefab to simulate an item whose mod is gone.
                var itemRoot = new GameObject("ZF_034_item_database");
                itemRoot.transform.SetParent(root, false);
                objects.Add(itemRoot);
                var itemDatabase = itemRoot.AddComponent<ObjectDB>();
                foreach (var itemName in new[] { "LeatherScraps", "DeerHide", "BronzeNails", "Iron", "LoxPelt",
                    "TrollHide", "SwordIron", "FineWood", "Ellavex_MountSaddlebags" })
                {
                    var itemPrefab = PrefabManager.Instance.GetPrefab(itemName);
                    // Each name must resolve to a prefab with an ItemDrop, or the run fails here
                    // before any codec test runs.
                    Check(itemPrefab != null && itemPrefab.GetComponent<ItemDrop>() != null, "actual item exists: " + itemName);
                    itemDatabase.m_items.Add(itemPrefab);
                }
                // Invoked after every change to m_items, so that GetItemPrefab lookups follow the
                // current list.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(itemDatabase, Array.Empty<object>());
                // From here on, ObjectDB.instance, and with it Item(), resolves against the
                // fixture database.
                oldItemDB.SetValue(null, itemDatabase);
                var bagPrefab = itemDatabase.GetItemPrefab("Ellavex_MountSaddlebags");
                // Makes the bag resolvable by stable name hash through the scene's prefab map.
                prefabs[StringExtensionMethods.GetStableHashCode("Ellavex_MountSaddlebags")] = bagPrefab;
                // The bag template must carry a 256-pixel-wide icon, exactly two enabled
                // renderers, and no runtime storage components.
                Check(bagPrefab.GetComponent<ItemDrop>().m_itemData.GetIcon().texture.width == 256,
                    "own bag icon embedded and loaded");
                Check(bagPrefab.GetComponentsInChildren<Renderer>(true).Count(r => r.enabled) == 2, "own leather/metal mesh batches");
                Check(bagPrefab.GetComponent<MountPackStorage>() == null
                    && bagPrefab.GetComponentsInChildren<MountPackContainer>(true).Length == 0,
                    "item template has no creature/container runtime controllers");
                // Storage components are added only at runtime, later in the per-animal loop, so
                // the registered creature templates must not carry them.
                foreach (var prefabName in new[] { "Bjorn", "Lox", "Wolf", "Boar", "Hare" })
                {
                    var registeredPrefab = PrefabManager.Instance.GetPrefab(prefabName);
                    Check(registeredPrefab.GetComponentsInChildren<MountPackStorage>(true).Length == 0
                        && registeredPrefab.GetComponentsInChildren<MountPackContainer>(true).Length == 0,
                        prefabName + " registered prefab remains free of storage controllers");
                }

                // The sword's quality, durability, variant, crafter and custom data are all set
                // away from defaults, so an exact byte roundtrip shows each of them survives.
                var inventory = new Inventory("sample", null, 4, 2);
                var sword = Item("SwordIron");
                sword.m_quality = 2;
                sword.m_durability = 73.25f;
                sword.m_variant = 0;
                sword.m_crafterID = 734;
                sword.m_crafterName = "fixture";
                sword.m_customData["other_mod"] = "retained";
                inventory.AddItem(sword);
                inventory.AddItem(Item("FineWood", 13));

                // bytes is the reference encoding. Each later roundtrip is judged by comparing its
                // re-saved output with it byte for byte.
                var bytes = MountPackCodec.Save(inventory);
                var restored = MountPackCodec.Read(bytes, 4, 2);
                Check(MountPackCodec.Save(restored).SequenceEqual(bytes), "native inventory exact roundtrip, slots/stacks/quality/durability/crafter/custom data");
                // Overwrites the first four bytes, the format number, with 109 on a copy. Read
                // must accept it, and a re-save must equal the current encoding exactly, with only
                // the header differing.
                var versionOneReader = (byte[])bytes.Clone();
                Buffer.BlockCopy(BitConverter.GetBytes(109), 0, versionOneReader, 0, 4);
                Check(MountPackCodec.Save(MountPackCodec.Read(versionOneReader, 4, 2)).SequenceEqual(bytes), "legacy 109 inventory upgrades only its native header without altering any item byte");
                // The same header patch with 111 must make Read throw.
                var future = (byte[])bytes.Clone();
                Buffer.BlockCopy(BitConverter.GetBytes(111), 0, future, 0, 4);
                Fail(() => MountPackCodec.Read(future, 4, 2), "unknown future native item format refused atomically");

                // Runs only if the item data type has this field; otherwise the cheat-flag check
                // is skipped and not counted.
                var cheatedField = AccessTools.Field(typeof(ItemDrop.ItemData), "m_cheated");
                if (cheatedField != null)
                {
                    var achievements = AccessTools.TypeByName("Achievements");
                    var achievementCheck = AccessTools.Method(achievements, "IsCheatedAtAll");
                    var detector = new Harmony("Ellavex.Audit034.Achievements");
                    try
                    {
                        detector.Patch(achievementCheck, prefix: new HarmonyMethod(
                            typeof(Release034Diagnostics), nameof(AchievementContext)));
                        // The flag is set on the sword already inside inventory, so this Save
                        // encodes it.
                        cheatedField.SetValue(sword, true);
                        var cheated = MountPackCodec.Save(inventory);
                        Check(MountPackCodec.Save(MountPackCodec.Read(cheated, 4, 2)).SequenceEqual(cheated),
                            "native 110 cheat flag retained byte for byte with supplied achievement context");
                    }
                    finally
                    {
                        detector.UnpatchSelf();
                        cheatedField.SetValue(sword, false);
                    }
                }

                // Pack and Unpack form an outer envelope around the native encoding; unwrapping it
                // must give back the same inventory bytes.
                var envelope = MountPackCodec.Unpack(MountPackCodec.Pack(inventory));
                Check(MountPackCodec.Save(envelope).SequenceEqual(bytes), "recovery envelope exact roundtrip");
                // Reading into a grid of width 1 instead of the saved width 4 must be refused.
                Fail(() => MountPackCodec.Read(bytes, 1, 2), "invalid capacity rejected");
                // Removing the last byte, or adding one zero byte as below, must each make Read
                // throw rather than return a partial inventory.
                Fail(() => MountPackCodec.Read(bytes.Take(bytes.Length - 1).ToArray(), 4, 2), "truncated data rejected atomically");
                var badSchema = (byte[])bytes.Clone();
                // Only the first byte changes, to 108, which makes the header an unknown schema.
                badSchema[0] = 108;
                Fail(() => MountPackCodec.Read(badSchema, 4, 2), "unknown item schema rejected");
                Fail(() => MountPackCodec.Read(bytes.Concat(new byte[] { 0 }).ToArray(), 4, 2), "trailing native data rejected");
                // With the sword's prefab removed from the fixture database, Read must throw
                // instead of dropping the item.
                itemDatabase.m_items.Remove(itemDatabase.GetItemPrefab("SwordIron"));
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(itemDatabase, Array.Empty<object>());
                Fail(() => MountPackCodec.Read(bytes, 4, 2), "missing mod item cannot be silently discarded");
                // PackRaw wraps the stored bytes without resolving items, so it succeeds while the
                // sword is missing. Once the prefab is added back, unpacking must reproduce the
                // original bytes.
                var rawRecovery = MountPackCodec.PackRaw(bytes, 4, 2);
                itemDatabase.m_items.Add(PrefabManager.Instance.GetPrefab("SwordIron"));
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(itemDatabase, Array.Empty<object>());
                Check(MountPackCodec.Save(MountPackCodec.Unpack(rawRecovery)).SequenceEqual(bytes), "unavailable-item raw recovery reopens after prefab returns");

                // An 85,000-character custom value makes the packed cargo large. The bag carrying
                // it must still pass through Unit and ReadUnit with its cargo string unchanged.
                var large = new Inventory("large", null, 4, 2);
                var largeSword = Item("FineWood");
                largeSword.m_customData["payload"] = new string('x', 85000);
                large.AddItem(largeSword);
                var nested = Item("Ellavex_MountSaddlebags");
                nested.m_customData["zf_pack_cargo_v1"] = MountPackCodec.Pack(large);
                Check(MountPackCodec.ReadUnit(MountPackCodec.Unit(nested)).m_customData["zf_pack_cargo_v1"]
                    == nested.m_customData["zf_pack_cargo_v1"],
                    "near-limit recovery item survives larger single-unit transport envelope");
                // A bag that already carries packed cargo must not be accepted into a storage
                // inventory.
                Check(!MountPackCodec.CanAdd(inventory, nested), "nested recovered inventory refused");

                // Creates a fixture player with ID 731034 on its ZDO and installs it as the local
                // player; the finally block restores the previous one.
                var playerObject = Instance("Player");
                var playerView = ViewFor(playerObject);
                var player = playerObject.GetComponent<Player>();
                playerView.GetZDO().Set(ZDOVars.s_playerID, 731034L);
                Player.m_localPlayer = player;
                Player.m_localPlayerExists = true;

                // Builds a minimal ward at the player's position by hand: its view and piece are
                // injected through reflection, and its creator, 731035, differs from the player's
                // ID.
                var wardObject = new GameObject("ZF_034_ward");
                wardObject.transform.SetParent(root, false);
                wardObject.transform.position = player.transform.position;
                objects.Add(wardObject);
                var ward = wardObject.AddComponent<PrivateArea>();
                var piece = wardObject.AddComponent<Piece>();
                var wardView = ViewFor(wardObject);
                AccessTools.Field(typeof(PrivateArea), "m_nview").SetValue(ward, wardView);
                AccessTools.Field(typeof(PrivateArea), "m_piece").SetValue(ward, piece);
                AccessTools.Field(typeof(Piece), "m_creator").SetValue(piece, 731035L);
                wardView.GetZDO().Set(ZDOVars.s_enabled, true);
                // Adding the ward to the static area list makes area queries see it; it is removed
                // again after the three access checks.
                var areaList = (List<PrivateArea>)AccessTools.Field(typeof(PrivateArea), "m_allAreas").GetValue(null);
                areaList.Add(ward);
                // Access is given the requester's ID explicitly, and with a foreign creator and no
                // permitted entries, it must deny.
                Check(!MountPacks.Access(player.GetPlayerID(), player.transform.position), "native ward denies actual requester rather than local owner");
                // Sets the permitted count to 1 and the first permitted slot to the player's ID.
                wardView.GetZDO().Set(ZDOVars.s_permitted, 1);
                wardView.GetZDO().Set("pu_id0", player.GetPlayerID());
                Check(MountPacks.Access(player.GetPlayerID(), player.transform.position), "native ward permits listed requester");
                // Clears the permitted list and makes the player the creator, so this check covers
                // creator access alone.
                wardView.GetZDO().Set(ZDOVars.s_permitted, 0);
                AccessTools.Field(typeof(Piece), "m_creator").SetValue(piece, player.GetPlayerID());
                Check(MountPacks.Access(player.GetPlayerID(), player.transform.position), "native ward creator permitted");
                areaList.Remove(ward);

                // Runs the whole storage lifecycle once per prefab. Each iteration ends with the
                // journal cleared, config back at 4 by 2 and storage released, so the next animal
                // starts from the same state.
                foreach (var prefabName in new[] { "Bjorn", "Lox", "Asksvin", "Moose" })
                {
                    var animalObject = Instance(prefabName);
                    var animalView = ViewFor(animalObject);
                    var animal = animalObject.GetComponent<Character>();
                    var animalZdo = animalView.GetZDO();
                    // Tamed is set on both the component field and the ZDO, along with the saddle
                    // flag. The unrelated genetics key lets cleanup show it leaves foreign ZDO
                    // data alone.
                    AccessTools.Field(typeof(Character), "m_tamed").SetValue(animal, true);
                    animalZdo.Set(ZDOVars.s_tamed, true);
                    animalZdo.Set(ZDOVars.s_haveSaddleHash, true);
                    animalZdo.Set("zf_fixture_genetics", "retain");
                    var storage = animalObject.AddComponent<MountPackStorage>();
                    // The normal Bind path must refuse this hand-built object and must leave the
                    // storage without a view.
                    Check(MountPacks.Bind(animal) == null && !storage.View,
                        prefabName + " ordinary Bind refuses inactive scene/template");
                    storage.Initialize(animal, animalView);
                    // Five callbacks must be registered after the first Initialize, and still five
                    // after 30 more calls, so repeated initialization must not register
                    // duplicates.
                    var functionCountAfterFirstBind = ((IDictionary)AccessTools.Field(typeof(ZNetView), "m_functions").GetValue(animalView)).Count;
                    for (var updates = 0; updates < 30; updates++) storage.Initialize(animal, animalView);
                    Check(functionCountAfterFirstBind == 5
                        && ((IDictionary)AccessTools.Field(typeof(ZNetView), "m_functions").GetValue(animalView)).Count == 5,
                        prefabName + " explicit native fixture initialization is idempotent");
                    var bag = Item("Ellavex_MountSaddlebags");
                    // The ticket ties the received bag to one request, so the same receipt can be
                    // recognised when it arrives again.
                    var ticket = Guid.NewGuid().ToString("N");
                    bag.m_customData["zf_pack_ticket_v1"] = ticket;
                    PackTransfers.Receive(storage, ZDOMan.GetSessionID(), ticket, MountPackCodec.Unit(bag));
                    Check(storage.Equipped && storage.EnsureContainer() && storage.Load(),
                        prefabName + " owner receiver equips one pair and initializes native inventory");
                    var stored = animalZdo.GetByteArray("zf_mount_pack_items_v1", null);
                    var revision = animalZdo.DataRevision;
                    // Replaying the same ticket must leave the stored cargo bytes unchanged and
                    // keep a single receipt entry (splitting the receipts string on ';' gives one
                    // part).
                    PackTransfers.Receive(storage, ZDOMan.GetSessionID(), ticket, MountPackCodec.Unit(bag));
                    Check(animalZdo.GetByteArray("zf_mount_pack_items_v1", null).SequenceEqual(stored)
                        && animalZdo.GetString("zf_mount_pack_receipts_v1", "").Split(';').Length == 1,
                        prefabName + " same request receipt cannot equip a second pair");
                    // The container wrapper must use the animal's own view and must not carry a
                    // separate ZNetView.
                    Check(MountPacks.ViewField.Invoke(storage.Container) == animalView
                        && storage.Container.gameObject.GetComponent<ZNetView>() == null,
                        prefabName + " native wrapper reuses animal view, no additional network object");
                    // Before any open request, edits are refused and a direct AddItem leaves the
                    // inventory empty.
                    Check(!storage.CanEdit, prefabName + " unopened inventory cannot be edited");
                    Check(!storage.Inventory.AddItem(Item("FineWood")) && storage.Inventory.NrOfItems() == 0,
                        prefabName + " unauthorized direct inventory add refused");

                    // ReceiveOpen is invoked through reflection with session ID, player ID and
                    // request ID. Afterwards the reader key must hold this session, which is the
                    // lease that allows edits.
                    var requestOne = Guid.NewGuid().ToString("N");
                    AccessTools.Method(typeof(MountPackStorage), "ReceiveOpen").Invoke(storage, new object[] { ZDOMan.GetSessionID(), player.GetPlayerID(), requestOne });
                    Check(storage.CanEdit && animalZdo.GetLong("zf_mount_pack_reader_v1", 0) == ZDOMan.GetSessionID(),
                        prefabName + " native owner receiver grants lease before editing");
                    // Each edit precondition is broken and then restored in turn: teleporting,
                    // being 30 units away, a missing saddle, and an untamed animal. Each must
                    // block edits on its own.
                    AccessTools.Field(typeof(Player), "m_teleporting").SetValue(player, true);
                    Check(!storage.CanEdit, prefabName + " teleporting reader refuses edits");
                    AccessTools.Field(typeof(Player), "m_teleporting").SetValue(player, false);
                    player.transform.position += Vector3.right * 30f;
                    Check(!storage.CanEdit, prefabName + " reader out of range refuses edits");
                    player.transform.position = animalObject.transform.position;
                    animalZdo.Set(ZDOVars.s_haveSaddleHash, false);
                    Check(!storage.CanEdit, prefabName + " missing saddle refuses edits");
                    animalZdo.Set(ZDOVars.s_haveSaddleHash, true);
                    AccessTools.Field(typeof(Character), "m_tamed").SetValue(animal, false);
                    Check(!storage.CanEdit, prefabName + " untamed animal refuses edits");
                    AccessTools.Field(typeof(Character), "m_tamed").SetValue(animal, true);
                    // A deposit of 11 wood must be written at once to the storage's own ZDO key.
                    // Decoding that key as 4 by 2 must count 11, while the game's own items key
                    // stays unset.
                    Check(storage.Inventory.AddItem(Item("FineWood", 11)), prefabName + " deposit accepted while lease owned");
                    Check(MountPackCodec.Read(animalZdo.GetByteArray("zf_mount_pack_items_v1", null), 4, 2).CountItems("$item_finewood", -1, true) == 11,
                        prefabName + " deposit immediately persisted in own ZDO data");
                    Check(animalZdo.GetByteArray(ZDOVars.s_items, null) == null, prefabName + " vanilla/other-mod items key remains untouched");
                    // While cargo is present, the storage must block saddle removal and refuse to
                    // drop without the death flag.
                    Check(storage.BlocksSaddleRemoval() && !storage.Drop(false), prefabName + " filled pair cannot be removed");

                    // Config shrinks to 2 by 1, but the storage still holds cargo, so after
                    // closing and ResizeEmpty it must keep its saved 4 by 2 shape.
                    MountPacks.Columns.Value = 2;
                    MountPacks.Rows.Value = 1;
                    storage.SetInUse(false);
                    storage.ResizeEmpty();
                    Check(storage.Inventory.GetWidth() == 4 && storage.Inventory.GetHeight() == 2, prefabName + " capacity reduction keeps occupied saved slots");
                    // Reopens the lease, then tries to swap an item whose 98,305-character custom
                    // value makes it oversized onto the slot of the existing cargo. This goes
                    // through a bare InventoryGrid wired to the storage inventory by reflection.
                    AccessTools.Method(typeof(MountPackStorage), "ReceiveOpen").Invoke(storage, new object[] { ZDOMan.GetSessionID(), player.GetPlayerID(), Guid.NewGuid().ToString("N") });
                    var oversized = Item("DeerHide");
                    oversized.m_customData["oversize"] = new string('x', 98305);
                    player.GetInventory().AddItem(oversized);
                    var gridObject = new GameObject("ZF_034_grid");
                    gridObject.transform.SetParent(root, false);
                    objects.Add(gridObject);
                    var grid = gridObject.AddComponent<InventoryGrid>();
                    AccessTools.Field(typeof(InventoryGrid), "m_inventory").SetValue(grid, storage.Inventory);
                    var existing = storage.Inventory.GetAllItems()[0];
                    var sourceBefore = player.GetInventory().NrOfItems();
                    // The swap must fail with the player's item count unchanged and both items
                    // still in their own inventories.
                    Check(!grid.DropItem(player.GetInventory(), oversized, 1, existing.m_gridPos)
                        && player.GetInventory().NrOfItems() == sourceBefore
                        && player.GetInventory().ContainsItem(oversized) && storage.Inventory.ContainsItem(existing),
                        prefabName + " oversize native swap leaves BOTH source and destination items intact");
                    player.GetInventory().RemoveItem(oversized);
                    // Handing the ZDO to another session (own session ID + 100) and closing must
                    // leave the container not in use and not editable.
                    animalZdo.SetOwner(ZDOMan.GetSessionID() + 100L);
                    storage.SetInUse(false);
                    Check(!storage.Container.IsInUse() && !storage.CanEdit, prefabName + " ownership loss clears local in-use flag");
                    animalZdo.SetOwner(ZDOMan.GetSessionID());
                    // Writes a foreign reader lease ending 150,000,000 ticks from now. With
                    // 100-nanosecond ticks that is 15 seconds, so the lease is still valid and an
                    // open request must not take it over.
                    animalZdo.Set("zf_mount_pack_reader_v1", ZDOMan.GetSessionID() + 100L);
                    animalZdo.Set("zf_mount_pack_until_v1", ZNet.instance.GetTime().Ticks + 150000000L);
                    AccessTools.Method(typeof(MountPackStorage), "ReceiveOpen").Invoke(storage, new object[] { ZDOMan.GetSessionID(), player.GetPlayerID(), Guid.NewGuid().ToString("N") });
                    Check(!storage.CanEdit && animalZdo.GetLong("zf_mount_pack_reader_v1", 0) != ZDOMan.GetSessionID(),
                        prefabName + " second simulated reader cannot enter a valid foreign lease");
                    // Moving the lease end one tick into the past makes it expired, so the next
                    // open must take the lease.
                    animalZdo.Set("zf_mount_pack_until_v1", ZNet.instance.GetTime().Ticks - 1L);
                    AccessTools.Method(typeof(MountPackStorage), "ReceiveOpen").Invoke(storage, new object[] { ZDOMan.GetSessionID(), player.GetPlayerID(), Guid.NewGuid().ToString("N") });
                    Check(storage.CanEdit, prefabName + " expired reader lease can be reacquired");
                    // Cargo bytes are snapshotted before Release, so it can be shown that
                    // unloading tears down the container, view, active entry and every callback
                    // while the stored data stays the same.
                    var before = (byte[])animalZdo.GetByteArray("zf_mount_pack_items_v1", null).Clone();
                    storage.Release();
                    Check(!storage.Container && !storage.View && !MountPacks.Active.Contains(storage)
                        && ((IDictionary)AccessTools.Field(typeof(ZNetView), "m_functions").GetValue(animalView)).Count == 0,
                        prefabName + " simulated unload/disable releases container and our callbacks");
                    Check(animalZdo.GetByteArray("zf_mount_pack_items_v1", null).SequenceEqual(before)
                        && animalZdo.GetString("zf_fixture_genetics", "") == "retain",
                        prefabName + " cleanup preserves cargo and unrelated genetics");
                    // Initializing again on the same animal and view must reload the 11 wood from
                    // the ZDO.
                    storage.Initialize(animal, animalView);
                    Check(storage.EnsureContainer() && storage.Load()
                        && storage.Inventory.CountItems("$item_finewood", -1, true) == 11,
                        prefabName + " simulated rebind restores cargo");
                    // FineWood is removed from the database and the animal is marked dead.
                    // Drop(true) must still produce a bag, because the cargo is carried as raw
                    // bytes that are not resolved at drop time.
                    itemDatabase.m_items.Remove(itemDatabase.GetItemPrefab("FineWood"));
                    AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(itemDatabase, Array.Empty<object>());
                    AccessTools.Field(typeof(Character), "m_isDead").SetValue(animal, true);
                    // Bag drops already present are excluded, so that exactly one new networked
                    // bag must appear and the storage must no longer be equipped.
                    var beforeDrops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                        .Where(d => MountPacks.IsItem(d.m_itemData)).ToArray();
                    Check(storage.Drop(true),
                        prefabName + " simulated dead animal with missing cargo prefab still creates native raw recovery item");
                    var dropComponents = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                        .Where(d => MountPacks.IsItem(d.m_itemData) && d.GetComponent<ZNetView>()
                            && d.GetComponent<ZNetView>().IsValid() && !beforeDrops.Contains(d)).ToArray();
                    Check(dropComponents.Length == 1 && !storage.Equipped,
                        prefabName + " one native network drop, no loose duplicate cargo");
                    // The new drop and its ZDO are handed to the cleanup lists.
                    objects.Add(dropComponents[0].gameObject);
                    records.Add(dropComponents[0].GetComponent<ZNetView>().GetZDO());
                    var recovered = dropComponents[0].m_itemData;
                    // While FineWood is missing, unpacking the bag's cargo must throw, leaving the
                    // dropped bag's data as it was.
                    Fail(() => MountPackCodec.Unpack(recovered.m_customData["zf_pack_cargo_v1"]),
                        prefabName + " missing item blocks reopening without altering physical recovery bag");
                    // With the prefab back and the animal alive again, the cargo must match the
                    // pre-release snapshot exactly. The bag's weight must be at least its own
                    // weight plus 11, and Apply must re-equip it with all 11 wood.
                    itemDatabase.m_items.Add(PrefabManager.Instance.GetPrefab("FineWood"));
                    AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(itemDatabase, Array.Empty<object>());
                    AccessTools.Field(typeof(Character), "m_isDead").SetValue(animal, false);
                    Check(MountPackCodec.Save(MountPackCodec.Unpack(recovered.m_customData["zf_pack_cargo_v1"])).SequenceEqual(before),
                        prefabName + " dropped bag contains exact native saved cargo");
                    Check(recovered.GetWeight(-1) >= recovered.m_shared.m_weight + 11f, prefabName + " recovery weight includes cargo");
                    Check(storage.Apply(recovered) && storage.EnsureContainer() && storage.Load()
                        && storage.Inventory.CountItems("$item_finewood", -1, true) == 11,
                        prefabName + " recovery bag re-equips with all contents");

                    // Emptying the storage and closing it lets ResizeEmpty adopt the 2 by 1
                    // config. An empty, closed pair must then allow saddle removal and a normal
                    // drop.
                    AccessTools.Method(typeof(MountPackStorage), "ReceiveOpen").Invoke(storage, new object[] { ZDOMan.GetSessionID(), player.GetPlayerID(), Guid.NewGuid().ToString("N") });
                    storage.Inventory.RemoveAll();
                    storage.SetInUse(false);
                    storage.ResizeEmpty();
                    Check(storage.Inventory.GetWidth() == 2 && storage.Inventory.GetHeight() == 1, prefabName + " emptied pair adopts new server capacity");
                    Check(!storage.BlocksSaddleRemoval() && storage.Drop(false), prefabName + " empty closed pair is removable");

                    // Builds a one-entry transfer journal for this player, world and animal, and
                    // writes it to the player's escrow file. Reset is called after each direct
                    // file write, before Reply or Tick acts on it.
                    var refund = Guid.NewGuid().ToString("N");
                    var refunded = Item("Ellavex_MountSaddlebags");
                    refunded.m_customData["zf_pack_ticket_v1"] = refund;
                    var transfer = new PackTransferList();
                    transfer.entries.Add(new PackTransfer { id = refund, player = player.GetPlayerID(),
                        world = ZNet.instance.GetWorldUID(), animal = animalZdo.GetString("zf_mount_pack_animal_v1", ""),
                        unit = MountPackCodec.Unit(refunded) });
                    var saddlebag = Path.Combine(PresetLibrary.Folder, "escrow", "saddlebags-" + player.GetPlayerID() + ".json");
                    PresetLibrary.Write(saddlebag, PresetJson.ToJson(transfer, false));
                    PackTransfers.Reset();
                    var before2 = player.GetInventory().NrOfItems();
                    // A rejected reply must give the player exactly one bag and leave the journal
                    // with no entries. Replaying the same rejection must not add a second bag.
                    PackTransfers.Reply(storage, ZDOMan.GetSessionID(), refund, false);
                    Check(player.GetInventory().NrOfItems() == before2 + 1
                        && PresetJson.FromJson<PackTransferList>(File.ReadAllText(saddlebag)).entries.Count == 0,
                        prefabName + " rejected transfer refunds one unit and commits journal");
                    PackTransfers.Reply(storage, ZDOMan.GetSessionID(), refund, false);
                    Check(player.GetInventory().NrOfItems() == before2 + 1, prefabName + " repeated refund acknowledgement cannot duplicate unit");
                    // Single throws unless exactly one item carries the refund ticket, which also
                    // confirms there was no duplicate.
                    player.GetInventory().RemoveItem(player.GetInventory().GetAllItems().Single(i => i.m_customData.TryGetValue("zf_pack_ticket_v1", out var value) && value == refund));
                    // Marking the entry refund_pending simulates an interrupted refund. Tick must
                    // leave it in the journal and must not issue a bag on its own.
                    transfer.entries[0].stage = "refund_pending";
                    PresetLibrary.Write(saddlebag, PresetJson.ToJson(transfer, false));
                    PackTransfers.Reset();
                    PackTransfers.Tick();
                    Check(player.GetInventory().NrOfItems() == before2 && PresetJson.FromJson<PackTransferList>(File.ReadAllText(saddlebag)).entries.Count == 1,
                        prefabName + " simulated interrupted refund remains unresolved, no automatic duplicate");
                    // Clears the journal, restores the 4 by 2 config and releases storage, so the
                    // next animal starts clean.
                    PresetLibrary.Write(saddlebag, PresetJson.ToJson(new PackTransferList(), false));
                    PackTransfers.Reset();
                    MountPacks.Columns.Value = 4;
                    MountPacks.Rows.Value = 2;
                    storage.Release();
                }

                // Reached only if every check passed; the message states which parts were
                // exercised and which were only simulated.
                Plugin.Info($"ISOLATED 034 {checks} native storage checks passed. Native inventory codec, ZDO persistence, recovery drops and explicit callbacks; simulated leases/ownership/lifetime. No world, sockets, riding or two-client validation.");
            }
            catch (Exception ex)
            {
                // The exception message carries the label of the failing check, or the error that
                // stopped the run.
                Plugin.Error("ISOLATED 034 FAILED " + ex);
            }
            finally
            {
                // Picks out bag drops that did not exist before the test and have a valid network
                // view. This catches drops made before a failure stopped them being tracked.
                bool NewDrop(ItemDrop d) => !oldDrops.Contains(d.GetInstanceID()) && MountPacks.IsItem(d.m_itemData)
                    && d.GetComponent<ZNetView>() && d.GetComponent<ZNetView>().IsValid();
                foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(NewDrop))
                {
                    if (!objects.Contains(drop.gameObject)) objects.Add(drop.gameObject);
                    var record = drop.GetComponent<ZNetView>().GetZDO();
                    if (!records.Contains(record)) records.Add(record);
                }
                // Storage teardown runs before the saved values are put back and before the
                // fixture objects are destroyed.
                MountPacks.End();
                Player.m_localPlayer = previousPlayer;
                Player.m_localPlayerExists = previousPlayerExists;
                oldItemDB.SetValue(null, oldItemInstance);
                MountPacks.Columns.Value = oldColumns;
                MountPacks.Rows.Value = oldRows;
                MountPacks.MaxPairs.Value = oldMaxPairs;
                // The implicit bool check skips objects that are already destroyed, for example
                // children removed along with a destroyed parent.
                foreach (var obj in objects) if (obj) UnityEngine.Object.DestroyImmediate(obj);
                foreach (var record in records)
                {
                    instances.Remove(record);
                    // Each record is taken out of the scene map before it is destroyed through
                    // the ZDO manager, so no stale view stays attached to a ZDO.
                    ZDOMan.instance.DestroyZDO(record);
                }
                // Unregisters the bag prefab hash, then restores the two plugin flags last.
                prefabs.Remove(StringExtensionMethods.GetStableHashCode("Ellavex_MountSaddlebags"));
                Plugin.ConfigReady = oldConfigReady;
                PlacementLifecycle.Ending = oldLifecycleEnding;
            }
        }

        /// <summary>
        /// Clones the template item data from the currently installed ObjectDB, so during Inspect
        /// it resolves against the fixture database. It sets the drop prefab and stack, and always
        /// resets quality to 1.
        /// </summary>
        internal static ItemDrop.ItemData Item(string id, int amount = 1)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(id);
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            item.m_quality = 1;
            return item;
        }
    }
}
