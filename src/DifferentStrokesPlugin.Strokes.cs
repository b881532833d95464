using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DifferentStrokes
{
    public partial class DifferentStrokesPlugin : BaseUnityPlugin
    {
        // Timing error of the finish, in seconds. Works forwards, and for the reversed pull as
        // well, where the stroke ends back at the catch rather than at the drive point.
        private double FinishErrSec(double phase)
        {
            if (_rev)
            {
                // The error is the time held, plus the catch's own error, minus the reach time.
                // With Drv 0.6 and Per 2 the reach is 0.8 s, so holding 0.9 s after a catch 0.05 s
                // early is 0.05 s late. A negative result means early.
                double held = UnityEngine.Time.time - _holdStart + _pressErrSec;
                double reach = (1.0 - Drv) * Per;   // how long the reach part runs
                return held - reach;
            }
            double press = _pressPhase;
            // Floor wraps both phase distances into [0, 1), so a press late in one cycle still
            // measures forward into the next. With Drv 0.5, a press at 0.95 and now at 0.55 give
            // dS 0.6 and tS 0.55, so the release is 0.05 of a period late.
            double dS = phase - press - Math.Floor(phase - press);
            double tS = Drv - press - Math.Floor(Drv - press);
            return (dS - tS) * Per;
        }

        // --- input: reads the key AND, optionally, a gamepad button ---

        private static bool AltDown(ConfigEntry<KeyboardShortcut> e)
        { return e != null && e.Value.MainKey != KeyCode.None && KeyIn.Down(e.Value); }
        private static bool AltHeld(ConfigEntry<KeyboardShortcut> e)
        { return e != null && e.Value.MainKey != KeyCode.None && KeyIn.Held(e.Value); }

        // Numpad 0 sends Insert when Num Lock is off, so one shortcut covers both.
        private static bool SwapPressed()
        {
            var k = Cfg.SwapKey.Value;
            if (KeyIn.Down(k)) return true;
            return k.MainKey == KeyCode.Keypad0 && UnityEngine.Input.GetKeyDown(KeyCode.Insert);
        }

        internal static bool RowingNow { get { return Inst != null && Inst._rowing; } }

        // A rapid tap of one arrow while rowing should count as many strokes, and in the same order.
        // Read which arrow went down the frame it goes down; order falls out of the frames it spans.

        private static int ReadCmdDown()
        {
            // With several keys down in one frame, the first listed wins. -1 means none.
            if (KeyIn.Down(Cfg.KeyFwd.Value)   || AltDown(Cfg.PadFwd))   return 0;
            if (KeyIn.Down(Cfg.KeyBack.Value)  || AltDown(Cfg.PadBack))  return 1;
            if (KeyIn.Down(Cfg.KeyLeft.Value)  || AltDown(Cfg.PadLeft))  return 2;
            if (KeyIn.Down(Cfg.KeyRight.Value) || AltDown(Cfg.PadRight)) return 3;
            return -1;
        }

        /// <summary>
        /// The same codes appear in ReadCmdDown, CmdPressed and Classify, so change them together.
        /// </summary>
        private static bool CmdDownEvent(int cmd)
        {
            switch (cmd)
            {
                case 0: return KeyIn.Down(Cfg.KeyFwd.Value)   || AltDown(Cfg.PadFwd);
                case 1: return KeyIn.Down(Cfg.KeyBack.Value)  || AltDown(Cfg.PadBack);
                case 2: return KeyIn.Down(Cfg.KeyLeft.Value)  || AltDown(Cfg.PadLeft);
                case 3: return KeyIn.Down(Cfg.KeyRight.Value) || AltDown(Cfg.PadRight);
                default: return false;
            }
        }

        // A buffered tap only counts while the key is still held.
        // Otherwise a released key would stay "buffered" and fire a stroke later.
        private void UpdateKeyStack(bool allowed, bool addNew)
        {
            // The loop walks backwards so RemoveAt skips nothing. It drops everything when not
            // allowed, any key no longer held, and any tap older than 0.6 s plus one period.
            for (int i = _kStack.Count - 1; i >= 0; i--)
                if (!allowed || !CmdPressed(_kStack[i].cmd) ||
                    Time.time - _kStack[i].t > 0.6f + Per) _kStack.RemoveAt(i);
            if (!allowed || !addNew) return;
            for (int c = 0; c < 4; c++)
            {
                if (!CmdDownEvent(c)) continue;
                // There is one entry per command: a re-tap moves it to the end with a fresh time.
                // Several commands can enter in one frame, unlike ReadCmdDown, which returns only
                // the first.
                for (int i = _kStack.Count - 1; i >= 0; i--) if (_kStack[i].cmd == c) _kStack.RemoveAt(i);
                _kStack.Add(new KeyEv { cmd = c, t = Time.time });
            }
        }

        // Only recent taps count; the newest one wins.
        private int NextBufferedCmd()
        {
            int pick = -1; float t = -1f;
            for (int i = 0; i < _kStack.Count; i++)
            {
                float age = Time.time - _kStack[i].t;
                if (age > KeyBuffer + Cfg.PressCooldown.Value) continue;
                // Strict > keeps the first of equal times. Taps from one frame share a time and
                // sit in command order, so the lowest code wins among them.
                if (_kStack[i].t > t) { t = _kStack[i].t; pick = _kStack[i].cmd; }
            }
            return pick;
        }

        private static bool CmdPressed(int cmd)
        {
            switch (cmd)
            {
                case 0: return KeyIn.Held(Cfg.KeyFwd.Value)   || AltHeld(Cfg.PadFwd);
                case 1: return KeyIn.Held(Cfg.KeyBack.Value)  || AltHeld(Cfg.PadBack);
                case 2: return KeyIn.Held(Cfg.KeyLeft.Value)  || AltHeld(Cfg.PadLeft);
                case 3: return KeyIn.Held(Cfg.KeyRight.Value) || AltHeld(Cfg.PadRight);
                default: return false;
            }
        }

        // Backwards is always reversed; a turn is reversed when it points to the oar's own side.
        private static void Classify(int cmd, float oarSide, out bool rev, out float td)
        {
            td = cmd == 3 ? 1f : cmd == 2 ? -1f : 0f;
            // A turn whose sign matches the oar side pulls reversed.
            rev = cmd == 1 || (td != 0f && td == oarSide);
        }

        private void StartRowing(Player p, CrewShip ship, ZDO zdo)
        {
            _rowing = true; _rowShip = ship; ship.LocalRowing = true;

            FlashGuide(false);
            _startLocal = ship.transform.InverseTransformPoint(p.transform.position);
            _lastActivity = Time.time; _nextStrokeOk = Time.time + 0.2f;
            ResetStroke();

            _side = DefaultSide(p, ship);
            zdo.Set(Keys.Side, _side);
            zdo.Set(Keys.Ver, Version);

            // Taking the arrow keys for ourselves also stops the ship from steering off them.
            EnsureInputGuard();
            SetFlag(zdo, true);

            // Sit down with an emote unless already attached to a seat.
            if (!p.IsAttached()) Compat.StartSitEmote(p);
        }
        private void StopRowing(Player p, ZDO zdo)
        {
            _rowing = false;
            if (_rowShip != null) _rowShip.LocalRowing = false;
            _rowShip = null; ResetStroke();
            // The zdo may be null, and local state is reset regardless.
            if (zdo != null)
            {
                SetFlag(zdo, false); zdo.Set(Keys.Streak, 0, false); zdo.Set(Keys.Rev, false);
            }

            if (p != null) Compat.StopSitEmote(p);
        }

        // ==================== rowing ====================

        private float PerfWin { get { return Mathf.Max(0.025f, Cfg.PerfectSeconds.Value * _winScaleP); } }
        private float GoodWin
        {
            get {
                // Blisters shrink the good window: GoodSeconds 0.2, DebuffStrength 0.1 and 3
                // stacks give 0.14.
                float g = Mathf.Max(PerfWin + 0.03f,
                    Cfg.GoodSeconds.Value * _winScale * (1f - Cfg.DebuffStrength.Value * _blister));
                // A long streak tightens the good window towards the perfect one.
                float top = Mathf.Clamp01((_streak - 6f) / 4f);
                // top is 0 up to a streak of 6 and 1 from 10, with 8 giving 0.5 before easing.
                // From 10 on, the good window is only 0.02 wider than perfect.
                return Mathf.Lerp(g, PerfWin + 0.02f, Beat.Ease(top));
            }
        }
        // How speed and streak reflect in the graded windows: tighter as they rise, relaxing as they fall.
        private void UpdateWindows()
        {
            // Negative speed counts as 0, and t reaches 1 at WindowShrinkSpeed.
            float t = Mathf.Clamp01(Mathf.Max(0f, _gSpeed) / Cfg.WindowShrinkSpeed.Value);
            // This is frame-rate independent: each frame closes 1 - e^(-dt/0.6) of the gap, about
            // 2.7% at 60 fps.
            float tr = 1f - Mathf.Exp(-Time.deltaTime / 0.6f);   // about a second to settle either way
            // streak progress, rowing or drumming
            float streakT = Mathf.Clamp01((float)(_drumming ? _drumStreak : _streak) / Cfg.StreakCap);
            // With a min scale below 1, Max keeps the larger scale. A window tightens only as far
            // as the weaker of speed and streak allows, so both must be high for the full squeeze.
            float d = Mathf.Max(Mathf.Lerp(1f, Cfg.WindowMinScale.Value, t),
                                Mathf.Lerp(1f, Cfg.WindowMinScale.Value, streakT));
            float p = Mathf.Max(Mathf.Lerp(1f, Cfg.PerfectMinScale.Value, t),
                                Mathf.Lerp(1f, Cfg.PerfectMinScale.Value, streakT));
            _winScale = Mathf.Lerp(_winScale, d, tr); _winScaleP = Mathf.Lerp(_winScaleP, p, tr);
        }
        /// <summary>
        /// DebuffStrength 0.1 with 3 sore stacks gives 0.7.
        /// </summary>
        private float Strength { get { return 1f - Cfg.DebuffStrength.Value * _sore; } }

        // Debuff event counters are shared separately from the visible stacks, so other players
        // see every debuff even when several land between updates.

        private void SyncDebuffs(Player p, ZDO zdo)
        {
            if (_blisterEvt != _shBlEvt) { zdo.Set(Keys.BlisterEvt, _blisterEvt, false); _shBlEvt = _blisterEvt; }
            if (_soreEvt != _shSoEvt)    { zdo.Set(Keys.SoreEvt, _soreEvt, false); _shSoEvt = _soreEvt; }

            // The UI is re-applied only when the count changes or the expiry moves by over 0.5 s.
            bool blisterChanged = _blister != _shBl || Mathf.Abs(_blisterAt - _shBlAt) > 0.5f;
            bool soreChanged    = _sore    != _shSo || Mathf.Abs(_soreAt    - _shSoAt) > 0.5f;

            if (blisterChanged)
            {
                DebuffUi.Apply(p, 0, _blister, _blisterAt - Time.time, true);
                // Only the count is shared, and only on change. The expiry stays local.
                if (_blister != _shBl) zdo.Set(Keys.Blister, _blister, false);
                _shBl = _blister; _shBlAt = _blisterAt;
            }
            if (soreChanged)
            {
                DebuffUi.Apply(p, 1, _sore, _soreAt - Time.time, true);
                if (_sore != _shSo) zdo.Set(Keys.Sore, _sore, false);
                _shSo = _sore; _shSoAt = _soreAt;
            }
        }

        // Stacks expire one at a time.
        private void TickDebuffs()
        {
            float s = Cfg.DebuffSeconds.Value;
            // One stack falls per expiry, and the next gets a full DebuffSeconds, so three stacks
            // take three periods to clear.
            if (_blister > 0 && Time.time >= _blisterAt) { _blister--; _blisterAt = Time.time + s; }
            if (_sore    > 0 && Time.time >= _soreAt)    { _sore--;    _soreAt    = Time.time + s; }
        }

        private void AddDebuff(bool blisterHands)
        {
            if (!Cfg.Debuffs.Value) return;
            float at = Time.time + Cfg.DebuffSeconds.Value;
            if (blisterHands) _blisterEvt++; else _soreEvt++;
            // Each new debuff resets the whole stack's expiry. Stacks cap at 3, but the event
            // count above still rises.
            if (blisterHands) { if (_blister < 3) _blister++; _blisterAt = at; }
            else              { if (_sore    < 3) _sore++;    _soreAt = at; }
        }
        

        private float Grade(float errAbsSeconds)
        {
            // Grace comes off first: with 0.03 of grace, a 0.07 s error is graded as 0.04.
            errAbsSeconds = Mathf.Max(0f, errAbsSeconds - Cfg.LatencyGrace.Value);
            // wl stays at least 0.02 above the perfect window, so the lerp below never divides by
            // zero.
            float w = PerfWin; float wl = Mathf.Max(GoodWin, w + 0.02f);
            if (errAbsSeconds <= w) return 1f;
            // Good grades fall linearly from 0.85 to 0.4 across the band. With w 0.05 and wl 0.15,
            // a 0.10 error gives 0.625. Only the perfect window scores 1.
            if (errAbsSeconds <= wl) return Mathf.Lerp(0.85f, 0.4f, (errAbsSeconds - w) / (wl - w));
            return 0f;
        }

        // Which side the oar starts on, from where the player sits on the ship.
        // Returns +1 or -1.
        private static float DefaultSide(Player p, CrewShip ship)
        {
            float x = ship.transform.InverseTransformPoint(p.transform.position).x;
            // Within 0.2 of the centreline, the side defaults to +1.
            if (Mathf.Abs(x) < 0.2f) return 1f;
            // This gives +1 when the player's right points towards the side of the ship they sit
            // on.
            return Vector3.Dot(ship.transform.right * Mathf.Sign(x), p.transform.right) >= 0f ? 1f : -1f;
        }

        // Which side of the ship the oar is on; 0 when it lies along the keel rather than across it.
        private float OarShipSide(Player p)
        {
            if (_rowShip == null) return 0f;
            // _side flips the player's right to where the oar points, and d is near ±1 when the
            // oar lies across the ship.
            float d = Vector3.Dot(p.transform.right * _side, _rowShip.transform.right);
            return Mathf.Abs(d) < 0.3f ? 0f : Mathf.Sign(d);
        }


        private void BeginStroke(Player p, ZDO zdo, double phase, int cmd)
        {
            bool rev; float td;
            Classify(cmd, _side, out rev, out td);
            _rev = rev; _heldCmd = cmd;
            // Forwards the catch is at the start of the cycle, reversed it is at the drive point.
            double err = Beat.Wrap(phase - (rev ? Drv : 0d)) * Per;
            _pressErrSec = (float)err;
            float abs = Mathf.Abs((float)err);
            float q = Grade(abs);

            // The stroke's stamina is paid here, at the catch.
            float cost = Cfg.StaminaPerStroke.Value * (1f + 0.15f * _sore);
            bool noStamina = false;
            if (cost > 0f)
            {
                // Stamina is spent only when the whole cost is available. A zero cost never fails
                // the catch.
                noStamina = !p.HaveStamina(cost);
                if (noStamina)
                {
                    // Without enough stamina the stroke counts as a miss.
                    q = 0f;
                }
                else p.UseStamina(cost);
            }

            _holding = true; _holdStart = Time.time; _lastActivity = Time.time;
            // _exhausted stops the finish adding a sore stack on top of the exhaustion.
            _catchQ = q; _failed = q <= 0f; _exhausted = noStamina;

            // A good catch leaves the streak alone; it grows only at the finish.
            if (q <= 0f) _streak = 0;
            zdo.Set(Keys.Streak, _streak, false);
            _untilCatch = Time.time + 1.2f; _untilFinish = 0f;
            _pressPhase = (float)phase; _pressRev = rev; _pressPath = Beat.PathPhase(phase, Drv, rev);
            _tickCatchUntil = Time.time + 2.5f; _tickFinishUntil = 0f;
            _evtCatch = true;

            float turn = 0f;
            if (noStamina) { _flashCatch = "EXHAUSTED"; _colCatch = Ui.Bad; }
            else if (_failed)
            {
                bool early = err < 0;
                AddDebuff(true);
                // A missed catch may veer the boat, depending on the oar's side and how far off it was.
                float os = OarShipSide(p);
                if (Cfg.MissSteering.Value && os != 0f)
                    turn = (early ? os : -os) * Mathf.Lerp(0.5f, 1f, Mathf.Clamp01((abs - Cfg.GoodSeconds.Value) / 0.5f));
                _flashCatch = (early ? "TOO EARLY" : "TOO LATE") + (turn == 0f ? "" : (turn > 0f ? "  (veering starboard)" : "  (veering port)"));
                _colCatch = Ui.Bad;
            }
            else if (q >= 1f) { _flashCatch = "CATCH: PERFECT"; _colCatch = Ui.Good; }
            else { _flashCatch = "CATCH: GOOD"; _colCatch = Ui.Ok; }

            // The catch shares only its 0.65 part of the quality, and the finish replaces it with
            // the whole.
            zdo.Set(Keys.Quality, _failed ? 0f : q * 0.65f * Strength);
            zdo.Set(Keys.Turn, turn);
            zdo.Set(Keys.Rev, rev); zdo.Set(Keys.Cmd, cmd, false);
            zdo.Set(Keys.Err, Mathf.Clamp((float)err, -0.8f, 0.8f));
            // Cleared so the new catch isn't paired with the previous finish error.
            zdo.Set(Keys.FinErr, 0f);
            zdo.Set(Keys.Time, (long)(Compat.NetTime() * 1000.0));
            zdo.Set(Keys.Stroke, zdo.GetInt(Keys.Stroke, 0) + 1, false);
        }

        private void EndStroke(ZDO zdo, double phase, bool forced)
        {

            _holding = false; _heldCmd = -1;
            _strokeEndAt = Time.time;
            _nextStrokeOk = Time.time + Cfg.PressCooldown.Value;
            _lastActivity = Time.time;

            // Grade the release against the finish point.
            double err = FinishErrSec(phase);
            float finishQ = forced ? 0f : Grade(Mathf.Abs((float)err));
            // Runs before the failed-catch return, so a failed catch can still add a sore stack,
            // except when it failed for lack of stamina.
            if (forced || finishQ <= 0f) { if (!_exhausted) AddDebuff(false); }

            // A failed catch has already been reported.
            if (_failed) {
                _failed = false;
                return;
            }

            // The stroke's own quality is the two windows it was judged on, and nothing to do with speed.
            float quality = (0.65f * _catchQ + 0.35f * finishQ) * Strength;

            // Both windows perfect adds one. Both graded costs two, never going below 0. A missed
            // finish or a forced end resets the streak.
            if (!forced && finishQ >= 1f && _catchQ >= 1f) _streak++;
            else if (!forced && finishQ > 0f && _catchQ > 0f) _streak = Mathf.Max(0, _streak - 2);
            else _streak = 0;
            zdo.Set(Keys.Streak, _streak, false);

            // Forced strokes short-circuit before the increment, so they never count towards the
            // tutorial.
            if (!forced && ++_strokesDone >= 8 && !Cfg.TutorialDone.Value) Cfg.TutorialDone.Value = true;

            if (forced) { _flashFinish = "TOO LONG"; _colFinish = Ui.Bad; }
            else if (finishQ >= 1f) { _flashFinish = "FINISH: PERFECT"; _colFinish = Ui.Good; }
            else if (finishQ > 0f) { _flashFinish = "FINISH: GOOD"; _colFinish = Ui.Ok; }
            else { _flashFinish = (err < 0) ? "FINISH: TOO EARLY" : "FINISH: TOO LATE"; _colFinish = Ui.Bad; }
            _untilFinish = Time.time + 1.2f;
            _releasePhase = (float)phase; _releaseRev = _rev; _releasePath = Beat.PathPhase(phase, Drv, _rev);
            _tickFinishUntil = Time.time + 2.5f;
            _evtFinish = true;

            zdo.Set(Keys.FinErr, forced ? 0.6f : Mathf.Clamp((float)err, -0.6f, 0.6f));
            zdo.Set(Keys.Quality, quality);
            zdo.Set(Keys.Time, (long)(Compat.NetTime() * 1000.0));
        }

        private static void SetFlag(ZDO zdo, bool v)
        {
            if (zdo.GetBool(Keys.Rowing, false) != v) zdo.Set(Keys.Rowing, v);
        }

        // ==================== UI ====================

        private void EnsureStyles()
        {
            // Every style derives from _label, so one null check builds them all.
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label); _label.alignment = TextAnchor.MiddleCenter;
                _small = new GUIStyle(_label);
                _left = new GUIStyle(_label); _left.alignment = TextAnchor.MiddleLeft;
                _right = new GUIStyle(_label); _right.alignment = TextAnchor.MiddleRight;
                _tiny = new GUIStyle(_label); _tiny.alignment = TextAnchor.MiddleLeft;
                _tinyR = new GUIStyle(_tiny); _tinyR.alignment = TextAnchor.MiddleRight;
                _tinyC = new GUIStyle(_tiny); _tinyC.alignment = TextAnchor.MiddleCenter;
            }

            // Re-point every style the moment the chosen font resolves, instead of once
            // at whatever it happened to be that frame.

            Font h = Ui.Heading, b = Ui.Body;
            Font any = h != null ? h : b;
            if (_label.font != any)
            {
                _label.font = any;
                _small.font = _left.font = _right.font = any;
                _tiny.font = _tinyR.font = _tinyC.font = any;
                // Bold applies only when neither font resolved and the skin's own font is used.
                FontStyle bd = any != null ? FontStyle.Normal : FontStyle.Bold;
                _label.fontStyle = _small.fontStyle = _left.fontStyle = _right.fontStyle =
                    _tiny.fontStyle = _tinyR.fontStyle = _tinyC.fontStyle = bd;
            }


            // These styles exist only after DrawSigPanel has run once.
            if (_sigBig != null) { _sigBig.font = h != null ? h : b; _sigLab.font = b != null ? b : h; }
        }

        // Self-gates every 0.25s.
        private bool HudOff()
        {
            if (Time.unscaledTime >= _nextHud)
            {
                _nextHud = Time.unscaledTime + 0.25f;
                _hudOff = Compat.HudHidden();
            }
            return _hudOff;
        }

        private void OnGUI()
        {
            // This runs before the Repaint filter, so its controls get input events.
            if (Cfg.Enabled.Value && Cfg.ShowVolumePanel.Value && Menu.IsVisible())
            {
                EnsureStyles();
                Ui.UseGlobal();
                DrawVolume();
                Ui.Done();
            }
            // The intro takes every event and returns, hiding the HUD while it is open.
            if (IntroOpen && Cfg.Enabled.Value && Player.m_localPlayer != null)
            {
                EnsureStyles();
                Ui.Use(Cfg.PopupOpacity);
                DrawIntro(Ui.ScaleOf(Cfg.PopupScale));
                Ui.Done();
                return;
            }
            if (Event.current.type != EventType.Repaint) return;

            if (!Cfg.Enabled.Value || Player.m_localPlayer == null || _aboardShip == null) return;
            if (HudOff()) return;
            EnsureStyles();
            IntroCursor();
            RefreshTexts();

            float scale = Ui.S * Cfg.UiScale.Value;
            int mode = _rowing ? 1 : (_drumming ? 2 : 0);
            if (mode != _lastMode) { _lastMode = mode; _modeAt = Time.time; }

            Ui.UseGlobal();
            DrawWindLines();

            Ui.Use(Cfg.MessagesOpacity);
            float sc = Ui.ScaleOf(Cfg.MessagesScale);
            DrawSigCue(sc);

            Ui.Use(Cfg.MinigameOpacity);
            if (_rowing && _streak >= 10 && Cfg.MinigameStyle.Value != "Bar")
                Carve.Vignette(new Color(0.3f, 0.6f, 1f), 0.10f + 0.04f * Mathf.Sin(Time.unscaledTime * 6f), scale);
            float sm = Ui.ScaleOf(Cfg.MinigameScale) * 0.75f;
            _label.fontSize = Mathf.RoundToInt(36f * sm); _small.fontSize = Mathf.RoundToInt(28f * sm);
            float cx = Screen.width * 0.5f;
            Vector2 mini = Ui.MinigameCentre();
            // Keep the minigame, sized for either style, fully on screen.
            float capW = Mathf.Max(EmberHud.PanelW, DrumHud.PanelW) * sm * 0.5f, capH = EmberHud.PanelH * sm * 0.5f;
            // Bounding against the centre keeps min no greater than max on a screen smaller than
            // the box. At 600 px wide with capW 390, both bounds collapse to 300 and the box is
            // centred.
            float bx = Mathf.Clamp(mini.x, Mathf.Min(capW + 8f, cx), Mathf.Max(Screen.width - capW - 8f, cx));
            float by = Mathf.Clamp(mini.y, Mathf.Min(capH + 8f, Screen.height * 0.5f),
                                           Mathf.Max(Screen.height - capH - 8f, Screen.height * 0.5f));
            // Saved and restored so the pop scale touches only the minigame.
            Matrix4x4 miniMatrix = GUI.matrix;
            // Mounting takes a beat: a quick settle from just under-size with a hair of overshoot.
            float settle = Cfg.CalmMode.Value ? 1f : Mathf.Clamp01((Time.time - _modeAt) / 0.3f);
            if (settle < 1f && (_rowing || _drumming))
            {
                float k = 1f - Mathf.Pow(1f - settle, 3f);
                // At k 0.5 the scale is 0.93 + 0.03 = 0.96.
                float pop = Mathf.Lerp(0.86f, 1.0f, k) + 0.03f * Mathf.Sin(k * Mathf.PI);
                GUIUtility.ScaleAroundPivot(new Vector2(pop, pop), new Vector2(bx, by));
            }
            if (_rowing)
            {
                if (Cfg.MinigameStyle.Value == "Bar") DrawPov(bx, by, sm);
                else DrawEmber(bx, by, sm);
            }
            else if (_drumming)
            {
                DrawDrum(bx, by, sm);
            }
            GUI.matrix = miniMatrix;
            Ui.Use(Cfg.MessagesOpacity);
            float sl = sc * 0.75f;
            DrawSitGuide(sc);

            // teaches itself, once
            if (_rowing && Cfg.TutorialChoice.Value != TutorialAnswer.Declined && !Cfg.TutorialDone.Value && !Cfg.MinimalUi.Value && Time.time - _sitAt > 9.3f)
            {
                string tip = _strokesDone < 2 ? "HOLD an arrow key as the ember reaches the CATCH, RELEASE it at the FINISH. Up rows forward."
                           : _strokesDone < 5 ? "Nice. Down rows backward, left and right turn. Green keys drive you on, red keys back you up."
                           : "Stay on the beat and the boat speeds up. Perfect strokes in a row add a bonus.";
                var tr = new Rect(cx - 420f * sl, Screen.height * 0.20f, 840f * sl, 40f * sl); _small.fontSize = Mathf.RoundToInt(22f * sl);
                Text(tr, tip, Ui.Gold, _small);
            }
            if (!_rowing && !_drumming && Cfg.ShowHint.Value && !Cfg.MinimalUi.Value && Time.time - _boardedAt < 8f)
            {
                var r = new Rect(bx - 300f * sl, by - 26f * sl, 600f * sl, 52f * sl); _small.fontSize = Mathf.RoundToInt(28f * sl);
                Ui.PanelBox(r, sl, -1f, 1f); Text(r, _tHint, Ui.Gold, _small);
            }

            // The graph needs a few samples and stays hidden while a game menu is open.
            bool graphOn = Cfg.ShowGraph.Value && !Cfg.MinimalUi.Value
                && _g.Count >= 4 && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();
            float sg = Ui.ScaleOf(Cfg.GraphScale);

            if (graphOn) { Ui.Use(Cfg.GraphOpacity); DrawGraph(sg * 0.78f); }

            // The key list, with its own scale, hidden while a game menu is open or in minimal UI.
            if (Cfg.ShowKeys.Value && !Cfg.MinimalUi.Value && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen())
            { Ui.Use(Cfg.KeyListOpacity); DrawKeys(Ui.ScaleOf(Cfg.KeyListScale)); }

            // The speed card sits below the graph when the graph is shown.
            float ss = Ui.ScaleOf(Cfg.SpeedCardScale);
            _small.fontSize = Mathf.RoundToInt(22f * ss);
            float ty = graphOn ? (134f * sg) : (12f * ss);

            if (Cfg.ShowHud.Value && !Cfg.MinimalUi.Value)
            { Ui.Use(Cfg.SpeedCardOpacity); DrawSigPanel(cx, ty, ss); }
            Ui.Done();
        }

        // Speed and crew, centred at the top of the screen, as one strip.
        private void DrawSigPanel(float cx, float ty, float s)
        {
            // The tier colour comes from the ship being rowed, else the one aboard.
            CrewShip tier = _rowShip != null ? _rowShip : _aboardShip;
            int lvl = Beat.Level(tier != null ? tier.Code : 4);
            if (_sigBig == null)
            {
                _sigBig = new GUIStyle(_label); _sigBig.font = Ui.Heading != null ? Ui.Heading : _label.font; _sigBig.alignment = TextAnchor.MiddleCenter;
                _sigLab = new GUIStyle(_label); _sigLab.font = Ui.Body != null ? Ui.Body : _label.font; _sigLab.alignment = TextAnchor.MiddleLeft;
            }

            float w = 560f * s, h = 64f * s;
            var outer = new Rect(cx - w * 0.5f, ty, w, h);
            Ui.PanelBox(outer, s, -1f, 1f);
            Ui.Frame(new Rect(outer.x + 3f * s, outer.y + 3f * s, outer.width - 6f * s, outer.height - 6f * s),
                     new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.55f), Mathf.Max(1f, 1.5f * s));

            Color lc = new[]
            {
                new Color(0.45f, 0.95f, 0.4f), new Color(1f, 0.86f, 0.24f),
                new Color(1f, 0.3f, 0.2f), new Color(0.78f, 0.92f, 1f)
            }[Mathf.Clamp(lvl, 0, 3)];
            float segW = 190f * s;
            var seg = new Rect(outer.x + 8f * s, outer.y + 8f * s, segW, h - 16f * s);
            Ui.Fill(seg, new Color(lc.r * 0.25f, lc.g * 0.25f, lc.b * 0.25f, 0.85f));
            Ui.Frame(seg, new Color(lc.r, lc.g, lc.b, 0.9f), Mathf.Max(1.5f, 2f * s));
            _sigBig.fontSize = Mathf.RoundToInt(32f * s);
            Text(seg, Mathf.Max(0f, _gSpeed).ToString("0.0") + " m/s", lc, _sigBig);

            float x = outer.x + segW + 24f * s;
            // _small is shared, so its alignment is put back after use.
            var prev = _small.alignment;
            _small.alignment = TextAnchor.MiddleLeft; _small.fontSize = Mathf.RoundToInt(26f * s);
            Text(new Rect(x, outer.y + 4f * s, outer.xMax - x - 10f * s, h - 8f * s),
                 "Crew " + _status.Aboard + "   Rowing " + _status.Rowers, Ui.Parchment, _small);
            _small.alignment = prev;
        }

        // ==================== sampling ====================

        // Ignores the y component so climbing a rise doesn't count as moving.
        private void SampleGraph()
        {
            // Leaving the ship drops the history, so the next boarding starts fresh.
            if (_aboardShip == null) { if (_g.Count > 0) _g.Clear(); _gHave = false; return; }
            double now = Time.timeAsDouble;
            if (now - _gLast < 0.05) return;
            Transform ship = _aboardShip.transform;

            // Along the keel, which is how the ship itself works out its speed.
            Vector3 fwd = ship.forward; fwd.y = 0f;
            // With no level heading the sample is skipped, and _gLast is left unchanged.
            if (fwd.sqrMagnitude < 1e-4f) return;
            fwd.Normalize();
            double dt = now - _gLast; _gLast = now;
            // The first sample, or one after a gap over 0.5 s, only re-baselines, so a jump in
            // position can't read as speed.
            if (!_gHave || dt > 0.5 || dt <= 0) { _gHave = true; _gPos = ship.position; _g.Clear(); return; }

            // Only the owner has a velocity it can trust; everyone else derives it from the
            // change in position.
            float inst = _aboardShip.Owner ? Vector3.Dot(_aboardShip.Vel, fwd)
                                           : Vector3.Dot((ship.position - _gPos) / (float)dt, fwd);
            _gPos = ship.position;
            _gSpeed += (inst - _gSpeed) * 0.6f;        // light easing, readable but not twitchy

            // Acceleration measured against the newest sample at least 0.2 s old.
            double netNow = Compat.NetTime();
            float acc = 0f;
            // Searching newest-first finds the latest sample at least 0.2 s old, or leaves 0 if
            // there is none. 5 m/s now against 4 m/s 0.25 s ago gives 4 m/s².
            for (int i = _g.Count - 1; i >= 0; i--)
                if (netNow - _g[i].t >= 0.2) { acc = (_gSpeed - _g[i].v) / (float)(netNow - _g[i].t); break; }
            _gAcc += (acc - _gAcc) * 0.5f;
            _g.Add(new GSample { t = netNow, v = _gSpeed, a = _gAcc });
            while (_g.Count > 0 && netNow - _g[0].t > 14d) _g.RemoveAt(0);
        }
    }
}
