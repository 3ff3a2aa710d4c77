/*
 * Pure helpers for mount movement: stop hysteresis, a pause before reversing, finite checks and
 * freshness of rider input.
 */
using System;
namespace RenteNo{
internal static class MovementMath{
 /// <summary>
 /// With stop 2 and resume 1, a moving mount stops at distance 2 but, once stopped, resumes only
 /// beyond 3.
 /// </summary>
 internal static bool ShouldStop(bool stopped,double distance,double stop,double resume)=>stopped?distance<=stop+resume:distance<=stop;
 /// <summary>
 /// Backward input below -.1 becomes 0 while forward speed exceeds .15, then until .3 s of dt has
 /// accumulated.
 /// </summary>
 internal static double BrakeBeforeReverse(double backward,double forwardVelocity,double dt,ref double settled){if(backward>=-.1){settled=0;return backward;}if(forwardVelocity>.15){settled=0;return 0;}settled+=Math.Max(0,dt);return settled<.3?0:backward;}
 internal static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
 internal static bool Fresh(long rider,long currentRider,float now,float received)=>rider!=0&&rider==currentRider&&now>=received&&now-received<=.75f;
}}
