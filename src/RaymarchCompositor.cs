using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ProceduralPyrotechnics
{
    // One shared compositor for all fireballs in the scene. Each fireball draws its volume into a shared
    // reduced-resolution color target; this class then composites that single per-frame result back onto
    // the scene color with one blit.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class RaymarchCompositor : MonoBehaviour
    {
        public const string CompositeShaderName = "Hidden/ProceduralPyrotechnics/ExplosionComposite";
        private const CameraEvent EvtComposite = CameraEvent.AfterForwardAlpha;

        public static RaymarchCompositor Instance { get; private set; }

        // Whether the half-res composite path is usable and wanted. Cached because it is queried every
        // fireball. Requires the composite shader (shipped with the mod) and a scale below 1; anything
        // else falls back to every fireball rendering inline at full resolution.
        private static int _engaged = -1;
        public static bool Engaged
        {
            get
            {
                // -1 means not yet evaluated. After the first query the result is fixed, so later
                // changes to RaymarchResolutionScale are not picked up.
                if (_engaged < 0)
                {
                    Settings s = Settings.Instance;
                    Shader comp = s.RaymarchResolutionScale < 0.999f ? Shader.Find(CompositeShaderName) : null;
                    // Only a shader whose name matches exactly counts as present.
                    _engaged = (comp != null && comp.name == CompositeShaderName) ? 1 : 0;
                    if (_engaged == 1)
                        Debug.Log("[ProceduralPyrotechnics] Half-res raymarch composite enabled (scale " +
                                  s.RaymarchResolutionScale.ToString("0.00") + ").");
                    else
                        Debug.Log("[ProceduralPyrotechnics] Half-res raymarch composite off; using full-res inline raymarch " +
                                  "(composite shader absent or raymarchResolutionScale >= 1).");
                }
                return _engaged == 1;
            }
        }

        private readonly List<IHalfResFx> _active = new List<IHalfResFx>();
        private readonly List<KeyValuePair<float, IHalfResFx>> _sortKeys = new List<KeyValuePair<float, IHalfResFx>>();

        private Material _composite;
        private CommandBuffer _cmd;
        private Camera _cam;
        private RenderTexture _rt;
        private int _rtW, _rtH;

        // Set to 1 while the half-res fireball draws run, back to 0 afterwards.
        private static readonly int IdFarIsOpen = Shader.PropertyToID("_PPFarIsOpen");

        void Awake()
        {
            Instance = this;
            Shader comp = Shader.Find(CompositeShaderName);
            if (comp != null && comp.name == CompositeShaderName)
                _composite = new Material(comp) { name = "ProceduralPyrotechnicComposite" };
        }

        public void Add(IHalfResFx fx) { if (fx != null && !_active.Contains(fx)) _active.Add(fx); }
        public void Remove(IHalfResFx fx) { _active.Remove(fx); }

        void LateUpdate()
        {
            for (int i = _active.Count - 1; i >= 0; i--)
                if (_active[i] == null || (object)_active[i] as UnityEngine.Object == null) _active.RemoveAt(i);
            // With nothing to draw, the buffer comes off the camera and the target is freed rather
            // than replaying an empty pass.
            if (_composite == null || _active.Count == 0) { Detach(); return; }

            Camera cam = Camera.main;
            if (cam == null) { Detach(); return; }

            // Scale is kept within 0.25..1. For example, 1920x1080 at 0.5 gives a 960x540 target,
            // never smaller than 32x18.
            float scale = Mathf.Clamp(Settings.Instance.RaymarchResolutionScale, 0.25f, 1.0f);
            int w = Mathf.Max(32, Mathf.RoundToInt(cam.pixelWidth * scale));
            int h = Mathf.Max(18, Mathf.RoundToInt(cam.pixelHeight * scale));

            EnsureTarget(w, h);
            EnsureAttached(cam);

            // Far to near, by center distance alone.
            Vector3 camPos = cam.transform.position;
            _sortKeys.Clear();
            for (int i = 0; i < _active.Count; i++)
                _sortKeys.Add(new KeyValuePair<float, IHalfResFx>(-(_active[i].SortCenter - camPos).sqrMagnitude, _active[i]));
            _sortKeys.Sort(FarToNear);

            // The buffer is re-recorded every frame, and the camera replays it at
            // AfterForwardAlpha.
            _cmd.Clear();
            _cmd.SetRenderTarget(_rt);
            _cmd.DisableScissorRect();
            // Only color is cleared, to transparent black, because the target has no depth buffer.
            _cmd.ClearRenderTarget(false, true, new Color(0f, 0f, 0f, 0f));

            // Draw the fireballs with the camera's view and a projection whose far plane is pushed out,
            // then restore the camera's own projection.
            Matrix4x4 baseProj = Matrix4x4.Perspective(cam.fieldOfView, cam.aspect, cam.nearClipPlane, 1000000f);
            _cmd.SetViewProjectionMatrices(cam.worldToCameraMatrix, baseProj);
            // The flag brackets exactly the fireball draws, so anything drawn outside them sees 0.
            _cmd.SetGlobalFloat(IdFarIsOpen, 1f);
            for (int i = 0; i < _sortKeys.Count; i++)
                _sortKeys[i].Value.DrawHalfRes(_cmd);
            _cmd.SetGlobalFloat(IdFarIsOpen, 0f);
            // The camera's own projection is restored so the composite and later passes are not
            // drawn with the pushed-out far plane.
            _cmd.SetViewProjectionMatrices(cam.worldToCameraMatrix, cam.projectionMatrix);

            // Composite the half-res result onto the camera target.
            _cmd.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            _cmd.DisableScissorRect();
            // _composite is non-null here because of the early return above.
            _cmd.Blit(_rt, BuiltinRenderTextureType.CameraTarget, _composite);
        }

        private void EnsureTarget(int w, int h)
        {
            // The target is recreated only when the pixel size changes, for example on a window
            // resize.
            if (_rt != null && _rtW == w && _rtH == h) return;
            ReleaseTarget();
            _rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32)
            {
                name = "ProceduralPyrotechnicHalfRes",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                autoGenerateMips = false,
            };
            _rt.Create();
            _rtW = w; _rtH = h;
        }

        private void EnsureAttached(Camera cam)
        {
            if (_cmd == null) _cmd = new CommandBuffer { name = "ProceduralPyrotechnics Half-Res Fire" };
            // The buffer is already attached to this camera, and adding it again would run it
            // twice per frame.
            if (_cam == cam) return;
            // Moving to a new camera takes the buffer off the old one first.
            if (_cam != null) _cam.RemoveCommandBuffer(EvtComposite, _cmd);
            _cam = cam;
            _cam.AddCommandBuffer(EvtComposite, _cmd);
        }

        private void Detach()
        {
            if (_cam != null && _cmd != null) _cam.RemoveCommandBuffer(EvtComposite, _cmd);
            _cam = null;
            if (_cmd != null) _cmd.Clear();
            ReleaseTarget();
        }

        private void ReleaseTarget()
        {
            // Release frees the GPU memory and Destroy frees the object.
            if (_rt != null) { _rt.Release(); Destroy(_rt); _rt = null; }
            _rtW = _rtH = 0;
        }

        private void OnDestroy()
        {
            Detach();
            if (_cmd != null) { _cmd.Release(); _cmd = null; }
            // Instance is cleared only if it still points here, so a newer compositor's
            // registration is not wiped.
            if (Instance == this) Instance = null;
        }

        private static readonly System.Comparison<KeyValuePair<float, IHalfResFx>> FarToNear =
            (a, b) => a.Key.CompareTo(b.Key);
    }
}
