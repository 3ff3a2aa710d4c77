/*
 * Runs two self-contained diagnostics against real game objects and state. Release038Diagnostics
 * builds a temporary scene from real prefabs: a player, a Lox and a Bjorn. Using reflection, it
 * seats the player on each mount's saddle and then drives panel edits, animation sampling,
 * rider-safety checks, network receives and disabling conditions. After each step it asserts that
 * the rider sits on the calibrated seat, or that the rider is left untouched. Every assertion goes
 * through ZP, which counts passes and throws on the first failure, so a run logs either one pass
 * total or one error. Release039Diagnostics removes the Bjorn rule from the shared mount table,
 * checks the geometry inspection and launch gating, then restores the table and verifies it entry
 * by entry.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using HarmonyLib; using Jotunn.Managers;
using UnityEngine;
namespace RenteNo {
static class Release038Diagnostics {
 /// <summary>
 /// Collects every instantiated object and created ZDO so the finally block can destroy or reset
 /// them even when a check throws partway through a species.
 /// </summary>
 sealed class fixture{public int checks;public Transform root;public List<GameObject> objects=new List<GameObject>();public List<ZDO> records=new List<ZDO>();}
 internal static void Inspect(Transform root){
  var f=new fixture{root=root};
  // Every global that the run overwrites is captured here, and the finally block puts each one
  // back whatever the outcome.
  var wasReady=Plugin.ConfigReady;var wasEnding=PlacementLifecycle.Ending;var oldServer=PresetLibrary.Server;var old=Player.m_localPlayer;var hadLocal=Player.m_localPlayerExists;
  int edits=0,frames=0;
  // Both ZNet fields are private, so they are read and written through reflection. They are
  // pointed at the live ZDO manager and at the fixture player's ZDO so that ownership and
  // local-player lookups resolve to the fixture.
  ZNet net=ZNet.instance;var zdoField=AccessTools.Field(typeof(ZNet),"m_zdoMan");var idField=AccessTools.Field(typeof(ZNet),"m_characterID");
  object oldZdo=zdoField.GetValue(net),oldId=idField.GetValue(net);
  try{
   Plugin.ConfigReady=true;PlacementLifecycle.Ending=false;PresetLibrary.Server=new PresetCatalog();
   zdoField.SetValue(net,ZDOMan.instance);
   var playerGo=P(f,"Player");var playerView=N(playerGo,f);var player=playerGo.GetComponent<Player>();
   // The Rigidbody is written straight into the private field, as N does for m_nview, so the
   // player does not depend on its own initialization having filled it.
   AccessTools.Field(typeof(Character),"m_body").SetValue(player,playerGo.GetComponent<Rigidbody>());
   Player.m_localPlayer=player;Player.m_localPlayerExists=true;idField.SetValue(net,playerView.GetZDO().m_uid);
   var attached=AccessTools.Field(typeof(Player),"m_attached");var attachPoint=AccessTools.Field(typeof(Player),"m_attachPoint");var doodad=AccessTools.Field(typeof(Player),"m_doodadController");var haveUser=AccessTools.Field(typeof(Sadle),"m_haveValidUser");var updateAttach=AccessTools.Method(typeof(Player),"UpdateAttach");
   // The panel object is made inactive before AddComponent, so Unity does not call MountPanel's
   // Awake; its private fields are set by reflection instead.
   var panelObject=new GameObject("ZF_038_F9_fixture");panelObject.SetActive(false);panelObject.transform.SetParent(f.root,false);f.objects.Add(panelObject);
   var panel=panelObject.AddComponent<MountPanel>();var draftField=AccessTools.Field(typeof(MountPanel),"draft");var preview=AccessTools.Method(typeof(MountPanel),"Preview");var setValue=AccessTools.Method(typeof(MountPanel),"SetValue");
   // Mirrors a UI edit: the draft is replaced, then the panel's private Preview runs against it.
   void Preview(PlacementPreset value){draftField.SetValue(panel,value);preview.Invoke(panel,new object[0]);}
   foreach(string t in new[]{"Lox","Bjorn"}){
    string s=t;
    var tameGo=P(f,s);var tame=C<Tameable>(tameGo);var tameView=N(tameGo,f);var ch=tameGo.GetComponent<Character>();
    // Bjorn receives a clone of a Lox saddle, taken from an extra tracked Lox instance, placed
    // under its Visual child. A mount point one unit up is wired into the saddle and into the
    // Providers.Mountable component, which is added if it is absent.
    if(s=="Bjorn"){var seat=UnityEngine.Object.Instantiate(P(f,"Lox").GetComponent<Tameable>().m_saddle.gameObject,tameGo.transform.Find("Visual"),false);tame.m_saddle=seat.GetComponent<Sadle>();var mountPoint=new GameObject("FixtureMountPoint").transform;mountPoint.SetParent(tameGo.transform.Find("Visual"),false);mountPoint.localPosition=Vector3.up;tame.m_saddle.m_attachPoint=mountPoint;var m=tameGo.GetComponent(Providers.Mountable)??tameGo.AddComponent(Providers.Mountable);AccessTools.Field(Providers.Mountable,"mountPoint").SetValue(m,mountPoint.gameObject);AccessTools.Field(Providers.Mountable,"saddle").SetValue(m,seat);}
    // Wiring the saddle's private fields and writing the local session as the tame ZDO's user
    // makes native occupancy checks treat the fixture player as the rider.
    var sd=tame.m_saddle;AccessTools.Field(typeof(Sadle),"m_character").SetValue(sd,ch);AccessTools.Field(typeof(Sadle),"m_nview").SetValue(sd,tameView);AccessTools.Field(typeof(Sadle),"m_tambable").SetValue(sd,tame);haveUser.SetValue(sd,true);tameView.GetZDO().Set(ZDOVars.s_user,ZDOMan.GetSessionID());
    doodad.SetValue(player,sd);attached.SetValue(player,true);
    // A null binding aborts the whole run through the catch block, not just this species.
    var p=MountPlacement.Bind(ch)??throw new InvalidOperationException(s+" missing placement");
    ZP(p.Ready(),s+" real placement rig",f);
    // The seat's parent and local transform are recorded before any edit so that Release can be
    // checked against them at the end.
    attachPoint.SetValue(player,p.Seat);var old0=p.Seat.parent;var oldSeat=p.Seat.localPosition;var oldRot=p.Seat.localRotation;var oldScale=p.Seat.localScale;
    ZP(player.GetAttachPoint()==p.Seat,s+" native attachment uses the calibrated seat",f);
    AccessTools.Field(typeof(MountPanel),"selected").SetValue(panel,p);AccessTools.Field(typeof(MountPanel),"style").SetValue(panel,p.Style);
    // UpdateAttach is invoked once so the player starts on the seat before any field edit.
    var native=p.CaptureNative();native.Enabled=true;updateAttach.Invoke(player,new object[0]);
    foreach(string key in new[]{"seat.pos.x","seat.pos.y","seat.pos.z","seat.rot.x","seat.rot.y","seat.rot.z"}){
     // The axis comes from the key's last letter, so "seat.rot.y" gives 1. The draft is reset to
     // the captured native preset on each pass.
     int i=key.EndsWith("x")?0:key.EndsWith("y")?1:2;draftField.SetValue(panel,native);
     // Position keys are offset by a quarter unit and rotation keys by 11 degrees. For example, a
     // native seat x of 0.6 becomes 0.85.
     float v=key.StartsWith("seat.pos")?native.Seat[i]+.25f:native.SeatRotation[i]+11f;
     ZP((bool)setValue.Invoke(panel,new object[]{key,v}),s+" F9 field accepts "+key,f);
     Preview(native);edits++;
     // These errors are only logged. Post enforces tolerances of 0.0001 units and 0.03 degrees.
     float pos=Vector3.Distance(player.transform.position,p.Seat.position),rot=Quaternion.Angle(player.transform.rotation,p.Seat.rotation);
     Plugin.Info($"RIDER038 F9 {s} field={key} preview={MountPlacement.Previews.ContainsKey(p.GetInstanceID())} immediatePositionError={pos:G9} immediateRotationError={rot:G9}");
     Post(key,f,player,p,s);
    }
    var anim=p.Visual.GetComponentInChildren<Animator>(true);
    // Each distinct clip is sampled at four fractions of its length. A 2 s clip is posed at 0,
    // 0.34, 0.86 and 1.7 s. After Apply, the seat must equal the bone position plus native.Seat
    // scaled and rotated by Visual.
    foreach(var clip in anim.runtimeAnimatorController.animationClips.Distinct()){
     foreach(float ratio in new[]{0f,.17f,.43f,.85f}){clip.SampleAnimation(anim.gameObject,clip.length*ratio);p.Apply();frames++;
      ZP(Vector3.Distance(p.Seat.position,p.Bone.position+p.Visual.TransformVector(native.Seat))<.0001f,s+" animated placement "+clip.name,f);
      Post(clip.name+"@"+ratio,f,player,p,s);}
    }
    // Saddle-relative access driven from the real model/pose. The old root-distance
    // guard must fail while mount access succeeds.
    var access=native.Copy();access.Seat=p.Visual.InverseTransformVector(ch.transform.position+Vector3.up*(sd.m_maxUseRange+1f)-p.Bone.position);access.Position=access.Seat-p.Visual.InverseTransformVector(Vector3.up*.5f);
    // By construction this distance equals maxUseRange+1, so the comparison against
    // maxUseRange-0.25 is false.
    bool legacyRoot=Vector3.Distance(ch.transform.position,p.Bone.position+p.Visual.TransformVector(access.Seat))<sd.m_maxUseRange-.25f;
    ZP(!legacyRoot,s+" pre-fix root-distance control rejects this valid saddle-relative placement",f);
    ZP(p.RiderSafe(access),s+" corrected guard accepts close saddle and rider",f);Preview(access);Post("saddle-relative access",f,player,p,s);
    // The player's ZDO position is synced to its transform so that the occupancy check sees where
    // the preview put the rider.
    playerView.GetZDO().SetPosition(player.transform.position);
    ZP(MountInteractions.Occupied(sd),s+" actual native owner occupancy accepts the corrected distance",f);
    Plugin.Info($"RIDER038 ACCESS {s} legacyRootSafe={legacyRoot} fixedSafe={p.RiderSafe(access)} nativeOccupied={sd.HaveValidUser()} rootDistance={Vector3.Distance(ch.transform.position,player.transform.position):G9} saddleDistance={Vector3.Distance(sd.transform.position,player.transform.position):G9} maxUseRange={sd.m_maxUseRange:G9}");
    var rider=tameGo.GetComponent<RiderPlacement>();var receive=AccessTools.Method(typeof(RiderPlacement),"Receive");var json=PresetJson.ToJson(PresetLibrary.Record(s,access,"038 native access"),false);
    // Receive takes the sender session, a sequence number and the preset JSON. The stored ZDO
    // string must then match the sent JSON exactly.
    receive.Invoke(rider,new object[]{ ZDOMan.GetSessionID(),1,json });
    ZP(tameView.GetZDO().GetString("zf_rider_preset_v2","")==json,s+" owner receiver accepts safe authorized rider data",f);
    // With the local preview removed, Apply must keep the rider on the seat using only the
    // networked preset.
    MountPlacement.Previews.Remove(p.GetInstanceID());p.Apply();Post("network lease",f,player,p,s);
    // The seat is pushed sideways by maxUseRange+1 from the preset position, which RiderSafe must
    // refuse. Preview must then neither register an entry nor move the seat.
    var unsafeEdit=access.Copy();unsafeEdit.Seat=unsafeEdit.Position+p.Visual.InverseTransformVector(Vector3.right*(sd.m_maxUseRange+1f));
    ZP(!p.RiderSafe(unsafeEdit),s+" unsafe seat remains rejected",f);Vector3 beforeUnsafe=p.Seat.position;Preview(unsafeEdit);
    ZP(!MountPlacement.Previews.ContainsKey(p.GetInstanceID())&&Vector3.Distance(beforeUnsafe,p.Seat.position)<.0001f,s+" unsafe mounted UI edit preserves placement",f);
    // Sequence 2 carries the unsafe preset, and the stored string must still be the JSON accepted
    // at sequence 1.
    receive.Invoke(rider,new object[]{ZDOMan.GetSessionID(),2,PresetJson.ToJson(PresetLibrary.Record(s,unsafeEdit,"038 unsafe"),false)});
    ZP(tameView.GetZDO().GetString("zf_rider_preset_v2","")==json,s+" unsafe network edit preserves the accepted lease",f);
    receive.Invoke(rider,new object[]{ZDOMan.GetSessionID()+1,3,json});
    // The receiver is released and rebound before the disabling cases below.
    ZP(tameView.GetZDO().GetString("zf_rider_preset_v2","")==json,s+" wrong sender remains rejected",f);rider.Release();RiderPlacement.Bind(p);
    // ZV teleports the player to this point, so any repositioning by Apply shows up as a
    // difference.
    var marker=new Vector3(31,62,-49);
    // Control losing is checked before detaching, exercising owner authorization.
    doodad.SetValue(player,null);haveUser.SetValue(sd,false);ZV("not controlling this saddle",f,player,p,s,marker,native);
    // Each case below disables one precondition, runs ZV, and restores that precondition before
    // the next case.
    doodad.SetValue(player,sd);attached.SetValue(player,false);ZV("dismounted",f,player,p,s,marker,native);attached.SetValue(player,true);
    attachPoint.SetValue(player,null);ZV("missing native attach point",f,player,p,s,marker,native);attachPoint.SetValue(player,p.Seat);
    playerView.GetZDO().SetOwner(ZDOMan.GetSessionID()+1);ZV("nonowner player",f,player,p,s,marker,native);playerView.GetZDO().SetOwner(ZDOMan.GetSessionID());
    // Nulling the view's ZDO simulates a missing network object. The saved ZDO is put back
    // immediately afterwards.
    var savedZdo=playerView.GetZDO();AccessTools.Field(typeof(ZNetView),"m_zdo").SetValue(playerView,null);ZV("unavailable player network",f,player,p,s,marker,native);AccessTools.Field(typeof(ZNetView),"m_zdo").SetValue(playerView,savedZdo);
    Player.m_localPlayer=null;ZV("missing local player",f,player,p,s,marker,native);Player.m_localPlayer=player;
    // Restores the valid-user flag, then requires a fresh native capture to place the rider
    // exactly.
    haveUser.SetValue(sd,true);Preview(p.CaptureNative());Post("customization disabled",f,player,p,s);
    // Release must drop the seat reference and return the saddle attach point to the parent
    // recorded before edits.
    p.Release();ZP(p.Seat==null&&tame.m_saddle.m_attachPoint.parent==old0,s+" release restores original seat identity and parent",f);
    var seatAfter=tame.m_saddle.m_attachPoint;ZP(Vector3.Distance(seatAfter.localPosition,oldSeat)<.0001f&&Quaternion.Angle(seatAfter.localRotation,oldRot)<.03f&&seatAfter.localScale==oldScale,s+" original seat transforms restored",f);
    // Detaches the player so the next species starts with no saddle, attachment or attach point.
    doodad.SetValue(player,null);attached.SetValue(player,false);attachPoint.SetValue(player,null);
   }
   // Reached only if every ZP passed for both species, since any failure throws into the catch.
   Plugin.Info($"ISOLATED 038 {f.checks} native mounted-preview checks passed; F9AxisEdits={edits} animatedPoses={frames}. Real rigs/clips, F9 field/preview methods, native attachment and occupancy; inactive Awake/mounted/peer state simulated. No loaded-world visual or two-client validation.");
  }
  catch(Exception e){Plugin.Error("ISOLATED 038 FAILED "+e);}
  finally{
   // The Unity null test skips objects already destroyed. Any bound placement is released before
   // its object is destroyed.
   foreach(var go in f.objects){if(go){var row=go.GetComponent<MountPlacement>();if(row)row.Release();UnityEngine.Object.DestroyImmediate(go);}}
   // Each created ZDO is reset, then the private ZNet fields regain the values saved before the
   // run.
   foreach(var row in f.records)row.Reset();zdoField.SetValue(net,oldZdo);idField.SetValue(net,oldId);
   Player.m_localPlayer=old;Player.m_localPlayerExists=hadLocal;PresetLibrary.Server=oldServer;Plugin.ConfigReady=wasReady;PlacementLifecycle.Ending=wasEnding;
  }
 }
 /// <summary>
 /// Counts a passed check, or throws with the label so that the run stops at the first failing
 /// condition.
 /// </summary>
 static void ZP(bool value,string label,fixture a){if(!value)throw new InvalidOperationException(label);a.checks++;}
 /// <summary>
 /// Returns the existing component or adds one, so repeated calls never stack duplicates.
 /// </summary>
 internal static T C<T>(GameObject go) where T:Component=>go.GetComponent<T>()?go.GetComponent<T>():go.AddComponent<T>();
 /// <summary>
 /// The clone is renamed to the species name so that N hashes the prefab name rather than the clone
 /// name.
 /// </summary>
 static GameObject P(fixture a,string species){var prefab=PrefabManager.Instance.GetPrefab(species);var go=UnityEngine.Object.Instantiate(prefab,a.root,false);go.name=species;a.objects.Add(go);return go;}
 /// <summary>
 /// Creates a ZDO at the object's position, owned by the local session and marked tamed with 500
 /// health. The view and any Character, Tameable or BaseAI components are then bound to it.
 /// </summary>
 static ZNetView N(GameObject go,fixture a){var view=C<ZNetView>(go);var hash=go.name.GetStableHashCode();var z=ZDOMan.instance.CreateNewZDO(go.transform.position,hash);a.records.Add(z);z.SetPrefab(hash);z.SetOwner(ZDOMan.GetSessionID());z.Set(ZDOVars.s_health,500f);z.Set(ZDOVars.s_tamed,true);
  AccessTools.Field(typeof(ZNetView),"m_zdo").SetValue(view,z);foreach(var t in new[]{typeof(Character),typeof(Tameable),typeof(BaseAI)}){var c=go.GetComponent(t);if(c)AccessTools.Field(t,"m_nview").SetValue(c,view);}AccessTools.Field(typeof(Character),"m_tamed").SetValue(go.GetComponent<Character>(),true);return view;}
 /// <summary>
 /// Requires the rider to match the seat within 0.0001 units and 0.03 degrees.
 /// </summary>
 static void Post(string label,fixture f,Player p,MountPlacement placement,string species){ZP(Vector3.Distance(p.transform.position,placement.Seat.position)<.0001f,species+" immediate native rider position "+label,f);
  ZP(Quaternion.Angle(p.transform.rotation,placement.Seat.rotation)<.03f,species+" immediate native rider rotation "+label,f);}
 /// <summary>
 /// The preview is forced into place before Apply, so only the disabled condition can stop Apply
 /// from moving the player.
 /// </summary>
 static void ZV(string label,fixture f,Player p,MountPlacement placement,string species,Vector3 marker,PlacementPreset editable){p.transform.position=marker;MountPlacement.Previews[placement.GetInstanceID()]=editable;placement.Apply();
  ZP(p.transform.position==marker,species+" unrelated player untouched "+label,f);}
}

static class Release039Diagnostics {
 sealed class fixture{public int checks;}
 internal static void Inspect(){
  // Runs only when isolated diagnostics are enabled, because it mutates the live mount table.
  if(!Diagnostics.IsolatedEnabled)return;
  RuleTable<MountRule> rules=MountUpSetup.customMounts;
  // A shallow copy, so the restore step can compare each entry by reference.
  var original=new Dictionary<string,MountRule>(rules);int missingErrors=0,missingSkips=0;
  var a=new fixture();
  try{
   rules.Remove("Bjorn");
   bool oldThrows=false;
   // Reading a removed key through the indexer must raise KeyNotFoundException.
   try{_=rules["Bjorn"];}catch(KeyNotFoundException){oldThrows=true;}
   ZP(oldThrows,"Exact pre-fix Bjorn dictionary access reproduces the server exception",a);
   (missingSkips,missingErrors)=GeometryDiagnostics.Inspect();
   // With Bjorn absent, the geometry inspection must report exactly one skip and no errors.
   ZP(missingErrors==0&&missingSkips==1,"Unavailable Bjorn inspection is skipped once without an error",a);
   ZP(!rules.ContainsKey("Bjorn"),"Diagnostic does not fabricate a mount configuration",a);
   // A server executable with only -batchmode is refused. A client executable with the opt-in flag
   // is allowed. A true final argument refuses even with the flag.
   ZP(!DiagnosticLaunch.Allowed(true,new[]{"valheim_server","-batchmode"},false),"Ordinary dedicated startup cannot run isolated inspections",a);
   ZP(DiagnosticLaunch.Allowed(true,new[]{"valheim","-batchmode","-zf-clock-regression"},false),"Explicit batch menu fixture is allowed",a);
   ZP(!DiagnosticLaunch.Allowed(true,new[]{"valheim_server","-batchmode","-zf-clock-regression"},true),"A network world prevents inspection even with the opt-in flag",a);
  }catch(Exception e){Plugin.Error("ISOLATED 039 FAILED "+e);}
  finally{
   // Clears and re-adds every saved entry, whether or not a check threw.
   rules.Clear();foreach(var row in original)rules.Add(row.Key,row.Value);
  }
  bool restored=rules.Count==original.Count;
  // Restoration requires the same count and the identical object for every key.
  foreach(var row in original)restored&=rules.TryGetValue(row.Key,out var value)&&object.ReferenceEquals(value,row.Value);
  if(!restored){Plugin.Error("ISOLATED 039 FAILED original mount dictionary not restored");return;}
  // Exactly six passed checks means every check above ran. The logged total adds one for the
  // restore verification.
  if(a.checks==6)Plugin.Info($"ISOLATED 039 {a.checks+1} diagnostic-startup checks passed; beforeFixKeyNotFound=True missingBjornErrors={missingErrors} missingBjornSkips={missingSkips} originalDictionaryRestored=True. Exact old indexer control and real isolated geometry path; dedicated launch flags simulated, no real dedicated-server deployment.");
 }
 /// <summary>
 /// Same contract as the 038 helper, but counting into this class's own fixture.
 /// </summary>
 static void ZP(bool value,string label,fixture a){if(!value)throw new InvalidOperationException(label);a.checks++;}
}
}
