/*
 * Sets up a playable survivor by cloning the Merc body, changing its stats, attaching custom
 * components and replacing its skills with generated SkillDefs. It also binds keyboard and XInput
 * settings and upgrades older saved bindings. Awake does all the registration in one pass: config,
 * the Harmony input gate, network message types, entity states, the body, its skills and then the
 * SurvivorDef. The input gate mutes the game's own button buffers while R3 is held, so R3
 * combinations can trigger extra moves without also firing native skills. PoseTransition blends
 * bone poses between animation clips, and SkipHealing applies a server-side heal.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using R2API;
using R2API.Networking;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo
{
    /// <summary>
    /// Hooks the player controller's input polling so that native skill, jump, equipment and ping
    /// buttons are muted while the R3 modifier is held on a Diavolo body.
    /// </summary>
    static class NativeSkillGate
    {
        /// <summary>
        /// Built once in Install and shared by every Filter call, so reflection and IL generation
        /// happen only at startup.
        /// </summary>
        static Action<PlayerCharacterMasterController> suppress;

        /// <summary>
        /// Any missing field or method throws from here, and Awake catches that and turns off
        /// gamepad extras.
        /// </summary>
        internal static void Install()
        {
            // The suppressor is built before patching, so a Filter call never finds the delegate
            // null.
            suppress = BuildSuppressor<PlayerCharacterMasterController>();
            var harmony = new Harmony("local.diavolo.controller");
            // Runs as a postfix after the buffers are polled, so the freshly written button states
            // are overwritten in the same call.
            harmony.Patch(AccessTools.Method(typeof(PlayerCharacterMasterController), "PollInputToButtonBuffers"),
                          null, new HarmonyMethod(typeof(NativeSkillGate), nameof(Filter)), null);
            // Also runs as a prefix. Filter returns void, so the original method still runs
            // afterwards.
            harmony.Patch(AccessTools.Method(typeof(PlayerCharacterMasterController), "PollButtonInput"),
                          new HarmonyMethod(typeof(NativeSkillGate), nameof(Filter)), null);
        }

        /// <summary>
        /// Emits a method that calls SuppressUntilReleased on seven named button buffers inside T's
        /// private buttonBuffers field. A DynamicMethod is used here because the field is
        /// non-public.
        /// </summary>
        internal static Action<T> BuildSuppressor<T>()
        {
            // The field is private, so a plain member access would not compile against it.
            var field = typeof(T).GetField("buttonBuffers", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(typeof(T).FullName, "buttonBuffers");
            // The last argument skips visibility checks, which lets the emitted IL reach the
            // private field.
            var method = new DynamicMethod("DiavoloSuppressNativeSkills", typeof(void), new[] { typeof(T) }, typeof(NativeSkillGate), true);
            var il = method.GetILGenerator();
            // The order does not matter. Each name gets its own independent call.
            foreach (var skill in new[] { "skill1", "skill2", "skill3", "skill4", "jump", "activateEquipment", "ping" })
            {
                // A missing buffer throws instead of being skipped, so a game update that renames
                // a buffer disables the gate as a whole rather than leaving it partly working.
                var buffer = field.FieldType.GetField(skill);
                if (buffer == null) throw new MissingFieldException(field.FieldType.FullName, skill);
                var suppress = buffer.FieldType.GetMethod("SuppressUntilReleased", BindingFlags.Instance | BindingFlags.Public);
                if (suppress == null) throw new MissingMethodException(buffer.FieldType.FullName, "SuppressUntilReleased");
                // Ldflda pushes field addresses rather than values, so SuppressUntilReleased acts
                // on the stored buffer itself and not on a copy.
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldflda, field); il.Emit(OpCodes.Ldflda, buffer); il.Emit(OpCodes.Call, suppress);
            }
            il.Emit(OpCodes.Ret);
            // The typed delegate lets Filter call the generated code without reflection on every
            // poll.
            return (Action<T>)method.CreateDelegate(typeof(Action<T>));
        }

        /// <summary>
        /// Harmony fills __instance and also injects the controller's private body field by the
        /// triple-underscore naming convention.
        /// </summary>
        static void Filter(PlayerCharacterMasterController __instance, CharacterBody ___body)
        {
            // Bails out unless there is a live body under this client's authority, that body
            // carries ExtraInputs, and R3 is currently held.
            if (!___body || !___body.hasEffectiveAuthority || !___body.GetComponent<ExtraInputs>() || !ExtraGamepad.R3Held) return;
            // Suppresses only when the body belongs to a local user, so remote players'
            // controllers on this machine are left untouched.
            foreach (RoR2.LocalUser user in RoR2.LocalUserManager.readOnlyLocalUsersList)
                if (user.cachedBody == ___body) { suppress(__instance); break; }
        }
    }

    /// <summary>
    /// The networking, content, prefab and language modules are required. Risk of Options is
    /// optional and is checked at runtime.
    /// </summary>
    [BepInPlugin("local.diavolo.survivor", "Diavolo", "2.5.4")]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Keyboard keys for the extra moves, read by other components through these static
        /// entries.
        /// </summary>
        internal static ConfigEntry<KeyCode> BlockKey, JumpKey, EpitaphKey, BloodKey, BarrageKey, CounterKey, GrabKey, CancelKey,
            ChopKey, GroundSmashKey, UltimateKey;
        internal static ConfigEntry<float> VoiceVolume, SfxVolume;
        internal static ConfigEntry<bool> GamepadEnabled, SmoothPoses, CosmicWorld, Subtitles, LowVfx;
        internal static ConfigEntry<int> GamepadIndex;
        internal static ConfigEntry<ushort> BlockPad, JumpPad;
        /// <summary>
        /// Indexed in the same order as the names array in Awake, from Epitaph at 0 to Ultimate at
        /// 8.
        /// </summary>
        internal static ConfigEntry<ushort>[] GamepadMoves;

        /// <summary>
        /// Plays the layered death cue only for bodies that carry LifeAudio.
        /// </summary>
        void OnDeath(DamageReport report)
        {
            if (report.victimBody && report.victimBody.GetComponent<LifeAudio>()) DiavoloAudio.Layered(report.victimBody, "death");
        }

        /// <summary>
        /// Unsubscribes the handler that Awake added, so a destroyed plugin object is not called on
        /// later deaths.
        /// </summary>
        void OnDestroy()
        {
            GlobalEventManager.onCharacterDeathGlobal -= OnDeath;
        }

        /// <summary>
        /// Sections run in order: presentation, gamepad and its migrations, the input gate, keys,
        /// audio, options, networking, states, body, skills, survivor and text.
        /// </summary>
        void Awake()
        {
            LowVfx = Config.Bind("Presentation", "Low VFX Time Erase", false,
                "Keep the normal stage visible during Time Erase. Disable the cosmic sky, crumbling fragments, red ground hologram and erasure aura. Keep the green-screen video overlay, audio and a steady red tint for the caster and teammates. Applies immediately on this client.");
            CosmicWorld = Config.Bind("Presentation", "CosmicErasureWorld", true,
                "Show the camera-local cosmic world and cosmetic crumbling fragments during erasure.");
            SmoothPoses = Config.Bind("Presentation", "SmoothPoseTransitions", true,
                "Blend pose entrances over 60 ms (scaled down with attack speed), and locomotion changes over 100 ms. Disable to restore direct clip sampling.");
            GamepadEnabled = Config.Bind("Gamepad", "Enabled", true, "Enable XInput extra moves. Main skills retain the game's controller bindings.");
            GamepadIndex = Config.Bind("Gamepad", "ControllerIndex", 0, new ConfigDescription("XInput controller slot (0-3).", new AcceptableValueRange<int>(0, 3)));
            // Default masks are bitwise ORs of the listed buttons. For example, Barrage is
            // 128|2048 = 2176, meaning R3 plus RT, and Epitaph is plain D-pad up.
            string[] names = { "Epitaph", "Blood", "Barrage", "Counter", "Grab", "Cancel", "Chop", "Smash", "Ultimate" };
            // D-pad up=1,down=2,left=4,right=8, L3=64, R3=128, LB=256, RB=512, LT=1024, RT=2048.
            ushort[] defaults = { 1, 128 | 1024, 128 | 2048, 128 | 512, 128 | 8, 128 | 4, 128 | 256, 128 | 2, 128 | 64 };
            // Binds one entry per move, with names[i] pairing with defaults[i].
            GamepadMoves = new ConfigEntry<ushort>[defaults.Length];
            for (int i = 0; i < defaults.Length; i++)
                GamepadMoves[i] = Config.Bind("Gamepad", names[i], defaults[i], "Button mask: D-pad up=1/down=2/left=4/right=8, L3=64, R3=128, LB=256, RB=512, LT=1024, RT=2048. Add values for combinations; 0 disables. Prefer the named Controller Bindings dropdowns.");
            // Revision counters are stored in the config, so each migration block runs once and
            // then sets its counter to 1.
            var gamepadRevision = Config.Bind("Gamepad", "BindingRevision", 0, "Control migration version.");
            if (gamepadRevision.Value < 1)
            {
                // Only entries still equal to an older default are rewritten, which keeps
                // user-chosen masks. For example, Grab at 64|8 = 72 becomes 128|8 = 136.
                ushort[] oldDefaults = { 1, 8, 4, 2, 64 | 8, 64 | 4, 64 | 1, 64 | 2, 128 | 64 };
                // Covers Grab, Cancel, Chop and Smash (indices 4 to 7).
                for (int i = 4; i <= 7; i++) if (GamepadMoves[i].Value == oldDefaults[i]) GamepadMoves[i].Value = defaults[i];
                gamepadRevision.Value = 1;
            }
            var triggerRevision = Config.Bind("Gamepad", "TriggerBindingRevision", 0, "R3 trigger/bumper layout migration version.");
            if (triggerRevision.Value < 1)
            {
                // Covers Epitaph, Blood, Barrage and Counter. Epitaph's old and new defaults are
                // both 1, so it stays unchanged.
                ushort[] unshiftedOldDefaults = { 1, 8, 4, 2 };
                for (int i = 0; i < 4; i++) if (GamepadMoves[i].Value == unshiftedOldDefaults[i]) GamepadMoves[i].Value = defaults[i];
                // Chop stored as R3 plus D-pad up (129) is moved to R3 plus LB (384).
                if (GamepadMoves[6].Value == (128 | 1)) GamepadMoves[6].Value = 128 | 256;
                triggerRevision.Value = 1;
            }
            BlockKey = Config.Bind("Controls", "StandBlock", KeyCode.E,
                "Hold to block frontal attacks (85% reduction); bypass-block attacks and damage over time still apply.");
            JumpKey = Config.Bind("Controls", "DirectionalStandJump", KeyCode.Q,
                "Leap in movement direction, or toward the crosshair when stationary.");
            // The default of 0 means no mask, so the move is keyboard-only until the migration
            // below fills it in.
            BlockPad = Config.Bind("Gamepad", "Block", (ushort)0, "XInput button mask; 0 leaves the new move keyboard-only to avoid conflicts with native skills.");
            JumpPad = Config.Bind("Gamepad", "StandJump", (ushort)0, "XInput button mask; 0 leaves the new move keyboard-only to avoid conflicts with native skills.");
            var extraRevision = Config.Bind("Gamepad", "ExtraBindingRevision", 0, "Controller defaults migration version.");
            if (extraRevision.Value < 1)
            {
                // Only zero values are replaced. Block becomes 128|8, which is R3 plus D-pad
                // right.
                if (BlockPad.Value == 0) BlockPad.Value = 128 | 8;
                if (JumpPad.Value == 0) JumpPad.Value = 128 | 4096;
                extraRevision.Value = 1;
            }
            // Runs after the gamepad entries exist, so controller bindings can read them.
            ControllerBindings.Initialize(Config);
            // The gate has to be installed before play, and it depends on GamepadEnabled already
            // being bound.
            try { NativeSkillGate.Install(); }
            catch (Exception e)
            {
                // Turning the extras off keeps R3 combinations from also firing native skills,
                // since no gate is muting them.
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
            UltimateKey = Config.Bind("Controls", "SpikeUltimate", KeyCode.G, "King Crimson grab, skip and ground spike ultimate.");
            // Swaps older key defaults only when they still hold the old value. Barrage is checked
            // before Chop, so a saved pair of C and B is exchanged.
            var keyRevision = Config.Bind("Controls", "KitRevision", 0, "Default control migration version.");
            if (keyRevision.Value < 1)
            {
                if (BarrageKey.Value == KeyCode.C) BarrageKey.Value = KeyCode.B;
                if (ChopKey.Value == KeyCode.B) ChopKey.Value = KeyCode.C;
                if (UltimateKey.Value == KeyCode.H) UltimateKey.Value = KeyCode.G;
                keyRevision.Value = 1;
            }

            Subtitles = Config.Bind("Audio", "EnglishSubtitles", true,
                "Show English captions for move voices, including overlapping time-erasure callouts.");
            VoiceVolume = Config.Bind("Audio", "VoiceVolume", 0.75f, "Original character voice volume (0 to 1).");
            SfxVolume = Config.Bind("Audio", "SfxVolume", 0.55f, "Original attack and ability effect volume (0 to 1).");
            // The options registration is attempted only when Risk of Options is loaded. Its
            // failure only logs, because the file settings still apply.
            if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
                try { DiavoloModOptions.Register(); }
                catch (Exception e) { Logger.LogWarning("Mod Options registration failed; config file settings still work: " + e); }
            // Message types are registered with R2API networking so that they can be sent and
            // received.
            NetworkingAPI.RegisterMessageType<GroundBreakMessage>();
            NetworkingAPI.RegisterMessageType<AudioCueMessage>();
            StartCoroutine(DiavoloAudio.Warmup());
            NetworkingAPI.RegisterMessageType<TemporalMessage>();
            NetworkingAPI.RegisterMessageType<BloodFxMessage>();
            NetworkingAPI.RegisterMessageType<TimeOverlayMessage>();
            NetworkingAPI.RegisterMessageType<UltimateMessage>();
            gameObject.AddComponent<TimeOverlay>();
            gameObject.AddComponent<VoiceCaptions>();
            CounterController.Install();
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;

            // Every activation state used by MakeSkill must be registered here, or the game cannot
            // resolve it across the network.
            Type[] states =
            {
                typeof(BarrageFinish), typeof(StandBlock), typeof(StandJump), typeof(KingCrimson),
                typeof(CrimsonChain), typeof(GroundSmash), typeof(CrimsonUltimate),
                typeof(Impale), typeof(Epitaph), typeof(TimeErase), typeof(TimeSkip), typeof(BloodThrow),
                typeof(CrimsonBarrage), typeof(CounterPose), typeof(GrabThrow), typeof(ImpaleImpact),
                typeof(PuttsunCancel), typeof(CrumpleState)
            };
            // The out parameter is discarded because registration success is not checked.
            foreach (var state in states) ContentAddition.AddEntityState(state, out _);

            // Stops setup here if the base prefab is missing, since nothing below can work without
            // it.
            var mercBody = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MercBody");
            if (!mercBody) throw new InvalidOperationException("MercBody was not found.");

            // PrefabAPI clones the Merc prefab so that edits do not touch Merc itself.
            var body = PrefabAPI.InstantiateClone(mercBody, "DiavoloBody");
            var character = body.GetComponent<CharacterBody>();
            character.baseNameToken = "DIAVOLO_NAME";
            character.subtitleNameToken = "DIAVOLO_SUBTITLE";
            character.baseMaxHealth = 120f;
            character.levelMaxHealth = 36f;
            // Multiplies rather than assigns, so sprint keeps Merc's multiplier and is raised by
            // 15%.
            character.sprintingSpeedMultiplier *= 1.15f;
            character.baseRegen = 1f;
            character.levelRegen = 0.2f;
            character.baseDamage = 12f;
            character.levelDamage = 2.4f;
            character.baseArmor = 20f;
            character.baseMoveSpeed = 9f;
            character.baseAcceleration = 100f;
            character.baseJumpCount = 2;
            character.portraitIcon = DiavoloPresentation.Asset<Texture2D>("Assets/Generated/DiavoloPortrait.png");
            character.bodyColor = new Color(0.85f, 0.12f, 0.4f);

            // Per-body behaviours that the skill states and the input gate rely on. Filter, for
            // example, requires ExtraInputs.
            body.AddComponent<TemporalController>();
            body.AddComponent<CosmicErasure>();
            body.AddComponent<ExtraInputs>();
            body.AddComponent<CounterController>();
            body.AddComponent<DiavoloPresentation>();
            body.AddComponent<CrimsonChainTracker>();
            body.AddComponent<StandDefense>();
            body.AddComponent<LifeAudio>();

            // Merc's skill families are captured before the GenericSkills are destroyed, so
            // MakeSkill can fall back to their icons.
            var locator = body.GetComponent<SkillLocator>();
            locator.passiveSkill.enabled = false;
            var primarySource = locator.primary.skillFamily;
            var secondarySource = locator.secondary.skillFamily;
            var utilitySource = locator.utility.skillFamily;
            var specialSource = locator.special.skillFamily;
            // DestroyImmediate removes the components at once, so the new GenericSkills added
            // below do not coexist with Merc's ones.
            foreach (var existing in body.GetComponents<GenericSkill>())
                GameObject.DestroyImmediate(existing);

            // Only the four results assigned to locator slots become the standard skill slots.
            // Every other MakeSkill call adds an extra GenericSkill on the body, identified by its
            // id.
            locator.primary = MakeSkill(body, "CHAIN", "King Crimson: Attack Chain",
                "Chain five attacks: 300%, 350%, 600%, a 2400% Execution without knockback, and a 1200% ground slam with area stun. Continue attacking to advance the chain.",
                typeof(CrimsonChain), 0f, false, primarySource);
            MakeSkill(body, "CHOP", "King Crimson: Downward Chop",
                "King Crimson chops downward for <style=cIsDamage>600% damage</style> and applies <style=cIsDamage>bleed</style>.",
                typeof(KingCrimson), 3f, true, primarySource);
            MakeSkill(body, "SMASH", "King Crimson: Ground Smash",
                "ASBR forward heavy: King Crimson lunges forward and strikes the ground for <style=cIsDamage>1200% damage</style> in a 6 metre shockwave, launching nearby enemies.",
                typeof(GroundSmash), 6f, true, primarySource);
            locator.secondary = MakeSkill(body, "IMPALE", "King Crimson: Impale",
                "Hold to charge an abdomen strike for <style=cIsDamage>1600%-3200% damage</style>. Full charge doubles range, bypasses blocking and launches airborne targets. Grounded targets crumple. Use Puttsun Cancel to follow up during charged recovery. Erasure ends just before contact.",
                typeof(Impale), 4f, true, secondarySource);
            // Passes 2 as charges, so Time Skip holds two stocks that each recharge over 4
            // seconds.
            locator.utility = MakeSkill(body, "SKIP", "Time Skip",
                "Skip up to <style=cIsUtility>80 metres</style> toward your crosshair. Aim upward at a ledge to search for a clear landing on top. Has <style=cIsUtility>2 charges</style>.",
                typeof(TimeSkip), 4f, true, utilitySource, 2);
            locator.special = MakeSkill(body, "ERASE", "Time Erasure",
                "For <style=cIsUtility>22.9 seconds</style>, move freely, unseen and invulnerable. Attacks end erasure and resolve frozen Epitaph marks. Your first direct hit afterward deals <style=cIsDamage>double damage</style>. Blood throw does not end erasure.",
                typeof(TimeErase), 18f, true, specialSource);
            MakeSkill(body, "EPITAPH", "Epitaph",
                "See 4 seconds ahead and <style=cIsUtility>automatically dodge all incoming attacks for 6 seconds</style>. During erasure, lock fate within 60 metres.",
                typeof(Epitaph), 6f, true, utilitySource);
            MakeSkill(body, "BLOOD", "Blood Throw",
                "Aim-assisted blood spray reaches 48 m, respects walls and immobilizes enemies for 6 seconds.",
                typeof(BloodThrow), 7f, true, secondarySource);
            MakeSkill(body, "BARRAGE", "King Crimson: Barrage",
                "Hold to unleash 180% punches for up to 2 seconds, then finish with a heavy 600% punch.",
                typeof(CrimsonBarrage), 7f, true, primarySource);
            MakeSkill(body, "COUNTER", "The Pinnacle of Truth",
                "Counter any damage for 2.5 seconds, then retaliate behind the attacker.",
                typeof(CounterPose), 12f, true, specialSource);
            MakeSkill(body, "CANCEL", "Puttsun Cancel",
                "Cancel charged impale recovery to follow up immediately.",
                typeof(PuttsunCancel), 8f, true, utilitySource);
            MakeSkill(body, "ULTIMATE", "King Crimson: Final Verdict",
                "Lock onto the enemy under your crosshair within 40 m, track them through the lunge, and skip them behind you onto three grounded spikes for 6000% damage and a 2.5 second pin. 45 second cooldown.",
                typeof(CrimsonUltimate), 45f, true, specialSource);
            MakeSkill(body, "BLOCK", "King Crimson: Block",
                "Hold to reduce frontal attack damage by 85%. Damage over time and unblockable attacks bypass the guard.",
                typeof(StandBlock), 0f, true, secondarySource);
            MakeSkill(body, "JUMP", "King Crimson: Directional Jump",
                "Leap in your movement direction, or forward when stationary.",
                typeof(StandJump), 4f, true, utilitySource);
            // Skins are registered before the body is added to content.
            DiavoloSkins.Register(body);
            ContentAddition.AddBody(body);
            TimeEraseDecoy.Register(body);

            // The survivor entry points at the finished body and a separate selection display
            // prefab.
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = "Diavolo";
            survivor.bodyPrefab = body;
            survivor.displayPrefab = DiavoloSelection.Create(body);
            survivor.displayNameToken = "DIAVOLO_NAME";
            survivor.descriptionToken = "DIAVOLO_DESCRIPTION";
            survivor.outroFlavorToken = "DIAVOLO_OUTRO";
            survivor.mainEndingEscapeFailureFlavorToken = "DIAVOLO_FAILURE";
            // Shares the body colour, so the survivor entry and the body use the same tint.
            survivor.primaryColor = character.bodyColor;
            survivor.desiredSortPosition = 100f;

            ContentAddition.AddSurvivorDef(survivor);

            LanguageAPI.Add("DIAVOLO_NAME", "Diavolo");
            LanguageAPI.Add("DIAVOLO_SUBTITLE", "The Unreachable Truth");
            LanguageAPI.Add("DIAVOLO_DESCRIPTION",
                "Diavolo and King Crimson trade sustained barrages for devastating single strikes. Skip into position, erase your presence, lock the future with Epitaph, and finish with a charged impale.\n\n" +
                "Extra skills: F Epitaph, B Barrage, V Blood Throw, X Counter, C Chop, T Ground Smash, G Final Verdict, Z Cancel, Q Stand Jump, E Block. Controller: D-pad Up Epitaph; hold R3 with RT Barrage, LT Blood, LB Chop, RB Counter. More bindings and Low VFX in Mod Options > Diavolo.\n\n" +
                "<color=#aaaaaa>2.5.4 development build — includes imported Eyes of Heaven models, animation clips and audio. Runtime validation is pending.</color>");
            LanguageAPI.Add("DIAVOLO_OUTRO", "...and so he left, certain that fate belonged to him.");
            LanguageAPI.Add("DIAVOLO_FAILURE", "...and so he vanished, never reaching the truth.");

            Logger.LogInfo("Diavolo 2.5.4 registered.");
        }

        /// <summary>
        /// Creates a SkillDef with a single-variant family and attaches it to the body as a new
        /// GenericSkill. The id feeds the SkillDef name, the language tokens, the icon path and the
        /// GenericSkill name.
        /// </summary>
        static GenericSkill MakeSkill(GameObject body, string id, string title, string description, Type state,
                                    float cooldown, bool keyPress, SkillFamily source, int charges = 1)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = "Diavolo" + id;
            def.name = def.skillName;
            def.skillNameToken = "DIAVOLO_" + id;
            def.skillDescriptionToken = def.skillNameToken + "_DESC";
            // SerializableEntityStateType stores the state by type name, and the next check
            // confirms that the name resolves back to this exact Type.
            def.activationState = new SerializableEntityStateType(state);
            // A mismatch means the name resolved to a type from another loaded assembly, so setup
            // stops with a message instead of running the wrong state.
            if (def.activationState.stateType != state)
                throw new InvalidOperationException("Diavolo skill " + id + " resolved to the wrong assembly. Remove duplicate Diavolo DLLs and restart the game.");
            def.activationStateMachineName = "Weapon";
            def.interruptPriority = InterruptPriority.Skill;
            // Puttsun Cancel uses Death priority, above Skill, so it can interrupt the
            // Skill-priority states of the other moves.
            if (state == typeof(PuttsunCancel)) def.interruptPriority = InterruptPriority.Death;
            // charges sets the maximum stock, and each recharge interval restores one stock.
            def.baseMaxStock = charges;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.baseRechargeInterval = cooldown;
            // The cooldown starts only after the state ends, so time spent holding or channeling a
            // move does not count toward it.
            def.beginSkillCooldownOnSkillEnd = true;
            def.fullRestockOnAssign = true;
            def.resetCooldownTimerOnUse = false;
            def.cancelSprintingOnActivation = true;
            def.isCombatSkill = true;
            def.mustKeyPress = keyPress;
            // When the generated icon is not found, the first variant icon of the matching Merc
            // family is used instead.
            def.icon = DiavoloPresentation.Asset<Sprite>("Assets/Generated/Icons/" + id + ".png")
                       ?? source.variants[0].skillDef.icon;

            LanguageAPI.Add(def.skillNameToken, title);
            LanguageAPI.Add(def.skillDescriptionToken, description);
            ContentAddition.AddSkillDef(def);

            // The family wraps only this def, so the loadout offers no alternatives for the slot.
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = def.skillName + "Family";
            family.variants = new SkillFamily.Variant[] { new SkillFamily.Variant { skillDef = def,
                viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null) } };
            ContentAddition.AddSkillFamily(family);

            // skillName stores the id, for example "SKIP", so this GenericSkill can be identified
            // by id.
            var generic = body.AddComponent<GenericSkill>();
            generic.skillName = id;
            // The skill family has to be set through reflection on a private field. A renamed
            // field throws instead of leaving the skill without a family.
            var familyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance);
            if (familyField == null) throw new MissingFieldException("GenericSkill._skillFamily changed; update Diavolo for this game version.");
            familyField.SetValue(generic, family);
            return generic;
        }
    }

    /// <summary>
    /// Blends from the last pose to the newly sampled pose whenever the animation state or sequence
    /// changes. Call BeforeSample before a clip is sampled and AfterSample after it.
    /// </summary>
    public sealed class PoseTransition
    {
        /// <summary>
        /// Collected once, including inactive children. The three arrays share the same indices.
        /// </summary>
        readonly UnityEngine.Transform[] bones;
        readonly UnityEngine.Vector3[] positions;
        readonly UnityEngine.Quaternion[] rotations;
        string state;
        float began, duration, sequence;
        bool initialized;

        /// <summary>
        /// Storage is sized to the bone count at construction, so bones added later are not
        /// blended.
        /// </summary>
        public PoseTransition(GameObject root)
        {
            bones = root.GetComponentsInChildren<Transform>(true);
            positions = new Vector3[bones.Length]; rotations = new Quaternion[bones.Length];
        }

        /// <summary>
        /// Records the pose currently on the bones and starts a new blend when the pair of state
        /// and sequence changes. The same pair leaves a running blend alone.
        /// </summary>
        public void BeforeSample(string next, float nextSequence, float now, float seconds)
        {
            // The first call only adopts the state and sets the duration to 0, so the initial clip
            // appears without blending.
            if (!initialized) { state = next; sequence = nextSequence; initialized = true; duration = 0f; return; }
            if (state == next && sequence == nextSequence) return;
            // The duration is clamped to at least 1 ms, which keeps the division in AfterSample
            // away from zero.
            state = next; sequence = nextSequence; began = now; duration = Mathf.Max(0.001f, seconds);
            // Starts at 1 to skip the entry for root itself, so the object's own placement is
            // never captured or blended.
            for (int i = 1; i < bones.Length; i++)
                if (bones[i]) { positions[i] = bones[i].localPosition; rotations[i] = bones[i].localRotation; }
        }

        /// <summary>
        /// Must run after the clip writes the bones, because it blends from the snapshot toward
        /// whatever pose they hold now.
        /// </summary>
        public void AfterSample(float now)
        {
            // Does nothing once the blend is finished or was never started, so the sampled pose
            // stays as it is.
            if (duration <= 0f || now - began >= duration) return;
            // With a 0.06 s duration and 0.015 s elapsed, t is 0.25 and smoothstep gives 3(0.0625)
            // − 2(0.015625) = 0.15625. That keeps most of the old pose at the start of the blend.
            var p = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - began) / duration));
            for (int i = 1; i < bones.Length; i++)
                if (bones[i])
                {
                    bones[i].localPosition = Vector3.Lerp(positions[i], bones[i].localPosition, p);
                    bones[i].localRotation = Quaternion.Slerp(rotations[i], bones[i].localRotation, p);
                }
        }
    }

    /// <summary>
    /// Heals a living, non-decoy body on the server by a fixed share of its maximum health.
    /// </summary>
    public static class SkipHealing
    {
        public static void Apply(CharacterBody body)
        {
            // Runs only on the server and skips missing, dead or decoy bodies, so clients never
            // apply healing themselves.
            if (!NetworkServer.active || !body || body.GetComponent<TimeEraseDecoy>() || !body.healthComponent || !body.healthComponent.alive) return;
            // The heal is 15% of full health, so a body with 200 full health gains 30.
            body.healthComponent.Heal(body.healthComponent.fullHealth * 0.15f, default, true);
        }
    }
}
