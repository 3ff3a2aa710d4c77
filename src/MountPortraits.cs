/*
 * Paints small creature portraits into 96 by 96 sprites. Portrait turns a species string into an
 * ordered list of coloured layers, each a filled polygon or ellipse tested in a drawing space of
 * roughly 0 to 64 units, and Create samples those layers for each pixel into a texture. Known
 * species get hand-placed shapes. Any other string becomes a round badge carrying a 5 by 7 block
 * letter from the letters table, or an empty badge that Create covers with a glyph from the
 * externally assigned NonLatinGlyph callback. Create adds a dark outline and a light rim around
 * whatever the layers cover, can append a star layer, supersamples each pixel four times and
 * returns a centred sprite.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace RenteNo
{
    internal static class MountPortraits
    {
        /// <summary>
        /// Optional hook that Create calls as NonLatinGlyph(character, 96) for a forced character
        /// other than '?' that lies outside A to Z. The result is read as glyph[y * 96 + x], so it
        /// needs 9216 entries, and each value is a blend weight toward the letter colour.
        /// Color.Lerp clamps that weight to 0..1. If the hook is null or returns null, Create falls
        /// back to the "letter:?" badge.
        /// </summary>
        internal static Func<char, int, float[]> NonLatinGlyph;
        /// <summary>
        /// Returns the first letter of the trimmed, decomposed name in upper case, or '?' when
        /// there is none, including for null or blank input. FormD splits an accented letter into a
        /// base letter plus a combining mark, so "émile" yields 'E'. Non-letters are skipped, so
        /// "3ric" gives 'R'.
        /// </summary>
        internal static char Initial(string name)
        {
            string n = (name ?? "").Trim().Normalize(NormalizationForm.FormD);
            // Letters outside A to Z, such as Cyrillic ones, are returned as well; Portrait then
            // draws the badge with no cells for them.
            for (int i = 0; i < n.Length; i++) { char c = n[i]; if (char.IsLetter(c) && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) return char.ToUpperInvariant(c); }
            return '?';
        }
        /// <summary>
        /// Block-letter bitmaps of 35 characters each, read by Portrait as 7 rows of 5 columns at
        /// index r * 5 + c, with row 0 at the top; a '1' paints a cell. Entries 0 to 25 serve 'A'
        /// to 'Z', and entry 26 serves every other character.
        /// </summary>
        private static readonly string[] letters = {
            "01110100011000111111100011000110001","11110100011000111110100011000111110","01111100001000010000100001000001111","11110100011000110001100011000111110","11111100001000011110100001000011111","11111100001000011110100001000010000","01111100001000010111100011000101111","10001100011000111111100011000110001","11111001000010000100001000010011111","00111000100001000010000101001001100","10001100101010011000101001001010001","10000100001000010000100001000011111","10001110111010110101100011000110001","10001110011010110011100011000110001","01110100011000110001100011000101110","11110100011000111110100001000010000","01110100011000110001101011001001101","11110100011000111110101001001010001","01111100001000001110000010000111110","11111001000010000100001000010000100","10001100011000110001100011000101110","10001100011000110001100010101000100","10001100011000110101101011101110001","10001100010101000100010101000110001","10001100010101000100001000010000100","11111000010001000100010001000011111","01110100010001000100001000000000100"};
        /// <summary>
        /// Unpacks 0xRRGGBB into an opaque Color; bits above the low 24 are ignored. For 0x243F51
        /// this gives red 36/255 ≈ 0.14, green 63/255 ≈ 0.25 and blue 81/255 ≈ 0.32.
        /// </summary>
        private static Color Hex(uint n) { return new Color(((n >> 16) & 255) / 255f, ((n >> 8) & 255) / 255f, (n & 255) / 255f, 1); }
        /// <summary>
        /// Even-odd point-in-polygon test over a flat array of x,y pairs whose closing edge is
        /// implied. An array with no pairs returns false, and a trailing odd value is ignored.
        /// </summary>
        private static bool Polygon(float x, float y, float[] p)
        {
            bool inside = false; int total = p.Length / 2;
            // j trails i by one vertex and starts at the last one, so the first edge tested runs
            // from the last point to the first and the outline closes without a repeated point.
            for (int i = 0, j = total - 1; i < total; j = i++)
            {
                float xi = p[2 * i], yi = p[2 * i + 1], xj = p[2 * j], yj = p[2 * j + 1];
                // An edge counts when one end is strictly above y and the other is not, and it
                // crosses that row to the right of x; each crossing flips the result. Horizontal
                // edges fail the span test, so yj - yi is never zero here. Example: for the square
                // (0,0),(4,0),(4,4),(0,4) and the point (2,2), only the vertical edges span y = 2,
                // and only the one at x = 4 is to the right. That single flip means inside.
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }
        /// <summary>
        /// One paint step: Color applies wherever Inside is true for a point in drawing units.
        /// Create keeps the colour of the last layer in the list that contains a sample, so list
        /// order is paint order.
        /// </summary>
        private sealed class Layer { internal Color Color; internal Func<float, float, bool> Inside; }
        /// <summary>
        /// Builds the layer list for a species matched exactly and case-sensitively, and falls back
        /// to the letter badge when no species matches. species must be non-null, because the
        /// fallback calls StartsWith on it.
        /// </summary>
        private static List<Layer> Portrait(string species)
        {
            List<Layer> art = new List<Layer>();
            // P adds a polygon layer whose closure keeps a reference to w, so an array must not be
            // edited after it is passed. Flipping a clone, as done below, leaves the first layer
            // intact.
            void P(uint v, float[] w) => art.Add(new Layer { Color = Hex(v), Inside = (x, y) => Polygon(x, y, w) });
            // E adds an axis-aligned ellipse centred at (x, y) with radii rx and ry. A point is
            // inside when ((px-x)/rx)² + ((py-y)/ry)² ≤ 1. A zero radius yields infinity or NaN,
            // so the test never passes.
            void E(uint z, float x, float y, float rx, float ry) => art.Add(new Layer { Color = Hex(z), Inside = (px, py) => (px - x) * (px - x) / (rx * rx) + (py - y) * (py - y) / (ry * ry) <= 1 });
            // Within each branch, shapes are listed back to front, so a later shape hides earlier
            // ones where they overlap. Here each light ellipse at (23, 34.5) and (41, 34.5) is
            // followed by a narrower dark one at the same centre, leaving a dark vertical bar with
            // light on both sides.
            if (species == "Troll") {
                P(0x243F51, new float[] { 11, 39, 4, 42, 5, 32, 13, 28, 15, 17, 22, 9, 30, 4, 40, 9, 48, 18, 51, 28, 59, 32, 60, 42, 52, 39, 49, 51, 41, 57, 24, 57, 15, 50 });
                E(0x5791A6, 32, 32, 19, 23);
                P(0x7FA9B4, new float[] { 17, 40, 22, 49, 30, 52, 43, 49, 47, 41, 40, 42, 33, 46, 24, 43 });
                P(0x294958, new float[] { 16, 19, 22, 15, 24, 9, 31, 5, 41, 11, 47, 19, 43, 25, 23, 25 });
                E(0x436A79, 32, 18, 13, 8);
                P(0x173141, new float[] { 17, 37, 26, 39, 29, 34, 24, 31, 18, 32 });
                P(0x173141, new float[] { 47, 37, 38, 39, 35, 34, 40, 31, 46, 32 });
                E(0xD1C39A, 23, 34.5f, 2.2f, 1.4f); E(0xD1C39A, 41, 34.5f, 2.2f, 1.4f);
                E(0x101E26, 23, 34.5f, .8f, 1.4f); E(0x101E26, 41, 34.5f, .8f, 1.4f);
                E(0x7FADB5, 32, 29, 7, 9); E(0x4D7A8B, 32, 25, 9, 5);
                E(0x294B59, 27, 24, 2, 1.1f); E(0x294B59, 37, 24, 2, 1.1f);
                P(0x1C3440, new float[] { 22, 18, 42, 18, 39, 13, 25, 13 }); P(0xC4BF9F, new float[] { 24, 18, 27, 18, 27, 15, 24, 15 }); P(0xC4BF9F, new float[] { 36, 18, 39, 18, 39, 15, 36, 15 });
                P(0x35483A, new float[] { 20, 52, 26, 57, 41, 57, 47, 51, 41, 52, 37, 54, 29, 53, 24, 51 });
            }
            else if (species == "Hatchling") {
                P(0x173C58, new float[] { 10, 16, 12, 32, 4, 40, 14, 42, 9, 56, 21, 48, 28, 59, 32, 48, 43, 47, 48, 39, 59, 33, 59, 23, 49, 17, 38, 15, 31, 5, 19, 6 });
                P(0xC3DADE, new float[] { 11, 47, 11, 54, 23, 46, 29, 55, 29, 45 });
                P(0x76A7C0, new float[] { 14, 29, 21, 39, 29, 46, 39, 43, 43, 35, 54, 30, 52, 24, 42, 22, 30, 26, 29, 19, 35, 12, 28, 8, 18, 11 });
                P(0xCEE4DE, new float[] { 15, 15, 20, 27, 25, 25, 27, 18, 36, 15, 41, 13, 32, 8, 21, 7 });
                P(0x417896, new float[] { 17, 35, 25, 43, 36, 41, 39, 36, 31, 32, 25, 34 });
                // The dark ellipse is narrower than the light one and centred half a unit to its
                // right, so it sits off-centre inside it.
                E(0xB4E5EA, 31, 36, 3.6f, 3); E(0x112A40, 31.5f, 36, 1.1f, 2.8f);
                P(0xE4F1E8, new float[] { 21, 40, 30, 43, 37, 41, 31, 45, 24, 44 });
                P(0x113B53, new float[] { 33, 22, 44, 21, 55, 25, 54, 20, 45, 17, 38, 17 });
                P(0xE4E7CE, new float[] { 38, 21, 40, 17, 42, 21, 45, 18, 47, 22 });
                E(0x17374A, 49, 29, 2, 1.5f);
                P(0xBFDBD7, new float[] { 10, 35, 13, 42, 18, 41, 16, 38 });
                P(0x3C7A98, new float[] { 19, 16, 23, 21, 23, 17, 27, 14, 24, 11 });
            }
            else if (species == "GoblinBrute") {
                P(0x283A27, new float[] { 10, 39, 3, 46, 4, 34, 13, 28, 14, 17, 22, 8, 32, 3, 43, 8, 50, 17, 51, 29, 60, 35, 61, 46, 53, 40, 48, 51, 41, 56, 23, 56, 15, 50 });
                E(0x7E8F47, 32, 31, 20, 23);
                P(0xA2AC64, new float[] { 17, 40, 24, 49, 32, 51, 42, 48, 48, 39, 41, 41, 33, 44, 24, 41 });
                // Paired side shapes are written out by hand as mirror images about x = 32: the x
                // values of this polygon and the next sum to 64 point by point (17 with 47, 26
                // with 38, and so on).
                P(0x45532A, new float[] { 17, 38, 26, 40, 30, 34, 24, 31, 18, 32 });
                P(0x45532A, new float[] { 47, 38, 38, 40, 34, 34, 40, 31, 46, 32 });
                E(0xF1D076, 24, 34.5f, 2.5f, 1.6f); E(0xF1D076, 40, 34.5f, 2.5f, 1.6f);
                E(0x24301D, 24, 34.5f, .9f, 1.6f); E(0x24301D, 40, 34.5f, .9f, 1.6f);
                E(0xA2A95F, 32, 28, 7, 7);
                E(0x4A5B30, 28, 26, 2, 1.3f); E(0x4A5B30, 36, 26, 2, 1.3f);
                E(0x4A5530, 32, 17, 14, 8);
                P(0x242E20, new float[] { 20, 19, 44, 19, 42, 12, 22, 12 });
                P(0xDED0A2, new float[] { 21, 17, 18, 27, 24, 21, 26, 15 }); P(0xDED0A2, new float[] { 43, 17, 46, 27, 40, 21, 38, 15 });
                P(0xC1BD89, new float[] { 27, 19, 30, 19, 30, 16, 27, 16 }); P(0xC1BD89, new float[] { 34, 19, 37, 19, 37, 16, 34, 16 });
                P(0x5F4A32, new float[] { 15, 47, 20, 56, 30, 58, 25, 53, 37, 57, 46, 52, 49, 46, 41, 49, 37, 51, 28, 50, 21, 47 });
            }
            else if (species == "Wolf") {
                P(0x212329, new float[] { 8,34, 11,61, 24,48, 40,48, 53,61, 56,34, 60,27, 51,27, 55,18, 45,20, 42,11, 32,2, 22,11, 19,20, 9,18, 13,27, 4,27 });
                P(0x767A7E, new float[] { 13,40, 15,55, 25,44, 32,48, 42,44, 49,55, 51,40, 48,27, 40,16, 32,8, 24,16, 16,27 });
                P(0xDCDCD0, new float[] { 32,46, 42,43, 50,50, 47,36, 53,25, 44,23, 39,16, 32,9, 32,26, 25,20, 19,27, 23,34, 28,31 });
                P(0x363B41, new float[] { 15,48, 16,54, 22,45 }); P(0xEFEADD, new float[] { 49,48, 48,54, 42,45 });
                P(0x1C242C, new float[] { 18,35, 25,37, 29,31, 22,31 });
                P(0x1C242C, new float[] { 46,35, 39,37, 35,31, 42,31 });
                E(0xD6A33E, 24, 33.3f, 2.5f, 2);
                E(0xD6A33E, 40, 33.3f, 2.5f, 2);
                // These dark ellipses sit 0.4 units inward of the gold ones at x 24 and 40, so
                // each dark shape is off-centre within its gold one.
                E(0x101C25, 24.4f, 33.4f, .9f, 1.8f);
                E(0x101C25, 39.6f, 33.4f, .9f, 1.8f);
                P(0xF0E8D1, new float[] { 25,26, 32,29, 39,26, 41,18, 32,12, 23,18 });
                E(0x16212A, 32, 23, 6.5f, 4);
                P(0x3F4140, new float[] { 27,16, 32,17, 37,16, 32,13 });
            }
            else if (species == "Boar") {
                P(0x30252A, new float[] { 9,36, 7,51, 20,47, 26,54, 40,50, 55,53, 54,38, 60,30, 54,21, 48,14, 40,9, 32,3, 24,9, 16,14, 10,21, 4,30 });
                P(0x795C59, new float[] { 13,39, 13,47, 23,42, 29,49, 42,45, 51,47, 49,38, 54,29, 48,21, 42,16, 32,9, 22,16, 16,21, 10,29 });
                P(0xB59487, new float[] { 17,40, 22,44, 28,41, 24,32, 18,31 });
                P(0xB59487, new float[] { 47,40, 42,44, 36,41, 40,32, 46,31 });
                P(0x4A393D, new float[] { 22,45, 28,49, 38,47, 33,43, 29,38, 33,35, 37,31, 42,27, 39,20, 25,20, 22,27, 28,33 });
                // The larger, darker ellipse goes down first; the smaller one over it leaves a
                // 3-unit band at each side (radius 12 against 9).
                E(0x9F706E, 32, 20, 12, 9); E(0xD0A095, 32, 21, 9, 6);
                E(0x3A2A30, 27, 22, 2, 2.3f); E(0x3A2A30, 37, 22, 2, 2.3f);
                P(0xE1D6AC, new float[] { 21,20, 14,23, 12,33, 17,29, 18,25, 24,24 });
                P(0xE1D6AC, new float[] { 43,20, 50,23, 52,33, 47,29, 46,25, 40,24 });
                P(0x1D2522, new float[] { 17,35, 26,36, 24,32, 20,31 });
                P(0x1D2522, new float[] { 47,35, 38,36, 40,32, 44,31 });
                E(0xD6BA65, 22, 33.4f, 1.4f, 1.1f); E(0xD6BA65, 42, 33.4f, 1.4f, 1.1f);
            }
            else if (species == "Deer" || species == "Doe")
            {
                // Antlers are added before the shared head layers, so the head covers them
                // wherever they overlap; a Doe gets none.
                if (species == "Deer")
                { // antlers, mirrored for the other side
                    float[] antler = { 27,38, 23,47, 18,49, 14,58, 15,63, 11,56, 11,48, 7,51, 5,59, 4,50, 9,43, 18,43, 21,39, 20,52, 23,59, 23,49, 29,42 };
                    P(0x51372B, antler);
                    // Mirroring maps x to 64 - x, reflecting about x = 32, so the first point (27,
                    // 38) becomes (37, 38).
                    float[] flipped = (float[])antler.Clone();
                    for (int i = 0; i < flipped.Length; i += 2) flipped[i] = 64 - flipped[i];
                    P(0x51372B, flipped);
                    P(0xCAAA73, new float[] { 25,40, 21,45, 13,46, 8,50, 13,48, 20,48, 26,43 }); P(0xCAAA73, new float[] { 39,40, 43,45, 51,46, 56,50, 51,48, 44,48, 38,43 });
                }
                P(0x8C532F, new float[] { 24,38, 12,46, 10,40, 17,30, 24,29 });
                P(0x8C532F, new float[] { 40,38, 52,46, 54,40, 47,30, 40,29 });
                P(0xDAB380, new float[] { 21,35, 14,41, 15,36, 21,32 }); P(0xDAB380, new float[] { 43,35, 50,41, 49,36, 43,32 });
                P(0xB5783F, new float[] { 22,39, 32,42, 42,39, 44,29, 39,20, 37,10, 32,4, 27,10, 25,20, 20,29 });
                P(0xE3BB84, new float[] { 25,35, 29,39, 32,34, 30,23, 26,18, 27,12, 24,22 }); P(0x754529, new float[] { 35,38, 41,34, 39,22, 36,15, 32,10, 32,23 });
                E(0xE1D0A8, 32, 12, 7, 6);
                E(0x332E29, 32, 15, 6, 3.8f); E(0x111E22, 24, 29, 2.3f, 2.5f); E(0x111E22, 40, 29, 2.3f, 2.5f);
                E(0xEFDBB3, 23.4f, 29.8f, .8f, .8f); E(0xEFDBB3, 39.4f, 29.8f, .8f, .8f);
                // Only a Doe gets these three small light ellipses, and they are added last so
                // they sit on top of the head.
                if (species == "Doe")
                {
                    E(0xE8D8AF, 27, 33, 1, .9f); E(0xE8D8AF, 36, 34, 1, .9f); E(0xE8D8AF, 28, 28, .8f, .7f);
                }
            }
            else if (species == "Hare")
            {
                // Each tall ellipse is followed by two narrower ones centred one unit higher,
                // giving an outer dark edge, a light band and a darker core.
                E(0x6C4B36, 21, 46, 6, 16); E(0x6C4B36, 43, 46, 6, 16);
                E(0xC3A37C, 21, 47, 3.8f, 13); E(0xC3A37C, 43, 47, 3.8f, 13);
                E(0xA67B63, 21, 47, 1.7f, 10); E(0xA67B63, 43, 47, 1.7f, 10);
                P(0x785B42, new float[] { 13,33, 19,40, 32,43, 45,40, 51,33, 50,23, 56,20, 48,18, 51,14, 43,14, 40,7, 32,3, 24,7, 21,14, 13,14, 16,20, 8,20, 14,25 });
                E(0xC6AA7F, 32, 27, 16, 15);
                P(0xEEE0B7, new float[] { 21,19, 27,20, 32,17, 37,20, 43,19, 39,10, 32,6, 25,10 });
                E(0x151E24, 23, 31, 4, 5); E(0x151E24, 41, 31, 4, 5);
                E(0x9EB6AD, 23.3f, 32, 1.6f, 2); E(0x9EB6AD, 40.7f, 32, 1.6f, 2);
                E(0xF2E8CB, 24, 33.8f, .9f, .9f); E(0xF2E8CB, 40, 33.8f, .9f, .9f);
                E(0xE6CEAA, 27, 22, 6, 4); E(0xE6CEAA, 37, 22, 6, 4);
                P(0xAD7968, new float[] { 28,24, 36,24, 32,20 });
                P(0x524236, new float[] { 25,18, 32,19, 39,18, 32,16 });
            }
            else if (species == "Moose")
            {
                float[] body = { 30,40, 22,40, 13,43, 6,48, 3,55, 9,51, 7,61, 13,53, 15,61, 18,52, 22,57, 23,48, 29,45 };
                P(0x523421, body);
                // Same mirror step as the antlers: (30, 40) maps to (34, 40), and the clone keeps
                // the body array unchanged.
                float[] flipped = (float[])body.Clone();
                for (int i = 0; i < flipped.Length; i += 2) flipped[i] = 64 - flipped[i];
                P(0x523421, flipped);
                P(0xDCB988, new float[] { 29,42, 20,43, 11,48, 8,53, 14,50, 14,56, 18,49, 21,52, 22,46, 28,44 });
                P(0xDCB988, new float[] { 35,42, 44,43, 53,48, 56,53, 50,50, 50,56, 46,49, 43,52, 42,46, 36,44 });
                P(0x6C3C24, new float[] { 24,39, 13,42, 16,32, 25,29 }); P(0x6C3C24, new float[] { 40,39, 51,42, 48,32, 39,29 });
                P(0xD19A63, new float[] { 23,36, 17,39, 19,34, 24,32 });
                P(0xD19A63, new float[] { 41,36, 47,39, 45,34, 40,32 });
                E(0x7F482C, 32, 24, 12, 22); P(0x4A2B20, new float[] { 24,14, 28,2, 32,7, 36,2, 40,14 });
                E(0xBE8250, 32, 28, 8, 15); E(0x583827, 32, 14, 12, 9);
                E(0xAE784D, 32, 17, 10, 7);
                E(0x211F1C, 25, 31, 2.7f, 2.5f); E(0x211F1C, 39, 31, 2.7f, 2.5f);
                E(0xF5D49B, 24.5f, 31.7f, .8f, .8f); E(0xF5D49B, 38.5f, 31.7f, .8f, .8f);
                E(0x322921, 27, 17, 2, 1.3f); E(0x322921, 37, 17, 2, 1.3f);
            }
            else if (species == "Asksvin")
            {
                P(0x234B4B, new float[] { 7,10, 10,30, 5,38, 13,40, 13,49, 21,47, 27,57, 33,50, 43,49, 47,40, 59,34, 58,22, 48,17, 38,13, 33,5, 18,4 });
                P(0x121E24, new float[] { 11,43, 8,53, 21,49, 27,60, 31,50 });
                P(0xB5AC87, new float[] { 12,47, 12,51, 23,48, 28,56, 28,48 });
                P(0x3E8480, new float[] { 12,29, 18,40, 27,48, 39,45, 42,36, 54,31, 53,25, 43,23, 32,28, 29,21, 34,12, 27,7, 16,8 });
                P(0x78A097, new float[] { 13,14, 17,30, 23,31, 26,22, 34,15, 43,13, 35,7, 23,5 });
                P(0x153235, new float[] { 21,37, 27,43, 37,41, 39,35, 30,32 });
                // The narrow dark ellipse at x 32 sits one unit right of the gold one at 31, so
                // the dark bar is off-centre.
                E(0xD2A13D, 31, 37, 4, 4.2f);
                E(0x172327, 32, 37, 1.4f, 3.7f);
                P(0x172327, new float[] { 32,22, 44,21, 55,25, 54,19, 44,16, 37,17 });
                P(0xE4D6AB, new float[] { 37,21, 40,17, 42,21, 46,18, 48,22 });
                E(0x172327, 49, 30, 2.6f, 1.6f);
                P(0xA9C0AB, new float[] { 19,40, 28,44, 37,42, 31,46, 23,45 });
            }
            else if (species == "Lox")
            {
                E(0x543729, 36, 31, 22, 23); E(0x835537, 35, 34, 20, 20);
                P(0x443E39, new float[] { 24, 30, 16, 34, 7, 29, 3, 20, 8, 14, 23, 14, 31, 21 });
                P(0x74807B, new float[] { 22, 29, 15, 30, 8, 26, 6, 22, 22, 22, 27, 25 });
                // Stamps two hexagons at each listed centre: a dark outer one spanning x - 7 to x
                // + 7 and y - 6 to y + 7, then a smaller, lighter one inside it. For (30, 46) the
                // outer hexagon spans x 23 to 37 and y 40 to 53. Later centres paint over earlier
                // ones where they overlap.
                foreach (float[] t in new float[][] {
                    new float[]{30,46},new float[]{43,46},new float[]{23,37},new float[]{36,37},new float[]{49,37},new float[]{29,28},new float[]{42,28},new float[]{52,23},new float[]{35,18},new float[]{46,13}
                })
                { float x = t[0], y = t[1]; P(0x3C3029, new float[] { x - 7, y, x - 5, y + 6, x + 3, y + 7, x + 7, y + 2, x + 5, y - 5, x - 3, y - 6 }); P(0xB48552, new float[] { x - 5, y + 1, x - 3, y + 5, x + 2, y + 5, x + 5, y + 2, x + 2, y - 3, x - 3, y - 3 }); }
                P(0xD3BB86, new float[] { 17,31, 16,41, 21,35, 25,33 });
                P(0xE6CEA1, new float[] { 9,16, 11,10, 16,12, 18,17 });
                E(0x1B2526, 15,25,3,2.8f); E(0xDBAE4E, 15,25,1.5f,1.5f); E(0x182526,6,20,1.8f,1.2f);
                P(0x473126, new float[] { 24,13, 23,5, 31,5, 33,14 });
                P(0x473126, new float[] { 43,12, 44,5, 52,5, 50,18 });
            }
            else if (species == "Bjorn")
            {
                // These two ellipse pairs come before the big polygon, so the polygon covers them
                // wherever they overlap.
                E(0x543524, 18, 48, 8, 8); E(0x543524, 46, 48, 8, 8);
                E(0xB07B48, 18, 48, 4.4f, 4.4f); E(0xB07B48, 46, 48, 4.4f, 4.4f);
                P(0x71462B, new float[] { 13, 43, 19, 49, 32, 51, 45, 49, 51, 43, 50, 27, 54, 22, 47, 20, 49, 14, 41, 15, 39, 8, 32, 2, 25, 8, 23, 15, 15, 14, 17, 20, 10, 22, 14, 28 });
                E(0x9F6C3C, 32, 32, 17, 18);
                P(0xC29156, new float[] { 20,43, 32,47, 44,43, 39,38, 32,40, 25,38 });
                E(0x382B24, 23,34,4.2f,3.5f); E(0x382B24, 41,34,4.2f,3.5f);
                E(0xF0CA85, 23,34,1.6f,1.4f); E(0xF0CA85, 41,34,1.6f,1.4f);
                E(0xC69762, 32,24,11,10);
                E(0x211E1D, 32, 27, 7.5f, 4.7f);
                E(0x746353, 30, 29, 3, 1);
                P(0x2D2220, new float[] { 23,18, 32,20, 41,18, 38,10, 32,8, 26,10 });
                P(0xBAA17C, new float[] { 25,18, 28,12, 29,18, 35,18, 36,12, 39,18 });
            }
            else // unmatched/named creature: use an initial
            {
                // A species of exactly eight characters that starts with "letter:" forces the
                // character after the colon, with no case change. Every other string uses its
                // initial.
                char forced = species.StartsWith("letter:", StringComparison.Ordinal) && species.Length == 8 ? species[7] : Initial(species);
                const char marker = '?';
                // Index 26 serves '?' and every other character outside A to Z.
                string g = letters[forced>='A'&&forced<='Z'?forced-'A':26];
                // Badge background: a light disc of radius 25 under a dark disc of radius 22, both
                // centred at (32, 32), leaving a 3-unit light ring.
                E(0xEAD9AF, 32, 32, 25, 25); E(0x24383B, 32, 32, 22, 22);
                // Cells are drawn only for A to Z or the '?' marker; any other character leaves
                // the badge blank. Cell (c, r) is a 4.8-unit square running down and right from
                // (20 + 5c, 47 - 5r), leaving 0.2-unit gaps between cells. For example, c = 2 and
                // r = 3 covers x 30 to 34.8 and y 27.2 to 32.
                for (int r = 0; r < 7; r++) for (int c = 0; c < 5; c++) if ((forced == marker || (forced >= 'A' && forced <= 'Z')) && g[r * 5 + c] == '1') { float x = 20 + c * 5, y = 47 - r * 5; P(0xEEE0B7, new float[] { x, y, x + 4.8f, y, x + 4.8f, y - 4.8f, x, y - 4.8f }); }
            }
            return art;
        }
        /// <summary>
        /// Each call builds a new 96 by 96 RGBA32 texture with mipmaps and wraps it in a one-unit
        /// sprite pivoted at its centre. favorite appends a gold star as the topmost layer.
        /// </summary>
        internal static Sprite Create(string species, bool favorite = false)
        {
            // Unlike Portrait, a species without the "letter:" prefix leaves forced at '?', so
            // only explicitly forced characters can take the glyph path. A name such as "Жук" gets
            // a blank badge.
            char forced = species.StartsWith("letter:", StringComparison.Ordinal) && species.Length == 8 ? species[7] : '?';
            // "letter:Ж" and "letter:b" both set missingFont, while "letter:Q" and "letter:?" do
            // not.
            bool missingFont = forced != '?' && (forced < 'A' || forced > 'Z');
            float[] glyph = missingFont ? NonLatinGlyph?.Invoke(forced, 96) : null;
            // Without a glyph, the species is swapped for "letter:?", so the badge shows the
            // index-26 bitmap instead of staying blank. With a glyph, Portrait draws the blank
            // badge and the glyph is blended over it.
            var art = Portrait(missingFont && glyph == null ? "letter:?" : species);
            // Eight neighbour directions for the outline search; the diagonals are close to unit
            // length, so both rings keep a nearly even width all round.
            Vector2[] dirs = { Vector2.up, Vector2.down, Vector2.left, Vector2.right, new Vector2(.707f, .707f), new Vector2(-.707f, .707f), new Vector2(.707f, -.707f), new Vector2(-.707f, -.707f) };
            Color c(int x, int y)
            {
                // Global clipping: a pixel survives if at least one of its 2x2 supersamples is inside the
                // creature or the bubble. Per-layer clipping would erase the gap between separate sprites.
                Color total = Color.clear;
                for (int a = 0; a < 2; a++) for (int b = 0; b < 2; b++)
                {
                    // Sub-pixel offsets 0.25 and 0.75, scaled by 68/96 and shifted by -2, map
                    // pixel edges 0 to 96 onto drawing units -2 to 66. This leaves a 2-unit margin
                    // around the art. Pixel 0 samples at about -1.82 and -1.47.
                    float px = ((x + (b + .5f) / 2f) * 68f / 96f) - 2, py = ((y + (a + .5f) / 2f) * 68f / 96f) - 2;
                    Color s = Color.clear; foreach (Layer l in art) if (l.Inside(px, py)) s = l.Color;
                    // A sample that no layer covers becomes the dark outline colour if any layer
                    // lies 1.1 units away in one of the eight directions. Failing that, it takes
                    // the light rim colour if a layer lies 1.9 units away, and otherwise it stays
                    // transparent.
                    if (s.a == 0) { bool inside = false; bool badge = false; foreach (Vector2 d in dirs) { inside |= Mask(px + d.x * 1.1f, py + d.y * 1.1f); badge |= Mask(px + d.x * 1.9f, py + d.y * 1.9f); } s = inside ? Hex(0x1A1B18) : badge ? Hex(0xEAD9AF) : Color.clear; }
                    // Color division scales alpha as well, so the four quarters sum to a
                    // coverage-weighted colour and alpha.
                    total += s / 4;
                }
                // Supersampling averages alpha, creating a perimeter of partially transparent pixels. With
                // point filtering they are the faint double outline. Recover the opaque RGB from radiance.
                if (total.a > 0) { total.r /= total.a; total.g /= total.a; total.b /= total.a; }
                // Glyph weights are read once per whole pixel, not per sample, using the same y *
                // 96 + x layout as pixels. Weight 1 gives the opaque letter colour and 0 leaves
                // the pixel unchanged; Lerp also moves alpha toward 1.
                if (glyph != null) total = Color.Lerp(total, Hex(0xEEE0B7), glyph[y * 96 + x]);
                return total;
            }
            // Reports whether any layer contains a point, whatever its colour. It reads art at
            // call time, so layers appended later still count.
            bool Mask(float x, float y) { foreach (Layer l in art) if (l.Inside(x, y)) return true; return false; }
            Color[] pixels = new Color[96 * 96];
            // The star must join art before the pixel loop runs. c and Mask read the list lazily,
            // so the star paints over everything and also gets the outline and rim.
            if (favorite) {
                float[] star = { 50, 20, 52.5f, 14, 59, 13.5f, 54, 9, 55.5f, 2.5f, 50, 6, 44.5f, 2.5f, 46, 9, 41, 13.5f, 47.5f, 14 };
                art.Add(new Layer { Color = Hex(0xF3C54D), Inside = (x, y) => Polygon(x, y, star) });
            }
            // SetPixels fills rows from the bottom of the texture, so art y grows upward in the
            // finished sprite.
            for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++) pixels[y * 96 + x] = c(x, y);
            // The final true requests a mip chain, which Apply fills while uploading the pixels.
            // Clamp wrapping keeps edge pixels from sampling the opposite side.
            Texture2D t = new Texture2D(96, 96, TextureFormat.RGBA32, true);
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp; t.name = "ZF_Map_" + species;
            t.SetPixels(pixels); t.Apply();
            return Sprite.Create(t, new Rect(0, 0, 96, 96), new Vector2(.5f, .5f), 96);
        }
    }
}
