using System;
using UnityEngine;

namespace DifferentStrokes
{
    /// <summary>
    /// Reads the packed rowing clip in RowClipData: Samples looped samples of Channels int16 values
    /// (divided by 10000), three per vector: 0 torso up, 1 shoulder right, 2/3 left/right grip,
    /// 4/5 left/right elbow, 6 unused. The clip holds the oar on the left; mirror puts it on the
    /// right by reflecting the pose across the body's middle.
    /// </summary>
    internal static class RowClip
    {
        private static float[] _data;

        private static float[] Data
        {
            get
            {
                if (_data != null) return _data;
                byte[] b = Convert.FromBase64String(RowClipData.Data);
                float[] d = new float[RowClipData.Samples * RowClipData.Channels];
                for (int i = 0; i < d.Length; i++) d[i] = BitConverter.ToInt16(b, 2 * i) / 10000f;
                return _data = d;
            }
        }

        /// <summary>
        /// The vector of a channel at clip time t (one loop = 1), interpolated between samples and
        /// wrapped past either end.
        /// </summary>
        public static Vector3 Get(int channel, float t, bool mirror)
        {
            // Mirrored, each side takes the other side's grip or elbow.
            int ch = mirror && channel >= 2 && channel <= 5 ? channel ^ 1 : channel;
            float x = Mathf.Repeat(t, 1f) * RowClipData.Samples;
            int i0 = (int)x % RowClipData.Samples, i1 = (i0 + 1) % RowClipData.Samples;
            Vector3 v = Vector3.Lerp(At(i0, ch), At(i1, ch), x - (int)x);
            if (!mirror) return v;
            // A point or up direction flips its x; the left-to-right axis also turns round.
            return ch == 1 ? new Vector3(v.x, -v.y, -v.z) : new Vector3(-v.x, v.y, v.z);
        }

        /// <summary>
        /// The oar pivot, in arm lengths from the shoulders' midpoint.
        /// </summary>
        public static Vector3 Pivot(bool mirror)
        {
            return new Vector3(mirror ? -RowClipData.PivotX : RowClipData.PivotX, RowClipData.PivotY, RowClipData.PivotZ);
        }

        private static Vector3 At(int sample, int ch)
        {
            int k = sample * RowClipData.Channels + ch * 3;
            return new Vector3(Data[k], Data[k + 1], Data[k + 2]);
        }
    }
}
