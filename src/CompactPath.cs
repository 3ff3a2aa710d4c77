/*
 * Shortens a path by replacing its middle with "[…]", binary-searching the most characters that
 * fit the width under the caller's measure.
 */
using System;
namespace RenteNo
{
    // GUI-free geometry above the scaled controller; serialized values are untouched.
    internal static class CompactPath
    {
        internal static string Middle(string path, float width, Func<string,float> measure)
        {
            if (measure(path) <= width) return path;
            string Slice(int count)
            {
                // E.g. count 5 on "abcdefgh" keeps 2 head and 3 tail characters: "ab[…]fgh".
                return path.Substring(0, count/2) + "[…]" + path.Substring(path.Length - (count-count/2));
            }
            if (measure("[…]") > width) return measure("…") <= width ? "…" : "";
            int lo = 0, hi = Math.Max(0, path.Length - 1);
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (measure(Slice(mid)) <= width) lo = mid; else hi = mid - 1;
            }
            return Slice(lo);
        }
    }
}
