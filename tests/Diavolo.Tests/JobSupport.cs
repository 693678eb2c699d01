using System;
using System.IO;
using System.Linq;
using Host;
using RoR2;
using UnityEngine;

namespace Diavolo.Tests
{
    // What the job tests share: the plug-in started as the start program starts it, in a fresh folder that is removed afterwards.
    public abstract class JobTest : IDisposable
    {
        protected Game Game;
        readonly string folder = Path.Combine(Path.GetTempPath(), "diavolo-jobs-" + Guid.NewGuid().ToString("N"));
        protected string ConfigPath => Path.Combine(folder, "config", "local.diavolo.survivor.cfg");
        protected CharacterBody Player => Game.Player;

        // Starts the game (with a config file written first when cfg is given); the player neither regenerates nor crits.
        protected Game Start(string cfg = null)
        {
            if (cfg != null) { Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)); File.WriteAllText(ConfigPath, cfg); }
            Game = Game.Start(folder);
            Steady(Player);
            Game.Wait(0.1f);
            return Game;
        }

        public virtual void Dispose()
        {
            EngineLoop.Reset();
            if (Game != null) { Game.Pad(0); Game.Peer(false); }
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        static void Steady(CharacterBody body) { body.baseRegen = body.levelRegen = 0f; body.baseCrit = 0f; }

        // A Merc enemy on the ground at (x, 1, z) with a large health pool; its AI is switched off unless asked for.
        protected CharacterBody Enemy(float x, float z, bool ai = false, float health = 10000f)
        {
            var body = Game.Spawn(false, new Vector3(x, 1f, z));
            Steady(body);
            body.baseMaxHealth = health;
            body.healthComponent.health = body.maxHealth;
            foreach (var brain in body.master.GetComponents<RoR2.CharacterAI.BaseAI>()) brain.enabled = ai;
            return body;
        }

        protected static float Lost(CharacterBody body) => body.healthComponent.fullHealth - body.healthComponent.health;
        protected EntityStateMachine Machine(CharacterBody body, string name = "Weapon") => EntityStateMachine.FindByCustomName(body.gameObject, name);
        protected GenericSkill Skill(string id) => Player.GetComponents<GenericSkill>().First(s => s.skillName == id);

        // Press and release within a frame; the state the key starts is entered on the next fixed step.
        protected void Tap(KeyCode key) { Game.Key(key, true); Game.Wait(0.02f); Game.Key(key, false); Game.Wait(0.02f); }

        // Steps frame by frame until the condition holds or the time runs out; returns whether it held.
        protected bool WaitFor(Func<bool> condition, float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.02f) { if (condition()) return true; Game.Wait(0.02f); }
            return condition();
        }

        protected static string[] Drawn(string kind) => GUI.Drawn.Where(d => d.kind == kind).Select(d => d.text).ToArray();
    }
}
