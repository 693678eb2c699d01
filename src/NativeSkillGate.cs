/*
 * Keeps native buttons from firing while the extra-input modifier is held. Install compiles one
 * delegate that calls SuppressUntilReleased in place on eight fields of the controller's private
 * buttonBuffers. It then patches both input polling methods to run Filter, as a postfix after the
 * buffers are polled and as a prefix before button input is read. Filter suppresses only for a
 * body with effective authority and an ExtraInputs component that belongs to a local user. Install
 * must run before either patched method can reach Filter, since Filter calls suppress directly.
 */
using HarmonyLib;
using RoR2;
using System;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace Diavolo
{
    /// <summary>
    /// While the extra-input modifier is held, suppress the native skill, jump, equipment, ping
    /// and sprint buttons of the local body so modifier chords don't also fire stock actions.
    /// </summary>
    internal static class NativeSkillGate
    {
        private static Action<PlayerCharacterMasterController> suppress;

        internal static void Install()
        {
            // Compile the field/method lookup once; per-frame reflection even under a
            // provably-false branch is still avoidable work in a core gameplay path.
            suppress = BuildSuppressor<PlayerCharacterMasterController>();

            // Both patches are applied under this one Harmony id.
            var harmony = new Harmony("local.diavolo.controller");
            harmony.Patch(AccessTools.Method(typeof(PlayerCharacterMasterController),
                              "PollInputToButtonBuffers"),
                          postfix: new HarmonyMethod(typeof(NativeSkillGate), nameof(Filter)));
            harmony.Patch(AccessTools.Method(typeof(PlayerCharacterMasterController), "PollButtonInput"),
                          prefix: new HarmonyMethod(typeof(NativeSkillGate), nameof(Filter)));
        }

        internal static Action<T> BuildSuppressor<T>()
        {
            // Missing fields or methods throw here, once during Install, and not later inside
            // input polling.
            var buffers = typeof(T).GetField("buttonBuffers",
                                             BindingFlags.Instance | BindingFlags.NonPublic);
            if (buffers == null)
                throw new MissingFieldException(typeof(T).FullName, "buttonBuffers");

            string[] names =
            {
                "skill1", "skill2", "skill3", "skill4",
                "jump", "activateEquipment", "ping", "sprint"
            };
            // The final true skips visibility checks so the emitted code can reach the non-public
            // buttonBuffers field.
            var method = new DynamicMethod("DiavoloSuppressNativeSkills", typeof(void),
                                           new[] { typeof(T) }, typeof(NativeSkillGate), true);
            var il = method.GetILGenerator();
            foreach (var name in names)
            {
                var field = buffers.FieldType.GetField(name);
                if (field == null)
                    throw new MissingFieldException(buffers.FieldType.FullName, name);
                var helper = field.FieldType.GetMethod("SuppressUntilReleased",
                                                       BindingFlags.Instance | BindingFlags.Public);
                if (helper == null)
                    throw new MissingMethodException(field.FieldType.FullName,
                                                     "SuppressUntilReleased");
                // Field addresses are loaded instead of values, so SuppressUntilReleased acts on
                // the stored buffer and not on a copy.
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldflda, buffers);
                il.Emit(OpCodes.Ldflda, field);
                il.Emit(OpCodes.Call, helper);
            }
            il.Emit(OpCodes.Ret);
            return (Action<T>)method.CreateDelegate(typeof(Action<T>));
        }

        /// <summary>
        /// Harmony passes the patched controller as __instance and its private body field as
        /// ___body.
        /// </summary>
        private static void Filter(PlayerCharacterMasterController __instance, CharacterBody ___body)
        {
            if (!___body || !___body.hasEffectiveAuthority ||
                !___body.GetComponent<ExtraInputs>() || !ExtraGamepad.R3Held)
                return;

            // The body must also be some local user's cached body; the first match suppresses and
            // ends the search.
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                if (user.cachedBody == ___body)
                {
                    suppress(__instance);
                    return;
                }
        }
    }
}
