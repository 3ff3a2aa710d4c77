/*
 * Runs a one-time, in-memory regression check of the server running-clock prefab, then runs later
 * diagnostics that share the same fixture. Inspect acts only in batch mode with the command-line
 * flag and only when no network singletons exist. It builds an inactive GameObject, installs ZNet,
 * ZNetScene, ZDOMan and ZRoutedRpc singletons through reflection and creates one persistent clock
 * ZDO. It then drives native scene creation, ZDO serialization and the ServerClock begin, flush
 * and reset cycle against that ZDO. Each check goes through pass, and the finally block restores
 * or clears every static the fixture touched.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RenteNo;

// Passive memory fixture for the server running clock; no streaming world save.
internal static class Release030Diagnostics
{
    internal static void Inspect()
    {
        // Without the headless flag the method returns before touching any state, so normal play
        // is unaffected.
        if (!Application.isBatchMode ||
            !Environment.GetCommandLineArgs().Contains("-zf-clock-regression")) return;
        // The fixture overwrites these singleton fields, and the finally block sets them to null.
        // A live world must therefore refuse the run.
        if (ZNet.instance || ZNetScene.instance || ZDOMan.instance != null ||
            ZRoutedRpc.instance != null)
        {
            Plugin.Error("ISOLATED 030 refused: network world already exists");
            return;
        }
        GameObject fixture = new("ZF_030_inactive_clock_fixture");
        // Deactivating the root before adding ZNet, Game and ZNetScene keeps Unity from calling
        // their Awake. They stay bare components whose singletons are assigned by hand below.
        fixture.SetActive(false);
        FieldInfo net = AccessTools.Field(typeof(ZNet), "m_instance");
        FieldInfo scene = AccessTools.Field(typeof(ZNetScene), "s_instance");
        FieldInfo dom = AccessTools.Field(typeof(ZDOMan), "s_instance");
        FieldInfo rpc = AccessTools.Field(typeof(ZRoutedRpc), "s_instance");
        FieldInfo server = AccessTools.Field(typeof(ZNet), "m_isServer");
        FieldInfo world = AccessTools.Field(typeof(ZNet), "m_world");
        // Only the server flag, world and Game are saved for restoration. The guard above already
        // proved the four singleton fields were empty.
        object oldServer = server.GetValue(null), oldWorld = world.GetValue(null);
        Game oldGame = Game.instance;
        // Saved because chained diagnostics such as 031 set ConfigReady to true.
        bool oldReady = Plugin.ConfigReady;
        List<GameObject> garbage = new();
        var warnings = new List<string>();
        int checks = 0;
        ZDO clock = null;
        // Counts only the native warning for a ZDO that the created object did not consume. Later
        // checks expect exactly 2 from the control passes and no further ones.
        Application.LogCallback log = (message, stack, type) =>
        {
            if (message.Contains("not used when creating object Ellavex_ServerRunningClock"))
                warnings.Add(message);
        };
        // A failed check throws with its reason, which skips all remaining checks and reaches the
        // catch. checks feeds the count in the success message.
        Action<bool, string> pass = (ok, reason) =>
        {
            if (!ok) throw new InvalidOperationException(reason);
            checks++;
        };
        try
        {
            // Precondition: ZNetView's static init-ZDO handoff must be idle before the fixture
            // uses it.
            pass(!ZNetView.m_forceDisableInit && ZNetView.m_initZDO == null &&
                 !ZNetView.m_useInitZDO, "Native init state clean");
            GameObject template =
                Jotunn.Managers.PrefabManager.Instance.GetPrefab("Ellavex_ServerRunningClock");
            pass(template.activeSelf && !template.activeInHierarchy,
                 "Registered template activeSelf, dormant in Jotunn container");
            // The registered template must be persistent and must not already hold a ZDO.
            pass(template.GetComponent<ZNetView>().m_persistent &&
                 template.GetComponent<ZNetView>().GetZDO() == null,
                 "Template never creates a stray ZDO");
            // The fixture ZNet becomes the singleton in server mode with a new World. The existing
            // Game is reused if there is one, otherwise a fixture Game is installed.
            ZNet n = fixture.AddComponent<ZNet>();
            net.SetValue(null, n);
            server.SetValue(null, true);
            world.SetValue(null, new World { m_uid = 731030 });
            if (!Game.instance)
            {
                AccessTools.Property(typeof(Game), "instance").SetValue(
                    null, fixture.AddComponent<Game>(), null);
            }
            // The finally block clears the ZDOMan and ZRoutedRpc singleton fields, so these
            // instances do not outlive the method.
            ZRoutedRpc r = new(true);
            ZDOMan z = new(512);
            r.SetUID(ZDOMan.GetSessionID());
            ZNetScene scn = fixture.AddComponent<ZNetScene>();
            scene.SetValue(null, scn);
            // The private prefab table and instance map are read directly. This lets the test
            // register the prefab by hash and count scene registrations.
            var prefabs = (Dictionary<int, GameObject>)
                AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scn);
            var instances = (Dictionary<ZDO, ZNetView>)
                AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(scn);
            int hash = StringExtensionMethods.GetStableHashCode(
                "Ellavex_ServerRunningClock");
            prefabs[hash] = template;
            // The clock ZDO is keyed by the stable hash of the prefab name, matching the entry
            // just placed in prefabs.
            clock = z.CreateNewZDO(new Vector3(1000000f, 0f, 1000000f), hash);
            clock.SetPrefab(hash);
            clock.Persistent = true;
            // This stored value is the baseline that the identity, serialization and resume checks
            // compare against.
            const long durableMs = 784408;
            clock.Set("zf_clock_ms_v1", durableMs);
            ZDOID uid = clock.m_uid;
            MethodInfo create = AccessTools.Method(typeof(ZNetScene), "CreateObject");
            MethodInfo distant =
                AccessTools.Method(typeof(ZNetScene), "CreateDistantObjects");
            Application.logMessageReceived += log;
            // Control copy: instantiated under the inactive fixture, deactivated and registered
            // under the same hash, so CreateObject builds an inactive object.
            GameObject old = UnityEngine.Object.Instantiate(template, fixture.transform, false);
            old.name = "Ellavex_ServerRunningClock";
            old.SetActive(false);
            prefabs[hash] = old;
            // Old inactive prefab: native creation skips Awake and leaves the ZDO unclaimed.
            for (int i = 0; i < 2; i++)
            {
                // Each control pass must leave clock.Created false and the instance map empty, and
                // must log one warning. The copy is destroyed at once, so garbage holds only live
                // objects.
                GameObject outdated = (GameObject)create.Invoke(scn, new object[] { clock });
                garbage.Add(outdated);
                pass(!clock.Created && outdated.GetComponent<ZNetView>().GetZDO() == null &&
                     instances.Count == 0, "Old inactive prefab leaves same ZDO unclaimed");
                UnityEngine.Object.DestroyImmediate(outdated);
                garbage.Remove(outdated);
            }
            // Two control passes give exactly two warnings.
            pass(warnings.Count == 2, "Native warning reproduced twice for the same ZDO");
            // With the real template restored, creation must adopt the exact clock ZDO and clear
            // ZNetView's static handoff.
            prefabs[hash] = template;
            GameObject first = (GameObject)create.Invoke(scn, new object[] { clock });
            garbage.Add(first);
            ZNetView came = first.GetComponent<ZNetView>();
            pass(first.activeInHierarchy && came.IsValid() &&
                 came.GetZDO() == clock, "Fixed Awake consumes exact supplied ZDO");
            pass(ZNetView.m_initZDO == null && !ZNetView.m_useInitZDO &&
                 clock.Created && instances[clock] == came,
                 "Native scene registers clock once");
            // Only the saved clock matches its prefab, and repeated creation passes skip it.
            var found = new List<ZDO>();
            // The search is resumable: serial is a cursor passed by ref, and the call is repeated
            // until it reports completion.
            int serial = 1;
            while (!z.GetAllZDOsWithPrefabIterative(
                "Ellavex_ServerRunningClock", found, ref serial)) { }
            pass(found.Count == 1 && found[0] == clock,
                 "Existing saved clock remains the only matching ZDO");
            var created = new List<ZDO> { clock };
            // CreateDistantObjects gets a list already holding the created clock. Reflection
            // copies the ref and out arguments back into args, so args[2] is read as the number
            // created. It must be 0 on all 1000 passes.
            for (int i = 0; i < 1000; i++)
            {
                object[] args = { created, 10, 0 };
                distant.Invoke(scn, args);
                pass((int)args[2] == 0 && instances.Count == 1 && warnings.Count == 2,
                     "Created clock skipped on subsequent native creation passes");
            }
            // 784408 is the same value as durableMs.
            pass(clock.m_uid == uid && clock.GetLong("zf_clock_ms_v1", 0L) == 784408,
                 "Identity and recorded milliseconds unchanged by creation");
            // Native ZDO serialization path retains the old clock schema.
            ZPackage serialized = new ZPackage();
            // Zeroing the field between Serialize and Deserialize proves the restored value came
            // from the package and not from memory.
            clock.Serialize(serialized);
            clock.Set("zf_clock_ms_v1", 0L);
            clock.Deserialize(new ZPackage(serialized.GetArray()));
            pass(clock.Persistent && clock.GetPrefab() == hash && clock.m_uid == uid &&
                 clock.GetLong("zf_clock_ms_v1", 0L) == durableMs,
                 "Native ZDO serialization retains old clock schema");
            // Beginning a session resumes from the saved milliseconds.
            ServerClock.Begin(n);
            // The private session Stopwatch is stopped so running time is frozen. This lets
            // resumed, flushed and afterRestart be compared exactly.
            var session = (Stopwatch)AccessTools.Field(typeof(ServerClock), "session").GetValue(null);
            session.Stop();
            pass(ServerClock.TryNow(out long resumed) && resumed >= durableMs,
                 "Begin resumes stored running time");
            // With the stopwatch stopped, Flush must store exactly the value TryNow returned.
            ServerClock.Flush();
            long flushed = clock.GetLong("zf_clock_ms_v1", 0L);
            pass(flushed == resumed,
                 "Flush writes elapsed running time into original record");
            // Stopped server has no readable clock: movement/growth cannot advance.
            ServerClock.Reset();
            pass(!ServerClock.TryNow(out long _),
                 "Stopped clock cannot advance gameplay");
            // Example: if flushed is 784408, afterRestart must fall in [784408, 785408). The
            // restart starts from the stored value with no catch-up for time offline.
            ServerClock.Begin(n);
            session.Stop();
            pass(ServerClock.TryNow(out long afterRestart) &&
                 afterRestart >= flushed && afterRestart - flushed < 1000,
                 "Restart retains baseline, no offline catch-up");
            // Ages computed against the same start value (100000) from resumed and from
            // afterRestart must differ by less than one second.
            pass(Math.Abs(ProgressMath.AgeSeconds(resumed, 100000) -
                 ProgressMath.AgeSeconds(afterRestart, 100000)) < 1.0,
                 "Growth/gestation retain elapsed age across restart");
            pass(clock.m_uid == uid && instances.Count == 1 && warnings.Count == 2,
                 "Restart reuses same clock without network-create warnings");
            // The view is detached and unregistered, and its object destroyed. Creating again from
            // the same ZDO must adopt it on the first attempt with no new warning.
            came.ResetZDO();
            instances.Remove(clock);
            UnityEngine.Object.DestroyImmediate(first);
            garbage.Remove(first);
            GameObject second = (GameObject)create.Invoke(scn, new object[] { clock });
            garbage.Add(second);
            pass(ReferenceEquals(second.GetComponent<ZNetView>().GetZDO(), clock) &&
                 clock.Created && instances.Count == 1 && warnings.Count == 2,
                 "Native re-instantiation consumes same ZDO without retry");
            // The following diagnostics run while the fixture singletons are still installed. Each
            // receives the fixture transform, so destroying the fixture also removes objects
            // parented under it.
            Release031Diagnostics.Inspect(fixture.transform);
            Release032Diagnostics.Inspect(fixture.transform);
            Release034Diagnostics.Inspect(fixture.transform);
            Release035Diagnostics.Inspect(fixture.transform);
            Release036Diagnostics.Inspect(fixture.transform);
            Release037Diagnostics.Inspect(fixture.transform);
            Release038Diagnostics.Inspect(fixture.transform);
            Release040Diagnostics.Inspect(fixture.transform);
            Release041Diagnostics.Inspect(fixture.transform);
            Release042Diagnostics.Inspect(fixture.transform);
            Release043Diagnostics.Inspect(fixture.transform);
            Release044Diagnostics.Inspect(fixture.transform);
            Release045Diagnostics.Inspect(fixture.transform);
            Release046Diagnostics.Inspect(fixture.transform);
            Release048Diagnostics.Inspect(fixture.transform);
            Release049Diagnostics.Inspect(fixture.transform);
            Release050Diagnostics.Inspect(fixture.transform);
            // The figures in this message are fixed text; only checks and afterRestart come from
            // the run.
            Plugin.Info($"ISOLATED 030 {checks} native clock checks passed; " +
                "oldControlWarnings=2 fixedWarnings=0 creationPasses=1000 " +
                "originalMs=784408 resumedMs=" + afterRestart +
                " sameZDO=True. Standalone memory fixture; no loaded world, disk " +
                "save, DatHost soak or two-client validation.");
        }
        catch (Exception error)
        {
            Plugin.Error("ISOLATED 030 FAILED " + error);
        }
        finally
        {
            // Unhooked first so teardown logging cannot add to warnings.
            Application.logMessageReceived -= log;
            ServerClock.Reset();
            foreach (GameObject g in garbage)
                if (g) UnityEngine.Object.DestroyImmediate(g);
            // clock is still null if a check failed before the ZDO was created.
            clock?.Reset();
            UnityEngine.Object.DestroyImmediate(fixture);
            net.SetValue(null, null);
            scene.SetValue(null, null);
            dom.SetValue(null, null);
            rpc.SetValue(null, null);
            server.SetValue(null, oldServer);
            world.SetValue(null, oldWorld);
            AccessTools.Property(typeof(Game), "instance").SetValue(null, oldGame, null);
            // Cleared even if a creation threw while the static handoff was set.
            ZNetView.m_initZDO = null;
            ZNetView.m_useInitZDO = false;
            Plugin.ConfigReady = oldReady;
        }
    }
}
