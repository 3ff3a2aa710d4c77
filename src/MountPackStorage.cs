/*
 * Keeps a tamed mount's saddlebag contents in its networked ZDO and shows them through a hidden
 * child Container whose inventory is rebuilt from the saved bytes. Bind and Initialize attach to a
 * live character, register the RPCs and join MountPacks.Active. Update then polls every 0.2 s to
 * build the container, reload changed bytes and expire pending opens. Opening is a round trip:
 * RequestOpen sends a token to the ZDO owner, ReceiveOpen grants a timed lease and hands over
 * ownership, and Update shows the GUI once CanEdit holds. Edits save only under that lease; Apply
 * adds a pack pair, Drop and DropOne turn pairs back into items, and Release undoes the binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RenteNo;

/// <summary>
/// Unity runs this behaviour's Update and LateUpdate after scripts that have a lower execution
/// order value.
/// </summary>
[DefaultExecutionOrder(12050)]
internal sealed class MountPackStorage : MonoBehaviour
{
 /// <summary>
 /// ZDO keys for the shared pack state. Width and Height hold one pair's grid, not the combined
 /// rows. Data, Bag and Weight belong to pair 0, and the second pair's keys come from DataKey,
 /// BagKey and WeightKey. Count holds the number of equipped pairs.
 /// </summary>
 internal const string Have = "zf_mount_packs_v1", Data = "zf_mount_pack_items_v1", Width = "zf_mount_pack_width_v1",
 Height = "zf_mount_pack_height_v1", Bag = "zf_mount_pack_item_v1", AnimalId = "zf_mount_pack_animal_v1", Receipts = "zf_mount_pack_receipts_v1", Weight = "zf_mount_pack_weight_v1",
 Count = "zf_mount_pack_pairs_v1";
 /// <summary>
 /// Lease holds the session id allowed to edit, Until holds its expiry in network-time ticks, and
 /// ReaderToken holds the open-request token that won the lease.
 /// </summary>
 const string Lease = "zf_mount_pack_reader_v1", Until = "zf_mount_pack_until_v1", ReaderToken = "zf_mount_pack_reader_token_v2";
 internal const string EquipRpc = "ZF_PackEquip_v1", EquipResult = "ZF_PackEquipResult_v1"; const string OpenRpc = "ZF_PackOpen_v2", OpenResult = "ZF_PackOpenResult_v2", RemoveRpc = "ZF_PackRemove_v1";
 internal ZNetView View; internal Character Animal; internal MountPackContainer Container;
 /// <summary>
 /// loaded and loadedSecond copy the bytes last read or written, along with their pair count and
 /// grid, so Load can skip unchanged data. failedData and failedSecond hold bytes that failed to
 /// parse, so retries wait. blocked is set by Fault and stops editing. releasing guards Release
 /// against re-entry.
 /// </summary>
 byte[] loaded, loadedSecond, failedData, failedSecond; int loadedPairs, loadedWidth, loadedRows; bool blocked, releasing;
 /// <summary>
 /// All float timers are deadlines in Time.realtimeSinceStartup seconds. openOwner is the ZDO owner
 /// an open request was sent to, and only that peer's reply is accepted.
 /// </summary>
 float next, nextLease, nextError, waitingOpen, openRequested, nextVisual, nextLoad; long openOwner;
 /// <summary>
 /// cancelledToken stays remembered for 30 s, so a lease granted after the local side cancelled can
 /// still be handed back.
 /// </summary>
 string openToken = "", cancelledToken = "";
 float cancelledUntil; InventoryGui requestedGui;
 internal bool SuppressVisual;
 MountPackVisual visual;
 /// <summary>
 /// Pair 0 keeps the original keys and pair 1 uses separate keys. At most two pairs are supported
 /// throughout.
 /// </summary>
 internal static string DataKey(int pair) => pair == 0 ? Data : "zf_mount_pack_items2_v1";
 internal static string BagKey(int pair) => pair == 0 ? Bag : "zf_mount_pack_item2_v1";
 internal static string WeightKey(int pair) => pair == 0 ? Weight : "zf_mount_pack_weight2_v1";
 internal bool Equipped => View && View.IsValid() && View.GetZDO().GetBool(Have, false);
 /// <summary>
 /// A missing Count on an equipped mount reads as one pair; an unequipped mount reads as zero.
 /// </summary>
 internal int PairCount => Equipped ? View.GetZDO().GetInt(Count, 1) : 0;
 internal Inventory Inventory => Container ? Container.GetInventory() : null;
 internal bool Usable => View && View.IsValid() && Animal && !Animal.IsDead() && Animal.IsTamed() && Equipped && !MountPacks.Foreign(Animal);
 internal bool Saddled => View && View.IsValid() && View.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
 /// <summary>
 /// Ticks are 100 ns units, so the 150000000 added on lease grant or renewal gives 15 s.
 /// </summary>
 static long Now => ZNet.instance ? ZNet.instance.GetTime().Ticks : 0;
 /// <summary>
 /// True while any session holds an unexpired lease, whichever session that is.
 /// </summary>
 bool Locked => View.GetZDO().GetLong(Lease, 0) != 0 && View.GetZDO().GetLong(Until, 0) > Now;
 /// <summary>
 /// Mount types the registry does not allow can still be opened while unsaddled, so their contents
 /// remain recoverable.
 /// </summary>
 internal bool Recoverable => Saddled || !MountRegistry.Allowed(Utils.GetPrefabName(gameObject));
 /// <summary>
 /// Without a registry entry, capacity comes from config. For example, 6 columns and 3 rows give 18
 /// slots per pair.
 /// </summary>
 internal StorageCapacity Capacity => MountRegistry.Get(Utils.GetPrefabName(gameObject))?.capacity ?? new()
 {
  slots = MountPacks.Columns.Value * MountPacks.Rows.Value, columns = MountPacks.Columns.Value, pairs = MountPacks.MaxPairs.Value
 };
 /// <summary>
 /// Editing requires a live, tamed, equipped mount, an unblocked container, ZDO ownership, this
 /// session's unexpired lease, and a living local player within 10 m.
 /// </summary>
 internal bool CanEdit => Usable && Recoverable && Container && !blocked && View.IsOwner() && View.GetZDO().GetLong(Lease, 0) == ZDOMan.GetSessionID()
  && View.GetZDO().GetLong(Until, 0) > Now && Player.m_localPlayer && !Player.m_localPlayer.IsDead()
  && !Player.m_localPlayer.IsTeleporting() && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) <= 10f;

 internal void Bind()
 {
  // Attaches only while PlacementLifecycle reports the storage live and the view is valid.
  Character c = GetComponent<Character>(); ZNetView v = GetComponent<ZNetView>(); if (!PlacementLifecycle.StorageLive(c) || !v || !v.IsValid()) return;
  Initialize(c, v);
 }

 internal void Initialize(Character c, ZNetView v)
 {
  // Rejects components of other objects. It also returns when already bound to the same view and
  // character, so the RPCs are not registered twice.
  if (PlacementLifecycle.Ending || !c || c.gameObject != gameObject || !v || v.gameObject != gameObject || !v.IsValid()
      || !MountCapabilities.StorageSupported(c) || c.IsDead() || View == v && Animal == c) return;
  // Drops any earlier binding first. releasing is reset because Release leaves it set, and a later
  // Release would otherwise do nothing.
  Release(); View = v; Animal = c; releasing = false;
  // Deactivating before Destroy hides stray containers and pannier objects at once, since Destroy
  // only takes effect at the end of the frame.
  foreach (MountPackContainer extra in GetComponentsInChildren<MountPackContainer>(true))
   if (extra.Storage != this) { extra.gameObject.SetActive(false); Destroy(extra.gameObject); }
  foreach (Transform item in GetComponentsInChildren<Transform>(true)) if (item.name == "ZF_StoragePanniers") { item.gameObject.SetActive(false); Destroy(item.gameObject); }
  View.Register<string,string>(EquipRpc,ReceiveEquip); View.Register<string,bool>(EquipResult,ReceiveEquipResult);
  View.Register<long,string>(OpenRpc,ReceiveOpen); View.Register<string,bool>(OpenResult,ReceiveOpenResult);
  View.Register<long>(RemoveRpc,ReceiveRemove);
  // Only the owner writes the per-animal id, and only when none exists yet.
  if (View.IsOwner() && View.GetZDO().GetString(AnimalId, "").Length == 0) View.GetZDO().Set(AnimalId, Guid.NewGuid().ToString("N"));
  MountPacks.Active.Add(this);
 }

 void Update()
 {
  // Release returns immediately once View is null, so calling it every frame here costs nothing.
  if (PlacementLifecycle.Ending || !View || !View.IsValid() || !Animal || Animal.IsDead()) { Release(); return; }
  if (Time.realtimeSinceStartup < next) return; next = Time.realtimeSinceStartup + .2f;
  if (!Plugin.ConfigReady || !ObjectDB.instance) return;
  if (View.IsOwner() && View.GetZDO().GetString(AnimalId, "").Length == 0) View.GetZDO().Set(AnimalId, Guid.NewGuid().ToString("N"));
  if (!Equipped) { visual?.Clear(); if (Container) DisposeContainer(); return; }
  if (MountPacks.Foreign(Animal)) { blocked = true; MountPacks.Close(this); return; }
  // If the owner still carries the token of a request cancelled within the last 30 s, the lease
  // that arrived late is released.
  if (cancelledUntil > Time.realtimeSinceStartup && View.IsOwner() && View.GetZDO().GetString(ReaderToken, "") == cancelledToken) SetInUse(false);
  EnsureContainer(); Load();
  // While this container is on screen, it is closed once editing is no longer allowed; otherwise
  // the lease is renewed, at most every 2 s.
  if (Container && InventoryGui.instance && MountPacks.Current(InventoryGui.instance) == Container) { if (!CanEdit) MountPacks.Close(this); else SetInUse(true); }
  // A granted open is shown only if the same GUI is still visible, shows no other container, and
  // no panel or menu blocks it. Otherwise the lease is returned.
  if (waitingOpen > Time.realtimeSinceStartup && CanEdit && InventoryGui.instance)
  { waitingOpen = 0; if (requestedGui != InventoryGui.instance || !InventoryGui.IsVisible() || MountPacks.Current(InventoryGui.instance) || MountPanel.Blocked || Menu.IsVisible()) SetInUse(false); else { SetInUse(true); InventoryGui.instance.Show(Container, 1); } requestedGui = null; openToken = ""; }
  // After a grant, waitingOpen is the deadline; before one, openRequested is. Each is 10 s from
  // its start.
  float timeout = waitingOpen > 0 ? waitingOpen : openRequested; if (openToken.Length > 0 && timeout > 0 && timeout <= Time.realtimeSinceStartup) CancelOpen(requestedGui);
  ResizeEmpty();
 }
 void LateUpdate()
 {
  if (!Usable || !Saddled) { visual?.Clear(); return; }
  if (Time.realtimeSinceStartup < nextVisual) return;
  // On the listed failures, visuals are cleared and retried after 60 s. The fault is logged
  // without blocking access.
  try { if (SuppressVisual) { visual?.Clear(); return; }
   visual ??= new(); visual.Show(this);
  }
  catch (Exception error) when (error is InvalidOperationException or System.IO.IOException or System.IO.InvalidDataException or System.Runtime.Serialization.SerializationException)
  { visual?.Clear(); nextVisual = Time.realtimeSinceStartup + 60f; Fault("Visual unavailable: " + error.Message, false); }
 }

 internal bool EnsureContainer()
 {
  if (Container) return true;
  if (!Equipped || !View || !View.IsValid() || !Animal || MountPacks.Foreign(Animal) || !Plugin.ConfigReady) return false;
  int width = View.GetZDO().GetInt(Width, MountPacks.Columns.Value), height = View.GetZDO().GetInt(Height, MountPacks.Rows.Value);
  // A pair count outside 1..2 or bad dimensions blocks access without touching the stored bytes.
  if (PairCount is < 1 or > 2 || !MountPackCodec.Dimensions(width, height, 1)) { Fault("Invalid saved pair count/capacity; original data preserved"); return false; }
  // The GameObject starts inactive, so Awake on the added component runs only after the fields
  // below are set.
  GameObject go = new("ZF_MountPackContainer"); go.SetActive(false); go.transform.SetParent(transform, false);
  // Pairs are stacked vertically. For example, a 5x3 pair grid with two pairs becomes a 5x6
  // container.
  Container = go.AddComponent<MountPackContainer>(); Container.Storage = this; Container.m_name = "$zf_mount_packs"; Container.m_width = width; Container.m_height = height * PairCount;
  Container.m_rootObjectOverride = View; Container.m_privacy = global::Container.PrivacySetting.Public; Container.m_bkg = PrefabManager.Instance.GetPrefab("piece_chest_wood")?.GetComponent<Container>()?.m_bkg;
  MountPacks.ViewField(Container)=View; SetInventory(new("$zf_mount_packs", Container.m_bkg, width, height * PairCount));
  // Clearing loaded forces the next Load to read the ZDO bytes.
  go.SetActive(true); loaded = null; return true;
 }
 void SetInventory(Inventory inventory)
 {
  // Unhooks the old inventory so a replaced inventory no longer triggers saves.
  Inventory old = Container.GetInventory(); if (old != null) old.m_onChanged -= Changed;
  MountPacks.InventoryField(Container)=inventory; inventory.m_onChanged += Changed;
 }
 /// <summary>
 /// Inventory changes are written back only while this session holds the edit lease.
 /// </summary>
 void Changed() { if (CanEdit) Save(); }
 internal bool Load()
 {
  // Never reloads while the container is open, so an active session is not overwritten.
  if (!Container || !View || !View.IsValid() || Container.IsInUse()) return false;
  ZDO z = View.GetZDO(); byte[] data = z.GetByteArray(Data, null), second = PairCount == 2 ? z.GetByteArray(DataKey(1), null) : null;
  int width = z.GetInt(Width, 0), height = z.GetInt(Height, 0), ownedPairs = PairCount;
  // After a parse failure, the same arrays are not retried until the 3 s wait ends.
  if (blocked && data == failedData && second == failedSecond && Time.realtimeSinceStartup < nextLoad) return false;
  if (data == null) { Fault("Missing saved inventory; original data preserved"); return false; }
  // Skips the reload when the pair count, grid and bytes all match what was last loaded or
  // written.
  if (!blocked && loaded != null && ownedPairs == loadedPairs && width == loadedWidth && height == loadedRows && data.SequenceEqual(loaded)
      && ((second == null && loadedSecond == null) || (second != null && loadedSecond != null && second.SequenceEqual(loadedSecond)))) return false;
  // Each pair is read with the per-pair grid, and the pairs are combined. For example, two 4x2
  // pairs yield a 4x4 inventory.
  try { if (ownedPairs is < 1 or > 2) throw new System.IO.InvalidDataException("Invalid saved pair count"); Inventory combined=MountPackCodec.Combine(MountPackCodec.Read(data,width,height,null,1),ownedPairs==2?MountPackCodec.Read(second,width,height,null,1):null,Container.m_bkg); SetInventory(combined); Container.m_width=width; Container.m_height=height*ownedPairs;
   // Clones are kept so later comparisons are not affected by changes to the read arrays.
   loaded = (byte[])data.Clone(); loadedSecond = second == null ? null : (byte[])second.Clone(); loadedPairs=ownedPairs; loadedWidth=width;loadedRows=height; blocked = false;failedData=null;failedSecond=null;nextLoad=0;return true; }
  catch (Exception error) { failedData=data;failedSecond=second;nextLoad=Time.realtimeSinceStartup+3;Fault(error.Message); return false; }
 }
 internal void Save() { if (!CanEdit || Inventory == null) return; Write(Inventory); }
 /// <summary>
 /// A portal that does not allow all items refuses a mount whose packs hold an item that cannot
 /// teleport; packs that cannot be read refuse too.
 /// </summary>
 internal bool PortalAllowed(bool allowAllItems)
 {
  if (allowAllItems || !Equipped) return true;
  ZDO z = View.GetZDO(); int width = z.GetInt(Width, 0), height = z.GetInt(Height, 0);
  // Missing or empty pair data is skipped. Any read failure makes the portal refuse.
  try { return Enumerable.Range(0, PairCount).Select(pair => z.GetByteArray(DataKey(pair), null)).Where(data => data is { Length: > 0 })
   .All(data => MountPackCodec.Read(data, width, height, null, 1).GetAllItems().All(item => item.m_shared.m_teleportable)); }
  catch (Exception) { return false; }
 }
 void Write(Inventory inventory)
 {
  // Splits the combined inventory into per-pair slices, each with the single-pair grid.
  int pairs=PairCount;MountPackCodec.Save(inventory);Inventory first=MountPackCodec.Slice(inventory,0,pairs),second=pairs==2?MountPackCodec.Slice(inventory,1,pairs):null;
  byte[] firstData=MountPackCodec.Save(first),secondData=second==null?null:MountPackCodec.Save(second);ZDO z=View.GetZDO();
  z.Set(Width,first.GetWidth());z.Set(Height,first.GetHeight());z.Set(Weight,first.GetTotalWeight());z.Set(Data,firstData);
  // With one pair, the pair-1 keys get an empty array and zero weight. The written bytes are
  // recorded as loaded, so the next Load sees no change.
  z.Set(DataKey(1),secondData??Array.Empty<byte>());z.Set(WeightKey(1),second?.GetTotalWeight()??0f);loaded=firstData;loadedSecond=secondData;loadedPairs=pairs;loadedWidth=first.GetWidth();loadedRows=first.GetHeight();
 }
 internal bool Fits(ItemDrop.ItemData item, ItemDrop.ItemData replaced = null)
 {
  if (Inventory == null || item == null) return false;
  // An item already inside the packs always fits, which covers moves within the container.
  if (Inventory.GetAllItems().Contains(item)) return true;
  if (!MountRegistry.Allowed(Utils.GetPrefabName(gameObject))) return false;
  // A replaced item frees its slot and weight, so swaps are judged after removal.
  var stacks=Inventory.GetAllItems(); int slots=stacks.Count-(replaced!=null?1:0); float weight=Inventory.GetTotalWeight()-(replaced?.GetWeight(-1)??0f)+item.GetWeight(-1); int quantity=item.m_stack;
  // Only stacks with the same name, quality, variant and custom data absorb quantity, each up to
  // its free room.
  foreach(var stack in stacks) if(stack!=replaced&&stack.m_shared.m_name==item.m_shared.m_name&&stack.m_quality==item.m_quality&&stack.m_variant==item.m_variant&&stack.m_customData.Count==item.m_customData.Count&&stack.m_customData.All(p=>item.m_customData.TryGetValue(p.Key,out var value)&&value==p.Value)) quantity-=Math.Min(Math.Max(0,quantity),Math.Max(0,stack.m_shared.m_maxStackSize-stack.m_stack));
  // Ceiling division for new slots. For example, 30 items with stack size 20 and 5 free in a
  // matching stack leave 25, which needs 2 slots.
  slots+=(Math.Max(0,quantity)+Math.Max(1,item.m_shared.m_maxStackSize)-1)/Math.Max(1,item.m_shared.m_maxStackSize);
  // The pair count used is capped at the capacity's pair limit.
  return Capacity.Accept(slots,weight,Math.Min(PairCount,Capacity.pairs),true);
 }
 /// <summary>
 /// Limits scale with pairs; for example, 12 slots and two pairs show 24. Overflow and
 /// recovery-only notes are appended.
 /// </summary>
 internal string LimitText=>(Capacity.slots*Math.Min(PairCount,Capacity.pairs))+Texts.T(" cases"," slots")+(Capacity.weight>0?" / "+(Capacity.weight*Math.Min(PairCount,Capacity.pairs)).ToString("0.#")+" kg":"")+(Inventory!=null&&!Capacity.Accept(Inventory.NrOfItems(),Inventory.GetTotalWeight(),Math.Min(PairCount,Capacity.pairs),true)?Texts.T(" — dépassement : retrait disponible, vider avant tout ajout"," — overflow: withdrawals available; empty before adding"):"")+(!MountRegistry.Allowed(Utils.GetPrefabName(gameObject))?Texts.T(" — récupération uniquement"," — recovery only"):"");
 internal void ResizeEmpty()
 {
  // Reshapes only an empty, unlocked, owned container whose grid differs from the current
  // capacity.
  if (!Equipped || !Container || blocked || !View.IsOwner()||Locked||Container.IsInUse()||Inventory==null||Inventory.NrOfItems()!=0||(Container.m_width==Capacity.columns&&Container.m_height==Capacity.Rows*PairCount)) return;
  Inventory next=new("$zf_mount_packs",Container.m_bkg,Capacity.columns,Capacity.Rows*PairCount);Write(next);SetInventory(next);Container.m_width=next.GetWidth();Container.m_height=next.GetHeight();
 }

 internal void SetInUse(bool use)
 {
  // Closing always clears the local in-use flag, even when this peer is not the owner.
  if (Container && !use) MountPacks.InUseField(Container) = false;
  if (!View || !View.IsValid() || !View.IsOwner() || (use && !CanEdit)) return;
  if (Container) MountPacks.InUseField(Container) = use;
  // Releasing clears the lease only if this session holds it. Renewing extends Until by 15 s at
  // most every 2 s, and never takes a lease that another session holds.
  ZDO z=View.GetZDO(); if(!use){if(z.GetLong(Lease,0)==ZDOMan.GetSessionID()){z.Set(Lease,0L);z.Set(Until,0L);z.Set(ReaderToken,"");}return;} if(Time.realtimeSinceStartup<nextLease)return;nextLease=Time.realtimeSinceStartup+2;if(z.GetLong(Lease,0)==ZDOMan.GetSessionID())z.Set(Until,Now+150000000);
 }
 /// <summary>
 /// Resolves the requester's position from the local player or from the peer's character ZDO. The
 /// player id must match, the player must be alive and within 10 m, and MountPacks.Access must
 /// allow it.
 /// </summary>
 internal bool Sender(long sender, long player, out Vector3 position)
 {
  position = Vector3.zero;
  if (!ZNet.instance || sender == 0 || player == 0) return false;
  if (sender == ZDOMan.GetSessionID())
  {
   if (!Player.m_localPlayer || Player.m_localPlayer.GetPlayerID() != player
    || Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting()) return false;
   position = Player.m_localPlayer.transform.position;
  }
  else
  {
   ZNetPeer peer = ZNet.instance.GetPeer(sender);
   ZDO body = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
   if (body == null || body.GetLong(ZDOVars.s_playerID, 0) != player
    || body.GetFloat(ZDOVars.s_health, 0) <= 0) return false;
   position = body.GetPosition();
  }
  return SaddleGeometry.Finite(position) && Vector3.Distance(position, transform.position) <= 10f
   && MountPacks.Access(player, transform.position);
 }

 /// <summary>
 /// Records the peer asked and a 10 s deadline, with a fresh token that identifies this request in
 /// the reply and lease.
 /// </summary>
 internal void RequestOpen(InventoryGui gui)
 { if (!Player.m_localPlayer || !Usable || !Recoverable) return; waitingOpen = 0; requestedGui = gui; openOwner = View.GetZDO().GetOwner(); openRequested=Time.realtimeSinceStartup+10; openToken = Guid.NewGuid().ToString("N"); View.InvokeRPC(OpenRpc,Player.m_localPlayer.GetPlayerID(),openToken); }
 internal void CancelOpen(InventoryGui gui)
 {
  // Only the GUI that made the request can cancel it.
  if (openToken.Length == 0 || (requestedGui && gui != requestedGui)) return;
  cancelledToken = openToken; cancelledUntil = Time.realtimeSinceStartup + 30; waitingOpen = 0; openRequested = 0; openToken = ""; requestedGui = null;
  if (View && ReferenceEquals(View.gameObject, gameObject) && View.IsValid() && View.IsOwner() && View.GetZDO().GetString(ReaderToken, "") == cancelledToken) SetInUse(false);
 }
 void ReceiveOpen(long sender,long player,string token)
 {
  // Handled only by the owner; the token must be a GUID in N format.
  if (!View || !View.IsValid() || !View.IsOwner() || !Guid.TryParseExact(token, "N", out _)) return;
  bool granted = Usable && Recoverable && Sender(sender, player, out _) && EnsureContainer();
  // Refuses when the load is blocked, or when another session holds an unexpired lease; the holder
  // itself can re-open.
  if (granted){Load();granted=!blocked&&(!Locked || View.GetZDO().GetLong(Lease,0)==sender);}
  // The ZDO is sent to the requester before ownership passes, so its edits become owner writes
  // that satisfy CanEdit.
  if (granted) { ZDO z=View.GetZDO(); z.Set(Lease,sender); z.Set(Until,Now+150000000); z.Set(ReaderToken,token); ZDOMan.instance.ForceSendZDO(sender,z.m_uid); z.SetOwner(sender); }
  // The reply is sent whether or not access was granted, so the requester can stop waiting.
  View.InvokeRPC(sender,OpenResult,token,granted);
 }
 /// <summary>
 /// Accepts only a reply from the peer asked, with the current token and before the deadline. A
 /// grant starts a 10 s wait for Update to show the container.
 /// </summary>
 void ReceiveOpenResult(long sender,string token,bool granted)
 { if(!Player.m_localPlayer||!View||!View.IsValid()||sender!=openOwner||token!=openToken||openRequested<=Time.realtimeSinceStartup)return; openRequested=0; if(!granted){requestedGui=null;openToken="";MountPacks.Message("Sacoches indisponibles, occupées ou accès refusé.","Saddlebags unavailable, in use or access denied.");return;} waitingOpen=Time.realtimeSinceStartup+10; }

 internal void RequestRemove() { if (Player.m_localPlayer && Usable) View.InvokeRPC(RemoveRpc, Player.m_localPlayer.GetPlayerID()); }
 /// <summary>
 /// The owner checks the requester and the lease, then drops one empty pair.
 /// </summary>
 void ReceiveRemove(long sender,long player) { if(!View || !View.IsValid() || !View.IsOwner() || !Usable || !Sender(sender,player,out _) || !EnsureContainer()) return;Load(); if(blocked||Locked||Container.IsInUse())return; Drop(false); }
 void ReceiveEquip(long sender,string id,string text) => PackTransfers.Receive(this,sender,id,text);
 void ReceiveEquipResult(long sender,string id,bool accepted) => PackTransfers.Reply(this,sender,id,accepted);
 internal bool Apply(ItemDrop.ItemData bag)
 {
  // Adding requires ownership, a saddled tamed mount of an allowed type, room under the pair
  // limit, and no lease or open container.
  if (!View.IsOwner() || !Animal || Animal.IsDead() || !Animal.IsTamed() || !Saddled
      || !MountRegistry.Allowed(Utils.GetPrefabName(gameObject))
      || PairCount >= Capacity.pairs || PairCount < 0 || MountPacks.Foreign(Animal) || Locked || (Container && Container.IsInUse())) return false;
 // A bag carrying cargo restores it; otherwise the new pair starts as an empty capacity-sized
 // grid.
 Inventory one=bag.m_customData.TryGetValue("zf_pack_cargo_v1",out string payload)?MountPackCodec.Unpack(payload):new("$zf_mount_packs",null,Capacity.columns,Capacity.Rows);
 // The stored bag item is stripped of its cargo and weight data.
 ItemDrop.ItemData clean=bag.Clone();clean.m_customData.Remove("zf_pack_cargo_v1");clean.m_customData.Remove("zf_pack_weight_v1");
 ZDO z=View.GetZDO();int oldPairs=PairCount;
 // The existing first pair and the new pair are combined, then resliced below, so both pairs share
 // one grid.
 Inventory existing=oldPairs==0?MountPackCodec.Combine(one,null,null):MountPackCodec.Combine(MountPackCodec.Read(z.GetByteArray(Data,null),z.GetInt(Width,0),z.GetInt(Height,0),null,1),one,null);
 int newPairs=oldPairs+1;Inventory first=MountPackCodec.Slice(existing,0,newPairs),second=newPairs==2?MountPackCodec.Slice(existing,1,newPairs):null;
 byte[] firstData=MountPackCodec.Save(first),secondData=second==null?null:MountPackCodec.Save(second);string item=MountPackCodec.Unit(clean);
 // The new bag is stored under the slot index equal to the old pair count, 0 or 1.
 z.Set(Width,first.GetWidth());z.Set(Height,first.GetHeight());z.Set(Weight,first.GetTotalWeight());z.Set(Data,firstData);z.Set(DataKey(1),secondData??Array.Empty<byte>());z.Set(WeightKey(1),second?.GetTotalWeight()??0f);z.Set(BagKey(oldPairs),item);z.Set(Count,newPairs);z.Set(Have,true);
 // Dropping the container and lease makes the next Update rebuild everything from the new bytes.
 DisposeContainer();loaded=null;loadedSecond=null;blocked=false;z.Set(Lease,0L);z.Set(Until,0L);z.Set(ReaderToken,"");return true;
 }
 internal bool Drop(bool death)
 {
  if (!View || !View.IsValid() || !View.IsOwner() || !Equipped) return false;int pairs=PairCount;
  if (pairs is < 1 or > 2) { Fault("Invalid pair count; original data preserved"); return false; }
  // A normal removal drops only an empty pair, searching from the last pair, and drops only the
  // first empty one found.
  if (!death)
  {
   if (Locked || (Container && Container.IsInUse())) return false; if (!EnsureContainer()) return false;
   MountPacks.Close(this);MountPacks.InUseField(Container)=false;Load();if(blocked)return false;
   for(int pair=pairs-1;pair>=0;pair--) if(MountPackCodec.Slice(Inventory,pair,pairs).NrOfItems()==0) return DropOne(pair,false,"");
   return false;
  }
  // On death, every pair is journaled, then dropped with its contents. The result is false if any
  // pair fails.
  MountPacks.Close(this);if(Container)MountPacks.InUseField(Container)=false;string[] backups=Enumerable.Range(0,pairs).Select(pair=>MountPackRecovery.Record(this,pair)).ToArray();bool complete=true;
  for(int pair=pairs-1;pair>=0;pair--) if(!DropOne(pair,true,backups[pair])) complete=false;return complete;
 }
 bool DropOne(int pair,bool death,string backup)
 {
  // On death, an unreadable bag string is replaced with a fresh item from a prefab, and the
  // unreadable string is kept in the item's custom data.
  try { ZDO z=View.GetZDO();ItemDrop.ItemData item;try{item=MountPackCodec.ReadUnit(z.GetString(BagKey(pair),""));}
   catch(Exception) when(death){GameObject prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab("Ellavex_MountSaddlebags"):null;item=prefab&&prefab.GetComponent<ItemDrop>()?prefab.GetComponent<ItemDrop>().m_itemData.Clone():throw new InvalidOperationException("Recovery item unavailable; see recovery journal");item.m_dropPrefab=prefab;item.m_customData["zf_pack_original_unit_v1"]=z.GetString(BagKey(pair),"");}
   // On death, the raw pair bytes, the grid and a round-trip weight string travel inside the
   // dropped item.
   if(death){item.m_customData["zf_pack_cargo_v1"]=MountPackCodec.PackRaw(z.GetByteArray(DataKey(pair),null)??Array.Empty<byte>(),z.GetInt(Width,0),z.GetInt(Height,0));item.m_customData["zf_pack_weight_v1"]=z.GetFloat(WeightKey(pair),0).ToString("R",System.Globalization.CultureInfo.InvariantCulture);}
   ItemDrop dropped=ItemDrop.DropItem(item,1,transform.position+Vector3.up*.75f,Quaternion.identity);
   if(!dropped||!dropped.GetComponent<ZNetView>()||!dropped.GetComponent<ZNetView>().IsValid()){Fault("Recovery item creation failed; journal="+backup);return false;}
   // The journal entry is marked delivered with the dropped item's ZDO id.
   if(death)MountPackRecovery.Delivered(backup,dropped.GetComponent<ZNetView>().GetZDO().m_uid.ToString());
   int remaining=PairCount-1;
   // If pair 0 leaves while pair 1 remains, pair 1 moves into pair-0 keys. The death loop drops
   // pair 1 first, so this shift happens only on normal removal.
   if(remaining==1&&pair==0){z.Set(Data,z.GetByteArray(DataKey(1),null));z.Set(Bag,z.GetString(BagKey(1),""));z.Set(Weight,z.GetFloat(WeightKey(1),0));}
   else if(remaining==0){z.Set(Data,Array.Empty<byte>());z.Set(Bag,"");z.Set(Weight,0f);}
   // Pair-1 keys are always cleared, and the lease is reset.
   z.Set(DataKey(1),Array.Empty<byte>());z.Set(BagKey(1),"");z.Set(WeightKey(1),0f);z.Set(Count,remaining);z.Set(Have,remaining>0);z.Set(Lease,0L);z.Set(Until,0L);z.Set(ReaderToken,"");DisposeContainer();return true;
  } catch (Exception error) { Fault("Recovery failed: "+error.Message);return false; }
 }
 internal bool BlocksSaddleRemoval()
 {
  if (!Equipped) return false; if (!EnsureContainer()) return true;
  // Blocks removal while the packs cannot be built, are blocked, locked, open or non-empty.
  Load(); return blocked||Locked||Container.IsInUse()||Inventory.NrOfItems()>0;
 }
 internal void Fault(string reason, bool block = true)
 {
  // With block false, access stays open and the call is only logged. Logs are rate-limited to one
  // per 60 s.
  if (block) blocked = true; if (Time.realtimeSinceStartup < nextError) return; nextError = Time.realtimeSinceStartup + 60;
  Plugin.Error("SADDLEBAG state preserved, " + (block ? "access blocked" : "operation refused") + ": creature=" + (Animal ? Animal.name : name) + " ZDO=" + (View && View.IsValid() ? View.GetZDO().m_uid.ToString() : "unavailable") + " reason=" + reason);
 }
 void DisposeContainer()
 {
  // A container owned by another storage is only forgotten, not destroyed.
  if (Container && !ReferenceEquals(Container.Storage,this)) { Container = null; loaded = null; return; }
  MountPacks.Close(this);SetInUse(false);visual?.Clear();if (Container) { Inventory inventory=Container.GetInventory();if(inventory!=null)inventory.m_onChanged-=Changed;Container.gameObject.SetActive(false);Destroy(Container.gameObject); }
  Container = null; loaded = null;
 }
 internal void Release()
 {
  // releasing stops re-entry and repeated calls from OnDisable followed by OnDestroy.
  if (releasing) return; releasing=true; CancelOpen(requestedGui); MountPacks.Close(this); DisposeContainer();
  // RPCs are unregistered only from a view on this same object.
  if (View && ReferenceEquals(View.gameObject,gameObject)) foreach(string id in new[]{EquipRpc,EquipResult,OpenRpc,OpenResult,RemoveRpc}) View.Unregister(id);
  MountPacks.Active.Remove(this); View = null; Animal = null; waitingOpen=0;openRequested=0;openToken="";requestedGui=null;cancelledToken="";cancelledUntil=0;nextVisual=0;nextLoad=0;loadedSecond=null;failedData=null;failedSecond=null;
 }
 /// <summary>
 /// Disabling also unbinds, so Initialize must run again before reuse.
 /// </summary>
 void OnDisable() { Release(); }
 void OnDestroy() { Release(); }
}
