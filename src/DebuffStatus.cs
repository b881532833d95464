/*
 * Shows two training debuffs as entries in the player's status-effect list and paints their icons
 * in code. `Apply` is the only entry point. Its first real call looks up SEMan's add, remove and
 * get methods by reflection, and any failure or exception sets a flag that turns the feature off
 * for the rest of the session. Each call finds the effect by name, removes it at level zero,
 * creates a `DsStatus` when none exists, and on refresh rewrites its name, tooltip, icon and
 * timer. The icons are built lazily from signed-distance shape helpers and cached in two static
 * sprites.
 */
using System.Reflection;
using UnityEngine;

namespace DifferentStrokes
{
    // The two training debuffs appear in the player's active-effects list (buff icons) instead of
    // only as a text line in the bottom-left message box. They are ordinary StatusEffects: the
    // game draws them, ticks their timers down and removes them at zero; this file only puts them
    // there, refreshes them while the debuff is in force, and drops them when it is not.
    //
    // Version-proofing: which SEMan methods exist, and which take an int hash or a string name,
    // is decided by reflection once; if nothing matches, icons are simply not shown and the rest
    // of the mod is unaffected.
    internal sealed class DsStatus : StatusEffect
    {
        /// <summary>
        /// Written by `Apply` on every call in which the effect found is a `DsStatus`, even without
        /// a refresh, so the icon text follows the current level.
        /// </summary>
        public int Level;

        // The text drawn on the icon itself; here it shows the debuff level.
        public override string GetIconText() => "Lv " + Level;
    }

    /// <summary>
    /// All state is static and shared by every caller: the reflection results, the failure flag and
    /// the two cached sprites.
    /// </summary>
    internal static class DebuffUi
    {
        /// <summary>
        /// These names are the effects' identity. Lookup, removal and creation all use them, hashed
        /// first when the found methods take an int.
        /// </summary>
        private const string BlisterName = "DS_Blister";
        private const string SoreName = "DS_Sore";

        // 128 px icons, painted pixel by pixel into a square texture.
        private static Sprite _hand, _back;

        private static MethodInfo _add, _remove, _get;
        /// <summary>
        /// `_found` means discovery has run, successfully or not. `_failed` is never cleared once
        /// set.
        /// </summary>
        private static bool _found, _removeByHash, _getByHash, _failed;

        /// <summary>
        /// Returns the first public instance method with this name whose first parameter type is
        /// exactly `first`, or null. An overload whose first parameter is a base or derived type
        /// does not match.
        /// </summary>
        private static MethodInfo Find(string name, System.Type first)
        {
            MethodInfo[] ms = typeof(SEMan).GetMethods(BindingFlags.Instance | BindingFlags.Public);
            for (int i = 0; i < ms.Length; i++)
            {
                if (ms[i].Name != name) continue;
                ParameterInfo[] ps = ms[i].GetParameters();
                if (ps.Length > 0 && ps[0].ParameterType == first) return ms[i];
            }
            return null;
        }

        // All parameters after the first (flags, pos, near, ...) are passed as defaults.
        private static object[] Args(MethodInfo m, object first)
        {
            ParameterInfo[] ps = m.GetParameters();
            object[] args = new object[ps.Length];
            args[0] = first;
            // Each parameter after the first gets its declared default. Without one, a value type
            // gets its zero value (a bool gets false) and a reference type gets null.
            for (int i = 1; i < ps.Length; i++)
                args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                    : (ps[i].ParameterType.IsValueType ? System.Activator.CreateInstance(ps[i].ParameterType) : null);
            return args;
        }

        private static void Discover()
        {
            // Set before the lookups, so a failed discovery is not repeated on later calls.
            _found = true;
            _add = Find("AddStatusEffect", typeof(StatusEffect));
            // The int (hash) overload is preferred. `_removeByHash` records which form was found
            // so later calls pass a matching argument.
            _remove = Find("RemoveStatusEffect", typeof(int));
            _removeByHash = _remove != null;
            if (_remove == null) _remove = Find("RemoveStatusEffect", typeof(string));
            _get = Find("GetStatusEffect", typeof(int));
            _getByHash = _get != null;
            if (_get == null) _get = Find("GetStatusEffect", typeof(string));
            // All three methods are needed, and missing any one of them disables the icons.
            if (_add == null || _remove == null || _get == null)
            {
                _failed = true;
                DifferentStrokesPlugin.Log.LogWarning("DifferentStrokes: could not find the "
                    + "status-effect functions; the debuffs will not show in the buff list.");
            }
        }

        /// <summary>
        /// Even-indexed characters feed `b0` and odd-indexed ones feed `b1`. The loop stops at the
        /// end of the string or at the first '\0'. For "abc", `b0` takes 'a' then 'c' and `b1`
        /// takes 'b'.
        /// </summary>
        private static int Hash(string s)
        {
            // Stable string hash, the same scheme the game uses for status-effect names
            int b0 = 5381, b1 = b0;
            for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
            {
                b0 = ((b0 << 5) + b0) ^ s[i];
                // Stops after the last character of an odd-length string so that `s[i + 1]` is
                // never read past the end.
                if (i == s.Length - 1 || s[i + 1] == '\0') break;
                b1 = ((b1 << 5) + b1) ^ s[i + 1];
            }
            // Overflow in this multiply and add wraps around under C#'s default unchecked context.
            return b0 + (b1 * 1566083941);
        }

        /// <summary>
        /// Passes exactly one argument, unlike add and remove, which go through `Args`. Any
        /// exception from `Invoke` is caught in `Apply`.
        /// </summary>
        private static StatusEffect Get(SEMan sm, string name)
            => _get.Invoke(sm, new object[] { _getByHash ? (object)Hash(name) : name }) as StatusEffect;

        // kind 0 = hands, 1 = back; level 0 removes the effect.
        public static void Apply(Player p, int kind, int level, float remaining, bool refresh)
        {
            // A null player returns before discovery, so the reflection lookup waits until there
            // is a real player.
            if (_failed || p == null) return;
            try
            {
                if (!_found) Discover();
                if (_failed) return;
                SEMan sm = p.GetSEMan();
                if (sm == null) return;
                // Any `kind` other than 0 is treated as the back debuff.
                string name = kind == 0 ? BlisterName : SoreName;
                StatusEffect se = Get(sm, name);
                // Any level at or below zero removes the effect. If no effect is present, nothing
                // happens.
                if (level <= 0)
                {
                    if (se != null) _remove.Invoke(sm, Args(_remove, _removeByHash ? (object)Hash(name) : name));
                    return;
                }
                if (se == null)
                {
                    // The object's name is set before adding so that the name-based lookup below
                    // can find it.
                    DsStatus fresh = ScriptableObject.CreateInstance<DsStatus>();
                    fresh.name = name;
                    fresh.m_icon = Icon(kind);
                    _add.Invoke(sm, Args(_add, fresh));
                    // Fetched again by name so the rest of the call works on whatever instance
                    // SEMan now holds. If none is found, this call stops and a later one tries
                    // again.
                    se = Get(sm, name);
                    if (se == null) return;
                    // A newly added effect always gets its text, icon and timer filled in,
                    // whatever the caller passed.
                    refresh = true;
                }
                // An effect under this name that is not a `DsStatus` still gets its text and timer
                // refreshed but no level.
                DsStatus ds = se as DsStatus;
                if (ds != null) ds.Level = level;
                // Without a refresh, the game keeps ticking the existing timer and the text stays
                // as it was.
                if (!refresh) return;
                // Strength times level as a percentage. With `DebuffStrength` 0.05 and level 3,
                // `pct` is 15, shown as "15%".
                float pct = Cfg.DebuffStrength.Value * level * 100f;
                // Level 1 gets no suffix, and level 3 reads "Sore back x3".
                se.m_name = (kind == 0 ? "Blistered hands" : "Sore back") + (level > 1 ? " x" + level : "");
                se.m_tooltip = kind == 0
                    ? "A missed key press blistered your hands: your GOOD timing window is "
                      + Mathf.RoundToInt(pct) + "% smaller."
                    : "A missed key release strained your back: your strokes are "
                      + Mathf.RoundToInt(pct) + "% weaker.";
                se.m_icon = Icon(kind);
                // Lasts at least one second, so a zero or negative `remaining` still shows the
                // icon briefly.
                se.m_ttl = Mathf.Max(1f, remaining);
                // Start the timer over from the fresh value where this game version has ResetTime.
                MethodInfo reset = typeof(StatusEffect).GetMethod("ResetTime", BindingFlags.Instance | BindingFlags.Public);
                // Looked up on every refresh. Where the method is absent, only `m_ttl` changes.
                if (reset != null) reset.Invoke(se, null);
            }
            catch (System.Exception e)
            {
                // Any exception in discovery, lookup or invoke turns icons off until the game
                // restarts, since the flag is static.
                _failed = true;
                DifferentStrokesPlugin.Log.LogWarning("DifferentStrokes: debuff icons disabled: " + e.Message);
            }
        }

        /// <summary>
        /// Gives other code the same cached sprites the status effects use.
        /// </summary>
        internal static Sprite IconFor(int kind) => Icon(kind);

        /// <summary>
        /// Kind 0 builds and caches the hand icon. Every other kind shares the back icon.
        /// </summary>
        private static Sprite Icon(int kind)
        {
            if (kind == 0)
            {
                if (_hand == null) _hand = MakeIcon(0);
                return _hand;
            }
            if (_back == null) _back = MakeIcon(1);
            return _back;
        }

        // per-pixel coverage helpers (soft rim at shape edges, so the 128px icons read at
        // buff-row size instead of as hard pixel steps)
        private static float Cap(float x, float y, float ax, float ay, float bx, float by, float r)
        {
            float dx = bx - ax, dy = by - ay;
            float t = Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy));
            float ox = ax + dx * t - x, oy = ay + dy * t - y;
            return Mathf.Clamp01((r - Mathf.Sqrt(ox * ox + oy * oy)) * 64f * 0.5f + 0.5f);
        }

        /// <summary>
        /// Turns a signed distance (negative inside) into coverage. The ramp is one pixel wide on
        /// the 128-pixel icon: d = −1/256 gives 1, 0 gives 0.5, and +1/256 gives 0.
        /// </summary>
        private static float Cv(float d) { return Mathf.Clamp01(0.5f - d * 128f); }

        /// <summary>
        /// Signed distance to a circle: negative inside, zero on the rim.
        /// </summary>
        private static float DCirc(float x, float y, float cx, float cy, float r)
        {
            float ox = x - cx, oy = y - cy; return Mathf.Sqrt(ox * ox + oy * oy) - r;
        }

        private static float DSeg(float x, float y, float ax, float ay, float bx, float by, float r)
        {
            float dx = bx - ax, dy = by - ay;
            // `t` is the clamped projection onto the segment, giving its nearest point.
            // Subtracting `r` turns the segment into a capsule of radius `r`.
            float t = Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy));
            float ox = ax + dx * t - x, oy = ay + dy * t - y;
            return Mathf.Sqrt(ox * ox + oy * oy) - r;
        }

        // cx,cy: centre; hx/hy: half extents; rad: corner radius (up to the short half-extent)
        private static float DBox(float x, float y, float cx, float cy, float hx, float hy, float rad)
        {
            // Rounded-box signed distance. `ox`/`oy` measure the outside part and the `Min(Max)`
            // term gives the inside part, which is negative.
            float ax = Mathf.Abs(x - cx) - hx + rad, ay = Mathf.Abs(y - cy) - hy + rad;
            float ox = Mathf.Max(ax, 0f), oy = Mathf.Max(ay, 0f);
            return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(ax, ay), 0f) - rad;
        }

        private static void Over(ref Color px, float cov, Color c)
        {
            // Source-over compositing with straight (non-premultiplied) alpha. Dividing by `o`
            // turns the blended colour back into straight alpha.
            float a = cov * c.a;
            // Skipping zero coverage also avoids dividing by a zero `o` when the pixel is still
            // fully transparent.
            if (a <= 0f) return;
            float o = a + px.a * (1f - a);
            px = new Color(
                (c.r * a + px.r * px.a * (1f - a)) / o, (c.g * a + px.g * px.a * (1f - a)) / o,
                (c.b * a + px.b * px.a * (1f - a)) / o, o);
        }

        private static void Solid(ref Color px, float d, Color fill, float ow)
        {
            // `ow` is the outline width in pixels. The edge is pushed out by `ow`/128 for a dark
            // ring, and the fill is drawn over it.
            Over(ref px, Cv(d - ow / 128f), new Color(0.05f, 0.035f, 0.025f));
            Over(ref px, Cv(d), fill);
        }

        /// <summary>
        /// `v` = 1 gives `top` and `v` = 0 gives `bot`.
        /// </summary>
        private static Color Shade(Color top, Color bot, float v) { return Color.Lerp(bot, top, v); }

        private static Sprite MakeIcon(int kind)
        {
            const int SIZE = 128;
            Texture2D tex = new Texture2D(SIZE, SIZE, TextureFormat.RGBA32, false);
            Color cream = new Color(1.00f, 0.88f, 0.70f);
            Color skinShD = new Color(0.78f, 0.56f, 0.38f);
            Color red = new Color(0.95f, 0.22f, 0.14f);
            Color redHot = new Color(1.00f, 0.55f, 0.35f);
            for (int yi = 0; yi < SIZE; yi++)
            {
                for (int xi = 0; xi < SIZE; xi++)
                {
                    // Samples at pixel centres in 0..1 coordinates. Texture row 0 is the bottom,
                    // so a larger `y` is higher in the icon.
                    float x = (xi + 0.5f) / SIZE, y = (yi + 0.5f) / SIZE;
                    Color px = new Color(0, 0, 0, 0);
                    // card: bevel frame with a dark panel
                    float card = DBox(x, y, 0.5f, 0.5f, 0.485f, 0.485f, 0.15f);
                    // The frame is built from nested insets of one rounded box: dark edge, gold
                    // bevel at 0.018, dark line at 0.040, panel at 0.052.
                    Over(ref px, Cv(card), new Color(0.04f, 0.03f, 0.02f));
                    Over(ref px, Cv(card + 0.018f), Shade(new Color(0.86f, 0.64f, 0.28f), new Color(0.44f, 0.30f, 0.12f), (yi + 0.5f) / SIZE));
                    Over(ref px, Cv(card + 0.040f), new Color(0.07f, 0.05f, 0.035f));
                    // The vignette is 1 at (0.30, 0.80) and falls to 0 at a distance of 0.8.
                    float vg = Mathf.Clamp01(1f - Mathf.Sqrt((x - 0.30f) * (x - 0.30f) + (y - 0.80f) * (y - 0.80f)) * 1.25f);
                    Over(ref px, Cv(card + 0.052f), Color.Lerp(new Color(0.15f, 0.10f, 0.07f), new Color(0.32f, 0.23f, 0.15f), vg));
                    float panel = Cv(card + 0.052f);
                    float inCard = Cv(card);
                    if (kind == 0) HandGlyph(ref px, x, y, cream, skinShD, red, redHot);
                    else BackGlyph(ref px, x, y, cream, skinShD, red, redHot);
                    // Clips everything, including the glyph's glow, to the card's rounded outline.
                    px.a *= inCard;
                    // highlight along the top of the panel edge
                    if (px.a > 0f)
                    {
                        // A thin band just inside the panel edge, only in the upper half (ramping
                        // to full at the top), lightens by at most 25%.
                        float ah = Mathf.Clamp01(1f - Mathf.Abs(card + 0.056f) * 128f * 0.5f) * Mathf.Clamp01((y - 0.5f) * 2f) * 0.25f;
                        px = Color.Lerp(px, Color.white, ah * panel);
                        px.a = Mathf.Max(px.a, 0f);
                    }
                    tex.SetPixel(xi, yi, px);
                }
            }
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            // Keeps the texture and sprite out of scene saving and automatic unloading, so the
            // cached sprites stay valid.
            tex.hideFlags = HideFlags.HideAndDontSave;
            Sprite sp = Sprite.Create(tex, new Rect(0, 0, SIZE, SIZE), new Vector2(0.5f, 0.5f), 100f);
            sp.hideFlags = HideFlags.HideAndDontSave;
            return sp;
        }

        private static void Wrap(ref Color px, float u, float v, float cov, float phase)
        {
            if (cov <= 0f) return;
            // Diagonal stripes, 15 per unit along direction (0.62, 0.78). `phase` shifts them so
            // neighbouring wraps do not line up.
            float w = Mathf.Repeat((u * 0.62f + v * 0.78f) * 15f + phase, 1f);
            Color b = Color.Lerp(new Color(0.97f, 0.93f, 0.82f), new Color(0.80f, 0.73f, 0.58f), Mathf.Clamp01(w * 1.25f - 0.15f));
            Over(ref px, cov, b);
            // Strongest at `w` = 0.03 and gone once `w` is more than about 0.038 away from it.
            float seam = Mathf.Clamp01(1f - Mathf.Abs(w - 0.03f) * 26f); // the wrap seam at w~0/1
            Over(ref px, cov * seam, new Color(0.38f, 0.30f, 0.20f, 0.85f));
        }

        /// <summary>
        /// Painted back to front, so later parts cover earlier ones: wrist, fingers, palm, wraps,
        /// thumb, blister, pain strokes.
        /// </summary>
        private static void HandGlyph(ref Color px, float u, float v, Color skinT, Color skinB, Color red, Color redHot)
        {
            // backlight glow behind the hand
            float glow = Mathf.Clamp01(1f - Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.42f) * (v - 0.42f)) * 2.2f);
            Over(ref px, 1f, new Color(red.r, red.g, red.b, 0.35f * glow * glow));
            // drawn back to front, each solid part carries its own thin dark outline
            // wrist
            float wrist = DSeg(u, v, 0.34f, 0.34f, 0.19f, 0.52f, 0.052f);
            Solid(ref px, wrist, Shade(skinT, skinB, Mathf.Clamp01((v - 0.28f) * 2.4f)), 2.4f);
            // four fingers, each with a highlight strip
            float[] fx = new[] { 0.335f, 0.445f, 0.555f, 0.665f }, fy = new[] { 0.700f, 0.770f, 0.750f, 0.670f };
            // Fingers run from y 0.46 up to their `fy` tips, which are longest in the middle.
            float[] finger = new float[4];
            for (int i = 0; i < 4; i++)
            {
                finger[i] = DSeg(u, v, fx[i], 0.46f, fx[i], fy[i], 0.046f);
                Solid(ref px, finger[i], Shade(skinT, skinB, Mathf.Clamp01((v - 0.40f) * 1.8f)), 2.4f);
                // The highlight strip is multiplied by finger coverage inset by 0.012, so it stays
                // inside the finger.
                Over(ref px, Cv(DSeg(u, v, fx[i] - 0.016f, 0.55f, fx[i] - 0.016f, fy[i] - 0.020f, 0.008f))
                             * Cv(finger[i] + 0.012f), new Color(1f, 1f, 0.95f, 0.40f)); // top highlight on each
            }
            // palm
            float palm = DBox(u, v, 0.50f, 0.340f, 0.205f, 0.175f, 0.090f);
            Solid(ref px, palm, Shade(skinT, skinB, Mathf.Clamp01((v - 0.17f) * 3.0f)), 2.6f);
            // wrapped band below the palm
            float crease = DBox(u, v, 0.50f, 0.160f, 0.170f, 0.100f, 0.030f);
            // The dark outline reaches 0.02 beyond the band before the wrap is painted on top.
            Over(ref px, Cv(crease - 0.02f), new Color(0.05f, 0.035f, 0.025f));
            Wrap(ref px, u, v, Cv(crease), 0f);
            // wrapping over the back of the hand
            float dorsum = DBox(u, v, 0.50f, 0.360f, 0.200f, 0.140f, 0.075f);
            // The dorsum outline is limited to the palm plus a 0.02 margin.
            Over(ref px, Cv(dorsum - 0.02f) * Cv(palm + 0.02f), new Color(0.05f, 0.035f, 0.025f));
            Wrap(ref px, u, v, Cv(dorsum), 0.35f);
            // wrapping on the two middle fingers
            for (int s = 1; s <= 2; s++)
            {
                // Only fingers 1 and 2 (the middle pair) are wrapped, each with its own stripe
                // phase.
                float seam = DSeg(u, v, fx[s], 0.50f, fx[s], 0.630f, 0.050f);
                Over(ref px, Cv(seam - 0.018f), new Color(0.05f, 0.035f, 0.025f));
                Wrap(ref px, u, v, Cv(seam), 0.6f + 0.2f * s);
            }
            // thumb
            float thumb = DSeg(u, v, 0.66f, 0.22f, 0.80f, 0.12f, 0.024f);
            Solid(ref px, thumb, new Color(0.95f, 0.90f, 0.78f), 2.2f);
            // thumbnail
            Over(ref px, Cv(DSeg(u, v, 0.700f, 0.195f, 0.78f, 0.14f, 0.006f)), new Color(0.55f, 0.45f, 0.30f, 0.7f));
            // red blister on the back of the hand
            float blister = DCirc(u, v, 0.58f, 0.40f, 0.062f);
            // The halo and the blister are both limited to the dorsum area.
            Over(ref px, Cv(blister - 0.03f) * Cv(dorsum + 0.01f), new Color(red.r, red.g, red.b, 0.35f));
            Over(ref px, Cv(blister) * Cv(dorsum + 0.01f), new Color(0.78f, 0.1f, 0.08f, 0.95f));
            Over(ref px, Cv(DCirc(u, v, 0.565f, 0.415f, 0.016f)), new Color(1f, 0.55f, 0.45f, 0.8f)); // glint
            // hot pain strokes beside the hand
            float[] pain = new[] { 0.80f, 0.60f, 0.88f, 0.66f, 0.82f, 0.46f, 0.92f, 0.46f, 0.78f, 0.74f, 0.84f, 0.84f };
            // Each group of four numbers is one stroke (ax, ay, bx, by): 12 values make three
            // strokes, and any incomplete trailing group is skipped.
            for (int b = 0; b + 3 < pain.Length; b += 4)
            {
                float d = DSeg(u, v, pain[b], pain[b + 1], pain[b + 2], pain[b + 3], 0.012f);
                Over(ref px, Cv(d - 0.012f), new Color(0.05f, 0.03f, 0.02f, 0.9f));
                Over(ref px, Cv(d), redHot);
            }
        }

        // x position of the spine at height v: a gentle sideways wave.
        private static float SpineX(float v) { return 0.47f + 0.055f * Mathf.Sin((v - 0.15f) * 7.2f); }

        private static void BackGlyph(ref Color px, float u, float v, Color skinT, Color skinB, Color red, Color redHot)
        {
            // A slightly tighter, stronger glow than the hand's.
            float glow = Mathf.Clamp01(1f - Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.42f) * (v - 0.42f)) * 2.0f);
            Over(ref px, 1f, new Color(red.r, red.g, red.b, 0.45f * glow * glow));
            Color bone = new Color(1.00f, 0.97f, 0.80f), boneD = new Color(0.86f, 0.78f, 0.55f);
            Color rib = new Color(0.98f, 0.93f, 0.80f), ribD = new Color(0.66f, 0.57f, 0.42f);
            const float vty = 0.80f, vby = 0.20f;                     // the vertebrae run y 0.8 to 0.2
            // The spine line runs from y 0.86 down to 0.20, following the wave of `SpineX`.
            Solid(ref px, DSeg(u, v, SpineX(0.86f), 0.86f, SpineX(vby), vby, 0.020f), bone, 2.0f);
            // three short bones fanning up from the top of the spine
            for (int i = -1; i <= 1; i++)
            {
                // Three bones spaced 0.05 apart, from the top of the spine up to y 0.93.
                float dx = SpineX(0.86f), cx = dx + i * 0.050f;
                float wd = DSeg(u, v, dx, 0.86f, cx, 0.93f, 0.011f);
                Solid(ref px, wd, bone, 1.6f);
            }
            // thin bones fanning down from the bottom of the spine
            for (int i = -2; i <= 2; i++)
            {
                float dx = SpineX(vby), cx = dx + i * 0.045f;
                // The outer bones end lower: ±1 ends at 0.10 and ±2 at 0.115.
                float d = DSeg(u, v, dx, vby, cx, 0.085f + 0.015f * Mathf.Abs(i), 0.008f);
                Solid(ref px, d, boneD, 1.4f);
            }
            for (int b = 0; b < 9; b++)
            {
                // `t` runs 0..1 over nine vertebrae from y 0.80 down to 0.20, which widen from
                // half-width 0.062 to 0.098.
                float t = b / 8f;
                float by = Mathf.Lerp(vty, vby, t);
                float cx = SpineX(by);
                float hw = Mathf.Lerp(0.062f, 0.098f, t);
                float hh = Mathf.Lerp(0.026f, 0.031f, t);
                // The middle three vertebrae (indices 3 to 5) are drawn red with a soft halo.
                bool hot = (b >= 3 && b <= 5);
                Color pt = hot ? new Color(1f, 0.62f, 0.50f) : rib;
                Color pb = hot ? new Color(0.82f, 0.22f, 0.16f) : ribD;
                if (hot) Over(ref px, Cv(DBox(u, v, cx, by, hw + 0.030f, hh + 0.030f, 0.030f)), new Color(red.r, red.g, red.b, 0.30f));
                Solid(ref px, DSeg(u, v, cx - hw, by, cx - hw - 0.050f, by + 0.006f, 0.014f), Shade(pt, pb, 0.7f), 1.8f);
                Solid(ref px, DSeg(u, v, cx + hw, by, cx + hw + 0.050f, by + 0.006f, 0.014f), Shade(pt, pb, 0.7f), 1.8f);
                float panel = DBox(u, v, cx, by, hw, hh, 0.024f);
                // The shading is 0 at the box's bottom edge and 1 at its top edge.
                Solid(ref px, panel, Shade(pt, pb, Mathf.Clamp01(0.5f + (v - by) / (hh * 2f))), 2.2f);
                Over(ref px, Cv(DSeg(u, v, cx - 0.018f, by, cx + 0.018f, by, 0.010f)) * Cv(panel + 0.004f), new Color(0.32f, 0.24f, 0.14f, 0.85f));
            }
            // yellow pain bolt beside the spine
            float[] bolt = new[] { 0.80f, 0.74f, 0.71f, 0.60f, 0.71f, 0.60f, 0.82f, 0.56f, 0.82f, 0.56f, 0.70f, 0.40f };
            // Same four-values-per-segment layout as the hand's strokes. The shared endpoints join
            // the three segments into one zigzag.
            for (int k = 0; k + 3 < bolt.Length; k += 4)
            {
                float d = DSeg(u, v, bolt[k], bolt[k + 1], bolt[k + 2], bolt[k + 3], 0.016f);
                Over(ref px, Cv(d - 0.014f), new Color(0.05f, 0.03f, 0.02f, 0.9f));
                Over(ref px, Cv(d), new Color(1f, 0.90f, 0.40f));
            }
        }
    }
}
