/*
 * Places a char decal under a blast by projecting a 9 × 9 vertex grid onto colliders below the
 * ground point, then fades it in, holds it and fades it out before destroying it. Spawn filters
 * out blasts with no ground, water, too little burning mass or too much height, derives the mark's
 * strength and size, and keeps at most 24 marks alive by evicting the oldest from the static Live
 * list. Build returns false when too few grid points hit, and Spawn then discards the object.
 * Every mark shares one lazily built material with a procedural texture but owns its mesh, which
 * OnDestroy frees along with its Live entry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ProceduralPyrotechnics
{
    // A scorch mark on the ground under a fireball: a patch of dark, irregular char that fades in,
    // stays a while and fades out. Only for blasts that burned enough near the ground.
    public class Scorch : MonoBehaviour
    {
        // A grid over the blast disc, each vertex projected down onto the terrain so the mark
        // follows the ground instead of floating above it.
        private const int Grid = 9;
        private const int MaxLive = 24;

        private static readonly List<Scorch> Live = new List<Scorch>();

        public static void Spawn(BlastSite site)
        {
            if (site.GroundDist < 0f || site.GroundIsWater)
                return;
            if (site.BurningKg < 5f && site.Mix.DryMass < 1f)
                return; // nothing burned enough to leave a mark
            if (site.GroundDist > site.Radius * 0.9f)
                return; // the fireball is too high above the ground to reach it

            // Example with radius 10, ground distance 3 and fire 0.5: the height limit is 9,
            // strength is 0.6 × (1 − 3/9 × 0.6) = 0.48 and size is 10 × 1.2 × (1 − 0.12) ≈ 10.6.
            // At the height limit, strength falls to 40% of its base and size shrinks by 36%.
            float strength = Mathf.Lerp(0.2f, 1f, site.Profile.Fire) * (1f - (site.GroundDist / (site.Radius * 0.9f)) * 0.6f);
            float size = site.Radius * Mathf.Lerp(0.9f, 1.5f, site.Profile.Fire) * (1f - 0.4f * site.GroundDist / site.Radius);
            if (size < 0.8f)
                return;

            // Live is in spawn order, so index 0 is the oldest; it is removed here first, so its
            // OnDestroy later finds nothing to remove, and a null entry is simply dropped.
            while (Live.Count >= MaxLive)
            {
                Scorch oldest = Live[0];
                Live.RemoveAt(0);
                if (oldest != null) Destroy(oldest.gameObject);
            }

            GameObject go = new GameObject("ProceduralPyrotechnicScorch");
            Scorch s = go.AddComponent<Scorch>();
            // On failure no mesh has been created yet, so destroying the object is all the cleanup
            // needed.
            if (!s.Build(site, size, strength))
            {
                Destroy(go);
                return;
            }
            Live.Add(s);
        }

        private static readonly int IdTint = Shader.PropertyToID("_TintColor");
        private static readonly int IdColor = Shader.PropertyToID("_Color");
        private float _age, _life, _alpha;
        private MeshRenderer _r;
        private MaterialPropertyBlock _mpb;
        private static Material _mat;

        private bool Build(BlastSite site, float size, float strength)
        {
            Vector3 n = site.GroundNormal;
            Vector3 p = site.GroundPoint;
            // The reference axis switches to right when the normal is nearly vertical (|n.y| ≥
            // 0.9), so the cross product never comes from nearly parallel vectors.
            Vector3 tangent = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 bitangent = Vector3.Cross(n, tangent);
            // A random angle rotates the u, v basis within the ground plane, so repeated marks
            // don't share an orientation.
            float angle = Random.value * Mathf.PI * 2f;
            Vector3 u = tangent * Mathf.Cos(angle) + bitangent * Mathf.Sin(angle);
            Vector3 v = Vector3.Cross(n, u);

            transform.position = p;
            Vector3[] verts = new Vector3[Grid * Grid];
            Vector2[] uvs = new Vector2[Grid * Grid];
            int onTerrain = 0;
            // Lift keeps vertices off the surface; size 10 gives 0.06, and any size from about 42
            // up hits the 0.25 cap.
            float lift = Mathf.Clamp(size * 0.006f, 0.05f, 0.25f);
            for (int gz = 0; gz < Grid; gz++)
            {
                for (int gx = 0; gx < Grid; gx++)
                {
                    float fx = gx / (float)(Grid - 1);
                    float fz = gz / (float)(Grid - 1);
                    // Grid points span −size to +size along u and v, so the mark is 2 × size
                    // across, with 9 points per row spaced size / 4 apart.
                    Vector3 plan = p + u * ((fx - 0.5f) * 2f * size) + v * ((fz - 0.5f) * 2f * size);
                    Vector3 world;
                    // The ray starts size above the planar point along the normal and runs 2.5 ×
                    // size, ending 1.5 × size below it; only hits on the single layer in the 1 <<
                    // 15 mask count, and misses stay on the flat plane.
                    if (Physics.Raycast(plan + n * size, -n, out RaycastHit hit, size * 2.5f, 1 << 15, QueryTriggerInteraction.Ignore))
                    {
                        world = hit.point + hit.normal * lift;
                        onTerrain++;
                    }
                    else
                        world = plan + n * lift;
                    // The transform carries only a position, so subtracting p gives the local
                    // vertex.
                    verts[gz * Grid + gx] = world - p;
                    uvs[gz * Grid + gx] = new Vector2(fx, fz);
                }
            }

            // With a 9 × 9 grid, at least 9 of the 81 vertices must hit.
            if (onTerrain < Grid) return false; // too few vertices hit the terrain, not worth a mark

            // 8 × 8 quads with two triangles each give 384 indices, and every quad uses the same
            // winding.
            int[] triangles = new int[(Grid - 1) * (Grid - 1) * 6];
            int k = 0;
            for (int gz = 0; gz < Grid - 1; gz++)
            {
                for (int gx = 0; gx < Grid - 1; gx++)
                {
                    int i = gz * Grid + gx;
                    triangles[k++] = i;
                    triangles[k++] = i + Grid;
                    triangles[k++] = i + 1;
                    triangles[k++] = i + 1;
                    triangles[k++] = i + Grid;
                    triangles[k++] = i + Grid + 1;
                }
            }
            Mesh mesh = new Mesh { name = "ProceduralPyrotechnicScorch" };
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            Color32[] colors = new Color32[verts.Length];
            for (int i = 0; i < colors.Length; i++) colors[i] = new Color32(255, 255, 255, 255);
            mesh.colors32 = colors;
            mesh.RecalculateBounds();

            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            _r = gameObject.AddComponent<MeshRenderer>();
            _r.sharedMaterial = Material();
            _r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _r.receiveShadows = false;

            _mpb = new MaterialPropertyBlock();
            // Lifetime has a 5 s floor, and Apply(0) starts the mark fully transparent.
            _life = Mathf.Max(5f, Settings.Instance.ScorchLifetime);
            _alpha = Mathf.Clamp01(strength);
            Apply(0f);
            return true;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // Fades in over the first 1.2 s and out over the last 30% of life; with a 60 s life
            // the mark is at full alpha from 1.2 s to 42 s, reaches zero at 60 s and is then
            // destroyed.
            float faded = Mathf.Clamp01(_age / 1.2f) * (1f - Mathf.Clamp01((_age - _life * 0.7f) / (_life * 0.3f)));
            Apply(faded);
            if (_age > _life) Destroy(gameObject);
        }

        private void Apply(float a)
        {
            if (_r == null) return;
            // Both the tint and the plain color fade with the age envelope and the mark's strength.
            _mpb.SetColor(IdTint, new Color(0.5f, 0.5f, 0.5f, 0.5f * a * _alpha));
            _mpb.SetColor(IdColor, new Color(1f, 1f, 1f, a * _alpha));
            _r.SetPropertyBlock(_mpb);
        }

        private void OnDestroy()
        {
            // Live.Remove does nothing when Spawn already evicted this mark; the mesh belongs to
            // this mark alone, while the shared material is kept.
            Live.Remove(this);
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh);
        }

        internal static Material Material()
        {
            if (_mat != null) return _mat;
            // Procedural char texture: an irregular, noisy outline rather than a round blob.
            Texture2D tex = new Texture2D(128, 128, TextureFormat.ARGB32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Pixel coordinates map to −1..1 around the texture center, so dist is 1 at
                    // the middle of each edge and about 1.41 in the corners.
                    float nx = (x - 63.5f) / 63.5f;
                    float ny = (y - 63.5f) / 63.5f;
                    float dist = Mathf.Sqrt(nx * nx + ny * ny);
                    float ang = Mathf.Atan2(ny, nx);
                    float irreg = Mathf.PerlinNoise(ang * 3.2f + 10f, 1.7f) * 0.35f + Mathf.PerlinNoise(ang * 9f + 3f, 4.1f) * 0.15f;
                    float charred = Mathf.PerlinNoise(x * 0.06f + 5f, y * 0.06f + 9f);
                    // Perlin noise lies roughly in 0..1, so the outline radius starts at 0.62, is
                    // pushed outward by up to 0.5 by the angular noise and shifted by about ±0.125
                    // by the char noise.
                    float edge = 0.62f + irreg + (charred - 0.5f) * 0.25f;
                    // cap is 1 more than 0.35 inside the outline and ramps to 0 at it, smoothed by
                    // the 3c² − 2c³ curve, then dimmed by up to 25% by fine noise.
                    float cap = Mathf.Clamp01((edge - dist) / 0.35f);
                    cap = cap * cap * (3f - 2f * cap);
                    cap *= 0.75f + 0.25f * Mathf.PerlinNoise(x * 0.2f, y * 0.2f + 30f);
                    // Darkest in the very center, feathering into a lighter brown rim toward the edge.
                    float core = Mathf.Clamp01(1f - dist / Mathf.Max(0.2f, edge));
                    // Dark brown to near-black.
                    Color c = Color.Lerp(new Color(0.24f, 0.17f, 0.1f), new Color(0.03f, 0.028f, 0.025f), Mathf.Clamp01(core * 1.6f));
                    c.a = cap * 0.92f;
                    tex.SetPixel(x, y, c);
                }
            }
            // Apply(true) uploads the pixels and rebuilds the mip chain requested when the texture
            // was created.
            tex.Apply(true);
            _mat = new Material(ProceduralPyrotechnic.AlphaParticleShader());
            _mat.mainTexture = tex;
            _mat.name = "ProceduralPyrotechnicScorch";
            _mat.renderQueue = 2990; // just before the transparent queue
            return _mat;
        }
    }
}
