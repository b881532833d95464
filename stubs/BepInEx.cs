// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): paths, the .cfg config file and the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        private static string _root, _config, _plugins;
        private static string Dir(string p) { Directory.CreateDirectory(p); return p; }
        /// <summary>
        /// In this stub, reading any of these paths creates its directory, and each one has a
        /// public setter. In BepInEx the Paths properties are plain values set by the loader, and
        /// reading them creates nothing.
        /// </summary>
        public static string BepInExRootPath { get => Dir(_root ?? Path.Combine(Environment.CurrentDirectory, "BepInEx")); set => _root = value; }
        public static string ConfigPath { get => Dir(_config ?? Path.Combine(BepInExRootPath, "config")); set => _config = value; }
        public static string PluginPath { get => Dir(_plugins ?? Path.Combine(BepInExRootPath, "plugins")); set => _plugins = value; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = Version.TryParse(version, out var v) ? v : new Version(0, 0); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute, this stub makes up metadata from the type's name.
            // BepInEx instead throws and refuses to create a plug-in whose class lacks the
            // attribute.
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type t) { ValueType = t; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlText.Write(MinValue, typeof(T)) + " To " + TomlText.Write(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlText.Write(x, typeof(T))));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        { ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc ?? ConfigDescription.Empty; }
        protected T Clamp<T>(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        public string GetSerializedValue() => TomlText.Write(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            if (TomlText.TryRead(value, SettingType, out object v)) BoxedValue = v;
            else System.Console.Out.WriteLine("[Warning:BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: " + value);
        }
        public void WriteDescription(TextWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string l in Description.Description.Replace("\r", "").Split('\n')) w.WriteLine("## " + l);
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlText.Write(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
        protected void Changed() { ConfigFile.OnSettingChanged(this); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc) : base(file, def, typeof(T), defaultValue, desc)
        {
            SettingChanged += (s, e) => Changed();
            _value = Clamp(defaultValue);
        }
        public T Value
        {
            get => _value;
            set { value = Clamp(value); if (Equals(_value, value)) return; _value = value; SettingChanged?.Invoke(this, EventArgs.Empty); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase e) { ChangedSetting = e; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private readonly object _lock = new object();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            lock (_lock)
            {
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                _orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string val = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out var e)) e.SetSerializedValue(val); else _orphans[def] = val;
                }
                SaveOnConfigSet = save;
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                using (var w = new StringWriter(sb, CultureInfo.InvariantCulture))
                {
                    w.NewLine = "\n";
                    if (_owner != null) { w.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version); w.WriteLine("## Plugin GUID: " + _owner.GUID); w.WriteLine(); }
                    var all = _entries.Select(kv => (kv.Key, kv.Value, (string)null)).Concat(_orphans.Select(kv => (kv.Key, (ConfigEntryBase)null, kv.Value)));
                    foreach (var sec in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine("[" + sec.Key + "]");
                        w.WriteLine();
                        foreach (var (def, entry, orphan) in sec.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                        {
                            entry?.WriteDescription(w);
                            w.WriteLine(def.Key + " = " + (entry != null ? entry.GetSerializedValue() : orphan));
                            w.WriteLine();
                        }
                    }
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlText.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            lock (_lock)
            {
                var def = new ConfigDefinition(section, key);
                if (_entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
                var e = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                _entries[def] = e;
                if (_orphans.TryGetValue(def, out string raw)) { bool save = SaveOnConfigSet; SaveOnConfigSet = false; e.SetSerializedValue(raw); SaveOnConfigSet = save; _orphans.Remove(def); }
                if (SaveOnConfigSet) Save();
                return e;
            }
        }

        internal void OnSettingChanged(ConfigEntryBase e)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(e));
            if (SaveOnConfigSet) Save();
        }
    }

    internal static class TomlText
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static bool CanConvert(Type t) => t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(long) || t.IsEnum || t == typeof(KeyboardShortcut);
        public static string Write(object v, Type t)
        {
            if (v == null) return "";
            if (v is bool b) return b ? "true" : "false";
            if (v is float f) return f.ToString("R", Inv);
            if (v is double d) return d.ToString("R", Inv);
            if (v is IFormattable fm) return fm.ToString(null, Inv);
            return v.ToString();
        }
        public static bool TryRead(string s, Type t, out object v)
        {
            v = null;
            s = s ?? "";
            if (t == typeof(string)) { v = s; return true; }
            if (t == typeof(bool)) { if (bool.TryParse(s, out bool b)) v = b; }
            else if (t == typeof(int)) { if (int.TryParse(s, NumberStyles.Integer, Inv, out int i)) v = i; }
            else if (t == typeof(long)) { if (long.TryParse(s, NumberStyles.Integer, Inv, out long l)) v = l; }
            else if (t == typeof(float)) { if (float.TryParse(s, NumberStyles.Float, Inv, out float f)) v = f; }
            else if (t == typeof(double)) { if (double.TryParse(s, NumberStyles.Float, Inv, out double d)) v = d; }
            else if (t.IsEnum) { if (Enum.TryParse(t, s, true, out object e)) v = e; }
            else if (t == typeof(KeyboardShortcut)) v = KeyboardShortcut.Deserialize(s);
            return v != null;
        }
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] _keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = mainKey == KeyCode.None ? new KeyCode[0]
                : new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(m => m != mainKey && m != KeyCode.None).Distinct()).ToArray();
        }
        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _keys == null ? Enumerable.Empty<KeyCode>() : _keys.Skip(1);
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = new List<KeyCode>();
            foreach (string p in (str ?? "").Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Enum.TryParse(p.Trim(), true, out KeyCode k)) { System.Console.Out.WriteLine("[Warning:BepInEx] Failed to read keybind from settings: " + str); return Empty; }
                keys.Add(k);
            }
            return keys.Count == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        public string Serialize() => _keys == null ? "" : string.Join(" + ", _keys);
        public override string ToString() => Serialize();
        public bool Equals(KeyboardShortcut o) => MainKey == o.MainKey && Modifiers.SequenceEqual(o.Modifiers);
        public override bool Equals(object o) => o is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() { int h = (int)MainKey; foreach (KeyCode m in Modifiers) h = h * 31 + (int)m; return h; }
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        private static readonly object Lock = new object();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            // Here each entry goes straight to standard output, with the level padded to seven
            // characters. In BepInEx a ManualLogSource only raises log events, which registered
            // listeners such as the console and the disk log then write.
            lock (Lock) { System.Console.Out.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data); System.Console.Out.Flush(); }
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
