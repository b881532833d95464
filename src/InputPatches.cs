using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx;

namespace DifferentStrokes
{
    /// Suppresses input while the intro overlay is up.
    internal static class IntroPatches
    {
        /// <summary>
        /// Harmony postfix: while the intro suppresses input, the original's result is forced to
        /// false.
        /// </summary>
        private static void TakeInputPost(ref bool __result)
        {
            try
            {
                if (DifferentStrokesPlugin.IntroSuppress) { __result = false; }
            }
            catch (System.Exception ex) { DifferentStrokesPlugin.DisableGuards(ex); }
        }
        /// Skips Show() while the intro is active and on the frame right after
        /// its Escape.
        private static bool ShowPre()
        {
            try
            {
                // Skipped on the Escape frame and the frame after it.
                return !DifferentStrokesPlugin.IntroActive
                    && Time.frameCount - DifferentStrokesPlugin.IntroEscFrame > 1;
            }
            catch (System.Exception ex)
            {
                DifferentStrokesPlugin.DisableGuards(ex);
                // On error the original Show() runs.
                return true;
            }
        }
    }

    /// While rowing, the local player's move direction is zeroed unless a
    /// doodad controller is active.
    internal static class InputPatches
    {
        private static FieldInfo _doodadField;
        private static bool _doodadTried;

        private static void SetControlsPre(Player __instance, ref Vector3 movedir)
        {
            try { GuardedSetControlsPre(__instance, ref movedir); }
            catch (System.Exception ex)
            {
                DifferentStrokesPlugin.Log.LogWarning("DifferentStrokes: the walking guard failed and was removed (" + ex.Message + ").");
                // Removing the guard after one failure avoids an exception on every control
                // update.
                DifferentStrokesPlugin.DisableInputGuard();
            }
        }
        private static void GuardedSetControlsPre(Player __instance, ref Vector3 movedir)
        {
            if (DifferentStrokesPlugin._guardOff
                || !DifferentStrokesPlugin.RowingNow
                || __instance != Player.m_localPlayer) return;
            // a player with an active doodad controller keeps its movement
            if (!_doodadTried)
            {
                // The reflection lookup is tried once; if the field is missing, movement is always
                // zeroed while rowing.
                _doodadTried = true;
                _doodadField = typeof(Player).GetField("m_doodadController",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            if (_doodadField != null && _doodadField.GetValue(__instance) != null) return;
            // Assigning the ref argument replaces the direction the original method receives.
            movedir = Vector3.zero;
        }
    }
}
