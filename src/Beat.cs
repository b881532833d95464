using System;

namespace DifferentStrokes
{
    /// <summary>
    /// The shared metronome: meters, the stroke phase and the drive/recovery
    /// shapes every synchronized rhythm cue reads.
    /// </summary>
    internal static class Beat
    {
        // Real seconds per beat, on the shared clock.
        public const double BeatLen = 0.6;

        public const double Bar   = 2.4;
        public const double Drive = 0.5;

        public const int   Beats  = 4;
        public const int   Slots  = 8;
        /// <summary>
        /// With 8/4 as integer division, 2.4 / 4 / 2 gives 0.3 s, half a beat. Slots must stay a
        /// multiple of Beats or that division truncates.
        /// </summary>
        public const double SlotLen = Bar / Beats / (Slots / Beats);

        // Scale of the pulse table below.
        private const float TPeak = 7f;

        // The meters, in level order.
        public static readonly int[] Codes = { 12, 4, 2, 6 };

        // Heavy subdivisions per meter.
        private static readonly int[] St12 = { 3, 5, 14 };
        /// <summary>
        /// Each entry stays below its meter's SlotsOf (15, 8, 6, 6).
        /// </summary>
        private static readonly int[] St4 = { 2, 3, 7 };
        private static readonly int[] St2 = { 1, 2, 5 };
        private static readonly int[] St6 = { 1, 2, 5 };

        /// <summary>
        /// The double modulo maps negative slots into 0..7 too, so slot -4 is accented like slot 4.
        /// </summary>
        public static bool Accent(long slot)
            => ((slot % Slots) + Slots) % Slots == 0
            || ((slot % Slots) + Slots) % Slots == Slots / 2;

        /// <summary>
        /// Trapezoid area under the table. Because Tf runs from 0 to 1, the area equals the mean
        /// value.
        /// </summary>
        private static float TableMean()
        {
            float acc = 0f;
            for (int i = 1; i < Tf.Length; i++)
                acc += 0.5f * (Tv[i] + Tv[i - 1]) * (Tf[i] - Tf[i - 1]);
            return acc;
        }

        // Which of the four meters a code is, as 0..3.
        public static int Level(int code)
            => code == 12 ? 0 : code == 6 ? 3 : code == 2 ? 2 : 1;

        public static int Clean(int code)
            => code == 12 || code == 2 || code == 6 ? code : 4;

        public static string Name(int code)
            => code == 12 ? "12/8" : code == 6 ? "6/8" : code == 2 ? "2/4" : "4/4";

        // Accent on the first slot and on the finish slot of a meter's cycle.
        public static bool AccentAt(long slot, int slots, int finish)
            => ((slot % slots) + slots) % slots == 0
            || ((slot % slots) + slots) % slots == finish;

        // Per-meter shape of the count: beats in the core count, subdivisions
        // per beat, and where the drive ends as a fraction of the cycle.
        public static int BeatsOf(int code) => code == 12 ? 5 : code == 6 ? 2 : code == 2 ? 3 : 4;

        public static int SubsOf(int code) => code == 12 || code == 6 ? 3 : 2;

        public static float DriveOf(int code) => code == 12 ? 0.4f : 0.5f;

        /// <summary>
        /// 12 gives round(0.4*5*3) = 6 of 15 slots, 4 gives 4 of 8, and 2 and 6 give 3 of 6.
        /// </summary>
        public static int FinishSlot(int code)
            => (int)Math.Round(DriveOf(code) * BeatsOf(code) * SubsOf(code));

        public static int SlotsOf(int code) => BeatsOf(code) * SubsOf(code);

        /// <summary>
        /// Hands out the static arrays themselves, so a caller's write changes them for every later
        /// call.
        /// </summary>
        public static int[] StompSlots(int code)
            => code == 12 ? St12 : code == 6 ? St6 : code == 2 ? St2 : St4;

        // Which way to move through the meters: one level up if the value
        // reached the upper threshold, one down if it fell clearly under the
        // lower one, otherwise the same meter.
        public static int NextCode(int cur, float v, float t1, float t2, float t3)
        {
            float[] t = { t1, t2, t3 };
            // Unknown codes count as level 1, and the result is always one of Codes.
            int level = Level(cur);
            // Up needs v at or over t[level]. Down needs v under t[level-1] by max(0.5, 12%), e.g.
            // 10 becomes 8.8 and 2 becomes 1.5. The gap keeps two meters from flickering. Each
            // call moves at most one level.
            if (level < 3 && v >= t[level])
                level++;
            else if (level > 0 && v <= t[level - 1] - Math.Max(0.5f, 0.12f * t[level - 1]))
                level--;
            return Codes[level];
        }

        // Real seconds per stroke cycle for a number of beats per stroke.
        public static double StrokePeriod(int beatsPerStroke)
            => BeatLen * beatsPerStroke;

        // The shared stroke phase in [0, 1).
        public static double Phase(double netTime, double period)
        {
            // % keeps netTime's sign, so a negative time gives a negative x until shifted up. A
            // zero period yields NaN.
            double x = netTime / period % 1.0;
            return x < 0 ? x + 1.0 : x;
        }

        /// <summary>
        /// Tf must rise strictly from 0 to 1, and Tv must have the same length, since Pulse divides
        /// by each knot gap. Tv ends where it starts, so the curve meets itself at the wrap.
        /// </summary>
        static readonly float[] Tf = {
            0.00f, 0.04f, 0.10f, 0.15f, 0.20f, 0.25f, 0.30f, 0.40f, 0.41f,
            0.47f, 0.54f, 0.62f, 0.71f, 0.80f, 0.89f, 0.95f, 1.00f };
        static readonly float[] Tv = {
            -5.5f, -6.8f, -5.5f, -2.5f, 0f, 2.5f, 4.2f, 4.3f, -0.5f,
             3f, 4.4f, 3.4f, 1.8f, -0.3f, -2.8f, -5f, -5.5f };
        /// <summary>
        /// Static fields initialize in text order, so this must stay below Tf and Tv or TableMean
        /// reads null arrays.
        /// </summary>
        static readonly float TMean = TableMean();

        // Oar position: 0 to 1 over the drive, back to 0 over the recovery.
        public static float OarPos(double c) => OarPos(c, Drive);

        public static float OarPos(double c, double drive)
            => c < drive
                ? (float)(c / drive)
                : 1f - (float)((c - drive) / (1 - drive));

        // Maps the phase onto the pulse table, whose drive ends at 0.4.
        public static float Warp(double c, float drive)
        {
            // drive must lie in (0, 1). With 0.5, phase 0.25 maps to 0.2 and 0.75 maps to 0.7.
            float pos = (float)c;
            return pos < drive ? pos / drive * 0.4f : 0.4f + (pos - drive) / (1f - drive) * 0.6f;
        }

        public static float Pulse(double c, float drive)
        {
            var pos = Warp(c, drive);
            // Mathf.Lerp clamps t, so a pos under 0 yields Tv[0] and a pos past 1 keeps this last
            // value.
            var v = Tv[Tv.Length - 1];
            for (int i = 1; i < Tf.Length; i++)
            {
                if (pos <= Tf[i])
                {
                    v = UnityEngine.Mathf.Lerp(
                        Tv[i - 1], Tv[i], (pos - Tf[i - 1]) / (Tf[i] - Tf[i - 1]));
                    break;
                }
            }
            // The mean is zero over table position. With a drive other than 0.4 the warp stretches
            // segments unevenly, so the mean over phase can drift.
            return (v - TMean) / TPeak;
        }

        // Smoothstep over a clamped input.
        public static float Ease(float t)
        {
            t = UnityEngine.Mathf.Clamp01(t);
            return t * t * (3 - 2 * t);
        }

        // The reversed path through the same drive split.
        public static float RevPath(double c, float drive)
        {
            // Falls from 1 at phase 0 to drive at the split and on toward 0. For example, drive
            // 0.5 at phase 0.25 gives 0.75. PathPhase's Repeat turns the 1 into 0.
            float pos = (float)c;
            return pos < drive ? 1f - pos / drive * (1f - drive) : drive * (1f - (pos - drive) / (1f - drive));
        }

        // The phase to ride: the shared phase, or the reversed path.
        public static float PathPhase(double c, float drive, bool rev)
            => rev ? UnityEngine.Mathf.Repeat(RevPath(c, drive), 1f) : (float)c;

        // The signed distance between two shared phases on the circle.
        public static double Wrap(double dc)
        {
            // The result lands in [-0.5, 0.5): 0.9 becomes -0.1 and -0.7 becomes 0.3.
            dc %= 1.0;
            if (dc >= 0.5) dc -= 1.0;
            else if (dc < -0.5) dc += 1.0;
            return dc;
        }
    }
}
