// Stand-in for Unity's UnityEngine (not the real engine): meshes that hold their arrays, and renderers that hold their settings; nothing is drawn.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private int[] _triangles = Array.Empty<int>();

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        // Like the engine, setting vertices recomputes the bounds, and the arrays come back as copies.
        public Il2CppStructArray<Vector3> vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = (Vector3[])((Vector3[])value).Clone(); RecalculateBounds(); }
        }

        /// <summary>
        /// There is no length check here, while Unity rejects normals whose count differs from the
        /// vertex count.
        /// </summary>
        public Il2CppStructArray<Vector3> normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])((Vector3[])value).Clone(); }
        /// <summary>
        /// The array is kept as given rather than copied, and its length is not checked against the
        /// vertices, unlike Unity, which copies it and rejects a wrong length.
        /// </summary>
        public Il2CppStructArray<Vector2> uv { get; set; }

        public Il2CppStructArray<int> triangles
        {
            get => (int[])_triangles.Clone();
            set
            {
                int[] t = value;
                // Unity also rejects an index count that is not a multiple of 3, and this stub
                // accepts it.
                foreach (int i in t)
                    if (i < 0 || i >= _vertices.Length) throw new ArgumentException("Mesh.triangles: an index is out of the vertex range.");
                _triangles = (int[])t.Clone();
            }
        }

        public void SetUVs(int channel, Il2CppStructArray<Vector2> uvs)
        {
            // Channels other than 0 are dropped here, while Unity keeps several UV channels.
            if (channel == 0) uv = uvs;
        }

        public void MarkDynamic() { }

        private void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var sum = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 n = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                sum[a] += n; sum[b] += n; sum[c] += n;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            _normals = sum;
        }

        // Nothing draws the mesh, so there are no tangents to keep.
        public void RecalculateTangents() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum MotionVectorGenerationMode
    {
        ForceNoMotion = 2,
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        // The world box around the mesh's local bounds.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = LocalMesh();
                if (mesh == null || transform == null) return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
                Bounds local = mesh.bounds;
                Bounds world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }

        private Mesh LocalMesh() => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
    }
}
