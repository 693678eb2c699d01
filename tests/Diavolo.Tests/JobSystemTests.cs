/*
 * Drives the started plug-in end to end through the shared game harness. Simulated keys, pad bit
 * masks and named buttons go in. The tests then read back state machine states, skill stocks, HUD
 * labels and textures captured in GUI.Drawn, the WAV files the audio device wrote, and the
 * networking log. Files the plug-in reads from folders beside its assembly are created per test
 * through Beside and removed in Dispose, after the base class has reset the engine and deleted the
 * temporary game folder. The network tests call Game.Peer(true) so that relayed effects appear on
 * both the host and a remote client, as the fragment and spike counts check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using Xunit;

namespace Diavolo.Tests
{
    // J17-J22: the extra inputs and their HUD, the native skill gate, audio, presentation, the erasure overlay and the network relays.
    public class JobSystemTests : JobTest
    {
        /// <summary>
        /// Paths to remove after the test. Files are inserted at the front and created folders are
        /// appended at the end, so Dispose deletes each file before any folder it was made in.
        /// </summary>
        readonly List<string> besidePlugin = new List<string>();

        // A file in a folder beside the plug-in (Audio/, TimeOverlay/); the file, and the folder if it was made here, go after the test.
        string Beside(string folder, string file)
        {
            var path = Path.Combine(AppContext.BaseDirectory, folder);
            // A folder that already existed is not recorded, so only the test's own file is
            // deleted from it. A folder created here is recorded and later deleted along with
            // everything in it.
            if (!Directory.Exists(path)) { Directory.CreateDirectory(path); besidePlugin.Add(path); }
            // Returns the entry just inserted, which is the full file path; the caller writes the
            // file itself.
            besidePlugin.Insert(0, Path.Combine(path, file));
            return besidePlugin[0];
        }

        public override void Dispose()
        {
            base.Dispose();
            // Directory.Exists tells a recorded folder from a recorded file. A folder is deleted
            // recursively, and File.Delete does not throw for a file that is already gone.
            foreach (var path in besidePlugin) if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
        }

        [Fact]
        public void J17_KeysAndPadChordsFireMovesAndTheHudListsThem()
        {
            Start();
            Game.Pad(128); // R3 held: plain keys are blocked
            // With R3 held, the F tap must not start its move, so the EPITAPH skill keeps its one
            // stock.
            Tap(KeyCode.F);
            Assert.Equal(1, Skill("EPITAPH").stock);
            // Adding the 1024 bit to R3 forms the chord the HUD labels R3+LT. It must enter
            // BloodThrow on the weapon machine without spending EPITAPH, and 0.06 s gives a few
            // fixed steps for the state to switch.
            Game.Pad(128 | 1024);
            Game.Wait(0.06f);
            Assert.IsType<BloodThrow>(Machine(Player).state);
            Assert.Equal(1, Skill("EPITAPH").stock);
            // Each HUD line is a separate Label entry, so the chord line and the 7s label are
            // matched as whole strings.
            Assert.Contains("R3+LT  Blood Throw", Drawn("Label"));
            Assert.Contains("7s", Drawn("Label"));

            Game.Pad(0);
            Game.Wait(0.6f);
            Game.Button("skill2", true);
            Game.Wait(0.9f);
            // The label is IMPALE and two spaces followed by a percentage. Substring(8) skips that
            // prefix and the percent sign is trimmed before parsing. After 0.9 s of holding
            // skill2, the value must lie between 40 and 50.
            var bar = Drawn("Label").Single(l => l.StartsWith("IMPALE  "));
            Assert.InRange(int.Parse(bar.Substring(8).TrimEnd('%')), 40, 50);
        }

        [Fact]
        public void J18_HoldingR3KeepsTheNativeButtonsFromTheInputBank()
        {
            Start();
            // All four native buttons are pressed while R3 is held. None may reach the input bank,
            // and skill1 must not start CrimsonChain.
            Game.Pad(128);
            Game.Button("skill1", true);
            Game.Button("jump", true);
            Game.Button("sprint", true);
            Game.Button("equipment", true);
            Game.Wait(0.1f);
            Assert.False(Player.inputBank.skill1.down);
            Assert.False(Player.inputBank.jump.down);
            Assert.False(Player.inputBank.sprint.down);
            Assert.False(Player.inputBank.activateEquipment.down);
            Assert.IsNotType<CrimsonChain>(Machine(Player).state);
            Game.Pad(0);
            Game.Wait(0.1f);
            Assert.False(Player.inputBank.skill1.down); // suppressed until released
            // Only a fresh release and press of skill1 gets through once R3 is gone. Each step
            // waits 0.04 s so a fixed update sees it, and the press must then start CrimsonChain.
            Game.Button("skill1", false);
            Game.Wait(0.04f);
            Game.Button("skill1", true);
            Game.Wait(0.04f);
            Assert.True(Player.inputBank.skill1.down);
            Assert.IsType<CrimsonChain>(Machine(Player).state);
        }

        /// <summary>
        /// Builds a mono 16-bit PCM WAV in the standard 44-byte layout. The RIFF size is 36 plus
        /// the data bytes. The 16-byte fmt chunk has format tag 1, one channel, byte rate rate*2
        /// and block align 2. The data chunk follows with the little-endian samples.
        /// </summary>
        static byte[] Wav(short[] samples, int rate)
        {
            var s = new MemoryStream(); var w = new BinaryWriter(s);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples.Length * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples.Length * 2);
            foreach (var v in samples) w.Write(v);
            return s.ToArray();
        }

        [Fact]
        public void J19_CuesPlayTheirWavScaledByVolumeAndShowACaption()
        {
            Start();
            // 800 samples of a sawtooth that repeats every 50 samples, running from -16000 up to
            // 15360. Scaling by 48/64 or by 35/64 changes nearly every value, so the two played
            // streams can be told apart.
            var source = Enumerable.Range(0, 800).Select(i => (short)((i % 50 - 25) * 640)).ToArray();
            // Both cue files are written before C is tapped, in the Audio folder beside the
            // plug-in, and are removed in Dispose.
            File.WriteAllBytes(Beside("Audio", "chop_voice.wav"), Wav(source, 8000));
            File.WriteAllBytes(Beside("Audio", "chop_sfx.wav"), Wav(source, 8000));
            Tap(KeyCode.C);
            // The device wrote one WAV a stream: the voice at 0.75 (48/64) and the effect at 0.55 (35/64), same format.
            var played = Directory.GetFiles(Game.AudioFolder, "*.wav").Select(File.ReadAllBytes).ToList();
            // Integer arithmetic truncating toward zero, as the expected samples must match
            // exactly: -16000*48/64 is -12000, and -15360*35/64 is -8400.
            short[] Scaled(int level) => source.Select(v => (short)(v * level / 64)).ToArray();
            // Reads the samples after the 44-byte header; the header comparison below makes sure
            // each played file keeps that layout.
            short[] Samples(byte[] wav) => Enumerable.Range(0, (wav.Length - 44) / 2).Select(i => BitConverter.ToInt16(wav, 44 + 2 * i)).ToArray();
            Assert.Equal(2, played.Count);
            // The played files have the same sample count as the source, so their headers match
            // byte for byte only if the rate, channels and sizes are unchanged.
            Assert.All(played, wav => Assert.Equal(Wav(source, 8000).Take(44), wav.Take(44)));
            Assert.Contains(played, wav => Samples(wav).SequenceEqual(Scaled(48)));
            Assert.Contains(played, wav => Samples(wav).SequenceEqual(Scaled(35)));
            Assert.Contains(VoiceCaptionText.Get("chop_voice"), Drawn("Label"));
        }

        [Fact]
        public void J20_TheReplacementActorAndStandStandInForTheStockModel()
        {
            Start();
            // Objects carrying ErasureVisible whose names end in EOH visual. Right after start
            // only the actor exists, placed at the player's foot position. Every renderer of the
            // stock model, inactive ones included, has rendering forced off.
            GameObject[] Visuals() => UnityEngine.Object.FindObjectsOfType<ErasureVisible>().Select(v => v.gameObject).Where(g => g.name.EndsWith(" EOH visual")).ToArray();
            var actor = Visuals().Single();
            Assert.Equal("5dvl01 EOH visual", actor.name);
            Assert.Equal(Player.footPosition, actor.transform.position);
            Assert.All(Player.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.forceRenderingOff));
            Assert.Equal(new[] { "DIAVOLO_SKIN_DEFAULT", "DIAVOLO_SKIN_BOSS" }, Player.modelLocator.modelTransform.GetComponent<ModelSkinController>().skins.Select(s => s.nameToken));
            Assert.NotNull(Game.Survivor.displayPrefab.GetComponent<DiavoloSelection>());
            // The stand shows up for a move, sampled for that move.
            Tap(KeyCode.C);
            Assert.Contains(Visuals(), g => g.name == "5kcr01 EOH visual");
            Assert.Equal("chop", Player.GetComponent<DiavoloPresentation>().CurrentMove);
        }

        [Fact]
        public void J20_WithoutTheBundleTheStockModelStaysVisible()
        {
            var bundle = Path.Combine(AppContext.BaseDirectory, "diavoloassets");
            // The bundle sits in a private static field, so it stays loaded across tests. The test
            // saves that value, clears it and moves the file away, so the start must look for the
            // bundle and find none.
            var field = typeof(DiavoloPresentation).GetField("bundle", BindingFlags.NonPublic | BindingFlags.Static);
            var loaded = field.GetValue(null);
            // The finally block puts back both the file and the saved field value, so later tests
            // find the bundle whether or not an assertion fails.
            File.Move(bundle, bundle + ".away");
            try
            {
                field.SetValue(null, null);
                Start();
                Game.Wait(0.5f);
                // It is enough for one renderer of the stock model to stay visible.
                Assert.Contains(Player.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true), r => !r.forceRenderingOff);
            }
            finally { File.Move(bundle + ".away", bundle); field.SetValue(null, loaded); }
        }

        /// <summary>
        /// Encodes an 8-bit RGBA PNG. Each row gets filter byte 0, and the rows are zlib-compressed
        /// together. After the signature come the IHDR, IDAT and IEND chunks, each written as
        /// big-endian length, type, data, then the CRC-32 of type and data.
        /// </summary>
        static byte[] Png(int width, int height, byte[] rgba)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++) { raw.WriteByte(0); raw.Write(rgba, y * width * 4, width * 4); }
            var packed = new MemoryStream();
            // leaveOpen keeps packed readable after the zlib stream is disposed, and disposing
            // flushes its last compressed bytes.
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(z);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void Chunk(string type, byte[] data)
            {
                var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                uint crc = ~0u;
                // Bitwise CRC-32 with the reflected polynomial 0xEDB88320. The mask is all ones
                // when the low bit is 1 and zero otherwise, and the register is inverted at the
                // end.
                foreach (var b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
                png.Write(Be((uint)data.Length)); png.Write(body); png.Write(Be(~crc));
            }
            // The IHDR fields after width and height are bit depth 8, colour type 6 for RGBA, then
            // compression, filter and interlace, all 0.
            Chunk("IHDR", Be((uint)width).Concat(Be((uint)height)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk("IDAT", packed.ToArray());
            Chunk("IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>
        /// Big-endian bytes, the order PNG uses for its integers.
        /// </summary>
        static byte[] Be(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        [Fact]
        public void J21_OverlayFramesAreGreenKeyedAndDrawnOverTheErasure()
        {
            File.WriteAllText(Beside("TimeOverlay", "timing.txt"), "1"); // one frame a second
            // One row of three opaque pixels: pure green, a red, and a green-tinted grey.
            File.WriteAllBytes(Beside("TimeOverlay", "0001.png"), Png(3, 1, new byte[] { 0, 255, 0, 255, 200, 30, 40, 255, 100, 140, 90, 255 }));
            Start();
            // Reads the private frames list of the plug-in's TimeOverlay, so the keyed pixels can
            // be checked directly.
            var loaded = (List<Texture2D>)typeof(TimeOverlay).GetField("frames", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game.Plugin.GetComponent<TimeOverlay>());
            var pixels = loaded.Single().GetPixels32();
            Assert.Equal(new Color32(0, 0, 0, 0), pixels[0]); // pure green keyed out
            Assert.Equal(new Color32(200, 30, 40, 255), pixels[1]); // red kept
            Assert.Equal(100, pixels[2].g); // green cast removed, partly transparent
            Assert.InRange(pixels[2].a, (byte)1, (byte)254);

            // A frame or the tint counts as drawn only if a DrawTexture entry covers the whole
            // screen with that texture name and that exact colour.
            bool FullScreen(string name, Color color) => GUI.Drawn.Any(d => d.kind == "DrawTexture" && d.text == name && d.rect.Equals(new Rect(0f, 0f, Screen.width, Screen.height)) && d.color == color);
            bool Frame() => FullScreen(loaded[0].name, Color.white);
            bool Tint() => FullScreen(Texture2D.whiteTexture.name, new Color(0.55f, 0.005f, 0.015f, 0.22f));
            Plugin.LowVfx.Value = true; // the steady red tint instead of the cosmic world
            Assert.False(Frame() || Tint());
            // Holding skill4 starts the erasure, which must draw both the frame and the tint
            // within 0.1 s.
            Game.Button("skill4", true);
            Game.Wait(0.1f);
            Assert.True(Frame() && Tint());
            Game.Wait(1f); // past the last frame
            Assert.False(Frame());
            Assert.True(Tint());
            Game.Peer(true); // J22: a remote client's TimeOverlayMessage plays the frames again
            new TimeOverlayMessage(Player.gameObject, 2).Send(NetworkDestination.Clients);
            Game.Wait(0.1f);
            Assert.True(Frame());
        }

        [Fact]
        public void J22_EveryMessageReachesTheRemoteClientsHandler()
        {
            Start();
            Enemy(0f, 6f);
            Game.Peer(true);
            Tap(KeyCode.G); // the verdict skips the enemy behind Diavolo
            Game.Wait(1.5f);
            Game.Button("skill4", true);
            Game.Wait(0.2f);
            Game.Button("skill4", false);
            Tap(KeyCode.T); // ends the erasure and smashes the ground
            Assert.True(WaitFor(() => UnityEngine.Object.FindObjectsOfType<GroundFragment>().Length > 0, 1f));
            Assert.Equal(2 * 18, UnityEngine.Object.FindObjectsOfType<GroundFragment>().Length); // the host's pieces and the remote client's
            Game.Wait(1f);
            Game.Key(KeyCode.B, true);
            Game.Wait(0.5f);
            // In each log line ending in "on remote client", the second word is the message type
            // name. The distinct names must equal every registered message type, so the moves
            // above have to send each one. No log line may start with fail.
            var received = NetworkingAPI.Log.Where(l => l.EndsWith(" on remote client")).Select(l => l.Split(' ')[1]).Distinct();
            Assert.Equal(NetworkingAPI.RegisteredMessageTypes.Select(t => t.Name).OrderBy(n => n), received.OrderBy(n => n));
            Assert.DoesNotContain(NetworkingAPI.Log, l => l.StartsWith("fail"));
        }

        // Each handler acts on the remote client; the host's client skips what the server already did.
        [Theory]
        [InlineData("BarrageTarget")] [InlineData("BloodFx")] [InlineData("Temporal")] [InlineData("Ultimate")]
        public void J22_EachHandlerActsOnTheRemoteClient(string kind)
        {
            Start();
            var enemy = Enemy(0f, 6f);
            Game.Peer(true);
            switch (kind)
            {
                case "BarrageTarget": // the client's stand follows the target the server names
                    // B is held first, and the second enemy is spawned afterwards. The asserted
                    // Target can then only come from the published message.
                    Game.Key(KeyCode.B, true);
                    Game.Wait(0.1f);
                    var other = Enemy(3f, 8f);
                    BarrageTargetMessage.Publish(Player.gameObject, other.mainHurtBox);
                    Assert.Equal(other.mainHurtBox, Player.GetComponent<LocalStandCombat.StandPrimaryController>().Target);
                    break;
                case "BloodFx":
                    new BloodFxMessage(enemy.corePosition, Vector3.up, true).Send(NetworkDestination.Clients);
                    Assert.Contains(UnityEngine.Object.FindObjectsOfType<ParticleSystem>(), p => p.name == "Crimson blood droplets" && p.gameObject.activeSelf);
                    break;
                case "Temporal":
                    // An empty FateMark list is enough for the remote handler to set Erasing.
                    new TemporalMessage(Player.gameObject, 0, new List<FateMark>()).Send(NetworkDestination.Clients);
                    Assert.True(Player.GetComponent<TemporalController>().Erasing);
                    break;
                case "Ultimate":
                    // Three points give three spikes on each side.
                    UltimateMessage.Broadcast(Player.gameObject, enemy.gameObject, 1, new[] { Vector3.zero, Vector3.right, Vector3.forward }, 2f, 1f);
                    Assert.Equal(2 * 3, UnityEngine.Object.FindObjectsOfType<CrimsonSpikes>().Length); // the host's spikes and the remote client's
                    break;
            }
        }
    }
}
