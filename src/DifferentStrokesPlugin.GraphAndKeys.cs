/*
 * Draws the plugin's IMGUI overlays: a pair of scrolling plots over the last 12 seconds with beat
 * bands on the ship's stroke clock, a seat guide shown for a short time after sitting, and a
 * key-hint card. UpdateHints sets _hintA each frame, and DrawKeys uses it both to decide whether
 * to draw and as the card's opacity. The card is sized in passes so that it fits below the
 * minimap, the status icons and the graph area. Helpers measure text at the configured text size
 * and draw dashed lines. Any helper that changes a shared style's font size restores it
 * afterwards.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DifferentStrokes
{
	public partial class DifferentStrokesPlugin : BaseUnityPlugin
	{
        /// <summary>
        /// Draws two plots side by side that share one time axis from now minus 12 s to now. The
        /// left plot covers ±aMax of each entry's a, and the right plot covers lo..hi of its v. The
        /// chosen ranges are stored in _gAmax, _gLo and _gHi.
        /// </summary>
        private void DrawGraph(float s)
        {
            // With fewer than four entries nothing is drawn. DrawKeys uses the same threshold, so
            // the hint card only makes room for the graph when the graph is actually shown.
            if (_g.Count < 4)
            {
                return;
            }
            _tiny.fontSize = _tinyR.fontSize = Mathf.RoundToInt(26f * s);
            double now = Compat.NetTime();
            const double span = 12;
            double t0 = now - span;
            float stroke = (float)Per;
            float drv = Drv;
            // Beat bands sit on the ship's stroke clock, which starts at its Anchor.
            CrewShip cs = _rowShip != null ? _rowShip : _aboardShip;
            double anchor = cs != null ? cs.Anchor : 0.0;
            // vMin and vMax start at opposite extremes so that any entry in the window replaces
            // them. aMax starts at 1 so the left scale never shrinks below ±1.
            float vMin = 1e9f,
                vMax = -1e9f,
                aMax = 1f;
            for (int i = 0; i < _g.Count; i++)
            {
                if (_g[i].t < t0)
                {
                    continue;
                }
                vMin = Mathf.Min(vMin, _g[i].v);
                vMax = Mathf.Max(vMax, _g[i].v);
                aMax = Mathf.Max(aMax, Mathf.Abs(_g[i].a));
            }
            // If no entry falls inside the window, the extremes are never replaced, vMax stays
            // below vMin, and nothing is drawn.
            if (vMax < vMin)
            {
                return;
            }

            // lo always includes zero, and hi keeps at least 2 units of span plus a 0.3 margin.
            // For example, v from 3 to 5 gives lo 0 and hi 5.3, while v from 0.5 to 0.8 gives lo 0
            // and hi 2.
            float lo = Mathf.Min(0f, vMin - 0.3f);
            float hi = Mathf.Max(vMax + 0.3f, lo + 2f);
            // Adds 15% headroom and rounds up to a whole number, so a largest |a| of 3.2 gives a
            // scale of ±4.
            aMax = Mathf.Ceil(aMax * 1.15f);
            _gAmax = aMax;
            _gLo = lo;
            _gHi = hi;

            // The card width is two outer gaps, two label columns, two plots and the middle gap.
            // At s=1 that is 14+52+270+12+52+270+14 = 684 px, centred on the screen.
            float pw = 270f * s;
            float ph = 78f * s;
            float lab = 52f * s;
            float lgap = 14f * s;
            float gap = 12f * s;
            float cardW = lgap + lab + pw + gap + lab + pw + lgap;
            float guideX = Screen.width * 0.5f - cardW * 0.5f;
            float guideY = 8f * s;
            Ui.PanelBox(new Rect(guideX, guideY, cardW, 128f * s), s);

            Rect tor = new Rect(guideX + lgap + lab, guideY + 40f * s, pw, ph);
            Rect vor = new Rect(tor.xMax + gap + lab, tor.y, pw, ph);
            Text(new Rect(tor.x - lab, guideY + 6f * s, pw + lab, 32f * s), _tGA, Ui.Gold, _tiny);
            Text(new Rect(vor.x - lab, guideY + 6f * s, pw + lab, 32f * s), _tGV, Ui.Gold, _tiny);
            Rect[] cards = { tor, vor };
            for (int c = 0; c < 2; c++)
            {
                Rect r = cards[c];
                Ui.Fill(r, new Color(0.12f, 0.09f, 0.06f, 0.9f));
                // Beat indices cover the whole window plus one extra beat on each side, so bands
                // that are partly cut off still appear. With anchor 0, stroke 2 and now 100, t0 is
                // 88, which gives j from 43 to 51.
                long j0 = (long)Math.Floor((t0 - anchor) / stroke) - 1;
                long j1 = (long)Math.Ceiling((now - anchor) / stroke) + 1;
                for (long j = j0; j <= j1; j++)
                {
                    // Beat j falls at anchor + j·stroke. Its x position maps the 12-second span
                    // linearly onto pw pixels.
                    double tj = anchor + j * (double)stroke;
                    float x = r.x + (float)((tj - t0) / span) * pw;
                    // Each band is centred on its beat and is 0.28 of a stroke wide, 0.14 on each
                    // side. It is clipped to the plot, and skipped when clipping leaves no width.
                    float cx = x - 0.14f * stroke / (float)span * pw;
                    float cw = 0.28f * stroke / (float)span * pw;
                    float b0 = Mathf.Max(cx, r.x),
                        b1 = Mathf.Min(cx + cw, r.xMax);
                    if (b1 > b0)
                    {
                        Ui.Fill(new Rect(b0, r.y, b1 - b0, r.height), new Color(0.95f, 0.45f, 0.45f, 0.22f));
                    }
                    // A second dashed line is placed Drv of a stroke after each beat. Each dashed
                    // line is drawn only when its x lies inside the plot.
                    float next = r.x + (float)((tj + drv * stroke - t0) / span) * pw;
                    if (x >= r.x && x <= r.xMax)
                    {
                        VDash(x, r.y, r.height, new Color(0.85f, 0.85f, 0.85f, 0.6f), s);
                    }
                    if (next >= r.x && next <= r.xMax)
                    {
                        VDash(next, r.y, r.height, new Color(1f, 0.88f, 0.45f, 0.7f), s);
                    }
                }
                Ui.Frame(r, Ui.Edge, Mathf.Max(1.5f, 2f * s));
            }
            // The left plot's range is symmetric, so zero sits at its vertical centre. On the
            // right plot, zero maps to the bottom whenever lo is 0.
            float yTor = tor.center.y;
            float yVor = Mathf.Lerp(vor.yMax, vor.y, Mathf.InverseLerp(lo, hi, 0f));
            GraphGrid(tor, -aMax, aMax, lab, s);
            GraphGrid(vor, lo, hi, lab, s);
            // Threshold lines are drawn only when _th1 is positive. Any threshold outside lo..hi
            // is skipped. The rest are drawn as 6-unit dashes every 10 units, scaled by s.
            if (_th1 > 0f)
            {
                float[] ths = { _th1, _th2, _th3 };
                Color[] cols = { Ui.Gold, new Color(1f, 0.62f, 0.3f), new Color(1f, 0.38f, 0.32f) };
                float dash = Mathf.Max(1.5f, 1.8f * s);
                for (int i = 0; i < 3; i++)
                {
                    if (ths[i] < lo || ths[i] > hi)
                    {
                        continue;
                    }
                    float ty = Mathf.Lerp(vor.yMax, vor.y, Mathf.InverseLerp(lo, hi, ths[i]));
                    for (float px = 0; px < pw; px += 10f * s)
                    {
                        Ui.Fill(new Rect(vor.x + px, ty - dash * 0.5f, 6f * s, dash),
                            new Color(cols[i].r, cols[i].g, cols[i].b, 0.9f));
                    }
                }
            }
            float lw = Mathf.Max(2f, 2.5f * s);
            Color cHi = new Color(1f, 0.52f, 0.42f),
                cLo = new Color(0.55f, 0.78f, 1f);
            float px0 = 0f,
                pya = 0f,
                pvy = 0f;
            bool have = false;
            // Joins consecutive in-window entries with filled rectangles. Each rectangle runs from
            // the previous x to the current x (at least 1 px wide, plus 1 to close seams) and
            // spans both y values plus half the line width. The right plot reuses the same x
            // values, shifted by vor.x - tor.x.
            for (int k = 0; k < _g.Count; k++)
            {
                if (_g[k].t < t0)
                {
                    continue;
                }
                float cx = tor.x + (float)((_g[k].t - t0) / span) * pw;
                float aya = Mathf.Lerp(tor.yMax, tor.y, Mathf.InverseLerp(-aMax, aMax, _g[k].a));
                float cvy = Mathf.Lerp(vor.yMax, vor.y, Mathf.InverseLerp(lo, hi, _g[k].v));
                if (have)
                {
                    float w = Mathf.Max(cx - px0, 1f) + 1f;
                    float a0 = Mathf.Min(pya, aya) - lw * 0.5f,
                        a1 = Mathf.Max(pya, aya) + lw * 0.5f;
                    float v0 = Mathf.Min(pvy, cvy) - lw * 0.5f,
                        v1 = Mathf.Max(pvy, cvy) + lw * 0.5f;
                    // Soft tint filling toward the zero line
                    if (Cfg.HudQuality.Value >= 1)
                    {
                        // The tint runs from the zero line to the current value on each plot. It
                        // is drawn only when HudQuality is 1 or higher.
                        Ui.Fill(new Rect(px0, Mathf.Min(aya, yTor), w, Mathf.Abs(aya - yTor)),
                            new Color(cHi.r, cHi.g, cHi.b, 0.16f));
                        Ui.Fill(new Rect(px0 + (vor.x - tor.x), Mathf.Min(cvy, yVor), w, Mathf.Abs(cvy - yVor)),
                            new Color(cLo.r, cLo.g, cLo.b, 0.16f));
                    }
                    Ui.Fill(new Rect(px0, a0, w, a1 - a0), cHi);
                    Ui.Fill(new Rect(px0 + (vor.x - tor.x), v0, w, v1 - v0), cLo);
                }
                px0 = cx;
                pya = aya;
                pvy = cvy;
                have = true;
            }
            // Marks the newest in-window entry on both plots with a light square over a slightly
            // larger dark square.
            if (have)
            {
                float dd = Mathf.Max(5f, 6f * s);
                Ui.Fill(new Rect(px0 - dd * 0.5f - 1, pya - dd * 0.5f - 1, dd + 2, dd + 2),
                    new Color(0f, 0f, 0f, 0.55f));
                Ui.Fill(new Rect(px0 - dd * 0.5f, pya - dd * 0.5f, dd, dd), new Color(1f, 0.85f, 0.78f));
                Ui.Fill(new Rect(px0 + (vor.x - tor.x) - dd * 0.5f - 1, pvy - dd * 0.5f - 1, dd + 2, dd + 2),
                    new Color(0f, 0f, 0f, 0.55f));
                Ui.Fill(new Rect(px0 + (vor.x - tor.x) - dd * 0.5f, pvy - dd * 0.5f, dd, dd),
                    new Color(0.85f, 0.93f, 1f));
            }
        }

        // Dense gridlines: every step, heavier on evens.
        private void GraphGrid(Rect r, float lo, float hi, float lab, float s)
        {
            float range = Mathf.Max(0.01f, hi - lo);
            float step = Mathf.Max(1f, Mathf.Ceil(range / 8f));
            // The tiny tolerance keeps a gridline whose value sits exactly on lo or hi after float
            // rounding.
            int j0 = Mathf.CeilToInt(lo / step - 0.0001f),
                j1 = Mathf.FloorToInt(hi / step + 0.0001f);
            float dash = Mathf.Max(1.2f, 1.4f * s),
                lh = 26f * s;
            for (int j = j0; j <= j1; j++)
            {
                float v = j * step;
                float y = Mathf.Lerp(r.yMax, r.y, Mathf.InverseLerp(lo, hi, v));
                bool zero = (j == 0),
                    even = (Mathf.Abs(j) % 2 == 0);
                Color gc = zero ? new Color(1f, 0.97f, 0.85f, 0.7f)
                    : new Color(1f, 1f, 1f, even ? 0.2f : 0.16f);
                // The zero line is thicker; the other lines keep the plain thickness.
                float th = zero ? Mathf.Max(1.5f, 1.8f * s) : dash;
                // Even indices, zero included, are drawn as solid lines. Odd ones are drawn as
                // 7-on, 6-off dashes, with the last dash clipped to the plot.
                if (even)
                {
                    Ui.Fill(new Rect(r.x, y - th * 0.5f, r.width, th), gc);
                }
                else
                {
                    float dw = 7f * s,
                        gw = 6f * s;
                    for (float x = r.x; x < r.xMax; x += dw + gw)
                    {
                        Ui.Fill(new Rect(x, y - th * 0.5f, Mathf.Min(dw, r.xMax - x), th), gc);
                    }
                }
                float band = Mathf.Clamp01(Mathf.Min(y - r.y, r.yMax - y) / lh);
                if (band <= 0.03f)
                {
                    continue;
                }
                Color lc = zero ? Ui.Gold : Ui.Parchment;
                lc.a = band;
                Text(new Rect(r.x - lab, y - 10f * s, lab - 6f * s, 20f * s), v.ToString("0"), lc, _tinyR);
            }
        }

        /// <summary>
        /// Shows which side the player's oar is on, which way they face, and what each key does
        /// from this seat. It is visible for GuideSeconds after _sitAt.
        /// </summary>
        private void DrawSitGuide(float s)
        {
            float age = Time.time - _sitAt;
            Player pl = Player.m_localPlayer;
            // Fall back to the boarded ship before rowing starts.
            CrewShip ship = _rowShip != null ? _rowShip : _aboardShip;
            if (age < 0f || age > GuideSeconds || pl == null || ship == null)
            {
                return;
            }
            // Carve is initialised here, before any of the Carve line or dot calls below.
            Carve.Init();
            // Fades in over the first 0.25 s and out over the last 0.6 s, using the product of two
            // clamped ramps. At age 0.1 the fade-in factor is 0.4.
            float a = Mathf.Clamp01(age / 0.25f) * Mathf.Clamp01((GuideSeconds - age) / 0.6f);
            // Facing counts as toward the bow unless the player's forward is more than about
            // 101.5° from the ship's forward, which is where the dot product drops below -0.2.
            bool faceBow = Vector3.Dot(pl.transform.forward, ship.transform.forward) >= -0.2f;
            // Uses the active side while rowing and DefaultSide otherwise. A positive value means
            // the right side.
            bool right = (_rowing ? _side : DefaultSide(pl, ship)) > 0f;
            float pw = 700f * s,
                ph = 232f * s;
            Rect r = new Rect(Screen.width * 0.5f - pw * 0.5f, Screen.height * 0.13f, pw, ph);
            Ui.PanelBox(r, s, Cfg.BoxOpacity.Value, a);
            Color gold = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, a);
            Color par = new Color(Ui.Parchment.r, Ui.Parchment.g, Ui.Parchment.b, a);
            _small.fontSize = Mathf.RoundToInt(26f * s);
            Text(new Rect(r.x, r.y + 8f * s, pw, 32f * s),
                "YOUR SEAT:  OAR ON THE " + (right ? "RIGHT" : "LEFT") + "   -   FACING THE " + (faceBow ? "BOW" : "STERN"),
                gold, _small);
            // A top-down hull with a small block at its right end, so the bow is always drawn on
            // the right.
            Vector2 c = new Vector2(r.x + 128f * s, r.y + 112f * s);
            float ow = 170f * s,
                oh = 46f * s;
            Rect op = new Rect(c.x - ow * 0.5f, c.y - oh * 0.5f, ow, oh);
            Ui.Fill(op, new Color(0.3f, 0.2f, 0.11f, 0.95f * a));
            Ui.Frame(op, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, a), Mathf.Max(1.5f, 2f * s));
            Ui.Fill(new Rect(op.xMax, c.y - 7f * s, 12f * s, 14f * s), new Color(0.85f, 0.75f, 0.45f, 0.9f * a));

            // Bow and stern labels
            _tinyC.fontSize = Mathf.RoundToInt(22f * s);
            Text(new Rect(op.xMax - 36f * s, op.y - 26f * s, 80f * s, 20f * s), "BOW", par, _tinyC);
            Text(new Rect(op.x - 24f * s, op.y - 26f * s, 80f * s, 20f * s), "STERN", par, _tinyC);
            // With the bow on the right, the oar shaft is drawn below the hull when facing the bow
            // on the right side or facing the stern on the left side. Otherwise it is drawn above.
            bool shaftDown = faceBow == right;
            float rootY = shaftDown ? op.yMax : op.y;
            float nutY = c.y + (shaftDown ? 1f : -1f) * oh * 0.28f;
            float sgn = shaftDown ? 1f : -1f;
            Vector2 root = new Vector2(c.x, nutY);
            Carve.Line(root, new Vector2(root.x, rootY + sgn * 34f * s), 3f * s,
                new Color(0.85f, 0.65f, 0.35f, a));
            Carve.Hard(new Vector2(root.x, rootY + sgn * 34f * s), 5f * s,
                new Color(0.85f, 0.65f, 0.35f, a));
            Carve.Hard(root, 8f * s, new Color(1f, 0.93f, 0.7f, a));
            // The arrow from the seat points right (toward the bow) when facing the bow and left
            // otherwise. Its two head strokes angle back from the tip.
            float sg = faceBow ? 1f : -1f;
            Vector2 tip = root + new Vector2(sg * 30f * s, 0f);
            Carve.Line(root, tip, 3f * s, new Color(1f, 0.93f, 0.7f, a));
            Carve.Line(tip, tip + new Vector2(-sg * 8f * s, -7f * s), 3f * s,
                new Color(1f, 0.93f, 0.7f, a));
            Carve.Line(tip, tip + new Vector2(-sg * 8f * s, 7f * s), 3f * s,
                new Color(1f, 0.93f, 0.7f, a));

            _tinyC.fontSize = Mathf.RoundToInt(22f * s);
            Text(new Rect(c.x - 90f * s, op.yMax + 40f * s, 180f * s, 22f * s),
                "you face " + (faceBow ? "ahead" : "astern"), par, _tinyC);

            // Real pull directions for THIS seat.
            Color cG = new Color(0.42f, 0.95f, 0.45f),
                cR = new Color(1f, 0.36f, 0.32f);
            // Keys 0 and 1 always go with the first two lines. Keys 2 and 3 swap with the oar
            // side, so the green turn line shows key 3 on the right side and key 2 on the left
            // side.
            int iG = right ? 3 : 2,
                iR = right ? 2 : 3;
            int[] keys = { 0, 1, iR, iG };
            Color[] cols = { cG, cR, cG, cR };
            string[] t = {
                faceBow ? "Row the boat AHEAD" : "Row the boat ASTERN",
                faceBow ? "Back-paddle: astern" : "Back-paddle: ahead",
                "Pull and turn away from your oar side",
                "Back-stroke and turn toward your oar side"
            };

            _left.fontSize = Mathf.RoundToInt(24f * s);
            for (int i = 0; i < 4; i++)
            {
                Vector2 cell = new Vector2(r.x + 292f * s, r.y + 72f * s + i * 34f * s);
                Color cc = new Color(cols[i].r, cols[i].g, cols[i].b, a);
                EmberHud.GuideKey(cell, keys[i], cc, s*1.3f);
                // The label colour is the key's colour blended halfway toward white.
                Text(new Rect(cell.x + 24f * s, cell.y - 14f * s, 380f * s, 28f * s), t[i],
                    new Color(cc.r * 0.5f + 0.5f, cc.g * 0.5f + 0.5f, cc.b * 0.5f + 0.5f, a), _left);
            }

            _tinyC.fontSize = Mathf.RoundToInt(23f * s);
            Text(new Rect(r.x, r.yMax - 32f * s, pw, 24f * s),
                "HOLD a key as the ember reaches its CATCH, RELEASE at the FINISH", par, _tinyC);
        }

        private void UpdateHints(bool seated)
        {
            // Being unseated or rowing resets the idle timer and hides the hints at once.
            if (!seated || _rowing)
            {
                _idleSince = Time.time;
                _hintA = 0f;
                return;
            }
            // A negative _idleSince means the idle timer has not started, so it starts now.
            if (_idleSince < 0f)
            {
                _idleSince = Time.time;
            }
            // Hints are wanted after 10 s idle in the seat, or while they are pinned. They fade in
            // over 0.6 s using unscaled frame time.
            bool wantHints = Time.time - _idleSince > 10f || _keysPinned;
            _hintA = wantHints
                ? Mathf.MoveTowards(_hintA, 1f, Time.unscaledDeltaTime / 0.6f)
                : 0f; // hidden at once when the pin releases
        }

        // Bottom of the status effect icons, read from the HUD's status list.
        private float StatusIconsBottom()
        {
            // The result is cached for 0.25 s of unscaled time between walks of the HUD hierarchy.
            if (Time.unscaledTime < _seAt)
            {
                return _seBottom;
            }
            _seAt = Time.unscaledTime + 0.25f;
            float bottom = 0f;
            try
            {
                // The private HUD field is read once through Traverse and kept. If Hud.instance is
                // missing it stays null and is retried on the next refresh.
                if (_seRoot == null && Hud.instance != null)
                {
                    _seRoot = Traverse.Create(Hud.instance).Field("m_statusEffectListRoot")
                        .GetValue<RectTransform>();
                }
                if (_seRoot != null)
                {
                    Vector3[] corners = new Vector3[4];
                    Canvas cv = _seRoot.GetComponentInParent<Canvas>();
                    // WorldToScreenPoint takes a null camera for overlay canvases and the canvas's
                    // camera for other render modes.
                    Camera cam = (cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay)
                        ? cv.worldCamera
                        : null;
                    for (int i = 0; i < _seRoot.childCount; i++)
                    {
                        RectTransform rt = _seRoot.GetChild(i) as RectTransform;
                        if (rt == null || !rt.gameObject.activeInHierarchy)
                        {
                            continue;
                        }
                        // corners[0] is the bottom-left corner. Subtracting its screen y from
                        // Screen.height turns it into a top-down GUI coordinate. Only on-screen
                        // values count, and the lowest one is kept.
                        rt.GetWorldCorners(corners);
                        float low = Screen.height -
                                    RectTransformUtility.WorldToScreenPoint(cam, corners[0]).y;
                        if (low > bottom && low < Screen.height)
                        {
                            bottom = low;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // When an exception occurs, the largest bottom found before it (or 0) is cached just
            // like a normal result.
            _seBottom = bottom;
            return bottom;
        }

        // Text width at the configured text size.
        private static float TextW(GUIStyle st, int baseSize, string t)
        {
            // The size is baseSize times UiTextSize, never below 13. For example, 21 at a
            // UiTextSize of 1.2 gives 25. The style's own size is restored after measuring.
            int save = st.fontSize;
            st.fontSize = Mathf.Max(13, Mathf.RoundToInt(baseSize * Cfg.UiTextSize.Value));
            float w = TextWidth(st, t);
            st.fontSize = save;
            return w;
        }

        private void DrawKeys(float s)
        {
            // Gated by _hintA from UpdateHints, and never drawn while rowing.
            if (_hintA <= 0.01f || _rowing)
            {
                return;
            }
            // Own styles for the hint card so the shared ones keep their settings
            if (_hKey == null)
            {
                // The three styles are copied from _left once, so their bold, alignment and size
                // changes leave _left untouched. Their fonts are reassigned every frame so they
                // follow _left's font.
                _hKey = new GUIStyle(_left);
                _hKey.fontStyle = FontStyle.Bold;
                _hKey.alignment = TextAnchor.MiddleLeft;
                _hKey.wordWrap = false;
                _hAct = new GUIStyle(_left);
                _hAct.wordWrap = false;
                _hHead = new GUIStyle(_left);
                _hHead.fontStyle = FontStyle.Bold;
                _hHead.wordWrap = false;
            }
	GUIStyle hKey = _hKey,
                hAct = _hAct,
                hHead = _hHead;
            hAct.font = hHead.font = _left.font;
            hKey.font = _left.font;
            // Drum rows are added only when Compat.IsPilot returns true for the local player and
            // the boarded ship.
            bool pilotHelp = Compat.IsPilot(Player.m_localPlayer,
                _aboardShip != null ? _aboardShip.ShipRef : null);
            // The row list is rebuilt every frame. Its first row is the header.
            _rows.Clear();
            _rows.Add(new HintRow { Head = true, Key = "?", Act = "How to play" });
            AddHint(KeyLabel(Cfg.KeyFwd.Value) + " / " + KeyLabel(Cfg.KeyBack.Value),
                "Hold at the catch, release at the finish");
            AddHint(KeyLabel(Cfg.KeyLeft.Value) + " / " + KeyLabel(Cfg.KeyRight.Value),
                "Turn: toward your oar slows, away speeds up");
            // Adds " / Ins" to the label when the swap key is Keypad0.
            AddHint(KeyLabel(Cfg.SwapKey.Value) + (Cfg.SwapKey.Value.MainKey == KeyCode.Keypad0 ? " / Ins" : ""),
                "Swap your oar side");
            if (pilotHelp)
            {
                AddHint(KeyLabel(Cfg.DrumKey.Value), "Drum (at the helm)");
                AddHint(KeyLabel(Cfg.DrumModeKey.Value), "Freestyle drumming on / off");
                AddHint(
                    KeyLabel(Cfg.DrumEdgeKey.Value) + " " + KeyLabel(Cfg.DrumOuterKey.Value) + " " +
                    KeyLabel(Cfg.DrumMiddleKey.Value),
                    "Freestyle: edge, outer, middle");
            }
            AddHint(KeyLabel(Cfg.GraphKey.Value), "Speed graph");
            AddHint(KeyLabel(Cfg.UiKey.Value), "Minimal UI");
            AddHint(KeyLabel(Cfg.HelpKey.Value), _keysPinned ? "Unpin these hints" : "Pin these hints");
            float scale = 1f,
                pad = 12f * s,
                gap = 16f * s,
                kw = 0f,
                cw = 0f,
                pillH = 0f,
                hx = 0f,
                hy = 0f,
                hw = 0f;
	
		 float cap = Screen.width * 0.34f;
			
			// Up to four passes: measure at the current scale, then place the card below the
			// minimap, the status icons and 18% of the screen height. If it is wider than 34% of
			// the screen or taller than the space below hy, shrink it, at most three times, so the
			// last pass measures the final scale.
			for (int pass = 0; pass < 4; pass++)
			{
				kw = 0f;
				cw = 0f;
				// pillH starts at the top and bottom padding. Each row then adds 1.3 times its
				// effective font size (at least 13), plus 6 px after the header.
				pillH = pad * 2f;
				for (int i = 0; i < _rows.Count; i++)
				{
					HintRow row = _rows[i];
					int size = row.Head ? Mathf.RoundToInt(36f * s * scale) : Mathf.RoundToInt(21f * s * scale);
					float kwR = TextW(row.Head ? hHead : hKey, size, row.Key),
						cwR = TextW(row.Head ? hHead : hAct, size, row.Act);
					kw = Mathf.Max(kw, kwR);
					cw = Mathf.Max(cw, cwR);
					pillH += Mathf.Max(13f, size * Cfg.UiTextSize.Value) * 1.3f + (row.Head ? 6f * s : 0f);
				}
				
				hw = pad * 2f + kw + gap + cw;
				hx = Screen.width - hw - 16f * s;
				// The card's top is the lowest of the three limits.
				hy = Mathf.Max(new float[]
				{
					MinimapRect(s).yMax + 8f * s,
					StatusIconsBottom() + 8f * s,
					Screen.height * 0.18f
				});
				
                float cxG = Screen.width * 0.5f;
                float gsG = Ui.ScaleOf(Cfg.GraphScale), cardSG = Ui.ScaleOf(Cfg.SpeedCardScale);
                bool graphG = Cfg.ShowGraph.Value && !Cfg.MinimalUi.Value && _g.Count >= 4;
                // If the card's left edge reaches into the graph's horizontal extent right of
                // centre, the card moves below 112·GraphScale. The next check moves it below the
                // area scaled by SpeedCardScale, which sits lower when the graph is shown.
                if (graphG && hx < cxG + 280f * gsG * 0.78f + 8f * s) hy = Mathf.Max(hy, 112f * gsG);
                if (Cfg.ShowHud.Value && !Cfg.MinimalUi.Value && hx < cxG + 290f * cardSG)
                    hy = Mathf.Max(hy, ((graphG ? 134f * gsG : 12f * cardSG)) + 74f * cardSG + 30f * s);
                float ny = Screen.height - pad - hy;
                // fit is the smallest of 1, the width ratio and the height ratio. For example, hw
                // 800 on a 1920 px screen gives cap 652.8, a fit of about 0.816, and a scale
                // factor of about 0.79.
                float fit = Mathf.Min(new float[]{1f, cap / hw, ny / pillH});
				if (fit >= 0.995f || pass == 3)
				{
					break;
				}
				// Shrinks by an extra 3% margin, but never below half the scale in one pass.
				scale *= Mathf.Max(0.5f, fit * 0.97f);
			}
			
			Rect box = new Rect(hx, hy, hw, pillH);
			Ui.PanelBox(box, s, Cfg.BoxOpacity.Value, _hintA);
            // maxK is the widest key label at the final scale and fixes where the action column
            // starts.
            float y = box.y + pad, x = box.x + pad, maxK = 0f;
            for (int i = 0; i < _rows.Count; i++)
            {
                maxK = Mathf.Max(maxK,
                    TextW(_rows[i].Head ? hHead : hKey,
                        _rows[i].Head ? Mathf.RoundToInt(36f * s * scale) : Mathf.RoundToInt(21f * s * scale),
                        _rows[i].Key));
            }
            Color par = new Color(Ui.Parchment.r, Ui.Parchment.g, Ui.Parchment.b, _hintA),
                gold = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, _hintA);
            for (int i = 0; i < _rows.Count; i++)
            {
                HintRow row = _rows[i];
                int size = row.Head ? Mathf.RoundToInt(36f * s * scale) : Mathf.RoundToInt(21f * s * scale);
                float lh = Mathf.Max(13f, size * Cfg.UiTextSize.Value) * 1.3f;
                GUIStyle kst = row.Head ? hHead : hKey, ast = row.Head ? hHead : hAct;
                // Sets the shared hint styles to this row's size before drawing. The action text
                // takes the width from the key column to the right padding.
                kst.fontSize = ast.fontSize = size;
                Text(new Rect(x, y, maxK + 4f, lh), row.Key, gold, kst);
                Text(new Rect(x + maxK + gap, y, box.xMax - pad - (x + maxK + gap), lh), row.Act, row.Head ? gold : par, ast);
                y += lh + (row.Head ? 6f * s : 0f);
                // A separator line is drawn only under the header row.
                if (!row.Head)
                {
                    continue;
                }
                Ui.Fill(new Rect(box.x + pad, y - 4f * s, box.width - pad * 2f, Mathf.Max(1f, 1.5f * s)),
                    new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.7f * _hintA));
            }
        }

        private void AddHint(string key, string act)
        {
            _rows.Add(new HintRow { Key = key, Act = act });
        }

        private void PopText(Rect r, string t, Color c, GUIStyle st, float age, int baseSize)
        {
            // The font starts 45% larger at age 0 and shrinks back exponentially. At age 0.1 it is
            // about 1.18 times baseSize. A negative age counts as 0, and the style's size is
            // restored afterwards.
            int save = st.fontSize;
            st.fontSize = Mathf.RoundToInt(baseSize * (1f + 0.45f * Mathf.Exp(-Mathf.Max(0f, age) * 9f)));
            Text(r, t, c, st);
            st.fontSize = save;
        }

        // Dashed vertical line.
        private static void VDash(float x, float y, float h, Color c, float s)
        {
            // The last dash is cut short so it never runs past the bottom, y + h.
            float dash = 6f * s, gap = 5f * s, t = Mathf.Max(1.2f, 1.5f * s);
            for (float yy = y; yy < y + h; yy += dash + gap)
            {
                Ui.Fill(new Rect(x - t * 0.5f, yy, t, Mathf.Min(dash, y + h - yy)), c);
            }
        }

        // Oar angle in degrees for a position in the stroke.
        private static float OarAngle(float pos)
        {
            // Gives 38° when Ease(pos) is 0 and -32° when it is 1. Mathf.Lerp clamps values
            // outside that range.
            return Mathf.Lerp(38f, -32f, Beat.Ease(pos));
        }

        // Opacity following the box opacity setting.
        private float StoneAlpha
        {
            // A BoxOpacity of 0 gives 0.12 and a BoxOpacity of 1 gives 0.8, with values in between
            // interpolated linearly.
            get { return Mathf.Lerp(0.12f, 0.8f, Cfg.BoxOpacity.Value); }
        }

        // Draws the minigame; a failure is logged once.
        private void DrawEmber(float cx, float y, float s)
        {
            // Exceptions from the inner draw stop here. Only the first one is written to the log,
            // and later ones are dropped.
            try
            {
                DrawEmberInner(cx, y, s);
            }
            catch (Exception e)
            {
                if (!_emberFailLogged)
                {
                    _emberFailLogged = true;
                    Log.LogError("DifferentStrokes: minigame draw failed (logged once): " + e);
                }
            }
        }
	}
}
