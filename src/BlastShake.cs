/*
 * Queues short camera jolts and turns them into a summed, decaying Perlin-noise offset for camera
 * position and rotation, through a CameraFX collection. Add creates one shared static instance and
 * registers it with the current collection. It re-registers, clearing queued jolts, whenever the
 * collection changes or no longer contains the instance. It then appends the jolt.
 * UpdateLocalPosition and UpdateLocalRotation each call Sample, which sums every active jolt and
 * drops expired ones from the shared list.
 */
using UnityEngine;
using CameraFXModules;

namespace ProceduralPyrotechnics
{
    /// <summary>
    /// Short, decaying Perlin-noise camera shake for blasts, driven through the game's own CameraFX collection
    /// (a native camera module) rather than moving the camera directly every frame. Jolts stack.
    /// </summary>
    public class BlastShake : CameraFXModule
    {
        private static BlastShake _instance;
        private static CameraFXCollection _host;
        private struct Jolt { public float Start; public float Amp; public float Dur; public float Seed; }
        private readonly System.Collections.Generic.List<Jolt> _jolts = new System.Collections.Generic.List<Jolt>();
        private float _now;

        private BlastShake() : base("ProceduralPyrotechnicsBlastShake", Views.FlightExternal | Views.FlightInternal, 1f, 1f) { }

        /// <summary>Queue a jolt: delay from burst, amplitude, duration. Multiple bursts stack.</summary>
        public static void Add(float delay, float amp, float dur)
        {
            try
            {
                if (CameraFX.Instance == null || CameraFX.Instance.FX == null) return;
                if (_instance == null) _instance = new BlastShake();
                // Re-registering also clears the jolt list, so jolts queued for an earlier
                // collection are discarded.
                if (_host != CameraFX.Instance.FX || !_host.Contains(_instance))
                {
                    _host = CameraFX.Instance.FX;
                    _instance._jolts.Clear();
                    _host.AddFX(_instance);
                }
                Jolt j = new Jolt { Start = Time.time + delay, Amp = amp, Dur = dur, Seed = UnityEngine.Random.value * 100f };
                // At most 24 jolts are held; further ones are dropped without warning.
                if (_instance._jolts.Count < 24) _instance._jolts.Add(j);
            }
            catch (System.Exception e) { Debug.LogWarning("[ProceduralPyrotechnics] Camera shake unavailable: " + e.Message); }
        }

        public override void OnFXAdded(CameraFXCollection host) { }
        /// <summary>
        /// Removal from the host empties the queue, which makes both update overrides return the
        /// incoming pose unchanged.
        /// </summary>
        public override void OnFXRemoved(CameraFXCollection host) { _jolts.Clear(); }

        private Vector3 Sample(out float total)
        {
            _now = Time.time;
            Vector3 p = Vector3.zero; total = 0f;
            // Walking backwards lets RemoveAt drop an expired jolt without skipping the next one.
            for (int i = _jolts.Count - 1; i >= 0; i--)
            {
                Jolt j = _jolts[i];
                float age = _now - j.Start;
                // A positive delay in Add leaves Start in the future, so the jolt waits here until
                // its time comes.
                if (age < 0f) continue;                      // not yet
                if (age > j.Dur) { _jolts.RemoveAt(i); continue; }
                // The jolt ramps in over 0.025 s, then decays to e^-5 (about 0.7%) of Amp at age =
                // Dur. For example, Amp 1, Dur 0.5 and age 0.1 give exp(-1) ≈ 0.37.
                float envelope = j.Amp * Mathf.Exp(-age * 5f / j.Dur) * Mathf.Clamp01(age * 40f);
                // The shake frequency slows from 22 to 9 over the jolt's life.
                float freq = Mathf.Lerp(22f, 9f, age / j.Dur);
                float t = j.Seed + age * freq;
                // Noise in 0..1 is mapped to -1..1, and each axis reads a different line through
                // the noise field.
                p.x += envelope * (Mathf.PerlinNoise(t, 0.3f) * 2f - 1f);
                p.y += envelope * (Mathf.PerlinNoise(0.7f, t) * 2f - 1f);
                p.z += envelope * (Mathf.PerlinNoise(t + 5.1f, 3.3f) * 2f - 1f);
                // Both callers discard this summed envelope.
                total += envelope;
            }
            return p;
        }

        public override Vector3 UpdateLocalPosition(Vector3 defaultPos, Vector3 currPos, float m, Views viewMask)
        {
            if ((views & viewMask) == 0 || m == 0f || _jolts.Count == 0) return currPos;
            // Both overrides sample within the same frame, so they see the same Time.time and the
            // same jolts.
            Vector3 p = Sample(out _);
            return currPos + p * (0.35f * m * linFactor);
        }

        public override Quaternion UpdateLocalRotation(Quaternion defaultRot, Quaternion currRot, float m, Views viewMask)
        {
            if ((views & viewMask) == 0 || m == 0f || _jolts.Count == 0) return currRot;
            Vector3 p = Sample(out _);
            // Pitch and yaw get 1.4 degrees per unit of offset, while roll gets only 0.5.
            return currRot * Quaternion.Euler(p.x * 1.4f * m * rotFactor, p.y * 1.4f * m * rotFactor, p.z * 0.5f * m * rotFactor);
        }
    }
}
