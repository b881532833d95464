/*
 * Runs the ship drum for the player who is piloting. HandleDrum runs every frame: it starts or
 * stops drumming and sends each frame either to TickFree (freestyle) or to TickDrum (beat game).
 * In the beat game, time since the ship's anchor is cut into slots GQ seconds long, grouped into
 * cycles of GSlots. Each cycle's target slots come from a pattern mask that MaskFor/NextMask pick
 * by the current cadence level. DrumResult turns each judged slot into cadence, streak and flash
 * changes and publishes them on the player's ZDO. DrawDrum reads the same mask cache (through
 * PeekMask) and _slotRes to build the HUD, and GridSync clears that cache whenever the ship code
 * changes.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DifferentStrokes
{
    public partial class DifferentStrokesPlugin : BaseUnityPlugin
    {
        private struct GSample { public double t; public float v; public float a; }
        private struct HintRow { public string Key; public string Act; public bool Head; }
        private struct KeyEv { public int cmd; public float t; }
        private readonly List<GSample> _g = new List<GSample>();
        private float  _side = 1f;
        private float  _gAmax = 1f;
        private float  _gHi = 1f;
        private string _tHint = "", _tHold = "", _tRhythm = "", _tPerfect = "";
        private string _tGA = "", _tGV = "", _tA1 = "", _tA2 = "", _tV1 = "",
                       _tV2 = "", _tLegend = "", _tDebuff = "";
        private int    _lastMode = -1;
        private int    _heldCmd  = -1;
        private float  _strokeEndAt = -99f;
        private string _flashCatch = "", _flashFinish = "";
        private Color  _colCatch = Color.white, _colFinish = Color.white;
        private float  _sitAt = -99f;
        private string[] _excl = new string[0];
        private readonly List<KeyEv> _kStack = new List<KeyEv>(4);
        private float  _winScale = 1f;
        private float  _winScaleP = 1f;
        private int    _shBl = -1;
        private int    _shSo = -1;
        private readonly List<HintRow> _rows = new List<HintRow>(16);
        private float  _idleSince = -1f;
        private int    _sigSeen = -1;
        private float  _sigAt = -99f;
        private bool   _sigUp = true;
        private int    _pageSeen = -1;
        private float  _is = 1f;
        private float  _dmCatchAt = -9f;
        private float  _dmFinAt = -9f;
        private int[]  _dmT = new int[64];
        private int[]  _dmR = new int[64];
        private long   _dmCs = -999L;
        private int    _dmLevel = -1;
        private int    _sigLvSeen = -1;
        private readonly List<Vector2> _aHist = new List<Vector2>();
        private Vector3 _shiftDir = Vector3.forward;

        // Radial wind lines streaming in from the screen edges, scaled by the wind intensity.
        private void DrawWindLines()
        {
            // Nothing is drawn below 0.03 wind intensity or when WindRush is off.
            if (_windI < 0.03f || !Cfg.WindRush.Value) return;
            float W = Screen.width, H = Screen.height;
            Vector2 c = new Vector2(W * 0.5f, H * 0.5f);
            float rmax = c.magnitude;
            // Line width scales with screen height but never drops below 1; at 2160 px tall un is
            // 2.
            float un = Mathf.Max(1f, H / 1080f);
            // The hash seed changes 24 times per unscaled second, so line placement reshuffles at
            // that rate whatever the game timescale is.
            int frame = (int)(Time.unscaledTime * 24f);
            // Line count grows with intensity: _windI 0.5 gives round(15)+3 = 18 lines, 1.0 gives
            // 33, and the 0.03 threshold gives 4.
            int n = Mathf.RoundToInt(30f * _windI) + 3;
            for (int i = 0; i < n; i++)
            {
                // Each quantity hashes i with its own multiplier and frame offset, so angle,
                // radius, length and width vary independently; the angle hash is scaled by about
                // two pi.
                float ang = Carve.Hash(i * 7 + 3, frame) * 6.2832f;
                // Lines start in an outer band between 55% and 95% of the centre-to-corner
                // distance, for hash values from 0 to 1.
                float r = rmax * (0.55f + 0.4f * Carve.Hash(i * 13 + 5, frame + 11));
                float len = rmax * (0.05f + 0.13f * _windI)
                            * (0.5f + Carve.Hash(i * 17 + 9, frame + 5));
                // Visibility fades in from 52% to 77% of rmax; r = 0.6·rmax gives (0.08)/0.25 =
                // 0.32.
                float vis = Mathf.Clamp01((r / rmax - 0.52f) / 0.25f);  // inside 52% = none
                Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                // Width is 1 to 2.2 times the unit, and alpha is 0.32 · intensity · vis.
                Carve.Line(c + dir * r, c + dir * (r + len), (1f + 1.2f * Carve.Hash(i, frame + 2)) * un,
                    new Color(0.92f, 0.98f, 1f, Mathf.Clamp01(0.32f * _windI * vis)));
            }
        }

        // ==== Drum + grid ====================================================
        private string _drumFlash = "";
        private Color _drumFlashCol = Color.white;
        private string _tDrumCad = "", _tDrumHold = "";
        private readonly float[] _zoneFlash = new float[3];
        // grid state - cached per ship code
        private int _gCode = -1;
        private int _mMask = 85;
        private int _mPrev = 85;
        private long _mCycle = -1L;
        private long _nCycle = -99L;
        private int _nMask = 85;
        private readonly Dictionary<long, int> _slotRes = new Dictionary<long, int>();
        /// <summary>
        /// Sets one bit per slot index given, for example M(0,2,4,6) = 1+4+16+64 = 85, which is the
        /// default mask value used below.
        /// </summary>
        private static int M(params int[] s) { int m = 0; for (int i = 0; i < s.Length; i++) m |= 1 << s[i]; return m; }
        /// <summary>
        /// Falls back to code 4 when no drum ship is set.
        /// </summary>
        private int GCode { get { return _drumShip != null ? _drumShip.Code : 4; } }
        /// <summary>
        /// Slot length in seconds is one beat divided by the subdivisions for the current code.
        /// </summary>
        private double GQ { get { return Beat.BeatLen / Beat.SubsOf(GCode); } }
        private double GA { get { return _drumShip != null ? _drumShip.Anchor : 0d; } }
        /// <summary>
        /// Slots per cycle is the ship period (or a bar) divided by slot length, rounded; a 2 s
        /// period with 0.25 s slots gives 8.
        /// </summary>
        private int GSlots { get { return (int)System.Math.Round((_drumShip != null ? _drumShip.Period : Beat.Bar) / GQ); } }
        /// <summary>
        /// Clears cached masks and results only when the ship code changes. It restarts judging one
        /// slot before the current one, so slots that passed under the old grid are not all scored
        /// as misses.
        /// </summary>
        private void GridSync()
        {
            if (_gCode == GCode) return;
            _gCode = GCode; _mCycle = -1L; _nCycle = -99L; _slotRes.Clear();
            _drumJudged = (long)System.Math.Floor((Compat.NetTime() - GA) / GQ) - 1L;
        }
        private float DrumGroove { get { return Mathf.Clamp01(_drumStreak / 16f); } }
        /// <summary>
        /// Capped at half a slot so the good windows of neighbouring slots never overlap; 0.15 s
        /// with a 0.2 s slot becomes 0.1 s.
        /// </summary>
        private float DrumGood { get { return Mathf.Min(Cfg.DrumGoodSeconds.Value * _winScale, (float)GQ * 0.5f); } }
        /// <summary>
        /// The perfect window never goes below 0.04 s.
        /// </summary>
        private float DrumPerf { get { return Mathf.Max(0.04f, Cfg.DrumPerfectSeconds.Value * _winScaleP); } }
        /// <summary>
        /// Cadence picks the pattern tier: 0.7 and above is 2, 0.35 and above is 1, else 0.
        /// </summary>
        private int DrumLevel()
        {
            if (_drumCad >= 0.7f) return 2;
            if (_drumCad >= 0.35f) return 1;
            return 0;
        }
        /// <summary>
        /// The mask for a cycle is chosen the first time that cycle is asked for, using the cadence
        /// level at that moment, and reused after that. Every fourth cycle (cyc &amp; 3 == 3) uses
        /// PatB instead of PatA.
        /// </summary>
        private int NextMask(long cyc)
        {
            if (_nCycle != cyc) { _nCycle = cyc; int lv = DrumLevel();
                _nMask = ((cyc & 3L) == 3L ? PatB : PatA)[Beat.Level(GCode)][lv]; }
            return _nMask;
        }
        /// <summary>
        /// Commits the snapshot: it holds the current cycle's mask and the one before it. A
        /// one-cycle step moves the current mask to _mPrev; a bigger jump resets _mPrev to the
        /// level-0 PatA mask. Cycles older than _mPrev also get that default.
        /// </summary>
        private int MaskFor(long cyc)
        {
            if (cyc == _mCycle) return _mMask;
            if (cyc == _mCycle - 1L) return _mPrev;
            if (cyc < _mCycle) return PatA[Beat.Level(GCode)][0];
            _mPrev = cyc == _mCycle + 1L ? _mMask : PatA[Beat.Level(GCode)][0];
            // The new current mask comes from NextMask, so a mask that was only previewed becomes
            // the committed one unchanged.
            _mCycle = cyc; _mMask = NextMask(cyc);
            return _mMask;
        }
        // read-only: must not advance the mask snapshot
        private int PeekMask(long cyc)
        {
            if (cyc == _mCycle) return _mMask;
            // Peeking the next cycle still fixes its mask through NextMask's cache, so the HUD
            // preview and the later committed mask agree.
            if (cyc == _mCycle + 1L) return NextMask(cyc);
            if (cyc == _mCycle - 1L) return _mPrev;
            // Cycles outside the snapshot are shown with the level-0 PatA mask.
            return PatA[Beat.Level(GCode)][0];
        }
        private bool IsTarget(long slot)
        {
            // Splits a global slot into cycle and index: with S = 8, slot 19 gives cycle 2 and
            // index 3; slot -1 gives cycle -1 and index 7.
            int S = GSlots; long cyc = slot >= 0L ? slot / S : -1L; int i = (int)(slot - cyc * S);
            return (MaskFor(cyc) >> i & 1) != 0;
        }
        private void StartDrumming(ZDO zdo, CrewShip ship)
        {
            // Resets all beat-game state and announces drumming on the ZDO with zero cadence.
            _drumming = true; _drumShip = ship; _drumCad = 0f;
            _drumLastAct = Time.time; _drumFlashUntil = 0f; _drumTickUntil = 0f;
            // Setting _gCode to -1 makes the first GridSync run fully, and that run sets
            // _drumJudged again from the floored slot.
            _gCode = -1; _drumJudged = (long)System.Math.Round((Compat.NetTime() - GA) / GQ) - 1L;
            _drumFree = false; _freeEnergy = 0f; zdo.Set(Keys.DrumFree, false);
            _drumStreak = 0; _mCycle = -1L; _nCycle = -99L; _drumHb = 0f;
            _slotRes.Clear(); zdo.Set(Keys.Drum, 0f); zdo.Set(Keys.Drumming, true);
            // DrumTime is network time in milliseconds, refreshed as a heartbeat by both tick
            // methods.
            zdo.Set(Keys.DrumTime, (long)(Compat.NetTime() * 1000d));
        }
        private void TickFree(Player p, ZDO zdo, bool allowed)
        {
            float dt = Time.unscaledDeltaTime; double now = Compat.NetTime();
            // Refreshes DrumTime at most once per second, even when no hits happen.
            if (Time.time >= _drumHb) { _drumHb = Time.time + 1f; zdo.Set(Keys.DrumTime, (long)(now * 1000d)); }
            // Zone flashes fade from 1 to 0 in a quarter second.
            for (int i = 0; i < 3; i++) _zoneFlash[i] = Mathf.MoveTowards(_zoneFlash[i], 0f, dt * 4f);
            if (allowed)
            {
                int hit = -1;
                // Only one zone per frame, in the order edge, outer, middle; the plain DrumKey
                // also counts as middle.
                if (KeyIn.Down(Cfg.DrumEdgeKey.Value)) hit = 0;
                else if (KeyIn.Down(Cfg.DrumOuterKey.Value)) hit = 1;
                else if (KeyIn.Down(Cfg.DrumMiddleKey.Value) || KeyIn.Down(Cfg.DrumKey.Value)) hit = 2;
                if (hit >= 0)
                {
                    _drumLastAct = Time.time;
                    // Each hit adds 0.1 energy, capped at 1.
                    _freeEnergy = Mathf.Min(1f, _freeEnergy + 0.1f);
                    zdo.Set(Keys.DrumKind, hit);
                    zdo.Set(Keys.DrumQ, 0.85f);
                    zdo.Set(Keys.DrumSeq, zdo.GetInt(Keys.DrumSeq) + 1);
                    DrumFx.Tap(p.transform.position, 0.85f, hit, true);
                    _zoneFlash[hit] = 1f;
                }
            }
            // Energy drains 0.3 per second, so a full charge is gone in about 3.3 s.
            _freeEnergy = Mathf.MoveTowards(_freeEnergy, 0f, dt * 0.3f);
            // Freestyle cadence tops out at 0.33: energy 0.5 gives 0.2, and the cap is reached at
            // energy 0.825.
            float e = Mathf.Min(0.33f, _freeEnergy * 0.4f);
            // ZDO writes are limited to four per second and only happen when cadence moves by more
            // than 0.015.
            if (Time.time >= _freeNext && Mathf.Abs(e - _drumCad) > 0.015f)
            { _freeNext = Time.time + 0.25f; _drumCad = e; zdo.Set(Keys.Drum, e); zdo.Set(Keys.DrumTime, (long)(now * 1000d)); }
        }
        private void DrawFreeDrum(Rect panel, float s)
        {
            Carve.Init();
            Carve.Slab(panel, s, StoneAlpha, 8.1f, new Color(1f, 0.62f, 0.25f, 0.25f), 1f);
            double now = Compat.NetTime();
            // The lamps follow the drum ship's stroke clock.
            float ph = (float)(_drumShip != null ? _drumShip.PhaseAt(now) : Beat.Phase(now, Beat.Bar));
            float lampL = panel.x + 90f * s, lampR = panel.xMax - 90f * s, lampY = panel.y + 28f * s;
            for (int i = 0; i < 4; i++)
            {
                float x = Mathf.Lerp(lampL, lampR, i / 3f);
                // d is the wrapped distance of phase·4 from lamp i; k is 1 at d = 0 and 0 from d =
                // 1/3. At ph = 0.25, lamp 1 has d = 0 (lit) and lamp 0 has d = 1 (dark).
                float d = Mathf.Abs(Mathf.Repeat(ph * 4f - i + 0.5f, 4f) - 0.5f), k = Mathf.Clamp01(1f - d * 3f);
                // Lamps 0 and 2 are drawn larger.
                bool hot = i == 0 || i == 2;
                Carve.Hard(new Vector2(x, lampY), (hot ? 9f : 7f) * s, new Color(0.04f, 0.03f, 0.025f, 0.9f));
                Carve.Hard(new Vector2(x, lampY), (hot ? 6.5f : 5f) * s, Color.Lerp(new Color(0.35f, 0.28f, 0.2f), new Color(1f, 0.75f, 0.3f), k));
            }
            Vector2 c = new Vector2(panel.center.x, panel.y + 118f * s); float r = 38f * s;
            Carve.Hard(c, r * 1.18f, new Color(0.04f, 0.03f, 0.025f, 0.9f));
            Carve.Hard(c, r * 1.08f, new Color(0.45f, 0.3f, 0.16f, 0.95f));
            Carve.Hard(c, r * 0.95f, new Color(0.78f, 0.66f, 0.46f, 0.97f));
            Carve.Hard(c, r * 0.52f, new Color(0.88f, 0.78f, 0.58f, 1f));
            Carve.Hard(c, r * 0.5f, new Color(0.84f, 0.74f, 0.54f, 1f));
            Color gold = new Color(1f, 0.62f, 0.2f);
            // The middle-zone glow grows from 0.7r to 1.5r and brightens with the middle flash.
            Carve.Dot(c, r * (0.7f + 0.8f * _zoneFlash[2]), new Color(gold.r, gold.g, gold.b, 0.55f * _zoneFlash[2]));
            // Twenty-eight studs sit on two rings: the inner ring lights with the outer-zone flash
            // and the rim ring with the edge-zone flash.
            for (int i = 0; i < 28; i++)
            { float a = i * Mathf.PI * 2f / 28f;
                Carve.Dot(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r * 0.74f, 7f * s, new Color(gold.r, gold.g, gold.b, 0.65f * _zoneFlash[1]));
                Carve.Dot(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r * 1.07f, 4f * s, new Color(1f, 0.95f, 0.8f, 0.2f + 0.8f * _zoneFlash[0])); }
            _tiny.fontSize = _tinyR.fontSize = _tinyC.fontSize = Mathf.RoundToInt(22f * s);
            BepInEx.Configuration.KeyboardShortcut[] ks = { Cfg.DrumEdgeKey.Value, Cfg.DrumOuterKey.Value, Cfg.DrumMiddleKey.Value };
            string[] nm = { "EDGE", "OUTER", "MIDDLE" };
            // Label sides are 0 above, 1 below, 2 left, 3 right. An arrow key as main key claims
            // its own side, and the first zone to claim a side keeps it.
            int[] slot = { -1, -1, -1 }; bool[] taken = new bool[4];
            for (int i = 0; i < 3; i++)
            {
                int g = -1;
                switch (ks[i].MainKey)
                {
                    case KeyCode.UpArrow: g = 0; break;
                    case KeyCode.DownArrow: g = 1; break;
                    case KeyCode.LeftArrow: g = 2; break;
                    case KeyCode.RightArrow: g = 3; break;
                }
                if (g >= 0 && !taken[g]) { slot[i] = g; taken[g] = true; }
            }
            // Zones still without a side take the free ones in the order left, right, below,
            // above.
            int[] pref = { 2, 3, 1, 0 };
            for (int i = 0; i < 3; i++)
            {
                if (slot[i] >= 0) continue;
                for (int j = 0; j < 4; j++)
                    if (!taken[pref[j]]) { slot[i] = pref[j]; taken[pref[j]] = true; break; }
            }
            for (int i = 0; i < 3; i++)
            {
                string s2 = nm[i] + "  [" + KeyLabel(ks[i]) + "]";
                if (slot[i] == 0)
                    Text(new Rect(c.x - 110f * s, c.y - r * 1.18f - 22f * s, 220f * s, 20f * s), s2, Ui.Parchment, _tinyC);
                else if (slot[i] == 1)
                    Text(new Rect(c.x - 110f * s, c.y + r * 1.18f + 2f * s, 220f * s, 20f * s), s2, Ui.Parchment, _tinyC);
                else if (slot[i] == 2)
                    Text(new Rect(panel.x + 20f * s, c.y - 10f * s, c.x - r * 1.4f - panel.x - 20f * s, 20f * s), s2, Ui.Parchment, _tinyR);
                else
                    Text(new Rect(c.x + r * 1.4f, c.y - 10f * s, panel.xMax - c.x - r * 1.4f - 20f * s, 20f * s), s2, Ui.Parchment, _tiny);
            }
            Text(new Rect(panel.x + 20f * s, panel.y + 6f * s, 260f * s, 22f * s), "FREESTYLE   " + Beat.Name(GCode), Ui.Gold, _tiny);
        }
        private void StopDrumming(ZDO zdo)
        {
            // Local state is reset even when zdo is null; only the published keys need a ZDO.
            _drumming = false; _drumShip = null; _drumCad = 0f; _drumFree = false;
            if (zdo != null) { zdo.Set(Keys.Drumming, false); zdo.Set(Keys.Drum, 0f); zdo.Set(Keys.DrumFree, false); }
        }
        // ==== Drum machine ===================================================

        private void HandleDrum(Player p, CrewShip ship, ZDO zdo)
        {
            bool allowed = Compat.InputAllowed();
            // The help key toggles the pinned key list whenever the player is on a ship, drumming
            // or not.
            if (ship != null && allowed && KeyIn.Down(Cfg.HelpKey.Value)) { _keysPinned = !_keysPinned; _txtNext = 0f; }
            if (_drumming && allowed && KeyIn.Down(Cfg.DrumModeKey.Value))
            {
                // Switching mode zeroes energy and cadence locally and on the ZDO, so neither mode
                // inherits the other's level.
                _drumFree = !_drumFree; _freeEnergy = 0f; _drumCad = 0f; _txtNext = 0f; _modeAt = Time.time;
                zdo.Set(Keys.DrumFree, _drumFree); zdo.Set(Keys.Drum, 0f); zdo.Set(Keys.DrumGroove, 0f);
                _drumFlash = _drumFree ? "FREESTYLE" : "BEAT GAME"; _drumFlashCol = Ui.Gold;
                _drumFlashUntil = Time.time + 0.9f; _drumLastAct = Time.time; // switching IS input - no instant timeout
            }
            if (_drumming)
            {
                // Drumming stops if the ship changes or is gone, the player dies, stops piloting,
                // or makes no input for longer than IdleTimeout.
                if (ship == null || ship != _drumShip || p.IsDead() || !Compat.IsPilot(p, ship.ShipRef) || Time.time - _drumLastAct > Cfg.IdleTimeout.Value)
                    StopDrumming(zdo);
                else if (_drumFree) TickFree(p, zdo, allowed);
                else TickDrum(p, zdo, allowed, false);
                // Returning here keeps the start check below from running on a frame where
                // drumming is already active.
                return;
            }
            // Starting stops rowing first.
            if (ship != null && allowed && !p.IsDead() && KeyIn.Down(Cfg.DrumKey.Value) && Compat.IsPilot(p, ship.ShipRef))
            {
                if (_rowing) StopRowing(p, zdo);
                // The opening tick only judges silent slots, so the key press that started
                // drumming is not scored as a tap.
                StartDrumming(zdo, ship); TickDrum(p, zdo, allowed, true);
            }
        }
        private void TickDrum(Player p, ZDO zdo, bool allowed, bool opening)
        {
            GridSync();
            double q = GQ, now = Compat.NetTime(), elapsed = now - GA;
            int S = GSlots, fin = Beat.FinishSlot(GCode);
            // LatencyGrace widens both windows by the same amount.
            float good = DrumGood + Cfg.LatencyGrace.Value, perf = DrumPerf + Cfg.LatencyGrace.Value;
            if (Time.time >= _drumHb) { _drumHb = Time.time + 1f; zdo.Set(Keys.DrumTime, (long)(now * 1000d)); }
            long idx = (long)System.Math.Floor(elapsed / q);
            // Once more than 40 results are stored, those more than 10 slots behind the current
            // one are dropped.
            if (_slotRes.Count > 40)
            {
                var drops = new List<long>();
                foreach (long k in _slotRes.Keys) if (k < idx - 10L) drops.Add(k);
                foreach (long k in drops) _slotRes.Remove(k);
            }
            // After a gap of over 20 slots, for example a stall, judging jumps to just before the
            // current slot instead of counting every skipped target as a miss.
            if (idx - _drumJudged > 20L) _drumJudged = idx - 1L;
            // Each slot whose good window has fully closed is judged in order, so every target is
            // scored exactly once, as a hit or as a miss.
            while ((_drumJudged + 1L) * q + good < elapsed)
            {                                      // silent: a target nobody played
                _drumJudged++;                     // breaks the measured run
                if (IsTarget(_drumJudged)) { _slotRes[_drumJudged] = (int)RowRes.Miss; DrumResult(zdo, 0f, false, p, Beat.AccentAt(_drumJudged, S, fin)); }
            }
            // Only DrumKey scores in the beat game.
            if (opening || !allowed || !KeyIn.Down(Cfg.DrumKey.Value)) return;
            _drumLastAct = Time.time;
            // With q = 0.25 and elapsed = 10.06, the nearest slot is 40 and off is 0.06 s.
            long nearest = (long)System.Math.Round(elapsed / q);
            float off = Mathf.Abs((float)(elapsed - nearest * q));
            // A tap scores only on a target slot not yet judged and within the good window. Any
            // other tap is treated as off-beat and costs cadence.
            if (nearest > _drumJudged && off <= good && IsTarget(nearest))
            {
                _drumJudged = nearest;
                _slotRes[nearest] = off <= perf ? (int)RowRes.Perfect : (int)RowRes.Good;
                DrumResult(zdo, off <= perf ? 1f : 0.6f, true, p, Beat.AccentAt(nearest, S, fin));
                _drumTickPhase = (float)(_drumShip != null ? _drumShip.PhaseAt(now) : Beat.Phase(now, Beat.Bar));
                _drumTickUntil = Time.time + 1.5f;
            }
            else DrumResult(zdo, 0f, true, p, false);   // SOUND with no tide crest
        }
        /// <summary>
        /// Quality 1 is perfect, above 0 is good, and 0 is a miss or off-beat tap. Gains are
        /// multiplied by 1.5 on accents and by a groove bonus of up to 1.5, so an accented perfect
        /// at streak 16 adds 0.14·1.5·1.5 = 0.315.
        /// </summary>
        private void DrumResult(ZDO zdo, float qual, bool tap, Player p, bool accent)
        {
            float before = _drumCad;
            float bonus = 1f + 0.5f * DrumGroove;
            float accentMul = accent ? 1.5f : 1f;
            int prev = _drumStreak;
            if (qual >= 1f)
            {
                _drumCad = Mathf.Min(1f, _drumCad + 0.14f * accentMul * bonus);
                _drumStreak++;
                if (tap) _drumEvt = 2;
                // Every eighth perfect in a row shows the groove count instead of PERFECT.
                _drumFlash = (_drumStreak % 8 == 0) ? "GROOVE x" + _drumStreak : "PERFECT";
                _drumFlashCol = (_drumStreak % 8 == 0) ? Ui.Gold : Ui.Good;
            }
            else if (qual > 0f)
            {
                if (tap) _drumEvt = 1;
                _drumCad = Mathf.Min(1f, _drumCad + 0.07f * accentMul * bonus);
                _drumFlash = "GOOD"; _drumFlashCol = Ui.Ok;
            }
            else
            {
                // A silent miss costs 0.1 (0.15 on an accent) and an off-beat tap 0.07 (0.105).
                _drumCad = Mathf.Max(0f, _drumCad - (tap ? 0.07f : 0.1f) * accentMul);
                if (tap) _drumEvt = 3;
                _drumStreak = 0;
                if (tap) { _drumFlash = "OFF BEAT"; _drumFlashCol = Ui.Bad; }
            }
            if (tap) _drumFlashUntil = Time.time + 0.8f;
            // Silent judgements that changed neither cadence nor streak skip the ZDO writes.
            if (!tap && Mathf.Approximately(before, _drumCad) && prev == _drumStreak) return;
            zdo.Set(Keys.Drum, _drumCad);
            zdo.Set(Keys.DrumGroove, DrumGroove);
            zdo.Set(Keys.DrumQ, qual);
            zdo.Set(Keys.DrumTime, (long)(Compat.NetTime() * 1000d));
            if (tap)
            {
                // Kind 0 is off-beat, 1 a hit, 2 an accented hit; it also picks which zone flash
                // lights.
                int kind = qual > 0f ? (accent ? 2 : 1) : 0;
                zdo.Set(Keys.DrumKind, kind);
                zdo.Set(Keys.DrumSeq, zdo.GetInt(Keys.DrumSeq) + 1);
                DrumFx.Tap(p.transform.position, qual, kind, true);
                _zoneFlash[kind] = 1f;
            }
        }
        private void DrawDrum(float cx, float y, float s)
        {
            double now = Compat.NetTime(); GridSync();
            double q = GQ; int S = GSlots;
            double elapsed = now - GA, cur = elapsed / q;
            // Commits the current cycle even while drawing, so the PeekMask calls below line up
            // with it.
            long cyc = (long)System.Math.Floor(cur / S); MaskFor(cyc);
            long first = (long)System.Math.Floor(cur) - 3L;
            // Slots run from three before the current slot to the end of the next cycle: with S =
            // 8 and cur = 19.4, first is 16 and cnt = 31 − 16 + 1 = 16.
            int cnt = (int)((cyc + 2L) * S - 1L - first + 1L);
            // The arrays only grow, with 8 spare entries, and are reused across frames.
            if (_dTarget == null || _dTarget.Length < cnt) { _dTarget = new int[cnt + 8]; _dRes = new int[cnt + 8]; }
            for (int i = 0; i < cnt; i++)
            {
                long g = first + i; long c = g >= 0L ? g / S : -1L; int j = (int)(g - c * S);
                _dTarget[i] = ((PeekMask(c) >> j & 1) != 0) ? 1 : 0;
                int r; _dRes[i] = _slotRes.TryGetValue(g, out r) ? r : (int)RowRes.Empty;
            }
            // In freestyle the slot arrays are filled but not used, and the freestyle panel is
            // drawn instead.
            if (_drumFree) { DrawFreeDrumPanel(cx, y, s); return; }
            DrumHud.State st = new DrumHud.State();
            st.NowSlot = cur; st.Slots = S; st.First = first; st.Count = cnt;
            st.Target = _dTarget; st.Res = _dRes;
            // The HUD takes its windows in slot units, so seconds are divided by the slot length.
            st.GoodSlots = DrumGood / (float)q; st.PerfSlots = DrumPerf / (float)q;
            // The tap event is passed to the HUD once and then cleared.
            st.Evt = _drumEvt; _drumEvt = 0;
            st.Groove = _drumStreak; st.Hot = _drumStreak >= 8;
            st.Finish = Beat.FinishSlot(GCode);
            float w = DrumHud.PanelW * s, h = DrumHud.PanelH * s;
            Rect panel = new Rect(cx - w * 0.5f, y - h * 0.5f, w, h);
            // Scroll spacing grows with slot length, so slower grids spread wider.
            DrumHud.PerSlot = 120f * (float)q;
            DrumHud.Draw(panel, s, ref st, StoneAlpha, _small);
            _tiny.fontSize = Mathf.RoundToInt(25f * s);
            Text(new Rect(panel.x + 20f * s, panel.y + 8f * s, 120f * s, 24f * s), Beat.Name(GCode), Ui.Gold, _tiny);
            bool hot = _drumStreak >= 8;
            Rect bar = new Rect(panel.x + 150f * s, panel.y + 170f * s, w - 300f * s, 12f * s);
            DrumHud.Gems(panel, s, _drumStreak);
            Fill(new Rect(bar.x - 2f * s, bar.y - 2f * s, bar.width + 4f * s, bar.height + 4f * s), new Color(0.03f, 0.025f, 0.02f, 0.9f));
            Fill(bar, new Color(0.12f, 0.09f, 0.06f, 0.97f));
            // The bar fills to the cadence fraction, shading toward gold once the streak reaches
            // eight.
            Fill(new Rect(bar.x, bar.y, bar.width * _drumCad, bar.height), Color.Lerp(Ui.Ok, hot ? Ui.Gold : Ui.Good, _drumCad));
            Text(new Rect(panel.x + 40f * s, panel.y + 212f * s, w - 80f * s, 32f * s), _tDrumCad, hot ? Ui.Gold : Ui.Parchment, _small);
            Text(new Rect(cx - 640f * s, panel.y - 40f * s, 1280f * s, 34f * s), _tDrumHold, Ui.Parchment, _small);
            // The pop animation is given the time since the flash started, measured against its
            // 0.8 s lifetime.
            if (Time.time < _drumFlashUntil)
                PopText(new Rect(panel.x + 40f * s, panel.y + 8f * s, w - 80f * s, 44f * s), _drumFlash, _drumFlashCol, _label,
                    0.8f - (_drumFlashUntil - Time.time), _label.fontSize);
        }
        private void DrawFreeDrumPanel(float cx, float y, float s)
        {
            float w = DrumHud.PanelW * s, h = DrumHud.PanelH * s;
            Rect panel = new Rect(cx - w * 0.5f, y - h * 0.5f, w, h);
            _small.fontSize = Mathf.RoundToInt(25f * s);
            DrawFreeDrum(panel, s);
            Rect bar = new Rect(panel.x + 150f * s, panel.y + 198f * s, w - 300f * s, 10f * s);
            Fill(new Rect(bar.x - 2f * s, bar.y - 2f * s, bar.width + 4f * s, bar.height + 4f * s), new Color(0.03f, 0.025f, 0.02f, 0.9f));
            Fill(bar, new Color(0.12f, 0.09f, 0.06f, 0.97f));
            // Freestyle cadence cannot go past 0.33, so the bar divides by 0.33 to fill
            // completely.
            Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(_drumCad / 0.33f), bar.height), Ui.Ok);
            Text(new Rect(panel.x + 40f * s, panel.y + 214f * s, w - 80f * s, 28f * s), _tDrumCad, Ui.Parchment, _small);
            Text(new Rect(cx - 640f * s, panel.y - 40f * s, 1280f * s, 34f * s), _tDrumHold, Ui.Parchment, _small);
            if (Time.time < _drumFlashUntil)
                PopText(new Rect(panel.x + 40f * s, panel.y + 60f * s, w - 80f * s, 44f * s), _drumFlash, _drumFlashCol, _label,
                    0.8f - (_drumFlashUntil - Time.time), _label.fontSize);
        }
    }
}
