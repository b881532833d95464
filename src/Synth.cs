/*
 * Synthesises every sound from code and exposes the results as Unity AudioClips, in two stages.
 * Build queues Compute on the thread pool once. Compute renders each sound into a float array with
 * a fixed-seed generator, scales each to a 0.9 peak, and sets _ready last. Callers poll Pump. It
 * reports a worker error once. On its first call after _ready, it wraps every array in a clip,
 * publishes the clips through the public fields and More, and drops its own array references.
 * Until then every public clip is null.
 */
using System;
using System.Threading;
using UnityEngine;

namespace DifferentStrokes
{
    // Every sound is synthesised in code. Rendering runs on a worker thread;
    // Pump later turns the finished sample data into clips.
    internal static class Synth
    {
        /// <summary>
        /// Every duration-to-sample and frequency-to-phase conversion divides by this rate. Its
        /// Nyquist limit of 16000 Hz is why Res caps frequencies at 14400.
        /// </summary>
        public const int Rate = 32000;

        public static AudioClip Doom, Tak, Tom;

        public static AudioClip Heave, Ho, Drone, Hey;

        public static AudioClip Dip, Crab, Edge, Outer, Boom, Crackle, Bass, Fiddle, Horn, Clap, Shaker;

        /// <summary>
        /// Used only by the worker thread, through Rand, R01 and the Next calls.
        /// </summary>
        static System.Random _rnd;

        static float[][] _dMore;
        /// <summary>
        /// Written on the worker thread and read by Pump. Being volatile, its write after all the
        /// array assignments makes those arrays visible to the reader.
        /// </summary>
        static volatile bool _ready;
        /// <summary>
        /// _started keeps Build from queuing the work twice; _created keeps Pump from making the
        /// clips twice.
        /// </summary>
        static bool _started, _created;
        /// <summary>
        /// Holds a worker exception message until Pump logs it and clears it.
        /// </summary>
        static string _err;

        static float[] _dDoom, _dTak, _dTom, _dHeave, _dHo, _dDrone, _dHey, _dDip, _dCrab, _dEdge,
                       _dOuter, _dBoom, _dCrackle, _dBass, _dFiddle, _dHorn, _dClap, _dShaker;

        public static void Build()
        {
            if (_started) return;
            _started = true;
            ThreadPool.QueueUserWorkItem(delegate { Compute(); });
        }

        static void Compute()
        {
            try
            {
                // The fixed seed gives identical noise on every run. Each generator below draws
                // from the same sequence in call order, so inserting or reordering a sound changes
                // the noise of every sound rendered after it.
                _rnd = new System.Random(1234);
                _dDoom = Norm(Drum(1.10f, 120f, 46f, 0.070f, 0.28f, 0.50f));
                _dTak  = Norm(Drum(0.45f, 210f, 120f, 0.040f, 0.11f, 0.90f));
                _dTom  = Norm(Drum(0.55f, 150f,  82f, 0.050f, 0.16f, 0.35f));
                _dHeave = Norm(Voice(0.60f,  86f, 74f, 520f, 1750f, 1150f, 0.6f, 0.12f, 0.03f, 5.5f));
                _dHo    = Norm(Voice(0.55f,  78f, 62f, 430f,  720f,  640f, 0.75f, 0.10f, 0.02f, 7.0f));
                _dDrone = Norm(Voice(1.15f,  55f, 55f, 380f,  700f, 2300f, 0.35f, 0.03f, 0.25f, 1.6f));
                _dHey   = Norm(Voice(0.33f, 150f, 175f, 620f, 1700f, 1900f, 0.4f, 0.12f, 0.01f, 8.0f));
                _dDip   = Norm(MakeDip());
                _dCrab  = Norm(MakeCrab());
                _dEdge  = Norm(MakeEdge());
                _dOuter = Norm(Drum(0.42f, 250f, 150f, 0.025f, 0.10f, 0.45f));
                _dBoom  = Norm(Drum(0.95f, 105f, 55f, 0.070f, 0.26f, 0.15f));
                _dCrackle = Norm(MakeCrackle());
                _dBass    = Norm(MakeBass());
                _dFiddle  = Norm(MakeFiddle());
                _dHorn    = Norm(MakeHorn());
                _dClap    = Norm(MakeClap());
                _dShaker  = Norm(MakeShaker());
                _dMore = BuildMore();
                // Set only after every array, including _dMore, is filled. If anything throws
                // first, _ready stays false and Pump never creates clips.
                _ready = true;
            }
            catch (Exception e) { _err = e.Message; }
        }

        public static void Pump()
        {
            // Logged once, then cleared.
            if (_err != null)
            {
                DifferentStrokesPlugin.Log.LogWarning("DifferentStrokes: could not build audio: " + _err);
                _err = null;
            }
            // Returns quietly while the worker is still running, and after the clips already
            // exist.
            if (!_ready || _created) return;
            _created = true;
            try
            {
                Doom  = Make("DS_Doom",  _dDoom);
                Tak   = Make("DS_Tak",   _dTak);
                Tom   = Make("DS_Tom",   _dTom);
                Heave = Make("DS_Heave", _dHeave);
                Ho    = Make("DS_Ho",    _dHo);
                Drone = Make("DS_Drone", _dDrone);
                Hey   = Make("DS_Hey",   _dHey);
                Dip   = Make("DS_Dip",   _dDip);
                Crab  = Make("DS_Crab",  _dCrab);
                Edge  = Make("DS_Edge",  _dEdge);
                Outer = Make("DS_Outer", _dOuter);
                Boom  = Make("DS_Boom",  _dBoom);
                Crackle = Make("DS_Crackle", _dCrackle);
                Bass   = Make("DS_Bass",   _dBass);
                Fiddle = Make("DS_Fiddle", _dFiddle);
                Horn   = Make("DS_Horn",   _dHorn);
                Clap   = Make("DS_Clap",   _dClap);
                Shaker = Make("DS_Shaker", _dShaker);
                if (_dMore != null)
                    for (int i = 0; i < _dMore.Length; i++) More[i] = Make("DS_More" + i, _dMore[i]);
                // The clip callbacks keep their own references to the arrays, so dropping the
                // fields does not discard the sample data.
                _dMore = null;
            }
            catch (Exception e) { DifferentStrokesPlugin.Log.LogWarning("DifferentStrokes: could not create clips: " + e.Message); }
            // These run whether or not creation succeeded. Because _created is already true, a
            // failed creation is not retried, and any clips after the failing one stay null.
            _dShaker = null; _dClap = null; _dHorn = null; _dFiddle = null; _dBass = null;
            _dCrackle = null; _dBoom = null; _dOuter = null; _dEdge = null; _dCrab = null; _dDip = null;
            _dHey = null; _dDrone = null; _dHo = null; _dHeave = null; _dTom = null; _dTak = null; _dDoom = null;
        }

        static float[] Norm(float[] d)
        {
            // The 0.0001 floor avoids dividing by zero on a silent buffer. Example: a peak of 0.45
            // gives g = 2, so the peak becomes 0.9.
            float m = 0.0001f;
            for (int i = 0; i < d.Length; i++) { float a = Mathf.Abs(d[i]); if (a > m) m = a; }
            float g = 0.9f / m;
            for (int i = 0; i < d.Length; i++) d[i] *= g;
            return d;
        }

        static AudioClip Make(string name, float[] d)
        {
            // Because the clip is not streamed, Unity pulls the data through the callback,
            // possibly in several chunks. pos carries the read position between calls, and any
            // request past the end is filled with zeros.
            int pos = 0;
            return AudioClip.Create(name, d.Length, 1, Rate, false, delegate(float[] buf)
            {
                for (int i = 0; i < buf.Length; i++)
                    buf[i] = pos < d.Length ? d[pos++] : 0f;
            });
        }

        /// <summary>
        /// Uniform noise in [-1, 1).
        /// </summary>
        static float Rand() { return (float)(_rnd.NextDouble() * 2 - 1); }

        // A pitched drum: a falling sine, an inharmonic overtone and a noise click.
        static float[] Drum(float dur, float f0, float f1, float pitchTau, float ampTau, float click)
        {
            // Pitch glides from f0 toward f1 with time constant pitchTau. For Doom (120 to 46 Hz,
            // tau 0.07), f at t = 0.07 is 46 + 74 × e^-1, about 73 Hz.
            int n = (int)(dur * Rate);
            float[] d = new float[n];
            double ph = 0, ph2 = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float f = f1 + (f0 - f1) * Mathf.Exp(-t / pitchTau);
                // Phase is accumulated rather than computed as f*t, so the gliding pitch stays
                // continuous.
                ph += 2 * Math.PI * f / Rate;
                ph2 += 2 * Math.PI * f * 1.58f / Rate;
                float body = Mathf.Sin((float)ph) * Mathf.Exp(-t / ampTau);
                // The overtone at 1.58 times the pitch decays at 0.45 of the body's time constant,
                // so it fades first.
                float over = 0.35f * Mathf.Sin((float)ph2) * Mathf.Exp(-t / (ampTau * 0.45f));
                float hit = click * Rand() * Mathf.Exp(-t / 0.006f);
                // A 2 ms (64-sample) ramp softens the first samples so the attack does not start
                // with a step.
                d[i] = (body + over + hit) * Mathf.Clamp01(t / 0.002f);
            }
            return d;
        }

        /// <summary>
        /// Indices into More. The choir takes the six slots from 7 to 12 (two vowels, three lengths
        /// each), which is why More has 13 entries.
        /// </summary>
        public const int MHeaveG = 0, MHoG = 1, MStomp = 2, MCallA = 3, MCallB = 4, MRespA = 5, MRespB = 6, MChoir = 7;
        public static AudioClip[] More = new AudioClip[13];

        // Two-pole band-pass resonator, used for formants and filtered noise.
        sealed class Res
        {
            float _b0, _a1, _a2, _x1, _x2, _y1, _y2;
            /// <summary>
            /// Computes band-pass biquad coefficients with unit peak gain at f. Q is f/bw, floored
            /// at 0.5. Example: f = 1100, bw = 450 gives Q of about 2.44. The cap at 14400 Hz keeps
            /// w below pi.
            /// </summary>
            public void Set(float f, float bw)
            {
                float w = 2f * Mathf.PI * Mathf.Min(f, 14400f) / Rate;
                float q = Mathf.Max(0.5f, f / bw);
                float al = Mathf.Sin(w) / (2f * q);
                float a0 = 1f + al;
                _b0 = al / a0;
                _a1 = -2f * Mathf.Cos(w) / a0;
                _a2 = (1f - al) / a0;
            }
            public float Run(float x)
            {
                // The numerator's x1 coefficient is zero and its x2 coefficient is -_b0, so only
                // those two input terms appear.
                float y = _b0 * x - _b0 * _x2 - _a1 * _y1 - _a2 * _y2;
                _x2 = _x1; _x1 = x; _y2 = _y1; _y1 = y;
                return y;
            }
        }

        static float R01() { return (float)_rnd.NextDouble(); }

        // Add a decaying noise grain into d, wrapping around at the end.
        static void Pop(float[] d, int st, float a, float lenSec)
        {
            int n = d.Length;
            // At least two samples long. Indices wrap modulo the buffer length, so a grain near
            // the end continues at the start.
            int len = Mathf.Max(2, (int)(Rate * lenSec));
            for (int i = 0; i < len; i++)
                d[(st + i) % n] += Rand() * a * Mathf.Exp(-i / (len * 0.35f));
        }
        // Crackle: scattered short clicks, with bursts and a few louder pops, softly saturated.
        static float[] MakeCrackle()
        {
            float dur = 3f;
            int n = (int)(dur * Rate);
            float[] d = new float[n];
            // quiet background clicks
            int grains = (int)(dur * 14);
            for (int g = 0; g < grains; g++)
                Click(d, _rnd.Next(n), Mathf.Pow(R01(), 2.2f) * 0.5f, 2200f + R01() * 3800f);
            // short bursts of clicks
            for (int b = 0; b < 7; b++)
            {
                int at = _rnd.Next(n);
                int cnt = 3 + _rnd.Next(5);
                int st = at; float lev = 0.25f + R01() * 0.40f;
                for (int i = 0; i < cnt; i++)
                {
                    Click(d, st, lev * (0.5f + R01() * 0.5f), 2500f + R01() * 3500f);
                    // Successive clicks in a burst are 1.5 to 13.5 ms apart, and may wrap past the
                    // end through Click.
                    st += (int)(Rate * (0.0015f + R01() * 0.012f));
                }
            }
            // a few louder pops
            for (int b = 0; b < 5; b++)
            {
                int at = _rnd.Next(n);
                Click(d, at, 0.8f + R01() * 0.2f, 1400f + R01() * 1200f);
                Click(d, at + 22, 0.5f, 4200f + R01() * 1500f);
            }
            // tanh softly limits the places where overlapping clicks pile up, before Norm rescales
            // the whole buffer.
            for (int i = 0; i < n; i++) d[i] = (float)Math.Tanh(d[i] * 1.3f);
            return d;
        }
        static void Click(float[] d, int st, float a, float f)
        {
            int n = d.Length;
            // 112 samples is 3.5 ms, five times the 0.7 ms decay constant. The random sign varies
            // the polarity from click to click.
            const int len = 112;
            float s = R01() < 0.5f ? -1f : 1f;
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)Rate;
                d[(st + i) % n] += s * a * Mathf.Sin(2f * Mathf.PI * f * t) * Mathf.Exp(-t / 0.0007f);
            }
        }

        // Dip: a low-passed noise splash with a rising blip.
        static float[] MakeDip()
        {
            int n = (int)(0.5f * Rate);
            float[] d = new float[n];
            float lp1 = 0f, lp2 = 0f;
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Two cascaded one-pole low-pass stages smooth the white noise into a dull splash.
                // Their output is small, hence the gain of 5.
                lp1 += (Rand() - lp1) * 0.1f;
                lp2 += (lp1 - lp2) * 0.12f;
                float splash = lp2 * 5f * Mathf.Clamp01(t / 0.012f) * Mathf.Exp(-t / 0.13f);
                float f = 320f + 1100f * t;
                ph += 2 * Math.PI * f / Rate;
                // A Gaussian bump centred at 50 ms, 35 ms wide, on a tone rising 1100 Hz per
                // second from 320 Hz.
                float blip = Mathf.Sin((float)ph) * Mathf.Exp(-Mathf.Pow((t - 0.05f) / 0.035f, 2f)) * 0.5f;
                d[i] = splash + blip;
            }
            return d;
        }

        // Crab: a falling thump, a noise rumble and a sinking groan.
        static float[] MakeCrab()
        {
            int n = (int)(0.75f * Rate);
            float[] d = new float[n];
            float lp1 = 0f, lp2 = 0f;
            double ph = 0, ph2 = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // The thump falls from 142 Hz to 52 Hz with a 0.1 s time constant. The groan below
                // slides from 210 to 90 Hz over the first half second.
                float f = 52f + 90f * Mathf.Exp(-t / 0.1f);
                ph += 2 * Math.PI * f / Rate;
                float thump = Mathf.Sin((float)ph) * Mathf.Exp(-t / 0.2f) * Mathf.Clamp01(t / 0.006f);
                lp1 += (Rand() - lp1) * 0.07f;
                lp2 += (lp1 - lp2) * 0.1f;
                float rumble = lp2 * 6f * Mathf.Clamp01(t / 0.03f) * Mathf.Exp(-t / 0.3f);
                float g = 210f - 120f * Mathf.Clamp01(t / 0.5f);
                ph2 += 2 * Math.PI * g / Rate;
                float groan = Mathf.Sin((float)ph2) * 0.35f * Mathf.Exp(-t / 0.22f) * Mathf.Clamp01(t / 0.02f);
                d[i] = thump + rumble * 0.7f + groan;
            }
            return d;
        }

        // Edge: two short ringing tones over a tick of noise.
        static float[] MakeEdge()
        {
            int n = (int)(0.16f * Rate);
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = Mathf.Sin(2f * Mathf.PI * 760f * t) * Mathf.Exp(-t / 0.03f)
                        + 0.6f * Mathf.Sin(2f * Mathf.PI * 1180f * t) * Mathf.Exp(-t / 0.018f)
                        + 0.12f * Rand() * Mathf.Exp(-t / 0.003f);
                // A 1.5 ms attack ramp; the whole sound lasts 0.16 s (5120 samples).
                d[i] = s * Mathf.Clamp01(t / 0.0015f);
            }
            return d;
        }

        // Bass drum strike
        static float[] MakeBass()
        {
            int n = (int)(0.60f * Rate);
            float[] d = new float[n];
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // A fixed 46 Hz with second and third harmonics that decay faster than the
                // fundamental, so the tone thins as it rings.
                ph += 2 * Math.PI * 46 / Rate;
                float body = Mathf.Sin((float)ph) + 0.55f * Mathf.Sin((float)(2 * ph)) * Mathf.Exp(-t / 0.12f)
                           + 0.25f * Mathf.Sin((float)(3 * ph)) * Mathf.Exp(-t / 0.07f);
                // The last factor fades to zero over the final 50 ms, so the clip ends silent at
                // 0.6 s.
                d[i] = (body * Mathf.Exp(-t / 0.24f) + 0.18f * Rand() * Mathf.Exp(-t / 0.004f))
                     * Mathf.Clamp01(t / 0.004f) * Mathf.Clamp01((0.6f - t) / 0.05f);
            }
            return d;
        }

        // Fiddle note: a sawtooth through two resonators, with vibrato coming in
        static float[] MakeFiddle()
        {
            int n = (int)(0.6f * Rate);
            float[] d = new float[n];
            Res r1 = new Res(), r2 = new Res();
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // The resonator settings are refreshed every 32 samples, though the values here
                // never change.
                if ((i & 31) == 0) { r1.Set(1100f, 450f); r2.Set(2900f, 1000f); }
                // Vibrato of 0.7 percent at 5.6 Hz fades in from 80 ms over the next 150 ms.
                float f = 293.66f * (1f + 0.007f * Mathf.Sin(2f * Mathf.PI * 5.6f * t) * Mathf.Clamp01((t - 0.08f) / 0.15f));
                // Phase is kept in cycles and wrapped to [0, 1), so ph*2-1 below is a rising
                // sawtooth.
                ph += f / Rate; ph -= Math.Floor(ph);
                float s = (float)(ph * 2 - 1);
                float body = 0.35f * s + r1.Run(s) * 0.9f + r2.Run(s) * 0.5f + 0.03f * Rand();
                d[i] = body * Mathf.Clamp01(t / 0.045f) * Mathf.Exp(-t / 0.55f) * Mathf.Clamp01((0.6f - t) / 0.09f);
            }
            return d;
        }

        // Horn: a smoothed harmonic stack swelling in
        static float[] MakeHorn()
        {
            int n = (int)(1.1f * Rate);
            float[] d = new float[n];
            double ph = 0;
            // k is the coefficient of a one-pole low-pass at about 1300 Hz.
            float lp = 0f, k = 1f - Mathf.Exp(-2f * Mathf.PI * 1300f / Rate);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                ph += 146.83f * 2 * Math.PI * (1 + 0.004f * Mathf.Sin(2f * Mathf.PI * 5f * t)) / Rate;
                float x = 0f;
                // Nine sine harmonics weighted 1/h, approaching a sawtooth. The ninth lies near
                // 1320 Hz, around the filter cutoff.
                for (int h = 1; h <= 9; h++) x += Mathf.Sin((float)(h * ph)) / h;
                lp += k * (x - lp);
                d[i] = lp * Mathf.Clamp01(t / 0.11f) * Mathf.Exp(-t / 0.8f) * Mathf.Clamp01((1.1f - t) / 0.2f);
            }
            return d;
        }

        // Clap: very short hand bursts
        static float[] MakeClap()
        {
            int n = (int)(0.22f * Rate);
            float[] d = new float[n];
            Res r = new Res();
            // Three bursts at 0, 11 and 24 ms. Only the last one rings out, with a 50 ms decay
            // instead of 12 ms.
            float[] hitAt = { 0f, 0.011f, 0.024f };
            for (int i = 0; i < n; i++)
            {
                if ((i & 15) == 0) r.Set(1700f, 1500f);
                float t = i / (float)Rate;
                float env = 0f;
                for (int h = 0; h < hitAt.Length; h++)
                    if (t >= hitAt[h]) env += Mathf.Exp(-(t - hitAt[h]) / (h == 2 ? 0.05f : 0.012f));
                d[i] = r.Run(Rand()) * env;
            }
            return d;
        }

        // Shaker
        static float[] MakeShaker()
        {
            int n = (int)(0.16f * Rate);
            float[] d = new float[n];
            Res r = new Res();
            for (int i = 0; i < n; i++)
            {
                // A wide band around 7200 Hz; its envelope reaches its peak around 12 ms and then
                // decays quickly.
                if ((i & 15) == 0) r.Set(7200f, 4200f);
                float t = i / (float)Rate;
                d[i] = r.Run(Rand()) * Mathf.Clamp01(t / 0.012f) * Mathf.Exp(-t / 0.035f);
            }
            return d;
        }

        static void Mix2(float[] dst, float[] src, int at, float gain)
        {
            // Samples that would fall before index 0 or past the end of dst are skipped, so
            // offsets never overrun.
            for (int i = 0; i < src.Length && at + i < dst.Length; i++) if (at + i >= 0) dst[at + i] += src[i] * gain;
        }

        static float[][] BuildMore()
        {
            var m = new float[13][];
            m[MHeaveG] = Norm(Guttural(0.78f,  66f, 54f, 560f, 1500f, 900f));
            m[MHoG] = Norm(Guttural(0.72f,  60f, 47f, 400f,  720f, 560f));
            m[MStomp] = Norm(MakeStomp());
            m[MCallA] = Norm(Call(0));
            m[MCallB] = Norm(Call(1));
            m[MRespA] = Norm(Crowd(0));
            m[MRespB] = Norm(Crowd(1));
            for (int v = 0; v < 2; v++)
            {
                // Choir slots are laid out as MChoir + 3 × vowel + length index, for lengths 1.0,
                // 1.9 and 3.0 s. For example, vowel 1 at 1.9 s is slot 11.
                m[MChoir + v * 3]     = Norm(MakeChoir(v, 1.0f));
                m[MChoir + v * 3 + 1] = Norm(MakeChoir(v, 1.9f));
                m[MChoir + v * 3 + 2] = Norm(MakeChoir(v, 3.0f));
            }
            return m;
        }

        // A guttural shout: three growled voices stacked and staggered, plus a
        // short burst of throat noise.
        static float[] Guttural(float dur, float f0a, float f0b, float f1, float f2a, float f2b)
        {
            // The extra 30 ms holds the later voices, which start up to 20 ms late and would
            // otherwise lose their tails.
            var d = new float[(int)((dur + 0.03f) * Rate)];
            Mix2(d, Voice(dur, f0a, f0b, f1, f2a, f2b, 0.95f, 0.20f, 0.025f, 4.5f), 0, 1f);
            // A fifth above (1.5 times the pitch, first pitch nudged 1 percent sharp), entering 12
            // ms late. The next voice sits a fourth below, 20 ms late.
            Mix2(d, Voice(dur, f0a * 1.5f * 1.01f, f0b * 1.5f, f1 * 1.05f, f2a, f2b, 0.85f, 0.15f, 0.03f, 5.0f), (int)(0.012f * Rate), 0.7f);
            Mix2(d, Voice(dur, f0a * 0.75f, f0b * 0.75f, f1 * 0.9f, f2a * 0.8f, f2b * 0.8f, 0.9f, 0.10f, 0.03f, 4.0f), (int)(0.02f * Rate), 0.8f);
            // throat grit
            Res gt = new Res();
            int n = (int)(0.09f * Rate);
            for (int i = 0; i < n; i++)
            {
                if ((i & 15) == 0) gt.Set(300f, 250f);
                float t = i / (float)Rate;
                // Only the first 90 ms get this low noise band, added on top of the voices.
                d[i] += gt.Run(Rand()) * Mathf.Exp(-t / 0.03f) * 3f;
            }
            return d;
        }

        // Stomp: a falling sub-bass tone plus two bands of filtered noise.
        static float[] MakeStomp()
        {
            int n = (int)(0.32f * Rate);
            float[] d = new float[n];
            Res lo = new Res(), thud = new Res();
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                if ((i & 15) == 0) { lo.Set(420f, 300f); thud.Set(150f, 120f); }
                // The tone drops from 108 Hz toward 48 Hz with a 30 ms time constant.
                float f = 48f + 60f * Mathf.Exp(-t / 0.03f);
                ph += 2 * Math.PI * f / Rate;
                float tone = Mathf.Sin((float)ph) * Mathf.Exp(-t / 0.09f);
                float nz = lo.Run(Rand()) * Mathf.Exp(-t / 0.012f) * 2.5f;
                float th = thud.Run(Rand()) * Mathf.Exp(-t / 0.05f) * 1.8f;
                d[i] = (tone * 1.2f + nz + th) * Mathf.Clamp01(t / 0.001f);
            }
            return d;
        }

        // A two-part call
        static float[] Call(int kind)
        {
            var d = new float[(int)(0.7f * Rate)];
            if (kind == 0)
            {
                Mix2(d, Voice(0.20f, 250f, 285f, 620f, 1800f, 2000f, 0.25f, 0.12f, 0.008f, 3.0f), 0, 1f);
                // The second phrase starts at 0.18 s, overlapping the 0.20 s first phrase by 20
                // ms, and ends at 0.62 s, inside the 0.7 s buffer.
                Mix2(d, Voice(0.44f, 270f, 215f, 470f,  820f,  700f, 0.3f, 0.06f, 0.015f, 3.5f), (int)(0.18f * Rate), 1.1f);
            }
            else
            {
                Mix2(d, Voice(0.30f, 215f, 200f, 700f, 1100f, 900f, 0.3f, 0.10f, 0.010f, 3.0f), 0, 1f);
                // Starts at 0.27 s, just before the 0.30 s first phrase ends, and finishes at 0.63
                // s.
                Mix2(d, Voice(0.36f, 235f, 255f, 540f, 1500f, 1800f, 0.25f, 0.08f, 0.012f, 3.5f), (int)(0.27f * Rate), 1f);
            }
            return d;
        }

        // A group response: three slightly detuned, staggered voices.
        static float[] Crowd(int kind)
        {
            // Kind 0 uses formants 440 Hz and 760 to 640 Hz; any other kind uses 680 Hz and 1150
            // to 1000 Hz.
            float f = kind == 0 ? 440f : 680f, f2a = kind == 0 ? 760f : 1150f, f2b = kind == 0 ? 640f : 1000f;
            var d = new float[(int)(0.56f * Rate)];
            float[] pitch = { 104f, 109f, 98f };
            for (int k = 0; k < 3; k++)
                Mix2(d, Voice(0.50f, pitch[k], pitch[k] * 0.85f, f * (1f + 0.03f * (k - 1)), f2a, f2b,
                    0.7f, 0.12f, 0.012f + 0.006f * k, 4.5f), (int)(k * 0.009f * Rate), k == 0 ? 1f : 0.9f);
            return d;
        }

        // A sustained choir pad: three slightly detuned voices through fixed
        // formants, with vibrato coming in. vowel picks the formant pair.
        static float[] MakeChoir(int vowel, float dur)
        {
            int n = (int)(dur * Rate);
            float[] d = new float[n];
            float f1 = vowel == 0 ? 700f : 440f, f2 = vowel == 0 ? 1100f : 800f;
            double[] ph = new double[3];
            float[] mul = { 1f, 1.007f, 0.994f };
            Res r1 = new Res(), r2 = new Res(), r3 = new Res();
            // The formants are fixed, so the resonators are set once, outside the loop.
            r1.Set(f1, f1 * 0.14f); r2.Set(f2, f2 * 0.10f); r3.Set(2750f, 450f);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Vibrato of 0.9 percent at 5.3 Hz fades in between 0.25 and 0.85 s.
                float vib = 1f + 0.009f * Mathf.Clamp01((t - 0.25f) / 0.6f) * Mathf.Sin(2 * Mathf.PI * 5.3f * t);
                float s = 0f;
                for (int k = 0; k < 3; k++)
                {
                    // Three copies of 196 Hz, detuned by +0.7 and -0.6 percent, beat slowly
                    // against each other.
                    ph[k] += 196.0 * mul[k] * vib / Rate; ph[k] -= Math.Floor(ph[k]);
                    float ps = (float)(ph[k] * 2 - 1);
                    // The cubic-plus-linear shaping bends the sawtooth into a softer pulse.
                    s += ps * ps * ps * 0.6f + 0.4f * ps;
                }
                s = s / 3f + 0.02f * Rand();
                float body = r1.Run(s) * 1.0f + r2.Run(s) * 0.8f + r3.Run(s) * 0.45f;
                // A 0.22 s fade-in and a 0.45 s fade-out; the envelope depends only on dur.
                float env = Mathf.Clamp01(t / 0.22f) * Mathf.Clamp01((dur - t) / 0.45f);
                d[i] = body * env;
            }
            return d;
        }

        // A glottal pulse through three formant resonators. growl gates the pulse
        // on and off for a rough edge, breath mixes in noise.
        static float[] Voice(float dur, float f0a, float f0b, float f1, float f2a, float f2b,
                             float growl, float breath, float attack, float decay)
        {
            int n = (int)(dur * Rate);
            float[] d = new float[n];
            Res r1 = new Res(), r2 = new Res(), r3 = new Res();
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate, p = t / dur;
                // Updated every 32 samples (1 ms), so the second formant follows its glide from
                // f2a to f2b.
                if ((i & 31) == 0) { r1.Set(f1, f1 * 0.12f); r2.Set(Mathf.Lerp(f2a, f2b, p), Mathf.Lerp(f2a, f2b, p) * 0.10f); r3.Set(2500f, 300f); }
                // Pitch glides linearly from f0a to f0b, with 1.2 percent random jitter per
                // sample.
                float f = Mathf.Lerp(f0a, f0b, p) * (1f + 0.012f * Rand());
                ph += f / Rate; ph -= Math.Floor(ph);
                float s = (float)(ph * 2 - 1);
                float glot = s * s * s + 0.3f * s;
                // Mathf.Sign returns 1 for zero or above, so the gate alternates at 31 Hz between
                // 1 - growl and 1. Example: growl 0.6 gives 0.4 and 1.
                float gate = 1f - growl * (0.5f + 0.5f * Mathf.Sign(Mathf.Sin(2f * Mathf.PI * 31f * t)));
                glot = glot * gate + breath * Rand();
                float body = r1.Run(glot) * 1.0f + r2.Run(glot) * 0.8f + r3.Run(glot) * 0.3f;
                // Decay is applied over normalised time p, so the sound falls by e^-decay by its
                // end whatever its length. A 40 ms tail fade then brings the final sample to zero.
                float amp = Mathf.Clamp01(t / attack) * Mathf.Exp(-decay * p) * Mathf.Clamp01((dur - t) / 0.04f);
                d[i] = body * amp;
            }
            return d;
        }
    }
}
