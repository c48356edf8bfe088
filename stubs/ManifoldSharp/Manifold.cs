// Stand-in for the ManifoldSharp library (no registry serves it): our own code, written from
// the program's calls.
using ManifoldSharp.Linalg;

namespace ManifoldSharp;

public sealed class Manifold
{
    public static Manifold Empty() => throw new NotImplementedException();
    public static Manifold FromMeshGL(MeshGL mesh) => throw new NotImplementedException();
    public static Manifold FromMeshGLRobust(MeshGL mesh) => throw new NotImplementedException();
    public static Manifold Extrude(List<List<Vec2>> polygons, double height) => throw new NotImplementedException();
    public static Manifold Extrude(List<List<Vec2>> polygons, double height, int divisions, double twistDegrees, Vec2 scaleTop) => throw new NotImplementedException();
    public static Manifold Revolve(List<List<Vec2>> polygons, int segments, double degrees) => throw new NotImplementedException();
    public static Manifold BatchBoolean(IReadOnlyList<Manifold> parts, OpType op) => throw new NotImplementedException();
    public Manifold Union(Manifold other) => throw new NotImplementedException();
    public Manifold Difference(Manifold other) => throw new NotImplementedException();
    public Manifold Intersection(Manifold other) => throw new NotImplementedException();
    public Manifold SetTolerance(double tolerance) => throw new NotImplementedException();
    public Manifold TrimByPlane(Vec3 normal, double originOffset) => throw new NotImplementedException();
    public Error Status() => throw new NotImplementedException();
    public int NumTri() => throw new NotImplementedException();
    public double Volume() => throw new NotImplementedException();
    public bool IsEmpty() => throw new NotImplementedException();
    public MeshGL GetMeshGL() => throw new NotImplementedException();
}
