using UnityEngine;

namespace ProceduralPyrotechnics
{
    /// <summary>
    /// The animated part of a blast: a short-lived plume of buoyant puffs built from the lobes of a <see cref="BlastModel"/>.
    /// Lobe positions and radii are evaluated in this transform's local frame, converted to world positions and handed
    /// to two child particle systems (an alpha-blended puff atlas and an additive glow). The cloud destroys itself
    /// once the model stops emitting.
    /// </summary>
    public class ParticleCloud : MonoBehaviour
    {
        const int PuffsPerLobe = 9, CorePuffs = 14;

        BlastModel _model;
        float _radius;        // puff local radii -> world size
        float _timeScale;     // dynamics span (BlastSite.DynSeconds)
        float _age;
        Vector3 _sunLocal;    // sun direction, fixed at spawn and expressed in this transform's local frame
        float _sunVis;        // direct-sun visibility
        Color _sunCol;        // direct-sun colour at the blast
        Color _ambient;       // diffuse skylight colour
        float _albedo;        // tuning: smoke albedo
        float _fireGain;      // tuning: fireball brightness
        float _density;       // tuning: smoke opacity
        float _atmo;          // atmosphere fraction 0..1 (0 = airless)
        ParticleSystem _puffs, _glow;               // the smoke is alpha-blended, the glow additive
        ParticleSystem.Particle[] _puffBuf, _glowBuf;
        // Per-puff layout (constant): which lobe a puff belongs to, its direction and size within that lobe.
        int[] _lobeOf;
        Vector3[] _offset;
        float[] _sizeF, _jitter;
        float _soot; // 0..1: how much the plume's unlit parts are darkened
        Color _smokeTint = Color.white; // substance smoke tint

        // Model buffers: four floats per lobe (up to 16 lobes); _pos holds x, y, z and radius.
        readonly float[] _pos = new float[64], _state = new float[64], _rest = new float[64];
        readonly float[] _bmin = new float[3], _bmax = new float[3];

        static Material _puffMat, _glowMat;
        static Texture2D _puffTex, _glowTex;

        /// <summary>Create and configure the cloud from a site seeded for animation</summary>
        public static ParticleCloud Create(BlastSite site)
        {
            var s = Settings.Instance;
            Vector3 pos = site.Position, up = site.Up;
            float radius = site.Radius;

            var go = new GameObject("ParticleCloud");
            go.transform.position = pos;
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, up) * Quaternion.AngleAxis(Random.value * 360f, Vector3.up);
            go.transform.localScale = Vector3.one * radius;
            var cloud = go.AddComponent<ParticleCloud>();
            cloud.Build(site, s);
            return cloud;
        }

        void Build(BlastSite site, Settings s)
        {
            Vector3 pos = site.Position, up = site.Up;
            var body = site.Body;
            float radius = site.Radius;
            _radius = radius;
            _atmo = site.Atmosphere;
            var prof = site.Profile;
            _model = new BlastModel(Random.Range(1, int.MaxValue), s.CloudLobes, _atmo, site.GroundDepthRadii, s.CloudSmokeTime, prof);
            _timeScale = site.DynSeconds;
            _smokeTint = new Color(prof.SmokeR, prof.SmokeG, prof.SmokeB);
            _soot = Mathf.Clamp01(prof.Soot);

            // Sun and ambient at this spot, fixed for the cloud's life.
            ExplosionCloud.Lighting(pos, up, body, _atmo, out var sunDir, out _sunVis, out _sunCol, out _ambient);
            _sunLocal = Quaternion.Inverse(transform.rotation) * sunDir;

            _albedo = Mathf.Clamp(s.CloudSmokeAlbedo, 0.02f, 1.5f);
            _fireGain = Mathf.Clamp(s.CloudFireBrightness, 0f, 5f);
            _density = Mathf.Clamp(s.CloudSmokeDensity, 0.05f, 5f) * Mathf.Clamp(prof.SmokeDensity, 0.2f, 3f);

            int total = CorePuffs + (_model.Count - 1) * PuffsPerLobe;
            _lobeOf = new int[total]; _offset = new Vector3[total]; _sizeF = new float[total]; _jitter = new float[total];
            int p = 0;
            for (int l = 0; l < _model.Count; l++)
            {
                int n = l == 0 ? CorePuffs : PuffsPerLobe;
                for (int k = 0; k < n; k++)
                {
                    _lobeOf[p] = l;
                    // Mostly interior puffs of modest, similar size: the mass reads as one continuous body.
                    _offset[p] = Random.onUnitSphere * Mathf.Lerp(0.35f, 0.85f, Mathf.Sqrt(Random.value));
                    _sizeF[p] = Random.Range(0.75f, 1.25f);
                    // Per-puff brightness jitter, kept in a narrow range.
                    _jitter[p] = Random.Range(0.6f, 1.25f);
                    p++;
                }
            }

            _puffs = NewSystem("Puffs", PuffMaterial(), total, atlas: true);
            _glow = NewSystem("Glow", GlowMaterial(), 16, atlas: false);
            _puffBuf = new ParticleSystem.Particle[total];
            _glowBuf = new ParticleSystem.Particle[16];
            for (int i = 0; i < total; i++)
            {
                _puffBuf[i].rotation = Random.value * 360f;
                _puffBuf[i].randomSeed = (uint)Random.Range(1, int.MaxValue);
                // Particles are rewritten every frame; give them long lives so nothing ages out
                // between SetParticles calls.
                _puffBuf[i].startLifetime = _puffBuf[i].remainingLifetime = 1000f;
            }
            for (int i = 0; i < _glowBuf.Length; i++) _glowBuf[i].startLifetime = _glowBuf[i].remainingLifetime = 1000f;

            UpdateParticles();
        }

        void LateUpdate()
        {
            _age += Time.deltaTime;
            if (!UpdateParticles()) Destroy(gameObject);
        }

        /// <summary>Writes the particle buffers for the current age; false once the model has finished</summary>
        bool UpdateParticles()
        {
            float norm = _age / _timeScale; // age in model units
            bool emitting = _model.Evaluate(norm, _pos, _state, _rest, _bmin, _bmax);

            var t = transform;
            int n = _model.Count;
            float scale = _model.Fade(norm); // last-moment fade-out

            Vector3 cloudCentre = Vector3.zero;
            for (int l = 0; l < n; l++) cloudCentre += Lobe(l);
            cloudCentre /= n;

            for (int i = 0; i < _puffBuf.Length; i++)
            {
                int l = _lobeOf[i], h = l * 4;
                Vector3 c = Lobe(l);
                float r = _pos[h + 3];                         // lobe radius
                float hot = _state[h];                          // lobe heat
                float smoke = _state[h + 1] * _density;         // lobe smoke amount
                Vector3 o = _offset[i];                       // offset of this puff within its lobe

                Vector3 pos = c + o * r;
                float radial = 1f - o.magnitude;
                float geoHot = Mathf.Clamp01(1.35f - hot * 1.35f);
                float diff = Mathf.Clamp01(hot * Mathf.Lerp(0.6f + 0.4f * radial, radial, geoHot) * _jitter[i] * 0.9f);
                // Blend from lit smoke to fire colour as the puff heat rises through 0.22..0.55.
                float wrap = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.22f, 0.55f, diff));
                Vector3 softN = o.normalized * 0.5f; // softened ball normal
                // Shading normal: the puff's direction from the cloud centre plus the softened ball normal,
                // lit by the sun, the sky from above and an orange glow from the hot lobes nearby.
                Vector3 normal, sideN; float dotNS, tintOrange;
                Vector3 side = pos - cloudCentre;
                sideN = softN + side.normalized; normal = sideN.normalized;
                dotNS = _sunVis * Mathf.Clamp01(Vector3.Dot(normal, _sunLocal) * 0.6f + 0.4f);
                float skyG = 0.6f + 0.4f * normal.y;
                tintOrange = 0f;
                for (int l2 = 0; l2 < n; l2++)
                {
                    int h2 = l2 * 4; float hot2 = _state[h2];
                    if (hot2 < 0.02f) continue;
                    float r2 = _pos[h2 + 3]; r2 *= r2;
                    tintOrange += hot2 * hot2 * r2 / ((pos - Lobe(l2)).sqrMagnitude + 0.35f * r2);
                }

                Color smokeC = Color.Lerp(Color.white, new Color(0.42f, 0.36f, 0.32f), Mathf.Clamp01(hot * 2.5f)); // scorched tint where the lobe is hot
                smokeC *= _smokeTint * (1f - 0.30f * _soot * (1f - wrap)); // soot darkens only the unlit parts
                Color litSmoke = _albedo * smokeC * (_sunCol * dotNS + _ambient * skyG + new Color(1f, 0.36f, 0.07f) * (tintOrange * 0.6f)) * Mathf.Lerp(0.55f, 1f, _atmo);
                Color col = Color.Lerp(litSmoke, FireColor(diff) * Mathf.Max(0.2f, _fireGain), wrap);
                // Opacity: smoke amount, feathered towards the lobe edge, times the fade-out.
                col.a = Mathf.Clamp01(smoke * 1.15f) * Mathf.Lerp(0.55f, 1f, radial) * scale;

                float size = 2f * r * _sizeF[i] * 0.78f;
                // Ground truncation: a puff reaching below the floor is shrunk and lifted so it stands on the ground.
                if (!float.IsInfinity(_model.GroundDepth))
                {
                    float floorY = -_model.GroundDepth;         // floor in the local frame
                    float above = pos.y - floorY;               // puff centre above the floor
                    if (above < size * 0.35f)
                    {
                        size = Mathf.Max(size * 0.5f, above / 0.35f);
                        pos.y = floorY + size * 0.35f;          // re-centre at the stand-off height
                    }
                }

                _puffBuf[i].position = t.TransformPoint(pos); // world-space system: write world positions
                _puffBuf[i].startSize = size * _radius;
                _puffBuf[i].startColor = Clamp(col);
                _puffBuf[i].remainingLifetime = 1000f;
            }
            _puffs.SetParticles(_puffBuf, _puffBuf.Length);

            // Additive glow over every lobe that is still hot.
            int emitted = 0;
            for (int l = 0; l < n; l++)
            {
                int h = l * 4;
                float hotL = _state[h];
                if (hotL < 0.03f) continue;
                Color g = FireColor(hotL) * (hotL * hotL * 0.45f * _fireGain);
                g.a = 1f;
                _glowBuf[emitted].position = t.TransformPoint(Lobe(l));
                _glowBuf[emitted].startSize = 2f * _pos[h + 3] * _radius;   // lobe diameter in world units
                _glowBuf[emitted].startColor = Clamp(g);
                _glowBuf[emitted].remainingLifetime = 1000f;
                emitted++;
            }

            _glow.SetParticles(_glowBuf, emitted);
            return emitting;
        }

        Vector3 Lobe(int i) { int h = i * 4; return new Vector3(_pos[h], _pos[h + 1], _pos[h + 2]); }

        /// <summary>Heat 0..1 to a fire colour, scaled down so no channel exceeds 1</summary>
        static Color FireColor(float T)
        {
            float lum = T * T;
            float red = Mathf.Clamp01(T * 2.4f + 0.1f), green = Mathf.Clamp01(lum * 1.15f + T * 0.14f - 0.03f), blue = Mathf.Clamp01(lum * lum * lum * 1.1f - 0.05f);
            float th = Mathf.Clamp01((T - 0.1f) / 0.4f);
            float gain = th * th * (3f - 2f * th) * 0.8f + lum * lum * 1.9f;
            var col = new Color(red * gain, green * gain, blue * gain);
            float m = Mathf.Max(col.r, Mathf.Max(col.g, col.b));
            if (m > 1f) col /= m;
            return col;
        }

        static Color32 Clamp(Color c) => new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), Mathf.Clamp01(c.a));

        /// <summary>
        /// World-space particle child driven by SetParticles only; <paramref name="atlas"/> picks a random frame of the
        /// 2x2 puff sheet per particle.
        /// </summary>
        ParticleSystem NewSystem(string name, Material mat, int max, bool atlas)
        {
            var g = new GameObject(name);
            g.transform.SetParent(transform, false);
            var ps = g.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.startSpeed = 0f;
            var emission = ps.emission;
            emission.enabled = false;
            if (atlas) // the 2x2 puff sheet; the glow uses one texture
                ProceduralPyrotechnic.UseAtlas(ps);
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.material = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sortMode = ParticleSystemSortMode.Distance;
            r.maxParticleSize = 10f;
            ps.Play();
            return ps;
        }

        /// <summary>Shared alpha-blended puff material with the generated puff atlas</summary>
        internal static Material PuffMaterial()
        {
            if (_puffMat == null)
                _puffMat = new Material(ProceduralPyrotechnic.AlphaParticleShader()) { mainTexture = PuffAtlas() };
            return _puffMat;
        }

        /// <summary>Shared glow material: soft dot texture, additive blend</summary>
        internal static Material GlowMaterial()
        {
            if (_glowMat == null)
                _glowMat = new Material(ProceduralPyrotechnic.AdditiveParticleShader()) { mainTexture = GlowTexture() };
            return _glowMat;
        }

        /// <summary>Shared 2x2 puff sheet generated once: four white lumps with a noisy edge in alpha
        /// and a soft ball shade in luminance.
        /// </summary>
        static Texture2D PuffAtlas()
        {
            if (_puffTex != null) return _puffTex;
            const int n = 256, cell = n / 2;
            var tex = new Texture2D(n, n, TextureFormat.ARGB32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            var pix = new Color[n * n];
            float mid = (cell - 1) * 0.5f;
            for (int i = 0; i < 4; ++i)
            {
                int ox = (i % 2) * cell, oy = (i / 2) * cell;
                float seedX = 13.7f * i + 3.1f, seedY = 7.9f * i + 11.3f;
                for (int y = 0; y < cell; ++y)
                    for (int x = 0; x < cell; ++x)
                    {
                        float nx = (x - mid) / mid, ny = (y - mid) / mid;
                        float r = Mathf.Sqrt(nx * nx + ny * ny);
                        float n1 = Fbm(x / (float)cell * 4f + seedX, y / (float)cell * 4f + seedY); // 0..1
                        // alpha: noisy round silhouette; luminance: soft ball shade sqrt(1-r²) plus noise.
                        float lob = Mathf.Clamp01((0.62f + 0.38f * n1 - r) / 0.22f);
                        lob = lob * lob * (3f - 2f * lob);
                        float lum = Mathf.Clamp01(0.72f + 0.28f * Mathf.Sqrt(Mathf.Max(0f, 1f - r * r)) + (n1 - 0.5f) * 0.25f);
                        pix[(oy + y) * n + ox + x] = new Color(lum, lum, lum, lob);
                    }
            }
            tex.SetPixels(pix);
            tex.Apply(true);
            _puffTex = tex;
            return tex;
        }

        /// <summary>One soft white-dot texture shared by all glow particles</summary>
        static Texture2D GlowTexture()
        {
            if (_glowTex != null) return _glowTex;
            const int n = 64;
            var tex = new Texture2D(n, n, TextureFormat.ARGB32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            float mid = (n - 1) * 0.5f;
            for (int y = 0; y < n; ++y)
                for (int x = 0; x < n; ++x)
                {
                    float dist = Mathf.Sqrt((x - mid) * (x - mid) + (y - mid) * (y - mid)) / mid;
                    float a = Mathf.Exp(-dist * dist * 4.5f) * Mathf.Clamp01((1f - dist) * 4f);
                    tex.SetPixel(x, y, new Color(a, a, a, a));
                }
            tex.Apply(true);
            _glowTex = tex;
            return tex;
        }

        static float Fbm(float x, float y)
        {
            float sum = 0f, amp = 0.5f, freq = 1f;
            for (int k = 0; k < 4; ++k) { sum += amp * Mathf.PerlinNoise(x * freq, y * freq); freq *= 2f; amp *= 0.5f; }
            return sum / 0.9375f; // sum of the amplitudes: keep the 0..1 range
        }
    }
}
