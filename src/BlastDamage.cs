/*
 * Turns a reported blast into delayed effects on loaded vessels and immediate damage to buildings.
 * Report derives a TNT equivalent from the blast mix, and Schedule queues one Hit for each part
 * that sees at least 1 kPa, timed by distance over sound speed. Schedule may also add a heat zone
 * and wreck buildings. FixedUpdate drains the hits that are due each physics step, either
 * exploding a part or pushing it with a capped impulse, and ApplyHeat then heats parts inside live
 * zones. All queues belong to the single Instance set in Awake.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProceduralPyrotechnics
{
    /// <summary>
    /// Part breakage, vessel push, hot-air zones and building damage after a blast.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class BlastDamage : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake and cleared by OnDestroy only if it still points here; the static entry
        /// points do nothing while it is null.
        /// </summary>
        public static BlastDamage Instance { get; private set; }

        /// <summary>
        /// Pending hits; FixedUpdate removes each one once its arrival time has passed.
        /// </summary>
        private readonly List<Hit> _hits = new List<Hit>();
        /// <summary>
        /// Live heat zones in the order they were added, so index 0 is the oldest.
        /// </summary>
        private readonly List<Heat> _heat = new List<Heat>();
        /// <summary>
        /// flightIDs of parts already told to explode; later over-strength hits on the same part
        /// push it instead of exploding it again.
        /// </summary>
        private readonly HashSet<uint> _breaking = new HashSet<uint>();
        /// <summary>
        /// PartSize.Estimate results keyed by flightID, shared by the blast pass and the heat pass.
        /// </summary>
        private readonly Dictionary<uint, float> _radiusCache = new Dictionary<uint, float>();
        /// <summary>
        /// Reused buffer for the building overlap query; colliders beyond its 64 slots are not
        /// returned.
        /// </summary>
        private readonly Collider[] _overlap = new Collider[64];
        /// <summary>
        /// Buildings this component has demolished, skipped by later blasts.
        /// </summary>
        private readonly HashSet<DestructibleBuilding> _demolished = new HashSet<DestructibleBuilding>();
        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Logs any exception instead of rethrowing, so a failure here does not propagate into the
        /// caller's explosion handling.
        /// </summary>
        public static void Report(Part source, Vector3 position, BlastMix mix)
        {
            Settings s = Settings.Instance;
            if (!s.EnableBlastDamage || Instance == null || mix == null) return;
            try { Instance.Schedule(source, position, mix, s); }
            catch (Exception e) { Debug.LogError("[ProceduralPyrotechnics] Blast damage failed: " + e); }
        }

        /// <summary>
        /// Heated air left by a fire. Parts inside the zone take skin heat until it expires.
        /// </summary>
        public static void AddHeatZone(Vector3 center, float radius, float fluxPerM2, float seconds)
        {
            if (Instance == null || !Settings.Instance.EnableBlastDamage || radius <= 0 || seconds <= 0) return;
            // Drops the oldest zone first to bound the list.
            if (Instance._heat.Count > 64) Instance._heat.RemoveAt(0);
            // Until is an absolute Time.time deadline; ApplyHeat removes the zone once it has
            // passed.
            Instance._heat.Add(new Heat
            {
                Center     = center,
                Radius     = radius,
                FluxPerM2  = fluxPerM2,
                Until      = Time.time + seconds
            });
        }

        private struct Heat
        {
            public Vector3 Center;
            public float Radius;
            public float FluxPerM2;
            public float Until;
        }

        private void Schedule(Part source, Vector3 pos, BlastMix mix, Settings s)
        {
            CelestialBody body = FlightGlobals.currentMainBody;
            float air = ExplosionCloud.AtmosphereAt(pos, body);
            // Oxygen in the surrounding air lets surplus fuel burn too.
            bool oxy = body != null && body.atmosphere && body.atmosphereContainsOxygen && air > 0.02f;
            // Ambient pressure at the blast altitude, or zero without an atmosphere; the BlastMix
            // formulas floor it at 0.5 kPa.
            float pressure = body != null && body.atmosphere ? (float)body.GetPressure(body.GetAltitude(pos)) : 0f;
            float tnt = mix.TntEquivalent(oxy, air, s.BlastDamageScale);
            // Blasts under 0.05 kg TNT equivalent schedule nothing, not even a heat zone.
            if (tnt < 0.05f) return;
            // Example: 8000 kg burning gives a cube root of 2, so the zone radius is 2 ×
            // FuelBlastRadius × ScaleMultiplier, clamped to 1..MaxRadius.
            float burn = mix.BurningMass(oxy, air);
            // Burning propellant leaves a zone of hot air; its size follows the cube root of the burning mass.
            if (burn > 1f)
                AddHeatZone(pos,
                    Mathf.Clamp(s.FuelBlastRadius * Mathf.Pow(burn / 1000f, 1f / 3f) * s.ScaleMultiplier, 1f, s.MaxRadius),
                    120f, mix.FireSeconds(oxy, air, s.FireDuration));

            // Search radius: out to where the overpressure falls below 1 kPa.
            float searchRange = 1f;
            while (searchRange < 3000f && BlastMix.Overpressure(searchRange, tnt, pressure) > 1f) searchRange *= 1.25f;

            // The hit delay uses 343 m/s in air and 1500 m/s otherwise; at an effective distance
            // of 34.3 m in air, the hit lands 0.1 s after the blast.
            float soundSpeed = air > 0.02f ? 343f : 1500f;
            float now = Time.time;
            // With the no-crash cheat, hits are still queued with zero kPa, so parts are pushed
            // but never broken, and buildings are spared.
            bool noCrash = CheatOptions.NoCrashDamage;
            List<Vessel> vessels = FlightGlobals.VesselsLoaded;
            for (int i = 0; i < vessels.Count; i++)
            {
                Vessel v = vessels[i];
                if (v == null || v.packed) continue;
                // Vessel reach is at least 5 m; a vessel whose centre lies beyond searchRange plus
                // that reach is skipped whole.
                float vessRadius = Mathf.Max(5f, v.vesselSize.magnitude);
                if (Vector3.Distance(v.CoMD, pos) > searchRange + vessRadius) continue;

                List<Part> parts = v.parts;
                for (int k = 0; k < parts.Count; k++)
                {
                    Part p = parts[k];
                    if (p == null || p == source || p.State == PartStates.DEAD) continue;
                    Vector3 delta = p.transform.position - pos;
                    float dist = delta.magnitude;
                    // Cheap cut with an 8 m allowance before the part radius is looked up.
                    if (dist > searchRange + 8f) continue;

                    float radius = PartRadius(p);
                    // Distance to roughly the part's near side, floored at 0.3 m; dist 10 with
                    // radius 2 gives 8.8 m.
                    float distEff = Mathf.Max(0.3f, dist - radius * 0.6f);
                    float kpa = BlastMix.Overpressure(distEff, tnt, pressure);
                    if (kpa < 1f) continue;

                    // Impulse over the part's cross-section drives the push.
                    float area = Mathf.PI * radius * radius;
                    // The scaled impulse times the disc area becomes the push vector; FixedUpdate
                    // later caps the velocity change it can cause.
                    float impulse = BlastMix.Impulse(distEff, tnt, pressure) * area * 0.001f * 4f
                                    * s.BlastForceScale;
                    // A part sitting exactly at the centre gets a random direction, which avoids
                    // dividing by zero.
                    Vector3 dir = dist > 0.01f ? delta / dist : UnityEngine.Random.onUnitSphere;

                    _hits.Add(new Hit
                    {
                        Part = p,
                        At = now + distEff / soundSpeed,
                        Kpa = noCrash ? 0f : kpa,
                        Push = dir * impulse
                    });
                }
            }

            // Buildings are damaged at once rather than after a sound-speed delay.
            if (s.BlastDamagesBuildings && !noCrash) DamageBuildings(pos, tnt, pressure);
        }

        private float PartRadius(Part p)
        {
            float r;
            // Each part's radius is estimated once and then reused for every later blast and heat
            // step.
            if (_radiusCache.TryGetValue(p.flightID, out r)) return r;
            r = PartSize.Estimate(p);
            _radiusCache[p.flightID] = r;
            return r;
        }

        private struct Hit
        {
            public Part Part;
            public float At;
            public float Kpa;
            public Vector3 Push;
        }

        private void FixedUpdate()
        {
            float now = Time.time;
            int breaksThisTick = 0;
            // Extra over-strength hits beyond this cap stay queued and are retried on the next
            // step.
            const int MaxBreaksPerTick = 6;
            // Walks backwards so RemoveAt does not skip entries; hits that are not yet due stay
            // queued.
            for (int i = _hits.Count - 1; i >= 0; i--)
            {
                Hit h = _hits[i];
                if (h.At > now) continue;
                Part p = h.Part;
                // Hits on parts that have died, lost their vessel, or whose vessel is packed are
                // dropped.
                if (p == null || p.State == PartStates.DEAD || p.vessel == null || p.vessel.packed)
                {
                    _hits.RemoveAt(i);
                    continue;
                }
                // Strength in kPa is the setting times crashTolerance (at least 1), never below 5;
                // a setting of 20 with crashTolerance 8 gives 160.
                float strength = Mathf.Max(5f, Settings.Instance.BlastPartStrength
                                              * Mathf.Max(1f, p.crashTolerance));
                if (h.Kpa > strength && !_breaking.Contains(p.flightID))
                {
                    if (breaksThisTick < MaxBreaksPerTick)
                    {
                        breaksThisTick++;
                        // Recorded before explode, so the part counts as breaking even if explode
                        // throws.
                        _breaking.Add(p.flightID);
                        _hits.RemoveAt(i);
                        try { p.explode(); }
                        catch (Exception e)
                        { Debug.LogWarning("[ProceduralPyrotechnics] Could not destroy "
                                           + p.partInfo?.name + ": " + e.Message); }
                    }
                    continue;
                }

                Rigidbody rb = p.Rigidbody;
                if (rb != null && !rb.isKinematic && h.Push.sqrMagnitude > 1e-8f)
                {
                    Vector3 a = h.Push;
                    // The velocity change is capped at 60 m/s; a 1000 impulse on a 10 kg part
                    // would give 100, so the push is scaled by 0.6.
                    float deltaV = a.magnitude / Mathf.Max(0.001f, rb.mass);
                    if (deltaV > 60f) a *= 60f / deltaV;
                    rb.AddForce(a, ForceMode.Impulse);
                }
                _hits.RemoveAt(i);
            }

            // Heat is applied every physics step, after the hits.
            ApplyHeat(now);
        }

        private void ApplyHeat(float now)
        {
            if (_heat.Count == 0) return;
            // Expired zones are removed even while the max-temperature cheat suppresses heating.
            for (int i = _heat.Count - 1; i >= 0; i--)
                if (_heat[i].Until < now) _heat.RemoveAt(i);
            if (_heat.Count == 0 || CheatOptions.IgnoreMaxTemperature) return;

            List<Vessel> vessels = FlightGlobals.VesselsLoaded;
            for (int z = 0; z < _heat.Count; z++)
            {
                Heat zone = _heat[z];
                for (int i = 0; i < vessels.Count; i++)
                {
                    Vessel v = vessels[i];
                    if (v == null || v.packed) continue;
                    if (Vector3.Distance(v.CoMD, zone.Center)
                        > zone.Radius + Mathf.Max(5f, v.vesselSize.magnitude)) continue;
                    List<Part> parts = v.parts;
                    for (int k = 0; k < parts.Count; k++)
                    {
                        Part p = parts[k];
                        if (p == null) continue;
                        float d = Vector3.Distance(p.transform.position, zone.Center);
                        if (d > zone.Radius) continue;
                        float radius = PartRadius(p);
                        // Linear falloff: 1 at the centre and 0 at the edge. A part 5 m into a 10
                        // m zone with radius 1 and flux 120 gets 120 × 0.5 × 2π ≈ 377.
                        float falloff = 1f - d / zone.Radius;
                        // Skin heat: flux times the part's surface estimate, weaker towards the zone's edge.
                        double wKW = zone.FluxPerM2
                                   * falloff * 2f * Mathf.PI * radius * radius;
                        // Added on every physics step while the part stays inside the zone.
                        p.AddSkinThermalFlux(wKW);
                    }
                }
            }
        }

        private void DamageBuildings(Vector3 pos, float tnt, float pressure)
        {
            try
            {
                Game g = HighLogic.CurrentGame;
                if (g != null && g.Parameters.Difficulty.IndestructibleFacilities)
                {
                    Debug.Log("[ProceduralPyrotechnics] Facilities are indestructible (difficulty setting).");
                    return;
                }
                // The range grows by 20% from 1 m until overpressure falls to 140 kPa or the range
                // reaches 2000 m; a range under 3 m queries nothing.
                float searchRange = 1f;
                while (searchRange < 2000f && BlastMix.Overpressure(searchRange, tnt, pressure) > 140f) searchRange *= 1.2f;
                if (searchRange < 3f) return;

                // Only colliders on layer 15 are considered, and triggers are ignored.
                int count = Physics.OverlapSphereNonAlloc(pos, searchRange, _overlap, 1 << 15, QueryTriggerInteraction.Ignore);
                for (int n = 0; n < count; n++)
                {
                    Collider c = _overlap[n];
                    if (c == null) continue;
                    // The hit collider may be a child of the building, so the lookup goes up the
                    // hierarchy.
                    var b = c.GetComponentInParent<DestructibleBuilding>();
                    if (b == null || b.IsDestroyed || _demolished.Contains(b)) continue;
                    // Only buildings that still see 140 kPa at their nearest point are wrecked.
                    float dist = Vector3.Distance(c.bounds.ClosestPoint(pos), pos);
                    // Uses the nearest point of the collider bounds, with the distance floored at
                    // 0.5 m.
                    if (BlastMix.Overpressure(Mathf.Max(0.5f, dist), tnt, pressure) < 140f) continue;
                    _demolished.Add(b);
                    Debug.Log("[ProceduralPyrotechnics] Blast wrecks " + b.name);
                    // DemolitionFXPrefab is detached for the Demolish call and restored in
                    // finally, even if Demolish throws.
                    VFXSequencer keep = b.DemolitionFXPrefab;
                    b.DemolitionFXPrefab = null;
                    try { b.Demolish(); }
                    finally { b.DemolitionFXPrefab = keep; }
                }
            }
            catch (Exception e) { Debug.LogWarning("[ProceduralPyrotechnics] Building damage skipped: " + e.Message); }
        }

    }
}
