/*
 * Decides each tameable species' sex mode from server config, stores an individual sex in each
 * creature's ZDO, and patches the native breeding and growing code around it. Tick calls Ensure on
 * every character once per real second to assign or migrate sexes. Procreate's instance counts are
 * redirected to a nearest-compatible-partner search, using a thread-static scope held between
 * prefix and finalizer. GrowUpdate's spawn is replaced so the adult inherits the juvenile's
 * recorded sex and traits. Configure must run before any mode lookup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Runtime_Serialization = System.Runtime.Serialization;
using HarmonyLib;
using UnityEngine;
using LetMeTameYou;

namespace RenteNo;

internal static class AnimalSexState
{
    internal const string Key = "zf_sex_v1";
    /// <summary>
    /// Per-species config entries keyed by adult prefab name; Deer gets none, because its sex comes
    /// from level.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<SexMode>> modes = new();
    internal static ConfigEntry<SexMode> AdditionalMode;
    internal static ConfigEntry<string> SpeciesOverrides;
    /// <summary>
    /// Starts empty rather than equal to the "{}" default, so the default value is parsed on the
    /// first lookup.
    /// </summary>
    private static string checkedOverrides = "";
    private static Dictionary<string, SexMode> overrides = new();
    private static float next;
    internal static void Configure(ConfigFile config)
    {
        AdditionalMode = config.Bind("Server Rules", "Additional tameable sex mode", SexMode.Disabled,
            new ConfigDescription("Default sex rule for other tameable species. MaleFemale applies the common male size/health and female mount-stamina traits. Does not enable taming or reproduction. Disabled preserves unconfigured species. Per-species overrides take priority.",
            null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        SpeciesOverrides = config.Bind("Server Rules", "Species sex mode overrides", "{}",
            new ConfigDescription("JSON map of exact adult prefab IDs to Disabled, MaleFemale or Hermaphrodite, e.g. {\"Troll\":\"MaleFemale\",\"Greydwarf\":\"Hermaphrodite\"}. Works for any already tameable species, even without breeding. Existing individual assignments and pregnancies are retained. Deer remains female at zero stars and male at one/two stars. Invalid input retains the last valid rules.",
            null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        foreach (string species in SpeciesTraits.Species) if (species != "Deer") modes[species] = config.Bind("Server Rules", species + " sex mode", SpeciesTraits.DefaultMode(species),
            new ConfigDescription("Server species rule: MaleFemale = opposite sexes and female pregnancy; Hermaphrodite = two distinct animals, one pregnancy per pairing; Disabled = native sex-free rules. Existing pregnancy survives every transition; persisted male/female assignment is retained when hidden.",
            null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }
    /// <summary>
    /// A juvenile resolves to its grown prefab's name, so young and adult animals share rules; a
    /// null or destroyed component gives "".
    /// </summary>
    internal static string Species(Component c) { if (!c) return ""; Growup g = c.GetComponent<Growup>(); return g && g.m_grownPrefab ? Utils.GetPrefabName(g.m_grownPrefab) : Utils.GetPrefabName(c.gameObject); }
    internal static SexMode Mode(Component c)
    {
        if (DeerState.IsDeer(c)) return SexMode.MaleFemale;
        if (!c || !c.GetComponent<Character>() || c.GetComponent<Player>()) return SexMode.Disabled;
        Growup g = c.GetComponent<Growup>(); GameObject prefab = g && g.m_grownPrefab ? g.m_grownPrefab : c.gameObject; string name = Species(c);
        // A species is tameable if its adult prefab has Tameable or it appears in the LetMeTameYou
        // custom list; otherwise it stays Disabled whatever the config says.
        if (!prefab.GetComponent<Tameable>() && !LetMeTameYou.LetMeTameYou.customTamesList.ContainsKey(name)) return SexMode.Disabled;
        return SpeciesMode(name);
    }
    /// <summary>
    /// Uses the species' own entry when one is bound, and otherwise the additional-species default;
    /// SpeciesSexRules.Resolve combines that value with the parsed overrides.
    /// </summary>
    internal static SexMode SpeciesMode(string species) { ValidateOverrides(); return SpeciesSexRules.Resolve(species, modes.TryGetValue(species, out ConfigEntry<SexMode> e) ? e.Value : AdditionalMode.Value, overrides); }
    internal static bool Traits(Component c) => c && !c.GetComponent<Player>() && c.GetComponent<Character>() && Mode(c) != SexMode.Disabled;
    private static void ValidateOverrides()
    {
        // The string is stored before parsing, so a rejected value is logged once and not reparsed
        // on every lookup, while overrides keeps the last map that parsed.
        string current = SpeciesOverrides.Value; if (current == checkedOverrides) return; checkedOverrides = current;
        try { overrides = SpeciesSexRules.Parse(current); }
        catch (Exception e) when (e is ArgumentException || e is Runtime_Serialization.SerializationException || e is FormatException) { Plugin.Error("SEX configuration rejected; previous rules and individual data retained: " + e.Message); }
    }
    /// <summary>
    /// Deer sex is computed from level on each call. Other animals read the integer stored under
    /// Key, which defaults to 0 when unset, and yield Unknown without a valid network view.
    /// </summary>
    internal static AnimalSex Read(Component c) { if (DeerState.IsDeer(c)) { Character deer = c.GetComponent<Character>(); if (deer != null && deer) return DeerTraits.Sex(deer.GetLevel()); } var view = c ? c.GetComponent<ZNetView>() : null; return view && view.IsValid() ? (AnimalSex)view.GetZDO().GetInt(Key, 0) : AnimalSex.Unknown; }
    internal static void Ensure(Component c)
    {
        if (DeerState.IsDeer(c)) { DeerState.Ensure(c); return; }
        // && binds tighter than ||, so a Disabled species still continues when it has its own
        // entry or an override, which lets the pregnancy migration run; Owner must also yield the
        // ZDO.
        if (!c || Mode(c) == SexMode.Disabled && !modes.ContainsKey(Species(c)) && !overrides.ContainsKey(Species(c)) || !CreatureState.Owner(c, out ZDO z)) return;
        int current = z.GetInt(Key, 0);
        // A pregnant animal not recorded as female becomes female and is left there, with its
        // pregnancy data untouched.
        if (z.GetLong(ZDOVars.s_pregnant, 0) != 0 && current != (int)AnimalSex.Female) { z.Set(Key,(int)AnimalSex.Female); Plugin.Info("SEX migration existing pregnancy -> female, pregnancy/timers preserved ZDO=" + z.m_uid); return; }
        // Values 1 and 2 are kept as already assigned, and Disabled species get no new assignment.
        if (current is 1 or 2 || Mode(c) == SexMode.Disabled) return;
        // BreedingMath.Assignment derives the value from the current one, the mode and a random
        // number in [0,1].
        z.Set(Key, (int)BreedingMath.Assignment((AnimalSex)current, false, Mode(c), UnityEngine.Random.value));
        Plugin.Info("SEX initial 50/50 assignment species=" + Species(c) + " ZDO=" + z.m_uid + " value=" + z.GetInt(Key,0));
    }
    internal static void Tick()
    {
        // MatingAuthority runs on every call; only the character scan is throttled to once per
        // real-time second, which is unaffected by time scale.
        MatingAuthority.Tick();
        if (!Plugin.ConfigReady || Time.realtimeSinceStartup < next) return; next = Time.realtimeSinceStartup + 1;
        foreach (Character c in Character.GetAllCharacters()) Ensure(c);
    }
    /// <summary>
    /// Only a living, tamed, grown animal with offspring set, an enabled Procreation, readiness and
    /// no alert qualifies.
    /// </summary>
    internal static bool Eligible(Procreation p) => p && p.enabled && p.m_offspring && !p.GetComponent<Growup>() && p.GetComponent<Tameable>() && p.GetComponent<Character>() && !p.GetComponent<Character>().IsDead() && p.GetComponent<Character>().IsTamed() && p.ReadyForProcreation() && !(p.GetComponent<BaseAI>() && p.GetComponent<BaseAI>().IsAlerted());
    internal static Procreation Partner(Procreation p)
    {
        // Returns null unless this animal is eligible and able to carry in its mode.
        SexMode mode = Mode(p); if (!Eligible(p) || !BreedingMath.CanCarry(mode, Read(p))) return null; string species = Species(p);
        // Candidates share the species name, lie within m_partnerCheckRange, and must be eligible
        // and compatible. The nearest wins, and a tie keeps enumeration order.
        return Character.GetAllCharacters().Where(c => c.gameObject != p.gameObject && Species(c) == species && Vector3.Distance(c.transform.position, p.transform.position) <= p.m_partnerCheckRange).Select(c => c.GetComponent<Procreation>()).Where(b => b && Eligible(b) && BreedingMath.Compatible(mode, Read(p), Read(b), true)).OrderBy(b => Vector3.Distance(b.transform.position, p.transform.position)).FirstOrDefault();
    }
}

[HarmonyPatch(typeof(Procreation), "Procreate")]
internal static class SexPartnerSearch
{
    /// <summary>Per-call scope set at Procreate entry. A ThreadStatic slot (not a shared
    /// static field) so nested procreation restores its caller's scope instead of clobbering it.</summary>
    [ThreadStatic] private static Procreation scope;
    /// <summary>
    /// Runs first among prefixes. It saves the previous scope in __state and gives the animal a sex
    /// before the native logic reads it.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Prefix(Procreation __instance, out Procreation __state) { __state = scope; scope = __instance; AnimalSexState.Ensure(__instance); }
    /// <summary>Restores the thread-static scope and rethrows unchanged.</summary>
    [HarmonyFinalizer]
    private static Exception Finalizer(Exception __exception, Procreation __state) { scope = __state; return __exception; }
    internal static int Count(GameObject prefab, Vector3 centre, float range, bool events, bool ready)
    {
        // The partner search answers only calls with ready set that are made while a sexed adult
        // is in scope: 2 when a compatible partner exists, 0 otherwise. Every other call gets the
        // native count.
        Procreation p = scope; if (ready && p && AnimalSexState.Mode(p) != SexMode.Disabled && !p.GetComponent<Growup>()) return AnimalSexState.Partner(p) ? 2 : 0;
        return SpawnSystem.GetNrOfInstances(prefab, centre, range, events, ready);
    }
    // Procreate calls GetNrOfInstances four times; every call is redirected to Count so that
    // ready counts for sexed species come from the partner search. A different number of
    // calls fails injection for explicit review.
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
    {
        // Matches the exact five-parameter overload, because Count takes the same arguments, so
        // swapping the call target leaves the stack unchanged.
        var original = AccessTools.Method(typeof(SpawnSystem), nameof(SpawnSystem.GetNrOfInstances), new[] { typeof(GameObject), typeof(Vector3), typeof(float), typeof(bool), typeof(bool) });
        var replacement = AccessTools.Method(typeof(SexPartnerSearch), nameof(Count));
        int replaced = 0;
        foreach (CodeInstruction instruction in source) { if (instruction.Calls(original)) { instruction.operand = replacement; replaced++; } yield return instruction; }
        if (replaced != 4) throw new InvalidOperationException("Native Procreate count contract changed: " + replaced);
    }
}

[HarmonyPatch(typeof(Growup), "GrowUpdate")]
internal static class PreserveAdultSex
{
    /// <summary>
    /// Holds the juvenile currently inside GrowUpdate so Spawn can read it; it is saved and
    /// restored the same way as SexPartnerSearch's scope.
    /// </summary>
    [ThreadStatic] private static Growup growing;
    [HarmonyPrefix] private static void Prefix(Growup __instance, out Growup __state) { __state = growing; growing = __instance; AnimalSexState.Ensure(__instance); }
    [HarmonyFinalizer] private static Exception Finalizer(Exception __exception, Growup __state) { growing = __state; return __exception; }
    private static GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot)
    {
        // Copy the growing animal's recorded sex onto the adult as soon as its ZDO exists.
        GameObject produced = UnityEngine.Object.Instantiate(prefab, pos, rot);
        // Copies only a sex that reads as known; otherwise the adult's stored value is left
        // untouched.
        if (growing && CreatureState.Owner(produced.transform, out ZDO z)) { AnimalSex recorded = AnimalSexState.Read(growing); if (recorded != AnimalSex.Unknown) z.Set(AnimalSexState.Key, (int)recorded); }
        if (growing) BearGenetics.Grown(growing, produced);
        if (growing) AsksvinVariants.Grown(growing, produced);
        // Refreshes body and stats right away, so the adult reflects the copied sex and traits.
        var adult = produced.GetComponent<Character>(); if (adult && SexBody.Supported(adult)) { SexBody.Bind(adult).Refresh(); SexStats.Refresh(adult); }
        return produced;
    }
    [HarmonyTranspiler] private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
    {
        int replaced = 0;
        foreach (CodeInstruction c in source)
        {
            // Matches Object.Instantiate<GameObject>(original, position, rotation); Spawn has the
            // same arguments without generics, so it replaces the call in place.
            if (c.operand is System.Reflection.MethodInfo m && m.DeclaringType == typeof(UnityEngine.Object) && m.Name == nameof(UnityEngine.Object.Instantiate) && m.IsGenericMethod && m.GetGenericArguments()[0] == typeof(GameObject) && m.GetParameters().Length == 3)
            { c.operand = AccessTools.Method(typeof(PreserveAdultSex), nameof(Spawn)); replaced++; }
            yield return c;
        }
        // Exactly one such call is expected; any other count throws, so the patch fails rather
        // than running on changed code.
        if (replaced != 1) throw new InvalidOperationException("Growup spawn contract changed");
    }
}
