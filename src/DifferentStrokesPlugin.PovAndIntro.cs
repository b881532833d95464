/*
 * Draws the rowing HUD with Unity IMGUI and runs the help pop-up. The HUD parts are the ember
 * gauge with its reverse label and key hints, the first-person oar pose with its timing bar, and
 * the cue that announces changes in the ship's stroke level. DrawEmberInner copies the plugin's
 * rhythm, streak, debuff and flash fields into an EmberHud.State. All drawing goes through Fill
 * and Text; Text scales and shrinks strings, measuring widths through a cached TextWidth, and
 * outlines them in black. The pop-up side opens, pages, answers and closes the intro and invite
 * through TickIntro, holding the player's look angles by reflection while it is open. The first
 * time a pop-up opens, EnsurePatches installs Harmony guards on input and menu methods; IntroOpen,
 * IntroDrawFrame and IntroClosedAt feed IntroActive and IntroSuppress.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DifferentStrokes
{
    public partial class DifferentStrokesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds a fresh EmberHud.State on each call, draws a 700×350 ember (times s) centred on
        /// (cx, y), then overlays the reverse label and the two key-hint lines.
        /// </summary>
        private void DrawEmberInner(float cx, float y, float s)
        {
            var state = new EmberHud.State();
            state.C = (float)PhaseNow(); state.Drv = Drv; state.Period = (float)Per;
            state.PerfSec = PerfWin; state.GoodSec = GoodWin;
            state.Right = _side > 0; state.Holding = _holding;
            state.Streak = _streak;
            state.Cap = Cfg.StreakCap;
            state.CatchEvt = _evtCatch; state.FinEvt = _evtFinish;
            // The catch and finish event flags are consumed here: they are copied into the state
            // and then cleared, so each event reaches EmberHud.Draw on only one call.
            _evtCatch = _evtFinish = false;
            state.CatchCol = _colCatch; state.FinCol = _colFinish;
            state.CatchTick = Time.time < _tickCatchUntil; state.FinTick = Time.time < _tickFinishUntil;
            state.CatchTickPhase = _pressPath; state.FinTickPhase = _releasePath;
            // Held is -1 whenever the player is not holding; otherwise it is the held command.
            state.Rev = _rev; state.Held = _holding ? _heldCmd : -1;
            state.NoHints = Cfg.MinimalUi.Value;
            state.BonusPct = Cfg.RhythmFor(_streak) * 100f;
            state.Blister = _blister; state.Sore = _sore;
            // The duration is floored at 0.1 s so the fractions below never divide by zero or a
            // negative setting. For example, _blisterAt 3 s away with DebuffSeconds 6 gives
            // BlisterFrac 0.5.
            float dsec = Mathf.Max(0.1f, Cfg.DebuffSeconds.Value);
            state.BlisterFrac = _blister > 0 ? Mathf.Clamp01((_blisterAt - Time.time) / dsec) : 0f;
            state.SoreFrac = _sore > 0 ? Mathf.Clamp01((_soreAt - Time.time) / dsec) : 0f;
            // The percentages scale the strength by the stack count: strength 0.1 with 2 blisters
            // gives WinPct 20.
            state.WinPct = Cfg.DebuffStrength.Value * _blister * 100f;
            state.ThrustPct = Cfg.DebuffStrength.Value * _sore * 100f;
            state.Speed = Mathf.Max(0f, _gSpeed);
            state.CatchText = _flashCatch; state.FinText = _flashFinish;
            // The age counts up from 0 within a 1.2 s flash window: with _untilCatch 0.5 s away
            // the age is 0.7. A value of -1 means no flash is showing.
            state.CatchAge = Time.time < _untilCatch ? 1.2f - (_untilCatch - Time.time) : -1f;
            state.FinAge = Time.time < _untilFinish ? 1.2f - (_untilFinish - Time.time) : -1f;
            float w = 700f * s, h = 350f * s;
            var ember = new Rect(cx - w * 0.5f, y - h * 0.5f, w, h);
            EmberHud.Draw(ember, s, ref state, _small, StoneAlpha);
            // The REVERSE STROKE label fades in and out with the reverse state.
            _paceVis = Mathf.MoveTowards(_paceVis, _rev ? 1f : 0f, Time.unscaledDeltaTime * 6f);
            // MoveTowards at 6 per unscaled second takes the label from hidden to full in about a
            // sixth of a second. Values below 0.05 skip the draw altogether.
            if (_paceVis > 0.05f)
            {
                _small.fontSize = Mathf.RoundToInt(25f * s);
                Text(new Rect(ember.x, ember.y + 14f * s, ember.width, 26f * s), "REVERSE STROKE",
                    new Color(0.55f, 0.82f, 1f, _paceVis), _small);
            }
            // First sight of the keys: two lines under the ember, fading out after 8 s unless pinned.
            float seen = Mathf.Min(Time.time - _boardedAt, Time.time - _modeAt);
            // Alpha stays at 1 until 6.5 s and then falls linearly to 0 at 8 s; for example, seen
            // = 7.25 gives 0.5.
            float hint = _keysPinned ? 1f : Mathf.Clamp01((8f - seen) / 1.5f);
            if (hint > 0.02f)
            {
                _tiny.fontSize = Mathf.RoundToInt(22f * s);
                // The hint rows start just under the ember but are pulled up so their top stays at
                // least 50 px (scaled) above the bottom of the screen.
                float hy = Mathf.Min(ember.yMax + 4f * s, Screen.height - 50f * s);
                Text(new Rect(ember.x - 60f * s, hy, ember.width + 120f * s, 22f * s),
                    "GREEN keys drive the boat the way you face: forward, or turning away from your oar", new Color(0.55f, 1f, 0.55f, hint), _tinyC);
                Text(new Rect(ember.x - 60f * s, hy + 21f * s, ember.width + 120f * s, 22f * s),
                    "RED keys back it the other way: backward, or turning toward your oar", new Color(1f, 0.52f, 0.46f, hint), _tinyC);
            }
        }
        // The rowing pose: the ideal oar as a ghost, the player's oar over it, and the timing bar below.
        private void DrawPov(float cx, float boxTop, float s)
        {
            // now is the beat phase, used below as a 0..1 position along the bar for the cursor.
            double now = PhaseNow();
            bool right = _side > 0f;

            // The oar pivots 130 px (scaled) to the side of centre that matches the player's oar
            // side.
            Vector2 pivot = new Vector2(cx + (right ? 130f : -130f) * s, boxTop);
            float bodyLen = 180f * s;
            float drv = Drv;
            float baseAngle = OarAngle(Beat.OarPos(now, drv));    // where the oar should be now
            // The ghost is drawn first at 0.32 alpha so the player's oar paints over it.
            DrawOar(pivot, bodyLen, baseAngle, right, new Color(1f, 1f, 1f, 0.32f), s);
            float oarAngle = OarAngle(_oarPos);
            // Colour priority runs failed (red), then holding (amber), then idle (brown).
            var oarNow = _failed ? new Color(0.8f, 0.30f, 0.25f)
                : _holding ? new Color(0.9f, 0.65f, 0.30f)
                : new Color(0.55f, 0.38f, 0.2f);
            DrawOar(pivot, bodyLen, oarAngle, right, oarNow, s);
            Fill(new Rect(pivot.x - 7f * s, pivot.y - 7f * s, 14f * s, 14f * s), new Color(0.15f, 0.15f, 0.15f));

            float len = 360f * s;
            float h = 16f * s;
            var bar = new Rect(cx - len * 0.5f, boxTop + 62f * s, len, h);
            // The panel leaves 56 px (scaled) above the bar for the streak text and 44 px below it
            // for the CATCH/FINISH labels.
            Ui.PanelBox(new Rect(bar.x - 18f * s, bar.y - 56f * s, len + 36f * s, h + 56f * s + 44f * s), s, Cfg.BoxOpacity.Value, 1f);
            // A streak of 3 or more switches the bar into its gold "chain" look.
            bool chain = _streak >= 3;
            // breath swings between 0 and 1 at 7 rad/s; CalmMode holds it at 0.5, which stops the
            // pulsing.
            float breath = Cfg.CalmMode.Value ? 0.5f : 0.5f + 0.5f * Mathf.Sin(Time.time * 7f);
            if (chain)
            {
                Fill(new Rect(bar.x - 7f * s, bar.y - 7f * s, len + 14f * s, h + 14f * s),
                    new Color(1f, 0.78f, 0.15f, 0.2f + 0.25f * breath));
                Fill(new Rect(bar.x - 3f * s, bar.y - 3f * s, len + 6f * s, h + 6f * s),
                    new Color(1f, 0.9f, 0.4f, 0.85f));
            }
            Fill(bar, chain ? Color.Lerp(new Color(0.22f, 0.15f, 0.04f, 0.97f),
                new Color(0.36f, 0.24f, 0.05f, 0.97f), breath) : new Color(0.12f, 0.09f, 0.06f, 0.97f));
            // The drive occupies drv of the stroke, so drv*len is also where the finish mark (cxp)
            // sits.
            Fill(new Rect(bar.x, bar.y, drv * len, h),
                chain
                    ? Color.Lerp(new Color(0.55f, 0.4f, 0.1f, 0.95f), new Color(0.8f, 0.6f, 0.15f, 0.95f), breath)
                    : new Color(0.30f, 0.37f, 0.34f, 0.9f));
            // The windows are converted from seconds to pixels as a fraction of the period:
            // GoodWin 0.2 s, Per 2 s and len 360 give 36 px.
            float good = GoodWin / (float)Per * len;
            float perf = PerfWin / (float)Per * len;
            float cxp = bar.x + drv * len;
            // Each window is drawn at both ends of the bar, because the catch sits at phase 0 and
            // at phase 1, and also centred on the finish at cxp. The green perfect zones are
            // painted over the amber good zones.
            Fill(new Rect(bar.x, bar.y, good, h), new Color(1f, 0.8f, 0.30f, 0.55f));
            Fill(new Rect(bar.xMax - good, bar.y, good, h), new Color(1f, 0.8f, 0.30f, 0.55f));
            Fill(new Rect(cxp - good, bar.y, 2f * good, h), new Color(1f, 0.8f, 0.30f, 0.55f));
            Fill(new Rect(bar.x, bar.y, perf, h), new Color(0.45f, 0.88f, 0.4f, 0.92f));
            Fill(new Rect(bar.xMax - perf, bar.y, perf, h), new Color(0.45f, 0.88f, 0.4f, 0.92f));
            Fill(new Rect(cxp - perf, bar.y, 2f * perf, h), new Color(0.45f, 0.88f, 0.4f, 0.92f));
            if (chain)
            {
                // A 28 px (scaled) highlight sweeps across the bar every 1/0.9 ≈ 1.11 s. It is
                // clamped so it never leaves the bar.
                Fill(new Rect(Mathf.Clamp(bar.x + Mathf.Repeat(Time.time * 0.9f, 1f) * len - 14f * s, bar.x, bar.xMax - 28f * s),
                    bar.y, 28f * s, h), new Color(1f, 1f, 0.75f, 0.30f));
                // In a chain the perfect zones get a gold overlay that pulses with breath.
                var goldL = new Color(1f, 0.95f, 0.5f, 0.45f + 0.4f * breath);
                Fill(new Rect(bar.x, bar.y, perf, h), goldL);
                Fill(new Rect(bar.xMax - perf, bar.y, perf, h), goldL);
                Fill(new Rect(cxp - perf, bar.y, 2f * perf, h), goldL);
                Text(new Rect(cx - 260f * s, bar.y - 50f * s, 520f * s, 34f * s), _tRhythm, Ui.Gold, _small);
            }
            else if (_streak > 0)
            {
                Text(new Rect(cx - 260f * s, bar.y - 50f * s, 520f * s, 34f * s), _tPerfect, Ui.Parchment, _small);
            }
            Fill(new Rect(bar.x + (float)now * len - 1.5f * s, bar.y - 4f * s, 3f * s, h + 8f * s), Ui.Parchment);   // the cursor
            Ui.Frame(bar, chain ? Ui.Gold : Ui.Edge, Mathf.Max(1.5f, 2f * s));
            // Tick marks show where the last press and release landed; each stays until its own
            // deadline.
            if (Time.time < _tickCatchUntil)
                Fill(new Rect(bar.x + _pressPhase * len - 2f * s, bar.y - 8f * s, 4f * s, h + 16f * s), _colCatch);
            if (Time.time < _tickFinishUntil)
                Fill(new Rect(bar.x + _releasePhase * len - 2f * s, bar.y - 8f * s, 4f * s, h + 16f * s), _colFinish);
            // Beat.Wrap of the phase offset, times the period, gives a time distance from the
            // catch (phase 0) or the finish (phase drv). Abs makes early and late count alike
            // against the good window.
            bool catchOk = Mathf.Abs((float)(Beat.Wrap(now) * Per)) < GoodWin;
            bool finishOk = Mathf.Abs((float)(Beat.Wrap(now - drv) * Per)) < GoodWin;
            // In a normal stroke the catch is lit green when it is in its window and the oar is
            // not yet held. In reverse the two labels swap and so do the hold conditions.
            Text(new Rect(bar.x - 30f * s, bar.yMax + 4f * s, 140f * s, 34f * s),
                _rev ? "FINISH" : "CATCH", (_rev ? catchOk && _holding : catchOk && !_holding) ? Ui.Good : Ui.Parchment, _small);
            Text(new Rect(cxp - 70f * s, bar.yMax + 4f * s, 140f * s, 34f * s),
                _rev ? "CATCH" : "FINISH", (_rev ? finishOk && !_holding : finishOk && _holding) ? Ui.Good : Ui.Parchment, _small);

            Text(new Rect(cx - 640f * s, boxTop - 178f * s, 1280f * s, 34f * s), _tHold, Ui.Parchment, _small);
            if (Time.time < _untilCatch) Text(new Rect(cx - 400f * s, boxTop - 142f * s, 800f * s, 44f * s), _flashCatch, _colCatch, _label);
            if (Time.time < _untilFinish) Text(new Rect(cx - 400f * s, boxTop - 100f * s, 800f * s, 44f * s), _flashFinish, _colFinish, _label);
        }

        // One oar: shaft, blade and grip plate, rotated about the pivot; the GUI matrix is restored afterwards.
        private static void DrawOar(Vector2 pivot, float len, float angleDeg, bool right, Color c, float s)
        {
            // RotateAroundPivot multiplies into GUI.matrix, so the matrix is saved here and put
            // back at the end. Otherwise every later draw this frame would stay rotated.
            var m = GUI.matrix;
            float grip = 10f * s;
            float shaftLen = len * 0.35f;
            // The angle is negated on the right side so that the two oars swing as mirror images.
            GUIUtility.RotateAroundPivot(right ? -angleDeg : angleDeg, pivot);
            if (right)
            {
                // The shaft runs from shaftLen behind the pivot on the grip side to len beyond it
                // on the blade side.
                Fill(new Rect(pivot.x - shaftLen, pivot.y - grip * 0.5f, shaftLen + len, grip), c);
                Fill(new Rect(pivot.x + len - 50f * s, pivot.y - 16f * s, 50f * s, 32f * s), c);   // blade
                Fill(new Rect(pivot.x - shaftLen, pivot.y - 8f * s, 22f * s, 16f * s), c);         // grip plate
            }
            else
            {
                // This branch mirrors the right-side branch: the blade is at pivot.x - len and the
                // grip plate ends at shaftLen past the pivot.
                Fill(new Rect(pivot.x - len, pivot.y - grip * 0.5f, len + shaftLen, grip), c);
                Fill(new Rect(pivot.x - len, pivot.y - 16f * s, 50f * s, 32f * s), c);
                Fill(new Rect(pivot.x + shaftLen - 22f * s, pivot.y - 8f * s, 22f * s, 16f * s), c);
            }
            GUI.matrix = m;
        }

        /// <summary>
        /// Tints the white texture with the colour passed through Ui.A and then restores GUI.color,
        /// so the caller's tint is left unchanged.
        /// </summary>
        private static void Fill(Rect r, Color c)
        {
            var old = GUI.color;
            GUI.color = Ui.A(c);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }
        /// <summary>
        /// Lets other classes in the assembly reach the private outlined Text helper.
        /// </summary>
        internal static void TextOut(Rect r, string t, Color c, GUIStyle style) { Text(r, t, c, style); }

        // The size of a given string at a given style never changes, so measure once per
        // (font, size, style) and remember it; the table is dropped wholesale once it grows too large.
        private static float TextWidth(GUIStyle style, string t)
        {
            // The key packs the font's instance id (0 when there is no font), the font size
            // shifted by 4 bits and the FontStyle value into one long.
            long key = ((long)(style.font != null ? style.font.GetInstanceID() : 0) << 24)
                     ^ ((long)style.fontSize << 4) ^ (int)style.fontStyle;
            Dictionary<string, float> per;
            if (!_widths.TryGetValue(key, out per))
            {
                per = new Dictionary<string, float>();
                _widths[key] = per;
            }
            float w;
            if (per.TryGetValue(t, out w)) return w;
            // _widthCount counts the cached strings across all tables. Past 600 every table is
            // dropped, and the current key gets a fresh table because the old one was removed with
            // the rest.
            if (_widthCount > 600)
            {
                _widths.Clear(); _widthCount = 0;
                per = new Dictionary<string, float>();
                _widths[key] = per;
            }
            // The shared _measure content carries the string into CalcSize; only the width is
            // kept.
            _measure.text = t;
            w = style.CalcSize(_measure).x;
            per[t] = w; _widthCount++;
            return w;
        }
        private static void Text(Rect r, string t, Color c, GUIStyle style)
        {
            if (string.IsNullOrEmpty(t)) return;
            // Scale by the text-size setting, then shrink to fit the width.
            int baseSize = style.fontSize;
            // The text-size setting scales the style's base size, with a floor of 13. For example,
            // base 20 at setting 1.5 gives 30.
            int size = Mathf.Max(13, Mathf.RoundToInt(baseSize * Cfg.UiTextSize.Value));
            style.fontSize = size;
            if (!style.wordWrap && r.width > 4f)
            {
                float pw = TextWidth(style, t);
                // The font shrinks in proportion to the overflow, with a floor of 9. A 300 px
                // measure in a 200 px box at size 30 gives floor(30·200/300) = 20. The width is
                // measured at the scaled size, so the cache key includes it.
                if (pw > r.width) style.fontSize = Mathf.Max(9, Mathf.FloorToInt(size * r.width / pw));
            }

            Color oldColor = GUI.color;
            // The outline offset grows with the final font size and is never less than 2 px.
            float outline = Mathf.Max(2f, style.fontSize * 0.075f);
            GUI.color = Ui.A(new Color(0f, 0f, 0f, Mathf.Clamp01(c.a)));
            // Four or eight black copies are placed evenly around a circle at the text's alpha
            // before the coloured label is drawn on top; HudQuality 2 or higher picks eight.
            int steps = Cfg.HudQuality.Value >= 2 ? 8 : 4;
            for (int i = 0; i < steps; i++)
            {
                float a = i * (Mathf.PI * 2f / steps);
                GUI.Label(new Rect(r.x + Mathf.Cos(a) * outline, r.y + Mathf.Sin(a) * outline, r.width, r.height), t, style);
            }
            GUI.color = Ui.A(c);
            GUI.Label(r, t, style);
            GUI.color = oldColor;
            // The style object is shared, so its size is put back. Otherwise the scaling would
            // compound on every call.
            style.fontSize = baseSize;
        }

        // When the ship's stroke level changes, name the new one for two seconds; an announced
        // change shows a countdown of dots beforehand.
        private void DrawSigCue(float s)
        {
            var sh = _aboardShip;
            if (sh == null || Cfg.MinimalUi.Value) return;
            int level = Beat.Level(sh.Code);
            if (_sigSeen < 0) _sigSeen = level;                // first look: quiet
            else if (level != _sigSeen) { _sigUp = level > _sigSeen; _sigSeen = level; _sigAt = Time.time; }

            float cx = Screen.width * 0.5f;
            float top = Screen.height * 0.205f;
            // PendingAt is compared against network time rather than local Time.time.
            double nt = Compat.NetTime();
            bool involved = (_rowing || _drumming) || (Player.m_localPlayer != null && Compat.IsSeated(Player.m_localPlayer));
            // The pending cue appears only in the last 2.4 s before the announced change takes
            // effect.
            if (sh.PendingAt > 0 && sh.PendingAt - nt > 0 && sh.PendingAt - nt < 2.4)
            {
                int nextLevel = Beat.Level(sh.PendingCode);
                bool faster = nextLevel > level;
                // A faster pace is shown to everyone aboard; a slower one only to players who are
                // rowing, drumming or seated.
                if (faster || involved)
                {
                    var col = SigCol[nextLevel];
                    _small.fontSize = Mathf.RoundToInt(18 * s);
                    Text(new Rect(cx - 220f * s, top - 12f * s, 440f * s, 26f * s),
                        (faster ? "Faster: " : "Slower: ") + Beat.Name(sh.PendingCode) + " from the next stroke",
                        new Color(1f, 0.97f, 0.9f, 0.7f), _small);
                    // One dot is shown per 0.6 s remaining, from 1 to 4: 2.0 s left gives
                    // ceil(3.33) = 4, and 0.5 s gives 1.
                    int n = Mathf.Clamp(Mathf.CeilToInt((float)((sh.PendingAt - nt) / 0.6)), 1, 4);
                    // frac climbs from 0 to 1 within each 0.6 s slice, so the lead dot grows from
                    // 3.5 to 5 px (scaled) before the next dot drops off.
                    float frac = 1f - (float)((sh.PendingAt - nt) % 0.6 / 0.6);
                    Carve.Init();
                    for (int i = 0; i < n; i++)
                        Carve.Hard(new Vector2(cx + (i - (n - 1) * 0.5f) * 14f * s, top + 24f * s), (i == 0 ? 3.5f + 1.5f * frac : 2.5f) * s, new Color(col.r, col.g, col.b, i == 0 ? 0.9f : 0.5f));
                }
            }
            float since = Time.time - _sigAt;
            // The name shows for 2.2 s after a change, following the same rule: rises for
            // everyone, drops only for involved players.
            if (since >= 0f && since < 2.2f && (_sigUp || involved))
            {
                var col = SigCol[level];
                // Fades in over 0.2 s and out over the last 0.9 s; since = 1.75 gives (2.2 −
                // 1.75)/0.9 = 0.5.
                float fade = Mathf.Clamp01(since / 0.2f) * Mathf.Clamp01((2.2f - since) / 0.9f);
                _small.fontSize = Mathf.RoundToInt(20 * s);
                Text(new Rect(cx - 260f * s, top - 12f * s, 520f * s, 28f * s),
                    Beat.Name(sh.Code) + ":  a stroke every " + sh.Period.ToString("0.0") + " s",
                    new Color(col.r, col.g, col.b, 0.85f * fade), _small);
            }
        }

        /// <summary>
        /// The pop-up counts as active only while IntroDrawFrame is within 6 frames of now. If
        /// nothing refreshes that stamp, IntroActive goes false even though IntroOpen stays true.
        /// </summary>
        internal static bool IntroActive { get { return IntroOpen && Time.frameCount - IntroDrawFrame <= 6; } }
        internal static bool IntroSuppress
        {
            get
            {
                float sinceClosed = Time.unscaledTime - IntroClosedAt;
                // Suppression also lasts 0.25 s after closing, and up to 3 s while the left mouse
                // button is still held, so a click that began on the pop-up does not spill into
                // game input.
                return IntroActive || sinceClosed < 0.25f || (sinceClosed < 3f && Input.GetMouseButton(0));
            }
        }

        /// <summary>
        /// Runs at most once; _guardsDead stops a reinstall after DisableGuards. _patched is set
        /// before the config check, so the "switched off" message is logged only once.
        /// </summary>
        private static void EnsurePatches()
        {
            if (_patched || _guardsDead) return;
            _patched = true;
            if (!Cfg.IntroGuards.Value) { Log.LogInfo("DifferentStrokes: popup input guards are switched off in the config; nothing is patched."); return; }
            _introHarmony = new Harmony("veldetec.differentstrokes.intro");
            // The TakeInput methods get postfixes and Menu.Show gets a prefix; ApplyGuard skips
            // TakeInput overloads that do not return bool.
            ApplyGuard(typeof(Player), "TakeInput", "TakeInputPost", prefix: false);
            ApplyGuard(typeof(PlayerController), "TakeInput", "TakeInputPost", prefix: false);
            ApplyGuard(typeof(Menu), "Show", "ShowPre", prefix: true);
        }

        // Patches every method of that name declared on the type; a postfix only goes on bool-returning ones.
        private static void ApplyGuard(Type type, string target, string ours, bool prefix)
        {
            // applied counts the overloads that were patched, so the "not found" warning fires
            // only when none were.
            int applied = 0;
            try
            {
                foreach (MethodInfo m in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != target) continue;
                    if (!prefix && m.ReturnType != typeof(bool)) continue;
                    try
                    {
                        // The handler is looked up by name as a static non-public method on
                        // IntroPatches.
                        var hm = new HarmonyMethod(typeof(IntroPatches).GetMethod(ours, BindingFlags.Static | BindingFlags.NonPublic));
                        // Priority.Last makes this patch run after any other patches on the same
                        // method.
                        hm.priority = Priority.Last;
                        if (prefix) _introHarmony.Patch(m, prefix: hm);
                        else _introHarmony.Patch(m, postfix: hm);
                        applied++;
                        // Lists the other Harmony owners on the method, leaving out this plugin's
                        // own id.
                        Patches info = Harmony.GetPatchInfo(m);
                        if (info != null)
                        {
                            var others = new List<string>();
                            foreach (string owner in info.Owners)
                                if (owner != "veldetec.differentstrokes.intro") others.Add(owner);
                            Log.LogInfo("DifferentStrokes: pop-up guard on " + type.Name + "." + target + " applied"
                                + (others.Count > 0 ? " (other patches here from: " + string.Join(", ", others.ToArray()) + "; ours runs last and only acts while the pop-up is open)" : "")
                                + ".");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The per-overload catch lets the remaining overloads still be patched
                        // after one fails.
                        Log.LogWarning("DifferentStrokes: could not guard " + type.Name + "." + target + " (" + ex.Message + "); the pop-up still works from the keyboard.");
                    }
                }
                if (applied == 0)
                    Log.LogWarning("DifferentStrokes: " + type.Name + "." + target + " not found; that pop-up guard is skipped.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("DifferentStrokes: could not guard " + type.Name + "." + target + " (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Sets _guardsDead first so EnsurePatches will never reinstall, and closes the pop-up. Any
        /// failure while unpatching is swallowed so that only the warning remains.
        /// </summary>
        internal static void DisableGuards(Exception e)
        {
            _guardsDead = true;
            IntroOpen = false;
            try
            {
                if (_introHarmony != null) _introHarmony.UnpatchSelf();
            }
            catch (Exception) { }
            Log.LogWarning("DifferentStrokes: a pop-up guard failed (" + (e != null ? e.Message : "?") + "); the guards were removed.");
        }

        /// <summary>
        /// The question key counts from either of the two configured shortcuts, read through
        /// KeyIn.Down.
        /// </summary>
        private static bool QuestionPressed() { return KeyIn.Down(QuestionLeftShift) || KeyIn.Down(QuestionRightShift); }
        private static bool Pressed(KeyCode k) { return Input.GetKeyDown(k); }

        /// <summary>
        /// Applies the cursor release and then the look hold; both do nothing unless a pop-up is
        /// open.
        /// </summary>
        internal static void IntroLate()
        {
            IntroCursor();
            if (Inst != null) Inst.HoldLookNow();
        }
        internal static void IntroCursor()
        {
            // While the pop-up is open, the cursor is forced unlocked and visible each time this
            // runs, from TickIntro and from IntroLate.
            if (!IntroOpen) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private bool OpenIntro() { return OpenPopup(false); }
        /// <summary>
        /// The invite opens only if the tutorial question has never been answered.
        /// </summary>
        private bool OpenInvite() { return Cfg.TutorialChoice.Value == TutorialAnswer.NotAsked && OpenPopup(true); }
        private bool OpenPopup(bool invite)
        {
            // Returns false without changing anything if a pop-up is already open.
            if (IntroOpen) return false;
            EnsurePatches();
            IntroDrawFrame = Time.frameCount;
            IntroOpen = true;
            InviteMode = invite;
            _introPage = 0;
            _lockOk = false;
            // Remember the player's look direction so it can be held while the pop-up is open.
            try
            {
                Player p = Player.m_localPlayer;
                if (p != null)
                {
                    var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    // The look fields on Character are looked up once and cached. Yaw is kept as
                    // an object, while pitch is cast to float; if the cast fails, the catch leaves
                    // _lockOk false.
                    if (_fYaw == null) _fYaw = typeof(Character).GetField("m_lookYaw", flags);
                    if (_fPitch == null) _fPitch = typeof(Character).GetField("m_lookPitch", flags);
                    if (_fYaw != null && _fPitch != null)
                    {
                        _lockYaw = _fYaw.GetValue(p);
                        _lockPitch = (float)_fPitch.GetValue(p);
                        _lockOk = true;
                    }
                }
            }
            catch (Exception)
            {
                _lockOk = false;
            }
            // The pop-up opens even when the look lock could not be captured.
            return true;
        }
        private void CloseIntro()
        {
            IntroOpen = false;
            InviteMode = false;
            // Uses unscaled time so the comparison in IntroSuppress stays consistent.
            IntroClosedAt = Time.unscaledTime;
        }
        /// <summary>
        /// Either answer is saved, so OpenInvite will not offer the invite again. Yes keeps the
        /// pop-up open and turns it into the intro at page 0; no closes it.
        /// </summary>
        private void AnswerInvite(bool yes)
        {
            Cfg.TutorialChoice.Value = yes ? TutorialAnswer.Accepted : TutorialAnswer.Declined;
            if (yes)
            {
                InviteMode = false;
                _introPage = 0;
                IntroDrawFrame = Time.frameCount;
                return;
            }
            CloseIntro();
        }
        internal void HoldLookNow()
        {
            // Writes the saved yaw and pitch back each time it runs. Any failure clears _lockOk so
            // it stops trying.
            if (!IntroOpen || !_lockOk) return;
            try
            {
                Player p = Player.m_localPlayer;
                if (p != null)
                {
                    _fYaw.SetValue(p, _lockYaw);
                    _fPitch.SetValue(p, _lockPitch);
                }
            }
            catch (Exception)
            {
                _lockOk = false;
            }
        }

        private void TickIntro(Player p)
        {
            // The pop-up closes when there is no player, when the player is dead, or when the
            // player is not aboard a ship.
            if (p == null || p.IsDead() || (_aboardShip == null && IntroOpen))
            {
                if (IntroOpen) CloseIntro();
                return;
            }
            // free means no chat, console, text input or menu has focus; keys are read only then.
            bool free = (Chat.instance == null || !Chat.instance.HasFocus())
                && !global::Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible();
            // An open menu closes the pop-up.
            if (IntroOpen && Menu.IsVisible())
            {
                CloseIntro();
                return;
            }
            if (IntroOpen)
            {
                // The look is held even while another input has focus; only key handling waits for
                // free.
                HoldLookNow();
                if (!free) return;
                IntroCursor();
                if (Pressed(KeyCode.Escape))
                {
                    // Records the frame of the Escape press that closed the pop-up.
                    IntroEscFrame = Time.frameCount;
                    CloseIntro();
                    return;
                }
                if (InviteMode)
                {
                    // Returning after a yes keeps this frame's keys from also being read as page
                    // keys.
                    if (Pressed(KeyCode.Alpha1) || Pressed(KeyCode.Keypad1)) { AnswerInvite(true); return; }
                    if (Pressed(KeyCode.Alpha2) || Pressed(KeyCode.Keypad2)) AnswerInvite(false);
                    return;
                }
                if (QuestionPressed())
                {
                    CloseIntro();
                    return;
                }
                // A and D mirror the arrow keys, and the page stays clamped to 0..IntroPages-1.
                if (Pressed(KeyCode.RightArrow) || Pressed(KeyCode.D)) _introPage = Mathf.Min(IntroPages - 1, _introPage + 1);
                if (Pressed(KeyCode.LeftArrow) || Pressed(KeyCode.A)) _introPage = Mathf.Max(0, _introPage - 1);
            }
            else if (_aboardShip != null && Compat.InputAllowed() && QuestionPressed())
            {
                OpenIntro();
            }
        }

        /// <summary>
        /// Maps pop-up layout units to the screen through the origin _io and scale _is; with _io
        /// (100, 50) and _is 2, IR(10, 10, 20, 5) gives (120, 70, 40, 10).
        /// </summary>
        private Vector2 IP(float x, float y) { return new Vector2(_io.x + x * _is, _io.y + y * _is); }
        private Rect IR(float x, float y, float w, float h) { return new Rect(_io.x + x * _is, _io.y + y * _is, w * _is, h * _is); }

        /// <summary>
        /// Wraps text in rich-text colour and bold tags; the helpers below fix the hue for each.
        /// </summary>
        private static string C(string hex, string t) { return "<color=#" + hex + "><b>" + t + "</b></color>"; }
        private static string Gd(string t) { return C("FFDC6B", t); }
        private static string Gn(string t) { return C("8DFF7A", t); }
        private static string Rd(string t) { return C("FF7B6B", t); }
        private static string Bl(string t) { return C("7FC4FF", t); }
        private static string Am(string t) { return C("FFA040", t); }

        // kind: 0 heading, 1 body, 2 bold body, 3 italic body.
        private void IT(float x, float y, float w, float h, string t, Color c, int size, TextAnchor a, bool wrap, int kind)
        {
            // IMGUI runs OnGUI for several event types, so drawing happens only on Repaint.
            if (Event.current.type != EventType.Repaint) return;
            GUIStyle st = kind == 0 ? _stH : _stB;
            st.fontStyle = kind == 3 ? FontStyle.Italic : kind == 2 ? FontStyle.Bold : FontStyle.Normal;
            // A heading with no font set falls back to bold.
            if (kind == 0 && st.font == null) st.fontStyle = FontStyle.Bold;
            // The size scales with the pop-up and is never below 11.
            st.fontSize = Mathf.Max(11, Mathf.RoundToInt(size * _is));
            st.alignment = a;
            st.wordWrap = wrap;
            Rect r = IR(x, y, w, h);
            Color old = GUI.color;
            GUI.color = Ui.A(c);
            GUI.Label(r, t, st);
            GUI.color = old;
        }
        private void ITxt(float x, float y, float w, float h, string t, Color c, int size, TextAnchor a, bool wrap)
        {
            // Sizes below 20 use body text; anything larger uses the heading style.
            IT(x, y, w, h, t, c, size, a, wrap, size < 20 ? 1 : 0);
        }

        private static bool Click(Rect r)
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
            {
                // Consuming the mouse-down stops later controls in the same pass from also taking
                // the click.
                e.Use();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Modifiers become Shift, Ctrl or Alt, and others keep their enum name, each followed by
        /// "+". For example, Shift with Keypad3 gives "Shift+Num 3".
        /// </summary>
        private static string KeyLabel(KeyboardShortcut k)
        {
            string mods = "";
            foreach (KeyCode c in k.Modifiers)
                mods += (c == KeyCode.LeftShift || c == KeyCode.RightShift ? "Shift"
                    : c == KeyCode.LeftControl || c == KeyCode.RightControl ? "Ctrl"
                    : c == KeyCode.LeftAlt || c == KeyCode.RightAlt ? "Alt"
                    : c.ToString()) + "+";
            // Keypad digits come from the offset from Keypad0, because the enum values are
            // consecutive.
            if (k.MainKey >= KeyCode.Keypad0 && k.MainKey <= KeyCode.Keypad9)
                return mods + "Num " + (k.MainKey - KeyCode.Keypad0).ToString();
            return mods + KeyLabelMain(k);
        }
        private static string KeyLabelMain(KeyboardShortcut k)
        {
            switch (k.MainKey)
            {
                case KeyCode.Semicolon: return ";";
                case KeyCode.Slash: return "/";
                case KeyCode.Backslash: return "\\";
                case KeyCode.Space: return "SPACE";
                case KeyCode.Return: return "ENTER";
                case KeyCode.LeftShift: return "SHIFT";
                case KeyCode.Comma: return ",";
                case KeyCode.Period: return ".";
                // Other keys drop "Alpha" and "Arrow" from their enum name: Alpha5 becomes "5" and
                // LeftArrow becomes "Left".
                default: return k.MainKey.ToString().Replace("Alpha", "").Replace("Arrow", "");
            }
        }
        // 0 up, 1 down, 2 left, 3 right, -1 not an arrow key.
        private static int ArrowDir(KeyboardShortcut k)
        {
            if (k.MainKey == KeyCode.UpArrow) return 0;
            if (k.MainKey == KeyCode.DownArrow) return 1;
            if (k.MainKey == KeyCode.LeftArrow) return 2;
            if (k.MainKey == KeyCode.RightArrow) return 3;
            return -1;
        }
    }
}
