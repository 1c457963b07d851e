/*
 * These tests check that ObjMeshLoader.Parse builds a mesh that shares corners repeating one
 * vertex and texture pair and keeps the file's normals. With invertX, it mirrors x in positions
 * and normals and reverses each triangle's corner order. Text with no faces, or with a face naming
 * an undeclared vertex, raises FormatException.
 */
using System;
using BonelabCinematicCamera.Util;
using UnityEngine;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    public class AssetLoadingTests
    {
        // A unit quad in the XY plane as two triangles that share an edge, with no normals.
        private const string Quad = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nf 1/1 2/2 3/3\nf 1/1 3/3 4/4\n";

        [Fact]
        public void FileWithoutNormalsMergesSharedCornersAndMirroringReversesTheWinding()
        {
            LoadedModel plain = ObjMeshLoader.Parse(Quad, "quad");
            Assert.Equal(4, plain.VertexCount);
            Assert.Equal(2, plain.TriangleCount);
            // Face corners 1/1 and 3/3 occur in both faces and become one vertex each. So six
            // corners give four vertices, and each index is the file's number less one.
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, (int[]) plain.Mesh.triangles);

            // Mirroring turns faces inside out; the reversed winding turns them back.
            LoadedModel mirrored = ObjMeshLoader.Parse(Quad, "quad", invertX: true);
            // Each triangle keeps its first corner and swaps the other two, so 0,1,2 becomes
            // 0,2,1.
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, (int[]) mirrored.Mesh.triangles);
            Assert.Equal(new Vector3(-1f, 1f, 0f), ((Vector3[]) mirrored.Mesh.vertices)[2]);
            Assert.Equal(-1f, mirrored.LocalBounds.min.x, 4);
        }

        [Fact]
        public void FileNormalsAreKeptAndMirroredWithX()
        {
            const string text = "v 0 0 0\nv 1 0 0\nv 0 1 0\nvn 0.6 0 0.8\nf 1//1 2//1 3//1\n";
            Assert.Equal(new Vector3(0.6f, 0f, 0.8f), ((Vector3[]) ObjMeshLoader.Parse(text, "t").Mesh.normals)[1]);
            LoadedModel mirrored = ObjMeshLoader.Parse(text, "t", true);
            Assert.Equal(3, mirrored.VertexCount);
            Assert.Equal(1, mirrored.TriangleCount);
            Assert.All((Vector3[]) mirrored.Mesh.normals, n => Assert.Equal(new Vector3(-0.6f, 0f, 0.8f), n));
        }

        [Fact]
        public void TextWithoutFacesOrWithAMissingCornerIsRefused()
        {
            Assert.Throws<FormatException>(() => ObjMeshLoader.Parse("v 0 0 0\nv 1 0 0\n", "empty"));
            // Only two vertices are declared, so the face's corner 3 names nothing.
            Assert.Throws<FormatException>(() => ObjMeshLoader.Parse("v 0 0 0\nv 1 0 0\nf 1 2 3\n", "broken"));
        }
    }
}
