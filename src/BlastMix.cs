using System;

namespace ProceduralPyrotechnics
{
    /// <summary>
    /// What an exploding craft was made of, and the blast strength (TNT equivalent), fire and
    /// smoke look that follow from it.
    /// </summary>
    public sealed class BlastMix
    {
        public float Fuel;        // liquid fuel
        public float Oxidizer;    // oxidizer
        public float Mono;        // monopropellant (self-oxidising)
        public float Solid;       // solid propellant
        public float Gas;         // pressurised gas
        public float Dust;        // dust thrown into the cloud
        public float SootyFuel;   // hydrocarbon fuels that leave soot
        public float Hydrogen;    // liquid hydrogen
        public float Hypergolic;  // hypergolic propellants
        public float DryMass;     // part mass
        public float DryVolume;   // volume enclosed by the parts
        public float Charge;      // explosive charges
        public int   Parts;

        /// <summary>Oxidizer mass burned per unit of fuel.</summary>
        public const float OxPerFuel = 1.22f;
        public const float SeaLevelKPa = 101.325f;

        public BlastMix Clone()
        {
            // Every field is a value type, so the memberwise copy shares nothing with the
            // original.
            return (BlastMix)MemberwiseClone();
        }

        public void Add(BlastMix o)
        {
            if (o == null) return;
            Fuel += o.Fuel; Oxidizer += o.Oxidizer; Mono += o.Mono; Solid += o.Solid; Gas += o.Gas;
            Dust += o.Dust; SootyFuel += o.SootyFuel; Hydrogen += o.Hydrogen; Hypergolic += o.Hypergolic;
            DryMass += o.DryMass; DryVolume += o.DryVolume; Charge += o.Charge; Parts += o.Parts;
        }

        /// <summary>
        /// Reverse radius -> mix, by the cube-root size law
        /// (radius = <paramref name="fuelRadiusPerCbrtTonne"/> * t^(1/3)). The mix is fuel with
        /// its matching oxidizer, sooty, plus some part mass.
        /// </summary>
        public static BlastMix FromRadius(float radius, float fuelRadiusPerCbrtTonne)
        {
            // Example: radius 10 with 5 per cube-root tonne gives 8 t, so Fuel is about 3604 and
            // Oxidizer about 4396. The divisor is floored at 0.1.
            float tonnes = (float)Math.Pow(radius / Math.Max(0.1f, fuelRadiusPerCbrtTonne), 3.0);
            float fuel = tonnes * 1000f / (1f + OxPerFuel);
            var m = new BlastMix
            {
                Fuel = fuel,
                DryMass = tonnes * 0.12f,
                DryVolume = (float)Math.Pow(radius * 0.12f, 3.0),
                Parts = 1
            };
            m.Oxidizer = m.Fuel * OxPerFuel;
            m.SootyFuel = m.Fuel;
            return m;
        }

        public float BurningMass(bool oxygenAir, float air)
        {
            // Fuel paired with its oxidizer burns; surplus fuel burns only with oxygen from the air.
            float oxidised = Math.Min(Fuel, Oxidizer / OxPerFuel);
            float burn = oxidised * (1f + OxPerFuel);
            // The air share saturates once air reaches 2/3.
            if (oxygenAir) burn += (Fuel - oxidised) * Clamp01(air * 1.5f);
            return burn + Mono * 0.7f + Solid * 0.3f;
        }

        public float VapourMass(bool oxygenAir, float air)
        {
            float oxidised = Math.Min(Fuel, Oxidizer / OxPerFuel);
            // Oxidizer left over after pairing; zero when the mix is fuel-rich.
            float surplus = Oxidizer - oxidised * OxPerFuel;
            float vapour = oxygenAir ? (Fuel - oxidised) * (1f - Clamp01(air * 1.5f)) : Fuel - oxidised;
            return surplus + vapour * 0.5f + Gas;
        }

        public float TntEquivalent(bool oxygenAir, float air, float yieldScale)
        {
            // Example: 1000 kg of paired fuel and oxidizer gives 40 kg TNT at yieldScale 1; a
            // negative yieldScale gives 0.
            float burned = Math.Min(Fuel, Oxidizer / OxPerFuel) * (1f + OxPerFuel);
            float airBurned = oxygenAir ? (Fuel - Math.Min(Fuel, Oxidizer / OxPerFuel)) * Clamp01(air * 1.5f) : 0f;
            return (burned * 0.04f + airBurned * 0.01f + Mono * 0.05f + Solid * 0.02f + Gas * 0.01f
                    + DryMass * 0.15f)
                   * Math.Max(0f, yieldScale);
        }

        public float Radius(bool oxygenAir, float air, float fuelRadius, float dryMultiplier)
        {
            // Each source adds a volume and the radius is its cube root: 1000 kg burning alone
            // gives exactly fuelRadius, 8000 kg twice that.
            double fireR = Cube(fuelRadius) * BurningMass(oxygenAir, air) / 1000.0;
            double vapR = Cube(fuelRadius * 0.55f) * VapourMass(oxygenAir, air) / 1000.0;
            double dustR = Cube(fuelRadius * 0.7f) * Dust / 1000.0;
            double dryR = DryVolume * Cube(dryMultiplier);
            return (float)Math.Pow(fireR + vapR + dustR + dryR, 1.0 / 3.0);
        }

        public float FireSeconds(bool oxygenAir, float air, float durationScale)
        {
            float burn = BurningMass(oxygenAir, air);
            // Grows with the cube root of the burning mass.
            return durationScale * 0.45f * (float)Math.Pow(Math.Max(0f, burn), 1.0 / 3.0);
        }

        public static float DynamicSeconds(float radius, float timeScaleSetting)
        {
            // A 5 m blast gives size 1, so 0.9 s times the setting; size is held to 0.45 ... 2.2.
            float size = (float)Math.Pow(Math.Max(0.01f, radius) / 5f, 0.35);
            return Math.Max(0.05f, timeScaleSetting) * 0.9f * Math.Max(0.45f, Math.Min(2.2f, size));
        }

        public BlastProfile Profile(bool oxygenAir, float air, float fuelRadius, float dryMultiplier, float fireDuration, float dynamicSeconds)
        {
            float fire = BurningMass(oxygenAir, air);
            float vapour = VapourMass(oxygenAir, air);
            double firePart = Cube(fuelRadius) * fire / 1000.0;
            double fuelPart = Cube(fuelRadius * 0.55f) * vapour / 1000.0;
            double dustPart = Cube(fuelRadius * 0.7f) * Dust / 1000.0;
            double dryPart = DryVolume * Cube(dryMultiplier);
            // The floor keeps an empty mix from dividing by zero.
            double total = Math.Max(1e-9, firePart + fuelPart + dustPart + dryPart);

            var p = new BlastProfile();
            // The 0.6 power lifts small fire shares: 0.25 becomes about 0.44.
            p.Fire = (float)Math.Pow(firePart / total, 0.6);

            // Weight each colour source by how much of its mass became visible cloud.
            float sooty = SootyFuel > 0f ? Math.Min(SootyFuel, Fuel) / Math.Max(1f, Fuel + Oxidizer) * fire : 0f;
            float hydrogen = Hydrogen > 0f  ? Hydrogen  / Math.Max(1f, Fuel + Oxidizer) * fire : 0f;
            float hyper    = Hypergolic > 0f ? Hypergolic / Math.Max(1f, Fuel + Oxidizer + Mono) * (fire + Mono) : 0f;
            float mono   = Mono * (1f - Clamp01(hyper / Math.Max(1f, Mono)));
            // What is left of the burning mass after the other sources.
            float fuelLeft = Math.Max(0f, fire - sooty - hydrogen - hyper - Solid * 0.3f - Mono * 0.7f);
            float dry  = (float)(dryPart / Math.Max(1e-6, Cube(fuelRadius)) * 1000.0) * 0.5f;
            // The small constant keeps an empty mix at zero weights rather than NaN; the weights
            // then sum to at most 1.
            float weightSum = sooty + hydrogen + hyper + Solid + mono + fuelLeft + vapour + Dust + dry + 1e-6f;

            AddLook(p, sooty / weightSum,     0.82f, 0.78f, 0.74f, 0.65f, 1.15f, 1f); // sooty hydrocarbon smoke
            AddLook(p, fuelLeft / weightSum,   1.05f, 1.02f, 0.98f, 0.30f, 0.9f,  0.85f); // other burning fuel
            AddLook(p, hydrogen / weightSum,  1.75f, 1.75f, 1.78f, 0f,    0.55f, 0.35f); // H2 + air: cool and bright
            AddLook(p, hyper / weightSum,      1.35f, 0.85f, 0.52f, 0.25f, 1f,   0.80f); // NOx cloud
            AddLook(p, mono / weightSum,       1.40f, 1.30f, 1.12f, 0.10f, 0.7f, 0.55f); // monopropellant exhaust
            AddLook(p, Solid / weightSum,      1.75f, 1.72f, 1.66f, 0.15f, 1.35f, 1.25f); // solid motor: pale fume
            AddLook(p, vapour / weightSum,     1.85f, 1.88f, 1.92f, 0f,    0.55f, 0.3f);  // vapour
            AddLook(p, Dust / weightSum,        1.3f, 1.08f, 0.8f,  0f,    0.9f,  0.8f);  // dust
            AddLook(p, dry / weightSum,        1.0f, 0.98f, 0.96f, 0.35f, 0.6f,  0.4f);

            // Hydrogen-rich fires burn with a clearer flame.
            p.FlameClear = Clamp01(Hydrogen / Math.Max(1f, Fuel)) * Clamp01(fire / Math.Max(1f, fire + Mono + Solid));

            // Violence: share of mass that reacts at once versus mass that burns late.
            float premixed = Math.Min(Fuel, Oxidizer / OxPerFuel) * (1f + OxPerFuel);
            float prompt = premixed + Mono + Gas + vapour + DryMass * 300f;
            float delayed = fire - premixed + Solid;
            // Violence stays within 0.35 ... 1, even for a mix with nothing prompt.
            p.Violence = Clamp01(0.35f + 0.65f * prompt / Math.Max(0.001f, prompt + delayed));

            p.Debris = Clamp01(0.35f + (float)(dryPart / total) * 0.8f + Solid / Math.Max(1f, fire + Solid) * 1.2f);

            p.SolidChunks = Clamp01(Solid / Math.Max(1f, fire + vapour + Solid) * 1.6f);

            float burn = FireSeconds(oxygenAir, air, fireDuration);
            // BurnScale is held to 0.15 ... 6.
            p.BurnScale = Math.Max(0.15f, Math.Min(6f, burn / (1.3f * Math.Max(0.05f, dynamicSeconds))));
            return p;
        }

        /// <summary>Peak overpressure at a distance, scaled by the TNT equivalent and the ambient pressure.</summary>
        public static float Overpressure(float distance, float tntKg, float ambientKPa)
        {
            if (tntKg <= 0f) return 0f;
            // A 0.5 kPa floor keeps vacuum blasts finite and weak instead of zero.
            float ambient = Math.Max(0.5f, ambientKPa);
            float scaled = Math.Max(0.05f, distance) / (float)Math.Pow(tntKg, 1.0 / 3.0)
                           * (float)Math.Pow(ambient / SeaLevelKPa, 1.0 / 3.0);
            double num = 1.0 + scaled / 4.5 * (scaled / 4.5);
            double den = (1.0 + scaled / 0.048 * (scaled / 0.048))
                         * (1.0 + scaled / 0.32 * (scaled / 0.32))
                         * (1.0 + scaled / 1.35 * (scaled / 1.35));
            // The result is a ratio times ambient pressure, in kPa: 1 kg TNT at 1 m at sea level
            // gives about 1009 kPa.
            return (float)(808.0 * num / Math.Sqrt(den)) * ambient;
        }

        /// <summary>Blast impulse at a distance; in thin air it only stays strong close in.</summary>
        public static float Impulse(float distance, float tntKg, float ambientKPa)
        {
            if (tntKg <= 0f) return 0f;
            float cbrt = (float)Math.Pow(tntKg, 1.0 / 3.0);
            float scaled = Math.Max(0.3f, distance / cbrt);
            // In vacuum the pressure term is about 0.029, so the close-in term dominates; with the
            // 0.3 floor it never exceeds 0.8.
            float airFactor = Math.Max((float)Math.Pow(Math.Max(0.5f, ambientKPa) / SeaLevelKPa, 2.0 / 3.0),
                                       Clamp01(1f - scaled / 1.5f));
            return 180f * cbrt / scaled * airFactor;
        }

        private static void AddLook(BlastProfile p, float w, float r, float g, float b, float soot, float dens, float life)
        {
            if (w <= 0f) return;
            p.SmokeR += r * w; p.SmokeG += g * w; p.SmokeB += b * w;
            p.Soot += soot * w; p.SmokeDensity += dens * w; p.SmokeLife += life * w;
        }

        private static double Cube(double x) { return x * x * x; }

        private static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }
    }
}
