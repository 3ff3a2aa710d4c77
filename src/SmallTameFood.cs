/*
 * Keeps Greyling and Greydwarf MonsterAI wired for feeding and lets untamed, hungry ones try to
 * eat before the rest of UpdateAI runs. SmallTameFood.Prepare validates the species rule and
 * component links, then resolves the diet string into a cached ItemDrop list. It writes the
 * consume settings onto the AI, relinks private Tameable and BaseAI fields, and keeps one
 * OnConsumedItem listener bound to the creature's own Tameable. RestoreSmallTameFeeding runs
 * Prepare before every UpdateAI. PrioritizeSmallTameOffering rewrites UpdateAI to call
 * SmallTameOffering.Priority early and to route the native UpdateConsumeItem call through Later,
 * so feeding is not run twice in one tick. Reset clears the food cache and all per-AI offering
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

internal static class SmallTameFood
{
    /// <summary>
    /// A single shared cache is keyed by the ObjectDB instance and the diet string. Creatures with
    /// different diets therefore cause a rebuild whenever they alternate.
    /// </summary>
    private static ObjectDB database;
    private static string diet = "";
    private static List<ItemDrop> foods;
    /// <summary>
    /// These accessors read and write private engine fields directly, so Prepare can both check and
    /// repair the links between components.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI, Tameable> CachedTame
        = AccessTools.FieldRefAccess<BaseAI, Tameable>("m_tamable");
    private static readonly AccessTools.FieldRef<BaseAI, Character> NativeBody
        = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
    private static readonly AccessTools.FieldRef<BaseAI, ZNetView> NativeView
        = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<
        BaseAI,
        ZSyncAnimation> Animation
        = AccessTools.FieldRefAccess<BaseAI, ZSyncAnimation>("m_animator");
    private static readonly AccessTools.FieldRef<
        ZSyncAnimation,
        Animator> NativeAnimator
        = AccessTools.FieldRefAccess<ZSyncAnimation, Animator>("m_animator");
    private static readonly AccessTools.FieldRef<
        ZSyncAnimation,
        ZNetView> AnimationView
        = AccessTools.FieldRefAccess<ZSyncAnimation, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Character, ZNetView> BodyView
        = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Tameable, Character> Body
        = AccessTools.FieldRefAccess<Tameable, Character>("m_character");
    private static readonly AccessTools.FieldRef<Tameable, MonsterAI> AI
        = AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI");
    private static readonly AccessTools.FieldRef<Tameable, ZNetView> View
        = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
    private static readonly FieldInfo Static = AccessTools.Field(
        typeof(MonsterAI),
        "m_targetStatic");
    /// <summary>
    /// This method is used both to recognise existing consume listeners and to create a new one
    /// bound to a Tameable.
    /// </summary>
    private static readonly MethodInfo Consumed = AccessTools.Method(
        typeof(Tameable),
        "OnConsumedItem");
    private static readonly Action<BaseAI, bool> Alert
        = AccessTools.MethodDelegate<Action<BaseAI, bool>>(
            AccessTools.Method(typeof(BaseAI), "SetAlerted"));

    /// <summary>
    /// The match is exact and case-sensitive on the prefab name.
    /// </summary>
    internal static bool Species(string name) => name is "Greyling" or "Greydwarf";

    /// <summary>
    /// Clearing the cache forces the next Prepare to resolve the diet again against the current
    /// ObjectDB.
    /// </summary>
    internal static void Reset()
    {
        database = null;
        diet = "";
        foods = null;
        SmallTameOffering.Reset();
    }

    /// <summary>
    /// Returns true only after all checks pass and the AI has been rewired. Every false return
    /// happens before any field is written, so a rejected AI is left as it was.
    /// </summary>
    internal static bool Prepare(MonsterAI ai)
    {
        if (!ai || PlacementLifecycle.Ending || !Plugin.ConfigReady
            || !ZNet.instance || !ZNetScene.instance || !ObjectDB.instance)
            return false;
        string prefab = ai.gameObject.GetPrefabName();
        // A rule must exist and supply consumeItems. A rule with removeTameable set is excluded.
        if (!Species(prefab) || !Providers.Tames.TryGetValue(prefab, out TameRule rule)
            || rule == null || rule.removeTameable || rule.consumeItems == null)
            return false;
        Character body = ai.GetComponent<Character>();
        Tameable tame = ai.GetComponent<Tameable>();
        ZNetView view = ai.GetComponent<ZNetView>();
        // The AI, Character and ZSyncAnimation must all reference this same ZNetView. Only the
        // local owner of a living body is changed.
        if (!body || !tame || !tame.enabled || !view
            || NativeView(ai) != view || NativeBody(ai) != body
            || BodyView(body) != view || !Animation(ai)
            || !NativeAnimator(Animation(ai))
            || AnimationView(Animation(ai)) != view
            || !view.IsValid() || !view.IsOwner() || body.IsDead())
            return false;
        // A NaturalFoodSettings override takes precedence over the rule's list. This local diet
        // shadows the static field, which is reached as SmallTameFood.diet.
        string diet = NaturalFoodSettings.Active(prefab)?.foods
            ?? rule.consumeItems;
        // The cache is rebuilt when ObjectDB changed, the diet text changed, nothing is cached
        // yet, or any cached item was destroyed.
        if (database != ObjectDB.instance || SmallTameFood.diet != diet
            || foods == null || foods.Exists(item => !item))
        {
            List<ItemDrop> rebuilt = new();
            // Names are split on commas and trimmed, so "A, B" looks up "A" and "B". A single
            // unresolved name aborts and leaves the old cache in place.
            foreach (string name in diet.Split(','))
            {
                GameObject food = ObjectDB.instance.GetItemPrefab(name.Trim());
                ItemDrop item = food ? food.GetComponent<ItemDrop>() : null;
                if (!item)
                    return false;
                rebuilt.Add(item);
            }
            if (rebuilt.Count == 0)
                return false;
            database = ObjectDB.instance;
            SmallTameFood.diet = diet;
            foods = rebuilt;
        }
        List<ItemDrop> allowed = foods;
        if (allowed == null)
            return false;
        List<ItemDrop> current = ai.m_consumeItems;
        // Lists are compared element by element by reference. The AI gets its own copy only when
        // they differ, so the shared cache is never handed out and an unchanged list is not
        // reallocated every tick.
        bool same = current != null && current.Count == allowed.Count;
        if (same)
        {
            for (int i = 0; i < allowed.Count; i++)
                same &= current[i] == allowed[i];
        }
        if (!same)
            ai.m_consumeItems = new List<ItemDrop>(allowed);
        // Consume ranges come from the rule even when the food list came from an override.
        ai.m_consumeRange = rule.consumeRange;
        ai.m_consumeSearchRange = rule.consumeSearchRange;
        ai.m_consumeSearchInterval = rule.consumeSearchInterval;
        CachedTame(ai) = tame;
        Body(tame) = body;
        AI(tame) = ai;
        View(tame) = view;
        bool own = false;
        // Only listeners for Tameable.OnConsumedItem are examined. The first one bound to this
        // creature's Tameable is kept, while duplicates and any bound to another or destroyed
        // Tameable are removed. Other listeners are untouched.
        foreach (Delegate listener in ai.m_onConsumedItem?.GetInvocationList()
            ?? Array.Empty<Delegate>())
        {
            if (listener.Method != Consumed || listener.Target is not Tameable target)
                continue;
            if (target && target == tame && !own) own = true;
            else ai.m_onConsumedItem -= (Action<ItemDrop>)listener;
        }
        if (!own)
        {
            ai.m_onConsumedItem += (Action<ItemDrop>)
                Delegate.CreateDelegate(
                    typeof(Action<ItemDrop>),
                    tame,
                    Consumed);
        }
        // A tamed creature loses its static target. It also drops its alert state when it has no
        // creature target either.
        if (body.IsTamed() && ai.GetStaticTarget())
        {
            Static.SetValue(ai, null);
            if (!ai.GetTargetCreature())
                Alert(ai, false);
        }
        return true;
    }
}

[HarmonyPatch]
internal static class RestoreSmallTameFeeding
{
    /// <summary>
    /// Patches MonsterAI.UpdateAI, plus the UpdateAI declared on Providers.AnimalAI when that type
    /// is present.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(MonsterAI), "UpdateAI");
        if (Providers.AnimalAI != null)
            yield return AccessTools.DeclaredMethod(Providers.AnimalAI, "UpdateAI");
    }

    [HarmonyPrefix]
    private static void Prefix(MonsterAI __instance) => SmallTameFood.Prepare(__instance);
}

internal static class SmallTameOffering
{
    internal static void Reset()
    {
        // Replacing the table discards the State of every AI at once.
        states = new System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, State>();
    }
    /// <summary>
    /// UpdateConsumeItem is called through this delegate from both Priority and Later.
    /// </summary>
    private static readonly Func<MonsterAI, Humanoid, float, bool> Consume
        = AccessTools.MethodDelegate<Func<MonsterAI, Humanoid, float, bool>>(
            AccessTools.Method(typeof(MonsterAI), "UpdateConsumeItem"));
    private static readonly Func<MonsterAI, ItemDrop.ItemData, bool> CanConsume
        = AccessTools.MethodDelegate<Func<MonsterAI, ItemDrop.ItemData, bool>>(
            AccessTools.Method(typeof(MonsterAI), "CanConsume"));
    private static readonly AccessTools.FieldRef<MonsterAI, ItemDrop> Meal
        = AccessTools.FieldRefAccess<MonsterAI, ItemDrop>("m_consumeTarget");
    private static readonly AccessTools.FieldRef<MonsterAI, float> SearchTimer
        = AccessTools.FieldRefAccess<MonsterAI, float>("m_consumeSearchTimer");
    private static readonly AccessTools.FieldRef<BaseAI, float> SinceHurt
        = AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");
    private static readonly FieldInfo Target = AccessTools.Field(
        typeof(MonsterAI),
        "m_targetCreature");
    private static readonly FieldInfo Wall = AccessTools.Field(
        typeof(MonsterAI),
        "m_targetStatic");
    private static readonly Action<BaseAI, ZDOID> TargetInfo
        = AccessTools.MethodDelegate<Action<BaseAI, ZDOID>>(
            AccessTools.Method(typeof(BaseAI), "SetTargetInfo"));
    private static readonly Action<BaseAI, bool> Alert
        = AccessTools.MethodDelegate<Action<BaseAI, bool>>(
            AccessTools.Method(typeof(BaseAI), "SetAlerted"));
    private static readonly Action<MonsterAI> Wake
        = AccessTools.MethodDelegate<Action<MonsterAI>>(
            AccessTools.Method(typeof(MonsterAI), "Wakeup"));
    private static readonly Action<BaseAI, float> Idle
        = AccessTools.MethodDelegate<Action<BaseAI, float>>(
            AccessTools.Method(typeof(BaseAI), "IdleMovement"));
    private static readonly Action<BaseAI> StopCharge
        = AccessTools.MethodDelegate<Action<BaseAI>>(
            AccessTools.Method(typeof(BaseAI), "ChargeStop"));
    private static readonly Action<BaseAI, float> Regenerate
        = AccessTools.MethodDelegate<Action<BaseAI, float>>(
            AccessTools.Method(typeof(BaseAI), "UpdateRegeneration"));
    /// <summary>
    /// A weak table lets State entries disappear together with their MonsterAI.
    /// </summary>
    private static System.Runtime.CompilerServices.ConditionalWeakTable<
        MonsterAI,
        State> states = new();

    /// <summary>
    /// First stays true until the first attempt. Fed marks that the previous attempt found the
    /// creature full. Either one triggers the search-timer bump.
    /// </summary>
    private sealed class State
    {
        internal bool First = true;
        internal bool Fed;
    }

    /// <summary>
    /// Clears the creature and static targets and the synced target info, drops the alert state,
    /// and wakes the creature if it is sleeping.
    /// </summary>
    private static void Calm(MonsterAI ai)
    {
        Target.SetValue(ai, null);
        Wall.SetValue(ai, null);
        TargetInfo(ai, ZDOID.None);
        Alert(ai, false);
        if (ai.IsSleeping())
            Wake(ai);
    }

    /// <summary>
    /// Returns true when the rewritten UpdateAI should return immediately. attempted becomes true
    /// once gating passes, which makes Later skip the native consume call in the same tick.
    /// </summary>
    internal static bool Priority(MonsterAI ai, float dt, out bool attempted)
    {
        attempted = false;
        if (!SmallTameFood.Prepare(ai))
            return false;
        Humanoid body = ai.GetComponent<Humanoid>();
        Tameable tameable = ai.GetComponent<Tameable>();
        // Only untamed creatures that are not attacking, staggering or in lava take this path.
        if (!body || body.IsTamed() || body.InAttack()
            || body.IsStaggering() || body.InLava())
            return false;
        // For AIs flagged by Providers.ForeignAi, the time since hurt is advanced here by dt,
        // clamped at zero.
        if (Providers.ForeignAi(ai))
            SinceHurt(ai) += Mathf.Max(0f, dt);
        // While the creature is still inside its flee window after being hurt, the native AI keeps
        // control.
        if (SinceHurt(ai) < ai.m_fleeTimeSinceHurt)
            return false;
        attempted = true;
        State state = states.GetValue(ai, _ => new State());
        // A full creature claims the whole tick: it is calmed, idles, stops charging, and
        // regenerates here when it has a foreign AI.
        if (!tameable.IsHungry())
        {
            state.Fed = true;
            Calm(ai);
            Idle(ai, dt);
            StopCharge(ai);
            if (Providers.ForeignAi(ai))
                Regenerate(ai, dt);
            return true;
        }
        ItemDrop meal = Meal(ai);
        // The reference check keeps a destroyed Unity object, which compares as false, so it can
        // be cleared below. A target whose view is invalid, whose stack is empty, or which can no
        // longer be eaten is dropped too.
        if ((object)meal != null)
        {
            ZNetView view = meal ? meal.GetComponent<ZNetView>() : null;
            if (!meal || !view || !view.IsValid()
                || meal.m_itemData == null || meal.m_itemData.m_stack <= 0
                || !CanConsume(ai, meal.m_itemData))
            {
                Meal(ai) = null;
            }
        }
        if (state.First || state.Fed)
        {
            // The timer is raised just past the interval. For example, with interval 10 and timer
            // 3 it becomes 10.001, while a timer of 12 stays 12.
            SearchTimer(ai) = Mathf.Max(
                SearchTimer(ai),
                ai.m_consumeSearchInterval + .001f);
        }
        state.First = false;
        state.Fed = false;
        // When nothing was eaten, the native AI continues. attempted is still true, so Later will
        // not consume a second time.
        if (!Consume(ai, body, dt))
            return false;
        Calm(ai);
        return true;
    }

    /// <summary>
    /// Stands in for the native UpdateConsumeItem call. It returns false without consuming when
    /// Priority already attempted this tick.
    /// </summary>
    internal static bool Later(
        MonsterAI ai,
        Humanoid body,
        float dt,
        bool attempted)
        => !attempted && Consume(ai, body, dt);
}

[HarmonyPatch]
internal static class PrioritizeSmallTameOffering
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(MonsterAI), "UpdateAI");
        if (Providers.AnimalAI != null)
            yield return AccessTools.DeclaredMethod(Providers.AnimalAI, "UpdateAI");
    }

    [HarmonyTranspiler]
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
        System.Reflection.Emit.ILGenerator generator,
        System.Reflection.MethodBase __originalMethod)
    {
        var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
        MethodInfo consume = AccessTools.Method(typeof(MonsterAI), "UpdateConsumeItem");
        MethodInfo sleep = AccessTools.Method(typeof(MonsterAI), "UpdateSleep");
        bool monsterRequest = __originalMethod.DeclaringType == typeof(MonsterAI);
        // Exactly one UpdateConsumeItem call is required, and for MonsterAI exactly one
        // UpdateSleep call. Otherwise an error is logged and the IL is returned unchanged.
        if (code.Count(instruction => instruction.Calls(consume)) != 1
            || monsterRequest && code.Count(instruction => instruction.Calls(sleep)) != 1)
        {
            Plugin.Error("Small-tame offering contract changed; native AI left unchanged.");
            return code;
        }
        var attempted = generator.DeclareLocal(typeof(bool));
        var pass = generator.DefineLabel();
        // This block calls Priority(this, dt, ref attempted). On true it returns true from
        // UpdateAI; on false it falls through to the labelled nop.
        var prepare = new System.Collections.Generic.List<CodeInstruction> {
            new(System.Reflection.Emit.OpCodes.Ldarg_0),
            new(System.Reflection.Emit.OpCodes.Ldarg_1),
            new(System.Reflection.Emit.OpCodes.Ldloca, attempted),
            new(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(SmallTameOffering), "Priority")),
            new(System.Reflection.Emit.OpCodes.Brfalse, pass),
            new(System.Reflection.Emit.OpCodes.Ldc_I4_1),
            new(System.Reflection.Emit.OpCodes.Ret),
            new(System.Reflection.Emit.OpCodes.Nop) {
                labels = { pass }
            }
        };
        var output = new System.Collections.Generic.List<CodeInstruction>();
        // For other AI types the block goes at the method start. For MonsterAI it is inserted
        // right after the UpdateSleep call.
        if (!monsterRequest)
            output.AddRange(prepare);
        foreach (var instruction in code)
        {
            if (instruction.Calls(consume))
            {
                // The consume call's arguments are already on the stack. Loading attempted adds
                // the fourth argument that Later expects. Moving the labels and blocks keeps jumps
                // and exception regions that targeted the call pointing at the first inserted
                // instruction.
                var replay = new CodeInstruction(
                    System.Reflection.Emit.OpCodes.Ldloc,
                    attempted);
                replay.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                replay.blocks.AddRange(instruction.blocks);
                instruction.blocks.Clear();
                output.Add(replay);
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(SmallTameOffering), "Later");
            }
            output.Add(instruction);
            if (monsterRequest && instruction.Calls(sleep))
            {
                output.AddRange(prepare);
            }
        }
        return output;
    }
}
