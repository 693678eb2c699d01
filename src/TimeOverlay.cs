/*
 * Plays a full-screen image sequence and a red tint for local players who share a team with a
 * character whose TemporalController reports Erasing. Start loads the PNG frames and an optional
 * frame rate from a folder beside the plugin assembly. Each frame is keyed through OverlayChroma
 * as it loads. On the server, Send applies SkipHealing for some operations, runs Receive directly
 * when the server is also a client, and broadcasts a TimeOverlayMessage that runs Receive on pure
 * clients. Receive restarts playback, Update rebuilds the tinted set, and OnGUI draws the current
 * frame and the tint.
 */
using RoR2;
using R2API.Networking;
using R2API.Networking.Interfaces;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo
{
    public sealed class TimeOverlay : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. Send, Receive and the message path reach the component only through this
        /// field.
        /// </summary>
        private static TimeOverlay instance;

        private readonly List<Texture2D> frames = new List<Texture2D>();
        /// <summary>
        /// Owners whose erasure tints the screen. Receive, Update and OnGUI all edit this set.
        /// </summary>
        private readonly HashSet<GameObject> tinted = new HashSet<GameObject>();

        private bool ready;
        private float fps = 23.976025f;
        /// <summary>
        /// With no playback yet, unscaled time 0 gives floor((0 + 100) * 23.976) = frame 2397. That
        /// is past the end of any shorter sequence, so no frame draws and the tint treats the
        /// sequence as finished.
        /// </summary>
        private float began = -100f;
        private float nextReconcile;
        /// <summary>
        /// Multiplies fps during playback and is set by Receive for each operation.
        /// </summary>
        private float speed = 1f;

        private void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// Runs as a coroutine that yields after each file, so loading is spread over several
        /// frames. Ordinal sorting orders the files character by character, which puts frame10.png
        /// before frame2.png.
        /// </summary>
        private IEnumerator Start()
        {
            var directory = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "TimeOverlay");
            if (Directory.Exists(directory))
            {
                var timingPath = Path.Combine(directory, "timing.txt");
                // The frame rate is parsed with the invariant culture, so '.' is the decimal mark
                // under any locale. A missing, unparsable, zero or negative value keeps the
                // default of 23.976.
                if (File.Exists(timingPath) && float.TryParse(File.ReadAllText(timingPath),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var decoded) && decoded > 0f)
                    fps = decoded;

                var paths = Directory.GetFiles(directory, "*.png");
                System.Array.Sort(paths, System.StringComparer.Ordinal);
                foreach (var path in paths)
                {
                    // LoadImage resizes the texture to the decoded image, so the 2x2 starting size
                    // does not matter.
                    var frame = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (frame.LoadImage(File.ReadAllBytes(path), false))
                    {
                        // Key the green screen out, then drop the readable copy.
                        var pixels = frame.GetPixels32();
                        for (int i = 0; i < pixels.Length; i++)
                            OverlayChroma.Clean(ref pixels[i].r, ref pixels[i].g, ref pixels[i].b, ref pixels[i].a);
                        frame.SetPixels32(pixels);
                        frame.Apply(false, true);
                        frames.Add(frame);
                    }
                    else Destroy(frame);
                    yield return null;
                }
                // With no folder or no decodable PNG, ready stays false and only the tint can ever
                // show.
                ready = frames.Count > 0;
            }
        }

        public static void Send(CharacterBody owner, byte operation)
        {
            // Runs only on the server and ignores decoy bodies. Operations 0, 2 and 3 apply
            // SkipHealing; operation 1 does not.
            if (!NetworkServer.active || !owner || owner.GetComponent<TimeEraseDecoy>()) return;
            if (operation == 0 || operation == 2 || operation == 3) SkipHealing.Apply(owner);
            // A host is both server and client, so it plays the effect here. OnReceived skips the
            // server, so the host does not play it twice.
            if (NetworkClient.active) Receive(owner.gameObject, operation);
            new TimeOverlayMessage(owner.gameObject, operation).Send(NetworkDestination.Clients);
        }

        /// <summary>
        /// Does nothing unless some local user's body is on the owner's team. Operation 0 adds the
        /// owner to the tint set and 1 removes it. Every operation, removal included, restarts
        /// playback at frame zero.
        /// </summary>
        internal static void Receive(GameObject owner, byte operation)
        {
            if (!instance || !owner) return;
            var body = owner.GetComponent<CharacterBody>();
            if (!body || !body.teamComponent) return;

            var localAlly = false;
            var localOwner = false;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
            {
                var local = user.cachedBody;
                if (!local || !local.teamComponent || local.teamComponent.teamIndex != body.teamComponent.teamIndex) continue;
                localAlly = true;
                if (local == body) localOwner = true;
            }
            if (!localAlly) return;

            if (operation == 0) instance.tinted.Add(owner);
            else if (operation == 1) instance.tinted.Remove(owner);
            // Operation 3 plays faster than the others, and allies play faster than the owner's
            // own player. For example, an ally receiving operation 3 runs at 23.976 * 2.4 ≈ 57.5
            // frames per second, so 24 frames last about 0.42 s.
            instance.speed = operation == 3 ? localOwner ? 1.6f : 2.4f : localOwner ? 1f : 1.5f;
            instance.began = Time.unscaledTime;
        }

        /// <summary>
        /// Every 0.1 s of unscaled time, the set is cleared and rebuilt from every living,
        /// non-decoy body whose controller reports Erasing and that has a local ally. An add or
        /// remove made by Receive therefore lasts only until the next rebuild.
        /// </summary>
        private void Update()
        {
            if (!Run.instance)
            {
                tinted.Clear();
                return;
            }
            if (Time.unscaledTime < nextReconcile) return;
            nextReconcile = Time.unscaledTime + 0.1f;
            tinted.Clear();
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.teamComponent || !body.healthComponent || !body.healthComponent.alive
                    || body.GetComponent<TimeEraseDecoy>()) continue;
                var controller = body.GetComponent<TemporalController>();
                if (!controller || !controller.Erasing) continue;
                foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                {
                    var local = user.cachedBody;
                    if (!local || !local.teamComponent || local.teamComponent.teamIndex != body.teamComponent.teamIndex) continue;
                    tinted.Add(body.gameObject);
                    break;
                }
            }
        }

        /// <summary>
        /// Between rebuilds, owners that were destroyed or stopped erasing are pruned on each GUI
        /// call. A depth of -1000 draws this above GUI that uses a greater depth.
        /// </summary>
        private void OnGUI()
        {
            if (!Run.instance)
            {
                tinted.Clear();
                began = -100f;
                return;
            }
            tinted.RemoveWhere(owner => !owner || !owner.GetComponent<TemporalController>() || !owner.GetComponent<TemporalController>().Erasing);
            var oldColor = GUI.color;
            var oldDepth = GUI.depth;
            GUI.depth = -1000;
            // For example, 0.5 s after Receive at speed 1.5, floor(0.5 * 23.976 * 1.5) =
            // floor(17.98) gives frame 17.
            var frame = Mathf.FloorToInt((Time.unscaledTime - began) * fps * speed);
            // An active CosmicErasure on any local user's body hides the tint but not the frames.
            var suppressed = false;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
            {
                var erasure = user.cachedBody ? user.cachedBody.GetComponent<CosmicErasure>() : null;
                if (erasure && erasure.Active) suppressed = true;
            }
            // With full effects, the tint waits until the sequence has passed its last frame. With
            // no frames loaded, that condition holds at once.
            if (tinted.Count > 0 && !suppressed && (Plugin.LowVfx.Value || frame >= frames.Count))
            {
                GUI.color = new Color(0.55f, 0.005f, 0.015f, 0.22f);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            }
            // The frame is drawn alpha-blended over whatever tint was drawn just before it.
            if (ready && frame >= 0 && frame < frames.Count)
            {
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), frames[frame], ScaleMode.StretchToFill, true);
            }
            // Restoring the colour and depth keeps this GUI state from leaking into other OnGUI
            // code.
            GUI.color = oldColor;
            GUI.depth = oldDepth;
        }

        /// <summary>
        /// Frees the loaded textures. The static field is cleared only while it still points here,
        /// so a newer instance set in its own Awake is kept.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var frame in frames)
                if (frame) Destroy(frame);
            if (instance == this) instance = null;
        }
    }

    /// <summary>
    /// Serialize and Deserialize must handle the owner and the operation in the same order.
    /// </summary>
    public sealed class TimeOverlayMessage : INetMessage, ISerializableObject
    {
        private GameObject owner;
        private byte operation;

        public TimeOverlayMessage() { }

        public TimeOverlayMessage(GameObject owner, byte operation)
        {
            this.owner = owner;
            this.operation = operation;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(owner);
            writer.Write(operation);
        }

        public void Deserialize(NetworkReader reader)
        {
            owner = reader.ReadGameObject();
            operation = reader.ReadByte();
        }

        public void OnReceived()
        {
            // The server is skipped because Send already played the effect there. Operations above
            // 3 are ignored.
            if (!NetworkServer.active && operation <= 3) TimeOverlay.Receive(owner, operation);
        }
    }
}
