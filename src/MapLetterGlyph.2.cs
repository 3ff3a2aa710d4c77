/*
 * Turns one character of the resolved menu font into a square mask of alpha values by copying the
 * font atlas to the CPU and sampling the glyph's UV quad. It returns null when there is no
 * graphics device, the font lacks the letter, or the atlas cannot be read. After one Unity failure
 * it stops trying for the rest of the session.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RenteNo;

internal static class MapLetterGlyph
{
    /// <summary>
    /// Set after the first UnityException so later calls return null immediately.
    /// </summary>
    private static bool unavailable;

    // Rasterize a glyph of the menu font into a size-by-size alpha mask,
    // centred and scaled to fit the marker.
    internal static float[] Mask(char letter, int size)
    {
        if (unavailable || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
        var font = MenuFonts.Resolve(null); if (!font || !font.HasCharacter(letter)) return null;
        // Requesting size 60 puts the glyph into the dynamic atlas before its CharacterInfo is
        // read at the same size and style.
        font.RequestCharactersInTexture(letter.ToString(), 60, FontStyle.Normal);
        if (!font.GetCharacterInfo(letter, out CharacterInfo info, 60, FontStyle.Normal)
            || info.glyphWidth <= 0 || info.glyphHeight <= 0) return null;
        Texture texture = font.material ? font.material.mainTexture : null;
        if (!texture) return null;

        RenderTexture previousTarget = RenderTexture.active, copy = null;
        Texture2D readout = null;
        try
        {
            // Blit the atlas through a temporary ARGB32 target so a font
            // texture that is not readable can still be read back on the CPU;
            // the glyph UVs are then sampled once per mask pixel.
            copy = RenderTexture.GetTemporary(texture.width, texture.height, 0,
                RenderTextureFormat.ARGB32);
            Graphics.Blit(texture, copy);
            RenderTexture.active = copy;
            readout = new Texture2D(texture.width, texture.height,
                TextureFormat.RGBA32, false, true);
            readout.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            readout.Apply();

            // The glyph fits within 46% of the width and 52% of the height, keeping its aspect.
            // For example, size 96 with a 30×40 glyph gives min(1.472, 1.248) = 1.248, which
            // yields 37.44×49.92 with left 29.28 and bottom 23.04.
            float scale = Mathf.Min(size * .46f / info.glyphWidth, size * .52f / info.glyphHeight);
            float width = info.glyphWidth * scale, height = info.glyphHeight * scale;
            float left = (size - width) * .5f, bottom = (size - height) * .5f;
            float[] mask = new float[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Sampling at pixel centres (+0.5); cells outside the fitted rectangle stay 0.
                float u = (x + .5f - left) / width, v = (y + .5f - bottom) / height;
                if (u < 0 || u > 1 || v < 0 || v > 1) continue;
                // Interpolating between all four UV corners follows the glyph even when the atlas
                // stores it flipped or rotated.
                Vector2 atlas = Vector2.Lerp(Vector2.Lerp(info.uvBottomLeft, info.uvTopLeft, v),
                    Vector2.Lerp(info.uvBottomRight, info.uvTopRight, v), u);
                mask[y * size + x] = readout.GetPixelBilinear(atlas.x, atlas.y).a;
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
            // Runs on every path, including the normal return, so the render target is restored
            // and temporaries are freed.
            RenderTexture.active = previousTarget;
            if (copy) RenderTexture.ReleaseTemporary(copy);
            if (readout) UnityEngine.Object.Destroy(readout);
        }
    }
}
