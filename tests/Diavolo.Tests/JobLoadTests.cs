/*
 * Starts the plug-in through the JobTest base, with default settings or with seeded .cfg text, and
 * checks what loading leaves behind: content registered with R2API, the survivor body and its
 * skills, the config file on disk, and the options passed to Risk of Options. Every test calls
 * Start first and only then reads Player, Game, ConfigPath or the Plugin entries. Later steps
 * advance the game clock or change a config entry, then check the effect straight away.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using R2API;
using R2API.Networking;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using Xunit;

namespace Diavolo.Tests
{
    // J1-J3: the plug-in loads through the Chainloader, its settings live in the .cfg file, its options reach Risk of Options.
    public class JobLoadTests : JobTest
    {
        [Fact]
        public void J1_LoadRegistersTheSurvivorItsContentAndItsLifeCues()
        {
            Start();
            // Only message types declared in the plug-in's own assembly are counted, so messages
            // registered by other assemblies do not change the expected seven.
            Assert.Equal(7, NetworkingAPI.RegisteredMessageTypes.Count(t => t.Assembly == typeof(Plugin).Assembly));
            // xUnit's Subset takes the superset first, so all five listed states must be among the
            // registered ones; the next line pins the total at 18.
            Assert.Subset(ContentAddition.EntityStates.ToHashSet(), new[] { typeof(CrimsonChain), typeof(TimeErase), typeof(ImpaleImpact), typeof(CrumpleState), typeof(PuttsunCancel) }.ToHashSet());
            Assert.Equal(18, ContentAddition.EntityStates.Count);
            // Sequence equality in xUnit is ordered, so the player body must be registered before
            // the decoy body.
            Assert.Equal(new[] { "DiavoloBody", "DiavoloDecoyBody" }, ContentAddition.Bodies.Select(b => b.name));
            Assert.Equal("DiavoloDecoyMaster", ContentAddition.Masters.Single().name);
            Assert.Equal(14, ContentAddition.SkillDefs.Count);
            Assert.Equal("Diavolo", Game.Survivor.cachedName);
            Assert.Equal(14, Player.GetComponents<GenericSkill>().Length);
            Assert.Equal(2, Player.modelLocator.modelTransform.GetComponent<ModelSkinController>().skins.Length);
            Assert.Equal("Diavolo", Language.GetString(Player.baseNameToken));
            Assert.Equal("Time Skip", Language.GetString(Player.skillLocator.utility.skillDef.skillNameToken));
            Assert.True(File.Exists(ConfigPath));

            // The entrance cue half a second after the body appears, the death cue when it dies.
            Game.Wait(0.5f);
            var channels = Player.GetComponent<DiavoloAudioChannels>();
            Assert.Equal(1u, channels.NextSequence);
            Player.healthComponent.Suicide();
            // No Wait comes between Suicide and this check, so the death cue must be counted as
            // soon as the body dies.
            Assert.Equal(2u, channels.NextSequence);
        }

        [Fact]
        public void J2_SettingsMigrateOnDiskAndAPickedDropdownDrivesTheMove()
        {
            Start("[Gamepad]\nBlood = 8\nBarrage = 4\nStandJump = 4224\n");
            // The file is read back from disk right after Start, so the migrated masks and the
            // revision key must already be written during loading.
            var written = File.ReadAllText(ConfigPath);
            Assert.Contains("Blood = 1152", written);
            Assert.Contains("Barrage = 2176", written);
            Assert.Contains("StandJump = 4160", written);
            Assert.Contains("TriggerBindingRevision = 1", written);
            Assert.Contains("Blood Throw = R3_LT", written);

            // Picking D-pad down for Epitaph in the dropdown rewrites its mask on disk, and that button then fires it.
            ControllerBindings.Choices.Single(c => c.Definition.Key == "Epitaph").Value = ControllerBinding.DPad_Down;
            // Carriage returns are stripped so the check also holds with Windows line endings, and
            // the trailing newline makes sure the value is exactly 2.
            Assert.Contains("Epitaph = 2\n", File.ReadAllText(ConfigPath).Replace("\r", ""));
            // The pad mask pressed here is the value just written, so the new binding must take
            // effect without a restart.
            Game.Pad(2);
            Game.Wait(0.06f);
            Assert.Equal(0, Skill("EPITAPH").stock);
            Assert.True(Player.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        }

        [Fact]
        public void J3_EveryOptionAndTheDescriptionReachRiskOfOptions()
        {
            Start();
            var options = ModSettingsManager.Options.Where(o => o.ModGuid == "local.diavolo.survivor").ToList();
            ConfigEntryBase[] expected = { Plugin.LowVfx, Plugin.CosmicWorld, Plugin.GamepadEnabled, Plugin.GamepadIndex };
            expected = expected.Concat(ControllerBindings.Choices).Concat(new ConfigEntryBase[] { Plugin.Subtitles, Plugin.VoiceVolume, Plugin.SfxVolume, Plugin.PartyVolume, Plugin.SmoothPoses }).ToArray();
            // The order is checked as well: the four general entries, then every binding choice in
            // Choices order, then the five audio and pose entries.
            Assert.Equal(expected, options.Select(o => o.ConfigEntry));
            Assert.Equal(10, options.OfType<ChoiceOption>().Count());
            Assert.Contains("R3", ModSettingsManager.Descriptions["local.diavolo.survivor"]);

            // The cosmic world box greys out while Low VFX is on.
            var cosmic = options[1].Config.checkIfDisabled;
            Assert.False(cosmic());
            Plugin.LowVfx.Value = true;
            Assert.True(cosmic());
        }
    }
}
