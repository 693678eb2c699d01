/*
 * Two attack states: a timed chop that strikes once, a quarter of the way in, and a held charge
 * that hands over to ImpaleImpact with whether it reached full charge.
 */
using RoR2;
using UnityEngine;

namespace Diavolo
{
    // ---- King Crimson ----------------------------------------------------
    public sealed class KingCrimson : CrimsonState
    {
        private float duration;
        private bool fired;
        /// <summary>
        /// Duration shrinks with attack speed: 0.48 s at speed 1, 0.24 s at speed 2.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); duration = 0.48f / attackSpeedStat; BeginAttack("chop", duration); }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The fired flag ensures a single strike even though FixedUpdate runs every step.
            if (!fired && fixedAge >= duration * 0.25f)
            {
                fired = true;
                Strike(6f, 8f, 1.8f, DamageType.BleedOnHit);
                DiavoloAudio.Impact(characterBody, "impact_chop");
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
    }

    // Held secondary: charges until released (after at least 0.08 s) or for at
    // most 2 s, then moves to the impact state.
    public sealed class Impale : CrimsonState
    {
        /// <summary>
        /// Fills over 1.8 s, a little before the forced release at 2 s.
        /// </summary>
        public float ChargeFraction => Mathf.Clamp01(fixedAge / 1.8f);

        public override void OnEnter()
        {
            base.OnEnter();
            StartAimMode(4f);
            TemporalController tc = GetComponent<TemporalController>();
            // The holding flag is raised only while the controller is erasing.
            if (tc && tc.Erasing) tc.HoldingImpale = true;
            DiavoloPresentation presentation = GetComponent<DiavoloPresentation>();
            if (presentation)
                presentation.Attack("charge", 2f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority)
                return;
            // Only the authority decides the release; the age at release is passed to
            // CombatRules.FullyCharged.
            if ((!inputBank.skill2.down && fixedAge >= 0.08f) || fixedAge >= 2f)
                outer.SetNextState(new ImpaleImpact { Charged = CombatRules.FullyCharged(fixedAge) });
        }

        /// <summary>
        /// Clears the holding flag whether or not OnEnter set it, on a body that has the controller.
        /// </summary>
        public override void OnExit() { TemporalController tc = GetComponent<TemporalController>(); if (tc) tc.HoldingImpale = false; base.OnExit(); }
    }
}
