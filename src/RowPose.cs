using UnityEngine;

namespace DifferentStrokes
{
    /// <summary>
    /// One rower's pose, in arm lengths in a frame that follows the player's yaw. TorsoUp,
    /// ShoulderRight and OarDir are unit directions; the elbows are points; DistL and DistR are the
    /// grips' distances from the oar pivot; Lift raises the blade.
    /// </summary>
    internal struct RowPose
    {
        public Vector3 TorsoUp, ShoulderRight, ElbowL, ElbowR, OarDir;
        public float DistL, DistR, Lift;

        /// <summary>
        /// Blends a toward b. The directions are renormalised, so they stay unit.
        /// </summary>
        public static RowPose Lerp(RowPose a, RowPose b, float t)
        {
            RowPose p;
            p.TorsoUp       = Vector3.Lerp(a.TorsoUp, b.TorsoUp, t).normalized;
            p.ShoulderRight = Vector3.Lerp(a.ShoulderRight, b.ShoulderRight, t).normalized;
            p.OarDir        = Vector3.Lerp(a.OarDir, b.OarDir, t).normalized;
            p.ElbowL        = Vector3.Lerp(a.ElbowL, b.ElbowL, t);
            p.ElbowR        = Vector3.Lerp(a.ElbowR, b.ElbowR, t);
            p.DistL         = Mathf.Lerp(a.DistL, b.DistL, t);
            p.DistR         = Mathf.Lerp(a.DistR, b.DistR, t);
            p.Lift          = Mathf.Lerp(a.Lift, b.Lift, t);
            return p;
        }
    }
}
