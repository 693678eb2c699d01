/*
 * Turns named cues into locally played PCM clips and keeps every player hearing the same cue. A
 * public cue method reaches Send on the server, which numbers the cue per body, plays it at once
 * when the host is also a client, and broadcasts it. Clients pass it through ReceiveNetwork, where
 * the body's sequence Accept decides whether Receive runs. Receive works out a gain over the local
 * listeners and starts or stops clips, keeping the ones that can be cut in the body's
 * DiavoloAudioChannels. Clips are parsed from WAV once, scaled per volume step and cached, then
 * handed to DiavoloAudioPlayback, which owns one waveOut device per sound.
 */
using R2API.Networking.Interfaces;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo
{
    internal static class DiavoloAudio
    {
        static readonly PcmCache scaled = new PcmCache(24L << 20); 
        /// <summary>
        /// Live non-voice playback objects, pruned of destroyed entries before each check so
        /// PlayClip can cap concurrent effects at 12.
        /// </summary>
        static readonly List<GameObject> effectStreams = new List<GameObject>();
        /// <summary>
        /// Length in seconds from the raw 16-bit PCM size, e.g. 88200 bytes at 22050 Hz mono gives
        /// 88200 / 44100 = 2 s; a missing or unreadable clip yields the fallback.
        /// </summary>
        public static float Duration(string name, float fallback = 1f)
        {
            var clip = LoadClip(name);
            return clip == null ? fallback : (float)clip.Data.Length / (clip.Rate * clip.Channels * 2);
        }
        public static void Play(CharacterBody body, string name)
        {
            Send(body, name, 0);
        }
        public static void Impact(CharacterBody body, string name)
        {
            Send(body, name, 1);
        }
        public static void Layered(CharacterBody body, string name)
        {
            Send(body, name, 2);
        }
        public static void StopSfx(CharacterBody body)
        {
            Send(body, "", 3);
        }
        public static void EraseBass(CharacterBody body, bool play)
        {
            Send(body, "", play ? (byte)4 : (byte)5);
        }
        /// <summary>
        /// Does nothing off the server or for a TimeEraseDecoy body. The sequence is incremented
        /// before sending so each cue for a body carries a new number, and the host plays its copy
        /// directly without the Accept check.
        /// </summary>
        static void Send(CharacterBody body, string name, byte op)
        {
            if (!NetworkServer.active || !body || body.GetComponent<TimeEraseDecoy>()) return;
            var channels = Channels(body);
            var sequence = ++channels.NextSequence;
            if (NetworkClient.active) Receive(body, name, op);
            new AudioCueMessage(body.gameObject, name, op, sequence).Send(R2API.Networking.NetworkDestination.Clients);
        }
        static DiavoloAudioChannels Channels(CharacterBody body)
        {
            return body.GetComponent<DiavoloAudioChannels>() ?? body.gameObject.AddComponent<DiavoloAudioChannels>();
        }
        internal static void ReceiveNetwork(CharacterBody body, string name, byte op, uint sequence)
        {
            if (body && Channels(body).Received.Accept(sequence)) Receive(body, name, op);
        }
        internal static void Receive(CharacterBody body, string name, byte op)
        {
            // Gain is the loudest result over all local users, so in split screen the nearest or
            // own-body listener wins; with no local user body it stays 0 and PlayClip plays
            // nothing.
            if (!body || body.GetComponent<TimeEraseDecoy>()) return;
            var gain = 0f;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
            {
                var listener = user.cachedBody;
                if (!listener) continue;
                var party = listener.teamComponent && body.teamComponent && listener.teamComponent.teamIndex == body.teamComponent.teamIndex;
                gain = Mathf.Max(gain, LocalModAudio.AudioMixRules.ListenerGain(listener == body, party, Vector3.Distance(listener.corePosition, body.corePosition), Plugin.PartyVolume.Value));
            }
            // Ops 3 to 5 return early; op 0 replaces the tracked voice and move effect, op 2 falls
            // through to also play the effect, and op 1 plays only the effect, both untracked so
            // they cannot be cut.
            var c = Channels(body);
            // Op 3 cuts only the tracked move effect, leaving the voice playing.
            if (op == 3) { if (c.MoveSfx) UnityEngine.Object.Destroy(c.MoveSfx); return; }
            if (op == 4 || op == 5)
            {
                // Any earlier bass is stopped first, so op 4 restarts it and op 5 just stops it.
                if (c.EraseBass) UnityEngine.Object.Destroy(c.EraseBass);
                if (op == 4) c.EraseBass = PlayClip(body, "erase_bass_sfx", Plugin.SfxVolume.Value * gain);
                return;
            }
            if (op == 0)
            {
                if (c.Voice) UnityEngine.Object.Destroy(c.Voice);
                if (c.MoveSfx) UnityEngine.Object.Destroy(c.MoveSfx);
                c.Voice = PlayClip(body, name + "_voice", Plugin.VoiceVolume.Value * gain);
                c.MoveSfx = PlayClip(body, name + "_sfx", Plugin.SfxVolume.Value * gain);
                return;
            }
            if (op == 2) PlayClip(body, name + "_voice", Plugin.VoiceVolume.Value * gain);
            PlayClip(body, name + "_sfx", Plugin.SfxVolume.Value * gain);
        }
        /// <summary>
        /// Coroutine that walks the Audio folder one file per frame, parsing each WAV into the clip
        /// cache and scaling it at two levels: the configured volume and that volume times
        /// PartyVolume. Any other gain product is scaled on its first play.
        /// </summary>
        public static IEnumerator Warmup()
        {
            var dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Audio");
            if (Directory.Exists(dir))
            {
                foreach (var path in Directory.GetFiles(dir, "*.wav"))
                {
                    var name = Path.GetFileNameWithoutExtension(path);
                    var clip = LoadClip(name);
                    if (clip != null)
                    {
                        var volume = name.EndsWith("_voice") ? Plugin.VoiceVolume.Value : Plugin.SfxVolume.Value;
                        Scaled(name, clip.Data, volume);
                        Scaled(name, clip.Data, volume * Plugin.PartyVolume.Value);
                    }
                    yield return null;
                }
            }
        }

        static readonly Dictionary<string, Clip> clips = new Dictionary<string, Clip>();
        private sealed class Clip { public byte[] Data; public int Channels, Rate; }
        /// <summary>
        /// Only successful parses are cached; a missing or malformed file returns null uncached, so
        /// it is read from disk again on every request.
        /// </summary>
        static Clip LoadClip(string name)
        {
            Clip cached;
            if (clips.TryGetValue(name, out cached)) return cached;
            var path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Audio", name + ".wav");
            if (!File.Exists(path)) return null;
            var clip = new Clip();
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (r.BaseStream.Length < 12 || new string(r.ReadChars(4)) != "RIFF") return null;
                r.ReadInt32();
                if (new string(r.ReadChars(4)) != "WAVE") return null;
                // Walks RIFF chunks by their 8-byte id and size header; chunks may come in any
                // order, and unknown ones are skipped.
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    var id = new string(r.ReadChars(4));
                    var size = r.ReadInt32();
                    var next = r.BaseStream.Position + size;
                    if (size < 0 || next > r.BaseStream.Length || id == "fmt " && size < 16) return null;
                    if (id == "fmt ")
                    {
                        // Only uncompressed PCM (format tag 1) at 16 bits is accepted; byte rate
                        // and block alignment are read past because they are recomputed from
                        // channels and rate.
                        if (r.ReadInt16() != 1) return null;
                        clip.Channels = r.ReadInt16();
                        clip.Rate = r.ReadInt32();
                        r.ReadInt32();
                        r.ReadInt16();
                        if (r.ReadInt16() != 16) return null;
                    }
                    if (id == "data") clip.Data = r.ReadBytes(size);
                    // Seeking to the recorded end skips any extra fmt bytes, and the added odd
                    // byte keeps the even chunk alignment RIFF pads to.
                    r.BaseStream.Position = next + (size & 1);
                }
            }
            if (clip.Data == null || clip.Channels < 1 || clip.Rate < 1) return null;
            clips[name] = clip;
            return clip;
        }
        /// <summary>
        /// Volume is clamped to 0..1 and rounded to one of 65 steps, so the cache key repeats for
        /// nearby volumes and nothing is amplified; e.g. 0.5 gives level 32 and a sample of 1000
        /// becomes 500.
        /// </summary>
        static byte[] Scaled(string name, byte[] pcm, float volume)
        {
            volume = Mathf.Clamp01(volume);
            var level = Mathf.RoundToInt(volume * 64);
            var key = name + ":" + level;
            byte[] cached;
            if (scaled.TryGet(key, out cached)) return cached;
            var output = new byte[pcm.Length];
            // Samples are little-endian signed 16-bit; a trailing odd byte is left zero in the
            // output.
            for (var i = 0; i + 1 < pcm.Length; i += 2)
            {
                var sample = (short)(pcm[i] | (pcm[i + 1] << 8));
                var value = (short)Mathf.Clamp(Mathf.RoundToInt(sample * level / 64f), short.MinValue, short.MaxValue);
                output[i] = (byte)value;
                output[i + 1] = (byte)(value >> 8);
            }
            scaled.Put(key, output);
            return output;
        }
        static GameObject PlayClip(CharacterBody body, string name, float volume)
        {
            // Zero or negative volume is the usual silent case, e.g. a zero slider or no listener
            // in range.
            if (volume <= 0) return null;
            var voice = LocalModAudio.AudioMixRules.Voice(name);
            effectStreams.RemoveAll(stream => !stream);
            // Voice clips bypass the cap of 12 live effects, so a full effect pool never drops
            // dialogue.
            if (!voice && effectStreams.Count >= 12) return null;
            var clip = LoadClip(name);
            if (clip == null) return null;
            var gameObject = new GameObject("Diavolo " + name);
            // Begin logs and releases its own resources on failure; the empty object is destroyed
            // here so nothing lingers.
            if (!gameObject.AddComponent<DiavoloAudioPlayback>().Begin(Scaled(name, clip.Data, volume), clip.Channels, clip.Rate, 1f))
            {
                UnityEngine.Object.Destroy(gameObject);
                return null;
            }
            if (!voice) effectStreams.Add(gameObject);
            // Caption time uses the same bytes-per-second formula as Duration.
            VoiceCaptions.Show(body, gameObject, name, (float)clip.Data.Length / (clip.Channels * clip.Rate * 2));
            return gameObject;
        }
    }
    /// <summary>
    /// Per-body handles to the sounds that later cues may cut; destroying the body stops all three.
    /// NextSequence is advanced by Send, and Received is checked on clients.
    /// </summary>
    public sealed class DiavoloAudioChannels : MonoBehaviour
    {
        public GameObject Voice, MoveSfx, EraseBass;
        internal uint NextSequence;
        internal readonly LocalModAudio.AudioSequence Received = new LocalModAudio.AudioSequence();
        void OnDestroy()
        {
            if (Voice) UnityEngine.Object.Destroy(Voice);
            if (MoveSfx) UnityEngine.Object.Destroy(MoveSfx);
            if (EraseBass) UnityEngine.Object.Destroy(EraseBass);
        }
    }
    public sealed class DiavoloAudioPlayback : MonoBehaviour
    {
        /// <summary>
        /// Pack 2 gives the 18-byte WAVEFORMATEX layout that waveOutOpen expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct Format { public ushort tag, channels; public uint rate, bytesPerSecond; public ushort alignment, bits, extra; }
        private struct Header { public IntPtr data; public uint length, recorded; public UIntPtr user; public uint flags, loops; public IntPtr next; public UIntPtr reserved; }
        private struct Position { public uint type, value, reserved; }
        /// <summary>
        /// Measured at runtime because the header holds pointer-sized fields whose width depends on
        /// the process.
        /// </summary>
        private static readonly uint HeaderSize = (uint)Marshal.SizeOf<Header>();
        [DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr device, uint id, ref Format format, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutGetPosition(IntPtr device, ref Position position, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutPause(IntPtr device);
        [DllImport("winmm.dll")] private static extern uint waveOutRestart(IntPtr device);
        [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr device);
        [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr device);
        IntPtr device, header, data;
        uint rate, bytesPerSecond;
        bool prepared, paused;
        float started, length;
        /// <summary>
        /// Asks the device for its position in samples and converts whatever unit it reports back;
        /// if that fails it falls back to game time since Begin, which keeps counting through
        /// pauses.
        /// </summary>
        public float PlaybackSeconds
        {
            get
            {
                var position = new Position { type = 2 };
                if (device != IntPtr.Zero && waveOutGetPosition(device, ref position, (uint)Marshal.SizeOf<Position>()) == 0)
                {
                    if (position.type == 2) return (float)position.value / rate;
                    if (position.type == 4) return (float)position.value / bytesPerSecond;
                    if (position.type == 1) return position.value / 1000f;
                }
                return Time.time - started;
            }
        }
        /// <summary>
        /// The PCM and header are copied into unmanaged memory because the device reads them
        /// asynchronously and managed arrays may move. Prepared is set before the write so Cleanup
        /// unprepares a header that a failed write left prepared.
        /// </summary>
        internal bool Begin(byte[] pcm, int channels, int sampleRate, float volume)
        {
            try
            {
                rate = (uint)sampleRate;
                bytesPerSecond = rate * (uint)channels * 2;
                length = pcm.Length / (float)bytesPerSecond;
                started = Time.time;
                var format = new Format { tag = 1, channels = (ushort)channels, rate = rate, bytesPerSecond = bytesPerSecond, alignment = (ushort)(channels * 2), bits = 16 };
                // No callback is registered, so completion is found by polling the header in
                // Update.
                Check(waveOutOpen(out device, uint.MaxValue, ref format, IntPtr.Zero, IntPtr.Zero, 0), "open");
                data = Marshal.AllocHGlobal(pcm.Length);
                Marshal.Copy(pcm, 0, data, pcm.Length);
                header = Marshal.AllocHGlobal((int)HeaderSize);
                Marshal.StructureToPtr(new Header { data = data, length = (uint)pcm.Length }, header, false);
                Check(waveOutPrepareHeader(device, header, HeaderSize), "prepare");
                prepared = true;
                Check(waveOutWrite(device, header, HeaderSize), "write");
                return true;
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogError("Diavolo audio playback failed: " + exception.Message);
                Cleanup();
                return false;
            }
        }
        private static void Check(uint result, string operation)
        {
            if (result != 0) throw new InvalidOperationException("waveOut " + operation + " error " + result);
        }
        /// <summary>
        /// Playback pauses with the game whenever time scale is 0 and resumes when it changes back.
        /// </summary>
        void Update()
        {
            if (device == IntPtr.Zero) { UnityEngine.Object.Destroy(gameObject); return; }
            var pause = Time.timeScale == 0;
            if (pause != paused)
            {
                if (pause) waveOutPause(device); else waveOutRestart(device);
                paused = pause;
            }
            // The lowest header flag bit is set by the device once the buffer has finished; the
            // extra 5 s after the clip's length is a fallback so a stalled device cannot keep the
            // object alive.
            var done = (Marshal.PtrToStructure<Header>(header).flags & 1) != 0;
            if (done || Time.time - started > length + 5) UnityEngine.Object.Destroy(gameObject);
        }
        /// <summary>
        /// Fields are zeroed before anything is released, so a second call from OnDestroy after
        /// OnApplicationQuit or a failed Begin does nothing. Reset returns the buffer, which must
        /// be unprepared before the device closes and freed only after that.
        /// </summary>
        void Cleanup()
        {
            var closeDevice = device;
            device = IntPtr.Zero;
            var wasPrepared = prepared;
            prepared = false;
            if (closeDevice != IntPtr.Zero)
            {
                waveOutReset(closeDevice);
                if (wasPrepared) waveOutUnprepareHeader(closeDevice, header, HeaderSize);
                waveOutClose(closeDevice);
            }
            var freeHeader = header;
            header = IntPtr.Zero;
            var freeData = data;
            data = IntPtr.Zero;
            if (freeHeader != IntPtr.Zero) Marshal.FreeHGlobal(freeHeader);
            if (freeData != IntPtr.Zero) Marshal.FreeHGlobal(freeData);
        }
        void OnDestroy() { Cleanup(); }
        void OnApplicationQuit() { Cleanup(); }
    }
}
