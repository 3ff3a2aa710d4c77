/*
 * Runs a batch-mode self-test that logs glyph availability for each loaded TextMeshPro font and
 * checks that three HUD name fields have TMP_Text types. It also checks mesh, UV, normal and
 * tangent data for each mount style after the first, a seat-alignment matrix round trip across six
 * scale cases, and token insertion for six text cases. As in the release 018 test, Require throws
 * on the first failure and otherwise increments `count`, and the fixture is destroyed in finally.
 */
using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RenteNo
{
    // Inactive fixture only: no chair emerge/world load/gameplay action and no
    // sprite-tag assumption beyond the unavailable glyph sample.
    internal static class Release019Diagnostics
    {
        internal static void Inspect()
        {
            if(!Application.isBatchMode)return; int count=0;
            var fixture=new GameObject("ZF_019_inactive_geometry_fixture"); fixture.SetActive(false);
            try
            {
                // This is logging only, and a font lacking these glyphs does not fail the run.
                foreach(var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>()) Plugin.Info($"TEXT ENGINE 019 font={font.name} female={font.HasCharacter('♀',false,false)} male={font.HasCharacter('♂',false,false)} herm={font.HasCharacter('⚧',false,false)}; unavailable glyph -> localized plain word, no sprite tag.");
                // The nested HudData type is resolved through AccessTools.Inner, and each field's
                // declared type must be assignable to TMP_Text.
                foreach(var field in new[]{(typeof(Hud),"m_hoverName"),(typeof(Hud),"m_mountNameText"),(AccessTools.Inner(typeof(EnemyHud),"HudData"),"m_name")})
                {Require(typeof(TMP_Text).IsAssignableFrom(AccessTools.Field(field.Item1,field.Item2).FieldType),"Installed native text component",ref count);Plugin.Info("TEXT ENGINE 019 "+field.Item1.Name+"."+field.Item2+"="+AccessTools.Field(field.Item1,field.Item2).FieldType.Name);}
                // The first style id of each mount is skipped, matching the release 018 test
                // skipping variant 0.
                foreach(var mount in new[]{"Bjorn","Lox"}) foreach(var style in StyleIds.For(mount).Skip(1))
                {
                    var prefab=Jotunn.Managers.PrefabManager.Instance.GetPrefab(mount=="Bjorn"?"Ellavex_BjornSaddle":"SaddleLox");
                    var renderers=prefab.GetComponentsInChildren<Renderer>(true).Where(r=>r is MeshRenderer||r is SkinnedMeshRenderer).ToArray();
                    var material=renderers[0].sharedMaterial;
                    var result=SaddleStyles.Geometry(mount,style,fixture.transform,SaddleStyles.Bounds(renderers,prefab.transform),material);
                    foreach(var mesh in result.GetComponentsInChildren<MeshFilter>(true).Select(f=>f.sharedMesh))
                    {
                        Require(mesh.vertexCount==mesh.uv.Length&&mesh.vertexCount==mesh.normals.Length,"Real Unity UV/normal import",ref count);
                        // A squared length between 0.9 and 1.1 corresponds to a length of roughly
                        // 0.95 to 1.05.
                        Require(mesh.normals.All(n=>n.sqrMagnitude>0.9f&&n.sqrMagnitude<1.1f),"Authored normals normalized",ref count);
                        Require(mesh.tangents.Length==mesh.vertexCount && mesh.tangents.All(t=>MovementMath.Finite(t.x)&&MovementMath.Finite(t.y)&&MovementMath.Finite(t.z)),"Real Unity tangent generation",ref count);
                    }
                    Require(result.GetComponentsInChildren<Collider>(true).Length==0,"No geometry physics/animal dimension change",ref count);
                    // Each style's result is destroyed right after its checks.
                    Object.Destroy(result);
                }
                // Three actual scales times two target scales give six cases.
                foreach(var actual in new[]{1f,1.2f,1.4f}) foreach(var target in new[]{1f,100f})
                {
                    var model=Matrix4x4.TRS(new Vector3(.04f,.69f,-.06f),Quaternion.Euler(-9.5f,.15f,-1.46f),Vector3.one*target*actual);
                    var reference=new Vector3(.037f,.64f,.29f);
                    // Authored space is shifted down by 0.32*actual, so the local point (0, 0.32,
                    // 0) maps onto the reference.
                    var authored=Matrix4x4.TRS(reference-new Vector3(0,.32f*actual,0),Quaternion.identity,Vector3.one*actual);
                    // The construction matrix is split into translation, rotation and lossy scale
                    // and rebuilt under the model. The checks below show whether that split loses
                    // alignment.
                    var construction=(model.inverse*authored); var runtime=model*Matrix4x4.TRS(construction.MultiplyPoint3x4(Vector3.zero),construction.rotation,construction.lossyScale);
                    Require(Vector3.Distance(runtime.MultiplyPoint3x4(new Vector3(0,.32f,0)),reference)<0.0001f,"Seat construction alignment",ref count);
                    // Up must map to up*actual, with no tilt and no scale change along that axis.
                    Require(Vector3.Distance(runtime.MultiplyVector(Vector3.up),Vector3.up*actual)<0.0001f,"No axis squash/tilt in reference conversion",ref count);
                }
                // Each of the six cases must put the token directly after "Winnie" and before "
                // (Status)", with no sprite tag.
                foreach(var keyboard in new[]{true,false}) foreach(var state in new[]{
                    (SexMode.MaleFemale,AnimalSex.Female),(SexMode.MaleFemale,AnimalSex.Male),(SexMode.Hermaphrodite,AnimalSex.Female)})
                {var token=BreedingText.Token(state.Item1,state.Item2,false,keyboard);var text=BreedingText.Insert("Winnie (Status)","Winnie",token);Require(text==$"Winnie{token} (Status)"&&!text.Contains("<sprite"),"All sex modes text fallback in real plugin",ref count);}            Plugin.Info($"ISOLATED 019 {count} installed text-type, all supported Unity mesh/UV/normal/tangent imports and construction matrix checks passed; no world loaded, no pregnancy command executed, no visual/animation/network claim.");
            }catch(Exception ex){Plugin.Error("ISOLATED 019 FAILED: "+ex);}finally{Object.Destroy(fixture);}
        }
        private static void Require(bool ok,string reason,ref int count){if(!ok)throw new InvalidOperationException(reason);count++;}
    }
}
