/*
 * Supplies saddle data and per-creature coat state for tamed creatures. AsksvinVariants keeps an
 * Asksvin coat number in the creature's ZDO. It draws a coat when the local peer owns a creature
 * that has none, and passes the coat from baby to grown adult. AutomaticSaddles reads admin JSON
 * posture overrides, classifies species as upright or not, finds a torso bone on eligible rigs and
 * writes computed MountRule entries into MountUpSetup.customMounts; it tracks which entries it
 * wrote so that it only ever removes its own, Tick repeats this every two seconds, and Repair
 * attaches the mount component to live tamed creatures. BackCarrier registers the carrier item
 * used for upright species and resolves its model and cargo socket, which CarrierGeometry holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// Coat numbers are stored under Key on the creature's ZDO, and 0 means that no coat has been
    /// chosen yet.
    /// </summary>
    internal static class AsksvinVariants
    {
        internal const string Key = "zf_asksvin_coat_v1";

        internal static bool IsAsksvin(UnityEngine.Component c) => c && AnimalSexState.Species(c) == "Asksvin";
        /// <summary>
        /// Returns 0 for non-Asksvin components, for a missing or invalid ZNetView, and for a ZDO
        /// that has never had a coat written.
        /// </summary>
        internal static int Read(UnityEngine.Component c)
        {
            ZNetView view = IsAsksvin(c) ? c.GetComponent<ZNetView>() : null;
            return view && view.IsValid() ? view.GetZDO().GetInt(Key, 0) : 0;
        }

        /// <summary>
        /// Draws a coat only once configuration is ready, outside PlacementLifecycle.Ending, and
        /// only when this peer owns the ZDO. A non-owner keeps getting 0 until the owner has
        /// written a value.
        /// </summary>
        internal static int Ensure(UnityEngine.Component c)
        {
            if (!IsAsksvin(c)) return 0;
            int coat = Read(c);
            // The coat is written immediately, so every later Read on any peer returns the same
            // number instead of a new random draw.
            if (coat == 0 && Plugin.ConfigReady && !PlacementLifecycle.Ending &&
                CreatureState.Owner(c, out ZDO z)) { coat = AsksvinCoats.Draw(UnityEngine.Random.value); z.Set(Key, coat); }
            return coat;
        }

        /// <summary>
        /// Both sides must be Asksvin and the adult's ZDO must be owned locally. If the baby's coat
        /// is still 0 (for example, a non-owner could not draw one), the adult's stored coat is
        /// left untouched.
        /// </summary>
        internal static void Grown(UnityEngine.Component baby, UnityEngine.GameObject adult)
        {
            if (!IsAsksvin(baby) || !IsAsksvin(adult.transform) || !CreatureState.Owner(adult.transform, out ZDO z)) return;
            int inherited = Ensure(baby);
            if (inherited != 0) z.Set(Key, inherited);
            Character grown = adult.GetComponent<Character>();
            if (grown) AsksvinAppearance.Bind(grown).Refresh(inherited);
        }

        /// <summary>
        /// Returns an empty string for invalid coats. Otherwise 2 maps to ash black, 1 to native,
        /// and any other valid number to copper brown, each in the French or English text chosen by
        /// Texts.T.
        /// </summary>
        internal static string Label(UnityEngine.Component c)
        {
            int coat = Read(c);
            if (!AsksvinCoats.Valid(coat)) return "";
            string name = coat == 2 ? Texts.T("Noir cendré", "Ash black") :
                coat == 1 ? Texts.T("De base", "Native") : Texts.T("Marron cuivré", "Copper brown");
            return Texts.T("Variante : ", "Variant: ") + name;
        }
    }

    /// <summary>
    /// Automatic saddle declarations for humanoid rigs and the Seal, layered under native saddles
    /// and explicit MountUpRestored declarations.
    /// </summary>
    internal static class AutomaticSaddles
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Postures;
        /// <summary>
        /// The rules this class put into MountUpSetup.customMounts, keyed by prefab name. Removal
        /// elsewhere only happens while customMounts still holds the identical rule object, so
        /// rules replaced by other code survive.
        /// </summary>
        private static readonly Dictionary<string, MountRule> supplied = new Dictionary<string, MountRule>(StringComparer.Ordinal);
        /// <summary>
        /// Cache of computed upright classifications. Override hits are not stored here.
        /// </summary>
        private static readonly Dictionary<string, bool> upright = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// The last Postures text that was read, so ReadOverrides reparses only when the config
        /// string changes.
        /// </summary>
        private static string parsed = "";
        private static Dictionary<string, string> overrides = new Dictionary<string, string>();
        /// <summary>
        /// Prefabs whose rig had no acceptable anchor bone, keyed by instance ID. The stored object
        /// is compared too, so an entry only matches the same prefab object.
        /// </summary>
        private static readonly Dictionary<int, GameObject> rejectedRigs = new Dictionary<int, GameObject>();
        /// <summary>
        /// Field accessors for Tameable's private view and character references, compared in Repair
        /// against the components actually on the object.
        /// </summary>
        private static readonly AccessTools.FieldRef<Tameable, ZNetView> View = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Tameable, Character> Body = AccessTools.FieldRefAccess<Tameable, Character>("m_character");
        internal static int RigInspections;
        /// <summary>
        /// Per-Tameable retry state: Creating blocks re-entry while the mount component is being
        /// added, and At is the earliest real time for the next attempt.
        /// </summary>
        private sealed class Retry { internal bool Creating; internal float At; }
        private static readonly ConditionalWeakTable<Tameable, Retry> retries = new ConditionalWeakTable<Tameable, Retry>();
        private static float next;

        internal static void Configure(ConfigFile config)
        {
            ConfigurationManagerAttributes hidden = new() { IsAdminOnly = true };
            Enabled = config.Bind("Mount Bridge", "Automatic saddle support", true, new ConfigDescription(
                "Supply a missing saddle and attachment for supported adult mounts. An adult Seal can use a makeshift saddle when riding is enabled for the species. Native and explicit MountUpRestored declarations and removals take priority.",
                null, hidden));
            Postures = config.Bind("Mount Bridge", "Species saddle posture overrides", "{}", new ConfigDescription(
                "JSON exact prefab IDs to Saddle, BackCarrier or Disabled, e.g. {\"Troll\":\"BackCarrier\",\"Hatchling\":\"Saddle\"}. Other rigs are classified from their skeleton and body proportions. Does not replace existing external declarations.",
                null, hidden));
        }

        /// <summary>
        /// parsed is updated before parsing, so a bad JSON string is reported once and not retried
        /// until the setting changes again; the old overrides stay in force.
        /// </summary>
        private static void ReadOverrides()
        {
            if (parsed == Postures.Value) return; parsed = Postures.Value;
            try
            {
                Dictionary<string, string> next = PresetJson.FromJson<Dictionary<string, string>>(parsed);
                // Rejects more than 256 entries, any key that MountBridgeRules.Prefab refuses, and
                // any value other than Saddle, BackCarrier or Disabled.
                if (next == null || next.Count > 256 || next.Any(e => !MountBridgeRules.Prefab(e.Key) ||
                    !new[] { "Saddle", "BackCarrier", "Disabled" }.Contains(e.Value)))
                    throw new ArgumentException("Invalid posture overrides");
                // A successful parse withdraws every supplied rule and clears all caches, so the
                // next Prepare redeclares each species under the new overrides.
                foreach (KeyValuePair<string, MountRule> old in supplied)
                    if (MountUpSetup.customMounts.TryGetValue(old.Key, out MountRule current) && current == old.Value)
                        MountUpSetup.customMounts.Remove(old.Key);
                supplied.Clear(); overrides = next; upright.Clear(); rejectedRigs.Clear();
            }
            catch (Exception e) when (e is ArgumentException || e is SerializationException)
            { MountRegistry.Diagnostic("saddle-posture", e.Message + "; previous valid posture rules retained."); }
        }

        /// <summary>
        /// An override wins: BackCarrier means upright, while Saddle or Disabled means not upright.
        /// </summary>
        internal static bool Upright(string species)
        {
            ReadOverrides();
            if (overrides.TryGetValue(species, out string posture)) return posture == "BackCarrier";
            if (upright.TryGetValue(species, out bool result)) return result;
            GameObject prefab = PrefabManager.Instance.GetPrefab(species);
            if (!prefab) return false;
            // Listed quadrupeds are always treated as not upright and cached. A prefab without a
            // Visual child returns false without being cached.
            if (new[] { "Eikthyr", "Deer", "Bjorn", "Lox", "Asksvin", "Moose", "Boar", "Wolf", "Hare", "Serpent",
                        "BonemawSerpent", "Hatchling", "Abomination", "Seeker", "SeekerBrute", "Seal" }.Contains(species))
            { upright[species] = false; return false; }
            Transform body = prefab.transform.Find("Visual");
            if (!body) return false;
            string[] names = body.GetComponentsInChildren<Transform>(true).Select(t => t.name.ToLowerInvariant()).ToArray();
            // A rig counts as limbed when some bone name contains a hand or upper-arm token and
            // some other bone name contains a foot, calf or lower-leg token.
            bool arms = names.Any(n => n.Contains("hand") || n.Contains("upperarm") || n.Contains("upper_arm")) &&
                names.Any(n => n.Contains("foot") || n.Contains("calf") || n.Contains("lowerleg"));
            Vector3 extent = MountMorphology.Reference(prefab);
            // Listed bipeds are upright outright. Other limbed rigs are upright when they are more
            // than 1.25 times taller than deep; for example, height 2 and depth 1.5 gives 2 >
            // 1.875, so the rig is upright.
            upright[species] = result = new[] { "Troll", "GoblinBrute", "Goblin", "GoblinShaman", "Greyling", "Greydwarf",
                "Greydwarf_Elite", "Greydwarf_Shaman", "Draugr", "Draugr_Elite", "Skeleton", "Skeleton_Poison",
                "Fenring", "Dverger", "DvergerMage", "Charred_Melee", "Charred_Archer", "Charred_Mage" }.Contains(species) ||
                (arms && extent.y > extent.z * 1.25f);
            return result;
        }

        /// <summary>
        /// True only while customMounts still holds the exact rule object recorded in supplied.
        /// </summary>
        internal static bool IsSupplied(string species) =>
            supplied.TryGetValue(species, out MountRule rule) && MountUpSetup.customMounts.TryGetValue(species, out MountRule current) && current == rule;
        internal static bool PostureDisabled(string species)
        {
            ReadOverrides();
            return overrides.TryGetValue(species, out string value) && value == "Disabled";
        }

        /// <summary>
        /// A Humanoid qualifies, and so does the Seal prefab when it carries a Character and either
        /// AI type.
        /// </summary>
        private static bool AutomaticBody(GameObject prefab) =>
            prefab.GetComponent<Humanoid>() || (prefab.name == "Seal" && prefab.GetComponent<Character>() &&
                (prefab.GetComponent<AnimalAI>() || prefab.GetComponent<MonsterAI>()));

        /// <summary>
        /// An existing native saddle or custom declaration always allows equipping. Otherwise the
        /// automatic path needs the feature enabled plus a network view, a Visual child, an
        /// animator and an anchor bone.
        /// </summary>
        internal static bool CanEquip(GameObject prefab)
        {
            if (!prefab || prefab.GetComponent<Player>() || prefab.GetComponent<Growup>()) return false;
            Tameable tame = prefab.GetComponent<Tameable>();
            if ((tame && tame.m_saddle) || MountUpSetup.customMounts.ContainsKey(prefab.name)) return true;
            Transform visual = prefab.transform.Find("Visual");
            return Enabled.Value && AutomaticBody(prefab) && prefab.GetComponent<ZNetView>() && visual &&
                prefab.GetComponentInChildren<Animator>(true) && FindBone(prefab, visual, true);
        }

        /// <summary>
        /// Each candidate is accepted only if PresetRules.Anchor accepts its path under Visual. The
        /// search order is Chest, then Spine2/Spine_02, then any spine bone, then deforming
        /// Main/Thorax/Body/Abdomen bones, then SpeciesSaddleFit.Joint, and finally skin root
        /// bones.
        /// </summary>
        private static Transform FindBone(GameObject prefab, Transform visual, bool useSkinRoot)
        {
            Transform[] all = visual.GetComponentsInChildren<Transform>(true);
            Transform result = all.FirstOrDefault(t => t.name.Equals("Chest", StringComparison.OrdinalIgnoreCase)) ??
                all.FirstOrDefault(t => t.name.Equals("Spine2", StringComparison.OrdinalIgnoreCase) ||
                    t.name.Equals("Spine_02", StringComparison.OrdinalIgnoreCase)) ??
                all.FirstOrDefault(t => t.name.IndexOf("spine", StringComparison.OrdinalIgnoreCase) >= 0);
            if (result && PresetRules.Anchor(MountMorphology.Path(visual, result))) return result;

            // Renderers are ordered by vertex count, so the skin-root fallback tries the largest
            // mesh first.
            SkinnedMeshRenderer[] renderers = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(s => s.sharedMesh).OrderByDescending(s => s.sharedMesh.vertexCount).ToArray();
            // Only bones that actually deform a skinned mesh below Visual are considered for the
            // body aliases.
            var deformers = new HashSet<Transform>(renderers.SelectMany(s => s.bones)
                .Where(t => t && t != visual && t.IsChildOf(visual)));
            foreach (string alias in new[] { "Main", "Thorax", "Body", "Abdomen" })
            {
                result = all.FirstOrDefault(t => deformers.Contains(t) && t.name.Equals(alias, StringComparison.OrdinalIgnoreCase));
                if (result && PresetRules.Anchor(MountMorphology.Path(visual, result))) return result;
            }
            result = SpeciesSaddleFit.Joint(prefab, visual, null);
            if (result && PresetRules.Anchor(MountMorphology.Path(visual, result))) return result;
            // The skin-root fallback runs only when useSkinRoot is set. Declare passes true only
            // when riding is explicitly enabled for the species.
            if (useSkinRoot) foreach (SkinnedMeshRenderer renderer in renderers)
            {
                result = renderer.rootBone;
                if (result && result != visual && result.IsChildOf(visual) && PresetRules.Anchor(MountMorphology.Path(visual, result))) return result;
            }
            return null;
        }

        internal static string Item(string species) => Upright(species) ? BackCarrier.Id : "Ellavex_BjornSaddle";

        /// <summary>
        /// The Bjorn saddle fits only non-upright species. The back carrier fits upright species,
        /// and also Eikthyr when no override names it; any other item returns false.
        /// </summary>
        internal static bool Compatible(string species, string item)
        {
            bool biped = Upright(species);
            return item == "Ellavex_BjornSaddle" ? !biped :
                item == BackCarrier.Id && (biped || (species == "Eikthyr" && !overrides.ContainsKey(species)));
        }

        /// <summary>
        /// Returns true only when a supplied rule for the species is present in customMounts after
        /// the call.
        /// </summary>
        internal static bool Declare(GameObject prefab)
        {
            if (!prefab || !Enabled.Value || !Plugin.ConfigReady || prefab.GetComponent<Player>() || prefab.GetComponent<Growup>() ||
                !prefab.GetComponent<MonsterAI>() || !AutomaticBody(prefab) || !prefab.GetComponent<ZNetView>()) return false;
            string species = prefab.name; ReadOverrides();
            if (!MountBridgeRules.Prefab(species) || !MountRegistry.Integrated(species) || !MountRegistry.RidingPermitted(species) ||
                MountUpSetup.Removed(species) || PostureDisabled(species) || !AdministrativeTaming.Permitted(species)) return false;
            Tameable tame = prefab.GetComponent<Tameable>();
            // A native saddle or a declaration from elsewhere takes priority. True comes back here
            // only if the existing entry is this class's own rule.
            if ((tame && tame.m_saddle) || MountUpSetup.customMounts.ContainsKey(species))
                return IsSupplied(species);
            // A rig already rejected is skipped without a new inspection or diagnostic until
            // RetrySpecies or a reset clears it.
            if (rejectedRigs.TryGetValue(prefab.GetInstanceID(), out GameObject failed) && failed == prefab) return false;
            Transform visual = prefab.transform.Find("Visual");
            if (!visual || !prefab.GetComponentInChildren<Animator>(true)) return false;
            RigInspections++;
            Transform joint = FindBone(prefab, visual, SpeciesActivitySettings.Riding(species) == true);
            if (!joint || !PresetRules.Anchor(MountMorphology.Path(visual, joint)))
            {
                // The rejection cache is emptied once it reaches 512 entries rather than growing
                // without bound.
                if (rejectedRigs.Count >= 512) rejectedRigs.Clear();
                rejectedRigs[prefab.GetInstanceID()] = prefab;
                MountRegistry.Diagnostic("auto-saddle-" + species, "No recognized torso attachment; add an explicit MountUpRestored declaration.");
                return false;
            }
            Vector3 extent = MountMorphology.Reference(prefab);
            bool args = Upright(species);
            CapsuleCollider collider = prefab.GetComponent<CapsuleCollider>();
            // The mount point starts at the collider centre, or at the joint when there is no
            // capsule collider, expressed in Visual space. Upright rigs add 12% of height and move
            // back by 56% of depth; height 2 and depth 1 gives (0, 0.24, -0.56), while a quadruped
            // of height 2 gets (0, 0.8, 0).
            Vector3 point = (collider ? visual.InverseTransformPoint(collider.transform.TransformPoint(collider.center)) : visual.InverseTransformPoint(joint.position)) +
                new Vector3(0, extent.y * (args ? .12f : .4f), args ? -extent.z * .56f : 0);
            // The saddle sits 0.32 units below the rider point.
            Vector3 pos = point - new Vector3(0, .32f, 0);
            // The saddle rotation is Visual's orientation relative to the joint, minus
            // MountUpSetup's global rotation adjustment.
            Vector3 rot = (Quaternion.Inverse(joint.rotation) * visual.rotation).eulerAngles - MountUpSetup.rotationAdjust;
            // Positions are converted into the joint's local space, with the mount point offset by
            // MountUpSetup.Adjustment.
            MountRule rule = new() { PrefabName = species, mountPath = MountMorphology.Path(visual, joint),
                customSaddle = args ? BackCarrier.Id : "Ellavex_BjornSaddle", saddleTier = 0, stamina = 120,
                flyingStamina = -1, mountPoint = joint.InverseTransformPoint(visual.TransformPoint(point)) - MountUpSetup.Adjustment,
                saddlePos = joint.InverseTransformPoint(visual.TransformPoint(pos)), saddleScale = Vector3.one, saddleRotation = rot };
            supplied[species] = rule; MountUpSetup.customMounts[species] = rule; return true;
        }

        /// <summary>
        /// Withdraws supplied rules whose species is no longer integrated, permitted, tamable or
        /// posture-enabled, or all of them when the feature is disabled. It then redeclares every
        /// scene prefab.
        /// </summary>
        internal static void Prepare()
        {
            if (!ZNetScene.instance || !Plugin.ConfigReady) return;
            ReadOverrides();
            foreach (KeyValuePair<string, MountRule> old in supplied.ToArray())
                if (!Enabled.Value || !MountRegistry.Integrated(old.Key) || !MountRegistry.RidingPermitted(old.Key) ||
                    !AdministrativeTaming.Permitted(old.Key) || PostureDisabled(old.Key))
                {
                    if (MountUpSetup.customMounts.TryGetValue(old.Key, out MountRule current) && current == old.Value)
                        MountUpSetup.customMounts.Remove(old.Key);
                    supplied.Remove(old.Key);
                }
            if (Enabled.Value) foreach (GameObject prefab in ZNetScene.instance.m_prefabs) Declare(prefab);
        }

        internal static void Tick()
        {
            if (!ZNet.instance || !ZNetScene.instance || !Plugin.ConfigReady || PlacementLifecycle.Ending ||
                Time.realtimeSinceStartup < next) return;
            // Runs at most every 2 real-time seconds. The registry is queued only when the set of
            // supplied mounts changed.
            next = Time.realtimeSinceStartup + 2; KeyValuePair<string, MountRule>[] before = supplied.ToArray(); Prepare();
            // The registry is queued only when a species was added or removed, or a rule object
            // changed, compared with the snapshot taken before Prepare.
            if (supplied.Count != before.Length || before.Any(old => !supplied.TryGetValue(old.Key, out MountRule rule) || rule != old.Value)) MountRegistry.Queue();
            // Every live, non-growing tame creature is serviced. StandaloneMounts handles
            // creatures when no mount provider is present; otherwise Repair does.
            foreach (Character character in Character.GetAllCharacters())
                if (character && character.gameObject.activeInHierarchy && !character.IsDead() && !character.GetComponent<Growup>())
                {
                    Tameable tame = character.GetComponent<Tameable>();
                    if (!tame) continue;
                    if (Providers.Mounts == null) StandaloneMounts.Ensure(tame); else Repair(tame);
                }
        }

        internal static bool Repair(Tameable tame)
        {
            if (!tame || PlacementLifecycle.Ending || !Plugin.ConfigReady || !ZNet.instance || !ZNetScene.instance) return false;
            Character character = tame.GetComponent<Character>(); ZNetView view = tame.GetComponent<ZNetView>();
            string species = Utils.GetPrefabName(tame.gameObject);
            // Comparing the private view and character fields against the components on the object
            // ensures the Tameable has finished initialising on this object before a mount is
            // added.
            if (!Enabled.Value || !character || !character.IsTamed() || character.IsDead() || !view || !view.IsValid() ||
                View(tame) != view || Body(tame) != character || !MountRegistry.Allowed(species) || !IsSupplied(species))
                return false;
            if (Providers.Mounts == null) return StandaloneMounts.Ensure(tame);
            Retry attempt = retries.GetValue(tame, _ => new Retry());
            // Adding a component runs its Awake immediately, which could reach Repair again;
            // Creating makes that nested call return false.
            if (attempt.Creating) return false;
            UnityEngine.Component mount = Providers.Mount(tame);
            if (!mount)
            {
                // A missing mount is created only on an active object, at most once every 5
                // seconds per creature, and only after the tiered saddle prefabs have been loaded.
                if (!tame.gameObject.activeInHierarchy || Time.realtimeSinceStartup < attempt.At ||
                    MountUpSetup.tieredSaddlePrefabs == null || MountUpSetup.tieredSaddlePrefabs.Length == 0 ||
                    !MountUpSetup.tieredSaddlePrefabs[0]) return false;
                GameObject item = PrefabManager.Instance.GetPrefab(Item(species));
                if (!item) return false;
                attempt.At = Time.realtimeSinceStartup + 5;
                attempt.Creating = true;
                try
                {
                    // The saddle item is set before the mount component is added, so the new
                    // component sees the species' carrier or Bjorn saddle.
                    tame.m_saddleItem = item.GetComponent<ItemDrop>();
                    mount = tame.gameObject.AddComponent(Providers.Mountable);
                } finally { attempt.Creating = false; }
            }
            // Success also requires that the Tameable now has a saddle with an attach point. Only
            // then are the styling, placement and pack bindings attached.
            if (!mount || !tame.m_saddle || !tame.m_saddle.m_attachPoint) return false;
            StyledSaddleEquip.Bind(tame);
            MountPlacement.Bind(character);
            MountPacks.Bind(character);
            return true;
        }

        /// <summary>
        /// Clears rejections for the named prefabs and zeroes the timer, so the next Tick
        /// re-inspects them at once.
        /// </summary>
        internal static void RetrySpecies(IEnumerable<string> names)
        {
            foreach (string name in names)
            {
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab) rejectedRigs.Remove(prefab.GetInstanceID());
            }
            next = 0;
        }

        /// <summary>
        /// Withdraws only rules still identical in customMounts, then clears every cache and
        /// counter. Overrides and the parsed text are kept.
        /// </summary>
        internal static void Reset()
        {
            foreach (KeyValuePair<string, MountRule> old in supplied)
                if (MountUpSetup.customMounts.TryGetValue(old.Key, out MountRule current) && current == old.Value)
                    MountUpSetup.customMounts.Remove(old.Key);
            supplied.Clear(); upright.Clear(); rejectedRigs.Clear(); RigInspections = 0; next = 0;
        }
    }

    internal static class BackCarrier
    {
        internal const string Id = "Ellavex_BackCarrier";
        internal const string Name = "$zf_back_carrier";
        internal const string SocketName = "ZF_CarrierCargoSocket";
        private static Jotunn.Entities.CustomItem item;

        /// <summary>
        /// The literal species name BackCarrier always counts, as does any species that
        /// AutomaticSaddles classifies as upright.
        /// </summary>
        internal static bool For(string species) => species == "BackCarrier" || AutomaticSaddles.Upright(species);
        /// <summary>
        /// Style native and any style that StyleIds rejects both fall back to classic.
        /// </summary>
        internal static string AssetStyle(string style) => style == "native" ? "classic" : StyleIds.Valid(style) ? style : "classic";

        /// <summary>
        /// Registers at most once. The item is cloned from SaddleLox, crafted at a level-2 forge
        /// and uses the same requirements as Saddle.
        /// </summary>
        internal static void Register()
        {
            if (item != null) return;
            item = new Jotunn.Entities.CustomItem(Id, "SaddleLox", new Jotunn.Configs.ItemConfig
            {
                Name = Name, Description = "$zf_back_carrier_desc", CraftingStation = "forge", MinStationLevel = 2, Amount = 1, Requirements = Saddle.Requirements()
            });
            Jotunn.Managers.ItemManager.Instance.AddItem(item);
            SaddleStyles.Register(item.ItemPrefab, "BackCarrier");
        }

        /// <summary>
        /// Rebuilds the registered recipe from the current Saddle requirements, with nothing
        /// refunded on deconstruction. It does nothing before registration or while ObjectDB is
        /// absent.
        /// </summary>
        internal static void RefreshRecipe()
        {
            if (item?.Recipe == null || !ObjectDB.instance) return;
            item.Recipe.Recipe.m_resources = Saddle.Requirements().Select(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(r.Item).GetComponent<ItemDrop>(), m_amount = r.Amount, m_recover = false
            }).ToArray();
        }

        /// <summary>
        /// Decides whether a model belongs to a back carrier. A saddle prefab name recorded on the
        /// rider's ZDO settles the answer; without one, the species must qualify and the Tameable's
        /// saddle item must be the carrier.
        /// </summary>
        internal static bool NativeModel(string species, Transform model)
        {
            if (species == "BackCarrier") return true;
            Character rider = model.GetComponentInParent<Character>(true);
            ZNetView view = rider ? rider.GetComponent<ZNetView>() : null;
            string identity = view && view.IsValid() ? view.GetZDO().GetString("zf_equipped_saddle_prefab_v1", "") : "";
            if (identity.Length > 0) return identity == Id;
            Tameable tame = rider ? rider.GetComponent<Tameable>() : null;
            return For(species) && tame && tame.m_saddleItem && Utils.GetPrefabName(tame.m_saddleItem.gameObject) == Id;
        }

        internal static GameObject Geometry(Transform parent, string style = "classic") =>
            SaddleStyles.Geometry("BackCarrier", AssetStyle(style), parent, new Bounds(Vector3.zero, Vector3.one), null);

        /// <summary>
        /// Requires exactly three finite numbers and throws InvalidDataException otherwise. The
        /// socket is created as a child of root at that local position.
        /// </summary>
        internal static void AddSocket(GameObject root, float[] values)
        {
            if (values == null || values.Length != 3 || values.Any(v => !MovementMath.Finite(v)))
                throw new InvalidDataException("Carrier cargo socket unavailable");
            Transform socket = new GameObject(SocketName).transform;
            socket.SetParent(root.transform, false); socket.localPosition = new Vector3(values[0], values[1], values[2]);
            root.AddComponent<CarrierGeometry>().Cargo = socket;
        }

        /// <summary>
        /// The carrier socket is used while its object is active; otherwise the cargo comes from a
        /// SaddleStyleRenderer, or null when neither exists.
        /// </summary>
        internal static Transform Cargo(Transform model)
        {
            if (!model) return null;
            CarrierGeometry carrier = model.GetComponent<CarrierGeometry>();
            return carrier && carrier.gameObject.activeSelf ? carrier.Cargo : model.GetComponent<SaddleStyleRenderer>()?.Cargo;
        }
    }

    /// <summary>
    /// Holds the cargo socket created by AddSocket for the carrier model.
    /// </summary>
    internal sealed class CarrierGeometry : MonoBehaviour { [SerializeField] internal Transform Cargo; }
}
