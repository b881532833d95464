/*
 * Drives the helm drum through a scripted Host: input events fire at chosen net times, and the
 * tests then read back the local player's ZDO keys, the plug-in's private fields through
 * World.Get, Set and Call, and the texts and sounds in Record. Helm sets up the same start for
 * each test, and At fires one event at an exact time. The timed tests count slots from zero at 0.3
 * s each, so 1.5 s is slot 5, 2.4 s is slot 8 and 3.0 s is slot 10. The theories call NextMask and
 * DrumResult directly with fixed inputs so their arithmetic can be checked row by row.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using Stubs;
using UnityEngine;
using Xunit;
using Record = Stubs.Record;

namespace DifferentStrokes.Tests
{
    public class DrumTests
    {
        // The local player at the helm, the tutorial declined; 4/4 with a slot every 0.3 s.
        static Host Helm()
        {
            Host h = World.StartRendered();
            // The steps run in this order: the helm is taken first, the Alpha2 answer comes at 1
            // s, and the run to 1.5 s leaves the clock on slot 5, the boundary the callers tap on.
            h.Do("helm on"); h.RunTo(1); h.Do("tap Alpha2"); h.RunTo(1.5);
            return h;
        }
        /// <summary>
        /// Advances 0.05 s past the event so that the frame which handles it, and the ZDO writes it
        /// makes, are over before the caller asserts.
        /// </summary>
        static void At(Host h, double t, string ev) { h.RunTo(t); h.Do(ev); h.RunTo(t + 0.05); }

        [Fact]
        public void TapsOnAndOffTheBeatMoveTheCadenceTheZdoAndTheCrewBonus()
        {
            Host h = Helm();
            ZDO z = Compat.GetZdo(h.Me);
            // Tapping N at slot 5 starts drumming with the cadence still at zero.
            At(h, 1.5, "tap N");
            Assert.True(z.GetBool(Keys.Drumming));
            Assert.Contains("CADENCE 0%   crew +0% thrust", Record.Texts);
            At(h, 2.4, "tap N");   // slot 8, the bar's accent: PERFECT
            // 0.21 is 0.14 × 1.5, the base gain times the accent factor. The ResultsMove theory's
            // first row uses the same two numbers, with a second 1.5 for its streak of 16.
            Assert.Equal(0.21f, z.GetFloat(Keys.Drum), 3);
            // DrumQ holds the quality of the last tap, DrumKind its kind and DrumSeq the count of
            // taps so far.
            Assert.Equal((1f, 2, 1), (z.GetFloat(Keys.DrumQ), z.GetInt(Keys.DrumKind), z.GetInt(Keys.DrumSeq)));
            Assert.StartsWith("DS_Boom", Record.Sounds.Last());
            At(h, 2.7, "tap N");   // slot 9 is no target: OFF BEAT
            // The off-beat tap costs 0.07, taking 0.21 to 0.14, the same loss as the 0.5 → 0.43
            // row of ResultsMove.
            Assert.Equal(0.14f, z.GetFloat(Keys.Drum), 3);
            Assert.Equal((0f, 0, 2), (z.GetFloat(Keys.DrumQ), z.GetInt(Keys.DrumKind), z.GetInt(Keys.DrumSeq)));
            Assert.StartsWith("DS_Edge", Record.Sounds.Last());
            Assert.Contains("OFF BEAT", Record.Texts);
            h.RunTo(2.95);
            // The crew share is the cadence times 0.45: 0.14 × 0.45 = 0.063, which shows as +6%.
            Assert.Contains("CADENCE 14%   crew +6% thrust", Record.Texts);
            Assert.Equal(0.14f * 0.45f, h.Ship.GetComponent<CrewShip>().Evaluate().DrumBonus, 3);
            h.RunTo(3.2);          // slot 10 went unplayed
            // The miss at slot 10 costs 0.10, taking 0.14 to 0.04 as in the 0.5 → 0.4 row of
            // ResultsMove. DrumSeq stays at 2 because a miss is not a tap.
            Assert.Equal(0.04f, z.GetFloat(Keys.Drum), 3);
            Assert.Equal(2, z.GetInt(Keys.DrumSeq));
        }

        [Theory]
        [InlineData(4, 0f, 0, "0,2,4,6")]
        [InlineData(4, 0.35f, 1, "0,2,4,5")]
        [InlineData(4, 0.7f, 2, "0,3,4,6")]
        [InlineData(4, 0f, 3, "0,2,4,5,6")]
        [InlineData(12, 0.69f, 4, "0,3,5,6,9,11,12")]
        [InlineData(2, 1f, 7, "0,1,2,3,4,5")]
        [InlineData(6, 0f, 11, "0,3,4,5")]
        public void TargetsFollowTheMeterTheDrumLevelAndEveryFourthCycle(int code, float cad, long cyc, string slots)
        {
            // Runs without rendering, since NextMask is called directly and nothing on screen is
            // read.
            Host h = World.Start(); h.RunTo(2.1);
            CrewShip ship = h.Ship.GetComponent<CrewShip>();
            ship.Code = code;
            // Setting _drumShip by hand lets NextMask read this ship's Code without a player at
            // the helm.
            World.Set(h.Plugin, "_drumShip", ship);
            World.Set(h.Plugin, "_drumCad", cad);
            int mask = (int)World.Call(h.Plugin, "NextMask", cyc);
            // The expected mask is the sum of 1 << slot over the listed slots, so "0,2,4,6" gives
            // 1 + 4 + 16 + 64 = 85. Rows one and four share the meter and the cadence, and only
            // cycle 3 adds slot 5.
            Assert.Equal(slots.Split(',').Sum(s => 1 << int.Parse(s)), mask);
            World.Set(h.Plugin, "_drumCad", 1f - cad);   // fixed once asked for
            Assert.Equal(mask, (int)World.Call(h.Plugin, "NextMask", cyc));
        }

        [Fact]
        public void UnplayedTargetsAreMissesOnceTheirWindowClosesAndAStallSkipsTheBacklog()
        {
            // Drumming starts at slot 5 and runs to 2.5 s, past slot 6's window.
            Host h = Helm();
            At(h, 1.5, "tap N");
            h.RunTo(2.5);
            var res = World.Get<Dictionary<long, int>>(h.Plugin, "_slotRes");
            Assert.Equal(new[] { 6L }, res.Keys.ToArray());        // slot 8's window is still open, 5 and 7 are no targets
            Assert.Equal(-1, res[6]);                              // as DrumHud.State.Res reads it
            h.Do("tap N"); h.RunTo(2.55);                          // 0.117 s late for slot 8
            Assert.Equal(1, res[8]);
            // The current slot at 2.55 s is 8, so a judged mark of -30 leaves 38 slots behind.
            World.Set(h.Plugin, "_drumJudged", -30L);              // a stall of 38 slots is skipped, not judged
            Driver.Frame();
            // No result is added for the skipped slots, so only the keys for slots 6 and 8 remain.
            Assert.Equal(new[] { 6L, 8L }, res.Keys.OrderBy(k => k));
        }

        [Theory]
        [InlineData(1f, true, true, 16, 0.5f + 0.14f * 1.5f * 1.5f, 17, 2)]
        [InlineData(0.6f, true, false, 4, 0.5f + 0.07f * 1.125f, 4, 1)]
        [InlineData(0f, true, false, 4, 0.43f, 0, 3)]
        [InlineData(0f, false, true, 4, 0.35f, 0, 0)]
        [InlineData(0f, false, false, 0, 0.4f, 0, 0)]
        public void ResultsMoveCadenceStreakAndTheSparksGrade(float q, bool tap, bool accent, int streak, float cad, int streakAfter, int evt)
        {
            // Each row starts from a cadence of 0.5 and the given streak, and makes one DrumResult
            // call. Read across the rows: an off-beat tap costs 0.07 and resets the streak, a
            // missed accent costs 0.15, a plain miss costs 0.10, and a good tap at 0.6 keeps a
            // streak of 4 unchanged. _drumEvt is 3 for the off-beat tap and 0 for both misses.
            Host h = Helm();
            World.Set(h.Plugin, "_drumCad", 0.5f);
            World.Set(h.Plugin, "_drumStreak", streak);
            // The arguments are the ZDO, the quality, whether there was a tap, the player, and
            // whether the slot was an accent.
            World.Call(h.Plugin, "DrumResult", Compat.GetZdo(h.Me), q, tap, h.Me, accent);
            Assert.Equal(cad, World.Get<float>(h.Plugin, "_drumCad"), 4);
            Assert.Equal(streakAfter, World.Get<int>(h.Plugin, "_drumStreak"));
            // The new cadence is also written to the ZDO's Drum key, so the ZDO and the field must
            // agree.
            Assert.Equal(cad, Compat.GetZdo(h.Me).GetFloat(Keys.Drum), 4);
            Assert.Equal(evt, World.Get<int>(h.Plugin, "_drumEvt"));   // DrumHud: 1 good, 2 perfect
        }

        [Fact]
        public void FreestyleHitsTheThreeZonesAndTheirEnergyBecomesCappedCadence()
        {
            Host h = Helm();
            ZDO z = Compat.GetZdo(h.Me);
            At(h, 1.5, "tap N");
            // Semicolon switches the drum to freestyle after N has started it.
            At(h, 1.6, "tap Semicolon");
            Assert.True(z.GetBool(Keys.DrumFree));
            CrewShip ship = h.Ship.GetComponent<CrewShip>();       // the lamps run on the ship's clock: half a stroke lights lamp 2
            // The anchor is set so that the next frame, 1/60 s on, falls half a period into the
            // stroke.
            ship.Anchor = Compat.NetTime() + 1 / 60.0 - ship.Period * 0.5;
            Driver.Frame();
            // Lamps are picked out by colour. Their green and blue lie on a ramp set by red, from
            // (0.35, 0.28, 0.2) up to (1, 0.75, 0.3), and only the lit lamp has red above 0.95.
            var lamps = Record.Draws.Where(d => d.Value.r >= 0.35f && Mathf.Abs(d.Value.g - 0.28f - (d.Value.r - 0.35f) / 0.65f * 0.47f) < 0.005f
                && Mathf.Abs(d.Value.b - 0.2f - (d.Value.r - 0.35f) / 0.65f * 0.1f) < 0.005f).OrderBy(d => d.Key.x).ToList();
            Assert.Equal(4, lamps.Count);
            Assert.Equal(2, lamps.FindIndex(d => d.Value.r > 0.95f));
            string[] keys = { "LeftArrow", "DownArrow", "UpArrow" };
            // Cycles Left, Down and Up twelve times with two frames between taps, so that every
            // tap lands in its own frame. The last three sounds show which zone each arrow hits.
            for (int i = 0; i < 12; i++) { h.Do("tap " + keys[i % 3]); Driver.Frames(2); }
            Assert.Equal(new[] { "DS_Edge", "DS_Outer", "DS_Boom" }, Record.Sounds.TakeLast(3).Select(s => s.Split(' ')[0]));
            // The last tap was UpArrow, which gives kind 2, and the sequence counts all twelve
            // taps.
            Assert.Equal((2, 12), (z.GetInt(Keys.DrumKind), z.GetInt(Keys.DrumSeq)));
            // Energy from twelve strokes caps at 1.
            Assert.Equal(1f, World.Get<float>(h.Plugin, "_freeEnergy"), 1);
            h.RunTo(2.4);
            Assert.Equal(0.33f, z.GetFloat(Keys.Drum), 3);
            Assert.False(z.GetBool(Keys.Rowing));                  // arrows strike the drum here, they don't row
            h.RunTo(6);                                            // the energy ebbs at 0.3 a second
            // From 2.4 s to 6 s is 3.6 s of ebb at 0.3 a second, or 1.08, which is more than a
            // full store of 1.
            Assert.True(z.GetFloat(Keys.Drum) < 0.02f);
            At(h, 6, "tap Semicolon");
            Assert.False(z.GetBool(Keys.DrumFree));
        }

        [Theory]
        [InlineData("helm off")]
        [InlineData("dead")]
        [InlineData("idle")]
        [InlineData("tap UpArrow")]
        public void DrummingStopsAndClearsTheZdo(string how)
        {
            Host h = Helm();
            ZDO z = Compat.GetZdo(h.Me);
            At(h, 1.5, "tap N");
            // Cadence and Drum are set to 0.5 first, so that the zeros checked afterwards come
            // from clearing them.
            World.Set(h.Plugin, "_drumCad", 0.5f); z.Set(Keys.Drum, 0.5f);
            if (how == "dead") h.Me.SetHealth(0f);
            else if (how == "idle") { Cfg.IdleTimeout.Value = 3f; h.RunTo(5); }
            else h.Do(how);
            h.RunTo(5.1);
            Assert.False(World.Get<bool>(h.Plugin, "_drumming"));
            Assert.Equal((false, 0f, false), (z.GetBool(Keys.Drumming), z.GetFloat(Keys.Drum), z.GetBool(Keys.DrumFree)));
            // Of the four ways to stop, only UpArrow leaves the player rowing.
            Assert.Equal(how == "tap UpArrow", z.GetBool(Keys.Rowing));
        }

        [Fact]
        public void AnotherDrummersTapsAreHeardOnEachChangeButNeverOnTheFirstSample()
        {
            Host h = World.StartRendered(); h.RunTo(2.1);
            int n = Record.Sounds.Count;
            // Each drummer's first DrumSeq value is only taken in as a sample, so neither Oda's 7
            // nor Eik's initial state makes a sound.
            foreach (string ev in new[] { "player Oda 0 0 4", "player Eik 0 0 -4", "zdo Oda Drumming true", "zdo Oda DrumSeq 7", "zdo Eik Drumming true" }) h.Do(ev);
            h.RunTo(2.5);
            Assert.Equal(n, Record.Sounds.Count);
            // One change for each drummer gives exactly one sound each.
            h.Do("zdo Oda DrumSeq 8"); h.Do("zdo Eik DrumSeq 1"); h.RunTo(2.6);
            Assert.Equal(n + 2, Record.Sounds.Count);
            // each pooled source sits at its own drummer's spot
            var at = World.Get<AudioSource[]>(typeof(DrumFx), "_src").Select(a => a.transform.position).ToList();
            Assert.Contains(h.Players["Oda"].transform.position, at);
            Assert.Contains(h.Players["Eik"].transform.position, at);
            // Once Oda stops drumming, a new DrumSeq value from Oda plays nothing.
            h.Do("zdo Oda Drumming false"); At(h, 2.6, "zdo Oda DrumSeq 9");
            Assert.Equal(n + 2, Record.Sounds.Count);
        }

        [Fact]
        public void TheStrongestFreshDrummerSetsTheCrewBonus()
        {
            Host h = World.Start(); h.RunTo(2.1);
            // DrumTime is kept in milliseconds of net time.
            long now = (long)(Compat.NetTime() * 1000);
            // Ulf has the strongest drum, but his time is 3.5 s old, so he does not count as
            // fresh. That leaves Oda's 0.5 as the highest.
            foreach (var (name, drum, ms) in new[] { ("Oda", 0.5f, now), ("Eik", 0.3f, now), ("Ulf", 0.9f, now - 3500) })
            {
                h.Do($"player {name} 0 0 {drum * 4}");
                ZDO z = Compat.GetZdo(h.Players[name]);
                z.Set(Keys.Drumming, true); z.Set(Keys.Drum, drum); z.Set(Keys.DrumGroove, 1f); z.Set(Keys.DrumTime, ms);
            }
            h.RunTo(2.2);
            // 0.5 × 0.45 gives Oda's share, and the 1.5 goes with the full DrumGroove of 1 set
            // above.
            Assert.Equal(0.5f * 0.45f * 1.5f, h.Ship.GetComponent<CrewShip>().Evaluate().DrumBonus, 4);
        }
    }
}
