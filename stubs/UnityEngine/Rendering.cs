// Stand-in for Unity's rendering objects: Shader (fixed set of names), Material, Mesh, MeshFilter,
// Renderer/MeshRenderer, Light, LODGroup, TextMesh, Font (keeps no glyphs) and ColorUtility.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Nothing here is ever drawn: Shader.Find knows only the five names in its table, and
    /// materials, meshes, renderers, lights and text meshes just hold the values set on them for
    /// tests to read back.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> All = new[]
        {
            new Shader("Custom/Piece", 2000, "_MainTex", "_Color"),
            new Shader("Unlit/Transparent", 3000, "_MainTex", "_Color"),
            new Shader("Sprites/Default", 3000, "_MainTex", "_Color", "_RendererColor"),
            new Shader("UI/Default", 3000, "_MainTex", "_Color"),
            new Shader("GUI/Text Shader", 3000, "_MainTex", "_Color"),
        }.ToDictionary(s => s.name);

        internal readonly string[] Properties;
        internal readonly int Queue;

        private Shader(string name, int queue, params string[] properties)
        {
            this.name = name;
            Queue = queue;
            Properties = properties;
        }

        public static Shader Find(string name) => name != null && All.TryGetValue(name, out Shader s) ? s : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            renderQueue = shader.Queue;
        }

        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var pair in source._values) _values[pair.Key] = pair.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => Array.IndexOf(shader.Properties, name) >= 0;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out object v) ? v as Texture : null;
        public void SetColor(string name, Color value) => _values[name] = value;

        /// <summary>An unset colour is the shader default (white), or clear when the shader lacks it.</summary>
        public Color GetColor(string name) =>
            _values.TryGetValue(name, out object v) && v is Color c ? c : HasProperty(name) ? Color.white : Color.clear;
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];

        public Mesh() { }

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }

        /// <summary>Setting triangles also recalculates the bounds, as Unity does.</summary>
        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set { _triangles = (int[])value.Clone(); RecalculateBounds(); }
        }

        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        [NonSerialized] private Material _instance;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        /// <summary>First read gives this renderer its own copy of the shared material.</summary>
        public Material material
        {
            get
            {
                if (sharedMaterial == null) return null;
                if (_instance == null || sharedMaterial != _instance)
                    sharedMaterial = _instance = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                return _instance;
            }
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public enum LightType { Point }
    public enum LightRenderMode { ForcePixel }
    public enum LightShadows { None }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
    }

    public class LODGroup : Component { }

    public enum TextAlignment { Center }

    public class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Font : Object
    {
        public Material material { get; set; }

        /// <summary>A font whose material holds an empty 256×256 alpha atlas that, like a GPU atlas, is not readable.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            var atlas = new Texture2D(256, 256, TextureFormat.Alpha8, false) { name = "Font Texture" };
            atlas.Apply(false, true);
            var mat = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material", mainTexture = atlas };
            return new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Font", material = mat };
        }

        /// <summary>
        /// Does nothing, so the atlas made by CreateDynamicFontFromOSFont stays empty, where Unity
        /// renders the requested glyphs into it; HasCharacter likewise answers true for every
        /// character.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size) { }
        public bool HasCharacter(char c) => true;
    }

    public static class ColorUtility
    {
        /// <summary>Parses "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA" (any case).</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            // Only the hex forms parse; colour names such as red, which Unity also accepts, return
            // false here.
            color = default;
            int n = htmlString == null ? 0 : htmlString.Length - 1;
            if (n != 3 && n != 4 && n != 6 && n != 8 || htmlString[0] != '#' ||
                !uint.TryParse(htmlString.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
                return false;
            int bits = n <= 4 ? 4 : 8, count = n * 4 / bits;
            var c = new byte[] { 255, 255, 255, 255 };
            for (int i = 0; i < count; i++)
            {
                int part = (int)(v >> ((count - 1 - i) * bits)) & ((1 << bits) - 1);
                c[i] = (byte)(bits == 4 ? part * 17 : part);
            }
            color = new Color32(c[0], c[1], c[2], c[3]);
            return true;
        }
    }
}
