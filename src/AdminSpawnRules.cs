/*
 * Pure checks for an administrative spawn: a distance test and a receipt comparison.
 */
namespace RenteNo;

internal static class AdminSpawnRules
{
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Compares squared distance with squared radius. Any NaN or infinite input, or a negative
    /// radius, gives false. Example: offsets 3, 4, 0 give 25 &lt;= 144 with the default 12, so
    /// true.
    /// </summary>
    internal static bool Near(double ax, double ay, double az, double bx, double by, double bz, double radius = 12.0)
    {
        if (!Finite(ax) || !Finite(ay) || !Finite(az) || !Finite(bx) || !Finite(by) || !Finite(bz) || !Finite(radius) || radius < 0.0) return false;
        var x = ax - bx; var y = ay - by; var z = az - bz;
        return x * x + y * y + z * z <= radius * radius;
    }

    /// <summary>
    /// Passes only when every field matches. A zero expected peer or an empty expected marker fails
    /// even if the actual value equals it.
    /// </summary>
    internal static bool Receipt(bool source, long expectedPeer, long actualPeer,
        string expectedMarker, string actualMarker, int expectedPrefab, int actualPrefab,
        int expectedLevel, int actualLevel, bool tamed, bool alive, bool nearby) =>
        source && expectedPeer != 0 && actualPeer == expectedPeer && expectedMarker.Length > 0 && actualMarker == expectedMarker
        && expectedPrefab == actualPrefab && expectedLevel == actualLevel && tamed && alive && nearby;
}
