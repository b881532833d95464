/*
 * xUnit tests drive a stubbed game host through scripted frames to check the tutorial pop-up. They
 * cover the invite on first sitting and the answer saved to the config file, page turning, each
 * way the pop-up closes, look and cursor handling, and the input guards with their fault fallback.
 * Private plugin state is read and written by reflection through World. The guard-fault flags are
 * static, so every test clears them before and after it runs.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using Stubs;
using UnityEngine;
using Xunit;
using P = DifferentStrokes.DifferentStrokesPlugin;
using Record = Stubs.Record;

namespace DifferentStrokes.Tests
{
    // A guard fault's statics outlive a world: each test starts and ends with them cleared.
    public class TutorialTests : IDisposable
    {
        public TutorialTests() { Clear(); }
        public void Dispose() { Clear(); }
        static void Clear()
        {
            // Both flags are reset together, and only after a fault has set _guardsDead, so a
            // clean run leaves plugin state untouched.
            if (World.Get<bool>(typeof(P), "_guardsDead")) { World.Set(typeof(P), "_guardsDead", false); World.Set(typeof(P), "_patched", false); }
        }

        /// <summary>
        /// Holding LeftShift while tapping Slash forms the question-mark chord that toggles the
        /// pop-up, and the trailing frame lets the plugin see it.
        /// </summary>
        static void Question() { Driver.Press(KeyCode.LeftShift); Driver.Tap(KeyCode.Slash); Driver.Release(KeyCode.LeftShift); Driver.Frame(); }
        /// <summary>
        /// Calls the private TakeInput by reflection, so the same helper checks both Player and
        /// PlayerController.
        /// </summary>
        static bool TakeInput(Component c) { return (bool)World.Call(c, "TakeInput"); }
        /// <summary>
        /// Reads the saved file from disk, so the test checks what was persisted rather than
        /// memory; First throws if no TutorialChoice line exists.
        /// </summary>
        static string Choice() { return File.ReadAllLines(World.CfgFile).First(l => l.StartsWith("TutorialChoice")); }
        // Clicks the pop-up at a point in its own layout units.
        static void Click(Host h, float x, float y)
        {
            // A frame runs first so _io and _is hold the current layout before the point is
            // mapped.
            Driver.Frame();
            // Layout point to screen: with _io (100, 50) and _is 1.5, the point (380, 203) lands
            // at (670, 354.5).
            Vector2 at = World.Get<Vector2>(h.Plugin, "_io") + new Vector2(x, y) * World.Get<float>(h.Plugin, "_is");
            // Press and release happen in separate frames, so the plugin sees a full click.
            Driver.Mouse(at, true); Driver.Frame(); Driver.Mouse(at, false); Driver.Frame();
        }

        [Fact]
        public void FirstSitInvitesAndOneSavesAcceptedAndOpensTheTutorial()
        {
            Host h = World.Start();
            h.Play(new[] { "1 sit on", "1.2 show" });
            Assert.Contains("Take the Different Strokes tutorial?", Record.Texts);
            h.Play(new[] { "1.5 tap Alpha1", "1.7 show" });
            Assert.Equal("TutorialChoice = Accepted", Choice());
            Assert.True(P.IntroOpen);
            Assert.Contains("The minigame IS the path of your oar", Record.Texts);
        }

        [Theory]
        [InlineData("no", "Declined", false)]
        [InlineData("Keypad2", "Declined", false)]
        [InlineData("Escape", "NotAsked", true)]
        public void InviteAnswerIsSavedAndOnlyAnUnansweredOneAsksAgain(string answer, string saved, bool asksAgain)
        {
            Host h = World.Start();
            h.Play(new[] { "1 sit on" });
            // The "no" case clicks a pop-up point, while the other cases answer from the keyboard.
            if (answer == "no") Click(h, 380, 203);
            else h.Do("tap " + answer);
            Assert.False(P.IntroOpen);
            Assert.False(Menu.IsVisible());
            Assert.Equal("TutorialChoice = " + saved, Choice());
            h.Play(new[] { "2 sit off", "2.5 sit on", "2.6 show" });
            // Only Escape leaves the choice at NotAsked, so it alone brings the invite back on the
            // next sit.
            Assert.Equal(asksAgain, P.IntroOpen && P.InviteMode);
        }

        [Theory]
        [InlineData("RightArrow D RightArrow", 3, "Be the drummer, speed up the crew")]
        [InlineData("D D D D D D", 4, "Your speed changes the beat")]
        [InlineData("RightArrow A LeftArrow", 0, "The minigame IS the path of your oar")]
        public void PagesTurnWithArrowsOrADWithinFiveAndStartNoRowing(string keys, int page, string title)
        {
            Host h = World.Start();
            h.RunTo(1);
            Question();
            // Pages clamp to 0..4. Six D taps stop at 4, and RightArrow, A, LeftArrow goes 1, 0, 0
            // because it cannot drop below zero.
            foreach (string k in keys.Split(' ')) { h.Do("tap " + k); Driver.Frame(); }
            Driver.Frame();
            Assert.Equal(page, World.Get<int>(h.Plugin, "_introPage"));
            Assert.Contains(title, Record.Texts);
            // The tab label is the one-based page number, two spaces, then the section name.
            Assert.Contains((page + 1) + "  " + new[] { "ROWING", "STEERING", "DEBUFFS", "DRUMMING", "SIGNATURES" }[page], Record.Texts);
            Assert.False(P.RowingNow);
        }

        [Theory]
        [InlineData("esc")]
        [InlineData("question")]
        [InlineData("ok")]
        [InlineData("death")]
        [InlineData("leave")]
        public void PopupCloses(string how)
        {
            Host h = World.Start();
            h.RunTo(1);
            Question();
            Assert.True(P.IntroOpen);
            switch (how)
            {
                case "esc": h.Do("tap Escape"); break;
                case "question": Question(); break;
                case "ok": Click(h, 1019, 713); break;
                // Zero health stands for death, and the next case moves the player 30 units along
                // the deck to leave.
                case "death": h.Me.m_health = 0f; break;
                case "leave": h.Me.transform.position = h.Deck(30f, 0f, 0f); break;
            }
            Driver.Frame();
            Assert.False(P.IntroOpen);
            Assert.False(Menu.IsVisible());
        }

        [Fact]
        public void LookIsHeldAndCursorFreedWhileOpen()
        {
            Host h = World.Start();
            h.RunTo(1);
            h.Me.m_lookYaw = Quaternion.Euler(0f, 40f, 0f); h.Me.m_lookPitch = 10f;
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            Question();
            // The look changes are made while the pop-up is open, and the assertions expect the
            // values set before opening to be restored.
            h.Me.m_lookYaw = Quaternion.Euler(0f, 90f, 0f); h.Me.m_lookPitch = -30f;
            Driver.Frame();
            Assert.Equal(40f, h.Me.m_lookYaw.eulerAngles.y, 3);
            Assert.Equal(10f, h.Me.m_lookPitch);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
        }

        [Fact]
        public void GuardsBlockGameInputUntilAQuarterSecondAfterClosingAndSkipMenuShow()
        {
            Host h = World.Start();
            h.RunTo(1);
            PlayerController pc = h.Me.GetComponent<PlayerController>();
            Assert.True(TakeInput(h.Me));
            Question();
            Assert.False(TakeInput(h.Me));
            Assert.False(TakeInput(pc));
            h.Do("menu on");
            Assert.False(Menu.IsVisible());
            h.Do("tap Escape");
            float closed = Time.time;
            // At 0.15 s after closing, input is still blocked; at 0.3 s it is past the quarter
            // second.
            h.RunTo(closed + 0.15);
            Assert.False(TakeInput(h.Me));
            h.RunTo(closed + 0.3);
            Assert.True(TakeInput(h.Me));
            Assert.True(TakeInput(pc));
        }

        [Fact]
        public void AFaultInAGuardRemovesTheGuardsAndClosesThePopup()
        {
            Host h = World.Start();
            h.RunTo(1);
            Question();
            // Simulates a guard throwing, which closes the pop-up and unpatches the guards.
            P.DisableGuards(new Exception("boom"));
            Assert.False(P.IntroOpen);
            // GetPatchInfo can return null once nothing is patched, so an empty owner list stands
            // in.
            Assert.DoesNotContain("veldetec.differentstrokes.intro", Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "TakeInput"))?.Owners.ToArray() ?? new string[0]);
            // Reopened without guards: the game's input stays on and its menu, once open, closes the pop-up.
            Question();
            Assert.True(P.IntroOpen);
            Assert.True(TakeInput(h.Me));
            h.Do("menu on");
            Driver.Frame();
            Assert.False(P.IntroOpen);
        }
    }
}
