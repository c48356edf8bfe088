using System.Numerics;
using ManifoldSharp;
using ManifoldSharp.Linalg;

namespace lorveTra;

// ---------------------------------------------------------------------------
//  Turning drawn shapes into solids
//
//  A drawn shape is flat — a cross-section made of straight segments and
//  bezier arcs — and Extrude/Revolve turn that cross-section into a
//  watertight solid. Both resolve to the profile at its middle, so the
//  result drops where the shape was drawn.
// ---------------------------------------------------------------------------

/// <summary>Turns a polyline profile (points in XY) into a smooth, curvy outline.</summary>
///
/// Straight segments stay straight. A <see cref="DrawNode"/> with an Out/In
/// handle pair makes the segments arriving and leaving it a cubic bezier, so
/// dragging a handle reshapes the line smoothly.
///
/// It's an approximation: a smooth bend later becomes a run of flat panels.
public static class DrawnShapes
{
    const int CurveSteps = 24;              // segments per bezier span
    const float Crease = 35f;

    /// <summary>The shape's outline, flattened to straight points (closing the loop).</summary>
    public static List<Vector2> Sample(IReadOnlyList<DrawNode> nodes, bool closed)
    {
        var pts = new List<Vector2>();
        if (nodes.Count == 0) return pts;
        pts.Add(nodes[0].P);
        for (int i = 0; i < nodes.Count - 1; i++) Subdivide(nodes[i], nodes[i + 1], pts);
        if (closed && nodes.Count > 2)
        {
            Subdivide(nodes[^1], nodes[0], pts);
            if (pts.Count > 1 && pts[^1] == pts[0]) pts.RemoveAt(pts.Count - 1);   // the meshes close it themselves
        }
        return pts;
    }

    /// <summary>
    /// Extrudes a closed outline along Z into a solid, centred on the shape's middle.
    /// Returns the mesh and that middle, in Manifold coordinates.
    /// </summary>
    public static (EditMesh mesh, Vector2 middle) Extrude(IReadOnlyList<Vector2> outline, float height)
        => ExtrudeRings(new[] { outline }, height);

    /// <summary>
    /// Extrudes a shape of one or more outlines — a region with holes — along Z into a
    /// solid, centred on its middle (Manifold's nonzero fill rule cuts each island out
    /// of the rings around it). One ring is the ordinary case. Returns the mesh and that middle.
    /// </summary>
    public static (EditMesh mesh, Vector2 middle) ExtrudeRings(IReadOnlyList<IReadOnlyList<Vector2>> rings, float height)
    {
        var (pos, tris) = Raw(Manifold.Extrude(Clean(rings), height, 0, 0, new Vec2(1, 1)), "Shape has no area.");
        var (lo, hi) = Bounds(pos);
        var mid = new Vector2((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2);
        var off = new Vector3(-mid.X, -mid.Y, -lo.Z);                   // centred on the shape, resting on the drawing plane
        for (int i = 0; i < pos.Count; i++) pos[i] += off;
        return (Generators.Finish(pos, tris, Crease), mid);
    }

    /// <summary>
    /// Revolves a closed outline around the local Y axis: a knob, vase or bowl. The
    /// outline lies on the right of the axis (x >= 0) and must not cross it; its height
    /// (y) is centred so the shape's middle stays put, like Extrude's.
    /// </summary>
    public static (EditMesh mesh, Vector2 middle) Revolve(IReadOnlyList<Vector2> outline)
    {
        if (outline.Any(p => p.X < -1e-4f)) throw new InvalidOperationException("The profile must lie on one side of the axis (x >= 0).");
        var (pos, tris) = Raw(Manifold.Revolve(Clean(new[] { outline }), 96, 360), "The profile has no area.");
        var lo = Bounds(pos).lo;
        for (int i = 0; i < pos.Count; i++) pos[i] -= new Vector3(0, 0, lo.Z);          // resting on the drawing plane, like every shape
        float cy = (outline.Min(p => p.Y) + outline.Max(p => p.Y)) / 2;
        return (Generators.Finish(pos, tris, Crease), new Vector2(0, cy));
    }

    // -------- to Manifold --------

    /// <summary>
    /// The rings of a drawn shape, laid out the way Manifold's nonzero fill rule wants:
    /// inside a hole is where the net winding is zero. A hole wound the same way as the
    /// ring around it would fill in instead (winding two, which isn't zero), so each
    /// ring's direction is settled by how many of the others contain it — the containment
    /// parity decides inside/outside regardless of which way the rings go.
    /// </summary>
    static List<List<Vec2>> Clean(IReadOnlyList<IReadOnlyList<Vector2>> rings)
    {
        var cs = new List<List<Vec2>>(rings.Count);
        for (int i = 0; i < rings.Count; i++)
        {
            var r = rings[i];
            int depth = 0;
            for (int j = 0; j < rings.Count; j++) if (j != i && Inside(r[0], rings[j])) depth++;
            bool ccw = depth % 2 == 0;
            if ((SignedArea(r) < 0) == ccw) r = r.Reverse().ToList();
            cs.Add(r.Select(p => new Vec2(p.X, p.Y)).ToList());
        }
        var shape = new CrossSection(cs);
        if (shape.IsEmpty() || shape.Area() < 1e-6) throw new InvalidOperationException("The outline has no area.");
        return shape.ToPolygons();
    }

    static double SignedArea(IReadOnlyList<Vector2> outline)
    {
        double a = 0;
        for (int i = 0; i < outline.Count; i++)
        {
            var p = outline[i]; var q = outline[(i + 1) % outline.Count];
            a += (double)p.X * q.Y - (double)q.X * p.Y;
        }
        return a;
    }

    /// <summary>Whether <paramref name="p"/> is inside <paramref name="poly"/> by ray casting — whichever way the polygon is wound.</summary>
    static bool Inside(Vector2 p, IReadOnlyList<Vector2> poly)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>The shape's raw indexed triangles — no re-meshing — for the caller to place and weld.</summary>
    static (List<System.Numerics.Vector3> pos, List<int> tris) Raw(Manifold m, string emptyMessage)
    {
        if (m.Status() != Error.NoError || m.NumTri() == 0 || !(m.Volume() > 0)) throw new InvalidOperationException(emptyMessage);
        var gl = m.GetMeshGL();
        int np = (int)gl.NumProp;
        var pos = new List<System.Numerics.Vector3>(gl.VertProperties.Count / np);
        for (int i = 0; i + np <= gl.VertProperties.Count; i += np) pos.Add(new System.Numerics.Vector3(gl.VertProperties[i], gl.VertProperties[i + 1], gl.VertProperties[i + 2]));
        return (pos, gl.TriVerts.Select(t => (int)t).ToList());
    }

    // -------- shared mesh steps --------

    static (System.Numerics.Vector3 lo, System.Numerics.Vector3 hi) Bounds(List<System.Numerics.Vector3> pos)
    {
        var lo = new System.Numerics.Vector3(float.MaxValue); var hi = new System.Numerics.Vector3(float.MinValue);
        foreach (var p in pos) { lo = System.Numerics.Vector3.Min(lo, p); hi = System.Numerics.Vector3.Max(hi, p); }
        return (lo, hi);
    }

    static void Subdivide(DrawNode a, DrawNode b, List<Vector2> pts)
    {
        if (a.Out == null && b.In == null) { Emit(b.P, pts); return; }
        var p0 = a.P; var p3 = b.P;
        var p1 = a.Out ?? p0; var p2 = b.In ?? p3;
        for (int s = 1; s <= CurveSteps; s++)
        {
            float t = s / (float)CurveSteps, u = 1 - t;
            Emit(u * u * u * p0 + 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t * p3, pts);
        }
    }

    static void Emit(Vector2 q, List<Vector2> pts) { if (pts[^1] != q) pts.Add(q); }
}
