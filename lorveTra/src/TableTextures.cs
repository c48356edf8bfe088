using System;

namespace lorveTra;

/// <summary>Presentation table tops, in the order of the table combo. Plain is the flat
/// TableColor fill; Image is a picture chosen by the user.</summary>
public enum TableMaterial { Plain, Concrete, Marble, Oak, Image }

/// <summary>Table-top textures as BGRA pixels, four bytes per pixel with rows packed (the
/// layout of GlHost.LoadImagePixels). The generated ones are near white so the table tint
/// colours them, and they tile seamlessly.</summary>
internal static class TableTextures
{
    /// <summary>The oak artwork cropped to its opaque part and scaled (bilinear) into an
    /// opaque size x size square.</summary>
    public static byte[] OakTop(byte[] src, int w, int h, int size)
    {
        int x0 = w, y0 = h, x1 = -1, y1 = -1;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (src[(y * w + x) * 4 + 3] > 0)
                {
                    x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                    y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                }
        if (x1 < 0) { x0 = y0 = 0; x1 = w - 1; y1 = h - 1; }

        var dst = new byte[size * size * 4];
        float sx = (x1 - x0 + 1f) / size, sy = (y1 - y0 + 1f) / size;
        for (int y = 0; y < size; y++)
        {
            float fy = Math.Clamp(y0 + (y + 0.5f) * sy - 0.5f, y0, y1);
            int iy = (int)fy, jy = Math.Min(iy + 1, y1);
            float ty = fy - iy;
            for (int x = 0; x < size; x++)
            {
                float fx = Math.Clamp(x0 + (x + 0.5f) * sx - 0.5f, x0, x1);
                int ix = (int)fx, jx = Math.Min(ix + 1, x1);
                float tx = fx - ix;
                int o = (y * size + x) * 4;
                for (int c = 0; c < 3; c++)
                {
                    float top = src[(iy * w + ix) * 4 + c] * (1 - tx) + src[(iy * w + jx) * 4 + c] * tx;
                    float bottom = src[(jy * w + ix) * 4 + c] * (1 - tx) + src[(jy * w + jx) * 4 + c] * tx;
                    dst[o + c] = (byte)MathF.Round(top * (1 - ty) + bottom * ty);
                }
                dst[o + 3] = 255;
            }
        }
        return dst;
    }

    /// <summary>Concrete (cloudy grey with fine grit and pores) or marble (pale stone with
    /// dark turbulent veins).</summary>
    public static byte[] Generate(TableMaterial material, int size)
    {
        var dst = new byte[size * size * 4];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = (float)x / size, v = (float)y / size;
                float value = material switch
                {
                    TableMaterial.Concrete => 0.78f + 0.16f * (Fbm(u, v, 4, 4, 11) - 0.5f)
                        + 0.12f * (Noise(u, v, size / 2, 12) - 0.5f)
                        - (Noise(u, v, size / 4, 13) > 0.93f ? 0.18f : 0f),
                    TableMaterial.Marble => 0.93f - 0.45f * MathF.Pow(
                        1 - MathF.Abs(MathF.Sin(MathF.PI * (3 * (u + v) + 4 * Fbm(u, v, 3, 5, 21)))), 6)
                        + 0.05f * (Fbm(u, v, 8, 3, 22) - 0.5f),
                    _ => throw new ArgumentOutOfRangeException(nameof(material)),
                };
                byte b = (byte)Math.Clamp(MathF.Round(value * 255), 0, 255);
                int o = (y * size + x) * 4;
                dst[o] = dst[o + 1] = dst[o + 2] = b;
                dst[o + 3] = 255;
            }
        return dst;
    }

    /// <summary>Sum of octaves of Noise, starting with `cells` cells across; 0..1.</summary>
    private static float Fbm(float u, float v, int cells, int octaves, int seed)
    {
        float sum = 0, amp = 0.5f, total = 0;
        for (int i = 0; i < octaves; i++, cells *= 2, amp *= 0.5f)
        {
            sum += amp * Noise(u, v, cells, seed + i);
            total += amp;
        }
        return sum / total;
    }

    /// <summary>Smooth value noise on a lattice of `cells` x `cells` that wraps at 1, so the
    /// texture tiles; 0..1.</summary>
    private static float Noise(float u, float v, int cells, int seed)
    {
        float fx = u * cells, fy = v * cells;
        int ix = (int)fx, iy = (int)fy;
        float tx = fx - ix, ty = fy - iy;
        tx = tx * tx * (3 - 2 * tx);
        ty = ty * ty * (3 - 2 * ty);
        float a = Hash(ix % cells, iy % cells, seed), b = Hash((ix + 1) % cells, iy % cells, seed);
        float c = Hash(ix % cells, (iy + 1) % cells, seed), d = Hash((ix + 1) % cells, (iy + 1) % cells, seed);
        return (a * (1 - tx) + b * tx) * (1 - ty) + (c * (1 - tx) + d * tx) * ty;
    }

    private static float Hash(int x, int y, int seed)
    {
        uint h = (uint)(x * 374761393 + y * 668265263 + seed * 982451653);
        h = (h ^ (h >> 13)) * 1274126177;
        return ((h ^ (h >> 16)) & 0xFFFFFF) / (float)0xFFFFFF;
    }
}
