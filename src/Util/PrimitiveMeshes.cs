using System;
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Util
{
    /// <summary>Meshes the mod builds in code and shares between every object that draws them.</summary>
    public static class PrimitiveMeshes
    {
        private static Mesh _screenQuad;

        /// <summary>
        /// A 1 × 1 quad centred on the origin in the XY plane, facing -Z, with UV (0,0) at the
        /// bottom-left and (1,1) at the top-right. Facing -Z means a surface with no rotation is
        /// read by a viewer looking along +Z, which is how the rear screens, nameplates and the
        /// badge in front of the player's camera are placed. Surfaces size it by their scale, so
        /// one mesh serves all of them.
        /// </summary>
        public static Mesh ScreenQuad()
        {
            // Unity's == also catches a mesh destroyed by a level sweep, which is then rebuilt.
            if (_screenQuad != null)
            {
                return _screenQuad;
            }

            _screenQuad = new Mesh
            {
                name = "CinematicScreenQuad",
                hideFlags = HideFlags.HideAndDontSave,
            };
            _screenQuad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f),
            };
            _screenQuad.uv = new[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
            };
            _screenQuad.normals = new[]
            {
                Vector3.back,
                Vector3.back,
                Vector3.back,
                Vector3.back,
            };
            // Clockwise as seen from -Z, which is Unity's front face.
            _screenQuad.triangles = new[] { 0, 3, 1, 3, 0, 2 };
            _screenQuad.bounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f));
            return _screenQuad;
        }

        /// <summary>Destroys the shared meshes (on shutdown, once no surface draws them).</summary>
        public static void Release()
        {
            if (_screenQuad != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(_screenQuad);
                }
                catch (Exception ex)
                {
                    ModLog.Debug(() => "Screen quad destroy failed: " + ModLog.Describe(ex));
                }
            }

            _screenQuad = null;
        }
    }
}
