/*
 * Lets tamable creatures be tamed, bred and traded under this plugin's own rules when no other
 * taming provider is present. The patches swap the crosshair hover text, prepare tames once the
 * scene loads, gate taming progress, breeding and object creation, and route item use to the
 * trade. A trade drops the price beside the animal, tags the drop with the animal's ZDO id and
 * asks the animal's owner by RPC to take it; the owner claims the drop, checks the count and tames
 * the animal.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
namespace RenteNo;
/// <summary>
/// Prepare applies this patch only without a taming provider; every GetHoverText call in the
/// crosshair update is replaced by the standalone hover text.
/// </summary>
[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))] internal static class StandaloneEggCrosshair { static bool Prepare()=>Providers.Taming==null; [HarmonyTranspiler] static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)=>Transpilers.MethodReplacer(instructions,typeof(Hoverable).GetMethod(nameof(Hoverable.GetHoverText)),((Func<Hoverable,string>)StandaloneTames.HoverText).Method); }
[HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPriority(Priority.Last)] internal static class PrepareStandaloneTames { [HarmonyPostfix] static void Postfix(ZNetScene __instance)=>StandaloneTames.Prepare(__instance); }
[HarmonyPatch(typeof(Tameable), nameof(Tameable.TamingUpdate)), HarmonyPriority(Priority.First)] internal static class StandaloneFoodProgress { [HarmonyPrefix] static bool Prefix(Tameable __instance)=>StandaloneTames.ProgressAllowed(__instance); }
/// <summary>
/// A disabled component never breeds. A species setting decides alone and still needs a tamed
/// parent; otherwise breeding is allowed under another provider or without a rule, and a rule needs
/// procreation on and the tamer kept.
/// </summary>
[HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))] internal static class StandaloneBreedingPermission { [HarmonyPrefix] static bool Prefix(Procreation __instance) { string prefab=Utils.GetPrefabName(__instance.gameObject); bool? spawn=SpeciesActivitySettings.Breeding(prefab); if(!__instance.enabled)return false; if(spawn!=null)return spawn.Value && __instance.GetComponent<Character>().IsTamed(); return Providers.Taming!=null || !Providers.Tames.TryGetValue(prefab,out TameRule rule) || rule.procreation && !rule.removeTameable; } }
/// <summary>
/// Object creation is skipped until standalone settings allow spawning.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjects))] internal static class StandaloneWorldReady { [HarmonyPrefix] static bool Prefix()=>StandaloneSettings.CanSpawn(); }
internal static class StandaloneTrade
{
    /// <summary>
    /// RPC name, and the ZDO key on a dropped payment that holds the target animal's ZDO id.
    /// </summary>
    const string Rpc="ZF_AcceptTrade_v1",Target="zf_trade_animal_v1";
    static readonly System.Reflection.MethodInfo Tame=AccessTools.Method(typeof(Tameable),"Tame");
    static bool Rules(Tameable tame,out TameRule rule){rule=null;return Providers.Taming==null&&tame&&Providers.Tames.TryGetValue(Utils.GetPrefabName(tame.gameObject),out rule)&&!string.IsNullOrWhiteSpace(rule.trade)&&!rule.removeTameable;}
    /// <summary>
    /// Comma-separated item or item:count entries; the first naming the item decides. For
    /// Coins:20,Amber, Coins costs 20 and Amber 1; a bad or non-positive count gives 0, meaning not
    /// tradeable.
    /// </summary>
    static int Cost(TameRule rule,string item){foreach(string raw in rule.trade.Split(','))
    {string[] c=raw.Trim().Split(':');if(c[0].Trim()!=item)continue;return c.Length==1?1:c.Length==2&&int.TryParse(c[1],out int n)&&n>0?n:0;}return 0;}
    internal static void Bind(Tameable tame)
    {
        ZNetView view=tame.GetComponent<ZNetView>();
        if(!view||!view.IsValid()||!Rules(tame,out TameRule rule))return;
        // Captured by the handler so only one acceptance runs per animal at a time.
        bool waiting=false;
        view.Register<ZDOID>(Rpc,delegate(long _,ZDOID payment)
        {
            if(waiting||!view.IsOwner()||tame.IsTamed())return;waiting=true;
            tame.StartCoroutine(Accept(tame,view,payment,()=>waiting=false));
        });
    }
    /// <summary>
    /// Polls every 0.1 seconds for up to five seconds while this peer owns the untamed animal. The
    /// drop must carry this animal's id and lie within 5 metres; its ownership is requested first,
    /// and only once owned is its stack compared with the price. The drop is destroyed only after a
    /// successful tame, and done always clears the waiting flag.
    /// </summary>
    static IEnumerator Accept(Tameable tame,ZNetView view,ZDOID payment,Action done)
    {
        try{float end=Time.realtimeSinceStartup+5;
        while(Time.realtimeSinceStartup<end&&ZNetScene.instance&&view&&view.IsValid()&&view.IsOwner()&&!tame.IsTamed()&&StandaloneTames.ProgressAllowed(tame))
        {
            ItemDrop item=ZNetScene.instance.FindInstance(payment)?.GetComponent<ItemDrop>();
            ZNetView itemView=item?item.GetComponent<ZNetView>():null;
            if(itemView&&itemView.IsValid()&&itemView.GetZDO().GetZDOID(Target)==view.GetZDO().m_uid)
            {
                if(Vector3.Distance(item.transform.position,tame.GetComponent<Character>().GetCenterPoint())>5f)yield break;
                if(!itemView.IsOwner()){item.RequestOwn();}
                else
                {
                    item.Load();
                    if(!Rules(tame,out TameRule rule)||Cost(rule,Utils.GetPrefabName(item.gameObject))!=item.m_itemData.m_stack)yield break;
                    Tame.Invoke(tame,null);
                    if(tame.IsTamed())ZNetScene.instance.Destroy(item.gameObject);
                    yield break;
                }
            }
            yield return new WaitForSeconds(.1f);
        }}finally{done();}
    }
    internal static bool Offer(Tameable tame,Humanoid user,ItemDrop.ItemData item,ref bool result)
    {
        if(!Rules(tame,out TameRule rule)||!user||user!=Player.m_localPlayer||item?.m_dropPrefab==null||tame.IsTamed())return true;
        int cost=Cost(rule,item.m_dropPrefab.name);if(cost==0)return true;result=false;
        ZNetView view=tame.GetComponent<ZNetView>();Inventory inventory=user.GetInventory();
        if(!view||!view.IsValid()||!StandaloneTames.ProgressAllowed(tame)||!inventory.ContainsItem(item))return false;
        // When the chosen stack is short, every stackable stack of the same prefab, quality and
        // variant without custom data counts toward the price.
        var stacks=item.m_stack<cost?inventory.GetAllItems().Where(i=>i.m_dropPrefab==item.m_dropPrefab&&i.m_quality==item.m_quality&&i.m_variant==item.m_variant&&i.m_shared.m_maxStackSize>1&&i.m_customData.Count==0&&item.m_customData.Count==0).ToList():new List<ItemDrop.ItemData>{item};
        if(stacks.Sum(i=>(long)i.m_stack)<cost)return false;
        ItemDrop drop=ItemDrop.DropItem(item,cost,tame.GetComponent<Character>().GetCenterPoint(),Quaternion.identity);
        ZNetView dropView=drop?drop.GetComponent<ZNetView>():null;
        // The drop must be a valid object this peer owns, since its ZDO is tagged next; otherwise
        // it is destroyed and nothing is taken.
        if(!dropView||!dropView.IsValid()||!dropView.IsOwner()){if(drop)ZNetScene.instance.Destroy(drop.gameObject);return false;}
        // Takes the price across stacks: a cost of 20 from stacks of 15 and 10 removes 15, then 5.
        int remaining=cost;foreach(ItemDrop.ItemData s in stacks){int n=Math.Min(remaining,s.m_stack);inventory.RemoveItem(s,n);remaining-=n;if(remaining==0)break;}
        // Pushes the drop's ZDO to the animal's owner so it can find the payment when the RPC
        // arrives.
        dropView.GetZDO().Set(Target,view.GetZDO().m_uid);if(!view.IsOwner())ZDOMan.instance.ForceSendZDO(view.GetZDO().GetOwner(),dropView.GetZDO().m_uid);
        view.InvokeRPC(Rpc,dropView.GetZDO().m_uid);result=true;return false;
    }
}
[HarmonyPatch(typeof(Tameable),nameof(Tameable.Awake))] internal static class StandaloneTradeRegistration { [HarmonyPostfix] static void Postfix(Tameable __instance)=>StandaloneTrade.Bind(__instance); }
[HarmonyPatch(typeof(Tameable),nameof(Tameable.UseItem))] internal static class StandaloneTradeInteraction { [HarmonyPrefix] static bool Prefix(Tameable __instance,Humanoid user,ItemDrop.ItemData item,ref bool __result)=>StandaloneTrade.Offer(__instance,user,item,ref __result); }
