// Stand-in bookkeeping, no engine class: what the stand-ins saw happen, for the start's `show` and for the tests.
using System.Collections.Generic;

namespace Stubs
{
    public static class Record
    {
        // Texts drawn by GUI.Label / GUI.Box / GUI.Button etc. in the last frame's OnGUI, in drawing order.
        public static readonly List<string> Texts = new List<string>();
        // Textures drawn by GUI.DrawTexture in the last frame's OnGUI, in drawing order: the rect and GUI.color.
        public static readonly List<KeyValuePair<UnityEngine.Rect, UnityEngine.Color>> Draws = new List<KeyValuePair<UnityEngine.Rect, UnityEngine.Color>>();
        // Messages shown to the player (Player.Message, MessageHud, Chat), oldest first; the start prints and clears them at show.
        public static readonly List<string> Messages = new List<string>();
        // Sounds started (AudioSource.Play / PlayOneShot / PlayScheduled): "clip vol=.. pitch=.. at=.. pos=(x, y, z)".
        public static readonly List<string> Sounds = new List<string>();
        // Particles emitted, by the ParticleSystem's GameObject name.
        public static readonly Dictionary<string, int> Particles = new Dictionary<string, int>();
    }
}
