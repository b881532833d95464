/*
 * Schedules a ship's rowing audio slightly ahead of time on Unity's DSP clock, timed from the
 * stroke anchor, period and mode code that CrewShip exposes. When music is enabled, the ship has
 * rowers and the main camera is within 150 units, Update looks up to Lookahead seconds ahead for
 * the per-stroke events of the current and next stroke. It records each event in _done so it fires
 * once, and passes it to Fire, or to FireChant when band sounds are off. SongUpdate, CueUpdate and
 * BandUpdate then handle the song loop, the mode-switch flourishes and the tick-grid band, each
 * with its own dedupe state. All voices live on one child GameObject that MakePool creates lazily
 * and FreePool destroys after 30 seconds without rowers. Every delay becomes an absolute DSP time
 * through DspNow, less the configured audio offset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace DifferentStrokes;

/// <summary>
/// Plays the rowing music on a ship: stroke drums and chants, the band, the sung part,
/// the song loop and the mode-switch flourishes, all timed from the ship's shared stroke clock.
/// </summary>
public class ShipAudio : MonoBehaviour
{
    /// <summary>
    /// Taken from the same GameObject in Awake; every stroke time, mode code and rower count is
    /// read from it.
    /// </summary>
    CrewShip _ship;

    // Each event is a pool of voices with a round-robin cursor, so retriggers
    // don't cut themselves off.
    AudioSource[] _pool;
    /// <summary>
    /// The single child object that holds every AudioSource, so destroying it in FreePool removes
    /// the stroke pool, band, choir and song together.
    /// </summary>
    GameObject _poolGo;
    /// <summary>
    /// Round-robin cursor into _pool; with 22 voices, the 23rd Play restarts the voice used 22
    /// plays earlier.
    /// </summary>
    int _next;
    /// <summary>
    /// Keys of stroke events already scheduled, built as the stroke time rounded to tenths times 16
    /// plus the event index, so an event stays fired while it sits inside the lookahead window over
    /// several frames.
    /// </summary>
    readonly HashSet<long> _done = new();
    int _rowers;
    int _streak;
    /// <summary>
    /// Refreshed at most four times a second in Update; true when there is no main camera.
    /// </summary>
    bool _near = true;

    /// <summary>
    /// Unscaled seconds spent with no rowers; reset to 0 on any frame with a crew.
    /// </summary>
    float _idle;
    float _nextNear;
    AudioSource[] _band;       // the band proper: a separate pool so the chants don't cut off the instruments
    AudioSource[] _choir;      // the sung part, on its own pool as well
    int _choirNext, _bandNext;

    /// <summary>
    /// Seconds ahead that every scheduler queues a sound; anything later is left for a later frame.
    /// </summary>
    const double Lookahead = 0.3;
    const int Events = 6;      // heave, ho, drum, drum, call, drone
    /// <summary>
    /// Dedupe keys for sung notes (tick times 8 plus note index) and band notes (tick times 32 plus
    /// instrument), on the 0.1 s tick grid.
    /// </summary>
    readonly HashSet<long> _doneChoir = new();
    readonly HashSet<long> _doneBand = new();
    float _nextTap;
    /// <summary>
    /// Last DrumSeq seen per player id, so a change in it counts as one tap.
    /// </summary>
    readonly Dictionary<long, int> _tapSeq = new();
    readonly Dictionary<long, int> _blisterSeen = new(), _soreSeen = new();
    /// <summary>
    /// OperaTicks covers the 14 measures of 24 ticks that BuildOpera lays out; OperaStrokes is the
    /// stroke count after which Fire switches to the call-and-response.
    /// </summary>
    const int OperaTicks = 336, OperaStrokes = 28;
    readonly List<CueHit> _cue = new();
    /// <summary>
    /// The PendingAt that flourishes were last planned for, so each mode switch is planned once.
    /// </summary>
    double _cueFor = -1;
    struct CueHit { public double t; public AudioClip clip; public float semis, vol; }
    /// <summary>
    /// Static, so every ship shares one DSP offset estimate per frame.
    /// </summary>
    static double _dspOff;
    static bool _dspInit;
    const int FadeMeasures = 4;
    /// <summary>
    /// Written in Update's stroke loop just before any Fire, so FireStomps and S4Gain read the
    /// timing of the stroke being fired.
    /// </summary>
    double _cAnchor;                    // current timing: the stomps and the song fade need these too
    int _cCode = 4;
    double _cPeriod = 2.4;
    AudioSource _song;
    /// <summary>
    /// The start time (PendingAt or Anchor) the song was started for; -1 means it is free to start
    /// again.
    /// </summary>
    double _songFor = -1;
    int _lastPattern = -1;
    /// <summary>
    /// Set when the streak crosses 10 and cleared by the next heave and ho that play.
    /// </summary>
    bool _boostHeave, _boostHo;

    void Awake()
    {
        _ship = GetComponent<CrewShip>();
        // With Update disabled, a headless run never builds clips or sources.
        if (Application.isBatchMode) enabled = false;
    }

    void MakePool()
    {
        _poolGo = new GameObject("DifferentStrokes_Audio");
        _poolGo.transform.SetParent(transform, false);
        // 22 voices shared by drums, chants, oar locks, stomps and flourishes.
        _pool = new AudioSource[22];
        for (int i = 0; i < _pool.Length; i++)
        {
            var s = _poolGo.AddComponent<AudioSource>();
            s.playOnAwake = false; s.loop = false;
            s.spatialBlend = 1f;  // 3D: from the ship's position, falling off with distance
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 22f; s.maxDistance = 140f;
            s.dopplerLevel = 0f;  // our own pitch bends do that
            _pool[i] = s;
        }
        // The song gets its own source outside the pool, so round-robin plays never stop it, and
        // it carries a wider range.
        _song = _poolGo.AddComponent<AudioSource>();
        _song.playOnAwake = false; _song.loop = false;
        _song.spatialBlend = 1f;
        _song.rolloffMode = AudioRolloffMode.Linear;
        _song.minDistance = 30f; _song.maxDistance = 160f;
        _song.dopplerLevel = 0f;
    }

    void MakeBand()
    {
        // Needs MakePool first; if the pool is missing, BandUpdate simply tries again next frame.
        if (_poolGo == null) return;
        // 10 choir voices; the last measure alone sends four notes on one tick.
        _choir = new AudioSource[10];
        for (int i = 0; i < _choir.Length; i++)
        {
            var s = _poolGo.AddComponent<AudioSource>();
            s.playOnAwake = false; s.loop = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 8f; s.maxDistance = 75f;
            s.dopplerLevel = 0f;
            _choir[i] = s;
        }
        _band = new AudioSource[24];
        for (int i = 0; i < _band.Length; i++)
        {
            var s = _poolGo.AddComponent<AudioSource>();
            s.playOnAwake = false; s.loop = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 8f; s.maxDistance = 75f;
            s.dopplerLevel = 0f;
            _band[i] = s;
        }
    }

    /// <summary>One band note; the key keeps every tick and instrument to one copy.</summary>
    void Hit(AudioClip clip, float semis, float vol, long g, int inst, double dt) => HitX(clip, semis, vol, g, inst, dt, 0);

    /// <summary>A band note with an extra delay on top of its tick.</summary>
    void HitX(AudioClip clip, float semis, float vol, long g, int inst, double dt, double extra)
    {
        dt += extra;
        if (clip == null || vol <= 0.001f || dt < -0.03) return;
        // A key of g*32+inst allows one note per tick per instrument; instruments run from 0 to
        // 15, so keys of different ticks never meet. Tick 100 with instrument 9 gives 3209.
        if (!_doneBand.Add(g * 32L + inst)) return;
        var s = _band[_bandNext]; _bandNext = (_bandNext + 1) % _band.Length;
        s.Stop();
        s.outputAudioMixerGroup = Mix.Group; s.clip = clip;
        s.volume = Mathf.Clamp01(vol);
        // Semitones become a playback-rate ratio: 12 gives 2, -12 gives 0.5, 7 gives about 1.498.
        s.pitch = Mathf.Pow(2f, semis / 12f);
        // Notes up to 30 ms late reach here with a negative delay and are clamped to play at once.
        s.PlayScheduled(DspNow() + Math.Max(0, dt - Cfg.AudioOffsetMs.Value / 1000.0));
    }

    // The sung part, transcribed per measure.
    // Semis are semitones: an octave is 12, and the source clip is only pitched.
    struct OperaNote { public int clip, voice; public float semis, vol; }
    /// <summary>
    /// Bass roots for each four-bar group, one array per mode family; 99 in the melodies marks a
    /// rest that BandUpdate skips.
    /// </summary>
    static readonly int[] Roots = { 0, -2, 0, -5 };
    static readonly int[] RootsG = { 5, 1, -4, 3 };
    static readonly int[] MelG = { 12, 99, 10, 8, 5, 99, 7, 8, 10, 12, 13, 12, 10, 8, 7, 5 };
    static readonly int[] Mel = { 7, 99, 5, 3, 2, 99, 3, 5, 7, 10, 9, 7, 5, 3, 2, 0 };
    static readonly Dictionary<int, List<OperaNote>> Opera = BuildOpera();
    /// <summary>
    /// Four eight-step phrases of semitone offsets, picked by phrase and beat in Fire.
    /// </summary>
    static readonly float[][] CallSemis = {
        new[] { 0f, 3f, 5f, 3f, 7f, 5f, 3f, 0f },
        new[] { 5f, 7f, 8f, 7f, 5f, 3f, 5f, 3f },
        new[] { 7f, 8f, 10f, 8f, 7f, 5f, 3f, 0f },
        new[] { 3f, 5f, 7f, 10f, 12f, 10f, 7f, 3f },
    };
    /// <summary>
    /// Each measure string holds parts split by ';', each part being tick, semitones, duration,
    /// kind and voice. "0,-12,4,o,2" in measure 0 gives tick 0, semis -12, clip MChoir+5, voice 2
    /// and volume 0.55*0.55.
    /// </summary>
    static Dictionary<int, List<OperaNote>> BuildOpera()
    {
        string[] measures = {
            "0,-12,4,o,2", "0,-12,4,o,2;0,0,4,o,0",
            "0,-16,4,o,2;0,3,2,o,0;2,5,2,a,0", "0,-14,4,o,2;0,3,1,a,0;1,5,1,a,0;2,7,2,a,0",
            "0,-12,4,o,2;0,7,3,a,0;3,5,1,a,0", "0,-12,4,o,2;0,3,2,o,0;2,0,2,o,0",
            "0,-7,4,o,2;0,5,2,a,0;2,8,2,a,0", "0,-17,4,o,2;0,7,2,a,0;2,6,2,a,0",
            "0,-16,4,o,2;0,8,2,a,0;2,10,2,a,0", "0,-9,4,o,2;0,12,3,a,0;3,10,1,a,0",
            "0,-14,4,o,2;0,12,1,a,0;1,10,1,a,0;2,8,2,a,0", "0,-17,4,o,2;0,6,2,a,0;2,7,2,a,0",
            "0,-12,4,a,2;0,12,4,a,0;0,7,4,a,1;0,3,4,a,1", "0,-12,4,o,2;0,3,2,o,0;2,0,2,o,0",
        };
        var notes = new Dictionary<int, List<OperaNote>>();
        for (int m = 0; m < measures.Length; m++)
        {
            // Softer at first, louder toward the end
            float loud = m == measures.Length - 1 ? 0.8f : 0.55f + 0.45f * Mathf.Min(1, m / 12f);
            foreach (var part in measures[m].Split(';'))
            {
                var f = part.Split(',');
                float tick = float.Parse(f[0], System.Globalization.CultureInfo.InvariantCulture);
                float semi = float.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture);
                float dur = float.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture);
                // Any kind other than "a" counts as kind 1.
                int kind = f[3] == "a" ? 0 : 1;  // aah/ooh
                int voice = int.Parse(f[4]);
                var note = new OperaNote
                {
                    clip = Synth.MChoir + kind * 3 + (dur <= 1.5f ? 0 : dur <= 2.5f ? 1 : 2),
                    voice = voice,
                    semis = semi,
                    vol = (voice == 2 ? 0.55f : voice == 1 ? 0.38f : 0.6f) * loud,
                };
                // 24 ticks per measure and 6 per unit of the tick field, so tick 2 of measure 3
                // lands on 84, counted on BandUpdate's 0.1 s grid from the anchor.
                int t = m * 24 + Mathf.RoundToInt(tick * 6);
                // Notes that share a tick keep their string order, and Sing uses that position as
                // the dedupe index.
                if (!notes.TryGetValue(t, out var l)) notes[t] = l = new List<OperaNote>();
                l.Add(note);
            }
        }
        return notes;
    }

    void Sing(OperaNote o, long g, int idx, double dt, float v)
    {
        var clip = Synth.More[o.clip];
        if (clip == null || _choir == null || dt < -0.03) return;
        // Key g*8+idx: up to eight notes per tick stay distinct.
        if (!_doneChoir.Add(g * 8L + idx)) return;
        var s = _choir[_choirNext]; _choirNext = (_choirNext + 1) % _choir.Length;
        s.Stop();
        s.outputAudioMixerGroup = Mix.Group; s.clip = clip;
        // Boosted by 1.3 before clamping, so loud notes saturate at full volume.
        s.volume = Mathf.Clamp01(o.vol * v * 1.3f);
        s.pitch = Mathf.Pow(2f, o.semis / 12f);
        s.PlayScheduled(DspNow() + Math.Max(0, dt - Cfg.AudioOffsetMs.Value / 1000.0));
    }

    // The stomp of the feet and the clap of the hands.
    // Per pattern, two slots per beat. S=stomp, s=soft, C=clap, c=soft clap, .=rest.
    static readonly string[] Stomps = {
        "S.s.C.s.",
        "S..sC.ss",
        "SS.SC.cs",
        "S.sSCc.S",
    };
    void StompClap(long gr, long g, double dt, float v)
    {
        // 12 ticks per bar and 3 per beat give four beats with two slots each, matching the eight
        // characters of a pattern. gr=-5 gives sl=7, bar=-1, beat 2 and pattern 3.
        long sl = (gr % 12 + 12) % 12;  // 12 per bar
        long bar = (gr - sl) / 12;
        int beat = (int)(sl / 3);
        var p = Stomps[(int)((bar % 4 + 4) % 4)];
        for (int k = 0; k < 2; k++)
        {
            int i = beat * 2 + k;
            char c = p[i];
            if (c == '.') continue;
            // Passed to HitX as a semitone offset; for a non-negative bar it is -0.4, 0 or +0.4
            // depending on i%3.
            float pan = ((bar * 3 + i) % 3 - 1) * 0.4f;
            double off = k * 0.15;  // the second slot of a beat comes a little later
            // Instruments 8 to 15 belong to the eight pattern slots, clear of bass 0, fiddle 1,
            // shaker 2, clap 3 and horn 4.
            if (c == 'S') HitX(Synth.More[Synth.MStomp], pan, 0.62f * v, g, 8 + i, dt, off);
            else if (c == 's') HitX(Synth.More[Synth.MStomp], pan - 2, 0.3f * v, g, 8 + i, dt, off);
            else if (c == 'C') HitX(Synth.Clap, pan, 0.5f * v, g, 8 + i, dt, off);
            else HitX(Synth.Clap, 1.5f + pan, 0.2f * v, g, 8 + i, dt, off);
        }
    }

    /// <summary>
    /// Walks the absolute 0.1 s tick grid; rel counts ticks from the anchor, and m is the tick's
    /// place in a six-tick group.
    /// </summary>
    void BandUpdate(double now)
    {
        if (!Cfg.BandSounds.Value) return;
        if (Cfg.BandVolume.Value <= 0.001f) return;
        if (_band == null) MakeBand();
        if (_band == null) return;
        // Fuller with more rowers
        float fullness = Mathf.Lerp(0.6f, 1f, Mathf.Clamp01((_rowers - 1) / 3f));
        float v = Cfg.Volume.Value * fullness * Cfg.BandVolume.Value;
        // With now=12.34 this gives g0=124 and g1=126, so ticks at 12.4, 12.5 and 12.6 s are
        // considered.
        long g0 = (long)Math.Ceiling((now - 0.03) / 0.1);
        long g1 = (long)Math.Floor((now + Lookahead) / 0.1);
        for (long g = g0; g <= g1; g++)
        {
            double w = g * 0.1, dt = w - now;
            // The mode is read at the tick's own time, so ticks past a pending switch already use
            // the new mode.
            int code = Beat.Level(_ship.CodeAt(w));
            // Modes 0 and 3 get 2 ticks per beat (beats 0, 1, 2); the others get 3 (beats 0, 1).
            int k = 6 / (code == 0 || code == 3 ? 3 : 2); // ticks per beat
            long rel = g - (long)Math.Round(_ship.AnchorAt(w) / 0.1);
            int m = (int)(((rel % 6) + 6) % 6);
            // The sung part runs only in mode 3, for its first 336 ticks after the anchor, and
            // comes before the beat filter because its notes may fall on any tick.
            if (code == 3 && rel >= 0 && rel < OperaTicks && Opera.TryGetValue((int)rel, out var call))
                for (int c = 0; c < call.Count; c++) Sing(call[c], g, c, dt, v);
            if (m % k != 0) continue;
            int beat = m / k;
            long bar = (rel - m) / 6;
            int bpm = Beat.BeatsOf(Beat.Codes[code]);
            // b is the bar's place in the mode's beat count, mi its place in the 16-bar melody;
            // the root changes every four bars, so bars 4 to 7 use the second root.
            int b = (int)(((bar % bpm) + bpm) % bpm);
            int mi = (int)(((bar % 16) + 16) % 16);
            int r = ((code == 3 ? RootsG : Roots)[(int)((bar / 4 % 4 + 4) % 4)]);
            int mel = (code == 3 ? MelG : Mel)[mi];
            if (code == 0)
            {
                // Mode 0 plays only bass: the root on bar 0 and the fifth (r+7) on bar 2.
                if (beat == 0 && (b == 0 || b == 2)) Hit(Synth.Bass, b == 0 ? r : r + 7, 0.55f * v, g, 0, dt);
            }
            else if (code == 1)
            {
                if (beat == 0 && (b == 0 || b == 2)) Hit(Synth.Bass, b == 0 ? r : r + 7, 0.5f * v, g, 0, dt);
                if (beat == 1 && (b == 1 || b == 3)) Hit(Synth.Bass, r, 0.3f * v, g, 0, dt);
                if (beat == 0 && mel != 99) Hit(Synth.Fiddle, mel, 0.38f * v, g, 1, dt);
                if (beat == 1) Hit(Synth.Shaker, 0, 0.16f * v, g, 2, dt);
            }
            else if (code == 2)
            {
                if (beat == 0) Hit(Synth.Bass, b == 0 ? r : r + 7, 0.5f * v, g, 0, dt);
                StompClap(rel, g, dt, v);
                if (mel != 99) Hit(Synth.Fiddle, beat == 0 ? mel : mel + 2, (beat == 0 ? 0.38f : 0.22f) * v, g, 1, dt);
                Hit(Synth.Shaker, 0, (beat == 0 ? 0.15f : 0.11f) * v, g, 2, dt);
            }
            else
            {
                if (beat == 0) Hit(Synth.Bass, b == 0 ? r : r + 7, 0.5f * v, g, 0, dt);
                if (beat == 2 && b == 0) Hit(Synth.Bass, r, 0.34f * v, g, 0, dt);
                if (beat == 0 && b == 1) Hit(Synth.Clap, 0, 0.42f * v, g, 3, dt);
                if (beat == 0 && b == 0 && bar % 4 == 0) Hit(Synth.Horn, r + ((bar / 4 % 2) == 0 ? 0 : 7), 0.5f * v, g, 4, dt);
                if (mel != 99) Hit(Synth.Fiddle, beat == 2 ? mel : mel + 12, (beat == 0 ? 0.34f : 0.22f) * v, g, 1, dt);
                Hit(Synth.Shaker, 0, (beat == 0 ? 0.2f : 0.12f) * v, g, 2, dt);
            }
        }
        // Pruned past 400 keys: key/32 recovers the tick, and ticks more than 200 (20 s) before g0
        // are dropped.
        if (_doneBand.Count > 400)
        {
            long lim = g0 - 200;
            _doneBand.RemoveWhere(key => key / 32 < lim);
        }
    }

    void PollTaps()
    {
        // Throttled to every 0.05 s of unscaled time.
        if (Time.unscaledTime < _nextTap) return;
        _nextTap = Time.unscaledTime + 0.05f; // 20/s is plenty
        foreach (var pl in Player.GetAllPlayers())
        {
            // The local player plays its own drum
            if (pl == null || pl == Player.m_localPlayer || !_ship.IsAboard(pl)) continue;
            var zdo = Compat.GetZdo(pl);
            if (zdo == null || !zdo.GetBool(Keys.Drumming, false)) continue;
            long id = pl.GetPlayerID();
            int seq = zdo.GetInt(Keys.DrumSeq, 0);
            // The first sample seen for a player is their state, not a tap
            if (!_tapSeq.TryGetValue(id, out int prev)) { _tapSeq[id] = seq; continue; }
            if (seq == prev) continue;
            _tapSeq[id] = seq;
            // Quality is clamped to 0..1 with 0.6 as default, and the kind to 0..2.
            DrumFx.Tap(pl.transform.position, Mathf.Clamp01(zdo.GetFloat(Keys.DrumQ, 0.6f)),
                Mathf.Clamp(zdo.GetInt(Keys.DrumKind, 1), 0, 2), false);
        }
    }

    // Each debuff counter is read like DrumSeq: a rise is the cox's call at that player's place.
    void PollCalls()
    {
        // Runs on every near frame, unlike the throttled PollTaps.
        foreach (var pl in Player.GetAllPlayers())
        {
            if (pl == null || !_ship.IsAboard(pl)) continue;
            var zdo = Compat.GetZdo(pl);
            if (zdo == null) continue;
            long id = pl.GetPlayerID();
            if (Rose(_blisterSeen, id, zdo.GetInt(Keys.BlisterEvt, 0))) Sfx.Blister(pl.transform.position);
            if (Rose(_soreSeen, id, zdo.GetInt(Keys.SoreEvt, 0))) Sfx.Sore(pl.transform.position);
        }
    }

    // The first sample seen for a player is their state, not an event
    static bool Rose(Dictionary<long, int> seen, long id, int n)
    {
        // True only when a previous value exists and n exceeds it. With prev 3, n=4 returns true;
        // n=0 returns false and stores 0 as the new base.
        bool rose = seen.TryGetValue(id, out int prev) && n > prev;
        seen[id] = n;
        return rose;
    }

    void FreePool()
    {
        if (_poolGo != null) UnityEngine.Object.Destroy(_poolGo);
        _poolGo = null; _pool = null; _band = null; _choir = null; _song = null; _songFor = -1;
        // The dedupe sets are cleared so a rebuilt pool does not skip events keyed before it was
        // freed.
        _done.Clear(); _doneBand.Clear(); _doneChoir.Clear();
    }

    /// <summary>
    /// Returns where in the stroke, as a fraction of the period, each event falls. If BeatsOf gives
    /// 4 and SubsOf 2, there are 8 slots: the drum lands at 6/8 and the last slot at 7/8.
    /// </summary>
    static double OffsetOf(int i, float drive, int code)
    {
        int spb = Beat.SubsOf(code), beats = Beat.BeatsOf(code), slots = beats * spb;
        switch (i)
        {
            case 0: return 0;                                 // heave
            case 1: return drive;                             // ho
            case 2: return (double)(slots - spb) / slots;     // drum, last beat
            case 3: return (double)(slots - 1) / slots;       // drum, the last slot
            case 4: return 0.92;                              // call
            default: return 0.58;                             // drone
        }
    }

    void Cue(double t, AudioClip clip, float semis, float vol)
    {
        if (clip == null) return;
        _cue.Add(new CueHit { t = t, clip = clip, semis = semis, vol = vol });
    }

    /// <summary>The mode-switch flourish: a drum roll and horn call when switching up,
    /// a slower, lower one when switching down.</summary>
    void PlanCue(double at, int from, int to)
    {
        // All times are absolute net times, so the roll can begin 0.6 s before the switch itself.
        float v = Cfg.Volume.Value * Cfg.EffectVolume.Value * 1.2f;
        float d = v * Cfg.DrumVolume.Value, lead = v * Cfg.BandVolume.Value * 1.2f;
        if (to > from)
        {
            // Six toms 0.1 s apart, from 0.6 to 0.1 s before the switch, rising from -2 to +4
            // semitones and from 0.14 to 0.39 of the drum level.
            for (int i = 0; i < 6; i++) Cue(at - 0.6 + i * 0.1, Synth.Tom, i * 1.2f - 2, d * (0.14f + 0.05f * i));
            Cue(at, Synth.Doom, 0, d * 1.1f); Cue(at, Synth.Clap, 0, d * 0.7f);
            // Root horn at the switch, then its fifth one Lookahead (0.3 s) later.
            if (to == 1)
            { Cue(at, Synth.Horn, 0, lead * 0.9f); Cue(at + Lookahead, Synth.Horn, 7, lead * 0.9f); }
            else if (to == 2)
            {
                Cue(at, Synth.Horn, 0, lead * 0.8f); Cue(at + 0.15, Synth.Horn, 4, lead * 0.8f); Cue(at + Lookahead, Synth.Horn, 7, lead * 0.9f);
                for (int i = 0; i < 6; i++) Cue(at + i * 0.1, Synth.Shaker, 0, lead * 0.5f);
            }
            else
            {
                for (int i = 0; i < 3; i++) Cue(at + i * 0.2, Synth.Horn, 5, lead * 0.85f);
                Cue(at + 0.6, Synth.Horn, 12, lead); Cue(at + 0.6, Synth.Doom, 0, d * 0.9f);
                // A fiddle run of four rising notes, 0.15 s apart, an octave and more up.
                float[] r = { 12, 15, 17, 20 };
                for (int i = 0; i < 4; i++) Cue(at + i * 0.15, Synth.Fiddle, r[i], lead * 0.7f);
                for (int i = 0; i < 6; i++) Cue(at + i * 0.1, Synth.Shaker, 0, lead * 0.6f);
            }
        }
        else // switching down: a falling roll and low horns
        {
            // Five toms 0.12 s apart, falling from +3 to -3.4 semitones and from 0.28 to 0.12 of
            // the drum level.
            for (int i = 0; i < 5; i++) Cue(at - 0.6 + i * 0.12, Synth.Tom, 3 - i * 1.6f, d * (0.28f - 0.04f * i));
            Cue(at, Synth.Bass, -12, lead * 1.1f); Cue(at, Synth.Tak, -3, d * 0.7f);
            Cue(at, Synth.Horn, 0, lead * 0.7f); Cue(at + 0.25, Synth.Horn, -5, lead * 0.7f); Cue(at + 0.5, Synth.Horn, -12, lead * 0.8f);
        }
    }

    void CueUpdate(double now)
    {
        if (!Cfg.BandSounds.Value) return;
        double at = _ship.PendingAt;
        // Planned once per PendingAt, and only while the switch is 0.05 to 2.5 s away; the levels
        // of Code and PendingCode decide the direction.
        if (at >= 0 && at != _cueFor && at - now < 2.5 && at - now > 0.05)
        {
            _cueFor = at;
            PlanCue(at, Beat.Level(_ship.Code), Beat.Level(_ship.PendingCode));
        }

        // Fire what's due within the lookahead; drop what's too late
        for (int i = _cue.Count - 1; i >= 0; i--)
        {
            double rem = _cue[i].t - now;
            if (rem > Lookahead) continue;
            // A hit up to 50 ms late still plays at once; a later one is dropped, and both are
            // removed.
            if (rem > -0.05) Play(_cue[i].clip, _cue[i].vol, Mathf.Pow(2f, _cue[i].semis / 12f), Math.Max(0, rem));
            _cue.RemoveAt(i);
        }
    }

    /// <summary>
    /// The audio DSP time, estimated from the realtime clock with a smoothed offset.
    /// </summary>
    internal static double DspNow()
    {
        // The realtime clock plus an offset to the DSP clock, so every delay converts to an
        // absolute DSP time.
        double rt = Time.realtimeSinceStartupAsDouble;
        // Once per frame, not once per note, so all notes of a frame share one offset
        if (_dspFrame != Time.frameCount)
        {
            _dspFrame = Time.frameCount;
            double s = AudioSettings.dspTime - rt;
            // The offset snaps on first use or when more than 0.25 s off; otherwise it moves
            // toward the sample by 3*deltaTime, about 5% per frame at 60 fps.
            if (!_dspInit || Math.Abs(s - _dspOff) > 0.25)
                _dspOff = s;
            else
                _dspOff += (s - _dspOff) * Math.Min(1, 3 * Time.unscaledDeltaTime);
            _dspInit = true;
        }
        return rt + _dspOff;
    }
    /// <summary>
    /// Starts at -1 so the first call always samples the offset.
    /// </summary>
    static int _dspFrame = -1;

    void Update()
    {
        // Pumped every frame, even with music off or no ship.
        Synth.Pump();
        if (!Cfg.MusicEnabled.Value || _ship == null) { SongStop(); return; }
        if (Time.unscaledTime >= _nextNear)
        {
            _nextNear = Time.unscaledTime + 0.25f;
            var cam = Camera.main;
            // Near means within 150 units, compared squared to avoid a square root.
            _near = cam == null || (cam.transform.position - transform.position).sqrMagnitude < 150f * 150f;
        }
        if (_near) { PollTaps(); PollCalls(); }

        _rowers = _ship.RowerCount;
        _streak = _ship.StreakMax;
        // Boosts only on a rise across 10 between two frames, never on the first frame, when
        // _prevStreak is still -1.
        if (_streak >= 10 && _prevStreak >= 0 && _prevStreak < 10)
        {
            _boostHeave = true;
            _boostHo = true;
        }
        _prevStreak = _streak;
        if (_rowers <= 0)
        {
            SongStop();
            // Free the pool after a while without rowers; it is made again when there's a crew
            _idle += Time.unscaledDeltaTime;
            // The pool is freed only after 30 s without rowers; MakePool rebuilds it once a crew
            // returns.
            if (_pool != null && _idle > 30f) FreePool();
            return;
        }
        _idle = 0;
        if (!_near) { SongStop(); return; }
        Synth.Build();
        // Nothing is scheduled until the synth clips exist; Doom is the one checked.
        if (Synth.Doom == null) return;
        if (_pool == null) MakePool();

        double now = Compat.NetTime(), period = _ship.Period, anchor = _ship.Anchor;
        long stroke = _ship.StrokeAt(now);
        // The next stroke is scanned too, so its heave can be queued when it falls within the
        // lookahead near a stroke boundary.
        for (int k = 0; k < 2; k++) // this stroke and the next one
        {
            long g = stroke + k;
            double p = period;
            double at = anchor + g * period;
            int code = _ship.Code;
            // A stroke that would start at or after a pending switch is replaced by the switch
            // itself, with the new mode's period and its own count from 0.
            if (_ship.PendingAt >= 0 && at >= _ship.PendingAt - 0.001)
            {
                code = _ship.PendingCode; p = Beat.StrokePeriod(Beat.BeatsOf(code));
                at = _ship.PendingAt; g = 0; // the pending mode starts counting at its own anchor
            }
            float drive = Beat.DriveOf(code);
            int lv = Beat.Level(code);
            _cCode = code; _cAnchor = at - g * p; _cPeriod = p;
            for (int i = 0; i < Events; i++)
            {
                // The next stroke offers only the heave; level 2 keeps heave and ho only; levels
                // of 2 or more drop the call and drone.
                if ((k == 1 && i != 0) || (i >= 4 && lv >= 2) || (i >= 2 && lv == 2)) break;
                double delay = at + OffsetOf(i, drive, code) * p - now;
                if (delay < -0.03 || delay > Lookahead) continue;
                // Keyed by stroke time in tenths rather than stroke number, since the count
                // restarts at a switch. A stroke at 37.2 s gives 5953 for the ho.
                long key = (long)Math.Round(at * 10) * 16 + i;  // keyed by stroke time
                if (!_done.Add(key)) continue;
                // The key is spent even when the call or drone is held back, so a streak reaching
                // 3 mid-stroke does not bring them in late.
                if (i < 4 || _streak >= 3) Fire(i, Math.Max(0, delay), lv, g);  // a run of good strokes brings the call and drone in
            }
        }
        SongUpdate(now);
        CueUpdate(now);
        BandUpdate(now);
        if (_done.Count > 160)
        {
            long nowTenths = (long)Math.Round(now * 10);
            // Keeps keys within 12 s (120 tenths) of now.
            _done.RemoveWhere(key => Math.Abs(key / 16 - nowTenths) > 120);
        }
    }

    // ---- The song ----
    int _prevStreak = -1;

    /// <summary>0 until the last FadeMeasures measures before the song's length, then rising to 1.</summary>
    float S4Gain(double at)
    {
        // The song's length is used as a mode-3 span after _cAnchor.
        double len = ChantClips.SongLen;
        if (len <= 0) return 1f;
        // With len 60 and period 2.4 the fade starts at 50.4 s, so r=55.2 gives 0.5.
        double r = at - _cAnchor, fade = len - FadeMeasures * _cPeriod;
        if (r < fade) return 0;
        if (r >= len) return 1f;
        return Mathf.Clamp01((float)((r - fade) / (len - fade)));
    }

    /// <summary>The recorded chants, oar locks and stomps, played on the stroke.</summary>
    void FireChant(int i, double delay, int lv, long stroke)
    {
        // Oar locks come with every heave and ho at any level, with the pitch varied from 0.97 to
        // 1.03.
        if (i <= 1)
        {
            var o = ChantClips.OarLock();
            if (o != null) Play(o, Mathf.Clamp01(Cfg.Volume.Value * Cfg.SplashVolume.Value * 0.7f), 0.97f + 0.06f * ChantClips.Random01(), delay);
        }
        if (lv < 1 || lv > 3) return;
        // At level 3 the chant is scaled by S4Gain, so it stays silent until the last four
        // measures of the song's length.
        float scale = lv == 3 ? S4Gain(Compat.NetTime() + delay) : 1f;
        if (scale <= 0.001f) return;
        float fullness = Mathf.Lerp(0.7f, 1f, Mathf.Clamp01((_rowers - 1) / 3f));
        // Stomps ride on the heave at levels 2 and 3.
        if (i == 0 && lv >= 2) FireStomps(delay, fullness * scale);
        if (i > 1) return; // everything below is the heave/ho voice
        AudioClip clip = i == 0 ? ChantClips.Heave(lv) : ChantClips.Ho(lv);
        float vol = Cfg.Volume.Value * Cfg.ChantVolume.Value * fullness * scale * 1.25f;
        // A louder heave and ho once a streak is reached
        if (i == 0 && _boostHeave) { vol *= 1.33f; _boostHeave = false; }
        else if (i == 1 && _boostHo) { vol *= 1.33f; _boostHo = false; }
        // Shifted earlier by the clip's Pre value; Play clamps any negative delay to zero.
        Play(clip, vol, 1f, delay - ChantClips.Pre(lv));
    }

    /// <summary>
    /// Stomp slot patterns.
    /// </summary>
    static readonly int[][] StompPatterns = {
        new[] { 1, 4 },
        new[] { 2, 5 },
        new[] { 1, 2, 4 },
        new[] { 2, 4, 5 },
        new[] { 1, 4, 5 },
        new[] { 2, 5 },
        new[] { 1, 2, 4, 5 },
        new[] { 1, 5 },
        new[] { 2, 4 },
    };
    void FireStomps(double delay, float level)
    {
        var slots = Beat.StompSlots(_cCode);
        // The slot length is period over slot count, so with a 2.4 s period and 8 slots, slot 4
        // falls 1.2 s after the heave.
        double per = _cPeriod / Beat.SlotsOf(_cCode);
        for (int k = 0; k < slots.Length; k++)
        {
            float accent = k == 0 ? 0.85f : 1f; // the bar's first stomp is a little softer
            float vol = Cfg.Volume.Value * Cfg.StompVolume.Value * level * accent * (0.9f + 0.1f * ChantClips.Random01()) * 0.9f;
            // About ±6 ms of jitter, with the whole pattern pulled 25 ms earlier.
            float jitter = (ChantClips.Random01() - 0.5f) * 0.012f; // a slap, not a grid
            Play(ChantClips.Stomp(), vol, 0.98f + 0.04f * ChantClips.Random01(), Math.Max(0, delay + slots[k] * per + jitter - 0.025));
        }
    }

    void SongUpdate(double now)
    {
        var clip = ChantClips.Song;
        if (_song == null || clip == null) return;
        // Compares the raw mode code 6, not its Beat.Level.
        bool active = _ship.Code == 6;
        bool due = !active && _ship.PendingAt >= 0 && _ship.PendingCode == 6; // switching in: start it on time
        float gain = Mathf.Clamp01(Cfg.Volume.Value * Cfg.SongVolume.Value * 0.6f);
        if (due)
        {
            // Scheduled from its start at the switch
            double r = _ship.PendingAt - now;
            // _songFor keeps this scheduling to one start per switch, not one per frame.
            if (r < Lookahead && r > -0.05 && _songFor != _ship.PendingAt)
            {
                _songFor = _ship.PendingAt;
                _song.Stop(); _song.clip = clip; _song.time = 0; _song.volume = gain; _song.pitch = 1;
                _song.outputAudioMixerGroup = Mix.Group;
                _song.PlayScheduled(DspNow() + Math.Max(0, r - Cfg.AudioOffsetMs.Value / 1000.0));
            }
        }
        else if (active && _songFor != _ship.Anchor)
        {
            // Joined while the song is already going: start where it is now
            _songFor = _ship.Anchor;
            double tt = now - _ship.Anchor;
            // Joining 20 s into a 90 s clip starts it at 20 s; within a second of the end it is
            // left silent.
            if (tt < clip.length - 1) // don't start past the clip's end
            { _song.Stop(); _song.clip = clip; _song.volume = gain; _song.pitch = 1; _song.outputAudioMixerGroup = Mix.Group;
              _song.time = (float)Math.Max(0, tt); _song.Play(); }
        }
        if (active || due)
        {
            // Volume is reapplied each frame, so setting changes take effect while it plays.
            if (_song.isPlaying) _song.volume = gain;
        }
        else SongStop();
    }

    void SongStop()
    {
        if (_song == null) return;
        if (_song.isPlaying)
        {
            // Fades by 1.5 per second, so full gain of 0.6 takes 0.4 s to fall silent.
            _song.volume = Mathf.Max(0, _song.volume - 1.5f * Time.unscaledDeltaTime);
            if (_song.volume <= 0.01f) _song.Stop();
        }
        // _songFor resets only once the source has stopped.
        if (!_song.isPlaying) _songFor = -1; // ready for the next start
    }

    void Fire(int i, double delay, int lv, long stroke)
    {
        // With band sounds off, only the recorded chants and stomps play.
        if (!Cfg.BandSounds.Value) { FireChant(i, delay, lv, stroke); return; }
        // Fuller with more rowers
        float fullness = Mathf.Lerp(0.6f, 1f, Mathf.Clamp01((_rowers - 1) / 3f));
        float vm = Cfg.Volume.Value * fullness, v = vm * Cfg.DrumVolume.Value, vc = vm * Cfg.ChantVolume.Value;
        bool fall = lv >= 1 && Synth.More[Synth.MHeaveG] != null;
        bool call = lv == 3 && stroke >= OperaStrokes && Synth.More[Synth.MCallA] != null;
        // Stroke 45 gives cs=17, piece 2 and beat 1, so the call is pitched 8 semitones up.
        long cs = stroke - OperaStrokes; // the call sequence's own counter
        int piece = (int)(((cs / 8 % 4) + 4) % 4); // which phrase of the sequence this is
        int beat = (int)(((cs % 8) + 8) % 8);
        float semi = CallSemis[piece][beat];
        switch (i)
        {
            case 0:
                Play(Synth.Doom, 1.0f * v, 1f, delay);                                      // boom
                // Even beats use MCallA and odd beats MCallB.
                if (call) Play(Synth.More[(beat & 1) == 0 ? Synth.MCallA : Synth.MCallB], 0.95f * vc, Mathf.Pow(2f, semi / 12f), delay);
                else if (fall) Play(Synth.More[Synth.MHeaveG], 1.0f * vc, 1f, delay);
                else Play(Synth.Heave, 0.85f * vc, 1f, delay);
                break;
            case 1:
                Play(Synth.Tak, 0.9f * v, 1f, delay);
                if (call)
                {
                    // The response follows only calls below 7 semitones, at half the interval:
                    // semi 0 gives about 0.817, anything from 7 up gives 1.
                    float f = Mathf.Pow(2f, Mathf.Min(0, semi - 7) * 0.5f / 12f);
                    Play(Synth.More[((piece + beat) & 1) == 0 ? Synth.MRespA : Synth.MRespB], 1.0f * vc, f, delay);
                    // The eighth beat adds a second, lower response at three-quarters of the
                    // pitch.
                    if (beat == 7) Play(Synth.More[Synth.MRespA], 0.8f * vc, f * 0.75f, delay);
                }
                else if (fall) Play(Synth.More[Synth.MHoG], 1.0f * vc, 1f, delay);
                else Play(Synth.Ho, 0.85f * vc, 1f, delay);
                break;
            case 2: Play(Synth.Tom, 0.16f * v, 1f, delay); break;
            case 3: Play(Synth.Tom, 0.14f * v, 0.9f, delay); break;
            case 4: Play(Synth.Hey, 0.35f * vc, 1f, delay); Play(Synth.Tom, 0.22f * v, 1.12f, delay); break;
            default: Play(Synth.Drone, 0.2f * vc, 1f, delay); break;
        }
    }

    void Play(AudioClip clip, float volume, float pitch, double delay)
    {
        if (clip == null || _pool == null || volume <= 0.001f) return;
        // The next voice is stopped and reused even if it is still sounding.
        var s = _pool[_next];
        _next = (_next + 1) % _pool.Length;
        // Stop clears any earlier schedule on the voice before it is reconfigured.
        s.Stop();
        s.outputAudioMixerGroup = Mix.Group;
        s.clip = clip;
        s.volume = Mathf.Clamp01(volume);
        s.pitch = pitch;
        // Scheduled on the DSP clock, less the configured audio offset, never in the past
        s.PlayScheduled(DspNow() + Math.Max(0, delay - Cfg.AudioOffsetMs.Value / 1000.0));
    }
}
