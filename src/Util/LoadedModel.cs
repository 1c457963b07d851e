using UnityEngine;

namespace BonelabCinematicCamera.Util
{
    /// <summary>A mesh built by <see cref="ObjMeshLoader.Parse"/> with the figures the asset classes log.</summary>
    public sealed class LoadedModel
    {
        public LoadedModel(Mesh mesh, Bounds localBounds, int vertexCount, int triangleCount)
        {
            Mesh = mesh;
            LocalBounds = localBounds;
            VertexCount = vertexCount;
            TriangleCount = triangleCount;
        }

        /// <summary>The built mesh. Whoever keeps it owns it and destroys it.</summary>
        public Mesh Mesh { get; }

        /// <summary>The extents of the vertices in the model's own units, after any mirroring or recentring.</summary>
        public Bounds LocalBounds { get; }

        /// <summary>Distinct vertices after merging repeated position/UV/normal triples.</summary>
        public int VertexCount { get; }

        public int TriangleCount { get; }
    }
}
