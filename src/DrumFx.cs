using System;
using UnityEngine;

namespace DifferentStrokes
{
    // A drum hit, 2D for yourself and placed in the world otherwise: tap, snare and a deep down-beat punch, one per stroke.
    internal static class DrumFx
    {
        /// <summary>
        /// Eight sources are reused round-robin, so a ninth hit while all eight are still sounding
        /// cuts off the oldest one instead of adding a source.
        /// </summary>
        static AudioSource[] _src;
        static int _next;

        // kind: 0 = tap (up-stroke on the off beat), 1 = snare (down-stroke), 2 = punch (down-stroke on the beat)
        public static void Tap(Vector3 pos, float quality, int kind, bool local)
        {
            if (!Cfg.MusicEnabled.Value) return;
            Synth.Build();
            // Nothing plays unless all three drum clips were built.
            if (Synth.Outer == null || Synth.Edge == null || Synth.Boom == null) return;
            try
            {
                // The pool is rebuilt on first use, or when Unity reports the first source as
                // destroyed.
                if (_src == null || _src[0] == null)
                {
                    _src = new AudioSource[8];
                    for (int i = 0; i < _src.Length; i++)
                    {
                        // Each source has its own object, so placing one moves no other.
                        GameObject go = new GameObject("DifferentStrokes_Taps");
                        UnityEngine.Object.DontDestroyOnLoad(go);
                        AudioSource s = go.AddComponent<AudioSource>();
                        s.playOnAwake = false;
                        s.rolloffMode = AudioRolloffMode.Linear;
                        s.dopplerLevel = 0f;
                        s.minDistance = 8f;
                        s.maxDistance = 70f;
                        _src[i] = s;
                    }
                }
                AudioSource a = _src[_next];
                _next = (_next + 1) % _src.Length;
                a.Stop();
                a.transform.position = pos;
                // The local player hears the hit flat (2D). Anyone else's hit is placed in the
                // world and fades linearly from 8 m to 70 m.
                a.spatialBlend = local ? 0f : 1f;
                a.outputAudioMixerGroup = Mix.Group;
                a.clip = (kind == 2) ? Synth.Boom : ((kind == 0) ? Synth.Edge : Synth.Outer);
                a.pitch = UnityEngine.Random.Range(0.97f, 1.03f);
                // Quality 0 gives 0.35 and quality 1 gives 0.95. For example, music 1, drum 1,
                // quality 0.5 on a tap gives 0.65 * 0.85 ≈ 0.55.
                a.volume = Mathf.Clamp01(Cfg.Volume.Value * Cfg.DrumVolume.Value
                                         * Mathf.Lerp(0.35f, 0.95f, Mathf.Clamp01(quality))
                                         * (kind == 0 ? 0.85f : 1f));
                a.Play();
            }
            catch (Exception)
            {
            }
        }
    }
}
