using System.Collections.Generic;
using UnityEngine;

namespace DifferentStrokes;

/// <summary>Drawing primitives for the overlay: soft/hard discs, rotated lines, gradients, vignette, and
/// signed-distance-field beveled stone plates (normals from the bevel height profile, noise-based wear).</summary>
internal static class Carve
{
    static Texture2D _soft, _hard, _stone;
    static float[] _stoneGrey;
    public static void Init()
    {
        // Checking one texture stands in for all; Unity treats a destroyed texture as false, so
        // everything is rebuilt then.
        if (_soft) return;
        _soft = Disc(64, false);
        _hard = Disc(64, true);
        _stoneGrey = new float[128 * 128];
        var stone = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                float v = 0.55f * Mathf.PerlinNoise(x * 0.045f + 3.1f, y * 0.045f + 7.7f)
                        + 0.30f * Mathf.PerlinNoise(x * 0.13f + 11.3f, y * 0.13f + 1.9f)
                        + 0.15f * Mathf.PerlinNoise(x * 0.40f + 5.5f, y * 0.40f + 9.2f);
                // Only a narrow band where this noise crosses 0.5 is darkened, which leaves thin
                // scratch streaks at 0.55 brightness.
                float scratch = Mathf.Abs(Mathf.PerlinNoise(x * 0.035f + 20f, y * 0.035f + 40f) - 0.5f) < 0.012f ? 0.55f : 1f;
                // Grey stays roughly in 0.17–0.36, before scratches.
                float g = (0.17f + 0.19f * v) * scratch;
                stone.SetPixel(x, y, new Color(g * 1.04f, g, g * 0.94f, 1));
                _stoneGrey[y * 128 + x] = g;
            }
        stone.wrapMode = TextureWrapMode.Repeat; stone.Apply(); _stone = stone;
        // full-length gradient step textures (1xN / Nx1, smooth, bilinear-stretched)
        _gradV = new Texture2D(1, 64, TextureFormat.RGBA32, false);
        _gradH = new Texture2D(64, 1, TextureFormat.RGBA32, false);
        for (int i = 0; i < 64; i++)
        {
            // A quadratic alpha ramp from 0 at the first texel to 1 at the last. The horizontal
            // ramp runs the other way.
            float ft = i / 63f; ft *= ft;
            _gradV.SetPixel(0, i, new Color(1, 1, 1, ft));
            float fh = 1f - i / 63f; fh *= fh;
            _gradH.SetPixel(i, 0, new Color(1, 1, 1, fh));
        }
        _gradV.wrapMode = _gradH.wrapMode = TextureWrapMode.Clamp;
        _gradV.Apply(); _gradH.Apply();
    }
    static Texture2D Disc(int n, bool hard)
    {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false); float c = (n - 1) * 0.5f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                // The hard disc fades over only the outer fifth of its radius. The soft one gets a
                // smoothstep falloff.
                float a = hard ? Mathf.Clamp01((1 - r) * 5) : Mathf.Clamp01(1 - r);
                if (!hard) a *= a * (3 - 2 * a);
                t.SetPixel(x, y, new Color(1, 1, 1, a));
            }
        t.filterMode = FilterMode.Bilinear; t.Apply(); return t;
    }

    /// <summary>Soft glowing speck.</summary>
    public static void Dot(Vector2 c, float r, Color col) => Disc(c, r, col, _soft);
    /// <summary>Hard globule for crisp numerals.</summary>
    public static void Hard(Vector2 c, float r, Color col) => Disc(c, r, col, _hard);
    static void Disc(Vector2 c, float r, Color col, Texture2D tex)
    {
        var was = GUI.color; GUI.color = Ui.A(col);
        GUI.DrawTexture(new Rect(c.x - r, c.y - r, 2 * r, 2 * r), tex);
        GUI.color = was;
    }
    static Texture2D _gradV, _gradH; // full-length smooth gradients (one per orientation), white alpha ramp
    public static void VGrad(Rect r, Color c, bool fadeDown)
    {
        if (r.height < .5f || c.a < .004f) return;
        var was = GUI.color; GUI.color = Ui.A(c);
        if (fadeDown) GUI.DrawTexture(r, _gradV);
        else GUI.DrawTextureWithTexCoords(r, _gradV, new Rect(0, 1, 1, -1));
        GUI.color = was;
    }
    /// <summary>Crisp rotated segment.</summary>
    public static void Line(Vector2 a, Vector2 b, float th, Color col)
    {
        // Segments under 0.3 px are skipped, since their angle is meaningless.
        Vector2 d = b - a; float len = d.magnitude; if (len < .3f) return;
        var m = GUI.matrix; var was = GUI.color;
        // Rotates about a, so the rect drawn from a along +x lands on the segment. The saved
        // matrix is restored afterwards.
        GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
        GUI.color = Ui.A(col);
        GUI.DrawTexture(new Rect(a.x, a.y - th * .5f, len, th), Texture2D.whiteTexture);
        GUI.color = was; GUI.matrix = m;
    }

    // ---- Beveled SDF panels: the plate's edge profile is a shaped chamfer band from an SDF (fillet→flat rim→thin edge);
    //      normals follow the gradient of the profile (dh/dx, dh/dy) so the bevel reads as a rounded plate.
    static float Noise(float v) => Mathf.PerlinNoise(v, 3.7f) - 0.5f;
    static float Smoothstep(float t) { t = Mathf.Clamp01(t); return t * t * (3 - 2 * t); }

    static Texture2D[] Bake(int gw, int gh, int kind, float rimG, float seed)
    {
        // Caps the baked texture at 480 px on its longer side. A 1200-wide plate gives sk 0.4 and
        // w 480. The rim shrinks with it but never below 2 px.
        float sk = Mathf.Min(1f, 480f / Mathf.Max(gw, gh));
        int w = Mathf.Max(8, Mathf.RoundToInt(gw * sk)), h = Mathf.Max(8, Mathf.RoundToInt(gh * sk));
        float rim = Mathf.Max(2f, rimG * sk);
        float[] sdf = new float[w * h], bump = new float[w * h], grey = new float[w * h];
        int shift = ((int)(seed * 37)) & 127;
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            float f;
            if (kind == 0) // superellipse: soft squircle corners (L5 norm), then noise breakup of the edge
            {
                float xn = (x + .5f) / w * 2f - 1f, yn = (y + .5f) / h * 2f - 1f;
                float ax = Mathf.Abs(xn), ay = Mathf.Abs(yn);
                float e = Mathf.Pow(Mathf.Pow(ax, 5f) + Mathf.Pow(ay, 5f), .2f); // squircle
                float n1 = (Mathf.PerlinNoise(xn * 1.6f + seed, yn * 1.6f + seed * 1.7f) - .5f) * 2f;
                float n2 = (Mathf.PerlinNoise(xn * 5f + seed * 2.3f, yn * 5f + 3.1f) - .5f) * 2f;
                float em = e * (1f + 0.035f * n1 + 0.012f * n2);  // SDF breakup
                // The floor on e keeps the gradient finite at the exact centre.
                float e4 = Mathf.Pow(Mathf.Max(e, 0.02f), 4f);
                float gx = Mathf.Pow(ax, 4f) / e4 * 2f / w, gy = Mathf.Pow(ay, 4f) / e4 * 2f / h;
                float gm = Mathf.Max(.0005f, Mathf.Sqrt(gx * gx + gy * gy));
                // Approximate pixel distance inside the edge: the norm's shortfall from 1 divided
                // by its gradient length. It is positive inside and capped at 300. The gradient
                // floor avoids dividing by zero at the centre.
                f = Mathf.Min(300f, (1f - em) / gm); // px distance via the clean norm gradient
            }
            else // rect: SDF by hand (no fillet needed)
            {
                float ir = Mathf.Max(rim * 1.5f, 5f);
                float px = x + .5f - w * .5f, py = y + .5f - h * .5f;
                float qx = Mathf.Abs(px) - (w * .5f - ir), qy = Mathf.Abs(py) - (h * .5f - ir);
                float outside = Mathf.Sqrt(Mathf.Max(qx, 0) * Mathf.Max(qx, 0) + Mathf.Max(qy, 0) * Mathf.Max(qy, 0));
                float inside = Mathf.Min(Mathf.Max(qx, qy), 0);
                // Rounded-rect distance, negated so the inside is positive like the squircle. The
                // corner radius is at least 5 px and 1.5 rims.
                f = -(outside + inside - ir);
            }
            int i = y * w + x;
            // Samples the stone tile in unscaled pixel units at 0.8 scale, offset by the seed and
            // wrapped to 128.
            sdf[i] = f; grey[i] = _stoneGrey[((int)(y / sk * .8f) + shift & 127) * 128 + ((int)(x / sk * .8f) + shift * 3 & 127)];
            // profile: full plate to the bevel start, smoothstep down to flat rim, band to the thin-edge separation, then a steep
            // lip drop at the very edge that produces the specular edge highlight.
            float profile = f <= 0 ? 0 : f < rim * .45f ? Smoothstep(f / (rim * .45f)) : f < rim * .78f ? 1 : f < rim ? 1 - .65f * Smoothstep((f - rim * .78f) / (rim * .22f)) : .35f;
            // Stone brightness becomes bump height: strong across the bevel and a fixed 7 units on
            // the inner surface.
            bump[i] = profile * rim * .9f + (grey[i] - .27f) * (f < rim ? rim * .9f : 7f);
        }
        var albedoLayer = new Color32[w * h]; var wearLayer = new Color32[w * h]; var edgeLayer = new Color32[w * h];
        Vector3 lt = new Vector3(-.5f, .6f, .62f).normalized;          // key light vector
        float rimw = Mathf.Max(1.4f, rim * .22f);                    // thin-edge highlight band width
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // At the texture border the neighbour is the pixel itself, so the slope there is
                // half a one-sided difference.
                int i = y * w + x; int xl = x > 0 ? i - 1 : i, xr = x < w - 1 ? i + 1 : i;
                int yu = y > 0 ? i - w : i, yd = y < h - 1 ? i + w : i;
                float sx = (bump[xr] - bump[xl]) * .5f, sy = (bump[yd] - bump[yu]) * .5f;
                Vector3 n = new Vector3(-sx * .9f, -sy * .9f, 1f).normalized;
                // A flat, upward-facing normal gives exactly 1, so only slopes brighten or darken.
                float spec = Mathf.Clamp(1f + 2.4f * (Vector3.Dot(n, lt) - lt.z), .3f, 1.9f);  // crisper, subtler catchlight
                float gd = sdf[i], rv = grey[i];
                // Gives a one-pixel anti-aliased outline, with alpha 0.5 exactly on the edge.
                float aa = Mathf.Clamp01(gd + .5f);
                float hn = y / (float)h;
                // Darkens to 0.55 up to the rim and recovers towards 1 deeper inside.
                float shade = 1f - .45f * Mathf.Exp(-Mathf.Max(0, gd - rim) / (rim * 1.6f)); // broad deep-layer shading
                float hl = spec * shade * (.85f + .3f * hn);                                 // 3D rim lighting + layer shade
                albedoLayer[i] = new Color32(ToByte(rv * 1.04f * hl), ToByte(rv * 1.00f * hl), ToByte(rv * .94f * hl), ToByte(aa));
                // Full alpha within the rim, fading to zero by 1.5 px past it, so this layer
                // covers only the edge band.
                float wr = gd < rim ? 1f : Mathf.Clamp01(1f - (gd - rim) / 1.5f);             // wear only on the flat surface,
                // Halves brightness on the outline, ramping to full over 1.8 px.
                float gb = gd < 1.8f ? .5f + .5f * Mathf.Clamp01(gd / 1.8f) : 1f;             // sharply clipped at the EDGE so
                float @base = (rv * 1.9f + .04f) * spec * gb;                                 // nothing overlaps the bevel
                wearLayer[i] = new Color32(ToByte(@base * 1.05f), ToByte(@base), ToByte(@base * .9f), ToByte(aa * wr));
                // A Gaussian ridge peaking 1 px inside the rim, with a width of rimw.
                float carve = Mathf.Exp(-((gd - (rim + 1f)) / rimw) * ((gd - (rim + 1f)) / rimw));
                float eg = carve + 0.22f * (gd > rim ? Mathf.Exp(-(gd - rim) / (rim * 2.6f)) : 0f); // sharp cut + all-around lip wash
                edgeLayer[i] = new Color32(255, 255, 255, ToByte(Mathf.Clamp01(eg) * aa));
            }
        var outs = new Texture2D[3];
        var layers = new[] { albedoLayer, wearLayer, edgeLayer };
        for (int k = 0; k < 3; k++)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false); t.SetPixels32(layers[k]);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear; t.Apply(); outs[k] = t;
        }
        return outs;
    }
    static byte ToByte(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

    static readonly Dictionary<long, Texture2D[]> _panels = new();  // bake cache keyed by size, kind, rim and seed
    static readonly List<long> _panelOrder = new();
    /// <summary>kind 0 = superellipse squircle plate (sliders), 1 = straight plate with steep sharp bevel (bars/blocks).</summary>
    public static void Panel(Rect r, float s, int kind, float rimDesign, float fillA, float rimA, Color glow, float seed)
    {
        // IMGUI also calls this for layout and input events. Baking and drawing happen only on
        // Repaint.
        if (Event.current != null && Event.current.type != EventType.Repaint) return;
        Init();
        if (r.width < 6 || r.height < 6) return;
        // Sizes are snapped to a 4-pixel grid so small resizes reuse one bake. A 203x41 rect gives
        // gw 51, gh 10, and is baked at 204x40 and stretched.
        int gw = Mathf.Max(2, Mathf.RoundToInt(r.width / 4)), gh = Mathf.Max(2, Mathf.RoundToInt(r.height / 4));
        // The rim is stored in half-pixel steps. rimDesign 12 at scale 1 gives rq 24, and Bake
        // receives 12.
        int rq = Mathf.Clamp(Mathf.RoundToInt(rimDesign * s * 2), 1, 1000);
        // Packs the cache key as gw from bit 44, gh in 14 bits from 30, kind in 2 bits from 28, rq
        // in 10 bits from 18 (so the 1000 cap fits), and seed*10 in the low 18 bits. Sizes or
        // seeds that overflow their fields can collide.
        long key = ((long)gw << 44) | ((long)gh << 30) | ((long)kind << 28) | ((long)rq << 18) | (long)(Mathf.RoundToInt(seed * 10) & 0x3FFFF);
        // A null entry means Unity has already destroyed the textures, so the plate is baked again
        // under the same key.
        if (!_panels.TryGetValue(key, out var pack) || pack[0] == null)
        {
            pack = Bake(gw * 4, gh * 4, kind, rq * .5f, seed);
            _panels[key] = pack; _panelOrder.Add(key);
            // Evicts oldest-first down to 28 bakes (12 at lower quality). Textures are destroyed
            // explicitly because Unity does not free them when dropped.
            while (_panelOrder.Count > (Cfg.HudQuality.Value >= 2 ? 28 : 12))
            {
                long oldest = _panelOrder[0]; _panelOrder.RemoveAt(0);
                if (_panels.TryGetValue(oldest, out var old))
                {
                    for (int k = 0; k < old.Length; k++)
                        if (old[k] != null) Object.Destroy(old[k]);
                    _panels.Remove(oldest);
                }
            }
        }
        var was = GUI.color;
        GUI.color = Ui.A(new Color(1, 1, 1, Mathf.Clamp01(fillA)));
        GUI.DrawTexture(r, pack[0]);
        GUI.color = Ui.A(new Color(1, 1, 1, Mathf.Clamp01(rimA)));
        GUI.DrawTexture(r, pack[1]);
        if (glow.a > .004f) { GUI.color = Ui.A(glow); GUI.DrawTexture(r, pack[2]); }
        GUI.color = was;
    }
    /// <summary>SDF-rounded dark squircle plate with a specular rim (sliders / toggles / bars / block markers).</summary>
    public static void Slab(Rect r, float s, float alpha, float seed, Color glow, float fade = 1f)
    {
        glow.a *= fade; // glow fades with the container, as does the plate
        Panel(r, s, 0, 12f, alpha * fade, 0.94f * fade, glow, seed);
    }
    /// <summary>Straight rectangular plate with a rounded SDF bevel: same chamfer and rim lighting as the sliders, no glow.</summary>
    public static void Plate(Rect r, float s, float opacity, float fade = 1f)
    {
        float t = Mathf.Clamp01(opacity);
        // The fixed seed makes all plates of equal size and scale share one bake.
        Panel(r, s, 1, 4.5f, Mathf.Lerp(0.12f, 0.80f, t) * fade, Mathf.Lerp(0.55f, 0.95f, t) * fade, Color.clear, 5.3f);
    }
    /// <summary>Smoothly-graded screen-edge vignette (quadratic gradient on all four edges).</summary>
    public static void Vignette(Color c, float a, float s)
    {
        Init();
        float w = Screen.width, h = Screen.height, depth = 110 * s;
        var was = GUI.color; GUI.color = Ui.A(new Color(c.r, c.g, c.b, a));
        GUI.DrawTexture(new Rect(0, 0, w, depth), _gradV);
        GUI.DrawTextureWithTexCoords(new Rect(0, h - depth, w, depth), _gradV, new Rect(0, 1, 1, -1));
        GUI.DrawTexture(new Rect(0, 0, depth, h), _gradH);
        GUI.DrawTextureWithTexCoords(new Rect(w - depth, 0, depth, h), _gradH, new Rect(1, 0, -1, 1));
        GUI.color = was;
    }

    /// <summary>Vector speaker glyph.</summary>
    public static void Speaker(Vector2 c, float s, float level, float alpha)
    {
        var bright = new Color(1f, .93f, .8f, alpha);
        Vector2 p1 = c + new Vector2(-12, -4) * s, p2 = c + new Vector2(-5, -4) * s, p3 = c + new Vector2(3, -11) * s,
                p4 = c + new Vector2(3, 11) * s, p5 = c + new Vector2(-5, 4) * s, p6 = c + new Vector2(-12, 4) * s;
        float th = 2f * s;
        Line(p1, p2, th, bright); Line(p2, p3, th, bright); Line(p3, p4, th, bright);
        Line(p4, p5, th, bright); Line(p5, p6, th, bright); Line(p6, p1, th, bright);
        // Level 0 shows no lit rings; thresholds at 1/3 and 2/3 light one, two or three.
        int rings = level <= 0.001f ? 0 : level < .34f ? 1 : level < .67f ? 2 : 3;
        for (int n = 1; n <= 3; n++)
        {
            float rad = (4f + 4.5f * n) * s;
            var rc = n <= rings ? bright : new Color(bright.r, bright.g, bright.b, alpha * .2f);
            for (int a = -2; a <= 2; a++)
            {
                float an = a * .28f;
                Hard(c + new Vector2(3 * s + Mathf.Cos(an) * rad, Mathf.Sin(an) * rad), 1.5f * s, rc);
            }
        }
    }

    /// <summary>Dark segment with a faint light shadow below it.</summary>
    public static void CutSeg(Vector2 a, Vector2 b, float th, float s)
    {
        Line(a + new Vector2(0, 1.6f * s), b + new Vector2(0, 1.6f * s), th, new Color(.85f, .8f, .7f, .2f));
        Line(a, b, th, new Color(0.03f, 0.025f, 0.02f, .92f));
    }
    public static float Hash(int a, int b)
    {
        // unchecked lets the products wrap. Bits 8–23 are mapped to 0..1.
        int n = unchecked(a * 73856093 ^ b * 19349663);
        return (((n ^ (n >> 13)) * 1274126177) >> 8 & 0xFFFF) / 65535f;
    }
}
