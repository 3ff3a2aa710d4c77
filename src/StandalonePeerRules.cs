/*
 * After each new connection, registers the peer's rule-sync RPC handlers through
 * StandaloneSettings.Bind.
 */
using HarmonyLib;

namespace RenteNo;

[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
internal static class StandalonePeerRules
{
    [HarmonyPostfix]
    static void Postfix(ZNet __instance, ZNetPeer peer)
    {
        StandaloneSettings.Bind(__instance, peer);
    }
}
