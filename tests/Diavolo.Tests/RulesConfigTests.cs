/*
 * Checks how the plug-in's configuration migrates and stays in step, each test writing config text
 * that LoadPlugin hands to a fresh Chainloader load and then reading the plug-in's static entries.
 * Old default values are rewritten only while the revision entries are absent, after which every
 * revision is stored as 1 and saved to the file. With revisions already stored, or with values a
 * user changed, the values stay. The last test drives the "Controller Bindings" dropdowns and the
 * gamepad masks against each other after load.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using static Diavolo.Tests.RulesSupport;

namespace Diavolo.Tests
{
    public class RulesConfigTests
    {
        /// <summary>
        /// Each name is "Section.Key"; Revision splits it at the dot to bind the entry.
        /// </summary>
        static readonly string[] Revisions = { "Gamepad.BindingRevision", "Gamepad.TriggerBindingRevision", "Gamepad.ExtraBindingRevision", "Gamepad.LeftStickJumpRevision", "Controls.KitRevision" };
        /// <summary>
        /// Migrated masks in GamepadMoves order (Epitaph, Blood, Barrage, Counter, Grab, Cancel,
        /// Chop, Smash, Ultimate), the same order the old values appear in OldLayout; Blood, for
        /// example, goes from 8 to 1152.
        /// </summary>
        static readonly ushort[] NewPads = { 1, 1152, 2176, 640, 136, 132, 384, 130, 192 };

        // The defaults of the oldest layout: D-pad moves, Grab/Cancel/Chop/Smash on L3 chords, no Block, Jump on R3+A, the C/B/H keys.
        const string OldLayout = "[Gamepad]\nEpitaph = 1\nBlood = 8\nBarrage = 4\nCounter = 2\nGrab = 72\nCancel = 68\nChop = 65\nSmash = 66\nUltimate = 192\nBlock = 0\nStandJump = 4224\n"
            + "[Controls]\nBarrage = C\nDownwardChop = B\nSpikeUltimate = H\n";

        /// <summary>
        /// Config text with every revision set to value, so appending it to a layout marks all
        /// migrations as done; it opens its own [Gamepad] and [Controls] headers.
        /// </summary>
        static string Revised(int value) => "[Gamepad]\nBindingRevision = " + value + "\nTriggerBindingRevision = " + value + "\nExtraBindingRevision = " + value
            + "\nLeftStickJumpRevision = " + value + "\n[Controls]\nKitRevision = " + value + "\n";

        /// <summary>
        /// Binding with a default of -1 reads the stored revision, so a revision that was never
        /// written shows as -1 rather than 1.
        /// </summary>
        static int Revision(Plugin plugin, string name) => plugin.Config.Bind(name.Split('.')[0], name.Split('.')[1], -1, "").Value;
        static ConfigEntry<ControllerBinding> Choice(Plugin plugin, string name) => plugin.Config.Bind("Controller Bindings", name, ControllerBinding.Off, "");
        /// <summary>
        /// Snapshot of all gamepad masks in GamepadMoves order, comparable with NewPads.
        /// </summary>
        static ushort[] Pads() => Plugin.GamepadMoves.Select(e => e.Value).ToArray();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from a reset engine.
        /// </summary>
        public RulesConfigTests() { Fresh(); }

        [Fact]
        public void OldDefaultsAreRewrittenOnceAndTheRevisionsStored()
        {
            var plugin = LoadPlugin(OldLayout);
            Assert.Equal(NewPads, Pads());
            // Block goes from 0 to 136, and Jump from R3+A (4224 = 4096 + 128) to L3+A (4160 =
            // 4096 + 64).
            Assert.Equal(136, Plugin.BlockPad.Value);
            Assert.Equal(4160, Plugin.JumpPad.Value);
            // The keys move as Barrage C to B, Chop B to C and Ultimate H to G.
            Assert.Equal(new[] { KeyCode.B, KeyCode.C, KeyCode.G }, new[] { Plugin.BarrageKey.Value, Plugin.ChopKey.Value, Plugin.UltimateKey.Value });
            foreach (var name in Revisions) Assert.Equal(1, Revision(plugin, name));
            // Reading the file back checks that the migration was saved to disk, not just applied
            // in memory.
            var written = File.ReadAllText(plugin.Config.ConfigFilePath);
            Assert.Contains("Blood = 1152", written);
            Assert.Contains("LeftStickJumpRevision = 1", written);

            // The same old values with every revision already stored stay as they are.
            LoadPlugin(OldLayout + Revised(1));
            Assert.Equal(new ushort[] { 1, 8, 4, 2, 72, 68, 65, 66, 192 }, Pads());
            Assert.Equal(0, Plugin.BlockPad.Value);
            Assert.Equal(4224, Plugin.JumpPad.Value);
            Assert.Equal(new[] { KeyCode.C, KeyCode.B, KeyCode.H }, new[] { Plugin.BarrageKey.Value, Plugin.ChopKey.Value, Plugin.UltimateKey.Value });
        }

        [Fact]
        public void MigrationsKeepWhatTheUserChose()
        {
            // Only some entries are written: the missing ones take the new defaults, while Blood,
            // Grab, Smash, Block, Jump and the three keys hold non-default values that no
            // migration may overwrite.
            LoadPlugin("[Gamepad]\nBlood = 2048\nGrab = 4096\nChop = 129\nSmash = 0\nBlock = 512\nStandJump = 8192\n[Controls]\nBarrage = K\nDownwardChop = N\nSpikeUltimate = J\n");
            Assert.Equal(new ushort[] { 1, 2048, 2176, 640, 4096, 132, 384, 0, 192 }, Pads()); // Chop's earlier 129 default still moves to 384
            Assert.Equal(512, Plugin.BlockPad.Value);
            Assert.Equal(new[] { KeyCode.K, KeyCode.N, KeyCode.J }, new[] { Plugin.BarrageKey.Value, Plugin.ChopKey.Value, Plugin.UltimateKey.Value });
            Assert.Equal(8192, Plugin.JumpPad.Value);
        }

        [Fact]
        public void DropdownsAndMasksFollowEachOtherBothWays()
        {
            // Counter's written mask 640 disagrees with its R3_Y choice, and R3_Y yields 0x8080,
            // R3's 0x80 plus 0x8000; Final Verdict's Custom choice leaves the 4352 mask (LB + A)
            // as written.
            var plugin = LoadPlugin(Revised(1) + "[Gamepad]\nCounter = 640\nUltimate = 4352\n[Controller Bindings]\nCounter = R3_Y\nFinal Verdict = Custom_config_mask\n");
            // At load a named choice overrides the mask; Custom keeps the mask.
            Assert.Equal(0x8080, Plugin.GamepadMoves[3].Value);
            Assert.Equal(4352, Plugin.GamepadMoves[8].Value);
            // Blood Throw has no dropdown entry here, so its choice is derived from Blood's mask
            // at load.
            Assert.Equal(ControllerBinding.R3_LT, Choice(plugin, "Blood Throw").Value);

            var blood = Choice(plugin, "Blood Throw");
            // Setting a dropdown rewrites its mask: R3_X gives 0x4080, R3's 0x80 plus 0x4000.
            blood.Value = ControllerBinding.R3_X;
            Assert.Equal(0x4080, Plugin.GamepadMoves[1].Value);
            // Writing a mask that matches a named choice moves the dropdown to it; 2048 alone
            // reads back as RT.
            Plugin.GamepadMoves[1].Value = 2048;
            Assert.Equal(ControllerBinding.RT, blood.Value);
            // 4352 (LB + A) matches no named choice, so the dropdown falls back to
            // Custom_config_mask.
            Plugin.GamepadMoves[1].Value = 4352;
            Assert.Equal(ControllerBinding.Custom_config_mask, blood.Value);
            // Off clears the mask to 0.
            blood.Value = ControllerBinding.Off;
            Assert.Equal(0, Plugin.GamepadMoves[1].Value);
            // Choosing Custom leaves the mask untouched, here still 0, and the dropdown stays
            // Custom even though the mask is 0.
            blood.Value = ControllerBinding.Custom_config_mask;
            Assert.Equal(0, Plugin.GamepadMoves[1].Value);
            Assert.Equal(ControllerBinding.Custom_config_mask, blood.Value);
        }
    }
}
