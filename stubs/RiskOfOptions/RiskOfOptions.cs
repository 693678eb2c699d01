// Stand-in for Risk of Options (RiskOfOptions, .Options, .OptionConfigs): the mod settings page, recording each option with its config entry.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    [BepInPlugin(PluginGUID, "Risk Of Options", "2.8.0")]
    public sealed class RiskOfOptionsPlugin : BaseUnityPlugin { public const string PluginGUID = "com.rune580.riskofoptions"; }

    public static class ModSettingsManager
    {
        // The pages as the mods built them, for the start program to list.
        public static readonly List<BaseOption> Options = new List<BaseOption>();
        public static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>();

        /// <summary>
        /// Only the overload with an explicit mod GUID and name exists here, whereas Risk of
        /// Options also has AddOption(option), which takes both from the calling plug-in.
        /// </summary>
        public static void AddOption(BaseOption option, string modGuid, string modName)
        {
            if (option == null) throw new ArgumentNullException(nameof(option));
            if (string.IsNullOrEmpty(modGuid)) throw new ArgumentException("A mod GUID is required", nameof(modGuid));
            option.ModGuid = modGuid; option.ModName = modName;
            if (Options.Exists(o => o.ModGuid == modGuid && o.Identifier == option.Identifier)) throw new InvalidOperationException($"Option {option.Identifier} was already added for {modGuid}");
            Options.Add(option);
        }
        public static void SetModDescription(string description, string modGuid, string modName)
        {
            if (string.IsNullOrEmpty(modGuid)) throw new ArgumentException("A mod GUID is required", nameof(modGuid));
            Descriptions[modGuid] = description;
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public delegate bool IsDisabledDelegate();
        public string name = "", category = "";
        public IsDisabledDelegate checkIfDisabled;
    }
    public class CheckBoxConfig : BaseOptionConfig { }
    public class ChoiceConfig : BaseOptionConfig { }
    public class IntSliderConfig : BaseOptionConfig { public int min, max = 100; }
    public class SliderConfig : BaseOptionConfig { public float min, max = 100; }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config)
        {
            ConfigEntry = entry ?? throw new ArgumentNullException(nameof(entry));
            Config = config;
        }
        public ConfigEntryBase ConfigEntry { get; }
        public BaseOptionConfig Config { get; }
        public string ModGuid { get; internal set; }
        public string ModName { get; internal set; }
        public string Category => string.IsNullOrEmpty(Config.category) ? ConfigEntry.Definition.Section : Config.category;
        public string Name => string.IsNullOrEmpty(Config.name) ? ConfigEntry.Definition.Key : Config.name;
        public string Identifier => $"{Category}.{Name}.{GetType().Name}".ToUpperInvariant();
        public bool Disabled => Config.checkIfDisabled?.Invoke() ?? false;
        public override string ToString() => $"{GetType().Name} {Category}/{Name} = {ConfigEntry.BoxedValue}{(Disabled ? " (disabled)" : "")}";
    }
    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : this(configEntry, new CheckBoxConfig()) { }
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config) { }
    }
    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase configEntry) : this(configEntry, new ChoiceConfig()) { }
        public ChoiceOption(ConfigEntryBase configEntry, ChoiceConfig config) : base(configEntry, config)
        {
            if (!configEntry.SettingType.IsEnum) throw new ArgumentException("ChoiceOption needs an enum setting", nameof(configEntry));
        }
    }
    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry, config)
        {
            if (config.min >= config.max) throw new ArgumentException("IntSliderConfig.min must be below max");
        }
    }
    public class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config) : base(configEntry, config)
        {
            if (config.min >= config.max) throw new ArgumentException("SliderConfig.min must be below max");
        }
    }
}
