namespace lorveTra;

using System.Numerics;

/// <summary>One work-plane node: a position in plane coordinates with optional
/// Bezier handles.</summary>
public sealed class DrawNode
{
    public Vector2 P;
    public Vector2? In, Out;
}
