/*
 * Recolours one RGBA pixel in place, fading green-dominant pixels out and removing their green
 * cast.
 */
using System;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo
{
    /// <summary>
    /// Recolours the green-dominant pixels of an overlay mask.
    /// </summary>
    internal static class OverlayChroma
    {
        /// <summary>
        /// Fades out green-dominant pixels with a smooth ramp and clamps their green channel
        /// to the larger of red and blue. Fully transparent pixels are cleared to black.
        /// </summary>
        internal static void Clean(ref byte r, ref byte g, ref byte b, ref byte a)
        {
            if (a == 0) { r = g = b = 0; return; }     // PNG alpha: colour is undefined
            int maxOther = Math.Max(r, b);
            // Pixels where green does not lead are left as they are, and a lead of up to 5 keeps
            // alpha but still loses its extra green.
            int dominance = g - maxOther;
            if (dominance <= 0)
                return;
            // Map a green lead of 5..70 to a fade of 0..1.
            float t = Math.Max(0f, Math.Min(1f, (dominance - 5f) / 65f));
            t = t * t * (3f - 2f * t);                 // Hermite: continuity without a shelf
            a = (byte)Math.Round(a * (1f - t));
            g = (byte)maxOther;
            // A pixel faded to zero alpha is cleared the same way as one that was already
            // transparent.
            if (a == 0) r = g = b = 0;
        }
    }
}
