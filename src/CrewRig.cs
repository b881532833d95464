/*
 * Drives a player's arm, spine and head bones each frame from networked rowing and drumming state,
 * after the animator has posed the body. LateUpdate reads the player's ZDO, picks a mode and eases
 * the blend weights, throttles cloth changes, and then restores the last self-written pose through
 * the Snap array before any bone is touched. Rowing builds a RowPose from clip data at the current
 * stroke phase, and Apply places the hands on an oar around a pivot that may be snapped to the
 * hull. Apply then solves two-bone IK per arm, spreads a torso correction over the spine chain and
 * spawns water effects. RecordWritten must run after every pose so the next frame can tell its own
 * writes from the animator's. Results are exposed through internal fields that are cleared at the
 * start of every frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DifferentStrokes
{
    /// <summary>
    /// Humanoid-only posing: moves the arms, torso and head, leaves the feet and the whole pelvis
    /// chain alone.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public class CrewRig : MonoBehaviour
    {
        /// <summary>
        /// Found in Awake. LateUpdate does nothing while either is missing or the network view is
        /// invalid.
        /// </summary>
        private Player _player;
        private ZNetView _nview;

        // bones from the live Animator, cached once
        private Animator    _anim;
        /// <summary>
        /// Filled once by EnsureBones and any may stay null. Posing stops when the hips or any of
        /// the six arm transforms is missing, while the spine, chest, neck and head are optional.
        /// </summary>
        private Transform _hips, _spine, _chest, _upChest, _neck, _head;
        private Transform _lU, _lF, _lH, _rU, _rF, _rH;
        /// <summary>
        /// Only set on the humanoid path. PalmLen falls back to 0.05 and AlignHand skips the hand
        /// when these are null.
        /// </summary>
        private Transform _lMid, _rMid;
        /// <summary>
        /// Set before the lookup, so the bones are searched for once even if the search finds
        /// nothing.
        /// </summary>
        private bool      _bonesTried;

        /// <summary>
        /// _weight fades rowing in and out at 3 per second. _eng eases to 1 while seated, _off
        /// toward the clamped timing error that shifts the sampled phase, and _style toward ±1 when
        /// a seated stroke has zero quality.
        /// </summary>
        private float _weight, _eng, _off, _style;
        private bool  _mirror;

        /// <summary>
        /// _df is the share of the cycle spent in the drive, clamped to 0.12..0.6 every rowing
        /// frame. It starts at 0.5 until the first frame computes it.
        /// </summary>
        private float _finS;
        private float _df = 0.5f;

        private float _nextDiag;
        private float _nextShip;
        /// <summary>
        /// Refreshed only every 0.5 s, so it can lag the player boarding or leaving a hull by up to
        /// that long.
        /// </summary>
        private CrewShip _ship;

        /// <summary>
        /// These published fields are reset at the top of every LateUpdate and only set again when
        /// a pose is actually applied.
        /// </summary>
        internal bool    OarOn;          // oar is shown for this rower
        internal bool    HandleIsRight;  // which hand holds the handle end
        internal int     Streak;

        /// <summary>
        /// -1 means no baseline yet. The first value read is adopted silently, so a counter that
        /// was already nonzero never fires an effect.
        /// </summary>
        private int          _strokeSeen = -1;
        /// <summary>
        /// One-shot flags set when a new stroke arrives and consumed by Apply, which emits one
        /// splash and clears them. _perfect only matters together with _dip.
        /// </summary>
        private bool         _crab, _dip, _perfect;
        internal float       Load;           // 0..1 how hard the oar is pressing right now
        /// <summary>
        /// The previous oar direction feeds the angular sweep rate that drives Load. The previous
        /// tip position gives the blade velocity for the wake, and _bladeIn remembers last frame's
        /// in-water state so drips fire on the exit frame only.
        /// </summary>
        private Vector3      _prevOarDir;
        private Vector3      _prevTip;
        private bool         _loadInit, _tipInit, _bladeIn;
        private float        _loadSm;        // smoothed 0..1, so the torso roll ramps rather than snapping
        private float        _nextWake;
        internal Vector3     PivotW;         // oar pivot in world space
        internal Vector3     AxisW;          // blade direction at the pivot
        internal float       Style;

        /// <summary>
        /// Makes the idle reset run once on entry instead of every idle frame.
        /// </summary>
        private bool  _idle;

        // drumming
        private float _drumWeight, _pop;
        /// <summary>
        /// Toggles between 0 and 1 on each new drum sequence value, so hits alternate between
        /// hands.
        /// </summary>
        private int   _hitHand;
        private int   _drumSeqSeen = -1;
        internal bool  DrumOn;
        internal Vector3 DrumW;
        internal Quaternion DrumFr = Quaternion.identity;
        internal float DrumCad, DrumPop;
        /// <summary>
        /// Seconds since each hand's last hit, indexed by _hitHand.
        /// </summary>
        private readonly float[] _hitT = { 9f, 9f };
        private readonly float[] _handH = { 1f, 1f };

        /// <summary>
        /// True while cloth settings are overridden. It keeps LateUpdate out of the idle branch
        /// until RestoreCloth has run.
        /// </summary>
        private bool _clothActive;
        private float _nextCloth;
        private readonly List<ClothSave> _cloths = new List<ClothSave>();
        /// <summary>
        /// Resolved by name through reflection. When it is null, UpdateCloth only restores and
        /// never overrides.
        /// </summary>
        private static readonly Type ClothT = AccessTools.TypeByName("UnityEngine.Cloth");

        /// <summary>
        /// One entry per posed bone, in MakeSnaps order. Slots are null for bones that were not
        /// found.
        /// </summary>
        private Snap[] _snaps;

        internal Animator Anim => _anim;

        internal float[] HandH => _handH;

        // distance and visibility culling
        private float _nextCull, _nextWater;
        /// <summary>
        /// _water is the smoothed height and _waterT the last sampled one. A _water of exactly 0 is
        /// treated as unset and jumps straight to the sample.
        /// </summary>
        private float _water, _waterT;
        private bool  _cull;

        // smoothed depth offset: kills the residual flicker observers used to see when two
        // offsets very nearly cancel, which makes a hypersensitive scale term jump.
        private bool  _sInit;
        /// <summary>
        /// _sInit false makes the next Apply seed both values directly instead of smoothing from
        /// stale ones.
        /// </summary>
        private float _riseSm, _depthSm;

        // oarlock where the hull has one; inert unless rowing, so standing on deck is unaffected
        private Vector3 _portLocal, _portRawLocal;
        private bool    _portHave, _portMirror;
        private Transform _portShip;
        internal Vector3 PortW;
        internal bool    HasPort;
        /// <summary>
        /// Shared by all instances. RaycastNonAlloc stores at most 24 hits per ray, so more distant
        /// hits beyond that are dropped.
        /// </summary>
        private static readonly RaycastHit[] _hitBuf = new RaycastHit[24];

        /// <summary>
        /// Reused by AimTorso on every call. The weights sum to 1 when all three spine bones exist.
        /// </summary>
        private readonly Transform[] _chain = new Transform[3];
        private static readonly float[]     ChainW = { 0.30f, 0.35f, 0.35f };

        private void Awake()
        {
            _player = GetComponent<Player>();
            _nview  = GetComponent<ZNetView>();
            // Ensures every rigged player also carries a CrewOarView.
            if (GetComponent<CrewOarView>() == null) gameObject.AddComponent<CrewOarView>();
        }

        private void LateUpdate()
        {
            // Cleared first so every early return below leaves the oar and drum hidden.
            OarOn = false;
            DrumOn = false;

            if (_player == null || _nview == null || !_nview.IsValid())
                return;
            ZDO zdo = _nview.GetZDO();
            if (zdo == null)
                return;

            bool rowing = Cfg.Enabled.Value && !_player.IsDead() && zdo.GetBool(Keys.Rowing);
            // Drumming also needs no rowing and a drum timestamp, stored in milliseconds, no older
            // than 3 s of network time.
            bool drumming = Cfg.Enabled.Value && !_player.IsDead() && !rowing &&
                            zdo.GetBool(Keys.Drumming) && Compat.NetTime() - zdo.GetLong(Keys.DrumTime, 0) / 1000.0 < 3;
            // Idle needs no rowing, both weights faded out, cloth restored and the drum flag
            // clear. A set but stale drum flag keeps this path running, so weights can fade and
            // the cloth can restore.
            if (!rowing && _weight <= 0.001f && _drumWeight <= 0.001f && !_clothActive && !(Cfg.Enabled.Value && zdo.GetBool(Keys.Drumming)))
            {
                if (!_idle)
                {
                    _idle = true;
                    Streak = 0;
                    _strokeSeen = -1;
                    _drumSeqSeen = -1;
                    _crab = false;
                    _dip = false;
                    _sInit = false;
                    ResetSnaps();
                }
                return;
            }
            _idle = false;

            double now = Compat.NetTime();
            // Seconds since the host's last stroke timestamp, which is stored in milliseconds.
            double age = now - zdo.GetLong(Keys.Time) / 1000.0;
            double period = _ship != null ? _ship.Period : Beat.Bar;
            // Seated while the last stroke is recent. For example, a 2 s period gives max(2, 2.4)
            // × 1.6 = 3.84 s.
            bool seating = rowing && age < Math.Max(period, 2.4) * 1.6;
            float quality = Mathf.Clamp01(zdo.GetFloat(Keys.Quality));
            Streak = rowing ? zdo.GetInt(Keys.Streak) : 0;
            float err = Mathf.Clamp(zdo.GetFloat(Keys.Err), -0.8f, 0.8f);
            float finErr = Mathf.Clamp(zdo.GetFloat(Keys.FinErr), -0.6f, 0.6f);
            // A seated stroke with zero quality makes the rig mistime its stroke on purpose
            // through _style.
            bool scribble = seating && quality <= 0.001f;

            // reading the hull is the costly part; twice a second is plenty
            if (Time.time >= _nextShip)
            {
                _nextShip = Time.time + 0.5f;
                _ship = rowing ? CrewShip.Of(_player) : null;
            }
            // A drive share of 0.5 is used when no hull was found.
            float drive = _ship != null ? _ship.Drive : 0.5f;

            // Classify the stroke the moment the host reports one.
            int strokeNow = zdo.GetInt(Keys.Stroke, 0);
            if (_strokeSeen < 0) _strokeSeen = strokeNow;
            else if (strokeNow != _strokeSeen)
            {
                _strokeSeen = strokeNow;
                // A new stroke within 1.5 s of its timestamp counts as a crab when quality is
                // zero, otherwise as a clean dip.
                if (rowing && age < 1.5 && quality <= 0.001f) _crab = true;
                else if (rowing && age < 1.5)
                {
                    // The threshold works out to 0.6305, so for example a quality of 0.64 with a
                    // streak of 1 or more counts as perfect.
                    _dip = true;
                    // The catch publishes only its 0.65 share of the quality.
                    _perfect = quality >= 0.65f * 0.97f && Streak >= 1;
                }
            }
            // Also clears flags raised in the same frame, so a stroke seen while not rowing never
            // splashes.
            if (!rowing) { _crab = false; _dip = false; }

            // Each eases linearly at the given rate per second. _eng therefore takes 0.5 s to go
            // fully in or out, and _finS moves at most 1 per second.
            _eng   = Mathf.MoveTowards(_eng,   seating ? 1f : 0f, Time.deltaTime * 2f);
            _off   = Mathf.MoveTowards(_off,   seating ? err     : 0f, Time.deltaTime * 2f);
            _finS  = Mathf.MoveTowards(_finS,  seating ? finErr  : 0f, Time.deltaTime * 1.0f);
            bool rev = zdo.GetBool(Keys.Rev);
            // Example: drive 0.4, _finS 0.2 and period 2 give 0.4 + 0.1 = 0.5. In reverse the same
            // values give 0.3. Results outside 0.12..0.6 are clamped.
            _df = Mathf.Clamp(drive + (rev ? -_finS : _finS) / (float)period, 0.12f, 0.6f);
            // Mathf.Sign returns 1 for 0, so a zero error during a scribble leans toward late.
            _style = Mathf.MoveTowards(_style, scribble ? Mathf.Sign(err) : 0f, Time.deltaTime * 4f);

            _weight = Mathf.MoveTowards(_weight, rowing ? 1f : 0f, Time.deltaTime * 3f);

            // drumming
            bool drumMode = drumming;
            int seq = zdo.GetInt(Keys.DrumSeq, 0);
            if (_drumSeqSeen < 0) _drumSeqSeen = seq;
            else if (seq != _drumSeqSeen)
            {
                _drumSeqSeen = seq;
                // Each new sequence value hands the hit to the other hand, restarts its drop timer
                // and fully triggers the torso pop.
                if (drumMode) { _hitHand ^= 1; _hitT[_hitHand] = 0f; _pop = 1f; }
            }
            _drumWeight = Mathf.MoveTowards(_drumWeight, drumMode ? 1f : 0f, Time.deltaTime * 3f);

            // The argument is true while rowing or drumming with rower animation enabled.
            // UpdateCloth still requires one of the weights to be above 0.3.
            UpdateCloth((rowing || drumMode) && Cfg.AnimateRower.Value);

            if (_weight <= 0.001f && _drumWeight <= 0.001f)
            {
                // Both weights have faded out. Dropping the snapshots and smoothing makes the next
                // engagement start from the animator's fresh pose.
                _sInit = false;
                ResetSnaps();
                return;
            }
            // Snapshots are dropped on every bail-out, so RestoreAnimatorPose never reapplies an
            // Orig that is out of date.
            if (!Cfg.AnimateRower.Value) { OarOn = false; ResetSnaps(); return; }
            if (Culled()) { ResetSnaps(); return; }

            // bones resolved lazily, because the player's Animator is not necessarily live yet
            // at Awake on its first trip through
            EnsureBones();
            if (_hips == null || _lU == null || _lF == null || _lH == null ||
                _rU == null || _rF == null || _rH == null)
                return;

            // Snapshots are built once, after the bones exist. The restore must happen before any
            // bone write in this frame.
            if (_snaps == null) MakeSnaps();
            RestoreAnimatorPose();

            // Drumming is only posed once the rowing weight has fully faded, so the two never mix.
            if (_weight <= 0.001f)
            {
                DrumPose(zdo, Time.deltaTime);
                RecordWritten();
                return;
            }

            // Side defaults to 1, so a missing value poses the rower as mirrored, which is the
            // right-hand side in the debug log.
            _mirror = zdo.GetFloat(Keys.Side, 1f) > 0f;
            // _style is split so that a negative value feeds only the early weight and a positive
            // value only the late weight.
            float earlyW = Mathf.Max(0f, -_style);
            float lateW  = Mathf.Max(0f,  _style);
            bool reverse = zdo.GetBool(Keys.Rev);
            // The phase is sampled at now - _off, so a positive error makes the rower trail the
            // beat.
            float rawPhase = (float)(_ship != null ? _ship.PhaseAt(now - _off) : Beat.Phase(now - _off, period));
            float drivePhase = reverse ? Beat.RevPath(rawPhase, _df) : rawPhase;
            // The phase is remapped so the drive fills the first 0.4 of w whatever _df is, and u
            // is then the clip time for that w.
            float w = ClipPhase(drivePhase, _df);
            float u = ClipFromW(w);

            RowPose poseNow = MakePose(u, w, _mirror, earlyW, lateW);
            if (reverse && Cfg.RigTorso.Value)
                poseNow.TorsoUp = Quaternion.AngleAxis(-6f, Vector3.right) * poseNow.TorsoUp;

            // relaxation pose
            float restW = reverse ? _df + 0.07f * (1f - _df) : 0.93f;
            RowPose poseRest = MakePose(ClipFromW(restW), restW, _mirror, 0f, 0f);
            // The rest pose lift is held at 0.6 or more, which raises the shaft through Apply's
            // rise term.
            poseRest.Lift = Mathf.Max(poseRest.Lift, 0.6f);

            // Blend from the relaxation pose toward the engaged stroke pose.
            RowPose p = RowPose.Lerp(poseRest, poseNow, Beat.Ease(_eng));
            Apply(p);
            RecordWritten();
            Style = _style;

            // Logs at most once every 5 s per rower.
            if (Cfg.DebugRig.Value && Time.time >= _nextDiag)
            {
                _nextDiag = Time.time + 5f;
                DifferentStrokesPlugin.Log.LogInfo("CrewRig[" + _player.GetPlayerName() + "] u=" + u.ToString("F2") +
                    " eng=" + _eng.ToString("F2") + " side=" + (_mirror ? "right" : "left") +
                    " weight=" + _weight.ToString("F2") + " pivot=" + PivotW.ToString() + " axis=" + AxisW.ToString());
            }
        }

        /// <summary>
        /// Poses both arms over a drum in front of the chest and publishes the drum's placement.
        /// Positions are offsets measured in arm lengths in the player's flattened facing frame,
        /// blended in by _drumWeight.
        /// </summary>
        private void DrumPose(ZDO zdo, float dt)
        {
            Vector3 fwd = Vector3.ProjectOnPlane(_player.transform.forward, Vector3.up);
            // Facing straight up or down leaves no horizontal forward, so world forward is used
            // instead.
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
            Quaternion fr = Quaternion.LookRotation(fwd, Vector3.up);

            // Midway between the shoulders. len is the upper arm plus forearm length, at least
            // 0.25, and it scales every offset so the pose fits the rig's size.
            Vector3 center = (_lU.position + _rU.position) * 0.5f;
            float len = Mathf.Max(0.25f, Vector3.Distance(_lU.position, _lF.position)
                                       + Vector3.Distance(_lF.position, _lH.position));

            float cad = Mathf.Clamp01(zdo.GetFloat(Keys.Drum));
            // Example: cadence 0.5 raises the hands by 0.26 + 0.04 = 0.30 arm lengths at the top
            // of the swing.
            float raise = 0.26f + 0.08f * cad;

            // each hand drops fast on a hit and lifts back slowly
            for (int i = 0; i < 2; i++)
            {
                _hitT[i] += dt;
                // _handH is 1 when raised and 0 when struck. For 0.05 s after a hit the hand drops at
                // 25 per second (a full drop takes 0.04 s), then rises at 4.5 per second (about
                // 0.22 s). _hitT starts at 9 so both hands begin raised.
                float goal = _hitT[i] < 0.05f ? 0f : 1f;
                _handH[i] = Mathf.MoveTowards(_handH[i], goal, dt * (goal < _handH[i] ? 25f : 4.5f));
            }
            // The pop decays at 7 per second, so it lasts about 0.14 s after a hit.
            _pop = Mathf.MoveTowards(_pop, 0f, dt * 7f);

            // Applied with opposite signs to the two hands, so they bob against each other at 2.2
            // rad/s.
            float sway = 0.02f * Mathf.Sin(Time.time * 2.2f);
            Vector3 handL  = new Vector3(-0.3f, -0.52f + raise * Ss(_handH[0]) + sway, 0.78f - 0.08f * Ss(_handH[0]));
            Vector3 handR  = new Vector3( 0.3f, -0.52f + raise * Ss(_handH[1]) - sway, 0.78f - 0.08f * Ss(_handH[1]));
            Vector3 elbowL = new Vector3(-0.62f, -0.42f + 0.12f * Ss(_handH[0]), 0.18f);
            Vector3 elbowR = new Vector3( 0.62f, -0.42f + 0.12f * Ss(_handH[1]), 0.18f);

            // Only the torso fields are filled. AimTorso reads nothing else.
            RowPose p = default(RowPose);
            p.TorsoUp = Quaternion.AngleAxis(7f + 5f * _pop, Vector3.right) * Vector3.up;
            p.ShoulderRight = Vector3.right;

            // The head's world rotation is saved before the torso moves, so it can be pulled 60 %
            // of the way back afterwards.
            Quaternion prevHead = _head != null ? _head.rotation : Quaternion.identity;

            if (Cfg.RigTorso.Value) AimTorso(fr, p, _drumWeight);

            if (_head != null && Cfg.RigHead.Value) _head.rotation = Quaternion.Slerp(_head.rotation, prevHead, 0.6f * _drumWeight);

            if (Cfg.RigArms.Value)
            {
                float armW = _drumWeight;
                SolveArm(_lU, _lF, _lH, Vector3.Lerp(_lH.position, center + fr * (handL * len), armW),
                                        Vector3.Lerp(_lF.position, center + fr * (elbowL * len), armW));
                SolveArm(_rU, _rF, _rH, Vector3.Lerp(_rH.position, center + fr * (handR * len), armW),
                                        Vector3.Lerp(_rF.position, center + fr * (elbowR * len), armW));
            }

            // The drum is reported shown above 0.3 weight and placed 0.8 arm lengths down and 1.15
            // forward from the shoulder centre.
            DrumOn = _drumWeight > 0.3f;
            DrumFr = fr;
            DrumW = center + fr * (new Vector3(0f, -0.8f, 1.15f) * len);
            DrumCad = cad;
            DrumPop = _pop;
        }

        /// <summary>
        /// Calms or freezes cape cloth under the rig, found by reflection. Each component's
        /// original settings are saved the first time it is seen, so RestoreCloth can put them
        /// back.
        /// </summary>
        private void UpdateCloth(bool rowing)
        {
            string mode = Cfg.CapeMode.Value;
            // Restores whenever the type is missing, the mode is inactive, both weights are at 0.3
            // or less, or the mode is "Off".
            if (ClothT == null || !rowing || Mathf.Max(_weight, _drumWeight) <= 0.3f || mode == "Off")
            {
                if (_clothActive) RestoreCloth();
                return;
            }
            // Rescans at most every 2 s while active. The first activation runs at once because
            // _clothActive is still false.
            if (_clothActive && Time.time < _nextCloth) return;
            _nextCloth = Time.time + 2f;
            try
            {
                // Includes inactive children.
                foreach (Component cloth in GetComponentsInChildren(ClothT, true))
                {
                    if (cloth == null) continue;
                    ClothSave save = null;
                    // Linear search by reference, so a cloth is saved only once and its original
                    // values are never overwritten by values this code set.
                    for (int i = 0; i < _cloths.Count; i++) if (_cloths[i].C == cloth) { save = _cloths[i]; break; }
                    if (save == null)
                    {
                        save = new ClothSave();
                        save.C = cloth;
                        save.Vel = GetF(cloth, "worldVelocityScale");
                        save.Acc = GetF(cloth, "worldAccelerationScale");
                        save.Damp = GetF(cloth, "damping");
                        // When either stiffness property is missing, stiffness falls back to 1 and
                        // 0.5 and the random acceleration stays zero.
                        try { save.Stretch = GetF(cloth, "stretchingStiffness"); save.Bend = GetF(cloth, "bendingStiffness");
                              save.Rnd = (Vector3)cloth.GetType().GetProperty("randomAcceleration").GetValue(cloth, null); }
                        catch (Exception) { save.Stretch = 1f; save.Bend = 0.5f; }
                        save.On = (bool)cloth.GetType().GetProperty("enabled").GetValue(cloth, null);
                        _cloths.Add(save);
                    }
                    // Frozen disables the cloth. The saved On value re-enables it on restore.
                    if (mode == "Frozen") { SetP(cloth, "enabled", false); continue; }
                    // Each setting has its own try, so one missing property does not skip the
                    // others.
                    try { SetP(cloth, "worldVelocityScale", 0f); SetP(cloth, "worldAccelerationScale", 0f); } catch (Exception) { }
                    try { SetP(cloth, "damping", Mathf.Max(save.Damp, 0.9f)); } catch (Exception) { }
                    try { SetP(cloth, "stretchingStiffness", Mathf.Max(save.Stretch, 0.9f));
                          SetP(cloth, "bendingStiffness", Mathf.Max(save.Bend, 0.6f)); } catch (Exception) { }
                    try { SetP(cloth, "randomAcceleration", Vector3.zero); } catch (Exception) { }
                }
                _clothActive = true;
            }
            catch (Exception) { _clothActive = true; }
        }

        private void RestoreCloth()
        {
            // Cleared first. The list is emptied afterwards, so the next activation captures fresh
            // originals.
            _clothActive = false;
            for (int i = 0; i < _cloths.Count; i++)
            {
                ClothSave s = _cloths[i];
                if (s.C == null) continue;
                // A single try covers all of one cloth's properties, so a failure stops the
                // remaining writes for that cloth only.
                try { SetP(s.C, "worldVelocityScale", s.Vel); SetP(s.C, "worldAccelerationScale", s.Acc);
                      SetP(s.C, "damping", s.Damp); SetP(s.C, "stretchingStiffness", s.Stretch); SetP(s.C, "bendingStiffness", s.Bend);
                      SetP(s.C, "randomAcceleration", s.Rnd); SetP(s.C, "enabled", s.On); }
                catch (Exception) { }
            }
            _cloths.Clear();
        }

        /// <summary>
        /// Disabling the component hands the cape back to its original physics.
        /// </summary>
        private void OnDisable() { if (_clothActive) RestoreCloth(); }

        /// <summary>
        /// Reflection helpers. A missing property or a mismatched type throws, and the callers' try
        /// blocks catch it.
        /// </summary>
        private static float GetF(Component c, string n) { return (float)c.GetType().GetProperty(n).GetValue(c, null); }
        private static void SetP(Component c, string n, object v) { c.GetType().GetProperty(n).SetValue(c, v, null); }

        private sealed class ClothSave { public Component C; public float Vel, Acc, Damp, Stretch, Bend; public Vector3 Rnd; public bool On; }

        /// <summary>
        /// Orig is the base rotation to pose from. Written is the local rotation this rig left on
        /// the bone, and Have says Written is valid.
        /// </summary>
        private sealed class Snap { public Transform T; public Quaternion Orig, Written; public bool Have; }

        /// <summary>
        /// Returns null for a missing bone, which leaves a null slot in the array.
        /// </summary>
        private static Snap Mk(Transform t) { return t == null ? null : new Snap { T = t }; }

        private void MakeSnaps()
        {
            // Covers every bone this rig rotates: the spine chain, the head and both arms' three
            // segments.
            _snaps = new[] { Mk(_spine), Mk(_chest), Mk(_upChest), Mk(_head),
                             Mk(_lU), Mk(_lF), Mk(_rU), Mk(_rF), Mk(_lH), Mk(_rH) };
        }

        private void ResetSnaps()
        {
            if (_snaps == null) return;
            for (int i = 0; i < _snaps.Length; i++) if (_snaps[i] != null) _snaps[i].Have = false;
        }

        // Restore yesterday's authored pose as this frame's base, unless the animator wrote the
        // bone during the frame (movement, combat, etc.), in which case adopt its fresh rotation
        // as the new base - automatic hand-off with no distance asymmetry.
        private void RestoreAnimatorPose()
        {
            if (_snaps == null) return;
            for (int i = 0; i < _snaps.Length; i++)
            {
                Snap s = _snaps[i];
                if (s == null || s.T == null) continue;
                Quaternion now = s.T.localRotation;
                // When the bone still holds exactly what this rig wrote, within 0.01°, the
                // animator did not touch it and the saved base is reapplied. Otherwise the
                // animator's new rotation becomes the base.
                if (s.Have && Quaternion.Angle(now, s.Written) < 0.01f)
                    s.T.localRotation = s.Orig;
                else
                    s.Orig = now;
            }
        }

        private void RecordWritten()
        {
            if (_snaps == null) return;
            for (int i = 0; i < _snaps.Length; i++)
                if (_snaps[i] != null && _snaps[i].T != null)
                {
                    // Must run after the last bone write of the frame, or the next restore will
                    // mistake this rig's own pose for animator output.
                    _snaps[i].Written = _snaps[i].T.localRotation;
                    _snaps[i].Have = true;
                }
        }

        // The local player is never culled.
        private bool Culled()
        {
            // Other players are culled by camera distance only.
            if (_player == Player.m_localPlayer) return false;

            // Distance only: a camera angle isn't a gameplay rule.
            if (Time.unscaledTime >= _nextCull)
            {
                _nextCull = Time.unscaledTime + 0.25f;
                Camera c = Camera.main;
                float d = Cfg.CullDistance.Value;
                _cull = c != null && (c.transform.position - transform.position).sqrMagnitude > d * d;
            }
            // Culling also drops pending splashes, so they do not fire late when the rower comes
            // back into range.
            if (_cull) { OarOn = false; _crab = false; _dip = false; }
            return _cull;
        }

        private float WaterAt(Vector3 at)
        {
            // With wave height off, the flat sea level is used without smoothing.
            if (!Cfg.UseWaveHeight.Value) return Compat.SeaLevel;
            if (Time.time >= _nextWater) { _nextWater = Time.time + 0.1f; _waterT = Compat.WaterAt(at); }
            // Sampled every 0.1 s and smoothed with a 0.5 s time constant. At 60 fps each frame
            // closes about 3.3 % of the gap.
            _water = _water == 0f ? _waterT : Mathf.Lerp(_water, _waterT, 1f - Mathf.Exp(-Time.deltaTime / 0.5f));
            return _water;
        }

        /// <summary>
        /// Maps phase [0, df) onto [0, 0.4) and [df, 1) onto [0.4, 1). Example with df 0.3: phase
        /// 0.15 gives 0.2, and phase 0.65 gives 0.4 + 0.35 / 0.7 × 0.6 = 0.7.
        /// </summary>
        private static float ClipPhase(double c, float df)
        {
            float ph = (float)c;
            return ph < df ? ph / df * 0.4f : 0.4f + (ph - df) / (1f - df) * 0.6f;
        }

        /// <summary>
        /// Smoothstep on the input clamped to 0..1.
        /// </summary>
        private static float Ss(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }
        /// <summary>
        /// LiftAt rises from 0 at w 0.348 to 1 at 0.488, and falls from w 0.886 to 1.066; values
        /// below 0.2 are shifted by one cycle for the fall. Example: w 0.418 gives 0.5.
        /// </summary>
        private static float LiftAt(float w)
        {
            const float DriveEnd = 0.4f, Lead = 0.052f, RiseLen = 0.14f, FallAt = 0.886f, FallLen = 0.18f, Top = 1.0f;
            float up = Ss((w - (DriveEnd - Lead)) / RiseLen), dn = Ss(((w < 0.2f ? w + 1f : w) - FallAt) / FallLen);
            return Top * up * (1f - dn);
        }

        // Maps the stroke position onto the clip time, wrapping past the end of the clip.
        private static float ClipFromW(float w)
        {
            // Drive w values in [0, 0.4) span 0.782 of clip time from CatchClip, and the rest span
            // 0.218 from FinishClip. Example: w 0.2 gives CatchClip + 0.391.
            const float FracPull = 0.4f;
            return w < FracPull
                ? RowClipData.CatchClip + (w / FracPull) * 0.782f
                : RowClipData.FinishClip + ((w - FracPull) / (1f - FracPull)) * 0.218f;
        }

        /// <summary>
        /// Samples clip channels 0 to 5 at time u for the given side, and derives the shaft
        /// direction and the grip distances from the hand samples and the pivot.
        /// </summary>
        private static RowPose MakePose(float u, float w, bool m, float early, float late)
        {
            RowPose p;
            Vector3 L = RowClip.Get(2, u, m), R = RowClip.Get(3, u, m), piv = RowClip.Pivot(m);

            // Early style tilts the torso by up to 12° and late style by up to -14° about the side
            // axis.
            p.TorsoUp       = Quaternion.AngleAxis(12f * early - 14f * late, Vector3.right) * RowClip.Get(0, u, m);
            p.ShoulderRight = RowClip.Get(1, u, m);
            p.ElbowL        = RowClip.Get(4, u, m);
            p.ElbowR        = RowClip.Get(5, u, m);

            // Horizontal direction from the hands' midpoint to the pivot. If the hands sit over
            // the pivot it falls back to ±x by side.
            Vector3 dir = piv - (L + R) * 0.5f;
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-4f)
                dir = m ? new Vector3(1f, 0f, 0f) : new Vector3(-1f, 0f, 0f);
            p.OarDir = dir.normalized;

            p.DistL = (L - piv).magnitude;
            p.DistR = (R - piv).magnitude;

            float lift = LiftAt(w);
            // Full early style pulls lift 90 % of the way toward 1. Full late style drives it to
            // -0.8, which dips the blade.
            lift = Mathf.Lerp(lift, 1f, early * 0.9f);
            lift = Mathf.Lerp(lift, -0.8f, late);
            p.Lift = lift;
            return p;
        }

        // ---------------------------------------------------------------- body

        private void Apply(RowPose p)
        {
            Vector3 fwd = Vector3.ProjectOnPlane(_player.transform.forward, Vector3.up);
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
            Quaternion fr = Quaternion.LookRotation(fwd, Vector3.up);

            Vector3 center = (_lU.position + _rU.position) * 0.5f;
            float len = Mathf.Max(0.25f, Vector3.Distance(_lU.position, _lF.position)
                                       + Vector3.Distance(_lF.position, _lH.position));

            // The clip pivot, in arm lengths in the facing frame, lowered by the configured
            // oarlock drop.
            Vector3 piv = center + fr * (RowClip.Pivot(_mirror) * len);
            piv.y -= Cfg.OarlockDrop.Value;

            // snap the oarlock to the hull's side where it has one
            piv = LockPort(piv, fr);

            // outboard waterline at the blade, and how deep the pivot sits below it
            float outboard = Cfg.OarOutboard.Value;
            // Water height is sampled at the blade's horizontal position, one outboard length
            // along the shaft direction.
            float wy    = WaterAt(piv + fr * p.OarDir * outboard);
            float depth = wy - piv.y;

            // heavily smoothed: follow the water slowly (0.35 s) and cushion the response
            // (0.05 s), so the hands hold the oar and do not twitch with the waves.
            _depthSm = _sInit ? Mathf.Lerp(_depthSm, depth, 1f - Mathf.Exp(-Time.deltaTime / 0.35f)) : depth;
            // Example: smoothed depth -0.3, lift 1 and outboard 2 give (-0.3 - 0.2 + 0.65) / 2 =
            // 0.075. The clamp to -0.62..0.35 keeps the square root below real.
            float raw = Mathf.Clamp((_depthSm - 0.2f + p.Lift * 0.65f) / outboard, -0.62f, 0.35f);
            _riseSm = _sInit ? Mathf.Lerp(_riseSm, raw, 1f - Mathf.Exp(-Time.deltaTime / 0.05f)) : raw;
            _sInit = true;

            float s = _riseSm;

            // s is the sine of the shaft's elevation. fr × OarDir stays horizontal and unit
            // length, so bAxis is a unit vector.
            Vector3 bAxis = fr * p.OarDir * Mathf.Sqrt(1f - s * s) + Vector3.up * s;

            // Each grip lies inboard of the pivot along the shaft, at the clip's distance for that
            // hand scaled by arm length.
            Vector3 wrL = piv - bAxis * (p.DistL * len);
            Vector3 wrR = piv - bAxis * (p.DistR * len);

            // Elbow pole targets taken from the clip.
            Vector3 poleL = center + fr * (p.ElbowL * len);
            Vector3 poleR = center + fr * (p.ElbowR * len);

            // remember head rotation so we can re-apply it after the torso moves
            Quaternion prevHead = _head != null ? _head.rotation : Quaternion.identity;

            // -------- torso lean to load ------------------------------------
            // the lean follows how fast the blade's direction turns while pulling.
            float recov = 1f - Mathf.Clamp01(p.Lift / 0.31f);  // 1 at a lift of 0 or less (pulling), 0 from 0.31 up (recovering)
            float rate = 0f;
            if (_loadInit && Time.deltaTime > 1e-4f)
                rate = Vector3.Angle(_prevOarDir, p.OarDir) * Mathf.Deg2Rad / Time.deltaTime;
            _prevOarDir = p.OarDir;
            _loadInit = true;
            // speed the blade is actually sweeping, not whether it happens to be in the water
            _loadSm = Mathf.Lerp(_loadSm, recov * Mathf.Clamp01(rate / 1.4f) * _weight, 1f - Mathf.Exp(-Time.deltaTime / 0.07f));
            Load = _loadSm;

            // Leans the torso by up to 5° at full load.
            p.TorsoUp = Quaternion.AngleAxis(5f * Load, Vector3.right) * p.TorsoUp;

            if (Cfg.RigTorso.Value) AimTorso(fr, p, _weight);

            // -------- head --------
            // keep the head close to where it was before the torso turned
            if (_head != null && Cfg.RigHead.Value) _head.rotation = Quaternion.Slerp(_head.rotation, prevHead, 0.6f * _weight);

            float armW = _weight;

            // -------- arms --------
            if (Cfg.RigArms.Value)
            {
                // Each hand targets its grip on the shaft, pulled back toward the elbow by a
                // palm length so the hand wraps the handle instead of sinking into it.
                Vector3 handL = wrL - (wrL - poleL).normalized * PalmLen(_lH, _lMid);
                Vector3 handR = wrR - (wrR - poleR).normalized * PalmLen(_rH, _rMid);

                // Targets are blended from the animator's current positions by weight, so the arms
                // ease in and out.
                SolveArm(_lU, _lF, _lH, Vector3.Lerp(_lH.position, handL, armW), Vector3.Lerp(_lF.position, poleL, armW));
                SolveArm(_rU, _rF, _rH, Vector3.Lerp(_rH.position, handR, armW), Vector3.Lerp(_rF.position, poleR, armW));

                AlignHand(_lH, _lMid, _lF, bAxis, armW);
                AlignHand(_rH, _rMid, _rF, bAxis, armW);
            }

            // HandleIsRight is the opposite of _mirror.
            OarOn = armW > 0.3f;
            HandleIsRight = !_mirror;
            PivotW = piv;
            AxisW = bAxis;

            // --- water effects ---------------
            if (Cfg.WaterFx.Value)
            {
                Vector3 tip = piv + bAxis * outboard;
                // recov is above 0.5 only while lift is below 0.155, so the blade counts as in the
                // water only near or under the surface.
                bool inWater = recov > 0.5f && armW > 0.3f;

                if (inWater)
                {
                    // A wake is emitted every 0.06 s while the blade is in, pushed opposite to the
                    // tip's horizontal motion.
                    if (Time.time >= _nextWake)
                    {
                        _nextWake = Time.time + 0.06f;
                        Vector3 surf = tip; surf.y = wy;          // the wake sits ON the surface
                        Vector3 vel = _tipInit ? (tip - _prevTip) / Mathf.Max(Time.deltaTime, 1e-3f) : Vector3.zero;
                        vel.y = 0f;
                        Spray.Wake(surf, -vel * 0.12f, Load);
                    }
                }
                else if (_bladeIn)                                 // blade just left the water
                {
                    // Drips start no lower than the water surface.
                    Vector3 e = tip; e.y = Mathf.Max(e.y, wy);
                    Spray.Drips(e, bAxis);
                }
                _bladeIn = inWater;
                _prevTip = tip;
                _tipInit = true;
            }

            // At most one splash per reported stroke. A crab bursts harder, and a clean dip adds a
            // glint when it was perfect.
            if (_crab || _dip)
            {
                Vector3 t = piv + bAxis * outboard; t.y = wy;
                if (_crab) Spray.Burst(t, bAxis, 0.7f, false);
                else { Spray.Burst(t, bAxis, 0.3f, true); if (_perfect) Spray.Glint(t, Streak); }
                _crab = false; _dip = false; _perfect = false;
            }
        }

        // how far outboard the oarlock may sit, per hull type
        private static float PortReach(string shipName)
        {
            string n = (shipName ?? "").ToLowerInvariant();
            if (n.Contains("raft")) return 0f;                   // no oarlocks
            if (n.Contains("karve")) return 0.20f;
            if (n.Contains("vikingship") || n.Contains("longship")) return 0.30f;
            return 0.25f;
        }

        // Move the pivot out to the hull's side, found by raycasting back toward the rower.
        private Vector3 LockPort(Vector3 raw, Quaternion fr)
        {
            // Cleared first, so any early return reports no port.
            HasPort = false;
            if (!Cfg.OarPort.Value || _ship == null) return raw;
            float reach = PortReach(_ship.name);
            if (reach <= 0f) return raw;

            Transform ship = _ship.transform;
            // re-seat only on a genuine change - re-raycasting every frame makes the ports jump.
            if (!_portHave || _portShip != ship || _portMirror != _mirror || (ship.TransformPoint(_portRawLocal) - raw).sqrMagnitude > 0.45f * 0.45f)
            {
                // Outboard is the facing frame's right or left by side, flattened. It falls back
                // to the ship's right when degenerate.
                Vector3 outb = fr * (_mirror ? Vector3.right : Vector3.left); outb.y = 0f;
                outb = outb.sqrMagnitude > 1e-4f ? outb.normalized : ship.right;
                float dist = 0f;
                for (int k = 0; k < 3; k++)                      // a few heights down from the pivot
                {
                    // Rays start 1 m outboard at 0, 0.12 and 0.24 m below the pivot and cast 1.3 m
                    // back inward. They skip layer 2, which is Unity's Ignore Raycast layer, and
                    // trigger colliders.
                    int n = Physics.RaycastNonAlloc(raw + outb * 1.0f + Vector3.down * 0.12f * k, -outb, _hitBuf, 1.3f, ~(1 << 2), QueryTriggerInteraction.Ignore);
                    RaycastHit[] hits = _hitBuf;
                    float best = float.MaxValue; Vector3 bp = Vector3.zero;
                    for (int i = 0; i < n; i++)
                    {
                        Collider c = hits[i].collider;
                        // Only colliders under this ship's transform count, and the nearest one
                        // wins.
                        if (c == null || !c.transform.IsChildOf(ship)) continue;
                        if (hits[i].distance < best) { best = hits[i].distance; bp = hits[i].point; }
                    }
                    // Example: a hull face 0.4 m out with reach 0.3 gives min(0.35, 0.3) = 0.3. If
                    // no height hits, dist stays 0 and the port sits on the raw pivot.
                    if (best < float.MaxValue) { dist = Mathf.Clamp(Vector3.Dot(bp - raw, outb) - 0.05f, -0.20f, reach); break; }
                }
                _portRawLocal = ship.InverseTransformPoint(raw);
                _portLocal = ship.InverseTransformPoint(raw + outb * dist);
                _portShip = ship; _portMirror = _mirror; _portHave = true;
            }
            // Converted back to world space every frame, so the port follows the hull between
            // re-seats.
            PortW = ship.TransformPoint(_portLocal);
            HasPort = true;
            return PortW;
        }

        /// <summary>
        /// Builds a rotation whose up is the given up and whose forward is right × up. Parallel
        /// inputs fall back to world forward.
        /// </summary>
        private static Quaternion Basis(Vector3 up, Vector3 right)
        {
            up.Normalize();
            Vector3 f = Vector3.Cross(right, up);
            if (f.sqrMagnitude < 1e-6f) f = Vector3.forward;
            return Quaternion.LookRotation(f.normalized, up);
        }

        // Line (hips→chest) knows where up is but has no left/right; (leftArm→rightArm) has no
        // up-ness. Together they give the torso's orientation.
        private void AimTorso(Quaternion fr, RowPose p, float weight)
        {
            // The highest spine bone available serves as the top of the torso line, and without
            // one the torso is left alone.
            Transform topBranch = _neck != null ? _neck : (_upChest != null ? _upChest : _chest);
            if (topBranch == null) return;

            var lineUp = topBranch.position - _hips.position;
            var shoul  = _rU.position - _lU.position;
            if (lineUp.sqrMagnitude < 1e-6f || shoul.sqrMagnitude < 1e-6f) return;

            // the correction is spread over the spine chain so no single bone twists hard
            Quaternion target  = Basis(fr * p.TorsoUp, fr * p.ShoulderRight);
            Quaternion current = Basis(lineUp, shoul);

            // The full correction from the current to the target frame, scaled by weight.
            Quaternion remaining = Quaternion.Slerp(Quaternion.identity, target * Quaternion.Inverse(current), weight);
            var branches = _chain;
            branches[0] = _spine; branches[1] = _chest; branches[2] = _upChest;
            float[] w = ChainW;
            float total = 0f;
            for (int i = 0; i < branches.Length; i++) if (branches[i] != null) total += w[i];
            for (int i = 0; i < branches.Length; i++)
            {
                Transform b = branches[i];
                if (b == null) continue;
                // Each bone takes its weight's share of what remains. With all three present: 0.30
                // / 1.0, then 0.35 / 0.70 = half the rest, then all that is left, so the shares
                // compose to the full correction.
                Quaternion step = Quaternion.Slerp(Quaternion.identity, remaining, w[i] / total);
                b.rotation = step * b.rotation;
                remaining *= Quaternion.Inverse(step);
                total -= w[i];
            }
        }

        // ---------------------------------------------------------------- IK

        // The fingers are turned to point across the oar axis, away from the forearm.
        private static float PalmLen(Transform hand, Transform mid)
        {
            return (hand != null && mid != null) ? Vector3.Distance(hand.position, mid.position) * 0.6f : 0.05f;
        }

        /// <summary>
        /// Rotates the hand so its fingers point along the forearm-to-hand direction flattened
        /// against the shaft axis, blended by w.
        /// </summary>
        private static void AlignHand(Transform hand, Transform mid, Transform fore, Vector3 axis, float w)
        {
            if (hand == null || mid == null || fore == null) return;
            Vector3 fingers = mid.position - hand.position;
            Vector3 toGrip  = Vector3.ProjectOnPlane(hand.position - fore.position, axis);
            if (fingers.sqrMagnitude < 1e-6f || toGrip.sqrMagnitude < 1e-6f) return;
            Quaternion q = Quaternion.FromToRotation(fingers, toGrip.normalized);
            hand.rotation = Quaternion.Slerp(Quaternion.identity, q, w) * hand.rotation;
        }

        // Two-bone solve with a pole vector, so elbows bend the intended direction. Targets
        // beyond reach clamp to straight-but-bendable, which at worst slides the hand along the oar.
        private static void SolveArm(Transform upper, Transform fore, Transform hand,
                                     Vector3 target, Vector3 poleW)
        {
            Vector3 A = upper.position, B = fore.position, C = hand.position;
            float l1 = (B - A).magnitude, l2 = (C - B).magnitude;
            if (l1 < 1e-4f || l2 < 1e-4f) return;

            // One shared clamp so the shoulder is fed the same wrist point the hand is fed.
            Vector3 dT = target - A;
            // Example: segments 0.3 and 0.25 keep the reach within 0.06..0.545.
            float dist = Mathf.Clamp(dT.magnitude, Mathf.Abs(l1 - l2) + 0.01f, l1 + l2 - 0.005f);
            if (dT.sqrMagnitude < 1e-8f) return;
            Vector3 dir   = dT.normalized;
            Vector3 wrist = A + dir * dist;

            float cosA = Mathf.Clamp((l1 * l1 + dist * dist - l2 * l2) / (2f * l1 * dist), -1f, 1f);
            float along = l1 * cosA;
            float across = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - along * along));

            Vector3 across2 = Vector3.ProjectOnPlane(poleW - A, dir);
            // The elbow bends toward the pole. Failing that it keeps its current side, and failing
            // that it bends down.
            if (across2.sqrMagnitude < 1e-6f) across2 = Vector3.ProjectOnPlane(B - A, dir);
            if (across2.sqrMagnitude < 1e-6f) across2 = Vector3.down;
            across2.Normalize();

            Vector3 elbow = A + dir * along + across2 * across;

            // The upper arm is turned first, which moves the forearm and hand. The forearm then
            // aims the hand at the clamped wrist point.
            upper.rotation = Quaternion.FromToRotation(B - A, elbow - A) * upper.rotation;
            fore.rotation  = Quaternion.FromToRotation(hand.position - fore.position, wrist - fore.position) * fore.rotation;
        }

        // ---------------------------------------------------------------- bones

        private void EnsureBones()
        {
            if (_bonesTried) return;
            _bonesTried = true;

            try
            {
                // The character's private animator field is read through reflection. If that
                // fails, the first Animator in the children, inactive ones included, is used.
                var f = AccessTools.Field(typeof(Character), "m_animator");
                if (f != null) _anim = f.GetValue(_player) as Animator;
            }
            catch (Exception) { }
            if (_anim == null)
                _anim = GetComponentInChildren<Animator>(true);

            // Humanoid rigs use the avatar's bone mapping. Otherwise bones are matched by name,
            // with alternatives tried in order.
            if (_anim != null && _anim.isHuman)
            {
                _hips   = _anim.GetBoneTransform(HumanBodyBones.Hips);
                _spine  = _anim.GetBoneTransform(HumanBodyBones.Spine);
                _chest  = _anim.GetBoneTransform(HumanBodyBones.Chest);
                _upChest= _anim.GetBoneTransform(HumanBodyBones.UpperChest);
                _neck   = _anim.GetBoneTransform(HumanBodyBones.Neck);
                _head   = _anim.GetBoneTransform(HumanBodyBones.Head);
                _lU     = _anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                _lF     = _anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                _lH     = _anim.GetBoneTransform(HumanBodyBones.LeftHand);
                _rU     = _anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
                _rF     = _anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
                _rH     = _anim.GetBoneTransform(HumanBodyBones.RightHand);
                _lMid   = _anim.GetBoneTransform(HumanBodyBones.LeftMiddleProximal);
                _rMid   = _anim.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
            }
            else
            {
                _hips  = FindBone("Hips");
                _spine = FindBone("Spine");
                _chest = FindBone("Spine1");
                _upChest = FindBone("Spine2");
                _neck  = FindBone("Neck");
                _head  = FindBone("Head");
                _lU    = FindBone("LeftArm", "LeftUpperArm");
                _lF    = FindBone("LeftForeArm", "LeftLowerArm");
                _lH    = FindBone("LeftHand");
                _rU    = FindBone("RightArm", "RightUpperArm");
                _rF    = FindBone("RightForeArm", "RightLowerArm");
                _rH    = FindBone("RightHand");
            }

            // Only a warning. LateUpdate's null check is what actually stops the posing.
            if (_hips == null || _lU == null || _rU == null)
                DifferentStrokesPlugin.Log.LogWarning("DifferentStrokes: could not find the humanoid bones; rowing animation disabled (sit emote still works).");

            if (Cfg.DebugRig.Value)
            {
                string m = "none";
                // Detects, for the log only, whether a component whose type is named PlayerModel
                // is attached.
                foreach (var mb in GetComponents<MonoBehaviour>())
                    if (mb != null && mb.GetType().Name == "PlayerModel") m = "present (ValheimPlayerModels)";
                DifferentStrokesPlugin.Log.LogInfo("CrewRig[" + _player.GetPlayerName() +
                    "] animator=" + (_anim != null ? _anim.name : "null") +
                    " human=" + (_anim != null && _anim.isHuman) +
                    " customModel=" + m +
                    " bones: hips=" + N(_hips) + " spine=" + N(_spine) + " chest=" + N(_chest) + " upChest=" + N(_upChest) +
                    " neck=" + N(_neck) + " lArm=" + N(_lU) + "/" + N(_lF) + "/" + N(_lH) +
                    " rArm=" + N(_rU) + "/" + N(_rF) + "/" + N(_rH));
            }
        }

        private static string N(Transform t) => t != null ? t.name : "-";

        /// <summary>
        /// Matches names exactly, ignoring case, over this object and all its descendants including
        /// inactive ones. Earlier names take priority, and null is returned when none match.
        /// </summary>
        private Transform FindBone(params string[] names)
        {
            Transform[] all = GetComponentsInChildren<Transform>(true);
            for (int n = 0; n < names.Length; n++)
            {
                string want = names[n].ToLowerInvariant();
                for (int i = 0; i < all.Length; i++)
                    if (all[i].name.ToLowerInvariant() == want) return all[i];
            }
            return null;
        }
    }
}
