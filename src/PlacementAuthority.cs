/*
 * Runs a server-mediated handshake that stores a saddle placement record on a tamed animal's ZDO.
 * A client calls Apply, and the server's Receive checks the player, the animal and the expected
 * revision, then records a Pending entry and forwards a grant to the animal's ZDO owner. Owner
 * checks again against the live object, writes the record with a higher revision and a receipt,
 * and acks. Ack then reports the outcome to the requester through Deliver and Result. Tick
 * registers the RPCs and expires every timed entry, and whenever a hop stays inside one process
 * the handler is called directly with a fresh copy of the package.
 */
using System; using System.Collections.Generic; using System.Linq;
using UnityEngine;
namespace RenteNo {
/// <summary>
/// pending is server-side state keyed by request id, with a 10 s deadline. seen holds ids for
/// replay rejection, and rate holds each sender's next allowed request time. callbacks and
/// localUntil are requester-side state with a 15 s deadline. Every table is capped before it grows:
/// 64 pending, 64 callbacks and 2048 seen ids.
/// </summary>
internal static class PlacementAuthority { internal const string Data="zf_active_placement_v1", Receipt="zf_active_placement_receipt_v1"; const string RequestRpc="ZF_PlacementRequest_v1",GrantRpc="ZF_PlacementGrant_v1",AckRpc="ZF_PlacementAck_v1",ResultRpc="ZF_PlacementResult_v1"; static ZNet world; static ZRoutedRpc rpc; static readonly Dictionary<string,Pending> pending=new(); static readonly Dictionary<string,float> seen=new(); static readonly Dictionary<string,Action<bool,string>> callbacks=new(); static readonly Dictionary<string,float> localUntil=new(); static readonly Dictionary<long,float> rate=new(); sealed class Pending { public long client,owner; public ZDOID animal; public float until; }
/// <summary>
/// When any dependency is missing, or the ZNet instance changes, all tables are cleared so that ids
/// from an old session can't match. Handlers are registered again only when the ZRoutedRpc instance
/// changes. Expired pending requests get a failure reply, while expired local callbacks fail
/// without any network message.
/// </summary>
internal static void Tick() { if(!ZNet.instance || !Plugin.ConfigReady || !MountRegistry.Ready || ZRoutedRpc.instance==null) { world=null;rpc=null;pending.Clear();seen.Clear();callbacks.Clear();localUntil.Clear();rate.Clear(); return; } if(world!=ZNet.instance){world=ZNet.instance;pending.Clear();seen.Clear();callbacks.Clear();localUntil.Clear();rate.Clear();callbacks.Clear();} if(rpc!=ZRoutedRpc.instance){rpc=ZRoutedRpc.instance;rpc.Register<ZPackage>(RequestRpc,Receive);rpc.Register<ZPackage>(GrantRpc,Owner);rpc.Register<ZPackage>(AckRpc,Ack);rpc.Register<ZPackage>(ResultRpc,Result);} foreach(string id in pending.Where(p=>p.Value.until<Time.realtimeSinceStartup).Select(p=>p.Key).ToArray()){Deliver(id,pending[id].client,false,Texts.Wire("Délai dépassé ; vérifier la monture avant de réessayer.","Timeout; inspect the animal before retrying."));pending.Remove(id);} foreach(string id in localUntil.Where(p=>p.Value<Time.realtimeSinceStartup).Select(p=>p.Key).ToArray()){localUntil.Remove(id);if(callbacks.TryGetValue(id,out var f)){callbacks.Remove(id);f(false,"Placement timeout; inspect before retrying. / Délai de placement dépassé.");}} foreach(string id in seen.Where(p=>p.Value<Time.realtimeSinceStartup).Select(p=>p.Key).ToArray()) seen.Remove(id); }
internal static bool Admin(long sender) => ZNet.instance && ZNet.instance.IsServer() && ((sender==ZDOMan.GetSessionID() && Player.m_localPlayer) || (ZNet.instance.GetPeer(sender)!=null && Jotunn.ZNetExtension.IsAdmin(ZNet.instance,sender)));
/// <summary>
/// For the host's own session the player ZDO comes from the local player's view; for anyone else it
/// comes from the peer's character id. A dead player, a zero player id or a non-finite position all
/// return false.
/// </summary>
internal static bool PlayerContext(long sender,out ZDO player,out long id,out Vector3 position){ player=null;id=0;position=Vector3.zero; if(!ZNet.instance || sender==0)return false; if(sender==ZDOMan.GetSessionID() && Player.m_localPlayer) player=Player.m_localPlayer.GetComponent<ZNetView>()?.GetZDO(); else { var peer=ZNet.instance.GetPeer(sender); if(peer!=null) player=ZDOMan.instance.GetZDO(peer.m_characterID);} if(player==null || player.GetFloat(ZDOVars.s_health,0f)<=0f)return false; id=player.GetLong(ZDOVars.s_playerID,0);position=player.GetPosition(); return id!=0 && SaddleGeometry.Finite(position);}
internal static PresetRecord Resolve(MountPlacement p){var selected=ScopedPresetSelection.Resolve(PresetLibrary.Personal,PresetLibrary.Server,MountRegistry.Scope,p.Species,p.Style)?.Copy();return selected??PresetLibrary.Record(p.Species,p.Automatic(),Texts.T("Placement automatique","Automatic placement"));}
/// <summary>
/// Read rejects empty data and data longer than 16384 characters. Parse errors are logged and
/// return null without touching the stored string, so Revision then reports 0.
/// </summary>
internal static string Source(MountPlacement p){var personal=PresetLibrary.Selected(p.Species,p.Style);if(personal!=null)return "personal: "+personal.name;var server=PresetLibrary.Default(p.Species,p.Style);return server!=null?"server: "+server.name:"automatic";} internal static int Revision(ZDO z){return Read(z)?.revision??0;} internal static ActivePlacementRecord Read(ZDO z){string s=z.GetString(Data,"");if(s.Length==0 || s.Length>16384)return null;try{ActivePlacementRecord r=PresetJson.FromJson<ActivePlacementRecord>(s);return r!=null && r.Valid() ?r:null;}catch(Exception e) when(e is System.Runtime.Serialization.SerializationException || e is ArgumentException || e is FormatException){MountRegistry.Diagnostic("active-placement-data",e.GetType().Name+"; saved data retained.");return null;}}
/// <summary>
/// Each request gets a fresh id. The field order written here must match the reads in Receive:
/// world UID, scope, id, animal, expected revision, source (cut to 128 characters) and JSON.
/// </summary>
internal static bool Apply(MountPlacement p,PresetRecord record,string source,Action<bool,string> callback=null){ if(!p || !p.Ready() || !Player.m_localPlayer || !MountRegistry.Allowed(p.Species) || rpc==null || !world || callbacks.Count>=64 || !PresetRules.Valid(record)) return false; var view=p.GetComponent<ZNetView>();if(!view||!view.IsValid())return false; string id=Guid.NewGuid().ToString("N"); if(callback!=null){callbacks[id]=callback;localUntil[id]=Time.realtimeSinceStartup+15;} ZPackage q=new ZPackage(){};q.Write(world.GetWorldUID());q.Write(MountRegistry.Scope);q.Write(id);q.Write(view.GetZDO().m_uid);q.Write(Revision(view.GetZDO()));q.Write(source.Length>128?source.Substring(0,128):source);q.Write(PresetJson.ToJson(record,false));
// The host passes a copy built from the array, so reading starts again at the world UID instead of
// at the end of q.
if(world.IsServer()) Receive(ZDOMan.GetSessionID(),new ZPackage(q.GetArray())); else rpc.InvokeRoutedRPC(world.GetServerPeer().m_uid,RequestRpc,q); return true; }
/// <summary>
/// Header consumes the first two fields, so every handler must call it before reading anything
/// else.
/// </summary>
static bool Header(ZPackage p){ return world && p.ReadLong()==world.GetWorldUID() && p.ReadString()==MountRegistry.Scope;}
static bool Server(long sender){return world && sender==(world.IsServer()?ZDOMan.GetSessionID():world.GetServerPeer().m_uid);}
/// <summary>
/// Malformed, replayed, oversized or trailing-byte packets are dropped with no reply, so the
/// requester only hears back through its 15 s local timeout.
/// </summary>
static void Receive(long sender,ZPackage p){if(!world || !world.IsServer())return;try{if(!Header(p) || !PlayerContext(sender,out ZDO player,out long playerId,out Vector3 at))return;string id=p.ReadString();ZDOID animalId=p.ReadZDOID();int expected=p.ReadInt();string source=p.ReadString();string json=p.ReadString();Guid parsed;if(!Guid.TryParseExact(id,"N",out parsed)||seen.ContainsKey(id)||pending.Count>=64||source.Length>128||json.Length>8192||p.GetPos()!=p.Size())return;
// Both the full seen table and the 0.25 s per-sender limit get an explicit busy reply instead of
// being dropped.
if(seen.Count>=2048||(rate.TryGetValue(sender,out float next)&&Time.realtimeSinceStartup<next)){Deliver(id,sender,false,Texts.Wire("Placement occupé ; patienter après synchronisation.","Placement busy; retry after synchronization."));return;}
// The id is marked seen for 120 s before validation, so a refused id cannot be retried. The
// revision check works as optimistic concurrency: if the stored revision is 4 and the client
// expected 3, the request is refused. Only one pending request per animal is allowed, and the
// owner must be this server or a connected peer.
rate[sender]=Time.realtimeSinceStartup+.25f;seen[id]=Time.realtimeSinceStartup+120;PresetRecord record=PresetJson.FromJson<PresetRecord>(json);ZDO z=ZDOMan.instance.GetZDO(animalId);GameObject animalPrefab=z==null?null:ZNetScene.instance.GetPrefab(z.GetPrefab());if(z==null||!animalPrefab||record.species!=animalPrefab.name||record.style!=SaddleStyles.Style(z,animalPrefab.name)||record.scaleFormat!=2||!PresetRules.Valid(record)||!MountRegistry.Allowed(record.species)||!z.GetBool(ZDOVars.s_tamed,false)||!z.GetBool(ZDOVars.s_haveSaddleHash,false)||Vector3.Distance(at,z.GetPosition())>10f||!MountPacks.Access(playerId,z.GetPosition())||(z.GetLong(ZDOVars.s_user,0)!=0&&z.GetLong(ZDOVars.s_user,0)!=player.m_uid.UserID)||Revision(z)!=expected||pending.Values.Any(q=>q.animal==animalId)||z.GetOwner()==0||(z.GetOwner()!=ZDOMan.GetSessionID()&&world.GetPeer(z.GetOwner())==null)){Deliver(id,sender,false,Texts.Wire("Placement refusé : droits, accès, révision ou propriétaire modifié.","Placement refused: authorization, interaction, revision or owner changed."));return;}
// The grant adds the player's user id and ZDOID to the fields, so the owner can find the player
// without any peer lookup.
pending[id]=new Pending{client=sender,owner=z.GetOwner(),animal=animalId,until=Time.realtimeSinceStartup+10};ZPackage q=new ZPackage(){};q.Write(world.GetWorldUID());q.Write(MountRegistry.Scope);q.Write(id);q.Write(animalId);q.Write(expected);q.Write(player.m_uid.UserID);q.Write(player.m_uid);q.Write(source);q.Write(json);if(z.GetOwner()==ZDOMan.GetSessionID())Owner(ZDOMan.GetSessionID(),new ZPackage(q.GetArray()));else rpc.InvokeRoutedRPC(z.GetOwner(),GrantRpc,q);}catch(Exception e){MountRegistry.Diagnostic("placement-request",e.GetType().Name);}}
/// <summary>
/// Only packets from the server are accepted. The owner repeats the checks against the live
/// Character, including anchors and rider safety, because the server's copy of the ZDO may be
/// stale.
/// </summary>
static void Owner(long sender,ZPackage p){if(!Server(sender))return;try{if(!Header(p))return;string id=p.ReadString();ZDOID animalId=p.ReadZDOID();int expected=p.ReadInt();long player=p.ReadLong();ZDOID playerUid=p.ReadZDOID();string source=p.ReadString();string json=p.ReadString();Guid parsed;if(!Guid.TryParseExact(id,"N",out parsed) || json.Length>8192 || source.Length>128 || p.GetPos()!=p.Size())return;GameObject obj=ZNetScene.instance.FindInstance(animalId);MountPlacement m=obj?MountPlacement.Bind(obj.GetComponent<Character>()):null;ZNetView v=m?m.GetComponent<ZNetView>():null;var z=ZDOMan.instance.GetZDO(playerUid);PresetRecord expectedRecord=PresetJson.FromJson<PresetRecord>(json);bool ok=v&&v.IsValid()&&v.IsOwner()&&m&&m.Ready()&&MountRegistry.Allowed(m.Species)&&PresetRules.Valid(expectedRecord)&&expectedRecord.scaleFormat==2&&expectedRecord.species==m.Species&&expectedRecord.style==m.Style&&z!=null&&z.GetFloat(ZDOVars.s_health,0)>0&&Vector3.Distance(z.GetPosition(),m.transform.position)<=10&&MountPacks.Access(z.GetLong(ZDOVars.s_playerID,0),m.transform.position)&&m.Animal.IsTamed()&&!m.Animal.IsDead()&&v.GetZDO().GetBool(ZDOVars.s_haveSaddleHash,false)&&(v.GetZDO().GetLong(ZDOVars.s_user,0)==0||v.GetZDO().GetLong(ZDOVars.s_user,0)==player)&&m.AnchorsValid(expectedRecord)&&m.RiderSafe(PresetLibrary.Placement(expectedRecord,m.ReferenceScale));
// If the receipt already equals this id, the write was done by an earlier delivery, and ok reports
// success without writing again. Otherwise, with expected 3, the stored record becomes revision 4,
// which is why expected must stay below int.MaxValue. Unreadable existing data is copied to the
// backup key only if that key is still empty, so the first bad copy is kept.
if(ok){var z2=v.GetZDO();string oldText=z2.GetString(Receipt,"");if(oldText!=id){bool current=Revision(z2)==expected&&expected<int.MaxValue;ok=current;if(current){string rawCandidate=z2.GetString(Data,"");string candidateBackup=z2.GetString("zf_invalid_placement_backup_v1","");if(rawCandidate.Length>0&&Read(z2)==null&&candidateBackup.Length==0)z2.Set("zf_invalid_placement_backup_v1",rawCandidate);ActivePlacementRecord data=new ActivePlacementRecord{scope=MountRegistry.Scope,species=expectedRecord.species,style=expectedRecord.style,revision=expected+1,source=source,placement=expectedRecord.Copy()};z2.Set(Data,PresetJson.ToJson(data,false));z2.Set(Receipt,id);ZDOMan.instance.ForceSendZDO(z2.m_uid);}}}
// The ack carries only the id and the result; the server matches it to its Pending entry.
ZPackage q=new ZPackage(){};q.Write(world.GetWorldUID());q.Write(MountRegistry.Scope);q.Write(id);q.Write(ok);if(world.IsServer())Ack(ZDOMan.GetSessionID(),new ZPackage(q.GetArray()));else rpc.InvokeRoutedRPC(world.GetServerPeer().m_uid,AckRpc,q);}catch(Exception e){MountRegistry.Diagnostic("placement-owner",e.GetType().Name);}}
/// <summary>
/// The ack counts only if it comes from the owner recorded for that id and arrives before the
/// deadline, so a late or foreign ack cannot complete the request.
/// </summary>
static void Ack(long sender,ZPackage p){if(!world||!world.IsServer())return;try{if(!Header(p))return;string id=p.ReadString();bool ok=p.ReadBool();if(!pending.TryGetValue(id,out Pending op)||op.owner!=sender||op.until<Time.realtimeSinceStartup)return;pending.Remove(id);Deliver(id,op.client,ok,ok?Texts.Wire("Placement synchronisé.","Placement synchronized."):Texts.Wire("Le propriétaire a refusé le placement.","Owner validation refused the placement."));}catch(Exception e){MountRegistry.Diagnostic("placement-ack",e.GetType().Name);}}
/// <summary>
/// The text travels exactly as Texts.Wire returned it, and it passes through Texts.Resolve only on
/// the side that runs the callback.
/// </summary>
static void Deliver(string id,long client,bool okay,string text){if(client==ZDOMan.GetSessionID()){if(callbacks.TryGetValue(id,out Action<bool,string> f)){callbacks.Remove(id);localUntil.Remove(id);f(okay,Texts.Resolve(text));}}else{ZPackage q=new ZPackage();q.Write(world.GetWorldUID());q.Write(MountRegistry.Scope);q.Write(id);q.Write(okay);q.Write(text);rpc.InvokeRoutedRPC(client,ResultRpc,q);}}
/// <summary>
/// Results for ids that have no callback, such as one whose local timeout already fired, are
/// ignored. Text longer than 1024 characters is also discarded.
/// </summary>
static void Result(long sender,ZPackage p){if(!Server(sender))return;try{if(!Header(p))return;string id=p.ReadString();bool ok=p.ReadBool();string text=p.ReadString();if(text.Length<=1024&&callbacks.TryGetValue(id,out Action<bool,string> f)){callbacks.Remove(id);localUntil.Remove(id);f(ok,Texts.Resolve(text));}}catch(Exception e){MountRegistry.Diagnostic("placement-result",e.GetType().Name);}}}}
