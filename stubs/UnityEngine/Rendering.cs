// Stand-in for the Unity engine's rendering types (renderers, Material, Shader, ShaderVariantCollection,
// textures, Mesh, Graphics, RenderSettings, Resources): shaders are made by their creator with pass
// LightMode tags and declared keywords, variant collections keep and warm their variants, command
// buffers count their draws and Graphics counts the draws it executes.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            if (sharedMaterials != null) m.AddRange(sharedMaterials);
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }

    public sealed class Shader : Object
    {
        private static readonly List<string> s_globalKeywords = new List<string>();
        private readonly string[] m_passLightModes;
        private readonly Dictionary<string, LocalKeyword> m_keywords = new Dictionary<string, LocalKeyword>();

        /// <summary>passLightModes holds each pass's LightMode tag (null or "" for none).</summary>
        public Shader(string name, string[] passLightModes, params string[] keywords)
        {
            this.name = name;
            m_passLightModes = passLightModes ?? new string[0];
            foreach (string k in keywords) DeclareKeyword(k);
        }

        public void DeclareKeyword(string keyword, bool isOverridable = true, bool isDynamic = false)
        {
            m_keywords[keyword] = new LocalKeyword(keyword, isOverridable, isDynamic);
        }

        public bool isSupported { get; set; } = true;
        public int passCount => m_passLightModes.Length;
        public LocalKeywordSpace keywordSpace => new LocalKeywordSpace(m_keywords);

        public ShaderTagId FindPassTagValue(int passIndex, ShaderTagId tagName)
        {
            if (passIndex < 0 || passIndex >= m_passLightModes.Length) throw new ArgumentOutOfRangeException(nameof(passIndex));
            return tagName.name == "LightMode" ? new ShaderTagId(m_passLightModes[passIndex]) : default;
        }

        /// <summary>
        /// Only the four PassType names declared here map to a pass; an empty or Always tag maps to
        /// Normal, and any other tag matches no type, though Unity knows more pass types.
        /// </summary>
        internal bool HasPass(PassType passType)
        {
            foreach (string mode in m_passLightModes)
            {
                PassType t = string.IsNullOrEmpty(mode) || mode == "Always" ? PassType.Normal
                    : Enum.TryParse(mode, out PassType p) ? p : (PassType)(-1);
                if (t == passType) return true;
            }
            return false;
        }

        internal bool Declares(string keyword) => keyword != null && m_keywords.ContainsKey(keyword);

        public static Shader Find(string name) => LiveObjectsOfType<Shader>().Find(s => s.name == name);

        public static GlobalKeyword[] enabledGlobalKeywords => s_globalKeywords.ConvertAll(k => new GlobalKeyword(k)).ToArray();

        public static void EnableKeyword(string keyword)
        {
            if (!s_globalKeywords.Contains(keyword)) s_globalKeywords.Add(keyword);
        }

        public static void DisableKeyword(string keyword) => s_globalKeywords.Remove(keyword);
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public string[] shaderKeywords { get; set; } = new string[0];
        public bool enableInstancing { get; set; }
        public int passCount => shader != null ? shader.passCount : 0;

        public LocalKeyword[] enabledKeywords
        {
            get
            {
                var result = new List<LocalKeyword>();
                if (shader != null)
                    foreach (string k in shaderKeywords)
                    {
                        LocalKeyword kw = shader.keywordSpace.FindKeyword(k);
                        if (kw.isValid) result.Add(kw);
                    }
                return result.ToArray();
            }
        }
    }

    public sealed class ShaderVariantCollection : Object
    {
        private readonly List<string> m_variants = new List<string>();
        private int m_warmed;

        public struct ShaderVariant
        {
            public Shader shader;
            public PassType passType;
            public string[] keywords;

            public ShaderVariant(Shader shader, PassType passType, params string[] keywords)
            {
                if (shader == null) throw new ArgumentException("shader is null");
                if (!shader.HasPass(passType)) throw new ArgumentException($"shader {shader.name} has no pass of type {passType}");
                foreach (string k in keywords)
                    if (!shader.Declares(k)) throw new ArgumentException($"keyword {k} is not declared by shader {shader.name}");
                this.shader = shader;
                this.passType = passType;
                this.keywords = keywords;
            }

            internal string Key()
            {
                var sorted = (string[])keywords.Clone();
                Array.Sort(sorted, StringComparer.Ordinal);
                return shader.GetInstanceID() + "|" + (int)passType + "|" + string.Join(" ", sorted);
            }
        }

        public bool Add(ShaderVariant variant)
        {
            string key = variant.Key();
            if (m_variants.Contains(key)) return false;
            m_variants.Add(key);
            return true;
        }

        public int variantCount => m_variants.Count;
        public int warmedUpVariantCount => m_warmed;
        public bool isWarmedUp => m_warmed == m_variants.Count;

        public bool WarmUpProgressively(int variantCount)
        {
            // Only a counter moves and nothing is compiled: with 5 variants, calls of 2 reach 2,
            // 4, then 5, so the third call returns true; an empty collection is already warmed up.
            m_warmed = Math.Min(m_variants.Count, m_warmed + Math.Max(0, variantCount));
            return isWarmedUp;
        }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
    }

    public enum RenderTextureFormat { ARGB32 }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture() { }

        /// <summary>
        /// A new texture is made on each call with its size and format ignored; Unity reuses pooled
        /// temporary textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture();

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector2[] uv { get; set; }
        public Vector3[] normals { get; set; }
        public Color[] colors { get; set; }
        public int[] triangles { get; set; }
    }

    public static class Graphics
    {
        public static int executedDrawCount { get; private set; }

        /// <summary>
        /// Only the buffer's recorded draw count is added; nothing is drawn.
        /// </summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => executedDrawCount += buffer.DrawCount;
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjectsOfType<T>().ToArray();
    }
}
