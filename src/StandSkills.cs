/*
 * StandBlock raises the Blocking flag on StandDefense while the block is held and lowers it on
 * exit. StandJump has the server break and blast the ground under the body while the authority
 * launches it forward and upward.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo;

public sealed class StandDefense : MonoBehaviour
{
	public bool Blocking;
}

public sealed class StandBlock : CrimsonState
{
	public override void OnEnter()
	{
		base.OnEnter();
		BeginAttack("block", 0.25f);
		// The body must carry StandDefense, since it is used directly. OnExit clears the flag on
		// every exit path.
		GetComponent<StandDefense>().Blocking = true;
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		var stand = GetComponent<DiavoloPresentation>();
		if (stand)
			stand.HoldBlock();
		// Held block: it ends only after 0.15 s, once neither the key nor the pad bind is held.
		if (isAuthority && fixedAge > 0.15f && !ExtraGamepad.KeyHeld(Plugin.BlockKey.Value) && !ExtraGamepad.Held(Plugin.BlockPad.Value))
			outer.SetNextStateToMain();
	}

	public override void OnExit()
	{
		GetComponent<StandDefense>().Blocking = false;
		var stand = GetComponent<DiavoloPresentation>();
		if (stand)
			stand.StopAttack();
		base.OnExit();
	}
}

public sealed class StandJump : CrimsonState
{
	public override void OnEnter()
	{
		base.OnEnter();
		BeginAttack("jump", 0.8f);
		if (NetworkServer.active)
		{
			// The ray starts 2 units up and reaches 5, so ground up to 3 units below the feet is
			// found. Otherwise no blast fires.
			var feet = characterBody.footPosition + Vector3.up * 2f;
			if (Physics.Raycast(feet, Vector3.down, out var ground, 5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
			{
				GroundBreakFx.Send(ground.point, 7f);
				DiavoloAudio.Impact(characterBody, "impact_ground");
				new BlastAttack
				{
					attacker = gameObject,
					inflictor = gameObject,
					teamIndex = characterBody.teamComponent.teamIndex,
					position = ground.point,
					radius = 7f,
					baseDamage = damageStat * 8f,
					baseForce = 900f,
					bonusForce = Vector3.up * 700f,
					crit = RollCrit(),
					procCoefficient = 1f,
					damageType = DamageType.Stun1s,
					falloffModel = BlastAttack.FalloffModel.None,
					attackerFiltering = AttackerFiltering.NeverHitSelf
				}.Fire();
			}
		}
		if (isAuthority && characterMotor)
		{
			var direction = inputBank.moveVector;
			direction.y = 0f;
			// With no move input, the flattened aim direction is used instead.
			if (direction.sqrMagnitude < 0.01f)
			{
				direction = GetAimRay().direction;
				direction.y = 0f;
			}
			characterMotor.Motor.ForceUnground(0.1f);
			// Horizontal speed is max(38, 3 × moveSpeed), so a moveSpeed of 15 gives 45, plus 28
			// upward. ForceUnground keeps the motor from snapping back to the ground.
			characterMotor.velocity = direction.normalized * Mathf.Max(38f, moveSpeedStat * 3f) + Vector3.up * 28f;
		}
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		// Ends at 0.25 s, before the 0.8 s passed to BeginAttack.
		if (isAuthority && fixedAge >= 0.25f)
			outer.SetNextStateToMain();
	}
}
