/*
 * Reads a pregnancy-advance credit in milliseconds from a ZDO and passes it, with the pregnancy
 * start, to the native age calculation.
 */
namespace RenteNo{
internal static class NativePregnancy{
 internal const string Pregnancy="zf_native_pregnancy_advance_id_v1";
 internal const string Milliseconds="zf_native_pregnancy_advance_ms_v1";
 internal static long Credit(ZDO z){
  long started=z.GetLong(ZDOVars.s_pregnant,0),recorded=z.GetLong(Milliseconds,0);
  // The credit counts only when its stored id equals the current pregnancy start, so a credit from
  // an earlier pregnancy yields 0.
  return started>0 && z.GetLong(Pregnancy,0)==started && recorded>0 && recorded<=315_537_897_600_000 ? recorded : 0;
 }
 internal static double AgeSeconds(ZDO z,long nowTicks)=>PregnancyMath.NativeAge(nowTicks,z.GetLong(ZDOVars.s_pregnant,0),Credit(z));
}
}
