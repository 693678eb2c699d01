/*
 * Builds a new survivor by cloning the Merc body, replacing its skills with custom states and
 * attaching the character's components. It also binds the keyboard, gamepad, audio and
 * presentation settings. Each revision counter rewrites old default button masks once and then
 * stores 1, so it never runs again. Entity states, network message types and the plugin-level
 * overlay and caption components are registered in Awake before the body and SurvivorDef are added
 * to content. PoseTransition is a standalone helper that snapshots a bone hierarchy before a new
 * clip is sampled and blends from that snapshot toward the sampled pose.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Captain.Weapon;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Audio;
using RoR2.Networking;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using KinematicCharacterController;
using HealthComponent = RoR2.HealthComponent;

namespace Diavolo
{
    [BepInPlugin("local.diavolo.survivor", "Diavolo", "2.6.0")]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency(LanguageAPI.PluginGUID)]
    [BepInDependency(NetworkingAPI.PluginGUID)]
    [BepInDependency(PrefabAPI.PluginGUID)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so other classes can read the current bindings through Plugin without holding the
        /// instance; they are assigned only in Awake.
        /// </summary>
        internal static ConfigEntry<KeyCode> BlockKey, JumpKey, EpitaphKey, BloodKey, BarrageKey, CounterKey, GrabKey, CancelKey, ChopKey, GroundSmashKey, UltimateKey;
        internal static ConfigEntry<float> VoiceVolume, SfxVolume, PartyVolume;
        internal static ConfigEntry<bool> GamepadEnabled, SmoothPoses, CosmicWorld, Subtitles, LowVfx;
        internal static ConfigEntry<int> GamepadIndex;
        /// <summary>
        /// XInput button masks for the two moves that have keyboard keys E and Q; a value of 0
        /// means no controller binding.
        /// </summary>
        internal static ConfigEntry<ushort> BlockPad, JumpPad;
        /// <summary>
        /// One entry per name in moveNames, in the same order, so index 4 is Grab and index 6 is
        /// Chop for both the defaults and the migration tables.
        /// </summary>
        internal static ConfigEntry<ushort>[] GamepadMoves;

        /// <summary>
        /// Plays the layered "death" cue only for bodies that carry LifeAudio, such as the cloned
        /// body built below, so other characters' deaths are ignored.
        /// </summary>
        private void OnDeath(DamageReport report) {
            if (report.victimBody && report.victimBody.GetComponent<LifeAudio>())
                DiavoloAudio.Layered(report.victimBody, "death");
        }
        /// <summary>
        /// Removes the handler subscribed at the end of Awake, so a destroyed plugin leaves no
        /// stale handler on the global event.
        /// </summary>
        private void OnDestroy() { GlobalEventManager.onCharacterDeathGlobal -= OnDeath; }
        private void Awake()
        {
            LowVfx = Config.Bind("Presentation", "Low VFX Time Erase", false, "Keep the normal stage visible during Time Erase. Disable the cosmic sky, crumbling fragments, red ground hologram and erasure aura. Keep the green-screen video overlay, audio and a steady red tint for the caster and teammates. Applies immediately on this client.");
            CosmicWorld = Config.Bind("Presentation", "CosmicErasureWorld", true, "Show the camera-local cosmic world and cosmetic crumbling fragments during erasure.");
            SmoothPoses = Config.Bind("Presentation", "SmoothPoseTransitions", true, "Blend attack entrances up to 120ms, capped before their contact frames; blend locomotion over 160ms. Disable to restore direct clip sampling.");
            GamepadEnabled = Config.Bind("Gamepad", "Enabled", true, "Enable XInput extra moves. Main skills retain the game's controller bindings.");
            GamepadIndex = Config.Bind("Gamepad", "ControllerIndex", 0, new ConfigDescription("XInput controller slot (0-3).", new AcceptableValueRange<int>(0, 3)));
            string[] moveNames = { "Epitaph", "Blood", "Barrage", "Counter", "Grab", "Cancel", "Chop", "Smash", "Ultimate" };
            // Masks follow the legend in the binding description; for example, Blood's 1152 is LT
            // 1024 plus R3 128, and Chop's 384 is LB 256 plus R3 128.
            ushort[] defaults = { 1, 1152, 2176, 640, 136, 132, 384, 130, 192 };
            GamepadMoves = new ConfigEntry<ushort>[defaults.Length];
            for (int i = 0; i < defaults.Length; i++) GamepadMoves[i] = Config.Bind("Gamepad", moveNames[i], defaults[i], "Button mask: D-pad up=1/down=2/left=4/right=8, L3=64, R3=128, LB=256, RB=512, LT=1024, RT=2048. Add values for combinations; 0 disables. Prefer the named Controller Bindings dropdowns.");
            // Each revision entry starts at 0 in a fresh config; its block runs while the value is
            // below 1 and then writes 1, so the rewrite happens exactly once per config file.
            var bindingMigration = Config.Bind("Gamepad", "BindingRevision", 0, "Control migration version.");
            if (bindingMigration.Value < 1) {
                ushort[] old = { 1, 8, 4, 2, 72, 68, 65, 66, 192 };
                // Rewrites Grab, Cancel, Chop and Smash only if each still holds its old default,
                // which leaves user-chosen masks alone; for example, Grab 72 becomes 136 and Chop
                // 65 becomes 384.
                for (int i = 4; i <= 7; i++) if (GamepadMoves[i].Value == old[i]) GamepadMoves[i].Value = defaults[i];
                bindingMigration.Value = 1;
            }
            var gamepadMigration = Config.Bind("Gamepad", "TriggerBindingRevision", 0, "R3 trigger/bumper layout migration version.");
            if (gamepadMigration.Value < 1) {
                ushort[] old = { 1, 8, 4, 2 };
                // Epitaph keeps 1 because old and new values match; Blood 8 becomes 1152, Barrage
                // 4 becomes 2176 and Counter 2 becomes 640, again only when untouched.
                for (int i = 0; i < 4; i++) if (GamepadMoves[i].Value == old[i]) GamepadMoves[i].Value = defaults[i];
                // Handles a separate earlier Chop value of 129 (R3 plus D-pad up) and moves it to
                // the same 384 default.
                if (GamepadMoves[6].Value == 129) GamepadMoves[6].Value = 384;
                gamepadMigration.Value = 1;
            }

            BlockKey = Config.Bind("Controls", "StandBlock", KeyCode.E, "Hold to block frontal attacks (85% reduction); bypass-block attacks and damage over time still apply.");
            JumpKey = Config.Bind("Controls", "DirectionalStandJump", KeyCode.Q, "Leap in movement direction, or toward the crosshair when stationary.");
            BlockPad = Config.Bind("Gamepad", "Block", (ushort)0, "XInput button mask; 0 leaves the new move keyboard-only to avoid conflicts with native skills.");
            JumpPad = Config.Bind("Gamepad", "StandJump", (ushort)0, "XInput button mask; 0 leaves the new move keyboard-only to avoid conflicts with native skills.");
            var extraBindingMigration = Config.Bind("Gamepad", "ExtraBindingRevision", 0, "Controller defaults migration version.");
            // On a fresh config BlockPad goes from 0 to 136 (R3 plus D-pad right) and JumpPad from
            // 0 to 4224; the next step converts that 4224 in the same run.
            if (extraBindingMigration.Value < 1) { if (BlockPad.Value == 0) BlockPad.Value = 136; if (JumpPad.Value == 0) JumpPad.Value = 4224; extraBindingMigration.Value = 1; }
            var jumpMigration = Config.Bind("Gamepad", "LeftStickJumpRevision", 0, "L3+A stand jump migration.");
            // Captured before the jump block stores 1 and rewrites JumpPad, so the value still knows
            // after Initialize whether this run replaced the old 4224 or an unset 0.
            bool replaceLegacyJump = jumpMigration.Value < 1 && (JumpPad.Value == 4224 || JumpPad.Value == 0);
            // Both the earlier 4224 default and an unset 0 are replaced with 4160; any other user
            // mask is kept.
            if (jumpMigration.Value < 1) { if (JumpPad.Value == 4224 || JumpPad.Value == 0) JumpPad.Value = 4160; jumpMigration.Value = 1; }
            ControllerBindings.Initialize(Config);
            // Reapplied after ControllerBindings.Initialize, so on the run that replaces the old
            // default JumpPad ends at 4160 whatever that call leaves in it; a user mask is untouched.
            if (replaceLegacyJump) JumpPad.Value = 4160;
            // If the gate cannot be installed, the extra gamepad moves are turned off instead of
            // being allowed to fire alongside the game's own controller skills; keyboard keys are
            // unaffected.
            try { NativeSkillGate.Install(); }
            catch (Exception e) {
                GamepadEnabled.Value = false;
                Logger.LogError("Controller input gate unavailable; extra gamepad controls disabled to prevent overlapping skills. Keyboard controls remain available. " + e);
            }

            EpitaphKey = Config.Bind("Controls", "Epitaph", KeyCode.F, "Reveal the future.");
            BloodKey = Config.Bind("Controls", "BloodThrow", KeyCode.V, "Throw blood without ending erasure.");
            BarrageKey = Config.Bind("Controls", "Barrage", KeyCode.B, "Hold for King Crimson barrage.");
            CounterKey = Config.Bind("Controls", "Counter", KeyCode.X, "Pose for 2.5 seconds and counter incoming damage.");
            GrabKey = Config.Bind("Controls", "GrabThrow", KeyCode.G, "King Crimson collar grab and face punch.");
            CancelKey = Config.Bind("Controls", "PuttsunCancel", KeyCode.Z, "Cancel charged impale recovery for a follow-up.");
            ChopKey = Config.Bind("Controls", "DownwardChop", KeyCode.C, "Standalone downward chop with bleed.");
            GroundSmashKey = Config.Bind("Controls", "GroundSmash", KeyCode.T, "ASBR forward-heavy ground smash.");
            // Shares G with GrabKey by default.
            UltimateKey = Config.Bind("Controls", "SpikeUltimate", KeyCode.G, "King Crimson grab, skip and ground spike ultimate.");
            // Moves Barrage, Chop and Ultimate off older defaults only when they still hold them,
            // so the C and B swap happens together with the Ultimate change to G.
            var kitMigration = Config.Bind("Controls", "KitRevision", 0, "Default control migration version.");
            if (kitMigration.Value < 1) {
                if (BarrageKey.Value == KeyCode.C) BarrageKey.Value = KeyCode.B;
                if (ChopKey.Value == KeyCode.B) ChopKey.Value = KeyCode.C;
                if (UltimateKey.Value == KeyCode.H) UltimateKey.Value = KeyCode.G;
                kitMigration.Value = 1;
            }
            Subtitles = Config.Bind("Audio", "EnglishSubtitles", true, "Show English captions for move voices, including overlapping time-erasure callouts.");
            VoiceVolume = Config.Bind("Audio", "VoiceVolume", 0.75f, "Original character voice volume (0 to 1).");
            SfxVolume = Config.Bind("Audio", "SfxVolume", 0.55f, "Original attack and ability effect volume (0 to 1).");
            // The only volume entry with an enforced 0 to 1 range; VoiceVolume and SfxVolume state
            // their range only in text.
            PartyVolume = Config.Bind("Audio", "OtherPlayerVolume", 0.20f, new ConfigDescription("Teammate sounds relative to your own. Fade with distance and stop beyond 80m.", new AcceptableValueRange<float>(0f, 1f)));
            // Risk of Options is a soft dependency, so the options page is registered only when
            // that plugin is loaded, and a failure there is logged without stopping the rest of
            // Awake.
            if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions")) {
                try { DiavoloModOptions.Register(); }
                catch (Exception e) { Logger.LogWarning("Mod Options registration failed; config file settings still work: " + e); }
            }
            // Message types are registered during Awake so they are known before any body exists
            // that could send them.
            NetworkingAPI.RegisterMessageType<GroundBreakMessage>();
            NetworkingAPI.RegisterMessageType<AudioCueMessage>();
            NetworkingAPI.RegisterMessageType<BarrageTargetMessage>();
            // Runs on this plugin's MonoBehaviour, so the audio warmup proceeds over later frames
            // while Awake continues.
            StartCoroutine(DiavoloAudio.Warmup());
            NetworkingAPI.RegisterMessageType<TemporalMessage>();
            NetworkingAPI.RegisterMessageType<BloodFxMessage>();
            NetworkingAPI.RegisterMessageType<TimeOverlayMessage>();
            NetworkingAPI.RegisterMessageType<UltimateMessage>();
            // Added to the plugin's own object rather than to the body, so one overlay and one
            // caption component exist for the plugin's lifetime.
            gameObject.AddComponent<TimeOverlay>();
            gameObject.AddComponent<VoiceCaptions>();
            CounterController.Install();
            // Paired with the unsubscribe in OnDestroy.
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
            // Every state used as a skill activationState below is registered here first, along
            // with the other custom states these use.
            ContentAddition.AddEntityState(typeof(BarrageFinish), out _);
            ContentAddition.AddEntityState(typeof(StandBlock), out _);
            ContentAddition.AddEntityState(typeof(StandJump), out _);
            ContentAddition.AddEntityState(typeof(KingCrimson), out _);
            ContentAddition.AddEntityState(typeof(CrimsonChain), out _);
            ContentAddition.AddEntityState(typeof(GroundSmash), out _);
            ContentAddition.AddEntityState(typeof(CrimsonUltimate), out _);
            ContentAddition.AddEntityState(typeof(Impale), out _);
            ContentAddition.AddEntityState(typeof(Epitaph), out _);
            ContentAddition.AddEntityState(typeof(TimeErase), out _);
            ContentAddition.AddEntityState(typeof(TimeSkip), out _);
            ContentAddition.AddEntityState(typeof(BloodThrow), out _);
            ContentAddition.AddEntityState(typeof(CrimsonBarrage), out _);
            ContentAddition.AddEntityState(typeof(CounterPose), out _);
            ContentAddition.AddEntityState(typeof(GrabThrow), out _);
            ContentAddition.AddEntityState(typeof(ImpaleImpact), out _);
            ContentAddition.AddEntityState(typeof(PuttsunCancel), out _);
            ContentAddition.AddEntityState(typeof(CrumpleState), out _);

            var mercBody = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MercBody");
            // Throwing here aborts Awake, so no partial body, skills or survivor get registered.
            if (!mercBody) throw new InvalidOperationException("MercBody was not found.");
            // Networked clone so the new body can be spawned in multiplayer; the Merc prefab
            // itself is not modified.
            var body = PrefabAPI.InstantiateClone(mercBody, "DiavoloBody", networked: true);
            var characterBody = body.GetComponent<CharacterBody>();
            characterBody.baseNameToken = "DIAVOLO_NAME";
            characterBody.subtitleNameToken = "DIAVOLO_SUBTITLE";
            characterBody.baseMaxHealth = 120f;
            characterBody.levelMaxHealth = 36f;
            // Multiplies the value inherited from Merc instead of replacing it, giving 15% more
            // sprint scaling.
            characterBody.sprintingSpeedMultiplier *= 1.15f;
            characterBody.baseRegen = 1f;
            characterBody.levelRegen = 0.2f;
            characterBody.baseDamage = 12f;
            characterBody.levelDamage = 2.4f;
            characterBody.baseArmor = 20f;
            characterBody.baseMoveSpeed = 9f;
            characterBody.baseAcceleration = 100f;
            characterBody.baseJumpCount = 2;
            characterBody.portraitIcon = DiavoloPresentation.Asset<Texture2D>("Assets/Generated/DiavoloPortrait.png");
            characterBody.bodyColor = new Color(0.85f, 0.12f, 0.40f);
            body.AddComponent<TemporalController>();
            body.AddComponent<CosmicErasure>();
            body.AddComponent<ExtraInputs>();
            body.AddComponent<CounterController>();
            body.AddComponent<DiavoloPresentation>();
            body.AddComponent<CrimsonChainTracker>();
            body.AddComponent<LocalStandCombat.StandPrimaryController>();
            body.AddComponent<StandDefense>();
            body.AddComponent<LifeAudio>();

            var locator = body.GetComponent<SkillLocator>();
            locator.passiveSkill.enabled = false;
            // The original families are captured before their GenericSkill components are
            // destroyed; MakeSkill uses them only as an icon fallback.
            var primaryFamily = locator.primary.skillFamily;
            var secondaryFamily = locator.secondary.skillFamily;
            var utilityFamily = locator.utility.skillFamily;
            var specialFamily = locator.special.skillFamily;
            // Removes every inherited skill slot; the locator fields keep pointing at destroyed
            // components until they are reassigned just below.
            foreach (var generic in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(generic);
            // The primary uses a cooldown of 0 and keyPress false, so holding the button keeps
            // re-activating the chain, which is also the only skill that does not cancel sprint.
            locator.primary = MakeSkill(body, "CHAIN", "King Crimson: Attack Chain", "Lock onto a visible enemy within 25m and near your crosshair. King Crimson travels to the enemy, then delivers five attacks: 300%, 350%, 600%, a 2400% Execution without knockback, and a 1200% ground slam with area stun. Without a lock, attack forward normally.", typeof(CrimsonChain), 0f, false, primaryFamily, 1);
            // Skills whose result is not stored remain on the body as GenericSkill components
            // named by their id, with no locator slot.
            MakeSkill(body, "CHOP", "King Crimson: Downward Chop", "King Crimson chops downward for <style=cIsDamage>600% damage</style> and applies <style=cIsDamage>bleed</style>.", typeof(KingCrimson), 3f, true, primaryFamily);
            MakeSkill(body, "SMASH", "King Crimson: Ground Smash", "ASBR forward heavy: King Crimson lunges forward and strikes the ground for <style=cIsDamage>1200% damage</style> in a 6 metre shockwave, launching nearby enemies.", typeof(GroundSmash), 6f, true, primaryFamily);
            locator.secondary = MakeSkill(body, "IMPALE", "King Crimson: Impale", "Hold to charge an abdomen strike for <style=cIsDamage>1600%-3200% damage</style>. Full charge doubles range, bypasses blocking and launches airborne targets. Grounded targets crumple. Use Puttsun Cancel to follow up during charged recovery. Erasure ends just before contact.", typeof(Impale), 4f, true, secondaryFamily);
            // The final argument 2 gives Time Skip two stocks, each recharging in 4 seconds.
            locator.utility = MakeSkill(body, "SKIP", "Time Skip", "Skip up to <style=cIsUtility>80 metres</style> toward your crosshair. Aim upward at a ledge to search for a clear landing on top. Has <style=cIsUtility>2 charges</style>.", typeof(TimeSkip), 4f, true, utilityFamily, 2);
            locator.special = MakeSkill(body, "ERASE", "Time Erasure", "For <style=cIsUtility>22.9 seconds</style>, move freely, unseen and invulnerable. Attacks end erasure and resolve frozen Epitaph marks. Your first direct hit afterward deals <style=cIsDamage>double damage</style>. Blood throw does not end erasure.", typeof(TimeErase), 18f, true, specialFamily);
            MakeSkill(body, "EPITAPH", "Epitaph", "See 4 seconds ahead and <style=cIsUtility>automatically dodge all incoming attacks for 6 seconds</style>. During erasure, lock fate within 60 metres.", typeof(Epitaph), 6f, true, utilityFamily);
            MakeSkill(body, "BLOOD", "Blood Throw", "Aim-assisted blood spray reaches 48 m, respects walls and immobilizes enemies for 6 seconds.", typeof(BloodThrow), 7f, true, secondaryFamily);
            MakeSkill(body, "BARRAGE", "King Crimson: Barrage", "Hold R3 + RT to send King Crimson to a visible enemy within 25m and barrage for 180% per punch. Keeps its target while you look away, then seeks another enemy or returns. Release to stop.", typeof(CrimsonBarrage), 7f, true, primaryFamily);
            MakeSkill(body, "COUNTER", "The Pinnacle of Truth", "Counter any damage for 2.5 seconds, then retaliate behind the attacker.", typeof(CounterPose), 12f, true, specialFamily);
            MakeSkill(body, "CANCEL", "Puttsun Cancel", "Cancel charged impale recovery to follow up immediately.", typeof(PuttsunCancel), 8f, true, utilityFamily);
            MakeSkill(body, "ULTIMATE", "King Crimson: Final Verdict", "Lock onto the enemy under your crosshair within 40 m, track them through the lunge, and skip them behind you onto three grounded spikes for 6000% damage and a 2.5 second pin. 45 second cooldown.", typeof(CrimsonUltimate), 45f, true, specialFamily);
            MakeSkill(body, "BLOCK", "King Crimson: Block", "Hold to reduce frontal attack damage by 85%. Damage over time and unblockable attacks bypass the guard.", typeof(StandBlock), 0f, true, secondaryFamily);
            MakeSkill(body, "JUMP", "King Crimson: Directional Jump", "Leap in your movement direction, or forward when stationary.", typeof(StandJump), 4f, true, utilityFamily);
            DiavoloSkins.Register(body);
            // The body is added to content after skins are registered and before
            // TimeEraseDecoy.Register is given the same body.
            ContentAddition.AddBody(body);
            TimeEraseDecoy.Register(body);

            var def = ScriptableObject.CreateInstance<SurvivorDef>();
            def.cachedName = "Diavolo";
            def.bodyPrefab = body;
            // The character-select display is built from the finished body, so it follows all of
            // the component and skill changes above.
            def.displayPrefab = DiavoloSelection.Create(body);
            def.displayNameToken = "DIAVOLO_NAME";
            def.descriptionToken = "DIAVOLO_DESCRIPTION";
            def.outroFlavorToken = "DIAVOLO_OUTRO";
            def.mainEndingEscapeFailureFlavorToken = "DIAVOLO_FAILURE";
            // Reuses the body colour so the survivor colour and the body colour match.
            def.primaryColor = characterBody.bodyColor;
            def.desiredSortPosition = 100f;
            ContentAddition.AddSurvivorDef(def);
            LanguageAPI.Add("DIAVOLO_NAME", "Diavolo");
            LanguageAPI.Add("DIAVOLO_SUBTITLE", "The Unreachable Truth");
            LanguageAPI.Add("DIAVOLO_DESCRIPTION", "Diavolo and King Crimson trade sustained barrages for devastating single strikes. Skip into position, erase your presence, lock the future with Epitaph, and finish with a charged impale.\n\nExtra skills: F Epitaph, B Barrage, V Blood Throw, X Counter, C Chop, T Ground Smash, G Final Verdict, Z Cancel, Q Stand Jump, E Block. Controller: D-pad Up Epitaph; hold R3 with RT Barrage, LT Blood, LB Chop, RB Counter. L3+A Stand Jump. More bindings and Low VFX in Mod Options > Diavolo.\n\n<color=#aaaaaa>2.6.0 — Eyes of Heaven models, animation and audio. Hold RT or R3+RT to keep your stand locked on; release to return.</color>");
            LanguageAPI.Add("DIAVOLO_OUTRO", "...and so he left, certain that fate belonged to him.");
            LanguageAPI.Add("DIAVOLO_FAILURE", "...and so he vanished, never reaching the truth.");
            Logger.LogInfo("Diavolo 2.6.0 registered: held stand targeting, travelling barrage and L3+A jump.");
        }

        /// <summary>
        /// Builds a SkillDef, a one-variant SkillFamily and a GenericSkill on the body, then links
        /// the GenericSkill to the family. Every skill runs on the "Weapon" state machine and
        /// recharges one stock per interval. The cooldown starts only when the state ends.
        /// </summary>
        private static GenericSkill MakeSkill(GameObject body, string id, string title, string description, Type state, float cooldown, bool keyPress, SkillFamily source, int charges = 1)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = "Diavolo" + id;
            def.name = def.skillName;
            def.skillNameToken = "DIAVOLO_" + id;
            def.skillDescriptionToken = def.skillNameToken + "_DESC";
            def.activationState = new SerializableEntityStateType(state);
            // The state type is resolved by name, so a second loaded copy of these types can
            // resolve to another assembly; a mismatch stops registration with a message.
            if (def.activationState.stateType != state) throw new InvalidOperationException("Diavolo skill " + id + " resolved to the wrong assembly. Remove duplicate Diavolo DLLs and restart the game.");
            def.activationStateMachineName = "Weapon";
            def.interruptPriority = InterruptPriority.Skill;
            // Puttsun Cancel gets the highest interrupt priority so it can take over the Weapon
            // machine even from states that refuse ordinary skill interrupts.
            if (state == typeof(PuttsunCancel)) def.interruptPriority = InterruptPriority.Death;
            def.baseMaxStock = charges;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.baseRechargeInterval = cooldown;
            // With this and resetCooldownTimerOnUse false, holding a long state such as Time
            // Erasure delays its recharge until the state ends.
            def.beginSkillCooldownOnSkillEnd = true;
            // Assigning the skill fills all stocks, so Time Skip starts with both charges.
            def.fullRestockOnAssign = true;
            def.resetCooldownTimerOnUse = false;
            def.cancelSprintingOnActivation = state != typeof(CrimsonChain);
            def.isCombatSkill = true;
            def.mustKeyPress = keyPress;
            // Uses the generated icon for the id; when the asset lookup yields null, it borrows
            // the first variant's icon from the Merc family captured earlier.
            def.icon = DiavoloPresentation.Asset<Sprite>("Assets/Generated/Icons/" + id + ".png") ?? source.variants[0].skillDef.icon;
            LanguageAPI.Add(def.skillNameToken, title);
            LanguageAPI.Add(def.skillDescriptionToken, description);
            ContentAddition.AddSkillDef(def);
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = def.skillName + "Family";
            // Each skill gets its own single-variant family, so the loadout shows no alternatives
            // for any slot.
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null) } };
            ContentAddition.AddSkillFamily(family);
            var generic = body.AddComponent<GenericSkill>();
            generic.skillName = id;
            // The family is set through the private backing field because the GenericSkill is
            // created in code rather than serialized; a missing field throws instead of leaving
            // the slot empty.
            var field = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null) throw new MissingFieldException("GenericSkill._skillFamily changed; update Diavolo for this game version.");
            field.SetValue(generic, family);
            return generic;
        }
    }
    /// <summary>
    /// Callers must call BeforeSample before sampling a clip and AfterSample after it, each frame.
    /// The pose captured in between is the previous frame's result, which is then blended toward
    /// the new sample.
    /// </summary>
    public sealed class PoseTransition
    {
        /// <summary>
        /// Index 0 is the root object itself, because GetComponentsInChildren includes the caller
        /// first. Both loops start at 1, so the root is never captured or blended.
        /// </summary>
        private readonly Transform[] bones;
        private readonly Vector3[] positions;
        private readonly Quaternion[] rotations;
        /// <summary>
        /// State and sequence together identify the clip being sampled; a new sequence with the
        /// same state name still counts as a change and restarts the blend.
        /// </summary>
        private string state;
        private float began, duration, sequence;
        private bool initialized;

        public PoseTransition(GameObject root) {
            // Includes inactive children, so bones that become active later are already indexed;
            // the arrays are sized once and never change.
            bones = root.GetComponentsInChildren<Transform>(true);
            positions = new Vector3[bones.Length];
            rotations = new Quaternion[bones.Length];
        }
        public void BeforeSample(string next, float nextSequence, float now, float seconds) {
            // The first call only records the clip, and duration 0 makes AfterSample do nothing,
            // so there is no blend from the unposed skeleton.
            if (!initialized) { state = next; sequence = nextSequence; initialized = true; duration = 0f; return; }
            // An unchanged clip keeps the running blend and its snapshot as they are.
            if (state == next && sequence == nextSequence) return;
            // The minimum of 0.001 seconds avoids division by zero, so a requested duration of 0
            // blends away within one frame.
            state = next; sequence = nextSequence; began = now; duration = Mathf.Max(0.001f, seconds);
            // Bones that have been destroyed are skipped, and their entries are left as they were.
            for (int i = 1; i < bones.Length; i++) if (bones[i]) { positions[i] = bones[i].localPosition; rotations[i] = bones[i].localRotation; }
        }
        public void AfterSample(float now) {
            // Returns once the blend time has passed, leaving the freshly sampled pose untouched.
            if (duration <= 0f || now - began >= duration) return;
            // The eased fraction follows SmoothStep. For a 0.12 second blend, 0.03 seconds in
            // gives t 0.25 and amount 0.15625, and 0.06 seconds in gives t 0.5 and amount 0.5.
            float amount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - began) / duration));
            for (int i = 1; i < bones.Length; i++) if (bones[i]) {
                // Lerps from the captured pose toward what the clip just wrote, so amount 0 shows
                // the old pose and amount 1 shows the new clip.
                bones[i].localPosition = Vector3.Lerp(positions[i], bones[i].localPosition, amount);
                bones[i].localRotation = Quaternion.Slerp(rotations[i], bones[i].localRotation, amount);
            }
        }
    }
}
