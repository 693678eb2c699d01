/*
 * Holds three pieces of hero behaviour: a block state, a jump state and a spawn voice line. The
 * block state flags a StandDefense component while the block input stays held. The jump state
 * blasts the ground on the server and launches the body on the authority. StandDefense is the only
 * shared state; StandBlock sets its flag on entry and clears it on exit.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo
{
    /// <summary>
    /// StandBlock reads this component with GetComponent and no null check, so it must be on the
    /// body before blocking starts.
    /// </summary>
    public sealed class StandDefense : MonoBehaviour
    {
        public bool Blocking;
    }

    public sealed class StandBlock : CrimsonState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            BeginAttack("block", 0.25f, aimUser: true);
            GetComponent<StandDefense>().Blocking = true;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            DiavoloPresentation presentation = GetComponent<DiavoloPresentation>();
            if (presentation)
                presentation.HoldBlock();
            // Exits only on the authority, only after 0.15 s, and only once neither the key nor
            // the pad button is held, so even a tap blocks briefly.
            if (isAuthority && fixedAge > 0.15f && !ExtraGamepad.KeyHeld(Plugin.BlockKey.Value)
                && !ExtraGamepad.Held(Plugin.BlockPad.Value))
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Clearing in OnExit covers every way out of the state, including interruption by
            // another state.
            GetComponent<StandDefense>().Blocking = false;
            DiavoloPresentation presentation = GetComponent<DiavoloPresentation>();
            if (presentation)
                presentation.StopAttack();
            base.OnExit();
        }
    }

    public sealed class StandJump : CrimsonState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            BeginAttack("jump", 0.8f);
            // The server blasts the ground below; the authority launches the body.
            if (NetworkServer.active)
            {
                // The ray starts 2 above the feet and reaches 5, so ground up to 3 units below the
                // feet is found.
                Vector3 origin = characterBody.footPosition + Vector3.up * 2f;
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit ground, 5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    GroundBreakFx.Send(ground.point, 7f);
                    DiavoloAudio.Impact(characterBody, "impact_ground");
                    // Eight times damage in a 7-unit radius with no falloff; it stuns and knocks
                    // targets upward but never hits the jumper.
                    new BlastAttack {
                        attacker = gameObject, inflictor = gameObject, teamIndex = characterBody.teamComponent.teamIndex, position = ground.point,
                        radius = 7f, baseDamage = damageStat * 8f, baseForce = 900f, bonusForce = Vector3.up * 700f, crit = RollCrit(),
                        procCoefficient = 1f, damageType = DamageType.Stun1s, falloffModel = BlastAttack.FalloffModel.None,
                        attackerFiltering = AttackerFiltering.NeverHitSelf
                    }.Fire();
                }
            }

            if (!isAuthority || !characterMotor)
                return;
            // Launches along the horizontal move input, falling back to the flat aim direction
            // when there is almost no input.
            Vector3 launch = inputBank.moveVector;
            launch.y = 0f;
            if (launch.sqrMagnitude < 0.01f)
            {
                launch = GetAimRay().direction;
                launch.y = 0f;
            }
            // Ungrounding first keeps the motor from holding the body to the floor as the velocity
            // is applied.
            characterMotor.Motor.ForceUnground(0.1f);
            // Horizontal speed is the larger of 38 and three times move speed, so move speed 15
            // gives 45, plus 28 upward.
            characterMotor.velocity = launch.normalized * Mathf.Max(38f, moveSpeedStat * 3f) + Vector3.up * 28f;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Control returns after 0.25 s while the launch velocity carries on.
            if (isAuthority && fixedAge >= 0.25f)
                outer.SetNextStateToMain();
        }
    }

    // Plays the entrance line half a second after spawning, but not for a
    // time-erase decoy.
    public sealed class LifeAudio : MonoBehaviour
    {
        /// <summary>
        /// Unity runs a Start that returns IEnumerator as a coroutine, so the wait delays only this
        /// check.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            yield return new WaitForSeconds(0.5f);
            CharacterBody body = GetComponent<CharacterBody>();
            // The checks run after the wait, so a body that died in that half-second stays silent.
            if (NetworkServer.active && body && body.healthComponent && body.healthComponent.alive
                && !GetComponent<TimeEraseDecoy>())
                DiavoloAudio.Layered(body, "entrance");
        }
    }
}
