// The stand-in for Unity, not Unity: asset types as plain data (pixels kept in memory, no GPU, no sound).
using System.Collections.Generic;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private string m_Text = "";

        public TextAsset() { }
        public TextAsset(string text) { m_Text = text ?? ""; }

        public string text => m_Text;
        public override string ToString() => m_Text;
    }

    public class Texture : Object
    {
        protected int m_Width, m_Height;

        protected Texture() { }

        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        private Color[] m_Pixels;

        private Texture2D() { m_Pixels = new Color[0]; }

        /// <summary>
        /// mipChain is ignored in this stub, which keeps no mip levels; Unity builds them when it
        /// is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            m_Pixels = new Color[width * height];
        }

        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color;
        }

        /// <summary>
        /// Apply does nothing here, whereas in Unity it uploads pixel changes to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        [SerializeField] private Texture2D m_Texture;
        [SerializeField] private Rect m_Rect;
        [SerializeField] private Vector2 m_Pivot;
        [SerializeField] private float m_PixelsPerUnit = 100f;

        private Sprite() { }

        /// <summary>pivot is given normalised (0..1) like Unity; the pivot property returns it in pixels.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite
        {
            m_Texture = texture,
            m_Rect = rect,
            m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            m_PixelsPerUnit = pixelsPerUnit,
        };

        public Rect rect => m_Rect;
        public Vector2 pivot => m_Pivot;

        /// <summary>Local bounds in world units: size = rect size / pixelsPerUnit, centred around the pivot.</summary>
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(m_Rect.width / m_PixelsPerUnit, m_Rect.height / m_PixelsPerUnit, 0f);
                var center = new Vector3((m_Rect.width * 0.5f - m_Pivot.x) / m_PixelsPerUnit, (m_Rect.height * 0.5f - m_Pivot.y) / m_PixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        private Shader() { }

        /// <summary>Every name resolves (the stand-in has no shader list); the same name gives the same Shader.</summary>
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out var s)) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        [System.Serializable]
        private class Property
        {
            public string name;
            public Vector4 value;
        }

        [SerializeField] private Shader m_Shader;
        [SerializeField] private int m_RenderQueue = 2000;
        [SerializeField] private List<Property> m_Properties = new List<Property>();

        private Material() { }

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            name = source.name;
            m_Shader = source.m_Shader;
            m_RenderQueue = source.m_RenderQueue;
            foreach (var p in source.m_Properties) m_Properties.Add(new Property { name = p.name, value = p.value });
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { get => m_RenderQueue; set => m_RenderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>The stand-in shader declares every property, so this is always true.</summary>
        public bool HasProperty(string name) => true;

        public void SetColor(string name, Color value) => Set(name, new Vector4(value.r, value.g, value.b, value.a));
        public Color GetColor(string name) { var v = Get(name, new Vector4(1f, 1f, 1f, 1f)); return new Color(v.x, v.y, v.z, v.w); }
        public void SetFloat(string name, float value) => Set(name, new Vector4(value, 0f, 0f, 0f));
        public float GetFloat(string name) => Get(name, new Vector4(0f, 0f, 0f, 0f)).x;
        public void SetVector(string name, Vector4 value) => Set(name, value);

        private void Set(string name, Vector4 value)
        {
            var p = m_Properties.Find(x => x.name == name);
            if (p == null) m_Properties.Add(new Property { name = name, value = value });
            else p.value = value;
        }

        private Vector4 Get(string name, Vector4 fallback) => m_Properties.Find(x => x.name == name)?.value ?? fallback;
    }

    public class AudioClip : Object
    {
        private AudioClip() { }
    }
}
