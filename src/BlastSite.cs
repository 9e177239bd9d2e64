using UnityEngine;

namespace ProceduralPyrotechnics
{
    // ------------------------------------------------------------------
    // Where is the blast, and how big does it grow?
    //
    // Sensed ONCE at spawn and held for the whole visual. Everything the ball does over time is
    // measured against `Radius`, so the world is read once here and then shared.
    // ------------------------------------------------------------------
    public sealed class BlastSite
    {
        public Vector3 Position;
        public CelestialBody Body;
        public float Atmosphere;        // 0..1 from the local pressure (0 with no atmosphere)
        public bool Oxygen;
        public float Pressure;          // kPa
        // Read now, never again: everything downstream is measured against what we saw.
        public Vector3 Up = Vector3.up;                 // away from the body
        public Vector3 Gravity;                         // m/s² here
        public Vector3 GroundPoint;
        public float GroundDist = -1f;                  // -1 = nothing underfoot (open sky / void)
        public Vector3 GroundNormal = Vector3.up;
        public bool GroundIsWater;
        public float Daylight = 1f;

        public BlastMix Mix;
        public BlastProfile Profile;
        public float Radius;
        public float DynSeconds;
        public float FireSeconds;
        public float Tnt;
        public float BurningKg;        // O2 + propellant on board

        public static BlastSite Sense(Vector3 position, BlastMix mix, Settings s)
        {
            // A null mix falls back to a radius-5 mix.
            var site = new BlastSite { Position = position, Mix = mix ?? BlastMix.FromRadius(5f, s.FuelBlastRadius) };
            var body = FlightGlobals.currentMainBody;
            site.Body = body;
            // With no body, Up stays world up.
            if (body != null) site.Up = (position - body.position).normalized;

            // How much air is here, and is there any O2 to burn it. `ExplosionCloud.AtmosphereAt`
            // is the single formula shared with the cloud, so the two stages agree on it.
            site.Atmosphere = ExplosionCloud.AtmosphereAt(position, body);
            site.Pressure = 0f;
            if (body != null && body.atmosphere)
            {
                site.Pressure = (float)body.GetPressure(body.GetAltitude(position));
                // The 0.02 atmosphere threshold must match QuickRadius, or the two radii disagree.
                site.Oxygen = body.atmosphereContainsOxygen && site.Atmosphere > 0.02f;
            }

            BlastMix m = site.Mix;
            float atmo = site.Atmosphere;

            float r = s.UseFuelPhysics
                ? m.Radius(site.Oxygen, atmo, s.FuelBlastRadius, s.PartSizeMultiplier)
                : Mathf.Pow(Mathf.Max(1e-6f, m.DryVolume), 1f / 3f) * s.PartSizeMultiplier;

            // The 0.5 m floor is applied after scaling. QuickRadius applies the same clamp and
            // scale but not this floor, so the two can differ for tiny blasts.
            site.Radius = Mathf.Max(0.5f, Mathf.Clamp(r, s.MinRadius, s.MaxRadius) * s.ScaleMultiplier);
            site.DynSeconds = BlastMix.DynamicSeconds(site.Radius, s.CloudTimeScale);

            site.BurningKg = m.BurningMass(site.Oxygen, atmo);
            site.FireSeconds = m.FireSeconds(site.Oxygen, atmo, s.FireDuration);
            site.Profile = s.UseFuelPhysics
                ? m.Profile(site.Oxygen, atmo, s.FuelBlastRadius, s.PartSizeMultiplier, s.FireDuration, site.DynSeconds)
                : BlastProfile.Default();

            site.Tnt = m.TntEquivalent(site.Oxygen, atmo, 1f);

            // The ground straight below, cast from the top of the ball downwards.
            float reach = site.Radius * 3.5f + 10f;
            // The cast starts one radius up, so subtracting Radius gives the distance from the
            // blast centre. For example, Radius 4 and a hit at 10 m give GroundDist 6. Ground
            // above the centre clamps to 0.
            if (Physics.Raycast(position + site.Up * site.Radius, -site.Up, out var hit,
                                reach, 32768))
            {
                site.GroundDist   = Mathf.Max(0f, hit.distance - site.Radius);
                site.GroundPoint  = hit.point;
                site.GroundNormal = hit.normal;
            }

            // …and if the body has an ocean, the sea surface: the raycast above doesn't hit it, so
            // the altitude above sea level stands in. The nearer of ground and water decides.
            if (body != null && body.ocean)
            {
                double seaAlt = body.GetAltitude(position);
                // A point up to 2 m below sea level still counts as water, at distance 0.
                if (seaAlt >= -2.0
                    && (site.GroundDist < 0f || seaAlt < site.GroundDist)
                    && seaAlt < reach) // within the ground ray's reach
                {
                    site.GroundDist      = Mathf.Max(0f, (float)seaAlt);
                    site.GroundPoint     = position - site.Up * site.GroundDist; // straight down
                    site.GroundNormal    = site.Up;
                    site.GroundIsWater   = true;
                }
            }

            // Gravity only matters with ground underfoot or air around, and only with a body to pull.
            bool gravityMatters = site.GroundDist >= 0f || atmo > 0.01f;
            // In vacuum with nothing underfoot, gravity is left at zero.
            site.Gravity = gravityMatters && body != null
                ? (Vector3)FlightGlobals.getGeeForceAtPosition(position)
                : Vector3.zero;

            ExplosionCloud.Lighting(position, site.Up, body, atmo,
                out _, out float sunVis, out _, out Color ambient);
            // For example, sunVis 1 and ambient grayscale 0.3 give 0.85 + 0.24, which clamps to 1.
            site.Daylight = Mathf.Clamp01(sunVis * 0.85f + ambient.grayscale * 0.8f);
            return site;
        }

        // Ground depth below the ball in radii (0 = no ground found, never less than 0.05 otherwise).
        public float GroundDepthRadii
        {
            get
            {
                // The negated test also treats NaN as no ground.
                if (!(GroundDist >= 0f)) return 0f;
                // For example, 6 m below a radius-4 ball gives 1.5. Touching ground still gives
                // 0.05, so 0 stays reserved for no ground.
                return Mathf.Max(0.05f, GroundDist / Radius);
            }
        }

        /// <summary>
        /// A cheaper estimate of the same radius, with no raycasts, profile or 0.5 m floor.
        /// </summary>
        public static float QuickRadius(BlastMix mix, Vector3 position, Settings s)
        {
            var body = FlightGlobals.currentMainBody;
            float atmo = ExplosionCloud.AtmosphereAt(position, body);
            bool oxygen = body != null && body.atmosphere && body.atmosphereContainsOxygen && atmo > 0.02f;
            float r = s.UseFuelPhysics
                ? mix.Radius(oxygen, atmo, s.FuelBlastRadius, s.PartSizeMultiplier)
                : Mathf.Pow(Mathf.Max(1e-6f, mix.DryVolume), 1f / 3f) * s.PartSizeMultiplier;
            return Mathf.Clamp(r, s.MinRadius, s.MaxRadius) * s.ScaleMultiplier;
        }
    }
}
