/*
 * Loads the plug-in through the loader and checks that it is enabled, is the static instance,
 * writes its default settings to the config file, and shows the rowing hint by 1 s.
 */
using System.IO;
using Example;
using Xunit;

namespace DifferentStrokes.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginLoadsThroughTheLoaderAndWritesItsDefaults()
        {
            Host h = World.Start();
            Assert.True(h.Plugin.enabled);
            Assert.Same(h.Plugin, DifferentStrokesPlugin.Inst);
            string cfg = File.ReadAllText(World.CfgFile);
            Assert.Contains("TutorialChoice = NotAsked", cfg);
            Assert.Contains("ShowOars = true", cfg);
            Assert.Contains("MinimalUi = false", cfg);
            h.RunTo(1);
            Assert.Contains(Stubs.Record.Texts, t => t.StartsWith("Press an arrow key to sit and row"));
        }
    }
}
