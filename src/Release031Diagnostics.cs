/*
 * Tests the pregnancy-advance command on seven species, using the ZNet, ZDOMan and ServerClock
 * fixture installed by the caller. For each species it builds a Procreation with a hand-wired
 * ZNetView and a locally owned ZDO that became pregnant ten seconds earlier. It then drives
 * PregnancyAdvance.ApplyOwner, the Request and Apply handlers through reflection, and the native
 * IsDue and ResetPregnancy methods, checking due state and stored fields after each step. Network
 * time and ConfigReady are restored and all ZDOs destroyed in finally.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RenteNo;

// Real native IsDue methods mutate memory fixtures only; no loaded world save.
internal static class Release031Diagnostics
{
    /// <summary>
    /// Relies on ZNet.instance and ZDOMan.instance already being installed, as
    /// Release030Diagnostics does before calling this.
    /// </summary>
    internal static void Inspect(Transform root)
    {
        int checks = 0;
        var garbage = new List<GameObject>();
        var zdos = new List<ZDO>();
        bool oldReady = Plugin.ConfigReady;
        // Network time is pinned so GetTime stays fixed throughout. The final per-species check
        // confirms that no advance changed it.
        FieldInfo netime = AccessTools.Field(typeof(ZNet), "m_netTime");
        object oldTime = netime.GetValue(ZNet.instance);
        try
        {
            netime.SetValue(ZNet.instance, 2040.0);
            Plugin.ConfigReady = true;
            PregnancyAdvance.Tick();
            MethodInfo due = AccessTools.Method(typeof(Procreation), "IsDue");
            MethodInfo reset = AccessTools.Method(typeof(Procreation), "ResetPregnancy");
            var species = new[] { "Lox", "Wolf", "Boar", "Hen", "OtherModBreeder",
                "Bjorn", "Hare" };
            // The native pregnancy began 10 s before the pinned time, stored in ticks. Against a
            // 28800 s duration it is not due yet.
            long pregnant = ZNet.instance.GetTime().AddSeconds(-10).Ticks;
            foreach (string prefab in species)
            {
                GameObject fixture = new(prefab);
                fixture.transform.SetParent(root, false);
                garbage.Add(fixture);
                ZNetView view = fixture.AddComponent<ZNetView>();
                Procreation p = fixture.AddComponent<Procreation>();
                p.m_pregnancyDuration = 28800f;
                ZDO z = ZDOMan.instance.CreateNewZDO(
                    new Vector3(1000001f, 0f, 1000001f),
                    prefab.GetStableHashCode());
                zdos.Add(z);
                z.SetPrefab(prefab.GetStableHashCode());
                // Owned by the local session so ApplyOwner accepts it. The owner test below
                // changes this temporarily.
                z.SetOwner(ZDOMan.GetSessionID());
                z.Set(ZDOVars.s_pregnant, pregnant);
                // Independent growth state must not affect pregnancy due progress.
                z.Set("zf_growth_start_v1", 123456L);
                // The components were added without network init, so their private ZDO and view
                // references are wired by reflection.
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, z);
                AccessTools.Field(typeof(Procreation), "m_nview").SetValue(p, view);
                // Species reported as legacy also get a clock-based start 10000 ms before now.
                // This matches the 10 s native offset.
                bool legacy = CreatureState.Breeding(p);
                ServerClock.TryNow(out long breeding);
                if (legacy)
                {
                    z.Set("zf_pregnancy_start_v1", breeding - 10000L);
                }
                Assert(!(bool)due.Invoke(p, Array.Empty<object>()),
                    prefab + " initially not due");
                string first = Guid.NewGuid().ToString("N");
                // Example: advancing 3600000 ms adds 3600 s to the existing 10 s, giving an age of
                // 3610 s. That is still under 28800 s, so the animal is not due.
                Assert(PregnancyAdvance.ApplyOwner(p, pregnant, 3600000, first, false)
                    .Contains("remaining before"), prefab + " production owner operation succeeds");
                double gestationAge = legacy
                    ? ProgressMath.AgeSeconds(
                        breeding, z.GetLong("zf_pregnancy_start_v1", 0L))
                    : NativePregnancy.AgeSeconds(z,
                        ZNet.instance.GetTime().Ticks);
                Assert(Math.Abs(gestationAge - 3610.0) < 0.01 &&
                    !(bool)due.Invoke(p, Array.Empty<object>()),
                    prefab + " partial advance exact, not due");
                // This is the exact duplicate-RPC/retry condition.
                long offset = z.GetLong("zf_native_pregnancy_advance_ms_v1", 0L);
                long start = z.GetLong("zf_pregnancy_start_v1", 0L);
                // Reusing the same operation id must return Already applied and change nothing.
                Assert(PregnancyAdvance.ApplyOwner(p, pregnant, 3600000, first, false)
                    .StartsWith("Already applied") &&
                    z.GetLong("zf_native_pregnancy_advance_ms_v1", 0L) == offset &&
                    z.GetLong("zf_pregnancy_start_v1", 0L) == start,
                    prefab + " replay not applied twice");
                // A request and a forged grant from another peer are both ignored.
                ZPackage authorized = BreedingWire.New(
                    ZNet.instance.GetWorldUID());
                authorized.Write(Guid.NewGuid().ToString("N"));
                authorized.Write(z.m_uid);
                authorized.Write(604800000L);
                authorized.Write(false);
                // Request is invoked as if sent by peer long.MaxValue, which is not the local
                // session. Apply then receives a grant package from the same peer.
                AccessTools.Method(typeof(PregnancyAdvance), "Request")
                    .Invoke(null, new object[] {
                        long.MaxValue, BreedingWire.Reader(authorized) });
                ZPackage forged = BreedingWire.New(
                    ZNet.instance.GetWorldUID());
                forged.Write(Guid.NewGuid().ToString("N"));
                forged.Write(z.m_uid);
                forged.Write(pregnant);
                forged.Write(604800000L);
                forged.Write(false);
                AccessTools.Method(typeof(PregnancyAdvance), "Apply")
                    .Invoke(null, new object[] {
                        long.MaxValue, BreedingWire.Reader(forged) });
                Assert(z.GetLong("zf_native_pregnancy_advance_ms_v1", 0L) == offset &&
                    z.GetLong("zf_pregnancy_start_v1", 0L) == start,
                    prefab + " unauthorized request and forged grant ignored");
                string rejectChange = Guid.NewGuid().ToString("N");
                // A pregnancy timestamp one tick off from the stored one is refused.
                Assert(PregnancyAdvance.ApplyOwner(p, pregnant + 1L, 1000, rejectChange, false)
                    .StartsWith("Refused"), prefab + " changed pregnancy rejected");
                // The owner is moved away, then restored so later steps run as owner again.
                z.SetOwner(long.MaxValue);
                Assert(PregnancyAdvance.ApplyOwner(p, pregnant, 1000,
                    Guid.NewGuid().ToString("N"), false).StartsWith("Refused"),
                    prefab + " changed owner rejected");
                z.SetOwner(ZDOMan.GetSessionID());
                // A non-finite native duration is refused.
                p.m_pregnancyDuration = float.NaN;
                Assert(PregnancyAdvance.ApplyOwner(p, pregnant, 1000,
                    Guid.NewGuid().ToString("N"), false).StartsWith("Refused"),
                    prefab + " invalid duration rejected");
                p.m_pregnancyDuration = 28800f;
                // 604800000 ms is 604800 s, far past 28800 s, so IsDue must now be true while the
                // native pregnant timestamp stays unchanged.
                PregnancyAdvance.ApplyOwner(p, pregnant, 604800000,
                    Guid.NewGuid().ToString("N"), false);
                Assert((bool)due.Invoke(p, Array.Empty<object>()) &&
                    z.GetLong(ZDOVars.s_pregnant, 0L) == pregnant,
                    prefab + " reaches due with native pregnancy retained");
                Assert(z.GetLong("zf_growth_start_v1", 0L) == 123456L &&
                    (double)netime.GetValue(ZNet.instance) == 2040.0,
                    prefab + " growth/world time unchanged");
                // Legacy saves keep their signed start; native ones keep no start and earn credit.
                Assert(legacy
                    ? z.GetLong("zf_pregnancy_start_v1", 0L) < 0L &&
                        z.GetBool("zf_pregnancy_signed_v1", false) &&
                        NativePregnancy.Credit(z) == 0
                    : !CreatureState.HasPregnancyStart(z) &&
                        NativePregnancy.Credit(z) > 0,
                    prefab + " original clock semantics retained");
                // Due progress survives native ZDO serialization.
                ZPackage changed = new ZPackage();
                // Both fields are overwritten between Serialize and Deserialize, so due state must
                // come from the package.
                z.Serialize(changed);
                z.Set("zf_native_pregnancy_advance_ms_v1", 0L);
                z.Set("zf_pregnancy_start_v1", -1L);
                z.Deserialize(new ZPackage(changed.GetArray()));
                Assert((bool)due.Invoke(p, Array.Empty<object>()),
                    prefab + " due progress survives actual ZDO serialization");
                // A fresh native pregnancy gets no stale credit.
                if (!legacy)
                {
                    // Restarting the native pregnancy at the current time must drop the credit
                    // earned by the previous one.
                    z.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
                    Assert(NativePregnancy.Credit(z) == 0 &&
                        !(bool)due.Invoke(p, Array.Empty<object>()),
                        prefab + " stale credit cannot affect next pregnancy");
                }
                reset.Invoke(p, Array.Empty<object>());
                Assert(z.GetLong(ZDOVars.s_pregnant, 0L) == 0L &&
                    z.GetLong("zf_native_pregnancy_advance_ms_v1", 0L) == 0L &&
                    z.GetLong("zf_native_pregnancy_advance_id_v1", 0L) == 0L,
                    prefab + " native reset clears advance");
                // After reset there is no pregnancy, and the command must refuse instead of
                // creating one.
                Assert(PregnancyAdvance.ApplyOwner(p, pregnant, 1000,
                    Guid.NewGuid().ToString("N"), false).StartsWith("Refused") &&
                    z.GetLong(ZDOVars.s_pregnant, 0L) == 0L,
                    prefab + " command never creates pregnancy");
                // Detaches the view before the GameObject and ZDO are destroyed in finally.
                view.ResetZDO();
            }
            Plugin.Info($"ISOLATED 031 {checks} pregnancy checks passed: 7 species, " +
                "production owner operation, native IsDue/reset, partial/due/replay, " +
                "authorization rejection, changed pregnancy/owner, native epoch, ZDO " +
                "persistence and next-pregnancy isolation. No birth spawned, live " +
                "administrator session or two-client validation.");
        }
        catch (Exception error)
        {
            Plugin.Error("ISOLATED 031 FAILED " + error);
        }
        finally
        {
            netime.SetValue(ZNet.instance, oldTime);
            Plugin.ConfigReady = oldReady;
            foreach (GameObject g in garbage)
                if (g) UnityEngine.Object.DestroyImmediate(g);
            // Ownership is reset first so each ZDO is locally owned when destroyed, even if a
            // failure left the foreign owner from the owner test.
            foreach (ZDO z in zdos) { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
        }
        // Local helper: throws on the first failed check, which skips later checks and species;
        // otherwise counts it for the summary.
        void Assert(bool ok, string reason)
        {
            if (!ok) throw new InvalidOperationException(reason);
            checks++;
        }
    }
}
