// Stand-in for the Unity engine (UnityEngine): Shader, Material and MaterialPropertyBlock.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> registry = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties;

        // The engine's own shaders that the stand-in hands out.
        internal static readonly Shader standard = new Shader("Standard", "_MainTex", "_Color");
        internal static readonly Shader spritesDefault = new Shader("Sprites/Default", "_MainTex", "_Color");
        internal static readonly Shader uiDefault = new Shader("UI/Default", "_MainTex", "_Color");

        // Registers the shader for Shader.Find; its properties are what materials on it answer HasProperty for.
        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
            registry[name] = this;
        }

        public static Shader Find(string name) => registry.TryGetValue(name, out Shader shader) ? shader : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            queue = source.queue;
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        // -1 (the default) means the shader's own queue, Geometry (2000) here.
        public int renderQueue
        {
            get => queue >= 0 ? queue : 2000;
            set => queue = value;
        }

        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);

        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => values[name] = value;

        // An unset _Color reads white, as the shaders declare it.
        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : name == "_Color" ? Color.white : Color.clear;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out object v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        internal override Object CloneAsset() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : Color.clear;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out object v) ? v as Texture : null;

        internal MaterialPropertyBlock Copy()
        {
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(this);
            return copy;
        }

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            values.Clear();
            if (source != null)
            {
                foreach (KeyValuePair<string, object> pair in source.values)
                {
                    values[pair.Key] = pair.Value;
                }
            }
        }
    }
}
