/*
 * Hands a saddle from the local player to a tamed mount through a per-player escrow file and a
 * request/receipt exchange with the mount's owner, and brings the exact item back when the saddle
 * drops. Use, a UseItem prefix, stores one packed copy before removing it and sends a request;
 * Update resends pending entries. Receive on the owner checks the request and equips through the
 * native RPC_AddSaddle, storing a receipt per id. Reply deletes the entry and refunds the saddle
 * on refusal. The SpawnSaddle patch rebuilds the dropped item from the mount's ZDO.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using HarmonyLib; using UnityEngine;
namespace RenteNo;
/// <summary>
/// One pending hand-over, matched by world and animal; packed is a base64 ZPackage of a single
/// copy, while quality, durability, crafter and custom data are kept apart for the refund.
/// </summary>
[Serializable] internal sealed class SaddleEscrow{public long world,player,crafter;public float durability;public string id="",animal="",prefab="",packed="",style="classic",crafterName="";public int quality=1;public Dictionary<string,string> custom=new();}
[Serializable] internal sealed class SaddleEscrows{public List<SaddleEscrow> entries=new();}
internal sealed class StyledSaddleEquip:MonoBehaviour {
 /// <summary>
 /// Mount ZDO keys for the equipped saddle's prefab name and packed data, read by ReturnSaddleStyle
 /// on drop and blanked by NativeSaddleIdentity on a native equip.
 /// </summary>
 internal const string EquippedPrefab="zf_equipped_saddle_prefab_v1", EquippedItem="zf_equipped_saddle_item_v1";
 /// <summary>
 /// The static next lets only one component per two seconds run the resend pass; escrows and
 /// loadedFile cache the file Load accepted, and applyStyle waits up to ten seconds after
 /// acceptance to be applied to placement.
 /// </summary>
 private const string Request="ZF_SaddleEquip_v3",Result="ZF_SaddleEquipResult_v1",Animal="zf_saddle_animal_v1",Receipt="zf_saddle_receipts_v1"; private static float next;private float applyUntil;private ZNetView view;private Tameable tame;private string applyStyle="";private static SaddleEscrows escrows=new();private static string loadedFile="";
 /// <summary>
 /// True only during Receive's reflected RPC_AddSaddle call, so NativeSaddleIdentity keeps the
 /// equip keys just written.
 /// </summary>
 internal static bool InTransaction;
 /// <summary>
 /// Dead animals only drop their registrations; a binding that already matches returns early, and a
 /// stale one is unregistered before the two RPCs are registered on the current view.
 /// </summary>
 internal static void Bind(Tameable t){ if(!t || !MountCapabilities.Supported(t.GetComponent<Character>())) return; if(t.GetComponent<Character>().IsDead()) { t.GetComponent<StyledSaddleEquip>()?.Release(); return; } var v=t.GetComponent<ZNetView>(); if(PlacementLifecycle.Ending || !v || !v.IsValid())return; var b=t.GetComponent<StyledSaddleEquip>(); if(!b) b=t.gameObject.AddComponent<StyledSaddleEquip>(); if(b.view==v && b.tame==t)return; b.Release(); b.view=v;b.tame=t; v.Register<string,string,string,string>(Request,b.Receive); v.Register<string,bool>(Result,b.Reply); }
 /// <summary>
 /// A failed liveness check unregisters; otherwise Bind runs again so cleared fields are restored
 /// before callers touch view and tame.
 /// </summary>
 private bool Context(){ var character=GetComponent<Character>(); var nativeView=GetComponent<ZNetView>(); if(PlacementLifecycle.Ending || !character || character.IsDead() || !nativeView || !nativeView.IsValid()){Release();return false;} Bind(GetComponent<Tameable>()); return view && view.IsValid() && tame; }
 // Native Tameable can remain disabled or invalid; a disposable delegate must
 // never survive that lifecycle.
 internal void Release(){ if(view){view.Unregister(Request);view.Unregister(Result);} view=null;tame=null;}
 private void OnDisable(){ Release(); }
 private void OnDestroy(){ Release(); }
 private static string FilePath=>System.IO.Path.Combine(PresetLibrary.Folder,"escrow",Player.m_localPlayer.GetPlayerID()+".json");
 /// <summary>
 /// A valid file is read once per player path; more than 128 entries throws, so the next call reads
 /// it again, and the file on disk is left untouched.
 /// </summary>
 private static void Load(){ var f=FilePath; if(loadedFile==f)return; SaddleEscrows loaded=System.IO.File.Exists(f)?PresetJson.FromJson<SaddleEscrows>(System.IO.File.ReadAllText(f)):new(); if(loaded.entries==null || loaded.entries.Count>128)throw new System.IO.InvalidDataException("Invalid saddle escrow; original file preserved"); escrows=loaded; loadedFile=f; }
 private static void Save()=>PresetLibrary.Write(loadedFile,PresetJson.ToJson(escrows,false));
 /// <summary>
 /// True lets the native UseItem run; false skips it, with __result as the answer. A saddle on a
 /// disallowed species is refused with false. A posture mismatch, an existing saddle, a mount
 /// without an animal ID, or an entry already pending for this world and animal skips native use
 /// but keeps the item, with result left true.
 /// </summary>
 internal static bool Use(Tameable t,Humanoid user,ItemDrop.ItemData item,ref bool result){ if(item==null)return true; bool saddle=SaddleStyles.Species(item).Length>0 || (t.m_saddleItem && item.m_shared.m_name==t.m_saddleItem.m_itemData.m_shared.m_name); if(saddle && !MountRegistry.Allowed(Utils.GetPrefabName(t.gameObject))){result=false;if(user==Player.m_localPlayer) MountPacks.Message("Espèce non autorisée ou synchronisation en attente ; selle conservée.","Species unauthorized or synchronization pending; saddle retained.");return false;} if(!MountCapabilities.Supported(t.GetComponent<Character>()) || !saddle) return true; string p=item.m_dropPrefab?Utils.GetPrefabName(item.m_dropPrefab):""; if((p=="Ellavex_BjornSaddle"||p=="Ellavex_BackCarrier") && !AutomaticSaddles.Compatible(Utils.GetPrefabName(t.gameObject),p)){result=true;user.Message(MessageHud.MessageType.Center,Texts.T("Cet équipement ne correspond pas à la posture : utiliser ","Equipment does not match this posture: use ")+Texts.L(AutomaticSaddles.Upright(Utils.GetPrefabName(t.gameObject))?"$zf_back_carrier":"$zf_bear_saddle"));return false;} result=true;if(!MountRegistry.Allowed(Utils.GetPrefabName(t.gameObject)) || !t.IsTamed()||user!=Player.m_localPlayer){result=false;return false;} Bind(t); var ssdl=t.GetComponent<StyledSaddleEquip>(); if(!ssdl || !ssdl.Context()) return false; if(ssdl.view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash,false)){user.Message(MessageHud.MessageType.Center,"$hud_saddle_already");return false;} var animal=ssdl.view.GetZDO().GetString(Animal,""); if(animal.Length==0){user.Message(MessageHud.MessageType.Center,Texts.T("Synchronisation de la monture ; réessayer.","Mount synchronizing; try again."));return false;} if(!item.m_dropPrefab || !ObjectDB.instance)return false; Load(); if(escrows.entries.Any(e=>e.world==ZNet.instance.GetWorldUID() && e.animal==animal)) return false;
  // Styled items keep their own style; plain saddles become classic on Bjorn and Lox and native
  // elsewhere. Only a one-item clone is packed, and a packed string over 32768 characters is
  // refused before anything is stored.
  if(!user.GetInventory().GetAllItems().Contains(item) || item.m_stack<1)return false; var e=new SaddleEscrow{world=ZNet.instance.GetWorldUID(),player=Player.m_localPlayer.GetPlayerID(),id=Guid.NewGuid().ToString("N"),animal=animal,prefab=Utils.GetPrefabName(item.m_dropPrefab),style=SaddleStyles.Species(item).Length>0?SaddleStyles.ItemStyle(item):Utils.GetPrefabName(t.gameObject)=="Bjorn"||Utils.GetPrefabName(t.gameObject)=="Lox"?"classic":"native",quality=item.m_quality,durability=item.m_durability,crafter=item.m_crafterID,crafterName=item.m_crafterName,custom=new(item.m_customData)}; var pkg=new ZPackage(); var one=item.Clone(); one.m_stack=1; one.Save(pkg); e.packed=pkg.GetBase64(); if(e.packed.Length>32768){MountPacks.Message("Données de selle trop volumineuses ; objet conservé.","Saddle data too large; item retained.");return false;}
  // The entry is on disk before the item leaves the inventory; if Save throws, the entry is
  // removed from memory and the item stays. The request goes to the mount's ZDO owner.
  escrows.entries.Add(e);try{Save();}catch{escrows.entries.Remove(e);throw;}user.GetInventory().RemoveOneItem(item);ssdl.view.InvokeRPC(Request,e.id,e.style,e.prefab,e.packed);return false;}
 private void Update(){ if(!Context()) return; if(applyStyle.Length>0 && Player.m_localPlayer){ if(Time.realtimeSinceStartup>applyUntil) applyStyle=""; else if(PresetLibrary.PersonalReady && PresetLibrary.Server!=null && view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash,false) && SaddleStyles.Style(tame)==applyStyle){var b=MountPlacement.Bind(GetComponent<Character>());if(b && b.Ready() && PlacementAuthority.Apply(b,PlacementAuthority.Resolve(b),PlacementAuthority.Source(b),null))applyStyle="";} }
  // The owner publishes the escrow identity once.
  if(view.IsOwner()&&view.GetZDO().GetString(Animal,"").Length==0)view.GetZDO().Set(Animal,Guid.NewGuid().ToString("N"));
  if(!Player.m_localPlayer || !ZNet.instance || Time.realtimeSinceStartup<next)return;next=Time.realtimeSinceStartup+2f;
  // Every entry for this world whose animal ID matches a live mount is resent until Reply removes
  // it; the owner's receipts answer repeats without equipping twice.
  Load(); foreach(var one in UnityEngine.Object.FindObjectsByType<StyledSaddleEquip>(FindObjectsSortMode.None)){ if(one.view && one.view.IsValid()) foreach(var item in escrows.entries.Where(e=>e.world==ZNet.instance.GetWorldUID() && e.animal==one.view.GetZDO().GetString(Animal,"")).ToArray()) one.view.InvokeRPC(Request,item.id,item.style,item.prefab,item.packed); }
 }
 /// <summary>
 /// Only the owner handles requests, and only with a 32-character N-format GUID id and a style that
 /// StyleIds supports for this species. Receipts live on the ZDO as id:1 or id:0 joined by
 /// semicolons, and a known id is answered from its stored outcome.
 /// </summary>
 private void Receive(long sender,string id,string style,string prefab,string packed){ if(!Context()||!ZNet.instance||!view.IsOwner() || id==null || id.Length!=32 || !Guid.TryParseExact(id,"N",out _) || !StyleIds.Supports(Utils.GetPrefabName(gameObject),style)) return; var zdo=view.GetZDO(); var receipts=zdo.GetString(Receipt,"").Split(new[]{';'},StringSplitOptions.RemoveEmptyEntries).ToList(); string token=id+":"; var known=receipts.FirstOrDefault(r=>r.StartsWith(token,StringComparison.Ordinal)); if(known!=null){view.InvokeRPC(sender,Result,id,known.EndsWith("1",StringComparison.Ordinal));return;}
  // Position and player ID come from the local player for a local request, else from the peer's
  // character ZDO; an unknown sender gets player ID 0, which makes ok false.
  var peer=ZNet.instance.GetPeer(sender);var sender_zdo=peer!=null?ZDOMan.instance.GetZDO(peer.m_characterID):null;var sender_pos=sender==ZDOMan.GetSessionID()&&Player.m_localPlayer?Player.m_localPlayer.transform.position:sender_zdo?.GetPosition()??Vector3.one*100000f;var sender_pid=sender==ZDOMan.GetSessionID()&&Player.m_localPlayer?Player.m_localPlayer.GetPlayerID():sender_zdo?.GetLong(ZDOVars.s_playerID,0L)??0L;
  var prefab_object=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(prefab):null;
  bool saddle_object=prefab=="Ellavex_BjornSaddle"||prefab=="Ellavex_BackCarrier"?AutomaticSaddles.Compatible(Utils.GetPrefabName(gameObject),prefab):prefab_object && prefab_object.GetComponent<ItemDrop>() && tame.m_saddleItem && prefab_object.GetComponent<ItemDrop>().m_itemData.m_shared.m_name==tame.m_saddleItem.m_itemData.m_shared.m_name;
  // The payload is test-loaded into a throwaway clone and must give one item with finite,
  // non-negative durability; format, argument and IO errors mark it invalid.
  bool payload=prefab_object && prefab_object.GetComponent<ItemDrop>() && packed!=null && packed.Length>0 && packed.Length<=32768; if(payload)try{var probe=prefab_object.GetComponent<ItemDrop>().m_itemData.Clone();ItemDrop.ItemData.Load(new ZPackage(packed),probe,global::Version.Item.DurabilityPrecision);payload=probe.m_stack==1 && MovementMath.Finite(probe.m_durability)&&probe.m_durability>=0f;}catch(Exception ex) when(ex is FormatException||ex is ArgumentException||ex is System.IO.IOException){payload=false;MountRegistry.Diagnostic("saddle-payload",ex.GetType().Name);}
  // Also requires access at the mount's position, a tamed and allowed species, no saddle yet, an
  // unoccupied m_saddle, and the sender within 10 units.
  bool ok=saddle_object && payload && sender_pid!=0L && MountPacks.Access(sender_pid,transform.position) && MountRegistry.Allowed(Utils.GetPrefabName(gameObject)) && tame.IsTamed() && !zdo.GetBool(ZDOVars.s_haveSaddleHash,false) && !MountInteractions.Occupied(tame.m_saddle) && Vector3.Distance(sender_pos,transform.position)<=10f;
  // Keys are written before the native add, and the outcome is whether the saddle flag actually
  // got set.
  if(ok){zdo.Set(EquippedPrefab,prefab);zdo.Set(EquippedItem,packed);zdo.Set("zf_saddle_style_v1",style);try{InTransaction=true;AccessTools.Method(typeof(Tameable),"RPC_AddSaddle").Invoke(tame,new object[]{sender});}finally{InTransaction=false;}ok=zdo.GetBool(ZDOVars.s_haveSaddleHash,false);}
  // Refusals are recorded too, so a resent id gets the same answer.
  receipts.Add(token+(ok?"1":"0"));zdo.Set(Receipt,string.Join(";",receipts));view.InvokeRPC(sender,Result,id,ok);Plugin.Info("SADDLE EQUIP receipt="+id+" accepted="+ok+" style="+style+" animal="+zdo.m_uid+" sender="+sender); }
 /// <summary>
 /// Only the mount's ZDO owner can settle an entry. On refusal the item is rebuilt from its prefab
 /// and packed data, with its stored fields reapplied, and added to the inventory or dropped above
 /// the player; a missing prefab returns early and leaves the entry to be resent.
 /// </summary>
 private void Reply(long sender,string id,bool accepted){ if(!Context()||sender!=view.GetZDO().GetOwner()||!Player.m_localPlayer)return;Load(); var e=escrows.entries.FirstOrDefault(x=>x.id==id && x.world==ZNet.instance.GetWorldUID() && x.animal==view.GetZDO().GetString(Animal,"")); if(e==null)return; if(!accepted){var prefab=ObjectDB.instance.GetItemPrefab(e.prefab);if(!prefab)return;var item=prefab.GetComponent<ItemDrop>().m_itemData.Clone();if(e.packed.Length>0)ItemDrop.ItemData.Load(new ZPackage(e.packed),item,global::Version.Item.DurabilityPrecision);item.m_dropPrefab=prefab;item.m_stack=1;if(SaddleStyles.Species(item).Length>0)item.m_variant=StyleIds.Index(e.style);item.m_quality=e.quality;item.m_durability=e.durability;item.m_crafterID=e.crafter;item.m_crafterName=e.crafterName;item.m_customData=e.custom;if(!Player.m_localPlayer.GetInventory().AddItem(item)) ItemDrop.DropItem(item,1,Player.m_localPlayer.transform.position+Vector3.up,Quaternion.identity); }
  else {applyStyle=e.style;applyUntil=Time.realtimeSinceStartup+10f;}
  escrows.entries.Remove(e);Save();Player.m_localPlayer.Message(MessageHud.MessageType.Center,accepted?"$hud_saddle_ready":Texts.T("Pose refusée ; selle restituée.","Equip refused; saddle returned."));
 }
}
[HarmonyPatch(typeof(Tameable),"UseItem")] internal static class EquipSaddleStyle { [HarmonyPrefix] private static bool Prefix(Tameable __instance,Humanoid user,ItemDrop.ItemData item,ref bool __result)=>StyledSaddleEquip.Use(__instance,user,item,ref __result); }
[HarmonyPatch(typeof(Tameable),"Awake")] internal static class BindStyledSaddle { [HarmonyPostfix] private static void Postfix(Tameable __instance) => StyledSaddleEquip.Bind(__instance); }
/// <summary>
/// The transpiler redirects SpawnSaddle's one Instantiate&lt;GameObject&gt;(prefab,pos,rot) call to
/// Spawn and throws on any other count. Prefix stores the tame in a thread-static and saves the
/// previous value, which Finalizer restores even after an exception. Spawn swaps in the mount's
/// equipped prefab, throwing if it is gone, and reloads the packed item as a single stack. It then
/// sets the style variant and style key on styled saddles and saves the item to the new drop's ZDO.
/// </summary>
[HarmonyPatch(typeof(Tameable),"SpawnSaddle")] internal static class ReturnSaddleStyle { [System.ThreadStatic]private static Tameable source; [HarmonyPrefix]private static void Prefix(Tameable __instance,out Tameable __state){__state=source;source=__instance;} [HarmonyFinalizer]private static Exception Finalizer(Exception __exception,Tameable __state){source=__state;return __exception;} private static GameObject Spawn(GameObject prefab,Vector3 pos,Quaternion rot){if(source){var zdo0=source.GetComponent<ZNetView>();var equipped=zdo0 && zdo0.IsValid()?zdo0.GetZDO().GetString(StyledSaddleEquip.EquippedPrefab,""):"";if(equipped.Length>0){var item=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(equipped):null;if(!item)throw new InvalidOperationException("Equipped saddle prefab missing: "+equipped+"; persistent equipment retained");prefab=item;}}var g=UnityEngine.Object.Instantiate<GameObject>(prefab,pos,rot);if(source && MountCapabilities.Supported(source.GetComponent<Character>())){var drop=g.GetComponent<ItemDrop>();var zdo=source.GetComponent<ZNetView>();var item_data=zdo && zdo.IsValid()?zdo.GetZDO().GetString(StyledSaddleEquip.EquippedItem,""):"";if(item_data.Length>0 && item_data.Length<=32768){var identity=drop.m_itemData.Clone();ItemDrop.ItemData.Load(new ZPackage(item_data),identity,global::Version.Item.DurabilityPrecision);identity.m_dropPrefab=prefab;identity.m_stack=1;drop.m_itemData=identity;}var style=SaddleStyles.Style(source);if(SaddleStyles.Species(drop.m_itemData).Length>0){drop.m_itemData.m_variant=StyleIds.Index(style);drop.m_itemData.m_customData["zf_saddle_style_v1"]=style;}ItemDrop.SaveToZDO(drop.m_itemData,g.GetComponent<ZNetView>().GetZDO(),-1);Plugin.Info("SADDLE RETURN single native spawn style="+style);}return g;} [HarmonyTranspiler]private static IEnumerable<CodeInstruction>Transpiler(IEnumerable<CodeInstruction>instructions){int replaced=0;foreach(var instruction in instructions){if(instruction.operand is MethodInfo method && method.DeclaringType==typeof(UnityEngine.Object) && method.Name==nameof(UnityEngine.Object.Instantiate) && method.IsGenericMethod && method.GetGenericArguments()[0]==typeof(GameObject) && method.GetParameters().Length==3){instruction.operand=AccessTools.Method(typeof(ReturnSaddleStyle),"Spawn");replaced++;}yield return instruction;}if(replaced!=1)throw new InvalidOperationException("Native single saddle spawn contract changed");}}
/// <summary>
/// An unsaddled mount of a disallowed species skips the native add. An owner add outside Receive
/// blanks the equip keys and style, so a later drop spawns the native saddle, not an older stored
/// one.
/// </summary>
[HarmonyPatch(typeof(Tameable),"RPC_AddSaddle")] internal static class NativeSaddleIdentity { [HarmonyPrefix]private static bool Prefix(Tameable __instance){var zdo=__instance.GetComponent<ZNetView>();if(zdo && zdo.IsValid() && !zdo.GetZDO().GetBool(ZDOVars.s_haveSaddleHash,false) && !MountRegistry.Allowed(Utils.GetPrefabName(__instance.gameObject)))return false; if(zdo && zdo.IsValid() && zdo.IsOwner() && !zdo.GetZDO().GetBool(ZDOVars.s_haveSaddleHash,false) && !StyledSaddleEquip.InTransaction){ zdo.GetZDO().Set(StyledSaddleEquip.EquippedPrefab,"");zdo.GetZDO().Set(StyledSaddleEquip.EquippedItem,"");zdo.GetZDO().Set("zf_saddle_style_v1","");}return true;}}
