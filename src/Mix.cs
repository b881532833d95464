/*
 * Finds and caches a game AudioMixerGroup whose name contains sfx, sound or effect. Nothing is
 * looked up, and null is returned, while the UseGameMixer setting is off.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace DifferentStrokes
{
    // Looks up the game's effects mixer group by name, retrying at most every
    // ten seconds while none has been found.
    internal static class Mix
    {
        static AudioMixerGroup _group;
        static float _next;

        public static AudioMixerGroup Group
        {
            get
            {
                if (!Cfg.UseGameMixer.Value) return null;
                // Once a group is found it is returned from then on. A failed search is repeated
                // only after _next has passed.
                if (_group != null || Time.unscaledTime < _next) return _group;
                // _next is set before the scan, so a scan that throws also waits ten seconds
                // before the next try.
                _next = Time.unscaledTime + 10f;
                try
                {
                    AudioMixerGroup[] all = Resources.FindObjectsOfTypeAll<AudioMixerGroup>();
                    string[] want = { "sfx", "sound", "effect" };
                    // Keywords take priority in order: a group matching sfx beats one matching
                    // sound, even if the sound group comes first in the array.
                    for (int w = 0; w < want.Length && _group == null; w++)
                        for (int i = 0; i < all.Length; i++)
                            if (all[i] != null && all[i].name.ToLowerInvariant().Contains(want[w]))
                            { _group = all[i]; break; }
                    if (Cfg.DebugRig.Value)
                        DifferentStrokesPlugin.Log.LogInfo("DifferentStrokes: audio mixer group = " + (_group != null ? _group.name : "none (of " + all.Length + ")"));
                }
                catch (System.Exception) { }
                return _group;
            }
        }
    }
}
