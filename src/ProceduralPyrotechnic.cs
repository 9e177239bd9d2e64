/*
 * Builds one explosion effect from a sensed site. Create senses the blast once through
 * BlastSite.Sense, places a GameObject where the site says, and hands the site to Build, which
 * picks the cloud look and then spawns the extras in a fixed order. Each particle child made
 * through NewSystem raises _life to its longest particle lifetime, and Flash raises it to the
 * light's fade time. Update therefore destroys the object, children included, only after the
 * longest of them has had time to finish. The flash light is borrowed from FxBudget and handed
 * back once, either when it fades or when the object is destroyed first. Shaders and the trail
 * material are cached in statics on first use.
 */
using UnityEngine;

namespace ProceduralPyrotechnics
{
    // One blast: senses its site once, picks the best look that is available and wanted, adds the
    // extras (flash, sparks, debris, shock front, fragments, scorch, ground fire, boom) and tidies itself
    // away once its light and particles are done.
    public class ProceduralPyrotechnic : MonoBehaviour
    {
        /// <summary>The cloud of the latest blast (an ExplosionCloud or a ParticleCloud), null when its look had none.</summary>
        public static MonoBehaviour LastCloud { get; private set; }

        private static Shader _alphaShader, _additiveShader;
        private static Material _softAlpha;

        private Light _light;
        private bool _holdsLight;
        private float _lightPeak, _lightLife;
        private float _age, _life;

        public static ProceduralPyrotechnic Create(Vector3 position, BlastMix mix)
        {
            Settings s = Settings.Instance;
            BlastSite site = BlastSite.Sense(position, mix, s);
            GameObject go = new GameObject("ProceduralPyrotechnic");
            // The object goes to site.Position, as Sense returned it, not to the raw position
            // passed in, so every child and extra is built around the sensed point.
            go.transform.position = site.Position;
            ProceduralPyrotechnic fx = go.AddComponent<ProceduralPyrotechnic>();
            fx.Build(site, s);
            return fx;
        }

        public static ProceduralPyrotechnic CreateTest(Vector3 position, float radius)
        {
            // Turns a bare radius into a mix through BlastMix.FromRadius with the configured fuel
            // blast radius, then takes the same path as Create.
            return Create(position, BlastMix.FromRadius(radius, Settings.Instance.FuelBlastRadius));
        }

        private void Build(BlastSite site, Settings s)
        {
            // The volumetric looks are capped; a hero blast always gets one.
            bool room = ExplosionCloud.ActiveCount + VolumeExplosion.ActiveCount + RaymarchExplosion.ActiveCount < s.MaxConcurrentRaymarch
                        || site.Radius >= s.RaymarchHeroRadius;
            // The branches are tried in order: cloud, volume, raymarch, particle cloud, then plain
            // particles. The first whose setting is on wins, and the first three also need room
            // and availability. keepSmoke marks the two raymarched looks, which get no cloud
            // object here, so they can take a thinner particle smoke as well.
            bool keepSmoke = false;
            // Cleared before the choice, so a look without a cloud reports null rather than the
            // previous blast's cloud.
            LastCloud = null;
            if (s.UseCloudExplosion && room && ExplosionCloud.IsAvailable)
                LastCloud = ExplosionCloud.Create(site);
            else if (s.UseVolumeExplosion && room && VolumeExplosion.IsAvailable)
            {
                VolumeExplosion.Create(site.Position, site.Radius);
                keepSmoke = true;
            }
            else if (s.UseRaymarch && room && RaymarchExplosion.IsAvailable)
            {
                RaymarchExplosion.Create(site.Position, site.Radius);
                keepSmoke = true;
            }
            else if (s.UseParticleCloud)
                LastCloud = ParticleCloud.Create(site);
            else
            {
                // Fallback when every cloud look is off or unavailable: the particle fireball plus
                // smoke at full count.
                Fire(site, s);
                Smoke(site, s, 1f);
            }
            if (keepSmoke && s.RaymarchKeepParticleSmoke)
                Smoke(site, s, s.RaymarchSecondaryParticleScale);

            // Flash, sparks and debris become children of this object and count toward its
            // lifetime. The shock front is spawned for every blast, with no setting to skip it,
            // and the sound is given Shockwave.ArrivalDelay(site).
            if (s.EnableLight) Flash(site, s);
            if (s.EnableSparks) Sparks(site, s);
            if (s.EnableDebris) Debris(site, s);
            Shockwave.Spawn(site);
            if (s.EnableFragments) Fragments.Spawn(site);
            if (s.EnableScorchMarks) Scorch.Spawn(site);
            if (s.EnableGroundFires) GroundFire.Spawn(site);
            ExplosionSound.Play(site.Position, site.Radius, Shockwave.ArrivalDelay(site));
        }

        // ---------------------------------------------------------------- the particle fireball

        private void Fire(BlastSite site, Settings s)
        {
            float r = site.Radius;
            // Burn scale is clamped to 0.5 to 2.5. For example, FireLifetime 2 with BurnScale 3
            // gives 2 × 2.5 = 5, so the particles live 3 to 5 seconds.
            float life = Mathf.Max(0.1f, s.FireLifetime) * Mathf.Clamp(site.Profile.BurnScale, 0.5f, 2.5f);
            ParticleSystem ps = NewSystem("Fire", GlowMaterial(), life * 0.6f, life, r * 0.6f, r * 1.1f, r * 0.8f, r * 1.6f);
            Sphere(ps, r * 0.25f);
            Fade(ps, new Color(1f, 0.78f, 0.42f), new Color(0.9f, 0.25f, 0.05f), 1f);
            Grow(ps, 1.6f);
            // Count grows with radius and stays within 12 to 80: r = 10 gives 12 + 20 = 32, while
            // r = 40 gives 92, capped to 80.
            ps.Emit(Mathf.Clamp(Mathf.RoundToInt(12f + r * 2f), 12, 80));
        }

        private void Smoke(BlastSite site, Settings s, float countScale)
        {
            float r = site.Radius;
            BlastProfile p = site.Profile;
            // The 0.2 floor keeps a zero or negative SmokeLifetime from giving particles that die
            // at once.
            float life = Mathf.Max(0.2f, s.SmokeLifetime) * Mathf.Clamp(p.SmokeLife, 0.3f, 2.5f);
            ParticleSystem ps = NewSystem("Smoke", DustMaterial(), life * 0.7f, life, r * 0.8f, r * 1.4f, r * 0.3f, r * 0.7f);
            UseAtlas(ps);
            ParticleSystem.MainModule m = ps.main;
            m.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
            // The negative modifier pushes smoke upward, scaled by site.Atmosphere, so with no
            // atmosphere the smoke gets no lift.
            m.gravityModifier = -0.05f * site.Atmosphere; // warm smoke rises in air
            Sphere(ps, r * 0.4f);
            // Smoke brightness runs from 0.075 in darkness to 0.5 in full daylight. For example,
            // Daylight 0.5 gives Lerp 0.575, then 0.2875.
            float lit = Mathf.Lerp(0.15f, 1f, site.Daylight) * 0.5f;
            Color tint = new Color(p.SmokeR * lit, p.SmokeG * lit, p.SmokeB * lit);
            // Colour darkens to 80% over life, and peak alpha is 0.55 × SmokeDensity, clamped to
            // 0–1.
            Fade(ps, tint, tint * 0.8f, Mathf.Clamp01(0.55f * p.SmokeDensity));
            Grow(ps, 2.2f);
            // Base count is 10 + 1.5r, clamped to 8–60, then scaled. For example, r = 10 with
            // countScale 0.4 gives 25 × 0.4 = 10. A zero or negative scale gives 0 and nothing is
            // emitted.
            int count = Mathf.RoundToInt(Mathf.Clamp(10f + r * 1.5f, 8f, 60f) * Mathf.Max(0f, countScale));
            if (count > 0) ps.Emit(count);
        }

        // ---------------------------------------------------------------- extras

        private void Flash(BlastSite site, Settings s)
        {
            // With no free light slot there is no flash, and _holdsLight stays false, so nothing
            // is handed back later.
            if (!FxBudget.TakeLight()) return;
            _holdsLight = true;
            GameObject lo = new GameObject("ProceduralPyrotechnicFlash");
            lo.transform.SetParent(transform, false);
            _light = lo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.renderMode = LightRenderMode.ForcePixel;
            _light.color = new Color(1f, 0.72f, 0.4f);
            _lightPeak = s.LightIntensity * FxBudget.Flash();
            // Floored at 0.05 because Update divides the age by this value.
            _lightLife = Mathf.Max(0.05f, s.FireLifetime);
            _light.intensity = _lightPeak;
            _light.range = site.Radius * 8f;
            // Keeps the object alive at least until the light has fully faded.
            _life = Mathf.Max(_life, _lightLife);
        }

        private void Sparks(BlastSite site, Settings s)
        {
            // Profile.Violence 0 to 1 maps to a factor of 0.7 to 1.3, which scales both spark
            // speed and count.
            float r = site.Radius, violence = Mathf.Lerp(0.7f, 1.3f, site.Profile.Violence);
            ParticleSystem ps = NewSystem("Sparks", GlowMaterial(), 0.4f, 1.2f, 0.08f, 0.25f, r * 4f * violence, r * 9f * violence);
            ParticleSystem.MainModule m = ps.main; // a struct in the engine: set through a copy
            m.gravityModifier = 1f;
            Sphere(ps, r * 0.2f);
            Fade(ps, new Color(1f, 0.9f, 0.6f), new Color(1f, 0.35f, 0.05f), 1f);
            ParticleSystemRenderer rend = ps.GetComponent<ParticleSystemRenderer>();
            // Stretched billboards draw each spark as a streak along its velocity, lengthened by
            // velocityScale.
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = 0.05f;
            Collide(ps, s);
            // For example, r = 10 at violence factor 1 gives 60 sparks, while r = 50 gives 220,
            // capped to 200.
            ps.Emit(Mathf.Clamp(Mathf.RoundToInt((20f + r * 4f) * violence), 10, 200));
        }

        private void Debris(BlastSite site, Settings s)
        {
            // Profile.Debris 0 to 1 maps to a count factor of 0.3 to 1.5.
            float r = site.Radius, debris = Mathf.Lerp(0.3f, 1.5f, site.Profile.Debris);
            ParticleSystem ps = NewSystem("Debris", GlowMaterial(), 1.2f, 2.8f, 0.15f, 0.4f, r * 2f, r * 5f * Mathf.Lerp(0.7f, 1.2f, site.Profile.Violence));
            ParticleSystem.MainModule m = ps.main; // a struct in the engine: set through a copy
            m.gravityModifier = 1f;
            Sphere(ps, r * 0.2f);
            Fade(ps, new Color(1f, 0.7f, 0.3f), new Color(0.6f, 0.2f, 0.05f), 1f);
            ParticleSystem.TrailModule tr = ps.trails;
            tr.enabled = true;
            tr.ratio = 1f;
            tr.lifetime = new ParticleSystem.MinMaxCurve(0.35f);
            tr.widthOverTrail = new ParticleSystem.MinMaxCurve(0.6f);
            // Trails use the alpha-blended soft dot, so they darken what is behind them instead of
            // adding light as the glowing heads do.
            ps.GetComponent<ParticleSystemRenderer>().trailMaterial = SoftAlphaMaterial();
            Collide(ps, s);
            // For example, r = 10 with factor 1.5 gives (4 + 8) × 1.5 = 18 pieces, kept within 3
            // to 40.
            ps.Emit(Mathf.Clamp(Mathf.RoundToInt((4f + r * 0.8f) * debris), 3, 40));
        }

        // Sparks and debris bounce off the world rather than pass through it.
        private static void Collide(ParticleSystem ps, Settings s)
        {
            // With collision off, the module keeps its defaults and particles pass through the
            // world.
            if (!s.EnableCollision) return;
            ParticleSystem.CollisionModule c = ps.collision;
            c.enabled = true;
            c.type = ParticleSystemCollisionType.World;
            c.mode = ParticleSystemCollisionMode.Collision3D;
            // CollisionQuality 2 or more selects High, exactly 1 selects Medium, and anything
            // lower selects Low.
            c.quality = s.CollisionQuality >= 2 ? ParticleSystemCollisionQuality.High
                      : s.CollisionQuality == 1 ? ParticleSystemCollisionQuality.Medium : ParticleSystemCollisionQuality.Low;
            c.dampen = s.CollisionDampen;
            c.bounce = s.CollisionBounce;
        }

        // ---------------------------------------------------------------- lifetime

        private void Update()
        {
            _age += Time.deltaTime;
            if (_light != null)
            {
                // t runs from 0 to 1 over _lightLife, and intensity falls with (1 − t)², so at
                // half time the light is at a quarter of its peak.
                float t = Mathf.Clamp01(_age / _lightLife);
                _light.intensity = _lightPeak * (1f - t) * (1f - t);
                // The light object goes and its slot is returned as soon as the fade ends, ahead
                // of the rest of the effect.
                if (t >= 1f)
                {
                    Destroy(_light.gameObject);
                    _light = null;
                    GiveBackLight();
                }
            }
            // _life holds the longest child lifetime or the light fade time. If nothing raised it,
            // it stays 0 and the object goes on the first frame.
            if (_age >= _life) Destroy(gameObject);
        }

        private void GiveBackLight()
        {
            // The flag makes the return happen once, even though both Update and OnDestroy call
            // this method.
            if (!_holdsLight) return;
            _holdsLight = false;
            FxBudget.ReleaseLight();
        }

        private void OnDestroy()
        {
            // Returns the light slot when the object is destroyed before its light has faded.
            GiveBackLight();
        }

        // ---------------------------------------------------------------- shared helpers

        // A world-space burst child, emitted by hand, with its particles' lifetime, size and speed ranges.
        private ParticleSystem NewSystem(string name, Material mat, float lifeMin, float lifeMax, float sizeMin, float sizeMax, float speedMin, float speedMax)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared, then configured, then played. With emission
            // disabled, Play emits nothing by itself, so particles come only from the callers'
            // Emit calls.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 256;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            rend.material = mat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.sortMode = ParticleSystemSortMode.Distance;
            ps.Play();
            // Each child extends the whole effect's lifetime to its longest particle life.
            _life = Mathf.Max(_life, lifeMax);
            return ps;
        }

        private static void Sphere(ParticleSystem ps, float radius)
        {
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            // The 0.01 floor keeps the sphere valid when the radius is zero.
            sh.radius = Mathf.Max(0.01f, radius);
        }

        private static void Fade(ParticleSystem ps, Color from, Color to, float alpha)
        {
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Alpha keys: the full value at birth, 60% of it at 40% of life, and zero at death.
            // For example, alpha 0.5 goes 0.5, then 0.3, then 0.
            g.SetKeys(new[] { new GradientColorKey(from, 0f), new GradientColorKey(to, 1f) },
                      new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha * 0.6f, 0.4f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
        }

        private static void Grow(ParticleSystem ps, float to)
        {
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Particles start at half their start size and reach `to` times it at death; for
            // example, Grow(ps, 2.2f) ends smoke at 2.2 times its start size.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, to)));
        }

        /// <summary>The 2x2 puff sheet, a random frame per particle.</summary>
        internal static void UseAtlas(ParticleSystem ps)
        {
            ParticleSystem.TextureSheetAnimationModule tsa = ps.textureSheetAnimation;
            tsa.enabled = true;
            tsa.mode = ParticleSystemAnimationMode.Grid;
            tsa.numTilesX = 2;
            tsa.numTilesY = 2;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            // A zero frameOverTime keeps each particle on the frame its random startFrame picks
            // for its whole life.
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 4f);
        }

        // The game's particle shaders: KSP's own first, then Unity's legacy ones.
        internal static Shader AlphaParticleShader()
        {
            // The result is cached only once a shader is found. If neither name resolves, the
            // field stays null and the lookup runs again on the next call.
            if (_alphaShader == null)
                _alphaShader = Shader.Find("KSP/Particles/Alpha Blended") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            return _alphaShader;
        }

        internal static Shader AdditiveParticleShader()
        {
            if (_additiveShader == null)
                _additiveShader = Shader.Find("KSP/Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive");
            return _additiveShader;
        }

        /// <summary>Alpha-blended 2x2 puff sheet (the particle cloud's).</summary>
        internal static Material DustMaterial() { return ParticleCloud.PuffMaterial(); }

        /// <summary>Additive soft dot (the particle cloud's glow).</summary>
        internal static Material GlowMaterial() { return ParticleCloud.GlowMaterial(); }

        /// <summary>Alpha-blended soft dot, for trails.</summary>
        internal static Material SoftAlphaMaterial()
        {
            if (_softAlpha == null)
                _softAlpha = new Material(AlphaParticleShader()) { mainTexture = GlowMaterial().mainTexture, name = "ProceduralPyrotechnicSoftAlpha" };
            return _softAlpha;
        }
    }
}
