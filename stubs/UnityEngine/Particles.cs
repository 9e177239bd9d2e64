// Stand-in for the Unity engine's particle systems: they keep their settings and count what is emitted
// or set, and simulate nothing. Written for this project's tests and example, not Unity's code.
namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemSortMode { Distance }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemShapeType { Sphere, Circle }
    public enum ParticleSystemAnimationMode { Grid }
    public enum ParticleSystemAnimationType { WholeSheet }
    public enum ParticleSystemCollisionType { World }
    public enum ParticleSystemCollisionMode { Collision3D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemSortMode sortMode;
        public float maxParticleSize = 0.5f, velocityScale;
        public Material trailMaterial;
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = curveMultiplier = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
        }

        public struct Particle
        {
            public Vector3 position;
            public float startSize, startLifetime, remainingLifetime, rotation;
            public Color32 startColor;
            public uint randomSeed;
        }

        public class MainModule
        {
            public MinMaxCurve startLifetime = 5f, startSize = 1f, startSpeed = 5f, startRotation, gravityModifier;
            public int maxParticles = 1000;
            public bool playOnAwake = true, loop = true;
            public ParticleSystemSimulationSpace simulationSpace;
        }

        public class EmissionModule { public bool enabled = true; }

        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType;
            public float radius = 1f, radiusThickness = 1f;
        }

        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public class LimitVelocityOverLifetimeModule { public bool enabled; public MinMaxCurve limit; public float dampen; }

        public class ForceOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve z;
        }

        public class TextureSheetAnimationModule
        {
            public bool enabled;
            public ParticleSystemAnimationMode mode;
            public int numTilesX = 1, numTilesY = 1;
            public ParticleSystemAnimationType animation;
            public MinMaxCurve frameOverTime, startFrame;
        }

        public class CollisionModule
        {
            public bool enabled;
            public ParticleSystemCollisionType type;
            public ParticleSystemCollisionMode mode;
            public ParticleSystemCollisionQuality quality;
            public MinMaxCurve dampen, bounce;
        }

        public class TrailModule
        {
            public bool enabled;
            public float ratio;
            public MinMaxCurve lifetime, widthOverTrail;
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        public ForceOverLifetimeModule forceOverLifetime { get; } = new ForceOverLifetimeModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new TextureSheetAnimationModule();
        public CollisionModule collision { get; } = new CollisionModule();
        public TrailModule trails { get; } = new TrailModule();

        public int particleCount { get; private set; }
        /// <summary>All particles emitted so far (the stand-in keeps counts, not particles).</summary>
        public int Emitted { get; private set; }

        /// <summary>
        /// Does nothing here, whereas Unity starts the simulation; this stub has no particles, only
        /// the counts below.
        /// </summary>
        public void Play() { }

        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }

        /// <summary>
        /// Unity's particles die after their lifetime, so its count falls again. Here particleCount
        /// drops only through Stop or SetParticles, and it is capped at main.maxParticles: with the
        /// default cap, 900 plus an Emit of 300 gives 1000, while Emitted grows by the full 300.
        /// </summary>
        public void Emit(int count)
        {
            particleCount = Mathf.Min(main.maxParticles, particleCount + count);
            Emitted += count;
        }

        /// <summary>
        /// Only the count is kept, not the particle data that Unity would store.
        /// </summary>
        public void SetParticles(Particle[] particles, int size) => particleCount = Mathf.Min(size, particles.Length);
    }
}
