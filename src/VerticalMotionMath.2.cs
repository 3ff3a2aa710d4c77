/*
 * Computes vertical velocity steps for swimming and flying mounts from a height error or an input
 * axis.
 */
using System;

namespace RenteNo;

/// <summary>Vertical velocity helpers for swimming and flying mounts.</summary>
internal static class VerticalMotionMath
{
    /// <summary>
    /// Moves at most amount toward target and never past it: 0 toward 3 by 1 gives 1.
    /// </summary>
    internal static double Toward(double current, double target, double amount)
    {
        return current < target ? Math.Min(target, current + amount) : Math.Max(target, current - amount);
    }

    internal static double SwimVelocity(double current, double error, double speed, double dt, double gravity)
    {
        if (!MovementMath.Finite(current) || !MovementMath.Finite(error) || !MovementMath.Finite(dt) || dt <= 0d)
        {
            return current;
        }
        // With error 0.2 and speed 3, the target is min(3, 2) = 2, approached by 50*dt before
        // gravity*dt is subtracted.
        double target = Math.Max(-speed, Math.Min(speed, error * 10d));
        return Toward(current, target, 50d * dt) - gravity * dt;
    }

    internal static double FlightForce(double current, double axis, double speed, double acceleration, double dt)
    {
        // At dt 0.02 the blend equals the clamped acceleration, and it compounds for longer dt;
        // the result is clamped to ±20.
        double blend = 1d - Math.Pow(1d - Math.Max(0d, Math.Min(1d, acceleration)), Math.Max(0d, dt) / 0.02);
        return Math.Max(-20d, Math.Min(20d, (axis * speed - current) * blend));
    }
}
