/*
 * Checks where the plug-in puts bodies in a world built from boxes and Merc bodies (capsule radius
 * 0.5, height 2). It covers CursorSkip's time-skip destination; FatePlacementGeometry's ground,
 * room and path tests; the spacing of fate marks after TemporalController breaks for an attack;
 * and UltimatePlacement's spots for both fighters and the spikes. Each test resets the engine
 * first, and expected positions come from the box faces and tops and the capsule's half height of
 * 1 above the feet.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using static Diavolo.Tests.RulesSupport;

namespace Diavolo.Tests
{
    public class RulesPlacementTests
    {
        public RulesPlacementTests() { Fresh(); }

        /// <summary>
        /// Drops the vertical part, so distances between marks are measured on the ground plane.
        /// </summary>
        static Vector3 Flat(Vector3 v) => Vector3.ProjectOnPlane(v, Vector3.up);

        [Fact]
        public void TimeSkipAimedAtALedgeLandsOnTopAndABoxedInBodyStays()
        {
            Box(new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
            // The ledge box spans z 7 to 13 and y 0 to 4.
            Box(new Vector3(0f, 2f, 10f), new Vector3(6f, 4f, 6f));        // ledge: top at 4, front face at z = 7
            var body = Merc(new Vector3(0f, 1f, 0f), TeamIndex.Player);      // feet at 0
            var eye = new Vector3(0f, 1.5f, 0f);
            // The aim meets the ledge's face below its top: the landing is found on top, reached over the edge.
            Assert.True(CursorSkip.Destination(body, new Ray(eye, new Vector3(0f, 4f, 10f) - eye), out var landing));
            // The ray from (0, 1.5, 0) toward (0, 4, 10) meets the face z = 7 at y = 1.5 + 2.5 ×
            // 0.7 = 3.25, below the top; the body's centre ends 1 above feet at 4.08.
            Assert.Equal(4.08f + 1f, landing.y, 2);
            Assert.Equal(0f, landing.x, 2);
            // 7.5 to 12.5 keeps the radius-0.5 body wholly on the top, between the front face at 7
            // and the back at 13.
            Assert.InRange(landing.z, 7.5f, 12.5f);

            // Resets before building a second world, so the ledge is gone.
            Fresh();
            Box(new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
            // Four walls 0.6 to 1.1 from the centre and a roof from y 2.2 to 2.7 leave the
            // radius-0.5, height-2 body gaps of only 0.1 sideways and 0.2 above, so no skip has
            // room.
            foreach (var side in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                Box(side * 0.85f + Vector3.up * 1.1f, new Vector3(side.x != 0 ? 0.5f : 2.2f, 2.2f, side.z != 0 ? 0.5f : 2.2f));
            Box(new Vector3(0f, 2.45f, 0f), new Vector3(2.2f, 0.5f, 2.2f));
            body = Merc(new Vector3(0f, 1f, 0f), TeamIndex.Player);
            // A failed skip reports false and hands back the body's current position as the out
            // value.
            Assert.False(CursorSkip.Destination(body, new Ray(eye, Vector3.forward), out var stay));
            Assert.Equal(body.transform.position, stay);
        }

        [Fact]
        public void FateSpotsNeedWalkableGroundRoomAndAPath()
        {
            int world = LayerIndex.world.mask;
            Box(new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
            // A tilt of 45 degrees gives normal.y 0.707 and one of 40 degrees gives 0.766; the
            // first is refused and the second accepted, so the walkable limit lies between them.
            Box(new Vector3(20f, -0.5f, 0f), new Vector3(10f, 1f, 10f), Quaternion.Euler(0f, 0f, 45f)); // normal.y 0.707
            Box(new Vector3(-20f, -0.5f, 0f), new Vector3(10f, 1f, 10f), Quaternion.Euler(0f, 0f, 40f)); // normal.y 0.766
            Box(new Vector3(0f, 0.75f, 5f), new Vector3(4f, 1.5f, 4f));     // a 1.5 step, top at 1.5, front at z = 3
            Box(new Vector3(-5f, 1f, -5f), new Vector3(0.2f, 2f, 4f));      // a thin wall at x = -5
            // With both reach arguments at 1, ground is found under (0, 0.5, 0): the floor top is
            // 0 and the foot lands 0.04 above it.
            Assert.True(FatePlacementGeometry.Ground(new Vector3(0f, 0.5f, 0f), 1f, 1f, world, out var foot));
            Assert.Equal(0.04f, foot.y, 3);
            Assert.False(FatePlacementGeometry.Ground(new Vector3(20f, 0f, 0f), 5f, 5f, world, out _));
            Assert.True(FatePlacementGeometry.Ground(new Vector3(-20f, 0f, 0f), 5f, 5f, world, out _));
            Assert.False(FatePlacementGeometry.Ground(new Vector3(0f, 5f, 0f), 1f, 1f, world, out _)); // ground out of reach

            // Fits takes radius 0.5 and height 2 standing on the given foot; at z = -3 nothing is
            // near.
            Assert.True(FatePlacementGeometry.Fits(new Vector3(0f, 0.04f, -3f), 0.5f, 2f, world));
            // At z = 2.8 the radius reaches 3.3, past the step's front at 3.
            Assert.False(FatePlacementGeometry.Fits(new Vector3(0f, 0.04f, 2.8f), 0.5f, 2f, world));   // inside the step
            Assert.False(FatePlacementGeometry.Fits(new Vector3(0f, 1.54f, 3.2f), 0.5f, 2f, world));   // on the step's rim

            // Four units across open floor connect, while the 1.5 rise of the step and the thin
            // wall between x = -3 and x = -7 both fail.
            Assert.True(FatePlacementGeometry.Connected(new Vector3(0f, 0.04f, -3f), new Vector3(4f, 0.04f, -3f), 0.5f, 2f, world));
            Assert.False(FatePlacementGeometry.Connected(new Vector3(0f, 0.04f, 0f), new Vector3(0f, 1.54f, 5f), 0.5f, 2f, world)); // up the step
            Assert.False(FatePlacementGeometry.Connected(new Vector3(-3f, 0.04f, -5f), new Vector3(-7f, 0.04f, -5f), 0.5f, 2f, world)); // through the wall
        }

        [Fact]
        public void FateMarksKeepEnemiesApart()
        {
            // Loading the plug-in also runs Fresh, so this world starts empty.
            LoadPlugin();
            Box(new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
            var owner = Merc(new Vector3(0f, 1f, 0f), TeamIndex.Player);
            var erasure = owner.gameObject.AddComponent<TemporalController>();
            // Four enemies packed within about a unit of (4, 1, 0), far closer together than the
            // spacing the marks must keep.
            var enemies = new[] { new Vector3(4f, 1f, 0f), new Vector3(4.3f, 1f, 0.4f), new Vector3(3.7f, 1f, -0.4f), new Vector3(4f, 1f, 0.8f) }
                .Select(p => Merc(p, TeamIndex.Monster)).ToArray();
            var before = enemies.Select(e => e.transform.position).ToArray();
            erasure.ApplyBegin();
            erasure.MarkFuture();
            // Marks are set after ApplyBegin, and breaking for an ordinary attack at its start
            // relocates enemies; a move of more than 0.5 counts as relocated.
            erasure.BreakForAttack(TemporalAttack.Ordinary, AttackMoment.Start);
            var moved = enemies.Where((e, i) => Vector3.Distance(e.transform.position, before[i]) > 0.5f).ToArray();
            Assert.True(moved.Length >= 2, moved.Length + " enemies moved");
            // Two radius-0.5 enemies keep 0.5 + 0.5 + 2 apart.
            foreach (var a in moved) foreach (var b in moved)
                if (a != b) Assert.True(Flat(a.transform.position - b.transform.position).magnitude >= 3f - 1e-3f, "marks too close");
            // Moved enemies stand on the floor: feet 0.04 above y = 0, plus the half height of 1.
            foreach (var e in moved) Assert.Equal(1.04f, e.transform.position.y, 2);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UltimatePlacesBothFightersOnGroundWithAClearLineAndThreeSpikes(bool ground)
        {
            if (ground) Box(new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
            // The wall spans x -3 to 3, z -2.1 to -1.9 and y 0 to 3.
            Box(new Vector3(0f, 1.5f, -2f), new Vector3(6f, 3f, 0.2f));   // a wall behind the owner, where the victim would go first
            var owner = Merc(new Vector3(0f, 1f, 0f), TeamIndex.Player);
            var target = Merc(new Vector3(0f, 1f, 6f), TeamIndex.Monster);
            bool found = UltimatePlacement.Find(owner, target, Vector3.forward, out var ownerRoot, out var victimRoot, out var spikes);
            Assert.Equal(ground, found);
            // Without a floor nothing is found: the owner's spot falls back to its current
            // position and no spikes are made.
            if (!ground) { Assert.Equal(owner.transform.position, ownerRoot); Assert.Null(spikes); return; }
            // The first ring's first spot: owner 4 ahead, victim 3.5 behind it (both radii plus 2.5), on the side free of the wall.
            Assert.True(Vector3.Distance(new Vector3(0f, 1.03f, 4f), ownerRoot) < 0.01f, ownerRoot.ToString());
            // The owner at z 4 and the victim at 0.5 are 3.5 = 0.5 + 0.5 + 2.5 apart along
            // forward, and both centres sit at 1.03, feet 0.03 above the floor.
            Assert.True(Vector3.Distance(new Vector3(0f, 1.03f, 0.5f), victimRoot) < 0.01f, victimRoot.ToString());
            Assert.Equal(3, spikes.Length);
            // The three spikes sit on the floor along forward, centred on the victim's z of 0.5
            // and 0.28 apart: 0.22, 0.5 and 0.78.
            for (int i = 0; i < 3; i++) Assert.True(Vector3.Distance(new Vector3(0f, 0f, 0.5f + (i - 1) * 0.28f), spikes[i]) < 0.01f, spikes[i].ToString());
        }
    }
}
