// Stand-in for R2API (R2API, R2API.ContentManagement): content registration, prefab clones and language tokens, plus the plug-ins the chainloader lists.
using System;
using System.Collections.Generic;
using BepInEx;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API.ContentManagement
{
    [BepInPlugin(PluginGUID, "R2API.ContentManagement", "1.0.0")]
    public sealed class R2APIContentManager : BaseUnityPlugin { public const string PluginGUID = "com.bepis.r2api.content_management"; }
}

namespace R2API
{
    [BepInPlugin(LanguageAPI.PluginGUID, "R2API.Language", "1.0.0")] sealed class LanguagePlugin : BaseUnityPlugin { }
    [BepInPlugin(PrefabAPI.PluginGUID, "R2API.Prefab", "1.0.0")] sealed class PrefabPlugin : BaseUnityPlugin { }
    [BepInPlugin(Networking.NetworkingAPI.PluginGUID, "R2API.Networking", "1.0.0")] sealed class NetworkingPlugin : BaseUnityPlugin { }

    public static class ContentAddition
    {
        // What the mod added, for the start program to read.
        public static readonly List<GameObject> Bodies = new List<GameObject>(), Masters = new List<GameObject>();
        public static readonly List<Type> EntityStates = new List<Type>();
        public static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        public static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();
        public static readonly List<SurvivorDef> Survivors = new List<SurvivorDef>();

        static bool Add<T>(List<T> list, T item) where T : class
        {
            if (item == null || list.Contains(item)) return false;
            list.Add(item);
            return true;
        }
        public static bool AddBody(GameObject bodyPrefab)
        {
            // The body is put into BodyCatalog at once here, whereas R2API adds it to the mod's
            // content pack, which the game's catalogs read only when they are built.
            if (!bodyPrefab || !bodyPrefab.GetComponent<CharacterBody>() || !Add(Bodies, bodyPrefab)) return false;
            BodyCatalog.Register(bodyPrefab);
            return true;
        }
        public static bool AddMaster(GameObject masterPrefab)
        {
            if (!masterPrefab || !masterPrefab.GetComponent<CharacterMaster>()) return false;
            return Add(Masters, masterPrefab);
        }
        public static SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = entityStateType != null && typeof(EntityState).IsAssignableFrom(entityStateType) && !entityStateType.IsAbstract && Add(EntityStates, entityStateType);
            return new SerializableEntityStateType(entityStateType);
        }
        public static bool AddSkillDef(SkillDef skillDef) => Add(SkillDefs, skillDef);
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(SkillFamilies, skillFamily);
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => survivorDef && survivorDef.bodyPrefab && Add(Survivors, survivorDef);
    }

    public static class PrefabAPI
    {
        public const string PluginGUID = "com.bepis.r2api.prefab";
        // A named copy kept out of the live scene (a prefab); networked copies carry a NetworkIdentity.
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool networked = true)
        {
            if (!g) throw new ArgumentNullException(nameof(g));
            if (string.IsNullOrEmpty(nameToSet)) throw new ArgumentException("A prefab clone needs a name", nameof(nameToSet));
            var clone = EngineLoop.InstantiatePrefab(g);
            clone.name = nameToSet;
            if (networked && !clone.GetComponent<NetworkIdentity>()) clone.AddComponent<NetworkIdentity>();
            return clone;
        }
    }

    public static class LanguageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.language";
        public static void Add(string key, string value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            Language.SetStringByToken(key, value);
        }
    }
}
