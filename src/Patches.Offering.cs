/*
 * Feeds untamed Greyling and Greydwarf by calling private game AI methods through delegates and
 * field references bound once when the class loads. Priority gates on SmallTameFood.Prepare and
 * the body's condition. A sated creature is then calmed and idled, while a hungry one has its
 * stale meal cleared and runs the game's consume step. Later runs the consume step only when
 * Priority made no attempt. Per-AI flags live in a ConditionalWeakTable keyed by the AI, and Reset
 * replaces the whole table.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using HarmonyLib;

namespace RenteNo;

internal static class SmallTameOffering {
    private static readonly Func<MonsterAI,Humanoid,float,bool> Consume = AccessTools.MethodDelegate<Func<MonsterAI,Humanoid,float,bool>>(AccessTools.Method(typeof(MonsterAI),"UpdateConsumeItem"));
    private static readonly Func<MonsterAI,ItemDrop.ItemData,bool> CanConsume = AccessTools.MethodDelegate<Func<MonsterAI,ItemDrop.ItemData,bool>>(AccessTools.Method(typeof(MonsterAI),"CanConsume"));
    private static readonly AccessTools.FieldRef<MonsterAI,ItemDrop> Meal = AccessTools.FieldRefAccess<MonsterAI,ItemDrop>("m_consumeTarget");
    private static readonly AccessTools.FieldRef<MonsterAI,float> SearchTimer = AccessTools.FieldRefAccess<MonsterAI,float>("m_consumeSearchTimer");
    private static readonly AccessTools.FieldRef<BaseAI,float> SinceHurt = AccessTools.FieldRefAccess<BaseAI,float>("m_timeSinceHurt");
    private static readonly FieldInfo Target = AccessTools.Field(typeof(MonsterAI),"m_targetCreature");
    private static readonly FieldInfo Wall = AccessTools.Field(typeof(MonsterAI),"m_targetStatic");
    private static readonly Action<BaseAI,ZDOID> TargetInfo = AccessTools.MethodDelegate<Action<BaseAI,ZDOID>>(AccessTools.Method(typeof(BaseAI),"SetTargetInfo"));
    private static readonly Action<BaseAI,bool> Alert = AccessTools.MethodDelegate<Action<BaseAI,bool>>(AccessTools.Method(typeof(BaseAI),"SetAlerted"));
    private static readonly Action<MonsterAI> Wake = AccessTools.MethodDelegate<Action<MonsterAI>>(AccessTools.Method(typeof(MonsterAI),"Wakeup"));
    private static readonly Action<BaseAI,float> Idle = AccessTools.MethodDelegate<Action<BaseAI,float>>(AccessTools.Method(typeof(BaseAI),"IdleMovement"));
    private static readonly Action<BaseAI> StopCharge = AccessTools.MethodDelegate<Action<BaseAI>>(AccessTools.Method(typeof(BaseAI),"ChargeStop"));
    private static readonly Action<BaseAI,float> Regenerate = AccessTools.MethodDelegate<Action<BaseAI,float>>(AccessTools.Method(typeof(BaseAI),"UpdateRegeneration"));
    /// <summary>
    /// Keys are held weakly, so an entry does not keep its AI alive. The field is not readonly
    /// because Reset swaps in a new table.
    /// </summary>
    private static ConditionalWeakTable<MonsterAI,State> states=new();
    /// <summary>
    /// First stays true until the first attempt. Fed records that the latest attempt found the
    /// creature sated.
    /// </summary>
    private sealed class State {internal bool First=true,Fed;}

    internal static void Reset() => states=new ConditionalWeakTable<MonsterAI,State>();
    /// <summary>
    /// Clears the creature target, the static target, the target info and the alert. It also wakes
    /// a sleeping AI.
    /// </summary>
    private static void Calm(MonsterAI ai) { Target.SetValue(ai,null); Wall.SetValue(ai,null); TargetInfo(ai,ZDOID.None); Alert(ai,false); if(ai.IsSleeping())Wake(ai); }

    /// <summary>
    /// Returns true when this call handled the frame's behaviour. attempted becomes true once all
    /// gates pass, even if the consume step later fails.
    /// </summary>
    internal static bool Priority(MonsterAI ai,float dt,out bool attempted) {
        attempted=false;if(!SmallTameFood.Prepare(ai))return false;
        var body=ai.GetComponent<Humanoid>();var tame=ai.GetComponent<Tameable>();if(!body||body.IsTamed()||body.InAttack()||body.IsStaggering()||body.InLava())return false;
        // Only for LMTY_AnimalAI, the hurt timer is advanced here, with a negative dt counted as
        // 0. With m_fleeTimeSinceHurt 20 and a timer of 12, it returns false with attempted still
        // false.
        if(ai is LetMeTameYou.LMTY_AnimalAI)SinceHurt(ai)+=Mathf.Max(0f,dt);if(SinceHurt(ai)<ai.m_fleeTimeSinceHurt)return false;
        attempted=true;var state=states.GetValue(ai,_=>new State());
        // Sated branch: set Fed, calm, idle, stop charging. Regeneration is applied here only for
        // LMTY_AnimalAI.
        if(!tame.IsHungry()){state.Fed=true;Calm(ai);Idle(ai,dt);StopCharge(ai);if(ai is LetMeTameYou.LMTY_AnimalAI)Regenerate(ai,dt);return true;}
        // The object cast sees a reference that still exists even after its Unity object was
        // destroyed. Such a meal is cleared, as is one with no valid view, an empty stack, or food
        // CanConsume rejects.
        var meal=Meal(ai);if((object)meal!=null){var view=meal?meal.GetComponent<ZNetView>():null;if(!meal||!view||!view.IsValid()||meal.m_itemData==null||meal.m_itemData.m_stack<=0||!CanConsume(ai,meal.m_itemData))Meal(ai)=null;}
        // On the first attempt, or the first after a sated one, the timer is raised to at least
        // the interval plus 0.001. An interval of 10 gives 10.001, and a larger value is kept.
        if(state.First||state.Fed)SearchTimer(ai)=Mathf.Max(SearchTimer(ai),ai.m_consumeSearchInterval+0.001f);
        state.First=false;state.Fed=false;
        // If the consume step returns false, the method returns false while attempted stays true.
        if(!Consume(ai,body,dt))return false;
        Calm(ai);return true;
    }
    /// <summary>
    /// Calls the consume step only when Priority did not attempt one.
    /// </summary>
    internal static bool Later(MonsterAI ai,Humanoid body,float dt,bool attempted)=>!attempted&&Consume(ai,body,dt);
}
