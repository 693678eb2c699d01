/*
 * Registers the mod's settings page with RiskOfOptions, adding a description and one control per
 * Plugin config entry, in the order they appear, under a shared mod id and name.
 */
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using System.Runtime.CompilerServices;
namespace Diavolo
{
    internal static class DiavoloModOptions
    {
        /// <summary>
        /// NoInlining keeps this method's RiskOfOptions type references out of any caller's
        /// compiled body.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            ModSettingsManager.SetModDescription("Low VFX keeps the stage, video overlay and steady red erasure tint. Epitaph: D-pad Up. Hold R3 (right stick click): RT Barrage, LT Blood, LB Chop, RB Counter. Normal skills are blocked while R3 is held; release the trigger/button before using it normally. Rebind below. Main skills use Settings > Controls.", "local.diavolo.survivor", "Diavolo");
            Add(new CheckBoxOption(Plugin.LowVfx));
            // The cosmic world box is greyed out while low VFX is on.
            Add(new CheckBoxOption(Plugin.CosmicWorld, new CheckBoxConfig { checkIfDisabled = () => Plugin.LowVfx.Value }));
            Add(new CheckBoxOption(Plugin.GamepadEnabled));
            // Picks which of four controller slots, 0 to 3, is read.
            Add(new IntSliderOption(Plugin.GamepadIndex, new IntSliderConfig { min = 0, max = 3 }));
            // One dropdown per controller binding entry, shown between the gamepad settings and
            // subtitles.
            foreach (var item in ControllerBindings.Choices) Add(new ChoiceOption(item));
            Add(new CheckBoxOption(Plugin.Subtitles));
            Add(new SliderOption(Plugin.VoiceVolume, new SliderConfig { min = 0, max = 1 }));
            Add(new SliderOption(Plugin.SfxVolume, new SliderConfig { min = 0, max = 1 }));
            Add(new SliderOption(Plugin.PartyVolume, new SliderConfig { min = 0, max = 1 }));
            Add(new CheckBoxOption(Plugin.SmoothPoses));
        }
        static void Add(BaseOption option) { ModSettingsManager.AddOption(option, "local.diavolo.survivor", "Diavolo"); }
    }
}
