/*
 * Gives tamed Bjorn mounts a BearMount component when their Mountable wakes, and keeps their
 * saddle placement applied. Placement is re-applied each LateUpdate and again after the mount
 * resets its mount point. The positioning itself is delegated to MountPlacement, and only once it
 * reports Ready. A zf_mount console command prints the current placement configuration. Two
 * LevelEffects hooks stop native star tinting and color shifts on Bjorn and Asksvin, so their own
 * coats are kept.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace RenteNo
{
    /// <summary>Bjorn-specific placement commands.</summary>
    sealed class BearMount : MonoBehaviour
    {
        MountUp.Mountable mount;
        Transform visual;
        /// <summary>
        /// Spine_02 bone found under Visual. It stays null when Visual or any step of that path is
        /// missing.
        /// </summary>
        Transform bone;
        static BearMount preview;

        internal static void Bind(MountUp.Mountable value)
        {
            // Returns early for a null mountable, a prefab other than Bjorn, or a character that
            // PlacementLifecycle does not report as live.
            if (!value || Utils.GetPrefabName(value.gameObject) != "Bjorn" || !PlacementLifecycle.Live(value.GetComponent<Character>())) return;
            var mount = value.GetComponent<BearMount>();
            // An existing component is reused, so a second Awake or Bind on the same object does
            // not stack components.
            if (!mount) mount = value.gameObject.AddComponent<BearMount>();
            mount.mount = value;
            mount.visual = value.transform.Find("Visual");
            mount.bone = mount.visual ? mount.visual.Find("Armature/Root/CoG/Hip/Spine_01/Spine_02") : null;
            MountRiding.Bind(value.GetComponent<Character>());
            // Applies placement immediately instead of waiting for the first LateUpdate.
            mount.Apply();
        }

        /// <summary>
        /// LateUpdate runs after Update and after Unity's animation pass, so the placement applied
        /// here is what gets rendered for the frame.
        /// </summary>
        void LateUpdate()
        {
            if (PlacementLifecycle.Live(GetComponent<Character>())) Apply();
        }

        internal void Apply()
        {
            // MountPlacement is bound afresh on every call, and nothing is applied until it
            // reports Ready.
            MountPlacement placement = MountPlacement.Bind(GetComponent<Character>());
            if (placement && placement.Ready()) placement.Apply();
        }

        static bool Valid(Vector3 v)
        {
            return SaddleGeometry.Finite(v) && Mathf.Abs(v.x) <= 1000f && Mathf.Abs(v.y) <= 1000f && Mathf.Abs(v.z) <= 1000f;
        }

        void Begin()
        {
            MountPlacement placement = MountPlacement.Bind(GetComponent<Character>());
            if (!placement || !placement.Ready()) throw new System.InvalidOperationException("Saddle reference not loaded");
            placement.Capture().SaveConfig("Bjorn");
            preview = this;
            Apply();
        }

        void Fit(Terminal context)
        {
            MountPlacement placement = MountPlacement.Bind(GetComponent<Character>());
            if (!placement || !placement.Ready())
                throw new System.InvalidOperationException("Saddle reference not loaded");
            if (placement.TryFit(PlacementPreset.Config("Bjorn", placement.ReferenceScale), out PlacementPreset preset, out string result))
            {
                preset.SaveConfig("Bjorn"); Apply();
            }
            context.AddString(result);
        }

        static BearMount Select()
        {
            if (!Player.m_localPlayer) return null;
            if (Player.m_localPlayer.GetDoodadController() is Sadle sadle)
            {
                Character saddleOwner = sadle.GetCharacter();
                if (saddleOwner) return saddleOwner.GetComponent<BearMount>();
            }
            return Character.GetAllCharacters()
                .Where(c => c && c.IsTamed() && Utils.GetPrefabName(c.gameObject) == "Bjorn" && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) < 15f)
                .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position))
                .Select(c => c.GetComponent<BearMount>()).FirstOrDefault(c => c && c.mount && c.bone && c.mount.getSaddle());
        }

        /// <summary>
        /// With no argument or "show", zf_mount prints the placement settings. Any other argument
        /// only prints a note that editing has moved to F9 presets.
        /// </summary>
        internal static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("zf_mount", Texts.T("Diagnostic Bjorn : show. Réglages dans F9 / presets.", "Bjorn diagnostic: show. Edit through F9 / presets."), args =>
            {
                if (args.Args.Length == 1 || args.Args[1] == "show") Show(args.Context);
                else args.Context.AddString(Texts.T("Les anciennes commandes de modification sont remplacées par F9 et les presets.", "Legacy editing commands are replaced by F9 presets."));
            }, optionsFetcher: null, alwaysRefreshTabOptions: false, onlyServer: false, isSecret: false);
        }

        static float Parse(string value) => float.Parse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
        static Vector3 Wrapped(Vector3 value) => new Vector3(Mathf.DeltaAngle(0, value.x), Mathf.DeltaAngle(0, value.y), Mathf.DeltaAngle(0, value.z));
        static void Show(Terminal context)
        {
            // Positions use four decimals, rotations three, and scale four.
            string result = $"BJORN PLACEMENT enabled={Plugin.PlacementEnabled.Value} model={Plugin.ModelPosition.Value.ToString("F4")} rot={Plugin.ModelRotation.Value.ToString("F3")} scale={Plugin.ModelScale.Value.ToString("F4")} seat={Plugin.SeatPosition.Value.ToString("F4")} seatRot={Plugin.SeatRotation.Value.ToString("F3")}; origin=Spine_02, axes=Visual; calibration status requires human visual check.";
            context.AddString(result + "\n" + Texts.T("Origine : Spine_02, axes du modèle Visual. Contrôle visuel humain nécessaire.", "Origin: Spine_02, Visual axes. Human visual check required."));
            // Logs the same line so the values also appear in the plugin log.
            Plugin.Info(result);
        }
    }

    [HarmonyPatch(typeof(MountUp.Mountable), "Awake")]
    static class BindBearMount
    {
        [HarmonyPostfix] static void Postfix(MountUp.Mountable __instance) => BearMount.Bind(__instance);
    }

    [HarmonyPatch(typeof(MountUp.Mountable), "ResetMountPoint")]
    static class PreserveIndependentSeat
    {
        /// <summary>
        /// Runs after the native mount point reset so the custom placement overrides it. It is
        /// skipped while PlacementLifecycle is ending or when the network view is missing or
        /// invalid. An existing MountPlacement is applied directly; otherwise BearMount.Apply binds
        /// one first.
        /// </summary>
        [HarmonyPostfix] static void Postfix(MountUp.Mountable __instance)
        {
            if (!__instance) return;
            var view = __instance.GetComponent<ZNetView>();
            if (PlacementLifecycle.Ending || !view || !view.IsValid()) return;
            MountPlacement placement = __instance.GetComponent<MountPlacement>();
            if (placement) placement.Apply();
            else __instance.GetComponent<BearMount>()?.Apply();
        }
    }

    /// <summary>Decides whether native star tinting applies to Bjorn and Asksvin renderers.</summary>
    internal static class BearStarAppearance
    {
        /// <summary>
        /// Takes the place of the native truthiness test on m_mainRender. It returns true, so
        /// native tinting runs, only when the renderer exists and the effect is null or does not
        /// belong to a Bjorn or Asksvin.
        /// </summary>
        internal static bool NativeTint(UnityEngine.Object renderer, LevelEffects effect)
        {
            return renderer && (!effect || !Applies(effect));
        }

        internal static bool Applies(LevelEffects effect)
        {
            // The owning Character is searched in parents, inactive ones included, and the check
            // succeeds when it is either a Bjorn or an Asksvin.
            return effect && (BearGenetics.IsBear(effect.GetComponentInParent<Character>(true)) || AsksvinVariants.IsAsksvin(effect.GetComponentInParent<Character>(true)));
        }
    }

    [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
    static class PreserveBearStarCoat
    {
        [HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> source)
        {
            var code = source.ToList();
            var field = AccessTools.Field(typeof(LevelEffects), "m_mainRender");
            var test = AccessTools.Method(typeof(UnityEngine.Object), "op_Implicit", new[] { typeof(UnityEngine.Object) });
            // Finds every load of m_mainRender that is immediately followed by the
            // UnityEngine.Object implicit bool conversion.
            int[] hits = Enumerable.Range(0, code.Count - 1)
                .Where(i => code[i].LoadsField(field) && code[i + 1].Calls(test)).ToArray();
            // Unless exactly one such pair is found, the method is returned unchanged and native
            // tinting stays as it is.
            if (hits.Length != 1)
            {
                Plugin.Error("Bjorn star material contract changed; native level visualization retained.");
                return code;
            }
            // Index of the conversion call. An ldarg_0 is inserted before it, so the stack holds
            // the renderer and then the LevelEffects instance, matching NativeTint's two
            // parameters.
            int at = hits[0] + 1;
            var arg = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
            // Labels and exception blocks move to the inserted instruction, so jumps that targeted
            // the old call now land on ldarg_0 and the stack still matches.
            arg.labels.AddRange(code[at].labels); code[at].labels.Clear();
            arg.blocks.AddRange(code[at].blocks); code[at].blocks.Clear();
            code[at].opcode = System.Reflection.Emit.OpCodes.Call;
            code[at].operand = AccessTools.Method(typeof(BearStarAppearance), "NativeTint");
            code.Insert(at, arg);
            return code;
        }
    }

    [HarmonyPatch(typeof(LevelEffects), "GetColorChanges")]
    static class PreserveBearRagdollCoat
    {
        [HarmonyPostfix]
        static void Postfix(LevelEffects __instance, ref float hue, ref float saturation, ref float value)
        {
            if (!BearStarAppearance.Applies(__instance)) return;
            // Zeroing all three shifts keeps Bjorn and Asksvin at their unshifted colors.
            hue = saturation = value = 0f;
        }
    }
}
