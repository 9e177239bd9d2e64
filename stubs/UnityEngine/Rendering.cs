// Stand-in for the Unity engine's rendering types: they keep what is set on them and draw nothing.
// Written for this project's tests and example from how src/ uses them, not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        /// <summary>
        /// Always true here; Unity reports false for a shader the graphics device cannot run.
        /// </summary>
        public bool isSupported => true;

        // The stand-in draws nothing, so one shader is as good as another: every name is found.
        public static Shader Find(string name)
        {
            // Unity returns null for a name it cannot find. Here a Shader is created and cached,
            // so each later call with that name gives the same instance.
            if (!Shaders.TryGetValue(name, out Shader s)) Shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        public Shader shader;
        public Texture mainTexture;
        public int renderQueue = 3000;

        public Material(Shader shader) { this.shader = shader; }
        public void SetTexture(string property, Texture t) { _props[Shader.PropertyToID(property)] = t; }
        public void SetColor(int id, Color c) { _props[id] = c; }
        /// <summary>
        /// Always true here, whereas Unity answers by whether the material's shader has the
        /// property.
        /// </summary>
        public bool HasProperty(int id) => true;
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, object> Values = new Dictionary<int, object>();

        public void Clear() => Values.Clear();
        public void SetFloat(int id, float v) => Values[id] = v;
        public void SetVector(int id, Vector4 v) => Values[id] = v;
        public void SetVector(string name, Vector4 v) => Values[Shader.PropertyToID(name)] = v;
        public void SetColor(int id, Color c) => Values[id] = c;
        public void SetMatrix(int id, Matrix4x4 m) => Values[id] = m;
        public void SetVectorArray(int id, Vector4[] v) => Values[id] = (Vector4[])v.Clone();
    }

    public enum TextureFormat { ARGB32, RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear }
    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, _pixels.Length);
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        public void LoadRawTextureData(byte[] data)
        {
            // The format passed to the constructor is not kept. Bytes are always read four per
            // pixel in R, G, B, A order, while Unity's ARGB32 puts alpha first.
            for (int i = 0; i < _pixels.Length; i++)
                _pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
    }

    public class Texture3D : Texture
    {
        Color32[] _pixels;

        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain)
        {
            this.width = width;
            _pixels = new Color32[width * height * depth];
        }

        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public bool useMipMap, autoGenerateMips;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
        }

        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// These are plain fields here, so edits to an array show at once. Unity's vertices and
        /// similar properties hand out copies that must be assigned back.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Color32[] colors32 = new Color32[0];
        public Bounds bounds;

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The submesh argument is ignored and the triangles replace the whole list; Unity keeps a
        /// separate triangle list for each submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            normals = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                Vector3 n = Vector3.Cross(b - a, c - a);
                normals[triangles[i]] += n; normals[triangles[i + 1]] += n; normals[triangles[i + 2]] += n;
            }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
        }

        static Mesh _cube;
        internal static Mesh Cube()
        {
            if (_cube != null) return _cube;
            var m = new Mesh { name = "Cube" };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            m.SetVertices(v);
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateBounds();
            return _cube = m;
        }

        // World-space box around a local box under a transform.
        internal static Bounds WorldBounds(Matrix4x4 m, Bounds local)
        {
            Vector3 lo = local.min, hi = local.max;
            var b = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
            return b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Unity's material getter gives the renderer its own copy of the shared material. Here
        /// both names reach the same object, so a change affects every renderer sharing it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
        public ReflectionProbeUsage reflectionProbeUsage;
        public LightProbeUsage lightProbeUsage;

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public void GetPropertyBlock(MaterialPropertyBlock block) => block.Values = new Dictionary<int, object>(_block.Values);
        public void SetPropertyBlock(MaterialPropertyBlock block) => _block.Values = new Dictionary<int, object>(block.Values);
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                return m == null ? base.bounds : Mesh.WorldBounds(transform.localToWorldMatrix, m.bounds);
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public override Bounds bounds => sharedMesh == null ? base.bounds : Mesh.WorldBounds(transform.localToWorldMatrix, sharedMesh.bounds);
    }

    public class TrailRenderer : Renderer
    {
        public float minVertexDistance, time = 5f, widthMultiplier = 1f;
        public bool autodestruct, emitting = true;
        public int numCapVertices;
        public AnimationCurve widthCurve;
        public Color startColor, endColor;
        public void Clear() { }
    }

    public enum DepthTextureMode { Depth = 1 }

    public class Camera : Behaviour
    {
        readonly Dictionary<CameraEvent, List<CommandBuffer>> _buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        public DepthTextureMode depthTextureMode;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        /// <summary>
        /// Fixed values here; in Unity these come from the camera's target or the screen and cannot
        /// be set.
        /// </summary>
        public int pixelWidth = 1920, pixelHeight = 1080;
        public float aspect => pixelWidth / (float)pixelHeight;

        public static Camera[] allCameras => Engine.Live<Camera>().Where(c => c.enabled).ToArray();
        public static Camera main => Engine.Live<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!_buffers.TryGetValue(evt, out var list)) _buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (_buffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt)
            => _buffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];
    }

    public enum LightType { Point }
    public enum LightRenderMode { ForcePixel }

    public class Light : Behaviour
    {
        public LightType type;
        public LightRenderMode renderMode;
        public float range = 10f, intensity = 1f;
        public Color color = Color.white;
    }

    public static class RenderSettings
    {
        public static Light sun;
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
    public enum ReflectionProbeUsage { Off }
    public enum LightProbeUsage { Off }
    public enum CameraEvent { AfterForwardAlpha }
    public enum BuiltinRenderTextureType { CameraTarget }

    public struct RenderTargetIdentifier
    {
        public readonly object Target;
        RenderTargetIdentifier(object target) { Target = target; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType t) => new RenderTargetIdentifier(t);
        public static implicit operator RenderTargetIdentifier(RenderTexture t) => new RenderTargetIdentifier(t);
    }

    /// <summary>Keeps the commands recorded into it, one line each.</summary>
    public class CommandBuffer
    {
        public string name;
        public readonly List<string> Commands = new List<string>();

        public void Clear() => Commands.Clear();
        public void Release() => Commands.Clear();
        public void SetRenderTarget(RenderTargetIdentifier rt) => Commands.Add("SetRenderTarget " + rt.Target);
        public void DisableScissorRect() => Commands.Add("DisableScissorRect");
        public void ClearRenderTarget(bool depth, bool color, Color background) => Commands.Add("ClearRenderTarget");
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Commands.Add("SetViewProjectionMatrices");
        public void SetGlobalFloat(int id, float value) => Commands.Add("SetGlobalFloat " + id + " " + value);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submesh, int pass, MaterialPropertyBlock block)
            => Commands.Add("DrawMesh " + material?.name);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => Commands.Add("Blit " + mat?.name);
    }
}
