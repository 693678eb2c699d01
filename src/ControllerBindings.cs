/*
 * Creates one readable enum config entry for each selected gamepad move, plus Block and Jump, each
 * paired with an existing numeric mask entry. Two change handlers copy each edit across, and a
 * per-pair syncing flag stops the copies from echoing back. Masks with no named enum value show as
 * Custom_config_mask, which leaves the numeric value untouched.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Diavolo {
// Readable, revalidated controller chords; typos retain the current valid hold.
internal static class ControllerBindings
{
    internal static readonly List<ConfigEntry<ControllerBinding>> Choices = new List<ConfigEntry<ControllerBinding>>();
    internal static void Initialize(ConfigFile config)
    {
        // Indices into Plugin.GamepadMoves, kept parallel to names. Index 4 is not bound, so i = 4
        // gives moves[4] = 5, which is "Puttsun Cancel".
        var moves = new[]{ 0, 1, 2, 3, 5, 6, 7, 8 };
        var names = new[]{ "Epitaph","Blood Throw","Barrage (hold)","Counter","Puttsun Cancel","Downward Chop",
                           "Ground Smash","Final Verdict" };
        for (int i = 0; i < moves.Length; i++) Bind(config, names[i], Plugin.GamepadMoves[moves[i]]);
        Bind(config, "Block (hold)", Plugin.BlockPad);
        Bind(config, "Directional Stand Jump", Plugin.JumpPad);
    }
    /// <summary>
    /// An unnamed mask maps to Custom_config_mask and is never cast blindly.
    /// </summary>
    static ControllerBinding FromMask(ushort mask) { return Enum.IsDefined(typeof(ControllerBinding), (int)mask) ? (ControllerBinding)mask : ControllerBinding.Custom_config_mask; }
    static void Bind(ConfigFile config, string name, ConfigEntry<ushort> legacy)
    {
        var choice = config.Bind("Controller Bindings", name, FromMask(legacy.Value),
            "Choose a button or chord. R3 = right stick click; L3 = left stick click. Hold R3 before pressing the trigger/button. While R3 is held, normal skills and bindings without R3 are blocked. Release the trigger/button before using it normally again. Custom_config_mask preserves your numeric Gamepad binding.");
        // Captured separately by each Bind call, so every pair has its own guard.
        bool syncing = false;
        choice.SettingChanged += (_, __) => { if (syncing || choice.Value == ControllerBinding.Custom_config_mask) return; syncing = true; legacy.Value = (ushort)choice.Value; syncing = false; };
        legacy.SettingChanged += (_, __) => { if (syncing) return; syncing = true; choice.Value = FromMask(legacy.Value); syncing = false; };
        // At load, a named choice overwrites the numeric mask, while Custom keeps the numeric
        // value.
        if (choice.Value != ControllerBinding.Custom_config_mask) legacy.Value = (ushort)choice.Value;
        Choices.Add(choice);
    }
}
}
