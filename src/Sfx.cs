/*
 * Plays the cox's blister and sore calls as 3D sounds at a world position, through a small ring of
 * audio sources created on first use and kept across scene loads. Each call takes the next source
 * in turn, stops it and reconfigures it, so a seventh overlapping sound cuts off the oldest one.
 */
using System;
using UnityEngine;

namespace DifferentStrokes
{
    // Plays a chant clip somewhere in the world.
    internal static class Sfx
    {
        static AudioSource[] _src;
        static int _next;

        static void Play(AudioClip clip, Vector3 pos, float volume, float pitch, float minD, float maxD)
        {
            if (clip == null || !Cfg.MusicEnabled.Value) return;
            try
            {
                // Unity reports a destroyed source as null, so if the first one is gone the whole
                // ring is rebuilt.
                if (_src == null || _src[0] == null)
                {
                    _src = new AudioSource[6];
                    for (int i = 0; i < _src.Length; i++)
                    {
                        // Each source has its own object, so placing one moves no other.
                        GameObject go = new GameObject("DifferentStrokes_Sfx");
                        UnityEngine.Object.DontDestroyOnLoad(go);
                        AudioSource s = go.AddComponent<AudioSource>();
                        s.playOnAwake = false;
                        s.rolloffMode = AudioRolloffMode.Linear;
                        s.dopplerLevel = 0f;
                        s.spatialBlend = 1f;
                        _src[i] = s;
                    }
                }
                AudioSource a = _src[_next];
                _next = (_next + 1) % _src.Length;
                a.Stop();
                a.transform.position = pos;
                a.minDistance = minD;
                a.maxDistance = maxD;
                a.outputAudioMixerGroup = Mix.Group;
                a.clip = clip;
                a.pitch = pitch;
                // Call, master and effect volumes multiply, and the clamp keeps the product
                // between 0 and 1 even if the settings exceed that range.
                a.volume = Mathf.Clamp01(volume * Cfg.Volume.Value * Cfg.EffectVolume.Value);
                a.Play();
            }
            catch (Exception)
            {
            }
        }

        // The cox's call about blistered hands.
        public static void Blister(Vector3 pos)
        {
            AudioClip clip = ChantClips.Blister();
            if (clip == null) return;
            // The call plays 1.4 units above pos with up to 3% pitch variation. It is heard at
            // full volume within 14 units and fades linearly to silence at 90.
            Play(clip, pos + Vector3.up * 1.4f, 1.0f, UnityEngine.Random.Range(0.97f, 1.03f), 14f, 90f);
        }

        // The cox's call about sore shoulders.
        public static void Sore(Vector3 pos)
        {
            AudioClip clip = ChantClips.Sore();
            if (clip == null) return;
            Play(clip, pos + Vector3.up * 1.2f, 1.0f, UnityEngine.Random.Range(0.97f, 1.03f), 14f, 90f);
        }
    }
}
