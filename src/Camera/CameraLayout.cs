using UnityEngine;

namespace BonelabCinematicCamera.Camera;

/// <summary>
/// Derives the local-space geometry of a camera from its (scaled) model bounds. Everything that needs
/// to know where a screen, the lens, or the tally light sits goes through here so the three stay
/// consistent when the user scales the model.
/// </summary>
public sealed class CameraLayout
{
    public Vector3 HalfExtents { get; }
    public Vector3 Centre { get; }

    public CameraLayout(Bounds modelBounds, float scale)
        : this(modelBounds.size * scale, Vector3.zero)
    {
    }

    public CameraLayout(Vector3 size, Vector3 centre)
    {
        // Each half extent is at least 0.02. For example, size (0.3, 0.2, 0) at scale 1 gives half
        // extents (0.15, 0.1, 0.02), so a flat model still gets a 4 cm-thick layout.
        HalfExtents = new Vector3(Mathf.Max(size.x * 0.5f, 0.02f), Mathf.Max(size.y * 0.5f, 0.02f), Mathf.Max(size.z * 0.5f, 0.02f));
        Centre = centre;
    }

    /// <summary>
    /// The scale multiplier that makes <c>modelSize</c> exactly fill this layout. It is the *smallest*
    /// of the three axis ratios, so a model with unequal sides (a flat lens plate, say) is never scaled
    /// past any one of this layout's axes.
    /// </summary>
    public float FitScaleFor(Vector3 modelSize)
    {
        // An axis thinner than 0.0001 counts as ratio 1, to avoid dividing by nearly zero.
        // Example: half extents (0.15, 0.1, 0.2) with model size (1, 1, 1) gives ratios 0.3, 0.2
        // and 0.4, so the result is 0.2.
        var fitX = modelSize.x > 0.0001f ? HalfExtents.x * 2f / modelSize.x : 1f;
        var fitY = modelSize.y > 0.0001f ? HalfExtents.y * 2f / modelSize.y : 1f;
        var fitZ = modelSize.z > 0.0001f ? HalfExtents.z * 2f / modelSize.z : 1f;
        return Mathf.Max(0.0005f, Mathf.Min(fitX, Mathf.Min(fitY, fitZ)));
    }

    /// <summary>The full size of the camera, used for its collider.</summary>
    public Vector3 ColliderSize => HalfExtents * 2f;
    /// <summary>
    /// The small offsets push each part just outside the face it sits on. The rear parts are on
    /// negative z.
    /// </summary>
    public Vector3 LensLocalPosition => new(0f, 0f, HalfExtents.z + 0.004f);
    public Vector3 RearScreenLocalPosition => new(0f, -HalfExtents.y * 0.12f, -(HalfExtents.z + 0.0015f));
    public Vector2 RearScreenSize => new(HalfExtents.x * 1.06f, HalfExtents.y * 1.02f);
    /// <summary>
    /// The overlay sits 0.8 mm further back than the rear screen, so the two never share a depth
    /// and z-fight.
    /// </summary>
    public Vector3 RearOverlayLocalPosition => RearScreenLocalPosition + new Vector3(0f, 0f, -0.0008f);

    /// <summary>
    /// Side monitors sit above the camera and face back over it, so they read as a small flip-out
    /// display.
    /// </summary>
    public Vector3 SideScreenLocalPosition(bool rightSide) => new(0f, HalfExtents.y * 1.25f, HalfExtents.z * 0.10f);

    public Quaternion SideScreenLocalRotation(bool rightSide) => Quaternion.Euler(0f, 180f, 0f);

    public Vector2 SideScreenSize => new(HalfExtents.z * 0.9f, HalfExtents.y * 0.75f);

    public Vector3 SideCameraLocalPosition(bool rightSide)
    {
        var lateral = HalfExtents.x * 0.55f;
        // Mirrored on x, 0.55 of the half width either side of centre.
        return new Vector3(rightSide ? lateral : -lateral, HalfExtents.y * 0.35f, -(HalfExtents.z + 0.002f));
    }

    public Quaternion SideCameraLocalRotation => Quaternion.Euler(0f, 180f, 0f);

    public Vector3 TallyLocalPosition => new(-HalfExtents.x * 0.55f, HalfExtents.y * 0.62f, HalfExtents.z * 0.55f);
    public Quaternion TallyLocalRotation => Quaternion.Euler(0f, 180f, 0f);
    public Vector2 TallySize => new(HalfExtents.x * 0.16f, HalfExtents.x * 0.16f);

    public Vector3 CentreOfMass => new(HalfExtents.x * 0.18f, -HalfExtents.y * 0.3f, -HalfExtents.z * 0.22f);
}
