// Stand-in for BepInEx.Configuration: a ConfigFile that really reads and writes its .cfg file,
// its entries, descriptions, accepted values, and the KeyboardShortcut setting type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// BepInEx's constructor throws on a null section or key, on leading or trailing
        /// whitespace, and on characters such as =, [, ] or a newline. This stub stores any string
        /// without a check.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() ^ (Key ?? "").GetHashCode() * 31;
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => ReferenceEquals(a, b) || (a is object && a.Equals(b));
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract partial class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {TomlTypeConverter.Write(MinValue)} to {TomlTypeConverter.Write(MaxValue)}";
    }

    public partial class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.Write(x)));
    }

    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract partial class ConfigEntryBase
    {
        /// <summary>
        /// BepInEx's constructor throws on a null file, definition or setting type, and when the
        /// acceptable values are for a type other than the setting's. This stub checks none of
        /// these.
        /// </summary>
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.Write(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.Read(value, SettingType); }
            catch (Exception e) { Logging.Logger.CreateLogSource("Config").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description)) writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.Write(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            m_value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                value = ClampValue(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                OnSettingChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public partial class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly BepInPlugin m_owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private readonly object m_ioLock = new object();
        private bool m_reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        /// <summary>
        /// BepInEx's Bind throws for a setting type its TomlTypeConverter cannot convert. This stub
        /// binds any type and falls back to ToString and Convert.ChangeType.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (m_ioLock)
            {
                if (m_entries.TryGetValue(configDefinition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                m_entries[configDefinition] = entry;
                if (m_orphans.TryGetValue(configDefinition, out string stored))
                {
                    m_orphans.Remove(configDefinition);
                    bool wasReloading = m_reloading;
                    m_reloading = true;
                    try { entry.SetSerializedValue(stored); } finally { m_reloading = wasReloading; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);
        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (m_ioLock)
            {
                entry = m_entries.TryGetValue(configDefinition, out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
                return entry != null;
            }
        }

        public void Reload()
        {
            lock (m_ioLock)
            {
                m_orphans.Clear();
                string section = "";
                m_reloading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        if (m_entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else m_orphans[def] = value;
                    }
                }
                finally { m_reloading = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (m_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true)))
                {
                    if (m_owner != null)
                    {
                        writer.WriteLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
                        writer.WriteLine($"## Plugin GUID: {m_owner.GUID}");
                        writer.WriteLine();
                    }
                    var all = m_entries.Select(e => new { e.Key, Entry = e.Value, Value = (string)null })
                        .Concat(m_orphans.Select(o => new { o.Key, Entry = (ConfigEntryBase)null, Value = o.Value }));
                    foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + group.Key + "]");
                        foreach (var x in group)
                        {
                            writer.WriteLine();
                            x.Entry?.WriteDescription(writer);
                            writer.WriteLine(x.Key.Key + " = " + (x.Entry != null ? x.Entry.GetSerializedValue() : x.Value));
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet && !m_reloading) Save();
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
        }

        // ---- IDictionary ----
        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (m_ioLock) return m_entries[key]; }
            set => throw new InvalidOperationException("Entries are added with Bind");
        }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
        public ICollection<ConfigDefinition> Keys { get { lock (m_ioLock) return m_entries.Keys.ToArray(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (m_ioLock) return m_entries.Values.ToArray(); } }
        public int Count { get { lock (m_ioLock) return m_entries.Count; } }
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) { lock (m_ioLock) return m_entries.ContainsKey(key); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (m_ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)m_entries).Contains(item); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (m_ioLock) return m_entries.TryGetValue(key, out value); }
        public bool Remove(ConfigDefinition key) { lock (m_ioLock) return m_entries.Remove(key); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Remove(item.Key);
        public void Clear() { lock (m_ioLock) m_entries.Clear(); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Entries are added with Bind");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) { lock (m_ioLock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)m_entries).CopyTo(array, arrayIndex); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { lock (m_ioLock) return m_entries.ToList().GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Turns setting values into the text of the .cfg file and back.</summary>
    public static partial class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Write(object value) => Write(value, value?.GetType() ?? typeof(string));
        public static string Write(object value, Type type)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", Inv);
                case double d: return d.ToString("R", Inv);
                case decimal m: return m.ToString(Inv);
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case Enum e: return e.ToString();
                case KeyboardShortcut k: return k.Serialize();
                case Vector2 v2: return "{ \"x\":" + Write(v2.x) + ", \"y\":" + Write(v2.y) + "}";
                case Vector3 v3: return "{ \"x\":" + Write(v3.x) + ", \"y\":" + Write(v3.y) + ", \"z\":" + Write(v3.z) + "}";
                case Color c: return ColorHex(c);
                case IFormattable fm: return fm.ToString(null, Inv);
                default: return value.ToString();
            }
        }

        public static object Read(string text, Type type)
        {
            text = text ?? "";
            if (type == typeof(string)) return text.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t").Replace("\\\\", "\\");
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Vector2)) { float[] n = Numbers(text); return new Vector2(n[0], n[1]); }
            if (type == typeof(Vector3)) { float[] n = Numbers(text); return new Vector3(n[0], n[1], n[2]); }
            if (type == typeof(Color))
            {
                string hex = text.Trim().TrimStart('#');
                if (hex.Length == 6) hex += "FF";
                uint v = uint.Parse(hex, NumberStyles.HexNumber, Inv);
                return new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            }
            return Convert.ChangeType(text, type, Inv);
        }

        private static float[] Numbers(string text)
        {
            var list = new List<float>();
            foreach (string part in text.Split(','))
            {
                int colon = part.IndexOf(':');
                string num = (colon >= 0 ? part.Substring(colon + 1) : part).Trim(' ', '{', '}', '"');
                list.Add(float.Parse(num, NumberStyles.Float, Inv));
            }
            return list.ToArray();
        }

        private static string ColorHex(Color c)
        {
            Color32 c32 = c;
            return $"{c32.r:X2}{c32.g:X2}{c32.b:X2}{c32.a:X2}";
        }
    }

    /// <summary>A key with modifier keys, read from Input.</summary>
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] m_allKeys;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            m_allKeys = new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct()).ToArray();
        }

        public KeyCode MainKey => m_allKeys != null && m_allKeys.Length > 0 ? m_allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => (m_allKeys ?? new KeyCode[0]).Skip(1);

        private static readonly KeyCode[] AllModifiers =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.LeftCommand, KeyCode.RightCommand, KeyCode.AltGr,
        };

        // The modifiers asked for are held, and no other modifier is.
        private bool ModifiersMatch()
        {
            KeyCode[] wanted = Modifiers.ToArray();
            if (!wanted.All(Input.GetKey)) return false;
            KeyCode main = MainKey;
            return AllModifiers.Where(m => !wanted.Contains(m) && m != main).All(m => !Input.GetKey(m));
        }

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersMatch();

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", m_allKeys.Select(k => k.ToString()));
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", m_allKeys.Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            // In this stub, an unknown key name throws, and SetSerializedValue then keeps the
            // entry's previous value. BepInEx instead logs an error and returns Empty, which
            // leaves the hotkey unbound. Key names here also match regardless of case, whereas
            // BepInEx's parse is case-sensitive.
            KeyCode[] keys = (str ?? "").Split(new[] { '+', ' ', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) => (m_allKeys ?? new KeyCode[0]).SequenceEqual(other.m_allKeys ?? new KeyCode[0]);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => MainKey.GetHashCode();
    }
}
