// Stand-in for Unity's engine: materials and shaders keep the values set on them; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        /// <summary>Global shader values, kept as set.</summary>
        static readonly Dictionary<string, object> globals = new Dictionary<string, object>();

        /// <summary>Every name is answered (there are no shader files here); one Shader per name, as Unity's.</summary>
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out Shader shader) || shader == null) found[name] = shader = new Shader { name = name };
            return shader;
        }

        public static void SetGlobalInt(string name, int value) => globals[name] = (float)value;
        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static void SetGlobalVectorArray(string name, Vector4[] values) => globals[name] = (Vector4[])values.Clone();
    }

    public class Material : Object
    {
        /// <summary>Properties a URP Lit / Standard shader has. HasProperty is true for these and for any property set on the material.</summary>
        static readonly HashSet<string> common = new HashSet<string>
        {
            "_BaseColor", "_BaseMap", "_Smoothness", "_Glossiness", "_Metallic", "_MetallicGlossMap", "_BumpMap", "_BumpScale",
            "_EmissionColor", "_EmissionMap", "_OcclusionMap", "_Surface", "_Blend", "_Cull", "_ZWrite", "_SrcBlend", "_DstBlend", "_Cutoff",
        };

        readonly Shader shader;
        Dictionary<string, object> values = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();
        Dictionary<string, string> tags = new Dictionary<string, string>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
            renderQueue = source.renderQueue;
            mainTextureScale = source.mainTextureScale;
            doubleSidedGI = source.doubleSidedGI;
        }

        public int renderQueue { get; set; } = 2000;
        public bool doubleSidedGI { get; set; }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1f, 1f);

        /// <summary>The main colour: "_Color" and URP's "_BaseColor" are one value here.</summary>
        public Color color { get => GetColor("_BaseColor"); set => SetColor("_BaseColor", value); }
        /// <summary>The main texture: "_MainTex" and URP's "_BaseMap" are one value here.</summary>
        public Texture mainTexture { get => values.TryGetValue("_BaseMap", out object v) ? v as Texture : null; set => SetTexture("_BaseMap", value); }

        static string Key(string name) => name == "_Color" ? "_BaseColor" : name == "_MainTex" ? "_BaseMap" : name;

        public bool HasProperty(string name) => common.Contains(Key(name)) || values.ContainsKey(Key(name));

        public void SetColor(string name, Color value) => values[Key(name)] = value;
        /// <summary>An unset main colour is white, as the shaders' default; any other unset colour is clear.</summary>
        public Color GetColor(string name) => values.TryGetValue(Key(name), out object v) && v is Color c ? c : Key(name) == "_BaseColor" ? Color.white : Color.clear;
        public void SetFloat(string name, float value) => values[Key(name)] = value;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetTexture(string name, Texture value) => values[Key(name)] = value;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }
}
