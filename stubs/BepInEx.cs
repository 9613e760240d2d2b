// Stand-in for BepInEx: plug-in attributes, BaseUnityPlugin, the settings file (ConfigFile), log sources and a small chainloader.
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
using Object = UnityEngine.Object;

namespace BepInEx
{
    /// <summary>
    /// Imitates the parts of BepInEx that the plug-in touches: the plug-in attributes and base
    /// class, a chainloader that adds one plug-in to a given object, log sources that feed one
    /// shared log, and settings files kept as sections of key = value lines. Chainloader.Load sets
    /// the settings folder before the BaseUnityPlugin constructor reads it to build Info, Logger
    /// and Config, and ConfigFile then binds each setting to the value found in the file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; } = Array.Empty<BepInIncompatibility>();
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => Metadata == null ? "" : Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        /// <summary>Folder that holds the plug-ins' settings files; the host sets it before loading.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>A plug-in component. Like BepInEx, the constructor reads the BepInPlugin attribute and makes Info, Logger and Config (at Paths.ConfigPath/GUID.cfg).</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute.");
            Info = new PluginInfo
            {
                Metadata = metadata,
                Incompatibilities = GetType().GetCustomAttributes<BepInIncompatibility>().ToArray(),
                Instance = this,
                Location = GetType().Assembly.Location,
            };
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Loads a plug-in onto a host object the way BepInEx does: AddComponent runs the constructor (Info, Logger, Config at
    /// configFolder/GUID.cfg) and then Awake, as Unity does for an active object. PlayerLoop then drives Update and LateUpdate;
    /// the methods below call them directly for hosts that step a plug-in by hand.
    /// </summary>
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// BepInEx finds plug-ins by scanning the assemblies in its plug-in folder; this stub
        /// instead adds the one given type to the given object and points Paths.ConfigPath at
        /// configFolder first, so the plug-in's settings file is made there.
        /// </summary>
        public static T Load<T>(GameObject host, string configFolder) where T : BaseUnityPlugin
        {
            Directory.CreateDirectory(configFolder);
            Paths.ConfigPath = Path.GetFullPath(configFolder);
            T plugin = host.AddComponent<T>();
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin;
        }

        public static void Update(BaseUnityPlugin plugin) => Invoke(plugin, "Update");
        public static void FixedUpdate(BaseUnityPlugin plugin) => Invoke(plugin, "FixedUpdate");
        public static void LateUpdate(BaseUnityPlugin plugin) => Invoke(plugin, "LateUpdate");

        /// <summary>Destroys the plug-in component (which runs its OnDestroy) and forgets it.</summary>
        public static void Unload(BaseUnityPlugin plugin)
        {
            // BepInEx itself offers no way to unload a plug-in; this call exists only in the stub.
            PluginInfos.Remove(plugin.Info.Metadata.GUID);
            Object.Destroy(plugin);
        }

        /// <summary>Calls a parameterless instance method by name (private or public) if the plug-in has one; exceptions reach the caller.</summary>
        public static bool Invoke(object target, string method)
        {
            for (var type = target.GetType(); type != null && type != typeof(BaseUnityPlugin); type = type.BaseType)
            {
                var m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                return true;
            }
            return false;
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class LogEntry
    {
        public LogLevel Level { get; }
        public string Source { get; }
        public string Message { get; }
        public LogEntry(LogLevel level, string source, string message) { Level = level; Source = source; Message = message; }
        public override string ToString() => "[" + Level.ToString().PadRight(7) + ":" + Source.PadLeft(10) + "] " + Message;
    }

    /// <summary>Every line logged through any source is kept in Entries and, while WriteToConsole is on, printed.</summary>
    public static class Logger
    {
        public static readonly List<LogEntry> Entries = new List<LogEntry>();
        public static bool WriteToConsole { get; set; } = true;
        public static event Action<LogEntry> Logged;
        /// <summary>
        /// Each call makes a fresh source that writes straight into this class; in BepInEx the
        /// source is added to Logger.Sources and its lines reach the console and log file through
        /// registered listeners.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogEntry entry)
        {
            lock (Entries) Entries.Add(entry);
            if (WriteToConsole) Console.WriteLine(entry);
            Logged?.Invoke(entry);
        }

        /// <summary>Messages logged so far, optionally only from one source.</summary>
        public static string[] Lines(string source = null)
        {
            lock (Entries) return Entries.Where(e => source == null || e.Source == source).Select(e => e.Message).ToArray();
        }

        public static void Clear() { lock (Entries) Entries.Clear(); }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public readonly List<LogEntry> Entries = new List<LogEntry>();
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// Only Error, Warning and Info have shortcuts here, while BepInEx's ManualLogSource also
        /// has LogFatal, LogMessage and LogDebug.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            var entry = new LogEntry(level, SourceName, data?.ToString() ?? "null");
            lock (Entries) Entries.Add(entry);
            Logger.Write(entry);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key)
        {
            // Fewer characters are refused here than in BepInEx, which also rejects tab, backslash
            // and quote characters in keys and sections.
            if (string.IsNullOrWhiteSpace(key) || key.IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) >= 0 || key.Trim() != key)
                throw new ArgumentException("Invalid setting key: " + key);
            if (section == null || section.IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) >= 0 || section.Trim() != section)
                throw new ArgumentException("Invalid section: " + section);
            Section = section; Key = key;
        }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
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
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override bool IsValid(object value) => value is T v && v.CompareTo(MinValue) >= 0 && v.CompareTo(MaxValue) <= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// A null or empty list is accepted here, so Clamp of an invalid value then fails on
        /// AcceptableValues[0]; BepInEx throws in the constructor for either.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) => AcceptableValues = acceptableValues;
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => TomlTypeConverter.ConvertToString(a, typeof(T))));
    }

    /// <summary>Text form of setting values: invariant culture, lowercase booleans, escaped strings, enum names.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only strings, booleans, enums, primitives and decimal convert here; BepInEx also
        /// converts Unity types such as Vector2, Vector3, Quaternion and Color.
        /// </summary>
        public static bool CanConvert(Type type) => type == typeof(string) || type == typeof(bool) || type.IsEnum || type.IsPrimitive || type == typeof(decimal);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (valueType == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (valueType == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (CanConvert(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        static string Escape(string s)
        {
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
                switch (c)
                {
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    case '"': b.Append("\\\""); break;
                    default: b.Append(c); break;
                }
            return b.ToString();
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { b.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case '\\': b.Append('\\'); break;
                    case '"': b.Append('"'); break;
                    default: b.Append('\\').Append(n); break;
                }
            }
            return b.ToString();
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues type does not match the setting type");
            DefaultValue = defaultValue;
        }

        internal abstract void SetQuietly(object value);

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Reads the value from its text form; text that does not parse leaves the value and logs a warning.</summary>
        public void SetSerializedValue(string value)
        {
            try { SetQuietly(TomlTypeConverter.ConvertToValue(value, SettingType)); }
            catch (Exception e) { ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value); }
        }

        protected object ClampValue(object value)
            => Description.AcceptableValues != null && !Description.AcceptableValues.IsValid(value) ? Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                    writer.WriteLine("## " + line);
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = (T)ClampValue(defaultValue);
        }

        /// <summary>Setting a different value raises SettingChanged and saves the file when SaveOnConfigSet is on.</summary>
        public T Value
        {
            get => typedValue;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void SetQuietly(object value)
        {
            var v = (T)ClampValue(value);
            if (Equals(typedValue, v)) return;
            typedValue = v;
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    /// <summary>
    /// One settings file: a header naming the owning plug-in, then for each section `[Section]` and its entries (description
    /// comments, type, default, range, `Key = Value`). Values of keys that are not bound yet are kept as orphans and written back.
    /// </summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        readonly BepInPlugin owner;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly object ioLock = new object();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public int Count => entries.Count;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);
        public bool Remove(ConfigDefinition key) => entries.Remove(key);
        public void Clear() => entries.Clear();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Returns the entry already bound under this definition, or binds a new one that takes its value from the file.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException("The setting " + configDefinition + " is already bound with type " + existing.SettingType.Name);
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out var text))
                {
                    entry.SetSerializedValue(text);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound entries take the file's values, other keys become orphans.</summary>
        public void Reload()
        {
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    ConfigDefinition definition;
                    try { definition = new ConfigDefinition(section, key); } catch (ArgumentException) { continue; }
                    if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes the header, then every section (sorted) with bound entries in binding order followed by orphans.</summary>
        public void Save()
        {
            lock (ioLock)
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (owner != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                        writer.WriteLine("## Plugin GUID: " + owner.GUID);
                        writer.WriteLine();
                    }
                    var all = entries.Select(e => (e.Key, (ConfigEntryBase)e.Value, (string)null))
                        .Concat(OrphanedEntries.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
                    foreach (var group in all.GroupBy(x => x.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + group.Key + "]");
                        foreach (var (definition, entry, orphan) in group)
                        {
                            writer.WriteLine();
                            entry?.WriteDescription(writer);
                            writer.WriteLine(definition.Key + " = " + (entry != null ? entry.GetSerializedValue() : orphan));
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }
    }
}
