/*
 * Checks the plug-in's on-screen helpers and camera effects by reading what it produced:
 * Record.Texts for labels, Record.Draws as rect-to-colour fills, Record.Messages for notices, and
 * the config file on disk for saved toggles. Shown matches a label by its start, and Fills finds
 * drawn rects by an exact colour within 1e-3 per channel, so an element is identified by its
 * colour alone. Scripted h.Play events stand in for the player's input. The camera tests read the
 * plug-in's _savedPos, _shiftNow and _driveFov fields to check that each shift is applied once and
 * undone exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;
using Record = Stubs.Record;

namespace DifferentStrokes.Tests
{
    public class HudTests
    {
        static bool Shown(string start) { return Record.Texts.Any(t => t.StartsWith(start)); }
        static bool Rgb(Color c, float r, float g, float b) { return Mathf.Abs(c.r - r) < 1e-3f && Mathf.Abs(c.g - g) < 1e-3f && Mathf.Abs(c.b - b) < 1e-3f; }
        static IEnumerable<Rect> Fills(float r, float g, float b) { return Record.Draws.Where(d => Rgb(d.Value, r, g, b)).Select(d => d.Key); }

        [Fact]
        public void AboardTheCardGraphAndHintShowAndRowingBringsTheCoachLineAndTheDriveWidensTheView()
        {
            Host h = World.Start();
            Cfg.TutorialChoice.Value = TutorialAnswer.Accepted;
            h.RunTo(1);
            Assert.True(Shown("Press an arrow key to sit and row") && Shown("speed") && Shown("acceleration"));
            Assert.Contains("0.0 m/s", Record.Texts);
            Assert.Contains("Crew 1   Rowing 0", Record.Texts);
            float fov = Camera.main.fieldOfView;
            h.Play(new[] { "1.5 tap UpArrow", "2.4 press UpArrow" });   // the 4/4 clock catches at 2.4k
            h.RunTo(2.9);
            Assert.True(Shown("HOLD an arrow key as the ember reaches the CATCH"));
            Assert.False(Shown("Press an arrow key to sit and row"));
            // Holding the arrow through the drive widens the field of view by more than a degree.
            // After the release it returns to the starting value exactly.
            Assert.True(Camera.main.fieldOfView > fov + 1f);
            h.Play(new[] { "3.6 release UpArrow" });
            h.RunTo(4.4);
            Assert.Contains("Crew 1   Rowing 1", Record.Texts);
            Assert.Equal(fov, Camera.main.fieldOfView, 3);
        }

        [Theory]
        [InlineData("J", "ShowGraph = false")]
        [InlineData("Backslash", "MinimalUi = true")]
        [InlineData("K", null)]
        public void ToggleKeysWorkAboardAndAreIgnoredWhileInputIsBlocked(string key, string saved)
        {
            Host h = World.Start();
            Cfg.TutorialChoice.Value = TutorialAnswer.Declined;
            // J and Backslash are checked by the line they save in the config file. K saves
            // nothing, so its state is read from _keysPinned.
            Func<bool> on = () => saved != null ? File.ReadAllText(World.CfgFile).Contains(saved) : World.Get<bool>(h.Plugin, "_keysPinned");
            // The tap at 0.6 s falls while the menu is open and must change nothing. The same key
            // pressed at 0.8 s, after the menu closes, must take effect.
            h.Play(new[] { "0.4 sit on", "0.5 menu on", "0.6 tap " + key, "0.7 menu off" });
            Assert.False(on());
            h.Play(new[] { "0.8 tap " + key });
            h.RunTo(0.9);
            Assert.True(on());
            if (key == "K") Assert.True(Shown("Unpin these hints"));
            if (key == "Backslash") Assert.Contains("Minimal UI (Backslash to bring the helpers back)", Record.Messages);
        }

        [Fact]
        public void HintGoesAfter8sKeyListComesAfter10sSeatedIdleAndMinimalUiOrRowingHidesTheHelpers()
        {
            Host h = World.Start();
            Cfg.TutorialChoice.Value = TutorialAnswer.Declined;
            h.Play(new[] { "0.5 sit on" });
            h.RunTo(7.9);
            Assert.True(Shown("Press an arrow key to sit and row"));
            // By 10.3 s the 8 s hint is gone. Seated since 0.5 s, the player reaches 10 s of idle
            // time only at 10.5 s, so the key list is not up yet either.
            h.RunTo(10.3);
            Assert.False(Shown("Press an arrow key to sit and row") || Shown("Pin these hints"));
            h.RunTo(11.2);
            Assert.True(Shown("Pin these hints") && Shown("speed") && Shown("Crew 1"));
            h.Play(new[] { "11.3 tap Backslash" });
            h.RunTo(11.4);
            Assert.False(Shown("Pin these hints") || Shown("speed") || Shown("Crew 1"));
            // Switching minimal UI back off and starting to row shows the crew line but not the
            // key list.
            h.Play(new[] { "11.5 tap Backslash", "11.6 tap UpArrow" });
            h.RunTo(11.7);
            Assert.True(Shown("Crew 1"));
            Assert.False(Shown("Pin these hints"));
        }

        [Fact]
        public void GraphBeatBandsSitOnTheShipsAnchorAndOnlyTheZeroLineIsThick()
        {
            Host h = World.Start();
            h.RunTo(1);
            CrewShip cs = h.Ship.GetComponent<CrewShip>();
            cs.Anchor = 0.7;
            h.RunTo(1.2);
            double now = Compat.NetTime(), per = cs.Period;
            // The dark fill identifies the two graph cards.
            Rect[] cards = Fills(0.12f, 0.09f, 0.06f).ToArray();
            Assert.Equal(2, cards.Length);
            Rect r = cards[0];
            // A card spans 12 s of history across its width, so a band 0.28 of a period wide
            // measures 0.28 × period / 12 × width pixels.
            float cw = 0.28f * (float)per / 12f * r.width;
            List<Rect> bands = Fills(0.95f, 0.45f, 0.45f).Where(b => b.xMin > r.xMin && b.xMax < r.xMax && Mathf.Abs(b.width - cw) < 0.01f).ToList();
            Assert.True(bands.Count >= 4);
            foreach (Rect b in bands)
            {
                // Maps the band's centre to a time in the window from now − 12 s to now, then
                // counts periods since the anchor. The count must be whole: with anchor 0.7, a
                // band at 0.7 + 3 × period gives k = 3.
                double t = now - 12 + (b.center.x - r.x) / r.width * 12, k = (t - cs.Anchor) / per;
                Assert.Equal(Math.Round(k), k, 2);
            }
            foreach (Rect c in cards)
            {
                Func<Rect, bool> inside = l => l.yMin > c.yMin && l.yMax < c.yMax && l.xMin >= c.xMin && l.xMax <= c.xMax;
                // Every white grid line inside a card shares a single height, and the one warm
                // line, the zero line, is taller than they are.
                float[] grid = Fills(1f, 1f, 1f).Where(inside).Select(l => l.height).Distinct().ToArray();
                Assert.Single(grid);
                Assert.True(Fills(1f, 0.97f, 0.85f).Where(inside).Single().height > grid[0]);
            }
        }

        [Fact]
        public void ASurgeDrawsWindLinesAndShiftsTheCameraBack()
        {
            Host h = World.Start();
            h.RunTo(1);
            for (int i = 0; i < 30; i++)
            {
                // Thirty frames of +0.15 along the ship's forward add 4.5 m/s, which counts as a
                // surge.
                h.Ship.m_body.linearVelocity += h.Ship.transform.forward * 0.15f;
                Stubs.Driver.Frame();
            }
            Assert.True(Fills(0.92f, 0.98f, 1f).Count() > 10);
            Assert.True(World.Get<bool>(h.Plugin, "_camApplied"));
            // The camera ends up behind its saved position along the ship's forward.
            Assert.True(Vector3.Dot(Camera.main.transform.position - World.Get<Vector3>(h.Plugin, "_savedPos"), h.Ship.transform.forward) < -0.05f);
        }

        [Fact]
        public void ApplyCamIsUndoneExactlyKeepsOtherMovesAndIsRestoredOnDestroy()
        {
            Host h = World.Start();
            h.RunTo(0.5);
            Camera cam = Camera.main;
            Vector3 pos = cam.transform.position;
            float fov = cam.fieldOfView;
            Action apply = () => { World.Set(h.Plugin, "_shiftNow", new Vector3(0f, 0f, -0.3f)); World.Set(h.Plugin, "_driveFov", 5f); World.Call(h.Plugin, "ApplyCam"); };
            Action undo = () => { World.Set(h.Plugin, "_shiftNow", Vector3.zero); World.Set(h.Plugin, "_driveFov", 0f); World.Call(h.Plugin, "ApplyCam"); };
            apply();
            // Applying twice gives the same result as applying once: the shift and the FOV are
            // set, not added up.
            apply();
            Assert.Equal(fov + 5f, cam.fieldOfView);
            Assert.Equal(pos + new Vector3(0f, 0f, -0.3f), cam.transform.position);
            undo();
            Assert.Equal(fov, cam.fieldOfView);
            Assert.Equal(pos, cam.transform.position);
            apply();
            // Here something other than ApplyCam moves the camera. Undo removes only ApplyCam's
            // own shift, so this move survives.
            cam.transform.position = pos + Vector3.up;
            undo();
            Assert.Equal(pos + Vector3.up, cam.transform.position);
            Assert.Equal(fov, cam.fieldOfView);
            apply();
            // Destroying the plug-in's object restores the field of view, with no undo call made.
            UnityEngine.Object.Destroy(h.Plugin.gameObject);
            Assert.Equal(fov, cam.fieldOfView);
        }

        [Fact]
        public void NameTagsFollowTheirCharacterAfterTheShift()
        {
            Host h = World.Start();
            h.Play(new[] { "0.2 player Ann -1 0 3" });
            h.RunTo(0.5);
            Player ann = h.Players["Ann"];
            World.Set(h.Plugin, "_shiftNow", new Vector3(1f, 0.3f, 0f));
            Stubs.Driver.Frame();
            Camera cam = Camera.main;
            Assert.True((cam.transform.position - World.Get<Vector3>(h.Plugin, "_savedPos")).magnitude > 0.5f);
            // The name tag is found by its object name and must sit within half a pixel of the
            // projected point 0.3 m above the head, taken after the shift.
            Vector3 tag = Stubs.Driver.Live.OfType<GameObject>().Single(o => o.name == "EnemyHud " + ann.GetHoverName()).transform.position;
            Vector3 want = cam.WorldToScreenPoint(ann.GetHeadPoint() + Vector3.up * 0.3f);
            Assert.True(Mathf.Abs(tag.x - want.x) < 0.5f && Mathf.Abs(tag.y - want.y) < 0.5f, tag + " vs " + want);
        }
    }
}
