// Stand-in for the ManifoldSharp library (no registry serves it): our own code, written from
// the program's calls.
using ManifoldSharp.Linalg;

namespace ManifoldSharp;

public sealed class CrossSection
{
    public CrossSection(List<List<Vec2>> polygons) => throw new NotImplementedException();
    public bool IsEmpty() => throw new NotImplementedException();
    public double Area() => throw new NotImplementedException();
    public List<List<Vec2>> ToPolygons() => throw new NotImplementedException();
}
