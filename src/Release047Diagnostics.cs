/*
 * Runs an in-game self-test of bear renaming and bear trampling against a live tamed bear and
 * player, and returns how many checks passed. World drives the real interaction, text input,
 * trample component and Aoe hit code through reflection, and calls check after each step; the
 * first failed check throws. While the Shift loop runs, the Key prefix is patched onto
 * ZInput.GetKey and reads the shared held field to fake modifier keys. The finally block restores
 * the name, the physics state, the config toggle and the reflected fields, removes the patch and
 * destroys the spawned objects, whether or not the checks pass.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace RenteNo
{
    internal static class Release047Diagnostics
    {
        /// <summary>
        /// The modifier key the Key prefix reports as pressed; KeyCode.None makes all three patched
        /// modifiers read as released.
        /// </summary>
        private static KeyCode held;
        /// <summary>
        /// Harmony prefix for ZInput.GetKey, where __0 is the first argument by position. For
        /// LeftShift, RightShift or LeftAlt it writes whether that key equals held into __result
        /// and returns false, so the real input is never read; any other key returns true and runs
        /// the original method.
        /// </summary>
        private static bool Key(KeyCode __0, ref bool __result)
        {
            if (__0 == KeyCode.LeftShift || __0 == KeyCode.RightShift || __0 == KeyCode.LeftAlt)
            {
                __result = __0 == held;
                return false;
            }
            return true;
        }
        internal static int World(Character bear, Player actor)
        {
            // Incremented by check before it tests its condition; a failure throws, so this total
            // is only returned when every check passed.
            int checks = 0;
            ZDO zdo = bear.GetComponent<ZNetView>().GetZDO();
            Rigidbody body = bear.GetComponent<Rigidbody>();
            // Snapshots of every value the test mutates, so the finally block can put the bear
            // back as it was.
            string oldName = zdo.GetString(ZDOVars.s_tamedName, ""), oldAuthor = zdo.GetString(ZDOVars.s_tamedNameAuthor, "");
            bool oldRunning = (bool)AccessTools.Field(typeof(Character), "m_running").GetValue(bear);
            float oldTouch = (float)AccessTools.Field(typeof(Character), "m_lastGroundTouch").GetValue(bear);
            Vector3 oldVelocity = body.linearVelocity; bool oldKinematic = body.isKinematic; bool oldEnabled = Plugin.BearTrampling.Value;
            GameObject log = null, floor = null;
            // A separate Harmony id, so UnpatchSelf removes only the GetKey prefix added below and
            // leaves other patches in place.
            Harmony sameKeys = new Harmony("Ellavex.Audit047.Input");
            try
            {
                check(CreatureState.Is(bear, "Bjorn"), "adult Bjorn supplied", ref checks);
                Tameable tame = bear.GetComponent<Tameable>(); bool hadNative = zdo.GetBool(ZDOVars.s_haveSaddleHash, false);
                SaddleTarget marker = bear.GetComponentInChildren<SaddleTarget>(true); Sadle native = tame.m_saddle;
                check(native != null, "native saddle exists", ref checks);
                // Uses the SaddleTarget marker when the bear has one and the native saddle object
                // otherwise; here the last Interact flag is true.
                AccessTools.Method(typeof(Player), "Interact").Invoke(actor, new object[]{marker != null ? marker.gameObject : native.gameObject, false, true});
                check(TextInput.instance.m_panel.activeSelf && AccessTools.Field(typeof(TextInput), "m_queuedSign").GetValue(TextInput.instance) == tame,
                    "alternative use aimed at saddle opens native bear rename dialog", ref checks);
                object input = AccessTools.Field(typeof(TextInput), "m_inputField").GetValue(TextInput.instance);
                // Writes into the dialog's input field through reflection and submits it with
                // OnEnter, so the name goes through the normal submit path.
                AccessTools.Property(input.GetType(), "text").SetValue(input, "BjornQA");
                TextInput.instance.OnEnter();
                check(zdo.GetString(ZDOVars.s_tamedName, "") == "BjornQA", "native SetName RPC stores the submitted name", ref checks);
                check(zdo.GetBool(ZDOVars.s_haveSaddleHash, false) == hadNative && actor.GetDoodadController() == null, "renaming neither mounts nor removes equipment", ref checks);
                sameKeys.Patch(AccessTools.Method(typeof(ZInput), "GetKey", new Type[]{typeof(KeyCode), typeof(bool)}),
                    prefix: new HarmonyMethod(typeof(Release047Diagnostics), "Key"));
                // The Interact flag is false here, so the rename dialog can only open because the
                // patched GetKey reports this Shift key as held; the dialog is hidden before the
                // next key is tried.
                foreach (KeyCode key in new[]{KeyCode.LeftShift, KeyCode.RightShift})
                {
                    held = key;
                    AccessTools.Method(typeof(Player), "Interact").Invoke(actor, new object[]{marker != null ? marker.gameObject : native.gameObject, false, false});
                    check(TextInput.instance.m_panel.activeSelf, "simulated " + key + " + Use opens rename even when upstream alternative flag is false", ref checks);
                    TextInput.instance.Hide();
                }
                // Clears the fake key and removes the patch before the trample tests; the finally
                // block repeats both steps in case a check in the loop throws.
                held = KeyCode.None; sameKeys.UnpatchSelf();

                BearTrample.Bind(bear); BearTrample trample = bear.GetComponent<BearTrample>();
                AccessTools.Method(typeof(BearTrample), "Create").Invoke(trample, new object[0]);
                GameObject collider = trample.DamageObject; Aoe observed = collider.GetComponentInChildren<Aoe>(true);
                GameObject loxPrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Lox");
                Aoe loxNative = loxPrefab.GetComponent<MovementDamage>().m_runDamageObject.GetComponent<Aoe>();
                // Expects exactly half of the Lox run damage: with the Lox chop pinned at 40
                // below, the bear's Aoe must have chop 20.
                check(observed != null && observed.m_damage.m_blunt == loxNative.m_damage.m_blunt * 0.5f
                    && observed.m_damage.m_chop == loxNative.m_damage.m_chop * 0.5f, "native Lox running damage is reduced by half", ref checks);
                check(!observed.m_hitCharacters && !observed.m_hitTerrain && observed.m_hitProps && observed.m_hitInterval == loxNative.m_hitInterval,
                    "native hit cadence retained; prop-only trample", ref checks);
                // Checks the Lox prefab itself still has its own values, so halving the bear's
                // copy left the source unchanged.
                check(loxNative.m_damage.m_chop == 40f && loxNative.m_hitCharacters, "native Lox settings are unchanged", ref checks);
                Plugin.BearTrampling.Value = true; AccessTools.Field(typeof(Character), "m_running").SetValue(bear, true);
                AccessTools.Field(typeof(Character), "m_lastGroundTouch").SetValue(bear, 0f); body.isKinematic = false;
                // Sets up a running case: the toggle is on, m_running is true, the ground-touch
                // timer is 0, the body is dynamic and moves at 6 units per second. Update then
                // runs once for each case that follows.
                body.linearVelocity = Vector3.forward * 6f; AccessTools.Method(typeof(BearTrample), "Update").Invoke(trample, new object[0]);
                check(collider.activeSelf, "grounded running owner activates damage", ref checks);
                body.linearVelocity = Vector3.zero; AccessTools.Method(typeof(BearTrample), "Update").Invoke(trample, new object[0]);
                check(!collider.activeSelf, "standing animal cannot trample", ref checks);
                // The same speed on a kinematic body must still keep the damage object off.
                body.linearVelocity = Vector3.forward * 6f; body.isKinematic = true; AccessTools.Method(typeof(BearTrample), "Update").Invoke(trample, new object[0]);
                check(!collider.activeSelf, "held boat passenger cannot trample", ref checks); body.isKinematic = false;
                Plugin.BearTrampling.Value = false; AccessTools.Method(typeof(BearTrample), "Update").Invoke(trample, new object[0]);
                check(!collider.activeSelf, "server toggle disables running damage", ref checks);

                GameObject logPrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("beech_log");
                // Spawned 20 units to the side of the bear, and the floor 22 units away, so
                // neither lands on the bear itself.
                log = UnityEngine.Object.Instantiate(logPrefab, bear.transform.position + Vector3.right * 20f, Quaternion.identity);
                TreeLog fallen = log.GetComponent<TreeLog>(); check(fallen != null, "real fallen beech log prefab available", ref checks);
                AccessTools.Field(typeof(TreeLog), "m_firstFrame").SetValue(fallen, false);
                ZDO logZ = log.GetComponent<ZNetView>().GetZDO(); float oldHealth = logZ.GetFloat(ZDOVars.s_health, 0f); Collider logPiece = log.GetComponentInChildren<Collider>();
                check(BearTrample.NaturalObstacle(logPiece), "fallen logs are eligible natural obstacles", ref checks);
                // Calls OnHit directly with the log collider and its bounds center, so no physics
                // contact is needed; damage is confirmed by the drop in the log's stored health.
                AccessTools.Method(typeof(Aoe), "OnHit").Invoke(observed, new object[]{logPiece, logPiece.bounds.center});
                check(logZ.GetFloat(ZDOVars.s_health, 0f) < oldHealth, "native Aoe/TreeLog damage RPC reduces real log health", ref checks);
                floor = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab("wood_floor"), bear.transform.position + Vector3.right * 22f, Quaternion.identity);
                Collider floorPiece = floor.GetComponentInChildren<Collider>(); check(!BearTrample.NaturalObstacle(floorPiece), "built pieces are excluded from trample", ref checks);
                // OnHit's bool result must be false for the built floor.
                check(!(bool)AccessTools.Method(typeof(Aoe), "OnHit").Invoke(observed, new object[]{floorPiece, floorPiece.bounds.center}), "patched native Aoe refuses a built floor", ref checks);
                check(!BearTrample.NaturalObstacle(actor.GetComponent<Collider>()), "players are excluded from trample", ref checks);
            }
            finally
            {
                TextInput.instance.Hide(); zdo.Set(ZDOVars.s_tamedName, oldName); zdo.Set(ZDOVars.s_tamedNameAuthor, oldAuthor);
                held = KeyCode.None; sameKeys.UnpatchSelf();
                // Velocity is written while the body is non-kinematic, and only then is the saved
                // kinematic flag put back.
                body.isKinematic = false; body.linearVelocity = oldVelocity; body.isKinematic = oldKinematic;
                AccessTools.Field(typeof(Character), "m_running").SetValue(bear, oldRunning);
                AccessTools.Field(typeof(Character), "m_lastGroundTouch").SetValue(bear, oldTouch);
                Plugin.BearTrampling.Value = oldEnabled;
                // Spawned objects go through ZNetScene.Destroy; either may still be null if a
                // check threw before it was created.
                if (log) ZNetScene.instance.Destroy(log); if (floor) ZNetScene.instance.Destroy(floor);
            }
            Plugin.Info("ISOLATED 047 WORLD passed=" + checks + " native rename/trample checks; no physical keyboard or remote peer qualification.");
            return checks;
        }
        /// <summary>
        /// Counts the check through the ref counter before testing it, and throws with the given
        /// reason when it fails.
        /// </summary>
        private static void check(bool ok, string why, ref int o) { o++; if (!ok) throw new InvalidOperationException("Taming interaction/trample: " + why); }
    }
}
