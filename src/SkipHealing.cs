/*
 * Heals a living, non-decoy character for 15% of its full health after a skip, on the server only.
 */
using HarmonyLib;
using Diavolo;
using KinematicCharacterController;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using EntityStates.Captain.Weapon;
using R2API.Networking;

namespace Diavolo
{
    public static class SkipHealing
    {
        public static void Apply(CharacterBody body) { // 15% heal, server only
            if (!NetworkServer.active || !body || body.GetComponent<TimeEraseDecoy>()) return;
            if (!body.healthComponent || !body.healthComponent.alive) return;
            // With fullHealth 200 this heals 30; the final true marks it as non-regeneration
            // healing.
            body.healthComponent.Heal(body.healthComponent.fullHealth * 0.15f, default, true);
        }
    }
}
