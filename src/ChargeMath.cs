/*
 * Pure speed and reach math for a charge toward a target.
 */
using System;

namespace RenteNo
{
    internal static class ChargeMath
    {
        internal static double Speed(double previous, double peak, double remaining, double elapsed)
        {
            double accel = peak / 0.25;
            double reachable = Math.Min(peak, Math.Sqrt(Math.Max(0.0, 2.0 * accel * remaining)));
            double rate = peak / 0.2 * Math.Max(0.0, elapsed);
            // Moves toward the stopping-limited speed by at most rate; peak 10, remaining 1,
            // elapsed 0.1, previous 0 gives reachable 8.94, rate 5, result 5.
            return Math.Min(Math.Max(0.0, remaining) / Math.Max(0.001, elapsed),
            Math.Max(previous - rate, Math.Min(previous + rate, reachable)));
        }

        // Completed contact remains resolvable through the configured windup,
        // intentionally allowing latency without extending a cancellation window.
        internal static bool Offensive(double remaining, double speed, double reach, double windup)
        {
            // E.g. remaining 3, speed 4, reach 1, windup 0.5: 3 <= 1 + 2, true.
            return remaining <= Math.Max(0.5, reach) + speed * Math.Max(0.0, windup);
        }
    }
}
