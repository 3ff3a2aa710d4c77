/*
 * Rewrites UpdateAI of MonsterAI and LMTY_AnimalAI so SmallTameOffering.Priority can end the
 * update early with true. The one UpdateConsumeItem call becomes SmallTameOffering.Later, with an
 * extra bool that Priority wrote through a new local. The check goes first in LMTY_AnimalAI and
 * right after the UpdateSleep call in MonsterAI.
 */
using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Reflection.Emit; using HarmonyLib;
namespace RenteNo;
[HarmonyPatch] internal static class PrioritizeSmallTameOffering {
 private static IEnumerable<MethodBase> TargetMethods(){ yield return AccessTools.Method(typeof(MonsterAI),"UpdateAI"); yield return AccessTools.Method(typeof(LetMeTameYou.LMTY_AnimalAI),"UpdateAI"); }
 [HarmonyTranspiler] private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,ILGenerator generator,MethodBase __originalMethod){ var code=instructions.ToList();var consume=AccessTools.Method(typeof(MonsterAI),"UpdateConsumeItem");var sleep=AccessTools.Method(typeof(MonsterAI),"UpdateSleep");bool native=__originalMethod.DeclaringType==typeof(MonsterAI);
  // Unless each expected call appears exactly once, an error is logged and the body is returned
  // unchanged.
  if(code.Count(i=>i.Calls(consume))!=1 || (native && code.Count(i=>i.Calls(sleep))!=1)){Plugin.Error("Small-tame offering contract changed; native AI left unchanged.");return code;}
  // Priority gets this, the first argument and the address of brought; a non-zero result returns
  // true, otherwise execution falls through to the labelled nop.
  var brought=generator.DeclareLocal(typeof(bool));var retain=generator.DefineLabel();List<CodeInstruction> priority=new(){new(OpCodes.Ldarg_0),new(OpCodes.Ldarg_1),new(OpCodes.Ldloca,brought),new(OpCodes.Call,AccessTools.Method(typeof(SmallTameOffering),"Priority")),new(OpCodes.Brfalse,retain),new(OpCodes.Ldc_I4_1),new(OpCodes.Ret)}; var mark=new CodeInstruction(OpCodes.Nop);mark.labels.Add(retain);priority.Add(mark);
  var result=new List<CodeInstruction>();
  if(!native) result.AddRange(priority);
  foreach(var instruction in code){
   if(instruction.Calls(consume)){
    // Labels and exception blocks move to the inserted load, so jumps that landed on the call now
    // push the bool first.
    var residual=new CodeInstruction(OpCodes.Ldloc,brought);residual.labels.AddRange(instruction.labels);instruction.labels.Clear();residual.blocks.AddRange(instruction.blocks);instruction.blocks.Clear();result.Add(residual);
    instruction.opcode=OpCodes.Call; instruction.operand=AccessTools.Method(typeof(SmallTameOffering),"Later");
   }
   result.Add(instruction);
   if(native && instruction.Calls(sleep)) result.AddRange(priority);
  }
  return result;
 }
}
