using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BonelabCinematicCamera.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace BonelabCinematicCamera.Util
{
    /// <summary>
    /// Reads the art embedded in the mod assembly and turns Wavefront OBJ text into a Unity mesh.
    /// The game offers no asset bundle of ours, so models and textures travel inside the DLL.
    /// </summary>
    public static class ObjMeshLoader
    {
        private static readonly char[] Separators = { ' ', '\t' };

        /// <summary>Reads an embedded resource as text. Null when it is missing or empty.</summary>
        public static string ReadEmbeddedText(string resourceName)
        {
            byte[] bytes = ReadEmbeddedBytes(resourceName);
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            // A byte-order mark, if an exporter wrote one, is dropped rather than read as text.
            using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }

        /// <summary>Reads an embedded resource whole. Null when it is missing or cannot be read.</summary>
        public static byte[] ReadEmbeddedBytes(string resourceName)
        {
            try
            {
                using Stream stream = typeof(ObjMeshLoader).Assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                {
                    // The callers decide how bad a missing resource is, so this only notes it.
                    ModLog.Debug(() => $"Embedded resource '{resourceName}' is not in the mod assembly.");
                    return null;
                }

                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
            catch (Exception ex)
            {
                ModLog.Warn($"Embedded resource '{resourceName}' could not be read: {ModLog.Describe(ex)}");
                return null;
            }
        }

        /// <summary>
        /// Builds a mesh from OBJ text: positions, texture coordinates, normals and faces. Polygons
        /// are split into fans, and each distinct position/UV/normal triple becomes one vertex.
        /// Groups, objects, materials and smoothing groups are ignored, because every model here is
        /// one mesh drawn with one material.
        /// </summary>
        /// <param name="objText">The OBJ file's text.</param>
        /// <param name="meshName">The name given to the mesh (diagnostics).</param>
        /// <param name="invertX">
        /// Mirror X and reverse the winding. OBJ files are written right-handed and Unity is
        /// left-handed, so a model read as-is shows mirrored; negating X puts it the right way
        /// round, and since a mirror also turns every face inside out, the winding is reversed to
        /// keep the faces pointing outwards.
        /// </param>
        /// <param name="normalize">Move the model so the centre of its bounds is the origin.</param>
        /// <exception cref="FormatException">The text holds no faces or a face names a missing element.</exception>
        public static LoadedModel Parse(string objText, string meshName, bool invertX = false, bool normalize = false)
        {
            if (string.IsNullOrEmpty(objText))
            {
                throw new FormatException($"The OBJ text for '{meshName}' is empty.");
            }

            var positions = new List<Vector3>();
            var texCoords = new List<Vector2>();
            var fileNormals = new List<Vector3>();

            var vertexOf = new Dictionary<(int, int, int), int>();
            var outPositions = new List<Vector3>();
            var outUvs = new List<Vector2>();
            var outNormals = new List<Vector3>();
            var triangles = new List<int>();
            var corners = new List<int>(8);
            bool anyUv = false;
            bool missingNormal = false;

            using (var reader = new StringReader(objText))
            {
                string line;
                int lineNumber = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    lineNumber++;
                    string[] parts = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0)
                    {
                        continue;
                    }

                    switch (parts[0])
                    {
                        case "v":
                            positions.Add(ReadVector3(parts, lineNumber));
                            break;
                        case "vt":
                            // A third (w) coordinate is allowed by the format and has no use here.
                            texCoords.Add(new Vector2(
                                ReadFloat(parts, 1, lineNumber),
                                parts.Length > 2 ? ReadFloat(parts, 2, lineNumber) : 0f));
                            break;
                        case "vn":
                            fileNormals.Add(ReadVector3(parts, lineNumber));
                            break;
                        case "f":
                            corners.Clear();
                            for (int i = 1; i < parts.Length; i++)
                            {
                                // Indices are 1-based, and negative ones count back from the
                                // elements read so far.
                                string[] refs = parts[i].Split('/');
                                int v = ResolveIndex(refs[0], positions.Count, lineNumber, "position");
                                int vt = refs.Length > 1 && refs[1].Length > 0
                                    ? ResolveIndex(refs[1], texCoords.Count, lineNumber, "texture coordinate")
                                    : -1;
                                int vn = refs.Length > 2 && refs[2].Length > 0
                                    ? ResolveIndex(refs[2], fileNormals.Count, lineNumber, "normal")
                                    : -1;

                                var key = (v, vt, vn);
                                if (!vertexOf.TryGetValue(key, out int index))
                                {
                                    index = outPositions.Count;
                                    vertexOf.Add(key, index);
                                    Vector3 position = positions[v];
                                    Vector3 normal = vn >= 0 ? fileNormals[vn] : Vector3.zero;
                                    if (invertX)
                                    {
                                        position.x = -position.x;
                                        normal.x = -normal.x;
                                    }

                                    outPositions.Add(position);
                                    outNormals.Add(normal);
                                    outUvs.Add(vt >= 0 ? texCoords[vt] : Vector2.zero);
                                    anyUv |= vt >= 0;
                                    missingNormal |= vn < 0;
                                }

                                corners.Add(index);
                            }

                            if (corners.Count < 3)
                            {
                                throw new FormatException($"OBJ line {lineNumber}: a face needs at least three corners.");
                            }

                            // A fan from the first corner. Convex polygons, which is what
                            // exporters write, split correctly this way.
                            for (int i = 1; i + 1 < corners.Count; i++)
                            {
                                triangles.Add(corners[0]);
                                triangles.Add(invertX ? corners[i + 1] : corners[i]);
                                triangles.Add(invertX ? corners[i] : corners[i + 1]);
                            }

                            break;
                    }
                }
            }

            if (triangles.Count == 0)
            {
                throw new FormatException($"The OBJ text for '{meshName}' holds no faces.");
            }

            // Only vertices that a face uses count towards the bounds.
            Vector3 min = outPositions[0];
            Vector3 max = outPositions[0];
            for (int i = 1; i < outPositions.Count; i++)
            {
                min = Vector3.Min(min, outPositions[i]);
                max = Vector3.Max(max, outPositions[i]);
            }

            var bounds = new Bounds();
            bounds.SetMinMax(min, max);
            if (normalize)
            {
                Vector3 centre = bounds.center;
                for (int i = 0; i < outPositions.Count; i++)
                {
                    outPositions[i] -= centre;
                }

                bounds = new Bounds(Vector3.zero, bounds.size);
            }

            var mesh = new Mesh
            {
                name = meshName,
                // Kept out of scene saves and unused-asset sweeps; the owning asset class destroys it.
                hideFlags = HideFlags.HideAndDontSave,
            };

            // 16-bit indices reach only 65,535 vertices; larger models need 32-bit ones.
            if (outPositions.Count > 65535)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }

            mesh.vertices = outPositions.ToArray();
            if (anyUv)
            {
                mesh.uv = outUvs.ToArray();
            }

            mesh.triangles = triangles.ToArray();

            // One corner without a normal means the file's normals cannot be trusted as a set, so
            // all of them are computed from the faces instead.
            if (missingNormal)
            {
                mesh.RecalculateNormals();
            }
            else
            {
                mesh.normals = outNormals.ToArray();
            }

            // OBJ carries no tangents, and the normal-mapped materials need them. They can only be
            // derived where there are texture coordinates.
            if (anyUv)
            {
                mesh.RecalculateTangents();
            }

            mesh.bounds = bounds;
            return new LoadedModel(mesh, bounds, outPositions.Count, triangles.Count / 3);
        }

        private static int ResolveIndex(string text, int count, int lineNumber, string what)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value == 0)
            {
                throw new FormatException($"OBJ line {lineNumber}: '{text}' is not a valid {what} index.");
            }

            int index = value > 0 ? value - 1 : count + value;
            if (index < 0 || index >= count)
            {
                throw new FormatException($"OBJ line {lineNumber}: {what} {value} does not exist ({count} read so far).");
            }

            return index;
        }

        private static Vector3 ReadVector3(string[] parts, int lineNumber)
        {
            return new Vector3(
                ReadFloat(parts, 1, lineNumber),
                ReadFloat(parts, 2, lineNumber),
                ReadFloat(parts, 3, lineNumber));
        }

        private static float ReadFloat(string[] parts, int index, int lineNumber)
        {
            // Invariant culture, because a headset set to a comma-decimal language would otherwise
            // misread every coordinate.
            if (index >= parts.Length
                || !float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                throw new FormatException($"OBJ line {lineNumber}: expected a number in field {index}.");
            }

            return value;
        }
    }
}
