/*
 * Draws the plugin's tutorial overlay with Unity's immediate-mode GUI: either a one-time invite
 * dialog with a yes and a no button, or a window of tabbed pages, each with its own animated
 * picture, four captions and Back, Next and OK buttons. DrawIntro is the entry point. It records
 * the frame, restarts a page's animations when the page changes and prepares the text styles, then
 * either hands off to DrawInvite or works out the scale _is and offset _io. IR, IT and IP use _is
 * and _io to turn design coordinates into screen positions. The pictures are drawn only on Repaint
 * events and animate from Time.unscaledTime, so they keep moving when the game's time scale is
 * zero. Mouse events are marked used at the end of each call.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DifferentStrokes
{
    /// <summary>
    /// The how to play pages, from five separate drawings.
    /// </summary>
    public partial class DifferentStrokesPlugin
    {
        /// <summary>
        /// Draws two rows, one per penalty (k 0 is the hands, k 1 the back), each with an icon
        /// puck, a title, its cause, its effect and three boxes showing the total cost at one, two
        /// and three stacks.
        /// </summary>
        void ArtDebuffs()
        {
            float t = Time.unscaledTime;
            float x0 = 30f, y0 = 118f;
            Card(x0, y0, 610f, 500f);

            // DebuffStrength is read as a fraction: 0.1 gives pct 10, so the boxes read -10%, -20%
            // and -30%.
            float pct = Cfg.DebuffStrength.Value * 100f;
            string life = Mathf.RoundToInt(Cfg.DebuffSeconds.Value) + " s";

            string[] inj = { "BLISTERED HANDS", "SORE BACK" };
            string[] why = {
                "Every missed key " + Rd("PRESS") + " (a catch off the beat) blisters your hands.",
                "Every missed key " + Rd("RELEASE") + " (a finish off the beat) strains your back." };
            string[] gets = { "Narrows the " + Gd("GOOD") + " timing window", "Weakens every stroke you row" };

            // Floor of t / 1.5 modulo 3 lights each stack box for 1.5 s in turn, and both rows
            // light the same box at once.
            int flash = ((int)(t / 1.5f)) % 3;
            for (int k = 0; k < 2; k++)
            {
                // Rows sit 244 units apart, and only the second row gets the divider line above
                // it.
                float y = y0 + 14f + k * 244f;
                if (k > 0) Fill(IR(x0 + 24f, y - 8f, 562f, 1.5f), new Color(0.62f, 0.45f, 0.17f, 0.40f));

                Sprite icon = DebuffUi.IconFor(k);
                Rect puck = IR(x0 + 22f, y + 10f, 104f, 104f);
                Fill(new Rect(puck.x - 3, puck.y - 3, puck.width + 6, puck.height + 6),
                     new Color(0.62f, 0.45f, 0.17f, 0.8f));
                Fill(puck, new Color(0.06f, 0.045f, 0.03f, 0.98f));
                // The icon texture is drawn only on Repaint, and a missing sprite leaves the puck
                // as a dark empty square.
                if (icon != null && Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(puck, icon.texture);
                IT(x0 + 24f, y + 10f + 104f + 6f, 100f, 18f, "game icon", Dim, 12, TextAnchor.MiddleCenter, false, 3);

                IT(x0 + 146f, y + 6f, 450f, 38f, inj[k], (k == 0 ? new Color(1f, 0.7f, 0.45f) : new Color(1f, 0.58f, 0.55f)), 28, TextAnchor.MiddleLeft, false, 0);
                IT(x0 + 146f, y + 46f, 450f, 52f, why[k], Ui.Parchment, 18, TextAnchor.UpperLeft, true, 1);
                IT(x0 + 146f, y + 100f, 450f, 24f, gets[k], Ui.Parchment, 18, TextAnchor.MiddleLeft, false, 2);

                for (int i = 1; i <= 3; i++)
                {
                    // Boxes are 148 apart: with x0 30 they start at 176, 324 and 472.
                    float bx = x0 + 146f + (i - 1) * 148f;
                    bool hot = (i - 1) == flash;
                    Fill(IR(bx - 2, y + 132f, 140f, 56f),
                         hot ? (k == 0 ? new Color(1f, 0.7f, 0.45f) : new Color(1f, 0.58f, 0.55f))
                         : new Color(0.62f, 0.45f, 0.17f, 0.30f));
                    Fill(IR(bx, y + 134f, 136f, 52f),
                         hot ? new Color(0.30f, 0.20f, 0.10f, 0.98f) : new Color(0.09f, 0.065f, 0.04f, 0.95f));
                    IT(bx, y + 136f, 136f, 22f, "stack " + i, hot ? Ui.Gold : Dim, 15, TextAnchor.MiddleCenter, false, 1);
                    // The figure is the cost per stack times the stack count, rounded to a whole
                    // percent.
                    IT(bx, y + 154f, 136f, 30f, "-" + Mathf.RoundToInt(pct * i) + "%",
                        hot ? (k == 0 ? Lighter(new Color(1f, 0.7f, 0.45f)) : Lighter(new Color(1f, 0.58f, 0.55f))) : Dim,
                        24, TextAnchor.MiddleCenter, false, 0);
                }
                // The life text comes from the same DebuffSeconds rounding as the footer line
                // below, so the two always agree.
                IT(x0 + 146f, y + 192f, 450f, 20f, "each stack wears off after " + life + ", and a new miss restarts the timer",
                   Dim, 14, TextAnchor.MiddleLeft, false, 3);
            }

            IntroPoint(0, 3, "Two penalties", "Miss a key " + Rd("press") + " and your hands blister. Miss a key " + Rd("release") + " and your back goes sore. Always, early or late.");
            IntroPoint(1, 12, "They stack to three", "Every miss adds a stack, up to " + Gd("3") + ". Each stack costs "
                + Gd("-" + Mathf.RoundToInt(pct) + "%") + ".");
            IntroPoint(2, 13, "Only misses hurt", Gn("PERFECT") + " and " + Gd("GOOD") + " presses and releases are safe. Stay on the beat and you never see them.");
            IntroPoint(3, 14, "Watch your status icons", "They appear with your other status icons, their "
                + Gd("level") + " under the icon, and everyone nearby hears you cry out.");
            IT(30f, 624f, 1060f, 26f, "They fade on their own: one stack every " + Mathf.RoundToInt(Cfg.DebuffSeconds.Value)
                + " s, and every new miss restarts the timer.", Dim, 17, TextAnchor.MiddleCenter, false, 3);
        }

        /// <summary>
        /// Blends a quarter of the way to white; this is used for the percent text of the lit stack
        /// box.
        /// </summary>
        static Color Lighter(Color c) { return Color.Lerp(c, Color.white, 0.25f); }

        /// <summary>
        /// Builds a fake drum track from DemoTarget and feeds it to the shared DrumHud, then draws
        /// a freestyle drum whose zone flashes are borrowed for the demonstration.
        /// </summary>
        void ArtDrumming()
        {
            float x0 = 30f, y0 = 118f;
            Card(x0, y0, 610f, 500f);

            float t = Time.unscaledTime;
            // Every 8 s the demo moves to the next of four patterns. On a change, the base time
            // and the last seen slot are reset, so the new pattern starts at slot 0 and fires its
            // first event.
            int level = ((int)(t / 8f)) % 4;
            if (level != _dmLevel) { _dmLevel = level; _dmBase = t; _dmCs = -999; }
            int c = Beat.Codes[level];
            int beats = Beat.BeatsOf(c), subs = Beat.SubsOf(c), slots = beats * subs;
            int fin = Beat.FinishSlot(c);
            // unit is the length of one slot (a beat divided into subs parts), and now counts
            // slots since _dmBase, so whole numbers fall exactly on slots.
            double unit = Beat.BeatLen / subs;
            double now = (t - _dmBase) / unit;

            // The window runs from three slots before now to the end of the next bar. With 8 slots
            // and now 10.4, bar is 1 and aFirst is 7, so cnt = 3 * 8 - 1 - 7 + 1 = 17, which
            // covers slots 7 to 23.
            long bar = (long)Math.Floor(now / slots);
            long aFirst = (long)Math.Floor(now) - 3;
            int cnt = (int)(((bar + 2) * slots) - 1 - aFirst + 1);
            // The two buffers grow with 8 spare entries, never shrink and are reused across
            // frames. Only the first cnt entries are meaningful.
            if (_dmT.Length < cnt) { _dmT = new int[cnt + 8]; _dmR = new int[cnt + 8]; }
            for (int j = 0; j < cnt; j++)
            {
                long slot = aFirst + j;
                // aFirst is negative during the first three slots of a pattern. The double modulo
                // keeps the slot index in 0 to slots - 1, and those slots get bar -1.
                int lane = DemoTarget((int)(((slot % slots) + slots) % slots), subs, level, slot >= 0 ? slot / slots : -1, fin);
                // Slots before the pattern began carry no stone.
                _dmT[j] = slot >= 0 ? lane : 0;
                // A target is marked with result 1 once it is more than 0.35 slot in the past, so
                // in the demo every stone is shown as hit.
                _dmR[j] = (lane == 1 && slot >= 0 && slot < now - 0.35) ? 1 : 0;
            }
            // The event flag is raised only on the first frame in which the current slot becomes a
            // new target slot, so each stone fires once however many frames it spans.
            long cs = (long)Math.Floor(now);
            _dmEvt = 0;
            if (cs != _dmCs)
            {
                _dmCs = cs;
                if (cs >= 0 && DemoTarget((int)(cs % slots), subs, level, cs / slots, fin) == 1) _dmEvt = 1;
            }

            // step counts 0 to 10, one step every 1.4 s. It feeds the groove display and turns hot
            // from 8 on.
            int step = ((int)(t / 1.4f)) % 11;
            // ca ramps from 0 to 1 over 9 s and then starts again; it drives the cadence bar and
            // its percentages.
            float ca = Mathf.Repeat(t, 9f) / 9f;

            DrumHud.State hud = default(DrumHud.State);
            hud.NowSlot = now; hud.Slots = slots; hud.First = aFirst; hud.Count = cnt;
            hud.Target = _dmT; hud.Res = _dmR;
            // The good and perfect windows are divided by the slot length, so the HUD gets them in
            // slot widths.
            hud.GoodSlots = DrumGood / (float)unit;
            hud.PerfSlots = DrumPerf / (float)unit;
            hud.Evt = _dmEvt; hud.Groove = step; hud.Hot = step >= 8; hud.Finish = fin;

            // The shared drum, scaled down.
            float sc = _is * 0.76f;
            float aw = 780f * sc, ah = 250f * sc;
            IT(x0 + 8f, y0 + 4f, 300f, 24f, "BEAT GAME", Ui.Gold, 20, TextAnchor.MiddleLeft, false, 0);
            IT(x0 + 300f, y0 + 4f, 300f, 24f, "stones roll in: tap on the line", Dim, 15, TextAnchor.MiddleRight, false, 3);

            Rect r = new Rect(_io.x + (x0 + 8f) * _is, _io.y + (y0 + 30f) * _is, aw, ah);
            // PerSlot is a static on DrumHud. It is set here so that track spacing scales with
            // slot length, 120 per unit of time, whatever the pattern.
            DrumHud.PerSlot = 120f * (float)unit;
            // Any exception from the drum drawing is swallowed, so the rest of the page still
            // draws.
            try
            {
                DrumHud.Draw(r, sc, ref hud, StoneAlpha, _small);
                DrumHud.Gems(r, sc, step);
            }
            catch (Exception) { }

            // The pattern name, over the track.
            IT(x0 + 8f + 15.2f, y0 + 30f + 6.08f, 140f, 22f,
               Beat.Name(c), Ui.Gold, 17, TextAnchor.MiddleLeft, false, 0);

            // The cadence bar, sweeping for the demonstration.
            bool grooved = step >= 8;
            // The bar is inset 150 scaled units from each side of the drum rect and sits 170
            // scaled units down.
            Rect bar2 = new Rect(r.x + 150f * sc, r.y + 170f * sc, aw - 300f * sc, 12f * sc);
            Fill(new Rect(bar2.x - 2, bar2.y - 2, bar2.width + 4, bar2.height + 4), new Color(0.03f, 0.025f, 0.02f, 0.9f));
            Fill(bar2, new Color(0.12f, 0.09f, 0.06f, 0.97f));
            // The fill width follows ca, and its colour blends from Ok toward Gold while grooved,
            // otherwise toward Good.
            Fill(new Rect(bar2.x, bar2.y, bar2.width * ca, bar2.height), Color.Lerp(Ui.Ok, grooved ? Ui.Gold : Ui.Good, ca));
            // 30.4 and 158.08 are 40 and 208 times 0.76, the same factor sc applies to _is, so the
            // text lines up with the scaled drum.
            IT(x0 + 8f + 30.4f, y0 + 30f + 158.08f, 532f, 26f,
               "CADENCE " + Gd(Mathf.RoundToInt(ca * 100).ToString() + "%") + "   crew thrust " + Gn("+" + Mathf.RoundToInt(ca * Cfg.DrumBonusBase.Value * 100).ToString() + "%"),
               Ui.Parchment, 17, TextAnchor.MiddleCenter, false, 1);

            // The freestyle drum, smaller.
            float fy = y0 + 30f + 190f + 14f;
            IT(x0 + 8f, fy - 2f, 300f, 24f, "FREESTYLE", Ui.Gold, 20, TextAnchor.MiddleLeft, false, 0);
            IT(x0 + 300f, fy - 2f, 300f, 24f, "[" + KeyLabel(Cfg.DrumModeKey.Value) + "] switches mode",
               Dim, 15, TextAnchor.MiddleRight, false, 3);

            Rect fr = new Rect(_io.x + (x0 + 8f) * _is, _io.y + (fy + 24f) * _is, aw, ah);
            // The live flash values are saved, the demo drives its own, and the saved values are
            // written back after drawing, so real drum flashes are not lost.
            float[] keep = { _zoneFlash[0], _zoneFlash[1], _zoneFlash[2] };
            int[] lit = { 0, 2, 1 };
            for (int z = 0; z < 3; z++) _zoneFlash[z] = 0f;
            // Zones flash in the order 0, 2, 1, each for 0.8 s, with brightness fading from 1 to 0
            // during that time.
            _zoneFlash[lit[(int)(t / 0.8f) % 3]] = 1f - Mathf.Repeat(t, 0.8f) / 0.8f;
            try { DrawFreeDrum(fr, sc); }
            catch (Exception) { }
            for (int z = 0; z < 3; z++) _zoneFlash[z] = keep[z];

            string dk = KeyLabel(Cfg.DrumKey.Value);
            IntroPoint(0, 11, "Drum from the helm", "Press " + Gd("[" + dk + "]") + " at the helm to start. An arrow key puts you back on the oars.");
            IntroPoint(1, 4, "Tap [" + dk + "] on the line", Gn("Perfect") + " and " + Gd("good") + " taps build cadence. " + Rd("Misses") + " and stray taps drain it.");
            IntroPoint(2, 5, "+" + Mathf.RoundToInt(Cfg.DrumBonusBase.Value * 100f) + "% crew thrust", "At full cadence, plus up to half again from a " + Bl("groove") + " (16 perfect beats in a row) and a flat push. " + Gd("A good drummer is worth a rower."));
            IntroPoint(3, 6, "[" + KeyLabel(Cfg.DrumModeKey.Value) + "] Freestyle", "Play " + Gd("edge") + ", " + Gd("middle") + " and " + Gd("outer") + " as you like, for a smaller bonus.");
            IT(30f, 624f, 1060f, 26f, "Everyone aboard hears every tap. The beat game follows the boat's time signature.", Dim, 17, TextAnchor.MiddleCenter, false, 3);
        }

        /// <summary>
        /// Returns 1 when a demo stone belongs on the slot, else 0. Every beat start and the finish
        /// slot get one. From level 2 up, the last sub of each beat gets one on odd bars. At level
        /// 1, the second sub of every beat after the first gets one on even bars. For example, with
        /// subs 2 at level 1 in bar 0, slot 3 qualifies but slot 1 does not, since it is not past
        /// subs.
        /// </summary>
        static int DemoTarget(int slot, int subs, int level, long bar, int fin)
        {
            if (slot % subs == 0 || slot == fin) return 1;
            if (level >= 2 && slot % subs == subs - 1 && (bar & 1) == 1) return 1;
            if (level == 1 && slot % subs == 1 && (bar & 1) == 0 && slot > subs) return 1;
            return 0;
        }

        // --- speed, and the beat it sets ----------------------------------------------------
        void ArtSignatures()
        {
            // Time is counted from when the page was opened, which DrawIntro resets on every page
            // change.
            float t = Time.unscaledTime - _pageAt;
            float x0 = 30f, y0 = 118f;
            Card(x0, y0, 610f, 500f);
            CrewShip sh = _aboardShip;
            float pull, roll, hurry;
            // With no ship, the thresholds are computed for zero rowers.
            CrewShip.Thresholds(sh != null ? sh.RowerCount : 0, out pull, out roll, out hurry);
            float maxSp = Mathf.Max(0f, _gSpeed);
            // The page follows the real boat only when aboard and moving faster than 0.6;
            // otherwise it runs a demonstration.
            bool live = maxSp > 0.6f && sh != null;

            int[] cs = Beat.Codes;

            // When live, the highlighted box is the ship's current pattern. Otherwise the boxes
            // take turns, 7.2 s each.
            int level = live ? Beat.Level(sh.Code) : ((int)(t / 7.2f)) % 4;
            // The time of each level change is stored so clock restarts from 0; DrawIntro sets
            // _sigLvSeen to -1 to force this on entry.
            if (level != _sigLvSeen) { _sigLvSeen = level; _sigLvAt = Time.unscaledTime - _pageAt; }
            float clock = live ? t - _sigLvAt : Mathf.Repeat(t, 7.2f);
            string[] spLbl = { "0 - " + pull.ToString("0.0") + " m/s", pull.ToString("0.0") + " - " + roll.ToString("0.0") + " m/s", roll.ToString("0.0") + " - " + hurry.ToString("0.0") + " m/s", hurry.ToString("0.0") + " m/s +" };
            string[] paceLbl = { "3.0 s strokes", "2.4 s strokes", "1.8 s strokes", "1.2 s strokes" };
            string[][] inBand = { new[] { "Chant", "Bass" }, new[] { "Guttural heave-ho", "Fiddle" }, new[] { "Stomps + claps", "Oom-pah" }, new[] { "Viking choir", "Call + answer" } };
            string[][] noBand = { new[] { "Quiet" }, new[] { "+Heave-ho" }, new[] { "Heave-ho", "+Stomps" }, new[] { "+Opening song", "Heave-ho", "Stomps" } };
            bool band = Cfg.BandSounds.Value;

            // Four boxes, 14 points apart.
            float col = 140f;
            // Boxes are 140 wide and 154 apart, starting at x0 + 12, so the four fill 602 of the
            // 610 card.
            for (int k = 0; k < 4; k++)
            {
                int c = cs[k];
                int beats = Beat.BeatsOf(c), subs = Beat.SubsOf(c), slots = beats * subs;
                float x = x0 + 12f + k * (col + 14);
                bool act = (k == level);
                Fill(IR(x - 2, y0 + 14, col + 4, 360), act ? new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.9f) : new Color(0.62f, 0.45f, 0.17f, 0.25f));
                Fill(IR(x, y0 + 16, col, 356), act ? new Color(0.20f, 0.14f, 0.07f, 0.96f) : new Color(0.07f, 0.05f, 0.035f, 0.9f));
                ITxt(x, y0 + 22, col, 50, Beat.Name(c), act ? Ui.Gold : Ui.Parchment, 36, TextAnchor.MiddleCenter, false);
                IT(x, y0 + 74, col, 20, "step " + (k + 1), Dim, 14, TextAnchor.MiddleCenter, false, 3);

                // A cycle lasts 0.6 s per beat: a 4-beat pattern with 2 subs sweeps its 8 dots in
                // 2.4 s. cur is clamped so tf near 1 cannot pass the last dot.
                float cyc = 0.6f * beats, tf = Mathf.Repeat(clock, cyc) / cyc;
                int cur = Mathf.Min(slots - 1, (int)(tf * slots));
                float step = (col - 24f) / (slots - 1);
                for (int i = 0; i < slots; i++)
                {
                    bool onBeat = (i % subs) == 0;
                    // The lit dot fades from 1 to 0.4 as its slot passes. Beat dots are drawn
                    // larger and paler than sub dots.
                    float lit = (i == cur) ? 1f - (tf * slots - cur) * 0.6f : 0f;
                    Vector2 pd = IP(x + 12 + i * step, y0 + 100);
                    float rd = (onBeat ? 5.6f : 3.6f) * _is;
                    if (lit > 0f) Carve.Dot(pd, rd * 3f, new Color(Amber.r, Amber.g, Amber.b, 0.5f * lit));
                    Carve.Hard(pd, rd + 1.2f * _is, Ink);
                    Carve.Hard(pd, rd, Color.Lerp(onBeat ? new Color(0.85f, 0.78f, 0.62f) : new Color(0.50f, 0.44f, 0.34f), Hot, lit));
                }
                ITxt(x, y0 + 116, col, 22, subs == 3 ? "3 per beat" : "2 per beat", Dim, 15, TextAnchor.MiddleCenter, false);
                ITxt(x, y0 + 142, col, 24, paceLbl[k], act ? Ui.Parchment : Dim, 17, TextAnchor.MiddleCenter, false);
                ITxt(x, y0 + 170, col, 24, spLbl[k], act ? Ui.Gold : Dim, 17, TextAnchor.MiddleCenter, false);

                Fill(IR(x + 14, y0 + 204, col - 28, 2), new Color(0.62f, 0.45f, 0.17f, 0.5f));
                ITxt(x, y0 + 210, col, 20, band ? "THE BAND" : "YOU HEAR", Dim, 14, TextAnchor.MiddleCenter, false);
                // Up to four player rows are drawn under each box.
                for (int r = 0; r < 4; r++)
                {
                    // With the band on, box k lists its own players first and then those of
                    // earlier steps. For k 2 the rows read Stomps + claps, Oom-pah, Guttural
                    // heave-ho and Fiddle; Chant and Bass fall past the fourth row.
                    string name = null; bool mine = false;
                    if (band)
                    {
                        // the crew's band, with this step's player highlighted
                        int s = 0;
                        // The players of steps k down to 0 are read as one flat list, newest
                        // first, and s counts through it. The break leaves only the inner loop;
                        // name != null then stops the outer one.
                        for (int i = k; i >= 0 && name == null; i--)
                            for (int j = 0; j < inBand[i].Length; j++, s++)
                                if (s == r) { name = inBand[i][j]; mine = (i == k); break; }
                    }
                    else if (r < noBand[k].Length)
                    {
                        // A leading + marks a sound added at this step. It highlights the row and
                        // is trimmed off before display.
                        name = noBand[k][r];
                        mine = name.StartsWith("+");
                        name = name.TrimStart('+');
                    }
                    // A missing name ends the rows for this box, since later rows would be empty
                    // too.
                    if (name == null) break;
                    Rect br = IR(x + 12, y0 + 234 + r * 33, col - 24, 28);
                    Fill(new Rect(br.x - 1, br.y - 1, br.width + 2, br.height + 2), Ink);
                    Fill(br, mine ? new Color(0.46f, 0.32f, 0.12f, 0.98f) : new Color(0.16f, 0.12f, 0.08f, 0.95f));
                    ITxt(x + 12, y0 + 234 + r * 33, col - 24, 28, name.Replace("+ ", ""), mine ? Ui.Gold : Dim, 16, TextAnchor.MiddleCenter, false);
                }
            }

            // The speed bar, with the four thresholds, and a flag at the boat's own speed.
            float bx0 = x0 + 30, bx1 = x0 + 580, by = y0 + 440;
            // The bar shows up to 1.25 times the top threshold, leaving room past it for the
            // fastest band.
            float maxShow = hurry * 1.25f;
            Fill(IR(bx0, by - 6, bx1 - bx0, 12), new Color(0.12f, 0.09f, 0.06f));
            float[] th = { 0f, pull, roll, hurry, maxShow };
            for (int k = 0; k < 4; k++)
            {
                // Segment k spans threshold k to k + 1, scaled to the bar. If hurry is 4, maxShow
                // is 5 and roll 2 lands 40% along.
                float a = bx0 + (bx1 - bx0) * th[k] / maxShow, b = bx0 + (bx1 - bx0) * th[k + 1] / maxShow;
                Fill(IR(a + 1, by - 5, b - a - 2, 10), Color.Lerp(new Color(0.55f, 0.4f, 0.18f), Ui.Gold, k / 3f));
                ITxt((a + b) * 0.5f - 40, by + 12, 80, 20, Beat.Name(cs[k]), Dim, 15, TextAnchor.MiddleCenter, false);
            }
            float flag;
            if (live) flag = maxSp;
            else
            {
                // A cross-fade between the four demonstration speeds rather than a snap.
                float[] dm = { pull * 0.5f, (pull + roll) * 0.5f, (roll + hurry) * 0.5f, hurry * 1.12f };
                // The previous demo speed is the one before level, wrapping from 0 back to 3, and
                // the flag eases toward the new speed over 1.2 s.
                float prev = dm[(level + 3) % 4];
                flag = Mathf.Lerp((level == 0 && clock < 0.01f) ? dm[0] : prev, dm[level], Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(clock / 1.2f)));
            }
            // The marker is clamped to the bar, so speeds beyond maxShow pin it to the right end.
            float mx = bx0 + (bx1 - bx0) * Mathf.Clamp01(flag / maxShow);
            Vector2 mp = IP(mx, by - 24f);
            Carve.Hard(mp, 9f * _is, Ink);
            Carve.Hard(mp, 7f * _is, Ui.Parchment);
            Carve.Line(mp + new Vector2(0f, 8f * _is), IP(mx, by - 8f), 3f * _is, Ui.Parchment);
            ITxt(mx - 80, by - 52, 160, 22, live ? "your boat: " + maxSp.ToString("0.0") + " m/s" : "speed",
                 live ? Ui.Gold : Dim, 16, TextAnchor.MiddleCenter, false);

            IntroPoint(0, 10, "Speed is the key", "Pass " + Gd(pull.ToString("0.0")) + " m/s for " + Gd("4/4") + ", " + Gd(roll.ToString("0.0")) + " m/s for " + Gd("2/4") + ", " + Gd(hurry.ToString("0.0")) + " m/s for " + Gd("6/8") + ". Below " + Gd(pull.ToString("0.0")) + " it is " + Gd("12/8") + ".");
            IntroPoint(1, 7, "Slowing down steps back", "Drop " + Gd("12%") + " under a line and stay there for " + Gd("1.5 s") + " and the beat steps down. Each step is a shorter stroke: 3.0, 2.4, 1.8, 1.2 s.");
            IntroPoint(2, 8, "Always on a catch", "A short notice on screen announces the change. It starts on a catch, so the beat never jumps.");
            IntroPoint(3, 9, "The same for every crew", "The speeds are fixed, whatever your crew size. It is the boat's real speed, so sails help too.");
            ITxt(30f, 624f, 1060f, 24f, band ? "Each step adds a player to the band: bass first, a horn only at full gallop." : "12/8 is quiet. 4/4 brings the heave-ho, 2/4 adds foot stomps, and 6/8 opens with a song.", Dim, 17, TextAnchor.MiddleCenter, false);
        }

        /// <summary>
        /// A menu button, lit while the cursor is over it.
        /// </summary>
        /// <returns>True when it is clicked.</returns>
        bool IntroButton(Rect r, string label, bool enabled, float s)
        {
            // The button is lit only when it is enabled and under the cursor. It is drawn only on
            // Repaint, but it is checked for clicks on every event.
            bool hot = enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                Fill(new Rect(r.x - 2 * s, r.y - 2 * s, r.width + 4 * s, r.height + 4 * s), new Color(0.03f, 0.025f, 0.02f, 0.95f));
                Fill(r, hot ? new Color(0.42f, 0.30f, 0.12f, 0.98f) : new Color(0.20f, 0.14f, 0.08f, 0.96f));
                Fill(new Rect(r.x, r.y, r.width, 2 * s), new Color(0.62f, 0.45f, 0.17f, enabled ? 0.9f : 0.30f));
                // The screen rect is converted back to design units, because IT takes design
                // coordinates and applies _is and _io itself.
                IT((r.x - _io.x) / _is, (r.y - _io.y) / _is, r.width / _is, r.height / _is, label,
                   enabled ? (hot ? Hot : Ui.Gold) : new Color(0.60f, 0.55f, 0.45f, 0.7f),
                   24, TextAnchor.MiddleCenter, false, 0);
            }
            return enabled && Click(r);
        }

        // --- invite to the tutorial --------------------------------------------------------
        // The one-time question, with a yes and a no.
        void DrawInvite(float s, Event ev)
        {
            // The scale is capped so the invite panel keeps at least 15 px of margin on each side,
            // and the panel is then centred.
            _is = Mathf.Min(s, (Screen.width - 30f) / InviteW, (Screen.height - 30f) / InviteH);
            _io = new Vector2((Screen.width - InviteW * _is) * 0.5f,
                              (Screen.height - InviteH * _is) * 0.5f);
            bool repaint = ev.type == EventType.Repaint;
            if (repaint)
            {
                Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.25f));
                Ui.PanelBox(IR(0, 0, InviteW, InviteH), _is, 0.98f, 1f);
                // Carve is initialised on each repaint before the page's art can use it.
                Carve.Init();
                IT(30, 26, 700, 50, "Take the Different Strokes tutorial?", Ui.Gold, 32, TextAnchor.MiddleCenter, false, 0);
                Fill(IR(60, 86, 640, 1.5f), new Color(0.62f, 0.45f, 0.17f, 0.6f));
            }
            // The else means a single event can answer the invite only once.
            if (IntroButton(IR(60, 108, 640, 54), "1.  Yes, I want to take the tutorial.", true, _is))
                AnswerInvite(true);
            else if (IntroButton(IR(60, 176, 640, 54), "2.  No. I want to figure it out myself.", true, _is))
                AnswerInvite(false);

            // The hint is drawn only if invite mode is still on after the buttons have been
            // handled.
            if (repaint && InviteMode)
                IT(30, 242, 700, 26, "You can open the tutorial any time with " + Gd("[?]") + ".", Dim, 15, TextAnchor.MiddleCenter, false, 3);

            // Mouse and scroll events are marked used so later GUI code sees them as taken by the
            // dialog.
            if (ev.type == EventType.MouseDown || ev.type == EventType.MouseUp
                || ev.type == EventType.MouseDrag || ev.type == EventType.ScrollWheel)
                ev.Use();
        }

        void DrawIntro(float s)
        {
            // IntroDrawFrame is set only while the overlay is open, so it records the last frame
            // in which the overlay was drawn.
            if (!IntroOpen) return;
            Event ev = Event.current;
            IntroDrawFrame = Time.frameCount;

            // A new page restarts its animations.
            if (_pageSeen != _introPage)
            {
                _pageSeen = _introPage;
                _pageAt = Time.unscaledTime;
                _sigLvSeen = -1;                // the speed page starts its sequence from the beginning
            }

            // The matrix is set to identity because all placement goes through _is and _io. It is
            // restored before every return, including the invite path.
            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;
            // The body style is created once, but its font and style are copied from _small on
            // each call so it follows any change made there.
            if (_introBody == null) _introBody = new GUIStyle(_small);
            _introBody.font = _small.font; _introBody.fontStyle = _small.fontStyle; _introBody.richText = false;
            // The heading and body styles are built once with rich text on, which the Gd, Gn, Rd
            // and Bl markup in labels relies on.
            if (_stH == null)
            {
                _stH = new GUIStyle(_small); _stB = new GUIStyle(_small);
                _stH.richText = _stB.richText = true;
                _stH.clipping = _stB.clipping = TextClipping.Overflow;  // letters overhang their own line box
            }
            // The fonts are reassigned every call, so a late change to Ui.Heading or Ui.Body takes
            // effect without rebuilding the styles.
            _stH.font = Ui.Heading;
            _stB.font = Ui.Body;

            if (InviteMode) { DrawInvite(s, ev); GUI.matrix = oldMatrix; return; }

            // The page panel is fitted and centred in the same way as the invite, using its own
            // PagesW and PagesH.
            _is = Mathf.Min(s, (Screen.width - 30f) / PagesW, (Screen.height - 30f) / PagesH);
            _io = new Vector2((Screen.width - PagesW * _is) * 0.5f, (Screen.height - PagesH * _is) * 0.5f);
            bool repaint = ev.type == EventType.Repaint;
            if (repaint)
            {
                Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.4f));
                Ui.PanelBox(IR(0, 0, PagesW, PagesH), _is, 0.98f, 1f);
                Carve.Init();
            }

            // Tabs
            for (int i = 0; i < IntroPages; i++)
            {
                // Tabs are 204 wide with gaps of 10; tab i starts at 30 + 214 * i.
                const float w = 204f, g = 10f; float bx = 30f + i * (w + g);
                Rect r = IR(bx, 20, w, 50);
                bool on = i == _introPage;
                if (repaint)
                {
                    Fill(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), on ? Ui.Gold : new Color(0.62f, 0.45f, 0.17f, 0.35f));
                    Fill(r, on ? new Color(0.36f, 0.25f, 0.10f, 0.98f) : r.Contains(ev.mousePosition) ? new Color(0.20f, 0.14f, 0.08f, 0.98f) : new Color(0.10f, 0.07f, 0.045f, 0.95f));
                    IT(30f + i * (w + g), 20, w, 50, (i + 1) + "  " + TabNames[i], on ? Ui.Gold : Dim, 19, TextAnchor.MiddleCenter, false, 0);
                }
                // Clicking a tab switches pages, and the next call sees the change and restarts
                // that page's animations.
                if (Click(r)) _introPage = i;
            }
            if (repaint)
            {
                Fill(IR(30, 84, 1060, 2), new Color(0.62f, 0.45f, 0.17f, 0.8f));
                // Titles and colours are indexed by _introPage, so both arrays must hold
                // IntroPages entries.
                string[] titles = { "The minigame IS the path of your oar", "Which arrow turns the boat which way", "Miss the beat and your body pays", "Be the drummer, speed up the crew", "Your speed changes the beat" };
                Color[] cols = { new Color(1f, 0.8f, 0.45f), new Color(0.75f, 0.95f, 0.85f), new Color(1f, 0.62f, 0.55f), new Color(0.8f, 0.92f, 1f), new Color(0.8f, 1f, 0.78f) };
                IT(30, 88, 1060, 32, titles[_introPage], cols[_introPage], 28, TextAnchor.MiddleCenter, false, 0);
                // Page art is drawn only on Repaint; every page index above 3 shows the speed
                // page.
                if (_introPage == 0) ArtRowing();
                else if (_introPage == 1) ArtSteering();
                else if (_introPage == 2) ArtDebuffs();
                else if (_introPage == 3) ArtDrumming();
                else ArtSignatures();
            }

            // Footer
            const float bw = 130f, bh = 46f, gap = 16f; float by = 684f;
            if (repaint)
            {
                Fill(IR(30, by - 10, 1060, 2), new Color(0.62f, 0.45f, 0.17f, 0.5f));
                IT(36, by + 6, 620, 46, "Press " + Gd("[?]") + " any time to open this again.   " + Gd("[Esc]") + " or " + Gd("OK") + " closes it.   Left / right arrows turn the pages.",
                    Dim, 17, TextAnchor.MiddleLeft, false, 3);
            }
            // Buttons are laid out leftward from x 1084: OK, then Next, then Back, 16 apart.
            Rect okRect = IR(1084 - bw, by + 6, bw, bh), nextRect = IR(1084 - bw * 2 - gap, by + 6, bw, bh), backRect = IR(1084 - bw * 3 - gap * 2, by + 6, bw, bh);
            // Back is disabled on the first page and Next on the last, which keeps _introPage in
            // range.
            if (IntroButton(backRect, "< Back", _introPage > 0, _is)) _introPage--;
            if (IntroButton(nextRect, "Next >", _introPage < IntroPages - 1, _is)) _introPage++;
            if (IntroButton(okRect, "OK", true, _is)) CloseIntro();

            // Mouse and scroll events are marked used, as in the invite, after every button has
            // seen them.
            if (ev.type == EventType.MouseDown || ev.type == EventType.MouseUp || ev.type == EventType.MouseDrag || ev.type == EventType.ScrollWheel) ev.Use();
            GUI.matrix = oldMatrix;
        }
    }
}
