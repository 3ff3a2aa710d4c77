/*
 * Runs a self-checking regression pass over native saddle and mount-control handling for
 * externally registered mount prefabs. It counts each passed check and throws on the first
 * failure. Inspect first migrates a throwaway config file and checks its backup. It then patches
 * both ZNetView.InvokeRPC overloads so that RPCs on registered test views run their Tameable
 * handlers locally, or are counted, instead of being sent. For each species it drives the real
 * control and saddle handlers under forbidden, ride-allowlist and integration settings, then
 * checks which ranged handler is selected for each weapon. The finally block unpatches, clears the
 * view set and restores the captured config values, registry state and player fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace RenteNo;
// Inactive command-only characterisation for the 0.5.3 no-function/never-ride
// contract and supplied-character RPC security for the 0.5.3 riding extraction.
internal static class ExternalMount053NativeRegression {
    /// <summary>
    /// One row per species and weapon pair, with public fields so PresetJson serialises them into
    /// the external053.json report written at the end of Inspect.
    /// </summary>
    [Serializable]sealed class ResultRow {
        public string species = "", weapon="", provider=""; public bool integration, commonControls;
    }
    /// <summary>
    /// grants counts RequestRespons RPCs whose first argument is true, and adds counts intercepted
    /// AddSaddle RPCs. Both are reset for each species in the Inspect loop.
    /// </summary>
    static int grants, adds;
    /// <summary>
    /// Only views in this set are intercepted by the prefixes; RPCs on any other view fall through
    /// to the real InvokeRPC. The set is cleared in Inspect's finally block.
    /// </summary>
    static readonly HashSet<ZNetView> views = new HashSet<ZNetView>();
    /// <summary>
    /// Harmony prefix for InvokeRPC(long, string, object[]), where returning false skips the real
    /// call. AddSaddle and SetSaddle run the Tameable handler directly with the local session id as
    /// sender, so owner-side logic executes without network delivery. RequestRespons is swallowed,
    /// and granted responses are counted. Any other method name proceeds normally.
    /// </summary>
    static bool Dispatch(ZNetView __instance, long __0, string __1, object[] __2) {
        if (!views.Contains(__instance)) return true;
        if (__1 == "AddSaddle") { adds++; AccessTools.Method(typeof(Tameable), "RPC_AddSaddle").Invoke(__instance.GetComponent<Tameable>(), new object[] { ZDOMan.GetSessionID() }); return false; }
        if (__1 == "SetSaddle") { AccessTools.Method(typeof(Tameable), "RPC_SetSaddle").Invoke(__instance.GetComponent<Tameable>(), new object[] { ZDOMan.GetSessionID(), __2[0] }); return false; }
        // Casts the first parameter to bool, so a missing or non-bool argument throws inside the
        // prefix.
        if (__1 == "RequestRespons") { if ((bool)__2[0]) grants++; return false; }
        return true;
    }
    /// <summary>
    /// Prefix for the owner-targeted InvokeRPC(string, object[]). It looks up the ZDO owner as the
    /// target and reuses Dispatch, so both overloads route and count the same way.
    /// </summary>
    static bool DispatchOwner(ZNetView __instance, string __0, object[] __1) {
        if (!views.Contains(__instance)) return true;
        return Dispatch(__instance, __instance.GetZDO().GetOwner(), __0, __1);
    }
    /// <summary>
    /// actor must return a live Character for a species name. The result is the number of passed
    /// checks, including those from the nested ranged regression. The first failed check throws
    /// InvalidOperationException carrying its label.
    /// </summary>
    internal static int Inspect(Func<string, Character> actor, ZNetScene scene) {
        // Check throws with the label so the failure names the broken expectation; checks only
        // increments after a pass.
        var checks=0; void Check(bool value,string label){ if(!value)throw new InvalidOperationException(label); checks++; }

        // Default additive migration: preserve unrelated choices, back up
        // before writing, and never grant riding/integration interaction power.
        var fields=typeof(MountRegistry).GetFields(BindingFlags.Static|BindingFlags.NonPublic)
            .Where(f=>typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)).ToDictionary(f=>f,f=>f.GetValue(null));
        // The registry snapshot, the private records object and each live config value are
        // captured before anything changes, so the finally block can restore them even when a
        // check throws.
        var oldSnapshot=MountRegistry.Snapshot;
        var recordsField=AccessTools.Field(typeof(MountRegistry),"records");
        object oldRecords=recordsField.GetValue(null);
        string oldAllow=MountRegistry.Allow.Value,oldRideAllow=MountRegistry.RideAllow.Value,oldForbidden=MountRegistry.Forbidden.Value,oldControl=MountRegistry.ExternalControls.Value;
        bool oldRanged=Plugin.MountedRangedWeapons.Value, oldPrefer=Plugin.PreferExternalCombat.Value;
        // A dedicated Harmony id means UnpatchSelf in finally removes only the two prefixes added
        // here.
        Player player=Player.m_localPlayer; Harmony harmony=new Harmony("Ellavex.External053.Fixture");
        // Declared outside try so finally can reach them. enabled stays null when no external
        // provider is loaded, which skips restoring it.
        ConfigEntry<bool> enabled=null; bool oldEnabled=false; var rows=new List<ResultRow>(); object oldInventory=null;
        try{
            string root=Path.Combine(PresetLibrary.Folder,"diagnostics","external053"); Directory.CreateDirectory(root);
            string path=Path.Combine(root,"migration.cfg"); const string original="[Mount Bridge]\nAllowed mounted prefabs = Bjorn,Lox,Asksvin,Moose\n\n[Personal sentinel]\nFavorite name = Tova preserved\n";
            // Written without a BOM. The check that follows compares the backup's text against
            // this exact string.
            File.WriteAllText(path,original,new System.Text.UTF8Encoding(false));
            // The ConfigFile does not save on init, and Prepare053 runs before Configure binds the
            // newer entries, so the backup captures the pre-migration file.
            var file=new ConfigFile(path,false); ConfigMigrations.Prepare053(file);
            MountRegistry.Configure(file,true);
            // Simulate an orphaned/custom choice independent of TamingOverhaul.
            file.Bind("Mount Controls","Prefer external mounted combat",true); file.Save();
            var backups=Directory.GetFiles(root,"migration.cfg.*.bak");
            Check(backups.Length==1 && File.ReadAllText(backups[0])==original,"new additive config entries back up the exact previous CFG first");
            // Allow keeps the migrated list, while the newer entries hold their defaults: "*" for
            // RideAllow and empty strings for Forbidden and ExternalControls.
            Check(MountRegistry.Allow.Value=="Bjorn,Lox,Asksvin,Moose" && MountRegistry.RideAllow.Value=="*" && MountRegistry.Forbidden.Value=="" && MountRegistry.ExternalControls.Value=="","legacy integration choice survives without becoming a native riding or input rule");
            Check(File.ReadAllText(path).Contains("Favorite name = Tova preserved"),"unrelated/orphaned configuration choices survive additive bindings");
            // A second Prepare053 on the already-migrated file must not produce another backup.
            ConfigMigrations.Prepare053(file); Check(Directory.GetFiles(root,"migration.cfg.*.bak").Length==1,"completed additive migration is idempotent");

            // Configure rebound the registry's static entries to the temp file. Putting the
            // captured entry objects back points them at the live config before values are set on
            // them.
            foreach(var kv in fields)kv.Key.SetValue(null,kv.Value);
            MountRegistry.Allow.Value="Bjorn,Lox,Asksvin,Moose"; MountRegistry.RideAllow.Value="*"; MountRegistry.Forbidden.Value=""; MountRegistry.ExternalControls.Value="";
            Plugin.MountedRangedWeapons.Value=true;Plugin.PreferExternalCombat.Value=true;
            // The optional third species is tested only when its prefab is registered; odin is
            // reported in the final log line.
            var ids=new List<string>{"Wolf","Boar"}; bool odin=PrefabManager.Instance.GetPrefab("rae_OdinHorse")!=null; if(odin)ids.Add("rae_OdinHorse");
            // Character template prefabs are not loaded into the fixture's
            // named-prefab table; only external extra scene prefabs are. Add
            // only the already-namespaced native dependency names under test.
            var named=(Dictionary<int,GameObject>)AccessTools.Field(typeof(ZNetScene),"m_namedPrefabs").GetValue(scene);
            // Each prefab is keyed by its stable name hash in m_namedPrefabs and appended to
            // m_prefabs if absent, so scene lookups by name resolve it. An unregistered id fails
            // its check.
            foreach(string id in ids){ var extra=PrefabManager.Instance.GetPrefab(id); Check(extra!=null,"external native prefab registered "+id); named[StringExtensionMethods.GetStableHashCode(id)]=extra; if(!scene.m_prefabs.Contains(extra))scene.m_prefabs.Add(extra);} 
            // Build is invoked here and after later config changes so the registry reflects the
            // values just set.
            AccessTools.Method(typeof(MountRegistry),"Build").Invoke(null,Array.Empty<object>());
            // Priority 900 is above Harmony's normal priority, so this prefix runs before
            // default-priority prefixes on the same method.
            harmony.Patch(AccessTools.Method(typeof(ZNetView),"InvokeRPC",new[]{typeof(long),typeof(string),typeof(object[])}),prefix:new HarmonyMethod(AccessTools.Method(typeof(ExternalMount053NativeRegression),nameof(Dispatch))){priority=900});
            harmony.Patch(AccessTools.Method(typeof(ZNetView),"InvokeRPC",new[]{typeof(string),typeof(object[])}),prefix:new HarmonyMethod(AccessTools.Method(typeof(ExternalMount053NativeRegression),nameof(DispatchOwner))){priority=900});

            var p=player; Check(p!=null,"native fixture player exists");
            // Swaps in an empty 8x4 inventory so stack totals count only the test items. The
            // original is put back in finally.
            oldInventory=AccessTools.Field(typeof(Humanoid),"m_inventory").GetValue(p); SetField(p,typeof(Humanoid),"m_inventory",new Inventory("external053",null,8,4));
            Type provider=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetType("OdinHorse.MountedAttacks",false)).FirstOrDefault(t=>t!=null);
            // When the provider type is loaded, its Enabled entry is forced on so Handles can
            // report ownership; the old value is restored in finally.
            if(provider!=null){enabled=AccessTools.Field(provider,"Enabled").GetValue(null) as ConfigEntry<bool>; Check(enabled!=null,"loaded provider exposes its active combat setting"); oldEnabled=enabled.Value; enabled.Value=true;}
            foreach(string species in ids){
                Plugin.Info("EXTERNAL053 CASE "+species+" native saddle/control and ranged ownership");
                Check(MountUpSetup.customMounts.ContainsKey(species) || species=="rae_OdinHorse","fixture has an actual dependency/native mount declaration "+species);
                var horse=actor(species); var view=horse.GetComponent<ZNetView>(); var zdo=view.GetZDO(); var tame=horse.GetComponent<Tameable>(); var saddle=tame.m_saddle;
                Check(saddle!=null && tame.m_saddleItem!=null,"actual saddle and native item exist "+species);
                // Points the saddle's private AI and tameable references at this character before
                // its handlers are invoked directly.
                SetField(saddle,typeof(Sadle),"m_monsterAI",horse.GetComponent<MonsterAI>()); SetField(saddle,typeof(Sadle),"m_tambable",tame);
                views.Add(view); grants=adds=0;
                // With Allow holding only the migrated list, these species must be neither allowed
                // nor riding-supported.
                Check(!MountRegistry.Allowed(species) && !MountCapabilities.RidingSupported(horse),"legacy integration excludes no native permission and captures no inputs "+species);

                // Clearing the user and making the local session the owner lets RPC_RequestControl
                // act as the owner and grant control.
                zdo.Set(ZDOVars.s_user,0L); zdo.SetOwner(ZDOMan.GetSessionID());
                // The handler's RequestRespons reply is caught by Dispatch; a true reply raises
                // grants to 1.
                AccessTools.Method(typeof(Sadle),"RPC_RequestControl").Invoke(saddle,new object[]{ZDOMan.GetSessionID(),player.GetZDOID().UserID});
                Check(grants==1 && zdo.GetLong(ZDOVars.s_user,0L)==player.GetZDOID().UserID,"native owner grants control through its real RPC handler "+species);

                // A stale equipped-saddle identity is planted so the later check can see that a
                // successful add clears it.
                zdo.Set(ZDOVars.s_haveSaddleHash,false); zdo.Set("zf_equipped_saddle_prefab_v1","old-external053");
                // A single-stack clone of the native saddle item, with its drop prefab set, is
                // what UseItem will consume.
                var item=tame.m_saddleItem.m_itemData.Clone(); item.m_dropPrefab=tame.m_saddleItem.gameObject; item.m_stack=1; Check(player.GetInventory().AddItem(item),"native saddle inventory unit is available "+species);
                int before=player.GetInventory().GetAllItems().Sum(i=>i.m_stack);
                // UseItem sends AddSaddle, which Dispatch runs locally, so adds becomes 1 and the
                // ZDO gets the saddle flag.
                Check(tame.UseItem(player,item),"native saddle use succeeds outside integration list "+species);
                Check(adds==1,"exactly one owner AddSaddle RPC is delivered "+species+" count="+adds);
                Check(zdo.GetBool(ZDOVars.s_haveSaddleHash,false),"native AddSaddle records the equipped saddle "+species);
                Check(player.GetInventory().GetAllItems().Sum(i=>i.m_stack)==before-1,"native saddle equip consumes exactly one inventory item "+species);
                Check(zdo.GetString("zf_equipped_saddle_prefab_v1","")=="","successful native add clears only stale Taming identity "+species);
                Check(!MountCapabilities.Supported(horse),"bare external saddle outside integration is not treated as Taming equipment "+species);
                // Owner becomes another session id (local plus 7), so the direct RPC_AddSaddle
                // call runs as a non-owner and must change neither the flag nor the planted
                // identity.
                zdo.SetOwner(ZDOMan.GetSessionID()+7L); zdo.Set(ZDOVars.s_haveSaddleHash,false); zdo.Set("zf_equipped_saddle_prefab_v1","retained053");
                AccessTools.Method(typeof(Tameable),"RPC_AddSaddle").Invoke(tame,new object[]{ZDOMan.GetSessionID()});
                Check(!zdo.GetBool(ZDOVars.s_haveSaddleHash,false)&&zdo.GetString("zf_equipped_saddle_prefab_v1","")=="retained053","non-owner cannot add or clear persistent identity "+species);
                zdo.SetOwner(ZDOMan.GetSessionID());

                // Explicit prohibition applies to native RPC, but leaves the actual
                // saddle item and native equipment unconsumed and a saddle-row Use no-op.
                MountRegistry.Forbidden.Value=species; zdo.Set(ZDOVars.s_user,0L);
                // With the species forbidden and the user cleared, the control request must leave
                // s_user at 0.
                AccessTools.Method(typeof(Sadle),"RPC_RequestControl").Invoke(saddle,new object[]{ZDOMan.GetSessionID(),player.GetZDOID().UserID});
                Check(zdo.GetLong(ZDOVars.s_user,0L)==0L,"explicit riding prohibition applies to native RPC too "+species);
                // The previous item was consumed, so a fresh unit is added and the stack total is
                // re-measured.
                item=tame.m_saddleItem.m_itemData.Clone(); item.m_dropPrefab=tame.m_saddleItem.gameObject; item.m_stack=1; Check(player.GetInventory().AddItem(item),"prohibited saddle remains represented in inventory "+species);
                before=player.GetInventory().GetAllItems().Sum(i=>i.m_stack);
                tame.UseItem(player,item); Check(!zdo.GetBool(ZDOVars.s_haveSaddleHash,false)&&player.GetInventory().GetAllItems().Sum(i=>i.m_stack)==before,"forbidden equip consumes no saddle unit "+species);
                saddle.UseItem(player,item); Check(player.GetInventory().GetAllItems().Sum(i=>i.m_stack)==before,"forbidden saddle-interface use retains the native equipment unit too "+species);
                MountRegistry.Forbidden.Value="";

                // Separate mounted-control allowlist is an orthogonal native
                // entitlement and never enables the 0.5.1 common integration.
                MountRegistry.RideAllow.Value="Bjorn,Lox,Asksvin,Moose";
                // RideAllow now lists only the migrated names, which excludes the test species, so
                // the request is refused even though Forbidden is empty.
                AccessTools.Method(typeof(Sadle),"RPC_RequestControl").Invoke(saddle,new object[]{ZDOMan.GetSessionID(),player.GetZDOID().UserID});
                Check(zdo.GetLong(ZDOVars.s_user,0L)==0L,"separate server-wide riding allowlist restricts external control requests "+species);
                tame.UseItem(player,item); Check(player.GetInventory().GetAllItems().Sum(i=>i.m_stack)==before,"separate riding allowlist also preserves an unequipped saddle item "+species);
                // Wildcards make the species integration-allowed; rebuilding applies this before
                // the next check.
                MountRegistry.RideAllow.Value="*"; MountRegistry.Forbidden.Value=""; MountRegistry.Allow.Value="*"; AccessTools.Method(typeof(MountRegistry),"Build").Invoke(null,Array.Empty<object>());
                Check(MountRegistry.Allowed(species) && !MountCapabilities.RidingSupported(horse) && !MountCharge.Bind(saddle),"F9 integration alone captures neither common combat nor jump/charge "+species);

                // Player remains active and valid. Equipment/scene selection, not
                // riding presence, must select and invoke ranged ownership.
                SetField(player,typeof(Player),"m_doodadController",saddle);SetField(player,typeof(Player),"m_attached",true);SetField(player,typeof(Player),"m_attachPoint",saddle.m_attachPoint);
                zdo.Set(ZDOVars.s_haveSaddleHash,true);zdo.Set(ZDOVars.s_user,player.GetZDOID().UserID);
                var weapons=new[]{"Bow","CrossbowArbalest"};
                for(int n=0;n<weapons.Length;n++){
                    // Each weapon's item data is cloned and placed in the right hand, which the
                    // ranged handlers read.
                    string id=weapons[n]; GameObject prefab=PrefabManager.Instance.GetPrefab(id); var idata=prefab.GetComponent<ItemDrop>().m_itemData.Clone(); idata.m_dropPrefab=prefab; SetField(player,typeof(Humanoid),"m_rightItem",idata);
                    bool externalCombat=ExternalMountedCombat.Handles(player);
                    if(species=="rae_OdinHorse")Check(externalCombat,"actual active OdinHorse predicate retains native ranged-combat ownership "+id);
                    // If the external provider claims the player, MountedRanged.Saddle must
                    // decline; otherwise it must accept. Either way exactly one handler owns the
                    // shot.
                    Check(externalCombat ? !MountedRanged.Saddle(player) : (bool)MountedRanged.Saddle(player),"exactly one ranged handler selected "+species+"/"+id);
                    // With the external preference off, MountedRanged.Equipped must still support
                    // the weapon; the preference is switched back on afterwards.
                    Plugin.PreferExternalCombat.Value=false; Check(MountedRanged.Equipped(player),"independent Taming fallback supports external "+species+"/"+id); Plugin.PreferExternalCombat.Value=true;
                    rows.Add(new ResultRow{species=species,weapon=id,provider=externalCombat?"OdinHorse":"Taming ranged only",integration=true,commonControls=false});
                }
                // Naming the species in ExternalControls is the explicit opt-in that enables the
                // common riding controls.
                MountRegistry.ExternalControls.Value=species; AccessTools.Method(typeof(MountRegistry),"Build").Invoke(null,Array.Empty<object>());
                Check(MountCapabilities.RidingSupported(horse),"explicit common-controller opt-in remains possible "+species);
                MountRegistry.ExternalControls.Value=""; MountRegistry.Allow.Value="Bjorn,Lox,Asksvin,Moose"; AccessTools.Method(typeof(MountRegistry),"Build").Invoke(null,Array.Empty<object>());
                // Detaches the player and empties the hand before the next species.
                SetField(player,typeof(Player),"m_doodadController",null);SetField(player,typeof(Player),"m_attached",false);SetField(player,typeof(Player),"m_attachPoint",null);SetField(player,typeof(Humanoid),"m_rightItem",null);
            }
            // The nested regression runs with the external preference off, and its passed checks
            // are added to this count.
            Plugin.PreferExternalCombat.Value=false; checks+=MountedRangedNativeRegression.Inspect(actor,new[]{"Wolf","Boar"}); Plugin.PreferExternalCombat.Value=true;
            // Destroyed character/missing character context must route nothing.
            Check(!NativeMountAccess.Allowed(null),"missing/destroyed character cannot enter mount RPC");
            File.WriteAllText(Path.Combine(root,"external053.json"),PresetJson.ToJson(rows,false));
            Plugin.Info("EXTERNAL053 PASS "+checks+" native inactive-fixture checks; OdinHorse="+odin+". Actual native control/add-saddle handlers and item inventory, supplied caches and local RPC routing; no live ride/combat/multiplayer claim.");
            return checks;
        } finally {
            // Runs whether the checks passed or threw.
            harmony.UnpatchSelf(); views.Clear(); if(enabled!=null)enabled.Value=oldEnabled;
            foreach(var kv in fields)kv.Key.SetValue(null,kv.Value); MountRegistry.Allow.Value=oldAllow;MountRegistry.RideAllow.Value=oldRideAllow;MountRegistry.Forbidden.Value=oldForbidden;MountRegistry.ExternalControls.Value=oldControl;MountRegistry.Snapshot=oldSnapshot;recordsField.SetValue(null,oldRecords);Plugin.MountedRangedWeapons.Value=oldRanged;Plugin.PreferExternalCombat.Value=oldPrefer;
            // Unity's bool conversion on player is false for a destroyed object as well as for
            // null.
            if(player){SetField(player,typeof(Player),"m_doodadController",null);SetField(player,typeof(Player),"m_attached",false);SetField(player,typeof(Player),"m_attachPoint",null);SetField(player,typeof(Humanoid),"m_rightItem",null);if(oldInventory!=null)SetField(player,typeof(Humanoid),"m_inventory",oldInventory);}
        }
    }
    internal static void SetField(object target,Type type,string field,object value)=>AccessTools.Field(type,field).SetValue(target,value);
}
