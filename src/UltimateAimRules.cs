/*
 * Scores an aim target by angle and distance. A lower score wins, and infinity rejects the target.
 */
using System;
using UnityEngine;

namespace Diavolo
{
    public static class UltimateAimRules
    {
        public const float Range = 40f;

        public static double Score(float angleDegrees, float distance, float radius)
        {
            if (distance <= 0f || distance - radius > Range || angleDegrees >= 90f) return double.PositiveInfinity;
            // A target 20° off, with radius 1 at distance 10, subtends 5.74°. That leaves 14.26°,
            // which scores 1436.
            var apparent = Math.Asin(Math.Min(1f, Math.Max(0f, radius) / distance)) * 180.0 / Math.PI;
            var remaining = Math.Max(0.0, angleDegrees - apparent);
            return remaining > 30.0 ? double.PositiveInfinity : remaining * 100.0 + distance;
        }
    }
}
