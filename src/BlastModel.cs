using System;

namespace ProceduralPyrotechnics
{
    /// <summary>
    /// A volume explosion as a set of expanding lobes. Each lobe has a direction, a final radial
    /// excursion, a radius and a burn time; its shell follows
    ///
    ///     shell(t)  = 1 - exp(-t / tau)
    ///
    /// plus free coasting in vacuum and a buoyant rise in air. Violent blasts get a shorter tau
    /// and ignite their lobes sooner.
    /// </summary>
    public sealed class BlastModel
    {
        /// <summary>Maximum lobes. The renderer keeps the same pool and simply hides the unused ones.</summary>
        public const int MaxLobes = 16;

        /// <summary>Number of active lobes.</summary>
        public readonly int  Count;
        /// <summary>0 vacuum ... 1 dense sea-level.</summary>
        public readonly float Atmosphere;
        /// <summary>Depth of the ground below the blast centre; infinite when there is no ground.</summary>
        public readonly float GroundDepth;
        public readonly float NoiseOffsetX, NoiseOffsetY, NoiseOffsetZ;

        public readonly BlastProfile Profile;

        // Per lobe, in local units.
        private readonly float[] _dirX, _dirY, _dirZ;   // unit direction
        private readonly float[] _dist;                 // final shell distance along that direction
        private readonly float[] _rad;                  // final shell radius
        private readonly float[] _burn;                 // burn time of its matter
        private readonly float[] _rise;                 // buoyant rise factor
        private readonly float[] _delay;                // lobes ignite a little after the blast
        private readonly float[] _tau;                  // shell kinematics time constant
        private readonly float[] _fire;                 // flame level

        /// <summary>Base time constant of the shell expansion.</summary>
        private const float BurstTau = 0.06f;

        /// <param name="smokeTime">Configured "Smoke linger" slider (<see cref="Settings.CloudSmokeTime"/>).</param>
        /// <param name="lobes">number of lobes (quality setting)</param>
        /// <param name="profile">per-blast colour/soot/life and burn speed</param>
        public BlastModel(int seed, int lobes, float atmosphere, float groundDepth, float smokeTime, BlastProfile profile = null)
        {
            // Same seed and inputs give the same cloud. Every NextDouble call below takes part in
            // this, so adding or reordering draws changes the cloud for every seed.
            var rng = new System.Random(seed);

            // The profile must be set before the lobe parameters are derived from it.
            Profile = profile ?? BlastProfile.Default();

            // Clamped to 2 ... 16 lobes.
            Count = Math.Max(2, Math.Min(MaxLobes, lobes));
            Atmosphere = Clamp01(atmosphere);
            // A depth of zero or less is treated as no ground.
            GroundDepth = groundDepth > 0f ? groundDepth : float.PositiveInfinity;
            // Per-seed phase shift so simultaneous bursts do not share the vertex-noise pattern.
            NoiseOffsetX = (float)rng.NextDouble() * 17f;
            NoiseOffsetY = (float)rng.NextDouble() * 17f;
            NoiseOffsetZ = (float)rng.NextDouble() * 17f;

            _dirX = new float[Count]; _dirY = new float[Count]; _dirZ = new float[Count];
            _dist = new float[Count]; _rad = new float[Count]; _burn = new float[Count];
            _rise = new float[Count]; _delay = new float[Count]; _tau = new float[Count]; _fire = new float[Count];

            float violence = Clamp01(Profile.Violence);
            float fire = Clamp01(Profile.Fire);
            // Burn times shrink to 45 % in vacuum; BurnScale counts as at least 0.1.
            float burnScale = Lerp(0.45f, 1.0f, Atmosphere) * Math.Max(0.1f, Profile.BurnScale);
            // A violent charge expands faster and its lobes ignite sooner.
            float tauBase = Lerp(3.2f, 0.9f, violence);
            float betaBase = Lerp(0.16f, 0.05f, violence);

            // ---- central lobe, and the ejection axis the other lobes lean along ----------------
            _rad[0]   = 0.72f;
            _burn[0]  = 1.6f * burnScale;
            _rise[0]  = 1.1f;
            _tau[0]   = BurstTau * tauBase;
            _fire[0]  = Math.Max(0.3f, (float)Math.Sqrt(fire));
            double a0 = rng.NextDouble() * Math.PI * 2;
            // The axis is not normalised: its vertical part is squashed to 60 %, so it leans
            // towards horizontal.
            float  cz = (float)(rng.NextDouble() * 1.6 - 0.8);
            float  sr = (float)Math.Sqrt(1 - cz * cz);
            float  ex = (float)Math.Cos(a0) * sr, ey = cz * 0.6f, ez = (float)Math.Sin(a0) * sr;
            float  eject = Lerp(0.15f, 0.55f, (float)rng.NextDouble()) * Lerp(0.7f, 1.2f, violence);

            // ---- ground strike: with the ground close below, the last two lobes are squashed flat ----
            int  flat = !float.IsInfinity(GroundDepth) && GroundDepth < 1.5f && Atmosphere > 0.3f && Count >= 8 ? 2 : 0;

            int rest = Count - 1;   // distribute the remaining lobes evenly (Fibonacci sphere)
            double phi = rng.NextDouble() * Math.PI * 2;
            for (int i = 1; i < Count; i++)
            {
                // Jitter of up to 0.3 around i - 0.5 spreads z from near 1 to near -1 without a
                // regular pattern.
                double k = (i - 0.5) + (rng.NextDouble() - 0.5) * 0.6;
                double z = 1.0 - 2.0 * k / rest;
                z = Math.Max(-1, Math.Min(1, z));
                double r = Math.Sqrt(Math.Max(0, 1 - z * z));
                // Successive lobes turn by a fixed angle, plus up to 0.35 rad of jitter.
                double th = phi + 2.399963229728653 * i + (rng.NextDouble() - 0.5) * 0.7;
                float x = (float)(Math.Cos(th) * r), y = (float)z, w = (float)(Math.Sin(th) * r);
                y = y * 0.85f + 0.12f;                      // slight upward bias: the blast front climbs
                float len = (float)Math.Sqrt(x * x + y * y + w * w);
                // Normalised again after the upward bias.
                _dirX[i] = x / len; _dirY[i] = y / len; _dirZ[i] = w / len;

                // Lobes along the ejection axis go farther before they stop.
                float along = _dirX[i] * ex + _dirY[i] * ey + _dirZ[i] * ez;
                // Example: eject 0.4 straight along the axis stretches the distance by 1.4; lobes
                // pointing away are shortened.
                _dist[i] = Lerp(0.5f, 0.85f, (float)rng.NextDouble()) * (1f + eject * along);

                // Radius: mostly small lobes, a few bigger ones.
                float u = (float)rng.NextDouble();
                // Squaring u favours small lobes: half of them stay below a radius of about 0.31.
                _rad[i]   = Lerp(0.24f, 0.52f, u * u);
                float bu  = (float)rng.NextDouble();
                _burn[i]  = Lerp(0.55f, 1.45f, bu) * burnScale;
                // The same draw bu ties rise to burn time, so long-burning lobes rise more.
                _rise[i]  = Lerp(0.75f, 1.2f, (float)rng.NextDouble()) * (0.8f + 0.4f * bu);
                // Lobes ignite a moment later; those along the ejection axis sooner.
                _delay[i] = betaBase * (float)rng.NextDouble() * (1 - 0.4f * Clamp01(along));
                _tau[i]   = BurstTau * tauBase * Lerp(0.75f, 1.35f, (float)rng.NextDouble());
                _fire[i]  = Math.Max(0.1f, Clamp01(fire * 1.35f - 0.35f * (float)rng.NextDouble()));

                // Ground lobes are always the last ones. They override direction, distance and
                // radius but keep the delay drawn above.
                if (i >= Count - flat)                        // mushroom cap against the ground
                {
                    _dirX[i] *= 0.25f; _dirZ[i] *= 0.25f; _dirY[i] = -0.6f;
                    _dist[i] = 0.6f; _rad[i] = Lerp(0.3f, 0.4f, u);
                    _rise[i] = i == Count - 1 ? 0.3f : 0.55f;
                    _burn[i] = Math.Min(_burn[i], 0.7f * burnScale);
                    _fire[i] = Math.Min(_fire[i], 0.6f);
                }
            }

            float lastBurnEnd = 0f;
            for (int i = 0; i < Count; i++) lastBurnEnd = Math.Max(lastBurnEnd, _burn[i] + _delay[i]);
            // Smoke lifetime is never below 1.5 s.
            float lifetime = Math.Max(1.5f, smokeTime * Math.Max(0.2f, Profile.SmokeLife));
            // End of the effect: the smoke lifetime in air, and well after the last lobe stops burning.
            EndTime = Math.Max(Lerp(1.2f, lifetime, Atmosphere), lastBurnEnd * 1.6f + 0.3f);
        }

        /// <summary>Time after which the whole expanded cloud is invisible.</summary>
        public readonly float EndTime;

        /// <summary>
        /// Writes lobe offsets (local units) and the bounding box for time <paramref name="t"/>.
        /// <paramref name="pos"/> and <paramref name="state"/> carry four values per lobe;
        /// pos is x, y, z, radius and state is fire, density factor, radius ratio, 0.
        /// </summary>
        /// <returns>false once the effect is over</returns>
        public bool Evaluate(float t, float[] pos, float[] state, float[] rest, float[] boundsMin, float[] boundsMax)
        {
            // pos, state and rest need 4 x Count entries; boundsMin and boundsMax need 3 each.
            float vac = 1 - Atmosphere;
            t = Math.Max(0f, t);

            // Global expansion: fast in thin air, slow in dense air.
            float scale = 1f + Atmosphere * 0.32f * t + vac * 2.2f * t;
            // Buoyant rise of hot gas, starting gently.
            float rise = Atmosphere * 0.95f * t * t / (t + 0.75f);

            // In air the lobes spread sideways and flatten over time.
            float turn  = Smooth01(0.4f, 2.6f, t);
            float lateral = 1f + 0.4f * turn * Atmosphere;
            float vertical = 1f - 0.4f * turn * Atmosphere;

            // Density factor: thins quickly with expansion in vacuum, slowly in air.
            float density = 1f / (1f + 0.22f * t);
            // At t = 1 density is about 0.011 in vacuum and 0.82 at sea level.
            density = Lerp((float)Math.Exp(-t * 2.2f) / (scale * scale), density, Atmosphere);
            float minY = float.PositiveInfinity, minX = minY, minZ = minY;
            float maxY = float.NegativeInfinity, maxX = maxY, maxZ = maxY;

            for (int i = 0; i < Count; i++)
            {
                float lt = Math.Max(0f, t - _delay[i]);
                float shell = 1f - (float)Math.Exp(-lt / _tau[i]);
                float entrain = vac * 1.8f * lt;                 // in vacuum the shell keeps coasting outward
                float d = _dist[i] * (shell + entrain);
                float x = _dirX[i] * d * lateral;
                float z = _dirZ[i] * d * lateral;
                float y = _dirY[i] * d * vertical + rise * _rise[i];

                // A lobe starts at 20 % of its radius and reaches full size as its shell
                // completes.
                float rad = _rad[i] * (0.2f + 0.8f * shell) * scale;

                // A lobe cannot pass through the ground: it is held at the surface and spreads sideways instead.
                if (!float.IsInfinity(GroundDepth))
                {
                    // The lobe centre is held 0.55 of its radius above the ground.
                    float cap = -GroundDepth + rad * 0.55f;
                    if (y < cap)
                    {
                        float excess = cap - y;
                        y = cap;
                        float r = (float)Math.Sqrt(x * x + z * z);
                        // Lobes near the vertical axis spread most; the 0.15 floor bounds the
                        // stretch, and a lobe exactly on the axis does not move sideways.
                        float stretch = 1f + excess * 1.4f / Math.Max(0.15f, r + 0.15f);
                        x *= stretch;
                        z *= stretch;
                    }
                }

                // _burn is always positive here (burnScale is at least 0.045). At lt equal to the
                // burn time the flame is down to about 10 %.
                float bn = (lt / _burn[i]);
                float fire = _fire[i] * (float)Math.Exp(-2.3f * bn * bn);

                int k = i * 4;
                pos[k] = x;     pos[k + 1] = y;     pos[k + 2] = z; pos[k + 3] = rad;
                // The radius ratio's denominator is floored at 1e-4 to avoid dividing by zero.
                state[k] = fire; state[k + 1] = density; state[k + 2] = _rad[i] / Math.Max(1e-4f, rad); state[k + 3] = 0;
                // Rest offsets are the final undisplaced positions and do not depend on t.
                rest[k]     = _dirX[i] * _dist[i]; rest[k + 1] = _dirY[i] * _dist[i]; rest[k + 2] = _dirZ[i] * _dist[i]; rest[k + 3] = 0;

                // The bounding box must contain the whole surface: the renderer clips against it.
                float margin = rad * 1.45f + 0.05f;
                if (x - margin < minX) minX = x - margin;  if (x + margin > maxX) maxX = x + margin;
                if (y - margin < minY) minY = y - margin;  if (y + margin > maxY) maxY = y + margin;
                if (z - margin < minZ) minZ = z - margin;  if (z + margin > maxZ) maxZ = z + margin;
            }

            // Nothing goes below the ground the blast stands on.
            if (!float.IsInfinity(GroundDepth)) minY = Math.Max(minY, -GroundDepth - 1f);

            boundsMin[0] = minX; boundsMin[1] = minY; boundsMin[2] = minZ;
            boundsMax[0] = maxX; boundsMax[1] = maxY; boundsMax[2] = maxZ;
            // The arrays are still written on the last call that returns false.
            return t < EndTime;
        }

        /// <summary>Last 55 % of the effect is a smooth fade-out.</summary>
        public float Fade(float t) { return 1 - Smooth01(EndTime * 0.45f, EndTime, t); }

        /// <summary>Buoyant rise term at time <paramref name="t"/>.</summary>
        public float NoiseRise(float t) { return Atmosphere * 0.95f * t * t / (t + 0.75f); }

        /// <summary>Mean burn term, for the particle jets that ride on the cloud.</summary>
        public float MeanHeat(float t)
        {
            float s = 0f;
            for (int i = 0; i < Count; i++)
            {
                float bn = Math.Max(0f, t - _delay[i]) / _burn[i];
                s += _fire[i] * (float)Math.Exp(-2.3f * bn * bn);
            }
            // Averaged over all lobes, including the central one.
            return s / Count;
        }

        /// <summary>Time after which every lobe's flame has died down (sizes the jet lifetime).</summary>
        public float FireEndTime()
        {
            float e = 0f;
            // At 1.4 burn times a flame is down to about 1 % of its peak.
            for (int i = 0; i < Count; i++) e = Math.Max(e, _delay[i] + _burn[i] * 1.4f);
            return e;
        }

        private static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
        private static float Lerp(float a, float b, float t) { return a + (b - a) * t; }
        private static float Smooth01(float e0, float e1, float x)
        {
            // Requires e1 > e0.
            float t = Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }
    }
}
