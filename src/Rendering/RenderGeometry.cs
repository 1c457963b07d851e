using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BonelabCinematicCamera.Rendering;

public static class FisheyeMapping
{
    public const float MinimumStrength = 0.01f;
    public const float MaximumStrength = 2.0f;
    public const float MaximumRenderedFieldOfView = 150.0f;

    public static bool IsActive(float strength)
    {
        return strength >= MinimumStrength;
    }

    public static float ClampStrength(float strength)
    {
        if (strength < 0.0f)
        {
            return 0.0f;
        }

        return strength > MaximumStrength
            ? MaximumStrength
            : strength;
    }

    // On a frame that will be warped, the camera renders a wider frustum than the one
    // the artist asked for, so the warp has picture outside its own lens to pull in from.
    public static float RenderedFieldOfView(float requestedFieldOfView, float strength)
    {
        if (!IsActive(strength)
            || requestedFieldOfView >= MaximumRenderedFieldOfView)
        {
            return requestedFieldOfView;
        }

        // Strength 2 renders the full 150°. For example, a requested 60° at strength 1 renders at
        // 60 + 90 * 0.5 = 105°.
        float amount = ClampStrength(strength) / 2.0f;
        return requestedFieldOfView
            + (MaximumRenderedFieldOfView - requestedFieldOfView) * amount;
    }

    /// <summary>
    /// Where in the picture that was actually rendered the LENS THE OPERATOR CHOSE
    /// would have placed a point, given where the point is on the finished frame.
    /// A radial correction around the centre of the lens: leaving a strength at zero
    /// makes the image as it goes in, always, and the farther out an input is driven,
    /// the farther a straight line is bent, which is the fisheye.
    /// </summary>
    public static void SourceFor(
        double outputX,
        double outputY,
        double aspect,
        double verticalFieldOfView,
        double strength,
        out double sourceX,
        out double sourceY
    )
    {
        // A zero or negative aspect would divide by zero when mapping back, so it is treated as
        // square.
        if (aspect <= 0.0)
        {
            aspect = 1.0;
        }

        // Both axes are scaled so one unit is half the frame height. nx then spans ±aspect and ny
        // spans ±1, so the corner radius is sqrt(aspect² + 1), the same diagonal that RadialScale
        // uses.
        double nx = (outputX - 0.5) * 2.0 * aspect;
        double ny = (outputY - 0.5) * 2.0;
        double radius = Math.Sqrt(nx * nx + ny * ny);
        double scale = RadialScale(radius, aspect, verticalFieldOfView, strength);

        sourceX = nx * scale / (2.0 * aspect) + 0.5;
        sourceY = ny * scale / 2.0 + 0.5;
    }

    public static double RadialScale(
        double radius,
        double aspect,
        double verticalFieldOfView,
        double strength
    )
    {
        // The bend saturates at 1 here, while ClampStrength allows up to 2. Strengths between 1
        // and 2 still widen the rendered field but bend no further.
        double s = Clamp01((float)strength);
        // The radius threshold keeps the division by radius further down away from zero at the
        // exact centre.
        if (s <= 0.0 || radius <= 1e-9)
        {
            // Not the limit as the strength falls to zero: the limit as the DISTANCE
            // from the centre does.
            return s <= 0.0
                ? 1.0
                : CentreScale(aspect, verticalFieldOfView, s);
        }

        // The field is clamped to 1..179° so the half-angle tangent stays finite and positive.
        double halfVertical = Math.Tan(DegreesToRadians(Clamp(verticalFieldOfView, 1.0, 179.0)) * 0.5);
        // The half-width of the picture at unit distance in front of the lens: the
        // corners of the frame are that long, which is the longest it ever needs.
        double diagonal = Math.Sqrt(aspect * aspect + 1.0);
        // The angle from the centre of the lens to its corner, which is where the
        // area the lens is allowed to look is at its edge.
        double cornerAngle = Math.Atan(diagonal * halfVertical);

        // Where this point IS, as a fraction of the way to that corner, which is how a
        // simulated lens names a position.
        double angle = Math.Min(radius, diagonal) / diagonal * cornerAngle;
        // Angle grows linearly with radius while tan grows faster, so projected never exceeds
        // radius and the factor stays at or below 1. At radius equal to diagonal, tan(cornerAngle)
        // is diagonal * halfVertical, so projected equals diagonal and the corners map onto
        // themselves.
        double projected = Math.Tan(angle) / halfVertical;

        // Blends between no bend and the full lens by s, then divides by the radius to give a
        // factor rather than a distance. With aspect 1, a 90° field and s 1, a point at radius
        // 0.707 projects to about 0.518, so the factor is about 0.73 and it samples nearer the
        // centre.
        return (radius + (projected - radius) * s) / radius;
    }

    private static double CentreScale(double aspect, double verticalFieldOfView, double s)
    {
        double halfVertical = Math.Tan(DegreesToRadians(Clamp(verticalFieldOfView, 1.0, 179.0)) * 0.5);
        double diagonal = Math.Sqrt(aspect * aspect + 1.0);

        // Resolved from the angle, because the distance has already walked over this
        // point.
        double cornerAngle = Math.Atan(diagonal * halfVertical);
        // This is the limit of projected / radius as the radius goes to zero, cornerAngle /
        // (diagonal * halfVertical). With aspect 1 and a 90° field it is 0.9553 / 1.414, about
        // 0.675.
        double paraxialRatio = cornerAngle / (diagonal * halfVertical);

        return 1.0 + (paraxialRatio - 1.0) * s;
    }

    private static double DegreesToRadians(double degrees)
    {
        return degrees * Math.PI / 180.0;
    }

    private static double Clamp(double value, double min, double max)
    {
        return value < min ? min : value > max ? max : value;
    }

    private static float Clamp01(float value)
    {
        return value < 0.0f ? 0.0f : value > 1.0f ? 1.0f : value;
    }
}

/// <summary>
/// Draws one frame through the fisheye grid.
/// </summary>
public sealed class FisheyeStage : IDisposable
{
    private const int Columns = 40;
    private const int Rows = 24;
    private const float FieldOfViewTolerance = 0.5f;

    private static readonly int CullId = Shader.PropertyToID("_Cull");

    private static readonly string[] FogKeywords =
        { "FOG_LINEAR", "FOG_EXP", "FOG_EXP2" };

    private readonly Mesh _mesh;
    private readonly Material _material;
    private readonly Il2CppStructArray<Vector2> _uvs;
    private readonly bool[] _fogWasOn = new bool[3];

    private bool _disposed;
    private bool _drawFailureLogged;
    private bool _markedFirstDraw;
    private float _builtFieldOfView = -1.0f;
    private float _builtAspect = -1.0f;
    private float _builtStrength = -1.0f;

    public FisheyeStage(string name, Material material)
    {
        _material = material;

        Core.Breadcrumbs.Mark("fisheye: building stage " + name);

        if (_material != null && _material.HasProperty(CullId))
        {
            // Culling is turned off so the grid draws whatever its winding under the orthographic
            // matrix. This changes the material itself, which the stage destroys in Dispose.
            _material.SetFloat(CullId, (float)UnityEngine.Rendering.CullMode.Off);
        }

        _mesh = new Mesh
        {
            name = name + "_Grid",
            hideFlags = HideFlags.HideAndDontSave
        };

        _mesh.MarkDynamic();

        // 41 × 25 = 1025 vertices. The warp is exact only at these points and linear between them.
        int vertexCount = (Columns + 1) * (Rows + 1);
        _uvs = new Il2CppStructArray<Vector2>(vertexCount);

        BuildGrid(vertexCount);
    }

    public bool Draw(Texture source, RenderTexture destination, float fieldOfView, float strength)
    {
        if (_disposed || _material == null || source == null || destination == null)
        {
            return false;
        }

        float aspect = destination.height > 0
            ? (float)destination.width / destination.height
            : 1.0f;

        // UVs are rebuilt only when a value moves past its tolerance: half a degree for the field,
        // 0.001 for aspect and strength. Smaller drift reuses the last grid.
        if (Mathf.Abs(aspect - _builtAspect) > 0.001f
            || Mathf.Abs(fieldOfView - _builtFieldOfView) > FieldOfViewTolerance
            || Mathf.Abs(strength - _builtStrength) > 0.001f)
        {
            BuildUvs(aspect, fieldOfView, strength);
        }

        Camera.ShaderLibrary.SetMainTexture(_material, source);

        RenderTexture previous = RenderTexture.active;

        try
        {
            Graphics.SetRenderTarget(destination);
            GL.Clear(false, true, Color.black);

            GL.PushMatrix();
            GL.LoadOrtho();

            // Fog keywords are global. Only those that were on get switched off for this draw, and
            // only those are switched back on.
            SuspendFog();

            try
            {
                if (_material.SetPass(0))
                {
                    Graphics.DrawMeshNow(_mesh, Matrix4x4.identity);
                }
            }
            finally
            {
                RestoreFog();
                GL.PopMatrix();
            }

            if (!_markedFirstDraw)
            {
                _markedFirstDraw = true;
                Core.Breadcrumbs.Mark(
                    "fisheye: first draw "
                    + destination.width + "x" + destination.height
                );
            }

            return true;
        }
        catch (Exception exception)
        {
            // Only the first failure per stage is logged. Every failure returns false.
            if (!_drawFailureLogged)
            {
                _drawFailureLogged = true;
                Core.ModLog.Warn(
                    "The fisheye could not be drawn; the lens shows its plain picture: "
                    + Core.ModLog.Describe(exception)
                );
            }

            return false;
        }
        finally
        {
            // The previous target is restored even when the draw throws.
            RenderTexture.active = previous;
        }
    }

    private void SuspendFog()
    {
        for (int i = 0; i < FogKeywords.Length; i++)
        {
            _fogWasOn[i] = Shader.IsKeywordEnabled(FogKeywords[i]);

            if (_fogWasOn[i])
            {
                Shader.DisableKeyword(FogKeywords[i]);
            }
        }
    }

    private void RestoreFog()
    {
        for (int i = 0; i < FogKeywords.Length; i++)
        {
            if (_fogWasOn[i])
            {
                Shader.EnableKeyword(FogKeywords[i]);
            }

            // Clearing the flags means a second restore without a new suspend turns nothing on.
            _fogWasOn[i] = false;
        }
    }

    private void BuildGrid(int vertexCount)
    {
        Vector3[] vertices = new Vector3[vertexCount];

        int v = 0;

        for (int row = 0; row <= Rows; row++)
        {
            float py = row / (float)Rows;

            for (int col = 0; col <= Columns; col++)
            {
                vertices[v++] = new Vector3(col / (float)Columns, py, 0.0f);
            }
        }

        int[] triangles = new int[Columns * Rows * 6];
        int i = 0;
        int stride = Columns + 1;

        for (int row = 0; row < Rows; row++)
        {
            for (int col = 0; col < Columns; col++)
            {
                int bottomLeft = row * stride + col;
                int bottomRight = bottomLeft + 1;
                int topLeft = bottomLeft + stride;
                int topRight = topLeft + 1;

                triangles[i++] = bottomLeft;
                triangles[i++] = topRight;
                triangles[i++] = bottomRight;
                triangles[i++] = bottomLeft;
                triangles[i++] = topLeft;
                triangles[i++] = topRight;
            }
        }

        _mesh.vertices = vertices;

        // The order matters. UVs must match a vertex count that is already set, and triangle
        // indices must point at existing vertices. At strength 0 every scale is 1, so this first
        // build is the identity mapping.
        BuildUvs(1.0f, 60.0f, 0.0f);

        _mesh.triangles = triangles;

        // Explicit bounds cover the whole unit square the grid occupies.
        _mesh.bounds = new Bounds(new Vector3(0.5f, 0.5f, 0.0f), new Vector3(1.0f, 1.0f, 1.0f));
    }

    private void BuildUvs(float aspect, float fieldOfView, float strength)
    {
        int v = 0;

        for (int row = 0; row <= Rows; row++)
        {
            double outputY = row / (double)Rows;

            for (int col = 0; col <= Columns; col++)
            {
                FisheyeMapping.SourceFor(col / (double)Columns, outputY, aspect, fieldOfView, strength,
                    out double sx, out double sy);

                _uvs[v++] = new Vector2((float)sx, (float)sy);
            }
        }

        _mesh.SetUVs(0, _uvs);
        _builtAspect = aspect;
        _builtFieldOfView = fieldOfView;
        _builtStrength = strength;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before cleanup, so a failing Destroy still leaves the stage unusable and
        // a second call returns at once.
        _disposed = true;

        try
        {
            if (_mesh != null)
            {
                UnityEngine.Object.Destroy(_mesh);
            }

            if (_material != null)
            {
                UnityEngine.Object.Destroy(_material);
            }
        }
        catch (Exception exception)
        {
            Core.ModLog.Debug(() => "Fisheye stage cleanup failed: " + Core.ModLog.Describe(exception));
        }
    }
}

/// <summary>
/// Keeps the rig's own rendered geometry out of a physical recording stage without
/// detaching it.
/// </summary>
public static class FootageCloak
{
    private const float RendererRefreshSeconds = 2.0f;
    private static readonly System.Collections.Generic.List<Entry> Entries =
        new System.Collections.Generic.List<Entry>();
    private static readonly System.Collections.Generic.List<UnityEngine.Camera> Lenses =
        new System.Collections.Generic.List<UnityEngine.Camera>();
    private static readonly System.Collections.Generic.List<UnityEngine.Renderer> Hidden =
        new System.Collections.Generic.List<UnityEngine.Renderer>();

    private static int _depth;
    private static bool _hooked;
    private static bool _hookFailed;
    /// <summary>
    /// The converted delegates are kept so the same instances can be removed in Shutdown and stay
    /// referenced while subscribed.
    /// </summary>
    private static Il2CppSystem.Action<UnityEngine.Rendering.ScriptableRenderContext,
        UnityEngine.Camera> _begin;
    private static Il2CppSystem.Action<UnityEngine.Rendering.ScriptableRenderContext,
        UnityEngine.Camera> _end;

    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Remembers which cameras are lenses.
    /// </summary>
    public static void RegisterLens(UnityEngine.Camera camera)
    {
        // A duplicate lens would be harmless to IsLens but is kept out anyway.
        if (camera == null || Lenses.Contains(camera))
        {
            return;
        }

        Lenses.Add(camera);
        EnsureHooked();
    }

    public static void UnregisterLens(UnityEngine.Camera camera)
    {
        if (camera != null)
        {
            Lenses.Remove(camera);
        }
    }

    public static void Register(UnityEngine.GameObject root)
    {
        if (root == null)
        {
            return;
        }

        for (int i = 0; i < Entries.Count; i++)
        {
            if (Entries[i].Root == root)
            {
                return;
            }
        }

        Entries.Add(new Entry { Root = root });
    }

    public static void Unregister(UnityEngine.GameObject root)
    {
        for (int i = Entries.Count - 1; i >= 0; i--)
        {
            UnityEngine.GameObject registeredRoot = Entries[i].Root;
            // Entries whose root has been destroyed are purged as well.
            if (registeredRoot == null || registeredRoot == root)
            {
                Entries.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Hides the registered content while a lens renders. Calls nest: only the
    /// outermost one hides anything, and only the matching outermost Reveal restores it.
    /// </summary>
    public static void Conceal()
    {
        // The depth counts every call, even when disabled or with nothing registered, so each
        // Reveal still pairs with its Conceal.
        if (++_depth != 1)
        {
            return;
        }

        // Enabled is read only at the outermost call. Reveal restores whatever was hidden
        // regardless of the flag.
        if (!Enabled || Entries.Count == 0)
        {
            return;
        }

        float now = UnityEngine.Time.unscaledTime;

        for (int i = Entries.Count - 1; i >= 0; i--)
        {
            Entry entry = Entries[i];

            if (entry.Root == null)
            {
                Entries.RemoveAt(i);
                continue;
            }

            // NextRefresh starts at 0, so the first Conceal after Register always walks the root.
            if (now >= entry.NextRefresh)
            {
                // Every couple of seconds the root is walked again, so renderers added
                // under it are picked up without paying a walk every frame of every lens.
                entry.NextRefresh = now + RendererRefreshSeconds;

                try
                {
                    // Passing true includes inactive children, so a prop that activates
                    // mid-interval is already on the list.
                    entry.Renderers = entry.Root.GetComponentsInChildren<UnityEngine.Renderer>(true);
                }
                catch
                {
                    entry.Renderers = System.Array.Empty<UnityEngine.Renderer>();
                }
            }

            UnityEngine.Renderer[] renderers = entry.Renderers;

            for (int j = 0; j < renderers.Length; j++)
            {
                UnityEngine.Renderer renderer = renderers[j];
                if (renderer == null || renderer.forceRenderingOff)
                {
                    // already off for someone else's reason: leave it alone and do
                    // not claim it back as ours to restore later
                    continue;
                }

                renderer.forceRenderingOff = true;
                Hidden.Add(renderer);
            }
        }
    }

    /// <summary>
    /// Restores whatever the outermost Conceal hid.
    /// </summary>
    public static void Reveal()
    {
        // A Reveal without a matching Conceal is ignored instead of driving the depth negative.
        if (_depth <= 0)
        {
            _depth = 0;
            return;
        }

        if (--_depth != 0)
        {
            return;
        }

        for (int i = 0; i < Hidden.Count; i++)
        {
            UnityEngine.Renderer renderer = Hidden[i];
            try
            {
                if (renderer != null)
                {
                    renderer.forceRenderingOff = false;
                }
            }
            catch
            {
                // the renderer was destroyed since (a checkpoint reload between
                // conceal and reveal); there is nothing left to restore
            }
        }

        Hidden.Clear();
    }

    private static bool IsLens(UnityEngine.Camera camera)
    {
        for (int i = 0; i < Lenses.Count; i++)
        {
            if (Lenses[i] == camera)
            {
                return true;
            }
        }

        return false;
    }

    // Subscribed through RenderPipelineManager. A failure here is contained below and
    // logged rather than allowed to reach the renderer.
    private static void OnBeginCamera(
        UnityEngine.Rendering.ScriptableRenderContext context, UnityEngine.Camera camera)
    {
        try
        {
            if (IsLens(camera))
            {
                Conceal();
            }
        }
        catch (Exception exception)
        {
            Core.ModLog.Debug(() => "Hiding props from a lens failed: "
                + Core.ModLog.Describe(exception));
        }
    }

    private static void OnEndCamera(
        UnityEngine.Rendering.ScriptableRenderContext context, UnityEngine.Camera camera)
    {
        try
        {
            if (IsLens(camera))
            {
                Reveal();
            }
        }
        catch (Exception exception)
        {
            Core.ModLog.Debug(() => "Restoring props after a lens failed: "
                + Core.ModLog.Describe(exception));
        }
    }

    private static void EnsureHooked()
    {
        // After one failed attempt hooking is never retried, even after Shutdown.
        if (_hooked || _hookFailed)
        {
            return;
        }

        Core.Breadcrumbs.Mark("cloak: hooking the render pipeline");

        try
        {
            _begin = Il2CppInterop.Runtime.DelegateSupport
                .ConvertDelegate<Il2CppSystem.Action<
                    UnityEngine.Rendering.ScriptableRenderContext, UnityEngine.Camera>>(
                    (System.Action<UnityEngine.Rendering.ScriptableRenderContext,
                        UnityEngine.Camera>)OnBeginCamera);
            _end = Il2CppInterop.Runtime.DelegateSupport
                .ConvertDelegate<Il2CppSystem.Action<
                    UnityEngine.Rendering.ScriptableRenderContext, UnityEngine.Camera>>(
                    (System.Action<UnityEngine.Rendering.ScriptableRenderContext,
                        UnityEngine.Camera>)OnEndCamera);

            UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += _begin;
            UnityEngine.Rendering.RenderPipelineManager.endCameraRendering += _end;
            _hooked = true;
            Core.ModLog.Info("Camera props are hidden from lenses while they draw.");
        }
        catch (Exception exception)
        {
            // Not a fatal error: the viewfinder already does its own hiding, and a
            // lens that still shows its camera is a smaller fault than one not drawn.
            _hookFailed = true;
            Core.ModLog.Warn("Could not follow the render pipeline, so cameras may appear in " +
                "recordings; the viewfinder still hides them: " + Core.ModLog.Describe(exception));
        }
    }

    public static void Shutdown()
    {
        // Everything still hidden is revealed before unhooking, since no end-of-camera callback
        // will come afterwards.
        while (_depth > 0)
        {
            Reveal();
        }

        if (_hooked)
        {
            try
            {
                UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= _begin;
                UnityEngine.Rendering.RenderPipelineManager.endCameraRendering -= _end;
            }
            catch (Exception exception)
            {
                Core.ModLog.Debug(() => "Unhooking the render pipeline failed: "
                    + Core.ModLog.Describe(exception));
            }

            _hooked = false;
        }

        Entries.Clear();
        Lenses.Clear();
    }

    private sealed class Entry
    {
        public UnityEngine.GameObject Root;
        public float NextRefresh;
        public UnityEngine.Renderer[] Renderers = System.Array.Empty<UnityEngine.Renderer>();
    }
}
