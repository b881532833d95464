/*
 * Draws the intro pages' artwork with immediate-mode GUI calls: keycaps and arrow glyphs, a set of
 * numbered idea icons, explanation rows and two animated demo cards. The demos for rowing and
 * steering are both driven by Time.unscaledTime, so they keep moving while game time is paused.
 * Positions are in intro units that IR, IP and IT map onto the screen; _io is the offset and _is
 * the scale, as the EmberHud area shows. ArtRowing keeps its previous loop phase in _dmU,
 * _dmCatchAt and _dmFinAt, so each call depends on the last one. ArtSteering counts from _pageAt,
 * so it restarts on left mode whenever the page opens.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace DifferentStrokes {
public partial class DifferentStrokesPlugin : BaseUnityPlugin {
    // Arrow glyph: 0 up, 1 down, 2 left, 3 right on screen, as ArrowDir numbers
    // them (GUI y grows downward, so up is Vector2.down). Every arrow in the intro is
    // drawn here so the keys and the swimming marker agree.
    private void Arrow(Vector2 c, int dir, float r, Color col) {
        // The glyph is built from one unit vector `along`, with `across` set to it turned 90
        // degrees. The shaft runs from c - along*r to the head. The two barbs step back 0.8r and
        // sideways ±0.7r. For example, dir 3 with r 8 gives a shaft from c-(8,0) to c+(8,0), and
        // barbs ending at head+(-6.4, ±5.6). Line widths scale with _is like the rest of the art.
        Vector2 along = dir == 0 ? Vector2.down : dir == 1 ? Vector2.up : dir == 2 ? Vector2.left : Vector2.right;
        Vector2 across = new Vector2(-along.y, along.x);
        Vector2 head = c + along * r;
        Carve.Line(c - along * r, head, 3.4f * _is, col);
        Carve.Line(head, head - along * r * 0.8f + across * r * 0.7f, 3.4f * _is, col);
        Carve.Line(head, head - along * r * 0.8f - across * r * 0.7f, 3.4f * _is, col);
    }

    // A keycap drawn as an ACTUAL KEYBOARD KEY: the shortcut's own name on a
    // cap inside a chunky dark bevel, the way every keyboard picture does it.
    private void KeyCap(float x, float y, float w, KeyboardShortcut key, bool pressed) {
        // The height is fixed at 38 intro units. A pressed cap sinks 3 units onto the darker
        // underside, which sits 4 units lower, so only its bottom edge still shows and the key
        // looks pushed in.
        float h = 38f, sink = pressed ? 3f : 0f;
        Fill(IR(x - w * 0.5f - 2f, y - h * 0.5f - 2f + 3f, w + 4f, h + 4f), Ink);      // bevel
        Fill(IR(x - w * 0.5f, y - h * 0.5f + 4f, w, h), new Color(0.3f, 0.22f, 0.12f, 1f)); // underside
        Rect cap = IR(x - w * 0.5f, y - h * 0.5f + sink, w, h);
        Fill(cap, pressed ? new Color(1f, 0.78f, 0.30f, 1f) : new Color(0.7f, 0.58f, 0.38f, 1f)); // the cap
        Fill(new Rect(cap.x, cap.y, cap.width, 2f * _is), new Color(1f, 1f, 1f, 0.35f));       // highlight
        // Keys that ArrowDir maps to a direction (0 to 3) get the drawn arrow. Any other key gets
        // its KeyLabel text, because a negative result means "not an arrow".
        int arrow = ArrowDir(key);
        if (arrow >= 0) Arrow(cap.center, arrow, 8f * _is, Ink);
        else ITxt(x - w * 0.5f, y - h * 0.5f + sink, w, h, KeyLabel(key), Ink, 20, TextAnchor.MiddleCenter, false);
    }

    // An icon that shows the page's IDEA without text
    private void IntroIcon(int k, Vector2 c, float r) {
        float ph = Time.unscaledTime;
        Carve.Hard(c, r * 1.06f, Ink);
        Carve.Hard(c, r, new Color(0.17f, 0.12f, 0.08f, 1f));
        // Each k selects one fixed picture. Values not listed here, such as 10, 11 or the 15 that
        // ArtSteering passes, all fall through to the chevrons in the final else. Icon 0 is a
        // shaft ending in a glowing amber dot.
        if (k == 0) {
            Carve.Dot(c + new Vector2(r * 0.5f, r * 0.45f), r * 0.9f, new Color(Amber.r, Amber.g, Amber.b, 0.35f));
            Carve.Line(c + new Vector2(-r * 0.62f, -r * 0.55f), c + new Vector2(r * 0.5f, r * 0.45f), 5f * _is, new Color(0.62f, 0.42f, 0.22f));
            Carve.Hard(c + new Vector2(r * 0.55f, r * 0.5f), r * 0.26f, new Color(0.85f, 0.62f, 0.34f));
            Carve.Hard(c + new Vector2(r * 0.55f, r * 0.5f), r * 0.12f, Hot);
        } else if (k == 1) {
            // The forward key shows as pressed for the first 0.8 s of every 1.6 s.
            KeyCapMini(c, Cfg.KeyFwd.Value, (ph % 1.6f) < 0.8f);
        } else if (k == 2) {
            Vector2[] pts = { new Vector2(0.18f, -0.78f), new Vector2(-0.30f, 0.05f), new Vector2(0.06f, 0.05f), new Vector2(-0.22f, 0.80f) };
            // The colour swings between gold and pale blue with period 2π/3 s, about 2.1 s. Each
            // segment is drawn twice, first wide and translucent, then thin, to give a glow.
            Color lg = Color.Lerp(Ui.Gold, new Color(0.5f, 0.8f, 1f), 0.5f + 0.5f * Mathf.Sin(ph * 3f));
            for (int i = 0; i < pts.Length - 1; i++) {
                Carve.Line(c + pts[i] * r, c + pts[i + 1] * r, 9f * _is, new Color(lg.r, lg.g, lg.b, 0.25f));
                Carve.Line(c + pts[i] * r, c + pts[i + 1] * r, 3.6f * _is, lg);
            }
        } else if (k == 3) {
            // When IconFor returns null for a slot, that half of the icon is simply left empty.
            Sprite bi = DebuffUi.IconFor(0), pi = DebuffUi.IconFor(1);
            if (bi != null) GUI.DrawTexture(new Rect(c.x - r * 0.98f, c.y - r * 0.5f, r, r), bi.texture);
            if (pi != null) GUI.DrawTexture(new Rect(c.x - r * 0.02f, c.y - r * 0.5f, r, r), pi.texture);
        } else if (k == 4) {
            Carve.Dot(c, r * 1.1f, new Color(Amber.r, Amber.g, Amber.b, 0.35f));
            Carve.Hard(c, r * 0.55f, Ink); Carve.Hard(c, r * 0.43f, Amber); Carve.Dot(c, r * 0.3f, Hot);
        } else if (k == 5) {
            // PingPong over ph*0.4 fills the bar and empties it again every 5 s. Its colour
            // follows the fill, from Ui.Ok to Ui.Gold.
            float pp = Mathf.PingPong(ph * 0.4f, 1f);
            Fill(new Rect(c.x - r * 0.7f - 2f, c.y - 7f * _is - 2f, r * 1.4f + 4f, 14f * _is + 4f), Ink);
            Fill(new Rect(c.x - r * 0.7f, c.y - 7f * _is, r * 1.4f, 14f * _is), new Color(0.12f, 0.09f, 0.06f));
            Fill(new Rect(c.x - r * 0.7f, c.y - 7f * _is, r * 1.4f * pp, 14f * _is), Color.Lerp(Ui.Ok, Ui.Gold, pp));
        } else if (k == 6) {
            Carve.Hard(c, r * 0.72f, new Color(0.45f, 0.30f, 0.16f));
            Carve.Hard(c, r * 0.62f, new Color(0.78f, 0.66f, 0.46f));
            Carve.Hard(c, r * 0.32f, new Color(0.9f, 0.8f, 0.6f));
        } else if (k == 7) {
            Carve.Line(c + new Vector2(-r * 0.4f, r * 0.7f), c + new Vector2(0f, -r * 0.7f), 3f * _is, Dim);
            Carve.Line(c + new Vector2(r * 0.4f, r * 0.7f), c + new Vector2(0f, -r * 0.7f), 3f * _is, Dim);
            // The arm swings ±0.55 rad (about 31°) over a 1.2 s period. With GUI y growing
            // downward, (sin a, -cos a) points up, so the arm stands upright from its pivot at c +
            // (0, 0.55r), like a metronome.
            float a = Mathf.Sin(ph * 2f * Mathf.PI / 1.2f) * 0.55f;
            Vector2 cup = c + new Vector2(0f, r * 0.55f) + new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * r * 1.0f;
            Carve.Line(c + new Vector2(0f, r * 0.55f), cup, 3.4f * _is, Ui.Gold);
            Carve.Hard(cup, r * 0.14f, Amber);
        } else if (k == 8) {
            Carve.Line(c + new Vector2(0f, -r * 0.7f), c + new Vector2(0f, r * 0.7f), 4f * _is, Dim);
            // There are three dimmer dots left of the central line, with alpha 0.5, 0.6 and 0.7,
            // and three solid ones to the right, each 0.2r apart.
            for (int i = 0; i < 3; i++) Carve.Hard(c + new Vector2(-r * 0.6f + i * r * 0.2f, 0f), r * 0.09f, new Color(Amber.r, Amber.g, Amber.b, 0.5f + 0.1f * i));
            for (int i = 0; i < 3; i++) Carve.Hard(c + new Vector2(r * 0.2f + i * r * 0.2f, 0f), r * 0.09f, new Color(Amber.r, Amber.g, Amber.b, 0.9f));
        } else if (k == 9) {
            for (int i = 0; i < 3; i++) {
                // There are three figures, each a Hot head over a gold body. The middle one sits
                // 0.2r higher than the outer two.
                Vector2 bp = c + new Vector2((i - 1) * r * 0.55f, i == 1 ? -r * 0.12f : r * 0.08f);
                Carve.Hard(bp + new Vector2(0f, -r * 0.30f), r * 0.17f, Hot);
                Carve.Hard(bp + new Vector2(0f, r * 0.12f), r * 0.26f, Ui.Gold);
            }
        } else if (k == 12) {
            for (int i = 0; i < 3; i++) {
                // The bar heights are 0.45r, 0.9r and 1.35r. Their bottoms all align at c.y +
                // 0.55r, and the colour runs from yellow to red.
                float hh = r * (0.45f + 0.45f * i);
                Rect bar = new Rect(c.x - r * 0.75f + i * r * 0.55f, c.y + r * 0.55f - hh, r * 0.4f, hh);
                Fill(new Rect(bar.x - 1.5f, bar.y - 1.5f, bar.width + 3f, bar.height + 3f), Ink);
                Fill(bar, Color.Lerp(new Color(1f, 0.82f, 0.22f), new Color(1f, 0.25f, 0.12f), i / 2f));
            }
        } else if (k == 13) {
            Carve.Line(c + new Vector2(-r * 0.55f, 0f), c + new Vector2(-r * 0.15f, r * 0.45f), 11f * _is, Ink);
            Carve.Line(c + new Vector2(-r * 0.15f, r * 0.45f), c + new Vector2(r * 0.65f, -r * 0.5f), 11f * _is, Ink);
            Carve.Line(c + new Vector2(-r * 0.55f, 0f), c + new Vector2(-r * 0.15f, r * 0.45f), 6f * _is, Ui.Good);
            Carve.Line(c + new Vector2(-r * 0.15f, r * 0.45f), c + new Vector2(r * 0.65f, -r * 0.5f), 6f * _is, Ui.Good);
        } else if (k == 14) {
            Fill(new Rect(c.x - r * 0.95f, c.y - r * 0.55f, r * 1.9f, r * 0.34f), new Color(0.75f, 0.20f, 0.15f, 0.95f));
            for (int i = 0; i < 3; i++) {
                Rect ff = new Rect(c.x - r * 0.95f + i * r * 0.66f, c.y - r * 0.05f, r * 0.56f, r * 0.56f);
                Fill(new Rect(ff.x - 1.5f, ff.y - 1.5f, ff.width + 3f, ff.height + 3f), Ui.Gold);
                Fill(ff, new Color(0.14f, 0.10f, 0.07f, 0.98f));
            }
        } else {
            for (int i = 0; i < 3; i++) {
                // Each chevron repeats every 1/1.2 s and lags the previous one by 0.2 of that
                // cycle. Its alpha falls from 1.0 at ag = 0 to 0.1 at ag = 1, so a wave of
                // brightness runs across the three.
                float ag = Mathf.Repeat(ph * 1.2f - i * 0.2f, 1f);
                Color col = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, Mathf.Clamp01(1.2f - ag * 1.2f) * 0.9f + 0.1f);
                Vector2 p = c + new Vector2(-r * 0.5f + i * r * 0.4f, 0f);
                Carve.Line(p + new Vector2(-r * 0.14f, -r * 0.4f), p + new Vector2(r * 0.14f, 0f), 4f * _is, col);
                Carve.Line(p + new Vector2(-r * 0.14f, r * 0.4f), p + new Vector2(r * 0.14f, 0f), 4f * _is, col);
            }
        }
    }

    // Mini keycap for icons and the swimming marker, same rule as KeyCap.
    private void KeyCapMini(Vector2 c, KeyboardShortcut key, bool pressed) {
        // Unlike KeyCap, c is already a screen point and the sizes are multiplied by _is directly,
        // not passed through IR. There is also no outer bevel.
        float w = 36f * _is, h = 30f * _is, sink = pressed ? 2f * _is : 0f;
        Fill(new Rect(c.x - w * 0.5f, c.y - h * 0.5f + 3f * _is, w, h), new Color(0.3f, 0.22f, 0.12f));
        Rect cap = new Rect(c.x - w * 0.5f, c.y - h * 0.5f + sink, w, h);
        Fill(cap, pressed ? new Color(1f, 0.78f, 0.30f) : new Color(0.7f, 0.58f, 0.38f));
        int arrow = ArrowDir(key);
        if (arrow >= 0) Arrow(cap.center, arrow, 7f * _is, Ink);
        else { _introBody.fontSize = Mathf.RoundToInt(17f * _is); _introBody.alignment = TextAnchor.MiddleCenter; _introBody.wordWrap = false; Text(cap, KeyLabel(key), Ink, _introBody); }
    }

    // One explanation: icon + name + plain words, left block of the two-column reel
    private void IntroPoint(int i, int icon, string head, string sub) {
        // Rows sit 122 units apart from y = 124, so slots 0 to 3 start at 124, 246, 368 and 490.
        // Every row but the first gets a thin separator just above it. The icon sits at x 738 and
        // the text column at 786, 306 units wide.
        float y = 124f + i * 122f;
        if (i > 0) Fill(IR(716f, y - 6f, 374f, 1.5f), new Color(0.62f, 0.45f, 0.17f, 0.35f));
        IntroIcon(icon, IP(738f, y + 40f), 30f * _is);
        IT(786f, y - 2f, 306f, 40f, head, Ui.Gold, 25, TextAnchor.MiddleLeft, false, 0);
        IT(786f, y + 38f, 306f, 76f, sub, Ui.Parchment, 18, TextAnchor.UpperLeft, true, 1);
    }

    private void Card(float x, float y, float w, float h) {
        // This draws a 2-unit translucent gold border, with the card colour filled inside it.
        Fill(IR(x - 2f, y - 2f, w + 4f, h + 4f), new Color(0.62f, 0.45f, 0.17f, 0.55f));
        Fill(IR(x, y, w, h), CardC);
    }

    // The ember IS your oar. A genuine EmberHud instance drawn at card
    // scale, with its phase evolution faked here so every glyph you see is
    // the one the game shows during a row.
    private void ArtRowing() {
        float t = Time.unscaledTime;
        // u is the phase within one 2.4 s stroke loop, from 0 up to 1.
        float u = Mathf.Repeat(t, 2.4f) / 2.4f;
        const float cx = 30f; float cy = 118f;
        Card(cx, cy, 610f, 500f);
        float drv = Drv;
        int cap = 10;
        // bank counts the completed loops modulo cap + 1, so the shown streak climbs 0 to 10 and
        // then wraps to 0. For example, t = 26.4 s is 11 loops, giving 0.
        int bank = (int)(t / 2.4f) % (cap + 1);
        // Feed the same events a real stroke produces
        bool catchEvt = u < _dmU, finEvt = _dmU < drv && u >= drv;
        _dmU = u;
        if (catchEvt) _dmCatchAt = t;
        if (finEvt) _dmFinAt = t;
        // Ticks show for 0.6 s after each event. The ages are passed on for 1.2 s, then replaced
        // by -1.
        float catchAge = t - _dmCatchAt, finAge = t - _dmFinAt;
        bool holding = u < drv;
        // Every demo stroke is reported as a perfect catch and a perfect finish. Speed grows 0.55
        // per streak step, so bank 4 gives 1.5 + 4 × 0.55 = 3.7.
        var state = new EmberHud.State {
            C = u, Drv = drv, Period = 2.4f, PerfSec = PerfWin, GoodSec = GoodWin,
            Right = true, Holding = holding, Streak = bank, Cap = cap,
            BonusPct = Cfg.RhythmFor(bank) * 100f,
            CatchEvt = catchEvt, FinEvt = finEvt,
            CatchCol = Ui.Good, FinCol = Ui.Good,
            CatchTick = catchAge < 0.6f, FinTick = finAge < 0.6f,
            CatchTickPhase = Beat.PathPhase(0.0, drv, false), FinTickPhase = Beat.PathPhase(drv, drv, false),
            CatchText = "PERFECT", FinText = "PERFECT",
            CatchAge = catchAge < 1.2f ? catchAge : -1f, FinAge = finAge < 1.2f ? finAge : -1f,
            Held = holding ? 0 : -1, Speed = 1.5f + bank * 0.55f,
        };
        // Scale the whole reel up: the instance already knows how to scale its
        // internals and the window it should sit in.
        float rs = _is * 0.86f;
        // The area is converted to screen pixels here: the _io offset plus the card position times
        // _is. Its size is 700×350 at rs, which is 0.86 of _is.
        var area = new Rect(_io.x + (cx + 4f) * _is, _io.y + (cy + 8f) * _is, 700f * rs, 350f * rs);
        try {
            // Any exception from the draw is swallowed. The stone then goes missing for that call,
            // while the keycap and text below still draw.
            EmberHud.Draw(area, rs, ref state, _small, StoneAlpha);
        } catch (Exception) {
        }

        // Key cap, the word, and the bank counter under the stone
        float ky = cy + 340f;
        KeyCap(cx + 62f, ky, 58f, Cfg.KeyFwd.Value, holding);
        // The word is HOLD while u is before drv, then RELEASE! for 0.10 of the loop (0.24 s),
        // then wait. For example, with drv 0.5, u in [0.5, 0.6) shows RELEASE!.
        string word = holding ? "HOLD" : (u < drv + 0.10f) ? "RELEASE!" : "wait";
        Color wc = holding ? Ui.Good : (u < drv + 0.10f) ? Ui.Gold : Dim;
        IT(cx + 108f, ky - 24f, 220f, 48f, word, wc, holding ? 36 : (u < drv + 0.10f ? 40 : 28), TextAnchor.MiddleLeft, false, 0);
        IT(cx + 330f, ky - 26f, 270f, 24f, "perfect streak  " + Gd(bank + " / " + cap), Ui.Parchment, 18, TextAnchor.MiddleRight, false, 1);
        IT(cx + 330f, ky + 0f, 270f, 24f, "speed bonus  " + Gn("+" + Mathf.RoundToInt(Cfg.RhythmFor(bank) * 100f) + "%"), Ui.Parchment, 18, TextAnchor.MiddleRight, false, 1);
        Fill(IR(cx + 24f, cy + 384f, 562f, 1.5f), new Color(0.62f, 0.45f, 0.17f, 0.4f));
        IT(cx + 24f, cy + 388f, 562f, 26f, "Read the stone:  " + Gn("green") + " = PERFECT,  " + Gd("gold") + " = GOOD,  ember colour = your streak", Ui.Parchment, 17, TextAnchor.MiddleCenter, false, 1);

        // One phrase per rune
        IT(cx + 24f, cy + 414f, 562f, 22f, "The runes around the path spell the four phases", Ui.Gold, 17, TextAnchor.MiddleCenter, false, 2);
        string[] ph = { "CATCH", "DRIVE", "FINISH", "RECOVER" };
        string[] pv = { "blade drops in", "blade pushes", "blade lifts out", "blade swings back" };
        for (int i = 0; i < 4; i++) {
            // Four columns 140.5 units apart span the card's 562-unit inner width. The first
            // centre is at cx + 24 + 70.25.
            float px = cx + 24f + 70.25f + i * 140.5f;
            EmberHud.RuneWord(i, IP(px, cy + 448f), 24f * _is, Ui.Parchment, _is);
            IT(px - 70f, cy + 462f, 140f, 20f, ph[i], Ui.Parchment, 16, TextAnchor.MiddleCenter, false, 2);
            IT(px - 70f, cy + 480f, 140f, 18f, pv[i], Dim, 13, TextAnchor.MiddleCenter, false, 3);
        }
        string fwdName = KeyLabel(Cfg.KeyFwd.Value);
        // The explanations in the right column
        IntroPoint(0, 0, "The ember is your oar", "It travels the " + Gd("exact path") + " your blade takes: " + Am("through the water") + ", then back through the air.");
        IntroPoint(1, 1, "HOLD [" + fwdName + "] at the catch", Gn("HOLD") + " as the ember dips in, " + Gd("RELEASE") + " as it leaves the water, both on the beat. From 4/4 on, the crew calls " + Gd("HEAVE") + " and " + Gd("HO") + " to help.");
        IntroPoint(2, 2, "Perfect streak = speed", "Each " + Gn("perfect") + " stroke in a row (catch and finish) makes your strokes stronger: up to " + Gn("+" + Mathf.RoundToInt(Cfg.StreakBonus.Value * 100f) + "%") + " at ten. Lightning from the sixth.");
        IntroPoint(3, 9, "Row together", "Every rower adds thrust, and rowers who land good strokes " + Gd("together") + " earn a sync bonus. The beat is shared, so the whole boat rows as one.");
        IT(30f, 624f, 1060f, 26f, "Also: " + Gd("[" + KeyLabel(Cfg.KeyBack.Value) + "]") + " rows backward   -   " + Gd("left / right") + " turn   -   " + Gd("[" + KeyLabel(Cfg.SwapKey.Value) + "]") + " swaps your oar side", Dim, 17, TextAnchor.MiddleCenter, false, 1);
    }

    // Each zone's side comes from its own key: its own bind if its user set
    // one, otherwise the first free arrow among 2->3->1->0.
    private int[] ZoneSides() {
        // The three zones are edge, outer and middle, in that order. Each is checked by the arrow
        // direction ArrowDir gives for its key, or -1 for a key that is not an arrow.
        KeyboardShortcut[] ks = { Cfg.DrumEdgeKey.Value, Cfg.DrumOuterKey.Value, Cfg.DrumMiddleKey.Value };
        int[] r = { -1, -1, -1 }; bool[] used = new bool[4];
        // In the first pass, a zone keeps its own arrow unless an earlier zone already took that
        // direction.
        for (int z = 0; z < 3; z++) { int d = ArrowDir(ks[z]); if (d >= 0 && !used[d]) { r[z] = d; used[d] = true; } }
        int[] cand = { 2, 3, 1, 0 };
        // In the second pass, each zone still unset takes the first free direction of left, right,
        // down, up. Four directions cover three zones, so the result always holds three distinct
        // values. For example, if edge is bound to Right, outer to Right and middle to a letter,
        // the result is {3, 2, 1}.
        for (int z = 0; z < 3; z++) if (r[z] < 0) for (int k = 0; k < 4; k++) if (!used[cand[k]]) { r[z] = cand[k]; used[cand[k]] = true; break; }
        return r;
    }

    // The steering demo: left, right and straight strokes in turn
    private void ArtSteering() {
        float t = Time.unscaledTime - _pageAt;
        const float cx = 30f; float cy = 118f;
        Card(cx, cy, 610f, 500f);
        // One mode every 4.8 s: left, right, straight
        int mode = ((int)(t / 4.8f)) % 3;
        float ph = Mathf.Repeat(t, 4.8f) / 4.8f;
        float want = mode == 0 ? -1f : (mode == 1 ? 1f : 0f);
        // The turn eases in over the first 70% of each mode, holds at full over 0.7 to 0.88, and
        // eases back to 0 over the last 12%. For example, ph 0.35 gives w 0.5, an 18° turn in left
        // mode.
        float w = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(ph / 0.7f)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ph - 0.88f) / 0.12f)));
        float turn = want * 36f * w * Mathf.Deg2Rad;
        Vector2 mid = IP(cx + 305f, cy + 214f);
        // With GUI y growing downward, turn 0 gives a heading straight up the screen. A negative
        // turn (left mode) swings the bow left.
        Vector2 dir = new Vector2(Mathf.Sin(turn), -Mathf.Cos(turn));
        // perp is the heading turned to its right side, (1, 0) at turn 0. The rower sits 0.3 of
        // the hull width along it, matching "oar on the RIGHT".
        Vector2 perp = new Vector2(Mathf.Cos(turn), Mathf.Sin(turn));
        // The boat, in plan view
        float len = 190f * _is, wd = 66f * _is;
        Color hull = new Color(0.40f, 0.27f, 0.14f), hi = new Color(0.55f, 0.38f, 0.20f);
        Vector2 bow = mid + dir * len * 0.5f, stern = mid - dir * len * 0.5f;
        Carve.Hard(bow, wd * 0.5f + 4f * _is, Ink);
        Carve.Hard(stern, wd * 0.5f + 4f * _is, Ink);
        Carve.Line(stern, bow, wd + 8f * _is, Ink);
        Carve.Hard(bow, wd * 0.5f, hull); Carve.Hard(stern, wd * 0.5f, hull);
        Carve.Line(stern, bow, wd, hull); Carve.Line(stern, bow, wd * 0.42f, hi);
        Carve.Hard(bow + dir * (wd * 0.5f + 6f * _is), 5f * _is, Hot); // the bow
        // The rower amidships and the oar outboard
        Vector2 stone = mid + perp * wd * 0.30f;
        bool pull = mode == 1;
        // aa is a triangle wave over 1.6 s, rising 0 to 1 and falling back to 0.
        float sw = Mathf.Repeat(t, 1.6f) / 1.6f, aa = sw < 0.5f ? sw / 0.5f : 1f - (sw - 0.5f) / 0.5f;
        // The oar sweeps between +0.55 and -0.55 rad. Right mode runs the sweep in the opposite
        // order to show a back-paddle, while left and straight share the same direction.
        float ang = Mathf.Lerp(0.55f, -0.55f, mode == 2 || mode == 0 ? aa : 1f - aa);
        Vector2 oa = perp * Mathf.Cos(ang) + dir * Mathf.Sin(ang);
        Vector2 oarTip = stone + oa * (wd * 0.5f + 92f * _is);
        Color oarCol = pull ? new Color(1f, 0.40f, 0.34f) : new Color(0.45f, 0.95f, 0.45f);
        Carve.Line(stone, oarTip, 6f * _is, Ink); Carve.Line(stone, oarTip, 3.6f * _is, new Color(0.78f, 0.58f, 0.32f));
        Carve.Hard(oarTip, 13f * _is, Ink); Carve.Hard(oarTip, 10f * _is, oarCol);
        Carve.Hard(stone, 11f * _is, Ink); Carve.Hard(stone, 9f * _is, Ui.Gold);     // the rower
        Carve.Line(stone, stone + dir * 24f * _is, 3f * _is, Ink);                    // its facing mark
        // The turn: a curving gold arc ahead of the boat
        if (Mathf.Abs(turn) > 0.03f) {
            float R = 150f * _is, th0 = 0f, dth = turn;
            const int seg = 16;
            // The arc has radius R about mid. It starts straight ahead and reaches the boat's
            // current turn in 16 segments. tip0 keeps the start of the last segment so the
            // arrowhead can follow its direction.
            Vector2 prev = mid + new Vector2(Mathf.Sin(th0), -Mathf.Cos(th0)) * R, tip = prev, tip0 = prev;
            for (int i = 1; i <= seg; i++) {
                float th = Mathf.Lerp(th0, dth, (float)i / seg);
                Vector2 p = mid + new Vector2(Mathf.Sin(th), -Mathf.Cos(th)) * R;
                Carve.Line(prev, p, 5f * _is, new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.85f));
                tip0 = prev; tip = p; prev = p;
            }
            Vector2 tdir = (tip - tip0).normalized, n = new Vector2(-tdir.y, tdir.x);
            Carve.Line(tip, tip - tdir * 16f * _is + n * 9f * _is, 5f * _is, Ui.Gold); // arrowhead, last segment direction
            Carve.Line(tip, tip - tdir * 16f * _is - n * 9f * _is, 5f * _is, Ui.Gold);
        }
        // Words on the demo card + the explanation on the right
        string[] modeTxt = { "LEFT:  pull and turn left", "RIGHT:  back-paddle and turn right", "UP:  row straight ahead" };
        Color[] modeCol = { new Color(0.55f, 1f, 0.55f), new Color(1f, 0.55f, 0.48f), Ui.Gold };
        IT(cx + 10f, cy + 10f, 590f, 36f, modeTxt[mode], modeCol[mode], 26, TextAnchor.MiddleCenter, false, 0);
        IT(cx + 10f, cy + 46f, 590f, 22f, "your oar is on the RIGHT, you face the bow", Dim, 16, TextAnchor.MiddleCenter, false, 3);
        KeyboardShortcut[] ks = { Cfg.KeyLeft.Value, Cfg.KeyFwd.Value, Cfg.KeyRight.Value };
        // This maps each key slot to the mode it demonstrates: the left key to mode 0, forward to
        // mode 2 (straight) and right to mode 1. The highlighted key and caption therefore follow
        // the current mode.
        int[] posM = { 0, 2, 1 };
        string[] capTxt = { "pull + turn left", "straight", "back + turn right" };
        for (int i = 0; i < 3; i++) {
            float kx = cx + 120f + i * 185f, ky = cy + 408f;
            KeyCapMini(IP(kx, ky), ks[i], posM[i] == mode);
            IT(kx - 80f, ky + 24f, 160f, 22f, capTxt[i], posM[i] == mode ? Ui.Gold : Dim, 15, TextAnchor.MiddleCenter, false, 1);
        }
        IT(cx + 10f, cy + 462f, 590f, 24f, "Oar on your LEFT? Everything is mirrored.", Dim, 15, TextAnchor.MiddleCenter, false, 3);
        IntroPoint(0, 0, "Pull away, brake toward", "A normal " + Gn("pull") + " swings the bow " + Gd("away") + " from your oar's side. A " + Rd("back-paddle") + " swings it " + Gd("toward") + " your oar.");
        IntroPoint(1, 1, "Left and right are yours", "Arrows are your own left and right while you row. Oar on your right: " + Gn("left") + " pulls and turns left, " + Rd("right") + " back-paddles and turns right.");
        IntroPoint(2, 9, "Everyone steers", "A turning stroke swings the bow about " + Gd(Mathf.RoundToInt(Cfg.TurnDegSlow.Value) + " degrees") + " when slow, " + Gd(Mathf.RoundToInt(Cfg.TurnDegFast.Value) + "") + " at speed. Rowers' turns add up or cancel out.");
        IntroPoint(3, 15, "A bad catch veers you", "Too " + Rd("early") + " pulls the bow toward your oar, too " + Rd("late") + " away from it. At the helm, " + Gd("") + " steer as usual while you row.");
        IT(30f, 624f, 1060f, 26f, "Press " + Gd("[" + KeyLabel(Cfg.SwapKey.Value) + "]") + " to swap your oar side, handy on centre seats", Dim, 17, TextAnchor.MiddleCenter, false, 1);
    }
}
}
