/*
 * Checks the debuffs. Missed catches add blister and sore stacks, which are held as status effects
 * with level icons, shown as dial texts, copied into ZDO counts and announced by calls. Stacks cap
 * at three, expire one at a time, and each stack takes 8% off the good window (blister) or the
 * thrust (sore). A crewmate's call plays only when their event count rises. Private plugin members
 * are reached through World.Call, Get and Set.
 */
using System.Globalization;
using System.Linq;
using Example;
using Record = Stubs.Record;
using UnityEngine;
using Xunit;

namespace DifferentStrokes.Tests
{
    public class DebuffTests
    {
        /// <summary>
        /// Each entry is the effect's name followed by its icon text in brackets, in the order
        /// SEMan returns them.
        /// </summary>
        static string[] Held(Player p) { return p.GetSEMan().GetStatusEffects().Select(s => s.m_name + " [" + s.GetIconText() + "]").ToArray(); }
        static int Sounds(string clip) { return Record.Sounds.Count(s => s.StartsWith(clip)); }

        [Fact]
        public void MissesShowAsIconsDialsZdoCountsAndCalls()
        {
            Host h = World.Start();
            // As example/debuffs.txt: two catches 0.6 s late, then a perfect catch held past its finish.
            h.Play(new[] { "1 tap UpArrow", "1.5 tap Alpha2", "3.0 press UpArrow", "3.6 release UpArrow", "5.4 press UpArrow",
                "6.0 release UpArrow", "7.8 press UpArrow", "10.0 release UpArrow" });
            h.RunTo(10.1);
            // Two blister stacks narrow the window by 2 × 8% = 16%, and one sore stack cuts thrust
            // by 8%, matching the texts checked next.
            Assert.Equal(new[] { "Blistered hands x2 [Lv 2]", "Sore back [Lv 1]" }, Held(h.Me));
            Assert.Contains("-16% window", Record.Texts);
            Assert.Contains("-8% thrust", Record.Texts);
            ZDO z = Compat.GetZdo(h.Me);
            // The stack counts and the event counters are both written to the ZDO.
            Assert.Equal(new[] { 2, 1, 2, 1 }, new[] { Keys.Blister, Keys.Sore, Keys.BlisterEvt, Keys.SoreEvt }.Select(k => z.GetInt(k)));
            Assert.Equal(2, Sounds("db/blister_"));
            Assert.Equal(1, Sounds("db/sore_"));
        }

        [Fact]
        public void StacksCapAtThreeWhileEventsCountOnAndNothingWhenOff()
        {
            Host h = World.Start();
            // AddDebuff(true) adds a blister and AddDebuff(false) a sore. After four calls of
            // each, the stacks stop at 3 while the event counters reach 4.
            for (int i = 0; i < 4; i++) { World.Call(h.Plugin, "AddDebuff", true); World.Call(h.Plugin, "AddDebuff", false); }
            Assert.Equal(3, World.Get<int>(h.Plugin, "_blister"));
            Assert.Equal(3, World.Get<int>(h.Plugin, "_sore"));
            Assert.Equal(4, World.Get<int>(h.Plugin, "_blisterEvt"));
            Cfg.Debuffs.Value = false;
            // With Debuffs off, the call adds nothing, not even an event.
            World.Call(h.Plugin, "AddDebuff", true);
            Assert.Equal(4, World.Get<int>(h.Plugin, "_blisterEvt"));
        }

        [Fact]
        public void StacksExpireOneAtATimeAndTheIconGoesAtZero()
        {
            Host h = World.Start();
            Cfg.DebuffSeconds.Value = 5f;
            h.RunTo(1);
            World.Call(h.Plugin, "AddDebuff", true); World.Call(h.Plugin, "AddDebuff", true);
            h.RunTo(1.5);
            Assert.Equal(new[] { "Blistered hands x2 [Lv 2]" }, Held(h.Me));
            h.RunTo(6.2);
            // Both stacks were added at t = 1, but only one is gone by 6.2 and the other lasts
            // until 11.2, so they expire one after another.
            Assert.Equal(new[] { "Blistered hands [Lv 1]" }, Held(h.Me));
            Assert.Equal(1, Compat.GetZdo(h.Me).GetInt(Keys.Blister));
            h.RunTo(11.2);
            Assert.Empty(Held(h.Me));
            // The -1 default shows the key is written back as 0 rather than left unset.
            Assert.Equal(0, Compat.GetZdo(h.Me).GetInt(Keys.Blister, -1));
        }

        [Theory]
        [InlineData(0, 0.30f, 1.00f)]
        [InlineData(2, 0.252f, 0.84f)]
        [InlineData(3, 0.228f, 0.76f)]
        public void BlistersNarrowTheGoodWindowAndSoreBacksWeakenTheStroke(int stacks, float goodWin, float strength)
        {
            Host h = World.Start();
            h.RunTo(0.5);
            World.Set(h.Plugin, "_blister", stacks); World.Set(h.Plugin, "_sore", stacks);
            // 0.30 × (1 − 0.08 × stacks) gives 0.252 at two stacks and 0.228 at three. An error of
            // 0.26 lies inside 0.30 but outside both of these.
            Assert.Equal(goodWin, (float)World.Call(h.Plugin, "get_GoodWin"), 3);
            Assert.Equal(strength, (float)World.Call(h.Plugin, "get_Strength"), 3);
            // An error just inside the clean window is a miss with the stacks on.
            Assert.Equal(stacks < 2, (float)World.Call(h.Plugin, "Grade", 0.26f + Cfg.LatencyGrace.Value) > 0f);
        }

        [Fact]
        public void ACrewmatesCallPlaysOncePerRiseAtThemAndNotForTheFirstValue()
        {
            Host h = World.Start();
            h.Play(new[] { "0.1 player Ann 0 0 2", "0.1 player Bo 0 0 -2", "0.1 zdo Ann BlisterEvt 5", "0.1 zdo Bo SoreEvt 2" });
            h.RunTo(3);
            // The first value seen for each crewmate only sets a baseline and plays no call.
            Assert.Equal(0, Sounds("db/"));
            // Ann's repeated 6 does not count as a rise, so one blister call plays, and Bo's rise
            // from 2 to 3 plays one sore call.
            h.Play(new[] { "3 zdo Ann BlisterEvt 6", "4 zdo Ann BlisterEvt 6", "4 zdo Bo SoreEvt 3" });
            h.RunTo(5);
            Assert.Equal(1, Sounds("db/blister_"));
            Assert.Equal(1, Sounds("db/sore_"));
            // The call is placed 1.4 above Ann's position, and the recorded sound ends with that
            // position written to two decimals.
            Vector3 at = h.Players["Ann"].transform.position + Vector3.up * 1.4f;
            Assert.EndsWith(string.Format(CultureInfo.InvariantCulture, "pos=({0:0.00}, {1:0.00}, {2:0.00})", at.x, at.y, at.z),
                Record.Sounds.First(s => s.StartsWith("db/blister_")));
            // Bo's call, placed later, leaves Ann's source where it was
            var src = World.Get<AudioSource[]>(typeof(Sfx), "_src").Select(a => a.transform.position).ToList();
            Assert.Contains(at, src);
            // Bo's call goes to a different source, the one standing at his z of -2.
            Assert.Contains(src, p => p.z == -2f);
        }
    }
}
