using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Diavolo.Tests
{
    // What the rule tests share: a fresh engine on the server, the plug-in loaded by the Chainloader from a config
    // written beforehand, world boxes and Merc bodies.
    static class RulesSupport
    {
        public const string Guid = "local.diavolo.survivor";

        public static void Fresh()
        {
            EngineLoop.Reset();
            NetworkServer.active = NetworkClient.active = true;
        }

        // Loads the plug-in as BepInEx does, reading <test output>/rules-config/local.diavolo.survivor.cfg written from cfg (none if null).
        public static Plugin LoadPlugin(string cfg = null)
        {
            Fresh();
            var folder = Path.Combine(AppContext.BaseDirectory, "rules-config");
            var file = Path.Combine(folder, Guid + ".cfg");
            Directory.CreateDirectory(folder);
            File.Delete(file);
            if (cfg != null) File.WriteAllText(file, cfg);
            var previous = Paths.ConfigPath;
            Paths.ConfigPath = folder;
            try
            {
                // One plug-in per process in the game: drop the patches an earlier load installed before loading again.
                new Harmony("local.diavolo.controller").UnpatchAll("local.diavolo.controller");
                new Harmony("local.diavolo.damage").UnpatchAll("local.diavolo.damage");
                Chainloader.PluginInfos.Remove(Guid);
                var plugin = Chainloader.LoadPlugin(typeof(Plugin), Path.GetDirectoryName(typeof(Plugin).Assembly.Location))?.Instance as Plugin;
                Assert.NotNull(plugin);
                return plugin;
            }
            finally { Paths.ConfigPath = previous; }
        }

        public static GameObject Box(Vector3 center, Vector3 size, Quaternion? rotation = null)
        {
            var box = new GameObject("Box") { layer = LayerIndex.world.intVal };
            box.transform.SetPositionAndRotation(center, rotation ?? Quaternion.identity);
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        // A live Merc body (capsule radius 0.5, height 2, centred on the transform) with a network id.
        public static CharacterBody Merc(Vector3 position, TeamIndex team)
        {
            var go = UnityEngine.Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MercBody"), position, Quaternion.identity);
            if (!go.GetComponent<NetworkIdentity>()) go.AddComponent<NetworkIdentity>();
            go.GetComponent<TeamComponent>().teamIndex = team;
            return go.GetComponent<CharacterBody>();
        }
    }
}
