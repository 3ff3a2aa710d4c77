/*
 * Runs two batch-mode-only self-checks and reports the results through the plugin log. The first
 * logs faction and AI settings of several creature prefabs and lists Harmony patches on four AI
 * and riding methods. It then renders a cloned TextMeshPro label carrying three glyph sprite tags
 * and asserts how they parse, checks the configured durations, and adds the saddle pose check
 * count. The second copies the bear and lox visual rigs into an inactive fixture, shows each
 * custom saddle style, and samples native clips. It asserts that model edits carry through
 * animation while the rider seat stays independent. In both, the first failed check throws, the
 * catch logs it, and the fixture is destroyed in finally.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Jotunn.Managers;
namespace RenteNo;

/// <summary>
/// Isolated batch validation. Game prefabs are only read, or copied into a
/// fixture that is created inactive and destroyed afterwards.
/// </summary>
internal static class Release020Diagnostics
{
    /// <summary>
    /// The local function ok captures this struct variable, so its increments are the same count
    /// that the final log reports.
    /// </summary>
    private struct CheckCounter { public int checks; }
    internal static void Inspect()
    {
        // Outside batch mode nothing is copied or logged.
        if (!Application.isBatchMode) return;
        CheckCounter a = default;
        foreach (var species in new[]
                 { "Bjorn", "Lox", "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman", "Wolf", "Unbjorn", "Bjorn_spiritcaller" })
        {
            // Missing prefabs are skipped; absent Humanoid or MonsterAI components print as empty
            // fields through the null-conditional operators.
            var p = PrefabManager.Instance.GetPrefab(species); if (!p) continue;
            var h = p.GetComponent<Humanoid>(); var m = p.GetComponent<MonsterAI>();
            Plugin.Info(string.Format("DEFENSE TEMPLATE 020 {0} faction={1} group={2} cannotTarget={3} skipTarget={4} ai={5} fear={6}/{7}/{8} fire={9}/{10} alertRange={11} view={12}",
                species, h?.GetFaction(), h?.GetGroup(), h?.m_aiCannotTargetOthers, h?.m_aiSkipTarget, m?.GetType().Name, m?.m_fleeIfNotAlerted,
                m?.m_fleeIfLowHealth, m?.m_fleeIfHurtWhenTargetCantBeReached, m?.m_afraidOfFire, m?.m_avoidFire, m?.m_alertRange, m?.m_viewRange));
        }
        var methods = new[] {
            AccessTools.Method(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) }),
            AccessTools.Method(typeof(MonsterAI), "UpdateAI"), AccessTools.Method(typeof(MonsterAI), "UpdateTarget"),
            AccessTools.Method(typeof(Sadle), "UpdateRiding") };
        foreach (var m in methods)
        {
            // Harmony returns null for a method with no patches, so only patched methods produce a
            // line. Each line lists prefixes, postfixes and transpilers with owner, declaring
            // type, method and priority.
            var patches = Harmony.GetPatchInfo(m); if (patches is null) continue;
            Plugin.Info("DEFENSE PATCHES 020 " + m.Name + " " + string.Join("; ", patches.Prefixes
                .Concat(patches.Postfixes).Concat(patches.Transpilers).Select(x => x.owner + ":" + x.PatchMethod.DeclaringType?.Name + "/" + x.PatchMethod.Name + " priority=" + x.priority)));
        }
        // Calibration fixture, created inactive.
        var fixture = new GameObject("ZF_020_inactive_checks"); fixture.SetActive(false);
        try
        {
            var atlas = SexGlyphAtlas.Create();
            // Throws on the first failed check, so later checks are skipped and the count only
            // includes checks that passed.
            void ok(bool check, string reason) { if (!check) throw new InvalidOperationException(reason); ++a.checks; }
            // The glyph names must resolve in the freshly built atlas before any text is rendered
            // with them.
            foreach (var name in new[] { "zf_female_020", "zf_male_020", "zf_herm_020" })
                ok(atlas.GetSpriteIndexFromName(name) >= 0, "Directly assigned glyph name lookup " + name);

            // First throws if no loaded label has a font, which ends in the catch. The clone below
            // is parented to the fixture, so the found label itself is never edited.
            var anyText = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().First(t => (bool)t.font);
            var canvas = fixture.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var source = UnityEngine.Object.Instantiate(anyText, fixture.transform);
            // The later check requires the clone to keep the original font but use a different
            // sprite asset.
            SexGlyphAtlas.Attach(source);
            source.gameObject.SetActive(true);
            source.enabled = true;
            // The fixture is active only for the text test and is made inactive again before the
            // saddle checks.
            fixture.SetActive(true);
            // A wide box, a fixed size, overflow and unlimited visible characters and lines keep
            // layout from hiding or truncating any sprite.
            source.rectTransform.sizeDelta = new Vector2(1400f, 140f);
            source.fontSize = 26f;
            source.enableAutoSizing = false;
            source.maxVisibleCharacters = int.MaxValue;
            source.maxVisibleLines = int.MaxValue;
            source.overflowMode = TextOverflowModes.Overflow;
            // Only the first sprite sits inside a color tag with tint=1. The pink #FF91CB gives r
            // 255 > b 203 > g 145, which the tint check later expects.
            source.text = "Winnie <color=#FF91CB><sprite name=\"zf_female_020\" tint=1></color> <sprite name=\"zf_male_020\"> <sprite name=\"zf_herm_020\"> (statut)";
            source.ForceMeshUpdate(true, true);
            Plugin.Info(string.Format("TMP PARSER 020 sprites={0} chars={1} font={2} active={3} text={4}",
                source.textInfo.spriteCount, source.textInfo.characterCount, source.font.name,
                source.isActiveAndEnabled, source.text));
            // The characterInfo array can be longer than the current text, so only the first
            // characterCount entries are read.
            var sprites = source.textInfo.characterInfo.Take(source.textInfo.characterCount)
                .Where(c => c.elementType == TMP_TextElementType.Sprite).ToArray();
            // If the sprite tags fell back to literal text, no Sprite elements would be found and
            // this would fail.
            ok(sprites.Length == 3, "TMP parsed three actual sprite elements, no words/raw tag fallback");
            foreach (var c in sprites)
            {
                ok(c.textElement is TMP_SpriteCharacter,"Sprite resolves to authored atlas character");
                // A nonzero quad needs top-right strictly right of and above bottom-left.
                ok(c.isVisible && c.topRight.x > c.bottomLeft.x && c.topRight.y > c.bottomLeft.y, "Sprite produces a visible nonzero quad");
                ok(MovementMath.Finite(c.scale) && c.scale > 0, "Finite nonzero sprite scale");
            }
            ok(sprites[0].color.r > sprites[0].color.b && sprites[0].color.b > sprites[0].color.g, "Only female symbol has expected pink tint");
            ok(source.font == anyText.font && source.spriteAsset != anyText.spriteAsset, "Native font retained, private label atlas");
            // Exact float equality, so any other configured value fails this check.
            ok(Plugin.BearPregnancy.Value == 28800f && Plugin.BearGrowth.Value == 14400f &&
               Plugin.HarePregnancy.Value == 10800f && Plugin.HareGrowth.Value == 5400f, "Requested duration migration");
            fixture.SetActive(false);
            // The saddle pose inspection returns its own count of passed checks, which is added to
            // the total.
            a.checks += SaddlePoseDiagnostics.Inspect(fixture.transform);
            Plugin.Info($"ISOLATED 020 {a.checks} actual TMP sprite parser/font, duration and inactive native-clip saddle skin checks passed; skeleton inspection exported, no world or network defense claim.");
        }
        catch (Exception ex) { Plugin.Error("ISOLATED 020 FAILED " + ex); }
        finally { UnityEngine.Object.Destroy(fixture); }
    }
}

/// <summary>
/// Same batch-only, throw-on-first-failure pattern, applied to saddle style geometry on copied bear
/// and lox rigs.
/// </summary>
internal static class Release021Diagnostics
{
    private struct CheckCounter { public int checks; }
    internal static void Inspect()
    {
        if (!Application.isBatchMode) return;
        var a = new CheckCounter(); var fixture = new GameObject("ZF_021_inactive_calibration"); fixture.SetActive(false);
        try
        {
            foreach (var species in new[] { "Bjorn", "Lox" })
            {
                // Copy the actual native visual transform/skeleton; the source
                // prefab and its animator are never mutated or made active.
                var prefab = PrefabManager.Instance.GetPrefab(species);
                // Only the copied Visual subtree is posed. A missing Visual child, bone or clip
                // throws and ends in the catch.
                var visual = UnityEngine.Object.Instantiate(
                    prefab.transform.Find("Visual").gameObject, fixture.transform).transform;
                // The spine bone name differs per species: Spine_02 for Bjorn, Spine2 for Lox.
                var bone = visual.GetComponentsInChildren<Transform>(true).First(
                    t => t.name.Equals(species == "Bjorn" ? "Spine_02" : "Spine2", StringComparison.OrdinalIgnoreCase));
                var animator = visual.GetComponentInChildren<Animator>(true);
                // Distinct drops clips listed more than once by the controller. Up to eight clips
                // whose names contain a movement or attack word are kept.
                var clips = animator.runtimeAnimatorController.animationClips.Distinct()
                    .Where(c => new[] { "walk", "attack", "turn", "run", "canter" }.Any(
                        w => c.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)).Take(8).ToArray();
                // The SaddleLox mesh and material serve as the base model for every style of both
                // species.
                var source = PrefabManager.Instance.GetPrefab("SaddleLox")
                    .GetComponentInChildren<MeshFilter>(true);
                // The first style id is skipped, and the final log subtracts one from each count
                // to match.
                foreach (var style in StyleIds.For(species).Skip(1))
                {
                    var host = new GameObject(species); host.SetActive(false); host.transform.SetParent(fixture.transform, false);
                    var place = host.AddComponent<MountPlacement>(); place.Visual = visual; place.Bone = bone;
                    var modelTransform = new GameObject("model", typeof(MeshFilter), typeof(MeshRenderer)).transform;
                    modelTransform.SetParent(visual, false);
                    modelTransform.GetComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                    modelTransform.GetComponent<MeshRenderer>().sharedMaterial = source.GetComponent<Renderer>().sharedMaterial;
                    // The seat is a sibling of the model under the visual, so model edits should
                    // not reach it through parenting.
                    var independentSeat = new GameObject("independent-seat").transform;
                    independentSeat.SetParent(visual, false);
                    independentSeat.localPosition = new Vector3(.02f, 2f, .3f);
                    place.Model = modelTransform; place.Seat = independentSeat;
                    // Sampling idle at time zero fixes a known pose before the base matrix is
                    // captured.
                    animator.runtimeAnimatorController.animationClips.First(
                        c => c.name.StartsWith("Idle", StringComparison.OrdinalIgnoreCase)).SampleAnimation(animator.gameObject, 0);
                    modelTransform.localPosition = new Vector3(.04f, .69f, -.06f);
                    modelTransform.localRotation = Quaternion.Euler(-9.5f, .15f, -1.46f);
                    modelTransform.localScale = Vector3.one * (species == "Lox" ? 100f : 2.05f);
                    // base0 and the original local TRS are taken after posing and placement; every
                    // perturbation below restores them first.
                    var base0 = modelTransform.localToWorldMatrix;
                    var originalPosition = modelTransform.localPosition; var originalRotation = modelTransform.localRotation; var originalScale = modelTransform.localScale;
                    var renderer = modelTransform.gameObject.AddComponent<SaddleStyleRenderer>();
                    renderer.Show(species, style, modelTransform, null);
                    renderer.Frame(place, base0, independentSeat.position);
                    // Show must have created a child named ZF_Style_<species>-<style>.
                    var child = modelTransform.Find("ZF_Style_" + species + "-" + style) ?? throw new InvalidOperationException("Missing custom geometry");
                    ok(child.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length >= 4, "Actual renderer and skin loaded " + species + "/" + style);
                    foreach (var clip in clips)
                        foreach (var t in new[] { 0f, .37f, .75f })
                        {
                            // Each clip is sampled at 0, 37% and 75% of its length.
                            clip.SampleAnimation(animator.gameObject, clip.length * t);
                            renderer.AnimateNative(bone, true);
                            // The child's world matrix and local TRS are recorded after one
                            // animation step and serve as the reference.
                            var before = child.localToWorldMatrix; var lp = child.localPosition; var lr = child.localRotation; var ls = child.localScale;
                            var seatRef = independentSeat.localToWorldMatrix;
                            for (int axis = 0; axis < 3; axis++)
                                foreach (var kind in new[] { "position", "rotation", "scale" })
                                {
                                    // Resetting first means each of the nine cases perturbs
                                    // exactly one axis of position (+0.23), rotation (17°) or
                                    // scale (×1.31).
                                    modelTransform.localPosition = originalPosition; modelTransform.localRotation = originalRotation; modelTransform.localScale = originalScale;
                                    if (kind == "position") { var v = originalPosition; v[axis] += .23f; modelTransform.localPosition = v; }
                                    if (kind == "rotation") { var v = Vector3.zero; v[axis] = 17f; modelTransform.localRotation = originalRotation * Quaternion.Euler(v); }
                                    if (kind == "scale") { var v = originalScale; v[axis] *= 1.31f; modelTransform.localScale = v; }
                                    // The child must keep its previous local TRS under the edited
                                    // model, so its expected world matrix is the model's new
                                    // matrix times that TRS.
                                    var expected = modelTransform.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
                                    // Five repeated steps show the result stays put instead of
                                    // drifting per frame.
                                    for (int frame = 0; frame < 5; frame++) renderer.AnimateNative(bone, true);
                                    ok(Near(child.localToWorldMatrix, expected), species + "/" + style + " F7 " + kind + " axis " + axis + " must survive animation");
                                    ok(Near(independentSeat.localToWorldMatrix, seatRef), "Model edit must never move or scale rider");
                                }
                            // After restoring the model, one step must reproduce the earlier
                            // matrix exactly, proving no offset accumulates.
                            modelTransform.localPosition = originalPosition; modelTransform.localRotation = originalRotation; modelTransform.localScale = originalScale;
                            renderer.AnimateNative(bone, true);
                            ok(Near(child.localToWorldMatrix, before), "Return to exact previous pose, no accumulated transform");
                            var exactGeometryReference = child.localToWorldMatrix;
                            foreach (var kind in new[] { "position", "rotation" })
                                for (int axis = 0; axis < 3; axis++)
                                {
                                    // The seat is reset from the reference matrix: its translation
                                    // column as position, plus its rotation.
                                    independentSeat.SetPositionAndRotation(seatRef.MultiplyPoint3x4(Vector3.zero), seatRef.rotation);
                                    // Six cases move the seat 0.21 along one axis or turn it 13°
                                    // about one axis.
                                    if (kind == "position") { var v = independentSeat.position; v[axis] += .21f; independentSeat.position = v; }
                                    else { var v = Vector3.zero; v[axis] = 13f; independentSeat.rotation = seatRef.rotation * Quaternion.Euler(v); }
                                    var movedSeat = independentSeat.localToWorldMatrix;
                                    renderer.AnimateNative(bone, true);
                                    // An animation step must neither pull the seat back nor move
                                    // the style geometry.
                                    ok(Near(independentSeat.localToWorldMatrix, movedSeat) && Near(child.localToWorldMatrix, exactGeometryReference), "Rider axis remains independent of model");
                                }
                            independentSeat.SetPositionAndRotation(seatRef.MultiplyPoint3x4(Vector3.zero), seatRef.rotation);
                        }
                    // The copied visual is shared across styles, so each style's model, seat and
                    // host are removed immediately to keep them from piling up under it.
                    UnityEngine.Object.DestroyImmediate(modelTransform.gameObject); UnityEngine.Object.DestroyImmediate(independentSeat.gameObject); UnityEngine.Object.DestroyImmediate(host);
                }
                UnityEngine.Object.DestroyImmediate(visual.gameObject);
            }
            Plugin.Info($"ISOLATED 021 {a.checks} actual native clips + production saddle renderer: all nine model axes and six rider axes independent, edits survive animation, no accumulation; {StyleIds.For("Bjorn").Length - 1} bear / {StyleIds.For("Lox").Length - 1} lox custom styles. Inactive fixture only; no visual F7/world/two-client validation.");
        }
        catch (Exception ex)
        {
            Plugin.Error("ISOLATED 021 FAILED " + ex);
        }
        finally { UnityEngine.Object.Destroy(fixture); }
        // Compares all 16 matrix elements with an absolute tolerance of 0.0005.
        static bool Near(Matrix4x4 a, Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++) if (Mathf.Abs(a[i] - b[i]) > .0005f) return false;
            return true;
        }
        // Captures the counter the same way as the earlier class; a failure throws into the catch
        // above.
        void ok(bool check, string reason) { if (!check) throw new InvalidOperationException(reason); ++a.checks; }
    }
}
