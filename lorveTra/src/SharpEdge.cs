using System.Numerics;

namespace lorveTra;

/// <summary>One feature edge: its endpoints and, for each of its two faces, a normal and a far point.</summary>
public sealed record SharpEdge(Vector3 A, Vector3 B, Vector3 N1, Vector3 Far1, Vector3 N2, Vector3 Far2);
