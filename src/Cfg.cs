/*
 * Holds the mod's settings as static BepInEx config entries, plus a few balance formulas that read
 * them. Bind must run once with the plugin's ConfigFile before anything reads a field here. Until
 * then every ConfigEntry field is null, and RhythmFor, Hot and StaticGrade dereference
 * StreakBonus, HotBonus, LatencyGrace, PerfectSeconds and GoodSeconds. Bind registers each setting
 * under a section and key, mostly through F, which attaches a min/max range, and it moves an old
 * drum key default once, guarded by the DrumMigrated flag. StaticGrade turns a timing error into a
 * grade, QualityCap weighs a catch grade against a finish grade, and RhythmFor turns a
 * perfect-stroke streak into a strength bonus that peaks at StreakBonusMax.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace DifferentStrokes;

/// <summary>
/// The group headings in the comments below do not match the config sections, which are the strings
/// passed in Bind. For example, ShowHud is listed under Boost here but is stored in the General
/// section, and EffectVolume is stored under Audio.
/// </summary>
internal static class Cfg
{
    // ---- General ----
    public static ConfigEntry<float> UiScale, UiOpacity, MinigameScale, MinigameOpacity, MinigameX, MinigameY, SpeedCardScale, SpeedCardOpacity, GraphScale, GraphOpacity, KeyListScale, KeyListOpacity, MessagesScale, MessagesOpacity, PopupScale, PopupOpacity;
    /// <summary>
    /// Restricted by an AcceptableValueList in Bind to six names; Custom is the one that makes
    /// MinigameX and MinigameY matter.
    /// </summary>
    public static ConfigEntry<string> MinigamePosition;
    /// <summary>
    /// An enum entry in the Tutorial section; a fresh config starts at NotAsked.
    /// </summary>
    public static ConfigEntry<TutorialAnswer> TutorialChoice;
    /// <summary>
    /// Stored in the Boost section with a default of true.
    /// </summary>
    public static ConfigEntry<bool> RowWithoutPilot;
    /// <summary>
    /// Bound first in Bind, but Bind registers every other setting whatever its value is.
    /// </summary>
    public static ConfigEntry<bool> Enabled;

    // ---- Boost ----
    public static ConfigEntry<bool> ShowHud, ShowHint, ShowOars;
    public static ConfigEntry<bool> MissSteering;
    public static ConfigEntry<bool> DebugRig;
    public static ConfigEntry<bool> MusicEnabled, SprayEnabled;
    /// <summary>
    /// The streak length from which Hot adds HotBonus. Because RhythmFor divides by 1 + HotBonus,
    /// the hot multiplier only cancels out from this length onward.
    /// </summary>
    public const int StreakNeeded = 3;
    /// <summary>
    /// The StreakBonusMax and WindowMinScale help texts quote 10 strokes, so change both together.
    /// </summary>
    public const int StreakCap = 10;
    /// <summary>
    /// AudioOffsetMs is the one timing setting in milliseconds; the others are in seconds.
    /// </summary>
    public static ConfigEntry<float> WindowShrinkSpeed, WindowMinScale, PerfectMinScale, BoxOpacity, Volume, AudioOffsetMs, StrokePulse;
    public static ConfigEntry<float> EffectVolume, BandVolume;
    /// <summary>
    /// StreakBonus is the ceiling that RhythmFor reaches at StreakCap, and HotBonus is the fraction
    /// that Hot adds. Both are read through .Value on every call, so a changed config applies on
    /// the next call.
    /// </summary>
    public static ConfigEntry<float> WindDeltaMin, DrumFlat, StreakBonus, HotBonus, CrabSlowdown;
    public static ConfigEntry<string> ExcludedShips;
    /// <summary>
    /// Stored under the key SwapOarSideKey in the Input section.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> SwapKey;

    /// <summary>
    /// The primary stroke keys. PadFwd to PadRight below are optional second keys that default to
    /// KeyCode.None.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> KeyFwd, KeyBack, KeyLeft, KeyRight;
    public static ConfigEntry<float> PerPassenger, PerRower;
    /// <summary>
    /// MaxBoost caps the crew's summed added acceleration; the others are per-source amounts in
    /// m/s^2, or m/s for HullSpeed.
    /// </summary>
    public static ConfigEntry<float> MaxBoost, HullSpeed, DragStrength, BoostDuration, SyncBonus;
    public static ConfigEntry<bool> ShowGraph;
    /// <summary>
    /// DrumGoodSeconds and DrumPerfectSeconds are timing errors in seconds; the volume entries run
    /// from 0 to 1.
    /// </summary>
    public static ConfigEntry<float> DrumGoodSeconds, DrumPerfectSeconds, DrumVolume, ChantVolume, SplashVolume, StaminaPerStroke, CrabRoll;
    public static ConfigEntry<float> DebuffSeconds, DebuffStrength, PassengerRampSeconds, CullDistance, DrumBonusBase;
    public static ConfigEntry<float> NativeDrag;
    public static ConfigEntry<float> StompVolume, SongVolume;
    public static ConfigEntry<float> UiTextSize;
    /// <summary>
    /// DrumEdgeKey, DrumOuterKey and DrumMiddleKey default to the left, down and up arrows, which
    /// are the same keys as LeftKey, BackKey and ForwardKey.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> DrumKey, HelpKey, DrumModeKey, DrumEdgeKey, DrumOuterKey, DrumMiddleKey, UiKey, PetTestKey;
    /// <summary>
    /// Stored in the Debug section, off by default.
    /// </summary>
    public static ConfigEntry<bool> PetTestMode;

    // ---- Visuals / Graph ----
    public static ConfigEntry<bool> WindRush, MinimalUi, DrumMigrated, IntroGuards, InputGuard;
    /// <summary>
    /// DeckMargin may be negative, down to -0.5.
    /// </summary>
    public static ConfigEntry<float> DeckMargin, WindRushFov, WindShift;
    /// <summary>
    /// Both are strings limited to fixed lists in Bind: Calm, Frozen or Off, and Ember or Bar.
    /// </summary>
    public static ConfigEntry<string> CapeMode, MinigameStyle;
    /// <summary>
    /// Each of these defaults to true in Bind.
    /// </summary>
    public static ConfigEntry<bool> AnimateRower, UseWaveHeight, RigTorso, RigArms, RigHead, UseGameMixer, ShowKeys, WaterFx, DipSplash, Debuffs, ClaimOwnership, ShowVolumePanel;
    /// <summary>
    /// Bound in the Graph section with J as the default.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> GraphKey;

    // ---- Minigame tuning ----
    public static ConfigEntry<float> PerfectSeconds;
    /// <summary>
    /// StaticGrade reads GoodSeconds, but never lets it sit closer than 0.03 s beyond the perfect
    /// edge.
    /// </summary>
    public static ConfigEntry<float> GoodSeconds, PressCooldown, IdleTimeout;
    /// <summary>
    /// TurnDegSlow applies at 1 m/s or less and TurnDegFast at 10 m/s, per their help texts.
    /// </summary>
    public static ConfigEntry<float> BackThrust, InTurnThrust, TurnDegSlow, TurnDegFast;
    public static ConfigEntry<bool> OarPort;
    /// <summary>
    /// Not a config entry: it is built once with 4.6 when the class initialises, and Bind never
    /// touches it.
    /// </summary>
    public static readonly LockedValue OarOutboard = new(4.6f);
    /// <summary>
    /// Their config keys differ from these names: TurnAcceleration, TurnSeconds, TurnKick and
    /// OarlockBelowShoulderMeters.
    /// </summary>
    public static ConfigEntry<float> TurnStrength, TurnDuration, TurnImpulse, OarlockDrop;
    /// <summary>
    /// Subtracted from each timing error in StaticGrade before the window edges are compared.
    /// </summary>
    public static ConfigEntry<float> LatencyGrace;
    public static ConfigEntry<bool> CalmMode, TutorialDone, ShapeMarks, VersionWarn, BandSounds;
    /// <summary>
    /// The only integer setting, limited to 0, 1 or 2.
    /// </summary>
    public static ConfigEntry<int> HudQuality;
    /// <summary>
    /// Each defaults to KeyCode.None.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> PadFwd, PadBack, PadLeft, PadRight;

    // ---- Balance rules ----
    // RowerThrust is ADDED per rower (scaled by strength and the crew multiplier),
    // not multiplied with sail/magic thrust: a rowing boat must be able to go.
    // StreakBonusMax is the cap; the streak grows by diminishing steps (RhythmFor).
    public static float RhythmFor(int n)
    {
        // A zero or negative streak gives no bonus.
        if (n <= 0) return 0f;
        // Progress toward StreakCap, clamped so that streaks past 10 stay at 1 and the bonus stops
        // growing.
        float w = Mathf.Clamp01((float)n / StreakCap);
        // Blends a linear part with a fourth-power part. The weights sum to 1, so the curve is 1
        // at w = 1. At n = 5 (w = 0.5) it is 0.175 + 0.65 * 0.0625 = 0.2156.
        float curve = 0.35f * w + 0.65f * w * w * w * w;
        // Dividing by 1 + HotBonus cancels Hot from StreakNeeded onward, so the top value is
        // exactly StreakBonus, while streaks below 3 are scaled down. With the defaults 1.2 and
        // 0.5: n = 10 gives 1.2 * 1 * 1.5 / 1.5 = 1.2, n = 5 gives about 0.259, and n = 2 gives
        // 1.2 * 0.071 / 1.5 = 0.057.
        return StreakBonus.Value * curve * Hot(n) / (1f + HotBonus.Value);
    }
    // While the streak is 3 or higher, every bonus gets a little bigger (HotBonus as a fraction).
    public static float Hot(int n) => n >= StreakNeeded ? 1f + HotBonus.Value : 1f;
    // Grade for a single error, used by the quality cap.
    public static float StaticGrade(float errAbs)
    {
        // Latency grace is removed first and the result floored at zero, so any error within
        // LatencyGrace counts as none. QualityCap passes absolute values here.
        errAbs = Mathf.Max(0f, errAbs - LatencyGrace.Value);
        // The floor keeps the perfect band at least 0.025 s wide.
        float perfect = Mathf.Max(0.025f, PerfectSeconds.Value);
        // Keeps the good edge at least 0.03 s past the perfect edge, so the Lerp denominator below
        // is never zero. For example, with PerfectSeconds 0.4 and GoodSeconds 0.08, good becomes
        // 0.43.
        float good = Mathf.Max(GoodSeconds.Value, perfect + 0.03f);
        // With the defaults, a 0.1 s error becomes 0.08 after grace and grades 1.
        if (errAbs <= perfect) return 1f;
        // Falls linearly from 0.85 just past the perfect edge to 0.4 at the good edge. With the
        // defaults, 0.2 s becomes 0.18, t = 0.05 / 0.17 = 0.294, and the grade is about 0.718.
        if (errAbs <= good) return Mathf.Lerp(0.85f, 0.4f, (errAbs - perfect) / (good - perfect));
        // Past the good edge the grade drops from 0.4 straight to 0. QualityCap therefore gives
        // 0.651 for a perfect catch with a missed finish, and 1.001 for two perfect ones.
        return 0f;
    }
    // Upper bound on a stroke's quality: 0.65 * catch grade + 0.35 * finish grade.
    public static float QualityCap(float err, float finErr) =>
        0.65f * StaticGrade(Mathf.Abs(err)) + 0.35f * StaticGrade(Mathf.Abs(finErr)) + 0.001f;

    /// <summary>
    /// Binds a float setting with an AcceptableValueRange, so BepInEx clamps its value to min..max.
    /// Only floats go through here; HudQuality builds its own int range.
    /// </summary>
    private static ConfigEntry<float> F(ConfigFile c, string sec, string key, float def, float min, float max, string desc) =>
        c.Bind(sec, key, def, new ConfigDescription(desc, new AcceptableValueRange<float>(min, max)));

    /// <summary>
    /// The section and key strings are what the config file stores, and renaming one stops a
    /// previously saved value from being read. Several keys differ from their field names, such as
    /// StreakThresholdMultiplier for HotBonus and StreakBonusMax for StreakBonus.
    /// </summary>
    public static void Bind(ConfigFile c)
    {
        Enabled = c.Bind("General", "Enabled", true, "Master switch.");
        // Stored under the key ShowCrewHud.
        ShowHud = c.Bind("General", "ShowCrewHud", true, "Show the speed card at the top of the screen while aboard (boat speed, crew aboard, rowers).");
        // Stored under the key ShowBoardingHint.
        ShowHint = c.Bind("General", "ShowBoardingHint", true, "Show \"press an arrow key to sit and row\" for a few seconds after boarding.");
        // A fresh config gets NotAsked; per the help text, Accepted or Declined stop the question.
        TutorialChoice = c.Bind("Tutorial", "TutorialChoice", TutorialAnswer.NotAsked, "Your answer to \"Take the Different Strokes tutorial?\", which is asked the first time you sit in a boat seat. NotAsked = ask next time; Accepted or Declined = never ask again (Declined also hides the first-strokes coach line). The ? key opens the tutorial any time. Kept across updates.");

        // ---- Interface: one size and one opacity knob per window ----
        UiScale = F(c, "Interface", "UiScale", 1f, 0.5f, 2f, "Size of EVERY DifferentStrokes window and its text, on top of each window's own size below. It also follows the game's UI scale (Settings > Accessibility) and your screen height.");
        // Opacity ranges start at 0.1, not 0, so no window can be made fully invisible through
        // these entries.
        UiOpacity = F(c, "Interface", "UiOpacity", 1f, 0.1f, 1f, "Opacity of EVERY DifferentStrokes window (1 = solid, 0.1 = nearly invisible), on top of each window's own opacity below.");
        // Every per-window scale below runs from 0.5 to 2 and every per-window opacity from 0.1 to
        // 1, all defaulting to 1.
        MinigameScale = F(c, "Interface", "MinigameScale", 1f, 0.5f, 2f, "Size of the rowing and drumming windows.");
        MinigameOpacity = F(c, "Interface", "MinigameOpacity", 1f, 0.1f, 1f, "Opacity of the rowing and drumming windows.");
        // An AcceptableValueList limits the string to these six names.
        MinigamePosition = c.Bind("Interface", "MinigamePosition", "BottomRight", new ConfigDescription("Where the rowing and drumming windows sit. BottomRight = above the ship's wind and speed dial (default); BottomCentre; Centre = just below the crosshair; MiddleLeft; MiddleRight; Custom = MinigameX and MinigameY below.",
            new AcceptableValueList<string>("BottomRight", "BottomCentre", "Centre", "MiddleLeft", "MiddleRight", "Custom")));
        // Both are fractions of the screen clamped to 0.05..0.95, and only used when
        // MinigamePosition is Custom.
        MinigameX = F(c, "Interface", "MinigameX", 0.8f, 0.05f, 0.95f, "Custom position only: horizontal centre of the rowing and drumming windows (fraction of the screen width, 0 = left edge).");
        // The default 0.84 puts the window centre 84% of the way down the screen.
        MinigameY = F(c, "Interface", "MinigameY", 0.84f, 0.05f, 0.95f, "Custom position only: vertical centre of the rowing and drumming windows (fraction of the screen height, 0 = top edge).");
        SpeedCardScale = F(c, "Interface", "SpeedCardScale", 1f, 0.5f, 2f, "Size of the speed card at the top of the screen.");
        SpeedCardOpacity = F(c, "Interface", "SpeedCardOpacity", 1f, 0.1f, 1f, "Opacity of the speed card at the top of the screen.");
        GraphScale = F(c, "Interface", "GraphScale", 1f, 0.5f, 2f, "Size of the speed and acceleration graph.");
        GraphOpacity = F(c, "Interface", "GraphOpacity", 1f, 0.1f, 1f, "Opacity of the speed and acceleration graph.");
        KeyListScale = F(c, "Interface", "KeyListScale", 1f, 0.5f, 2f, "Size of the key list on the right of the screen.");
        KeyListOpacity = F(c, "Interface", "KeyListOpacity", 1f, 0.1f, 1f, "Opacity of the key list on the right of the screen.");
        MessagesScale = F(c, "Interface", "MessagesScale", 1f, 0.5f, 2f, "Size of the short messages: the boarding hint, the first-strokes coach line and the time-signature notice.");
        MessagesOpacity = F(c, "Interface", "MessagesOpacity", 1f, 0.1f, 1f, "Opacity of the short messages.");
        PopupScale = F(c, "Interface", "PopupScale", 1f, 0.5f, 2f, "Size of the tutorial and of the \"Take the tutorial?\" question (they never grow bigger than the screen).");
        PopupOpacity = F(c, "Interface", "PopupOpacity", 1f, 0.1f, 1f, "Opacity of the tutorial and of the \"Take the tutorial?\" question.");

        // Stored in the General section even though it draws a visual.
        ShowOars = c.Bind("General", "ShowOars", true, "Draw the 3D oar on rowing players (client-side visual).");

        // Stored in the Advanced section, off by default.
        DebugRig = c.Bind("Advanced", "DebugRig", false, "Log the rig/bones found for each rowing player (BepInEx/LogOutput.log). Turn on and send me the log if the animation looks wrong.");

        // Off by default in the Debug section.
        PetTestMode = c.Bind("Debug", "PetTestMode", false, "TEMPORARY test for pet rowers (does nothing to rowing). On: boarding a ship lists nearby tamed creatures in the log, and PetTestKey holds the nearest one at a spot behind you while you sail. Leave off unless asked.");
        // F7 by default; it only acts while PetTestMode is on, per its help text.
        PetTestKey = c.Bind("Debug", "PetTestKey", new KeyboardShortcut(KeyCode.F7), "PetTestMode only: list nearby tamed creatures and hold / release the nearest one (Shift + key: hold without pinning).");

        // Per its help text, only visual effects change; the timing windows stay the same.
        CalmMode = c.Bind("Accessibility", "CalmMode", false, "Quieter HUD: no pulses, pop-ins, wind streaks or field-of-view widening, and no flashing rune glow. Timing windows are unchanged.");
        ShapeMarks = c.Bind("Accessibility", "ShapeMarksOnKeys", true, "Mark BACK-stroke keys in the hint diagrams with a small bar as well as red, so the two kinds can be told apart without colour.");

        // Stored under the key BlockWalkingWhileRowing; false means the patch is not applied.
        InputGuard = c.Bind("Advanced", "BlockWalkingWhileRowing", true, "While you row, one tiny guarded Harmony patch (Player.SetControls, runs last, never replaces anything) removes the walking input (WASD), so steering the boat with W/A/S/D can no longer stand you up and end or restart a stroke. Helm / pilot-chair steering is not touched. false = patch nothing.");
        // Stored under the key PopupInputGuards.
        IntroGuards = c.Bind("Advanced", "PopupInputGuards", true, "While the tutorial (or the \"Take the tutorial?\" question) is open, small guarded Harmony patches stop the game treating the mouse as game input and stop Escape opening the game menu. They do nothing at any other time. Set to false to patch nothing (the pop-up then works from the keyboard and your clicks also reach the game).");

        // Stored under the key BandInstruments, off by default.
        BandSounds = c.Bind("Audio", "BandInstruments", false, "Off by default: you hear the recorded heave-ho chant (from 4/4), foot stomps (2/4 and 6/8) and the 6/8 opening song. Set to true to also hear the synthesised drums, bass, fiddle, shaker, horn, claps, choir and the signature-change stingers.");

        // Set to true automatically, per its help text; setting it back to false brings the coach
        // line back.
        TutorialDone = c.Bind("Accessibility", "TutorialDone", false, "Set automatically once you have rowed a few strokes; the first-strokes coach line stops appearing. Set to false to see it again.");
        // Stored under the key WarnOnVersionMismatch.
        VersionWarn = c.Bind("Advanced", "WarnOnVersionMismatch", true, "Log (and show once) a warning if a crewmate runs a different DifferentStrokes version, since timing and thrust rules may differ.");

        // Builds its ConfigDescription by hand because F handles only floats.
        HudQuality = c.Bind("Performance", "HudQuality", 2, new ConfigDescription("0 = low, 1 = medium, 2 = high. Lower settings use a lighter text outline, wider water columns and skip beams/caustics.", new AcceptableValueRange<int>(0, 2)));

        // These alt keys default to KeyCode.None, which the help texts treat as unused.
        PadFwd = c.Bind("Input", "AltForwardKey", new KeyboardShortcut(KeyCode.None), "Optional second key for FORWARD (e.g. JoystickButton0, or any key). None = unused.");
        PadBack = c.Bind("Input", "AltBackKey", new KeyboardShortcut(KeyCode.None), "Optional second key for BACK. None = unused.");
        PadLeft = c.Bind("Input", "AltLeftKey", new KeyboardShortcut(KeyCode.None), "Optional second key for LEFT. None = unused.");
        PadRight = c.Bind("Input", "AltRightKey", new KeyboardShortcut(KeyCode.None), "Optional second key for RIGHT. None = unused.");

        // Stored as one comma-separated string; Bind does not split it.
        ExcludedShips = c.Bind("Advanced", "ExcludedShips", "", "Comma separated prefab names to ignore, e.g. Raft");

        // ForwardKey, BackKey, LeftKey and RightKey default to the four arrow keys.
        KeyFwd = c.Bind("Input", "ForwardKey", new KeyboardShortcut(KeyCode.UpArrow), "Stroke key: row FORWARD. Press aboard to sit and row; HOLD at the catch, RELEASE at the finish. Walk away to stop.");
        KeyBack = c.Bind("Input", "BackKey", new KeyboardShortcut(KeyCode.DownArrow), "Stroke key: row BACKWARD (a reversed stroke: catch and finish swap, the ember runs backwards).");
        KeyLeft = c.Bind("Input", "LeftKey", new KeyboardShortcut(KeyCode.LeftArrow), "Stroke key: turn the boat LEFT. On the left side of the boat it is a slowing, reversed stroke; on the right side it accelerates while turning.");
        KeyRight = c.Bind("Input", "RightKey", new KeyboardShortcut(KeyCode.RightArrow), "Stroke key: turn the boat RIGHT. On the right side of the boat it is a slowing, reversed stroke; on the left side it accelerates while turning.");
        // Stored in the Boost section, on by default.
        RowWithoutPilot = c.Bind("Boost", "RowWithoutPilot", true, "Rowing moves the boat even when nobody is at the helm and the sails are stowed (speed setting Stop). Steering from missed catches still applies.");
        // Stored under the key DrumsAndChant.
        MusicEnabled = c.Bind("Audio", "DrumsAndChant", true, "Play the rowing sounds near boats that are being rowed: the heave-ho chant, foot stomps, the 6/8 song, and the band if BandInstruments is on.");
        // Stored under the key EffectsVolume.
        EffectVolume = F(c, "Audio", "EffectsVolume", 0.8f, 0f, 1f, "Volume of the sound effects other players can hear too: the blister and sore-back voices, the lightning crackle and the max-streak thunderclap.");
        BandVolume = F(c, "Audio", "BandVolume", 0.6f, 0f, 1f, "Volume of the band (bass, fiddle, clap, shaker, horn) that joins the drums and chant as the boat climbs through 12/8, 4/4, 2/4 and 6/8. 0 turns it off.");
        // The master level that the per-sound levels below are relative to, per their help texts.
        Volume = F(c, "Audio", "Volume", 0.7f, 0f, 1f, "Master volume: every DifferentStrokes sound is multiplied by it.");
        // Ranges from -200 to 200 ms, so negative values are accepted.
        AudioOffsetMs = F(c, "Audio", "LatencyCompensationMs", 0f, -200f, 200f, "Play the hits this many ms EARLIER to cancel your audio device's delay, so they land exactly on the visual targets.");
        // This and the following per-sound levels run from 0 to 1, defaulting to 1.
        DrumVolume = F(c, "Audio", "DrumVolume", 1f, 0f, 1f, "Drum level (the helmsman's drum and the band's drums), relative to Volume.");
        ChantVolume = F(c, "Audio", "ChantVolume", 1f, 0f, 1f, "Heave-ho chant level, relative to Volume.");
        StompVolume = F(c, "Audio", "StompVolume", 1f, 0f, 1f, "Foot-stomp level (2/4 and 6/8), relative to Volume.");
        SongVolume = F(c, "Audio", "SongVolume", 1f, 0f, 1f, "Level of the song that opens the 6/8 section, relative to Volume.");
        SplashVolume = F(c, "Audio", "SplashVolume", 1f, 0f, 1f, "Splash level (crab spray and oar dip), relative to Volume.");
        // Stored under the key UseGameSfxMixer.
        UseGameMixer = c.Bind("Audio", "UseGameSfxMixer", true, "Route the sounds through the game's own sound-effects mixer, so the game's SFX volume and underwater muffling apply. Falls back to plain output if the mixer is not found.");
        ShowVolumePanel = c.Bind("Audio", "VolumePanelInPauseMenu", true, "A small speaker under the minimap in the pause menu (Esc); hover it to unfold the volume sliders. Nothing is shown during play.");
        // Its range of 0.7 to 1.8 is narrower than the window scales.
        UiTextSize = F(c, "Interface", "UiTextSize", 1f, 0.7f, 1.8f, "Size of the TEXT in every window (1 = normal), on top of the window sizes above. It never goes below a readable minimum; text that would not fit its box shrinks to fit instead of being cut off.");
        // Stored under the key ShowKeyList.
        ShowKeys = c.Bind("Visuals", "ShowKeyList", true, "Show the DifferentStrokes key list on the right of the screen while you sit aboard (it fades in after 10 s without rowing; the ControlsKey pins it).");
        WaterFx = c.Bind("Visuals", "BladeWaterEffects", true, "Foam trail behind the blade while it pushes water, drips as it leaves the water, and the oar flexing under load.");
        DipSplash = c.Bind("Visuals", "DipSplash", true, "A small splash and sound when a blade enters the water on a good catch.");
        SprayEnabled = c.Bind("Visuals", "CrabSpray", true, "Ocean spray (and a splash) at the blade when anyone catches a crab.");
        // ShowGraph and GraphKey live in their own Graph section.
        ShowGraph = c.Bind("Graph", "ShowGraph", true, "Show the live speed and acceleration graph while aboard a boat.");
        GraphKey = c.Bind("Graph", "GraphKey", new KeyboardShortcut(KeyCode.J), "Toggle the graph.");
        // Numpad 0 by default. With Num Lock off the same key is read as Insert, which is accepted too.
        SwapKey = c.Bind("Input", "SwapOarSideKey", new KeyboardShortcut(KeyCode.Keypad0), "While rowing: move the oar to your other hand side. Useful on centreline seats. Also decides which way a miss steers. Default: number pad 0 (works with Num Lock on or off: with it off the key is read as Insert, which is accepted too).");
        // Stored in the Drag section under NativeDragPerSecond.
        NativeDrag = F(c, "Drag", "NativeDragPerSecond", 0.12f, 0f, 1f, "How strongly Valheim's own water damping slows a boat: deceleration (m/s^2) per m/s of speed. The mod adds only the drag still missing on top of this so the TOTAL follows a real hull's drag curve. If rowing feels draggy raise it a little, if the boat coasts too far lower it.");
        // 0 to 10 m/s^2, defaulting to 3; 0 gives smooth thrust.
        StrokePulse = F(c, "Boost", "StrokePulse", 3f, 0f, 10f, "Strength (m/s^2) of the within-stroke acceleration pulse, shaped like a measured rowing trace: a sharp check at the catch, a surge through the drive. It averages to zero, so it does not change your average speed. 0 = smooth thrust.");

        // Stored in Visuals under WindAccelChangeThreshold.
        WindDeltaMin = F(c, "Visuals", "WindAccelChangeThreshold", 0.4f, 0f, 3f, "The wind-over-the-face effect follows the CHANGE in the boat's acceleration (m/s^2 gained over 0.3 s). Changes smaller than this show nothing.");
        // Stored in the Drumming section.
        DrumFlat = F(c, "Drumming", "DrumFlatThrust", 0.35f, 0f, 3f, "ADDED forward acceleration (m/s^2) from a drummer at full cadence, on top of the percentage bonus, while anybody is rowing.");
        // Read by Hot and RhythmFor. At 0, Hot always returns 1 and RhythmFor divides by 1, so
        // streak length then only shapes the curve.
        HotBonus = F(c, "Boost", "StreakThresholdMultiplier", 0.5f, 0f, 3f, "While a perfect-stroke streak is at 3 or more, EVERY bonus (stroke rhythm, drum crew, sync, passengers) is increased by this much (0.5 = +50%).");
        // RhythmFor returns exactly this value once the streak reaches StreakCap, whatever
        // HotBonus is.
        StreakBonus = F(c, "Boost", "StreakBonusMax", 1.2f, 0f, 4f, "Maximum extra stroke strength (1.20 = +120%), reached after 10 perfect strokes in a row (a perfect stroke = perfect catch AND perfect finish). The bonus grows with diminishing steps; strokes keep being counted after the cap.");
        // Ranges from 1 to 30 m/s.
        WindowShrinkSpeed = F(c, "Minigame", "WindowShrinkSpeed", 5f, 1f, 30f, "Boat speed (m/s) at which the PERFECT and GOOD timing windows are at their smallest.");
        // Ranges from 0.2 to 1.
        WindowMinScale = F(c, "Minigame", "WindowMinScale", 0.6f, 0.2f, 1f, "Smallest size of the GOOD window, as a fraction of the full size (0.6 = 60%). It is only reached at a 10-stroke streak AND WindowShrinkSpeed; shorter streaks keep the windows larger.");
        PerfectMinScale = F(c, "Minigame", "PerfectMinScale", 0.35f, 0.1f, 1f, "Size of the PERFECT window at WindowShrinkSpeed, as a fraction of the stopped-boat size. Smaller than the GOOD window's, so top-speed rowing needs real precision.");
        // Stored as PanelBackgroundOpacity; unlike the window opacities, it can go down to 0.
        BoxOpacity = F(c, "Interface", "PanelBackgroundOpacity", 0.15f, 0f, 1f, "How solid the stone background of every window is (0 = see-through, 1 = solid). The window opacities above apply on top of it.");
        // Stored as DrumCrewBonusPct in the Drumming section.
        DrumBonusBase = F(c, "Drumming", "DrumCrewBonusPct", 0.45f, 0f, 2f, "Extra crew rowing thrust (0.45 = +45%) from a drummer at full cadence. A GROOVE streak (up to 16 perfect beats) adds up to another half of this. See also DrumFlatThrust.");
        // The good drum window runs from 0.05 to 0.3 s.
        DrumGoodSeconds = F(c, "Drumming", "DrumGoodWindowSeconds", 0.16f, 0.05f, 0.3f, "Timing error (seconds) still counted GOOD for a drum beat (the beat grid has a slot every 0.3 s). Shrinks with boat speed.");
        // The perfect drum window runs from 0.02 to 0.2 s.
        DrumPerfectSeconds = F(c, "Drumming", "DrumPerfectWindowSeconds", 0.085f, 0.02f, 0.2f, "Timing error (seconds) still counted PERFECT for a drum beat. Shrinks faster with boat speed.");
        // N by default in the Input section.
        DrumKey = c.Bind("Input", "DrumKey", new KeyboardShortcut(KeyCode.N), "Pilot only: switch between rowing and drumming, and tap the beat. Change it if it clashes with another mod. (The old default, B, clashed with Equipment Quick Slots, so it was moved.)");
        // Must be bound after DrumKey, because the check below reads DrumKey's loaded value.
        DrumMigrated = c.Bind("Advanced", "DrumKeyMovedFromB", false, "Set automatically: the first time 3.27 or later runs, a DrumKey still on the old default (B) is moved to the new one (N).");
        // Runs only while the flag is still false.
        if (!DrumMigrated.Value)
        {
            // Only an exact match with a plain B is moved; B with modifiers, or any other key, is
            // left as set.
            if (DrumKey.Value.Equals(new KeyboardShortcut(KeyCode.B))) DrumKey.Value = new KeyboardShortcut(KeyCode.N);
            // Set whether or not the key was moved, so a player who picks B again later keeps it.
            DrumMigrated.Value = true;
        }
        // Semicolon by default.
        DrumModeKey = c.Bind("Input", "DrumFreestyleToggleKey", new KeyboardShortcut(KeyCode.Semicolon), "Pilot only, while drumming: switch between the beat game and EXPERT FREESTYLE (no targets: play the three drum zones however you like).");
        // The freestyle strike keys default to arrows that the stroke keys also use.
        DrumEdgeKey = c.Bind("Input", "FreestyleEdgeKey", new KeyboardShortcut(KeyCode.LeftArrow), "Freestyle drumming: strike the EDGE (rim) of the drum.");
        DrumOuterKey = c.Bind("Input", "FreestyleOuterKey", new KeyboardShortcut(KeyCode.DownArrow), "Freestyle drumming: strike the OUTER skin (bright slap).");
        DrumMiddleKey = c.Bind("Input", "FreestyleMiddleKey", new KeyboardShortcut(KeyCode.UpArrow), "Freestyle drumming: strike the MIDDLE of the skin (deep boom). The main DrumKey also plays the middle in freestyle.");
        // Backslash by default.
        UiKey = c.Bind("Input", "MinimalUiKey", new KeyboardShortcut(KeyCode.Backslash), "Toggle MINIMAL UI while aboard: only the minigame itself plus a one-line reminder of where to find the controls. Everything else (speed graph, key list, crew line, hints, coach text) is hidden.");
        // Sets only the starting state; UiKey toggles it during play.
        MinimalUi = c.Bind("Visuals", "MinimalUi", false, "Start with the minimal UI (see MinimalUiKey). The minigame stays; the helper windows are hidden.");
        // May be negative, down to -0.5 m.
        DeckMargin = F(c, "Realism", "DeckMarginMeters", 0f, -0.5f, 1.5f, "How far beyond the hull's edge you can still START rowing from. 0 = on the deck only. Raise it if your ship's deck is wider than its hull box and you cannot start rowing at the rail.");
        // On by default in the Visuals section.
        WindRush = c.Bind("Visuals", "WindRush", true, "Wind over your face: faint streaks at the screen edges and a small camera shift, tied to how hard the SHIP is accelerating (average of the last 0.25 s). Visible to everyone aboard.");
        // Ranges from 0 to 0.4 m; 0 leaves only the streaks.
        WindShift = F(c, "Visuals", "WindShiftMeters", 0.12f, 0f, 0.4f, "How far (metres) the camera slides back, away from the ship's heading, at full acceleration (1.5 m/s^2); braking slides it forward. 0 = streaks only.");
        // Stored as DriveFieldOfViewDegrees; 0 turns it off.
        WindRushFov = F(c, "Visuals", "DriveFieldOfViewDegrees", 4f, 0f, 12f, "Degrees the view widens while ANY rower on your ship is on the drive (visible to everyone aboard). 0 = off.");
        // A multiplier on forward stroke strength, from 0 to 2.
        BackThrust = F(c, "Steering", "BackwardThrust", 0.8f, 0f, 2f, "How strong a backward stroke is, relative to a forward one.");
        // Stored under the key TurnInThrust.
        InTurnThrust = F(c, "Steering", "TurnInThrust", 0.6f, 0f, 2f, "Turning toward your own side is a reversed stroke: this is how hard it pushes the boat backward (it loses speed).");
        // With the defaults, the turn per stroke goes from 45 degrees at 1 m/s to 15 at 10 m/s.
        TurnDegSlow = F(c, "Steering", "TurnDegreesPerStrokeSlow", 45f, 0f, 120f, "Heading change per turning stroke at 1 m/s or less.");
        TurnDegFast = F(c, "Steering", "TurnDegreesPerStrokeFast", 15f, 0f, 120f, "Heading change per turning stroke at 10 m/s. Between 1 and 10 m/s it is blended.");
        // Stored under the key LockOarToHullPort.
        OarPort = c.Bind("Visuals", "LockOarToHullPort", true, "Pivot the oar on a fixed oar port at the hull instead of the rower's own shoulder-relative point, and show a small oarlock collar there.");
        // Stored under the key ControlsKey, K by default.
        HelpKey = c.Bind("Input", "ControlsKey", new KeyboardShortcut(KeyCode.K), "Pin or unpin the key hints on screen (they also fade in by themselves after you have sat in a seat for 10 s without rowing, and vanish the moment you row or stand up).");

        // This and the three Rig switches plus UseWaveHeight are test toggles in the Advanced
        // section, all on by default.
        AnimateRower = c.Bind("Advanced", "AnimateRower", true, "Drive the rower's body and arms from the rowing animation. Turn OFF to test: if a visual glitch (e.g. the character shaking) disappears, the animation is the cause. The oar, bar, sound and boat physics still work.");
        RigTorso = c.Bind("Advanced", "RigTorso", true, "Lean the spine with the rowing pose. Test switch: turn OFF to see whether the torso is what shakes.");
        RigArms = c.Bind("Advanced", "RigArms", true, "Reach the arms to the oar. Test switch: turn OFF to see whether the arms are what shake.");
        RigHead = c.Bind("Advanced", "RigHead", true, "Keep the head level-ish while rowing. Test switch.");
        UseWaveHeight = c.Bind("Advanced", "UseWaveHeight", true, "Make the oar blade follow the real wave height. Turn OFF to use a flat sea level (a test for jitter).");
        // Ember by default.
        MinigameStyle = c.Bind("Visuals", "MinigameStyle", "Ember", new ConfigDescription("Ember = a glowing ember circles the oar tip's real path with runes and water; Bar = the classic left-to-right bar.", new AcceptableValueList<string>("Ember", "Bar")));
        // Calm by default.
        CapeMode = c.Bind("Visuals", "CapeWhileRowing", "Calm", new ConfigDescription("Cloth (cape) while you row. Calm = the cape ignores the boat's motion so it does not shake; Frozen = the cape is not simulated at all while rowing; Off = leave the cape alone.", new AcceptableValueList<string>("Calm", "Frozen", "Off")));

        // Ranges from 0 to 2 rad/s; 0 turns it off.
        CrabRoll = F(c, "Boost", "CrabRoll", 0.12f, 0f, 2f, "Roll lurch (rad/s) toward the rower's side when someone catches a crab. 0 = off.");
        // Defaults to 0, which turns stamina costs off.
        StaminaPerStroke = F(c, "Realism", "StaminaPerStroke", 0f, 0f, 30f, "Stamina each of YOUR strokes costs. 0 = off (default). When you cannot pay it, the catch fails (exhausted).");
        // Stored as SoreBackAndBlisters in the Realism section.
        Debuffs = c.Bind("Realism", "SoreBackAndBlisters", true, "Misses wear you out: a missed key PRESS (catch off the beat) gives BLISTERED HANDS (a narrower GOOD timing window), a missed key RELEASE (finish off the beat) gives a SORE BACK (weaker strokes). Each stacks to 3 and wears off.");
        // Ranges from 5 to 300 s per stack.
        DebuffSeconds = F(c, "Realism", "DebuffSeconds", 45f, 5f, 300f, "Seconds for one stack of sore back or blisters to wear off.");
        // Ranges from 0 to 0.3 per stack.
        DebuffStrength = F(c, "Realism", "DebuffStrengthPerStack", 0.08f, 0f, 0.3f, "Per stack: sore back cuts stroke strength by this fraction; blisters narrow the GOOD window by this fraction.");
        // Stored under the key ClaimBoatWhenRowingAlone.
        ClaimOwnership = c.Bind("Realism", "ClaimBoatWhenRowingAlone", true, "If you row a boat whose owner is not aboard (so the owner's client would not apply your thrust), take over simulating it. Only done after a short back-off.");
        // Stored as BoardingRampSeconds, with a minimum of 0.1 s.
        PassengerRampSeconds = F(c, "Realism", "BoardingRampSeconds", 2.5f, 0.1f, 10f, "Seconds the passenger thrust takes to build up or fade when people board or leave, so jumping on never jolts the boat.");
        // Ranges from 20 to 300 m.
        CullDistance = F(c, "Performance", "AnimationCullMeters", 80f, 20f, 300f, "Other players' rowing animation and oar are skipped beyond this distance.");
        // Ranges from 0 to 3 m/s.
        CrabSlowdown = F(c, "Boost", "CrabSlowdown", 0.6f, 0f, 3f, "Instant speed lost (m/s) when someone catches a crab (missed catch).");
        // Stored under the key PassengerThrust.
        PerPassenger = F(c, "Boost", "PassengerThrust", 0.1f, 0f, 3f, "ADDED forward acceleration (m/s^2) per extra player aboard while someone is rowing or the boat is under way.");
        // Stored under the key RowerThrust.
        PerRower = F(c, "Boost", "RowerThrust", 0.55f, 0f, 5f, "ADDED forward acceleration (m/s^2) from each rower at perfect stroke strength. It is added on top of sail / other thrust, not multiplied with it. Tune this first.");
        // Stored under the key SyncThrust.
        SyncBonus = F(c, "Boost", "SyncThrust", 0.15f, 0f, 3f, "ADDED acceleration (m/s^2) for every additional rower who lands a good stroke together with the first.");
        // Stored under the key MaxRowThrust, ranging from 0 to 20 with a default of 4.
        MaxBoost = F(c, "Boost", "MaxRowThrust", 4f, 0f, 20f, "Cap on the total ADDED acceleration (m/s^2) from the crew.");
        // Ranges from 2 to 20 m/s.
        HullSpeed = F(c, "Drag", "HullSpeedMetersPerSecond", 6f, 2f, 20f, "Speed at which wave-making drag becomes large (a displacement hull's practical speed limit, about 1.34 x sqrt(waterline length in feet) knots; ~6 m/s suits a longship). Rowing can push past it only at a steep cost.");
        // Ranges from 0 to 5; 0 removes the extra drag.
        DragStrength = F(c, "Drag", "DragStrength", 1f, 0f, 5f, "Scales the drag that resists the speed rowing adds. 0 = no extra drag.");
        // Ranges from 0.5 to 10 s.
        BoostDuration = F(c, "Boost", "StrokeBoostSeconds", 3f, 0.5f, 10f, "How long one stroke's boost lasts (linear fade). Should be a bit over one stroke period (2.4s).");
        // Capped at 0.08 s; StaticGrade subtracts it from every error.
        LatencyGrace = F(c, "Minigame", "LatencyGraceSeconds", 0.02f, 0f, 0.08f, "A tiny allowance (seconds) added to every timing window, GOOD and PERFECT, to make up for input and audio latency. 0.02 is barely perceptible. Applies to rowing and drumming.");
        // StaticGrade floors it at 0.025 s, below this entry's own 0.03 minimum.
        PerfectSeconds = F(c, "Minigame", "PerfectWindowSeconds", 0.13f, 0.03f, 0.4f, "Timing error (seconds) still counted PERFECT, for both catch and finish.");
        // Its range overlaps PerfectSeconds, so it can be set below the perfect window;
        // StaticGrade then moves the good edge to perfect + 0.03.
        GoodSeconds = F(c, "Minigame", "GoodWindowSeconds", 0.3f, 0.08f, 0.6f, "Timing error (seconds) still counted GOOD. Beyond this is a miss.");
        // Ranges from 0.05 to 1 s.
        PressCooldown = F(c, "Minigame", "PressCooldownSeconds", 0.25f, 0.05f, 1f, "Minimum time after a release before the next catch.");
        // Ranges from 3 to 120 s.
        IdleTimeout = F(c, "Minigame", "IdleTimeoutSeconds", 12f, 3f, 120f, "Stop rowing after this long without a stroke.");
        // Stored in the Steering section, on by default.
        MissSteering = c.Bind("Steering", "MissSteering", true, "Missed catches veer the boat. Too early: toward the rower's side. Too late: away from it. Rowers seated on the centreline do not steer.");
        // Stored under the key TurnKick.
        TurnImpulse = F(c, "Steering", "TurnKick", 0.25f, 0f, 2f, "Instant yaw speed kick (rad/s) the moment a miss lands. Raise this first if misses do not turn the boat enough.");
        // Stored under the key TurnAcceleration.
        TurnStrength = F(c, "Steering", "TurnAcceleration", 0.9f, 0f, 5f, "Sustained yaw acceleration (rad/s^2) after a miss, fading out over TurnSeconds.");
        // Stored under the key TurnSeconds.
        TurnDuration = F(c, "Steering", "TurnSeconds", 1.6f, 0.2f, 6f, "How long a miss keeps veering the boat (linear fade).");
        // May be negative, down to -0.2 m.
        OarlockDrop = F(c, "Visuals", "OarlockBelowShoulderMeters", 0.1f, -0.2f, 0.8f, "How far below the rower's shoulders the oarlock sits. Raise it if the blade floats above the water.");
    }
}
