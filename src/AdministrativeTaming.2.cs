/*
 * Lets a server administrator tame nearby creatures through routed RPCs and keeps the resulting
 * Tameable components alive. A client's Request sends ZDO ids to the server. Receive filters them
 * and sends a Grant to each creature's current owner, which tames it locally and answers with an
 * Ack. Once every grant is answered or the batch expires, Finish sends one summary back to the
 * requester's callback. Tick must run regularly to register the handlers on the current ZRoutedRpc
 * and to expire batches, callbacks and replay records; it clears all shared state when the world
 * instance changes.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RenteNo;
static internal class AdministrativeTaming
{
 /// <summary>
 /// ZDO flag marking creatures whose Tameable was added here, so Ensure can rebuild that component
 /// after the object is recreated.
 /// </summary>
 internal const string Created="zf_admin_tame_v1";
 /// <summary>
 /// parsed holds the last Allowed/Forbidden text that was parsed; rules stays null after a parse
 /// error, which makes Permitted refuse every species.
 /// </summary>
 internal static ConfigEntry<string> Allowed=null,Forbidden=null;static string parsed="";static AdminTameRules rules;
 /// <summary>
 /// Keyed by ZRoutedRpc instance, so handlers are registered once per instance and a fresh instance
 /// after reconnecting is registered again.
 /// </summary>
 static readonly ConditionalWeakTable<ZRoutedRpc,object> registered=new();
 const string RequestRpc="ZF_AdminTameRequest_v1",GrantRpc="ZF_AdminTameGrant_v1",AckRpc="ZF_AdminTameAck_v1",ResultRpc="ZF_AdminTameResult_v1";
 static ZNet world;static ZRoutedRpc rpc;
 /// <summary>
 /// batches are server-side requests keyed by request id; callbacks are requester-side completions;
 /// seen holds owner-side grant keys with their expiry; rates holds each sender's earliest next
 /// request time.
 /// </summary>
 static readonly Dictionary<string,Batch> batches=new();static readonly Dictionary<string,Callback> callbacks=new();static readonly Dictionary<string,float> seen=new();static readonly Dictionary<long,float> rates=new();
 /// <summary>
 /// Private field accessors let Grant check that the AI and Tameable are wired to the same
 /// character and view, and let Ensure attach a new Tameable to the AI.
 /// </summary>
 static readonly AccessTools.FieldRef<BaseAI,Tameable> AITame=AccessTools.FieldRefAccess<BaseAI,Tameable>("m_tamable");
 static readonly AccessTools.FieldRef<BaseAI,Character> AICharacter=AccessTools.FieldRefAccess<BaseAI,Character>("m_character");
 static readonly AccessTools.FieldRef<BaseAI,ZNetView> AIView=AccessTools.FieldRefAccess<BaseAI,ZNetView>("m_nview");
 static readonly AccessTools.FieldRef<Tameable,Character> TameCharacter=AccessTools.FieldRefAccess<Tameable,Character>("m_character");
 static readonly AccessTools.FieldRef<Tameable,MonsterAI> TameAI=AccessTools.FieldRefAccess<Tameable,MonsterAI>("m_monsterAI");
 static readonly AccessTools.FieldRef<Tameable,ZNetView> TameView=AccessTools.FieldRefAccess<Tameable,ZNetView>("m_nview");
 static readonly Action<Tameable> NativeTame=AccessTools.MethodDelegate<Action<Tameable>>(AccessTools.Method(typeof(Tameable),"Tame"));
 /// <summary>
 /// Catalog cache state; the cached list is rebuilt when any of these keys stops matching.
 /// </summary>
 static ZNetScene catalogScene;static int catalogSize;static float catalogUntil;
 static string catalogRules="";static string[] catalog=Array.Empty<string>();
 /// <summary>
 /// Waiting maps each pending creature to the owner peer whose Ack settles it; Changed and Skipped
 /// feed the final summary.
 /// </summary>
 sealed class Batch{internal long Client;internal float Until;internal int Changed,Skipped;internal readonly Dictionary<ZDOID,long> Waiting=new();}
 sealed class Callback{internal float Until;internal Action<bool,string> Done;}
 internal static void Configure(ConfigFile config)
 {
  ConfigDescription Rule(string text)=>new(text,null,new ConfigurationManagerAttributes{IsAdminOnly=true});
  Allowed=config.Bind("Administrative Taming","Allowed prefabs","*",Rule("Species allowed for the administrator tame command and creature catalog. * allows supported loaded AI creatures; an empty list allows none. Use exact prefab IDs separated by commas. Does not add food, breeding or mounting rights."));
  Forbidden=config.Bind("Administrative Taming","Forbidden prefabs","",Rule("Comma-separated exact prefab IDs excluded from administrative tame. Exclusions take priority over Allowed prefabs, including *. * forbids all. LetMeTameYou removeTameable exclusions also take priority. Existing pets are retained."));
 }
 internal static bool Permitted(string species)
 {
  if(Allowed==null||Forbidden==null)return false;
  string key=Allowed.Value+"\n"+Forbidden.Value;
  // Reparses only when the combined text changes, so a bad list logs one diagnostic and stays
  // refused until it is edited.
  if(key!=parsed){parsed=key;rules=null;try{rules=new AdminTameRules(Allowed.Value,Forbidden.Value);}catch(ArgumentException e){MountRegistry.Diagnostic("admin-tame-config",e.Message+"; administrative taming refused until corrected.");}}
  // A LetMeTameYou entry with removeTameable overrides the administrative lists.
  return rules!=null&&rules.Allows(species)&&(!LetMeTameYou.LetMeTameYou.customTamesList.TryGetValue(species,out var custom)||!custom.removeTameable);
 }
 internal static bool Eligible(GameObject prefab)=>prefab&&prefab.GetComponent<Character>()&&!prefab.GetComponent<Player>()&&prefab.GetComponent<BaseAI>();
 /// <summary>
 /// Taming additionally needs MonsterAI, while Eligible alone needs only Character and BaseAI, not
 /// Player.
 /// </summary>
 internal static bool Supported(GameObject prefab)=>Eligible(prefab)&&prefab.GetComponent<MonsterAI>();
 internal static bool CanTame(string species)
 {
  var scene=ZNetScene.instance;var prefab=scene?scene.GetPrefab(species):null;
  return prefab&&Permitted(species)&&Supported(prefab);
 }
 internal static IEnumerable<string> Catalog()
 {
  var scene=ZNetScene.instance;if(!scene)return Array.Empty<string>();
  string key=Allowed.Value+"\n"+Forbidden.Value;
  // Rebuilds on a new scene, changed rules, a changed prefab count, or every 2 seconds of real
  // time.
  if(!ReferenceEquals(catalogScene,scene)||catalogRules!=key||catalogSize!=scene.m_prefabs.Count||Time.realtimeSinceStartup>=catalogUntil)
  {
   catalogScene=scene;catalogRules=key;catalogSize=scene.m_prefabs.Count;catalogUntil=Time.realtimeSinceStartup+2f;
   // Prefabs with Growup are left out; names are deduplicated and sorted ordinally so the list is
   // stable.
   catalog=scene.m_prefabs.Where(p=>Eligible(p)&&!p.GetComponent<Growup>()&&Permitted(p.name)).Select(p=>p.name).Distinct(StringComparer.Ordinal).OrderBy(n=>n,StringComparer.Ordinal).ToArray();
  }
  return catalog;
 }
 internal static void Tick()
 {
  // Any missing dependency drops all pending work rather than keeping state that belongs to an old
  // session.
  if(!ZNet.instance||!Plugin.ConfigReady||!MountRegistry.Ready||ZRoutedRpc.instance==null){Reset();return;}
  if(!ReferenceEquals(world,ZNet.instance)){Reset();world=ZNet.instance;}
  rpc=ZRoutedRpc.instance;
  if(!registered.TryGetValue(rpc,out _))
  {
   rpc.Register<ZPackage>(RequestRpc,Receive);rpc.Register<ZPackage>(GrantRpc,Grant);rpc.Register<ZPackage>(AckRpc,Ack);rpc.Register<ZPackage>(ResultRpc,Result);
   registered.Add(rpc,new object());
  }
  // An expired batch counts its unanswered creatures as skipped and is finished, so the requester
  // still gets a summary.
  foreach(var id in batches.Where(b=>b.Value.Until<Time.realtimeSinceStartup).Select(b=>b.Key).ToArray()){batches[id].Skipped+=batches[id].Waiting.Count;batches[id].Waiting.Clear();Finish(id);}
  // The 12 s callback limit outlasts the server's 8 s batch limit, so this message normally
  // appears only when no result arrives.
  foreach(var id in callbacks.Where(c=>c.Value.Until<Time.realtimeSinceStartup).Select(c=>c.Key).ToArray()){var done=callbacks[id];callbacks.Remove(id);done.Done(false,Texts.T("Délai dépassé : vérifier les créatures avant de relancer tame.","Timeout: inspect the creatures before retrying tame."));}
  foreach(var id in seen.Where(s=>s.Value<Time.realtimeSinceStartup).Select(s=>s.Key).ToArray())seen.Remove(id);
 }
 internal static void Reset(){world=null;rpc=null;catalogScene=null;catalog=Array.Empty<string>();batches.Clear();callbacks.Clear();rates.Clear();seen.Clear();}
 static void Header(ZPackage p){p.Write(world.GetWorldUID());p.Write(MountRegistry.Scope);}
 /// <summary>
 /// Reads the world UID and scope first, so every packet's remaining fields must be read in the
 /// order they were written.
 /// </summary>
 static bool HeaderValid(ZPackage p)=>world&&p.ReadLong()==world.GetWorldUID()&&p.ReadString()==MountRegistry.Scope;
 /// <summary>
 /// On the host, only its own session counts as the server; on a client, only the server peer's uid
 /// does.
 /// </summary>
 static bool Server(long sender)=>world&&(world.IsServer()?sender==ZDOMan.GetSessionID():sender==world.GetServerPeer()?.m_uid);
 internal static bool Request(IEnumerable<ZDOID> targets,Action<bool,string> done)
 {
  // Returns false when nothing could be sent, including with 16 requests already pending; the
  // caller then reports synchronizing.
  if(!SynchronizationAccess.Admin||!world||rpc==null||callbacks.Count>=16||(!world.IsServer()&&world.GetServerPeer()==null))return false;
  // The 64 cap matches the server's count limit; an empty list completes at once but still returns
  // true.
  var ids=targets.Distinct().Take(64).ToArray();if(ids.Length==0){done(false,Texts.T("Aucune créature proche à apprivoiser.","No nearby creature to tame."));return true;}
  string id=Guid.NewGuid().ToString("N");callbacks[id]=new Callback{Until=Time.realtimeSinceStartup+12f,Done=done};
  var p=new ZPackage();Header(p);p.Write(id);p.Write(ids.Length);foreach(var t in ids)p.Write(t);
  // The host calls its own handler with a copy of the bytes, so reading starts from the beginning.
  if(world.IsServer())Receive(ZDOMan.GetSessionID(),new ZPackage(p.GetArray()));else rpc.InvokeRoutedRPC(world.GetServerPeer().m_uid,RequestRpc,p);
  return true;
 }
 internal static void Around(Vector3 point,float radius)
 {
  var player=Player.m_localPlayer;if(!player||!SynchronizationAccess.Admin){Notice(Texts.T("tame est réservé aux administrateurs du serveur.","tame requires server administrator access."));return;}
  float range=Mathf.Clamp(radius,0f,20f);
  // Distance is measured from the local player's position, within the radius clamped to 0–20.
  var ids=Character.GetAllCharacters().Where(c=>c&&!c.IsPlayer()&&!c.IsDead()&&!c.IsTamed()&&Supported(c.gameObject)&&Permitted(Utils.GetPrefabName(c.gameObject))&&Vector3.Distance(c.transform.position,player.transform.position)<=range)
   .Select(c=>c.GetComponent<ZNetView>()).Where(v=>v&&v.IsValid()).Select(v=>v.GetZDO().m_uid).ToArray();
  if(!Request(ids,(_,text)=>Notice(text)))Notice(Texts.T("Autorité d’apprivoisement en cours de synchronisation.","Taming authority is synchronizing."));
 }
 static void Notice(string text){if(Console.instance)Console.instance.Print(text);if(MessageHud.instance)MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,text);}
 static void Receive(long sender,ZPackage p)
 {
  // Only an administrator's request on the server, at most 4096 bytes, is processed.
  if(!world||!world.IsServer()||!PlacementAuthority.Admin(sender)||p.Size()>4096)return;
  try
  {
   if(!HeaderValid(p)||!PlacementAuthority.PlayerContext(sender,out _,out _,out var anchor))return;
   string id=p.ReadString();int count=p.ReadInt();
   // Rejects a malformed id, a count outside 1–64, a reused id, or a full table of 32 batches.
   if(!Guid.TryParseExact(id,"N",out _)||count<1||count>64||batches.ContainsKey(id)||batches.Count>=32)return;
   // Trailing bytes after the declared ids cause the whole request to be dropped.
   var targets=new List<ZDOID>();for(int i=0;i<count;i++)targets.Add(p.ReadZDOID());if(p.GetPos()!=p.Size())return;
   // A sender may start one request per 0.5 s; a faster one is answered with a failure message
   // instead of a batch.
   if(rates.TryGetValue(sender,out float next)&&next>Time.realtimeSinceStartup){Deliver(sender,id,false,"Please wait / Patienter.");return;}
   rates[sender]=Time.realtimeSinceStartup+.5f;
   var w=new Batch{Client=sender,Until=Time.realtimeSinceStartup+8f};batches[id]=w;
   foreach(var uid in targets.Distinct())
   {
    var z=ZDOMan.instance.GetZDO(uid);var prefab=z==null?null:ZNetScene.instance.GetPrefab(z.GetPrefab());long owner=z?.GetOwner()??0;
    // Skips missing, unsupported, forbidden, dead or non-finite creatures, those beyond 20 units
    // of the requester, and those whose owner is neither the server nor a connected peer, since
    // the grant must reach the owner.
    if(z==null||!prefab||!Supported(prefab)||!Permitted(prefab.name)||!SaddleGeometry.Finite(z.GetPosition())||z.GetFloat(ZDOVars.s_health,0)<=0||Vector3.Distance(anchor,z.GetPosition())>20||owner==0||(owner!=ZDOMan.GetSessionID()&&world.GetPeer(owner)==null))w.Skipped++;
    else w.Waiting[uid]=owner;
   }
   foreach(var target in w.Waiting.ToArray())
   {
    var g=new ZPackage();Header(g);g.Write(id);g.Write(target.Key);g.Write(anchor);
    if(target.Value==ZDOMan.GetSessionID())Grant(ZDOMan.GetSessionID(),new ZPackage(g.GetArray()));else rpc.InvokeRoutedRPC(target.Value,GrantRpc,g);
   }
   // If every target was skipped, nothing waits and the summary is sent immediately.
   Finish(id);
  }catch(Exception e) when(e is ArgumentException or System.IO.EndOfStreamException or InvalidOperationException){MountRegistry.Diagnostic("admin-tame-request",e.GetType().Name+": "+e.Message);}
 }
 static void Grant(long sender,ZPackage p)
 {
  // Grants are accepted only from the server; id and uid start empty so the reply check below
  // knows whether parsing reached them.
  if(!Server(sender)||p.Size()>1024)return;string id="";ZDOID uid=default;bool done=false,changed=false;
  try
  {
   if(!HeaderValid(p))return;id=p.ReadString();uid=p.ReadZDOID();var anchor=p.ReadVector3();if(!Guid.TryParseExact(id,"N",out _)||p.GetPos()!=p.Size()||!SaddleGeometry.Finite(anchor))return;
   // A repeated grant within 30 s, or any grant once 2048 keys are held, returns here without an
   // Ack; the server then counts it skipped at expiry.
   string key=id+"/"+uid;if(seen.ContainsKey(key)||seen.Count>=2048)return;seen[key]=Time.realtimeSinceStartup+30;
   var go=ZNetScene.instance.FindInstance(uid);var c=go?go.GetComponent<Character>():null;var view=c?c.GetComponent<ZNetView>():null;var ai=c?c.GetComponent<MonsterAI>():null;
   // Only the view's owner may change the creature, and it must still be within 20 units of the
   // requester's anchor.
   if(c&&view&&view.IsValid()&&view.IsOwner()&&!c.IsDead()&&ai&&ReferenceEquals(AICharacter(ai),c)&&ReferenceEquals(AIView(ai),view)&&Game.instance&&Supported(c.gameObject)&&Permitted(Utils.GetPrefabName(c.gameObject))&&Vector3.Distance(c.transform.position,anchor)<=20)
   {
    bool wasTamed=c.IsTamed();var existing=c.GetComponent<Tameable>();
    // The flag is set before Ensure because Ensure adds a Tameable only when this flag is present.
    if(!existing)view.GetZDO().Set(Created,true);
    var tameable=Ensure(c);
    if(tameable&&ReferenceEquals(TameCharacter(tameable),c)&&ReferenceEquals(TameAI(tameable),ai)&&ReferenceEquals(TameView(tameable),view))
    {
     if(!wasTamed)NativeTame(tameable);
     // Example: a creature that was already tamed and already had a Tameable gives done true but
     // changed false, so the server counts it as skipped.
     done=c.IsTamed();changed=done&&(!wasTamed||!existing);
     if(done)ZDOMan.instance.ForceSendZDO(uid);
    }
   }
  }catch(Exception e) when(e is ArgumentException or InvalidOperationException or System.IO.EndOfStreamException){MountRegistry.Diagnostic("admin-tame-owner",e.GetType().Name+": "+e.Message);}
  // An Ack is sent whenever a 32-character id was read, including after a caught exception, in
  // which case done is false.
  if(id.Length==32){var reply=new ZPackage();Header(reply);reply.Write(id);reply.Write(uid);reply.Write(done);reply.Write(changed);if(world.IsServer())Ack(ZDOMan.GetSessionID(),new ZPackage(reply.GetArray()));else rpc.InvokeRoutedRPC(world.GetServerPeer().m_uid,AckRpc,reply);}
 }
 static void Ack(long sender,ZPackage p)
 {
  if(!world||!world.IsServer()||p.Size()>1024)return;
  try
  {
   if(!HeaderValid(p))return;string id=p.ReadString();var uid=p.ReadZDOID();bool done=p.ReadBool(),changed=p.ReadBool();
   // Only the owner recorded for this creature in this batch can settle it.
   if(p.GetPos()!=p.Size()||!batches.TryGetValue(id,out var batch)||!batch.Waiting.TryGetValue(uid,out long owner)||sender!=owner)return;
   // The server's own ZDO copy must also show the creature tamed and owned by the same peer before
   // the owner's report counts.
   var z=ZDOMan.instance.GetZDO(uid);done=done&&z!=null&&z.GetOwner()==owner&&z.GetBool(ZDOVars.s_tamed,false);
   batch.Waiting.Remove(uid);if(done&&changed)batch.Changed++;else batch.Skipped++;Finish(id);
  }catch(Exception e) when(e is ArgumentException or System.IO.EndOfStreamException){MountRegistry.Diagnostic("admin-tame-ack",e.GetType().Name);}
 }
 static void Finish(string id)
 {
  if(!batches.TryGetValue(id,out var batch)||batch.Waiting.Count>0)return;batches.Remove(id);
  // okay is true only when at least one creature changed.
  Deliver(batch.Client,id,batch.Changed>0,Texts.T("Créatures apprivoisées : ","Creatures tamed: ")+batch.Changed+Texts.T(" ; ignorées (déjà apprivoisées, interdites, indisponibles ou non prises en charge) : ","; skipped (already tamed, forbidden, unavailable or unsupported): ")+batch.Skipped);
 }
 static void Deliver(long client,string id,bool okay,string text)
 {
  // A host requester is completed directly from the callback table without an RPC.
  if(client==ZDOMan.GetSessionID()){if(callbacks.TryGetValue(id,out var h)){callbacks.Remove(id);h.Done(okay,text);}return;}
  var p=new ZPackage();Header(p);p.Write(id);p.Write(okay);p.Write(text);rpc.InvokeRoutedRPC(client,ResultRpc,p);
 }
 static void Result(long sender,ZPackage p)
 {
  if(!Server(sender)||p.Size()>8192)return;
  try
  {
   // Results with trailing bytes or text over 2048 characters are ignored, leaving the callback
   // for Tick to time out.
   if(!HeaderValid(p))return;string id=p.ReadString();bool okay=p.ReadBool();string text=p.ReadString();if(p.GetPos()!=p.Size()||text.Length>2048)return;
   if(callbacks.TryGetValue(id,out var h)){callbacks.Remove(id);h.Done(okay,text);}
  }catch(Exception e) when(e is ArgumentException or System.IO.EndOfStreamException){MountRegistry.Diagnostic("admin-tame-result",e.GetType().Name);}
 }
 /// <summary>
 /// Returns an existing Tameable, or creates one only for creatures carrying the Created flag;
 /// otherwise null.
 /// </summary>
 internal static Tameable Ensure(Character c)
 {
  if(!c||!Supported(c.gameObject))return null;
  var existing=c.GetComponent<Tameable>();if(existing)return existing;
  var z=c.GetComponent<ZNetView>();if(!z||!z.IsValid()||!z.GetZDO().GetBool(Created,false))return null;
  var created=c.gameObject.AddComponent<Tameable>();created.m_commandable=true;
  var ai=c.GetComponent<BaseAI>();
  // The AI keeps its own Tameable reference, so it is pointed at the new component.
  AITame(ai)=created;
  // Tamed and pet effects are copied from the Boar prefab's Tameable when that prefab exists.
  var reference=ZNetScene.instance?ZNetScene.instance.GetPrefab("Boar")?.GetComponent<Tameable>():null;
  if(reference){created.m_tamedEffect=reference.m_tamedEffect;created.m_petEffect=reference.m_petEffect;}
  return created;
 }
}
[HarmonyPatch(typeof(Tameable),nameof(Tameable.TameAllInArea))]
static class AuthorizedTameCommand
{
 /// <summary>
 /// Returning false skips the game's own area tame, so the console command goes through the
 /// administrator request path.
 /// </summary>
 [HarmonyPrefix]static bool Prefix(Vector3 point,float radius){AdministrativeTaming.Around(point,radius);return false;}
}
[HarmonyPatch(typeof(Character),nameof(Character.IsTamed),new Type[]{typeof(float)})]
static class RestoreAdministrativeTame
{
 // Rebuilds a missing Tameable on a tamed creature, for example after reload; Ensure does nothing
 // unless the Created flag is set.
 [HarmonyPostfix]static void Postfix(Character __instance,bool __result){if(__result&&__instance&&!PlacementLifecycle.Ending&&!__instance.GetComponent<Tameable>())AdministrativeTaming.Ensure(__instance);}
}
static class AdminSpawnIdentity
{
 /// <summary>
 /// Applies administrator-chosen sex and name to a spawned creature the caller owns, then refreshes
 /// sex-dependent body and stats.
 /// </summary>
 internal static void Apply(Character animal,AdminCreatureOptions options)
 {
  string species=Utils.GetPrefabName(animal.gameObject);
  // Invalid options or a creature without an owned ZDO abort the spawn setup with an exception.
  if(!options.Valid(AnimalSexState.SpeciesMode(species),species,animal.GetLevel())||!CreatureState.Owner(animal,out var z))throw new InvalidOperationException("Invalid spawn identity or owner");
  // A non-Automatic sex is parsed by enum name and stored as its integer value.
  if(options.sex!="Automatic")z.Set("zf_sex_v1",(int)(AnimalSex)Enum.Parse(typeof(AnimalSex),options.sex));
  AnimalSexState.Ensure(animal);
  // A name that is blank after trimming is ignored; otherwise it is stored trimmed with author
  // "host".
  if(options.name.Trim().Length>0){z.Set(ZDOVars.s_tamedName,options.name.Trim());z.Set(ZDOVars.s_tamedNameAuthor,"host");}
  if(SexBody.Supported(animal)){SexBody.Bind(animal).Refresh();SexStats.Refresh(animal);}
 }
}
/// <summary>
/// Parsed form of the Allowed and Forbidden lists; a constructor exception signals an unusable
/// configuration.
/// </summary>
internal sealed class AdminTameRules
{
 readonly bool all,none;readonly HashSet<string> allow=new(StringComparer.Ordinal),deny=new(StringComparer.Ordinal);
 internal AdminTameRules(string allowed,string forbidden)
 {
  // Each list is at most 32768 characters; entries are trimmed, blanks skipped, each must be * or
  // a valid prefab ID, and at most 256 distinct entries are kept.
  void Read(string text,HashSet<string> target){if(text==null||text.Length>32768)throw new ArgumentException("Administrative tame list exceeds its limit");foreach(string raw in text.Split(',')){string value=raw.Trim();if(value.Length==0)continue;if(value!="*"&&!MountBridgeRules.Prefab(value))throw new ArgumentException("Invalid administrative tame prefab ID");target.Add(value);}if(target.Count>256)throw new ArgumentException("At most 256 administrative tame entries are supported");}
  Read(allowed,allow);Read(forbidden,deny);all=allow.Contains("*");none=deny.Contains("*");
 }
 /// <summary>
 /// Example: Allowed "Boar, Wolf" with Forbidden "Wolf" allows Boar and refuses Wolf; Forbidden "*"
 /// refuses everything, and "Player" is never allowed.
 /// </summary>
 internal bool Allows(string species)=>species!="Player"&&MountBridgeRules.Prefab(species)&&!none&&!deny.Contains(species)&&(all||allow.Contains(species));
}
