using System;
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera
{
    /// <summary>
    /// Finds shaders that are safe to use under whatever render pipeline the game runs, and hands
    /// out materials built from them.
    /// </summary>
    /// <remarks>
    /// Shaders are looked up by name first, then harvested from materials already loaded in the
    /// scene, and only outside a scriptable render pipeline from the built-in shader names.
    /// </remarks>
    public static class ShaderLibrary
    {
        /// <summary>
        /// Holds non-null only for a shader scoring at least GoodMatchScore.
        /// </summary>
        private static UnityEngine.Shader _cachedLit;
        private static UnityEngine.Shader _cachedUnlit;

        /// <summary>
        /// What <see cref="_cachedLit"/> scored when it was accepted. Only shaders at or above
        /// <see cref="GoodMatchScore"/> are cached.
        /// </summary>
        private static int _cachedLitScore;

        private const string UniversalPrefix = "Universal Render Pipeline/";

        /// <summary>
        /// Whether a scriptable render pipeline is active. Assumed true when it cannot be read.
        /// </summary>
        public static bool UsingScriptablePipeline
        {
            get
            {
                try
                {
                    return UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline != null;
                }
                catch
                {
                    // Assuming a pipeline here suppresses the built-in name fallback.
                    return true;
                }
            }
        }

        /// <summary>
        /// Clears the resolved-shader cache, so the next call re-discovers rather than repeating a
        /// stale answer.
        /// </summary>
        public static void Invalidate()
        {
            _cachedLit = null;
            _cachedUnlit = null;
            _cachedLitScore = 0;
        }

        public static int ScoreOf(UnityEngine.Shader shader)
        {
            return ScoreOf(shader, false);
        }

        public static int ScoreOf(UnityEngine.Shader shader, bool wantUnlit)
        {
            if (shader == null || string.IsNullOrEmpty(shader.name))
                return 0;

            // Never acceptable: hidden shaders.
            if (shader.name.StartsWith("Hidden/", StringComparison.Ordinal))
                return 0;

            return ScoreShader(shader.name, wantUnlit);
        }

        /// <summary>
        /// Whether a lit shader scoring at least <see cref="GoodMatchScore"/> can be produced right
        /// now.
        /// </summary>
        public static bool HasGoodLitShader()
        {
            // ResolveLit can return a weaker shader, so the score is checked as well.
            return ResolveLit(out int score) != null && score >= ShaderLibrary.GoodMatchScore;
        }

        /// <summary>
        /// The score the strongest lit shader currently available resolves at, 0 when nothing at
        /// all can be found.
        /// </summary>
        public static int BestAvailableLitScore()
        {
            ResolveLit(out int score);

            return score;
        }

        /// <summary>
        /// The unlit counterpart of <see cref="BestAvailableLitScore"/>.
        /// </summary>
        public static int BestAvailableUnlitScore()
        {
            ResolveUnlit(out int score);

            return score;
        }

        private static UnityEngine.Shader ResolveLit()
        {
            return ResolveLit(out _);
        }

        private static UnityEngine.Shader ResolveLit(out int score)
        {
            // An out parameter can't be captured by a lambda, so the deferred debug message reads
            // this local copy.
            int reportedScore;

            if (_cachedLit != null)
            {
                score = _cachedLitScore;

                return _cachedLit;
            }

            bool pipeline = UsingScriptablePipeline;

            // Order of preference: URP names, then shaders harvested from loaded materials, then
            // built-in names.
            UnityEngine.Shader shader = FindByName(LitCandidates, out string how);

            if (shader == null)
                shader = HarvestFromScene(false, out how);

            // Under a scriptable pipeline there is no built-in fallback to take.
            if (shader == null && !pipeline)
                shader = FindByName(BuiltInLitCandidates, out how);

            // ScoreOf rather than ScoreShader, so Hidden/ shaders score 0.
            score = ScoreOf(shader);

            // Refreshed on every uncached resolution only; a cache hit leaves it unchanged.
            Diagnostics = $"lit={(shader != null ? shader.name : "none")} score={score} ({how}), srp={pipeline}";

            if (shader == null)
            {
                ModLog.Debug("No lit shader is available yet.");

                return null;
            }

            // Cache only a good match; anything weaker is re-resolved later.
            if (score >= GoodMatchScore)
            {
                _cachedLit = shader;
                _cachedLitScore = score;
                ModLog.Info($"Body shader: '{shader.name}' ({how}).");
            }
            else
            {
                reportedScore = score;
                ModLog.Debug(() => $"Body shader '{shader.name}' scored only {reportedScore}; " +
                                  "it will be re-resolved later.");
            }

            return shader;
        }

        private static UnityEngine.Shader ResolveUnlit()
        {
            return ResolveUnlit(out _);
        }

        private static UnityEngine.Shader ResolveUnlit(out int score)
        {
            string how;

            if (_cachedUnlit != null)
            {
                // No score is stored for the unlit cache, so the cached shader is rescored on each
                // call.
                score = ScoreOf(_cachedUnlit, true);

                return _cachedUnlit;
            }

            bool pipeline = UsingScriptablePipeline;

            UnityEngine.Shader shader = FindByName(UnlitCandidates, out how);

            if (shader == null)
                shader = HarvestFromScene(true, out how);

            // No built-in unlit fallback under a scriptable pipeline, as on the lit path.
            if (shader == null && !pipeline)
                shader = FindByName(BuiltInUnlitCandidates, out how);

            if (shader == null)
            {
                // Every candidate ResolveLit can return scores 0 as unlit, so this fallback is
                // never cached and is re-resolved on every call.
                shader = ResolveLit();
                how = "lit shader as a last resort";
            }

            if (shader == null)
            {
                score = 0;

                return null;
            }

            score = ScoreShader(shader.name, true);

            if (score >= GoodMatchScore)
            {
                _cachedUnlit = shader;
                ModLog.Info($"Screen shader: '{shader.name}' ({how}).");
            }
            else
            {
                ModLog.Debug(() => $"Screen shader '{shader.name}' ({how}); it will be re-resolved later.");
            }

            return shader;
        }

        private static UnityEngine.Shader FindByName(string[] candidates, out string how)
        {
            for (int i = 0; i < candidates.Length; i++)
            {
                UnityEngine.Shader shader = UnityEngine.Shader.Find(candidates[i]);

                // Shader.Find can return a shader that cannot run on this GPU or pipeline.
                if (shader != null && shader.isSupported)
                {
                    how = "Shader.Find";

                    return shader;
                }
            }

            how = null;

            return null;
        }

        private static UnityEngine.Shader HarvestFromScene(bool wantUnlit, out string how)
        {
            how = null;

            try
            {
                // Includes every loaded material, including ones not in any open scene.
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Material> materials = Resources.FindObjectsOfTypeAll<Material>();

                if (materials == null)
                    return null;

                UnityEngine.Shader best = null;
                // Starting at 0 means a zero-scoring shader is never picked.
                int bestScore = 0;

                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];

                    if (material == null)
                        continue;

                    UnityEngine.Shader shader = material.shader;

                    if (shader == null || !shader.isSupported)
                        continue;

                    string name = shader.name;

                    if (string.IsNullOrEmpty(name))
                        continue;

                    // Same filter as ScoreOf: hidden shaders are never acceptable.
                    if (name.StartsWith("Hidden/", StringComparison.Ordinal))
                        continue;

                    // Only shaders that expose a base texture.
                    if (!ExposesTextureProperty(shader))
                        continue;

                    int score = ScoreShader(name, wantUnlit);

                    // Strict comparison keeps the first of equally scored shaders.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = shader;

                        // 100 is the highest score, so nothing later can win.
                        if (score >= 100)
                            break;
                    }
                }

                if (best != null)
                {
                    UnityEngine.Shader chosen = best;
                    int chosenScore = bestScore;
                    ModLog.Debug(() => $"Harvested {(wantUnlit ? "unlit" : "lit")} shader " +
                                      $"'{chosen.name}' with score {chosenScore} from {materials.Length} materials.");
                }

                if (best != null)
                    how = $"harvested from a loaded material (score {bestScore})";

                return best;
            }
            catch (Exception ex)
            {
                ModLog.Warn("Harvesting a shader from the scene failed: " + ModLog.Describe(ex));

                return null;
            }
        }

        /// <summary>
        /// Scores a shader name's fitness. Matching is substring-based, so
        /// <c>Universal Render Pipeline/Particles/Unlit</c> counts as unlit too.
        /// </summary>
        private static int ScoreShader(string name, bool wantUnlit)
        {
            bool universal = name.StartsWith(UniversalPrefix, StringComparison.Ordinal);
            // Ordinal and case-sensitive. "Unlit" does not contain "Lit", so a name with both
            // words counts as unlit.
            bool unlit     = name.IndexOf("Unlit", StringComparison.Ordinal) >= 0;
            bool lit       = !unlit && name.IndexOf("Lit", StringComparison.Ordinal) >= 0;

            if (wantUnlit)
            {
                if (name.Equals("Universal Render Pipeline/Unlit", StringComparison.Ordinal))
                    return 100;

                if (universal && unlit)
                    return 95;

                if (unlit)
                    return 60;

                return 0;
            }

            // Lit examples: "Universal Render Pipeline/Simple Lit" 95, "VertexLit" 55, "Standard"
            // 20. On the built-in pipeline nothing reaches GoodMatchScore, so nothing is cached
            // there.
            if (name.Equals("Universal Render Pipeline/Lit", StringComparison.Ordinal))
                return 100;

            if (universal && lit)
                return 95;

            // Never light an "unlit" shader.
            if (unlit)
                return 0;

            if (universal)
                return 60;

            if (lit)
                return 55;

            // Unknown names still score above 0, so they remain usable as a last choice.
            return 20;
        }

        private static bool ExposesTextureProperty(UnityEngine.Shader shader)
        {
            try
            {
                int count = shader.GetPropertyCount();

                for (int i = 0; i < count; i++)
                {
                    string property = shader.GetPropertyName(i);

                    // Matches the two names SetMainTexture writes.
                    if (property == "_BaseMap" || property == "_MainTex")
                        return true;
                }

                return false;
            }
            catch
            {
                // If the properties can't be enumerated, the shader is not rejected.
                return true;
            }
        }

        public static Material CreateLitMaterial(string name)
        {
            UnityEngine.Shader shader = ResolveLit();

            if (shader == null)
                return null;

            // HideAndDontSave keeps unused-asset sweeps from freeing the material; the caller must
            // destroy it.
            return new Material(shader)
            {
                name      = name,
                hideFlags = HideFlags.HideAndDontSave
            };
        }

        public static Material CreateUnlitMaterial(string name)
        {
            UnityEngine.Shader shader = ResolveUnlit();

            if (shader == null)
                return null;

            var material = new Material(shader)
            {
                name      = name,
                hideFlags = HideFlags.HideAndDontSave
            };

            SetColor(material, Color.white);

            return material;
        }

        /// <summary>
        /// An unlit material that alpha-blends.
        /// </summary>
        public static Material CreateUnlitTransparentMaterial(string name)
        {
            UnityEngine.Shader shader = ResolveUnlit();

            if (shader == null)
                return null;

            var material = new Material(shader)
            {
                name      = name,
                hideFlags = HideFlags.HideAndDontSave
            };

            // Each property is guarded because a built-in unlit fallback may lack it. The keywords
            // are set unconditionally.
            if (material.HasProperty(SurfaceId))
                material.SetFloat(SurfaceId, 1f);   // 1 = URP transparent
            if (material.HasProperty(BlendId))
                material.SetFloat(BlendId, 0f);     // 0 = alpha blend mode on the transparent surface
            if (material.HasProperty(SrcBlendId))
                material.SetFloat(SrcBlendId, (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty(DstBlendId))
                material.SetFloat(DstBlendId, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (material.HasProperty(ZWriteId))
                material.SetFloat(ZWriteId, 0f);

            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHATEST_ON");
            // 3000 is Unity's Transparent render queue.
            material.renderQueue = 3000;

            SetColor(material, Color.white);

            return material;
        }

        /// <summary>
        /// A material for GPU copy-blits, built from a blit or UI shader.
        /// </summary>
        public static Material CreateCopyMaterial(string name)
        {
            // Not scored, so Hidden/ names are accepted on this path.
            UnityEngine.Shader shader = FindByName(CopyCandidates, out _);

            if (shader == null)
                return null;

            var material = new Material(shader)
            {
                name      = name,
                hideFlags = HideFlags.HideAndDontSave
            };

            SetColor(material, Color.white);

            return material;
        }

        public static void SetMainTexture(Material material, Texture texture)
        {
            if (material == null)
                return;

            // _BaseMap is URP's name, _MainTex the built-in one; set whichever the shader has.
            if (material.HasProperty(BaseMapId))
                material.SetTexture(BaseMapId, texture);

            if (material.HasProperty(MainTexId))
                material.SetTexture(MainTexId, texture);
        }

        public static void SetColor(Material material, Color colour)
        {
            if (material == null)
                return;

            if (material.HasProperty(BaseColorId))
                material.SetColor(BaseColorId, colour);

            if (material.HasProperty(ColorId))
                material.SetColor(ColorId, colour);
        }

        private static readonly string[] LitCandidates =
        {
            "Universal Render Pipeline/Lit",
            "Universal Render Pipeline/Simple Lit",
            "Universal Render Pipeline/Baked Lit"
        };

        private static readonly string[] UnlitCandidates =
        {
            "Universal Render Pipeline/Unlit"
        };

        private static readonly string[] BuiltInLitCandidates =
        {
            "Standard",
            "Diffuse",
            "VertexLit"
        };

        private static readonly string[] BuiltInUnlitCandidates =
        {
            "Unlit/Texture",
            "Sprites/Default"
        };

        /// <summary>
        /// Resolved once at type initialisation and shared by all materials.
        /// </summary>
        public static readonly int BaseMapId   = Shader.PropertyToID("_BaseMap");
        public static readonly int MainTexId   = Shader.PropertyToID("_MainTex");
        public static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        public static readonly int ColorId     = Shader.PropertyToID("_Color");
        public static readonly int BumpMapId   = Shader.PropertyToID("_BumpMap");
        public static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
        public static readonly int MetallicId  = Shader.PropertyToID("_Metallic");
        public static readonly int SurfaceId   = Shader.PropertyToID("_Surface");
        public static readonly int BlendId     = Shader.PropertyToID("_Blend");
        public static readonly int SrcBlendId  = Shader.PropertyToID("_SrcBlend");
        public static readonly int DstBlendId  = Shader.PropertyToID("_DstBlend");
        public static readonly int ZWriteId    = Shader.PropertyToID("_ZWrite");

        /// <summary>
        /// The outcome of the last lit shader resolution: the shader's name, its score, how it was
        /// found, and whether a scriptable pipeline was active.
        /// </summary>
        public static string Diagnostics { get; private set; } = "not resolved yet";

        private static readonly string[] CopyCandidates =
        {
            "Hidden/BlitCopy",
            "UI/Default"
        };

        /// <summary>
        /// The score at and above which a resolved shader is worth caching. A weaker result is
        /// still returned when nothing better exists.
        /// </summary>
        public const int GoodMatchScore = 90;
    }
}
