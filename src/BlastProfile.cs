/*
 * Holds one blast's smoke colour, soot, density, lifetime and flame settings; BlastMix.Profile
 * fills the smoke fields by weighted sums, and Default supplies a grey, sooty look.
 */
using UnityEngine;

namespace ProceduralPyrotechnics
{
    /// <summary>Smoke colour, flame and burn parameters of one blast.</summary>
    public sealed class BlastProfile
    {
        public float SmokeR, SmokeG, SmokeB, Soot, SmokeDensity, SmokeLife;
        public float FlameClear;
        public float Fire = 1f;
        public float BurnScale = 1f;
        public float Violence = 0.8f;
        public float Debris = 0.4f;
        public float SolidChunks;

        public static BlastProfile Default()
        {
            return new BlastProfile
            {
                SmokeR = 0.82f, SmokeG = 0.78f, SmokeB = 0.74f, Soot = 0.65f,
                SmokeDensity = 1.15f, SmokeLife = 1.0f
            };
        }
    }
}
