/*
 * Journals saddlebag transfers from the local player to a mount, so each transfer is on disk
 * before the item leaves the inventory. Use writes a pending entry to a per-player JSON file, then
 * removes the item and sends the equip RPC. Tick resends pending entries to the single matching
 * mount. The mount owner's Receive applies each ticket once and answers. Reply then either forgets
 * the entry or refunds the item. Load rereads the file only when its path differs from the cached
 * one, and Reset clears that cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using UnityEngine;
namespace RenteNo{
[Serializable]internal sealed class PackTransfer{public long world,player;public string id="",animal="",unit="";public string stage="pending";}
[Serializable]internal sealed class PackTransferList{public List<PackTransfer> entries=new();}
internal static class PackTransfers{
 /// <summary>
 /// pending is the in-memory journal for file. warned limits the unconfirmed-transfer message to
 /// once until Reset. nextError is the real time before which Report stays silent.
 /// </summary>
 static PackTransferList pending=new();static string file="";static bool warned;static float nextError;
 static bool Load(){
  if(!Player.m_localPlayer) return false;
  string p=Path.Combine(PresetLibrary.Folder,"escrow","saddlebags-"+Player.m_localPlayer.GetPlayerID()+".json");
  if(file==p)return true;
  // The whole file is rejected if it has more than 64 entries or any entry has a non-GUID id, a
  // null or over-262144-character unit, or an unknown stage. pending and file then stay unchanged,
  // so the next call retries the read.
  try{PackTransferList list=File.Exists(p)?PresetJson.FromJson<PackTransferList>(File.ReadAllText(p)):new PackTransferList();if(list==null||list.entries==null||list.entries.Count>64||list.entries.Any(e=>e==null||!Guid.TryParseExact(e.id,"N",out _)||!Guid.TryParseExact(e.animal,"N",out _)||e.unit==null||e.unit.Length>262144||(e.stage!="pending"&&e.stage!="refund_pending"&&e.stage!="refund_done")))throw new InvalidDataException("Invalid saddlebag escrow; original file preserved");pending=list;file=p;return true;}
  catch(Exception ex) when(ex is IOException||ex is InvalidDataException||ex is UnauthorizedAccessException||ex is SerializationException||ex is FormatException){Report(ex.Message);return false;}
 }
 static void Save(){PresetLibrary.Write(file,PresetJson.ToJson(pending,false));}
 /// <summary>
 /// Returns false instead of throwing on IO or access errors, so callers can roll back the
 /// in-memory change.
 /// </summary>
 static bool TrySave(){try{Save();return true;}catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException){Report(ex.Message);return false;}}
 static void Report(string reason){
  // Throttles to one log line and message per 60 seconds of real time; other reasons inside that
  // window are dropped.
  if(Time.realtimeSinceStartup<nextError)return;
  nextError=Time.realtimeSinceStartup+60;Plugin.Error("SADDLEBAG transfer journal retained; reason="+reason);
  MountPacks.Message("Journal de sacoches indisponible ou remboursement à vérifier. Aucun nouvel objet consommé.","Saddlebag journal unavailable or refund needs review. No additional item consumed.");
 }
 /// <summary>
 /// Removes the entry only if the shortened journal saves; otherwise the entry is put back, so the
 /// entries in memory match those on disk.
 /// </summary>
 static bool Forget(PackTransfer entry){pending.entries.Remove(entry);if(TrySave())return true;pending.entries.Add(entry);return false;}
 internal static void Reset(){file="";pending=new();warned=false;nextError=0;}
 /// <summary>
 /// Returns true only for items that are not saddlebags. For saddlebags it returns false, and
 /// result stays false unless the equip RPC is sent.
 /// </summary>
 internal static bool Use(Character c,Humanoid user,ItemDrop.ItemData item,ref bool result){
  if(!MountPacks.IsItem(item))return true;result=false;
  if(!Plugin.ConfigReady||!MountPacks.Enabled.Value||!MountRegistry.Allowed(Utils.GetPrefabName(c.gameObject))||!MountCapabilities.StorageSupported(c)||user!=Player.m_localPlayer||!ZNet.instance)return false;
  var storage=MountPacks.Bind(c);var tameable=c.GetComponent<Tameable>();if(!storage||!tameable||!c.IsTamed()||!storage.Saddled||storage.PairCount>=storage.Capacity.pairs||MountPacks.Foreign(c)){MountPacks.Message("Monture apprivoisée et sellée requise, avec une place pour une paire de sacoches et sans autre stockage.","A tamed, saddled mount with a free saddlebag pair slot and no other storage is required.");return false;}
  if(!storage.Sender(ZDOMan.GetSessionID(),Player.m_localPlayer.GetPlayerID(),out _))return false;
  string animal=storage.View.GetZDO().GetString("zf_mount_pack_animal_v1","");
  // The mount's animal GUID is the journal's key for the mount; without it nothing is consumed.
  if(!Guid.TryParseExact(animal,"N",out _)){MountPacks.Message("Monture en cours de synchronisation.","Mount is synchronizing.");return false;}
  if(!Load())return false;Reconcile();
  // Allows at most one unconfirmed transfer per mount per world, and at most 64 entries overall.
  if(pending.entries.Count>=64||pending.entries.Any(e=>e.world==ZNet.instance.GetWorldUID()&&e.animal==animal)){MountPacks.Message("Une pose de sacoches attend déjà confirmation. Aucun nouvel objet consommé.","A saddlebag transfer is awaiting confirmation. No additional item consumed.");return false;}
  // Only a one-item stack still present in the inventory can be transferred.
  Inventory inventory=user.GetInventory();if(!inventory.GetAllItems().Contains(item)||item.m_stack!=1)return false;
  // The clone carries a fresh ticket equal to the journal id. Receive applies the item only when
  // the two match, and Reconcile uses the ticket to recognise a returned item.
  ItemDrop.ItemData copy=item.Clone();string ticket=Guid.NewGuid().ToString("N");copy.m_customData["zf_pack_ticket_v1"]=ticket;
  string unit;
  // Existing cargo is unpacked only to validate it; a decode failure stops the transfer before
  // anything is journaled or removed.
  try{if(item.m_customData.TryGetValue("zf_pack_cargo_v1",out var cargo)){MountPackCodec.Unpack(cargo);}unit=MountPackCodec.Unit(copy);}catch(Exception ex) when(ex is ArgumentException||ex is FormatException||ex is IOException||ex is InvalidDataException){storage.Fault("Recovery data unavailable: "+ex.Message,false);MountPacks.Message("Contenu indisponible : sacoches conservées dans l'inventaire.","Contents unavailable: saddlebags retained in your inventory.");return false;}
  // The entry is saved first; only then are the item removed and the RPC sent. If the save fails,
  // the entry leaves memory and the item stays in the inventory.
  var entry=new PackTransfer{world=ZNet.instance.GetWorldUID(),player=Player.m_localPlayer.GetPlayerID(),animal=animal,id=ticket,unit=unit};pending.entries.Add(entry);if(!TrySave()){pending.entries.Remove(entry);return false;}
  inventory.RemoveOneItem(item);storage.View.InvokeRPC("ZF_PackEquip_v1",entry.id,entry.unit);
  result=true;return false;
 }
 internal static void Tick(){
  if(!Player.m_localPlayer||!ZNet.instance)return;if(!Load())return;Reconcile();
  // Resending is harmless because Receive answers a repeated id from its receipts without applying
  // the item again.
  foreach(var entry in pending.entries.Where(e=>e.stage=="pending"&&e.world==ZNet.instance.GetWorldUID()&&e.player==Player.m_localPlayer.GetPlayerID()).ToArray()){
   var hosts=MountPacks.Active.Where(s=>s&&s.View&&s.View.IsValid()&&s.View.GetZDO().GetString("zf_mount_pack_animal_v1","")==entry.animal).ToArray();
   // An entry is resent only when exactly one active, valid storage carries its animal GUID; zero
   // or several matches show the warning once until Reset.
   if(hosts.Length==1)hosts[0].View.InvokeRPC("ZF_PackEquip_v1",entry.id,entry.unit);else if(!warned){warned=true;MountPacks.Message("Pose de sacoches non confirmée : journal conservé, aucun remboursement automatique. Revenir près de la monture.","Saddlebag transfer unconfirmed: journal retained, no automatic refund. Return near the mount.");}
  }
 }
 static void Reconcile(){
  if(!Player.m_localPlayer||!ZNet.instance)return;
  foreach(var entry in pending.entries.Where(e=>e.world==ZNet.instance.GetWorldUID()&&e.player==Player.m_localPlayer.GetPlayerID()).ToArray()){
   // A saddlebag in the inventory that carries the entry's ticket means the transferred copy came
   // back, so the entry is dropped. A refund_pending entry may already have restored its item, so
   // it is reported for review rather than refunded again.
   if(Player.m_localPlayer.GetInventory().GetAllItems().Any(i=>MountPacks.IsItem(i)&&i.m_customData.TryGetValue("zf_pack_ticket_v1",out var t)&&t==entry.id)||entry.stage=="refund_done")Forget(entry);
   else if(entry.stage=="refund_pending")Report("Interrupted refund "+entry.id+"; review escrow before restoring an item");
  }
 }
 internal static void Receive(MountPackStorage storage,long sender,string id,string text){
  // Runs only on the storage owner, and only for a GUID id and unit text of at most 262144
  // characters.
  if(!storage.View||!storage.View.IsValid()||!storage.View.IsOwner()||!Guid.TryParseExact(id,"N",out _)||text==null||text.Length>262144||!ZNet.instance)return;
  // The sender's player ID comes from the local player when the request is from this session;
  // otherwise it is the playerID on the peer's character ZDO. An unknown sender is ignored.
  var peer=ZNet.instance.GetPeer(sender);var character=peer==null?null:ZDOMan.instance.GetZDO(peer.m_characterID);long player=sender==ZDOMan.GetSessionID()&&Player.m_localPlayer?Player.m_localPlayer.GetPlayerID():character?.GetLong(ZDOVars.s_playerID,0)??0;if(player==0)return;
  var zdo=storage.View.GetZDO();var receipts=zdo.GetString("zf_mount_pack_receipts_v1","").Split(new[]{';'},StringSplitOptions.RemoveEmptyEntries).ToList();
  // Receipts live on the mount ZDO as semicolon-separated id:player:result tokens; ticket T
  // accepted from player 42 is stored as T:42:1. A repeat of the same id and player gets the
  // recorded result again.
  string token=id+":"+player+":";var existing=receipts.FirstOrDefault(r=>r.StartsWith(token,StringComparison.Ordinal));if(existing!=null){storage.View.InvokeRPC(sender,"ZF_PackEquipResult_v1",id,existing.EndsWith("1",StringComparison.Ordinal));return;}
  // ok stays false when 256 receipts exist, the feature is off, the sender check fails, the unit
  // cannot be read, or the unit's ticket differs from id.
  bool ok=false;if(receipts.Count<256&&Plugin.ConfigReady&&MountPacks.Enabled.Value&&storage.Sender(sender,player,out _)){try{var item=MountPackCodec.ReadUnit(text);if(item.m_customData.TryGetValue("zf_pack_ticket_v1",out var t)&&t==id)ok=storage.Apply(item);}catch(Exception e){storage.Fault("Transfer refused: "+e.Message,false);}}
  // A receipt is recorded only below the 256 cap, and the ZDO is pushed to the sender before the
  // result RPC.
  if(receipts.Count<256){receipts.Add(token+(ok?"1":"0"));zdo.Set("zf_mount_pack_receipts_v1",string.Join(";",receipts));}ZDOMan.instance.ForceSendZDO(sender,zdo.m_uid);storage.View.InvokeRPC(sender,"ZF_PackEquipResult_v1",id,ok);
 }
 internal static void Reply(MountPackStorage storage,long sender,string id,bool accepted){
  // Only replies from the mount ZDO's current owner are honoured.
  if(!Player.m_localPlayer||!storage.View||!storage.View.IsValid()||sender!=storage.View.GetZDO().GetOwner()||!ZNet.instance)return;
  if(!Load())return;
  // The entry must still be pending and match the id, world, local player and this mount's animal
  // GUID; any other reply is ignored.
  var entry=pending.entries.FirstOrDefault(e=>e.stage=="pending"&&e.id==id&&e.world==ZNet.instance.GetWorldUID()&&e.player==Player.m_localPlayer.GetPlayerID()&&e.animal==storage.View.GetZDO().GetString("zf_mount_pack_animal_v1",""));if(entry==null)return;
  // A refusal refunds in saved stages: refund_pending before the item goes back to the inventory
  // or is dropped at the player, and refund_done afterwards. If the drop fails, the entry stays
  // refund_pending, which Reconcile reports instead of refunding twice.
  if(!accepted){entry.stage="refund_pending";if(!TrySave()){entry.stage="pending";return;}var item=MountPackCodec.ReadUnit(entry.unit);if(!Player.m_localPlayer.GetInventory().AddItem(item)){var dropped=ItemDrop.DropItem(item,1,Player.m_localPlayer.transform.position+Vector3.up,Quaternion.identity);if(!dropped||!dropped.GetComponent<ZNetView>().IsValid())return;}entry.stage="refund_done";if(!TrySave())return;}
  // The message appears only after the entry has been removed and the journal saved.
  if(!Forget(entry))return;MountPacks.Message(accepted?"Sacoches équipées.":"Pose refusée : sacoches restituées.",accepted?"Saddlebags equipped.":"Equip refused: saddlebags returned.");
 }
}
}
