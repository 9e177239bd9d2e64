/*
 * Spawns a volumetric fireball as a scaled cube whose raymarch shader reads per-instance values
 * from a MaterialPropertyBlock, then ages it each frame and destroys it when its lifetime runs
 * out. Create sets the position before Build because Build derives the sample count from the
 * camera's distance to that position. When the half-res compositor is engaged, the renderer is
 * disabled and the compositor draws the same cube, material and property block through
 * DrawHalfRes, ordered by SortCenter. Awake and OnDestroy pair a camera depth lease with a
 * live-instance count, and the mesh, material and shader check are cached statically for all
 * fireballs.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ProceduralPyrotechnics
{
    public class RaymarchExplosion : MonoBehaviour, IHalfResFx
    {
        public const string ShaderName = "ProceduralPyrotechnics/ExplosionRaymarch";

        static readonly int IdLifetime      = Shader.PropertyToID("_Lifetime");
        static readonly int IdSeed          = Shader.PropertyToID("_Seed");
        static readonly int IdEnergy        = Shader.PropertyToID("_Energy");
        static readonly int IdReactivity    = Shader.PropertyToID("_Reactivity");
        static readonly int IdExposure      = Shader.PropertyToID("_Exposure");
        static readonly int IdSamples       = Shader.PropertyToID("_Samples");
        static readonly int IdLightDir      = Shader.PropertyToID("_LightDir");
        static readonly int IdDepthOcclusion = Shader.PropertyToID("_DepthOcclusion");

        const float SimRadius = 5.8f;
        const float BaseSimRadius = 4.8f;

        private MeshRenderer _renderer;
        private MaterialPropertyBlock _mpb;
        private float _age;
        private float _lifetime;
        private bool _composited;

        /// <summary>
        /// The compositor calls this while re-recording its command buffer each LateUpdate; passing
        /// _mpb carries the seed, settings and the _Lifetime value that Update keeps writing even
        /// while the renderer is disabled.
        /// </summary>
        public void DrawHalfRes(CommandBuffer cmd)
        {
            cmd.DrawMesh(CubeMesh(), transform.localToWorldMatrix, SharedMaterial(), 0, 0, _mpb);
        }

        public Vector3 SortCenter { get { return transform.position; } }

        public static RaymarchExplosion Create(Vector3 position, float worldRadius)
        {
            GameObject go = new GameObject("RaymarchExplosion");
            go.transform.position = position;

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = CubeMesh();

            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = SharedMaterial();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            mr.lightProbeUsage = LightProbeUsage.Off;

            // AddComponent runs Awake immediately, so the depth lease and instance count are taken
            // before Build runs.
            RaymarchExplosion fx = go.AddComponent<RaymarchExplosion>();
            fx.Build(worldRadius, mr);
            return fx;
        }

        private void Build(float worldRadius, MeshRenderer mr)
        {
            Settings s = Settings.Instance;
            _renderer = mr;
            // The unit cube is scaled so the fireball volume spans the requested world radius.
            float k = worldRadius * (2f * SimRadius / BaseSimRadius);
            // Edge length k is worldRadius × 2 × 5.8 / 4.8; a radius of 10 gives a cube about 24.2
            // across, so its half-width of about 12.1 exceeds the radius by the SimRadius to
            // BaseSimRadius ratio.
            transform.localScale = new Vector3(k, k, k);
            _lifetime = Mathf.Max(0.2f, s.RaymarchLifetime);

            // Fallback light direction, replaced by the scene sun's direction when there is one.
            Vector4 sunDir = new Vector4(-0.25f, 0.55f, -0.8f, 0f);
            if (RenderSettings.sun != null)
            {
                Vector3 d = -RenderSettings.sun.transform.forward;
                sunDir = new Vector4(d.x, d.y, d.z, 0f);
            }

            // Every value is set once here except _Lifetime, which Update rewrites each frame; the
            // seed is a random value in [0, 1000], so each fireball's noise differs.
            _mpb = new MaterialPropertyBlock();
            _renderer.GetPropertyBlock(_mpb);
            _mpb.SetFloat(IdSeed,        UnityEngine.Random.value * 1000f);
            _mpb.SetFloat(IdEnergy,      Mathf.Clamp(s.RaymarchEnergy, Settings.RaymarchEnergyMin, Settings.RaymarchEnergyMax));
            _mpb.SetFloat(IdReactivity,  Mathf.Clamp(s.RaymarchReactivity, Settings.RaymarchReactivityMin, Settings.RaymarchReactivityMax));
            _mpb.SetFloat(IdExposure,    s.RaymarchExposure);
            _mpb.SetFloat(IdSamples,     AdaptiveSamples(worldRadius, s));
            _mpb.SetFloat(IdDepthOcclusion, s.RaymarchDepthOcclusion ? 1f : 0f);
            _mpb.SetVector(IdLightDir,   sunDir);
            _mpb.SetFloat(IdLifetime,    0f);
            _renderer.SetPropertyBlock(_mpb);

            // With the half-res composite engaged, the compositor draws this fireball instead of its own renderer.
            if (RaymarchCompositor.Engaged && RaymarchCompositor.Instance != null)
            {
                // _composited records the registration, so OnDestroy calls Remove only for
                // fireballs that were actually added.
                _renderer.enabled = false;
                _composited = true;
                RaymarchCompositor.Instance.Add(this);
            }
        }

        // Raymarch step count: the full sample count for fireballs that look small on screen, fewer
        // samples as the fireball covers more of the view.
        private float AdaptiveSamples(float worldRadius, Settings s)
        {
            // Example with max 64, min 24, a 60° field of view and radius 10: at distance 100,
            // angular is about 0.17 and the result rounds to 64; at distance 20, angular is about
            // 0.87, the smoothstep gives about 0.99 and the result is 24.
            int max = Mathf.Clamp(s.RaymarchSamples, 8, 80);
            int min = Mathf.Clamp(s.RaymarchMinSamples, 8, max);
            if (min >= max) return max;
            Camera cam = Camera.main;
            if (cam == null) return max;

            float dist = Mathf.Max(0.01f, Vector3.Distance(cam.transform.position, transform.position));
            float halfFov = Mathf.Max(1f, cam.fieldOfView) * 0.5f * Mathf.Deg2Rad;
            float angular = worldRadius / (dist * Mathf.Tan(halfFov)); // fireball radius relative to the half view height
            float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.9f, angular));
            return Mathf.Round(Mathf.Lerp(max, min, t));
        }

        private void Update()
        {
            // _lifetime has a 0.2 s floor from Build, so the division never divides by zero; the
            // object is destroyed on the first frame its age reaches the lifetime.
            _age += Time.deltaTime;
            float t = Mathf.Clamp01(_age / _lifetime);
            // Only feeds the normalized age to the shader's lifetime envelopes.
            _mpb.SetFloat(IdLifetime, t);
            _renderer.SetPropertyBlock(_mpb);
            if (_age >= _lifetime) Destroy(gameObject);
        }

        public static bool IsAvailable
        {
            get
            {
                // -1 means not yet checked, so the lookup and log happen once; both a null result
                // and a mismatched name count as unavailable.
                if (_available < 0)
                {
                    Shader sh = Shader.Find(ShaderName);
                    _available = (sh != null && sh.name == ShaderName) ? 1 : 0;
                    if (_available == 0)
                        Debug.Log("[ProceduralPyrotechnics] Raymarch shader '" + ShaderName +
                                  "' not found (Shabby or the .shab bundle is missing); using particle explosions.");
                    else
                        Debug.Log("[ProceduralPyrotechnics] Raymarch shader loaded; using the volumetric fireball.");
                }
                return _available == 1;
            }
        }

        // Shared cube mesh.
        public static Mesh SharedCube { get { return CubeMesh(); } }

        private static Material SharedMaterial()
        {
            // Created on first use and shared by every fireball; per-instance differences come
            // only from property blocks.
            if (_material == null)
            {
                _material = new Material(Shader.Find(ShaderName));
                _material.name = "ProceduralPyrotechnicRaymarch";
            }
            return _material;
        }

        private static Mesh CubeMesh()
        {
            if (_cubeMesh == null)
            {
                // Borrow the mesh of a primitive cube; the temporary object is destroyed.
                GameObject proto = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _cubeMesh = proto.GetComponent<MeshFilter>().sharedMesh;
                Destroy(proto);
            }
            return _cubeMesh;
        }

        private static Mesh _cubeMesh;
        private static Material _material;
        private static int _available = -1;
        private static int _activeCount;
        public static int ActiveCount { get { return _activeCount; } }

        /// <summary>
        /// Each Acquire here is matched by the Release in OnDestroy.
        /// </summary>
        private void Awake()
        {
            CameraDepthLease.Acquire();
            _activeCount++;
        }

        private void OnDestroy()
        {
            if (_composited && RaymarchCompositor.Instance != null) RaymarchCompositor.Instance.Remove(this);
            // Max keeps the count from going below zero.
            _activeCount = Mathf.Max(0, _activeCount - 1);
            CameraDepthLease.Release();
        }
    }
}
