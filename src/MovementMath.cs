/*
 * Pure helpers for movement decisions: a stop test with hysteresis, a brake that holds reverse
 * input until forward motion has died down, a finiteness check, and a freshness test for received
 * rider data.
 */
using System;

namespace RenteNo
{
    static class MovementMath
    {
        internal static bool ShouldStop(bool stopped, double distance, double stop, double resume)
        {
            // Once stopped, the threshold widens by resume, so with stop 2 and resume 0.5 a
            // stopped mount stays stopped until distance exceeds 2.5.
            return stopped ? distance <= stop + resume : distance <= stop;
        }

        internal static double BrakeBeforeReverse(double backward,
            double forwardVelocity, double dt, ref double settled)
        {
            // Backward input below -0.1 is held at zero while forward speed exceeds 0.15, then
            // released only after 0.3 seconds of accumulated settle time; settled resets whenever
            // input or speed clears its check.
            if (backward >= -0.1) { settled = 0; return backward; }
            if (forwardVelocity > 0.15) { settled = 0; return 0; }
            settled += Math.Max(0, dt);
            return settled >= 0.3 ? backward : 0;
        }

        internal static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        internal static bool Fresh(long rider, long currentRider,
            float now, float received)
        {
            // Data counts as fresh only for a nonzero rider matching the current one, received no
            // later than now and at most 0.75 seconds ago.
            return rider != 0L && rider == currentRider &&
                now >= received && now - received <= 0.75f;
        }
    }
}
