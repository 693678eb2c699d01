/*
 * Plays this survivor's voice and sound-effect WAV files on every client that should hear them,
 * starting from server-side calls. The public Play, Impact, Layered, StopSfx and EraseBass methods
 * all go through Send, which plays the cue on the host and broadcasts an AudioCueMessage. Receive
 * chooses volume by whether the body is a local player's own or allied, and uses a
 * DiavoloAudioChannels component to stop or replace earlier sounds. Clips are parsed once into a
 * cache, and volume-scaled copies are cached separately; Warmup pre-fills both caches so later
 * playback does less work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo {
    internal static class DiavoloAudio {
        /// <summary>
        /// Returns the clip length in seconds as bytes / (rate × channels × 2 bytes per 16-bit
        /// sample). For example, 176400 bytes of 44100 Hz stereo gives 1 second. If the file is
        /// missing or unreadable, the fallback is returned instead.
        /// </summary>
        public static float Duration(string name, float fallback = 1f) {
            Clip clip = LoadClip(name);
            return clip != null ? clip.Data.Length / (float)(clip.Rate * clip.Channels * 2) : fallback;
        }
        public static void Play(CharacterBody body, string name) => Send(body, name, 0);
        public static void Impact(CharacterBody body, string name) => Send(body, name, 1);
        public static void Layered(CharacterBody body, string name) => Send(body, name, 2);
        public static void StopSfx(CharacterBody body) => Send(body, "", 3);
        public static void EraseBass(CharacterBody body, bool play) => Send(body, "", play ? (byte)4 : (byte)5);
        /// <summary>
        /// Cues are sent only from the server, and never for a TimeEraseDecoy body. A host is also
        /// a client, so it plays the cue directly before broadcasting.
        /// </summary>
        private static void Send(CharacterBody body, string name, byte op) {
            if (!NetworkServer.active || !body || body.GetComponent<TimeEraseDecoy>()) return;
            if (NetworkClient.active) Receive(body, name, op);
            new AudioCueMessage(body.gameObject, name, op).Send(NetworkDestination.Clients);
        }
        /// <summary>
        /// Op codes: 0 replaces the tracked voice and move sound, 1 plays an untracked sound
        /// effect, 2 plays an untracked voice plus sound effect, 3 stops the move sound, and 4 or 5
        /// restart or stop the erase bass. Bodies that belong to neither a local player nor an ally
        /// are silent; allies play at 0.2 volume.
        /// </summary>
        internal static void Receive(CharacterBody body, string name, byte op) {
            if (!body || body.GetComponent<TimeEraseDecoy>()) return;
            bool viewer = false; bool allied = false;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) {
                if (user.cachedBody == body) viewer = true;
                if (user.cachedBody && user.cachedBody.teamComponent && body.teamComponent && user.cachedBody.teamComponent.teamIndex == body.teamComponent.teamIndex) allied = true;
            }
            if (!viewer && !allied) return;
            float priority = viewer ? 1f : .2f;
            // Destroying a stored player object stops its sound. Op 0 therefore cuts the previous
            // voice and move sound, so they never overlap on one body.
            DiavoloAudioChannels channels = body.GetComponent<DiavoloAudioChannels>(); if (!channels) channels = body.gameObject.AddComponent<DiavoloAudioChannels>();
            if (op == 3) { if (channels.MoveSfx) UnityEngine.Object.Destroy(channels.MoveSfx); return; }
            if (op == 4 || op == 5) { if (channels.EraseBass) UnityEngine.Object.Destroy(channels.EraseBass); if (op == 4) channels.EraseBass = PlayClip(body, "erase_bass_sfx", Plugin.SfxVolume.Value * priority); return; }
            if (op == 0) {
                if (channels.Voice) UnityEngine.Object.Destroy(channels.Voice);
                if (channels.MoveSfx) UnityEngine.Object.Destroy(channels.MoveSfx);
                channels.Voice = PlayClip(body, name + "_voice", Plugin.VoiceVolume.Value * priority);
                channels.MoveSfx = PlayClip(body, name + "_sfx", Plugin.SfxVolume.Value * priority * (name == "impale" ? 1.4f : 1f));
            } else {
                if (op == 2) PlayClip(body, name + "_voice", Plugin.VoiceVolume.Value * priority);
                PlayClip(body, name + "_sfx", Plugin.SfxVolume.Value * priority * (name == "impact_impale" ? 1.65f : 1f));
            }
        }
        /// <summary>
        /// Runs as a coroutine and yields after each file, so loading spreads across frames. Each
        /// clip is scaled at full and 0.2 priority, using the same multipliers as Receive, so
        /// PlayClip hits the cache unless the volume settings change afterwards.
        /// </summary>
        public static IEnumerator Warmup() {
            string folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Audio");
            if (!Directory.Exists(folder)) yield break;
            foreach (string file in Directory.GetFiles(folder, "*.wav")) {
                string name = Path.GetFileNameWithoutExtension(file); Clip clip = LoadClip(name);
                if (clip != null) { float volume = name.EndsWith("_voice") ? Plugin.VoiceVolume.Value : Plugin.SfxVolume.Value; if (name == "impact_impale_sfx") volume *= 1.65f; if (name == "impale_sfx") volume *= 1.4f; Scaled(name, clip.Data, volume); Scaled(name, clip.Data, volume * .2f); }
                yield return null;
            }
        }
        /// <summary>
        /// Only clips that parse successfully are cached. A missing or rejected file returns null
        /// and is read again on the next request.
        /// </summary>
        private static Clip LoadClip(string name) {
            Clip clip;
            if (!clips.TryGetValue(name, out clip)) {
                string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Audio", name + ".wav");
                if (!File.Exists(path)) return null; clip = new Clip();
                using (BinaryReader reader = new BinaryReader(File.OpenRead(path))) {
                    if (new string(reader.ReadChars(4)) != "RIFF") return null; reader.ReadInt32(); if (new string(reader.ReadChars(4)) != "WAVE") return null;
                    // Walks the RIFF chunks. Only the PCM format (tag 1) with 16-bit samples is
                    // accepted. Chunks are padded to an even size, hence next + (size & 1). Any
                    // chunk whose size runs past the end of the file rejects the whole clip.
                    while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length) {
                        string id = new string(reader.ReadChars(4)); int size = reader.ReadInt32(); long next = reader.BaseStream.Position + size; if (size < 0 || next > reader.BaseStream.Length) return null;
                        if (id == "fmt ") { if (reader.ReadInt16() != 1) return null; clip.Channels = reader.ReadInt16(); clip.Rate = reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt16(); if (reader.ReadInt16() != 16) return null; }
                        if (id == "data") clip.Data = reader.ReadBytes(size); reader.BaseStream.Position = next + (size & 1);
                    }
                }
                if (clip.Data == null || clip.Channels < 1 || clip.Rate < 1) return null; clips[name] = clip;
            }
            return clip;
        }
        private static byte[] Scaled(string name, byte[] pcm, float volume) {
            // Volume is clamped to 0–2 and rounded to thousandths, which also forms the cache key.
            // For example, 0.5 gives key 500, so "impale_sfx:500" maps a sample of 1000 to 500.
            // Results are clamped to the short range when gain exceeds 1, and an odd trailing byte
            // stays zero.
            volume = Mathf.Clamp(volume, 0f, 2f); int key = Mathf.RoundToInt(volume * 1000f); string id = name + ":" + key;
            byte[] cached; if (scaled.TryGetValue(id, out cached)) return cached; cached = new byte[pcm.Length];
            for (int i = 0; i + 1 < pcm.Length; i += 2) {
                short sample = (short)(pcm[i] | (pcm[i + 1] << 8)); short adjusted = (short)Mathf.Clamp(Mathf.RoundToInt(sample * key / 1000f), short.MinValue, short.MaxValue);
                cached[i] = (byte)adjusted; cached[i + 1] = (byte)(adjusted >> 8);
            }
            // The cache is emptied once it holds more than 256 entries, which bounds memory when
            // many volume values have been used.
            if (scaled.Count > 256) scaled.Clear(); scaled[id] = cached; return cached;
        }
        /// <summary>
        /// The data is already scaled, so Begin gets a volume of 1. The returned object stays alive
        /// until playback ends, and destroying it stops the sound.
        /// </summary>
        private static GameObject PlayClip(CharacterBody body, string name, float volume) {
            Clip clip = LoadClip(name); if (clip == null) return null;
            GameObject player = new GameObject("Diavolo " + name); DiavoloAudioPlayback playback = player.AddComponent<DiavoloAudioPlayback>();
            if (!playback.Begin(Scaled(name, clip.Data, volume), clip.Channels, clip.Rate, 1f)) { UnityEngine.Object.Destroy(player); return null; }
            VoiceCaptions.Show(body, player, name, clip.Data.Length / (float)(clip.Channels * clip.Rate * 2)); return player;
        }
        private static readonly Dictionary<string, byte[]> scaled = new Dictionary<string, byte[]>();
        private static readonly Dictionary<string, Clip> clips = new Dictionary<string, Clip>();
        private sealed class Clip { public byte[] Data; public int Channels, Rate; }
    }

    /// <summary>
    /// Holds the current sound objects per body so later cues can destroy them.
    /// </summary>
    public sealed class DiavoloAudioChannels : MonoBehaviour { public GameObject Voice, MoveSfx, EraseBass; }
}
