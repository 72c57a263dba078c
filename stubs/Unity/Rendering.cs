// Stand-in for Unity: render data (meshes, renderers, materials, textures, sprites, lights), kept, never drawn.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LightType { Point = 2 }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        public Il2CppStructArray<Vector3> vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = value.ToManaged(); RecalculateBounds(); } }
        public Il2CppStructArray<int> triangles { get; set; } = new int[0];
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; private set; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(new Bounds(v, Vector3.zero));
            bounds = b;
        }

        internal static Mesh Cube()
        {
            var v = new Vector3[8];
            // Only the eight corners are set and no triangles, so this mesh serves for bounds
            // alone, where Unity's built-in cube has per-face vertices and twelve triangles.
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            return new Mesh { name = "Cube", vertices = v };
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        internal readonly Dictionary<string, Color> Block = new();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => _materials.FirstOrDefault(); set => _materials = new[] { value }; }
        public Il2CppReferenceArray<Material> sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value.ToManaged(); }
        public Material material
        {
            get
            {
                if (_materials.Length > 0 && _materials[0] != null && !_materials[0].Instance)
                    _materials[0] = new Material(_materials[0]) { Instance = true };
                return sharedMaterial;
            }
        }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }

        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            Block.Clear();
            foreach (var kv in block.Colors) Block[kv.Key] = kv.Value;
        }

        // The mesh's bounds carried through the transform, as a world-aligned box.
        internal virtual Bounds? LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds;
        public Bounds bounds
        {
            get
            {
                if (LocalBounds is not { } lb) return new Bounds(transform.position, Vector3.zero);
                return WorldBox(transform, lb);
            }
        }

        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Bounds? w = null;
            for (int i = 0; i < 8; i++)
            {
                var e = local.extents;
                var p = t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                if (w is { } b) { b.Encapsulate(new Bounds(p, Vector3.zero)); w = b; } else w = new Bounds(p, Vector3.zero);
            }
            return w.Value;
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds? LocalBounds => localBounds.size != Vector3.zero ? localBounds : sharedMesh?.bounds;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _all = new();
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any name that is not empty gives a shader here, made on first request and reused
            // after that, where Unity returns null for a shader it cannot find.
            if (!_all.TryGetValue(name, out var s) || s == null) _all[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, int> Ints = new();
        internal readonly Dictionary<string, Color> Colors = new();
        internal readonly Dictionary<string, Texture> Textures = new();
        internal readonly HashSet<string> Keywords = new();
        internal bool Instance;
        internal readonly Shader Shader;
        public int renderQueue { get; set; } = 2000;
        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        public Material(Shader shader) { Shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) : this(source.Shader)
        {
            name = source.name;
            renderQueue = source.renderQueue; mainTextureScale = source.mainTextureScale;
            foreach (var kv in source.Ints) Ints[kv.Key] = kv.Value;
            foreach (var kv in source.Colors) Colors[kv.Key] = kv.Value;
            foreach (var kv in source.Textures) Textures[kv.Key] = kv.Value;
            Keywords.UnionWith(source.Keywords);
        }

        public Color color { get => Colors.TryGetValue("_Color", out var c) ? c : Color.white; set => Colors["_Color"] = value; }
        public Texture mainTexture { get => Textures.GetValueOrDefault("_MainTex"); set => Textures["_MainTex"] = value; }
        public void SetInt(string n, int v) => Ints[n] = v;
        public void SetColor(string n, Color c) => Colors[n] = c;
        public void SetTexture(string n, Texture t) => Textures[n] = t;
        public void EnableKeyword(string k) => Keywords.Add(k);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> Colors = new();
        public void Clear() => Colors.Clear();
        public void SetColor(string n, Color c) => Colors[n] = c;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            _pixels = new Color[width * height];
        }
        public void SetPixels(Il2CppStructArray<Color> colors) => colors.ToManaged().CopyTo(_pixels, 0);
        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            for (int i = 0; i < colors.Length; i++) _pixels[i] = colors[i];
        }
        /// <summary>
        /// Apply does nothing here because pixels are never uploaded, where Unity sends them to the
        /// GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public class Sprite : Object
    {
        internal Texture2D Texture;
        /// <summary>
        /// The rect, pivot and pixels-per-unit arguments are ignored and only the texture is kept,
        /// where Unity builds the sprite from that area of the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { Texture = texture };
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }
}

namespace UnityEngine.Rendering
{
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum CompareFunction { LessEqual = 4, Greater = 5 }
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off = 0 }
    public enum LightProbeUsage { Off = 0 }
    public enum ReflectionProbeUsage { Off = 0 }
}
