/*
 * Renders one character from the font that MenuFonts resolves into a size×size array of alpha
 * values, for drawing map initials. The glyph is requested in the atlas at size 60, the atlas is
 * copied through a temporary render texture into a CPU-readable texture, and the glyph's UV quad
 * is sampled per pixel. It returns null when there is no graphics device, the font lacks the
 * letter, or rendering has already failed once.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RenteNo
{
    // Rasterizes one initial from the game's OS/native atlas used on the map.
    internal static class MapLetterGlyph
    {
        /// <summary>
        /// Set after the first UnityException, so later calls return null at once instead of
        /// failing again.
        /// </summary>
        private static bool unavailable;

        internal static float[] Mask(char letter, int size)
        {
            // Headless contexts cannot use font/material bitmaps reliably.
            if (unavailable ||
                SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                return null;
            Font font = MenuFonts.Resolve(null);
            if (!font || !font.HasCharacter(letter)) return null;
            // Requesting the character first makes sure the atlas holds it. GetCharacterInfo then
            // uses the same size and style.
            font.RequestCharactersInTexture(letter.ToString(), 60, FontStyle.Normal);
            if (!font.GetCharacterInfo(letter, out CharacterInfo glyph, 60, FontStyle.Normal) ||
                glyph.glyphWidth <= 0 || glyph.glyphHeight <= 0) return null;
            Texture source = font.material ? font.material.mainTexture : null;
            if (!source) return null;
            RenderTexture prior = RenderTexture.active, target = null;
            Texture2D pixels = null;
            try
            {
                // The atlas is blitted into a temporary ARGB32 target and made active, because
                // ReadPixels reads from the active render texture.
                target = RenderTexture.GetTemporary(source.width, source.height, 0,
                    RenderTextureFormat.ARGB32);
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                pixels = new Texture2D(source.width, source.height,
                    TextureFormat.RGBA32, false, true);
                pixels.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                pixels.Apply();
                float[] mask = new float[size * size];
                // The glyph is fitted inside 46% of the width and 52% of the height, keeping its
                // aspect. For size 96 and a 30×40 glyph: min(44.16/30, 49.92/40) = 1.248, so w =
                // 37.44 and h = 49.92. It is then centred at left 29.28 and bottom 23.04.
                float scale = Mathf.Min(size * .46f / glyph.glyphWidth,
                    size * .52f / glyph.glyphHeight);
                float w = glyph.glyphWidth * scale, h = glyph.glyphHeight * scale;
                float left = (size - w) * .5f, bottom = (size - h) * .5f;
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // u and v are measured at pixel centres across the glyph box. Pixels
                        // outside the box stay 0.
                        float u = (x + .5f - left) / w, v = (y + .5f - bottom) / h;
                        if (u < 0 || u > 1 || v < 0 || v > 1) continue;
                        // Interpolating between all four UV corners also handles atlas entries
                        // that are stored flipped or rotated.
                        Vector2 uv = Vector2.Lerp(
                            Vector2.Lerp(glyph.uvBottomLeft, glyph.uvTopLeft, v),
                            Vector2.Lerp(glyph.uvBottomRight, glyph.uvTopRight, v), u);
                        // Only alpha is kept, stored row by row from the bottom.
                        mask[y * size + x] = pixels.GetPixelBilinear(uv.x, uv.y).a;
                    }
                }
                return mask;
            }
            catch (UnityException e)
            {
                unavailable = true;
                Plugin.Info("Non-Latin marker glyph rendering unavailable; standard marker retained: " +
                    e.GetType().Name);
                return null;
            }
            finally
            {
                // The previous active target is restored, and the temporaries are freed even after
                // an exception.
                RenderTexture.active = prior;
                if (target) RenderTexture.ReleaseTemporary(target);
                if (pixels) UnityEngine.Object.Destroy(pixels);
            }
        }
    }
}
