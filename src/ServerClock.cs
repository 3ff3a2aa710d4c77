/*
 * Keeps a per-world running clock in milliseconds that advances only while the server runs. The
 * server finds or creates one persistent clock ZDO, reads its stored total as a baseline and adds
 * a session stopwatch. Flush writes the total back before saves and shutdown. Every two seconds
 * Tick pushes the value to connected peers, and clients query the server as well. Clients accept
 * only non-decreasing values for their own world and treat them as stale after ten seconds.
 */
using HarmonyLib;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using UnityEngine;

namespace RenteNo;

internal static class ServerClock
{
	internal const string Prefab = "Ellavex_ServerRunningClock";
	private const string Rpc = "Ellavex_RunningClock_v1";
	private const string Milliseconds = "zf_clock_ms_v1";
	private static readonly Stopwatch session = new Stopwatch();
	private static ZDO clock;
	private static ZNet world;
	private static ZRoutedRpc registered;
	private static long baseline;
	private static long clientNow;
	private static double nextSend;
	private static double receivedAt;
	private static bool loaded;
	private static bool sample;

	internal static void RegisterPrefab()
	{
		GameObject go = new GameObject(Prefab);
		go.SetActive(false);
		UnityEngine.Object.DontDestroyOnLoad(go);
		go.AddComponent<ZNetView>().m_persistent = true;
		Jotunn.Managers.PrefabManager.Instance.AddPrefab(go);
		go.SetActive(true);
	}

	internal static void Begin(ZNet net)
	{
		Reset();
		world = net;
		if (net.IsServer())
		{
			List<ZDO> zdos = new List<ZDO>();
			int index = 1;
			// Repeats the lookup until it reports completion, collecting every clock object in the
			// world.
			while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Prefab, zdos, ref index)) {}
			if (zdos.Count > 1)
			{
				// Returning here leaves loaded and ConfigReady false, so TryNow fails on the
				// server and dependent timers stay stopped.
				Plugin.Error("Multiple server clocks found. Timers remain frozen; inspect test world.");
				return;
			}
			clock = zdos.Count == 1 ? zdos[0] : ZDOMan.instance.CreateNewZDO(Vector3.zero, Prefab.GetStableHashCode());
			clock.SetPrefab(Prefab.GetStableHashCode());
			clock.Persistent = true;
			clock.SetPosition(new Vector3(1000000f, 0f, 1000000f));
			clock.SetOwner(ZDOMan.GetSessionID());
			// The stored total carries across sessions; a newly created clock starts at 0.
			baseline = clock.GetLong(Milliseconds, 0L);
			session.Start();
			loaded = true;
			Plugin.ConfigReady = true;
			Policy.QueueRefresh();
			Plugin.Info($"Real-time clock loaded for world {net.GetWorldUID()}: {baseline}ms. Offline time excluded.");
		}
	}

	internal static void Reset()
	{
		session.Reset();
		clock = null;
		world = null;
		registered = null;
		loaded = false;
		sample = false;
		baseline = clientNow = 0L;
		nextSend = 0d;
		Plugin.ConfigReady = false;
	}

	internal static bool TryNow(out long ms)
	{
		ms = 0;
		// Time is only reported for the ZNet instance the clock began with.
		if (!world || ZNet.instance != world) return false;
		if (world.IsServer())
		{
			if (!loaded) return false;
			ms = baseline + session.ElapsedMilliseconds;
			return true;
		}
		// A client value counts only if a sample arrived within the last ten seconds and the
		// connection is up.
		if (!Plugin.ConfigReady || !sample || Time.realtimeSinceStartupAsDouble - receivedAt > 10d ||
			ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return false;
		ms = clientNow;
		return true;
	}

	internal static void Flush()
	{
		if (clock != null && clock.IsValid() && world && world.IsServer() && loaded)
		{
			clock.SetOwner(ZDOMan.GetSessionID());
			clock.Set(Milliseconds, baseline + session.ElapsedMilliseconds);
		}
	}

	internal static bool TryLeaseNow(out long ms)
	{
		if (!TryNow(out ms)) return false;
		// Clients add the time since the last sample. Example: 5000 ms received 1.5 s ago gives
		// 6500.
		if (!world.IsServer()) ms += (long)((Time.realtimeSinceStartupAsDouble - receivedAt) * 1000d);
		return true;
	}

	internal static void Tick()
	{
		if (!world || world != ZNet.instance) return;
		// Registration belongs to a ZRoutedRpc instance, so it is repeated whenever that instance
		// is replaced.
		if (ZRoutedRpc.instance != null && registered != ZRoutedRpc.instance)
		{
			registered = ZRoutedRpc.instance;
			registered.Register<ZPackage>(Rpc, Receive);
		}
		double now = Time.realtimeSinceStartupAsDouble;
		if (registered == null || now < nextSend) return;
		// Server broadcasts and client queries are limited to once every two seconds.
		nextSend = now + 2d;
		if (world.IsServer())
		{
			Flush();
			if (TryNow(out long current)) foreach (ZNetPeer peer in world.GetConnectedPeers()) Send(peer.m_uid, current);
		}
		else if (ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected)
		{
			ZPackage query = new ZPackage();
			// A false flag marks a query; replies carry true, the world UID and the time.
			query.Write(false);
			registered.InvokeRoutedRPC(world.GetServerPeer().m_uid, Rpc, query);
		}
	}

	private static void Send(long peer, long ms)
	{
		ZPackage packet = new ZPackage();
		packet.Write(true); packet.Write(world.GetWorldUID()); packet.Write(ms);
		registered.InvokeRoutedRPC(peer, Rpc, packet);
	}

	private static void Receive(long sender, ZPackage packet)
	{
		if (!world || registered == null) return;
		try
		{
			bool reply = packet.ReadBool();
			if (world.IsServer())
			{
				// The server answers queries only from known peers and ignores replies.
				if (!reply && world.GetPeer(sender) != null && TryNow(out long serverMs)) Send(sender, serverMs);
				return;
			}
			if (!reply || sender != world.GetServerPeer()?.m_uid) return;
			long worldID = packet.ReadLong(), value = packet.ReadLong();
			// Drops packets for another world, negative values and values below the last accepted
			// one, so the client clock never runs backwards.
			if (worldID != world.GetWorldUID() || value < 0 || (sample && value < clientNow)) return;
			clientNow = value; sample = true; receivedAt = Time.realtimeSinceStartupAsDouble;
		}
		catch (Exception ex)
		{
			// A malformed packet is logged by exception type only, and the accepted value stays as
			// it was.
			Plugin.Error("Invalid clock packet: " + ex.GetType().Name);
		}
	}
}

[HarmonyPatch(typeof(ZNet), "Start")]
internal static class StartClock
{
	[HarmonyPostfix, HarmonyPriority(Priority.Last)]
	private static void Postfix(ZNet __instance) => ServerClock.Begin(__instance);
}

[HarmonyPatch(typeof(ZNet), "Shutdown")]
internal static class StopClock
{
	/// <summary>
	/// Flushes while world and loaded are still set; the postfix then clears them.
	/// </summary>
	[HarmonyPrefix]
	private static void Prefix() => ServerClock.Flush();
	[HarmonyPostfix]
	private static void Postfix() => ServerClock.Reset();
}

[HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
internal static class SaveClock
{
	[HarmonyPrefix]
	private static void Prefix() => ServerClock.Flush();
}
