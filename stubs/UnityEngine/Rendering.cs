// Stand-in for UnityEngine's renderer, asset and physics types (the real engine cannot be had here): plain
// holders that store what is set and give it back. Nothing is drawn and nothing collides. Resources.Load
// finds nothing, since there are no assets.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8, RGB24, RGBA32, ARGB32 }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight,
        MiddleLeft, MiddleCenter, MiddleRight,
        LowerLeft, LowerCenter, LowerRight
    }

    public class Renderer : Component
    {
        Material _shared;

        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial { get => _shared; set => _shared = value; }

        /// <summary>This renderer's own material: made on first use as a copy of the shared one, which it then replaces.</summary>
        public Material material
        {
            get
            {
                if (_shared == null || !ReferenceEquals(_shared._owner, this))
                    _shared = new Material(_shared == null ? null : _shared) { _owner = this };
                return _shared;
            }
            set => _shared = value;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[2];

        /// <summary>Number of points; resizing keeps the existing ones.</summary>
        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < _positions.Length) _positions[index] = position;
            else EngineLoop.Log("LineRenderer.SetPosition index " + index + " out of bounds (" + _positions.Length + ")");
        }

        public Vector3 GetPosition(int index) => _positions[index];
    }

    /// <summary>A bag of named colours; <c>color</c> is <c>_Color</c>. A property counts as present once set.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        internal Renderer _owner;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            name = source.name;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string name) => name != null && _colors.ContainsKey(name);
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => name != null && _colors.TryGetValue(name, out Color c) ? c : default;

        internal override Object CloneObject() => new Material(this);
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();

        Shader(string name) { this.name = name; }

        /// <summary>The shader with this name (the same object for the same name); null only for a null name.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!s_found.TryGetValue(name, out Shader s) || s == null) s_found[name] = s = new Shader(name);
            return s;
        }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public sealed class Texture2D : Texture
    {
        byte[] _data = Array.Empty<byte>();

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public TextureFormat format { get; }

        public void LoadRawTextureData(byte[] data) => _data = (byte[])(data ?? throw new ArgumentNullException(nameof(data))).Clone();
        public byte[] GetRawTextureData() => (byte[])_data.Clone();
        public void Apply() { }
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled Camera on an active GameObject, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (GameObject go in EngineLoop.s_objects)
                    if (go.activeInHierarchy)
                        foreach (Component c in go._components)
                            if (c is Camera cam && cam.enabled) return cam;
                return null;
            }
        }
    }

    public class Collider : Component { }
    public class CapsuleCollider : Collider { }
    public class Rigidbody : Component { }

    public static class Resources
    {
        /// <summary>Always null: there are no assets here.</summary>
        public static T Load<T>(string path) where T : Object => null;
    }
}
