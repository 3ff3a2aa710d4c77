/*
 * Keeps two preset libraries for mount placement: a personal library stored per account and a
 * server/world catalogue that the server owns and copies to clients. Tick drives the lifecycle
 * each time it runs: it clears state when the network session ends, reloads the catalogue when the
 * world scope changes, registers the four RPC handlers, derives a hashed player key to load the
 * personal file, and has clients poll the server for a snapshot. Each change is made on a JSON
 * deep copy, which is validated and written before it replaces the in-memory library. Catalogue
 * edits go to the server as Edit RPCs checked against its revision, get an Ack back and are
 * followed by snapshot broadcasts. Export, Import and the pack methods move presets through the
 * exchange folder.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Jotunn;
using Splatform;
namespace RenteNo {
static class PresetLibrary{
public static string Folder=>Path.Combine(Path.GetDirectoryName(Plugin.Instance.Config.ConfigFilePath),"RenteNo");
public static string Scope=>MountRegistry.Scope;
/// <summary>
/// Throws when MountBridgeRules.Scope rejects the scope, and ':' becomes '_' in the file name;
/// LoadServer catches the throw and leaves Server null.
/// </summary>
public static string ServerFile=>MountBridgeRules.Scope(Scope)
    ?Path.Combine(Folder,"server-presets",Scope.Replace(':','_')+".json")
    :throw new InvalidOperationException("Server/world identity unavailable");
public static string PersonalFile=>PersonalPresetStorage.AccountFile(Application.persistentDataPath,playerKey);
static string LegacyPersonalFile=>Path.Combine(Folder,"personal",playerKey+".json");
public static string Exchange=>Path.Combine(Folder,"exchange");
public static PresetCatalog Server;
public static PersonalPresets Personal=new PersonalPresets();
/// <summary>
/// playerKey stays empty until Tick hashes the platform user; loadedScope is the scope Server was
/// last loaded for.
/// </summary>
static string playerKey="",loadedScope="";
/// <summary>
/// False before the key exists and after a failed load, which blocks every personal write so an
/// unreadable file stays on disk.
/// </summary>
public static bool PersonalReady=>playerKey.Length>0&&!personalFailed;
/// <summary>
/// A new GUID is used unless id is given; a Reference left at Vector3.one is replaced by the
/// species' morphology reference.
/// </summary>
public static PresetRecord Record(string species,PlacementPreset p,string name,string id=null)=>new PresetRecord{id=id??Guid.NewGuid().ToString(),name=name,species=species,style=p.Style,enabled=p.Enabled,position=Array(p.Position),rotation=Array(p.Rotation),scale=Array(p.Scale),seat=Array(p.Seat),seatRotation=Array(p.SeatRotation),anchor=p.Anchor,seatAnchor=p.SeatAnchor,reference=Array(p.Reference==Vector3.one?MountMorphology.Reference(species):p.Reference),packs=p.Packs.Copy()};
static float[]Array(Vector3 v)=>new[]{v.x,v.y,v.z};
/// <summary>
/// scaleFormat 0 records hold absolute scales and are turned into a ratio against reference; other
/// formats store the scale as used. Normalize runs on the result.
/// </summary>
public static PlacementPreset Placement(PresetRecord r,Vector3 reference)=>new PlacementPreset{Style=r.style,Enabled=r.enabled,Position=Vec(r.position),Rotation=Vec(r.rotation),Scale=r.scaleFormat==0?MountPlacement.Ratio(Vec(r.scale),reference):Vec(r.scale),Seat=Vec(r.seat),SeatRotation=Vec(r.seatRotation),Anchor=r.anchor,SeatAnchor=r.seatAnchor,Reference=Vec(r.reference),Packs=r.packs.Copy()}.Normalize();
/// <summary>
/// Reads the first three elements only; a shorter array throws.
/// </summary>
static Vector3 Vec(float[]v)=>new Vector3(v[0],v[1],v[2]);
public static PresetRecord Default(string species,string style="classic")=>ScopedPresetSelection.Default(Server,Scope,species,style);
/// <summary>
/// Keys are "server:&lt;id&gt;" or "personal:&lt;id&gt;"; null comes back when nothing matches,
/// when Server is not loaded yet, or when a key has neither prefix.
/// </summary>
public static PresetRecord Resolve(string key)=>key.StartsWith("server:",StringComparison.Ordinal)
    ?(Server?.presets.FirstOrDefault(r=>key=="server:"+r.id))
    :Personal.presets.FirstOrDefault(r=>key=="personal:"+r.id);
/// <summary>
/// Returns "" when no choice is stored for this scope, species and style.
/// </summary>
public static string Choice(string species,string style="classic")=>Personal.scopedChoices.TryGetValue(MountBridgeRules.Key(Scope,species,style),out string id)?id:"";
public static PresetRecord Selected(string species,string style)=>
    PersonalPresetDefaults.SelectedScoped(Personal,Scope,species,style);
static void EditPersonal(Action<PersonalPresets>edit){
if(!PersonalReady)throw new InvalidOperationException("Personal library unavailable; original file preserved");
// The edit runs on a round-trip copy, so if edit throws, validation fails or Write throws,
// Personal and the file keep their old content; Personal is swapped only after a successful write.
PersonalPresets p=RenteNo.PresetJson.FromJson<PersonalPresets>(RenteNo.PresetJson.ToJson(Personal,false));
edit(p);if(!PresetRules.Valid(p))throw new System.IO.InvalidDataException("Personal library bounds or references invalid");
Write(PersonalFile,RenteNo.PresetJson.ToJson(p,true));Personal=p;}
public static void ClearChoice(string species,string style="classic")=>EditPersonal(p=>PersonalPresetDefaults.ClearScoped(p,Scope,species,style));
/// <summary>
/// Toggles the key: removes it if present, otherwise adds it.
/// </summary>
public static void Favorite(string key)=>EditPersonal(p=>{if(!p.favorites.Remove(key))p.favorites.Add(key);});
public static void EditAnimalMap(Action<AnimalMapPreferences> edit)=>EditPersonal(p=>edit(p.animalMap));
public static void SavePersonal(){if(!PersonalReady)throw new InvalidOperationException("No local player identity");if(!PresetRules.Valid(Personal))throw new System.IO.InvalidDataException("Invalid personal library; original file preserved");Write(PersonalFile,RenteNo.PresetJson.ToJson(Personal,true));}
/// <summary>
/// With activate, StoreScoped may return another id, which goes back into record.id only after the
/// save succeeds; otherwise the record is stored and its id kept.
/// </summary>
public static void Save(PresetRecord record,bool activate=true){if(!PresetRules.Valid(record))throw new InvalidOperationException("Invalid preset");string id=record.id;EditPersonal(p=>{if(activate) id=PersonalPresetDefaults.StoreScoped(p,Scope,record); else PersonalPresetDefaults.Store(p,record,false);});record.id=id;}
public static void DeletePersonal(string id)=>EditPersonal(p=>PersonalPresetDefaults.Delete(p,id));
/// <summary>
/// Writes a uniquely named temp file as UTF-8 without a BOM, then File.Replace swaps it in and
/// keeps the old content as a .bak named with a UTC millisecond timestamp; a new target is moved
/// into place instead.
/// </summary>
public static void Write(string file,string json){Directory.CreateDirectory(Path.GetDirectoryName(file));string tmp=file+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(tmp,json,new UTF8Encoding(false));if(File.Exists(file))File.Replace(tmp,file,file+"."+DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")+".bak");else File.Move(tmp,file);}
/// <summary>
/// rpc and world record which ZRoutedRpc and ZNet instances the handlers and state belong to;
/// nextRequest is the earliest time for the next snapshot query; requestSerial numbers edits so
/// only the latest answer completes.
/// </summary>
static ZRoutedRpc rpc;static ZNet world;static bool personalFailed;static float nextRequest;static int requestSerial;
/// <summary>
/// Callback of the single pending Change; a new Change replaces it.
/// </summary>
static System.Action<bool,string> operationCompleted;
const string Query="Ellavex_PresetQuery_v3",Snapshot="Ellavex_PresetSnapshot_v3",Edit="Ellavex_PresetEdit_v3",Ack="Ellavex_PresetAck_v3";
/// <summary>
/// Raised by Finish when a result arrives and no per-call callback is pending.
/// </summary>
public static Action<bool,string>Completed;
public static void Tick(){
// Leaving the session clears everything once (the world check stops repeats), including the player
// key and personal library, so the next session reloads both from disk.
if(!ZNet.instance||!Plugin.ConfigReady||ZRoutedRpc.instance==null){if(!ReferenceEquals(world,null)){loadedScope="";Server=null;world=null;rpc=null;playerKey="";personalFailed=false;Personal=new PersonalPresets();}return;}
// A new ZNet instance is a new connection, so the catalogue is dropped and the query timer reset.
if(world!=ZNet.instance){world=ZNet.instance;Server=null;loadedScope="";nextRequest=0;}
if(!MountRegistry.Ready)return;
// On a scope change only the server reads the catalogue from disk; clients wait for a snapshot.
if(loadedScope!=Scope){Server=null;loadedScope=Scope;nextRequest=0;if(world.IsServer())LoadServer();}
// Handlers are registered once per ZRoutedRpc instance.
if(rpc!=ZRoutedRpc.instance){rpc=ZRoutedRpc.instance;rpc.Register<ZPackage>(Query,ReceiveQuery);rpc.Register<ZPackage>(Snapshot,ReceiveSnapshot);rpc.Register<ZPackage>(Edit,ReceiveEdit);rpc.Register<ZPackage>(Ack,ReceiveAck);}
// The key is the SHA-256 of the platform user id in UTF-8, as 64 uppercase hex characters with
// BitConverter's dashes removed; Tick retries on later calls while no platform user is available.
if(Player.m_localPlayer&&playerKey.Length==0){var platform=PlatformManager.DistributionPlatform;if(platform?.LocalUser==null)return;var user=platform.LocalUser.PlatformUserID.ToString();if(string.IsNullOrWhiteSpace(user))return;using(var sha=System.Security.Cryptography.SHA256.Create()){playerKey=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(user))).Replace("-","");}LoadPersonal();}
// Clients without a catalogue query again every 3 seconds of real time, sending the world UID so
// the server can match the world.
if(!world.IsServer()&&Player.m_localPlayer&&Server==null&&Time.realtimeSinceStartup>=nextRequest){
nextRequest=Time.realtimeSinceStartup+3;
ZPackage p=new ZPackage();p.Write(world.GetWorldUID());
rpc.InvokeRoutedRPC(world.GetServerPeer().m_uid,Query,p);}
}
/// <summary>
/// A missing library starts empty with the configured UI scale; one without legacyChoiceScope has
/// its choices moved to the current scope and saved at once. Any exception leaves an empty library
/// and sets personalFailed, so the unreadable file is never overwritten.
/// </summary>
static void LoadPersonal(){try{bool migrated;var library=PersonalPresetStorage.Load(PersonalFile,LegacyPersonalFile,Write,out migrated);if(library==null){Personal=new PersonalPresets{uiScale=Plugin.UiScale.Value};return;}if(migrated)Plugin.Info("PRESETS personal account library copied from this profile; original presets, IDs, choices and favorites retained. Other profiles use the account library.");Personal=library;if(Personal.legacyChoiceScope.Length==0)EditPersonal(p=>PersonalPresetDefaults.MigrateScope(p,Scope));}catch(Exception e){Plugin.Error("Personal presets preserved, unreadable: "+e.Message);Personal=new PersonalPresets();personalFailed=true;}}
static void LoadServer(){try{
// The scoped file comes first; it must validate and name the current scope.
if(File.Exists(ServerFile)){var v2=RenteNo.PresetJson.FromJson<PresetCatalog>(File.ReadAllText(ServerFile));
if(!PresetRules.Valid(v2)||v2.scope!=Scope)throw new InvalidDataException("Invalid server/world catalogue");Server=v2;InitializeStyles(v2);return;}
string oldFile=Path.Combine(Folder,"server-presets.json"),scopeFile=Path.Combine(Folder,"legacy-server-scope.txt");
// The old single catalogue is adopted only when no scope marker exists or the marker names this
// scope; the first scope to adopt it writes the marker, so other worlds later skip it and get a
// fresh catalogue.
if(File.Exists(oldFile)&&(!File.Exists(scopeFile)||File.ReadAllText(scopeFile)==Scope)){var c=RenteNo.PresetJson.FromJson<PresetCatalog>(File.ReadAllText(oldFile));if(!PresetRules.Valid(c))throw new InvalidDataException("Invalid legacy catalogue; original preserved");c.scope=Scope;Write(ServerFile,RenteNo.PresetJson.ToJson(c,false));if(!File.Exists(scopeFile))Write(scopeFile,Scope);Server=c;InitializeStyles(c);
return;}
// With neither file, an empty catalogue for this scope is written. On any failure Server stays
// null, so the server sends no snapshots, and existing files are kept.
var fresh=new PresetCatalog{scope=Scope};Write(ServerFile,RenteNo.PresetJson.ToJson(fresh,true));Server=fresh;}catch(Exception e){Server=null;Plugin.Error("Server presets preserved, not replaced: "+e.Message);}}
/// <summary>
/// Runs only on the server, for Bjorn, while some record has scaleFormat 0. Each such record in a
/// copy gets a ratio scale against the captured ReferenceScale and scaleFormat 2; if any conversion
/// is invalid the method returns and nothing is written. Otherwise the revision rises, the file is
/// written and clients get a snapshot.
/// </summary>
public static void MigrateReference(MountPlacement p){if(p.Species!="Bjorn"||!ZNet.instance||!ZNet.instance.IsServer()||Server==null||!Server.presets.Any(r=>r.scaleFormat==0))return;var c=RenteNo.PresetJson.FromJson<PresetCatalog>(RenteNo.PresetJson.ToJson(Server,false));foreach(var preset in c.presets.Where(r=>r.scaleFormat==0))
{var placement=Placement(preset,p.ReferenceScale);if(!placement.Valid())return;preset.scale=Array(placement.Scale);preset.scaleFormat=2;}c.revision++;Write(ServerFile,RenteNo.PresetJson.ToJson(c,true));Server=c;Broadcast();Plugin.Info("PRESETS migrated imported absolute Bjorn scales against captured native reference, same physical size; JSON backed up.");}
static void InitializeStyles(PresetCatalog c){
// Geometry references are filled once, from copies of the classic Bjorn and Lox default records.
if(c.geometryReferences.Count==0)foreach(var r in c.presets.Where(r=>r.style=="classic"&&(r.id==c.bjornDefault||r.id==c.loxDefault)))c.geometryReferences[r.species]=r.Copy();
// Each style after the first in a species' list with no default gets a seeded record, while the
// catalogue holds fewer than 128 presets.
bool added=false;foreach(string species in new[]{"Bjorn","Lox"})foreach(string style in RenteNo.StyleIds.For(species).Skip(1)){string key=species+"/"+style;if(!c.styleDefaults.ContainsKey(key)&&c.presets.Count<128){
// Styles at index 5 or higher start from the stored geometry reference when there is one, others
// from the species' current default; a style with no source is skipped.
var source=RenteNo.StyleIds.Index(style)>=5&&c.geometryReferences.TryGetValue(species,out var reference)?reference:Default(species);if(source==null)continue;var s=SeedStyle(source,species,style);c.presets.Add(s);c.styleDefaults[key]=s.id;added=true;}}
// The catalogue is rewritten with a higher revision when styles were added, when the file text has
// no "geometryFormat" key, or when it contains the literal "format":2.
if(added||!File.ReadAllText(ServerFile).Contains("\"geometryFormat\"")||File.ReadAllText(ServerFile).Contains("\"format\":2")){c.revision++;Write(ServerFile,RenteNo.PresetJson.ToJson(c,false));Plugin.Info("PRESETS geometry frame 2: frozen copies of Classic references; existing records/choices/favorites unchanged; reversible JSON backup. Visual world fit pending.");}
}
/// <summary>
/// A factory preset is returned with a fresh id when FactoryPresets has one. Otherwise the source
/// is copied and renamed, and an enabled Bjorn copy has position and seat raised by FactoryLift and
/// moved back by FactorySetback: lift 0.1 and setback 0.2 turn (0, 1, 0.5) into (0, 1.1, 0.3).
/// </summary>
public static PresetRecord SeedStyle(PresetRecord source,string species,string style){PresetRecord factory=FactoryPresets.Get(species,style);if(factory!=null){factory.id=Guid.NewGuid().ToString();return factory;}var s=source.Copy();s.id=Guid.NewGuid().ToString();s.style=style;s.name="Calibration initiale — "+species+" / "+style;if(species=="Bjorn"&&s.enabled){float up=RenteNo.StyleIds.FactoryLift(style),back=RenteNo.StyleIds.FactorySetback(style);s.position[1]+=up;s.seat[1]+=up;s.position[2]-=back;s.seat[2]-=back;}return s;}
/// <summary>
/// Answered only on the server, for a connected peer and a matching world UID.
/// </summary>
static void ReceiveQuery(long sender,ZPackage p){if(!ZNet.instance.IsServer()||ZNet.instance.GetPeer(sender)==null||p.ReadLong()!=ZNet.instance.GetWorldUID())return;Send(sender);}
/// <summary>
/// Payload is the world UID, then compact catalogue JSON; nothing goes out before a catalogue is
/// loaded.
/// </summary>
static void Send(long peer){if(Server==null)return;var p=new ZPackage();p.Write(ZNet.instance.GetWorldUID());p.Write(RenteNo.PresetJson.ToJson(Server,false));rpc.InvokeRoutedRPC(peer,Snapshot,p);}
static void Broadcast(){if(rpc!=null&&ZNet.instance.IsServer())foreach(var peer in ZNet.instance.GetConnectedPeers())Send(peer.m_uid);}
static void ReceiveSnapshot(long sender,ZPackage p){
// Accepted only on a client and only from the server peer.
if(ZNet.instance.IsServer()||sender!=ZNet.instance.GetServerPeer()?.m_uid)return;
// Drops payloads over 256 KiB in characters, invalid catalogues, another scope, or an older
// revision; an equal revision replaces the current one.
try{if(p.ReadLong()!=ZNet.instance.GetWorldUID())return;string json=p.ReadString();if(json.Length>256*1024)return;var c=RenteNo.PresetJson.FromJson<PresetCatalog>(json);if(!PresetRules.Valid(c)||c.scope!=Scope||(Server!=null&&c.revision<Server.revision))return;Server=c;Plugin.Info($"PRESETS server catalogue received: revision={c.revision}, count={c.presets.Count}; read-only for non-admins.");}catch(Exception e){Plugin.Error("Preset snapshot rejected: "+e.Message);}}
/// <summary>
/// Field order must match the reads in ReceiveEdit. On a host the edit is applied locally through a
/// new package over the same bytes, so reading starts at the first field.
/// </summary>
public static void Change(string op,PresetRecord record,string id,string species,Action<bool,string>completion=null){operationCompleted=completion;if(!SynchronizationAccess.Admin||Server==null){Finish(false,"rights");return;}ZPackage p=new ZPackage();p.Write(ZNet.instance.GetWorldUID());p.Write(Scope);p.Write(++requestSerial);p.Write(Server.revision);p.Write(op);p.Write(record==null?"":RenteNo.PresetJson.ToJson(record,false));p.Write(id);p.Write(species);if(ZNet.instance.IsServer())ReceiveEdit(ZDOMan.GetSessionID(),new ZPackage(p.GetArray()));else rpc.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid,Edit,p);}
static void ReceiveEdit(long sender,ZPackage p){
if(!ZNet.instance.IsServer())return;bool success=false;string code="invalid";int serial=0;
// A world or scope mismatch, or a serial of zero or less, returns with no Ack. The client's
// revision must equal the current one, else the edit is refused as "conflict" so it cannot
// overwrite a newer catalogue.
try{if(p.ReadLong()!=ZNet.instance.GetWorldUID()||p.ReadString()!=Scope)return;serial=p.ReadInt();if(serial<=0)return;if(!PlacementAuthority.Admin(sender)){code="rights";}else if(Server==null||p.ReadInt()!=Server.revision){code="conflict";}else{
// Record JSON is limited to 8 KiB in characters, and the change is built on a copy, so a throw
// leaves Server and the file untouched. Deleting any default is refused with code "default";
// deleting an unknown id still saves a new revision. The default op needs an allowed species and a
// record of that species.
string op=p.ReadString(),json=p.ReadString(),id=p.ReadString(),species=p.ReadString();if(json.Length>8*1024)throw new InvalidDataException("oversized preset");var draft=RenteNo.PresetJson.FromJson<PresetCatalog>(RenteNo.PresetJson.ToJson(Server,false));
// Upserts need valid values, scaleFormat 2 and an allowed species, and may replace an id only with
// the same species and style; upsertDefault also makes it its style's default, and for classic
// Bjorn or Lox the species default.
if(op=="upsert"||op=="upsertDefault"){var preset=RenteNo.PresetJson.FromJson<PresetRecord>(json);if(!PresetRules.Valid(preset)||preset.scaleFormat!=2||!MountRegistry.Allowed(preset.species))throw new InvalidDataException("preset format/values/authorization");var index=draft.presets.FindIndex(a=>a.id==preset.id);if(index<0)draft.presets.Add(preset);else{if(draft.presets[index].species!=preset.species||draft.presets[index].style!=preset.style)throw new InvalidDataException("species change");draft.presets[index]=preset;}if(op=="upsertDefault"){draft.styleDefaults[preset.species+"/"+preset.style]=preset.id;if(preset.style=="classic"&&preset.species=="Bjorn")draft.bjornDefault=preset.id;else if(preset.style=="classic"&&preset.species=="Lox")draft.loxDefault=preset.id;}}
else if(op=="delete"){if(id==draft.bjornDefault||id==draft.loxDefault||draft.styleDefaults.Values.Contains(id)){code="default";throw new InvalidDataException("Default cannot be deleted");}draft.presets.RemoveAll(r=>r.id==id);}
else if(op=="default"){if(!MountRegistry.Allowed(species)||!draft.presets.Any(r=>r.id==id&&r.species==species))throw new InvalidDataException("unknown/unauthorized preset");var record=draft.presets.First(r=>r.id==id);draft.styleDefaults[species+"/"+record.style]=id;if(record.style=="classic"&&species=="Bjorn")draft.bjornDefault=id;else if(record.style=="classic"&&species=="Lox")draft.loxDefault=id;}
else throw new InvalidDataException("operation");draft.revision++;if(!PresetRules.Valid(draft))throw new InvalidDataException("catalogue bounds");Write(ServerFile,RenteNo.PresetJson.ToJson(draft,true));Server=draft;Broadcast();success=true;code="saved";}
}catch(Exception e){Plugin.Info("Preset edit rejected/preserved: "+e.Message);}
// On the host the result completes locally, only for the latest serial.
if(sender==ZDOMan.GetSessionID()){if(serial==requestSerial)Finish(success,code);return;}
// Remote senders get an Ack carrying world UID, scope, serial, success and code; Broadcast has
// already sent the new snapshot.
ZPackage res=new ZPackage();res.Write(ZNet.instance.GetWorldUID());res.Write(Scope);res.Write(serial);res.Write(success);res.Write(code);rpc.InvokeRoutedRPC(sender,Ack,res);}
/// <summary>
/// An Ack for an older serial is ignored, so an earlier edit cannot complete a newer request.
/// </summary>
static void ReceiveAck(long sender,ZPackage p){if(!ZNet.instance.IsServer()&&sender==ZNet.instance.GetServerPeer()?.m_uid&&p.ReadLong()==ZNet.instance.GetWorldUID()&&p.ReadString()==Scope&&p.ReadInt()==requestSerial)Finish(p.ReadBool(),p.ReadString());}
/// <summary>
/// The callback is cleared before it runs, so each result fires once.
/// </summary>
static void Finish(bool success,string code){var callback=operationCompleted;operationCompleted=null;if(callback!=null)callback(success,code);else Completed?.Invoke(success,code);}
/// <summary>
/// The id plus UTC timestamp keeps repeated exports from overwriting one another.
/// </summary>
public static string Export(PresetRecord record){if(!PresetRules.Valid(record))throw new InvalidDataException("Invalid preset");Directory.CreateDirectory(Exchange);string file=Path.Combine(Exchange,record.id+"-"+DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")+".json");Write(file,RenteNo.PresetJson.ToJson(record,true));return file;}
/// <summary>
/// Only a bare .json name in the exchange folder passes; a name with directories fails the
/// GetFileName check. The record gets a new id and is returned, not stored.
/// </summary>
public static PresetRecord Import(string filename){if(Path.GetFileName(filename)!=filename||!filename.EndsWith(".json",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Use an exchange .json filename");string json=File.ReadAllText(Path.Combine(Exchange,filename));if(json.Length>8*1024)throw new InvalidDataException("Preset too large");var r=RenteNo.PresetJson.FromJson<PresetRecord>(json);if(!PresetRules.Valid(r))throw new InvalidDataException("Preset format/values incompatible");r.id=Guid.NewGuid().ToString();return r;}
/// <summary>
/// Copies at most 129 records with fresh ids; dependencies list "RenteNo" and each distinct
/// species' registry dependency, and pack.Valid decides whether the pack is written.
/// </summary>
public static string ExportPack(IEnumerable<PresetRecord> records){var pack=new PresetPack();foreach(var record in records.Take(129)){var preset=record.Copy();preset.id=Guid.NewGuid().ToString();pack.presets.Add(preset);}pack.dependencies.Add("RenteNo");foreach(string species in pack.presets.Select(r=>r.species).Distinct()){var dependency=MountRegistry.Get(species)?.dependency??"";if(dependency.Length>0&&!pack.dependencies.Contains(dependency))pack.dependencies.Add(dependency);}if(!pack.Valid())throw new InvalidDataException("Invalid or oversized preset pack");string file=Path.Combine(Exchange,"pack-"+Guid.NewGuid().ToString("N")+".json");Write(file,RenteNo.PresetJson.ToJson(pack,false));return file;}
/// <summary>
/// Reads and validates only; nothing is stored.
/// </summary>
public static PresetPack InspectPack(string filename){if(Path.GetFileName(filename)!=filename||!filename.EndsWith(".json",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Use an exchange filename");string json=File.ReadAllText(Path.Combine(Exchange,filename));if(json.Length>256*1024)throw new InvalidDataException("Preset pack too large");var pack=RenteNo.PresetJson.FromJson<PresetPack>(json);if(!pack.Valid())throw new InvalidDataException("Invalid preset pack");return pack;}
/// <summary>
/// All or nothing: going over 128 personal presets throws inside the edit, so nothing is saved. A
/// name already used for the same species and style gets " (import n)" after its first 48
/// characters, n counting up: "Low seat" becomes "Low seat (import 1)", or "(import 2)" if that is
/// taken.
/// </summary>
public static void ImportPack(PresetPack pack){if(!pack.Valid())throw new InvalidDataException("Invalid preset pack");EditPersonal(p=>{if(p.presets.Count+pack.presets.Count>128)throw new InvalidOperationException("Preset limit 128; nothing imported");foreach(var original in pack.presets){var record=original.Copy();record.id=Guid.NewGuid().ToString();string name=record.name;int index=1;while(p.presets.Any(x=>x.species==record.species&&x.style==record.style&&x.name==record.name))record.name=name.Substring(0,Math.Min(name.Length,48))+" (import "+index+++")";PersonalPresetDefaults.Store(p,record,false);}});}
}}
