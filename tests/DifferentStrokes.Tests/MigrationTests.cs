/*
 * Covers what the plug-in does at startup: config version migration, cleanup of older copies of
 * itself and of old backups, the key=value state file, registration of ships and players, and the
 * pet probe. Migration lives in the static constructor and runs once a process, so Migrate runs it
 * in a fresh collectible copy of the assembly and checks that the copy unloads. The World.Start
 * callback sets up files before the plug-in under test starts. FakeDll writes minimal assemblies
 * with a chosen file version for CleanOldFiles to compare.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using BepInEx;
using Example;
using UnityEngine;
using Xunit;

namespace DifferentStrokes.Tests
{
    // Jobs 2, 3 and 16: version migration, registration of ships and players, the pet probe.
    public class MigrationTests
    {
        static readonly Type P = typeof(DifferentStrokesPlugin);

        static void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }

        // A DifferentStrokes.dll whose file version is the one given.
        static void FakeDll(string path, string version)
        {
            // The assembly is empty apart from its AssemblyFileVersionAttribute, which is the only
            // thing the version check reads from it.
            var ab = new PersistedAssemblyBuilder(new AssemblyName("DifferentStrokes"), typeof(object).Assembly, new[] {
                new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { version }) });
            ab.DefineDynamicModule("DifferentStrokes");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            ab.Save(path);
        }

        // The static constructor migrates, once a process: a fresh copy of the plug-in runs it for this folder and is
        // unloaded again, so that no second copy of the plug-in's methods stays loaded beside the one under test.
        static void Migrate()
        {
            WeakReference copy = RunFreshCopy();
            // Collects up to 100 times, until the collectible load context is really gone.
            for (int i = 0; copy.IsAlive && i < 100; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); }
            Assert.False(copy.IsAlive);
        }
        /// <summary>
        /// Kept out of line so that no reference to the context or its assembly stays in Migrate's
        /// frame, which would keep the context alive.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static WeakReference RunFreshCopy()
        {
            // The load context is collectible, so Unload can free the copy once nothing refers to
            // it.
            var context = new AssemblyLoadContext(null, true);
            RuntimeHelpers.RunClassConstructor(context.LoadFromAssemblyPath(P.Assembly.Location).GetType(P.FullName).TypeHandle);
            context.Unload();
            return new WeakReference(context);
        }

        [Fact]
        public void OldVersionIsBackedUpResetAndItsTutorialAnswerCarried()
        {
            string plugins = null;
            Host h = World.Start(cfgDir =>
            {
                plugins = Paths.PluginPath;
                // Config before migration: an answered tutorial and a changed ChantVolume.
                Write(World.CfgFile, "[Tutorial]\nTutorialChoice = Accepted\n[Audio]\nChantVolume = 0.3\n");
                Write(Path.Combine(cfgDir, DifferentStrokesPlugin.Guid + ".version"), "4.15.0");
                Write(World.CfgFile + ".bak-4.14.0", "older");
                // A copy of the running assembly in a subfolder, with a manifest next to it.
                File.Copy(P.Assembly.Location, Path.Combine(Directory.CreateDirectory(Path.Combine(plugins, "Old")).FullName, "DifferentStrokes.dll"));
                Write(Path.Combine(plugins, "Old", "manifest.json"), "{}");
                Migrate();
            });
            string cfg = File.ReadAllText(World.CfgFile);
            Assert.Contains("TutorialChoice = Accepted", cfg);
            // Line endings are normalised first, so that "= 1\n" matches exactly 1 and not a value
            // such as 1.5.
            Assert.Contains("ChantVolume = 1\n", cfg.Replace("\r", ""));
            // The old settings survive only in the backup, which is named after the old version.
            Assert.Contains("ChantVolume = 0.3", File.ReadAllText(World.CfgFile + ".bak-4.15.0"));
            Assert.False(File.Exists(World.CfgFile + ".bak-4.14.0"));
            Assert.Equal("4.16.0", File.ReadAllText(Path.Combine(Paths.ConfigPath, DifferentStrokesPlugin.Guid + ".version")));
            Assert.False(Directory.Exists(Path.Combine(plugins, "Old")));
            Assert.True(h.Plugin.enabled);
        }

        [Fact]
        public void CleanOldFilesKeepsNewerCopiesAndTheNewBackup()
        {
            World.Start();
            string cfgDir = Paths.ConfigPath, root = Paths.PluginPath, cfg = World.CfgFile;
            Write(cfg + ".bak-4.15.0", "keep"); Write(cfg + ".bak-old", "drop");
            FakeDll(Path.Combine(root, "Newer", "DifferentStrokes.dll"), "9.0.0");
            FakeDll(Path.Combine(root, "Older", "DifferentStrokes.dll"), "4.0.0");
            Write(Path.Combine(root, "Older", "README.md"), ""); Write(Path.Combine(root, "Older", "other.txt"), "");
            // A DifferentStrokes.dll whose file version cannot be read counts as old, and its
            // whole folder goes.
            Write(Path.Combine(root, "Broken", "DifferentStrokes.dll"), "not a dll");
            FakeDll(Path.Combine(root, "DifferentStrokes.dll"), "1.0.0");
            Write(Path.Combine(root, "manifest.json"), "{}");
            // The arguments are the config folder, the config path, and the backup to keep.
            World.Call(P, "CleanOldFiles", cfgDir, cfg, cfg + ".bak-4.15.0");
            Assert.True(File.Exists(cfg + ".bak-4.15.0"));
            Assert.False(File.Exists(cfg + ".bak-old"));
            Assert.True(File.Exists(Path.Combine(root, "Newer", "DifferentStrokes.dll")));
            // An older copy goes with its companions; a folder that still holds other files stays.
            Assert.False(File.Exists(Path.Combine(root, "Older", "DifferentStrokes.dll")));
            Assert.False(File.Exists(Path.Combine(root, "Older", "README.md")));
            Assert.True(File.Exists(Path.Combine(root, "Older", "other.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "Broken")));
            // A loose copy in the plug-in root goes alone.
            Assert.False(File.Exists(Path.Combine(root, "DifferentStrokes.dll")));
            Assert.True(File.Exists(Path.Combine(root, "manifest.json")));
        }

        [Fact]
        public void StateFileSplitsAtTheFirstEqualsAndSkipsBadLines()
        {
            World.Start();
            // "a=1=2" splits at its first equals but is later replaced by "a=3". "noequals" and
            // "=empty" are skipped, and " b = x " is trimmed to b → x.
            Write(Path.Combine(Paths.ConfigPath, "veldetec.differentstrokes.state"), "a=1=2\nnoequals\n=empty\n b = x \na=3");
            var d = (Dictionary<string, string>)World.Call(P, "ReadState");
            Assert.Equal(new Dictionary<string, string> { ["a"] = "3", ["b"] = "x" }, d);
            // A value that contains an equals sign must come back unchanged.
            d["c"] = "y=z";
            World.Call(P, "WriteState", d);
            Assert.Equal("y=z", ((Dictionary<string, string>)World.Call(P, "ReadState"))["c"]);
        }

        [Fact]
        public void CarriedAnswerNeverOverridesAGivenOne()
        {
            World.Start(cfgDir =>
            {
                Write(World.CfgFile, "[Tutorial]\nTutorialChoice = Declined\n");
                // After use, the TutorialCarry and IntroHidden entries are dropped from the state
                // file, and Other is kept.
                Write(Path.Combine(cfgDir, "veldetec.differentstrokes.state"), "TutorialCarry=Accepted\nIntroHidden=1\nOther=2");
            });
            Assert.Equal(TutorialAnswer.Declined, Cfg.TutorialChoice.Value);
            var d = (Dictionary<string, string>)World.Call(P, "ReadState");
            Assert.Equal(new Dictionary<string, string> { ["Other"] = "2" }, d);
        }

        [Fact]
        public void ScanRegistersEachShipAndPlayerOnceAndSkipsExcludedShips()
        {
            // Entries in the excluded list are trimmed of spaces.
            Host h = World.Start(cfgDir => Write(World.CfgFile, "[Advanced]\nExcludedShips = Raft, Karve \n"));
            Ship other = Ship.Spawn("Longship(Clone)", new Vector3(30f, 30f, 0f), new Vector3(4f, 1f, 16f));
            h.Do("player Mate 0 0 2");
            // Running to 5 s lets the scan pass over everything several times. Each Single check
            // below then proves that a repeat pass adds nothing.
            h.RunTo(5);
            Assert.Null(h.Ship.GetComponent<CrewShip>());
            Assert.Single(other.GetComponents<CrewShip>());
            Assert.Single(other.GetComponents<ShipAudio>());
            foreach (Player p in Player.GetAllPlayers())
            {
                Assert.Single(p.GetComponents<CrewRig>());
                Assert.Single(p.GetComponents<CrewOarView>());
            }
        }

        [Fact]
        public void UnpinnedPetIsWatchedWhereItStands()
        {
            // 5.5 m from the player, but 6.5 m from the spot 1.2 m behind the player.
            Host h = World.Start(cfgDir => Write(World.CfgFile, "[Debug]\nPetTestMode = true\n"));
            // Shift+F7 starts the probe on the tamed wolf.
            h.Play(new[] { "0.5 tame Wolf -1.4 0 4.9", "1 press LeftShift", "1.1 tap F7", "1.2 release LeftShift" });
            h.RunTo(3);
            PetProbeHold hold = UnityEngine.Object.FindObjectOfType<PetProbeHold>();
            Assert.NotNull(hold);
            Assert.Contains("Pet test: holding Wolf (not pinned). F7 releases it.", Stubs.Record.Messages);
            h.Do("tap F7");
            // A destroyed Unity object compares equal to null through its overloaded ==, which is
            // why this is checked with == and not Assert.Null.
            Assert.True(hold == null);
        }
    }
}
