/*
 * Wraps game and Unity members that are reached by reflection, and reads BepInEx keyboard
 * shortcuts. Every handle is bound once in a static initializer, and a failed lookup leaves it
 * null. Each public helper checks its handle, catches exceptions from the reflective call, and
 * returns a neutral default such as null, false, zero, sea level, or true for item existence.
 * SelfCheck reports which handles were bound. NetTime keeps a per-frame clock offset, and
 * ItemExists caches item names per ObjectDB instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DifferentStrokes
{
    internal static class KeyIn
    {
        public static bool Down(BepInEx.Configuration.KeyboardShortcut k)
        {
            // Fires only on the frame the main key goes down while every listed modifier is held.
            // A shortcut whose main key is None never fires.
            return k.MainKey != KeyCode.None && Input.GetKeyDown(k.MainKey) && Mods(k);
        }
        public static bool Held(BepInEx.Configuration.KeyboardShortcut k)
        {
            return k.MainKey != KeyCode.None && Input.GetKey(k.MainKey) && Mods(k);
        }
        private static bool Mods(BepInEx.Configuration.KeyboardShortcut k)
        {
            // An empty modifier list passes. Held keys that are not in the list are not checked,
            // so a plain K shortcut also fires while Ctrl is held.
            foreach (KeyCode m in k.Modifiers) if (!Input.GetKey(m)) return false;
            return true;
        }
    }

    // Compat routes through MethodInfo/FieldInfo handles captured ONCE. If a member was renamed/removed in a game
    // update, the bound handle is null and that feature falls back or no-ops gracefully.
    internal static class Compat
    {
        private static readonly FieldInfo FloatColliderF = SafeField(typeof(Ship), "m_floatCollider");
        private static readonly FieldInfo SpeedF = SafeField(typeof(Ship), "m_speed");
        private static readonly FieldInfo ShipsF = SafeField(typeof(Ship), "s_currentShips");
        /// <summary>
        /// StartEmote is resolved by its (string, bool) signature. The other methods are looked up
        /// by name alone, through SafeMethod with null args.
        /// </summary>
        private static readonly MethodInfo StartEmoteM = SafeMethod(typeof(Player), "StartEmote", new Type[] { typeof(string), typeof(bool) });
        private static readonly MethodInfo StopEmoteM = SafeMethod(typeof(Player), "StopEmote", null);
        private static readonly MethodInfo InEmoteM = SafeMethod(typeof(Player), "InEmote", null);
        private static readonly MethodInfo IsSittingM = SafeMethod(typeof(Player), "IsSitting", null);
        private static readonly MethodInfo StandingOnM = SafeMethod(typeof(Character), "GetStandingOnShip", null);
        /// <summary>
        /// Velocity reads linearVelocity when it exists and uses velocity only when linearVelocity
        /// is absent.
        /// </summary>
        private static readonly PropertyInfo LinVelP = SafeProp(typeof(Rigidbody), "linearVelocity"); // Unity 6 public Rigidbody API
        private static readonly PropertyInfo VelP = SafeProp(typeof(Rigidbody), "velocity");           // Unity 2022 fallback
        private static readonly MethodInfo ControlledShipM = SafeMethod(typeof(Player), "GetControlledShip", null);
        // First public static float method on Floating taking a Vector3 first (`GetLiquidLevel` or `GetWaterLevel`); resolved by scan.
        private static readonly MethodInfo WaterM = FindWater();
        /// <summary>
        /// The hidden-HUD state may be exposed as a method or as a field. HudHidden tries the
        /// method first.
        /// </summary>
        private static readonly MethodInfo HudHiddenM = SafeMethod(typeof(Hud), "IsUserHidden", null);
        private static readonly FieldInfo HudHiddenF = SafeField(typeof(Hud), "m_userHidden");

        public static List<Ship> CurrentShips()
        {
            // Returns null if the field is unbound, holds something other than a List<Ship>, or
            // the read throws, so callers must null-check.
            try { if (ShipsF != null) return ShipsF.GetValue(null) as List<Ship>; } catch (Exception) { }
            return null;
        }

        public static Ship StandingOn(Character p)
        {
            try { if (StandingOnM != null && p != null) return StandingOnM.Invoke(p, null) as Ship; } catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Checks run in a fixed order. Being attached counts as seated first. Then IsSitting
        /// decides if it is bound. Only when IsSitting is missing does any active emote count, so a
        /// waving player would read as seated.
        /// </summary>
        public static bool IsSeated(Player p)
        {
            if (p == null) return false;
            try
            {
                if (p.IsAttached()) return true;
                if (IsSittingM != null) return (bool)IsSittingM.Invoke(p, null);
                if (InEmoteM != null) return (bool)InEmoteM.Invoke(p, null);
            }
            catch (Exception) { }
            return false;
        }

        private static FieldInfo SafeField(Type t, string name)
        {
            try { return AccessTools.Field(t, name); } catch (Exception) { return null; }
        }
        private static MethodInfo SafeMethod(Type t, string name, Type[] args)
        {
            try { return args == null ? AccessTools.Method(t, name) : AccessTools.Method(t, name, args); }
            catch (Exception) { return null; }
        }
        // Direct Player.StartEmote("sit", false).
        public static bool StartSitEmote(Player p)
        {
            // Returns true whenever Invoke does not throw, which does not confirm that the emote
            // actually began. An exception is logged as a warning and reported as false.
            try { if (StartEmoteM == null) return false; StartEmoteM.Invoke(p, new object[] { "sit", false }); return true; }
            catch (Exception e) { DifferentStrokesPlugin.Log.LogWarning("DifferentStrokes: sit emote failed: " + e.Message); return false; }
        }

        private static PropertyInfo SafeProp(Type t, string name)
        {
            try { return t.GetProperty(name); } catch (Exception) { return null; }
        }

        public static Vector3 Velocity(Rigidbody b) // Unity6: linearVelocity; Unity2022: velocity
        {
            try
            {
                PropertyInfo p = LinVelP != null ? LinVelP : VelP;
                // An unbound property or a null body ends in Vector3.zero, because reading an
                // instance property on a null target throws and the exception is caught.
                if (p != null) return (Vector3)p.GetValue(b, null);
            }
            catch (Exception) { }
            return Vector3.zero;
        }

        /// <summary>
        /// Lets callers tell when IsStopSetting and IsForwardSetting are only returning their
        /// defaults.
        /// </summary>
        public static bool SpeedKnown { get { return SpeedF != null; } }

        public static bool IsPilot(Player p, Ship ship)
        {
            if (p == null) return false;
            try
            {
                // With ship null, controlling any ship counts as piloting. Otherwise the
                // controlled ship must be that exact ship. If the method is missing or throws,
                // being attached counts as piloting.
                if (ControlledShipM != null) { var s = ControlledShipM.Invoke(p, null) as Ship; return s != null && (ship == null || s == ship); }
            }
            catch (Exception) { }
            return p.IsAttached();
        }

        public static bool ItemExists(string shared)
        {
            var db = ObjectDB.instance;
            // Returns true when no ObjectDB exists yet or the scan throws, so an unknown state
            // never reports an item as absent.
            if (db == null) return true;
            try
            {
                int id = db.GetInstanceID();
                // The name cache is rebuilt whenever ObjectDB.instance is a different object than
                // the one it was built for. The check against null covers the first call, where
                // _itemsFor is still 0.
                if (_items == null || _itemsFor != id)
                {
                    _items = new HashSet<string>(); _itemsFor = id;
                    foreach (var go in db.m_items)
                    {
                        if (go == null) continue;
                        ItemDrop drop = go.GetComponent<ItemDrop>();
                        // Items are keyed by m_shared.m_name, so the argument must use the same
                        // name form.
                        if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null) _items.Add(drop.m_itemData.m_shared.m_name);
                    }
                }
                return _items.Contains(shared);
            }
            catch (Exception) { return true; }
        }

        private static HashSet<string> _items; private static int _itemsFor;

        private static MethodInfo FindWater()
        {
            try
            {
                string[] names = new string[] { "GetLiquidLevel", "GetWaterLevel" };
                // The outer loop runs over names, which gives GetLiquidLevel priority over
                // GetWaterLevel when both qualify. Parameters after the Vector3 are filled in
                // later by WaterAt.
                for (int i = 0; i < names.Length; i++)
                    foreach (MethodInfo m in typeof(Floating).GetMethods(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (m.Name != names[i] || m.ReturnType != typeof(float)) continue;
                        var ps = m.GetParameters();
                        if (ps.Length >= 1 && ps[0].ParameterType == typeof(Vector3)) return m;
                    }
            }
            catch (Exception) { }
            return null;
        }

        public static void SelfCheck(BepInEx.Logging.ManualLogSource log)
        {
            string[] names = new string[] { "Ship.m_floatCollider", "Ship.m_speed", "Ship.s_currentShips", "Player.StartEmote", "Player.StopEmote", "Player.InEmote",
                "Player.IsSitting", "Player.GetControlledShip", "Rigidbody velocity/linearVelocity", "Floating water-level method", "Hud.IsUserHidden/m_userHidden" };
            // The names and ok arrays are matched by index, so a new handle needs an entry at the
            // same position in both. Velocity and the HUD state count as found if either of their
            // two handles is bound.
            bool[] ok = new bool[] { FloatColliderF != null, SpeedF != null, ShipsF != null, StartEmoteM != null, StopEmoteM != null, InEmoteM != null,
                IsSittingM != null, ControlledShipM != null, LinVelP != null || VelP != null, WaterM != null, HudHiddenM != null || HudHiddenF != null };
            int missing = 0;
            for (int i = 0; i < names.Length; i++) if (!ok[i]) { missing++; log.LogWarning("Compat: " + names[i] + " not found in this game version; the matching feature falls back or is disabled."); }
            log.LogInfo("Compat check: " + (names.Length - missing) + "/" + names.Length + " game members found.");
        }

        /// <summary>
        /// Falls back to 30 when no ZoneSystem instance exists.
        /// </summary>
        public static float SeaLevel { get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; } }

        // Depth-aware surface sampling: asks the game for the water level AT the point, falling back to sea level
        // if the method isn't found or its result looks implausible. Used for the floating bob.
        public static float WaterAt(Vector3 p)
        {
            float sea = SeaLevel;
            if (WaterM == null) return sea;
            try
            {
                var ps = WaterM.GetParameters();
                object[] args = new object[ps.Length];
                args[0] = p;
                // Every parameter after the position is given a placeholder: 1 for float, the
                // default for any other value type, and null for reference types. By-ref types are
                // unwrapped to their element type first. Anything written back into the args is
                // ignored.
                for (int i = 1; i < ps.Length; i++)
                {
                    Type t = ps[i].ParameterType; if (t.IsByRef) t = t.GetElementType();
                    args[i] = t == typeof(float) ? 1f : (t.IsValueType ? Activator.CreateInstance(t) : null);
                }
                float v = (float)WaterM.Invoke(null, args);
                // For example, with sea level 30, a sample of 35.5 differs by 5.5 and falls back
                // to 30, while a sample of 33 is returned as is.
                if (float.IsNaN(v) || Mathf.Abs(v - sea) > 4f) return sea; // implausible for water depth -> prefer sea level
                return v;
            }
            catch (Exception) { return sea; }
        }

        public static bool HudHidden()
        {
            try
            {
                // An instance method is invoked on Hud.instance. If that is null, Invoke throws,
                // the exception is caught, and the result is false. The field path instead checks
                // for a missing instance explicitly.
                if (HudHiddenM != null) return (bool)HudHiddenM.Invoke(HudHiddenM.IsStatic ? null : Hud.instance, null);
                if (HudHiddenF != null) { object o = HudHiddenF.IsStatic ? null : Hud.instance; if (HudHiddenF.IsStatic || o != null) return (bool)HudHiddenF.GetValue(o); }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Starting at -1 guarantees the first call in any frame recomputes the offset.
        /// </summary>
        private static int _clockFrame = -1;
        private static double _clockOff; private static bool _clockInit;

        // The server-relative clock, expressed as Time.timeAsDouble plus a smoothed offset (NOT an instant snap
        // unless it drifts by more than a second). Updated once per frame so every caller in a frame sees the same clock.
        public static double NetTime()
        {
            // Without ZNet this returns plain Time.time with no offset, and the smoothing state is
            // left untouched.
            if (ZNet.instance == null) return Time.time;
            double local = Time.timeAsDouble;
            if (_clockFrame != Time.frameCount)
            {
                _clockFrame = Time.frameCount;
                double raw = ZNet.instance.GetTimeSeconds() - local;
                // For example, with offset 100.0, raw 100.2 and a frame time of 0.016 s, the blend
                // factor is 0.064 and the offset becomes 100.0128. A raw value of 102 differs by
                // more than 1 and is taken at once.
                if (!_clockInit || Math.Abs(raw - _clockOff) > 1.0) { _clockOff = raw; _clockInit = true; }
                else _clockOff += (raw - _clockOff) * Math.Min(1.0, 4.0 * Time.unscaledDeltaTime); // ~0.25s time constant
            }
            return local + _clockOff;
        }

        public static ZDO GetZdo(Player p)
        {
            if (p == null) return null;
            ZNetView v = p.GetComponent<ZNetView>();
            // Returns null for a player without a ZNetView or with an invalid one.
            if (v == null || !v.IsValid()) return null;
            return v.GetZDO();
        }

        public static BoxCollider Hull(Ship s)
        {
            // Returns null if the field is unbound, the read throws, or the value is not a
            // BoxCollider.
            try { if (FloatColliderF != null) return FloatColliderF.GetValue(s) as BoxCollider; } catch (Exception) { }
            return null;
        }

        public static bool IsStopSetting(Ship s)
        {
            // An unbound speed field or a null value is treated as Stop. Otherwise the enum
            // value's name is compared as a string.
            if (SpeedF == null) return true;
            object v = SpeedF.GetValue(s); return v == null || v.ToString() == "Stop";
        }

        public static bool IsForwardSetting(Ship s)
        {
            if (SpeedF == null) return false;
            object v = SpeedF.GetValue(s); string n = v != null ? v.ToString() : "";
            // Only the names Slow, Half and Full count as forward. Any other value name is neither
            // forward nor Stop. An unbound field reads as not forward, which matches IsStopSetting
            // reading it as Stop.
            return n == "Slow" || n == "Half" || n == "Full";
        }

        // No chat/inventory/console/menu/map typing while the intro dialog is open.
        public static bool InputAllowed()
        {
            return !DifferentStrokesPlugin.IntroOpen && InputAllowedBase();
        }

        // Same checks without the intro gate.
        public static bool InputAllowedBase()
        {
            // Chat is the only check guarded against a missing instance. The remaining checks are
            // static visibility calls.
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || global::Menu.IsVisible()) return false;
            if (InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen()) return false;
            return true;
        }

        public static void StopSitEmote(Player p)
        {
            // Both handles are required. Whatever emote is active is stopped, not only sit, and
            // nothing happens when the player is not in an emote.
            try { if (StopEmoteM == null || InEmoteM == null) return; if ((bool)InEmoteM.Invoke(p, null)) StopEmoteM.Invoke(p, null); }
            catch (Exception) { }
        }
    }
}
