using System.Reflection;
using UnityEngine;

namespace DifferentStrokes
{
    // Test rig: holds a tamed pet on a spot on a moving ship with its AI paused for the whole run,
    // and logs once a second how far it drifted and what tried to move it.
    internal class PetProbeHold : MonoBehaviour
    {
        internal CrewShip Ship;
        private Character _pet;
        private MonsterAI _ai;
        private Tameable _tame;
        private Rigidbody _body;
        private Rigidbody _shipBody;
        private ZNetView _nv;
        // The commanded spot in the ship's own coordinates, captured when the hold begins. It does
        // not change during the hold, so the spot rides along with the deck.
        private Vector3 _local;
        private bool _pin;
        private bool _aiWas;
        private bool _cmdWas;
        private bool _released;
        private GameObject _follow;
        private float _start;
        private float _nextLog;
        private float _maxDrift;
        private float _sumDrift;
        private float _maxSpeedDiff;
        private int _steps;
        private int _slides;
        private int _wanders;
        private string _lastWhy;
        private static PropertyInfo _linVel;

        /// <summary>
        /// Call once, right after adding the component. Until it runs, _pet is null, so the first
        /// FixedUpdate releases with "pet or ship gone".
        /// </summary>
        internal void Begin(Character pet, CrewShip ship, Vector3 local, bool pin)
        {
            // An unpinned pet is never moved onto the spot, so its spot is where it stands.
            if (!pin) local = ship.transform.InverseTransformPoint(pet.transform.position);
            _pet = pet; Ship = ship; _local = local; _pin = pin;
            _ai = pet.GetBaseAI() as MonsterAI;
            _tame = pet.GetComponent<Tameable>();
            _body = pet.GetComponent<Rigidbody>();
            _nv = pet.GetComponent<ZNetView>();
            _shipBody = ship.GetComponent<Rigidbody>();
            // The static lookup runs once per session. It takes whichever velocity property this
            // Unity version has; if neither exists, velocity is neither synced nor compared.
            if (_linVel == null)
                _linVel = typeof(Rigidbody).GetProperty("linearVelocity")
                        ?? typeof(Rigidbody).GetProperty("velocity");
            // Read before the AI is paused. Both the follow-change check and the owner-distance
            // lookup compare against this value.
            _follow = _ai != null ? _ai.GetFollowTarget() : null;
            // Taken before the AI is switched off, so Release can put it back exactly as found.
            _aiWas = _ai != null && _ai.enabled;
            if (_ai != null) { _ai.StopMoving(); _ai.enabled = false; }
            // Same ordering as _aiWas: record the command flag first, then clear it.
            _cmdWas = _tame != null && _tame.m_commandable;
            if (_tame != null) _tame.m_commandable = false;
            _start = Time.time;
            _nextLog = Time.time + 1f;
            if (_pin) Place();
            DifferentStrokesPlugin.Log.LogInfo("DifferentStrokes PetTest: holding "
                + DifferentStrokesPlugin.PetName(pet) + (pin ? " PINNED" : " NOT pinned (AI paused only)")
                + " at ship-local " + local.ToString("F2") + "; follow target "
                + (_follow != null ? _follow.name : "none") + "; AI was " + (_aiWas ? "on" : "off")
                + "; follow/stay command switched off while held (press E on it to check).");
        }

        // World position of the commanded spot right now: where the ship carries it this instant.
        private Vector3 Target => Ship.transform.TransformPoint(_local);

        // Snap the pet onto the commanded spot, facing the ship's heading. Velocity is synced to the
        // deck point as well.
        private void Place()
        {
            Vector3 t = Target;
            // Forward is flattened onto the horizontal plane, so the pet keeps its heading but
            // never pitches or rolls with the hull.
            Quaternion r = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(Ship.transform.forward, Vector3.up).normalized, Vector3.up);
            if (_body != null)
            {
                _body.position = t;
                _body.rotation = r;
                // The point velocity includes the ship's turning. The next physics step then
                // carries the pet with the deck instead of leaving it behind.
                if (_linVel != null && _shipBody != null)
                    _linVel.SetValue(_body, _shipBody.GetPointVelocity(t));
            }
            // The transform is set too, so LateUpdate and the next drift read see the snapped spot
            // at once.
            transform.position = t;
            transform.rotation = r;
        }

        // The drift is also measured late in the frame, after that frame's moves, to see what the
        // player saw.
        private float _maxLate;

        private void FixedUpdate()
        {
            // Destroy is deferred to the end of the frame, so this can still run after Release;
            // the flag stops any further work.
            if (_released) return;
            if (_pet == null || Ship == null || _nv == null || !_nv.IsValid())
            { Release("pet or ship gone"); return; }
            // Only the owning PC may move the pet. Once ownership moves, holding it here would
            // fight the new owner.
            if (!_nv.IsOwner())
            { Release("control passed to another PC (" + DifferentStrokesPlugin.OwnerName(_nv) + ")"); return; }

            // Drift below is measured against the point the ship currently carries the commanded
            // spot to, not against a fixed world point: the spot moves with the ship, and only the
            // pet's OWN motion off it counts as wandering.
            Vector3 target = Target;
            // Measured before this step's Place. For a pinned pet this is how far physics moved it
            // since the last snap.
            float drift = (transform.position - target).magnitude;
            _steps++;
            _sumDrift += drift;
            if (drift > _maxDrift) _maxDrift = drift;
            // Each step more than 0.5 m off counts as one slide.
            if (drift > 0.5f) _slides++;
            if (_body != null && _linVel != null && _shipBody != null)
            {
                Vector3 v = (Vector3)_linVel.GetValue(_body);
                // The comparison is against the deck velocity at the pet's own position, not at
                // the ship's origin, so turning does not count as mismatch.
                float diff = (v - _shipBody.GetPointVelocity(transform.position)).magnitude;
                if (diff > _maxSpeedDiff) _maxSpeedDiff = diff;
            }

            // Later checks overwrite earlier ones. One step adds at most one wander attempt, and
            // only its last reason is logged.
            string why = null;
            if (_ai != null && _ai.enabled)
            {
                why = "its AI was switched back on (another mod?)";
                _ai.enabled = false;
            }
            GameObject followNow = _ai != null ? _ai.GetFollowTarget() : null;
            if (followNow != _follow)
            {
                why = "follow target changed to " + (followNow != null ? followNow.name : "none");
                _follow = followNow;
            }
            // A squared length of 0.01 means any steering input over 0.1 in length.
            if (_pet.GetMoveDir().sqrMagnitude > 0.01f)
            {
                why = "something is steering it (move direction " + _pet.GetMoveDir().ToString("F2") + ")";
                _pet.SetMoveDir(Vector3.zero);
            }
            // The log line is written only when the reason changes, so a repeated cause does not
            // flood the log every physics step. The counter still counts each step.
            if (why != null) { _wanders++; if (why != _lastWhy) { _lastWhy = why; DifferentStrokesPlugin.Log.LogInfo("DifferentStrokes PetTest: wander attempt: " + why); } }
            if (_pin)
            {
                // Runs every physics step, after the checks above have cleared the AI and the move
                // direction.
                Place();
            }
            else if (drift > 6f)
            {
                // An unpinned pet is only watched. It is let go once it is more than 6 m from the
                // spot.
                Release("slid off: " + drift.ToString("0.0") + " m from the spot");
            }
        }

        // Tracks the late (visible) drift every frame; once a second logs the average and max drift
        // per physics step, how often the pet was more than 0.5 m off the spot, and what tried to
        // move it, then starts the counters over.
        private void LateUpdate()
        {
            // Ship can already be gone here before FixedUpdate has released.
            if (_released || Ship == null) return;
            // Same spot as in FixedUpdate.
            float late = (transform.position - Target).magnitude;
            if (late > _maxLate) _maxLate = late;
            // Everything below runs at most once a second. The visible maximum above is updated
            // every frame.
            if (Time.time < _nextLog) return;
            _nextLog = Time.time + 1f;
            float shipSpeed = _shipBody != null
                ? _shipBody.GetPointVelocity(Ship.transform.position).magnitude : 0f;
            // An owner distance is only known when the follow target is a Player.
            Player owner = _follow != null ? _follow.GetComponent<Player>() : null;
            DifferentStrokesPlugin.Log.LogInfo("DifferentStrokes PetTest: t=" + (Time.time - _start).ToString("0")
                + " s ship " + shipSpeed.ToString("0.0") + " m/s | drift per step avg " + (_steps > 0 ? (_sumDrift / _steps).ToString("0.000") : "-")
                + " max " + _maxDrift.ToString("0.000") + " m | visible offset max " + _maxLate.ToString("0.000") + " m"
                + " | speed vs deck max " + _maxSpeedDiff.ToString("0.00") + " m/s"
                + " | steps >0.5 m: " + _slides
                + " | wander attempts: " + _wanders + " | on ground " + _pet.IsOnGround()
                + ", standing on ship " + (Compat.StandingOn(_pet) != null)
                + " | owner distance " + (owner != null ? (owner.transform.position - transform.position).magnitude.ToString("0.0") + " m" : "-")
                + " | health " + _pet.GetHealth().ToString("0") + "/" + _pet.GetMaxHealth().ToString("0"));
            // Each log line covers only the last second.
            _maxDrift = 0f; _sumDrift = 0f; _steps = 0; _maxLate = 0f; _maxSpeedDiff = 0f;
            _slides = 0; _wanders = 0;
        }

        // Hand the pet back with its AI and command state as they were before the hold.
        internal void Release(string why)
        {
            // Repeated calls do nothing. Without this guard, FixedUpdate and other callers could
            // restore state or log twice.
            if (_released) return;
            _released = true;
            if (_ai != null) _ai.enabled = _aiWas;
            if (_tame != null) _tame.m_commandable = _cmdWas;
            DifferentStrokesPlugin.Log.LogInfo("DifferentStrokes PetTest: released "
                + DifferentStrokesPlugin.PetName(_pet) + " after " + (Time.time - _start).ToString("0")
                + " s: " + why + ".");
            // OnDestroy runs after this and sees _released already set, so it logs nothing more.
            Destroy(this);
        }

        private void OnDestroy()
        {
            // Reached only when the pet's object was destroyed without Release, so its AI and
            // command flag are not restored here.
            if (_released) return;
            _released = true;
            bool died = _pet != null && _pet.IsDead();
            Player owner = _follow != null ? _follow.GetComponent<Player>() : null;
            DifferentStrokesPlugin.Log.LogInfo("DifferentStrokes PetTest: the held pet was REMOVED after "
                + (Time.time - _start).ToString("0") + " s (" + (died ? "it died" : "destroyed: unsummoned or out of range")
                + "; owner distance " + (owner != null ? (owner.transform.position - transform.position).magnitude.ToString("0.0") + " m" : "unknown") + ").");
        }
    }
}
