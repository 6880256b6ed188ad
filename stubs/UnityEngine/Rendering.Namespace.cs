// Stand-in for the Unity engine's UnityEngine.Rendering namespace: pass types, shader tag ids, global
// and local shader keywords (a shader's keyword space finds only the keywords it declares) and a
// command buffer that records its mesh draws for Graphics.ExecuteCommandBuffer.
using System;

namespace UnityEngine.Rendering
{
    public enum PassType { Normal = 0, ForwardBase = 4, ForwardAdd = 5, ShadowCaster = 8 }

    public struct ShaderTagId
    {
        public ShaderTagId(string name) { this.name = name; }
        public string name { get; }
    }

    public struct GlobalKeyword
    {
        internal GlobalKeyword(string name) { this.name = name; }
        public string name { get; }
    }

    public struct LocalKeyword
    {
        internal LocalKeyword(string name, bool isOverridable, bool isDynamic)
        {
            this.name = name;
            this.isOverridable = isOverridable;
            this.isDynamic = isDynamic;
        }

        public string name { get; }
        public bool isOverridable { get; }
        public bool isDynamic { get; }
        public bool isValid => name != null;
    }

    public struct LocalKeywordSpace
    {
        private readonly System.Collections.Generic.Dictionary<string, LocalKeyword> m_keywords;

        internal LocalKeywordSpace(System.Collections.Generic.Dictionary<string, LocalKeyword> keywords) { m_keywords = keywords; }

        public LocalKeyword FindKeyword(string name) =>
            m_keywords != null && name != null && m_keywords.TryGetValue(name, out LocalKeyword k) ? k : default;
    }

    public class CommandBuffer : IDisposable
    {
        internal int DrawCount;

        public string name { get; set; }
        public void Clear() => DrawCount = 0;
        /// <summary>
        /// Render targets and matrices are not recorded; only DrawMesh counts.
        /// </summary>
        public void SetRenderTarget(RenderTexture rt) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            DrawCount++;
        }

        public void Dispose() => DrawCount = 0;
    }
}
