/*
 * Draws a scrolling rhythm rail each frame in immediate-mode GUI: a carved panel, a horizontal
 * track with a fixed hit marker, good and perfect timing windows around that marker, and the
 * strokes in State placed by their slot distance from NowSlot. A positive Evt starts a marker
 * pulse and a burst of sparks. The sparks and the pulse live in static fields, so they persist
 * across calls and are advanced by the capped frame delta. Gems draws a separate row of eight
 * streak cups. All drawing is scaled by s, and Draw changes the passed label style only
 * temporarily.
 */
using UnityEngine;

namespace DifferentStrokes;

public struct CrewStatus {
    public int Aboard;
    public int Rowers;
    public int Synced;
    public float Boost;
    public float Turn;
    public float Activity;
    public float DrumBonus;
    public float YawUnit;
}

internal static class DrumHud {
    public const float PanelW = 780f, PanelH = 250f;
    // Layout within the 780x250 panel (unscaled px)
    private const float HitX = 170f;     // the hit marker on the rail
    private const float TrackY = 112f;   // the stroke track
    /// <summary>
    /// Unscaled pixels per slot; it is public and mutable, and Draw reads it for both stroke
    /// spacing and timing window widths.
    /// </summary>
    public static float PerSlot = 36f;   // px per slot

    private struct Spark { public Vector2 pos, vel; public float life; public Color col; }
    /// <summary>
    /// Ring buffer of sparks. A slot whose life is zero or below is inactive, so all 80 start
    /// inactive, and each burst overwrites the oldest entries once the buffer is full.
    /// </summary>
    private static readonly Spark[] _sp = new Spark[80];
    private static int _nextSpark;
    /// <summary>
    /// Set to 1 on each graded event and decayed at 3 per second, so a pulse fades in about a third
    /// of a second.
    /// </summary>
    private static float _pulse;

    /// <summary>
    /// Target and Res are read in parallel for indexes 0 to Count-1, the slots First to
    /// First+Count-1, so both arrays need at least Count entries.
    /// </summary>
    public struct State {
        public double NowSlot;
        public long First;    // first slot on the rail
        public int Slots;     // slots per bar
        public int Count;
        public int[] Target;
        public int[] Res;     // -1 miss, 0 open, 1 good, 2 perfect
        /// <summary>
        /// Half-widths of the windows in slots; GoodSlots 0.5 with PerSlot 36 and s 1 gives 18 px
        /// on each side of the marker.
        /// </summary>
        public float GoodSlots, PerfSlots;
        /// <summary>
        /// Evt 1 gives good colour, 2 perfect, and any other positive value red; Groove brightens
        /// the frame glow until it saturates at 16.
        /// </summary>
        public int Evt, Groove, Finish;
        public bool Hot;
    }

    public static void Draw(Rect panel, float s, ref State st, float stoneAlpha, GUIStyle label)
    {
        Carve.Init();
        // The delta is capped at 0.05 s, so after a stall sparks move at most one short step and
        // the pulse and lifetimes don't drop all at once.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
        Vector2 o = panel.position;

        // ----- the slab & its frame -----
        Carve.Slab(panel, s, stoneAlpha, 8.1f,
            new Color(1f, 0.62f, 0.25f, 0.2f + 0.4f * Mathf.Clamp01(st.Groove / 16f)), 1f);

        Color cStroke = new Color(1f, 0.58f, 0.18f);   // stroke
        Color cAcc = new Color(1f, 0.88f, 0.5f);  // hit marker
        Color cGood = new Color(0.45f, 0.96f, 0.4f);
        Color cPerf = new Color(1f, 0.8f, 0.3f);
        if (st.Hot) cStroke = new Color(1f, 0.74f, 0.25f);

        float ty = o.y + TrackY * s;
        float hitX = o.x + HitX * s;
        // Strokes are culled beyond a 6*s margin past these ends and faded near them.
        float x0 = o.x + 52f * s, x1 = o.x + 728f * s;

        // The track
        Carve.CutSeg(new Vector2(x0, ty), new Vector2(x1, ty), 12f * s, s);
        Carve.Line(new Vector2(x0, ty), new Vector2(x1, ty), 3f * s, new Color(cStroke.r, cStroke.g, cStroke.b, 0.10f));

        // The timing windows around the hit marker
        float gHalf = st.GoodSlots * PerSlot * s, pHalf = st.PerfSlots * PerSlot * s;
        Ui.Fill(new Rect(hitX - gHalf, ty - 38f * s, gHalf * 2f, 76f * s), new Color(cGood.r, cGood.g, cGood.b, 0.10f));
        // The perfect band is drawn over the good band, so the inner region carries both tints.
        Ui.Fill(new Rect(hitX - pHalf, ty - 38f * s, pHalf * 2f, 76f * s), new Color(cPerf.r, cPerf.g, cPerf.b, 0.16f));
        StopLine(hitX - gHalf, ty, cGood, 0.65f, s); StopLine(hitX + gHalf, ty, cGood, 0.65f, s);
        StopLine(hitX - pHalf, ty, cPerf, 0.95f, s); StopLine(hitX + pHalf, ty, cPerf, 0.95f, s);

        // The hit marker: a ring of dots that pulses on each hit
        _pulse = Mathf.MoveTowards(_pulse, 0f, dt * 3f);
        // Twenty-four dots at radius 30*s, with alpha from 0.28 at rest to 0.78 at full pulse.
        for (int i = 0; i < 24; i++)
        {
            float a = i * Mathf.PI * 2f / 24f;
            Carve.Dot(new Vector2(hitX, ty) + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 30f * s,
                2.6f * s, new Color(cAcc.r, cAcc.g, cAcc.b, 0.28f + 0.5f * _pulse));
        }

        // One burst of sparks per graded stroke, in the grade's colour
        if (st.Evt > 0)
        {
            Color sc = st.Evt == 1 ? cGood : st.Evt == 2 ? cPerf : new Color(0.9f, 0.3f, 0.25f);
            _pulse = 1f;
            for (int i = 0; i < 12; i++)
            {
                int slot = _nextSpark++ % _sp.Length;
                _sp[slot].pos = new Vector2(hitX, ty);
                _sp[slot].life = Random.Range(0.35f, 0.7f);
                _sp[slot].col = sc;
                // Horizontal speed is within ±140 and vertical speed runs from 170 upward to 40
                // downward, before scaling by s.
                _sp[slot].vel = new Vector2(Random.Range(-140f, 140f), Random.Range(-170f, 40f)) * s;
            }
        }

        // The floor of 1 keeps the division and modulo below from using zero.
        int slots = Mathf.Max(1, st.Slots);
        // This is the index of the bar holding NowSlot. For example, NowSlot 13.4 with 8 slots
        // gives bar 1, so the next bar line is slot 16.
        long gridFrom = (long)System.Math.Floor(st.NowSlot / slots);

        for (int i = 0; i < st.Count; i++)
        {
            long sl = st.First + i;
            float dxS = (float)(sl - st.NowSlot) * PerSlot * s;
            float x = hitX + dxS;
            if (x < x0 - 6f * s || x > x1 + 6f * s) continue;

            // Strokes at or beyond the next bar line are drawn at 62% strength.
            bool pastBarLine = sl >= (gridFrom + 1) * slots;   // at or past the next bar line
            // The double modulo keeps negative slots correct: slot -3 with 8 slots gives (-3 + 8)
            // % 8 = 5, not a bar.
            bool bar = ((sl % slots) + slots) % slots == 0;
            bool accented = !bar && Beat.AccentAt(sl, slots, st.Finish);
            // This ramps from 0 to 1 over the first and last 40*s px of the track; a slot 20*s px
            // inside x0 gets 0.5.
            float fade = Mathf.Clamp01((x - x0) / (40f * s)) * Mathf.Clamp01((x1 - x) / (40f * s));

            if (bar)   // the bar lines
            {
                Carve.Line(new Vector2(x, ty - 46f * s), new Vector2(x, ty + 46f * s),
                    2.2f * s, new Color(0.04f, 0.03f, 0.025f, 0.85f * fade));
                Carve.Line(new Vector2(x + 1.8f * s, ty - 46f * s), new Vector2(x + 1.8f * s, ty + 46f * s),
                    1.2f * s, new Color(0.85f, 0.8f, 0.7f, 0.18f * fade));
            }
            else if (accented)   // accent lines
            {
                Carve.Line(new Vector2(x, ty - 30f * s), new Vector2(x, ty + 30f * s),
                    1.4f * s, new Color(0.04f, 0.03f, 0.025f, 0.5f * fade));
            }

            // A zero target means no stroke is expected there, so its result is ignored.
            if (st.Target[i] == 0)
            {
                // open slot: a small dot
                Carve.Hard(new Vector2(x, ty), 2.4f * s, new Color(0.85f, 0.8f, 0.7f, 0.28f * fade));
                continue;
            }

            int r = st.Res[i];
            float rr = (bar ? 15f : 11.5f) * s;   // bolder strokes on the bar line
            float strength = (pastBarLine ? 0.62f : 1f) * fade;

            if (r == 0)
            {
                // an open stroke
                Carve.Dot(new Vector2(x, ty), rr * 2.3f, new Color(cStroke.r, cStroke.g, cStroke.b, 0.20f * strength));
                Carve.Hard(new Vector2(x, ty), rr * 1.12f, new Color(0.04f, 0.03f, 0.025f, 0.95f * strength));
                Carve.Hard(new Vector2(x, ty), rr * 0.82f, new Color(cStroke.r, cStroke.g, cStroke.b, 0.95f * strength));
                Carve.Dot(new Vector2(x, ty), rr * 0.55f, new Color(cAcc.r, cAcc.g, cAcc.b, 0.95f * strength));
            }
            else if (r > 0)
            {
                // a graded stroke, fading as it passes
                Color gc = r == 1 ? cGood : cPerf;
                // Alpha is 1 at and right of the marker and reaches 0 once the stroke is 90*s px
                // left of it; misses below take 120*s px.
                float a = Mathf.Clamp01(1f + dxS / (90f * s)) * fade;
                Carve.Dot(new Vector2(x, ty), rr * 1.8f, new Color(gc.r, gc.g, gc.b, 0.35f * a));
                Carve.Hard(new Vector2(x, ty), rr * 0.5f, new Color(gc.r, gc.g, gc.b, 0.9f * a));
            }
            else
            {
                // a missed stroke: crimson, fading as it passes
                float a = Mathf.Clamp01(1f + dxS / (120f * s)) * fade;
                Carve.Hard(new Vector2(x, ty), rr * 0.8f, new Color(0.35f, 0.07f, 0.05f, 0.8f * a));
            }
        }

        // Label on the next bar line
        float nx = hitX + (float)((gridFrom + 1) * slots - st.NowSlot) * PerSlot * s;
        if (nx > x0 && nx < x1 - 60f * s)
        {
            // The style is shared, so its font size and alignment are saved and restored around
            // the text.
            int fs = label.fontSize; TextAnchor ta = label.alignment;
            label.fontSize = Mathf.RoundToInt(22f * s); label.alignment = TextAnchor.MiddleLeft;
            DifferentStrokesPlugin.TextOut(new Rect(nx + 8f * s, ty - 62f * s, 140f * s, 22f * s),
                "NEXT STROKE", new Color(0.9f, 0.85f, 0.7f, 0.62f), label);
            label.fontSize = fs; label.alignment = ta;
        }

        // the sparks: a quick hop, then the fall
        for (int i = 0; i < _sp.Length; i++)
        {
            if (_sp[i].life <= 0f) continue;
            _sp[i].life -= dt;
            // Gravity of 520*s px/s² pulls downward because GUI y grows downward, turning the
            // upward launch into a fall.
            _sp[i].vel.y += 520f * s * dt;
            _sp[i].pos += _sp[i].vel * dt;
            Color sc = _sp[i].col;
            // Alpha fades over the last 0.4 s of life.
            sc.a *= Mathf.Clamp01(_sp[i].life * 2.5f);
            Carve.Dot(_sp[i].pos, 3.6f * s, sc);
        }
    }

    // The streak gauge — eight stone cups, lit one per stroke of the streak; all lit and
    // pulsing blue from a streak of eight.
    public static void Gems(Rect panel, float s, int streak)
    {
        Carve.Init();
        bool jubil = streak >= 8;
        float jubilPulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 9f);
        float y = panel.y + 196f * s;
        float gap = 22f * s;
        // This centres the eight cups: their centres lie from -3.5 to +3.5 gaps about the panel
        // centre.
        float x0 = panel.center.x - gap * 3.5f;
        for (int i = 0; i < 8; i++)
        {
            Vector2 p = new Vector2(x0 + i * gap, y);
            Color cupCol = jubil ? new Color(0.5f, 0.82f, 1f)
                : Color.Lerp(new Color(1f, 0.82f, 0.22f), new Color(1f, 0.13f, 0.06f), i / 7f);
            Carve.Hard(p, 8f * s, new Color(0.04f, 0.03f, 0.025f, 0.92f));      // ink frame
            Carve.Hard(p + new Vector2(0f, 1.2f * s), 8.4f * s, new Color(0.85f, 0.8f, 0.7f, 0.12f));
            // Cup i lights once the streak exceeds i, so a streak of 3 lights cups 0 to 2.
            if (streak > i || jubil)
            {
                Carve.Dot(p, 15f * s, new Color(cupCol.r, cupCol.g, cupCol.b, 0.26f + (jubil ? 0.25f * jubilPulse : 0f)));
                Carve.Hard(p, 5.4f * s, cupCol);
                Carve.Hard(p - new Vector2(1.2f, 1.6f) * s, 2f * s, new Color(1f, 1f, 1f, 0.7f));   // highlight
            }
            else Carve.Hard(p, 3f * s, new Color(0.3f, 0.26f, 0.22f, 0.8f));    // unlit cup
        }
    }

    // A window edge: a dark line under a coloured one
    private static void StopLine(float x, float ty, Color col, float alpha, float s)
    {
        // The dark line is longer and wider than the coloured one, so it frames it.
        Carve.Line(new Vector2(x, ty - 36f * s), new Vector2(x, ty + 36f * s),
            3.2f * s, new Color(0.04f, 0.03f, 0.025f, 0.9f));
        Carve.Line(new Vector2(x, ty - 34f * s), new Vector2(x, ty + 34f * s),
            1.8f * s, new Color(col.r, col.g, col.b, alpha));
    }
}
