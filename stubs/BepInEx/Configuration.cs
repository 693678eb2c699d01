// Stand-in for BepInEx configuration (BepInEx.Configuration): ConfigFile reading and writing a BepInEx-style .cfg, entries, descriptions and value ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;
public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key)
    {
        Section = section; Key = key;
    }
    public string Section { get; }
    public string Key { get; }
    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => (Section, Key).GetHashCode();
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    /// <summary>
    /// The tags are dropped, whereas BepInEx's ConfigDescription keeps them in a Tags property.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? throw new ArgumentNullException(nameof(description));
        AcceptableValues = acceptableValues;
    }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public static ConfigDescription Empty { get; } = new ConfigDescription("");
}

/// <summary>
/// Lacks the IsValid method and ValueType property that BepInEx's AcceptableValueBase has.
/// </summary>
public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue)
    {
        MinValue = minValue; MaxValue = maxValue;
    }
    public virtual T MinValue { get; }
    public virtual T MaxValue { get; }
    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }
    public override string ToDescriptionString() => $"# Acceptable value range: From {Values.ToText(MinValue)} to {Values.ToText(MaxValue)}";
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    public ConfigEntryBase ChangedSetting { get; }
}

public abstract class ConfigEntryBase
{
    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
    {
        ConfigFile = configFile; Definition = definition; SettingType = settingType;
        Description = configDescription ?? ConfigDescription.Empty;
        DefaultValue = defaultValue;
    }
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }
    public string GetSerializedValue() => Values.ToText(BoxedValue);
    public void SetSerializedValue(string value)
    {
        try { BoxedValue = Values.FromText(value, SettingType); }
        catch (Exception e) { Console.Error.WriteLine($"[Warning] Ignored {Definition} = {value}: {e.Message}"); }
    }
    protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    internal abstract void RaiseChanged(object sender, EventArgs args);
    public void WriteDescription(TextWriter writer)
    {
        if (!string.IsNullOrEmpty(Description.Description)) foreach (var line in Description.Description.Split('\n')) writer.WriteLine("## " + line.TrimEnd('\r'));
        writer.WriteLine("# Setting type: " + SettingType.Name);
        writer.WriteLine("# Default value: " + Values.ToText(DefaultValue));
        // For an enum setting BepInEx also writes a line listing the acceptable names; this stub
        // writes nothing extra.
        if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T value;
    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription) { value = ClampValue(defaultValue); }
    public event EventHandler SettingChanged;
    public T Value
    {
        get => value;
        set
        {
            value = ClampValue(value);
            if (Equals(this.value, value)) return;
            this.value = value;
            ConfigFile.OnSettingChanged(this);
        }
    }
    public override object BoxedValue { get => Value; set => Value = (T)value; }
    internal override void RaiseChanged(object sender, EventArgs args) => SettingChanged?.Invoke(sender, args);
}

internal static class Values
{
    internal static string ToText(object value) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        Enum e => e.ToString(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };
    /// <summary>
    /// Any type that Convert.ChangeType handles is read here, whereas BepInEx converts only the
    /// types its TOML converter supports and rejects any other type when it is bound.
    /// </summary>
    internal static object FromText(string text, Type type)
    {
        if (type == typeof(string)) return text;
        if (type == typeof(bool)) return bool.Parse(text);
        if (type.IsEnum) return Enum.Parse(type, text, true);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

public class ConfigFile
{
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
    readonly BepInPlugin owner;
    bool reloading;

    /// <summary>
    /// saveOnInit is ignored, so with no file present nothing is written here; BepInEx saves a new
    /// file when the flag is true.
    /// </summary>
    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
    }
    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
        var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
        entries[configDefinition] = entry;
        if (orphaned.TryGetValue(configDefinition, out var text)) { orphaned.Remove(configDefinition); entry.SetSerializedValue(text); }
        // Saves on every new binding; BepInEx does so only while its SaveOnConfigSet property,
        // which this stub lacks, is true, its default.
        Save();
        return entry;
    }

    public void Reload()
    {
        reloading = true;
        try
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                var value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else orphaned[definition] = value;
            }
        }
        finally { reloading = false; }
    }

    public void Save()
    {
        var directory = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var text = new StringBuilder();
        using (var writer = new StringWriter(text))
        {
            if (owner != null)
            {
                writer.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                writer.WriteLine($"## Plugin GUID: {owner.GUID}");
                writer.WriteLine();
            }
            var all = entries.Keys.Select(d => (d, (ConfigEntryBase)entries[d], (string)null)).Concat(orphaned.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
            foreach (var section in all.GroupBy(x => x.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var (definition, entry, orphan) in section.OrderBy(x => x.Item1.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine();
                    entry?.WriteDescription(writer);
                    writer.WriteLine($"{definition.Key} = {entry?.GetSerializedValue() ?? orphan}");
                }
                writer.WriteLine();
            }
        }
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal void OnSettingChanged(ConfigEntryBase changedEntry)
    {
        // Only the entry's own event fires; BepInEx's ConfigFile also raises a file-wide
        // SettingChanged event, which this stub has no counterpart for.
        changedEntry.RaiseChanged(changedEntry, new SettingChangedEventArgs(changedEntry));
        if (!reloading) Save();
    }
}
