/*
 * Gives spot opacity from 0 to 0.9 at a normalized side, height and length by taking the strongest
 * jittered elliptical spot in the 3x3 cells around the point.
 */
using System;
using UnityEngine;

namespace RenteNo;

internal static class DeerSpotPattern
{
    internal static float Opacity(float side, float height, float length)
    {
        if (side < .48f || height < .28f || height > .9f || length < .08f || length > .92f) return 0;
        int row = (int)Math.Round((height - .35f) / .115f), column = (int)Math.Round((length - .12f) / .09f);
        float best = 0;
        for (int y = row - 1; y <= row + 1; y++)
        for (int x = column - 1; x <= column + 1; x++)
        {
            uint h = (uint)(y * 73856093 ^ x * 19349663); h ^= h >> 13;
            // Cells whose hash is divisible by 7 have no spot.
            if (h % 7 == 0) continue;
            float cx = .12f + (x + (y % 2) * .45f) * .09f + ((h % 101) / 100f - .5f) * .06f;
            float cz = .35f + y * .115f + (((h >> 8) % 101) / 100f - .5f) * .066f;
            float rx = .016f + (h % 9) * .0012f, rz = .023f + ((h >> 5) % 7) * .0018f;
            float d = (length - cx) * (length - cx) / (rx * rx) + (height - cz) * (height - cz) / (rz * rz);
            // Full strength inside d = .8, fading to 0 at the ellipse edge d = 1.
            best = Math.Max(best, Math.Max(0, Math.Min(1, (1 - d) * 5)) * .9f);
        }
        return best;
    }
}
