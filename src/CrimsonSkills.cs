/*
 * Entity states for a character's skills (a chop, a charged impale, a punch barrage, Epitaph, time
 * erase, time skip, a blood throw), plus a small timing helper. Each state sets up in OnEnter,
 * acts at fixed points of fixedAge in FixedUpdate, and only the authority moves it on, to the main
 * state or a follow-up. Impale, Epitaph, TimeErase and TimeSkip use the body's TemporalController,
 * and Epitaph and TimeSkip mute their sounds while it is erasing. Server-only effects are gated by
 * NetworkServer.active.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Diavolo;

public sealed class KingCrimson : CrimsonState
{
	private float duration;
	private bool fired;

	public override void OnEnter()
	{
		base.OnEnter();
		// Scales inversely with attack speed: at 1.2 the chop lasts 0.4 s.
		duration = 0.48f / attackSpeedStat;
		BeginAttack("chop", duration);
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		// Runs on every peer. The flag makes the strike happen once, a quarter of the way in: 0.12
		// s for a 0.48 s chop.
		if (!fired && fixedAge >= duration * 0.25f)
		{
			fired = true;
			Strike(6f, 8f, 1.8f, DamageType.BleedOnHit);
			DiavoloAudio.Impact(characterBody, "impact_chop");
		}
		if (isAuthority && fixedAge >= duration)
			outer.SetNextStateToMain();
	}
}

/// <summary>
/// Charges while the secondary is held; releasing it, or holding it past the
/// limit, fires the impact, fully charged after a long enough hold.
/// </summary>
public sealed class Impale : CrimsonState
{
	/// <summary>
	/// Ramps linearly over 1.8 s: 0.9 s held gives 0.5.
	/// </summary>
	public float ChargeFraction => Mathf.Clamp01(fixedAge / 1.8f);

	public override void OnEnter()
	{
		base.OnEnter();
		StartAimMode(4f, false);
		// HoldingImpale is set only during an erase, but OnExit clears it on every exit, including
		// interruptions.
		var temporal = GetComponent<TemporalController>();
		if (temporal && temporal.Erasing)
			temporal.HoldingImpale = true;
		var pose = GetComponent<DiavoloPresentation>();
		if (pose)
			pose.Attack("charge", 2f);
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		// A release counts only after 0.08 s. Holding to 2 s fires on its own. Whether the impact
		// is charged is left to CombatRules.FullyCharged.
		if (isAuthority && ((!inputBank.skill2.down && fixedAge >= 0.08f) || fixedAge >= 2f))
			outer.SetNextState(new ImpaleImpact { Charged = CombatRules.FullyCharged(fixedAge) });
	}

	public override void OnExit()
	{
		var temporal = GetComponent<TemporalController>();
		if (temporal) temporal.HoldingImpale = false;
		base.OnExit();
	}
}

public sealed class CrimsonBarrage : CrimsonState
{
	/// <summary>
	/// fixedAge at which the next punch is due. It starts at 0, so the first punch lands on the
	/// first tick.
	/// </summary>
	private float nextPunch;

	public override void OnEnter()
	{
		base.OnEnter();
		BeginAttack("barrage", 2.2f);
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (fixedAge >= nextPunch && fixedAge <= 2f)
		{
			// At attack speed 1 a punch is due every 0.12 s, so about 17 fit in the 2 s window. At
			// speed 3, 0.04 s is floored to 0.06 s.
			nextPunch += Mathf.Max(0.06f, 0.12f / attackSpeedStat);
			Strike(1.8f, 8f, 1.8f, DamageType.Stun1s);
		}
		// Ends at 2 s, or after 0.2 s once neither the barrage key nor its gamepad bind is held. A
		// body with TimeEraseDecoy never ends early.
		if (isAuthority &&
			(fixedAge >= 2f || (fixedAge > 0.2f && !GetComponent<TimeEraseDecoy>() &&
			!ExtraGamepad.KeyHeld(Plugin.BarrageKey.Value) && !ExtraGamepad.Held(Plugin.GamepadMoves[2].Value))))
			outer.SetNextState(new BarrageFinish());
	}

	public override void OnExit()
	{
		var pose = GetComponent<DiavoloPresentation>();
		if (pose)
			pose.StopAttack();
		DiavoloAudio.StopSfx(characterBody);
		base.OnExit();
	}
}

public sealed class Epitaph : BaseSkillState
{
	public override void OnEnter()
	{
		base.OnEnter();
		var pose = GetComponent<DiavoloPresentation>();
		if (pose)
			pose.Support(6f);
		var temporal = GetComponent<TemporalController>();
		// The sound plays only when there is no controller or no erase is running. BeginEpitaph
		// runs in both cases.
		if (!temporal || !temporal.Erasing)
			DiavoloAudio.Play(characterBody, "epitaph");
		if (temporal)
			temporal.BeginEpitaph();
		// during an erase only the future is marked
		if (temporal && temporal.Erasing)
		{
			temporal.MarkFuture();
			return;
		}
		// Reveal runs only on the authority client, and the vision component is added on first use
		// and then reused.
		if (isAuthority && NetworkClient.active)
		{
			var vision = GetComponent<EpitaphVision>();
			if (!vision)
				vision = gameObject.AddComponent<EpitaphVision>();
			vision.Reveal();
		}
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (isAuthority && fixedAge >= 0.1f)
			outer.SetNextStateToMain();
	}
}

/// <summary>starts the time erase</summary>
public sealed class TimeErase : BaseSkillState
{
	public override void OnEnter()
	{
		base.OnEnter();
		// The body must carry a TemporalController here, since the result is used directly.
		GetComponent<TemporalController>().Begin();
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (isAuthority && fixedAge >= 0.1f)
			outer.SetNextStateToMain();
	}
}

public sealed class TimeSkip : BaseSkillState
{
	public override void OnEnter()
	{
		base.OnEnter();
		var inErase = GetComponent<TemporalController>();
		if (!inErase || !inErase.Erasing)
			DiavoloAudio.Play(characterBody, "skip");
		var pose = GetComponent<DiavoloPresentation>();
		if (pose)
			pose.Support(0.4f);
		// 0.3 s of HiddenInvincibility covering the skip, granted on the server.
		if (NetworkServer.active)
			characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.3f);
		TimeOverlay.Send(characterBody, 3);
		// Effects and the teleport run only on the authority.
		if (!isAuthority)
			return;
		CrimsonFx.Burst(characterBody.corePosition, "5dvl01_eff_timestep00_0", 4f, 0.4f);
		var aim = GetAimRay();
		// If no destination is found the body stays put, but both bursts still play.
		if (CursorSkip.Destination(characterBody, aim, out var destination))
		{
			TeleportHelper.TeleportGameObject(gameObject, destination);
			// Zeroing velocity stops old momentum carrying on, and SyncTransforms lets this tick's
			// physics queries see the new position.
			if (characterMotor)
				characterMotor.velocity = Vector3.zero;
			Physics.SyncTransforms();
		}
		CrimsonFx.Burst(characterBody.corePosition, "5dvl01_eff_trail00_0", 4f, 0.4f);
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (isAuthority && fixedAge >= 0.12f)
			outer.SetNextStateToMain();
	}
}

public sealed class BloodThrow : BaseSkillState
{
	private bool thrown;

	public override void OnEnter()
	{
		base.OnEnter();
		StartAimMode(1f, false);
		var pose = GetComponent<DiavoloPresentation>();
		if (pose) pose.Attack("blood", 0.6f);
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		// The pose visual runs on every peer. Target selection below is server-only.
		if (!thrown && fixedAge >= 0.18f)
		{
			thrown = true;
			var pose = GetComponent<DiavoloPresentation>();
			if (pose) pose.Blood(GetAimRay());
			if (NetworkServer.active)
			{
				var aim = GetAimRay();
				foreach (var body in CharacterBody.readOnlyInstancesList)
					if (TemporalController.IsEnemy(characterBody, body) && !body.isPlayerControlled)
					{
						// Hits enemy non-player bodies within 48 units ahead along the aim. The
						// allowed sideways distance widens with range: at 20 units with radius 1,
						// reach = 1.2 + 2 + 1 = 4.2. World geometry between the aim origin and the
						// target blocks the hit.
						var relative = body.corePosition - aim.origin;
						var along = Vector3.Dot(aim.direction, relative);
						var reach = 1.2f + along * 0.1f + Mathf.Min(3f, body.radius);
						if (along >= 0f && along <= 48f && (relative - aim.direction * along).sqrMagnitude <= reach * reach && !Physics.Linecast(aim.origin, body.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
						{
							BloodBlind.Lock(body, 6f, body.transform.position, body.transform.rotation);
							BloodFx.Impact(body.corePosition, aim.direction, false);
						}
					}
			}
		}
		// At attack speed 4, 0.15 s is floored to 0.2 s, so the state always outlasts the 0.18 s
		// throw.
		if (isAuthority && fixedAge >= Mathf.Max(0.2f, 0.6f / attackSpeedStat))
			outer.SetNextStateToMain();
	}
}

/// <summary>
/// Holds no clock: callers pass the current time. The ambush flag is armed when an erase ends with
/// the body alive and is consumed once by TakeAmbush or re-armed by RestoreAmbush. The dodge window
/// lasts until the deadline set by BeginEpitaph.
/// </summary>
public sealed class TemporalCombatWindow
{
	private bool ambush;
	private float dodgeUntil;

	public void BeginErase()
	{
		ambush = false;
	}

	public void EndErase(bool alive)
	{
		ambush = alive;
	}

	public void BeginEpitaph(float now, float duration)
	{
		dodgeUntil = now + duration;
	}

	public bool Dodging(float now, bool alive)
	{
		return alive && now < dodgeUntil;
	}

	public bool TakeAmbush(bool erasing, bool alive)
	{
		// Returns true at most once per arming, and never while erasing or dead.
		if (erasing || !alive || !ambush)
			return false;
		ambush = false;
		return true;
	}

	public void RestoreAmbush()
	{
		ambush = true;
	}
}
