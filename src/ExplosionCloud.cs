/*
 * Renders one explosion as a ray-marched cloud on a cube proxy and keeps its shader inputs current
 * for its lifetime. Create builds a holder scaled to the blast radius with a child cube, and Build
 * seeds a BlastModel, fixed uniforms in one property block, an optional fire light and, if
 * engaged, the compositor hand-off. Each frame Update advances the age and UpdateUniforms
 * evaluates the model at age over DynSeconds, packs lobes, resizes the proxy to the model's bounds
 * and pushes the block. Once the model reports dead the object is destroyed. Static state holds
 * one noise volume, generated on the thread pool and uploaded on first material request, plus
 * helpers for air and lighting that BlastSite.Sense also calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace ProceduralPyrotechnics
{
    /// <summary>
    /// Holds the colour-only cloud's opt-in camera-depth write (<see cref="Settings.RaymarchDepthOcclusion"/>)
    /// so the shell stops marching where terrain is, through one owned, reference-counted lease instead of
    /// flipping every camera independently.
    /// Acquire/Release must happen on the main thread.
    /// </summary>
    internal static class CameraDepthLease
    {
        /// <summary>
        /// Number of current holders. Acquire increments it even when the setting is off, so every
        /// Acquire needs a matching Release, as Awake and OnDestroy provide.
        /// </summary>
        private static int _leases;
        /// <summary>
        /// Only cameras whose depth flag this class switched on, so Release turns off no flag it
        /// did not set.
        /// </summary>
        private static readonly List<Camera> _camsWeSet = new List<Camera>();

        public static void Acquire()
        {
            // Postfix test: only a call that finds the count at 0 goes on to set flags. The
            // setting is therefore read only at the first acquire of each cycle.
            if (_leases++ > 0) return;                      // not the first holder: already set, or not wanted
            if (!Settings.Instance.RaymarchDepthOcclusion) return;
            _camsWeSet.Clear();
            foreach (var cam in Camera.allCameras)
            {
                // Only force the flag on, and only where it isn't already there, so cameras that
                // had it already keep it on release.
                if ((cam.depthTextureMode & DepthTextureMode.Depth) == 0) { cam.depthTextureMode |= DepthTextureMode.Depth; _camsWeSet.Add(cam); }
            }
        }

        public static void Release()
        {
            // A Release with no holders does nothing, so the count never drops below zero.
            if (_leases <= 0) return;
            if (--_leases > 0) return;                      // others still hold the lease
            for (int i = 0; i < _camsWeSet.Count; i++)      // last holder restores the cameras we changed
                if (_camsWeSet[i] != null) _camsWeSet[i].depthTextureMode &= ~DepthTextureMode.Depth;
            _camsWeSet.Clear();
        }
    }

    /// <summary>
    /// Volumetric colour‑only cloud ball: one cube proxy per cloud, ray-marched over the shared
    /// noise volume and the analytic lobe model.
    /// </summary>
    public class ExplosionCloud : MonoBehaviour, IHalfResFx
    {
        /// <summary>
        /// Shader.Find in both IsAvailable and SharedMaterial uses this name, and IsAvailable also
        /// requires the found shader to carry exactly this name.
        /// </summary>
        public const string ShaderName = "ProceduralPyrotechnics/ExplosionCloud";

        /// <summary>
        /// Edge length of the cubic noise volume: 64³ = 262,144 texels, read as 4 bytes each
        /// (1,048,576 bytes) in NoiseTexture.
        /// </summary>
        private const int NoiseSize = 64;
        private const int NoiseSeed = 1337;
        /// <summary>
        /// Sent as the w component of _NoiseXform; BoilRate scales normalized time into the w
        /// component of _Look2.
        /// </summary>
        public const float NoiseFrequency = 0.75f;
        public const float BoilRate = 0.3f;

        // ---- per‑instance state ----
        private BlastModel _model;
        private float _radius;            // visible cloud radius (world metres)
        /// <summary>
        /// Divisor that turns age in seconds into model time: with 2 s and age 3 s the model sees
        /// 1.5.
        /// </summary>
        private float _timeScale;         // dynamicSeconds (heat/forces phase)
        private float _age;
        private Transform _proxy;
        private MeshRenderer _renderer;
        private MaterialPropertyBlock _mpb;
        /// <summary>
        /// Set only when the compositor took this cloud, so OnDestroy removes it from the
        /// compositor only in that case.
        /// </summary>
        private bool _composited;
        private Light _light;
        /// <summary>
        /// Light intensity at full heat; UpdateUniforms scales it down each frame.
        /// </summary>
        private float _lightPeak;

        // ---- shared material / noise texture ----
        private static Material _material;
        private static Texture3D _noiseTex;
        private static byte[] _noiseBytes;
        /// <summary>
        /// Moves 0→1 once in PrewarmNoise, then the worker sets 2 or 3. A failed state is never
        /// retried, because only state 0 starts generation.
        /// </summary>
        private static int _noiseState; // 0 absent, 1 generating, 2 ready, 3 failed
        private static int _activeCount;

        // ------------------------------------------------------------------
        // Shader property ids
        // ------------------------------------------------------------------
        private static readonly int IdLobePos = Shader.PropertyToID("_LobePos");
        private static readonly int IdLobeState = Shader.PropertyToID("_LobeState");
        private static readonly int IdLobeRest = Shader.PropertyToID("_LobeRest");
        private static readonly int IdSmokeTint = Shader.PropertyToID("_SmokeTint");
        private static readonly int IdKind = Shader.PropertyToID("_Kind");

        private static readonly int IdLobeCount = Shader.PropertyToID("_LobeCount");
        private static readonly int IdNoiseXform = Shader.PropertyToID("_NoiseXform");
        private static readonly int IdSunDir = Shader.PropertyToID("_SunDir");
        private static readonly int IdSunColor = Shader.PropertyToID("_SunColor");
        private static readonly int IdAmbient = Shader.PropertyToID("_AmbientColor");
        private static readonly int IdLook = Shader.PropertyToID("_Look");
        private static readonly int IdLook2 = Shader.PropertyToID("_Look2");
        private static readonly int IdSteps = Shader.PropertyToID("_Steps");
        private static readonly int IdDepthOcclusion = Shader.PropertyToID("_DepthOcclusion");
        private static readonly int IdWorldToBlast = Shader.PropertyToID("_WorldToBlast");
        private static readonly int IdBlastScale = Shader.PropertyToID("_BlastScale");
        private static readonly int IdBoxMin = Shader.PropertyToID("_BoxMin");
        private static readonly int IdBoxMax = Shader.PropertyToID("_BoxMax");

        /// <summary>
        /// Cached so Shader.Find and the log run only on the first IsAvailable query.
        /// </summary>
        private static int _shaderOk = -1;   // 1 supported, 0 unsupported (Find cached)

        /// <summary>
        /// 64 floats = 16 lobe slots × 4 components, filled by BlastModel.Evaluate and copied into
        /// the 16-entry Vector4 arrays below.
        /// </summary>
        private readonly float[] _pos = new float[64];
        private readonly float[] _state = new float[64];
        private readonly float[] _rest = new float[64];
        private readonly float[] _bmin = new float[3];
        private readonly float[] _bmax = new float[3];
        private readonly Vector4[] _posV = new Vector4[16];
        private readonly Vector4[] _stateV = new Vector4[16];
        private readonly Vector4[] _restV = new Vector4[16];

        // ------------------------------------------------------------------
        // Factory (the availability check lives in the call site that picks the look).
        // ------------------------------------------------------------------
        public static ExplosionCloud Create(BlastSite site)
        {
            Settings s = Settings.Instance;
            Vector3 position = site.Position;
            Vector3 up = site.Up;
            float radius = site.Radius;

            // ---- Empty holder (scaled to the blast radius) with a child proxy ------
            var host = new GameObject("ExplosionCloud");
            host.transform.position = position;
            // Aligns local +Y with the site's up, then spins a random amount about it, so each
            // cloud gets a different heading.
            host.transform.rotation = Quaternion.FromToRotation(Vector3.up, up)
                * Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.up);
            // With the holder scaled by the radius, model positions, bounds and the proxy
            // transform are all in units of one radius.
            host.transform.localScale = Vector3.one * radius;

            var proxy = new GameObject("ExplosionCloudProxy");
            proxy.transform.SetParent(host.transform, false);
            proxy.AddComponent<MeshFilter>().sharedMesh = RaymarchExplosion.SharedCube;
            var mr = proxy.AddComponent<MeshRenderer>();
            mr.sharedMaterial = SharedMaterial();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;

            // Unity runs Awake inside AddComponent here, so the depth lease and active count are
            // taken before Build runs.
            var cloud = host.AddComponent<ExplosionCloud>();
            cloud._proxy = proxy.transform;
            cloud._renderer = mr;
            cloud._radius = radius;
            // Build needs _proxy, _renderer and _radius assigned above.
            cloud.Build(site, s);
            return cloud;
        }

        private void Build(BlastSite site, Settings s)
        {
            Vector3 position = site.Position;
            Vector3 up = site.Up;
            CelestialBody body = site.Body;
            float atmo = site.Atmosphere;
            BlastProfile prof = site.Profile;

            // Per-cloud random seed; ground depth is in radii, with 0 meaning none was found.
            _model = new BlastModel(UnityEngine.Random.Range(1, int.MaxValue), s.CloudLobes,
                atmo, site.GroundDepthRadii, s.CloudSmokeTime, prof);
            _timeScale = site.DynSeconds;

            Lighting(position, up, body, atmo, out Vector3 sun, out float sunVis, out Color sunCol, out Color ambient);
            // The sun direction is rotated into the holder's frame to match the blast-space shader
            // inputs.
            Vector3 sunLocal = Quaternion.Inverse(transform.rotation) * sun;

            // ---- Fixed uniforms --------------
            _mpb = new MaterialPropertyBlock();
            _renderer.GetPropertyBlock(_mpb);
            _mpb.SetFloat(IdLobeCount, _model.Count);
            _mpb.SetVector(IdSunDir, new Vector4(sunLocal.x, sunLocal.y, sunLocal.z, sunVis));
            _mpb.SetVector(IdSunColor, sunCol);
            _mpb.SetVector(IdAmbient, ambient);
            // Density is the settings value times the profile's: 2 and a profile of 4 give 2 × 3
            // (clamped) = 6.
            _mpb.SetVector(IdLook, new Vector4(
                Mathf.Clamp(s.CloudFireBrightness, 0f, 5f),
                Mathf.Clamp(s.CloudSmokeAlbedo, 0.02f, 1.5f),
                Mathf.Clamp(s.CloudSmokeDensity, 0.05f, 5f) * Mathf.Clamp(prof.SmokeDensity, 0.2f, 3f),
                atmo));
            _mpb.SetVector(IdSmokeTint, new Vector4(prof.SmokeR, prof.SmokeG, prof.SmokeB,
                Mathf.Clamp01(prof.Soot)));
            _mpb.SetFloat(IdSteps, Mathf.Clamp(s.CloudSteps, 8, 48));
            _mpb.SetFloat(IdDepthOcclusion, s.RaymarchDepthOcclusion ? 1f : 0f);
            _mpb.SetFloat(IdBlastScale, _radius);

            // Fire's orange light (black smoke casts none).
            if (s.EnableLight && FxBudget.TakeLight())
            {
                var lo = new GameObject("ExplosionCloudLight");
                lo.transform.SetParent(transform, false);
                _light = lo.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.renderMode = LightRenderMode.ForcePixel;
                _light.range = _radius * 7f;
                // Example: intensity 1, radius 6 → 2; Fire 0.5 → 0.675; FlameClear 0.5 → 0.7; peak
                // = 1 × 2 × 0.675 × 0.7 ≈ 0.95.
                _lightPeak = s.LightIntensity
                           * Mathf.Clamp(_radius / 3f, 0.6f, 3f) * Mathf.Lerp(0.35f, 1f, prof.Fire)
                           * (1f - 0.6f * prof.FlameClear);    // thin fuel burns clear: less flame, less light
            }
            // First push, so the per-frame uniforms and proxy bounds exist before the first frame
            // renders.
            UpdateUniforms();

            // When the raymarch compositor is engaged it draws the cloud, so this renderer is hidden
            // from the first frame on and the cloud is handed to the compositor.
            if (RaymarchCompositor.Engaged && RaymarchCompositor.Instance != null)
            {
                // The renderer is hidden, but UpdateUniforms keeps running, so the block passed to
                // DrawHalfRes stays current.
                _renderer.enabled = false;
                _composited = true;
                RaymarchCompositor.Instance.Add(this);
            }
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // The model's alive flag is the only end of the cloud's lifetime.
            if (!UpdateUniforms())
                Destroy(gameObject);
        }

        // -------------------- Per-frame uniform push -------------------------------

        private bool UpdateUniforms()
        {
            float tNorm = _age / _timeScale;

            // One analytic evaluation per frame drives the lobe lists and the bounds.
            bool alive = _model.Evaluate(tNorm, _pos, _state, _rest, _bmin, _bmax);

            // ---- Pack the lobe arrays: centre, state, rest ----
            const int LobeSlots = 16;               // the shader's vec4 array size (fixed)
            float meanH = 0f;
            // All 16 slots are copied regardless of count; mean height averages the y of the first
            // Count lobes only, e.g. 0.2, 0.4, 0.6 → 0.4.
            for (int i = 0; i < LobeSlots; i++)
            {
                int k4 = i * 4;
                _posV[i] = new Vector4(_pos[k4], _pos[k4 + 1], _pos[k4 + 2], _pos[k4 + 3]);
                _stateV[i] = new Vector4(_state[k4], _state[k4 + 1], _state[k4 + 2], _state[k4 + 3]);
                _restV[i] = new Vector4(_rest[k4], _rest[k4 + 1], _rest[k4 + 2], _rest[k4 + 3]);
                if (i < _model.Count) meanH += _pos[k4 + 1];
            }
            meanH /= _model.Count;

            // The box is the proxy: size and centre both come from the model's per-frame bound.
            var boxMin = new Vector3(_bmin[0], _bmin[1], _bmin[2]);
            var boxMax = new Vector3(_bmax[0], _bmax[1], _bmax[2]);
            // Proxy centred on the bound's midpoint and stretched to its size, in holder units
            // (radii).
            _proxy.localPosition = (boxMin + boxMax) * 0.5f;
            _proxy.localScale = boxMax - boxMin;

            Transform hostTr = transform;
            // Built from the holder's position, rotation and radius scale, so its inverse maps
            // world points into blast units for the shader.
            Matrix4x4 worldToBlast = Matrix4x4.TRS(hostTr.position, hostTr.rotation,
                Vector3.one * _radius).inverse;

            _mpb.SetVectorArray(IdLobePos, _posV);
            _mpb.SetVectorArray(IdLobeState, _stateV);
            _mpb.SetVectorArray(IdLobeRest, _restV);
            _mpb.SetVector(IdNoiseXform, new Vector4(_model.NoiseOffsetX,
                _model.NoiseOffsetY, _model.NoiseOffsetZ, NoiseFrequency));
            _mpb.SetVector(IdKind, new Vector4(_model.Profile.FlameClear, tNorm, 0f, 0f));
            // y is the model's fade, z the mean lobe height, w the boil phase, e.g. tNorm 2 → 0.6.
            _mpb.SetVector(IdLook2, new Vector4(1f, _model.Fade(tNorm), meanH, tNorm * BoilRate));
            _mpb.SetMatrix(IdWorldToBlast, worldToBlast);
            _mpb.SetVector(IdBoxMin, boxMin);
            _mpb.SetVector(IdBoxMax, boxMax);

            // The same block is handed to DrawHalfRes, so both paths draw with identical inputs.
            _renderer.SetPropertyBlock(_mpb);

            // Light: follows the fire's rise and fades with its heat; dropped once the fire is out.
            if (_light != null)
            {
                // Intensity follows heat squared, so heat 0.5 gives a quarter of the peak. Perlin
                // flicker keeps the factor near 0.85–1.0, and colour shifts from deep orange at
                // heat 0 to paler orange at heat 1.
                float heat = _model.MeanHeat(tNorm);
                float flicker = 0.85f + 0.15f * Mathf.PerlinNoise(_age * 9f, 0.37f);
                _light.intensity = _lightPeak * heat * heat * flicker;
                _light.color = Color.Lerp(new Color(1.0f, 0.36f, 0.08f), new Color(1.0f, 0.66f, 0.32f), heat);
                // The light rides up the holder's local axis with the model's rise, in radii.
                _light.transform.localPosition = new Vector3(0f, _model.NoiseRise(tNorm), 0f);
                // Below 0.02 heat the light is destroyed and its budget slot returned. Nulling
                // _light stops OnDestroy from returning the slot a second time.
                if (heat < 0.02f && _light.enabled)
                {
                    _light.enabled = false;
                    Destroy(_light.gameObject);
                    _light = null;
                    FxBudget.ReleaseLight();
                }
            }
            return alive;
        }

        // ------------------------------------------------------------------
        // Half-res volumetric pass (IHalfResFx): one proxy-cube draw at the model's bounds.
        // ------------------------------------------------------------------
        public void DrawHalfRes(UnityEngine.Rendering.CommandBuffer cmd)
        {
            // Same cube, material and block as the normal renderer, placed by the proxy's world
            // matrix; submesh 0, pass 0.
            cmd.DrawMesh(RaymarchExplosion.SharedCube, _proxy.localToWorldMatrix,
                SharedMaterial(), 0, 0, _mpb);
        }

        /// <summary>The point used to sort this cloud: the proxy's centre, or the holder's while there is no proxy.</summary>
        public Vector3 SortCenter
        {
            get
            {
                if (_proxy == null)
                    return transform.position;
                return _proxy.position;
            }
        }

        // -------------------- Shared environment helpers -------------------------------

        internal static float AtmosphereAt(Vector3 position, CelestialBody body)
        {
            // Without an atmosphere the result is 0; otherwise 1 − e^(−3·p/p0). At sea-level
            // pressure that is ≈ 0.95, at half of it ≈ 0.78.
            if (body == null || !body.atmosphere) return 0f;
            double altitude = body.GetAltitude(position);
            double atm = body.GetPressure(altitude) / BlastMix.SeaLevelKPa;
            return Mathf.Clamp01(1f - Mathf.Exp(-3f * (float)atm));
        }

        internal static float GroundDepth(Vector3 position, Vector3 up, float radius)
        {
            // Cast from the top of the ball down over 3.5 radii, on the same layer mask as
            // BlastSite.Sense. A hit 3r below the top gives (3r − r)/r = 2, any hit inside the
            // ball gives 0.05, and a miss gives 0.
            if (Physics.Raycast(position + up * radius, -up, out var hit, radius * 3.5f, 32768))
                return Mathf.Max(0.05f, (hit.distance - radius) / radius);
            return 0f;
        }

        internal static void Lighting(Vector3 position, Vector3 up, CelestialBody body, float atmo,
            out Vector3 toSun, out float sunVis, out Color sunCol, out Color ambient)
        {
            // Fixed direction, used only when no sun body is available.
            toSun = new Vector3(-0.3f, 0.7f, -0.6f).normalized;
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (sun != null)
                toSun = ((Vector3)(sun.position - (Vector3d)position)).normalized;

            sunVis = 1f;
            float sunUp = Vector3.Dot(up, toSun);
            if (body != null)
            {
                // Is the body itself between us and the sun?
                Vector3 toCentre = (Vector3)(body.position - (Vector3d)position);
                // Ray–sphere test: along is how far the body's centre lies along the sun ray, and
                // missSq is the squared distance from the centre to that ray. The sun is hidden
                // when the body lies ahead and the ray passes inside its radius.
                float along = Vector3.Dot(toCentre, toSun);
                float missSq = toCentre.sqrMagnitude - along * along;
                float bodyR = (float)body.Radius;
                if (along > 0f && missSq < bodyR * bodyR) sunVis = 0f;
                // With air, the sun also fades smoothly as it sinks from 0.08 to −0.1 of the local
                // up. Airless bodies get no such horizon fade.
                if (atmo > 0f)
                    sunVis *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.1f, 0.08f, sunUp));
            }

            // Low sun through air reddens and dims.
            float redden = atmo * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.35f, sunUp)));
            sunCol = Color.Lerp(new Color(1f, 0.96f, 0.9f), new Color(1f, 0.55f, 0.3f), redden) * (1f - 0.3f * redden);
            float skyLight = sunVis * Mathf.Clamp01(sunUp * 2f + 0.3f);
            // The sky term needs both air and sun, e.g. full at sunUp 0.35. The constant floor
            // keeps ambient from reaching black at night or without air.
            ambient = new Color(0.3f, 0.36f, 0.46f) * (atmo * skyLight) + new Color(0.05f, 0.05f, 0.06f);
        }

        // -------------------- Shared noise volume / material -------------------------------

        public static void PrewarmNoise()
        {
            // Only the caller that moves the state from 0 to 1 queues work; later calls return at
            // once.
            if (Interlocked.CompareExchange(ref _noiseState, 1, 0) != 0) return;
            // Only the byte array is produced off the main thread. NoiseTexture turns it into a
            // texture on first material request.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    _noiseBytes = NoiseVolume.Generate(NoiseSize, NoiseSeed);
                    Interlocked.Exchange(ref _noiseState, 2);
                }
                catch (Exception ex)
                {
                    Interlocked.Exchange(ref _noiseState, 3);
                    Debug.LogError("[ProceduralPyrotechnics] Noise volume generation failed: " + ex);
                }
            });
        }

        /// <summary>
        /// The first query starts noise generation, so the property keeps returning false until the
        /// volume is ready.
        /// </summary>
        public static bool IsAvailable
        {
            get
            {
                if (_shaderOk < 0)
                {
                    Shader shader = Shader.Find(ShaderName);
                    _shaderOk = shader != null && shader.name == ShaderName && shader.isSupported ? 1 : 0;
                    Debug.Log(_shaderOk == 1
                        ? "[ProceduralPyrotechnics] Procedural cloud explosion active."
                        : "[ProceduralPyrotechnics] Cloud shader 'ProceduralPyrotechnics/ExplosionCloud' not found or unsupported (older .shab?); using the older looks.");
                }
                if (_shaderOk == 0) return false;
                PrewarmNoise();
                return _noiseState == 2;
            }
        }

        internal static Material SharedMaterial()
        {
            // Built once and shared by every cloud, with the noise texture bound at creation.
            if (_material == null)
            {
                _material = new Material(Shader.Find(ShaderName)) { name = "ProceduralPyrotechnicCloud" };
                _material.SetTexture("_NoiseTex", NoiseTexture());
            }
            return _material;
        }

        private static Texture3D NoiseTexture()
        {
            if (_noiseTex != null) return _noiseTex;

            byte[] bytes = _noiseBytes;
            // Four bytes per texel, read as RGBA in order.
            var pixels = new Color32[NoiseSize * NoiseSize * NoiseSize];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);

            var tex = new Texture3D(NoiseSize, NoiseSize, NoiseSize, TextureFormat.RGBA32, false);
            tex.name = "ProceduralPyrotechnicNoise";
            // Repeat wrap lets the noise offsets sent in _NoiseXform move the sample point across
            // the volume's edges.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(pixels);
            // Uploads without mipmaps and marks the texture no longer readable. The byte array is
            // then dropped, since the texture is cached from here on.
            tex.Apply(false, true);
            _noiseTex = tex;
            _noiseBytes = null;
            return tex;
        }

        // -------------------- Lifetime -------------------------------

        public static int ActiveCount
        {
            get { return _activeCount; }
        }

        private void Awake()
        {
            CameraDepthLease.Acquire();
            // Counterpart of the decrement in OnDestroy; the count is clamped there so it never
            // goes negative.
            _activeCount++;
        }

        private void OnDestroy()
        {
            if (_composited && RaymarchCompositor.Instance != null)
                RaymarchCompositor.Instance.Remove(this);
            _activeCount = Mathf.Max(0, _activeCount - 1);
            // Still non-null only if the light outlived the fire fade, so its budget slot is
            // returned here instead.
            if (_light != null)
                FxBudget.ReleaseLight();
            CameraDepthLease.Release();
        }
    }
}
