// Stand-in for Unity's UnityEngine (not the real engine): shaders known by name with their property lists, materials that keep their properties in dictionaries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // The shaders a Universal Render Pipeline game ships, with the properties they declare.
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseMap", "_BaseColor", "_BumpMap", "_Smoothness", "_Metallic", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" },
            ["Universal Render Pipeline/Simple Lit"] = new[] { "_BaseMap", "_BaseColor", "_BumpMap", "_Smoothness", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" },
            ["Universal Render Pipeline/Baked Lit"] = new[] { "_BaseMap", "_BaseColor", "_BumpMap", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" },
            ["Universal Render Pipeline/Unlit"] = new[] { "_BaseMap", "_BaseColor", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" },
            ["Standard"] = new[] { "_MainTex", "_Color", "_BumpMap", "_Glossiness", "_Metallic", "_SrcBlend", "_DstBlend", "_ZWrite" },
            ["Diffuse"] = new[] { "_MainTex", "_Color" },
            ["VertexLit"] = new[] { "_MainTex", "_Color" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["Hidden/BlitCopy"] = new[] { "_MainTex" },
            ["UI/Default"] = new[] { "_MainTex", "_Color" },
        };

        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly HashSet<string> GlobalKeywords = new HashSet<string>();

        private readonly string[] _properties;

        private Shader(string name, string[] properties)
        {
            this.name = name;
            _properties = properties;
            hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        /// <summary>
        /// This is fixed at true here, while Unity reports whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            // Only names in the table above are found, while Unity finds any shader included in
            // the build or loaded. Other names give null here even where Unity would return a
            // shader.
            if (name == null || !Known.TryGetValue(name, out string[] properties)) return null;
            lock (Found)
            {
                if (!Found.TryGetValue(name, out Shader shader) || shader == null)
                    Found[name] = shader = new Shader(name, properties);
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        public int GetPropertyCount() => _properties.Length;
        public string GetPropertyName(int propertyIndex) => _properties[propertyIndex];

        internal bool Declares(int id) => Array.Exists(_properties, p => PropertyToID(p) == id);

        public static bool IsKeywordEnabled(string keyword) { lock (GlobalKeywords) return GlobalKeywords.Contains(keyword); }
        public static void EnableKeyword(string keyword) { lock (GlobalKeywords) GlobalKeywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { lock (GlobalKeywords) GlobalKeywords.Remove(keyword); }
    }

    // Nothing is drawn, so the values and keywords set on a material are not kept.
    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// This starts at 2000 whatever the shader, while Unity reports the shader's own queue
        /// until a value is set.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(int nameID) => shader != null && shader.Declares(nameID);

        public void SetFloat(int nameID, float value) { }
        public void SetColor(int nameID, Color value) { }
        public void SetTexture(int nameID, Texture value) { }
        public void SetTextureScale(int nameID, Vector2 value) { }
        public void SetTextureOffset(int nameID, Vector2 value) { }

        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }

        // Nothing is drawn; the pass is always ready.
        public bool SetPass(int pass) => true;
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10,
    }

    public enum CullMode
    {
        Off = 0,
    }
}
