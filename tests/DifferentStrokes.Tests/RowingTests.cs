using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using UnityEngine;
using Xunit;

namespace DifferentStrokes.Tests
{
    // The stroke clock: 2.4 s from 0, then 12/8 (3.0 s, drive 0.4) from 4.8 s at rest: CATCH at 4.8 + 3k, FINISH 1.2 s later.
    public class RowingTests
    {
        // A world whose .cfg has the tutorial declined (plus cfg), the local player sat rowing from an arrow at 1 s.
        static Host Row(string cfg = "")
        {
            Host h = World.Start(dir =>
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, DifferentStrokesPlugin.Guid + ".version"), DifferentStrokesPlugin.Version);
                File.WriteAllText(World.CfgFile, "[Tutorial]\nTutorialChoice = Declined\n" + cfg);
            });
            h.Play(new[] { "1 tap UpArrow" });
            return h;
        }
        static Vector3 Walk(Host h) { h.Me.SetControls(Vector3.forward, false, false, false, false, false, false); return h.Me.GetMoveDir(); }
        static string Logged(Action a)
        {
            TextWriter o = System.Console.Out; StringWriter w = new StringWriter(); System.Console.SetOut(w);
            try { a(); } finally { System.Console.SetOut(o); }
            return w.ToString();
        }

        [Theory]
        [InlineData("Ember", "PERFECT", "+3% speed")]
        [InlineData("Bar", "FINISH: PERFECT", "PERFECT STROKES  1    +3% speed")]
        public void ArrowStartsRowingAStrokeIsGradedAndWalkingOffStops(string style, string flash, string streak)
        {
            World.Call(typeof(DifferentStrokesPlugin), "DisableInputGuard");
            World.Set(typeof(DifferentStrokesPlugin), "_guardOff", false); World.Set(typeof(DifferentStrokesPlugin), "_inputPatched", false);
            Host h = null;
            string log = Logged(() => h = Row("[Visuals]\nMinigameStyle = " + style + "\n"));
            ZDO z = Compat.GetZdo(h.Me);
            Assert.Single(Regex.Matches(log, "walking guard on Player.SetControls applied"));
            Assert.True(z.GetBool(Keys.Rowing)); Assert.Equal(1f, z.GetFloat(Keys.Side)); Assert.Equal("4.16.0", z.GetString(Keys.Ver));
            Assert.Equal("sit", h.Me.m_emote);
            Assert.Equal(0, z.GetInt(Keys.Stroke));
            Assert.Equal(Vector3.zero, Walk(h));

            h.Play(new[] { "4.8 press UpArrow", "6.0 release UpArrow" });
            h.RunTo(6.1);
            Assert.Equal(1, z.GetInt(Keys.Stroke)); Assert.Equal(1f, z.GetFloat(Keys.Quality)); Assert.Equal(1, z.GetInt(Keys.Streak));
            Assert.InRange(z.GetLong(Keys.Time), 6000, 6050);
            Assert.Contains(flash, Stubs.Record.Texts); Assert.Contains(streak, Stubs.Record.Texts);

            h.Play(new[] { "7 move 1 0 1.5" });
            h.RunTo(7.1);
            Assert.False(z.GetBool(Keys.Rowing)); Assert.False(h.Me.InEmote());
            Assert.Equal(Vector3.forward, Walk(h));
            log = Logged(() => { h.Play(new[] { "8 tap UpArrow" }); h.RunTo(8.1); });
            Assert.True(z.GetBool(Keys.Rowing));
            Assert.DoesNotContain("walking guard", log);
        }

        [Theory]
        [InlineData(0.14f, 0.02f, 1f)]        // inside PERFECT once the grace comes off
        [InlineData(0.15f, 0f, 0.797f)]       // without grace, just past PERFECT
        [InlineData(0.235f, 0.02f, 0.625f)]   // half way across GOOD
        [InlineData(0.32f, 0.02f, 0.4f)]      // GOOD's edge
        [InlineData(0.33f, 0.02f, 0f)]
        public void GradesFollowThePerfectAndGoodWindowsAfterTheGrace(float err, float grace, float grade)
        {
            Host h = World.Start();
            Cfg.LatencyGrace.Value = grace;
            Assert.Equal(grade, (float)World.Call(h.Plugin, "Grade", err), 3);
            Assert.Equal(grade, Cfg.StaticGrade(err), 3);
            Assert.Equal(0.65f * grade + 0.351f, Cfg.QualityCap(-err, 0f), 3);
        }

        [Theory]
        [InlineData(0, 0, true)]
        [InlineData(0, 3, false)]    // three blisters shrink GOOD to 0.21 s
        [InlineData(10, 0, false)]   // a streak of 10 tightens GOOD to PERFECT + 0.02 s
        public void BlistersAndALongStreakNarrowTheGoodWindow(int streak, int blister, bool graded)
        {
            Host h = World.Start();
            World.Set(h.Plugin, "_streak", streak); World.Set(h.Plugin, "_blister", blister);
            Assert.Equal(graded, (float)World.Call(h.Plugin, "Grade", 0.25f) > 0f);
        }

        [Theory]
        [InlineData(0, 1f, false, 0f)]
        [InlineData(1, 1f, true, 0f)]     // backward is always reversed
        [InlineData(2, 1f, false, -1f)]   // a turn away from the oar pulls forward
        [InlineData(3, 1f, true, 1f)]     // a turn towards it pulls reversed
        [InlineData(2, -1f, true, -1f)]
        public void ClassifyReversesBackAndTurnsTowardsTheOar(int cmd, float side, bool rev, float td)
        {
            object[] a = { cmd, side, null, null };
            World.Call(typeof(DifferentStrokesPlugin), "Classify", a);
            Assert.Equal(rev, a[2]); Assert.Equal(td, a[3]);
        }

        // No ship yet: Per 2.4 s, Drv 0.5.
        [Theory]
        [InlineData(false, 0.95f, 0.55, 0f, 0f, 0.12)]   // a press late in one cycle measures into the next
        [InlineData(false, 0f, 0.45, 0f, 0f, -0.12)]
        [InlineData(true, 0f, 0.0, 1.25f, -0.05f, 0.0)]  // reversed: held 1.25 s after a catch 0.05 s early, reach 1.2 s
        [InlineData(true, 0f, 0.0, 1.4f, 0f, 0.2)]
        public void FinishErrorIsMeasuredFromThePressOrTheHold(bool rev, float press, double now, float held, float pressErr, double err)
        {
            Host h = World.Start();
            World.Set(h.Plugin, "_rev", rev); World.Set(h.Plugin, "_pressPhase", press);
            World.Set(h.Plugin, "_holdStart", Time.time - held); World.Set(h.Plugin, "_pressErrSec", pressErr);
            Assert.Equal(err, (double)World.Call(h.Plugin, "FinishErrSec", now), 3);
        }

        [Theory]
        [InlineData(1f, 0.0, false, 3, 4, "FINISH: PERFECT")]   // both windows perfect: +1
        [InlineData(1f, 0.25, false, 3, 1, "FINISH: GOOD")]     // both graded: -2
        [InlineData(0.8f, 0.0, false, 1, 0, "FINISH: PERFECT")] // never below 0
        [InlineData(1f, 0.5, false, 3, 0, "FINISH: TOO LATE")]  // a missed finish resets
        [InlineData(1f, 0.0, true, 3, 0, "TOO LONG")]           // and so does a timed-out hold
        public void StreakGrowsOnPerfectStrokesDropsByTwoAndResetsOnMisses(float catchQ, double late, bool forced, int before, int after, string flash)
        {
            Host h = World.Start();
            World.Set(h.Plugin, "_catchQ", catchQ); World.Set(h.Plugin, "_streak", before);
            World.Call(h.Plugin, "EndStroke", Compat.GetZdo(h.Me), 0.5 + late / 2.4, forced);
            Assert.Equal(after, Compat.GetZdo(h.Me).GetInt(Keys.Streak));
            Assert.Equal(flash, World.Get<string>(h.Plugin, "_flashFinish"));
        }

        // A stroke held 4.8-6.0, plus other keys; the press cooldown runs to 6.27.
        [Theory]
        [InlineData("6.1 press UpArrow", 2)]                       // pressed in the cooldown: starts when it ends
        [InlineData("6.1 press UpArrow,6.2 release UpArrow", 1)]   // let go before: dropped
        [InlineData("5.8 press DownArrow", 2)]                     // pressed during the stroke, on the reversed beat after it
        [InlineData("5.8 press LeftArrow", 1)]                     // pressed during the stroke, off the beat after it: dropped
        public void BufferedPressesWaitOutTheCooldownWhileHeldAndOnTheBeat(string keys, int strokes)
        {
            Host h = Row();
            h.Play(keys.Split(',').Concat(new[] { "4.8 press UpArrow", "6.0 release UpArrow" }).OrderBy(l => double.Parse(l.Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture)));
            h.RunTo(7.5);
            Assert.Equal(strokes, Compat.GetZdo(h.Me).GetInt(Keys.Stroke));
            if (strokes == 2) Assert.InRange(Compat.GetZdo(h.Me).GetLong(Keys.Time), 6250, 6300);
        }

        [Fact]
        public void SwapKeyFlipsTheOarSideOnlyBetweenStrokes()
        {
            Host h = Row();
            h.Play(new[] { "2 tap Keypad0", "4.8 press UpArrow", "5 tap Insert" });
            h.RunTo(5.1);
            Assert.Equal(-1f, Compat.GetZdo(h.Me).GetFloat(Keys.Side));
            h.Play(new[] { "6 release UpArrow", "6.5 tap Insert" });
            h.RunTo(6.6);
            Assert.Equal(1f, Compat.GetZdo(h.Me).GetFloat(Keys.Side));
        }

        [Theory]
        [InlineData("move 1 0 1.5", "moved 1.50 m from the seat")]
        [InlineData("move 1 0 8", "left the deck")]
        [InlineData("die", "left the deck")]
        [InlineData("wait", "idle")]
        public void RowingStopsOffTheSeatOffTheDeckOnDeathAndWhenIdle(string act, string why)
        {
            Host h = Row();
            string log = Logged(() => { if (act == "die") h.Me.SetHealth(0f); else if (act != "wait") h.Do(act); h.RunTo(act == "wait" ? 12.9 : 1.1); });
            if (act == "wait") { Assert.True(Compat.GetZdo(h.Me).GetBool(Keys.Rowing)); log += Logged(() => h.RunTo(13.1)); }
            Assert.Contains("rowing stopped: " + why, log);
            Assert.False(Compat.GetZdo(h.Me).GetBool(Keys.Rowing)); Assert.False(h.Me.InEmote());
        }
    }
}
