/*
 * Pure helpers for vertical mount motion: a capped step toward a target, a swim velocity update
 * and a frame-rate-scaled flight force.
 */
using System;

namespace RenteNo;

internal static class VerticalMotionMath
{
    internal static double Toward(double current, double target, double amount)
    {
        return current < target ? Math.Min(target, current + amount) : Math.Max(target, current - amount);
    }

    internal static double SwimVelocity(double current, double error, double speed, double dt, double gravity)
    {
        if (!MovementMath.Finite(current) || !MovementMath.Finite(error) || !MovementMath.Finite(dt) || dt <= 0) return current;
        double target = Math.Max(-speed, Math.Min(speed, error * 10));
        return Toward(current, target, 50 * dt) - gravity * dt;
    }

    internal static double FlightForce(double current, double axis, double speed, double acceleration, double dt)
    {
        // Acceleration blends per 0.02 s; for example 0.5 at dt 0.04 gives f = 1 − 0.5² = 0.75,
        // and the force is clamped to ±20.
        double f = 1 - Math.Pow(1 - Math.Max(0, Math.Min(1, acceleration)), Math.Max(0, dt) / .02);
        return Math.Max(-20, Math.Min(20, (axis * speed - current) * f));
    }
}
