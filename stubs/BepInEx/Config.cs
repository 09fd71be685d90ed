// Stand-in for BepInEx (BepInEx.dll, BepInEx.Configuration): config files in BepInEx's .cfg format. Bind loads a
// value present in the file and writes the file; setting Value writes it when SaveOnConfigSet is on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration {
  public class ConfigDefinition : IEquatable<ConfigDefinition> {
    /// <summary>
    /// Section and key are stored as given; BepInEx throws for a null section or key, and for one
    /// holding characters it reserves, such as '=', '[', ']' or a newline.
    /// </summary>
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public string Section { get; }
    public string Key { get; }
    public bool Equals(ConfigDefinition other) => other is not null && other.Section == Section && other.Key == Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => Section + "." + Key;
  }

  public class ConfigDescription {
    /// <summary>
    /// A null description becomes an empty string here; BepInEx throws ArgumentNullException for it
    /// instead.
    /// </summary>
    public ConfigDescription(string description) => Description = description ?? "";
    public string Description { get; }
    public static ConfigDescription Empty { get; } = new("");
  }

  public abstract class ConfigEntryBase {
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description) {
      ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
      Description = description ?? ConfigDescription.Empty;
    }
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => ConfigFile.ToText(BoxedValue, SettingType);
    public void SetSerializedValue(string value) {
      // Text that cannot be converted leaves the value unchanged and is reported on the console;
      // BepInEx reports the same warning through its logging system.
      try { BoxedValue = ConfigFile.FromText(value, SettingType); }
      catch (Exception e) { Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
    }
  }

  public sealed class ConfigEntry<T> : ConfigEntryBase {
    T _value;
    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
      : base(configFile, definition, typeof(T), defaultValue, description) => _value = defaultValue;

    public event EventHandler SettingChanged;
    public T Value {
      get => _value;
      set {
        if (EqualityComparer<T>.Default.Equals(_value, value)) return;
        _value = value;
        // The handler gets the entry as sender with empty event args; BepInEx passes a
        // SettingChangedEventArgs that names the changed entry.
        SettingChanged?.Invoke(this, EventArgs.Empty);
        ConfigFile.Changed();
      }
    }
    public override object BoxedValue { get => Value; set => Value = (T)value; }
  }

  public class ConfigFile {
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    readonly Dictionary<ConfigDefinition, string> _orphans = new();
    readonly BepInPlugin _owner;
    bool _loading;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) {}
    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata) {
      ConfigFilePath = Path.GetFullPath(configPath);
      _owner = ownerMetadata;
      if (File.Exists(ConfigFilePath)) Reload();
      else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
      => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
      => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
    /// <summary>
    /// This stub binds any type T and converts unknown types with ToString and Convert.ChangeType;
    /// BepInEx's Bind throws ArgumentException for a type its type converter does not support.
    /// </summary>
    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null) {
      if (_entries.TryGetValue(configDefinition, out var had))
        return had as ConfigEntry<T> ?? throw new ArgumentException($"The setting {configDefinition} is already bound with type {had.SettingType.Name}.");
      var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
      _entries[configDefinition] = entry;
      if (_orphans.Remove(configDefinition, out var text)) { _loading = true; entry.SetSerializedValue(text); _loading = false; }
      if (SaveOnConfigSet) Save();
      return entry;
    }

    internal void Changed() { if (SaveOnConfigSet && !_loading) Save(); }

    public void Reload() {
      _loading = true;
      try {
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath)) {
          var line = raw.Trim();
          if (line.Length == 0 || line.StartsWith("#")) continue;
          if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
          int eq = line.IndexOf('=');
          if (eq < 0) continue;
          var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
          var value = line.Substring(eq + 1).Trim();
          if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
          else _orphans[def] = value;
        }
      } finally { _loading = false; }
    }

    public void Save() {
      var sb = new StringBuilder();
      if (_owner != null)
        sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
      var all = _entries.Select(e => (def: e.Key, entry: e.Value, text: (string)null))
        .Concat(_orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
      // Sections are written in ordinal order; BepInEx sorts them with the default
      // culture-sensitive string comparison, which can order them differently.
      foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal)) {
        sb.Append('[').Append(section.Key).Append("]\n\n");
        foreach (var (def, entry, text) in section) {
          if (entry != null) {
            foreach (var d in entry.Description.Description.Split('\n').Where(_ => entry.Description.Description.Length > 0))
              sb.Append("## ").Append(d.TrimEnd('\r')).Append('\n');
            sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ToText(entry.DefaultValue, entry.SettingType)).Append('\n');
            if (entry.SettingType.IsEnum)
              sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
          }
          sb.Append(def.Key).Append(" = ").Append(entry != null ? entry.GetSerializedValue() : text).Append("\n\n");
        }
      }
      Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
      File.WriteAllText(ConfigFilePath, sb.ToString());
    }

    // Enums by name, bools as true/false, numbers in the invariant culture, strings with \, newlines escaped.
    internal static string ToText(object value, Type type) => value switch {
      null => "",
      bool b => b ? "true" : "false",
      string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r"),
      IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
      _ => value.ToString(),
    };

    internal static object FromText(string text, Type type) {
      if (type == typeof(string)) {
        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
          sb.Append(text[i] != '\\' || i + 1 == text.Length ? text[i] : text[++i] switch { 'n' => '\n', 'r' => '\r', var c => c });
        return sb.ToString();
      }
      if (type.IsEnum) return Enum.Parse(type, text, true);
      if (type == typeof(bool)) return bool.Parse(text);
      return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
  }
}
