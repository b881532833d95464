// Test helpers: a fresh world with the plug-in loaded from a new BepInEx folder, and access to the plug-in's private parts.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using DifferentStrokes;
using Example;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DifferentStrokes.Tests
{
    public static class World
    {
        // Resets the stand-ins, points the loader at a new folder (prepare may fill it first) and starts the host.
        public static Host Start(Action<string> prepare = null)
        {
            Driver.Reset();
            // The pop-up's statics outlive a world whose clock restarts at 0.
            DifferentStrokesPlugin.IntroOpen = DifferentStrokesPlugin.InviteMode = false;
            DifferentStrokesPlugin.IntroClosedAt = -99f; DifferentStrokesPlugin.IntroEscFrame = -99;
            // So does Mix's cached mixer group.
            Set(typeof(Mix), "_group", null); Set(typeof(Mix), "_next", 0f);
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "ds-tests", Guid.NewGuid().ToString("N"));
            prepare?.Invoke(Paths.ConfigPath);
            return Host.Start(typeof(DifferentStrokesPlugin));
        }

        // A fresh world once the synth's worker has rendered the built-in clips and they are made.
        public static Host StartRendered()
        {
            Host h = Start();
            Synth.Build();
            Assert.True(SpinWait.SpinUntil(() => Get<bool>(typeof(Synth), "_ready"), 60000));
            Synth.Pump();
            return h;
        }

        public static string CfgFile => Path.Combine(Paths.ConfigPath, DifferentStrokesPlugin.Guid + ".cfg");

        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static T Get<T>(object o, string field) { return (T)Field(o, field).GetValue(o is Type ? null : o); }
        public static void Set(object o, string field, object v) { Field(o, field).SetValue(o is Type ? null : o, v); }
        public static object Call(object o, string method, params object[] args)
        {
            Type t = o as Type ?? o.GetType();
            return t.GetMethod(method, Any).Invoke(o is Type ? null : o, args);
        }
        static FieldInfo Field(object o, string name) { return (o as Type ?? o.GetType()).GetField(name, Any); }
    }
}
