// Start program (stubs/Host): does the host's part around the plug-in: BepInEx loads it, the game runs a stage with the local player, the player types input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using R2API;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Host
{
    public sealed class Game
    {
        public const string Usage = "commands: key <KeyCode> down|up · pad <mask> [<lt> <rt>] · button <skill1|skill2|skill3|skill4|jump|sprint|equipment|ping> down|up · aim <x> <y> <z> · move <x> <z> · spawn <ground|flying> <x> <y> <z> [health] · spawn ally <x> <y> <z> · skin <index> · option <name> <value> · box <x> <y> <z> <sx> <sy> <sz> · peer on|off · wait <seconds> · show · quit";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static LogCapture capture;

        public string Folder { get; private set; }
        public string ConfigFolder => Path.Combine(Folder, "config");
        public string AudioFolder => Path.Combine(Folder, "audio");
        public string PluginFolder => AppContext.BaseDirectory;
        public BaseUnityPlugin Plugin { get; private set; }
        public SurvivorDef Survivor { get; private set; }
        public CharacterMaster PlayerMaster { get; private set; }
        public CharacterBody Player => PlayerMaster ? PlayerMaster.GetBody() : null;
        public List<CharacterMaster> Enemies { get; } = new List<CharacterMaster>();
        readonly HashSet<string> heardFiles = new HashSet<string>();
        int netShown;
        GameObject flyerMaster, allyMaster, preview;
        NetworkUser user;

        [DllImport("libc", EntryPoint = "setenv")] static extern int SetEnv(string name, string value, int overwrite);
        /// <summary>
        /// The real xinput1_4.dll and winmm.dll export no StandInSetPadState or
        /// StandInAdvanceAudio, so these two calls need libraries of those names that do export
        /// them.
        /// </summary>
        [DllImport("xinput1_4.dll", EntryPoint = "StandInSetPadState")] static extern void SetPadState(uint index, ushort buttons, byte lt, byte rt);
        [DllImport("winmm.dll", EntryPoint = "StandInAdvanceAudio")] static extern void AdvanceAudio(double seconds);

        // Loads the plug-in and builds the stage: Run, ground, the local player as the registered survivor at the origin.
        public static Game Start(string folder = null)
        {
            var game = new Game { Folder = Path.GetFullPath(folder ?? Path.Combine(Directory.GetCurrentDirectory(), "run")) };
            game.Boot();
            return game;
        }

        void Boot()
        {
            if (capture == null) { capture = new LogCapture(); Console.SetOut(capture); Console.SetError(capture); }
            capture.Take();
            EngineLoop.Reset();
            LocalUserManager.ClearUsers();
            PlayerCharacterMasterController.ClearNativeInput();
            NetworkServer.active = NetworkClient.active = true;
            NetworkingAPI.Reset();
            ContentAddition.Bodies.Clear(); ContentAddition.Masters.Clear(); ContentAddition.EntityStates.Clear();
            ContentAddition.SkillDefs.Clear(); ContentAddition.SkillFamilies.Clear(); ContentAddition.Survivors.Clear();
            RiskOfOptions.ModSettingsManager.Options.Clear();
            RiskOfOptions.ModSettingsManager.Descriptions.Clear();
            // A second start in one process (tests) installs the plug-in's patches again: drop the first ones.
            new HarmonyLib.Harmony("host").UnpatchAll("local.diavolo.controller");
            new HarmonyLib.Harmony("host").UnpatchAll("local.diavolo.damage");
            Directory.CreateDirectory(ConfigFolder);
            Directory.CreateDirectory(AudioFolder);
            foreach (var old in Directory.GetFiles(AudioFolder, "*.wav")) File.Delete(old);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) Environment.SetEnvironmentVariable("DIAVOLO_AUDIO_OUT", AudioFolder);
            else SetEnv("DIAVOLO_AUDIO_OUT", AudioFolder, 1);
            Paths.ConfigPath = ConfigFolder;
            try { Pad(0); } catch (DllNotFoundException) { } // the pad device sits beside the program (stubs/native/native.targets)

            var assembly = Assembly.LoadFrom(Path.Combine(PluginFolder, "Diavolo.dll"));
            // A second start in one process (tests) reloads the plug-in; its binding list is static, as if the game had restarted it starts empty.
            (assembly.GetType("Diavolo.ControllerBindings")?.GetField("Choices", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as System.Collections.IList)?.Clear();
            foreach (var type in assembly.GetTypes())
                if (type.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta) Chainloader.PluginInfos.Remove(meta.GUID);
            var info = Chainloader.LoadPlugin(assembly, PluginFolder).FirstOrDefault();
            Plugin = info?.Instance;
            if (!Plugin) throw new InvalidOperationException("The plug-in did not load:\n" + capture.Peek());
            Survivor = ContentAddition.Survivors.LastOrDefault();
            if (!Survivor) throw new InvalidOperationException("The plug-in registered no survivor:\n" + capture.Peek());

            // The character-select preview, as the select screen builds it for the local user, whose loadout holds the chosen skin.
            preview = UnityEngine.Object.Instantiate(Survivor.displayPrefab);
            user = new GameObject("NetworkUser").AddComponent<NetworkUser>(); user.gameObject.AddComponent<NetworkLoadout>();
            preview.GetComponent<CharacterSelectSurvivorPreviewDisplayController>().networkUser = user;
            new GameObject("Run").AddComponent<Run>();
            Box(new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f)).name = "Stage";
            // The player appears one unit above the stage's top face (the box spans y from -1 to
            // 0), not at a spawn point picked by a stage as in the game.
            PlayerMaster = PlayerCharacterMasterController.SpawnLocalPlayer(Survivor.bodyPrefab, Vector3.up, Quaternion.identity);
        }

        // One command line; returns what it printed.
        public string Execute(string commandLine)
        {
            var a = (commandLine ?? "").Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return "";
            try
            {
                switch (a[0].ToLowerInvariant())
                {
                    case "key" when a.Length == 3 && Enum.TryParse(a[1], true, out KeyCode key) && Down(a[2]) is bool kd:
                        Key(key, kd); return "";
                    case "pad" when a.Length == 2 || a.Length == 4:
                        Pad(ushort.Parse(a[1], Inv), a.Length == 4 ? byte.Parse(a[2], Inv) : (byte)0, a.Length == 4 ? byte.Parse(a[3], Inv) : (byte)0); return "";
                    case "button" when a.Length == 3 && Down(a[2]) is bool bd:
                        Button(a[1], bd); return "";
                    case "aim" when a.Length == 4:
                        Aim(V(a, 1)); return "";
                    case "move" when a.Length == 3:
                        Move(F(a[1]), F(a[2])); return "";
                    case "spawn" when (a.Length == 5 || a.Length == 6) && (a[1] == "ground" || a[1] == "flying"):
                        var enemy = Spawn(a[1] == "flying", V(a, 2), a.Length == 6 ? F(a[5]) : 0f); return "spawned " + enemy.name + " at " + P(enemy.transform.position);
                    case "spawn" when a.Length == 5 && a[1] == "ally":
                        var ally = Ally(V(a, 2)); return "spawned " + ally.name + " at " + P(ally.transform.position);
                    case "skin" when a.Length == 2:
                        Player.skinIndex = uint.Parse(a[1], Inv);
                        user.networkLoadout.loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex(Survivor.bodyPrefab), Player.skinIndex); return "";
                    case "option" when a.Length >= 3:
                        return Option(string.Join(" ", a, 1, a.Length - 2), a[a.Length - 1]);
                    case "box" when a.Length == 7:
                        Box(V(a, 1), V(a, 4)); return "";
                    case "peer" when a.Length == 2 && (a[1] == "on" || a[1] == "off"):
                        Peer(a[1] == "on"); return "";
                    case "wait" when a.Length == 2:
                        Wait(F(a[1])); return "";
                    case "show" when a.Length == 1:
                        return Show();
                    case "quit":
                        return "";
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException) { return "bad command: " + e.Message + "\n" + Usage; }
            return Usage;
        }

        static bool? Down(string s) => s == "down" ? true : s == "up" ? false : (bool?)null;
        static float F(string s) => float.Parse(s, NumberStyles.Float, Inv);
        static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
        static string P(Vector3 v) => string.Format(Inv, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);

        public void Key(KeyCode key, bool down) => Input.SetKey(key, down);
        public void Pad(ushort mask, byte leftTrigger = 0, byte rightTrigger = 0) => SetPadState(0, mask, leftTrigger, rightTrigger);
        public void Button(string name, bool down) => PlayerCharacterMasterController.SetNativeButton(name, down);
        public void Aim(Vector3 direction) => PlayerCharacterMasterController.SetNativeAim(direction);
        public void Move(float x, float z) => PlayerCharacterMasterController.SetNativeMove(new Vector3(x, 0f, z));
        public void Peer(bool on) => NetworkingAPI.RemotePeer = on;
        // Frame by frame; after each frame the audio device has played for the frame's time (the stand-in device off Windows).
        public void Wait(float seconds)
        {
            // Frames here are a fixed 1/50 s, unlike the game's varying frame times. The count is
            // seconds × 50 less 0.001, rounded up: 0.5 gives 25 frames and 0.51 gives 26. The
            // 0.001 keeps a product a hair above a whole number from adding a frame.
            for (int i = 0, frames = (int)Math.Ceiling(seconds * 50f - 1e-3); i < frames; i++)
            {
                EngineLoop.Frame(1f / 50f);
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) AdvanceAudio(1f / 50f);
            }
        }

        // An enemy on the monster team with the simple AI master; a flyer hovers (no gravity) under a name the mod knows as a flyer. A health above 0 is its max health.
        public CharacterBody Spawn(bool flying, Vector3 position, float health = 0f)
        {
            var master = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster");
            if (flying)
            {
                // The flyer is not the game's Wisp. It is a copy of the Merc body, renamed
                // WispBody and given no gravity, under a copy of the Merc monster master. It is
                // built once and reused for later flying spawns, while ground enemies use the Merc
                // master as it is.
                if (!flyerMaster)
                    using (EngineLoop.Prefabs())
                    {
                        var body = UnityEngine.Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MercBody"));
                        body.name = "WispBody";
                        body.GetComponent<CharacterMotor>().gravityScale = 0f;
                        flyerMaster = UnityEngine.Object.Instantiate(master);
                        flyerMaster.name = "WispMaster";
                        flyerMaster.GetComponent<CharacterMaster>().bodyPrefab = body;
                    }
                master = flyerMaster;
            }
            var summoned = new MasterSummon { masterPrefab = master, position = position, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Monster }.Perform();
            if (!summoned) throw new ArgumentException("the summon failed");
            Enemies.Add(summoned);
            var spawned = summoned.GetBody();
            if (health > 0f) { spawned.baseMaxHealth = health; spawned.healthComponent.health = spawned.maxHealth; }
            return spawned;
        }

        // A teammate: the survivor's body with the simple AI master, on the player's team.
        public CharacterBody Ally(Vector3 position)
        {
            if (!allyMaster)
                using (EngineLoop.Prefabs())
                {
                    // The ally master is not one the game ships. It is a copy of the Merc monster
                    // master with its body prefab swapped for the survivor's, built once and
                    // reused.
                    allyMaster = UnityEngine.Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster"));
                    allyMaster.name = "DiavoloAllyMaster";
                    allyMaster.GetComponent<CharacterMaster>().bodyPrefab = Survivor.bodyPrefab;
                }
            var summoned = new MasterSummon { masterPrefab = allyMaster, position = position, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Player }.Perform();
            if (!summoned) throw new ArgumentException("the summon failed");
            return summoned.GetBody();
        }

        // Sets one Mod Options entry through its config entry, as the page does; a greyed-out option stays as it is.
        public string Option(string name, string value)
        {
            var option = RiskOfOptions.ModSettingsManager.Options.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
            if (option == null) throw new ArgumentException("no option " + name);
            if (option.Disabled) return option + ": not changed";
            var entry = option.ConfigEntry;
            entry.BoxedValue = entry.SettingType.IsEnum ? Enum.Parse(entry.SettingType, value, true) : Convert.ChangeType(value, entry.SettingType, Inv);
            return option.ToString();
        }

        // World geometry: a box collider on the world layer.
        public GameObject Box(Vector3 center, Vector3 size)
        {
            var box = new GameObject("Box") { layer = LayerIndex.world.intVal };
            box.transform.position = center;
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        public string Show()
        {
            var s = new StringBuilder();
            s.AppendLine(string.Format(Inv, "time {0:0.00}s, frame {1}", Time.time, Time.frameCount));
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!body) continue;
                var hc = body.healthComponent;
                var team = body.teamComponent ? body.teamComponent.teamIndex.ToString() : "-";
                s.AppendLine(string.Format(Inv, "body {0} [{1}] at {2} velocity {3} health {4:0.#}/{5:0.#}{6}{7}", body.name, team, P(body.transform.position), P(body.characterMotor ? body.characterMotor.velocity : Vector3.zero),
                    hc ? hc.health : 0f, hc ? hc.fullHealth : 0f, body.characterMotor && body.characterMotor.isGrounded ? " grounded" : "", body == Player ? " (local player)" : ""));
                var buffs = string.Join(", ", body.activeBuffs.Select(b => b.Value > 1 ? b.Key.name + " x" + b.Value : b.Key.name));
                s.AppendLine("  buffs: " + (buffs.Length > 0 ? buffs : "none"));
                s.AppendLine("  states: " + string.Join(", ", body.GetComponents<EntityStateMachine>().Select(m => m.customName + "=" + (m.state != null ? m.state.GetType().Name : "none"))));
                var skills = body.GetComponents<GenericSkill>();
                if (skills.Length > 0) s.AppendLine("  skills: " + string.Join(", ", skills.Select(k => string.Format(Inv, k.stock > 0 ? "{0} {1}/{2}" : "{0} {1}/{2} ({3:0.0}s)", k.skillName, k.stock, k.maxStock, k.cooldownRemaining))));
            }
            var others = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => !t.parent && !t.GetComponent<CharacterBody>()).GroupBy(t => t.name).OrderBy(g => g.Key, StringComparer.Ordinal);
            s.AppendLine("objects: " + string.Join(", ", others.Select(g => g.Count() > 1 ? g.Key + " x" + g.Count() : g.Key)));
            s.AppendLine("preview: " + string.Join(", ", Enumerable.Range(0, preview.transform.childCount).Select(preview.transform.GetChild).Where(t => t.gameObject.activeSelf).Select(t => t.name)));
            s.AppendLine("graphics (" + Graphics.Drawn.Count + " drawn last frame):");
            foreach (var d in Graphics.Drawn) s.AppendLine("  " + (d.mesh ? d.mesh.name : "-") + " with " + (d.material ? d.material.name : "-") + " at " + P(new Vector3(d.matrix.m03, d.matrix.m13, d.matrix.m23)));
            s.AppendLine("options:");
            foreach (var o in RiskOfOptions.ModSettingsManager.Options) s.AppendLine("  " + o);
            s.AppendLine("hud (" + GUI.Drawn.Count + " drawn last frame):");
            foreach (var d in GUI.Drawn) s.AppendLine("  " + d);
            var files = Directory.Exists(AudioFolder) ? Directory.GetFiles(AudioFolder, "*.wav").OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
            var fresh = files.Where(heardFiles.Add).ToArray();
            s.AppendLine("audio (" + fresh.Length + " new):");
            foreach (var f in fresh) s.AppendLine("  " + Path.GetFileName(f) + " " + new FileInfo(f).Length + " bytes");
            var net = NetworkingAPI.Log.Skip(netShown).ToArray();
            netShown = NetworkingAPI.Log.Count;
            s.AppendLine("net (" + net.Length + " new):");
            foreach (var line in net) s.AppendLine("  " + line);
            var log = capture.Take();
            s.AppendLine("log:");
            foreach (var line in log.Split('\n', StringSplitOptions.RemoveEmptyEntries)) s.AppendLine("  " + line.TrimEnd('\r'));
            return s.ToString().TrimEnd();
        }

        // Everything written to the console (BepInEx and Unity logs), kept for `show`.
        sealed class LogCapture : TextWriter
        {
            readonly StringBuilder text = new StringBuilder();
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value) { lock (text) text.Append(value); }
            public override void Write(string value) { lock (text) text.Append(value); }
            public string Peek() { lock (text) return text.ToString(); }
            public string Take() { lock (text) { var s = text.ToString(); text.Clear(); return s; } }
        }
    }
}
