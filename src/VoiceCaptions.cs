/*
 * Shows subtitles for voice cues near the bottom of the screen. Show queues a line with its sound
 * object, speaker and length. Update drops lines that have expired, and OnGUI draws the newest
 * three over dark boxes. Everything clears when subtitles are switched off or no run is active.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace Diavolo
{
    public sealed class VoiceCaptions : MonoBehaviour
    {
        private static VoiceCaptions instance;

        /// <summary>
        /// One queued caption. The death flag lets a dying cry stay up after its speaker is gone.
        /// </summary>
        private sealed class Line
        {
            public GameObject sound;
            public CharacterBody owner;
            public string text;
            public float started;
            public float length;
            public bool death;
        }

        private readonly List<Line> lines = new List<Line>();
        private GUIStyle style;

        private void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// A line whose text matches the last one replaces it rather than stacking. The list keeps
        /// at most eight lines, dropping the oldest.
        /// </summary>
        public static void Show(CharacterBody body, GameObject sound, string cue, float length)
        {
            if (!instance || !Plugin.Subtitles.Value || !sound) return;
            var text = VoiceCaptionText.Get(cue);
            if (text is null) return;
            if (instance.lines.Count > 0 && instance.lines[instance.lines.Count - 1].text == text)
                instance.lines.RemoveAt(instance.lines.Count - 1);
            instance.lines.Add(new Line { sound = sound, owner = body, text = text,
                started = Time.time, length = length, death = cue == "death_voice" });
            if (instance.lines.Count > 8) instance.lines.RemoveAt(0);
        }

        private void Update()
        {
            if (!Plugin.Subtitles.Value || !Run.instance)
            {
                lines.Clear();
                return;
            }
            // Iterating backward lets RemoveAt run without skipping the next line.
            for (var i = lines.Count - 1; i >= 0; i--)
            {
                var line = lines[i];
                var age = Time.time - line.started;
                // A length of 2 keeps a line up to 2.35 s, while a length of 0.5 still gets the
                // 1.1 s minimum. A destroyed sound removes the line only before length minus 0.1
                // s; after that the line stays until its normal expiry.
                if ((!line.death && (!line.owner || !line.owner.healthComponent || !line.owner.healthComponent.alive)) ||
                    age > Mathf.Max(1.1f, line.length + 0.35f) || (!line.sound && age < line.length - 0.1f)) lines.RemoveAt(i);
            }
        }

        private void OnGUI()
        {
            if (!Plugin.Subtitles.Value || !Run.instance || lines.Count == 0) return;
            // The style is built lazily here because GUI.skin can only be read inside OnGUI.
            if (style is null)
            {
                style = new GUIStyle(GUI.skin.label);
                style.alignment = TextAnchor.MiddleCenter;
                style.wordWrap = true;
                style.normal.textColor = Color.white;
            }
            // At 720 pixels, 720/1080 clamps to 0.7, giving a font size of 15. At 2160 pixels it
            // clamps to 1.5, giving 33.
            var scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 1.5f);
            style.fontSize = Mathf.RoundToInt(22f * scale);
            var count = Mathf.Min(lines.Count, 3);
            var width = Mathf.Min(760f * scale, Screen.width - 32f);
            var rowHeight = 42f * scale;
            // Depth -1100 is lower than the time overlay's -1000, so captions draw above it.
            var old = GUI.depth; GUI.depth = -1100;
            var color = GUI.color;
            for (var i = 0; i < count; i++)
            {
                // Rows start at 80% of the screen height. The index picks the newest three lines,
                // drawn oldest first from top to bottom.
                var rect = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.8f + i * rowHeight, width, rowHeight - 2f * scale);
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(rect, lines[lines.Count - count + i].text, style);
            }
            GUI.color = color; GUI.depth = old;
        }

        private void OnDestroy()
        {
            lines.Clear();
            if (instance == this) instance = null;
        }
    }
}
