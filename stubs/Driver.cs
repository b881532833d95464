// Stand-in bookkeeping, no engine class: runs the frames (time, fixed steps, rigidbodies, life cycle, OnGUI events) and holds the keyboard and mouse state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stubs
{
    public static class Driver
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
        public static Vector2 MousePos;
        public static bool MouseHeld, MouseDown, MouseUp, MouseMoved;
        // Exceptions thrown by life-cycle messages (logged and swallowed, as the engine does).
        public static readonly List<Exception> Errors = new List<Exception>();
        /// <summary>
        /// Every frame advances time by exactly this, unlike Unity, where deltaTime follows the
        /// real time between frames.
        /// </summary>
        public static float FrameTime = 1f / 60f;

        internal static void Error(Exception e, object o, string method)
        {
            Errors.Add(e); System.Console.Error.WriteLine($"Exception in {o.GetType().Name}.{method}: {e}");
        }

        public static IEnumerable<Object> Live => Object.AllLive(typeof(Object), true);

        public static void Press(KeyCode k) { if (Held.Add(k)) Down.Add(k); }
        public static void Release(KeyCode k) { if (Held.Remove(k)) Up.Add(k); }
        public static void Tap(KeyCode k) { Press(k); Frame(); Release(k); }
        public static void Mouse(Vector2 guiPos, bool? down = null)
        {
            if (guiPos != MousePos) MouseMoved = true;
            MousePos = guiPos;
            if (down == true && !MouseHeld) { MouseHeld = true; MouseDown = true; }
            else if (down == false && MouseHeld) { MouseHeld = false; MouseUp = true; }
        }

        static void Each(string msg)
        {
            foreach (var b in Life.Sorted()) if (b._onEnabled && b._started && !b._destroyed) Life.Call(b, msg);
        }
        static void RunStarts()
        {
            foreach (var b in Life.Sorted()) if (!b._started && b._onEnabled && !b._destroyed) { b._started = true; Life.Call(b, "Start"); }
        }
        // One frame: fixed steps at 1/fixedDeltaTime as due (FixedUpdate, then every Rigidbody), Update, the Animators, LateUpdate, then OnGUI once per GUI event.
        public static void Frame()
        {
            Time._frame++; Time._dt = FrameTime;
            Time._time += FrameTime;
            RunStarts();
            // There is no cap on steps per frame, unlike Unity's Time.maximumDeltaTime; with the
            // default 1/60 frame and 0.02 fixed step, a frame runs no step or one, about five
            // steps every six frames.
            while (Time._fixedTime + Time.fixedDeltaTime <= Time._time + 1e-9)
            {
                Time._fixedTime += Time.fixedDeltaTime; Time._inFixed = true;
                try
                {
                    Each("FixedUpdate");
                    foreach (Rigidbody rb in Object.AllLive(typeof(Rigidbody), false)) rb.Step(Time.fixedDeltaTime);
                }
                finally { Time._inFixed = false; }
                RunStarts();
            }
            Each("Update");
            RunStarts();
            // The engine's animation pass: every enabled Animator writes its bones before LateUpdate.
            foreach (Animator a in Object.AllLive(typeof(Animator), false)) if (a.enabled) a.Update(Time.deltaTime);
            Each("LateUpdate");
            RunStarts();
            // Only these event types reach OnGUI, with no Layout pass, unlike Unity, which calls
            // OnGUI with a Layout event ahead of each other event.
            var events = new List<EventType>();
            if (MouseDown) events.Add(EventType.MouseDown);
            if (MouseMoved && MouseHeld && !MouseDown) events.Add(EventType.MouseDrag);
            if (MouseUp) events.Add(EventType.MouseUp);
            events.Add(EventType.Repaint);
            foreach (var t in events)
            {
                if (t == EventType.Repaint) { Record.Texts.Clear(); Record.Draws.Clear(); }
                SetEvent(t);
                // The engine gives every OnGUI a fresh GUI state.
                foreach (var b in Life.Sorted())
                    if (b._onEnabled && b._started && !b._destroyed && Life.Has(b, "OnGUI"))
                    {
                        GUI.matrix = Matrix4x4.identity; GUI.color = GUI.backgroundColor = GUI.contentColor = Color.white; GUI.enabled = true; GUI.depth = 0;
                        Life.Call(b, "OnGUI");
                    }
            }
            Event.current = null;
            Down.Clear(); Up.Clear(); MouseDown = MouseUp = MouseMoved = false;
        }
        static void SetEvent(EventType t) { Event.current = new Event { type = t, mousePosition = MousePos, button = 0 }; }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }
        public static void Run(float seconds) { double end = Time._time + seconds - 1e-6; while (Time._time < end) Frame(); }

        // Destroys every live object and resets time, input and the records.
        public static void Reset()
        {
            foreach (var g in Object._gameObjects.Where(g => g.transform.parent == null).ToList()) Object.DestroyImmediate(g);
            Object._gameObjects.Clear(); Object._assets.Clear(); Life.Behaviours.Clear();
            Errors.Clear();
            Time._time = Time._fixedTime = 0; Time._frame = 0; Time._inFixed = false; Time.fixedDeltaTime = 0.02f;
            Held.Clear(); Down.Clear(); Up.Clear(); MousePos = Vector2.zero; MouseHeld = MouseDown = MouseUp = MouseMoved = false;
            Record.Texts.Clear(); Record.Draws.Clear(); Record.Messages.Clear(); Record.Sounds.Clear(); Record.Particles.Clear();
            PlayerPrefs.DeleteAll(); UnityEngine.Random.InitState(12345);
        }
    }
}
