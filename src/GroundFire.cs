using System.Collections.Generic;
using UnityEngine;

namespace ProceduralPyrotechnics
{
    // A patch of burning fuel on the ground under a blast: the fuel the fireball could not burn, spilled
    // where there is ground to hold it and oxygen to keep it going. It crackles, heats the air over it,
    // burns for a time that grows with the spilled mass, then fades out.
    public class GroundFire : MonoBehaviour
    {
        private const float FadeSeconds = 2f;
        private const float MinSpilledKg = 0.5f;

        private static readonly List<GroundFire> Live = new List<GroundFire>();
        private static Material _flameMat;
        private static AudioClip _clip;

        private ParticleSystem _flames;
        private AudioSource _crackle;
        private float _age, _life, _rate, _emitted, _volume;

        public static void Spawn(BlastSite site)
        {
            Settings s = Settings.Instance;
            if (site.GroundDist < 0f || site.GroundIsWater || !site.Oxygen)
                return; // no solid ground under it, or no air to burn in
            if (site.GroundDist > site.Radius)
                return; // the fireball is too high above the ground to reach it

            // What the blast could not burn, less the inert gas: spilled fuel.
            float spilled = site.Mix.VapourMass(site.Oxygen, site.Atmosphere) - site.Mix.Gas;
            if (spilled < MinSpilledKg)
                return;

            while (Live.Count >= Mathf.Max(1, s.MaxGroundFires))
            {
                GroundFire oldest = Live[0];
                Live.RemoveAt(0);
                if (oldest != null) Destroy(oldest.gameObject);
            }

            GameObject go = new GameObject("ProceduralPyrotechnicGroundFire");
            go.transform.position = site.GroundPoint;
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, site.GroundNormal);
            GroundFire fire = go.AddComponent<GroundFire>();
            fire.Build(site, spilled, s);
            Live.Add(fire);
        }

        private void Build(BlastSite site, float spilledKg, Settings s)
        {
            float cbrt = Mathf.Pow(spilledKg, 1f / 3f);
            float size = Mathf.Clamp(1.5f * cbrt, 1f, Mathf.Max(1f, site.Radius));
            _life = Mathf.Max(FadeSeconds + 1f, (8f + 6f * cbrt) * Mathf.Max(0.05f, s.GroundFireDuration));

            _flames = gameObject.AddComponent<ParticleSystem>();
            _flames.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = _flames.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.5f + size * 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.35f, size * 0.7f);
            main.maxParticles = 256;
            main.gravityModifier = -0.15f; // hot gas rises
            ParticleSystem.EmissionModule em = _flames.emission;
            em.enabled = false; // emitted by hand as the fire burns down
            ParticleSystem.ShapeModule sh = _flames.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = size;
            ParticleSystemRenderer r = GetComponent<ParticleSystemRenderer>();
            r.material = FlameMaterial();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sortMode = ParticleSystemSortMode.Distance;
            _flames.Play();
            _rate = 20f + 25f * size;

            _crackle = gameObject.AddComponent<AudioSource>();
            _crackle.clip = FireClip();
            _crackle.loop = true;
            _crackle.playOnAwake = false;
            _crackle.spatialBlend = 1f;
            _crackle.rolloffMode = AudioRolloffMode.Logarithmic;
            _crackle.minDistance = Mathf.Max(5f, size * 3f);
            _crackle.maxDistance = Mathf.Max(_crackle.minDistance + 1f, s.SoundMaxDistance * 0.2f);
            _volume = Mathf.Clamp01(0.35f + 0.1f * cbrt) * Mathf.Clamp01(GameSettings.SHIP_VOLUME);
            _crackle.volume = _volume;
            if (s.EnableSound) _crackle.Play();

            // The air over the patch stays hot while it burns.
            BlastDamage.AddHeatZone(site.GroundPoint + site.GroundNormal * size * 0.5f, size * 2f, 60f, _life);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float fade = 1f - Mathf.Clamp01((_age - (_life - FadeSeconds)) / FadeSeconds);
            _emitted += _rate * fade * Time.deltaTime;
            int n = (int)_emitted;
            if (n > 0) { _flames.Emit(n); _emitted -= n; }
            _crackle.volume = _volume * fade;
            // It crackles only while sound is on.
            bool sound = Settings.Instance.EnableSound;
            if (sound != _crackle.isPlaying)
            {
                if (sound) _crackle.Play();
                else _crackle.Stop();
            }
            if (_age >= _life) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        // Shared additive flame sprite: a soft teardrop, brightest low in the middle, with a ragged top.
        internal static Material FlameMaterial()
        {
            if (_flameMat != null) return _flameMat;
            const int n = 64;
            Texture2D t = new Texture2D(n, n, TextureFormat.ARGB32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            const float c = (n - 1) / 2f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float fy = y / (float)(n - 1);                                  // 0 bottom, 1 top
                    float width = Mathf.Lerp(0.9f, 0.15f, fy) * (0.8f + 0.4f * Mathf.PerlinNoise(x * 0.15f, y * 0.12f + 7f));
                    float dx = Mathf.Abs(x - c) / c / Mathf.Max(0.05f, width);
                    float a = Mathf.Clamp01(1f - dx * dx) * Mathf.Clamp01((1f - fy) * 1.6f) * Mathf.Clamp01(fy * 6f + 0.3f);
                    Color col = Color.Lerp(new Color(1f, 0.85f, 0.45f), new Color(1f, 0.3f, 0.05f), fy);
                    t.SetPixel(x, y, new Color(col.r * a, col.g * a, col.b * a, a));
                }
            t.Apply(true);
            _flameMat = new Material(ProceduralPyrotechnic.AdditiveParticleShader());
            _flameMat.mainTexture = t;
            _flameMat.name = "ProceduralPyrotechnicFlame";
            return _flameMat;
        }

        // One shared crackle loop for every ground fire.
        internal static AudioClip FireClip()
        {
            if (_clip != null) return _clip;
            const int rate = 44100;
            float[] pcm = ExplosionSynth.FireLoop(rate, 4f, 7321);
            _clip = AudioClip.Create("ProceduralPyrotechnicFire", pcm.Length, 1, rate, false);
            _clip.SetData(pcm, 0);
            return _clip;
        }
    }
}
