/*
 * Runs a self-checking regression over native creature prefabs and fixture actors supplied by the
 * caller, without loading or saving a world. Inspect first snapshots the mount dictionary, the
 * registry's private statics, the scene prefab list and several config values. It then forces
 * permissive settings, generates mount declarations, binds and positions carriers, exercises sex
 * traits, despawn guards and attack lookup, and restores everything in a finally block. Each
 * passing assertion increments a shared counter, and the first failure aborts the run with an
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo
{
    // Tests native prefabs and fixture actors without loading or saving a world.
    internal static class Editor046NativeRegression
    {
        /// <summary>
        /// Reset at the start of each Inspect run and incremented only by Check, so the returned
        /// value is the number of assertions that passed.
        /// </summary>
        static int checks;
        /// <summary>
        /// The actor delegate produces a Character for a prefab name. The return value is the pass
        /// count; a failed check throws instead of returning.
        /// </summary>
        internal static int Inspect(System.Func<string, Character> actor, ZNetScene scene) {
        // A shallow copy of the mount declarations, used by the finally block to rebuild the live
        // dictionary.
        checks=0; var custom=new System.Collections.Generic.Dictionary<string,MountUp.Mount>(Setup.customMounts);
        // The private static records field is read reflectively so its exact object can be written
        // back after Build replaces it.
        var records=MountRegistry.Snapshot; var recordsField=AccessTools.Field(typeof(MountRegistry),"records"); object original=recordsField.GetValue(null);
        var prefabs=scene.m_prefabs.ToArray(); var allow=MountRegistry.Allow.Value; var species=AnimalSexState.SpeciesOverrides.Value; var postures=AutomaticSaddles.Postures.Value; bool enabled=AutomaticSaddles.Enabled.Value; var allowed=AdministrativeTaming.Allowed.Value; var forbidden=AdministrativeTaming.Forbidden.Value;
        // Holds the registry's private identity and fingerprint statics, which are written back in
        // the finally block.
        var snapshot=new System.Collections.Generic.Dictionary<string,object>();
        foreach(var field in new[]{"identity","fingerprint"}) snapshot[field]=AccessTools.Field(typeof(MountRegistry),field).GetValue(null);
        try{
            // Enables generation, sets the posture setting to an empty JSON object and admits
            // every creature, so the checks below do not depend on the user's settings.
            AutomaticSaddles.Enabled.Value=true; AutomaticSaddles.Postures.Value="{}"; AdministrativeTaming.Allowed.Value="*"; AdministrativeTaming.Forbidden.Value="";
            MountRegistry.Allow.Value="Troll,Hatchling,GoblinBrute,Lox";
            // Each name is removed from the declarations first, so Declare has to generate a fresh
            // entry rather than reuse an existing one.
            foreach(var name in new[]{"Troll","Hatchling","GoblinBrute"}){
                Setup.customMounts.Remove(name); var prefab=PrefabManager.Instance.GetPrefab(name);
                Check(AutomaticSaddles.Declare(prefab),name+" obtains a missing declaration from the real native rig");
                var mount=Setup.customMounts[name]; Check(prefab.transform.Find("Visual").Find(mount.mountPath)!=null,name+" generated spinal path exists");
                // Hatchling is expected to be horizontal (Upright false), and the other two are
                // expected to be upright bipeds.
                Check(AutomaticSaddles.Upright(name)==(name!="Hatchling"),name+" posture matches biped or horizontal body");
                Check(mount.customSaddle==(name=="Hatchling"?"Ellavex_BjornSaddle":"Ellavex_BackCarrier"),name+" requests the matching craftable equipment");
                ((System.Collections.Generic.Dictionary<int,GameObject>)AccessTools.Field(typeof(ZNetScene),"m_namedPrefabs").GetValue(scene))[name.GetStableHashCode()]=prefab;
            }
            // Lox already carries a native saddle, so Declare must return false and leave that
            // saddle reference unchanged.
            var lox=PrefabManager.Instance.GetPrefab("Lox"); var nativeSaddle=lox.GetComponent<Tameable>().m_saddle;
            // Added only if absent; the original list is restored at the end regardless.
            if(!scene.m_prefabs.Contains(lox))scene.m_prefabs.Add(lox);
            Check(!AutomaticSaddles.Declare(lox)&&lox.GetComponent<Tameable>().m_saddle==nativeSaddle,"native Lox saddle remains intact");
            var oldTroll=Setup.customMounts["Troll"];
            // Swaps in a hand-written Troll entry so the test can show that a generated
            // declaration does not override it and the mount is not marked as supplied.
            Setup.customMounts["Troll"]=new MountUp.Mount{PrefabName="Troll",mountPath=oldTroll.mountPath,customSaddle="Ellavex_BjornSaddle"};
            Check(!AutomaticSaddles.Declare(PrefabManager.Instance.GetPrefab("Troll"))&&!AutomaticSaddles.IsSupplied("Troll"),"explicit administrator mount declaration wins over generated fallback");
            Setup.customMounts["Troll"]=oldTroll;
            // Build is private and invoked reflectively, so the registry is recomputed from the
            // declarations and allowlist set above.
            AccessTools.Method(typeof(MountRegistry),"Build").Invoke(null,Array.Empty<object>());
            Check(new[]{"Troll","Hatchling","GoblinBrute","Lox"}.All(MountRegistry.Allowed),"effective registry admits automatic and native mounts under the existing allowlist");
            AnimalSexState.SpeciesOverrides.Value="{\"Troll\":\"MaleFemale\"}";
            foreach(var name in new[]{"Troll","Hatchling","GoblinBrute"}){
                var animal=actor(name); var tame=animal.GetComponent<Tameable>();
                // Gives the actor the generated saddle item before binding, because Bind resolves
                // the saddle from this tamed creature.
                tame.m_saddleItem=PrefabManager.Instance.GetPrefab(AutomaticSaddles.Item(name)).GetComponent<ItemDrop>();
                var binding=MountPlacement.Bind(animal);
                Check(binding!=null&&binding.Ready(),name+" F9 binds the actual generated MUR saddle and seat");
                // These ZDO values mimic an equipped native-style saddle, which Apply reads to
                // place the model.
                var z=animal.GetComponent<ZNetView>().GetZDO(); z.Set(ZDOVars.s_haveSaddleHash,true); z.Set("zf_saddle_style_v1","native"); z.Set("zf_equipped_saddle_prefab_v1",AutomaticSaddles.Item(name)); binding.Apply();
                if(name!="Hatchling"){
                    // Hatchling is skipped here; only the upright carriers are made of meshes with
                    // the Carrier_ prefix.
                    var carriers=binding.Model.GetComponentsInChildren<MeshFilter>(true).Where(m=>m.name.StartsWith("Carrier_",StringComparison.Ordinal)).ToArray();
                    Check(carriers.Length>=4&&carriers.Length<=9&&carriers.All(m=>m.sharedMesh.vertexCount>0&&SaddleGeometry.Finite(m.sharedMesh.bounds.size)),name+" original carrier stays within the finite lit material batch budget");
                    // The box starts as a zero-size box at the first carrier's centre, so the
                    // world origin is not pulled into the bounds.
                    var bounds=new Bounds(carriers[0].transform.TransformPoint(carriers[0].sharedMesh.bounds.center),Vector3.zero);
                    // Each corner index encodes the sign of an axis in one bit: bit 0 for x, bit 1
                    // for y, bit 2 for z. For example, corner 5 (binary 101) gives (+x, -y, +z).
                    // All eight transformed corners are encapsulated.
                    foreach(var mesh in carriers){var local=mesh.sharedMesh.bounds;for(var corner=0;corner<8;corner++)
                        bounds.Encapsulate(mesh.transform.TransformPoint(local.center+Vector3.Scale(local.extents,new Vector3((corner&1)==0?-1:1,(corner&2)==0?-1:1,(corner&4)==0?-1:1))));}
                    Check(bounds.size.y>0.5f&&bounds.size.y<3.5f,name+" actual world-space carrier height is human sized after native bone reparenting");
                    // The shifted preset is stored under the binding's instance id, so the next
                    // Apply uses it as a preview.
                    var preset=binding.Capture(); var originalPosition=binding.Model.position; preset.Position+=new Vector3(0.1f,0.07f,-.1f); MountPlacement.Previews[binding.GetInstanceID()]=preset;
                    // The local offset passes through Visual.TransformVector, so the rig's scale
                    // and rotation apply before the position is compared within 0.001.
                    binding.Apply(); Check(Vector3.Distance(binding.Model.position,originalPosition+binding.Visual.TransformVector(new Vector3(.1f,.07f,-.1f)))<.001f,name+" carrier responds to actual F9 model offsets");
                    if(name=="Troll"){
                        // Baselines are taken before any sex identity is applied, so the later
                        // checks measure only the bonus.
                        var baseHealth=animal.GetMaxHealth(); var baseScale=animal.transform.localScale;
                        var options=new AdminCreatureOptions{name="Trolette",sex="Female"}; AdminSpawnIdentity.Apply(animal,options);
                        Check(z.GetString(ZDOVars.s_tamedName,"")=="Trolette"&&AnimalSexState.Read(animal)==AnimalSex.Female,"admin spawn identity writes chosen name and female sex");
                        Check(Mathf.Abs(tame.m_saddle.GetMaxStamina()-tame.m_saddle.m_maxStamina*1.1f)<.001f,"female Troll receives separate 10 percent mount stamina");
                        // Halving health tests that the ratio is preserved. With a base of 1000,
                        // health becomes 500; after the male bonus, max health is 1100 and health
                        // must be 550.
                        animal.SetHealth(baseHealth*.5f);
                        AdminSpawnIdentity.Apply(animal,new AdminCreatureOptions{sex="Male"});
                        Check(Mathf.Abs(animal.GetMaxHealth()-baseHealth*1.1f)<.01f&&Mathf.Abs(animal.GetHealth()/animal.GetMaxHealth()-.5f)<.001f,"male Troll receives 10 percent health without healing the existing pool");
                        var body=animal.GetComponent<SexBody>(); Check(body!=null&&Mathf.Abs(body.Factor-BearGenetics.MaleFactor.Value)<.001f,"male Troll uses the common separate linear size factor");
                        // Refreshing again must leave max health at exactly 1.1 times the base,
                        // not 1.21 times.
                        SexStats.Refresh(animal); body.Refresh(); Check(Mathf.Abs(animal.GetMaxHealth()-baseHealth*1.1f)<.01f,"repeated refresh never compounds the sex bonus");
                        AnimalSexState.SpeciesOverrides.Value="{\"Troll\":\"Hermaphrodite\"}";
                        body.Refresh(); SexStats.Refresh(animal); Check(body.Factor==1f&&Mathf.Abs(animal.GetMaxHealth()-baseHealth)<.01f&&tame.m_saddle.GetMaxStamina()==tame.m_saddle.m_maxStamina,"hermaphrodite Troll retains native size/health/stamina");
                        AnimalSexState.SpeciesOverrides.Value="{\"Troll\":\"Disabled\"}";
                        // With the rule set to Disabled, size returns to factor 1, but the Male
                        // value written earlier is still read back.
                        body.Refresh(); SexStats.Refresh(animal); Check(body.Factor==1f&&AnimalSexState.Read(animal)==AnimalSex.Male,"disabled sex rule retains recorded assignment without size bonus");
                        // Writes a PNG of the final carrier to the diagnostics folder for visual
                        // inspection.
                        CarrierPreview.Render(binding.Model,Path.Combine(PresetLibrary.Folder,"diagnostics","carrier048.png"));
                    }
                }
                // Each creature must accept its own generated item and reject the item meant for
                // the other posture.
                Check(AutomaticSaddles.Compatible(name,AutomaticSaddles.Item(name))&&!AutomaticSaddles.Compatible(name,name=="Hatchling"?"Ellavex_BackCarrier":"Ellavex_BjornSaddle"),name+" equipment validation enforces posture on both local and owner paths");
                // Releases the binding before the next name is processed.
                binding.Release();
            }
            // A separate Troll actor with its saddle flag cleared and no equipped prefab stands in
            // for a wild creature.
            var natural=actor("Troll"); var record=natural.GetComponent<ZNetView>().GetZDO();
            record.Set(ZDOVars.s_haveSaddleHash,false); record.Set("zf_equipped_saddle_prefab_v1",""); var prefabTroll=PrefabManager.Instance.GetPrefab("Troll");
            // ExpectFailure counts only an InvalidOperationException; any other exception escapes
            // and fails the whole run.
            ExpectFailure(()=>MountAdministration.ValidateDespawn("despawn","","Troll",natural.gameObject,prefabTroll,record),"ordinary despawn refuses a creature without a signed test marker independently of riding support");
            ExpectFailure(()=>MountAdministration.ValidateDespawn("despawnNatural","wrong","Troll",natural.gameObject,prefabTroll,record),"natural creature removal requires its exact selected identity");
            // The creature's ZDO uid as a string serves as the confirmation; passing means no
            // exception was thrown.
            MountAdministration.ValidateDespawn("despawnNatural",record.m_uid.ToString(),"Troll",natural.gameObject,prefabTroll,record); Check(true,"explicit natural-creature confirmation permits the guard path without deleting fixture objects");
            record.Set(ZDOVars.s_haveSaddleHash,true); ExpectFailure(()=>MountAdministration.ValidateDespawn("despawnNatural",record.m_uid.ToString(),"Troll",natural.gameObject,prefabTroll,record),"confirmed natural removal still protects real saddles");
            // The pack pair count is reset to 0 afterwards so later checks start clean.
            record.Set(ZDOVars.s_haveSaddleHash,false); record.Set("zf_mount_pack_pairs_v1",1); ExpectFailure(()=>MountAdministration.ValidateDespawn("despawnNatural",record.m_uid.ToString(),"Troll",natural.gameObject,prefabTroll,record),"confirmed natural removal still protects equipped cargo"); record.Set("zf_mount_pack_pairs_v1",0);
            var humanoid=(Humanoid)natural; var defaults=prefabTroll.GetComponent<Humanoid>();
            // Gathers default items, random weapons and random set items, treating null arrays as
            // empty, and adds a clone of each ItemDrop's data to the actor's inventory.
            foreach(var item in (defaults.m_defaultItems??Array.Empty<GameObject>()).Concat(defaults.m_randomWeapon??Array.Empty<GameObject>()).Concat((defaults.m_randomSets??Array.Empty<Humanoid.ItemSet>()).SelectMany(s=>s.m_items??Array.Empty<GameObject>())).Where(g=>g&&g.GetComponent<ItemDrop>())) humanoid.GetInventory().AddItem(item.GetComponent<ItemDrop>().m_itemData.Clone());
            // Requires at least one attack, and every attack must resolve to a non-empty key.
            Check(WizardActions.Attacks(humanoid).Count>0&&WizardActions.Attacks(humanoid).All(a=>WizardActions.Key(a).Length>0),"admin attack choices resolve actual native inventory attack animations");
            Plugin.Info($"EDITOR046 TARGETED PASS {checks} native inactive-fixture checks; automatic declarations, carrier geometry and offsets, spawn identity and sex traits, despawn guards and native attack catalog. No loaded-world riding/combat or real deletion tested.");
        } finally {
            // Generated state is reset first; the dictionary is then cleared and refilled from the
            // copy, which drops the Troll, Hatchling and GoblinBrute entries unless they existed
            // before.
            AutomaticSaddles.Reset(); Setup.customMounts.Clear();
            foreach(var pair in custom) Setup.customMounts[pair.Key]=pair.Value;
            MountRegistry.Allow.Value=allow; AutomaticSaddles.Enabled.Value=enabled; AutomaticSaddles.Postures.Value=postures; AnimalSexState.SpeciesOverrides.Value=species; AdministrativeTaming.Allowed.Value=allowed; AdministrativeTaming.Forbidden.Value=forbidden;
            // Both the public snapshot and the private field receive their captured objects,
            // undoing the Build call.
            MountRegistry.Snapshot=records; recordsField.SetValue(null,original);
            foreach(var pair in snapshot)AccessTools.Field(typeof(MountRegistry),pair.Key).SetValue(null,pair.Value);
            // The captured array replaces the live list, removing the Lox that may have been
            // added.
            scene.m_prefabs.Clear(); scene.m_prefabs.AddRange(prefabs);
        }
        // Reached only when every check passed.
        return checks; }
        /// <summary>
        /// Throws with the message on failure, so checks counts only assertions that passed.
        /// </summary>
        static void Check(bool okay,string message) { if(!okay)throw new InvalidOperationException(message); checks++; }
        /// <summary>
        /// Turns an expected InvalidOperationException into a passing check; if the action
        /// completes normally, the check fails.
        /// </summary>
        static void ExpectFailure(Action action,string message){ var failed=false; try{action();}catch(InvalidOperationException){failed=true;} Check(failed,message); }
    }
}
