// Stand-in for the ManifoldSharp library (no registry serves it): our own code, written from
// the program's calls.
namespace ManifoldSharp;

public enum Error { NoError, NotManifold, InvalidIndex, MergeIndexOutOfBounds, InvalidConstruction }

public enum OpType { Add, Subtract, Intersect }

/// <summary>An indexed triangle mesh: NumProp floats per vertex (position first), three vertex
/// indices per triangle, and pairs of vertices that are the same point.</summary>
public sealed class MeshGL
{
    public uint NumProp { get; set; } = 3;
    public List<float> VertProperties { get; } = new();
    public List<uint> TriVerts { get; } = new();
    public List<uint> MergeFromVert { get; } = new();
    public List<uint> MergeToVert { get; } = new();
}
