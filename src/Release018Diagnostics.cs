/*
 * Runs a batch-mode self-test in which each Require call either throws or adds one to `checks`.
 * The first failure ends the run and is logged by the catch, while success logs the total count.
 * It checks the BreedingWire codec, including rejection of truncated payloads, wrong worlds and
 * trailing data. It also checks the breeding text fallback and, for both saddle prefabs, the
 * variants, inventory stacking, ItemData save and load, icons and generated style geometry. All
 * generated objects are parented to an inactive fixture that is destroyed in finally.
 */
using System;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo
{
    // Disposable inactive fixtures only; Unity asset/mesh objects are not
    // destroyed with DestroyImmediate from this batch fixture entry point.
    internal static class Release018Diagnostics
    {
        // Native Inventory decrement, Valheim wire I/O, Text/ItemData and
        // all-style meshes; no visual equipment, RPC or world operation.
        internal static void Inspect()
        {
            // Outside batch mode nothing runs and nothing is logged.
            if (!Application.isBatchMode) return; int checks=0;
            // Style geometry built under this inactive parent is inactive in the hierarchy too.
            var fixture=new GameObject("Ellavex_018_inactive_fixture"); fixture.SetActive(false);
            try
            {
                // The package holds the world 123 header, a 32-character string and a bool.
                // Reading an int straight from the package that was just written must throw
                // EndOfStreamException.
                var pkg=BreedingWire.New(123); pkg.Write("01234567890123456789012345678901"); pkg.Write(true); bool failed=false; try{pkg.ReadInt();}catch(EndOfStreamException){failed=true;} Require(failed,"Native writer must reproduce old EndOfStream failure",ref checks);
                // The reader must return the same payload and pass End. That End counts as a check
                // once it returns without throwing.
                var reader=BreedingWire.Reader(pkg); BreedingWire.Header(reader,123); Require(reader.ReadString().Length==32 && reader.ReadBool(),"Local reader copy payload",ref checks); BreedingWire.End(reader); checks++;
                // Keeping only 4 bytes, or dropping only the last byte, must make some step of the
                // full parse throw.
                foreach(var buffer in new[]{pkg.GetArray().Take(4).ToArray(),pkg.GetArray().Take(pkg.Size()-1).ToArray()}){bool failedTruncated=false;try{var r=new ZPackage(buffer);BreedingWire.Header(r,123);r.ReadString();r.ReadBool();BreedingWire.End(r);}catch(Exception){failedTruncated=true;}Require(failedTruncated,"Truncated protocol must reject",ref checks);}
                // World ids 0 and 124 differ from the 123 in the header and must raise
                // InvalidDataException.
                foreach(var world in new[]{0L,124L}){bool failedWorld=false;try{BreedingWire.Header(BreedingWire.Reader(pkg),world);}catch(InvalidDataException){failedWorld=true;}Require(failedWorld,"Wrong world must reject",ref checks);}
                // One extra int is appended after the payload before rewinding, and End must then
                // refuse the leftover bytes.
                var tail=BreedingWire.Reader(pkg); tail.SetPos(tail.Size()); tail.Write(1); tail.SetPos(0); BreedingWire.Header(tail,123); tail.ReadString(); tail.ReadBool(); bool failedTail=false; try{BreedingWire.End(tail);}catch(InvalidDataException){failedTail=true;} Require(failedTail,"Trailing payload must reject",ref checks);
                Require(!BreedingText.Token(SexMode.MaleFemale,AnimalSex.Female,false,true).Contains("<sprite"),"Localized text fallback, no raw sprite dependency",ref checks);
                foreach(var mount in new[]{"Bjorn","Lox"})
                {
                    // Each mount name maps to its own saddle prefab.
                    var prefab=PrefabManager.Instance.GetPrefab(mount=="Bjorn"?"Ellavex_BjornSaddle":"SaddleLox"); var item=prefab.GetComponent<ItemDrop>();
                    // The variant count and the icon count must both equal the number of style ids
                    // for the mount.
                    Require(item.m_itemData.m_shared.m_variants==StyleIds.For(mount).Length && item.m_itemData.m_shared.m_icons.Length==StyleIds.For(mount).Length,"Native crafting variants and icons",ref checks);
                    var renderers=prefab.GetComponentsInChildren<Renderer>(true).Where(r=>r is MeshRenderer||r is SkinnedMeshRenderer).ToArray();
                    Plugin.Info("STYLE ITEM NATIVE "+mount+" renderers="+string.Join(";",renderers.Select(r=>r.name+":"+r.GetType().Name+":"+r.localBounds)));
                    // Bounds are computed once per mount and reused for every variant.
                    var bounds=SaddleStyles.Bounds(renderers,prefab.transform);
                    for(int variant=0;variant<StyleIds.For(mount).Length;variant++)
                    {
                        // The item starts with "classic" as its custom style. Normalize must keep
                        // the variant index and set the style string to StyleIds.From(variant),
                        // which makes the index decide.
                        var inventoryItem=item.m_itemData.Clone(); inventoryItem.m_dropPrefab=prefab; inventoryItem.m_variant=variant; inventoryItem.m_customData["zf_saddle_style_v1"]="classic"; inventoryItem.m_stack=3; SaddleStyles.Normalize(inventoryItem); Require(inventoryItem.m_variant==variant&&inventoryItem.m_customData["zf_saddle_style_v1"]==StyleIds.From(variant),"Stable style ABI",ref checks);
                        // Each variant uses a fresh 8×4 inventory. A stack of 3 must drop to 2
                        // after RemoveOneItem.
                        var inventory=new Inventory("ZF_018",null,8,4); Require(inventory.AddItem(inventoryItem),"Fixture inventory add",ref checks); var stack=inventory.GetAllItems().First(); var originalQty=inventory.GetAllItems().Sum(d=>d.m_stack); inventory.RemoveOneItem(stack); Require(inventory.GetAllItems().Sum(d=>d.m_stack)==originalQty-1,"Native equip consumes exactly one unit",ref checks);
                        // The item is saved with stack 2 and loaded as version 109. The drop
                        // prefab and shared data are assigned before the style, the stack and
                        // icons[variant] are checked.
                        inventoryItem.m_stack=2; var package=new ZPackage(); inventoryItem.Save(package); var loaded=new ItemDrop.ItemData(); ItemDrop.ItemData.Load(new ZPackage(package.GetArray()),loaded,(Version.Item)109); loaded.m_dropPrefab=prefab; loaded.m_shared=inventoryItem.m_shared; Require(loaded.m_variant==variant&&loaded.m_stack==2&&SaddleStyles.ItemStyle(loaded)==StyleIds.From(variant),"Native ItemData style/stack roundtrip",ref checks); Require(loaded.GetIcon()==item.m_itemData.m_shared.m_icons[variant],"Native style icon",ref checks);
                        // Variant 0 builds no geometry here. Every other variant must produce 4 to
                        // 9 mesh filters, no colliders and only finite vertices.
                        if(variant!=0){var proc=SaddleStyles.Geometry(mount,StyleIds.From(variant),fixture.transform,bounds,renderers[0].sharedMaterial); Require(proc.GetComponentsInChildren<MeshFilter>(true).Length>=4&&proc.GetComponentsInChildren<MeshFilter>(true).Length<=9,"Authored geometry batched by material",ref checks); Require(proc.GetComponentsInChildren<Collider>(true).Length==0,"Cosmetic geometry has no physics",ref checks); Require(proc.GetComponentsInChildren<MeshFilter>(true).All(m=>m.sharedMesh.vertices.All(SaddleGeometry.Finite)),"Finite actual mesh geometry",ref checks);}
                    }
                }
                Plugin.Info($"ISOLATED 018 {checks} native codec/text fallback/Inventory decrement/ItemData variant+custom-data/icon/all supported original mesh checks passed; inactive menu fixture, not native equip/removal RPC, visual mounting, two-client delivery or world migration.");
            }
            catch(Exception ex) { Plugin.Error("ISOLATED 018 FAILED: "+ex); }
            finally { UnityEngine.Object.Destroy(fixture); }
        }
        /// <summary>
        /// The message thrown here is the one the catch above logs as the failure reason.
        /// </summary>
        private static void Require(bool condition,string message,ref int checks)
        { if(!condition)throw new InvalidOperationException(message); checks++; }
    }
}
