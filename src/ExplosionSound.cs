using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ProceduralPyrotechnics
{
    /// <summary>
    /// Procedural explosion sounds from a POOL of pre-synthesized clips. Clips are synthesized
    /// on background threads (pure math into float buffers), one set per magnitude bucket with
    /// several variations; each clip is then reused for every explosion with randomized pitch
    /// instead of being re-synthesized. Unbuilt clips are skipped, never played late. Finished
    /// buffers are turned into clips on the main thread, since AudioClip.Create must run there.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ExplosionSound : MonoBehaviour
    {
        /// <summary>
        /// All pooled clips are mono at this rate (Synthesize is called with one channel).
        /// </summary>
        private const int SampleRate = 44100;
        private const int VariationsPerBucket = 5;
        private const int MaxClipsBuiltPerFrame = 4; // on top of the synthesis that already finished on a thread

        /// <summary>Bucket representative magnitudes, ascending.</summary>
        private static readonly float[] BucketMag = { 0.45f, 1.2f, 2.2f, 3.5f };

        /// <summary>
        /// Static and incremented atomically, so every job seed differs, across rebuilds too.
        /// </summary>
        private static int _seedCounter;

        private Settings _s;

        /// <summary>Pooled clips, [bucket][variation]; null entries are unbuilt/unplayable.</summary>
        private AudioClip[][] _clips;
        /// <summary>
        /// Count of non-null entries in _clips. While it is zero, PlayInternal returns before
        /// touching _voices, which may be null.
        /// </summary>
        private int _readyClips;

        /// <summary>Voice pool — sized from the settings at build time; null if sound was
        /// disabled when the pool was built.</summary>
        private AudioSource[] _voices;
        /// <summary>
        /// Unscaled time at which each voice may be reused. This includes the wait of a delayed
        /// play.
        /// </summary>
        private float[] _voiceFreeAt;

        private sealed class Job
        {
            public int Bucket;
            public int Variation;
            public Task<float[]> Task;
        }

        private System.Collections.Generic.List<Job> _jobs;

        public static ExplosionSound Instance { get; private set; }

        /// <summary>Voices currently sounding (0 when inactive).</summary>
        public static int ActiveCount
        {
            get
            {
                ExplosionSound i = Instance;
                if (i == null || i._voiceFreeAt == null) return 0;
                int n = 0;
                float t = Time.unscaledTime;
                for (int k = 0; k < i._voiceFreeAt.Length; k++)
                    if (i._voiceFreeAt[k] > t) n++;
                return n;
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            // If settings are somehow unreadable, stay disabled (silent) rather than invoke
            // InitPool against a null settings instance.
            try { _s = Settings.Instance; }
            catch { _s = null; }

            if (_s == null)
            {
                enabled = false;
                return;
            }

            InitPool();
        }

        /// <summary>Current settings revision this pool was built from (change detection for the
        /// editor's debounced live apply).</summary>
        private int _builtRevision;

        /// <summary>Revision observed last frame; the rebuild waits out a quiet debounce window
        /// after the LAST change, so dragging a slider rebuilds once instead of per tick.</summary>
        private int _seenRevision;

        private float _rebuildAt;
        private const float RebuildDebounce = 0.35f;

        private void InitPool()
        {
            // The revision is recorded before the EnableSound check, so a disabled pool does not
            // rebuild every frame. Only a further settings change triggers the next build.
            _builtRevision = _seenRevision = _s != null ? _s.SoundRevision : 0;
            _rebuildAt = 0f;
            if (_s == null || !_s.EnableSound) return; // stays silent until the next rebuild

            float volume = Mathf.Clamp(_s.SoundVolume, 0f, 10f);
            int voices = Mathf.Clamp(_s.MaxConcurrentSounds, 1, 128);
            _voices = new AudioSource[voices];
            _voiceFreeAt = new float[voices];
            for (int i = 0; i < voices; i++)
            {
                GameObject go = new GameObject("ExplosionVoice");
                go.transform.SetParent(transform, false);
                AudioSource src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.loop = false;
                src.spatialBlend = 1f; // 3D, logarithmic rolloff
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.dopplerLevel = 0f;
                src.bypassReverbZones = true;
                _voices[i] = src;
            }

            // One pooled sound per (magnitude bucket, variation), synthesized off-thread; each
            // finished buffer is turned into an AudioClip by Update. The per-settings `volume`
            // scale is baked in on the worker, keeping the main-thread work to AudioClip.Create.
            _clips = new AudioClip[BucketMag.Length][];
            _jobs = new System.Collections.Generic.List<Job>(BucketMag.Length * VariationsPerBucket);
            for (int b = 0; b < BucketMag.Length; b++)
            {
                _clips[b] = new AudioClip[VariationsPerBucket];
                // `mag` and `seed` are locals declared inside the loops, so each task captures its
                // own bucket's values, not the final ones.
                float mag = BucketMag[b];
                for (int v = 0; v < VariationsPerBucket; v++)
                {
                    // Counter, tick count and (bucket, variation) are combined so clips differ
                    // within a pool and between rebuilds.
                    int seed = Interlocked.Increment(ref _seedCounter) * 397
                        ^ System.Environment.TickCount ^ (b * 7919 + v * 104729);
                    _jobs.Add(new Job
                    {
                        Bucket = b,
                        Variation = v,
                        Task = Task.Run(() =>
                        {
                            float[] pcm = ExplosionSynth.Synthesize(mag, seed, SampleRate, 1);
                            ApplyGain(pcm, volume);
                            return pcm;
                        })
                    });
                }
            }
        }

        private void Teardown()
        {
            // Running tasks are not cancelled. They finish on their threads and their buffers are
            // simply never collected.
            _jobs = null;
            _readyClips = 0;
            if (_voices != null)
            {
                for (int i = 0; i < _voices.Length; i++)
                    if (_voices[i] != null) Destroy(_voices[i].gameObject);
                _voices = null;
                _voiceFreeAt = null;
            }
            DestroyClips();
        }

        private void DestroyClips()
        {
            if (_clips == null) return;
            for (int b = 0; b < _clips.Length; b++)
                if (_clips[b] != null)
                    for (int v = 0; v < _clips[b].Length; v++)
                        if (_clips[b][v] != null) Destroy(_clips[b][v]);
            _clips = null;
        }

        private void Update()
        {
            Settings current = Settings.Instance;
            // A new settings instance forces an immediate full rebuild without the debounce.
            if (!ReferenceEquals(current, _s))
            {
                _s = current;
                Teardown();   // drops the pool built from the old settings instance
                InitPool();   // rebuilds from the new one
            }
            BuildReadyClips();
            CheckLiveRebuild();
        }

        /// <summary>Editor live apply: rebuild the pool once sound settings edits have settled
        /// (debounced by <see cref="RebuildDebounce"/>).</summary>
        private void CheckLiveRebuild()
        {
            // Each new revision pushes the rebuild to 0.35 s after it is first seen. Edits at t =
            // 0 and t = 0.2 therefore rebuild once, at about t = 0.55.
            if (_s == null || _s.SoundRevision == _builtRevision) { _rebuildAt = 0f; return; }
            if (_s.SoundRevision != _seenRevision)
            {
                _seenRevision = _s.SoundRevision;
                _rebuildAt = Time.unscaledTime + RebuildDebounce;
                return;
            }
            if (Time.unscaledTime >= _rebuildAt)
            {
                Teardown();  // destroys the voice pool and the previous clips
                InitPool();  // rebuilds from the latest values
            }
        }

        /// <summary>
        /// Finish synthesis jobs that completed on their background thread by materialising them
        /// as clips (AudioClip.Create + SetData are main-thread-only). A bounded number per frame
        /// keeps the transition smooth rather than landing dozens of buckets in one frame.
        /// </summary>
        private void BuildReadyClips()
        {
            if (_jobs == null || _jobs.Count == 0) return;
            int built = 0;
            // Backwards so RemoveAt keeps unvisited indices valid. Only successful builds count
            // toward the per-frame cap.
            for (int i = _jobs.Count - 1; i >= 0 && built < MaxClipsBuiltPerFrame; i--)
            {
                Job job = _jobs[i];
                if (!job.Task.IsCompleted) continue;
                // Faulted, cancelled and empty jobs fall through to removal and leave their slot
                // null, so that variation is never played.
                if (job.Task.Status == TaskStatus.RanToCompletion)
                {
                    try
                    {
                        float[] pcm = job.Task.Result;
                        if (pcm != null && pcm.Length > 0)
                        {
                            AudioClip clip = AudioClip.Create("ExplosionPooled", pcm.Length, 1, SampleRate, false);
                            clip.SetData(pcm, 0);
                            _clips[job.Bucket][job.Variation] = clip;
                            _readyClips++;
                            built++;
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("[ProceduralPyrotechnics] Pool clip build failed: " + e);
                    }
                }
                _jobs.RemoveAt(i);
            }
        }

        /// <summary>
        /// Play an explosion sound at a world position for a blast of the given radius (m).
        /// `delay` (s) schedules playback that far in the future.
        /// </summary>
        public static void Play(Vector3 position, float radius, float delay = 0f)
        {
            ExplosionSound instance = Instance;
            if (instance == null) return;
            try
            {
                instance.PlayInternal(position, radius, Mathf.Max(0f, delay));
            }
            catch (Exception e)
            {
                Debug.LogError("[ProceduralPyrotechnics] Explosion sound failed: " + e);
            }
        }

        private void PlayInternal(Vector3 position, float radius, float delay)
        {
            if (_s == null || !_s.EnableSound || _readyClips == 0) return;

            // Magnitude is radius × SoundMagnitudeScale, with the scale floored at 0.01. Radius 10
            // at scale 0.1 gives 1.0, which picks the 1.2 bucket first.
            float mag = Mathf.Clamp(radius * Mathf.Max(0.01f, _s.SoundMagnitudeScale), 0.2f, 4f);
            AudioClip clip = PickClip(mag);
            if (clip == null) return;

            int idx = FreeVoice();
            // _voices is non-null here, because _readyClips > 0 implies InitPool got past its
            // EnableSound check.
            if (idx < 0) return; // polyphony cap reached; this sound is dropped

            AudioSource src = _voices[idx];
            float volume = 1f;
            try { volume = GameSettings.SHIP_VOLUME; }
            catch { /* leave at default */ }

            src.transform.position = position;
            src.clip = clip;
            src.volume = Mathf.Clamp01(volume);
            src.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
            // Never smaller than the blast itself or 1 m. Max distance always stays at least 1 m
            // beyond it.
            src.minDistance = Mathf.Max(radius, Mathf.Max(1f, _s.SoundMinDistance));
            src.maxDistance = Mathf.Max(src.minDistance + 1f, _s.SoundMaxDistance);
            // Delays of 10 ms or less play at once.
            if (delay > 0.01f) src.PlayDelayed(delay);
            else src.Play();
            // The voice stays busy for delay + clip length ÷ pitch + 50 ms. A 3 s clip at pitch
            // 1.08 with no delay is held for about 2.83 s.
            _voiceFreeAt[idx] = Time.unscaledTime + delay + clip.length / Mathf.Max(0.1f, src.pitch) + 0.05f;
        }

        /// <summary>Finished voice, or -1 when all are busy (polyphony cap).</summary>
        private int FreeVoice()
        {
            float now = Time.unscaledTime;
            // Returns the lowest-indexed free voice. Busy voices are never stolen.
            for (int i = 0; i < _voices.Length; i++)
                if (_voiceFreeAt[i] <= now) return i;
            return -1;
        }

        /// <summary>Pick the nearest magnitude bucket, falling back to the next-closest that has
        /// finished building.</summary>
        private AudioClip PickClip(float mag)
        {
            // Falls back across buckets only when the preferred ones have no built clip yet.
            int[] order = BucketOrder(mag);
            for (int i = 0; i < order.Length; i++)
            {
                AudioClip clip = RandomClip(order[i]);
                if (clip != null) return clip;
            }
            return null;
        }

        /// <summary>Bucket indices sorted by |BucketMag[i] - mag| ascending (insertion sort — at
        /// most a handful of buckets, so clarity beats generality).</summary>
        private int[] BucketOrder(float mag)
        {
            int count = BucketMag.Length;
            int[] order = new int[count];
            for (int i = 0; i < count; i++) order[i] = i;
            for (int i = 1; i < count; i++)
            {
                int key = order[i];
                float keyDist = Mathf.Abs(BucketMag[key] - mag);
                int j = i - 1;
                // Strict > keeps equal distances in index order, so ties go to the smaller bucket.
                // For mag 1.0 the distances are 0.55, 0.2, 1.2 and 2.3, giving order 1, 0, 2, 3.
                while (j >= 0 && Mathf.Abs(BucketMag[order[j]] - mag) > keyDist)
                {
                    order[j + 1] = order[j];
                    j--;
                }
                order[j + 1] = key;
            }
            return order;
        }

        private AudioClip RandomClip(int bucket)
        {
            AudioClip[] variations = _clips[bucket];
            int ready = 0;
            for (int v = 0; v < variations.Length; v++)
                if (variations[v] != null) ready++;
            if (ready == 0) return null;
            // Uniform over the built variations only: the pick-th non-null entry is returned.
            int pick = UnityEngine.Random.Range(0, ready);
            for (int v = 0; v < variations.Length; v++)
            {
                if (variations[v] == null) continue;
                if (pick == 0) return variations[v];
                pick--;
            }
            return null;
        }

        /// <summary>
        /// Apply the settings `volume` multiplier with a tanh soft-clip above 0.7, so large
        /// volume values can't push samples past full scale (|y| <= 1 after the transform,
        /// knee at 0.7). Below the knee this is an exact pass-through.
        /// </summary>
        private static void ApplyGain(float[] pcm, float gain)
        {
            const float Knee = 0.7f;
            const float Ceil = 1f - Knee; // 0.3 of headroom above the knee
            for (int i = 0; i < pcm.Length; i++)
            {
                float y = pcm[i] * gain;
                float a = y < 0f ? -y : y;
                // The curve is continuous with slope 1 at the knee and approaches 1
                // asymptotically. Gain 2 on a 0.5 sample gives 0.7 + 0.3·tanh(1) ≈ 0.93.
                if (a > Knee)
                    y = (y < 0f ? -1f : 1f) * (Knee + Ceil * (float)Math.Tanh((a - Knee) / Ceil));
                pcm[i] = y;
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Voices are children of this object and are destroyed with it. Clips are assets and
            // need explicit Destroy.
            DestroyClips();
        }
    }
}
