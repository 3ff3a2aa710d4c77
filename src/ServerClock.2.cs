/*
 * Keeps a world clock that counts only while the server runs. The server loads stored milliseconds
 * from a persistent ZDO, adds its session stopwatch, and writes the sum back on flush, save and
 * shutdown. Tick registers the routed RPC, and at most every 2 seconds the server pushes its value
 * and clients request one. Clients keep the last accepted value, which TryNow honours for 10
 * seconds and TryLeaseNow advances by local elapsed time. Begin, run after ZNet.Start, must
 * succeed before the server reports time, and Reset clears all state after shutdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo;

internal static class ServerClock
{
    internal const string Prefab = "Ellavex_ServerRunningClock";
    private const string Rpc = "Ellavex_RunningClock_v1";
    private const string Milliseconds = "zf_clock_ms_v1";
    /// <summary>
    /// Runs only on the server, from Begin until Reset, and its elapsed time is added to the stored
    /// baseline.
    /// </summary>
    private static readonly Stopwatch session = new();
    private static ZDO clock;
    private static ZNet world;
    private static ZRoutedRpc registered;
    /// <summary>
    /// baseline is the stored total at load, and clientNow is the last server value a client
    /// accepted.
    /// </summary>
    private static long baseline, clientNow;
    private static double nextSend, receivedAt;
    private static bool loaded, sample;

    internal static void RegisterPrefab()
    {
        GameObject holder = new(Prefab + "_Container");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        GameObject go = new(Prefab);
        go.SetActive(false);
        go.transform.SetParent(holder.transform, false);
        // The prefab is inactive while the view is added, and stays under an inactive holder
        // afterwards, so its Awake does not run on the template.
        go.AddComponent<ZNetView>().m_persistent = true;
        PrefabManager.Instance.AddPrefab(go);
        go.SetActive(true);
    }

    internal static void Begin(ZNet net)
    {
        Reset();
        world = net;
        if (!net.IsServer()) return;
        List<ZDO> found = new();
        int cursor = 1;
        // The iterative search returns false until it is done, so the empty loop keeps pulling
        // batches until every clock ZDO is collected.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Prefab, found, ref cursor)) { }
        // With more than one clock, loaded stays false, so server-side TryNow yields nothing.
        if (found.Count > 1)
        {
            Plugin.Error("Multiple server clocks found. Timers remain frozen; inspect test world.");
            return;
        }
        // An existing clock is reused and resumes its stored count; a world without one gets a new
        // ZDO.
        clock = found.Count == 1 ? found[0] : ZDOMan.instance.CreateNewZDO(Vector3.zero, Prefab.GetStableHashCode());
        clock.SetPrefab(Prefab.GetStableHashCode());
        clock.Persistent = true;
        clock.SetPosition(new Vector3(1000000f, 0f, 1000000f));
        // Owning the ZDO lets this server write the count.
        clock.SetOwner(ZDOMan.GetSessionID());
        // A freshly created clock has no stored value and starts from 0.
        baseline = clock.GetLong(Milliseconds);
        session.Start();
        loaded = true;
        Plugin.ConfigReady = true;
        Policy.QueueRefresh();
        Plugin.Info($"Real-time clock loaded for world {net.GetWorldUID()}: {baseline}ms. Offline time excluded.");
    }

    internal static void Reset()
    {
        session.Reset();
        clock = null;
        world = null;
        registered = null;
        loaded = sample = false;
        baseline = clientNow = 0;
        nextSend = 0;
        Plugin.ConfigReady = false;
    }

    internal static bool TryNow(out long ms)
    {
        ms = 0;
        // Values hold only for the ZNet that Begin saw. After shutdown or a new session, TryNow
        // fails until Begin runs again.
        if (!world || ZNet.instance != world) return false;
        if (world.IsServer())
        {
            if (!loaded) return false;
            // Example: a stored 60000 ms plus 5000 ms of this session gives 65000.
            ms = baseline + session.ElapsedMilliseconds;
            return true;
        }
        // A client needs a sample at most 10 seconds old and a live connection, or it reports no
        // time.
        if (!Plugin.ConfigReady || !sample
            || Time.realtimeSinceStartupAsDouble - receivedAt > 10
            || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return false;
        ms = clientNow;
        return true;
    }

    internal static void Flush()
    {
        if (clock == null || !clock.IsValid() || !world || !world.IsServer() || !loaded) return;
        clock.SetOwner(ZDOMan.GetSessionID());
        // Persisting the running sum means a restart resumes from it, so time while the server is
        // down is never counted.
        clock.Set(Milliseconds, baseline + session.ElapsedMilliseconds);
    }

    internal static bool TryLeaseNow(out long ms)
    {
        if (!TryNow(out ms)) return false;
        // Clients add the time since the sample arrived. A sample of 65000 received 1.5 s ago
        // leases as 66500.
        if (!world.IsServer())
            ms += (long)((Time.realtimeSinceStartupAsDouble - receivedAt) * 1000);
        return true;
    }

    internal static void Tick()
    {
        if (!world || world != ZNet.instance) return;
        // The handler is registered again whenever ZRoutedRpc.instance is a different object, so a
        // new instance also gets it.
        if (ZRoutedRpc.instance != null && registered != ZRoutedRpc.instance)
        {
            registered = ZRoutedRpc.instance;
            registered.Register<ZPackage>(Rpc, Receive);
        }

        double now = Time.realtimeSinceStartupAsDouble;
        if (registered == null || now < nextSend) return;
        // Both the server push and the client request run at most once every 2 seconds.
        nextSend = now + 2;
        if (world.IsServer())
        {
            // Flushing first keeps the stored value in step with the one pushed to peers.
            Flush();
            if (TryNow(out long value))
                foreach (ZNetPeer peer in world.GetConnectedPeers())
                    Send(peer.m_uid, value);
        }
        else if (ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected)
        {
            // A leading false marks a request, and responses start with true.
            ZPackage package = new();
            package.Write(false);
            registered.InvokeRoutedRPC(world.GetServerPeer().m_uid, Rpc, package);
        }
    }

    private static void Send(long peer, long ms)
    {
        ZPackage package = new();
        package.Write(true);
        package.Write(world.GetWorldUID());
        package.Write(ms);
        registered.InvokeRoutedRPC(peer, Rpc, package);
    }

    private static void Receive(long sender, ZPackage packet)
    {
        if (!world || registered == null) return;
        // Malformed packets throw while being read, and the exception is logged by type name
        // instead of propagating.
        try
        {
            bool response = packet.ReadBool();
            if (world.IsServer())
            {
                if (!response && world.GetPeer(sender) != null && TryNow(out long value)) Send(sender, value);
                return;
            }
            // Clients accept only responses sent by their server peer.
            if (!response || sender != world.GetServerPeer()?.m_uid) return;
            long uid = packet.ReadLong(), ms = packet.ReadLong();
            // Samples from another world, negative values and values behind the last accepted one
            // are dropped, so clientNow never moves backwards.
            if (uid != world.GetWorldUID() || ms < 0 || (sample && ms < clientNow)) return;
            clientNow = ms;
            sample = true;
            receivedAt = Time.realtimeSinceStartupAsDouble;
        }
        catch (Exception e) { Plugin.Error("Invalid clock packet: " + e.GetType().Name); }
    }
}

[HarmonyPatch(typeof(ZNet), "Start")]
internal static class StartClock
{
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix(ZNet __instance) => ServerClock.Begin(__instance);
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
internal static class StopClock
{
    /// <summary>
    /// Flush runs while clock and world are still set, and Reset clears them once shutdown has
    /// finished.
    /// </summary>
    [HarmonyPrefix] private static void Prefix() => ServerClock.Flush();
    [HarmonyPostfix] private static void Postfix() => ServerClock.Reset();
}

[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
internal static class SaveClock
{
    /// <summary>
    /// Saving flushes first so the saved world holds the current count.
    /// </summary>
    [HarmonyPrefix] private static void Prefix() => ServerClock.Flush();
}
