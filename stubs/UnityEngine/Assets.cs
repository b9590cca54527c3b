// Stand-in for Unity (UnityEngine): meshes, materials, textures, fonts, renderers, camera, particles and the
// post-processing volume. Nothing is rendered: each keeps what is set, the camera projects for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }

        public void Clear()
        {
            vertices = normals = new Vector3[0];
            uv = new Vector2[0];
            triangles = new int[0];
        }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds)
        {
            triangles = t.ToArray();
            if (!calculateBounds || vertices.Length == 0) return;
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var p in vertices) b.Encapsulate(p);
            bounds = b;
        }
        public void MarkDynamic() { }
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4); for (var i = 0; i < 16; i++) white.pixels[i] = Color.white; }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void SetPixels32(Color32[] colors)
        {
            for (var i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material(Material source)
        {
            name = source.name;
            mainTexture = source.mainTexture;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
        }

        public Texture mainTexture { get; set; }
        public Color GetColor(string property) => colors.TryGetValue(property, out var c) ? c : Color.black;
        public void SetColor(string property, Color c) => colors[property] = c;
    }

    public sealed class Font : Object
    {
#pragma warning disable CS0067 // no font atlas is ever rebuilt here
        public static event Action<Font> textureRebuilt;
#pragma warning restore CS0067
        public Material material { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer { }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public Font font { get; set; }
        public string text { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect => Screen.width / (float)Screen.height;

        /// The first enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var c in Engine.cameras)
                    if (c && c.enabled && c.gameObject.activeInHierarchy && c.tag == "MainCamera") return c;
                return null;
            }
        }

        /// A perspective projection: x and y in screen pixels from the bottom-left, z the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            var tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var ndcX = v.x / (v.z * tan * aspect);
            var ndcY = v.y / (v.z * tan);
            return new Vector3((ndcX + 1f) * 0.5f * Screen.width, (ndcY + 1f) * 0.5f * Screen.height, v.z);
        }
    }

    public sealed class ParticleSystem : Component
    {
        public struct EmitParams
        {
            public Vector3 position, velocity;
            public Color32 startColor;
            public float startSize, startLifetime;
        }

        readonly List<float> ages = new List<float>();
        readonly List<float> lifetimes = new List<float>();

        public int particleCount => ages.Count;

        public void Emit(EmitParams p, int count)
        {
            for (var i = 0; i < count; i++) { ages.Add(0f); lifetimes.Add(p.startLifetime); }
        }

        internal void Age(float dt)
        {
            for (var i = ages.Count - 1; i >= 0; i--)
            {
                ages[i] += dt;
                if (ages[i] >= lifetimes[i]) { ages.RemoveAt(i); lifetimes.RemoveAt(i); }
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    public sealed class Volume : Behaviour
    {
        public float weight { get; set; } = 1f;
    }
}
