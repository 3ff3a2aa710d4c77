/*
 * Runs an in-process self-check of the saddlebag storage feature and logs either the number of
 * passed checks or the first failure. It temporarily overrides global state: the pack size config,
 * the local player, the ObjectDB instance, two plugin flags and a scene prefab entry. It then
 * builds a private item database and drives the codec, ward permission, lease, persistence,
 * recovery-drop and refund paths through spawned creatures. Every object and ZDO it creates goes
 * into two lists, so the finally block can destroy them and put back each saved global whether the
 * checks passed or threw.
 */
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// Holds no state between calls; Inspect does all the work, and zd and AchievementContext serve
    /// it.
    /// </summary>
    internal static class Release034Diagnostics
    {
        /// <summary>
        /// Harmony prefix: setting __result and returning false skips the patched method's body and
        /// reports true. It is installed only around the cheated-flag roundtrip and removed in that
        /// block's finally.
        /// </summary>
        private static bool AchievementContext(ref bool __result)
        {
            __result = true;
            return false;
        }

        /// <summary>
        /// Expects live ZNetScene, ZDOMan, ZNet and Jotunn prefab manager instances and reads them
        /// without null checks. root parents every created object. The first failed check throws,
        /// so none of the later checks run.
        /// </summary>
        internal static void Inspect(Transform root)
        {
            // Counts only passed checks; the success log reports this count.
            var checks = 0;
            // Everything in these two lists is destroyed in the finally block, including drops
            // gathered there.
            var objects = new System.Collections.Generic.List<GameObject>();
            var records = new System.Collections.Generic.List<ZDO>();
            // The scene's private ZDO-to-view map, read by reflection so register can add entries
            // and cleanup can remove them again.
            var instances = (System.Collections.Generic.Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance);
            // Throws with the label as message instead of returning false, so the outer catch logs
            // which check failed.
            Action<bool, string> ck = (value, label) =>
            {
                if (!value) throw new InvalidOperationException(label);
                checks++;
            };
            // Renames the clone back to the prefab name because register hashes go.name to get the
            // prefab hash.
            Func<string, GameObject> spawn = name =>
            {
                var go = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(name), root, false);
                go.name = name;
                go.transform.position = Vector3.one * 1000001f;
                objects.Add(go);
                return go;
            };
            // Wires a new ZDO owned by this session, with health 500, into the object as if the
            // network had spawned it. It maps the ZDO in the scene instances and injects the view
            // into the m_nview field of whichever Character, Tameable and BaseAI components exist.
            // A Tameable also gets its m_character link.
            Func<GameObject, ZNetView> register = go =>
            {
                var view = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
                var zdo = ZDOMan.instance.CreateNewZDO(go.transform.position, go.name.GetStableHashCode());
                zdo.SetPrefab(go.name.GetStableHashCode());
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(ZDOVars.s_health, 500f);
                records.Add(zdo);
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo);
                instances[zdo] = view;
                foreach (var t in new[] { typeof(Character), typeof(Tameable), typeof(BaseAI) })
                {
                    var c = go.GetComponent(t);
                    if (c) AccessTools.Field(t, "m_nview").SetValue(c, view);
                }
                if (go.GetComponent<Tameable>())
                    AccessTools.Field(typeof(Tameable), "m_character").SetValue(go.GetComponent<Tameable>(), go.GetComponent<Character>());
                return view;
            };
            // Passes only when the action throws some exception; an action that completes normally
            // counts as a failed check.
            Action<Action, string> expectFailure = (action, label) =>
            {
                var threw = false;
                try { action(); } catch (Exception) { threw = true; }
                ck(threw, label);
            };
            // Snapshot of every global changed below; each one is restored in the finally block.
            var oldColumns = MountPacks.Columns.Value;
            var oldRows = MountPacks.Rows.Value;
            var oldMax = MountPacks.MaxPairs.Value;
            var oldLocal = Player.m_localPlayer;
            var oldExists = Player.m_localPlayerExists;
            var oldConfig = Plugin.ConfigReady;
            var oldEnding = PlacementLifecycle.Ending;
            var oldObjectDB = ObjectDB.instance;
            // Scene prefab lookup by name hash; the bag prefab is added at 86 and removed again in
            // cleanup.
            var named = (System.Collections.Generic.Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance);
            var instanceField = AccessTools.Field(typeof(ObjectDB), "m_instance");
            // Instance IDs of drops that already exist, so cleanup collects only bag drops created
            // during this run.
            var oldDrops = new System.Collections.Generic.HashSet<int>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(d => d.GetInstanceID()));
            try
            {
                Plugin.ConfigReady = true; PlacementLifecycle.Ending = false;
                // 4 columns by 2 rows matches the width and height passed to every Read, Inventory
                // and Resize check below.
                MountPacks.Columns.Value = 4; MountPacks.Rows.Value = 2; MountPacks.MaxPairs.Value = 1;
                // Private ObjectDB containing only the listed items; it becomes ObjectDB.instance
                // at 85, which zd depends on.
                var odbObject = new GameObject("ZF_034_item_database");
                odbObject.transform.SetParent(root, false); objects.Add(odbObject);
                var db = odbObject.AddComponent<ObjectDB>();
                foreach (var n in new[] { "LeatherScraps", "DeerHide", "BronzeNails", "Iron", "LoxPelt", "TrollHide", "SwordIron", "FineWood", "Ellavex_MountSaddlebags" })
                {
                    var p = Jotunn.Managers.PrefabManager.Instance.GetPrefab(n);
                    ck(p && p.GetComponent<ItemDrop>(), "actual item exists: " + n); db.m_items.Add(p);
                }
                // UpdateRegisters is invoked again after each later edit of m_items, so
                // GetItemPrefab reflects the removals and re-additions the checks rely on.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>()); instanceField.SetValue(null, db);
                // Registers the bag prefab in the scene's name-hash map under its stable hash.
                var bagPrefab = db.GetItemPrefab("Ellavex_MountSaddlebags"); named["Ellavex_MountSaddlebags".GetStableHashCode()] = bagPrefab;
                // Checks the bag asset itself: a 256-wide icon texture, exactly two enabled
                // renderers, and no storage components on the item template.
                ck(bagPrefab.GetComponent<ItemDrop>().m_itemData.GetIcon().texture.width == 256, "own bag icon embedded and loaded");
                ck(bagPrefab.GetComponentsInChildren<Renderer>(true).Count(r => r.enabled) == 2, "own leather/metal mesh batches");
                ck(!bagPrefab.GetComponent<MountPackStorage>() && bagPrefab.GetComponentsInChildren<MountPackContainer>(true).Length == 0, "item template has no creature/container runtime controllers");
                // Registered creature prefabs must carry no storage components; these are added
                // only to spawned instances at 150.
                foreach (var animal in new[] { "Bjorn", "Lox", "Wolf", "Boar", "Hare" })
                {
                    var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(animal);
                    ck(prefab.GetComponentsInChildren<MountPackStorage>(true).Length == 0 && prefab.GetComponentsInChildren<MountPackContainer>(true).Length == 0, animal + " registered prefab remains free of storage controllers");
                }
                // Native ItemData includes actual prefab hash, custom data, crafter, quality and optional durability.
                var sample = new Inventory("sample", null, 4, 2);
                // Non-default quality, durability, crafter and a foreign custom data key make the
                // byte comparison cover more than default fields.
                var exotic = zd("SwordIron"); exotic.m_quality = 2; exotic.m_durability = 73.25f; exotic.m_variant = 0; exotic.m_crafterID = 734; exotic.m_crafterName = "fixture"; exotic.m_customData["other_mod"] = "retained";
                sample.AddItem(exotic); sample.AddItem(zd("FineWood", 13));
                // Save, Read at 4x2, then Save again must reproduce the exact bytes.
                byte[] bytes=MountPackCodec.Save(sample);
                var read=MountPackCodec.Read(bytes,4,2,null);
                ck(MountPackCodec.Save(read).SequenceEqual(bytes), "native inventory exact roundtrip, slots/stacks/quality/durability/crafter/custom data");
                // Overwrites the first four bytes of a copy with the integer 109; reading and
                // re-saving must yield the original bytes, so only that header may differ.
                var legacy=(byte[])bytes.Clone(); Buffer.BlockCopy(BitConverter.GetBytes(109),0,legacy,0,4);
                ck(MountPackCodec.Save(MountPackCodec.Read(legacy,4,2,null)).SequenceEqual(bytes), "legacy 109 inventory upgrades only its native header without altering any item byte");
                // The same header set to 111 must be refused.
                var future=(byte[])bytes.Clone(); Buffer.BlockCopy(BitConverter.GetBytes(111),0,future,0,4);
                expectFailure(()=>MountPackCodec.Read(future,4,2,null),"unknown future native item format refused atomically");
                // Looked up by reflection; the whole cheated-flag block is skipped when the field
                // does not exist.
                var cheatedField=AccessTools.Field(typeof(ItemDrop.ItemData),"m_cheated");
                if(cheatedField!=null)
                {
                    // The finally below unpatches and clears the flag, so later saves of sample
                    // still match bytes.
                    var achievementPatch=new Harmony("Ellavex.Audit034.Achievements");
                    try
                    {
                        achievementPatch.Patch(AccessTools.Method(AccessTools.TypeByName("Achievements"),"IsCheatedAtAll"),new HarmonyMethod(typeof(Release034Diagnostics),nameof(AchievementContext)));
                        cheatedField.SetValue(exotic,true);
                        var cheated=MountPackCodec.Save(sample);
                        ck(MountPackCodec.Save(MountPackCodec.Read(cheated,4,2,null)).SequenceEqual(cheated),"native 110 cheat flag retained byte for byte with supplied achievement context");
                    }
                    finally { achievementPatch.UnpatchSelf(); cheatedField.SetValue(exotic,false); }
                }
                // Pack then Unpack must give an inventory that saves to the original bytes.
                ck(MountPackCodec.Save(MountPackCodec.Unpack(MountPackCodec.Pack(sample))).SequenceEqual(bytes), "recovery envelope exact roundtrip");
                // Width 1 is narrower than the data's 4 columns, so the read must fail.
                expectFailure(()=>MountPackCodec.Read(bytes,1,2,null), "invalid capacity rejected");
                expectFailure(()=>MountPackCodec.Read(bytes.Take(bytes.Length-1).ToArray(),4,2,null), "truncated data rejected atomically");
                // Changes only the first byte of a copy.
                var unknown=(byte[])bytes.Clone(); unknown[0]=108;
                expectFailure(()=>MountPackCodec.Read(unknown,4,2,null), "unknown item schema rejected");
                expectFailure(()=>MountPackCodec.Read(bytes.Concat(new byte[]{0}).ToArray(),4,2,null),"trailing native data rejected");
                // With SwordIron unregistered, the read must fail rather than drop the sword.
                db.m_items.Remove(db.GetItemPrefab("SwordIron")); AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>());
                expectFailure(()=>MountPackCodec.Read(bytes,4,2,null), "missing mod item cannot be silently discarded");
                // PackRaw wraps the bytes and dimensions while the item cannot be resolved; once
                // SwordIron is re-registered, Unpack of that envelope must restore the exact
                // bytes.
                var raw=MountPackCodec.PackRaw(bytes,4,2);
                db.m_items.Add(Jotunn.Managers.PrefabManager.Instance.GetPrefab("SwordIron")); AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>());
                ck(MountPackCodec.Save(MountPackCodec.Unpack(raw)).SequenceEqual(bytes), "unavailable-item raw recovery reopens after prefab returns");
                // Near-limit native recovery envelopes are valid cargo but cannot be nested.
                var huge=new Inventory("large",null,4,2); var fat=zd("FineWood"); fat.m_customData["payload"]=new string('x',85000); huge.AddItem(fat);
                var hugeBag=zd("Ellavex_MountSaddlebags"); hugeBag.m_customData["zf_pack_cargo_v1"]=MountPackCodec.Pack(huge);
                ck(MountPackCodec.ReadUnit(MountPackCodec.Unit(hugeBag)).m_customData["zf_pack_cargo_v1"]==hugeBag.m_customData["zf_pack_cargo_v1"],"near-limit recovery item survives larger single-unit transport envelope");
                // A bag that already carries cargo must not be accepted into another pack
                // inventory.
                ck(!MountPackCodec.CanAdd(sample,hugeBag),"nested recovered inventory refused");
                // Live ward permission against the actual requester.
                var playerObject=spawn("Player"); var playerView=register(playerObject); var player=playerObject.GetComponent<Player>();
                playerView.GetZDO().Set(ZDOVars.s_playerID,731034L); Player.m_localPlayer=player; Player.m_localPlayerExists=true;
                // The ward sits at the player's position, is enabled, and has creator 731035,
                // which is not the player. It joins the static m_allAreas so Access sees it, and
                // it is removed at 144.
                var areaObject=new GameObject("ZF_034_ward"); areaObject.transform.SetParent(root,false); areaObject.transform.position=player.transform.position; objects.Add(areaObject);
                var area=areaObject.AddComponent<PrivateArea>(); var piece=areaObject.AddComponent<Piece>(); var areaView=register(areaObject);
                AccessTools.Field(typeof(PrivateArea),"m_nview").SetValue(area,areaView); AccessTools.Field(typeof(PrivateArea),"m_piece").SetValue(area,piece); AccessTools.Field(typeof(Piece),"m_creator").SetValue(piece,731035L); areaView.GetZDO().Set(ZDOVars.s_enabled,true);
                var all=(System.Collections.Generic.List<PrivateArea>)AccessTools.Field(typeof(PrivateArea),"m_allAreas").GetValue(null); all.Add(area);
                ck(!MountPacks.Access(player.GetPlayerID(),player.transform.position),"native ward denies actual requester rather than local owner");
                // One permitted entry under pu_id0 holding the player's ID grants access. The
                // count is then reset to 0 and the creator switched to the player, who must still
                // pass.
                areaView.GetZDO().Set(ZDOVars.s_permitted,1,false); areaView.GetZDO().Set("pu_id0",player.GetPlayerID()); ck(MountPacks.Access(player.GetPlayerID(),player.transform.position),"native ward permits listed requester");
                areaView.GetZDO().Set(ZDOVars.s_permitted,0,false); AccessTools.Field(typeof(Piece),"m_creator").SetValue(piece,player.GetPlayerID()); ck(MountPacks.Access(player.GetPlayerID(),player.transform.position),"native ward creator permitted"); all.Remove(area);
                // Each animal runs the same sequence. Config is reset to 4x2 and the storage
                // released at the loop end, so the next animal starts from the same state.
                var templates=new[]{"Bjorn","Lox","Asksvin","Moose"};
                foreach(var animal in templates)
                {
                    var go=spawn(animal); var view=register(go); var ch=go.GetComponent<Character>(); var z=view.GetZDO();
                    // The genetics key is unrelated data that must survive Release at 200.
                    AccessTools.Field(typeof(Character),"m_tamed").SetValue(ch,true); z.Set(ZDOVars.s_tamed,true); z.Set(ZDOVars.s_haveSaddleHash,true); z.Set("zf_fixture_genetics","retain");
                    var storage=go.AddComponent<MountPackStorage>();
                    // Before Initialize, Bind must refuse and storage must have no view.
                    ck(!(bool)MountPacks.Bind(ch) && !storage.View,animal+" ordinary Bind refuses inactive scene/template");
                    storage.Initialize(ch,view);
                    // Counts the view's registered callbacks after one Initialize; 30 more calls
                    // must leave it at 5.
                    var callbacks=((System.Collections.IDictionary)AccessTools.Field(typeof(ZNetView),"m_functions").GetValue(view)).Count;
                    for(var repeat=0;repeat<30;repeat++) storage.Initialize(ch,view); // several loads per test animal
                    ck(callbacks==5 && ((System.Collections.IDictionary)AccessTools.Field(typeof(ZNetView),"m_functions").GetValue(view)).Count==5,animal+" explicit native fixture initialization is idempotent");
                    // Receiving the same ticket twice must equip one pair: the saved bytes stay
                    // equal and the receipts string splits on ';' into one entry.
                    var firstRequest=zd("Ellavex_MountSaddlebags"); var ticket=Guid.NewGuid().ToString("N");
                    firstRequest.m_customData["zf_pack_ticket_v1"]=ticket;
                    PackTransfers.Receive(storage,ZDOMan.GetSessionID(),ticket,MountPackCodec.Unit(firstRequest));
                    ck(storage.Equipped && storage.EnsureContainer() && storage.Load(),animal+" owner receiver equips one pair and initializes native inventory");
                    var serverBytes=(byte[])z.GetByteArray("zf_mount_pack_items_v1",null); var revision=z.DataRevision;
                    PackTransfers.Receive(storage,ZDOMan.GetSessionID(),ticket,MountPackCodec.Unit(firstRequest));
                    ck(z.GetByteArray("zf_mount_pack_items_v1",null).SequenceEqual(serverBytes)&&z.GetString("zf_mount_pack_receipts_v1","").Split(';').Length==1,animal+" same request receipt cannot equip a second pair");
                    // The container must use the animal's own view and have no ZNetView of its
                    // own.
                    ck(MountPacks.ViewField.Invoke((Container)storage.Container)==view && !storage.Container.GetComponent<ZNetView>(),animal+" native wrapper reuses animal view, no additional network object");
                    // Native reader/editor lease, range, saddle, ownership and tame guards.
                    ck(!storage.CanEdit,animal+" unopened inventory cannot be edited");
                    ck(!storage.Inventory.AddItem(zd("FineWood")) && storage.Inventory.NrOfItems()==0,animal+" unauthorized direct inventory add refused");
                    // ReceiveOpen is called with the sender session, the player ID and a fresh
                    // ticket. The lease holder is then stored under the reader key.
                    AccessTools.Method(typeof(MountPackStorage),"ReceiveOpen").Invoke(storage,new object[]{ZDOMan.GetSessionID(),player.GetPlayerID(),Guid.NewGuid().ToString("N")});
                    ck(storage.CanEdit && z.GetLong("zf_mount_pack_reader_v1",0)==ZDOMan.GetSessionID(),animal+" native owner receiver grants lease before editing");
                    // Each guard is switched on, checked and switched back, so the next check
                    // starts from an editable state.
                    AccessTools.Field(typeof(Player),"m_teleporting").SetValue(player,true); ck(!storage.CanEdit,animal+" teleporting reader refuses edits"); AccessTools.Field(typeof(Player),"m_teleporting").SetValue(player,false);
                    player.transform.position += Vector3.right*30f; ck(!storage.CanEdit,animal+" reader out of range refuses edits"); player.transform.position=go.transform.position;
                    z.Set(ZDOVars.s_haveSaddleHash,false); ck(!storage.CanEdit,animal+" missing saddle refuses edits"); z.Set(ZDOVars.s_haveSaddleHash,true);
                    AccessTools.Field(typeof(Character),"m_tamed").SetValue(ch,false); ck(!storage.CanEdit,animal+" untamed animal refuses edits"); AccessTools.Field(typeof(Character),"m_tamed").SetValue(ch,true);
                    // Eleven FineWood are deposited, must appear at once in the animal ZDO's pack
                    // key, and must leave the vanilla s_items key null.
                    ck(storage.Inventory.AddItem(zd("FineWood",11)),animal+" deposit accepted while lease owned");
                    ck(MountPackCodec.Read(z.GetByteArray("zf_mount_pack_items_v1",null),4,2,null).CountItems("$item_finewood",-1,true)==11,animal+" deposit immediately persisted in own ZDO data");
                    ck(z.GetByteArray(ZDOVars.s_items,null)==null,animal+" vanilla/other-mod items key remains untouched");
                    // Unmount/saddle removal must refuse non-empty cargo, preserving vanilla item.
                    ck(storage.BlocksSaddleRemoval()&&!storage.Drop(false),animal+" filled pair cannot be removed");
                    // Config capacity reduction for applied pairs/ZDOs while content remains.
                    MountPacks.Columns.Value=2; MountPacks.Rows.Value=1; storage.SetInUse(false); storage.ResizeEmpty();
                    ck(storage.Inventory.GetWidth()==4&&storage.Inventory.GetHeight()==2,animal+" capacity reduction keeps occupied saved slots");
                    // Native inventory Move boundary: an oversize destination must leave BOTH source and destination
                    // exactly where vanilla put them.
                    AccessTools.Method(typeof(MountPackStorage),"ReceiveOpen").Invoke(storage,new object[]{ZDOMan.GetSessionID(),player.GetPlayerID(),Guid.NewGuid().ToString("N")});
                    var oversize=zd("DeerHide"); oversize.m_customData["oversize"]=new string('x',98305); player.GetInventory().AddItem(oversize);
                    var gridObject=new GameObject("ZF_034_grid"); gridObject.transform.SetParent(root,false); objects.Add(gridObject);
                    var grid=gridObject.AddComponent<InventoryGrid>(); AccessTools.Field(typeof(InventoryGrid),"m_inventory").SetValue(grid,storage.Inventory);
                    var occupied=storage.Inventory.GetAllItems()[0]; var humanBefore=player.GetInventory().NrOfItems();
                    ck(!grid.DropItem(player.GetInventory(),oversize,1,occupied.m_gridPos) && player.GetInventory().NrOfItems()==humanBefore && player.GetInventory().ContainsItem(oversize) && storage.Inventory.ContainsItem(occupied),animal+" oversize native swap leaves BOTH source and destination items intact");
                    player.GetInventory().RemoveItem(oversize);
                    // Ownership change and range close persist/release before another actor can open again.
                    z.SetOwner(ZDOMan.GetSessionID()+100); storage.SetInUse(false); ck(!storage.Container.IsInUse()&&!storage.CanEdit,animal+" ownership loss clears local in-use flag");
                    // Ownership returns, but a foreign reader holds a lease expiring 150000000
                    // ticks ahead, so ReceiveOpen must not take it over. With the expiry one tick
                    // in the past, it must succeed.
                    z.SetOwner(ZDOMan.GetSessionID()); z.Set("zf_mount_pack_reader_v1",ZDOMan.GetSessionID()+100);z.Set("zf_mount_pack_until_v1",ZNet.instance.GetTime().Ticks+150000000L);
                    AccessTools.Method(typeof(MountPackStorage),"ReceiveOpen").Invoke(storage,new object[]{ZDOMan.GetSessionID(),player.GetPlayerID(),Guid.NewGuid().ToString("N")});
                    ck(!storage.CanEdit && z.GetLong("zf_mount_pack_reader_v1",0)!=ZDOMan.GetSessionID(),animal+" second simulated reader cannot enter a valid foreign lease");
                    z.Set("zf_mount_pack_until_v1",ZNet.instance.GetTime().Ticks-1L);
                    AccessTools.Method(typeof(MountPackStorage),"ReceiveOpen").Invoke(storage,new object[]{ZDOMan.GetSessionID(),player.GetPlayerID(),Guid.NewGuid().ToString("N")});
                    ck(storage.CanEdit,animal+" expired reader lease can be reacquired");
                    // Release must clear container, view, Active membership and every callback,
                    // while the ZDO keeps its cargo bytes and the genetics key. Initialize then
                    // restores the 11 FineWood.
                    var savedBefore=(byte[])z.GetByteArray("zf_mount_pack_items_v1",null).Clone(); storage.Release();
                    ck(!storage.Container&&!storage.View&&!MountPacks.Active.Contains(storage)&&((System.Collections.IDictionary)AccessTools.Field(typeof(ZNetView),"m_functions").GetValue(view)).Count==0,animal+" simulated unload/disable releases container and our callbacks");
                    ck(z.GetByteArray("zf_mount_pack_items_v1",null).SequenceEqual(savedBefore)&&z.GetString("zf_fixture_genetics","")=="retain",animal+" cleanup preserves cargo and unrelated genetics");
                    storage.Initialize(ch,view); ck(storage.EnsureContainer()&&storage.Load()&&storage.Inventory.CountItems("$item_finewood",-1,true)==11,animal+" simulated rebind restores cargo");
                    // Destruction/disconnect recovery has the same native envelope and every stack.
                    db.m_items.Remove(db.GetItemPrefab("FineWood")); AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>());
                    AccessTools.Field(typeof(Character),"m_isDead").SetValue(ch,true); var beforeDrops=UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d=>MountPacks.IsItem(d.m_itemData)).ToArray(); ck(storage.Drop(true),animal+" simulated dead animal with missing cargo prefab still creates native raw recovery item");
                    // The new drop joins both cleanup lists.
                    var drops=UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d=>MountPacks.IsItem(d.m_itemData)&&d.GetComponent<ZNetView>()&&d.GetComponent<ZNetView>().IsValid()&&!beforeDrops.Contains(d)).ToArray(); ck(drops.Length==1 && !storage.Equipped,animal+" one native network drop, no loose duplicate cargo"); objects.Add(drops[0].gameObject); records.Add(drops[0].GetComponent<ZNetView>().GetZDO());
                    var recovered=drops[0].m_itemData;
                    // Unpack fails while FineWood is missing. After re-registering it, the
                    // envelope must save to savedBefore.
                    expectFailure(()=>MountPackCodec.Unpack(recovered.m_customData["zf_pack_cargo_v1"]),animal+" missing item blocks reopening without altering physical recovery bag");
                    db.m_items.Add(Jotunn.Managers.PrefabManager.Instance.GetPrefab("FineWood")); AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, Array.Empty<object>());
                    AccessTools.Field(typeof(Character),"m_isDead").SetValue(ch,false);
                    ck(MountPackCodec.Save(MountPackCodec.Unpack(recovered.m_customData["zf_pack_cargo_v1"])).SequenceEqual(savedBefore),animal+" dropped bag contains exact native saved cargo");
                    // The bag's weight must be at least its base weight plus 11, one per FineWood
                    // unit.
                    ck(recovered.GetWeight(-1)>=recovered.m_shared.m_weight+11f,animal+" recovery weight includes cargo");
                    ck(storage.Apply(recovered)&&storage.EnsureContainer()&&storage.Load()&&storage.Inventory.CountItems("$item_finewood",-1,true)==11,animal+" recovery bag re-equips with all contents");
                    // Reduce capacity after empty retains old envelope size, then adopts updated one.
                    AccessTools.Method(typeof(MountPackStorage),"ReceiveOpen").Invoke(storage,new object[]{ZDOMan.GetSessionID(),player.GetPlayerID(),Guid.NewGuid().ToString("N")});
                    storage.Inventory.RemoveAll(); storage.SetInUse(false); storage.ResizeEmpty(); ck(storage.Inventory.GetWidth()==2&&storage.Inventory.GetHeight()==1,animal+" emptied pair adopts new server capacity");
                    ck(!storage.BlocksSaddleRemoval()&&storage.Drop(false),animal+" empty closed pair is removable");
                    // Refund: remove the detached bag from player's native inventory, reload a server journal, reject, and acknowledge once.
                    var refund=Guid.NewGuid().ToString("N"); var refundBag=zd("Ellavex_MountSaddlebags"); refundBag.m_customData["zf_pack_ticket_v1"]=refund;
                    var refundList=new PackTransferList(); refundList.entries.Add(new PackTransfer{id=refund,player=player.GetPlayerID(),world=ZNet.instance.GetWorldUID(),animal=z.GetString("zf_mount_pack_animal_v1",""),unit=MountPackCodec.Unit(refundBag)});
                    var refundPath=System.IO.Path.Combine(PresetLibrary.Folder,"escrow","saddlebags-"+player.GetPlayerID()+".json"); PresetLibrary.Write(refundPath,PresetJson.ToJson(refundList,false)); PackTransfers.Reset();
                    var countBefore=player.GetInventory().NrOfItems(); PackTransfers.Reply(storage,ZDOMan.GetSessionID(),refund,false);
                    ck(player.GetInventory().NrOfItems()==countBefore+1&&PresetJson.FromJson<PackTransferList>(System.IO.File.ReadAllText(refundPath)).entries.Count==0,animal+" rejected transfer refunds one unit and commits journal");
                    PackTransfers.Reply(storage,ZDOMan.GetSessionID(),refund,false); ck(player.GetInventory().NrOfItems()==countBefore+1,animal+" repeated refund acknowledgement cannot duplicate unit");
                    // An interrupted refund stays pending and is not resent automatically.
                    player.GetInventory().RemoveItem(player.GetInventory().GetAllItems().Single(i=>i.m_customData.TryGetValue("zf_pack_ticket_v1",out var t)&&t==refund));
                    refundList.entries[0].stage="refund_pending"; PresetLibrary.Write(refundPath,PresetJson.ToJson(refundList,false)); PackTransfers.Reset(); PackTransfers.Tick();
                    ck(player.GetInventory().NrOfItems()==countBefore&&PresetJson.FromJson<PackTransferList>(System.IO.File.ReadAllText(refundPath)).entries.Count==1,animal+" simulated interrupted refund remains unresolved, no automatic duplicate");
                    // Clears the journal file and restores the 4x2 config before the next animal.
                    PresetLibrary.Write(refundPath,PresetJson.ToJson(new PackTransferList(),false)); PackTransfers.Reset();
                    MountPacks.Columns.Value=4; MountPacks.Rows.Value=2; storage.Release();
                }
                // Reached only when every check passed.
                Plugin.Info($"ISOLATED 034 {checks} native storage checks passed. Native inventory codec, ZDO persistence, recovery drops and explicit callbacks; simulated leases/ownership/lifetime. No world, sockets, riding or two-client validation.");
            }
            catch (Exception ex) { Plugin.Error("ISOLATED 034 FAILED " + ex); }
            finally
            {
                // Collects bag drops created during this run that have a valid view into the
                // cleanup lists, skipping any already listed.
                foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d=>!oldDrops.Contains(d.GetInstanceID())&&MountPacks.IsItem(d.m_itemData)&&d.GetComponent<ZNetView>()&&d.GetComponent<ZNetView>().IsValid()))
                { if(!objects.Contains(d.gameObject))objects.Add(d.gameObject); var z=d.GetComponent<ZNetView>().GetZDO(); if(!records.Contains(z))records.Add(z); }
                // MountPacks.End runs before the local player and ObjectDB instance are restored.
                MountPacks.End(); Player.m_localPlayer = oldLocal; Player.m_localPlayerExists = oldExists; instanceField.SetValue(null, oldObjectDB);
                MountPacks.Columns.Value = oldColumns; MountPacks.Rows.Value = oldRows; MountPacks.MaxPairs.Value = oldMax;
                ((System.Collections.Generic.List<PrivateArea>)AccessTools.Field(typeof(PrivateArea),"m_allAreas").GetValue(null)).RemoveAll(a=>a&&objects.Contains(a.gameObject));
                // The Unity null check skips objects already destroyed.
                foreach (var go in objects) if (go) UnityEngine.Object.DestroyImmediate(go);
                // Removes the test ZDOs from the scene map before destroying them through the ZDO
                // manager, so no entry points at a destroyed record.
                foreach (var z in records) { instances.Remove(z); z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
                // Drops the bag prefab entry added at 86.
                named.Remove("Ellavex_MountSaddlebags".GetStableHashCode());
                Plugin.ConfigReady = oldConfig; PlacementLifecycle.Ending = oldEnding;
            }
        }
        /// <summary>
        /// Clones the template ItemData of the prefab from the current ObjectDB.instance, so it
        /// needs the private database installed. It sets the drop prefab, a stack of amount and
        /// quality 1; for example, zd("FineWood",11) gives one stack of 11.
        /// </summary>
        internal static ItemDrop.ItemData zd(string id,int amount=1){var prefab=ObjectDB.instance.GetItemPrefab(id);var d=prefab.GetComponent<ItemDrop>().m_itemData.Clone();d.m_dropPrefab=prefab;d.m_stack=amount;d.m_quality=1;return d;}
    }
}
