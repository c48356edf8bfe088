using System.Numerics;

namespace lorveTra;

/// <summary>What a handle manipulates.</summary>
public enum HandleKind { Face, Corner, Lift, Rotate }

/// <summary>A drawn transform handle.</summary>
public sealed class Handle
{
    /// <summary>What the handle manipulates.</summary>
    public HandleKind Kind;

    /// <summary>World position where the handle is attached.</summary>
    public Vector3 Anchor;

    /// <summary>Handle geometry centre.</summary>
    public Vector3 Center;

    /// <summary>Selection radius for nearest-handle tests.</summary>
    public float Radius;

    /// <summary>Extra scale factor for the handle.</summary>
    public float Scale;

    /// <summary>Arrow or ring-normal direction.</summary>
    public Vector3 Dir;

    /// <summary>Tangent direction along the handle.</summary>
    public Vector3 Along;

    /// <summary>Local axis 0..2.</summary>
    public int Axis;

    /// <summary>Face sign for scale handles.</summary>
    public int Sign;

    /// <summary>In-plane face coordinates for scale handles.</summary>
    public int Hx, Hy;

    /// <summary>Handle colour.</summary>
    public Vector3 Color;

    /// <summary>Stable (Kind, Axis, Sign, Hx, Hy) identity across frames.</summary>
    public (HandleKind, int, int, int, int) Key =>
        (Kind, Axis, Sign, Hx, Hy);
}
