using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace ProceduralPyrotechnics
{
    /// <summary>
    /// An explosion that's a baked 3D smoke volume: a cube with a shader that raymarches a texture atlas holding
    /// a rendered fluid-sim explosion. It can read the scene depth, so other objects pass in front of and behind it.
    /// 
    /// Each volume is a complete explosion on its own clock and destroys itself when its lifetime ends.
    /// </summary>
    public class VolumeExplosion : MonoBehaviour
    {
        public const string ShaderName = "ProceduralPyrotechnics/ExplosionVolume";
        const string AtlasFile = "GameData/ProceduralPyrotechnics/Textures/explosion_volume.dat";

        static readonly byte[] AtlasMagic = new byte[] { 80, 80, 86, 79, 76, 49 };

        // Proportions of the box (width x height x depth).
        static readonly Vector3 BoxSize = new Vector3(4.4f, 6.7f, 4.4f);

        // Explosion radius the baked volume was made at, and how far (in those units) the ignition point sits
        // below the box's centre; the box is lifted along the radial direction by that amount.
        const float FireSimRadius = 1.47f;
        const float IgniteBelowCenter = 1.474f;

        static readonly int IdLifetime = Shader.PropertyToID("_Lifetime");
        static readonly int IdExposure = Shader.PropertyToID("_Exposure");
        static readonly int IdSteps = Shader.PropertyToID("_Steps");
        static readonly int IdDepthOcclusion = Shader.PropertyToID("_DepthOcclusion");
        static readonly int IdDensityScale = Shader.PropertyToID("_DensityScale");
        static readonly int IdDensityContrast = Shader.PropertyToID("_DensityContrast");

        MeshRenderer _renderer;
        MaterialPropertyBlock _mpb;
        float _age, _lifetime;

        static Material _material;
        static Texture2D _atlas;
        static int _activeCount;
        /// <summary>
        /// -1 means not yet probed, 0 means absent and 1 means present; it is probed once per
        /// session.
        /// </summary>
        static int _available = -1;

        public static VolumeExplosion Create(Vector3 position, float worldRadius)
        {
            Settings s = Settings.Instance;
            GameObject go = new GameObject("VolumeExplosion");

            // Radius in units of the sim's explosion radius, so the size slider still works.
            float scale = worldRadius * Mathf.Max(0.05f, s.VolumeScale) / FireSimRadius;

            // Align to the point's radial direction (foot planted, body rising).
            Vector3 radial = Vector3.up;
            // With no current main body, the box stands upright along world up.
            if (FlightGlobals.currentMainBody != null)
                radial = (position - FlightGlobals.currentMainBody.position).normalized;
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, radial) * Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.up);
            // The lift is applied along the rotated up axis, so the ignition point stays at the
            // given position. With scale 1 the box centre sits 1.474 units out along the radial
            // direction.
            go.transform.position = position + go.transform.rotation * (Vector3.up * (IgniteBelowCenter * scale));

            go.transform.localScale = new Vector3(BoxSize.x * scale, BoxSize.y * scale, BoxSize.z * scale);

            go.AddComponent<MeshFilter>().sharedMesh = RaymarchExplosion.SharedCube;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = SharedMaterial();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;

            VolumeExplosion ve = go.AddComponent<VolumeExplosion>();
            ve._renderer = r;
            // The 0.2 s floor keeps the age/lifetime division in Update away from zero.
            ve._lifetime = Mathf.Max(0.2f, s.VolumeLifetime);
            ve._mpb = new MaterialPropertyBlock();
            r.GetPropertyBlock(ve._mpb);
            ve._mpb.SetFloat(IdLifetime, 0f);
            // Pushed on the block, not the shared material, so each burst takes the current settings.
            ve._mpb.SetFloat(IdExposure, s.RaymarchExposure);
            ve._mpb.SetFloat(IdSteps, Mathf.Clamp(s.VolumeSteps, 4, 32));
            ve._mpb.SetFloat(IdDepthOcclusion, s.RaymarchDepthOcclusion ? 1f : 0f);
            ve._mpb.SetFloat(IdDensityScale, Mathf.Clamp(s.VolumeDensityScale, 0.1f, 5f));
            ve._mpb.SetFloat(IdDensityContrast, Mathf.Clamp(s.VolumeDensityContrast, 0.5f, 3f));
            r.SetPropertyBlock(ve._mpb);
            return ve;
        }

        void Update()
        {
            _age += Time.deltaTime;
            // The clamp holds t at 1 on the frame where age overshoots the lifetime.
            float t = Mathf.Clamp01(_age / _lifetime);
            _mpb.SetFloat(IdLifetime, t);
            _renderer.SetPropertyBlock(_mpb);
            // The final t is written before the object is destroyed.
            if (_age >= _lifetime)
                UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// True if the shader loaded and the atlas file is present and readable. Probes once per session and logs
        /// the outcome exactly once, so a missing asset (e.g. an older .shab) falls back to the procedural look
        /// instead of rendering an invisible cube.
        /// </summary>
        public static bool IsAvailable
        {
            get
            {
                if (_available < 0)
                {
                    Shader sh = Shader.Find(ShaderName);
                    // Compare against what we asked for so a substituted shader also reads as "absent".
                    bool haveShader = sh != null && sh.name == ShaderName;
                    // The atlas is read only when the shader was found.
                    bool haveAtlas = haveShader && LoadAtlas() != null;
                    _available = (haveShader && haveAtlas) ? 1 : 0;
                    if (!haveShader)
                        Debug.Log("[ProceduralPyrotechnics] Volume shader '" + ShaderName + "' not found (older .shab?); using the procedural raymarch look.");
                    else if (!haveAtlas)
                        Debug.Log("[ProceduralPyrotechnics] Volume atlas missing/unreadable at " + AtlasFile + "; using the procedural raymarch look.");
                    else
                        Debug.Log("[ProceduralPyrotechnics] Baked fluid-sim explosion active.");
                }
                return _available == 1;
            }
        }

        static Material SharedMaterial()
        {
            // One material is created and shared by every volume. The shader is not checked again
            // here.
            if (_material == null)
            {
                _material = new Material(Shader.Find(ShaderName));
                _material.name = "ProceduralPyrotechnicVolume";
                _material.SetTexture("_MainTex", LoadAtlas());
            }
            return _material;
        }

        static Texture2D LoadAtlas()
        {
            // Only a successful load is cached; a missing or bad file returns null and is read
            // again on the next call.
            if (_atlas != null) return _atlas;
            try
            {
                string path = Path.Combine(KSPUtil.ApplicationRootPath, AtlasFile);
                if (!File.Exists(path)) return null;

                // Decompress the gzip body, then parse the small header.
                byte[] raw;
                using (FileStream fs = File.OpenRead(path))
                using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
                using (MemoryStream ms = new MemoryStream())
                {
                    // The whole decompressed file is held in memory before the header is checked.
                    gz.CopyTo(ms);
                    raw = ms.ToArray();
                }
                // Files shorter than the 14-byte header are rejected before any header byte is
                // read.
                if (raw.Length < 14) return null;
                for (int i = 0; i < AtlasMagic.Length; i++) if (raw[i] != AtlasMagic[i]) return null;
                // Header layout after the six magic bytes: width at bytes 6..9 and height at
                // 10..13, both little-endian, then pixels from byte 14.
                int w = raw[6] | (raw[7] << 8) | (raw[8] << 16) | (raw[9] << 24);
                int h = raw[10] | (raw[11] << 8) | (raw[12] << 16) | (raw[13] << 24);
                // The body must hold exactly four bytes per texel; a 256x128 atlas needs 14 +
                // 256*128*4 = 131086 bytes, or it is rejected.
                if (w <= 0 || h <= 0 || raw.Length != 14 + w * h * 4) return null;

                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                byte[] pix = new byte[w * h * 4];
                Array.Copy(raw, 14, pix, 0, pix.Length);
                tex.LoadRawTextureData(pix);
                // Uploaded without mipmaps and released from CPU memory.
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                _atlas = tex;
                return _atlas;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ProceduralPyrotechnics] Failed to load the volume atlas: " + e.Message);
                return null;
            }
        }

        public static int ActiveCount { get { return _activeCount; } }

        /// <summary>
        /// Each live volume holds one camera depth lease and one count; OnDestroy releases both,
        /// and the count never drops below zero.
        /// </summary>
        void Awake() { CameraDepthLease.Acquire(); _activeCount++; }
        void OnDestroy() { _activeCount = Mathf.Max(0, _activeCount - 1); CameraDepthLease.Release(); }
    }
}
