/*
 * The server periodically rebuilds a registry of mount-capable species and broadcasts it to
 * clients, which query until they hold a snapshot for the current world. Candidates come from
 * dependency-declared mounts and from scene prefabs whose Tameable has a saddle, filtered by the
 * admin allow list. Each record fixes riding, saddle, storage, level-cap and capacity facts. The
 * server broadcasts a snapshot only when its JSON fingerprint changes, and the revision number
 * goes up each time. Two Harmony prefixes block saddle interaction and control requests for
 * species the registry does not allow.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic; using System.IO; using System.Linq; using UnityEngine; using LetMeTameYou;
namespace RenteNo;

/// <summary>Server-owned, config-enumerated species authority synchronized before any client mount policy relies on it.
/// Mount compatibility facts are discovered only from explicitly configured technical prefabs. Management, saddle,
/// storage, travel and rider mechanics remain independent so normal non-rideable animals can still be tamed and bred.</summary>
internal static class MountRegistry {
	/// <summary>
	/// Accept always replaces these two together, so records mirrors Snapshot.species keyed by
	/// prefab with ordinal comparison.
	/// </summary>
	internal static MountRegistrySnapshot Snapshot; private static Dictionary<string, MountSpeciesRecord> records=new Dictionary<string, MountSpeciesRecord>();
	private static ZNet world; private static ZRoutedRpc rpc; private static readonly Dictionary<string, float> diagnostics=new Dictionary<string, float>();
	/// <summary>
	/// While dirty, the next rebuild comes 2 seconds after the last one, otherwise 10. identity is
	/// cached after the first read, so the file is read at most once per session.
	/// </summary>
	private static bool dirty=true; private static float nextBuild, nextQuery; private static string identity="", fingerprint="";
	private const string Query="ZF_MountRegistryQuery_v1", Reply="ZF_MountRegistryReply_v1";
	/// <summary>
	/// The scope is the server identity, a colon, then the world UID; a snapshot is only usable
	/// when its suffix matches the current world's UID, so a snapshot kept from another world reads
	/// as not ready.
	/// </summary>
	internal static bool Ready=>Snapshot!=null&&world&&Snapshot.scope.EndsWith(":"+world.GetWorldUID(),System.StringComparison.Ordinal);
	internal static string Scope=>Ready?Snapshot.scope:"";
	/// <summary>
	/// Ordered by localized display name; empty until Ready.
	/// </summary>
	internal static System.Collections.Generic.IEnumerable<MountSpeciesRecord> Species=>Ready?records.Values.OrderBy(r=>Texts.L(r.name)):System.Linq.Enumerable.Empty<MountSpeciesRecord>();
	/// <summary>
	/// An unknown species or a registry that is not ready gives null, and null?.riding==true is
	/// false, so Allowed denies by default.
	/// </summary>
	internal static MountSpeciesRecord Get(string species)=>Ready&&records.TryGetValue(species,out var r)?r:null; internal static bool Allowed(string species)=>Get(species)?.riding==true;
	internal static ConfigEntry<string> Allow,CapacityJson,TamePriority,BreedingPriority,MountPriority;
	/// <summary>
	/// An unbound entry counts as "Taming", so ownership defaults on before Configure runs.
	/// </summary>
	internal static bool OwnTames=>TamePriority==null||TamePriority.Value=="Taming";
	internal static bool OwnBreeding=>BreedingPriority==null||BreedingPriority.Value=="Taming";
	internal static bool OwnMount=>MountPriority==null||MountPriority.Value=="Taming";
	internal static ConfigEntry<int> TestLevelCap;
	/// <summary>
	/// Legacy installs whose config has no Mount Bridge section get a backup before binding, and
	/// they keep the four-prefab default instead of "*". Every entry is admin-only; the fallback
	/// level cap is limited to 1–1000.
	/// </summary>
	internal static void Configure(ConfigFile config,bool legacy) { ConfigDescription Rule(string text)=>new ConfigDescription(text,null,new ConfigurationManagerAttributes{IsAdminOnly=true}); if(legacy&&!File.ReadAllText(config.ConfigFilePath).Contains("[Mount Bridge]")) ConfigMigrations.Backup(config); Allow=config.Bind("Mount Bridge","Allowed mounted prefabs",legacy?"Bjorn,Lox,Asksvin,Moose":"*",Rule("Comma-separated technical prefab IDs, or * to follow actually declared native/MountUpRestored mounts. Does not turn tameable-only species into mounts. Existing Taming installations retain their four previous mounts until an administrator opts in.")); CapacityJson=config.Bind("Mount Bridge","Species storage overrides","{}",Rule("JSON object keyed by technical prefab: {\"Deer\":{\"slots\":6,\"columns\":3,\"pairs\":1,\"weight\":40}}. Slots and weight are per pair; weight 0 means unlimited. Unspecified species use Mount Storage settings.")); TamePriority=config.Bind("Mount Bridge","Owned taming rule priority","Taming",new ConfigDescription("Only Greyling, Greydwarf, Hare and Bjorn: Taming or Dependencies. External entries are always preserved.",new AcceptableValueList<string>("Taming","Dependencies"),new ConfigurationManagerAttributes{IsAdminOnly=true})); BreedingPriority=config.Bind("Mount Bridge","Owned breeding rule priority","Taming",new ConfigDescription("Only Taming's own species: Taming or Dependencies. Never enables breeding for other entries.",new AcceptableValueList<string>("Taming","Dependencies"),new ConfigurationManagerAttributes{IsAdminOnly=true})); MountPriority=config.Bind("Mount Bridge","Owned Bjorn mount priority","Taming",new ConfigDescription("Taming supplies Bjorn's own saddle/stamina, or Dependencies preserves an existing Bjorn declaration. Other mount requirements are never replaced.",new AcceptableValueList<string>("Taming","Dependencies"),new ConfigurationManagerAttributes{IsAdminOnly=true})); TestLevelCap=config.Bind("Mount Bridge","Administrative fallback level cap",3,new ConfigDescription("Explicit internal-level fallback when no loaded leveling API exposes a reliable cap. Internal level 3 normally means two stars, not three.",new AcceptableValueRange<int>(1,1000),new ConfigurationManagerAttributes{IsAdminOnly=true})); }
	/// <summary>
	/// Also clears cached morphology and zeroes nextBuild, so the next server Tick rebuilds at
	/// once.
	/// </summary>
	internal static void Queue() { MountMorphology.Invalidate(); dirty=true; nextBuild=0; }
	/// <summary>
	/// Logs each key at most once per 60 seconds of real time; repeats inside that window are
	/// dropped.
	/// </summary>
	internal static void Diagnostic(string key,string message) { if(diagnostics.TryGetValue(key,out var t)&&Time.realtimeSinceStartup<t) return; diagnostics[key]=Time.realtimeSinceStartup+60; Plugin.Info("MOUNT BRIDGE "+key+": "+message); }
	internal static void Reset() { Snapshot=null; records.Clear(); diagnostics.Clear(); world=null; rpc=null; fingerprint=""; nextQuery=nextBuild=0; dirty=true; }
	/// <summary>
	/// Loss of networking, or placement shutdown, resets all state. A new ZNet resets too. A new
	/// routed-RPC instance gets both handlers registered again. The server rebuilds on schedule,
	/// while a client not yet Ready asks the server peer every 3 seconds, sending its world UID.
	/// </summary>
	internal static void Tick() { if(!ZNet.instance||ZRoutedRpc.instance==null||PlacementLifecycle.Ending) { if(world) Reset(); return; } if(world!=ZNet.instance) { Reset(); world=ZNet.instance; } if(rpc!=ZRoutedRpc.instance) { rpc=ZRoutedRpc.instance; rpc.Register<ZPackage>(Query,ReceiveQuery); rpc.Register<ZPackage>(Reply,Receive); } if(!Plugin.ConfigReady||!ZNetScene.instance) return; if(world.IsServer()) { if(Time.realtimeSinceStartup>=nextBuild) { nextBuild=Time.realtimeSinceStartup+(dirty?2:10); Build(); dirty=false; } } else if(!Ready&&Time.realtimeSinceStartup>=nextQuery) { nextQuery=Time.realtimeSinceStartup+3; var p=new ZPackage(); p.Write(world.GetWorldUID()); rpc.InvokeRoutedRPC(world.GetServerPeer().m_uid,Query,p); } }
	/// <summary>
	/// The identity is a GUID in "N" form (32 hex digits), created and saved on first use. A file
	/// that does not parse throws InvalidDataException, and Build catches it, so no registry is
	/// built.
	/// </summary>
	private static string ServerIdentity() { if(identity.Length>0) return identity; var path=Path.Combine(PresetLibrary.Folder,"server-identity.txt"); System.Guid parsed; if(File.Exists(path)) identity=File.ReadAllText(path).Trim(); else { identity=System.Guid.NewGuid().ToString("N"); PresetLibrary.Write(path,identity); } if(!System.Guid.TryParseExact(identity,"N",out parsed)) throw new InvalidDataException("Invalid server identity; retained for manual repair"); return identity; }
	/// <summary>
	/// Malformed JSON, more than 256 overrides, a bad prefab key or an invalid capacity aborts the
	/// build and keeps the previous snapshot. Ids are processed in ordinal order so the JSON
	/// fingerprint of an unchanged registry stays stable and no broadcast follows.
	/// </summary>
	private static void Build() { try { var configuredStorage=PresetJson.FromJson<Dictionary<string,StorageCapacity>>(CapacityJson.Value); if(configuredStorage==null||configuredStorage.Count>256||configuredStorage.Any(p=>!MountBridgeRules.Prefab(p.Key)||p.Value==null||!p.Value.Valid())) throw new InvalidDataException("Invalid species capacity overrides; previous registry retained"); AutomaticSaddles.Prepare(); var ids=new HashSet<string>(Setup.customMounts.Keys,System.StringComparer.Ordinal); foreach(var p in ZNetScene.instance.m_prefabs) if(p&&p.GetComponent<Tameable>()?.m_saddle) ids.Add(p.name); var next=new MountRegistrySnapshot{scope=ServerIdentity()+":"+world.GetWorldUID()}; foreach(var id in ids.OrderBy(s=>s,System.StringComparer.Ordinal)) {
 // A prefab that is missing, has no Character or carries Growup is logged and skipped; a later
 // rebuild can still admit it.
 if(!MountBridgeRules.Prefab(id)||!MountBridgeRules.Selected(Allow.Value,id)) continue; var p=ZNetScene.instance.GetPrefab(id); var ch=p?p.GetComponent<Character>():null; if(!p||!ch||p.GetComponent<Growup>()) { Diagnostic(id,"Declared mount prefab absent or juvenile; not authorized yet."); continue; }
 // Prefabs that carry MountUp.Mountable are not counted as native saddled tames. A candidate
 // rejected by Detect is logged rather than recorded.
 var tame=p.GetComponent<Tameable>(); var dependency=Setup.customMounts.ContainsKey(id); var nativeTame=tame&&tame.m_saddle&&!p.GetComponent<MountUp.Mountable>(); bool mount=MountBridgeRules.Detect(true,true,false,nativeTame,dependency,p.GetComponent<MonsterAI>()!=null); if(!mount) { Diagnostic(id,"No native saddle and no supported declared MonsterAI mount; manual dependency setup required."); continue; }
 // Default capacity is columns times rows, for example 4 columns and 2 rows give 8 slots. A
 // configured override is copied per species instead. Dependency mounts record MountUpRestored and
 // their mount path; native mounts record "native" and an empty attachment.
 var defaultCapacity=new StorageCapacity{slots=MountPacks.Columns.Value*MountPacks.Rows.Value,columns=MountPacks.Columns.Value,pairs=MountPacks.MaxPairs.Value}; var reference=MountMorphology.Reference(p); var level=MountLevelCapApi.Resolve(id,out var levelSource); next.species.Add(new MountSpeciesRecord{prefab=id,name=ch.m_name,tameable=tame||LetMeTameYou.LetMeTameYou.customTamesList.ContainsKey(id),breeding=p.GetComponent<Procreation>(),riding=mount,saddles=mount,storage=mount,levelCap=level,levelSource=levelSource,dependency=dependency?"meldurson.MountUpRestored":"native",attachment=dependency?Setup.customMounts[id].mountPath??"":"",reference=new[]{reference.x,reference.y,reference.z},capacity=configuredStorage.TryGetValue(id,out var custom)?custom.Copy():defaultCapacity});
 } if(!next.Valid()) throw new InvalidDataException("Invalid effective mount registry"); var changed=PresetJson.ToJson(next,false); if(changed==fingerprint&&Ready) return; fingerprint=changed; next.revision=(Snapshot?.revision??0)+1; Accept(next); foreach(var peer in world.GetConnectedPeers()) Send(peer.m_uid); Policy.QueueRefresh(); } catch(System.Exception e) when(e is IOException or InvalidDataException or System.ArgumentException or System.Runtime.Serialization.SerializationException) { Diagnostic("registry",e.Message); } }
	/// <summary>
	/// ToDictionary throws on duplicate prefab names; Build's id set prevents them, and Receive
	/// catches the exception.
	/// </summary>
	private static void Accept(MountRegistrySnapshot snapshot) { Snapshot=snapshot; records=snapshot.species.ToDictionary(r=>r.prefab,r=>r,System.StringComparer.Ordinal); }
	/// <summary>
	/// Does nothing until Ready; the payload is the world UID followed by the snapshot JSON.
	/// </summary>
	private static void Send(long peer) { if(!Ready||rpc==null) return; var p=new ZPackage(); p.Write(world.GetWorldUID()); p.Write(PresetJson.ToJson(Snapshot,false)); rpc.InvokeRoutedRPC(peer,Reply,p); }
	/// <summary>
	/// Answers only connected peers whose query carries this server's world UID.
	/// </summary>
	private static void ReceiveQuery(long sender,ZPackage p) { if(world&&world.IsServer()&&world.GetPeer(sender)!=null&&p.ReadLong()==world.GetWorldUID()) Send(sender); }
	/// <summary>
	/// Accepts only from the server peer, with a matching world UID and JSON of at most 262144
	/// characters, and only a valid snapshot scoped to this world. Once a snapshot is held, a new
	/// one needs the same scope and a revision that is not older; an equal revision still replaces
	/// it.
	/// </summary>
	private static void Receive(long sender,ZPackage p) { if(!world||world.IsServer()||sender!=world.GetServerPeer()?.m_uid) return; try { if(p.ReadLong()!=world.GetWorldUID()) return; string j=p.ReadString(); if(j.Length>262144) return; var next=PresetJson.FromJson<MountRegistrySnapshot>(j); if(!next.Valid()||!next.scope.EndsWith(":"+world.GetWorldUID(),System.StringComparison.Ordinal)||(Snapshot!=null&&(next.scope!=Snapshot.scope||next.revision<Snapshot.revision))) return; Accept(next); Policy.QueueRefresh(); } catch(System.Exception e) { Diagnostic("snapshot",e.GetType().Name); } }
}
/// <summary>
/// The original Interact runs when the character is missing, the species is allowed, the removal
/// modifier is held, or the local player already controls this saddle. Otherwise the result is
/// false and the original is skipped.
/// </summary>
[HarmonyPatch(typeof(Sadle),nameof(Sadle.Interact))] internal static class AuthorizedMountInteraction { [HarmonyPrefix,HarmonyPriority(810)] private static bool Prefix(Sadle __instance,ref bool __result) { var character=__instance.GetCharacter(); if(!character||MountRegistry.Allowed(Utils.GetPrefabName(character.gameObject))||MountInteractions.RemovalModifierPressed||(Player.m_localPlayer&&Player.m_localPlayer.GetDoodadController()==__instance)) return true; __result=false; return false; } }
/// <summary>
/// The control request is processed only for an allowed species that is not a juvenile; returning
/// false skips the original handler.
/// </summary>
[HarmonyPatch(typeof(Sadle),"RPC_RequestControl")] internal static class AuthorizedMountControl { [HarmonyPrefix,HarmonyPriority(810)] private static bool Prefix(Sadle __instance) => __instance.GetCharacter()&&MountRegistry.Allowed(Utils.GetPrefabName(__instance.GetCharacter().gameObject))&&!__instance.GetCharacter().GetComponent<Growup>(); }
