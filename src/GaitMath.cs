/*
 * Solves a two-segment limb: Reach clamps distance into the reachable range, KneeProjection
 * applies the law of cosines, and Lift gives the perpendicular offset.
 */
using System;

namespace RenteNo;

internal static class GaitMath
{
    internal static double Reach(double a,double b,double distance)=>Math.Max(Math.Abs(a-b)+.00001,Math.Min(a+b-.00001,distance));
    internal static double KneeProjection(double a,double b,double distance)=>(a*a+distance*distance-b*b)/(2*distance);
    internal static double Lift(double a,double projection)=>Math.Sqrt(Math.Max(0,a*a-projection*projection));
}
