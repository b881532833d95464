using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace DifferentStrokes.Tests
{
    // Crew thrust and steering (CrewShip.Evaluate, FixedUpdate), the ownership claim, the version warning and the meter.
    public class CrewTests
    {
        static CrewShip Crew(Host h) { return h.Ship.GetComponent<CrewShip>(); }
        // A stroke as a rower's client publishes it (starboard oar), age seconds ago.
        static void Stroke(ZDO z, float q, int cmd = 0, float err = 0f, double age = 0)
        {
            z.Set(Keys.Rowing, true); z.Set(Keys.Quality, q); z.Set(Keys.Cmd, cmd); z.Set(Keys.Err, err); z.Set(Keys.FinErr, 0f);
            z.Set(Keys.Side, 1f); z.Set(Keys.Ver, "4.16.0"); z.Set(Keys.Stroke, z.GetInt(Keys.Stroke) + 1);
            z.Set(Keys.Time, (long)((Compat.NetTime() - age) * 1000));
        }

        [Fact]
        public void ARowersZdoPushesTheShipAtStopAndAnotherMajorVersionWarnsOnce()
        {
            World.Get<HashSet<string>>(typeof(CrewShip), "_verWarned").Clear();
            Host h = World.Start();
            h.Play(new[] { "1 player Bob -1 0 2", "1.5 zdo Bob Ver 3.0.0", "1.5 zdo Bob Rowing true", "2 zdo Bob Quality 1", "2 zdo Bob Stroke 1", "2 zdo Bob Time 2000" });
            h.RunTo(3);
            float v = h.Speed;
            h.Play(new[] { "5 zdo Bob Stroke 2", "5 zdo Bob Time 5000" });
            h.RunTo(6);
            Assert.Equal(Ship.Speed.Stop, h.Ship.m_speed);
            Assert.True(v > 0.2f && h.Speed > v + 0.5f);
            Assert.Single(Stubs.Record.Messages, m => m == "Bob runs DifferentStrokes 3.0.0 (you have 4.16.0).");
        }

        // Bob and Cat row at starboard, Dan rides: three aboard besides me give 0.3 m/s², a stroke of quality 1 gives 0.55.
        [Theory]
        [InlineData(0, 0f, 0, false, 1.55f, 2)]      // two good strokes together: + the sync bonus 0.15
        [InlineData(0, 0.33f, 0, false, 1.0431f, 1)] // Cat's claimed 1 is capped by her catch error to 0.351: no sync
        [InlineData(1, 0f, 0, false, 0.56f, 2)]      // Cat backs: 0.8 of a stroke astern
        [InlineData(3, 0f, 0, false, 0.67f, 2)]      // Cat turns toward her oar: 0.6 astern, and a full turn to starboard
        [InlineData(0, 0f, 10, false, 0.85f, 1)]     // Cat's Time is 10 s old: ignored
        [InlineData(0, 0f, 0, true, 2.4625f, 2)]     // Dan drums at full cadence: the rowers' part +45 %, and 0.35 flat
        public void EvaluateSumsTheRowersAndPassengers(int cmd, float err, double age, bool drum, float boost, int synced)
        {
            Host h = World.Start();
            h.Play(new[] { "1 player Bob 1 0 2", "1 player Cat 1 0 -2", "1 player Dan 0 0 -3" });
            h.RunTo(9);   // the passengers' share ramps in at one a PassengerRampSeconds (2.5 s)
            Stroke(Compat.GetZdo(h.Players["Bob"]), 1f); Stroke(Compat.GetZdo(h.Players["Cat"]), 1f, cmd, err, age);
            if (drum) { ZDO d = Compat.GetZdo(h.Players["Dan"]); d.Set(Keys.Drumming, true); d.Set(Keys.Drum, 1f); d.Set(Keys.DrumTime, (long)(Compat.NetTime() * 1000)); }
            World.Set(Crew(h), "_stAt", -1f);
            CrewStatus st = Crew(h).Evaluate();
            Assert.Equal((boost, synced, cmd == 3 ? 1f : 0f), ((float)Math.Round(st.Boost, 4), st.Synced, st.YawUnit));
        }

        [Theory]
        [InlineData(0f, 0, 1f, 1, true)]    // a missed stroke veering to starboard: a crab slows and rolls the ship
        [InlineData(1f, 2, 0f, -1, false)]  // a good Left stroke turns to port
        [InlineData(1f, 3, 0f, 1, false)]   // a good Right stroke turns to starboard
        public void StrokesSteerAndACrabSlowsAndRolls(float q, int cmd, float turn, int yaw, bool crab)
        {
            Host h = World.Start();
            h.Play(new[] { "0.5 player Bob 1 0 2", "0.5 zdo Bob Rowing true" });
            h.RunTo(1);
            h.Ship.m_body.linearVelocity = h.Ship.transform.forward * 3f;
            ZDO z = Compat.GetZdo(h.Players["Bob"]);
            Stroke(z, q, cmd); z.Set(Keys.Turn, turn);
            h.RunTo(1.5);
            Assert.Equal(yaw, Math.Sign(Mathf.DeltaAngle(0f, h.Ship.transform.eulerAngles.y)));
            Assert.Equal(crab, Mathf.Abs(Mathf.DeltaAngle(0f, h.Ship.transform.eulerAngles.z)) > 0.5f);
            Assert.Equal(crab, h.Speed < 2.4f);
        }

        [Theory]
        [InlineData(false, true)]   // the owner is not aboard: the rower takes the ship over
        [InlineData(true, false)]   // Bob, who owns it, is aboard: it stays his
        public void ARowerClaimsTheShipOnlyWhenItsOwnerIsNotAboard(bool ownerAboard, bool claimed)
        {
            Host h = World.Start();
            h.Play(new[] { "0.5 player Bob -1 0 2" });
            ZDO ship = h.Ship.GetComponent<ZNetView>().GetZDO();
            long owner = ownerAboard ? Compat.GetZdo(h.Players["Bob"]).GetOwner() : 99;
            ship.SetOwner(owner);
            h.Play(new[] { "1 tap UpArrow" });
            h.RunTo(1.5);
            Assert.True(Crew(h).LocalRowing);
            Assert.Equal(claimed ? ZNet.GetUID() : owner, ship.GetOwner());
        }

        [Theory]
        [InlineData(4, 6.7f, 2)]     // up at the threshold
        [InlineData(4, 6.69f, 4)]
        [InlineData(4, 1.9f, 12)]    // down only 0.5 under the lower threshold
        [InlineData(4, 1.95f, 4)]
        [InlineData(12, 2.4f, 4)]
        [InlineData(2, 5.8f, 4)]     // 12 % under 6.7
        [InlineData(2, 6.0f, 2)]
        [InlineData(6, 9f, 6)]       // the top stays
        [InlineData(7, 0f, 12)]      // an unknown code counts as 4/4
        public void NextCodeMovesOneLevelWithAGap(int cur, float v, int next)
        {
            Assert.Equal(next, Beat.NextCode(cur, v, CrewShip.Th44, CrewShip.Th24, CrewShip.Th68));
        }

        [Fact]
        public void TheOwnerSchedulesAFasterMeterAtAStrokeStartAndAdoptsItThere()
        {
            Host h = World.Start();
            h.RunTo(0.5);
            h.Ship.m_body.linearVelocity = h.Ship.transform.forward * 8f;
            h.RunTo(0.6);
            ZDO z = h.Ship.GetComponent<ZNetView>().GetZDO();
            Assert.Equal((2, 2400L), (z.GetInt(Keys.NextMeter), z.GetLong(Keys.NextAt)));
            h.RunTo(1.5);
            CrewShip c = Crew(h);
            Assert.Equal((4, 2.4, 2, 4), (c.Code, c.PendingAt, c.CodeAt(2.4), c.CodeAt(2.39)));
            Assert.Contains("Faster: 2/4 from the next stroke", Stubs.Record.Texts);
            h.RunTo(2.5);
            Assert.Equal((2, 2.4, 0.5f, -1.0), (c.Code, c.Anchor, c.Drive, c.PendingAt));
            Assert.Equal(1.8, c.Period, 6);
            Assert.Contains("2/4:  a stroke every 1.8 s", Stubs.Record.Texts);
        }
    }
}
