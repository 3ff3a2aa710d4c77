/*
 * Makes a Greyling or Greydwarf MonsterAI ready to eat under the matching LetMeTameYou custom tame
 * rules. It first checks that the AI, body, Tameable, view and animator are consistent, live, and
 * owned here. It resolves the rule's comma-separated item names into ItemDrop prefabs, caches them
 * per ObjectDB instance and rule string, then writes them and the consume ranges onto the AI. It
 * also relinks private BaseAI and Tameable fields and keeps one consumed-item handler bound to
 * this Tameable. RestoreSmallTameFeeding calls Prepare before every UpdateAI, and
 * SmallTameOffering.Priority calls it before its own work.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace RenteNo;

internal static class SmallTameFood {
    private static readonly AccessTools.FieldRef<BaseAI,Tameable> CachedTame = AccessTools.FieldRefAccess<BaseAI,Tameable>("m_tamable");
    private static readonly AccessTools.FieldRef<BaseAI,Character> NativeBody = AccessTools.FieldRefAccess<BaseAI,Character>("m_character");
    private static readonly AccessTools.FieldRef<BaseAI,ZNetView> NativeView = AccessTools.FieldRefAccess<BaseAI,ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<BaseAI,ZSyncAnimation> Animation = AccessTools.FieldRefAccess<BaseAI,ZSyncAnimation>("m_animator");
    private static readonly AccessTools.FieldRef<ZSyncAnimation,Animator> NativeAnimator = AccessTools.FieldRefAccess<ZSyncAnimation,Animator>("m_animator");
    private static readonly AccessTools.FieldRef<ZSyncAnimation,ZNetView> AnimationView = AccessTools.FieldRefAccess<ZSyncAnimation,ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Character,ZNetView> BodyView = AccessTools.FieldRefAccess<Character,ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Tameable,Character> Body = AccessTools.FieldRefAccess<Tameable,Character>("m_character");
    private static readonly AccessTools.FieldRef<Tameable,MonsterAI> AI = AccessTools.FieldRefAccess<Tameable,MonsterAI>("m_monsterAI");
    private static readonly AccessTools.FieldRef<Tameable,ZNetView> View = AccessTools.FieldRefAccess<Tameable,ZNetView>("m_nview");
    private static readonly FieldInfo Static = AccessTools.Field(typeof(MonsterAI),"m_targetStatic");
    private static readonly MethodInfo Consumed = AccessTools.Method(typeof(Tameable),"OnConsumedItem");
    private static readonly Action<BaseAI,bool> Alert = AccessTools.MethodDelegate<Action<BaseAI,bool>>(AccessTools.Method(typeof(BaseAI),"SetAlerted"));
    /// <summary>
    /// Cache of resolved foods. It is reused only while the ObjectDB instance and diet string still
    /// match and no entry has been destroyed.
    /// </summary>
    private static ObjectDB database;
    private static List<ItemDrop> foods;
    private static string diet="";

    /// <summary>
    /// Exact, case-sensitive prefab names.
    /// </summary>
    internal static bool Species(string name) => name=="Greyling"||name=="Greydwarf";
    /// <summary>
    /// Clears the food cache and also discards every SmallTameOffering state.
    /// </summary>
    internal static void Reset() { database=null; diet=""; foods=null; SmallTameOffering.Reset(); }
    internal static bool Prepare(MonsterAI ai) {
        // Returns false while any game system is missing, the plugin's config is not ready, or
        // PlacementLifecycle.Ending is set.
        if(!ai||PlacementLifecycle.Ending||!Plugin.ConfigReady||!ZNet.instance||!ZNetScene.instance||!ObjectDB.instance)return false;
        var prefab=Utils.GetPrefabName(ai.gameObject);
        // Needs a rules entry that keeps its Tameable and lists consume items.
        if(!Species(prefab)||!LetMeTameYou.LetMeTameYou.customTamesList.TryGetValue(prefab,out var rules)||rules==null||rules.removeTameable||rules.consumeItems==null)return false;
        var body=ai.GetComponent<Character>();var dynamicTame=ai.GetComponent<Tameable>();var view=ai.GetComponent<ZNetView>();
        // The AI's private view, body and animator links must point at this object's own
        // components, and it must be owned here and alive. Any mismatch returns false.
        if(!body||!dynamicTame||!dynamicTame.enabled||!view||NativeView(ai)!=view||NativeBody(ai)!=body||BodyView(body)!=view||!Animation(ai)||!NativeAnimator(Animation(ai))||AnimationView(Animation(ai))!=view||!view.IsValid()||!view.IsOwner()||body.IsDead())return false;
        if(database!=ObjectDB.instance||diet!=rules.consumeItems||foods==null||foods.Exists(item=>!item)){
            var parsed=new List<ItemDrop>();
            // Names are trimmed, so "A, B" looks up "A" and "B". One unknown name returns false
            // and keeps the previous cache.
            foreach(var raw in rules.consumeItems.Split(',')){var prefabObject=ObjectDB.instance.GetItemPrefab(raw.Trim());var item=prefabObject?prefabObject.GetComponent<ItemDrop>():null;if(!item)return false;parsed.Add(item);}
            if(parsed.Count==0)return false;database=ObjectDB.instance;diet=rules.consumeItems;foods=parsed;}
        var resolved=foods;if(resolved==null)return false;
        // Assigns a fresh copy only when the list differs by element reference. The same items in
        // another order count as different.
        var current=ai.m_consumeItems;bool same=current!=null&&current.Count==resolved.Count;
        if(same)for(int i=0;i<resolved.Count;i++)same&=current[i]==resolved[i];
        if(!same)ai.m_consumeItems=new List<ItemDrop>(resolved);
        // Ranges and the search interval are copied from the rules on every call.
        ai.m_consumeRange=rules.consumeRange;ai.m_consumeSearchRange=rules.consumeSearchRange;ai.m_consumeSearchInterval=rules.consumeSearchInterval;
        // Points the AI at this Tameable, and the Tameable back at the body, AI and view.
        CachedTame(ai)=dynamicTame;Body(dynamicTame)=body;AI(dynamicTame)=ai;View(dynamicTame)=view;
        // Keeps the first OnConsumedItem handler bound to this Tameable. It removes duplicates and
        // handlers bound to other or destroyed Tameables, and leaves handlers for other methods
        // alone.
        bool live=false;foreach(var node in ai.m_onConsumedItem?.GetInvocationList()??Array.Empty<Delegate>()){if(node.Method!=Consumed||!(node.Target is Tameable owner))continue;if(owner&&owner==dynamicTame&&!live)live=true;else ai.m_onConsumedItem-=(Action<ItemDrop>)node;}
        // Adds the handler when none bound to this Tameable remains.
        if(!live)ai.m_onConsumedItem+=(Action<ItemDrop>)Delegate.CreateDelegate(typeof(Action<ItemDrop>),dynamicTame,Consumed);
        // A stale hungry-wall token must never keep a tamed companion travelling or waking.
        if(body.IsTamed()&&ai.GetStaticTarget()){Static.SetValue(ai,null);if(!ai.GetTargetCreature())Alert(ai,false);}
        // True only after all links and settings are in place.
        return true;
    }
}

/// <summary>
/// Runs Prepare before each UpdateAI and ignores its result.
/// </summary>
[HarmonyPatch]
internal static class RestoreSmallTameFeeding { static IEnumerable<MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(MonsterAI),"UpdateAI");yield return AccessTools.Method(typeof(LetMeTameYou.LMTY_AnimalAI),"UpdateAI");}[HarmonyPrefix]static void Prefix(MonsterAI __instance)=>SmallTameFood.Prepare(__instance); }
