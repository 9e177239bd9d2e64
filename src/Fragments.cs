/*
 * Spawns, animates and recycles pooled debris pieces for a blast. Spawn sets how many pieces to
 * throw and how large from the blast's dry mass, volume, part count and the MaxFragments cap, and
 * creates the single host object on first use. Throw then takes pieces from the pool, or builds
 * new ones, and sets each piece's launch state. Each frame, Update applies gravity and drag,
 * raycasts each step so pieces bounce or settle, cools their glow and pushes colour through one
 * reused property block. Retire deactivates pieces and returns them to the pool, and all pieces
 * share one lazily built material and six cached meshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ProceduralPyrotechnics
{
    // Ejecta: a pool of deterministic angular fragments (crudely faceted panels plus chunky
    // blocks), each with its own dull metal colour, glowing while hot, arcing ballistically and
    // then skipping along the ground.
    public class Fragments : MonoBehaviour
    {
        /// <summary>
        /// Created lazily by Spawn. LiveCount and ClearAll read it, and OnDestroy clears it so a
        /// later Spawn builds a new host.
        /// </summary>
        private static Fragments _inst;

        /// <summary>
        /// Vel is in units per second and Spin in degrees per second. Heat runs from 0 to 1 and
        /// falls by Cool per second, while Age and Life are in seconds. G and Air are copied from
        /// the site at throw time, so each piece keeps its own blast's gravity and atmosphere.
        /// </summary>
        private class Frag
        {
            public Transform T;
            public MeshRenderer R;
            public TrailRenderer Trail;
            public Vector3 Vel, Spin;
            public float Size, Drag, Heat, Cool, Age, Life;
            public bool Resting;
            public Color Base;
            public Vector3 G;
            public float Air;
        }

        private readonly List<Frag> _frags = new List<Frag>();
        /// <summary>
        /// Retired pieces stay inactive under the host, and Throw pops from here before it falls
        /// back to Make.
        /// </summary>
        private readonly Stack<Frag> _pool = new Stack<Frag>();
        /// <summary>
        /// Created on the first Update, then cleared and refilled for every piece, so the colour
        /// pass allocates nothing per frame.
        /// </summary>
        private MaterialPropertyBlock _mpb;
        private static readonly int IdEmissive = Shader.PropertyToID("_EmissiveColor");
        private static readonly int IdColor = Shader.PropertyToID("_Color");

        /// <summary>
        /// Only layers 0 and 15 stop a piece, and other colliders are flown through.
        /// </summary>
        private const int HitMask = (1 << 0) | (1 << 15);   // default + terrain: shards skip, they don't go through
        private const int ShardCount = 6;

        /// <summary>
        /// Reads 0 before the first spawn, and Spawn subtracts it from the cap to get the remaining
        /// budget.
        /// </summary>
        public static int LiveCount => _inst != null ? _inst._frags.Count : 0;

        internal static void ClearAll()
        {
            if (_inst == null) return;
            // Walks backwards so each RemoveAt inside Retire does not shift entries still to be
            // visited.
            for (int i = _inst._frags.Count - 1; i >= 0; i--) _inst.Retire(i);
        }

        // ------------------------------------------------------------------ spawn

        public static void Spawn(BlastSite site)
        {
            int budget = Settings.Instance.MaxFragments - LiveCount;
            if (budget <= 0) return;
            BlastMix m = site.Mix;
            BlastProfile p = site.Profile;
            float dry = Mathf.Max(0.02f, m.DryMass);

            // Shard count follows the dry mass; the size follows the volume per part,
            // so many light parts still scatter rather than become dust.
            int n = Mathf.RoundToInt((3f + 7f * Mathf.Pow(dry, 1f / 3f)) * Mathf.Lerp(0.6f, 1.3f, p.Debris));
            // Example: dry mass 8 has a cube root of 2, giving 3 + 14 = 17, and Debris 0.5 scales
            // that by 0.95 to 16.15, which rounds to 16. The result is then held between 2 and the
            // smaller of 28 and the budget.
            n = Mathf.Clamp(n, 2, Mathf.Min(28, budget));
            // Cube root of the mean dry volume per part, with Parts floored at 1 against division
            // by zero. A volume of 27 over one part gives 3.
            float partR = Mathf.Pow(Mathf.Max(0.001f, m.DryVolume / Mathf.Max(1, m.Parts)), 1f / 3f);
            partR = Mathf.Clamp(partR, 0.2f, 4f);

            if (_inst == null)
                _inst = new GameObject("ProceduralPyrotechnicFragments").AddComponent<Fragments>();
            _inst.Throw(site, n, partR);
        }

        private void Throw(BlastSite site, int n, float partR)
        {
            BlastProfile p = site.Profile;

            // Speed follows the blast radius and its violence.
            float topSpeed = Mathf.Clamp(site.Radius * 3f, 12f, 50f) * Mathf.Lerp(0.7f, 1.2f, p.Violence);
            // Treated as an air burst when GroundDist is negative or at least 1.5 blast radii.
            bool air = site.GroundDist < 0f || site.GroundDist >= site.Radius * 1.5f;

            for (int i = 0; i < n; i++)
            {
                Frag f = _pool.Count > 0 ? _pool.Pop() : Make();

                Vector3 dir = UnityEngine.Random.onUnitSphere;
                // A ground burst throws everything into the upper half-space.
                if (!air && Vector3.Dot(dir, site.Up) < 0f) dir = Vector3.Reflect(dir, site.Up);

                float size = partR * UnityEngine.Random.Range(0.12f, 0.42f);
                // Speed falls with the square root of size, and sizes under 0.4 count as 0.4.
                // Example: topSpeed 30 with a roll of 1 gives 30 for size 1 and 47.4 for size
                // 0.25, and the result is capped at 55.
                float spd = Mathf.Min(55f, topSpeed * UnityEngine.Random.Range(0.3f, 1f) / Mathf.Sqrt(Mathf.Max(0.4f, size)));

                f.Size = size;
                f.G = site.Gravity;
                f.Air = site.Atmosphere;
                f.Vel = dir * spd;
                f.Spin = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(90f, 720f);   // deg/s
                // Smaller pieces slow faster, and the size floor of 0.15 caps Drag near 1.67.
                f.Drag = 0.25f / Mathf.Max(0.15f, size);
                // The chance of starting hot rises from 25% to 90% with p.Fire, and a hot piece
                // starts between 0.6 and 1.
                f.Heat = UnityEngine.Random.value < Mathf.Lerp(0.25f, 0.9f, p.Fire) ? UnityEngine.Random.Range(0.6f, 1f) : 0f;
                f.Cool = UnityEngine.Random.Range(0.15f, 0.4f);
                f.Age = 0f;
                f.Life = UnityEngine.Random.Range(25f, 45f);
                f.Resting = false;

                // One roll picks the four metal tints with odds of 35%, 30%, 25% and 10%.
                float pick = UnityEngine.Random.value;
                f.Base = pick < 0.35f ? new Color(0.78f, 0.78f, 0.76f)      // unpainted aluminium
                       : pick < 0.65f ? new Color(0.42f, 0.42f, 0.44f)      // steel
                       : pick < 0.9f ? new Color(0.16f, 0.15f, 0.14f)      // bare tank / cinders
                       : new Color(0.75f, 0.42f, 0.2f);                    // launch paint, bare carbon

                // Starts 5% to 30% of the radius out along its own direction, so pieces do not all
                // leave one point.
                f.T.position = site.Position + dir * site.Radius * UnityEngine.Random.Range(0.05f, 0.3f);
                f.T.rotation = UnityEngine.Random.rotation;
                f.T.localScale = Vector3.one * size;
                f.T.gameObject.SetActive(true);
                f.R.sharedMaterial = SharedMaterial();
                f.T.GetComponent<MeshFilter>().sharedMesh = Shards()[UnityEngine.Random.Range(0, ShardCount)];

                // Clearing drops the streak left from this pooled piece's previous life and
                // position.
                f.Trail.Clear();
                // Only hot pieces in a noticeable atmosphere leave trails.
                f.Trail.emitting = f.Heat > 0f && site.Atmosphere > 0.02f;
                f.Trail.time = Mathf.Lerp(0.3f, 1f, site.Atmosphere);
                f.Trail.widthMultiplier = Mathf.Clamp(size * 1.4f, 0.15f, 1.2f);
                // Tints the smoke by the profile and dims it in darkness, with daylight floored at
                // 0.3.
                Color smoke = new Color(0.22f * p.SmokeR, 0.21f * p.SmokeG, 0.2f * p.SmokeB) * Mathf.Max(0.3f, site.Daylight);
                f.Trail.startColor = new Color(0.45f, 0.3f, 0.2f, 0.45f * site.Atmosphere);
                f.Trail.endColor = new Color(smoke.r, smoke.g, smoke.b, 0f);

                _frags.Add(f);
            }
        }

        // Fresh objects are pooled, so steady spamming does not allocate after warm-up.
        private Frag Make()
        {
            GameObject go = new GameObject("Fragment");
            // Parented to the host, so destroying the host takes every piece with it.
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            TrailRenderer tr = go.AddComponent<TrailRenderer>();
            tr.material = ProceduralPyrotechnic.SoftAlphaMaterial();
            tr.minVertexDistance = 0.4f;
            tr.autodestruct = false;
            // The trail widens from 0.4 to 1.6 times the width multiplier along its length.
            tr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.4f), new Keyframe(1f, 1.6f));
            tr.shadowCastingMode = ShadowCastingMode.Off;
            tr.numCapVertices = 0;
            return new Frag { T = go.transform, R = mr, Trail = tr };
        }

        // ------------------------------------------------------------------ update

        private void Update()
        {
            float dt = Time.deltaTime;
            // A paused game has a deltaTime of 0, so nothing ages or moves.
            if (dt <= 0f) return;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();

            for (int i = _frags.Count - 1; i >= 0; i--)
            {
                Frag f = _frags[i];
                // A piece whose object was destroyed elsewhere is dropped without being pooled.
                if (f.T == null) { _frags.RemoveAt(i); continue; }
                f.Age += dt;
                if (f.Age > f.Life) { Retire(i); continue; }

                if (!f.Resting)
                {
                    f.Vel += f.G * dt;
                    // Linear drag plus a mild quadratic term, scaled by the atmosphere.
                    // Exponential per-step keeps it stable at any dt.
                    float v = f.Vel.magnitude;
                    float rate = f.Drag * f.Air * (1f + v * 0.02f);
                    // The exponential decay keeps speed positive at any dt. Example: Drag 1, Air 1
                    // and speed 50 give a rate of 2, and at dt 0.02 speed is kept at exp(-0.04),
                    // or 96%.
                    f.Vel *= Mathf.Exp(-rate * dt);

                    Vector3 step = f.Vel * dt;
                    RaycastHit hit;
                    float len = step.magnitude;
                    // The ray reaches 0.3 of the piece's size past the step, so the mesh does not
                    // sink into the surface before the hit. Steps near zero are skipped so the
                    // direction is never a zero vector divided by zero.
                    if (len > 1e-4f && Physics.Raycast(f.T.position, step / len, out hit, len + f.Size * 0.3f, HitMask, QueryTriggerInteraction.Ignore))
                    {
                        // A hit keeps most of the tangential speed and loses most of the normal one;
                        // slow enough on level ground, the piece comes to rest.
                        Vector3 vn = Vector3.Project(f.Vel, hit.normal);
                        Vector3 vt = f.Vel - vn;
                        // Example: striking flat ground at 10 down and 5 sideways leaves 2.75
                        // sideways and 1.5 to 3.5 upward.
                        f.Vel = vt * 0.55f - vn * UnityEngine.Random.Range(0.15f, 0.35f);
                        f.Spin *= 0.5f;
                        // Lifted a quarter of its size off the surface so the next ray does not
                        // start inside it.
                        f.T.position = hit.point + hit.normal * (f.Size * 0.25f);
                        // Rests once speed is under about 1.1 and the surface faces within 60
                        // degrees of straight up. With zero gravity the dot product is 0, so the
                        // piece never rests.
                        if (f.Vel.sqrMagnitude < 1.2f && Vector3.Dot(hit.normal, -f.G.normalized) > 0.5f)
                        {
                            f.Resting = true;
                            f.Trail.emitting = false;
                            // A resting piece lives at most 15 to 30 more seconds.
                            f.Life = Mathf.Min(f.Life, f.Age + UnityEngine.Random.Range(15f, 30f));
                        }
                    }
                    else f.T.position += step;

                    // Resting pieces skip this, so they neither move nor spin.
                    f.T.rotation = Quaternion.Euler(f.Spin * dt) * f.T.rotation;
                    if (f.G.sqrMagnitude < 0.01f) f.Life = Mathf.Min(f.Life, 14f);    // space junk: a few seconds of glory, not forever
                }

                // Cooling is linear in time; the trail stops once the piece is no longer hot.
                if (f.Heat > 0f)
                {
                    // Example: Heat 1 with Cool 0.25 reaches zero in 4 seconds, and the trail
                    // stops after 3 seconds at 0.25.
                    f.Heat = Mathf.Max(0f, f.Heat - f.Cool * dt);
                    if (f.Heat < 0.25f && f.Trail.emitting) f.Trail.emitting = false;
                }

                float h = f.Heat;
                // Glow scales with heat squared. At full heat the colour is (1, 0.8, 0.38) times
                // 1.6, and at half heat the factor drops to 0.4.
                Color glow = new Color(1f, 0.35f + 0.45f * h, 0.08f + 0.3f * h * h) * (h * h * 1.6f);
                // Hot pieces are drawn near charcoal, fully so at heat 0.67 and above, and show
                // their base metal as they cool.
                Color col = Color.Lerp(f.Base, new Color(0.1f, 0.09f, 0.08f), Mathf.Clamp01(h * 1.5f));
                // Over the last 2 seconds the scale falls linearly, so with 1 second left a piece
                // is at half size.
                float shrink = Mathf.Clamp01((f.Life - f.Age) / 2f);     // soft end, never a pop
                f.T.localScale = Vector3.one * (f.Size * shrink);

                _mpb.Clear();
                _mpb.SetColor(IdColor, col);
                _mpb.SetColor(IdEmissive, glow);
                f.R.SetPropertyBlock(_mpb);
            }
        }

        private void Retire(int i)
        {
            Frag f = _frags[i];
            _frags.RemoveAt(i);
            // A destroyed piece is removed but not pooled.
            if (f.T == null) return;
            f.Trail.emitting = false;
            f.Trail.Clear();
            f.T.gameObject.SetActive(false);
            _pool.Push(f);
        }

        private void OnDestroy()
        {
            // Only the registered host clears the static, so a stray second instance cannot
            // unregister it.
            if (_inst == this) _inst = null;
        }

        // ------------------------------------------------------------------ meshes

        private static Material _material;
        /// <summary>
        /// Built by the first Shards call, then shared by every piece.
        /// </summary>
        private static Mesh[] _shards;

        // One material for every shard, with the per-piece colour and glow riding the property block.
        internal static Material SharedMaterial()
        {
            if (_material != null) return _material;
            // Takes the first shader in this list that is found.
            Shader sh = Shader.Find("KSP/Emissive/Diffuse") ?? Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse") ?? Shader.Find("Standard");
            _material = new Material(sh) { name = "ProceduralPyrotechnicFragment" };
            _material.SetColor(IdColor, Color.gray);
            // If the shader has no emissive property, the glow written per piece has no effect.
            if (_material.HasProperty(IdEmissive)) _material.SetColor(IdEmissive, Color.black);
            return _material;
        }

        // The broken symmetry of a real blast: thin panels (tank skin, wings, cowls) and chunky
        // blocks (bulkheads, engine bells, the charge casings themselves). Deterministic, and
        // wound both ways so no face is culled.
        internal static Mesh[] Shards()
        {
            if (_shards != null) return _shards;
            _shards = new Mesh[ShardCount];
            // A fixed seed makes the six shapes the same on every run.
            System.Random rng = new System.Random(4242);
            for (int i = 0; i < ShardCount; i++)
                _shards[i] = i < 3 ? Panel(rng) : Chunk(rng);
            return _shards;
        }

        private static float R(System.Random rng, float a, float b) => a + (float)rng.NextDouble() * (b - a);

        private static Mesh Panel(System.Random rng)
        {
            int n = 7;
            Vector3[] rim = new Vector3[n];
            float curl = R(rng, 0.1f, 0.35f);
            for (int i = 0; i < n; i++)
            {
                // Seven evenly spaced angles, about 0.9 radians apart, each jittered by up to 0.25
                // radians.
                float a = i * Mathf.PI * 2f / n + R(rng, -0.25f, 0.25f);
                float rad = R(rng, 0.35f, 0.6f);
                float x = Mathf.Cos(a) * rad, z = Mathf.Sin(a) * rad * R(rng, 0.5f, 1f);
                rim[i] = new Vector3(x, curl * x * x, z);               // turned in a little, like a peeled skin
            }
            float t = 0.06f;                                            // the skin is thin, so the edges are visible

            List<Vector3> v = new List<Vector3>();
            List<int> tri = new List<int>();
            Vector3 ctr = Vector3.zero;
            for (int i = 0; i < n; i++) ctr += rim[i];
            ctr /= n;
            // The underside sits one thickness below the top face.
            Vector3 slab = new Vector3(0f, -t, 0f);
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // Tri emits both windings, so each call already gives a double-sided triangle.
                Tri(v, tri, ctr, rim[j], rim[i]);                       // both faces, wound either way
                Tri(v, tri, ctr + slab, rim[i] + slab, rim[j] + slab);
                Tri(v, tri, rim[i], rim[j], rim[j] + slab);             // the skin's edge
                Tri(v, tri, rim[i], rim[j] + slab, rim[i] + slab);
            }
            return Build(v, tri);
        }

        private static Mesh Chunk(System.Random rng)
        {
            Vector3[] v = new Vector3[]
            {
                new Vector3(0f, 0.5f, 0f), new Vector3(0f, -0.5f, 0f),
                new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 0f, 0f),
                new Vector3(0f, 0f, 0.5f), new Vector3(0f, 0f, -0.5f)
            };
            // Each corner of the octahedron is stretched per axis and then nudged by up to 0.1.
            for (int i = 0; i < v.Length; i++)                          // lopsided and rough faced
                v[i] = Vector3.Scale(v[i], new Vector3(R(rng, 0.6f, 1.3f), R(rng, 0.4f, 1.1f), R(rng, 0.6f, 1.3f))) + new Vector3(R(rng, -0.1f, 0.1f), R(rng, -0.1f, 0.1f), R(rng, -0.1f, 0.1f));

            // Eight faces, each joining the top corner (0) or the bottom corner (1) to two
            // neighbours around the middle.
            int[] o = new int[] { 0, 4, 2,  0, 2, 5,  0, 5, 3,  0, 3, 4,  1, 2, 4,  1, 5, 2,  1, 3, 5,  1, 4, 3 };
            List<Vector3> vv = new List<Vector3>();
            List<int> tri = new List<int>();
            for (int i = 0; i < o.Length; i += 3) Tri(vv, tri, v[o[i]], v[o[i + 1]], v[o[i + 2]]);
            return Build(vv, tri);
        }

        private static void Tri(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, Vector3 c)
        {
            // Vertices are never shared, so RecalculateNormals gives flat, faceted shading.
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c); t.Add(i); t.Add(i + 1); t.Add(i + 2);
            i = v.Count;
            v.Add(a); v.Add(c); v.Add(b); t.Add(i); t.Add(i + 1); t.Add(i + 2);        // same face wound the other way
        }

        private static Mesh Build(List<Vector3> v, List<int> t)
        {
            Mesh m = new Mesh { name = "ProceduralPyrotechnicShard" };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            // The mesh gets a UV channel, but every coordinate is zero.
            Vector2[] uv = new Vector2[v.Count];
            m.uv = uv;
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
