using UnityEngine;

namespace ProceduralPyrotechnics
{
    // Visible shock front + ground-hug dust surge, plus the camera shake keyed to the blast's
    // overpressure.
    public class Shockwave : MonoBehaviour
    {
        private const float SpeedOfSound = 343f;   // m/s, for the delayed boom

        private float _life;
        private float _age;
        /// <summary>
        /// Holds only the most recently spawned instance and is overwritten on each spawn.
        /// </summary>
        internal static Shockwave Last;
        private static Material _shellMat;

        // Delay of the boom: the time sound needs to travel from the blast's edge to the camera
        // (none when there's no air to carry it).
        public static float ArrivalDelay(BlastSite site)
        {
            if (!Settings.Instance.SoundSpeedDelay || site.Atmosphere < 0.02f) return 0f;
            Camera cam = MainCamera();
            if (cam == null) return 0f;
            // Measured from the blast's edge, not its centre. A camera inside the radius gets a
            // negative distance, which clamps to no delay.
            float dist = Vector3.Distance(cam.transform.position, site.Position) - site.Radius;
            // The 6 s cap corresponds to about 2 km beyond the edge at 343 m/s.
            return Mathf.Clamp(dist / SpeedOfSound, 0f, 6f);
        }

        public static void Spawn(BlastSite site)
        {
            Settings cfg = Settings.Instance;
            if (site.Atmosphere < 0.02f || site.Tnt <= 0f) return;   // space: no air to carry it

            // Camera shake keyed to the same overpressure as everything else.
            Camera cam = MainCamera();
            if (cfg.EnableCameraShake && cam != null)
            {
                float p = BlastMix.Overpressure(
                    Vector3.Distance(cam.transform.position, site.Position), site.Tnt, site.Pressure);
                // Log scale keeps the shake from growing without bound. For example p = 3 gives
                // log10(10) × 0.55 = 0.55 before the clamp to 1.6 and the user scale. Results of
                // 0.03 or less add no shake.
                float amp = Mathf.Clamp(Mathf.Log10(1f + p * 3f) * 0.55f, 0f, 1.6f) * cfg.CameraShakeScale;
                if (amp > 0.03f)
                    BlastShake.Add(ArrivalDelay(site), amp, Mathf.Lerp(0.5f, 1.8f, Mathf.Clamp01(site.Radius / 30f)));
            }
            if (!cfg.EnableShockwave) return;

            float r = site.Radius;
            // Far overpressure at ~1.5 radius -- shock visibility and ground dust track how hard
            // the blast actually is, not just how big.
            float s = BlastMix.Overpressure(r * 1.5f, site.Tnt, site.Pressure);
            if (s < 8f) return;      // under ~8 kPa: nothing worth drawing

            GameObject go = new GameObject("ProceduralPyrotechnicShock");
            go.transform.position = site.Position;
            Last = go.AddComponent<Shockwave>();
            // Maps far overpressure to a strength of 0.2..1. s = 8 gives 0.2 and s = 80 gives 1.0.
            // The shell below needs strength > 0.25, which means s above about 9.2.
            Last.Build(site, Mathf.Clamp01(Mathf.Log10(s / 8f) * 0.8f + 0.2f));
        }

        private void Build(BlastSite site, float strength)
        {
            float r = site.Radius;

            // --- visible shock front: a thin expanding spherical shell --------------------
            // A soft Gaussian ring of light that expands quickly and fades within a fraction
            // of a second. Skipped when the air is thin or the blast is weak.
            if (site.Atmosphere > 0.3f && strength > 0.25f)
            {
                ParticleSystem shell = NewSystem("Shell", ShellMaterial());
                ParticleSystem.MainModule sm = shell.main;
                // Shell life scales with radius. For example r = 20 gives 0.23 s, and r ≥ 52 hits
                // the 0.6 s cap.
                float life = Mathf.Clamp(r * 3f / 260f, 0.18f, 0.6f);
                sm.startLifetime = life;
                sm.startSize = r * 1.4f;
                sm.startSpeed = 0f;
                sm.maxParticles = 1;

                ParticleSystem.ColorOverLifetimeModule cc = shell.colorOverLifetime;
                cc.enabled = true;
                float peak = 0.16f * strength * site.Atmosphere;
                float lit = Mathf.Lerp(0.35f, 1f, site.Daylight);
                cc.color = Grad(new Color(lit, lit, lit * 1.02f),
                    new[] { A(0f, 0f), A(peak, 0.08f), A(peak * 0.5f, 0.5f), A(0f, 1f) });
                ParticleSystem.SizeOverLifetimeModule sc = shell.sizeOverLifetime;
                sc.enabled = true;
                // The steep starting tangent makes the shell grow fast early. Its final diameter
                // is r×1.4×4.6, about 6.4r.
                sc.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 1f, 0f, 9f), new Keyframe(0.35f, 3.2f), new Keyframe(1f, 4.6f)));
                shell.Emit(1);
                _life = Mathf.Max(_life, life);
            }

            // --- ground-hug dust surge: a fast radial crawl over the terrain -------------
            // Dust races out along the ground ahead of the fireball. Emitted just above the
            // ground point, on a ring facing along the surface normal, spreading radially and
            // decelerating.
            if (Settings.Instance.EnableGroundDust && site.GroundDist >= 0f && site.GroundDist < r * 2f)
            {
                // Falls off linearly with the blast's height above ground. GroundDist = r halves
                // it, and at 2r the surge is already skipped.
                float surgeStrength = strength * (1f - Mathf.Clamp01(site.GroundDist / (r * 2f)));
                ParticleSystem surge = NewSystem("ShockDust", ProceduralPyrotechnic.DustMaterial());
                ProceduralPyrotechnic.UseAtlas(surge);
                float extent = Mathf.Min(r * 0.3f, 7f);
                surge.transform.position = site.GroundPoint + site.GroundNormal * (extent * 0.6f);
                // Points local z along the surface normal. The local-space force on z below relies
                // on this to lift along the normal.
                surge.transform.rotation = Quaternion.LookRotation(site.GroundNormal);

                ParticleSystem.MainModule sm = surge.main;
                sm.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
                sm.startSpeed = new ParticleSystem.MinMaxCurve(r * 5f, r * 9f);   // fast enough to clear the ball
                sm.startSize = new ParticleSystem.MinMaxCurve(extent * 0.6f, extent);
                sm.startRotation = new ParticleSystem.MinMaxCurve(-0.12f, 0.12f);
                sm.maxParticles = 128;
                ParticleSystem.ShapeModule shape = surge.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = r * 0.6f;
                shape.radiusThickness = 0.15f;
                ParticleSystem.LimitVelocityOverLifetimeModule lv = surge.limitVelocityOverLifetime;
                lv.enabled = true;
                // Start speeds of r×5..r×9 far exceed this limit. Damping then slows the dust each
                // frame, giving the fast-then-decelerating crawl.
                lv.limit = new ParticleSystem.MinMaxCurve(r * 0.4f);
                lv.dampen = 0.12f;                                 // a shock thins as it runs out
                ParticleSystem.SizeOverLifetimeModule sc = surge.sizeOverLifetime;
                sc.enabled = true;
                sc.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.4f), new Keyframe(0.25f, 1.1f), new Keyframe(1f, 1.8f)));
                ParticleSystem.ForceOverLifetimeModule fo = surge.forceOverLifetime;   // a lift along the surface normal
                fo.enabled = true;
                fo.space = ParticleSystemSimulationSpace.Local;
                fo.z = new ParticleSystem.MinMaxCurve(extent * 0.5f);
                ParticleSystem.ColorOverLifetimeModule cc = surge.colorOverLifetime;
                cc.enabled = true;
                float lit = Mathf.Max(0.12f, site.Daylight);
                Color dust = site.GroundIsWater ? new Color(0.85f, 0.88f, 0.9f) : new Color(0.6f, 0.55f, 0.47f);
                float peak = Mathf.Clamp01(0.55f * surgeStrength + 0.1f) * site.Atmosphere;
                cc.color = Grad(dust * lit, new[] { A(0f, 0f), A(peak, 0.06f), A(peak * 0.45f, 0.45f), A(0f, 1f) });

                // For example r = 10 at full surge strength gives 24 + 25 = 49 particles, kept
                // within 16..120.
                int count = Mathf.Clamp(Mathf.RoundToInt(24f + r * 2.5f * surgeStrength), 16, 120);
                surge.Emit(count);
                // Covers the longest dust start lifetime of 2.6 s.
                _life = Mathf.Max(_life, 2.8f);
            }

            // _life stays 0 only when neither part was built. The object would otherwise sit empty
            // until Update removes it.
            if (_life <= 0f) Destroy(gameObject);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // The 0.5 s margin lets the last particles finish fading before the systems are
            // destroyed.
            if (_age > _life + 0.5f) Destroy(gameObject);
        }

        // --- particle helpers (simulate in world space; gameObject sits at the blast) ---
        private ParticleSystem NewSystem(string name, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Emission and shape are disabled, so particles appear only through explicit Emit
            // calls. The surge turns its shape back on.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = false;
            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            rend.material = mat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.sortMode = ParticleSystemSortMode.Distance;
            // Raised so that large billboards close to the camera are not capped by the renderer's
            // screen-fraction limit.
            rend.maxParticleSize = 10f;
            ps.Play();
            return ps;
        }

        private static GradientAlphaKey A(float a, float t) { return new GradientAlphaKey(a, t); }

        private static ParticleSystem.MinMaxGradient Grad(Color c, GradientAlphaKey[] alphas)
        {
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) }, alphas);
            return new ParticleSystem.MinMaxGradient(g);
        }

        internal static Camera MainCamera()
        {
            if (FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null) return FlightCamera.fetch.mainCamera;
            return Camera.main;
        }

        // Soft shock-shell sprite: a bright, Gaussian-feathered spherical annulus (thin ring).
        internal static Material ShellMaterial()
        {
            // Built once and shared by every shell.
            if (_shellMat != null) return _shellMat;
            const int n = 128;
            Texture2D t = new Texture2D(n, n, TextureFormat.ARGB32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            const float c = (n - 1) / 2f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;   // 0 center, 1 rim
                    // Gaussian ring near d = 0.86, plus a faint smooth inner fill (no flat mid-band).
                    float ring = Mathf.Exp(-Mathf.Pow((d - 0.86f) / 0.12f, 2f)) * 0.8f;
                    // The Max(0.04) floor bounds the fill at 0.06/0.2 = 0.3 near the rim, and the
                    // Min caps it at 0.35.
                    float fill = d < 0.98f ? 0.06f / Mathf.Sqrt(Mathf.Max(0.04f, 1f - d * d)) : 0f;
                    // The last factor drives alpha to 0 over the outer eighth of the radius, so
                    // the sprite never shows a hard square edge.
                    float a = Mathf.Clamp01(ring + Mathf.Min(fill, 0.35f)) * Mathf.Clamp01((1f - d) * 8f);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            t.Apply(true);
            var m = new Material(ProceduralPyrotechnic.AlphaParticleShader());
            m.mainTexture = t;
            m.name = "ProceduralPyrotechnicShell";
            _shellMat = m;
            return _shellMat;
        }
    }
}
