// Stand-in for UnityEngine (Unity can't be had here): textures, sprites, materials, shaders, canvases.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Texture : Object
    {
        protected int w, h;

        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    // Keeps its pixels (row by row from the bottom, as Unity), readable even after Apply(.., true).
    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color32[] _pixels;

        private Texture2D()
        {
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width;
            h = height;
            format = textureFormat;
            _pixels = new Color32[width * height];
        }

        public TextureFormat format { get; private set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white) return _white;
                _white = new Texture2D(4, 4) { name = "UnityWhite" };
                for (var i = 0; i < 16; i++) _white._pixels[i] = new Color32(255, 255, 255, 255);
                return _white;
            }
        }

        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            if (colors == null || colors.Length != _pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: wrong number of pixels");
            Array.Copy(colors, _pixels, colors.Length);
        }

        /// <summary>
        /// Ignores miplevel and copies the single full-size pixel array, unlike Unity, where each
        /// mip level has its own pixels.
        /// </summary>
        public Color32[] GetPixels32(int miplevel = 0) => (Color32[])_pixels.Clone();

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        internal override void Release() => _pixels = new Color32[0];
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        /// <summary>
        /// pixelsPerUnit is ignored, unlike Unity, whose sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }

    public sealed class Shader : Object
    {
        private Shader()
        {
        }

        /// <summary>
        /// Never gives null: any name yields a new shader, unlike Unity, which gives null for a
        /// shader it can't find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private Dictionary<string, object> _properties = new Dictionary<string, object> { ["_Color"] = Color.white, ["_MainTex"] = null };

        private Material()
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _properties = new Dictionary<string, object>(source._properties);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// True for _Color, _MainTex and names set here, whatever the shader, unlike Unity, which
        /// asks the shader.
        /// </summary>
        public bool HasProperty(string name) => _properties.ContainsKey(name);
        public void SetColor(string name, Color value) => _properties[name] = value;
        public Color GetColor(string name) => _properties.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetTexture(string name, Texture value) => _properties[name] = value;
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }
}
