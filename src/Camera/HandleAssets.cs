using System;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Util;
using UnityEngine;

namespace BonelabCinematicCamera.Camera
{
    /// <summary>
    /// Owns the handle mesh and its textures. Built once, shared by every camera handle.
    /// </summary>
    public sealed class HandleAssets : IDisposable
    {
        /// <summary>
        /// Embedded resource names inside the mod assembly. Load treats a missing or empty model
        /// read as a failed load, while a missing texture only leaves the handles untextured.
        /// </summary>
        private const string MeshResource   = "BonelabCinematicCamera.Assets.handle.obj";
        private const string AlbedoResource = "BonelabCinematicCamera.Assets.handle_diffuse.png";

        private Mesh      _mesh;
        private Texture2D _albedo;
        private Material  _material;
        private bool      _disposed;

        /// <summary>
        /// The reason <see cref="IsLoaded"/> is false after the last load. Null when loading
        /// succeeded.
        /// </summary>
        public string LoadError { get; private set; }

        /// <summary>
        /// The texture is deliberately not required. Unity's overloaded == also makes this false
        /// once the mesh or material has been destroyed by something else.
        /// </summary>
        public bool IsLoaded => _mesh != null && _material != null;

        public Mesh Mesh => _mesh;

        /// <summary>
        /// The shared, lit material carrying the handle texture.
        /// </summary>
        public Material Material => _material;

        /// <summary>
        /// The measured extents of the imported model, in its own local units. Derived once in
        /// <see cref="Load"/>.
        /// </summary>
        public Bounds ModelBounds { get; private set; }

        /// <summary>
        /// The extents of just the handle's bar (see <see cref="MeasureShaft"/>).
        /// </summary>
        public Bounds ShaftBounds { get; private set; }

        /// <summary>
        /// Makes sure the shared material can actually render. Rebuilds the assets when they went
        /// missing, or when the current material's shader scores below a good match and a better
        /// shader has become available.
        /// </summary>
        /// <returns>False when no usable shader or mesh could be produced.</returns>
        public bool EnsureLoaded()
        {
            if (!IsLoaded)
            {
                ModLog.Warn("Shared handle assets went missing, most likely to an asset sweep during a level load. Rebuilding them.");

                return Rebuild();
            }

            // A missing shader scores 0, which is always below GoodMatchScore, so that case falls
            // into the retry branch.
            int currentScore = _material != null && _material.shader != null ? ShaderLibrary.ScoreOf(_material.shader) : 0;

            if (currentScore < ShaderLibrary.GoodMatchScore)
            {
                // Drop any cached answer so the scan sees shaders loaded since the last
                // resolution. If no shader reaches GoodMatchScore, this rescan runs on every call.
                ShaderLibrary.Invalidate();

                int available = ShaderLibrary.BestAvailableLitScore();

                // Rebuild only on a strict improvement. For example, 55 -> 95 rebuilds, but 55 ->
                // 55 keeps the current material instead of rebuilding for no gain.
                if (available > currentScore)
                {
                    ModLog.Info($"Rebuilding the handle materials: a better shader is now available " +
                               $"(handle {currentScore} -> {available}).");

                    return Rebuild();
                }
            }

            return true;
        }

        private bool Rebuild()
        {
            Dispose();
            // Dispose set the flag; clearing it lets a later Dispose destroy the rebuilt assets
            // instead of returning early.
            _disposed = false;

            return Load();
        }

        /// <summary>
        /// Builds everything from the embedded resources. Safe to call again after a Dispose.
        /// </summary>
        public bool Load()
        {
            try
            {
                // Clear the old reason so a successful reload reports no error.
                LoadError = null;

                string objText = ObjMeshLoader.ReadEmbeddedText(MeshResource);

                if (string.IsNullOrEmpty(objText))
                {
                    LoadError = "Handle model resource is missing from the mod DLL.";

                    return false;
                }

                LoadedModel model = ObjMeshLoader.Parse(objText, "CinematicCameraHandle", true);

                _mesh        = model.Mesh;
                ModelBounds  = model.LocalBounds;
                // Needs the mesh and ModelBounds assigned above.
                ShaftBounds  = MeasureShaft(_mesh, ModelBounds);
                _albedo      = LoadTexture(AlbedoResource, "CinematicCameraHandleAlbedo");
                // Must follow LoadTexture because BuildMaterial reads _albedo.
                _material    = BuildMaterial();

                // The mesh and texture stay assigned here, but IsLoaded still reads false because
                // it also needs the material.
                if (_material == null)
                {
                    LoadError = "No usable shader was found for the handles.";

                    return false;
                }

                ModLog.Info($"Handle model loaded: {model.VertexCount} verts / {model.TriangleCount} tris, " +
                            $"bounds {ModelBounds.size.x:0.00}x{ModelBounds.size.y:0.00}x{ModelBounds.size.z:0.00}, " +
                            $"bar {ShaftBounds.size.x:0.00} long x {ShaftBounds.size.y:0.00} thick");

                return true;
            }
            catch (Exception ex)
            {
                LoadError = ModLog.Describe(ex);

                ModLog.Error("Failed to load the handle model.", ex);

                return false;
            }
        }

        /// <summary>
        /// Derives the bar's own extents from the vertices near the bounds' centre along x. Falls
        /// back to a straight cut of the bounds when the mesh cannot be read.
        /// </summary>
        private static Bounds MeasureShaft(Mesh mesh, Bounds modelBounds)
        {
            // A centre slab of the bounds. A 1.0 x 0.2 x 0.2 model gives 0.35 x 0.12 x 0.12.
            Bounds fallback = new Bounds(modelBounds.center, new Vector3(
                                          modelBounds.size.x * 0.35f,
                                          modelBounds.size.y * 0.6f,
                                          modelBounds.size.z * 0.6f));

            try
            {
                // An unreadable mesh can throw or yield no vertices; both paths end in the
                // fallback.
                Vector3[] vertices = mesh.vertices;

                if (vertices == null || vertices.Length == 0)
                    return fallback;

                // Only vertices within 22% of the length either side of centre count. For a model
                // 1.0 long, that is x within +-0.22 of the centre.
                float halfAcross = modelBounds.size.x * 0.22f;

                bool  started = false;
                Vector3 min   = Vector3.zero;
                Vector3 max   = Vector3.zero;

                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 v = vertices[i];

                    if (Mathf.Abs(v.x - modelBounds.center.x) > halfAcross)
                        continue;

                    // Seed from the first kept vertex, so the origin never pulls the min or max.
                    if (!started)
                    {
                        min     = v;
                        max     = v;
                        started = true;
                    }
                    else
                    {
                        min = Vector3.Min(min, v);
                        max = Vector3.Max(max, v);
                    }
                }

                if (!started)
                    return fallback;

                Bounds shaft = new Bounds();

                shaft.SetMinMax(min, max);

                // Keep it from collapsing to a needle.
                Vector3 size = shaft.size;

                // Floor the length at the window width (0.44 for a model 1.0 long); y and z stay
                // as measured.
                size.x = Mathf.Max(size.x, halfAcross * 2f);
                shaft.size = size;

                return shaft;
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Measuring the handle bar failed: " + ModLog.Describe(ex));

                return fallback;
            }
        }

        private Material BuildMaterial()
        {
            Material material = ShaderLibrary.CreateLitMaterial("CinematicCameraHandle");

            if (material == null)
                return null;

            if (_albedo != null)
                ShaderLibrary.SetMainTexture(material, _albedo);

            // The resolved shader may lack these properties, so each set is guarded.
            if (material.HasProperty(ShaderLibrary.SmoothnessId))
                material.SetFloat(ShaderLibrary.SmoothnessId, 0.28f);

            if (material.HasProperty(ShaderLibrary.MetallicId))
                material.SetFloat(ShaderLibrary.MetallicId, 0.20f);

            return material;
        }

        private static Texture2D LoadTexture(string resource, string name)
        {
            byte[] bytes = ObjMeshLoader.ReadEmbeddedBytes(resource);

            if (bytes == null || bytes.Length == 0)
            {
                ModLog.Warn("Handle texture '" + resource + "' is missing; the handles will render untextured.");

                return null;
            }

            try
            {
                // The 2x2 size is a placeholder that LoadImage replaces. HideAndDontSave includes
                // DontUnloadUnusedAsset, so an unused-asset sweep won't free it.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false)
                {
                    name       = name,
                    wrapMode   = TextureWrapMode.Repeat,
                    anisoLevel = 4,
                    hideFlags  = HideFlags.HideAndDontSave
                };

                // The final true marks the texture non-readable after upload, releasing its CPU
                // copy.
                if (!ImageConversion.LoadImage(texture, bytes, true))
                {
                    // The hide flags keep a failed texture alive, so it has to be destroyed
                    // explicitly.
                    UnityEngine.Object.Destroy(texture);

                    return null;
                }

                return texture;
            }
            catch (Exception ex)
            {
                ModLog.Warn("Handle texture '" + resource + "' could not be decoded: " + ModLog.Describe(ex));

                return null;
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            DestroyAsset(_material);
            DestroyAsset(_albedo);
            DestroyAsset(_mesh);

            // Destroy takes effect at frame end; clearing the fields makes IsLoaded false
            // immediately.
            _material = null;
            _albedo   = null;
            _mesh     = null;
        }

        private static void DestroyAsset(UnityEngine.Object asset)
        {
            if (asset == null)
                return;

            try
            {
                UnityEngine.Object.Destroy(asset);
            }
            catch
            {
                // Asset teardown on shutdown is often already done for us.
            }
        }
    }
}
