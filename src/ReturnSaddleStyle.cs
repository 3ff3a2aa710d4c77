/*
 * Redirects the single prefab instantiation inside Tameable.SpawnSaddle so a returned saddle can
 * come back as the exact item that was equipped, and clears that record when the native RPC adds a
 * plain saddle. The prefix and finalizer publish the tame being processed in a thread-static slot
 * that Spawn reads, because the substituted call receives only prefab, position and rotation.
 * Spawn swaps in the equipped prefab, restores the serialized item data and writes the style
 * before saving everything to the drop's ZDO. StyleIds holds the ordered style table, and a
 * style's position in it doubles as the item variant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    [HarmonyPatch(typeof(Tameable), "SpawnSaddle")]
    internal static class ReturnSaddleStyle
    {
        /// <summary>
        /// Tame whose SpawnSaddle is running on this thread; it is null outside the patched method.
        /// </summary>
        [ThreadStatic] private static Tameable source;

        /// <summary>
        /// Keeps the previous value in __state so that a nested SpawnSaddle restores the outer tame
        /// instead of clearing it.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(Tameable __instance, out Tameable __state) { __state = source; source = __instance; }
        /// <summary>
        /// Runs even when SpawnSaddle throws, so the slot is restored on the failure path too;
        /// returning __exception lets that exception propagate unchanged.
        /// </summary>
        [HarmonyFinalizer] private static Exception Finalizer(Exception __exception, Tameable __state) { source = __state; return __exception; }

        /// <summary>
        /// Has the same parameters and return type as Instantiate&lt;GameObject&gt;(prefab, pos,
        /// rot), so the transpiler can swap the call without changing the stack.
        /// </summary>
        private static GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            if (source)
            {
                var net = source.GetComponent<ZNetView>();
                var equippedPrefabName = net && net.IsValid()
                    ? net.GetZDO().GetString("zf_equipped_saddle_prefab_v1", "")
                    : "";
                if (equippedPrefabName.Length > 0)
                {
                    var equippedPrefab = ObjectDB.instance
                        ? ObjectDB.instance.GetItemPrefab(equippedPrefabName)
                        : null;
                    // Throwing here aborts SpawnSaddle before anything is instantiated, so no
                    // substitute saddle is dropped when the recorded prefab can't be resolved.
                    if (!equippedPrefab)
                        throw new InvalidOperationException("Equipped saddle prefab missing: " + equippedPrefabName + "; persistent equipment retained");
                    prefab = equippedPrefab;
                }
            }
            var instance = UnityEngine.Object.Instantiate(prefab, pos, rot);
            if (source && (MountCapabilities.Supported(source.GetComponent<Character>()) ||
                    source.GetComponent<ZNetView>()?.GetZDO()?.GetString("zf_equipped_saddle_prefab_v1", "") ==
                    "Ellavex_BjornSaddle"))
            {
                var drop = instance.GetComponent<ItemDrop>();
                var net = source.GetComponent<ZNetView>();
                var exactItem = net && net.IsValid()
                    ? net.GetZDO().GetString("zf_equipped_saddle_item_v1", "")
                    : "";
                // An empty string means no exact item was recorded; strings longer than 32768
                // characters are ignored too, and the drop keeps its prefab defaults.
                if (exactItem.Length > 0 && exactItem.Length <= 32768)
                {
                    // Loads into a clone, then forces a single unit and points m_dropPrefab at the
                    // prefab actually spawned, which may be the equipped one substituted above.
                    var item = drop.m_itemData.Clone();
                    ItemDrop.ItemData.Load(new ZPackage(exactItem), item, (Version.Item)109);
                    item.m_dropPrefab = prefab; item.m_stack = 1; drop.m_itemData = item;
                }
                var id = SaddleStyles.Style(source);
                if (SaddleStyles.Species(drop.m_itemData).Length > 0)
                {
                    // The variant is the style's position in StyleIds.Makeshift, so "bastion"
                    // gives 12 and an unknown id gives 0.
                    drop.m_itemData.m_variant = StyleIds.Index(id);
                    drop.m_itemData.m_customData["zf_saddle_style_v1"] = id;
                }
                // Writes the rebuilt item data into the new drop's ZDO so other peers and later
                // loads see the restored item and its style.
                ItemDrop.SaveToZDO(drop.m_itemData, instance.GetComponent<ZNetView>().GetZDO(), -1);
                Plugin.Info("SADDLE RETURN single native spawn style=" + id);
            }
            return instance;
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0;
            foreach (var instruction in instructions)
            {
                // Matches only the generic Instantiate<GameObject> overload that takes three
                // parameters.
                if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(UnityEngine.Object) && method.Name == "Instantiate" &&
                    method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(GameObject) && method.GetParameters().Length == 3)
                {
                    instruction.operand = AccessTools.Method(typeof(ReturnSaddleStyle), nameof(Spawn));
                    replaced++;
                }
                yield return instruction;
            }
            // Runs after the last instruction is yielded, so patching fails unless exactly one
            // call was redirected.
            if (replaced != 1) throw new InvalidOperationException("Native single saddle spawn contract changed");
        }
    }
    [HarmonyPatch(typeof(Tameable), "RPC_AddSaddle")]
    internal static class NativeSaddleIdentity
    {
        /// <summary>
        /// Returning false skips RPC_AddSaddle when the tame is gone, when placement is ending, or
        /// when a first saddle would go on a creature that NativeMountAccess rejects.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix(Tameable __instance, out bool __state)
        {
            __state = false;
            if (!__instance || PlacementLifecycle.Ending) return false;
            var net = __instance.GetComponent<ZNetView>();
            if (net && net.IsValid() && !net.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false) &&
                    !NativeMountAccess.Allowed(__instance.GetComponent<Character>()))
                return false;
            // True only for the owner adding a first saddle outside a StyledSaddleEquip
            // transaction, which marks the saddle as a plain native one.
            __state = net && net.IsValid() && net.IsOwner() && !net.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false) &&
                !StyledSaddleEquip.InTransaction;
            return true;
        }

        [HarmonyPostfix] private static void Postfix(Tameable __instance, bool __state)
        {
            var net = __instance ? __instance.GetComponent<ZNetView>() : null;
            // Checks the saddle flag again because the native RPC may not have set it; clearing
            // the three keys leaves no equipped prefab or item for Spawn to apply later.
            if (__state && net && net.IsValid() && net.IsOwner() && net.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false))
            {
                net.GetZDO().Set("zf_equipped_saddle_prefab_v1", "");
                net.GetZDO().Set("zf_equipped_saddle_item_v1", "");
                net.GetZDO().Set("zf_saddle_style_v1", "");
            }
        }
    }

    internal static class StyleIds
    {
        internal static readonly string[] All = {
            "classic","nordic","hunter","runic","forest","gilded","blackthorn","blood","royal","expedition","sport","sheepskin",
            "bastion","epure","tressee","nacelle","ossature","nomade","caravane" };
        internal static readonly string[] Biomes = {
            "meadows-biome", "forest-biome", "swamp-biome", "mountain-biome",
            "plains-biome", "mistlands-biome", "ashlands-biome", "deepnorth-biome" };
        /// <summary>
        /// A style's index here is stored as the item variant, so reordering the entries would
        /// change which style an already saved variant maps to.
        /// </summary>
        internal static readonly string[] Makeshift = All.Concat(Biomes).ToArray();
        private static readonly string[] generic = Makeshift.Concat(new[] { "native" }).ToArray();
        /// <summary>
        /// Returns no styles when MountBridgeRules.Prefab rejects the species; BackCarrier gets the
        /// 19 All styles, Bjorn and Lox get the 27 Makeshift ones, and every other accepted species
        /// also gets "native".
        /// </summary>
        internal static string[] For(string species) => !MountBridgeRules.Prefab(species) ? Array.Empty<string>() : species switch {
            "BackCarrier" => All,
            "Bjorn" or "Lox" => Makeshift,
            _ => generic };
        internal static bool Supports(string species, string id) => Array.IndexOf(For(species), id) >= 0;
        internal static bool Valid(string id) => id == "native" || Array.IndexOf(Makeshift, id) >= 0;
        /// <summary>
        /// Unknown ids, including "native", fall back to index 0, so From(Index(id)) yields
        /// "classic" for them.
        /// </summary>
        internal static int Index(string id) => Math.Max(0, Array.IndexOf(Makeshift, id));
        internal static string From(int index) => index >= 0 && index < Makeshift.Length ? Makeshift[index] : "classic";
        /// <summary>
        /// When both species pass MountBridgeRules.Prefab, this is 27 + 27 - 2 = 52.
        /// </summary>
        internal static int SharedStyleCount => For("Bjorn").Length + For("Lox").Length - 2;
        /// <summary>
        /// Index 12 and above covers "bastion" onward plus every biome style; unknown ids map to 0
        /// and get no offset.
        /// </summary>
        internal static float FactoryLift(string id) => Index(id) >= 12 ? 0.12f : 0f;
        internal static float FactorySetback(string id) => Index(id) >= 12 ? 0.15f : 0f;
    }
}
