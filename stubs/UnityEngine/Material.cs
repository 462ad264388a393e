// Stand-in for UnityEngine's Material, Shader, Graphics and GL: properties are kept, nothing is drawn (Unity is not available here).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unity's Find returns null for a shader it does not know; here any non-null name gets
            // a new Shader, cached so the same name returns the same one.
            if (!_shaders.TryGetValue(name, out Shader s)) _shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }
    }

    public partial class Material : Object
    {
        private readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source._props) _props[p.Key] = p.Value;
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        // Any property that was set, plus the usual sprite ones, counts as present.
        public bool HasProperty(int id) => _props.ContainsKey(id) || id == Shader.PropertyToID("_MainTex") || id == Shader.PropertyToID("_Color");
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => _props.TryGetValue(id, out object v) ? v as Texture : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTexture(int id, Texture value) => _props[id] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Color GetColor(string name) => _props.TryGetValue(Shader.PropertyToID(name), out object v) && v is Color c ? c : Color.white;
        public void SetColor(string name, Color value) => _props[Shader.PropertyToID(name)] = value;
        public float GetFloat(string name) => _props.TryGetValue(Shader.PropertyToID(name), out object v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => _props[Shader.PropertyToID(name)] = value;
    }

    public static partial class Graphics
    {
        /// <summary>
        /// Empty bodies: unlike Unity, no Blit overload copies anything into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public static partial class GL
    {
        /// <summary>
        /// Clears nothing here, unlike Unity's GL.Clear.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }
}
