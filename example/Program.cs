// The start: does the loader's part (installs the plug-in under ./BepInEx/plugins and adds it to a GameObject) and the
// game's part (a ship on the water with the local player on its deck and a camera behind), then replays a key file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Stubs;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Holds the built world and the replay's reporting state. Start must run first, since Play, Do
    /// and Show all read Ship, Me and Plugin. RunTo advances frames between events, and Do changes
    /// the world.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// This is the height of the deck above the ship's origin. Deck adds it, so y 0 in a key
        /// file means standing on the deck.
        /// </summary>
        public const float DeckY = 0.5f;
        public MonoBehaviour Plugin;
        public Ship Ship;
        public Player Me;
        /// <summary>
        /// Extra players are stored under the name their `player` event gave them, so later `zdo`
        /// events can find them. A repeated name replaces the entry, while the earlier object stays
        /// in the world.
        /// </summary>
        public readonly Dictionary<string, Player> Players = new Dictionary<string, Player>();
        private AudioMixerGroup _sfx;
        /// <summary>
        /// These count the entries of Record.Sounds and SEMan.Log that earlier Show calls already
        /// printed, so each Show lists only what was added since.
        /// </summary>
        private int _sounds, _effects;

        // Adds the plug-in as the loader does, one frame before the world loads, then builds the world.
        public static Host Start(Type plugin)
        {
            Host h = new Host();
            h.Plugin = (MonoBehaviour)new GameObject("BepInEx_Manager").AddComponent(plugin);
            Driver.Frame();
            ZNet.Boot();
            h._sfx = new AudioMixerGroup { name = "SFX" };
            h.Ship = Ship.Spawn("Karve(Clone)", new Vector3(0f, ZoneSystem.instance.m_waterLevel, 0f), new Vector3(3f, 1f, 10f));
            // Deck(1, 0, 0) is the ship-local point (1, 0.5, 0), so the player starts standing on
            // the deck one unit along the ship's x axis.
            h.Me = Player.Spawn("Rower", h.Deck(1f, 0f, 0f), true);
            return h;
        }

        // The ship's speed along its heading.
        public float Speed => Vector3.Dot(Ship.m_body.linearVelocity, Ship.transform.forward);

        // A ship-local spot, Y above the deck.
        public Vector3 Deck(float x, float y, float z) { return Ship.transform.TransformPoint(new Vector3(x, DeckY + y, z)); }

        /// <summary>
        /// Whole frames are stepped until game time reaches t. The 1e-6 margin keeps a time landing
        /// a hair below t from costing one more frame. A t already past runs no frame, so an event
        /// with an earlier time fires at once.
        /// </summary>
        public void RunTo(double t) { while (Time.timeAsDouble + 1e-6 < t) Driver.Frame(); }

        static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        // Replays key-file lines: `SECONDS EVENT ...`, `#` starting a comment.
        public void Play(IEnumerable<string> lines)
        {
            foreach (string raw in lines)
            {
                // Everything from the first `#` on is dropped, so `3.5 tap W  # turn` leaves `3.5
                // tap W`. Blank and comment-only lines are skipped.
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                // The first space or tab splits the time from the event. A line holding only a
                // time has none, so sp is -1 and Substring throws.
                int sp = line.IndexOfAny(new[] { ' ', '\t' });
                RunTo(double.Parse(line.Substring(0, sp), CultureInfo.InvariantCulture));
                // An `end` event stops the replay, and lines after it are never read.
                if (!Do(line.Substring(sp + 1))) return;
            }
        }

        // One key-file event (without its time); false at `end`.
        public bool Do(string ev)
        {
            // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the
            // gaps, so `press   LeftArrow` gives two words.
            string[] w = ev.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            switch (w[0])
            {
                case "press": Driver.Press(Key(w[1])); break;
                case "release": Driver.Release(Key(w[1])); break;
                case "tap": Driver.Tap(Key(w[1])); break;
                // These are ship-local deck offsets, so the same line puts the player at the same
                // spot however the ship has moved.
                case "move": Me.transform.position = Deck(F(w[1]), F(w[2]), F(w[3])); break;
                case "sit": if (w[1] == "on") Me.StartEmote("sit", false); else Me.StopEmote(); break;
                case "helm": if (w[1] == "on") Me.StartShipControl(Ship); else Me.StopShipControl(); break;
                case "menu": Menu.SetVisible(w[1] == "on"); break;
                // The optional fourth word sets the button: `down` gives true, any other word
                // gives false, and a missing word passes null.
                case "mouse": Driver.Mouse(new Vector2(F(w[1]), F(w[2])), w.Length > 3 ? w[3] == "down" : (bool?)null); break;
                case "player":
                    Player p = Player.Spawn(w[1], Deck(F(w[2]), F(w[3]), F(w[4])), false);
                    p.transform.rotation = Ship.transform.rotation;
                    Players[w[1]] = p;
                    break;
                // Every word after the key name is joined with single spaces, so runs of spaces in
                // the value are lost.
                case "zdo": Players[w[1]].GetComponent<ZNetView>().GetZDO().SetText(KeyHash(w[2]), string.Join(" ", w.Skip(3))); break;
                case "tame": Tameable.Spawn(w[1], Deck(F(w[2]), F(w[3]), F(w[4])), Me); break;
                case "show": System.Console.Write(Show()); break;
                case "end": return false;
                // An unknown event throws, which ends the whole run.
                default: throw new FormatException("unknown event: " + ev);
            }
            return true;
        }

        /// <summary>
        /// Names match KeyCode members regardless of case, so `leftarrow` gives KeyCode.LeftArrow.
        /// An unknown name throws ArgumentException.
        /// </summary>
        static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }

        // The plug-in's ZDO keys by name, as Keys.cs holds them.
        Dictionary<string, int> Keys()
        {
            // The public static fields of DifferentStrokes.Keys are read by reflection from the
            // loaded plug-in assembly. The (int) cast throws for any field that is not an int, and
            // the dictionary is rebuilt on every call.
            Type k = Plugin.GetType().Assembly.GetType("DifferentStrokes.Keys");
            return k.GetFields(BindingFlags.Public | BindingFlags.Static).ToDictionary(f => f.Name, f => (int)f.GetValue(null));
        }
        int KeyHash(string name) { return Keys()[name]; }

        // What is on screen and what happened since the last show.
        public string Show()
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("== show at " + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " s");
            // Record.Texts is neither cleared nor counted here, so each show repeats what is still
            // recorded. Distinct drops duplicates, and newlines become ` | ` to keep one line per
            // text.
            foreach (string t in Record.Texts.Distinct()) b.AppendLine("screen: " + t.Replace("\n", " | "));
            foreach (string m in Record.Messages) b.AppendLine("message: " + m);
            // Messages are cleared after printing, while sounds and status lines are tracked by
            // count. Either way, only what is new since the last show is printed.
            Record.Messages.Clear();
            foreach (string s in Record.Sounds.Skip(_sounds)) b.AppendLine("sound: " + s);
            _sounds = Record.Sounds.Count;
            foreach (string s in SEMan.Log.Skip(_effects)) b.AppendLine("status: " + s);
            _effects = SEMan.Log.Count;
            foreach (StatusEffect se in Me.GetSEMan().GetStatusEffects())
                b.AppendLine("status held: " + se.m_name + " [" + se.GetIconText() + "] " + se.GetRemaningTime().ToString("0", CultureInfo.InvariantCulture) + " s");
            // Sorting by name gives a stable order, and the counts are cleared so the next show
            // reports only new particles.
            foreach (KeyValuePair<string, int> p in Record.Particles.OrderBy(p => p.Key)) b.AppendLine("particles: " + p.Key + " " + p.Value);
            Record.Particles.Clear();
            b.AppendLine("ship: speed " + Speed.ToString("0.00", CultureInfo.InvariantCulture) + " m/s, heading "
                + Ship.transform.eulerAngles.y.ToString("0.0", CultureInfo.InvariantCulture) + " deg, setting " + Ship.m_speed);
            if (Camera.main != null) b.AppendLine("camera: fov " + Camera.main.fieldOfView.ToString("0.0", CultureInfo.InvariantCulture));
            foreach (GameObject o in Driver.Live.OfType<GameObject>().Where(o => o.name.StartsWith("DS_") && o.activeInHierarchy))
                b.AppendLine("shown: " + o.name + " at " + o.transform.position.ToString("F2"));
            b.AppendLine("player: emote " + (Me.InEmote() ? Me.m_emote : "none") + ", move " + Me.GetMoveDir().ToString("F2"));
            // ZDO values are keyed by hash. Only the hashes that Keys() names and that the ZDO
            // holds are printed, and they are shown by name.
            Dictionary<int, object> zdo = Me.GetComponent<ZNetView>().GetZDO().GetAll().ToDictionary(p => p.Key, p => p.Value);
            b.AppendLine("zdo: " + string.Join("  ", Keys().Where(k => zdo.ContainsKey(k.Value))
                .Select(k => k.Key + "=" + Convert.ToString(zdo[k.Value], CultureInfo.InvariantCulture))));
            return b.ToString();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // The exit code is 2 when the key file argument is missing, 1 when Driver.Errors
            // recorded anything, and 0 otherwise.
            if (args.Length < 1) { System.Console.Error.WriteLine("usage: example KEYFILE [-batchmode]"); return 2; }
            // This must be set before Install, because Paths.PluginPath is derived from this root.
            Paths.BepInExRootPath = Path.Combine(Environment.CurrentDirectory, "BepInEx");
            Application.isBatchMode = args.Contains("-batchmode");
            Host h = Host.Start(Install());
            h.Play(File.ReadAllLines(args[0]));
            Object.Destroy(h.Plugin.gameObject);
            return Driver.Errors.Count == 0 ? 0 : 1;
        }

        // Copies the built DifferentStrokes.dll into its plug-in folder and loads it from there, as the loader does.
        static Type Install()
        {
            string built = Path.Combine(AppContext.BaseDirectory, "plugin", "DifferentStrokes.dll");
            string dll = Path.Combine(Paths.PluginPath, "DifferentStrokes", "DifferentStrokes.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(dll));
            // The DLL is copied only when the plug-in folder has none or its bytes differ from the
            // built one, so an unchanged file is left in place.
            if (!File.Exists(dll) || !File.ReadAllBytes(dll).SequenceEqual(File.ReadAllBytes(built))) File.Copy(built, dll, true);
            // The plug-in type is the first one deriving from BaseUnityPlugin. If there is none,
            // First throws InvalidOperationException.
            return Assembly.LoadFrom(dll).GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)));
        }
    }
}
