// Stand-in for the loader's Harmony extension UnpatchSelf (BepInEx's Harmony has it, Lib.Harmony lacks it): hands on to Lib.Harmony's UnpatchAll(Id).
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
