using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ProceduralPyrotechnics
{
    /// <summary>
    /// Merges nearby ("chain reaction") explosions into a single effect.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ExplosionManager : MonoBehaviour
    {
        /// <summary>
        /// A cluster that keeps receiving blasts is still flushed once it is MergeWindow × 3 old,
        /// so a continuous chain cannot hold its effect back forever. For example, a 0.5 s window
        /// forces a flush 1.5 s after the first blast.
        /// </summary>
        private const float MaxClusterDurationFactor = 3f;

        public static ExplosionManager Instance { get; private set; }

        private void Awake()
        {
            // The most recently awakened instance wins. OnDestroy clears the reference only if it
            // still points at this object.
            Instance = this;
        }

        private IEnumerator Start()
        {
            yield return null; // let the Unity context settle before building procedural assets

            // One try covers the whole list, so a throw from any prewarm call skips every call
            // after it. Those assets then pay their cost on first use.
            try
            {
                ProceduralPyrotechnic.DustMaterial();
                ProceduralPyrotechnic.GlowMaterial();
                ProceduralPyrotechnic.SoftAlphaMaterial();
                ParticleCloud.PuffMaterial();
                ParticleCloud.GlowMaterial();
                Shockwave.ShellMaterial();
                Scorch.Material();
                GroundFire.FlameMaterial();
                GroundFire.FireClip();
                Fragments.SharedMaterial();
                Fragments.Shards();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ProceduralPyrotechnics] Asset prewarm failed: " + e.Message);
            }

            // Pay the raymarch shader's compile cost now rather than on the first blast.
            // Waits up to 20 s for the cloud explosion to become available.
            float until = Time.realtimeSinceStartup + 20f;
            // The loop also ends as soon as cloud explosions are switched off. After 20 s of real
            // time it gives up without warming the shader.
            while (Time.realtimeSinceStartup < until
                && Settings.Instance.UseCloudExplosion)
            {
                bool avail;
                // A throwing availability check counts as "not yet" and is polled again. It is not
                // treated as permanent failure.
                try { avail = ExplosionCloud.IsAvailable; }
                catch { avail = false; } // not ready yet; retry shortly
                if (avail)
                {
                    yield return WarmCloudShader();
                    break;
                }
                // Real-time wait, so a paused or time-warped game still advances the poll.
                yield return new WaitForSecondsRealtime(0.5f);
            }

            // A silent test blast, run early, warms the rest of the first-use pipeline
            // (shockwave, debris, smoke) so its hitches don't land on the first real blast.
            // It is torn down two frames after starting.
            yield return WarmUpBlast();
        }

        private IEnumerator WarmUpBlast()
        {
            // Without an active vessel and a main body there is nowhere to place the test shot, so
            // the warm-up is skipped entirely.
            Vessel vessel = FlightGlobals.ActiveVessel;
            CelestialBody body = FlightGlobals.currentMainBody;
            if (vessel == null || body == null) yield break;

            Settings s = Settings.Instance;
            // Saved here and restored in the finally block, so the user's sound and shake choices
            // come back even if CreateTest throws.
            bool prevSound = s.EnableSound, prevShake = s.EnableCameraShake;
            ProceduralPyrotechnic fx = null;
            MonoBehaviour cloud = null;
            Shockwave shock = null;
            try
            {
                s.EnableSound = false;
                s.EnableCameraShake = false;
                // Cleared first, so the shockwave read after CreateTest is not one left over from
                // an earlier blast.
                Shockwave.Last = null;

                // Radial "up" from the body's centre through the vessel's centre of mass.
                Vector3 up = (Vector3)(vessel.CoM - body.position).normalized;
                Camera cam = Shockwave.MainCamera();
                // Place the test shot behind the camera and below the vessel, out of view.
                Vector3 side = cam != null ? -cam.transform.forward : -up;
                // The test shot sits 3000 m along `side` and 1500 m below the vessel, at size 6.
                fx = ProceduralPyrotechnic.CreateTest(vessel.CoM + side * 3000f - up * 1500f, 6f);
                cloud = ProceduralPyrotechnic.LastCloud;
                shock = Shockwave.Last;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ProceduralPyrotechnics] Warm-up blast skipped: " + e.Message);
            }
            finally
            {
                s.EnableSound = prevSound;
                s.EnableCameraShake = prevShake;
            }

            yield return null; // one full frame drives every part (shockwave, cloud, smoke, dust)
            yield return null;

            // Tear the warm-up down before its fireball expands enough to be seen.
            try
            {
                // Each part is checked separately because CreateTest may have thrown before all
                // three were captured.
                if (fx != null) Destroy(fx.gameObject);
                if (cloud != null) Destroy(cloud.gameObject);
                if (shock != null) Destroy(shock.gameObject);
                Fragments.ClearAll();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ProceduralPyrotechnics] Warm-up cleanup: " + e.Message);
            }
        }

        /// <summary>
        /// Draw one cube with the ray-march material in front of the camera so the GPU shader
        /// compile happens during boot instead of during the first blast. Destroyed after two frames.
        /// </summary>
        private IEnumerator WarmCloudShader()
        {
            Camera cam = Shockwave.MainCamera();
            // Without a camera the shader warm-up is skipped. The cloud is then compiled on first
            // use.
            if (cam == null) yield break;

            // Created before the try, so the Destroy after the two frames removes it even if setup
            // throws partway.
            GameObject go = new GameObject("ProceduralPyrotechnicWarmup");
            try
            {
                go.transform.position = cam.transform.position + cam.transform.forward * 5f;
                go.AddComponent<MeshFilter>().sharedMesh = RaymarchExplosion.SharedCube;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = ExplosionCloud.SharedMaterial();
                MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                mpb.SetVector("_Look2", Vector4.zero);
                mr.SetPropertyBlock(mpb);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ProceduralPyrotechnics] Shader warm-up skipped: " + e.Message);
            }

            yield return null; // one full frame is enough to drive the shader's compile
            yield return null;
            Destroy(go);
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        // ---------------------------------------------------------------- clustering

        /// <summary>
        /// Register a burst. Explosions landing close together within the merge window merge
        /// into one effect; the remainder render as separate fireballs.
        /// </summary>
        public void Report(Vector3 position, BlastMix mix)
        {
            Settings settings = Settings.Instance;
            float now = Time.time;
            // Merge extent follows the blast's quick radius estimate.
            float radius = BlastSite.QuickRadius(mix, position, settings);
            float volume = radius * radius * radius;

            Cluster target = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < _clusters.Count; i++)
            {
                Cluster c = _clusters[i];
                // A cluster past its merge window takes no more blasts, even if LateUpdate has not
                // flushed it yet.
                if (now - c.LastAddTime > settings.MergeWindow)
                    continue;

                float reach = Mathf.Pow(c.Volume, 1f / 3f) + radius + settings.MergeRadius;
                float dist = Vector3.Distance(c.Center, position);
                // Of all clusters in reach, the nearest one gets the blast.
                if (dist <= reach && dist < bestDist)
                {
                    target = c;
                    bestDist = dist;
                }
            }

            if (target != null)
            {
                float total = target.Volume + volume;
                target.Center = (target.Center * target.Volume + position * volume) / total;
                target.Volume = total;
                target.Mix.Add(mix);
                // Only LastAddTime moves on a merge. CreateTime stays at the first blast so the
                // expiry cap still applies.
                target.LastAddTime = now;
            }
            else
            {
                _clusters.Add(new Cluster
                {
                    Center = position,
                    Volume = volume,
                    Mix = mix.Clone(),
                    CreateTime = now,
                    LastAddTime = now
                });
            }
        }

        private readonly List<Cluster> _clusters = new List<Cluster>();

        private void LateUpdate()
        {
            if (_clusters.Count == 0)
                return;

            Settings settings = Settings.Instance;
            float now = Time.time;

            // Iterates backwards so RemoveAt does not shift clusters still to be visited.
            for (int i = _clusters.Count - 1; i >= 0; i--)
            {
                Cluster cluster = _clusters[i];
                // Uses >= where Report uses >, so a cluster exactly MergeWindow old is merged into
                // by Report and flushed here in the same frame.
                bool quiet = now - cluster.LastAddTime >= settings.MergeWindow;
                bool expired = now - cluster.CreateTime >= settings.MergeWindow * MaxClusterDurationFactor;

                if (quiet || expired)
                {
                    try
                    {
                        ProceduralPyrotechnic.Create(cluster.Center, cluster.Mix);
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogError("[ProceduralPyrotechnics] Failed to spawn merged explosion: " + e);
                    }
                    // Removed even when Create throws, so a failing cluster is not retried every
                    // frame.
                    _clusters.RemoveAt(i);
                }
            }
        }

        private class Cluster
        {
            public Vector3 Center;
            public float Volume;
            public BlastMix Mix;
            public float CreateTime;
            public float LastAddTime;
        }
    }
}
