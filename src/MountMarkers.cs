/*
 * Tracks tamed creatures of selected prefabs and shows each one as a minimap pin. On the server,
 * Tick scans ZDOs one prefab at a time in bounded steps, adds creatures loaded in the scene, and
 * drops stale entries from registry before rebuilding records. Clients instead send a request RPC
 * at most every two seconds, and Receive replaces their records with the server's reply. Refresh
 * matches the pins to the records and visibility rules, the UpdatePins postfix calls Style to size
 * and tint the pins, and Hover draws a tooltip listing the pins under the cursor. Reset clears all
 * of the shared static state whenever the ZNet instance changes or goes away.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RenteNo
{
    static class MountMarkers
    {
        /// <summary>
        /// RPC name registered on each ZRoutedRpc instance; requests and responses both use it and
        /// are told apart by their first bool.
        /// </summary>
        const string Rpc = "Ellavex_AnimalMap_v2";
        /// <summary>
        /// Gives the order in which prefabs are scanned, and a fallback hash lookup in SpeciesName.
        /// </summary>
        internal static readonly string[] Species = CreatureMapCatalog.Portraits;
        /// <summary>
        /// Keyed by the prefab hash taken from ZNetScene's named prefab table and filled only by
        /// Discover; Reset is the only thing that empties it.
        /// </summary>
        static readonly Dictionary<int, PrefabInfo> prefabs = new Dictionary<int, PrefabInfo>();
        /// <summary>
        /// Server-side set of eligible ZDOs that persists across scans; records is rebuilt from it
        /// on every server tick.
        /// </summary>
        static readonly Dictionary<ZDOID, ZDO> registry = new Dictionary<ZDOID, ZDO>();
        /// <summary>
        /// Source for every pin: derived from registry on the server, and replaced as a whole by
        /// validated packets on a client.
        /// </summary>
        static readonly Dictionary<ZDOID, Record> records = new Dictionary<ZDOID, Record>();
        static readonly Dictionary<ZDOID, Minimap.PinData> pins = new Dictionary<ZDOID, Minimap.PinData>();
        /// <summary>
        /// Time of the last answered request for each peer, used for rate limiting; entries for
        /// disconnected peers are pruned when a scan starts.
        /// </summary>
        static readonly Dictionary<long, double> requests = new Dictionary<long, double>();
        static readonly List<ZDO> scan = new List<ZDO>();
        static readonly FieldInfo PinList = AccessTools.Field(typeof(Minimap), "m_pins");
        static readonly FieldInfo Dirty = AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");
        static readonly FieldInfo PrefabList = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        /// <summary>
        /// A weak table, so each ZRoutedRpc instance gets Register called once without the table
        /// keeping that instance alive.
        /// </summary>
        static readonly ConditionalWeakTable<ZRoutedRpc, object> registrations = new ConditionalWeakTable<ZRoutedRpc, object>();
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// next limits Tick to one pass per 2 seconds; nextScan spaces full scans 60 seconds apart.
        /// </summary>
        static ZRoutedRpc routed; static ZNet world; static Minimap map; static double next, nextScan;
        static string[] scanPrefabs = Array.Empty<string>();
        /// <summary>
        /// index is the cursor for the iterative ZDO query; it starts at 1 and is set back to 1
        /// each time a prefab completes.
        /// </summary>
        static int speciesIndex, index = 1; static bool scanning;
        static Vector2 hoverScroll;
        static GUIStyle hoverStyle;
        static Rect hoverRect;
        static string hoverText = "";
        /// <summary>
        /// Tooltip grace deadline, extended by 0.4 seconds while the cursor is over a pin.
        /// </summary>
        static float hoverUntil;
        /// <summary>
        /// Limits packet error logging to once every 30 seconds.
        /// </summary>
        static float nextPacketError;

        internal static Record[] Snapshot() => records.Values.ToArray();
        static AnimalMapPreferences Preferences => PresetLibrary.Personal.animalMap;
        /// <summary>
        /// Keeps only non-player Character prefabs whose name passes MountBridgeRules.Prefab, and
        /// overwrites entries by hash.
        /// </summary>
        static void Discover()
        {
            if (!ZNetScene.instance) return;
            foreach (var entry in (Dictionary<int, GameObject>)PrefabList.GetValue(ZNetScene.instance))
            {
                var prefab = entry.Value;
                var character = prefab ? prefab.GetComponent<Character>() : null;
                if (!character || character is Player || !MountBridgeRules.Prefab(prefab.name)) continue;
                prefabs[entry.Key] = new PrefabInfo { Prefab = prefab.name, Species = AnimalSexState.Species(character), Name = character.m_name };
            }
        }
        internal static string SpeciesName(int prefab)
        {
            // An undiscovered hash falls back to a Species entry with the same stable hash; an
            // empty result makes the ZDO ineligible.
            if (!prefabs.TryGetValue(prefab, out var info))
            {
                var fallback = Species.FirstOrDefault(s => s.GetStableHashCode() == prefab);
                return fallback ?? "";
            }
            return info.Species;
        }
        internal static bool Eligible(ZDO z)
        {
            // A missing health value defaults to 1, so it passes; a ZDO that is untamed, has zero
            // health or has no species name is rejected.
            return z != null && z.IsValid() && z.GetBool(ZDOVars.s_tamed, false) && z.GetFloat(ZDOVars.s_health, 1f) > 0 && SpeciesName(z.GetPrefab()).Length > 0;
        }
        internal static bool Tracks(Character c)
        {
            // Checks the live Character and needs a discovered prefab, with no Species hash
            // fallback.
            return Plugin.Markers.Value && c && !(c is Player) && c.IsTamed() && !c.IsDead() && prefabs.ContainsKey(Utils.GetPrefabName(c.gameObject).GetStableHashCode());
        }
        static Record Read(ZDO z)
        {
            // Precondition: the ZDO's prefab hash must be in prefabs, or the indexer throws.
            var info = prefabs[z.GetPrefab()];
            return new Record { Id = z.m_uid, Prefab = info.Prefab, Species = info.Species, Position = z.GetPosition(), Name = z.GetString(ZDOVars.s_tamedName, ""), Level = z.GetInt(ZDOVars.s_level, 1) };
        }
        internal static void Tick()
        {
            // When networking, the scene or config is not available, state is torn down once and
            // then left alone.
            if (!ZNet.instance || ZDOMan.instance == null || !ZNetScene.instance || !Plugin.ConfigReady)
            {
                if (world != null) Reset();
                return;
            }
            // A new ZNet instance means a new session, so the old state is cleared and prefabs are
            // discovered again.
            if (world != ZNet.instance) { Reset(); world = ZNet.instance; Discover(); }
            if (routed != ZRoutedRpc.instance && ZRoutedRpc.instance != null)
            {
                routed = ZRoutedRpc.instance;
                if (!registrations.TryGetValue(routed, out var _))
                {
                    routed.Register<ZPackage>(Rpc, Receive);
                    registrations.Add(routed, new object());
                }
            }
            // Everything below runs at most once every 2 real-time seconds, and only after an RPC
            // instance exists.
            var now = Time.realtimeSinceStartupAsDouble; if (now < next || routed == null) return; next = now + 2;
            // With markers off, the data is dropped so that Refresh removes every pin.
            if (!Plugin.Markers.Value) { records.Clear(); registry.Clear(); Refresh(); return; }
            if (world.IsServer())
            {
                // A full scan starts only after the previous one has finished and 60 seconds have
                // passed since the last start.
                if (!scanning && now >= nextScan)
                {
                    Discover();
                    speciesIndex = 0; index = 1; scan.Clear(); nextScan = now + 60; scanning = true;
                    // Prefabs are sorted by their species' position in Species; species not in the
                    // list get key 100. Distinct drops repeated prefab names.
                    scanPrefabs = prefabs.Values.OrderBy(i => Array.IndexOf(Species, i.Species) < 0 ? 100 : Array.IndexOf(Species, i.Species)).Select(i => i.Prefab).Distinct()
                        .ToArray();
                    // Stops the loop below from indexing an empty array when nothing can be
                    // scanned.
                    scanning = scanPrefabs.Length > 0;
                    foreach (var peerId in requests.Keys.ToArray()) if (world.GetPeer(peerId) == null) requests.Remove(peerId);
                }
                // At most 8 query calls per tick spread a long scan over several ticks; three
                // prefabs that each finish in one call are all done in one tick.
                for (var step = 0; scanning && step < 8; step++)
                {
                    // Fills scan and advances index; complete is true once this prefab has no more
                    // ZDOs.
                    var complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(scanPrefabs[speciesIndex], scan, ref index);
                    foreach (var z in scan) if (Eligible(z)) registry[z.m_uid] = z;
                    scan.Clear();
                    if (complete)
                    {
                        index = 1;
                        // After the last prefab, scanning stays off until nextScan.
                        if (++speciesIndex == scanPrefabs.Length) scanning = false;
                    }
                }
                // Loaded creatures are added right away, so a newly tamed animal appears without
                // waiting for the next scan.
                foreach (var c in Character.GetAllCharacters())
                {
                    if (!c || c is Player) continue;
                    var nv = c.GetComponent<ZNetView>();
                    if (!nv || !nv.IsValid()) continue;
                    if (prefabs.ContainsKey(nv.GetZDO().GetPrefab()) && Eligible(nv.GetZDO())) registry[nv.GetZDO().m_uid] = nv.GetZDO();
                }
                // Fetches each ZDO again by id and drops any that are gone, untamed or dead.
                foreach (var id in registry.Keys.ToArray())
                {
                    var z = ZDOMan.instance.GetZDO(id);
                    if (z == null || !Eligible(z)) registry.Remove(id); else registry[id] = z;
                }
                // Limited to 10000 records, the same count the client accepts in Receive.
                records.Clear(); foreach (var z in registry.Values.Take(10000)) records[z.m_uid] = Read(z);
            }
            else if (ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected)
            {
                var server = world.GetServerPeer();
                if (server != null)
                {
                    // Request layout: false, then the world UID.
                    var p = new ZPackage(); p.Write(false); p.Write(world.GetWorldUID());
                    routed.InvokeRoutedRPC(server.m_uid, Rpc, p);
                }
            }
            Refresh();
        }
        /// <summary>
        /// Handles both directions: the server answers requests and the client applies responses.
        /// Malformed packets throw and are caught below.
        /// </summary>
        static void Receive(long sender, ZPackage p)
        {
            if (!world || routed == null || !Plugin.ConfigReady) return;
            try
            {
                var request = p.ReadBool();
                if (world.IsServer())
                {
                    // The server ignores responses, unknown peers, a world UID that does not
                    // match, and packets with trailing bytes.
                    if (request || world.GetPeer(sender) == null || p.ReadLong() != world.GetWorldUID() || p.GetPos() != p.Size()) return;
                    var now = Time.realtimeSinceStartupAsDouble;
                    // Answers each sender at most once every 1.5 seconds; clients ask every 2
                    // seconds.
                    if (requests.TryGetValue(sender, out var last) && now - last < 1.5) return;
                    requests[sender] = now;
                    // Response layout: true, world UID, count (0 when markers are off), then id,
                    // prefab, species, name, position and level for each record.
                    var response = new ZPackage(); response.Write(true); response.Write(world.GetWorldUID()); response.Write(Plugin.Markers.Value ? records.Count : 0);
                    if (Plugin.Markers.Value) foreach (var record in records.Values)
                    {
                        response.Write(record.Id);
                        response.Write(record.Prefab);
                        response.Write(record.Species);
                        // Names are cut to 512 characters so they pass the client's length check.
                        response.Write(record.Name.Length <= 512 ? record.Name : record.Name.Substring(0, 512));
                        response.Write(record.Position);
                        response.Write(record.Level);
                    }
                    routed.InvokeRoutedRPC(sender, Rpc, response);
                }
                else
                {
                    var server = world.GetServerPeer();
                    // Accepts a response only from the server peer and only for the current world.
                    if (!request || sender != server?.m_uid || p.ReadLong() != world.GetWorldUID()) return;
                    var count = p.ReadInt(); if (count < 0 || count > 10000) return;
                    var snapshot = new Dictionary<ZDOID, Record>();
                    for (int i = 0; i < count; i++)
                    {
                        var r = new Record { Id = p.ReadZDOID(), Prefab = p.ReadString(), Species = p.ReadString(), Name = p.ReadString(), Position = p.ReadVector3(), Level = p.ReadInt() };
                        // Any invalid or duplicate record rejects the whole packet and keeps the
                        // previous records.
                        if (r.Id == ZDOID.None || !MountBridgeRules.Prefab(r.Prefab) || !MountBridgeRules.Prefab(r.Species) || !Finite(r.Position) || r.Name.Length > 512 || r.Level < 1 || r.Level > 1000 || snapshot.ContainsKey(r.Id)) return;
                        snapshot.Add(r.Id, r);
                    }
                    // Records are replaced only after the whole packet has been read and checked.
                    if (p.GetPos() != p.Size()) return;
                    records.Clear(); foreach (var record in snapshot) records[record.Key] = record.Value;
                    Refresh();
                }
            }
            catch (Exception e) { if (Time.realtimeSinceStartup >= nextPacketError) { nextPacketError = Time.realtimeSinceStartup + 30; Plugin.Error("Animal map packet rejected: " + e.GetType().Name); } }
        }
        static bool Finite(Vector3 p)
        {
            return MovementMath.Finite(p.x) && MovementMath.Finite(p.y) && MovementMath.Finite(p.z);
        }
        /// <summary>
        /// Fixed species get two-language labels; Deer uses a combined label at level 0 and a
        /// per-level name otherwise. Other species use the localized name of a discovered prefab,
        /// falling back to the raw species when that name is blank or still a "$" token.
        /// </summary>
        internal static string SpeciesLabel(string species, int level = 0)
        {
            switch (species) { case "Bjorn": return Texts.T("Ours", "Bear"); case "Wolf": return Texts.T("Loup", "Wolf"); case "Boar": return Texts.T("Sanglier", "Boar"); case "Hare": return Texts.T("Lièvre", "Hare"); case "Moose": return Texts.T("Élan", "Moose"); case "Troll": return Texts.T("Troll", "Troll"); case "Hatchling": return Texts.T("Drake", "Drake"); case "GoblinBrute": return Texts.T("Berserker fuling", "Fuling berserker"); case "Deer": return level == 0 ? Texts.T("Biches / Cerfs", "Does / Stags") : Texts.L(DeerTraits.NameKey(level)); }
            var info = prefabs.Values.FirstOrDefault(i => i.Prefab == species);
            var raw = info == null ? species : Texts.L(info.Name);
            return string.IsNullOrWhiteSpace(raw) || raw.StartsWith("$", StringComparison.Ordinal) ? species : Plain(raw);
        }
        /// <summary>
        /// True only when the creature is instantiated in the current scene and alive.
        /// </summary>
        internal static bool Loaded(Record r, out Character c)
        {
            var obj = ZNetScene.instance ? ZNetScene.instance.FindInstance(r.Id) : null;
            c = obj ? obj.GetComponent<Character>() : null;
            return c && !c.IsDead();
        }
        static string Plain(string value)
        {
            // Removes rich-text tags and line breaks so labels stay on one line.
            return Regex.Replace(value, "<[^>]*>", "").Replace('\n', ' ').Replace('\r', ' ');
        }
        /// <summary>
        /// A loaded creature supplies its Tameable text and live level. The label reads "name ·
        /// species", plus a last-known suffix when the creature is not loaded.
        /// </summary>
        internal static string Label(Record r, bool lastKnown = true)
        {
            var live = Loaded(r, out var c);
            var name = live ? c.GetComponent<Tameable>()?.GetText() ?? r.Name : r.Name;
            var species = SpeciesLabel(r.Species, live ? c.GetLevel() : r.Level);
            return (string.IsNullOrWhiteSpace(name) ? species : Plain(name) + " · " + species) + (lastKnown && !live ? Texts.T(" [dernière position connue]", " [last known position]") : "");
        }
        static Sprite Icon(Record r, bool favorite)
        {
            // A level 1 Deer gets the "Doe" portrait; species outside Species get a letter
            // portrait made from their label's initial.
            var portrait = r.Species == "Deer" && r.Level == 1 ? "Doe" : r.Species;
            if (!Species.Contains(r.Species)) portrait = "letter:" + MountPortraits.Initial(SpeciesLabel(r.Species, 0)).ToString();
            var key = portrait + (favorite ? ":favorite" : "");
            // Cached by portrait key and favorite flag; a destroyed sprite is created again.
            return icons.TryGetValue(key, out var sprite) && sprite ? sprite : icons[key] = MountPortraits.Create(portrait, favorite);
        }
        static bool Visible(Record r)
        {
            // A record is visible only when markers are on, personal presets are ready, the scope
            // passes, and preferences allow its species and Key.
            return Plugin.Markers.Value && PresetLibrary.PersonalReady && MountBridgeRules.Scope(MountRegistry.Scope) && Preferences.Visible(r.Species, r.Key);
        }
        internal static void Style(Minimap minimap)
        {
            // Styles only the minimap that holds these pins.
            if (map != minimap) return;
            var size = minimap.m_mode == Minimap.MapMode.Large ? Plugin.MarkerLargeSize.Value : Plugin.MarkerSmallSize.Value;
            foreach (var p in pins)
            {
                var d = p.Value;
                // Name labels stay hidden; Hover shows the names instead.
                if (d.m_NamePinData?.PinNameGameObject) d.m_NamePinData.PinNameGameObject.SetActive(false);
                if (!d.m_uiElement) continue;
                d.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
                d.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
                // Moving the pin to first sibling draws it beneath the other pins.
                d.m_uiElement.SetAsFirstSibling();
                var obj = ZNetScene.instance ? ZNetScene.instance.FindInstance(p.Key) : null;
                // Creatures not instantiated in the scene are greyed out.
                if (d.m_iconElement) d.m_iconElement.color = obj ? Color.white : new Color(.7f, .7f, .7f, .7f);
            }
        }
        internal static void Hover()
        {
            // Runs on the large map only, and uses GUI calls, so it draws only during an OnGUI
            // pass.
            if (!map || map.m_mode != Minimap.MapMode.Large || MountPanel.Blocked) return;
            var found = pins.Values.Where(p => p.m_uiElement && p.m_uiElement.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(p.m_uiElement, Input.mousePosition, null)).ToArray();
            // IMGUI's origin is the top left, while Input.mousePosition starts at the bottom left,
            // so y is flipped.
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // The tooltip stays while the cursor is over it or within the grace time, so the user
            // can move onto it and scroll.
            bool hoveringTooltip = found.Length == 0 && hoverText.Length > 0 && (hoverRect.Contains(mouse) || Time.unscaledTime <= hoverUntil);
            if (found.Length == 0 && !hoveringTooltip) { hoverText = ""; return; }
            // Up to 100 pin names, sorted.
            var text = found.Length == 0 ? hoverText : string.Join("\n", found.OrderBy(p => p.m_name).Take(100).Select(p => p.m_name));
            var anchor = new Vector2(Input.mousePosition.x + 18, Screen.height - Input.mousePosition.y + 18);
            var style = hoverStyle ?? (hoverStyle = new GUIStyle(MountTheme.Skin.box) { wordWrap = true, padding = new RectOffset(8, 8, 6, 6), fontSize = 13 });
            MenuFonts.Apply(style);
            // Width is clamped between 100 and min(280, screen width − 20); height is capped at
            // min(220, 30% of screen), so a 1080-pixel screen gives 220.
            var width = Mathf.Clamp(style.CalcSize(new GUIContent(text)).x, 100, Mathf.Min(280, Screen.width - 20));
            var height = style.CalcHeight(new GUIContent(text), width);
            var maxHeight = Mathf.Min(220f, Screen.height * .30f); var viewHeight = Mathf.Min(height, maxHeight);
            if (found.Length > 0)
            {
                // The rectangle is placed again only when the text changes or the grace time has
                // run out, so it does not follow the cursor; the scroll position resets.
                if (text != hoverText || Time.unscaledTime > hoverUntil)
                {
                    hoverRect = new Rect(Mathf.Clamp(anchor.x, 10, Screen.width - width - 10), Mathf.Clamp(anchor.y, 10, Screen.height - viewHeight - 10), width, viewHeight);
                    hoverScroll = Vector2.zero;
                }
                hoverUntil = Time.unscaledTime + .4f;
            }
            hoverText = text;
            // Content taller than the box goes into a scroll view 20 pixels narrower, leaving room
            // for the scrollbar.
            if (height <= viewHeight) { GUI.Box(hoverRect, text, style); return; }
            GUI.Box(hoverRect, "", style);
            hoverScroll = GUI.BeginScrollView(hoverRect, hoverScroll, new Rect(0, 0, width - 20, height));
            GUI.Label(new Rect(0, 0, width - 20, height), text, style);
            GUI.EndScrollView();
        }
        /// <summary>
        /// First removes pins whose records are gone or hidden, then adds or updates a pin for each
        /// visible record.
        /// </summary>
        internal static void Refresh()
        {
            if (!Minimap.instance) return;
            if (map != Minimap.instance) { ClearPins(); map = Minimap.instance; }
            foreach (var id in pins.Keys.ToArray()) if (!records.TryGetValue(id, out var r) || !Visible(r)) { map.RemovePin(pins[id]); pins.Remove(id); }
            // Snapshot of the map's own pin list; a stored pin missing from it was removed by the
            // map and is created again.
            var vanilla = new HashSet<Minimap.PinData>((List<Minimap.PinData>)PinList.GetValue(map));
            foreach (var r in records.Values)
            {
                var live = Loaded(r, out var c);
                if (live && Plugin.Markers.Value) BetterMapMountAdmission.RemoveDuplicate(c);
                if (!Visible(r)) continue;
                // Loaded creatures use their live position; the others use the recorded one.
                var p = live ? c.transform.position : r.Position;
                var favorite = Preferences.favorites.Contains(r.Key);
                var label = (favorite ? "★ " : "") + Label(r);
                if (!pins.TryGetValue(r.Id, out var d) || !vanilla.Contains(d)) { d = map.AddPin(p, Minimap.PinType.Icon3, label, false, false, 0L); pins[r.Id] = d; d.m_NamePinData = new Minimap.PinNameData(d); }
                d.m_icon = Icon(r, favorite); d.m_pos = p;
                if (d.m_name != label) { d.m_name = label; if (d.m_NamePinData != null && d.m_NamePinData.PinNameText) d.m_NamePinData.PinNameText.text = label; }
                if (d.m_iconElement) { d.m_iconElement.sprite = d.m_icon; d.m_iconElement.color = live ? Color.white : new Color(.7f, .7f, .7f, .7f); }
            }
            // Flags the map so it lays out the pins again.
            Dirty.SetValue(map, true);
        }
        static void ClearPins()
        {
            if (map) foreach (var p in pins.Values) map.RemovePin(p);
            pins.Clear();
        }
        internal static void Reset()
        {
            hoverText = ""; hoverUntil = 0; hoverScroll = Vector2.zero;
            // Destroys each cached sprite and its texture before the cache is emptied.
            ClearPins(); map = null; registry.Clear(); records.Clear(); prefabs.Clear(); requests.Clear(); scan.Clear();
            foreach (var sprite in icons.Values) if (sprite) { UnityEngine.Object.Destroy(sprite.texture); UnityEngine.Object.Destroy(sprite); }
            icons.Clear(); world = null; routed = null; next = nextScan = 0; scanning = false; index = 1; speciesIndex = 0;
        }
        /// <summary>
        /// Key combines the current scope with the ZDO id parts and indexes favorites and
        /// visibility preferences.
        /// </summary>
        internal sealed class Record { internal ZDOID Id; internal Vector3 Position; internal string Key => AnimalMapPreferences.Key(MountRegistry.Scope, Id.UserID, Id.ID); internal string Prefab = "", Species = "", Name = ""; internal int Level = 1; }
        sealed class PrefabInfo { internal string Prefab = "", Species = "", Name = ""; }
    }
    /// <summary>
    /// Runs last among postfixes, so this styling is applied after any others.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    static class MountMapPresentation
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Minimap __instance)
        {
            MountMarkers.Style(__instance);
        }
    }
}
