// Stand-in for the ManifoldSharp library (no registry serves it): our own code, written from
// the program's calls.
using Clipper2Lib;
using ManifoldSharp.Linalg;

namespace ManifoldSharp;

/// <summary>A 2-D region: the union of its polygons under the positive fill rule, kept by
/// Clipper2 on an integer grid of <see cref="Scale"/> steps a unit.</summary>
public sealed class CrossSection
{
    internal const double Scale = 1e6;
    internal readonly Paths64 Paths;

    public CrossSection(List<List<Vec2>> polygons) => Paths = Clean(polygons);

    public bool IsEmpty() => Paths.Count == 0;

    public double Area() => Clipper.Area(Paths) / (Scale * Scale);

    public List<List<Vec2>> ToPolygons() =>
        Paths.Select(p => p.Select(q => new Vec2(q.X / Scale, q.Y / Scale)).ToList()).ToList();

    /// <summary>The polygons on the grid, united: outer rings counter-clockwise, holes clockwise.</summary>
    internal static Paths64 Clean(List<List<Vec2>> polygons, bool rightOfAxis = false)
    {
        var src = new Paths64(polygons.Select(p => new Path64(p.Select(v => new Point64(v.X * Scale, v.Y * Scale)))));
        if (!rightOfAxis) return Clipper.Union(src, FillRule.Positive);
        long far = src.SelectMany(p => p).Select(q => Math.Max(Math.Abs(q.X), Math.Abs(q.Y))).DefaultIfEmpty(0).Max() + 1;
        var half = new Paths64 { Clipper.MakePath(new long[] { 0, -far, far, -far, far, far, 0, far }) };
        return Clipper.Intersect(src, half, FillRule.Positive);
    }

    /// <summary>The rings as indices into one list of points, and the counter-clockwise
    /// triangles that fill them (Clipper2's triangulation of polygons with holes); null when
    /// the triangulation fails.</summary>
    internal static (List<Vec2> Pts, List<List<int>> Rings, List<int> Tris)? Fill(Paths64 paths)
    {
        var at = new Dictionary<(long, long), int>();
        var pts = new List<Vec2>();
        int Id(Point64 p)
        {
            if (!at.TryGetValue((p.X, p.Y), out int i)) { at[(p.X, p.Y)] = i = pts.Count; pts.Add(new Vec2(p.X / Scale, p.Y / Scale)); }
            return i;
        }
        var rings = paths.Select(p => p.Select(Id).ToList()).ToList();
        int known = pts.Count;
        if (Clipper.Triangulate(paths, out Paths64 sol, true) != TriangulateResult.success) return null;
        var tris = new List<int>();
        foreach (var t in sol)
        {
            if (t.Count != 3) return null;
            int a = Id(t[0]), b = Id(t[1]), c = Id(t[2]);
            if (pts.Count != known) return null;   // a point that no ring has
            var (p, q, r) = (pts[a], pts[b], pts[c]);
            double turn = (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            if (turn == 0) continue;
            tris.AddRange(turn > 0 ? new[] { a, b, c } : new[] { a, c, b });
        }
        return (pts, rings, tris);
    }
}
