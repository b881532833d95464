/*
 * Puts rowing and drumming players on a simulated deck through text commands sent to the host,
 * then checks the rig each one gets. The checks cover arm bones posed with the hands on the oar
 * line, oar and drum objects shown or hidden, spray counts from a reported stroke, and the blend
 * back to rest once rowing stops. RowClip and RowPose are also checked on their own, for looping,
 * mirroring and interpolation. Each scene starts from World.Start, and a config change made
 * partway through takes effect only after a Driver.Frame.
 */
using System;
using System.Globalization;
using System.Linq;
using Example;
using Stubs;
using UnityEngine;
using Xunit;
using Record = Stubs.Record;

namespace DifferentStrokes.Tests
{
    public class AnimTests
    {
        // Another player on the deck whose client reports it is rowing, its stroke stamped now; the scan gives it a rig.
        static Player Rower(Host h, string name, float x, float z, string side, Action<Player> dress = null)
        {
            h.Do($"player {name} {x} 0 {z}");
            dress?.Invoke(h.Players[name]);
            foreach (string kv in new[] { "Ver 4.16.0", "Side " + side, "Rowing true" }) h.Do($"zdo {name} {kv}");
            // The stroke time is written, the clock runs 2.1 s, it is written again, and then 0.6
            // s more passes before the player is returned. The rig checks in these tests run only
            // after this sequence.
            Stamp(h, name);
            h.RunTo(Time.timeAsDouble + 2.1);
            Stamp(h, name);
            h.RunTo(Time.timeAsDouble + 0.6);
            return h.Players[name];
        }
        /// <summary>
        /// Writes ZNet's clock as whole milliseconds under the given key, so 12.345 s is stored as
        /// 12345. Drumming uses "DrumTime" in place of the default "Time".
        /// </summary>
        static void Stamp(Host h, string name, string key = "Time") { h.Do($"zdo {name} {key} {(long)(ZNet.instance.GetTimeSeconds() * 1000)}"); }
        static Transform Bone(Player p, HumanBodyBones b) { return p.GetComponentInChildren<Animator>().GetBoneTransform(b); }
        /// <summary>
        /// The cross product's length is the point's distance from the line through PivotW along
        /// AxisW, scaled by the length of AxisW.
        /// </summary>
        static float OffLine(Vector3 at, CrewRig r) { return Vector3.Cross(at - r.PivotW, r.AxisW).magnitude; }

        [Fact]
        public void RowingPlayersZdoPosesItsArmsWithTheHandsAtTheGrips()
        {
            Host h = World.Start();
            Player oda = Rower(h, "Oda", -1f, 0f, "-1");
            Player far = Rower(h, "Far", -1f, 150f, "-1");
            CrewRig r = oda.GetComponent<CrewRig>();
            Assert.True(r.OarOn && r.HandleIsRight);
            Transform lh = Bone(oda, HumanBodyBones.LeftHand), rh = Bone(oda, HumanBodyBones.RightHand);
            // An upper arm turned more than 20° away from identity shows the pose was applied to
            // the bones.
            Assert.True(Quaternion.Angle(Bone(oda, HumanBodyBones.LeftUpperArm).localRotation, Quaternion.identity) > 20f);
            Assert.True(OffLine(lh.position, r) < 0.06f && OffLine(rh.position, r) < 0.06f);
            // The larger dot value for the right hand puts it further along -AxisW than the left,
            // which is the order HandleIsRight asserts.
            Assert.True(Vector3.Dot(r.PivotW - rh.position, r.AxisW) > Vector3.Dot(r.PivotW - lh.position, r.AxisW));
            Assert.Contains(Driver.Live.OfType<GameObject>(), g => g.name == "DS_OarBlade" && g.activeInHierarchy);
            // Turning ShowOars off and running a single frame must hide every object whose name
            // starts with DS_Oar, the blade included.
            Cfg.ShowOars.Value = false;
            Driver.Frame();
            Assert.DoesNotContain(Driver.Live.OfType<GameObject>(), g => g.name.StartsWith("DS_Oar") && g.activeInHierarchy);
            Assert.False(far.GetComponent<CrewRig>().OarOn);
            Assert.Equal(Quaternion.identity, Bone(far, HumanBodyBones.LeftUpperArm).localRotation);
        }

        /// <summary>
        /// Uses a 1e-4 tolerance and reports both vectors if the check fails.
        /// </summary>
        static void Near(Vector3 a, Vector3 b) { Assert.True((a - b).magnitude < 1e-4f, a + " vs " + b); }

        [Theory]
        [InlineData(0, 0.3f)]
        [InlineData(1, 0.7f)]
        [InlineData(2, 0.05f)]
        [InlineData(5, 0.9f)]
        public void RowClipWrapsRoundTheLoopAndMirrorsAcrossTheBody(int ch, float t)
        {
            // The clip has period 1, so t+1 and t-2 both give the same sample as t.
            Near(RowClip.Get(ch, t, false), RowClip.Get(ch, t + 1f, false));
            Near(RowClip.Get(ch, t, false), RowClip.Get(ch, t - 2f, false));
            // Between the last sample and the first.
            Near(RowClip.Get(ch, 63.5f / 64f, false), (RowClip.Get(ch, 63f / 64f, false) + RowClip.Get(ch, 0f, false)) * 0.5f);
            // Mirrored, the oar is on the right and each hand or elbow is the other's reflection; the shoulder line turns round.
            Vector3 p = RowClip.Pivot(false), pm = RowClip.Pivot(true);
            Assert.True(p.x < 0f && pm.x > 0f);
            Near(pm, new Vector3(-p.x, p.y, p.z));
            // Channels 2–5 pair up through XOR 1 (2↔3, 4↔5), while channels 0 and 1 mirror onto
            // themselves.
            int other = ch >= 2 && ch <= 5 ? ch ^ 1 : ch;
            Vector3 s = RowClip.Get(other, t, false), m = RowClip.Get(ch, t, true);
            // Channel 1 mirrors by negating y and z, and every other channel by negating x.
            Near(m, ch == 1 ? new Vector3(s.x, -s.y, -s.z) : new Vector3(-s.x, s.y, s.z));
            // For channels 2 and up, mirroring keeps the distance from the pivot to four decimals.
            if (ch >= 2) Assert.Equal((s - p).magnitude, (m - pm).magnitude, 4);
        }

        [Theory]
        [InlineData(0.25f)]
        [InlineData(0.5f)]
        public void RowPoseLerpKeepsTheDirectionsUnitAndBlendsTheRest(float t)
        {
            RowPose a = new RowPose { TorsoUp = Vector3.up, ShoulderRight = Vector3.right, OarDir = Vector3.left, ElbowL = Vector3.zero, DistL = 0.2f, Lift = 0f };
            RowPose b = new RowPose { TorsoUp = Vector3.forward, ShoulderRight = Vector3.back, OarDir = Vector3.forward, ElbowL = Vector3.one, DistL = 0.6f, Lift = 1f };
            // At t = 0.5, TorsoUp blends to (0, 0.5, 0.5), which must come back normalised to
            // about (0, 0.707, 0.707).
            RowPose p = RowPose.Lerp(a, b, t);
            foreach (Vector3 d in new[] { p.TorsoUp, p.ShoulderRight, p.OarDir }) Assert.Equal(1f, d.magnitude, 4);
            Near(p.TorsoUp, Vector3.Lerp(Vector3.up, Vector3.forward, t).normalized);
            Near(p.ElbowL, Vector3.one * t);
            // The scalars blend linearly, so t = 0.25 gives DistL 0.2 + 0.4 × 0.25 = 0.3.
            Assert.Equal(0.2f + 0.4f * t, p.DistL, 4);
            Assert.Equal(t, p.Lift, 4);
        }

        // Spray particles from one reported stroke: a crab's burst 56, a dip's splash 10, a glint 8 + 2 x streak.
        [Theory]
        [InlineData(0f, 3, 0.0, 56)]
        [InlineData(0.65f, 0, 0.0, 10)]
        [InlineData(0.65f, 2, 0.0, 22)]
        [InlineData(0.6f, 2, 0.0, 10)]
        [InlineData(0.65f, 2, 2.0, 0)]
        public void ReportedStrokeIsACrabADipOrAPerfectGlint(float quality, int streak, double ageSec, int particles)
        {
            // In these cases the glint adds to the dip's splash: quality 0.65 with streak 2 gives
            // 10 + 8 + 2×2 = 22. Quality 0.6 earns no glint, and a stroke stamped 2 s ago yields
            // no spray.
            Host h = World.Start();
            Rower(h, "Oda", -1f, 0f, "-1");
            // Clearing the record here keeps any spray left over from the rower's setup out of the
            // count.
            Record.Particles.Clear();
            // Invariant culture writes the decimal point as '.', whatever the machine's locale.
            string q = quality.ToString(CultureInfo.InvariantCulture);
            foreach (string kv in new[] { "Quality " + q, "Streak " + streak, "Time " + (long)((ZNet.instance.GetTimeSeconds() - ageSec) * 1000), "Stroke 1" })
                h.Do("zdo Oda " + kv);
            Driver.Frame();
            // If no spray was recorded the count is 0.
            Assert.Equal(particles, Record.Particles.TryGetValue("DifferentStrokes_Spray", out int n) ? n : 0);
        }

        [Fact]
        public void StoppingBlendsBackToRestAndFreesTheCape()
        {
            Host h = World.Start();
            Cloth cape = new GameObject("Cape").AddComponent<Cloth>();
            // The cape is parented to the player before the scan, so the rig finds it.
            Player oda = Rower(h, "Oda", -1f, 0f, "-1", p => cape.transform.SetParent(p.transform));
            CrewRig r = oda.GetComponent<CrewRig>();
            Transform arm = Bone(oda, HumanBodyBones.RightUpperArm);
            // While the player rows, the cape runs at velocity scale 0 and damping 0.9.
            Assert.Equal((0f, 0.9f), (cape.worldVelocityScale, cape.damping));
            h.Do("zdo Oda Rowing false");
            Driver.Frames(6);
            // Six frames after rowing stops, the private _weight is partway down and the oar still
            // shows, so the arm stays visibly posed.
            Assert.True(World.Get<float>(r, "_weight") is > 0.6f and < 0.8f && r.OarOn);
            Assert.True(Quaternion.Angle(arm.localRotation, Quaternion.identity) > 10f);
            h.RunTo(Time.timeAsDouble + 0.5);
            Assert.False(r.OarOn);
            Assert.Equal(0f, Quaternion.Angle(arm.localRotation, Quaternion.identity), 2);
            // Once the blend ends, the cape is left at velocity scale 0.5 and damping 0.
            Assert.Equal((0.5f, 0f), (cape.worldVelocityScale, cape.damping));
        }

        [Fact]
        public void EachDrumBeatDropsTheOtherHandAndTheDrumShows()
        {
            Host h = World.Start();
            h.Do("player Bo 0 0 -3");
            foreach (string kv in new[] { "Ver 4.16.0", "Drum 0.5", "Drumming true" }) h.Do("zdo Bo " + kv);
            Stamp(h, "Bo", "DrumTime");
            h.RunTo(2.5);
            Stamp(h, "Bo", "DrumTime");
            Player bo = h.Players["Bo"];
            Transform lh = Bone(bo, HumanBodyBones.LeftHand), rh = Bone(bo, HumanBodyBones.RightHand);
            Assert.True(bo.GetComponent<CrewRig>().DrumOn);
            Assert.Contains(Driver.Live.OfType<GameObject>(), g => g.name == "DS_Drum" && g.activeInHierarchy);
            // Between beats the two hands sit within 3 cm of each other in height.
            Assert.True(Mathf.Abs(lh.position.y - rh.position.y) < 0.03f);
            // Each DrumSeq change is a beat: 1 drops the right hand more than 5 cm below the left,
            // and 2 drops the left, so the hands alternate.
            h.Do("zdo Bo DrumSeq 1");
            Driver.Frames(3);
            Assert.True(rh.position.y < lh.position.y - 0.05f);
            h.RunTo(Time.timeAsDouble + 0.5);
            h.Do("zdo Bo DrumSeq 2");
            Driver.Frames(3);
            Assert.True(lh.position.y < rh.position.y - 0.05f);
        }
    }
}
