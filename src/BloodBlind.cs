/*
 * Server-side lock that pins a non-player body at a fixed pose for a set time. Lock adds the
 * component or reuses it, extends its deadline, and on first use records and disables the body's
 * skills, AI, motors and facing, and makes its rigidbody kinematic. FixedUpdate then re-pins the
 * body and clears its input on each physics step. Timeout, death or a lost body destroys it.
 * Release and destruction both go through Restore, which runs once and undoes only what Suspend
 * changed; Release then applies a launch velocity.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo {
// Temporarily freeze the victim's persistent AI, controls, senses and state machines.
// Diavolo remains free, and the caster explicitly releases the victim into an arc.
public sealed class BloodBlind : MonoBehaviour
{
    /// <summary>
    /// until is an absolute Time.time deadline.
    /// </summary>
    CharacterBody body; float until;
    Vector3 position; Quaternion rotation;
    bool oldSkills; Rigidbody rigid; bool wasKinematic;
    /// <summary>
    /// initialized gates FixedUpdate and Restore until Suspend has run. restored makes Restore
    /// one-shot, because Release calls it and the Destroy that follows calls it again through
    /// OnDestroy.
    /// </summary>
    bool initialized;
    bool restored;
    /// <summary>
    /// Records only the behaviours this component switched off, so Restore never enables one that
    /// was already disabled.
    /// </summary>
    readonly List<Behaviour> suspended = new List<Behaviour>();
    public static void Lock(CharacterBody body, float duration, Vector3 position, Quaternion rotation)
    {
        if (!NetworkServer.active || !body || body.isPlayerControlled) return;
        var lockout = body.GetComponent<BloodBlind>();
        if (!lockout) lockout = body.gameObject.AddComponent<BloodBlind>();
        lockout.body = body; lockout.position = position; lockout.rotation = rotation;
        // The deadline can only grow. With until 10, now 8 and duration 1, it stays 10.
        lockout.until = Mathf.Max(lockout.until, Time.time + duration);
        // Do not wait for FixedUpdate: especially against airborne enemies the old
        // controller could simulate one update before the transition was applied.
        if (!lockout.initialized) lockout.Suspend();
    }
    void Pause(Behaviour component)
    {
        // Disabled or null components are skipped, so they are not re-enabled later.
        if (component && component.enabled) { suspended.Add(component); component.enabled = false; }
    }
    void Suspend()
    {
        initialized = true;
        // Saved before being overwritten, so Restore can put back the body's own value instead of
        // forcing false.
        oldSkills = body.allSkillsDisabled;
        body.allSkillsDisabled = true;
        if (body.master)
        {
            foreach (var ai in body.master.GetComponents<BaseAI>())
            {
                ai.currentEnemy.Reset(); ai.customTarget.Reset();
                Pause(ai);
            }
        }
        foreach (var machine in body.GetComponents<EntityStateMachine>())
            machine.SetInterruptState(new EntityStates.Idle(), EntityStates.InterruptPriority.Vehicle);
        if (body.characterMotor) { body.characterMotor.velocity = Vector3.zero; Pause(body.characterMotor); }
        foreach (var motor in body.GetComponents<Behaviour>())
        {
            var kind = motor.GetType().Namespace;
            // Kinematic controller components are matched by namespace string rather than by type.
            if (motor is RigidbodyMotor || kind == "KinematicCharacterController") Pause(motor);
        }
        Pause(body.characterDirection);
        rigid = body.GetComponent<Rigidbody>();
        if (rigid) { wasKinematic = rigid.isKinematic; rigid.isKinematic = true; }
    }
    void FixedUpdate()
    {
        if (!initialized) return;
        // Destroy triggers OnDestroy, which runs Restore.
        if (!body || !body.healthComponent || !body.healthComponent.alive || Time.time >= until) { Destroy(this); return; }
        body.transform.SetPositionAndRotation(position, rotation);
        if (body.characterMotor && body.characterMotor.Motor) body.characterMotor.Motor.SetPositionAndRotation(position, rotation, true);
        if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
        // Buttons are pushed up on each step, so a skill held at lock time does not stay pressed.
        if (body.inputBank)
        { body.inputBank.moveVector = Vector3.zero; body.inputBank.skill1.PushState(false); body.inputBank.skill2.PushState(false);
          body.inputBank.skill3.PushState(false); body.inputBank.skill4.PushState(false); }
    }
    public void Release(Vector3 launchVelocity)
    {
        // Restore runs first so the motor and rigidbody are back in their normal state before the
        // launch velocity is set. The rigidbody branch applies only if it is not kinematic after
        // restoring.
        Restore();
        if (body && body.characterMotor) body.characterMotor.velocity = launchVelocity;
        else if (rigid && !rigid.isKinematic) rigid.velocity = launchVelocity;
        Destroy(this);
    }
    void OnDestroy() { Restore(); }
    void Restore()
    {
        if (!initialized || restored) return; restored = true;
        if (body && body.characterMotor && body.characterMotor.Motor)
            body.characterMotor.Motor.SetPositionAndRotation(position, rotation, true);
        foreach (var c in suspended) if (c) c.enabled = true;
        if (rigid) rigid.isKinematic = wasKinematic;
        if (body)
        {
            body.allSkillsDisabled = oldSkills;
            if (body.healthComponent && body.healthComponent.alive)
                foreach (var machine in body.GetComponents<EntityStateMachine>()) machine.SetNextStateToMain();
        }
    }
}
}
