/*
 * Runs a client-side rowing and drumming mod as a BepInEx plugin. When a new plugin version is
 * first loaded, the static constructor backs up and removes the old config file. It saves the
 * player's tutorial answer to a key=value state file so Awake can put it back after the config is
 * bound, and it removes stale backups and lower-versioned copies of the plugin DLL. Each frame,
 * Update attaches CrewShip and CrewRig components, finds which ship the local player is aboard,
 * and starts or stops rowing. It turns arrow-key presses into strokes that are timed against the
 * ship's beat phase. Per, PhaseNow and Drv read the rowing ship first, then the ship the player is
 * aboard, then Beat defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DifferentStrokes
{
    [BepInPlugin(Guid, PluginName, Version)]
    public partial class DifferentStrokesPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.differentstrokes.valheim";
        public const string PluginName = "DifferentStrokes";
        public const string Version = "4.16.0";
        internal static ManualLogSource Log;
        /// <summary>
        /// Runs before any instance is constructed, so the config reset happens before Awake calls
        /// Cfg.Bind. Every exception is swallowed, so a file-system error cannot stop the plugin
        /// from loading.
        /// </summary>
        static DifferentStrokesPlugin()
        {
            try
            {
                string cfgDir = BepInEx.Paths.ConfigPath;
                string cfg = Path.Combine(cfgDir, Guid + ".cfg");
                string verFile = Path.Combine(cfgDir, Guid + ".version");
                // A missing version file gives null, which never equals Version, so a first
                // install also takes the reset path.
                string launched = File.Exists(verFile) ? File.ReadAllText(verFile).Trim() : null;
                if (launched != Version)
                {
                    string backup = null;
                    if (File.Exists(cfg))
                    {
                        try
                        {
                            // The raw text is matched because the config is not bound yet. Only an
                            // Accepted or Declined answer is carried; any other value leaves the
                            // state file untouched.
                            Match m = Regex.Match(File.ReadAllText(cfg),
                                @"^\s*TutorialChoice\s*=\s*(Accepted|Declined)\s*$", RegexOptions.Multiline);
                            if (m.Success)
                            {
                                // Reads and merges into the existing state, so other keys in the
                                // state file are kept.
                                Dictionary<string, string> carry = ReadState();
                                carry["TutorialCarry"] = m.Groups[1].Value;
                                WriteState(carry);
                            }
                        }
                        catch (Exception) { }
                        // For example, an upgrade from 4.15.0 produces "…cfg.bak-4.15.0". Without
                        // a version file the suffix is "bak-old".
                        backup = cfg + ".bak-" + (launched ?? "old");
                        File.Copy(cfg, backup, true);
                        // Deleting the file means that binding later recreates every entry from
                        // its default.
                        File.Delete(cfg);
                    }
                    // Written even when no config file existed, so the reset path runs once per
                    // version.
                    File.WriteAllText(verFile, Version);
                    // The new backup is passed along so that the cleanup keeps it and removes only
                    // earlier backups.
                    CleanOldFiles(cfgDir, cfg, backup);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// _startLocal holds the seat position in the rowing ship's local space. Update stops
        /// rowing once the player drifts more than 0.9 m from that point after transforming it back
        /// to world space. _lastActivity drives the idle timeout.
        /// </summary>
        private bool _rowing;
        private CrewShip _rowShip, _aboardShip;
        private Vector3 _startLocal;
        private float _lastActivity, _nextStrokeOk, _boardedAt;
        private int _streak;

        private double _gLast;
        private Vector3 _gPos;
        private float _gSpeed, _gAcc;
        private bool _gHave;

        private GUIStyle _tiny, _tinyR, _tinyC;

        private float _txtNext;
        private float _gLo;
        private bool _keysPinned;
        private float _modeAt;
        private float _nextEndLog;

        /// <summary>
        /// While _holding is true, _oarPos moves toward 1 over Drv·Per seconds. After release it
        /// returns to 0 over (1−Drv)·Per seconds.
        /// </summary>
        private bool _holding, _failed, _exhausted;
        private bool _haveYaw;
        private float _lastYaw;
        private float _holdStart, _catchQ, _oarPos;
        private bool _rev, _pressRev, _releaseRev;
        private float _pressErrSec, _pressPath, _releasePath;
        private float _untilCatch, _untilFinish;
        private float _pressPhase, _releasePhase;
        private float _tickCatchUntil, _tickFinishUntil;

        /// <summary>
        /// _nextScan limits Scan to one run every 2 s, and _nextStatus limits Evaluate to one call
        /// every 0.1 s. _fbShips caches a fallback ship list that is refreshed at most every 3 s.
        /// </summary>
        private float _nextScan, _nextStatus, _nextHud;
        private Ship[] _fbShips; private float _fbAt;
        private bool _wasSeated;
        private int _strokesDone;

        private bool _hudOff;
        private string _exclRaw;
        private int _blister, _sore;
        private float _blisterAt, _soreAt;
        private GUIStyle _left, _right;

        private CrewStatus _status;
        private GUIStyle _label, _small;

        private static bool _patched;

        const float KeyBuffer = 0.30f;

        private float _shBlAt, _shSoAt;
        private int _blisterEvt, _soreEvt, _shBlEvt, _shSoEvt;
        private GUIStyle _sigBig, _sigLab;
        private static readonly GUIContent _measure = new GUIContent();
        private static readonly Dictionary<long, Dictionary<string, float>> _widths =
            new Dictionary<long, Dictionary<string, float>>();
        private static int _widthCount;
        private float _th1, _th2, _th3, _thAt;
        private static readonly Color[] SigCol = new Color[]
        {
            new Color(0.55f, 0.88f, 0.55f), new Color(1f, 0.82f, 0.30f), new Color(1f, 0.55f, 0.22f), new Color(0.55f, 0.82f, 1f)
        };
        const float GuideSeconds = 9f;

        private float _hintA;
        private float _seBottom, _seAt;
        private RectTransform _seRoot;

        private GUIStyle _hKey, _hAct, _hHead;

        private bool _evtCatch, _evtFinish;
        private bool _emberFailLogged;

        /// <summary>
        /// IntroOpen is cleared whenever there is no local player or the mod is disabled. The
        /// blocked-input log also reports it as "popup".
        /// </summary>
        internal static bool IntroOpen;
        internal static int IntroDrawFrame = -99;
        internal static float IntroClosedAt = -99f;
        internal static int IntroEscFrame = -99;
        private static bool _guardsDead;
        private static Harmony _introHarmony;
        private int _introPage;
        private GUIStyle _introBody;
        private float _paceVis;
        private FieldInfo _fYaw, _fPitch;
        private object _lockYaw;
        private float _lockPitch;
        private bool _lockOk;
        private const int IntroPages = 5;
        private float _pageAt;

        /// <summary>
        /// Slash with either Shift key; the hint text shows this shortcut as "[?]".
        /// </summary>
        private static readonly KeyboardShortcut QuestionLeftShift = new KeyboardShortcut(KeyCode.Slash, KeyCode.LeftShift);
        private static readonly KeyboardShortcut QuestionRightShift = new KeyboardShortcut(KeyCode.Slash, KeyCode.RightShift);
        internal static bool InviteMode;
        private Vector2 _io;
        private const float PagesW = 1120f, PagesH = 760f;
        private static readonly Color Amber = new Color(1f, 0.58f, 0.18f);
        private static readonly Color Hot   = new Color(1f, 0.88f, 0.50f);
        private static readonly Color Ink   = new Color(0.04f, 0.03f, 0.025f);
        private static readonly Color CardC = new Color(0.040f, 0.030f, 0.020f, 0.62f);
        private static readonly Color Dim   = new Color(1f, 0.97f, 0.90f, 0.55f);
        private static readonly string[] TabNames = { "ROWING", "STEERING", "DEBUFFS", "DRUMMING", "SIGNATURES" };
        private GUIStyle _stH, _stB;
        private float _dmU;
        private int _dmEvt;
        private float _dmBase;
        private float _sigLvAt;
        private const float InviteW = 760f, InviteH = 290f;

        private static bool _inputPatched;
        private static Harmony _inputHarmony;
        internal static bool _guardOff;

        private CrewShip _probeShipSeen;
        private PetProbeHold _probeHold;
        /// <summary>
        /// ProbeBones and ProbeNames are parallel arrays of 17 entries. The name array at the same
        /// index lists the alternative transform names tried for that bone.
        /// </summary>
        private static readonly HumanBodyBones[] ProbeBones = new HumanBodyBones[]
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.Neck, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot
        };
        private static readonly string[][] ProbeNames = new string[][]
        {
            new string[] { "Hips" }, new string[] { "Spine" }, new string[] { "Spine1" }, new string[] { "Neck" }, new string[] { "Head" },
            new string[] { "LeftArm", "LeftUpperArm" }, new string[] { "LeftForeArm", "LeftLowerArm" }, new string[] { "LeftHand" },
            new string[] { "RightArm", "RightUpperArm" }, new string[] { "RightForeArm", "RightLowerArm" }, new string[] { "RightHand" },
            new string[] { "LeftUpLeg", "LeftUpperLeg", "LeftThigh" }, new string[] { "LeftLeg", "LeftLowerLeg", "LeftCalf", "LeftShin" }, new string[] { "LeftFoot" },
            new string[] { "RightUpLeg", "RightUpperLeg", "RightThigh" }, new string[] { "RightLeg", "RightLowerLeg", "RightCalf", "RightShin" }, new string[] { "RightFoot" }
        };
        private static FieldInfo _fAnim, _fHealth;

        private bool _volOpen;
        private float _volTap;
        private GameObject _mmRoot;

        internal static DifferentStrokesPlugin Inst;
        private float _driveEnv, _driveFov;
        private float _accAvg, _windI;
        private float _dA;
        private Vector3 _shiftNow;

        private Camera _mainCam, _cam;
        private float _savedFov;
        private Vector3 _savedPos;
        private Quaternion _savedRot;
        private bool _camApplied;
        private float _appFov;
        private Vector3 _appPos;
        private Quaternion _appRot;

        /// <summary>
        /// Reflection handle to EnemyHud's private m_huds field.
        /// </summary>
        private static readonly FieldInfo HudsF = AccessTools.Field(typeof(EnemyHud), "m_huds");
        private static FieldInfo _hdChar, _hdGui;

        private bool _tagFail;

        private bool _drumming;
        private CrewShip _drumShip;
        private float _drumCad;
        private float _drumLastAct;
        private float _drumFlashUntil, _drumTickUntil, _drumTickPhase;
        private long _drumJudged;
        private bool _drumFree;
        private float _freeEnergy, _freeNext;
        /// <summary>
        /// Each pattern has four rows of three entries. Rows 0, 2 and 3 are built by M from lists
        /// of step indices, and row 1 is literal.
        /// </summary>
        private static readonly int[][] PatA = new int[][] {
            new int[] { M(new int[] { 0,3,6,9,12 }), M(new int[] { 0,3,5,6,9,11,12 }), M(new int[] { 0,2,3,5,6,8,9,11,12,14 }) },
            new int[] { 85, 53, 89 },
            new int[] { M(new int[] { 0,3 }), M(new int[] { 0,2,3 }), M(new int[] { 0,2,3,5 }) },
            new int[] { M(new int[] { 0,3 }), M(new int[] { 0,2,3 }), M(new int[] { 0,2,3,5 }) } };
        private static readonly int[][] PatB = new int[][] {
            new int[] { M(new int[] { 0,3,6,9,12,13,14 }), M(new int[] { 0,3,5,6,8,9,12,13,14 }), M(new int[] { 0,2,3,5,6,8,9,11,12,13,14 }) },
            new int[] { 117, 245, 253 },
            new int[] { M(new int[] { 0,3,4 }), M(new int[] { 0,2,3,4,5 }), M(new int[] { 0,1,2,3,4,5 }) },
            new int[] { M(new int[] { 0,3,4,5 }), M(new int[] { 0,2,3,4,5 }), M(new int[] { 0,1,2,3,4,5 }) } };
        private int _drumStreak;
        private float _drumHb;
        private int _drumEvt;
        private int[] _dTarget, _dRes;

        /// <summary>
        /// First deletes every "&lt;cfg&gt;.bak-*" file except keepBackup. When no config existed,
        /// keepBackup is null and all backups go. Each deletion fails on its own without stopping
        /// the rest.
        /// </summary>
        static void CleanOldFiles(string cfgDir, string cfg, string keepBackup)
        {
            try
            {
                foreach (string b in Directory.GetFiles(cfgDir, Path.GetFileName(cfg) + ".bak-*"))
                    if (keepBackup == null || !string.Equals(b, keepBackup, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(b); } catch (Exception) { }
            }
            catch (Exception) { }

            try
            {
                // Compares full paths, case-insensitively, so this DLL is not mistaken for another
                // copy.
                string me = Path.GetFullPath(typeof(DifferentStrokesPlugin).Assembly.Location);
                string myDir = Path.GetDirectoryName(me);
                string root = Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/');

                try
                {
                    // Removes a "sounds" folder next to this DLL.
                    string old = Path.Combine(myDir, "sounds");
                    if (Directory.Exists(old)) Directory.Delete(old, true);
                }
                catch (Exception) { }

                Version mine = ParseVer(FileVersionInfo.GetVersionInfo(me).FileVersion);
                // Searches the whole plugins tree for other copies of the DLL.
                foreach (string other in Directory.GetFiles(root, "DifferentStrokes.dll", SearchOption.AllDirectories))
                {
                    string full = Path.GetFullPath(other);
                    if (string.Equals(full, me, StringComparison.OrdinalIgnoreCase)) continue;
                    Version v = ParseVer(FileVersionInfo.GetVersionInfo(full).FileVersion);
                    // A copy is kept only when both versions parse and the other one is newer. If
                    // either version is unreadable, the copy is deleted. Example: with mine =
                    // 4.16.0, a copy at 4.15.2 is deleted and one at 5.0 is kept.
                    if (mine != null && v != null && v > mine) continue;
                    string dir = Path.GetDirectoryName(full);
                    // If the DLL cannot be deleted, its folder is left as it is.
                    try { File.Delete(full); } catch (Exception) { continue; }
                    // For a copy lying directly in the plugins root, only the DLL is removed, so
                    // package files in the shared root are not touched.
                    if (string.Equals(dir.TrimEnd('\\', '/'), root, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (string f in new string[] { "manifest.json", "README.md", "icon.png", "CHANGELOG.md" })
                        try { File.Delete(Path.Combine(dir, f)); } catch (Exception) { }
                    try
                    {
                        string s = Path.Combine(dir, "sounds");
                        if (Directory.Exists(s)) Directory.Delete(s, true);
                    }
                    catch (Exception) { }
                    try
                    {
                        // The folder is removed only once the known package files are gone and it
                        // is empty.
                        if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns null for null, empty or unparsable text; FileVersion itself may be null.
        /// </summary>
        static Version ParseVer(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            Version v;
            return System.Version.TryParse(s, out v) ? v : null;
        }

        static string StatePath { get { return Path.Combine(Paths.ConfigPath, "veldetec.differentstrokes.state"); } }
        static Dictionary<string, string> ReadState()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(StatePath)) return d;
                foreach (string line in File.ReadAllLines(StatePath))
                {
                    // Splits at the first '=', so a value may itself contain '='. Lines without
                    // '=' or starting with '=' are skipped, and a later duplicate key overwrites
                    // an earlier one.
                    int i = line.IndexOf('=');
                    if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            catch (Exception) { }
            return d;
        }
        /// <summary>
        /// Replaces the whole file with the dictionary's contents; write errors are ignored.
        /// </summary>
        static void WriteState(Dictionary<string, string> d)
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> kv in d) lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(StatePath, lines.ToArray());
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Needs Cfg.TutorialChoice to be bound, so Awake calls it after Cfg.Bind. It drops any
        /// IntroHidden key. It applies the carried answer only if the current choice is still
        /// NotAsked, and it then removes TutorialCarry even if the answer did not parse.
        /// </summary>
        static void ApplyTutorialCarry()
        {
            try
            {
                Dictionary<string, string> d = ReadState();
                bool hadIntro = d.Remove("IntroHidden");
                string carry;
                if (!d.TryGetValue("TutorialCarry", out carry))
                {
                    // Rewrites the file only when an IntroHidden key was actually removed.
                    if (hadIntro) WriteState(d);
                    return;
                }
                TutorialAnswer a;
                if (Cfg.TutorialChoice.Value == TutorialAnswer.NotAsked &&
                    Enum.TryParse(carry, out a)) Cfg.TutorialChoice.Value = a;
                d.Remove("TutorialCarry");
                WriteState(d);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Rebuilds the HUD strings at most every 0.2 s of unscaled time. The rower thresholds are
        /// refreshed at most every 0.5 s from whichever ship is current.
        /// </summary>
        private void RefreshTexts()
        {
            if (Time.unscaledTime < _txtNext) return;
            _txtNext = Time.unscaledTime + 0.20f;
            if (Time.unscaledTime > _thAt)
            {
                _thAt = Time.unscaledTime + 0.5f;
                CrewShip s = _rowShip != null ? _rowShip : _aboardShip;
                if (s != null) CrewShip.Thresholds(s.RowerCount, out _th1, out _th2, out _th3);
            }
            _tHint = "Press an arrow key to sit and row      [?] how to play      [" + KeyLabel(Cfg.HelpKey.Value) + "] key list";
            _tHold = "HOLD an arrow at the " + (_rev ? "FINISH end" : "CATCH") + ", RELEASE at the " + (_rev ? "CATCH end" : "FINISH") +
                     "      up / down: forward / back      left / right: turn      [" + KeyLabel(Cfg.SwapKey.Value) + "] swaps side";
            // Example: if RhythmFor returns 0.12, the text reads "+12% speed". From a streak of 10
            // upward it adds "(MAX)".
            _tRhythm = "PERFECT STROKES  " + _streak + "    +" + Mathf.RoundToInt(Cfg.RhythmFor(_streak) * 100f) + "% speed" +
                       (_streak >= 10 ? "  (MAX)" : "");
            _tPerfect = _tRhythm;
            _tGA = "acceleration";
            _tGV = "speed";
            _tDrumHold = _drumFree
                ? "FREESTYLE: play the three zones as you like      [" + KeyLabel(Cfg.DrumModeKey.Value) + "] back to the beat game"
                : "TAP [" + KeyLabel(Cfg.DrumKey.Value) + "] as each glowing stone reaches the line      [" + KeyLabel(Cfg.DrumModeKey.Value) + "] freestyle      arrow key: back to rowing";
            // Example: with cadence 0.8, DrumBonusBase 0.1 and DrumGroove 0, the thrust shows 8%;
            // with DrumGroove 1 it shows 12%. The groove counter appears from a streak of 3.
            _tDrumCad = "CADENCE " + Mathf.RoundToInt(_drumCad * 100f) + "%   crew +" + Mathf.RoundToInt(_drumCad * Cfg.DrumBonusBase.Value * (1f + 0.5f * DrumGroove) * 100f) + "% thrust" +
                        (_drumStreak >= 3 ? "    GROOVE x" + _drumStreak : "");
            // Freestyle overrides the cadence text and leaves out the groove multiplier.
            if (_drumFree) _tDrumCad = "FREESTYLE   crew +" + Mathf.RoundToInt(_drumCad * Cfg.DrumBonusBase.Value * 100f) + "% thrust";
            // The separator appears only when both debuffs are present; with neither, the string
            // is empty.
            _tDebuff = (_sore > 0 ? "SORE BACK x" + _sore : "") + (_sore > 0 && _blister > 0 ? "     " : "") +
                       (_blister > 0 ? "BLISTERED HANDS x" + _blister : "");
        }

        /// <summary>
        /// The beat period comes from the ship being rowed, then the ship the player is aboard, and
        /// otherwise Beat.Bar.
        /// </summary>
        double Per { get { return _rowShip != null ? _rowShip.Period : (_aboardShip != null ? _aboardShip.Period : Beat.Bar); } }
        /// <summary>
        /// Phase is read at Compat.NetTime rather than local frame time. Without any ship it falls
        /// back to Beat.Phase over Beat.Bar.
        /// </summary>
        double PhaseNow()
        {
            CrewShip s = _rowShip != null ? _rowShip : _aboardShip;
            double now = Compat.NetTime();
            return s != null ? s.PhaseAt(now) : Beat.Phase(now, Beat.Bar);
        }
        /// <summary>
        /// Drive fraction of the period used for the oar timing, defaulting to 0.5 without a ship.
        /// </summary>
        float Drv { get { return _rowShip != null ? _rowShip.Drive : (_aboardShip != null ? _aboardShip.Drive : 0.5f); } }
        /// <summary>
        /// Only manual calls restart the guide by stamping _sitAt.
        /// </summary>
        void FlashGuide(bool manual) { if (!manual) return; _sitAt = Time.time; }

        /// <summary>
        /// Headless instances disable themselves before Inst is set, so Inst stays null there.
        /// useGUILayout = false makes Unity skip the IMGUI layout pass for this component.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            if (Application.isBatchMode) { Log.LogInfo("DifferentStrokes is client-side only; disabled in headless mode."); enabled = false; return; }
            Cfg.Bind(Config);
            ApplyTutorialCarry();
            Compat.SelfCheck(Log);

            Inst = this;
            useGUILayout = false;
            gameObject.AddComponent<CamApply>();
            Log.LogInfo("DifferentStrokes " + Version + " loaded (two optional, guarded Harmony patches are applied only when you open the pop-up / start rowing).");
        }
        /// <summary>
        /// The synth is built only if music is enabled at start.
        /// </summary>
        void Start()
        {
            if (Cfg.MusicEnabled.Value) Synth.Build();
        }
        /// <summary>
        /// Puts the camera back, then ends any active rowing or drumming through their normal stop
        /// methods.
        /// </summary>
        void OnDestroy()
        {
            RestoreCam();
            Player p = Player.m_localPlayer;
            if (_rowing && p != null) StopRowing(p, Compat.GetZdo(p));
            if (_drumming && p != null) StopDrumming(Compat.GetZdo(p));
        }

        /// <summary>
        /// Each frame runs in this order: synth and debuffs, then ship scan and ship detection,
        /// invite, hints and intro, then keys, then rowing start and stop, then stroke input, and
        /// finally the status refresh.
        /// </summary>
        void Update()
        {
            // These run before the player check, so they keep ticking on menus and while disabled.
            Synth.Pump();
            TickDebuffs();
            Player p = Player.m_localPlayer;
            UpdateWind(p);
            // With no player or the mod disabled, all rowing, drumming and stroke state is
            // cleared. The ship's LocalRowing flag is dropped as well.
            if (p == null || !Cfg.Enabled.Value)
            {
                IntroOpen = false;
                ResetStroke();
                _drumming = false;
                _drumShip = null;
                if (_rowShip != null) _rowShip.LocalRowing = false;
                _rowing = false; _rowShip = null; _aboardShip = null;
                return;
            }

            if (Time.time >= _nextScan) { _nextScan = Time.time + 2.0f; Scan(); }

            CrewShip before = _aboardShip;
            CrewShip now = FindShip(p);
            // _boardedAt is restamped on any change, including stepping off a ship (now becomes
            // null).
            if (now != before) { _aboardShip = now; _boardedAt = Time.time; }

            bool seated = now != null && Compat.IsSeated(p);
            // The invite opens only on the frame that seated goes from false to true.
            if (seated && !_wasSeated) OpenInvite();
            _wasSeated = seated;

            UpdateHints(seated);
            TickIntro(p);

            TickPetProbe(p, now);

            SampleGraph();
            UpdateWindows();
            if (KeyIn.Down(Cfg.GraphKey.Value) && Compat.InputAllowed())
                Cfg.ShowGraph.Value = !Cfg.ShowGraph.Value;
            if (now != null && KeyIn.Down(Cfg.UiKey.Value) && Compat.InputAllowed())
            {
                Cfg.MinimalUi.Value = !Cfg.MinimalUi.Value;
                p.Message(MessageHud.MessageType.TopLeft, Cfg.MinimalUi.Value
                    ? "Minimal UI (" + Cfg.UiKey.Value + " to bring the helpers back)" : "Full UI", 0, null, false);
            }

            ZDO z = Compat.GetZdo(p);
            // Everything below needs the player's ZDO.
            if (z == null) return;

            SyncDebuffs(p, z);

            HandleDrum(p, now, z);

            bool spentRow = false;
            if (_rowing)
            {
                bool stop = false; string why = null;
                // The stop checks are tried in order: leaving the deck or changing ship, moving
                // more than 0.9 m from the seat, then idling past Cfg.IdleTimeout.
                if (now == null || now != _rowShip || p.IsDead() || !now.OnDeck(p, 0.6f)) { stop = true; why = "left the deck / ship changed"; }
                else if ((p.transform.position - _rowShip.transform.TransformPoint(_startLocal)).sqrMagnitude > 0.9f * 0.9f) { stop = true; why = "moved " + (p.transform.position - _rowShip.transform.TransformPoint(_startLocal)).magnitude.ToString("0.00") + " m from the seat"; }
                else if (Time.time - _lastActivity > Cfg.IdleTimeout.Value) { stop = true; why = "idle"; }
                if (stop) { Log.LogInfo("DifferentStrokes: rowing stopped: " + why + " (seated=" + Compat.IsSeated(p) + ", attached=" + p.IsAttached() + ")"); StopRowing(p, z); }
            }
            else if (now != null && !p.IsDead() && !(_drumming && _drumFree))
            {
                // An arrow press starts rowing when the player is aboard and not in freestyle
                // drumming. spentRow stops that same press from also beginning a stroke this
                // frame.
                int startCmd = ReadCmdDown();
                if (startCmd >= 0 && Compat.InputAllowed() && now.OnDeck(p, 0f))
                {
                    if (_drumming) StopDrumming(z);
                    StartRowing(p, now, z);
                    spentRow = true;
                }
            }

            // While rowing unattached, the player is turned by the ship's yaw change since the
            // last frame. Example: the ship turns 2°, so the player is rotated 2° about the up
            // axis.
            if (_rowing && _rowShip != null && !p.IsAttached())
            {
                float y = _rowShip.transform.eulerAngles.y;
                if (_haveYaw)
                {
                    float d = Mathf.DeltaAngle(_lastYaw, y);
                    if (Mathf.Abs(d) > 0.001f)
                        p.transform.rotation = Quaternion.AngleAxis(d, Vector3.up) * p.transform.rotation;
                }
                _lastYaw = y; _haveYaw = true;
            }
            else _haveYaw = false;

            if (_rowing)
            {
                double phase = PhaseNow();
                bool allowed = Compat.InputAllowed();

                // Swapping sides is allowed only between strokes, and the new side is written to
                // the ZDO.
                if (allowed && !_holding && SwapPressed()) { _side = -_side; z.Set(Keys.Side, _side); }

                UpdateKeyStack(allowed, !spentRow);

                if (!_holding)
                {
                    int cmd = NextBufferedCmd();
                    if (cmd >= 0 && !spentRow && allowed)
                    {
                        float downAt = -1f;
                        // Takes the latest press time for that command from the key stack.
                        for (int i = 0; i < _kStack.Count; i++) if (_kStack[i].cmd == cmd) downAt = _kStack[i].t;
                        // A press made before the previous stroke ended is re-judged against the
                        // current phase. Example: with Per 2 s and a phase of 0.2, the error is
                        // 0.4 s. With GoodSeconds 0.25 the limit is 0.30 s, so the buffer is
                        // cleared and the press dropped.
                        if (downAt >= 0f && downAt < _strokeEndAt)
                        {
                            bool rev; float err;
                            Classify(cmd, _side, out rev, out err);
                            // Reversed strokes are measured from a reference shifted by Drv, and
                            // ph·Per converts the phase to seconds.
                            double ph = Beat.Wrap(phase - (rev ? Drv : 0.0));
                            if (Mathf.Abs((float)(ph * Per)) > Cfg.GoodSeconds.Value + 0.05f) { _kStack.Clear(); cmd = -1; }
                        }
                    }
                    // _nextStrokeOk enforces a gap before the next stroke; the stack is cleared
                    // once a stroke begins.
                    if (!spentRow && allowed && Time.time >= _nextStrokeOk && cmd >= 0)
                    {
                        BeginStroke(p, z, phase, cmd);
                        _kStack.Clear();
                    }
                }
                else
                {
                    // Blocked input counts as a release. A stroke times out when held longer than
                    // one period or when its finish error exceeds GoodSeconds + 0.30 s. It is
                    // flagged as a timeout only if the key was not released.
                    bool released = !CmdPressed(_heldCmd) || !allowed;
                    double err = FinishErrSec(phase);
                    bool timedOut = Time.time - _holdStart > Per || (err > Cfg.GoodSeconds.Value + 0.30);
                    // The blocked-input reason is logged at most once every 2 s.
                    if (!allowed && Time.time > _nextEndLog)
                    {
                        _nextEndLog = Time.time + 2.0f;
                        Log.LogInfo("DifferentStrokes: stroke ended because input is blocked (chat=" +
                            (Chat.instance != null && Chat.instance.HasFocus()) + ", menu=" + Menu.IsVisible() +
                            ", inventory=" + InventoryGui.IsVisible() + ", map=" + Minimap.IsOpen() + ", popup=" + IntroOpen + ")");
                    }
                    if (released || timedOut) EndStroke(z, phase, timedOut && !released);
                }

                // Example: with Per 2 s and Drv 0.4, holding brings the oar to 1 in 0.8 s and
                // releasing returns it in 1.2 s.
                if (_holding) _oarPos = Mathf.MoveTowards(_oarPos, 1f, Time.deltaTime / (Drv * (float)Per));
                else _oarPos = Mathf.MoveTowards(_oarPos, 0f, Time.deltaTime / ((1f - Drv) * (float)Per));
            }

            // The crew status is re-evaluated every 0.1 s while the player is aboard, whether
            // rowing or not.
            if (_aboardShip != null && Time.time >= _nextStatus)
            {
                _nextStatus = Time.time + 0.1f;
                _status = _aboardShip.Evaluate();
            }
        }

        /// <summary>
        /// Clips the band [xc−hw, xc+hw] to the strip and draws nothing when it falls outside.
        /// Example: a strip spanning 0–100 with xc 95 and hw 10 fills 85–100.
        /// </summary>
        static void Zone(Rect strip, float xc, float hw, Color col)
        {
            float a = Mathf.Max(strip.x, xc - hw);
            float b = Mathf.Min(strip.xMax, xc + hw);
            if (b > a) Fill(new Rect(a, strip.y, b - a, strip.height), col);
        }

        void Scan()
        {
            // The exclusion list is re-split only when the config string changes. Entries are
            // trimmed, and empty entries never match.
            string ex = Cfg.ExcludedShips.Value;
            if (ex != _exclRaw)
            {
                _exclRaw = ex;
                _excl = ex.Split(',');
                for (int i = 0; i < _excl.Length; i++) _excl[i] = _excl[i].Trim();
            }
            string[] excl = _excl;
            // When Compat gives no list, a FindObjectsOfType result is used, refreshed at most
            // every 3 s.
            IList<Ship> list = Compat.CurrentShips();
            if (list == null)
            {
                if (Time.time > _fbAt) { _fbShips = FindObjectsOfType<Ship>(); _fbAt = Time.time + 3f; }
                list = _fbShips;
            }
            foreach (Ship s in list)
            {
                if (s == null) continue;
                // Each ship gets one CrewShip, and each player gets one CrewRig. Names are
                // compared exactly, with "(Clone)" stripped.
                if (s.GetComponent<CrewShip>() != null) continue;
                string nm = s.name.Replace("(Clone)", "").Trim();
                bool skip = false;
                for (int i = 0; i < excl.Length; i++) { string e = excl[i]; if (e.Length > 0 && e == nm) { skip = true; break; } }
                if (skip) continue;
                s.gameObject.AddComponent<CrewShip>();
            }
            var players = Player.GetAllPlayers();
            for (int k = 0; k < players.Count; k++)
            {
                Player pl = players[k];
                if (pl != null && pl.GetComponent<CrewRig>() == null) pl.gameObject.AddComponent<CrewRig>();
            }
        }
        /// <summary>
        /// Returns the first registered CrewShip that reports the player aboard, or null.
        /// </summary>
        static CrewShip FindShip(Player p)
        {
            for (int i = 0; i < CrewShip.All.Count; i++)
            {
                CrewShip s = CrewShip.All[i];
                if (s != null && s.IsAboard(p)) return s;
            }
            return null;
        }

        /// <summary>
        /// Also resets the perfect-stroke streak, clears the held command and empties the key
        /// buffer.
        /// </summary>
        void ResetStroke()
        {
            _holding = false; _failed = false; _oarPos = 0f; _catchQ = 0f;
            _streak = 0; _rev = false; _heldCmd = -1;
            _kStack.Clear();
        }
    }
}
