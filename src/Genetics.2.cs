/*
 * Stores Bjorn genetics as JSON on each creature's ZDO under two keys: the individual's own
 * record, and a pending child record tied to the current pregnancy value. Configure binds the
 * server weight and size settings, and Validate normalizes them or restores defaults. At
 * conception a child record is built from both parents, with a foundation record as the fallback.
 * The Procreate patch holds back native birth for a pregnant Bjorn that has no pending record, and
 * reroutes Instantiate so the newborn receives that record. Tick runs about once a second to
 * create missing records and refresh sex, size, deer and appearance state.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNo
{
    internal static class SexScaleMath
    {
        /// <summary>
        /// Only recorded males that are not hermaphrodites grow beyond native size. An adultFactor
        /// outside 1..2, or not finite, falls back to 1.30. Maturity is clamped to 0..1, and a
        /// non-finite value counts as 0. Example: adultFactor 1.30 and maturity 0.5 give 1 + 0.30 ×
        /// 0.5 = 1.15; maturity 2 gives 1.30.
        /// </summary>
        internal static double Factor(bool male, bool hermaphrodite, double maturity, double adultFactor)
        {
            if (!male || hermaphrodite) return 1.0;
            if (!BearInheritance.Finite(adultFactor) || adultFactor < 1.0 || adultFactor > 2.0) adultFactor = 1.30;
            return 1.0 + (adultFactor - 1.0) * Math.Max(0.0, Math.Min(1.0, BearInheritance.Finite(maturity) ? maturity : 0.0));
        }
        internal static double Apply(double nativeBase, double factor) => nativeBase * factor;
    }

    /// <summary>Synchronized foundation recipes and compact Bjorn ancestry adopted by native conception.</summary>
    internal static class BearGenetics
    {
        internal const string Key = "zf_bjorn_genes_v1";
        internal const string PendingKey = "zf_bjorn_child_v1";
        /// <summary>
        /// Cache entry pairs a raw string with its decoded record. The record is null when decoding
        /// failed, so a bad string is reported once and not parsed again.
        /// </summary>
        private sealed class Cache { internal BearGenes Value; internal string Raw = ""; }
        private static readonly Dictionary<string, Cache> cache = new Dictionary<string, Cache>();
        internal static ConfigEntry<float> MaleFactor = null;
        internal static ConfigEntry<bool> Trace = null;
        private static ConfigEntry<float>[] weights = null, foundations = null;
        private static double[] validWeights = (double[])BearInheritance.DefaultWeights.Clone();
        private static double[] validFoundation = (double[])BearInheritance.DefaultFoundation.Clone();
        private static bool validating;
        private static float next;
        private static ZNet world;
        /// <summary>
        /// Both getters return clones, so callers cannot change the validated arrays.
        /// </summary>
        internal static double[] Weights { get => (double[])validWeights.Clone(); }
        internal static double[] Foundation { get => (double[])validFoundation.Clone(); }
        internal static bool IsBear(Component c) { return c && AnimalSexState.Species(c) == "Bjorn"; }

        internal static void Configure(ConfigFile config)
        {
            var description = new ConfigDescription("Server-synchronized Bjorn genetics; nonnegative finite weights, at least one positive. Invalid groups restore defaults. Variants have no statistics bonuses; Bjorn/Lox male health and female riding stamina each have a separate 10% sex bonus.", null, new ConfigurationManagerAttributes { IsAdminOnly = true });
            MaleFactor = config.Bind("Server Rules", "Male linear size factor", 1.30f, new ConfigDescription("Linear dimensions of recorded males only. Hermaphrodite/unknown keep native size. Uses existing growth clock. Valid range 1..2; invalid restores 1.30.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            weights = Enumerable.Range(0, 3).Select(i => config.Bind("Server Rules", "Bjorn inheritance G" + (i + 1) + " weight", (float)BearInheritance.DefaultWeights[i], description)).ToArray();
            foundations = Enumerable.Range(0, 4).Select(i => config.Bind("Server Rules", "Bjorn foundation " + BearInheritance.Variants[i] + " weight", 0.25f, description)).ToArray();
            Trace = config.Bind("Client", "Genetics and size diagnostics", false, "State-change diagnostics only. No per-frame tree calculation or log. zf_genetics_trace on/off.");
            Validate();
        }
        /// <summary>
        /// Normalize rejects a group by throwing ArgumentException. The defaults are then used and
        /// written back into every entry of the group.
        /// </summary>
        internal static void ValidateGroup(ConfigEntry<float>[] entries, double[] defaults, ref double[] valid, string label)
        {
            try { valid = BearInheritance.Normalize(entries.Select(e => (double)e.Value).ToArray(), entries.Length); }
            catch (ArgumentException ex)
            {
                valid = (double[])defaults.Clone(); Plugin.Error("GENETICS invalid " + label + ": " + ex.Message + "; restored defaults.");
                for (int i = 0; i < entries.Length; i++) entries[i].Value = (float)defaults[i];
            }
        }
        internal static void Validate()
        {
            // Does nothing before Configure has created the entries. The validating flag makes any
            // nested call return at once, for instance one reached while corrected values are
            // written back to the entries.
            if (validating || weights == null) return;
            validating = true;
            try
            {
                ValidateGroup(weights, BearInheritance.DefaultWeights, ref validWeights, "G1/G2/G3 weights");
                ValidateGroup(foundations, BearInheritance.DefaultFoundation, ref validFoundation, "foundation weights");
                if (!BearInheritance.Finite(MaleFactor.Value) || MaleFactor.Value < 1f || MaleFactor.Value > 2f)
                {
                    Plugin.Error("SIZE invalid male factor; restored 1.30.");
                    MaleFactor.Value = 1.30f;
                }
            }
            finally { validating = false; }
        }

        internal static BearGenes Read(Component c)
        {
            if (!IsBear(c) || !c.TryGetComponent(out ZNetView view) || !view.IsValid()) return null;
            return Read(view.GetZDO());
        }
        internal static BearGenes Read(ZDO z) { return Decode(z.GetString(Key)); }
        internal static BearGenes Decode(string raw)
        {
            // A null or empty string means no record at all.
            if (string.IsNullOrEmpty(raw)) return null;
            if (cache.TryGetValue(raw, out Cache old)) return old.Value;
            BearGenes value = null;
            try
            {
                // Strings over 12000 characters are refused before parsing.
                if (raw.Length > 12000) throw new ArgumentException("Genetic record exceeds bound");
                value = PresetJson.FromJson<BearGenes>(raw);
                if (!BearInheritance.Valid(value)) throw new ArgumentException("Invalid/unsupported bounded schema");
            }
            catch (Exception ex) { value = null; Plugin.Error("GENETICS existing data preserved, operation refused: " + ex.Message); }
            // The whole cache is dropped once it holds 512 entries, which bounds memory. Tick also
            // clears it whenever the ZNet instance changes.
            if (cache.Count >= 512) cache.Clear();
            cache[raw] = new Cache { Raw = raw, Value = value };
            return value;
        }
        internal static BearGenes FoundationRecord(string origin)
        {
            string child = Guid.NewGuid().ToString("N"), noDonor = Guid.NewGuid().ToString("N");
            // A foundation record draws its variant from the configured foundation weights. It has
            // no inheritance weights and is given fresh random ids.
            return BearInheritance.Complete(new BearGenes { id = child, origin = origin }, Foundation, Array.Empty<double>(), noDonor);
        }
        internal static BearGenes Ensure(Component c)
        {
            if (!IsBear(c)) return null;
            if (!c.TryGetComponent(out ZNetView view) || !view.IsValid()) return null;
            ZDO z = view.GetZDO();
            BearGenes old = Read(z);
            // A new record is written only when nothing decodes, config is ready, this client owns
            // the ZDO and the key is empty. A stored string that fails to decode is therefore
            // never overwritten.
            if (old != null || !Plugin.ConfigReady || !view.IsOwner() || !string.IsNullOrEmpty(z.GetString(Key))) return old;
            BearGenes fresh = FoundationRecord("foundation-or-migration");
            Write(z, Key, fresh, "foundation/migration");
            return fresh;
        }
        private static void Write(ZDO z, string key, BearGenes genes, string reason)
        {
            if (!BearInheritance.Valid(genes)) throw new InvalidOperationException("Refused invalid genetic record");
            // Pending records are stamped with the current pregnancy value, which lets Pending
            // later tell a record for this pregnancy from a stale one.
            if (key == PendingKey) genes.conceptionToken = z.GetLong(ZDOVars.s_pregnant);
            z.Set(key, PresetJson.ToJson(genes, false));
            if (Trace.Value)
                Plugin.Info("GENETICS " + reason + " ZDO=" + z.m_uid + " owner=" + z.GetOwner() + " id=" + genes.id + " sex=" + z.GetInt("zf_sex_v1") + " variant=" + genes.variant +
                    " ancestry=" + genes.g1.Count(a => a.id.Length > 0) + "/" + genes.g2.Count(a => a.id.Length > 0) + "/" + genes.g3.Count(a => a.id.Length > 0) +
                    " weights=" + string.Join(",", genes.weights) + " probabilities=" + string.Join(",", genes.birth) + " seed=" + genes.seed);
        }
        internal static void Conceived(Procreation mother)
        {
            if (!IsBear(mother) || !CreatureState.Owner(mother, out ZDO z) || z.GetLong(ZDOVars.s_pregnant) == 0L) return;
            long token = z.GetLong(ZDOVars.s_pregnant);
            // A pending record already stamped with this pregnancy means conception was handled,
            // so repeated calls do nothing.
            if (Decode(z.GetString(PendingKey))?.conceptionToken == token) return;
            Procreation mate = MatingAuthority.ApprovedPartner;
            BearGenes mother_ = Ensure(mother), father = mate ? Read(mate) : null;
            // Without records for both parents, a parentless foundation record stands in as the
            // pending child.
            if (mother_ == null || father == null) { LegacyPending(mother, z); return; }
            BearGenes child = BearInheritance.Child(mother_, father, Guid.NewGuid().ToString("N"));
            // Probabilities are computed from a child built from both parents, then used to
            // complete it with its own fresh seed id.
            double[] weights = Weights, probabilities = BearInheritance.Probabilities(child, weights);
            BearInheritance.Complete(child, probabilities, weights, Guid.NewGuid().ToString("N"));
            Write(z, PendingKey, child, "conception parents=" + mother_.id + "/" + father.id);
        }
        internal static BearGenes Pending(Procreation mother)
        {
            if (!Plugin.ConfigReady || !IsBear(mother) || !CreatureState.Owner(mother, out ZDO z)) return null;
            string raw = z.GetString(PendingKey);
            BearGenes pending = Decode(raw);
            // A stored pending string that fails to decode blocks the result, and the string is
            // left in place.
            if (raw.Length > 0 && pending == null) return null;
            if (pending != null && pending.conceptionToken == z.GetLong(ZDOVars.s_pregnant)) return pending;
            // A record stamped for another pregnancy is cleared. If the mother is still pregnant,
            // a fallback record is then written and returned; otherwise null is returned.
            if (raw.Length > 0) z.Set(PendingKey, "");
            if (z.GetLong(ZDOVars.s_pregnant) != 0L) { LegacyPending(mother, z); return Decode(z.GetString(PendingKey)); }
            return null;
        }
        private static void LegacyPending(Procreation mother, ZDO z)
        {
            // Writes only into an empty key, so an existing pending record is never replaced.
            if (string.IsNullOrEmpty(z.GetString(PendingKey)))
            {
                BearGenes fallback = FoundationRecord("legacy-unrecorded-conception");
                Write(z, PendingKey, fallback, "legacy pregnancy, deadline untouched, parents unknown");
            }
        }
        internal static void Born(GameObject baby, Procreation mother, BearGenes child)
        {
            if (!IsBear(baby.transform) || child == null || !CreatureState.Owner(baby.transform, out ZDO z)) return;
            Write(z, Key, child, "native birth");
            ApplyIndividual(baby, child);
            // The mother's pending record is cleared once the baby owns the child record, so the
            // next pregnancy starts empty.
            if (CreatureState.Owner(mother, out ZDO m)) m.Set(PendingKey, "");
        }
        internal static void Grown(Component baby, GameObject adult)
        {
            if (!IsBear(baby) || !IsBear(adult.transform) || !CreatureState.Owner(adult.transform, out ZDO z)) return;
            // Ensure on the baby creates a foundation record when it has none. The adult then
            // keeps the same id, variant and lineage.
            BearGenes child = Ensure(baby);
            if (child != null) { Write(z, Key, child, "native growth same identity/variant/lineage"); ApplyIndividual(adult, child); }
        }
        private static void ApplyIndividual(GameObject go, BearGenes genes)
        {
            if (!go.TryGetComponent(out Character c)) return;
            AnimalSexState.Ensure(c);
            SexBody.Bind(c).Refresh(); SexStats.Refresh(c); BearAppearance.Bind(c).Refresh(genes);
        }

        internal static bool CanConceive(Component mother, Component mate)
        {
            BearGenes mo = Ensure(mother), fa = Read(mate);
            if (mo == null || fa == null) return false;
            // Builds a throwaway child with id "preview". If computing its probabilities throws
            // ArgumentException, conception is refused.
            try { BearInheritance.Probabilities(BearInheritance.Child(mo, fa, "preview"), Weights); return true; }
            catch (ArgumentException) { return false; }
        }

        internal static void Tick()
        {
            // A new ZNet instance means a new world, so cached decodes from the previous one are
            // dropped.
            if (world != ZNet.instance) { world = ZNet.instance; cache.Clear(); }
            if (!Plugin.ConfigReady || Time.realtimeSinceStartup < next) return;
            // Limited to one pass per real-time second, independent of time scale.
            next = Time.realtimeSinceStartup + 1f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (IsBear(c)) { Ensure(c); if (c.TryGetComponent(out Procreation p)) Pending(p); }
                if (SexBody.Supported(c)) { SexBody.Bind(c).Refresh(); SexStats.Refresh(c); }
                if (DeerState.IsDeer(c)) DeerState.Refresh(c);
                if (IsBear(c)) BearAppearance.Bind(c).Refresh(Read(c));
                if (AsksvinVariants.IsAsksvin(c)) AsksvinAppearance.Bind(c).Refresh(AsksvinVariants.Ensure(c));
            }
        }
    }

    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class BearBirth
    {
        sealed class Scope { internal Procreation Mother; internal BearGenes Child; }
        [ThreadStatic] static Scope scope;
        /// <summary>
        /// The previous scope goes into __state so nested Procreate calls each restore their
        /// caller's scope. The native method runs unless this is an owned, pregnant Bjorn with no
        /// usable pending child. In that case birth is skipped until a record exists.
        /// </summary>
        [HarmonyPrefix] static bool Prefix(Procreation __instance, out Scope __state)
        {
            __state = scope;
            scope = BearGenetics.IsBear(__instance) ? new Scope { Mother = __instance, Child = BearGenetics.Pending(__instance) } : null;
            return scope == null || !CreatureState.Owner(__instance, out ZDO z) || z.GetLong(ZDOVars.s_pregnant) == 0L || scope.Child != null;
        }
        /// <summary>
        /// Restores the outer scope even when Procreate throws. Returning __exception passes the
        /// exception on unchanged.
        /// </summary>
        [HarmonyFinalizer] static Exception Finalizer(Exception __exception, Scope __state) { scope = __state; return __exception; }
        /// <summary>
        /// Replaces Object.Instantiate&lt;GameObject&gt;(prefab, pos, rot). Inside a Bjorn
        /// Procreate, the newborn receives the pending child record right after it is created.
        /// </summary>
        static GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot) { GameObject baby = UnityEngine.Object.Instantiate(prefab, pos, rot); if (scope != null) BearGenetics.Born(baby, scope.Mother, scope.Child); return baby; }
        [HarmonyTranspiler] static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            int replaced = 0;
            foreach (CodeInstruction i in source)
            {
                // Matches only the generic three-argument Instantiate specialised to GameObject.
                if (i.operand is System.Reflection.MethodInfo m && m.DeclaringType == typeof(UnityEngine.Object) && m.Name == "Instantiate" && m.IsGenericMethod && m.GetGenericArguments()[0] == typeof(GameObject) && m.GetParameters().Length == 3)
                { i.operand = AccessTools.Method(typeof(BearBirth), "Spawn"); replaced++; }
                yield return i;
            }
            // Any count other than one throws rather than returning a method that is only partly
            // rerouted.
            if (replaced != 1) throw new InvalidOperationException("Native birth contract changed: expected one native Instantiate, got " + replaced);
        }
    }
}
