/*
 * Drives each move through player input and checks its results on the enemies and on the player.
 * Each test calls the JobTest base's Start, places enemies with Enemy, and then uses Game to press
 * buttons, keys and pad masks, aim and advance time. Results are read from Lost for damage, from
 * Machine for entity states, and from components, buffs and the logged network traffic. Expected
 * damage is written as 12 times the move's coefficient, so 12f * 32f stands for a 3200% hit.
 */
using System.Collections.Generic;
using System.Linq;
using LocalStandCombat;
using RoR2;
using UnityEngine;
using Xunit;

namespace Diavolo.Tests
{
    // J4-J16: each move driven as a player drives it, asserting what it does to the enemies and to Diavolo (damage 12 at level 1).
    public class JobMoveTests : JobTest
    {
        [Fact]
        public void J4_HeldPrimaryRunsTheFiveStepChainOnTheLockedTarget()
        {
            Start();
            var enemy = Enemy(0f, 5f);
            var seen = new List<string>();
            bool locked = false;
            Game.Button("skill1", true);
            // WaitFor calls this predicate over and over as time runs, so the lambda also records
            // the states: seen gains an entry only when the state name differs from the last one.
            WaitFor(() =>
            {
                var state = Machine(Player).state;
                var name = state is CrimsonChain c ? "chain" + c.Step : state.GetType().Name;
                if (seen.LastOrDefault() != name) seen.Add(name);
                // The |= keeps locked true once any poll sees the chain aimed at the enemy's main
                // hurt box, even if that target is dropped later.
                locked |= state is CrimsonChain && Player.GetComponent<StandPrimaryController>().Target == enemy.mainHurtBox;
                // Polling ends only after GroundSmash has run for more than 0.7 s, so the damage
                // total checked afterwards covers the whole chain.
                return state is GroundSmash && ((GroundSmash)state).fixedAge > 0.7f;
            }, 6f);
            Game.Button("skill1", false);
            // Idle entries are dropped before comparing, so short returns to Idle between steps do
            // not matter; GrabThrow must come between the fourth and fifth chain steps.
            Assert.Equal(new[] { "chain0", "chain1", "chain2", "chain3", "GrabThrow", "chain4", "GroundSmash" }, seen.Where(s => s != "Idle"));
            Assert.True(locked);
            // 12 × (3 + 3.5 + 6 + 24 + 12) = 12 × 48.5 = 582, compared to two decimal places.
            Assert.Equal(12f * (3f + 3.5f + 6f + 24f + 12f), Lost(enemy), 2);
        }

        [Fact]
        public void J5_DownwardChopDeals600PercentAndBleeds()
        {
            Start();
            var enemy = Enemy(0f, 4f);
            Game.Key(KeyCode.C, true);
            Game.Wait(0.2f);
            // 72 = 12 × 6, the 600% hit alone; the exact match means no bleed tick has landed by
            // 0.2 s.
            Assert.Equal(72f, Lost(enemy), 2);
            Assert.NotNull(enemy.GetComponent<DotController>());
            Game.Wait(1f);
            // Four ticks of 2.4 (20% of 12) add 9.6, so the total becomes 81.6.
            Assert.Equal(72f + 4 * 2.4f, Lost(enemy), 2); // bleed ticks 20% of damage every 0.25 s
            Assert.Equal(0, Skill("CHOP").stock);
        }

        [Fact]
        public void J6_GroundSmashBlastsLaunchesAndBreaksTheGround()
        {
            Start();
            var near = Enemy(0f, 5f);
            var far = Enemy(0f, 14f);
            Tap(KeyCode.T);
            Assert.True(WaitFor(() => Lost(near) > 0f, 1f));
            // 144 = 12 × 12; the enemy 14 units out is outside the blast and must lose nothing.
            Assert.Equal(144f, Lost(near), 2);
            Assert.Equal(0f, Lost(far));
            // 1200 out from the smash point (0, 0, 4.5) and 1600 up, over the enemy's mass of 100; one step of gravity later.
            var launch = (new Vector3(0f, 1f, 0.5f).normalized * 1200f + Vector3.up * 1600f) / 100f;
            Assert.Equal(launch.y - 0.6f, near.characterMotor.velocity.y, 2);
            Assert.IsType<EntityStates.StunState>(Machine(near, "Body").state);
            Assert.Equal(18, Object.FindObjectsOfType<GroundFragment>().Length);
            // The exact log line also fixes the message size at 16 bytes.
            Assert.Contains("send GroundBreakMessage to Clients (16 bytes)", R2API.Networking.NetworkingAPI.Log);
        }

        [Fact]
        public void J7_FullChargeImpalesHoldsCrumplesAndPuttsunCancelsTheRecovery()
        {
            Start();
            var enemy = Enemy(0f, 8f);
            Game.Button("skill2", true);
            // At 1.9 s the move must still be in Impale; releasing the button next fires the
            // charged hit.
            Game.Wait(1.9f);
            Assert.IsType<Impale>(Machine(Player).state);
            Game.Button("skill2", false);
            Assert.True(WaitFor(() => Lost(enemy) > 0f, 0.5f));
            Assert.True(((ImpaleImpact)Machine(Player).state).Charged);
            // 12 × 32 = 384, the charged hit's 3200%.
            Assert.Equal(12f * 32f, Lost(enemy), 2);
            Assert.NotNull(enemy.GetComponent<BloodBlind>());
            Game.Wait(0.1f);
            // The cancel is tapped 0.1 s after impact; it must use up its only stock and put the
            // enemy into CrumpleState.
            Tap(KeyCode.Z);
            Assert.Equal(0, Skill("CANCEL").stock);
            Assert.IsType<CrumpleState>(Machine(enemy, "Body").state);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void J7_AChargedImpaleLaunchesAFlyerOnReleaseAndOnPuttsunCancel(bool cancel)
        {
            Start();
            var flyer = Game.Spawn(true, new Vector3(8f, 3f, 0f), 1000f);
            Game.Aim(new Vector3(1f, 0.25f, 0f));
            Game.Button("skill2", true);
            // The 2.1 s hold is longer than the 1.9 s that gave a charged impale above.
            Game.Wait(2.1f);
            Game.Button("skill2", false);
            Assert.True(WaitFor(() => flyer.GetComponent<BloodBlind>(), 0.5f));
            if (cancel) Tap(KeyCode.Z);
            // Both with and without the cancel, the flyer must be thrown upward faster than 15
            // within 2 s.
            Assert.True(WaitFor(() => flyer.characterMotor.velocity.y > 15f, 2f));
        }

        [Fact]
        public void J7_AnUnchargedImpaleDeals1600PercentAndCannotBeCancelled()
        {
            Start();
            var enemy = Enemy(0f, 8f);
            Game.Button("skill2", true);
            Game.Wait(0.1f);
            Game.Button("skill2", false);
            Assert.True(WaitFor(() => Lost(enemy) > 0f, 0.5f));
            // 12 × 16 = 192 after a 0.1 s hold, half of the charged 384.
            Assert.Equal(12f * 16f, Lost(enemy), 2);
            Game.Wait(0.1f);
            Tap(KeyCode.Z);
            // The stock stays at 1, so the cancel tapped after an uncharged impale did nothing.
            Assert.Equal(1, Skill("CANCEL").stock);
        }

        [Fact]
        public void J7_AnImpaleRunsOnABodyWithoutTheErasureController()
        {
            Start();
            var enemy = Enemy(0f, 8f);
            // The controller is removed before the move starts; the impale must still hit and then
            // let the player return to Idle.
            UnityEngine.Object.DestroyImmediate(Player.GetComponent<TemporalController>());
            Game.Button("skill2", true);
            Game.Wait(0.1f);
            Game.Button("skill2", false);
            Assert.True(WaitFor(() => Lost(enemy) > 0f, 0.5f));
            Assert.True(WaitFor(() => Machine(Player).state is EntityStates.Idle, 2f));
        }

        [Fact]
        public void J8_TimeSkipLandsAlongTheAimUsesAChargeAndHeals()
        {
            Start();
            Player.healthComponent.health = 60f;
            Game.Aim(new Vector3(0f, -0.1f, 1f));
            Game.Button("skill3", true);
            Game.Wait(0.06f);
            Game.Button("skill3", false);
            // Compared to whole units: the skip along the slightly downward aim ends near z = 10.
            Assert.Equal(10f, Player.transform.position.z, 0);
            // The heal is 15% of 120, that is 18, so health goes from 60 to 78.
            Assert.Equal(60f + 0.15f * 120f, Player.healthComponent.health, 2);
            Assert.Equal(1, Player.skillLocator.utility.stock);
            Assert.True(Player.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        }

        [Fact]
        public void J9_TimeErasureHidesDiavoloLeavesADecoyAndAnAttackEndsItWithADoubleHit()
        {
            Start();
            var enemy = Enemy(0f, 4f, ai: true);
            var brain = enemy.master.GetComponent<RoR2.CharacterAI.BaseAI>();
            // The AI must first pick the player as its target, so the later check shows that
            // erasure moved its target elsewhere.
            Assert.True(WaitFor(() => brain.currentEnemy.gameObject == Player.gameObject, 1f));
            Game.Button("skill4", true);
            Game.Wait(0.3f);
            Game.Button("skill4", false);
            Assert.True(Player.GetComponent<TemporalController>().Erasing);
            Assert.True(Player.HasBuff(RoR2Content.Buffs.HiddenInvincibility) && Player.HasBuff(RoR2Content.Buffs.Cloak));
            Assert.Single(Object.FindObjectsOfType<TimeEraseDecoy>());
            Assert.NotEqual(Player.gameObject, brain.currentEnemy.gameObject);

            // The brain is turned off and the enemy placed at (0, 1, 4), so the chop that ends
            // erasure finds it at a known spot; damage is measured from this point.
            brain.enabled = false;
            enemy.transform.position = new Vector3(0f, 1f, 4f);
            float before = Lost(enemy);
            Game.Key(KeyCode.C, true);
            Game.Wait(0.2f);
            Assert.False(Player.GetComponent<TemporalController>().Erasing);
            Assert.False(Player.HasBuff(RoR2Content.Buffs.Cloak));
            Assert.Empty(Object.FindObjectsOfType<TimeEraseDecoy>());
            // Two hits of the 72 chop make 144.
            Assert.Equal(2f * 72f, Lost(enemy) - before, 2);
        }

        [Fact]
        public void J10_EpitaphDuringErasureMovesTheMarkedEnemyAndDodgesAfterward()
        {
            Start();
            var enemy = Enemy(0f, 10f);
            Game.Button("skill4", true);
            Game.Wait(0.2f);
            Game.Button("skill4", false);
            Tap(KeyCode.F);
            Assert.NotNull(Player.GetComponent<EpitaphVision>());
            var was = enemy.transform.position;
            Game.Key(KeyCode.C, true);
            Game.Wait(0.06f);
            Assert.False(Player.GetComponent<TemporalController>().Erasing);
            // Only the shift across the ground counts: the marked enemy must have moved between 1
            // and 8 units horizontally.
            Assert.InRange(Vector3.ProjectOnPlane(enemy.transform.position - was, Vector3.up).magnitude, 1f, 8f);
            Assert.NotNull(enemy.GetComponent<BloodBlind>());

            // Within the 6 s window a hit is dodged (a TemporalMessage shows it) under the window's invincibility; after it a hit lands.
            DamageInfo Hit() { var hit = new DamageInfo { attacker = enemy.gameObject, damage = 50f, position = enemy.corePosition }; Player.healthComponent.TakeDamage(hit); return hit; }
            float health = Player.healthComponent.health;
            // Earlier log entries are skipped, so only a message sent for this hit counts.
            int sent = R2API.Networking.NetworkingAPI.Log.Count;
            Assert.True(Hit().rejected);
            Assert.Contains(R2API.Networking.NetworkingAPI.Log.Skip(sent), l => l.StartsWith("send TemporalMessage"));
            Assert.True(Player.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.Equal(health, Player.healthComponent.health);
            // After 6 s more the window has closed, and the same hit must land.
            Game.Wait(6f);
            Assert.False(Hit().rejected);
            Assert.True(Player.healthComponent.health < health);
        }

        [Fact]
        public void J11_BloodThrowPinsTheEnemiesInItsConeButNotBehindAWall()
        {
            Start();
            var open = Enemy(0f, 20f);
            var walled = Enemy(2f, 30f);
            // The 2 × 4 × 0.5 wall stands at z = 25, between the player and the enemy at (2, 30);
            // the enemy at (12, 10) is off to the side.
            Game.Box(new Vector3(2.5f, 1f, 25f), new Vector3(2f, 4f, 0.5f));
            var aside = Enemy(12f, 10f);
            Tap(KeyCode.V);
            Assert.True(WaitFor(() => open.GetComponent<BloodBlind>(), 0.3f));
            Assert.True(open.allSkillsDisabled);
            Assert.Null(walled.GetComponent<BloodBlind>());
            Assert.Null(aside.GetComponent<BloodBlind>());
            Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name == "Crimson blood droplets" && p.gameObject.activeSelf);
            var held = open.transform.position;
            // A sideways velocity of 20 is set to show that the pin keeps the exact position and
            // does not just slow the enemy.
            open.characterMotor.velocity = new Vector3(20f, 0f, 0f);
            Game.Wait(5.8f);
            Assert.Equal(held, open.transform.position);
            Assert.NotNull(open.GetComponent<BloodBlind>());
            // The pin ends between 5.8 and 6.2 s after it took hold, and the enemy's skills come
            // back with it.
            Game.Wait(0.4f);
            Assert.Null(open.GetComponent<BloodBlind>());
            Assert.False(open.allSkillsDisabled);
        }

        [Fact]
        public void J12_HeldBarrageSendsTheStandToPunchTheTargetUntilReleased()
        {
            Start();
            var enemy = Enemy(0f, 12f);
            Game.Key(KeyCode.B, true);
            Game.Wait(1f);
            var stand = Player.GetComponent<StandPrimaryController>();
            Assert.Equal(enemy.mainHurtBox, stand.Target);
            Assert.True(Vector3.Distance(stand.Position, enemy.transform.position) < 2.5f);
            // Each punch deals 12 × 1.8 = 21.6, so the loss divided by that must be a whole number
            // above 3.5, which means at least four full punches and no partial damage.
            float punches = Lost(enemy) / (12f * 1.8f);
            Assert.True(punches > 3.5f);
            Assert.Equal(System.MathF.Round(punches), punches, 2);
            Assert.Contains(R2API.Networking.NetworkingAPI.Log, l => l.StartsWith("send BarrageTargetMessage"));
            Game.Key(KeyCode.B, false);
            // 0.1 s after the release the barrage state must be gone, and the following 0.5 s must
            // add no damage.
            Game.Wait(0.1f);
            Assert.IsNotType<CrimsonBarrage>(Machine(Player).state);
            float after = Lost(enemy);
            Game.Wait(0.5f);
            Assert.Equal(after, Lost(enemy));
        }

        [Fact]
        public void J13_CounterTakesNoDamageAndStrikesFromBehindTheAttacker()
        {
            Start();
            var enemy = Enemy(0f, 5f);
            // The enemy at z = 5 faces -z, toward the player, so its back side is further along
            // +z.
            enemy.characterDirection.forward = Vector3.back;
            Tap(KeyCode.X);
            Assert.IsType<CounterPose>(Machine(Player).state);
            var hit = new DamageInfo { attacker = enemy.gameObject, damage = 50f, position = enemy.corePosition };
            Player.healthComponent.TakeDamage(hit);
            Assert.True(hit.rejected);
            Assert.Equal(120f, Player.healthComponent.health);
            // The counter must move the player to (0, 1, 7), 2 units past the enemy on its back
            // side.
            Assert.True(Vector3.Distance(new Vector3(0f, 1f, 7f), Player.transform.position) < 0.01f);
            Game.Wait(0.3f);
            // 12 × 18 = 216 must land within 0.3 s of the counter.
            Assert.Equal(12f * 18f, Lost(enemy), 2);
        }

        [Fact]
        public void J14_FinalVerdictGrabsSkipsAndPinsTheTargetOnSpikes()
        {
            Start();
            var enemy = Enemy(0f, 15f);
            Tap(KeyCode.G);
            Game.Wait(1f);
            Assert.Equal(12f * 60f, Lost(enemy), 2);
            Assert.NotNull(enemy.GetComponent<BloodBlind>());
            Assert.Equal(-3.5f, enemy.transform.position.z, 1); // skipped behind Diavolo, who stays in place
            Assert.Equal(0f, Player.transform.position.z, 1);
            Assert.Equal(3, Object.FindObjectsOfType<CrimsonSpikes>().Length);
            Assert.Contains(R2API.Networking.NetworkingAPI.Log, l => l.StartsWith("send UltimateMessage"));
        }

        [Fact]
        public void J15_BlockCutsFrontalHitsBy85PercentButNotHitsFromBehindOrBleeding()
        {
            Start();
            var front = Enemy(0f, 5f);
            var back = Enemy(0f, -5f);
            Game.Key(KeyCode.E, true);
            Game.Wait(0.2f);
            Assert.True(Player.GetComponent<StandDefense>().Blocking);
            // Every hit is scaled by 100/120 before it comes off health; Hit lowers the tracked
            // health by the expected amount and compares it each time.
            float armor = 100f / 120f, health = 120f;
            void Hit(CharacterBody from, float expected, DotController.DotIndex dot = DotController.DotIndex.None)
            {
                Player.healthComponent.TakeDamage(new DamageInfo { attacker = from.gameObject, damage = 30f, position = from.corePosition, dotIndex = dot });
                health -= expected * armor;
                Assert.Equal(health, Player.healthComponent.health, 2);
            }
            // 30 cut by 85% is 4.5, and 4.5 × 100/120 = 3.75, giving 116.25; the hit from behind
            // takes 25, giving 91.25, and the bleed hit takes another 25, giving 66.25.
            Hit(front, 4.5f);
            Hit(back, 30f);
            Hit(front, 30f, DotController.DotIndex.Bleed);
            Game.Key(KeyCode.E, false);
            Game.Wait(0.1f);
            Assert.False(Player.GetComponent<StandDefense>().Blocking);
            // After the release a frontal hit is no longer cut: 25 more comes off, leaving 41.25.
            Hit(front, 30f);
        }

        [Fact]
        public void J16_StandJumpOnL3AndALeapsAlongTheMoveAndBlastsTheGround()
        {
            Start();
            var near = Enemy(5f, 0f);
            Game.Move(1f, 0f);
            // The two bits together make 4160, the StandJump mask that the migration test expects
            // to find on disk.
            Game.Pad(64 | 4096);
            Game.Wait(0.04f);
            Assert.IsType<StandJump>(Machine(Player).state);
            // While moving along +x, the leap's horizontal speed must round to 38, and its upward
            // speed must be above 20.
            Assert.Equal(38f, Player.characterMotor.velocity.x, 0);
            Assert.True(Player.characterMotor.velocity.y > 20f);
            // 12 × 8 = 96 has already reached the enemy 5 units along +x within 0.04 s.
            Assert.Equal(12f * 8f, Lost(near), 2);
            Game.Wait(0.3f);
            // 0.3 s later the player must be past that enemy and more than 3 units up.
            Assert.True(Player.transform.position.x > 5f && Player.transform.position.y > 3f);
        }
    }
}
