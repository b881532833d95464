/*
 * Turns a fixed set of key names into integer hashes, computed once when the class first
 * initializes, so callers read a ready int instead of hashing a string on each lookup.
 */
namespace DifferentStrokes
{
    /// <summary>
    /// ZDO key names, one per constant, each hashed once at class init.
    /// </summary>
    internal static class Keys
    {
        /// <summary>
        /// Hashes a name with the GetStableHashCode extension; every field below is built through
        /// it, so each key's value depends only on its name string.
        /// </summary>
        private static int H(string name) => name.GetStableHashCode();

        // The rowing hold.
        public static readonly int Rowing     = H("DifferentStrokes_Rowing");
        /// <summary>
        /// Every name carries the same "DifferentStrokes_" prefix plus a distinct suffix, so a new
        /// key needs a suffix not used here.
        /// </summary>
        public static readonly int Stroke     = H("DifferentStrokes_Stroke");
        public static readonly int Quality    = H("DifferentStrokes_Quality");
        public static readonly int Time       = H("DifferentStrokes_Time");
        // Fatigue.
        public static readonly int Blister    = H("DifferentStrokes_Blister");
        public static readonly int Sore       = H("DifferentStrokes_Sore");
        /// <summary>
        /// These are separate names from Blister and Sore, so each hashes to its own key rather
        /// than sharing theirs.
        /// </summary>
        public static readonly int BlisterEvt = H("DifferentStrokes_BlisterEvt");
        public static readonly int SoreEvt    = H("DifferentStrokes_SoreEvt");
        public static readonly int Turn       = H("DifferentStrokes_Turn");
        public static readonly int Err        = H("DifferentStrokes_Err");
        public static readonly int FinErr     = H("DifferentStrokes_FinErr");
        public static readonly int Streak     = H("DifferentStrokes_Streak");
        // The drumming orders.
        public static readonly int Drumming   = H("DifferentStrokes_Drumming");
        public static readonly int Drum       = H("DifferentStrokes_Drum");
        public static readonly int DrumTime   = H("DifferentStrokes_DrumTime");
        public static readonly int DrumSeq    = H("DifferentStrokes_DrumSeq");
        public static readonly int DrumKind   = H("DifferentStrokes_DrumKind");
        public static readonly int DrumFree   = H("DifferentStrokes_DrumFree");
        /// <summary>
        /// The three Next keys are separate names, so each gets its own hash and is read and
        /// written apart from the others.
        /// </summary>
        public static readonly int NextCycle  = H("DifferentStrokes_NextCycle");
        public static readonly int NextAt     = H("DifferentStrokes_NextAt");
        public static readonly int NextMeter  = H("DifferentStrokes_NextMeter");
        public static readonly int DrumQ      = H("DifferentStrokes_DrumQ");
        public static readonly int DrumGroove = H("DifferentStrokes_DrumGroove");
        public static readonly int Side       = H("DifferentStrokes_Side");
        public static readonly int Rev        = H("DifferentStrokes_Rev");
        public static readonly int Cmd        = H("DifferentStrokes_Cmd");
        public static readonly int Ver        = H("DifferentStrokes_Ver");
    }
}
