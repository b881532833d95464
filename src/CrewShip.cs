using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace DifferentStrokes
{
    /// <summary>
    /// Tracks the crew on one boat and turns their rowing into thrust and steering. Every check is limited to players who are actually on this ship.
    /// </summary>
    // Runs ahead of components with the default execution order.
    [DefaultExecutionOrder(-50)]
    public class CrewShip : MonoBehaviour
    {
        public static readonly List<CrewShip> All = new List<CrewShip>();
        private static readonly HashSet<string> _verWarned = new HashSet<string>();
        private static readonly Dictionary<long, string> _verChecked = new Dictionary<long, string>();

        private Ship _ship;
        private ZNetView _nview;
        private Rigidbody _body;
        private BoxCollider _hull;

        /// <summary>The stroke clock: each stroke starts at Anchor + Period*k.</summary>
        public double Anchor;
        public float Drive = 0.5f;
        public int Code = 4;
        public double Period = Beat.Bar;

        public int Meter = 4;               // beats per stroke
        /// <summary>Everyone adopts simultaneously at PendingAt. CodeAt/AnchorAt make that available per timestamp.</summary>
        public double PendingAt = -1;
        public int PendingCode = 4;

        /// <summary>True when the current meter has three subdivisions per beat.</summary>
        public bool Compound;
        private float _nextCount;
        public int RowerCount;
        public int StreakMax;
        private float _vSmooth;
        private float _vNow;
        private int _vN;
        private float _vNext;
        private float _nextDecide;
        /// <summary>Forty samples at 0.1 s: four seconds of boat speed.</summary>
        private readonly float[] _vRing = new float[40];
        /// <summary>Force equivalent of the boat's native drag per unit of speed.</summary>
        internal static float NativeK
        {
            // A measured _nativeK of zero or more takes precedence. The starting -1 means unset,
            // so the config value is used.
            get { return _nativeK >= 0f ? _nativeK : Mathf.Max(0f, Cfg.NativeDrag.Value); }
        }

        /// <summary>Larger of the mod's own drag curve and the native drag.</summary>
        private static float TotalDrag(float v, float drag)
        {
            return Mathf.Max(NativeK * v, Resist(v) * drag);
        }

        /// <summary>Top-speed derivation: the steady speed where TotalDrag(v) equals the crew's max thrust, found by bisection over v.</summary>
        internal static float TopSpeed(int rowers, int level)
        {
            // Example of haste: a 2.4 s period with a BoostDuration of 3 gives 1 − 0.4 = 0.6,
            // floored at 0.1.
            int n = Mathf.Max(1, rowers);
            // The level is clamped to 0..3, so any input maps to one of the four meter codes.
            float period = (float)Beat.StrokePeriod(Beat.BeatsOf(Beat.Codes[Mathf.Clamp(level, 0, 3)]));
            float haste = Mathf.Clamp(1f - 0.5f * period / Mathf.Max(0.5f, Cfg.BoostDuration.Value), 0.1f, 1f);
            float maxThrust = n * Cfg.PerRower.Value * (1f + Cfg.RhythmFor(10)) * haste + Cfg.SyncBonus.Value * (n - 1) * Cfg.Hot(10);
            maxThrust = Mathf.Min(maxThrust, Cfg.MaxBoost.Value);
            float drag = Mathf.Max(0.01f, Cfg.DragStrength.Value);
            // 40 halvings of 0..30 m/s. If thrust beats drag even at 30, the result is about 30;
            // with no thrust it is 0.
            float lo = 0f, hi = 30f;
            for (int i = 0; i < 40; i++)
            {
                float mid = 0.5f * (lo + hi);
                if (TotalDrag(mid, drag) < maxThrust) lo = mid; else hi = mid;
            }
            return lo;
        }

        /// <summary>Position within the current stroke, 0..1.</summary>
        public double PhaseAt(double t) { double p = ((t - Anchor) / Period) % 1.0; return p < 0 ? p + 1 : p; }
        public long StrokeAt(double t) { return (long)Math.Floor((t - Anchor) / Period); }
        /// <summary>Largest send delay credited to a rower's update, in seconds.</summary>
        private const float MaxLag = 0.4f;
        /// <summary>Speed thresholds (m/s) for the meter changes.</summary>
        internal const float Th44 = 2.4f, Th24 = 6.7f, Th68 = 8.8f;

        private float _crabPend, _rollPend;
        private float _pushSm, _pulseSm, _rowFwd, _rowBack;

        /// <summary>Fixed, not a function of crew strength: the adopt decision must be identical on every crew machine.</summary>
        internal static void Thresholds(int rowers, out float t1, out float t2, out float t3)
        {
            // The rower count is ignored so that every machine reaches the same decision.
            t1 = Th44; t2 = Th24; t3 = Th68;
        }

        public Ship ShipRef { get { return _ship; } }
        public bool Owner { get { return _nview != null && _nview.IsValid() && _nview.IsOwner(); } }
        public Vector3 Vel { get { return _body != null ? Compat.Velocity(_body) : Vector3.zero; } }

        public static CrewShip Of(Player p)
        {
            for (int i = 0; i < All.Count; i++)
                if (All[i] != null && All[i].IsAboard(p)) return All[i];
            return null;
        }

        void Awake()
        {
            _ship = GetComponent<Ship>();
            _nview = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            LogNativeDrag();
            _hull = Compat.Hull(_ship);
            All.Add(this);
            // In batch mode, for example on a headless server, no audio component is added.
            if (!Application.isBatchMode) gameObject.AddComponent<ShipAudio>();
        }

        /// <summary>Counts the rowing players aboard and their best streak; also records how many players are aboard.</summary>
        public void CountRowers(out int rowers, out int streakMax)
        {
            rowers = 0;
            streakMax = 0;
            int aboard = 0;
            double now = Compat.NetTime();
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                if (p == null || p.IsDead() || !IsAboard(p)) continue;
                aboard++;
                ZDO z = Compat.GetZdo(p);
                // Time is stored in milliseconds. A rower whose last update is older than 8 s is
                // not counted.
                if (z == null || !z.GetBool(Keys.Rowing, false) || now - z.GetLong(Keys.Time, 0L) / 1000.0 > 8.0) continue;
                rowers++;
                streakMax = Mathf.Max(streakMax, z.GetInt(Keys.Streak, 0));
            }
            _aboardN = aboard;
        }

        void Update()
        {
            if (_nview == null || !_nview.IsValid()) return;
            TryClaim();
            // The crew is recounted four times a second rather than every frame.
            if (Time.time >= _nextCount) { _nextCount = Time.time + 0.25f; CountRowers(out RowerCount, out StreakMax); }
            double now = Compat.NetTime();
            ZDO z = _nview.GetZDO();
            if (z == null) return;

            // Adopt the scheduled meter change once its time has come. PendingAt is reset every frame: CodeAt uses it to show the incoming meter.
            long at = z.GetLong(Keys.NextAt, -1L);
            // Reset each frame so a schedule cleared from the ZDO stops showing as pending.
            PendingAt = -1;
            if (at >= 0)
            {
                double pa = at / 1000.0;
                int pc = Beat.Clean(z.GetInt(Keys.NextMeter, 4));
                // A schedule more than 30 s ahead is neither adopted nor shown as pending.
                if (pa > now + 30.0) { /* scheduled implausibly far ahead: ignore */ }
                else if (now >= pa)
                {
                    // The 0.0005 s tolerance absorbs the millisecond rounding of NextAt, so
                    // re-reading the same schedule does not re-anchor the clock every frame.
                    if (pc != Code || Math.Abs(pa - Anchor) > 0.0005)
                    {
                        bool changed = pc != Code;
                        Code = pc;
                        Meter = Beat.BeatsOf(pc);
                        Compound = Beat.SubsOf(pc) == 3;
                        // 0.6 s per beat. Example: a four-beat meter gives 2.4 s, matching the
                        // default Period.
                        Period = Beat.BeatLen * Meter;
                        Drive = Beat.DriveOf(pc);
                        Anchor = pa;
                        if (changed) LastChange = Time.time;
                    }
                }
                else { PendingAt = pa; PendingCode = pc; }
            }

            // Only the owner measures boat speed and schedules meter changes.
            if (_body != null && _nview.IsOwner())
            {
                // Only forward speed along the level heading counts; reverse motion counts as
                // zero.
                Vector3 fwd = transform.forward; fwd.y = 0; float v = fwd.sqrMagnitude > 1e-4f ? Mathf.Max(0f, Vector3.Dot(Compat.Velocity(_body), fwd.normalized)) : 0f;
                _vNow = v; // instant, every frame: the meter decision uses this one
                if (Time.time >= _vNext)
                {
                    _vNext = Time.time + 0.1f;
                    // Ring buffer. Until it has filled, the average covers only the samples taken;
                    // for example, three samples divide by 3.
                    _vRing[_vN % _vRing.Length] = v; _vN++;
                    int c = Mathf.Min(_vN, _vRing.Length); float s = 0; for (int i = 0; i < c; i++) s += _vRing[i];
                    _vSmooth = s / c;
                }
            }
            // Only one change can be pending at a time. No new decision is made until the
            // scheduled one has been adopted.
            if (_body != null && _nview.IsOwner() && PendingAt < 0 && Time.time >= _nextDecide)
            {
                _nextDecide = Time.time + 0.05f;
                float t1, t2, t3;
                Thresholds(RowerCount, out t1, out t2, out t3);
                int next = Beat.NextCode(Code, _vNow, t1, t2, t3);
                // Upward changes apply at once. A downward change needs the speed to stay below
                // the threshold for 1.5 s.
                if (Beat.Level(next) < Beat.Level(Code))
                {
                    if (_belowSince < 0) _belowSince = Time.time;
                    if (Time.time - _belowSince < 1.5f) next = Code; // a brief dip does not drop the meter
                }
                else _belowSince = -1;
                if (next != Code)
                {
                    _belowSince = -1;
                    // Schedule the change at the first stroke start at least 1.2 s from now, so
                    // every crew machine gets the update before it takes effect. Example: Anchor
                    // 0, Period 2.4, now 5.0 gives ceil(6.2 / 2.4) = 3, so the change lands at
                    // 7.2.
                    double boundary = Math.Ceiling((now + 1.2 - Anchor) / Period);
                    // Boundary is a fixed stroke start, identical for every machine.
                    double stroke = Math.Round((Anchor + boundary * Period) * 1000.0) / 1000.0;
                    z.Set(Keys.NextMeter, next);
                    z.Set(Keys.NextAt, (long)Math.Round(stroke * 1000.0));
                }
            }
        }

        /// <summary>Logs the boat's native damping once, for comparison with the mod's native drag setting.</summary>
        private static bool _dragLogged;
        private void LogNativeDrag()
        {
            if (_dragLogged || _body == null) return;
            _dragLogged = true;
            try
            {
                string msg = "DifferentStrokes: native boat damping: rigidbody drag=" + _body.drag.ToString("0.###")
                    + " angularDrag=" + _body.angularDrag.ToString("0.###") + " mass=" + _body.mass.ToString("0");
                // Damping fields on Floating, whichever the installed version has
                Component flo = GetComponent("Floating");
                if (flo != null)
                {
                    foreach (FieldInfo f in flo.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        if (f.FieldType == typeof(float) && f.Name.IndexOf("damp", StringComparison.OrdinalIgnoreCase) >= 0)
                            msg += " Floating." + f.Name + "=" + ((float)f.GetValue(flo)).ToString("0.###");
                }
                DifferentStrokesPlugin.Log.LogInfo(msg + "; mod NativeDragPerSecond=" + Cfg.NativeDrag.Value.ToString("0.###"));
            }
            catch (Exception) { }
        }

        /// <summary>The meter in force for an event at `time`, including a scheduled change that has already started by then.</summary>
        public int CodeAt(double time)
        {
            return PendingAt >= 0 && time >= PendingAt ? PendingCode : Code;
        }
        /// <summary>The stroke clock anchor in force for an event at `time`.</summary>
        public double AnchorAt(double time)
        {
            return PendingAt >= 0 && time >= PendingAt ? PendingAt : Anchor;
        }

        private void OnDestroy() { All.Remove(this); }

        public bool LocalRowing;
        private float _claimAfter;

        /// <summary>Claims ownership of the boat for a rowing local player, unless the current owner is aboard.</summary>
        private void TryClaim()
        {
            // Attempts are throttled: 3 s after a check that found the owner aboard, 8 s after
            // actually claiming.
            if (!LocalRowing || !Cfg.ClaimOwnership.Value || _nview.IsOwner() || Time.time < _claimAfter) return;
            ZDO z = _nview.GetZDO();
            if (z == null) return;
            _claimAfter = Time.time + 3;
            // Do not take over from a crewmate who already owns the boat.
            long ownerPid = z.GetOwner();
            // An owner id of 0 means no owner, so ownership is claimed directly.
            if (ownerPid != 0)
            {
                List<Player> all = Player.GetAllPlayers();
                for (int i = 0; i < all.Count; i++)
                {
                    Player p = all[i];
                    if (p == null || p.IsDead() || !IsAboard(p)) continue;
                    ZDO pz = Compat.GetZdo(p);
                    // A boat owner is counted as aboard if their player object is owned by the
                    // same peer as the boat.
                    if (pz != null && pz.GetOwner() == ownerPid) return;
                }
            }
            _nview.ClaimOwnership();
            _claimAfter = Time.time + 8;
        }

        private readonly HashSet<int> _inside = new HashSet<int>();
        private readonly Dictionary<long, int> _lastStroke = new Dictionary<long, int>();
        private int _aboardN = -1;
        private float _belowSince = -1;
        public float LastChange = -99;

        public bool IsAboard(Player p)
        {
            if (p == null) return false;
            int id = p.GetInstanceID();
            // Swimming always clears the sticky state, so climbing back aboard uses the tighter
            // box.
            if (p.IsSwimming()) { _inside.Remove(id); return false; }
            // Sticky hull test: once aboard, the box widens so players keep counting while moving about.
            Vector3 w = p.transform.position;
            bool seated = _inside.Contains(id);
            // Sticky margins: 0.2 m to get on, 0.8 m to stay on, with more room below and above
            // once seated.
            float m = seated ? 0.8f : 0.2f;
            bool inside;
            if (_hull != null)
            {
                Vector3 l = _hull.transform.InverseTransformPoint(w) - _hull.center;
                Vector3 h = _hull.size * 0.5f;
                inside = Mathf.Abs(l.x) <= h.x + m && Mathf.Abs(l.z) <= h.z + m
                    && l.y >= -h.y - (seated ? 1.2f : 0.5f) && l.y <= h.y + (seated ? 4.5f : 3.5f);
            }
            else inside = (w - transform.position).sqrMagnitude < (seated ? 36f : 25f);
            if (inside) _inside.Add(id); else _inside.Remove(id);
            return inside;
        }

        /// <summary>On the hull itself, with DeckMargin plus slack metres of extra room around it.</summary>
        public bool OnDeck(Player p, float slack)
        {
            if (p == null || p.IsSwimming()) return false;
            // Attached players, such as seated ones, and boats without a hull collider use the
            // aboard test instead.
            if (_hull == null || p.IsAttached()) return IsAboard(p);
            Vector3 l = _hull.transform.InverseTransformPoint(p.transform.position) - _hull.center;
            Vector3 h = _hull.size * 0.5f;
            float m = Cfg.DeckMargin.Value + slack;
            if (Mathf.Abs(l.x) > h.x + m || Mathf.Abs(l.z) > h.z + m) return false;
            if (l.y < -h.y - 0.5f || l.y > h.y + 2.5f) return false;
            Ship on = Compat.StandingOn(p);
            // Standing on nothing counts as on deck; standing on another ship does not.
            return on == null || on == _ship;
        }

        /// <summary>Collects each rower's new strokes since the last call: failed strokes count as crabs and rock the boat away from the rower's side; turn strokes add up to the returned yaw.</summary>
        public float ConsumeEvents(out int crabs, out float roll)
        {
            crabs = 0;
            roll = 0f;
            double now = Compat.NetTime();
            float yaw = 0f;
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                if (p == null || p.IsDead() || !IsAboard(p)) continue;
                ZDO z = Compat.GetZdo(p);
                if (z == null || !z.GetBool(Keys.Rowing, false)) continue;
                long pid = p.GetPlayerID();
                int stroke = z.GetInt(Keys.Stroke, 0);
                int last;
                // The first time a rower is seen, only the baseline is recorded, so a stroke made
                // before that is not counted as a new event.
                if (!_lastStroke.TryGetValue(pid, out last)) { _lastStroke[pid] = stroke; continue; }
                if (stroke == last) continue;
                _lastStroke[pid] = stroke;
                double age = now - z.GetLong(Keys.Time, 0L) / 1000.0;
                float turn = Mathf.Clamp(z.GetFloat(Keys.Turn, 0f), -1f, 1f);
                // A stroke is a crab only if it is under 1 s old and its quality is at or near
                // zero. A missing Quality key defaults to 1, which is not a crab.
                if (age < 1.0 && z.GetFloat(Keys.Quality, 1f) <= 0.001f)
                {
                    crabs++;
                    float x = transform.InverseTransformPoint(p.transform.position).x;
                    // Rowers within 0.2 m of the centreline add no roll. Otherwise roll gets one
                    // unit against the side they sit on.
                    if (Mathf.Abs(x) > 0.2f) roll -= Mathf.Sign(x);
                }
                if (age < 1.0 && Mathf.Abs(turn) > 0.001f) yaw += turn;
            }
            return yaw;
        }

        // Sums the crew's published strokes into forward boost, turn and yaw; the result is cached for a short moment.
        public CrewStatus Evaluate()
        {
            // The result is reused for 15 ms, so several fixed updates in one frame see the same
            // status and the same Track state.
            if (Time.time - _stAt < 0.015f) return _stCache;
            CrewStatus st = new CrewStatus();
            double now = Compat.NetTime();
            float decay = Cfg.BoostDuration.Value, turnDecay = Cfg.TurnDuration.Value;
            float fwdPlus = 0f, fwdMinus = 0f, turnSum = 0f, yawSum = 0f, drumV = 0f;
            int peak = 0;
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                if (p == null || p.IsDead() || !IsAboard(p)) continue;
                st.Aboard++;
                ZDO z = Compat.GetZdo(p);
                // The strongest active drummer sets the drum bonus.
                if (z != null && z.GetBool(Keys.Drumming) && now - z.GetLong(Keys.DrumTime, 0L) / 1000.0 < 3.0)
                {
                    float drum = Mathf.Clamp01(z.GetFloat(Keys.Drum, 0f));
                    float groove = Mathf.Clamp01(z.GetFloat(Keys.DrumGroove, 0f));
                    st.DrumBonus = Mathf.Max(st.DrumBonus, drum * Cfg.DrumBonusBase.Value * (1f + 0.5f * groove));
                    drumV = Mathf.Max(drumV, drum);
                }
                if (z == null || !z.GetBool(Keys.Rowing)) continue; // not rowing: no boost
                long t = z.GetLong(Keys.Time, 0L);
                Seen s = Track(p.GetPlayerID(), t, z.GetInt(Keys.Stroke, 0), now);
                // Treat the update as sent when it left the rower, minus a delay of at most
                // MaxLag, so late arrivals do not lose thrust. Age is clamped to zero so thrust
                // never exceeds full.
                double age = now - t / 1000.0 - s.Delay; // virtual send time
                if (age < 0) age = 0;
                // Turning uses the time of the last stroke, not of the last update.
                double catchAge = now - s.CatchMs / 1000.0 - s.CatchDelay;
                if (catchAge < 0) catchAge = 0;
                int cmd = Mathf.Clamp(z.GetInt(Keys.Cmd, 0), 0, 3);
                float side = z.GetFloat(Keys.Side, 1f) >= 0f ? 1f : -1f;
                float turnDir = cmd == 3 ? 1f : cmd == 2 ? -1f : 0f; // direction of a turn command
                bool match = turnDir != 0f && turnDir == side; // turning toward the rower's own side
                // Order matters: a back command (1) overrides everything, and a turn toward the
                // rower's own side reduces or reverses thrust.
                float thrustSign = cmd == 1 ? -Cfg.BackThrust.Value : match ? -Cfg.InTurnThrust.Value : 1f;
                // Dividing by 0.7 gives full strength at about 45° or less. A rower facing astern
                // gets a negative sign and pushes the other way.
                float facing = Mathf.Clamp(Vector3.Dot(p.transform.forward, transform.forward) / 0.7f, -1f, 1f); // rowers facing astern push the other way
                thrustSign *= facing;
                if (age < decay)
                {
                    float raw = Mathf.Min(Mathf.Clamp01(z.GetFloat(Keys.Quality, 0f)), Cfg.QualityCap(z.GetFloat(Keys.Err, 0f), z.GetFloat(Keys.FinErr, 0f)));
                    // A streak cannot exceed the published stroke count, so a stale streak from an
                    // earlier session gives no haste.
                    int streak = Mathf.Clamp(z.GetInt(Keys.Streak, 0), 0, Mathf.Max(0, z.GetInt(Keys.Stroke, 0))); // a streak needs a stroke since publish
                    float haste = 1f + Cfg.RhythmFor(streak);
                    if (raw > 0.3f && streak > peak) peak = streak;
                    CheckVersion(p, z);
                    float thrust = raw * haste * (1f - (float)(age / decay));
                    if (thrustSign > 0) fwdPlus += thrust * thrustSign; else fwdMinus += thrust * -thrustSign;
                    if (raw > 0f) st.Rowers++;
                    if (raw >= 0.6f) st.Synced++;
                }
                if (catchAge < turnDecay)
                {
                    float fade = 1f - (float)(catchAge / turnDecay);
                    float turn = Mathf.Clamp(z.GetFloat(Keys.Turn, 0f), -1f, 1f);
                    turnSum += turn * fade;
                    // Quality gates steering, but never below half strength.
                    float gate = Mathf.Min(Mathf.Clamp01(z.GetFloat(Keys.Quality, 0f)), Cfg.QualityCap(z.GetFloat(Keys.Err, 0f), z.GetFloat(Keys.FinErr, 0f)));
                    if (turnDir != 0f && gate > 0.001f)
                        yawSum += turnDir * fade * Mathf.Lerp(0.5f, 1f, gate);
                }
            }
            float dt = Mathf.Clamp(Time.time - _lastEval, 0.01f, 0.5f); _lastEval = Time.time;
            // The first player aboard is not counted as a passenger. The passenger count moves
            // toward its target over PassengerRampSeconds, never faster than 0.1 s.
            _aboardSm = Mathf.MoveTowards(_aboardSm, Mathf.Max(0, st.Aboard - 1), dt / Mathf.Max(0.1f, Cfg.PassengerRampSeconds.Value));
            float hot = Cfg.Hot(peak);
            float passengers = Cfg.PerPassenger.Value * _aboardSm * hot;
            float syncBonus = Cfg.SyncBonus.Value * Mathf.Max(0, st.Synced - 1) * hot;
            st.DrumBonus *= hot;
            // Sync bonus and drum flat only apply while someone is pushing forward. Backing is
            // subtracted after the drum multiplier, and the total is clamped to ±MaxBoost.
            st.Boost = Mathf.Clamp(passengers + (fwdPlus > 0f ? Cfg.DrumFlat.Value * drumV * hot : 0f) + (fwdPlus * Cfg.PerRower.Value + ((st.Synced > 0 && fwdPlus > 0f) ? syncBonus : 0f)) * (1f + st.DrumBonus) - fwdMinus * Cfg.PerRower.Value, -Cfg.MaxBoost.Value, Cfg.MaxBoost.Value);
            st.Turn = Mathf.Clamp(turnSum, -1.5f, 1.5f);
            st.YawUnit = Mathf.Clamp(yawSum, -3f, 3f);
            st.Activity = Mathf.Min(1f, fwdPlus);
            _stCache = st; _stAt = Time.time;
            return st;
        }
        private float _stAt = -1; private CrewStatus _stCache;

        // Warns once per player and version when a crewmate runs a different major version of the mod.
        private static void CheckVersion(Player p, ZDO z)
        {
            if (!Cfg.VersionWarn.Value || p == null || p == Player.m_localPlayer) return;
            string v = z.GetString(Keys.Ver, "");
            long pid = p.GetPlayerID();
            string seen;
            // A player's version is rechecked only when the published string changes.
            if (_verChecked.TryGetValue(pid, out seen) && seen == v) return;
            _verChecked[pid] = v;
            // Only the part before the first dot is compared, so 4.x matches 4.16.0. An empty
            // version always warns.
            if (v.Length > 0 && Major(v) == Major(DifferentStrokesPlugin.Version)) return;
            string name = p.GetPlayerName();
            // The warning is keyed by name and version, so it shows once per combination for the
            // session.
            if (!_verWarned.Add(name + "|" + v)) return;
            string msg = v.Length == 0
                ? name + " is rowing without a matching DifferentStrokes (no version published)."
                : name + " runs DifferentStrokes " + v + " (you have " + DifferentStrokesPlugin.Version + ").";
            DifferentStrokesPlugin.Log.LogWarning(msg);
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg);
        }
        private static string Major(string v)
        {
            int i = v.IndexOf('.');
            return i > 0 ? v.Substring(0, i) : v;
        }

        // Per-rower stream state: the send time of the latest update and of the latest stroke, each with the delay observed on arrival.
        private sealed class Seen
        {
            public long EvtMs = long.MinValue;
            public long CatchMs;
            public float Delay;
            public int Ctr = int.MinValue;
            public float CatchDelay;
            public float At; // last seen by us, to expire
        }
        private readonly Dictionary<long, Seen> _seen = new Dictionary<long, Seen>();

        private Seen Track(long pid, long tMs, int ctr, double now)
        {
            Seen s;
            if (!_seen.TryGetValue(pid, out s))
            {
                // Entries unseen for 30 s are pruned, but only when a new rower arrives and more
                // than 32 are tracked.
                if (_seen.Count > 32)
                {
                    List<long> dead = new List<long>();
                    foreach (var kv in _seen) if (Time.time - kv.Value.At > 30f) dead.Add(kv.Key);
                    foreach (long d in dead) _seen.Remove(d);
                }
                s = new Seen(); _seen[pid] = s;
            }
            s.At = Time.time;
            // Delay is measured only when a new timestamp first arrives. Later frames reuse it, so
            // the age keeps growing instead of resetting.
            if (s.EvtMs != tMs)
            {
                s.EvtMs = tMs;
                s.Delay = Mathf.Clamp((float)(now - tMs / 1000.0), 0f, MaxLag);
            }
            // Ctr starts at int.MinValue, so the first update seen from a rower always registers
            // as a stroke.
            if (s.Ctr != ctr) // new stroke: remember when it was sent
            {
                s.Ctr = ctr;
                s.CatchMs = tMs; s.CatchDelay = s.Delay;
            }
            return s;
        }

        private float _lastEval;
        private float _aboardSm; // smoothed passenger count

        // Only the boat owner applies thrust.
        void FixedUpdate()
        {
            if (!Cfg.Enabled.Value || _body == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // No force is applied when the boat is more than 8 m from the water level.
            if (Mathf.Abs(_body.position.y - waterLevel) > 8f) return; // out of the water: no thrust
            // Idle shortcut: nobody aboard and nothing left to apply.
            if (_aboardN == 0 && _aboardSm <= 0.001f && _pushSm <= 0.0001f && Mathf.Abs(_pulseSm) <= 0.0001f && _rowFwd <= 0.01f && _rowBack <= 0.01f && _crabPend <= 0f && Mathf.Abs(_rollPend) <= 0.0001f) return;
            Vector3 fwd = transform.forward; fwd.y = 0;
            if (fwd.sqrMagnitude < 0.01f) return;
            fwd.Normalize();
            CrewStatus st = Evaluate();
            float v = Vector3.Dot(Compat.Velocity(_body), fwd);
            int crabs; float crabV;
            float yawEvt = ConsumeEvents(out crabs, out crabV);
            // A crab slows the boat.
            if (crabs > 0 && v > 0.2f) _crabPend += Mathf.Min(v, Cfg.CrabSlowdown.Value * crabs);
            // Each crab also rocks the boat away from its rower's side; 0 = off.
            if (crabs > 0 && Cfg.CrabRoll.Value > 0f && Mathf.Abs(crabV) > 0.01f)
                _rollPend += Mathf.Clamp(crabV, -1.5f, 1.5f) * Cfg.CrabRoll.Value;
            float dt = Time.fixedDeltaTime;
            if (_crabPend > 0f)
            {
                float lim = Mathf.Min(_crabPend, 3f * dt);
                _crabPend -= lim;
                _body.AddForce(-fwd * lim, ForceMode.VelocityChange);
            }
            if (Mathf.Abs(_rollPend) > 1e-4f)
            {
                // Pending roll is released at 0.4 per second, so several crabs in a row rock the
                // boat over time rather than in one jolt.
                float fire = Mathf.MoveTowards(0f, _rollPend, 0.4f * dt);
                _rollPend -= fire;
                _body.AddTorque(transform.forward * fire, ForceMode.VelocityChange);
            }
            if (Cfg.MissSteering.Value)
            {
                // Steering is weakened at low speed but never below 40 %. Example: 1.5 m/s gives
                // 0.5.
                float slow = Mathf.Clamp(Mathf.Abs(v) / 3f, 0.4f, 1f);
                if (Mathf.Abs(yawEvt) > 1e-3f)
                    _body.AddTorque(Vector3.up * (yawEvt * Cfg.TurnImpulse.Value * slow), ForceMode.VelocityChange);
                if (Mathf.Abs(st.Turn) > 1e-3f) _body.AddTorque(Vector3.up * (st.Turn * Cfg.TurnStrength.Value * slow), ForceMode.Acceleration);
            }
            // Yaw: accelerate toward the target turn rate, which grows with speed.
            if (Mathf.Abs(st.YawUnit) > 1e-3f)
            {
                // The target rate blends from TurnDegSlow at 1 m/s to TurnDegFast at 10 m/s and is
                // clamped outside that range.
                float target = Mathf.Lerp(Cfg.TurnDegSlow.Value, Cfg.TurnDegFast.Value, Mathf.InverseLerp(1f, 10f, Mathf.Abs(v))) * Mathf.Deg2Rad;
                float turn = st.YawUnit * 2f * target / Mathf.Max(0.2f, Cfg.TurnDuration.Value);
                float yawV = _body.angularVelocity.y;
                    // This is a proportional controller on yaw rate with gain 3, and its output is
                    // clamped to ±2.5 rad/s² so steering cannot spin the boat.
                    _body.AddTorque(Vector3.up * Mathf.Clamp((turn - yawV) * 3f, -2.5f, 2.5f), ForceMode.Acceleration);
            }
            bool willBoost = Compat.SpeedKnown ? Compat.IsForwardSetting(_ship) : v > 0.5f;
            // Optionally row with the sail setting at stop.
            if (!willBoost && Cfg.RowWithoutPilot.Value && st.Rowers > 0 && Compat.IsStopSetting(_ship)) willBoost = true;

            // Forward thrust ramps toward the crew's boost at a bounded rate; the mod's drag on the speed it added limits the top speed.
            float fwdSpeed = Mathf.Max(v, 0f);
            // The crew's added speed can never exceed the boat's actual forward speed. This keeps
            // the drag estimate bounded after a collision or a stop.
            _rowFwd = Mathf.Min(_rowFwd, fwdSpeed);
            float pushA = st.Boost > 0.001f ? (willBoost ? st.Boost : 0f) : 0f;
            float dragAt = 0f;
            if (pushA > 0f || _rowFwd > 0.01f)
                dragAt = Mathf.Max(0f, Resist(fwdSpeed) - Resist(fwdSpeed - _rowFwd) - NativeK * _rowFwd) * Cfg.DragStrength.Value; // only what exceeds native drag
            // Thrust ramps toward the target at 14 m/s² per second, so boost cannot step abruptly.
            _pushSm = Mathf.MoveTowards(_pushSm, pushA, 14f * Time.fixedDeltaTime);
            float netFwd = _pushSm - dragAt;
            // _rowFwd integrates the net acceleration, tracking how much of the current speed came
            // from rowing.
            _rowFwd = Mathf.Max(0f, _rowFwd + netFwd * Time.fixedDeltaTime);
            if (Mathf.Abs(netFwd) > 1e-4f) _body.AddForce(fwd * netFwd, ForceMode.Acceleration);
            // Backing: the same model toward the stern.
            float backSpeed = Mathf.Max(-v, 0f);
            _rowBack = Mathf.Min(_rowBack, backSpeed);
            float backA = st.Boost < -0.001f ? -st.Boost : 0f; // >0 = wants backing
            // Backing first unwinds the forward speed the crew added.
            if (backA > 0f) _rowFwd = Mathf.Max(0f, _rowFwd - backA * dt);
            if (backA > 0f || _rowBack > 0.01f)
            {
                float dragBk = Mathf.Max(0f, Resist(backSpeed) - Resist(backSpeed - _rowBack) - NativeK * _rowBack) * Cfg.DragStrength.Value;

                float netBack = backA - dragBk;
                _rowBack = Mathf.Max(0f, _rowBack + netBack * dt);
                if (Mathf.Abs(netBack) > 1e-4f) _body.AddForce(-fwd * netBack, ForceMode.Acceleration);
            }
            // Stroke pulse: a surge of forward force shaped by the stroke phase.
            float pulse = 0f;
            if (willBoost && st.Activity > 0.01f && Cfg.StrokePulse.Value > 0f)
            {
                float arm = Mathf.Clamp01(fwdSpeed / 2f); // grows in as the boat gets moving
                pulse = Cfg.StrokePulse.Value * st.Activity * arm * Beat.Pulse(PhaseAt(Compat.NetTime()), Drive);
                // A negative pulse is dropped if it would take forward speed below 0.3 within this
                // tick.
                if (pulse < 0f && fwdSpeed + pulse * Time.fixedDeltaTime < 0.3f) pulse = 0f; // never push the boat backwards
            }
            // The pulse is smoothed at 80 per second so phase jumps at a meter change do not snap
            // the force.
            _pulseSm = Mathf.MoveTowards(_pulseSm, pulse, 80f * Time.fixedDeltaTime);
            if (Mathf.Abs(_pulseSm) > 1e-4f) _body.AddForce(fwd * _pulseSm, ForceMode.Acceleration);
        }

        private static float _nativeK = -1f;

        /// <summary>The mod's own drag curve: zero at or below zero speed, rising steeply past hull speed.</summary>
        private static float Resist(float sp)
        {
            // Returning 0 at or below zero lets callers pass a speed minus the crew share without
            // checking its sign.
            if (sp <= 0f) return 0f;
            float hull = Cfg.HullSpeed.Value;
            // At hull speed the curve is 0.02·hull + 1.45 + 1.2. The fifth-power term dominates
            // above hull speed.
            return 0.02f * sp + 1.45f / (hull * hull) * sp * sp + 1.2f * Mathf.Pow(sp / hull, 5f);
        }
    }
}
