/*
 * Checks the plug-in's network messages: RoundTrip serializes a message, reads it into a new
 * instance and insists every byte was consumed, while Same compares the two field by field.
 * Further tests feed crafted or round-tripped messages to OnReceived with NetworkServer.active
 * switched to play a client or the host. They then check the audio cue, temporal and ground-break
 * rules through their visible effects. Fresh resets the engine before each test, and Dispose turns
 * server and client back on so a failed assertion cannot leave a later test running as a client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Diavolo.Tests.RulesSupport;

namespace Diavolo.Tests
{
    public class RulesMessageTests : IDisposable
    {
        public RulesMessageTests() { Fresh(); }
        public void Dispose() { NetworkServer.active = NetworkClient.active = true; }

        /// <summary>
        /// The new() constraint lets a blank copy be built for Deserialize, so the copy holds only
        /// what went over the wire.
        /// </summary>
        static T RoundTrip<T>(T message) where T : INetMessage, new()
        {
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var bytes = writer.ToArray();
            var reader = new NetworkReader(bytes);
            var copy = new T();
            copy.Deserialize(reader);
            // NetworkReader throws past the end of its data, so this fails if Deserialize left
            // bytes unread, catching a mismatch between what is written and what is read.
            Assert.ThrowsAny<Exception>(() => reader.ReadByte()); // every byte read
            return copy;
        }

        /// <summary>
        /// Sets private instance fields by name on messages whose constructors do not take them; a
        /// misspelled name makes GetField return null and the call throw.
        /// </summary>
        static T With<T>(T message, params (string field, object value)[] fields)
        {
            foreach (var (field, value) in fields) typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(message, value);
            return message;
        }

        // Field by field, through structs, arrays and lists; engine objects by identity.
        static void Same(object expected, object actual, string path)
        {
            // Engine objects and nulls compare by reference, since a received GameObject must
            // resolve to the very same instance, not an equal copy.
            if (expected is UnityEngine.Object || actual is UnityEngine.Object || expected == null || actual == null) { Assert.True(ReferenceEquals(expected, actual), path); return; }
            var type = expected.GetType();
            // Strings are caught here before the IEnumerable branch, which would otherwise compare
            // them char by char; float fields inside vectors and quaternions must match exactly.
            if (type.IsPrimitive || type.IsEnum || expected is string) { Assert.True(Equals(expected, actual), $"{path}: {expected} != {actual}"); return; }
            if (expected is IEnumerable list)
            {
                // Lists and arrays must match in count and then element by element, each element
                // getting its index in the path.
                var a = list.Cast<object>().ToList(); var b = ((IEnumerable)actual).Cast<object>().ToList();
                Assert.True(a.Count == b.Count, path + " count");
                for (int i = 0; i < a.Count; i++) Same(a[i], b[i], path + "[" + i + "]");
                return;
            }
            // Any other struct or class recurses into every instance field, public or not, with
            // the field name added to the path for the failure message.
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) Same(f.GetValue(expected), f.GetValue(actual), path + "." + f.Name);
        }

        [Theory]
        [InlineData("AudioCue")] [InlineData("BarrageTarget")] [InlineData("BloodFx")] [InlineData("GroundBreak")]
        [InlineData("Temporal")] [InlineData("TimeOverlay")] [InlineData("UltimateLunge")] [InlineData("UltimateSpikes")]
        public void EveryMessageReadsBackWhatItWrote(string kind)
        {
            var owner = Merc(Vector3.zero, TeamIndex.Player);
            var target = Merc(new Vector3(3f, 0f, 4f), TeamIndex.Monster);
            var marks = new List<FateMark>
            {
                new FateMark { Body = target, Position = new Vector3(1f, 2f, 3f), Rotation = Quaternion.Euler(0f, 40f, 0f) },
                new FateMark { Body = owner, Position = new Vector3(-4f, 5f, -6f), Rotation = Quaternion.Euler(0f, -75f, 0f) },
            };
            var spikes = new[] { new Vector3(1f, 0f, 2f), new Vector3(3f, 0.5f, 4f), new Vector3(5f, 1f, 6f) };
            // The local Check stores the sent message and its copy so the single Same call after
            // the switch covers every case.
            object sent = null, received = null;
            void Check<T>(T message) where T : INetMessage, new() { sent = message; received = RoundTrip(message); }
            switch (kind)
            {
                case "AudioCue": Check(new AudioCueMessage(owner.gameObject, "epitaph", 4, 0xDEADBEEF)); break;
                // The hurt box reference carries a root object and an index, so both the target's
                // body and a nonzero index have to survive the trip.
                case "BarrageTarget": Check(With(new BarrageTargetMessage(), ("owner", owner.gameObject), ("target", new HurtBoxReference { rootObject = target.gameObject, hurtBoxIndexPlusOne = 3 }))); break;
                case "BloodFx": Check(new BloodFxMessage(new Vector3(1f, 2f, 3f), new Vector3(4f, 5f, 6f), true)); break;
                case "GroundBreak": Check(new GroundBreakMessage(new Vector3(7f, 8f, 9f), 4.5f)); break;
                case "Temporal": Check(new TemporalMessage(owner.gameObject, 6, marks)); break;
                case "TimeOverlay": Check(new TimeOverlayMessage(owner.gameObject, 3)); break;
                // The lunge case sets no points, while the spikes case adds three spike points, so
                // both field sets of UltimateMessage are covered.
                case "UltimateLunge": Check(With(new UltimateMessage(), ("owner", owner.gameObject), ("target", target.gameObject), ("phase", (byte)0), ("height", 1.5f), ("width", 2.5f))); break;
                case "UltimateSpikes": Check(With(new UltimateMessage(), ("owner", owner.gameObject), ("target", target.gameObject), ("phase", (byte)1), ("points", spikes), ("height", 1.5f), ("width", 2.5f))); break;
            }
            Same(sent, received, kind);
        }

        [Theory]
        [InlineData("a", 79, 3, false, true, true)]
        [InlineData("a", 80, 3, false, true, false)]       // cue too long
        [InlineData("x/y", 1, 3, false, true, false)]      // separators could leave the Audio folder
        [InlineData("x\\y", 1, 3, false, true, false)]
        [InlineData("c:x", 1, 3, false, true, false)]
        [InlineData("epitaph", 1, 5, false, true, true)]
        [InlineData("epitaph", 1, 6, false, true, false)]  // operation out of range
        [InlineData("epitaph", 1, 3, true, true, false)]   // the server skips its own broadcast
        [InlineData("epitaph", 1, 3, false, false, false)] // not a Diavolo body
        public void AudioCueReachesAClientOnlyWithACheckedCueAndOperation(string part, int repeat, int operation, bool server, bool diavolo, bool accepted)
        {
            // The cue is part repeated: 79 copies of "a" pass and 80 fail, so 79 characters is the
            // longest cue accepted; operation 5 passes and 6 fails.
            var owner = Merc(Vector3.zero, TeamIndex.Player);
            if (diavolo) owner.gameObject.AddComponent<DiavoloPresentation>();
            // The channels component is added in every case, so the sequence check below has
            // something to read even when the cue is refused.
            var channels = owner.gameObject.AddComponent<DiavoloAudioChannels>();
            var message = RoundTrip(new AudioCueMessage(owner.gameObject, string.Concat(Enumerable.Repeat(part, repeat)), (byte)operation, 7));
            // True plays the host, which skips its own broadcast, and false plays a client; the
            // flag is restored right after so later steps run as server.
            NetworkServer.active = server;
            message.OnReceived();
            NetworkServer.active = true;
            // An accepted cue has used up its sequence number.
            Assert.Equal(accepted, !channels.Received.Accept(7));
        }

        [Theory]
        [InlineData(-1, false)]
        [InlineData(4096, true)]
        [InlineData(4097, false)]
        public void TemporalMessageRefusesMoreThan4096Marks(int count, bool read)
        {
            var owner = Merc(Vector3.zero, TeamIndex.Player);
            var writer = new NetworkWriter();
            // Hand-writes the stream in the layout the reader expects: owner, one byte, an int
            // count, then for each mark a body object, a position and a rotation.
            writer.Write(owner.gameObject); writer.Write((byte)1); writer.Write(count);
            for (int i = 0; i < count; i++) { writer.Write(owner.gameObject); writer.Write(Vector3.one * i); writer.Write(Quaternion.identity); }
            var reader = new NetworkReader(writer.ToArray());
            var message = new TemporalMessage();
            // -1 writes no marks, while 4097 writes every one, so the refusal of 4097 comes from
            // the count itself and not from running out of bytes.
            if (!read) { Assert.Throws<InvalidOperationException>(() => message.Deserialize(reader)); return; }
            message.Deserialize(reader);
            Assert.ThrowsAny<Exception>(() => reader.ReadByte());
            // With exactly 4096 the whole stream is read and the private marks list holds all of
            // them.
            Assert.Equal(4096, ((List<FateMark>)typeof(TemporalMessage).GetField("marks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(message)).Count);
        }

        [Theory]
        [InlineData(100f, false, 18, 10f)]
        [InlineData(0.1f, false, 18, 1f)]
        [InlineData(5f, false, 18, 5f)]
        [InlineData(5f, true, 0, 0f)]     // the server already showed it
        public void GroundBreakShowsOnClientsWithTheRadiusClampedTo1To10(float radius, bool server, int pieces, float spread)
        {
            // A 60 by 60 floor with its top at y = 0 lies under the impact point.
            Box(new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
            // Radius 100 is clamped to 10 and 0.1 to 1, so the outermost fragment lies at 10 ×
            // sqrt(17.5 / 18) ≈ 9.860 or 1 × 0.986 from the impact point, checked to three places.
            var message = RoundTrip(new GroundBreakMessage(new Vector3(2f, 0f, -3f), radius));
            NetworkServer.active = server;
            message.OnReceived();
            NetworkServer.active = true;
            // Counts every GroundFragment in the scene; their distances are then measured flat
            // from the impact point.
            var fragments = UnityEngine.Object.FindObjectsOfType<GroundFragment>();
            Assert.Equal(pieces, fragments.Length);
            // The outermost of the 18 pieces sits at radius * sqrt(17.5 / 18).
            if (pieces > 0) Assert.Equal(spread * Mathf.Sqrt(17.5f / 18f), fragments.Max(f => Vector3.ProjectOnPlane(f.transform.position - new Vector3(2f, 0f, -3f), Vector3.up).magnitude), 3);
        }
    }
}
