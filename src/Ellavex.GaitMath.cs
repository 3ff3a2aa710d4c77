/*
 * Two-bone leg helpers: Reach clamps the span strictly inside (|a-b|, a+b), KneeProjection finds
 * the knee's offset along that span by the law of cosines, and Lift finds its perpendicular
 * height.
 */
using System;

namespace RenteNo
{
    internal static class GaitMath
    {
        internal static double Reach(double a, double b, double distance)
        {
            return Math.Max(Math.Abs(a - b) + 1e-05, Math.Min(a + b - 1e-05, distance));
        }

        internal static double KneeProjection(double a, double b, double distance)
        {
            return (a * a + distance * distance - b * b) / (2d * distance);
        }

        internal static double Lift(double a, double projection)
        {
            return Math.Sqrt(Math.Max(0d, a * a - projection * projection));
        }
    }
}
