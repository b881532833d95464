/*
 * Loads the chant and call clips once, on first use, from WAV files embedded in the assembly, and
 * hands them out at random. Every clip getter calls EnsureLoaded. EnsureLoaded collects resources
 * by name prefix through LoadEmbedded, which turns each one into a clip with Decode. Rand then
 * picks from a set while steering away from that set's previous pick. It uses the same random
 * generator that RandomInt and Random01 draw from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace DifferentStrokes
{
    // The chant clips embedded at build time: heave, ho and stomp sets, the cox's calls,
    // oarlock sounds and a song. Clips are decoded from 16-bit PCM WAV.
    internal static class ChantClips
    {
        // Index 0 = hard (4/4), 1 = easy (2/4).
        static readonly AudioClip[][] _heave = new AudioClip[2][];
        static readonly AudioClip[][] _ho = new AudioClip[2][];
        static AudioClip[] _stomp;
        static AudioClip[] _blister;
        static AudioClip[] _sore;
        static AudioClip[] _oar;
        static AudioClip _song;
        public static AudioClip Song { get { EnsureLoaded(); return _song; } }
        /// <summary>
        /// Returns 0 when no clip under the song prefix decoded, so callers get a usable length
        /// instead of a null reference.
        /// </summary>
        public static double SongLen { get { EnsureLoaded(); return (_song == null) ? 0.0 : _song.length; } }
        static readonly System.Random _rng = new System.Random();
        /// <summary>
        /// Set before the first load attempt, so a failed or partial load is not retried and later
        /// calls return at once.
        /// </summary>
        static bool _tried;
        // Last index handed out per set, so the same clip never plays twice in a row.
        static readonly Dictionary<object, int> _last = new Dictionary<object, int>();

        public static void EnsureLoaded()
        {
            if (_tried) return;
            _tried = true;
            try
            {
                _heave[0] = LoadEmbedded("s2/heave_"); _ho[0] = LoadEmbedded("s2/ho_");
                _heave[1] = LoadEmbedded("s3/heave_"); _ho[1] = LoadEmbedded("s3/ho_");
                _stomp = LoadEmbedded("st/stomp_");
                _blister = LoadEmbedded("db/blister_");
                _sore = LoadEmbedded("db/sore_");
                _oar = LoadEmbedded("ol/");
                var song = LoadEmbedded("s4/song");
                _song = (song.Length > 0) ? song[0] : null;
                DifferentStrokesPlugin.Log.LogInfo("DifferentStrokes: sounds loaded: 4/4 " + _heave[0].Length + "+" + _ho[0].Length
                                           + ", 2/4 " + _heave[1].Length + "+" + _ho[1].Length + ", stomps " + _stomp.Length
                                           + ", blister " + _blister.Length + ", sore " + _sore.Length + ", oarlock " + _oar.Length
                                           + ", song " + ((_song != null) ? _song.length.ToString("0.0") + " s" : "missing"));
            }
            catch (Exception ex)
            {
                DifferentStrokesPlugin.Log.LogWarning("DifferentStrokes: could not load the sounds: " + ex.Message);
            }
            // Whatever failed above, each set ends up non-null, so Rand only has to handle empty
            // arrays, for which it returns null.
            if (_heave[0] == null) _heave[0] = new AudioClip[0];
            if (_ho[0] == null) _ho[0] = new AudioClip[0];
            if (_heave[1] == null) _heave[1] = new AudioClip[0];
            if (_ho[1] == null) _ho[1] = new AudioClip[0];
            if (_stomp == null) _stomp = new AudioClip[0];
            if (_blister == null) _blister = new AudioClip[0];
            if (_sore == null) _sore = new AudioClip[0];
            if (_oar == null) _oar = new AudioClip[0];
        }

        // Resources whose name starts with the prefix (at any depth under it).
        static AudioClip[] LoadEmbedded(string prefix)
        {
            List<string> names = new List<string>();
            var asm = typeof(ChantClips).Assembly;
            foreach (var n in asm.GetManifestResourceNames())
            {
                if (n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) names.Add(n);
            }
            // Case-insensitive sorting gives a fixed clip order, so the song (the first match)
            // does not depend on resource enumeration order.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            var list = new List<AudioClip>();
            foreach (var name in names)
            {
                using (Stream st = asm.GetManifestResourceStream(name))
                {
                    if (st == null) continue;
                    byte[] b = new byte[st.Length];
                    int off = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full or the stream reports no more data.
                    while (off < b.Length)
                    {
                        int r = st.Read(b, off, b.Length - off);
                        if (r <= 0) break;
                        off += r;
                    }
                    AudioClip c = Decode(b, name);
                    if (c != null) list.Add(c);
                }
            }
            return list.ToArray();
        }

        // 16-bit PCM WAV, mono or stereo, into a clip.
        static AudioClip Decode(byte[] b, string name)
        {
            try
            {
                if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;
                // Chunks start at byte 12, past the RIFF id, size and form type; the format
                // defaults hold if no fmt chunk comes before data.
                int pos = 12, ch = 1, rate = 48000, bits = 16, dataPos = -1, dataLen = 0;
                while (pos + 8 <= b.Length)
                {
                    string id = ((char)b[pos]).ToString() + (char)b[pos + 1] + (char)b[pos + 2] + (char)b[pos + 3];
                    int len = BitConverter.ToInt32(b, pos + 4);
                    if (id == "fmt ")
                    {
                        // The fmt body starts at pos+8, so channels, sample rate and bits per
                        // sample sit at body offsets 2, 4 and 14.
                        ch = BitConverter.ToInt16(b, pos + 10);
                        rate = BitConverter.ToInt32(b, pos + 12);
                        bits = BitConverter.ToInt16(b, pos + 22);
                    }
                    else if (id == "data")
                    {
                        // The data length is clamped to the bytes actually present, so a header
                        // claiming more than the file holds still decodes what exists.
                        dataPos = pos + 8; dataLen = Math.Min(len, b.Length - dataPos); break;
                    }
                    // Chunk bodies are padded to an even size, so an odd length skips one extra
                    // byte.
                    pos += 8 + len + (len & 1);
                }
                if (dataPos < 0 || bits != 16 || ch < 1 || ch > 2) return null;
                int n = dataLen / 2;
                float[] d = new float[n];
                // Dividing by 32768 maps samples into [-1, 1): -32768 becomes -1 and 16384 becomes
                // 0.5.
                for (int i = 0; i < n; i++) d[i] = BitConverter.ToInt16(b, dataPos + i * 2) / 32768f;
                int rp = 0;
                // The clip is n / ch frames long: 96000 data bytes in stereo give 48000 samples
                // and 24000 frames, half a second at 48 kHz. The reader copies interleaved samples
                // from d and pads with silence past the end. The position callback turns a frame
                // position into a sample index, so frame 100 in stereo resumes at sample 200.
                var clip = AudioClip.Create(name, n / ch, ch, rate, false,
                    (float[] buf) => { for (int i = 0; i < buf.Length; i++) buf[i] = (rp < d.Length) ? d[rp++] : 0f; },
                    (int p) => { rp = p * ch; });
                clip.hideFlags = HideFlags.HideAndDontSave;
                return clip;
            }
            catch (Exception)
            {
                // A header that throws while being read, such as a truncated fmt chunk, yields
                // null, and LoadEmbedded skips that resource.
                return null;
            }
        }

        static AudioClip Rand(AudioClip[] a)
        {
            if (a == null || a.Length == 0) return null;
            if (a.Length == 1) return a[0];
            int last;
            // History is keyed by the array instance, so each set tracks its own last pick.
            if (!_last.TryGetValue(a, out last)) last = -1;
            int k = _rng.Next(a.Length - 1);
            // Drawing from Length - 1 values and shifting draws at or above the last pick skips
            // it: with four clips and last = 2, draws 0, 1 and 2 map to 0, 1 and 3.
            if (k >= last && last >= 0) k++;
            _last[a] = k;
            return a[k];
        }

        /// <summary>
        /// Level 1 maps to the 4/4 set and levels 2 and 3 to the 2/4 set. Any other level gives -1,
        /// and Heave and Ho then return null without loading anything.
        /// </summary>
        static int SetOf(int level)
        {
            return level == 1 ? 0 : ((level == 2 || level == 3) ? 1 : -1);
        }
        public static AudioClip Heave(int level) { int i = SetOf(level); if (i < 0) return null; EnsureLoaded(); return Rand(_heave[i]); }
        public static AudioClip Ho(int level) { int i = SetOf(level); if (i < 0) return null; EnsureLoaded(); return Rand(_ho[i]); }
        // Lead of the "ho" ahead of the downbeat.
        public static double Pre(int level) { return level == 1 ? Pre4_4 : Pre2_4; }
        // The cox's stomp on the beat.
        public static AudioClip Stomp() { EnsureLoaded(); return Rand(_stomp); }
        public static AudioClip Blister() { EnsureLoaded(); return Rand(_blister); }
        public static AudioClip OarLock() { EnsureLoaded(); return Rand(_oar); }
        public static AudioClip Sore() { EnsureLoaded(); return Rand(_sore); }
        public static int RandomInt(int n) { return _rng.Next(n); }
        public static float Random01() { return (float)_rng.NextDouble(); }

        // How far, in seconds, each kind of clip starts ahead of its downbeat.
        public const double Pre4_4 = 0.060;
        public const double Pre2_4 = 0.050;
        public const double PreStomp = 0.025;
    }
}
