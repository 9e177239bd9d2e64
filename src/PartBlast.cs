using System.Collections.Generic;
using UnityEngine;

namespace ProceduralPyrotechnics
{
    /// <summary>
    /// Reads a part's resource contents into a <see cref="BlastMix"/>: fuel, oxidiser, monopropellant,
    /// solids, gases, dust and charge, plus the part's dry mass and an estimated volume.
    /// </summary>
    public static class PartBlast
    {
        /// <summary>How the mass equivalent treats a resource type</summary>
        enum Kind { Fuel, Sooty, Hydrogen, Hypergolic, Oxidizer, OxidizerHypergolic, Mono, MonoHypergolic, Solid, Gas, Dust, Charge, Inert, Ignore }

        // Known resource names; the fallback in Classify catches anything else by name.
        static readonly Dictionary<string, Kind> Known = new Dictionary<string, Kind>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "LiquidFuel", Kind.Sooty }, { "Kerosene", Kind.Sooty }, { "RP-1", Kind.Sooty }, { "Syntin", Kind.Sooty },
            { "LqdMethane", Kind.Fuel }, { "Methane", Kind.Fuel }, { "LCH4", Kind.Fuel },
            { "Ethanol", Kind.Fuel }, { "Ethanol75", Kind.Fuel }, { "Ethanol90", Kind.Fuel }, { "Methanol", Kind.Fuel },
            { "Karbonite", Kind.Sooty },
            { "LqdHydrogen", Kind.Hydrogen }, { "Hydrogen", Kind.Hydrogen }, { "LH2", Kind.Hydrogen },
            { "Aerozine50", Kind.Hypergolic }, { "UDMH", Kind.Hypergolic }, { "MMH", Kind.Hypergolic }, { "UH25", Kind.Hypergolic }, { "Hydyne", Kind.Hypergolic }, { "Tonka250", Kind.Hypergolic }, { "Tonka500", Kind.Hypergolic },
            { "Oxidizer", Kind.Oxidizer }, { "LqdOxygen", Kind.Oxidizer }, { "LOX", Kind.Oxidizer }, { "Oxygen", Kind.Oxidizer }, { "NitrousOxide", Kind.Oxidizer }, { "LqdFluorine", Kind.Oxidizer },
            { "NTO", Kind.OxidizerHypergolic }, { "IRFNA-III", Kind.OxidizerHypergolic }, { "IRFNA-IV", Kind.OxidizerHypergolic }, { "AK20", Kind.OxidizerHypergolic }, { "AK27", Kind.OxidizerHypergolic },
            { "MON1", Kind.OxidizerHypergolic }, { "MON3", Kind.OxidizerHypergolic }, { "MON10", Kind.OxidizerHypergolic }, { "MON25", Kind.OxidizerHypergolic },
            { "MonoPropellant", Kind.Mono }, { "HTP", Kind.Mono },
            { "Hydrazine", Kind.MonoHypergolic },
            { "SolidFuel", Kind.Solid }, { "PSPC", Kind.Solid }, { "HTPB", Kind.Solid }, { "PBAN", Kind.Solid }, { "NGNC", Kind.Solid }, { "HNIW", Kind.Solid }, { "CTPB", Kind.Solid }, { "PUPE", Kind.Solid },
            { "XenonGas", Kind.Gas }, { "ArgonGas", Kind.Gas }, { "Helium", Kind.Gas }, { "Nitrogen", Kind.Gas }, { "CompressedAir", Kind.Gas }, { "KryptonGas", Kind.Gas },
            { "LqdArgon", Kind.Gas }, { "LqdHelium", Kind.Gas },
            { "Ore", Kind.Dust }, { "Regolith", Kind.Dust }, { "Substrate", Kind.Dust }, { "Minerals", Kind.Dust }, { "MetallicOre", Kind.Dust }, { "Dirt", Kind.Dust }, { "Gypsum", Kind.Dust },
            { "ElectricCharge", Kind.Charge },
            { "IntakeAir", Kind.Ignore }, { "IntakeAtm", Kind.Ignore },
            { "Ablator", Kind.Inert },
        };

        /// <summary>
        /// <paramref name="part"/> as a blast mix. With <paramref name="fill"/> &gt;= 0 each resource is read at that fraction
        /// of its capacity, otherwise at its present amount. A missing part gives a small unit mix with no fuel.
        /// </summary>
        public static BlastMix Read(Part part, float fill = -1f)
        {
            var mix = new BlastMix { Parts = 1 };
            if (part == null) { mix.DryMass = 0.1f; mix.DryVolume = 1f; return mix; }
            
            float size = PartSize.Estimate(part);
            // This is the cube of the size estimate, not a sphere volume; e.g. size 2 gives 8, and
            // the clamp in Estimate keeps it between 0.008 and 216.
            mix.DryVolume = size * size * size;
            // Floors dry mass at 0.005 so it never reaches zero.
            try { mix.DryMass = Mathf.Max(0.005f, part.mass); } catch { mix.DryMass = 0.1f; }
            
            try
            {
                var rl = part.Resources;
                if (rl == null) return mix;
                for (int i = 0; i < rl.Count; ++i)
                {
                    var r = rl[i];
                    if (r?.info == null) continue;
                    // fill < 0: the present amount; otherwise the given fraction of the capacity
                    double amt = fill >= 0f ? r.maxAmount * fill : r.amount;
                    // Empty or negative amounts are skipped, and with fill == 0 every resource is
                    // skipped, charge included.
                    if (amt <= 0d) continue;
                    // Resource density is in tons per unit, so ×1000 gives kg; e.g. 400 units at
                    // 0.005 density give 2 t, which is 2000 kg.
                    float mass = (float)(amt * r.info.density) * 1000f; // kg
                    var k = Classify(r.resourceName);
                    switch (k)
                    {
                        // Sooty, hydrogen and hypergolic amounts also go into Fuel, so those
                        // sub-totals never exceed it; Hypergolic gathers from fuel, oxidiser and
                        // mono alike.
                        case Kind.Fuel: mix.Fuel += mass; break;
                        case Kind.Sooty: mix.Fuel += mass; mix.SootyFuel += mass; break;
                        case Kind.Hydrogen: mix.Fuel += mass; mix.Hydrogen += mass; break;
                        case Kind.Hypergolic: mix.Fuel += mass; mix.Hypergolic += mass; break;
                        case Kind.Oxidizer: mix.Oxidizer += mass; break;
                        case Kind.OxidizerHypergolic: mix.Oxidizer += mass; mix.Hypergolic += mass; break;
                        case Kind.Mono: mix.Mono += mass; break;
                        case Kind.MonoHypergolic: mix.Mono += mass; mix.Hypergolic += mass; break;
                        case Kind.Solid: mix.Solid += mass; break;
                        case Kind.Gas: mix.Gas += mass; break;
                        case Kind.Dust: mix.Dust += mass; break;
                        case Kind.Charge: mix.Charge += (float)amt; break; // resource units, not mass
                        // Mass here is in kg while DryMass is in the units of part.mass, so it is
                        // scaled back down.
                        case Kind.Inert: mix.DryMass += mass * 0.001f; break; // counted as structure (tons)
                        default: break;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Part is non-null here, but partInfo may not be; totals added before the failure
                // stay in the returned mix.
                Debug.LogWarning($"[ProceduralPyrotechnics] Could not read resources of {part.partInfo?.name}: {e.Message}");
            }
            return mix;
        }

        static Kind Classify(string name)
        {
            // A null or empty name contributes nothing.
            if (string.IsNullOrEmpty(name)) return Kind.Ignore;
            if (Known.TryGetValue(name, out var k)) return k;
            string n = name.ToLowerInvariant();
            // Unknown resource: guess by name
            if (n.Contains("oxid")) return Kind.Oxidizer;
            if (n.Contains("solid")) return Kind.Solid;
            if (n.Contains("mono")) return Kind.Mono;
            if (n.Contains("fuel") || n.Contains("propellant")) return Kind.Sooty;
            if (n.Contains("gas")) return Kind.Gas;
            if (n.Contains("ore") || n.Contains("regolith") || n.Contains("dust")) return Kind.Dust;
            if (n.Contains("intake") || n.Contains("science") || n.Contains("data")) return Kind.Ignore;
            // An unmatched name is not dropped; its mass is added to DryMass as structure.
            return Kind.Inert;
        }
    }

    /// <summary>
    /// A part's size estimate: half the mean extent of its renderer (or collider) bounds, with a mass-based
    /// fallback for parts without usable bounds, clamped to a fixed range.
    /// </summary>
    static class PartSize
    {
        const float MinRadius = 0.2f, MaxRadius = 6f;

        public static float Estimate(Part part)
        {
            if (part == null) return 1f;
            float size = FromBounds(part);
            // Also taken when reading the bounds threw, since FromBounds then returns 0.
            if (size <= 0f) size = FromMass(part);
            return Mathf.Clamp(size, MinRadius, MaxRadius);
        }

        static float FromBounds(Part part)
        {
            try
            {
                // A default Bounds sits at the origin, so the first non-degenerate box replaces it
                // instead of being merged, which keeps the origin out.
                var combined = new Bounds();
                bool any = false;
                // Only mesh renderers count; other renderers are skipped
                foreach (var r in part.GetComponentsInChildren<Renderer>())
                {
                    if (r == null) continue;
                    if (r is MeshRenderer || r is SkinnedMeshRenderer)
                        Encapsulate(ref combined, ref any, r.bounds);
                }
                if (!any) // no renderers: enabled non-trigger colliders instead
                {
                    foreach (var c in part.GetComponentsInChildren<Collider>())
                    {
                        if (c == null || c.isTrigger || !c.enabled) continue;
                        Encapsulate(ref combined, ref any, c.bounds);
                    }
                }
                // 0 makes Estimate use the mass fallback.
                if (!any) return 0f;
                var s = combined.size;
                // E.g. a size of (2, 4, 6) gives 12 / 6 = 2.
                return (s.x + s.y + s.z) / 6f; // half the mean extent
            }
            catch { return 0f; }
        }

        static void Encapsulate(ref Bounds b, ref bool has, Bounds add)
        {
            // Boxes with a size magnitude under 0.001 are ignored, so they neither start nor
            // stretch the combined bounds.
            if (add.size.sqrMagnitude < 1e-6f) return;
            if (!has) { b = add; has = true; }
            else b.Encapsulate(add);
        }

        // Mass-based fallback: cube root of the total mass (dry plus resources)
        static float FromMass(Part part)
        {
            float mass;
            try { mass = part.mass + part.resourceMass; } catch { mass = 0f; }
            mass = Mathf.Max(0.01f, mass);
            // E.g. 8 t gives 2 × 0.7 = 1.4; the 0.01 floor gives about 0.15, which Estimate raises
            // to 0.2.
            return Mathf.Pow(mass, 1f / 3f) * 0.7f;
        }
    }
}
