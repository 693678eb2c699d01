/*
 * Registers this survivor's configuration entries with the Risk of Options settings menu, under
 * one mod identifier and name. NoInlining keeps the references to Risk of Options inside Register,
 * so they are resolved only when it runs.
 */
using System.Runtime.CompilerServices;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace Diavolo {
    internal static class DiavoloModOptions {
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void Register() {
            ModSettingsManager.SetModDescription("Low VFX keeps the stage, video overlay and steady red erasure tint. Epitaph: D-pad Up. Hold R3 (right stick click): RT Barrage, LT Blood, LB Chop, RB Counter. Normal skills are blocked while R3 is held; release the trigger/button before using it normally. Rebind below. Main skills use Settings > Controls.", "local.diavolo.survivor", "Diavolo");
            Add(new CheckBoxOption(Plugin.LowVfx));
            // The cosmic world checkbox is greyed out while Low VFX is enabled.
            Add(new CheckBoxOption(Plugin.CosmicWorld, new CheckBoxConfig() { checkIfDisabled = () => Plugin.LowVfx.Value }));
            Add(new CheckBoxOption(Plugin.GamepadEnabled));
            // The gamepad index slider is limited to 0–3.
            Add(new IntSliderOption(Plugin.GamepadIndex, new IntSliderConfig() { min = 0, max = 3 }));
            foreach (var choice in ControllerBindings.Choices) Add(new ChoiceOption(choice));
            Add(new CheckBoxOption(Plugin.Subtitles));
            Add(new SliderOption(Plugin.VoiceVolume, new SliderConfig() { min = 0, max = 1 }));
            Add(new SliderOption(Plugin.SfxVolume, new SliderConfig() { min = 0, max = 1 }));
        }
        static void Add(BaseOption option) => ModSettingsManager.AddOption(option, "local.diavolo.survivor", "Diavolo");
    }
}
