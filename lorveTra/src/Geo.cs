/*
 * Generates parametric meshes. Lathed solids come from 2D profile segments (radius, height) swept
 * around the Y axis by Lathe. Boxes and spheres come from gridded faces reshaped by a vertex Map.
 * Platonic solids are built from explicit triangles. Flat shapes are outlines extruded along Y,
 * with caps triangulated by ear clipping. Threaded fasteners pair a 60-step helix with hexagon
 * perimeters. Most generators fill a MeshBuilder and finish with Build(flat: true); compound parts
 * combine finished EditMesh instances through Shift and Merge, which edit positions directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace lorveTra;

internal static class Geo
{
    /// <summary>
    /// One full turn in radians, used wherever angles step around a circle.
    /// </summary>
    private const float Tau = 6.2831855f;

    // ---- extrusion backbones ---------------------------------------------

    private static Vector2 Pt(float r, float y) =>
        new(MathF.Abs(r) < 1e-4f ? 0 : r, y); // snap near-zero radii onto the axis

    /// <summary>
    /// Revolves a profile point about the Y axis, with radius in X and height in Y. Angle 0 lies on
    /// +X and π/2 on +Z; for example, (2, 1) at π/2 becomes about (0, 1, 2).
    /// </summary>
    private static Vector3 Rev(Vector2 q, float t) =>
        new(q.X * MathF.Cos(t), q.Y, q.X * MathF.Sin(t));

    // consecutive (p,q) pairs of a point chain, shared by every lathed form's wall
    private static List<(Vector2, Vector2, int)> Chain(IList<Vector2> pts, int g = 0)
    {
        // Each pair of neighbouring points becomes one segment, all tagged with the same number g.
        // Three points give two segments; fewer than two points give an empty list.
        var segs = new List<(Vector2, Vector2, int)>();
        for (int i = 0; i < pts.Count - 1; i++)
            segs.Add((pts[i], pts[i + 1], g));
        return segs;
    }

    /// <summary>
    /// Each segment is swept into a ring of n quads. An endpoint that Pt snapped to radius 0
    /// revolves to the same point at every angle, so caps and poles close at a single apex.
    /// </summary>
    private static void Lathe(MeshBuilder b, List<(Vector2, Vector2, int)> segs, int n, bool flat)
    {
        foreach (var (p, q, grp) in segs)
            for (int i = 0; i < n; i++)
            {
                // The modulo wrap joins the last quad back to angle 0, so the ring closes without
                // a seam.
                int j = (i + 1) % n;
                float t1 = Tau * i / n, t2 = Tau * j / n;
                // With flat set, every angular step gets its own number, for example grp 1 and i 3
                // give 4099. These numbers stay distinct while n is below 4096. Without flat, the
                // whole ring shares grp.
                int g = flat ? grp * 4096 + i : grp;
                b.Quad(Rev(p, t1), Rev(p, t2), Rev(q, t2), Rev(q, t1), g);
            }
    }

    // ---- basic geometry --------------------------------------------------

    public static EditMesh Box(float w, float h, float d, int seg)
    {
        // Each face is a grid with a corner, two edge vectors and its own number 0–5. For example,
        // the +X face sits at x = hw and spans h along Y and d along Z.
        var b = new MeshBuilder();
        float hw = w / 2, hh = h / 2, hd = d / 2;
        b.Grid(new(hw, -hh, -hd), new(0, h, 0), new(0, 0, d), seg, 0, Vector3.UnitX);
        b.Grid(new(-hw, -hh, -hd), new(0, h, 0), new(0, 0, d), seg, 1, -Vector3.UnitX);
        b.Grid(new(-hw, hh, -hd), new(w, 0, 0), new(0, 0, d), seg, 2, Vector3.UnitY);
        b.Grid(new(-hw, -hh, -hd), new(w, 0, 0), new(0, 0, d), seg, 3, -Vector3.UnitY);
        b.Grid(new(-hw, -hh, hd), new(w, 0, 0), new(0, h, 0), seg, 4, Vector3.UnitZ);
        b.Grid(new(-hw, -hh, -hd), new(w, 0, 0), new(0, h, 0), seg, 5, -Vector3.UnitZ);
        return b.Build(flat: true);
    }

    // cube sphere: six gridded unit faces projected onto the sphere
    public static EditMesh Sphere(float r, int n)
    {
        var b = new MeshBuilder();
        // All six faces of the [-1,1] cube share number 0, because the projection below turns them
        // into one smooth surface.
        b.Grid(new(1, -1, -1), new(0, 2, 0), new(0, 0, 2), n, 0, Vector3.UnitX);
        b.Grid(new(-1, -1, -1), new(0, 2, 0), new(0, 0, 2), n, 0, -Vector3.UnitX);
        b.Grid(new(-1, 1, -1), new(2, 0, 0), new(0, 0, 2), n, 0, Vector3.UnitY);
        b.Grid(new(-1, -1, -1), new(2, 0, 0), new(0, 0, 2), n, 0, -Vector3.UnitY);
        b.Grid(new(-1, -1, 1), new(2, 0, 0), new(0, 2, 0), n, 0, Vector3.UnitZ);
        b.Grid(new(-1, -1, -1), new(2, 0, 0), new(0, 2, 0), n, 0, -Vector3.UnitZ);
        // Every vertex is pushed out to distance r. For example, the cube corner (1,1,1) becomes
        // r/√3 on each axis.
        b.Map(p => Vector3.Normalize(p) * r);
        return b.Build(flat: true);
    }

    public static EditMesh Frustum(float r1, float r2, float h, int sides, bool flat)
    {
        var b = new MeshBuilder();
        float hh = h / 2;
        // The profile has three parts: a bottom cap from the axis out to r1 (1), a slanted wall
        // (0), and a top cap back to the axis (2). A zero r1 or r2 collapses that end to a cone
        // apex.
        var segs = new List<(Vector2, Vector2, int)>
        {
            (Pt(0, -hh), Pt(r1, -hh), 1),
            (Pt(r1, -hh), Pt(r2, hh), 0),
            (Pt(r2, hh), Pt(0, hh), 2),
        };
        Lathe(b, segs, sides, flat);
        return b.Build(flat: true);
    }

    public static EditMesh Tube(float ro, float ri, float h, int sides)
    {
        // The inner radius is kept at least 0.1 below the outer one. For example, ro = 1 and ri =
        // 1.5 give ri = 0.9.
        ri = MathF.Min(ri, ro - 0.1f);
        var b = new MeshBuilder();
        float hh = h / 2;
        // The profile is a closed loop: outer wall up, top annulus inward, inner wall down, bottom
        // annulus outward, numbered 0–3.
        var segs = new List<(Vector2, Vector2, int)>
        {
            (Pt(ro, -hh), Pt(ro, hh), 0), (Pt(ro, hh), Pt(ri, hh), 1),
            (Pt(ri, hh), Pt(ri, -hh), 2), (Pt(ri, -hh), Pt(ro, -hh), 3),
        };
        Lathe(b, segs, sides, flat: false);
        return b.Build(flat: true);
    }

    public static EditMesh Torus(float major, float minor, int majorSegs, int minorSegs)
    {
        // The tube radius is capped at 95% of the ring radius. For example, major 1 and minor 2
        // give 0.95.
        minor = MathF.Min(minor, major * 0.95f);
        var ring = new Vector2[minorSegs];
        for (int q = 0; q < minorSegs; q++)
        {
            float s = Tau * q / minorSegs;
            // The cross-section is a circle of minorSegs points centred at radius major in the
            // profile plane.
            ring[q] = new(major + minor * MathF.Cos(s), minor * MathF.Sin(s));
        }
        var segs = new List<(Vector2, Vector2, int)>();
        // The index wraps back to 0, so the circle closes with minorSegs segments rather than the
        // minorSegs − 1 that Chain would give.
        for (int q = 0; q < minorSegs; q++)
            segs.Add((ring[q], ring[(q + 1) % minorSegs], 0));
        var b = new MeshBuilder();
        Lathe(b, segs, majorSegs, flat: false);
        return b.Build(flat: true);
    }

    public static EditMesh Capsule(float r, float len, int sides, int rings)
    {
        var profile = new List<Vector2>();
        for (int i = 0; i <= rings; i++)
        {
            // The lower quarter arc runs from −π/2, the axis point at y = −len/2 − r, to 0, radius
            // r at y = −len/2.
            float t = MathF.PI / -2 + MathF.PI / 2 * i / rings;
            profile.Add(Pt(r * MathF.Cos(t), -len / 2 + r * MathF.Sin(t)));
        }
        // The upper arc starts at radius r, y = len/2. The step from the lower arc's last point
        // therefore becomes a straight cylinder of length len, and the total height is len + 2r.
        for (int i = 0; i <= rings; i++)
        {
            float t = MathF.PI / 2 * i / rings;
            profile.Add(Pt(r * MathF.Cos(t), len / 2 + r * MathF.Sin(t)));
        }
        var b = new MeshBuilder();
        Lathe(b, Chain(profile), sides, flat: false);
        return b.Build(flat: true);
    }

    public static EditMesh HalfSphere(float r, int sides, int rings)
    {
        // A flat base disc at y = 0 (number 1) is followed by a quarter arc from (r, 0) up to the
        // pole (0, r), which Chain tags 0.
        var segs = new List<(Vector2, Vector2, int)> { (Pt(0, 0), Pt(r, 0), 1) };
        var quarter = new List<Vector2>();
        for (int i = 0; i <= rings; i++)
        {
            float t = MathF.PI / 2 * i / rings;
            quarter.Add(Pt(r * MathF.Cos(t), r * MathF.Sin(t)));
        }
        segs.AddRange(Chain(quarter));
        var b = new MeshBuilder();
        Lathe(b, segs, sides, flat: false);
        return b.Build(flat: true);
    }

    // ---- platonic solids ---------------------------------------------------

    private static MeshBuilder Extrude(Vector2[] poly, float h)
    {
        // This is twice the signed shoelace area. A positive value means the polygon runs
        // counterclockwise in its own X,Y plane, and the reversal below makes every input run the
        // same way.
        int n = poly.Length;
        float area = 0;
        for (int i = 0; i < n; i++)
        {
            var (p, q) = (poly[i], poly[(i + 1) % n]);
            area += p.X * q.Y - p.Y * q.X;
        }
        var pp = area > 0 ? poly.Reverse().ToArray() : poly;
        // This is the vertex average, not the area centroid. The caps are fans from this point, so
        // the outline must be star-shaped around it; ExtrudeEar handles other outlines.
        var centroid = Vector2.Zero;
        foreach (var p in pp) centroid += p;
        centroid /= n;
        float hh = h / 2;
        // The polygon's Y becomes 3D Z, and the slab is centred on y = 0 with thickness h.
        Vector3 T(Vector2 q) => new(q.X, hh, q.Y);
        Vector3 B(Vector2 q) => new(q.X, -hh, q.Y);
        var b = new MeshBuilder();
        for (int i = 0; i < n; i++)
        {
            var (p, q) = (pp[i], pp[(i + 1) % n]);
            // Top and bottom fans use 100000 and 100001, far above the side numbers i, so caps and
            // walls never share a number while n is below 100000.
            b.Tri(new(centroid.X, hh, centroid.Y), T(p), T(q), 100000); // top, own face
            b.Tri(new(centroid.X, -hh, centroid.Y), B(q), B(p), 100001);
            b.Quad(B(p), B(q), T(q), T(p), i);
        }
        return b;
    }

    // triangular plank across the X axis
    public static EditMesh Wedge(float w, float d, float h)
    {
        // This is a right triangle with its right angle at (−d/2, −h/2), extruded w along Y.
        var b = Extrude(new[] { new Vector2(-d / 2, -h / 2), new Vector2(d / 2, -h / 2), new Vector2(-d / 2, h / 2) }, w);
        // (x,y,z) becomes (y,z,x), so w ends along X, h along Y and d along Z.
        b.Map(p => new Vector3(p.Y, p.Z, p.X)); // rotate so extrusion runs along X
        return b.Build(flat: true);
    }

    public static EditMesh Star(int points, float outer, float inner, float h)
    {
        // Points alternate between outer radius (even i) and inner radius (odd i), π/points apart;
        // five points give ten vertices 36° apart. The inner radius is capped at 0.95·outer.
        var poly = new Vector2[points * 2];
        for (int i = 0; i < poly.Length; i++)
        {
            float t = i * MathF.PI / points;
            float r = i % 2 == 0 ? outer : MathF.Min(inner, outer * 0.95f);
            poly[i] = new(r * MathF.Cos(t), r * MathF.Sin(t));
        }
        return Extrude(poly, h).Build(flat: true);
    }

    public static EditMesh Tetrahedron(float r)
    {
        // These are four alternating corners of a cube of half-size a, so each vertex lies at
        // √(3a²) = r from the origin.
        float a = r / MathF.Sqrt(3);
        var v = new[] { new Vector3(a, a, a), new(a, -a, -a), new(-a, a, -a), new(-a, -a, a) };
        var b = new MeshBuilder();
        b.Oriented(v[0], v[1], v[2], 0);
        b.Oriented(v[0], v[1], v[3], 1);
        b.Oriented(v[0], v[2], v[3], 2);
        b.Oriented(v[1], v[2], v[3], 3);
        return b.Build(flat: true);
    }

    public static EditMesh Octahedron(float r)
    {
        var b = new MeshBuilder();
        int g = 0;
        // Each sign triple picks one octant and joins the three axis points facing it, giving
        // eight faces numbered 0–7.
        foreach (float x in new[] { -1f, 1 })
            foreach (float y in new[] { -1f, 1 })
                foreach (float z in new[] { -1f, 1 })
                    b.Oriented(new(x * r, 0, 0), new(0, y * r, 0), new(0, 0, z * r), g++);
        return b.Build(flat: true);
    }

    public static EditMesh Icosahedron(float r)
    {
        // The vertices are cyclic permutations of (0, ±1, ±φ), normalised onto radius r.
        var v = new[]
        {
            new Vector3(-1, Phi, 0), new Vector3(1, Phi, 0), new Vector3(-1, -Phi, 0),
            new Vector3(1, -Phi, 0), new Vector3(0, -1, Phi), new Vector3(0, 1, Phi),
            new Vector3(0, -1, -Phi), new Vector3(0, 1, -Phi), new Vector3(Phi, 0, -1),
            new Vector3(Phi, 0, 1), new Vector3(-Phi, 0, -1), new Vector3(-Phi, 0, 1),
        }.Select(p => Vector3.Normalize(p) * r).ToArray();
        var tris = new[]
        {
            0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
            3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1,
        };
        var b = new MeshBuilder();
        // There are twenty index triples; i / 3 numbers the faces 0–19.
        for (int i = 0; i < tris.Length; i += 3)
            b.Oriented(v[tris[i]], v[tris[i + 1]], v[tris[i + 2]], i / 3);
        return b.Build(flat: true);
    }

    // ---- flat 2D shapes (extruded thickness; ear clipping handles
    // non-convex outlines) ----------------------------------------------------

    private static List<(int, int, int)> Ears(Vector2[] p)
    {
        // Cr is the 2D cross product, positive when w turns counterclockwise from z.
        static float Cr(Vector2 z, Vector2 w) => z.X * w.Y - z.Y * w.X;
        var tris = new List<(int, int, int)>();
        // idx holds the vertices still on the outline; clipping an ear removes its middle vertex.
        var idx = Enumerable.Range(0, p.Length).ToList();
        float area = 0;
        for (int i = 0; i < p.Length; i++)
        {
            var (x, y) = (p[i], p[(i + 1) % p.Length]);
            area += x.X * y.Y - x.Y * y.X;
        }
        // The sign of the area lets the convexity and containment tests below work for either
        // winding.
        float ccw = area >= 0 ? 1 : -1;
        // Each pass removes one vertex, so n points give n − 2 triangles. Fewer than three points
        // make the final Add index past the list and throw.
        while (idx.Count > 3)
        {
            int m = idx.Count;
            int ear = -1;
            // The scan takes the first convex corner whose triangle contains no other remaining
            // vertex. Points on an edge count as inside because the tests use >= 0. The nested
            // scans make this cubic in the worst case.
            for (int i = 0; i < m && ear < 0; i++)
            {
                int a = idx[(i + m - 1) % m], b = idx[i], c = idx[(i + 1) % m];
                var (A, B, C) = (p[a], p[b], p[c]);
                if (Cr(B - A, C - B) * ccw <= 1e-9f) continue; // reflex vertex, not an ear
                bool inside = false;
                foreach (int o in idx)
                {
                    if (o == a || o == b || o == c) continue;
                    var P = p[o];
                    if (Cr(B - A, P - A) * ccw >= 0 && Cr(C - B, P - B) * ccw >= 0 && Cr(A - C, P - C) * ccw >= 0)
                    { inside = true; break; }
                }
                if (!inside) ear = i;
            }
            // Falling back to vertex 0 still removes one vertex, so the loop ends after at most n
            // − 3 passes.
            if (ear < 0) ear = 0; // degenerate input, don't spin
            int j = idx.Count;
            // The triangle keeps the order previous, ear, next, so it keeps the outline's winding.
            tris.Add((idx[(ear + j - 1) % j], idx[ear], idx[(ear + 1) % j]));
            idx.RemoveAt(ear);
        }
        tris.Add((idx[0], idx[1], idx[2]));
        return tris;
    }

    private static MeshBuilder ExtrudeEar(Vector2[] poly, float h)
    {
        int n = poly.Length;
        float area = 0;
        for (int i = 0; i < n; i++)
        {
            var (p, q) = (poly[i], poly[(i + 1) % n]);
            area += p.X * q.Y - p.Y * q.X;
        }
        // As in Extrude, the outline is brought to a single winding first, because the triangle
        // order and the side quads depend on it.
        var pp = area > 0 ? poly.Reverse().ToArray() : poly;
        float hh = h / 2;
        Vector3 T(Vector2 q) => new(q.X, hh, q.Y);
        Vector3 B(Vector2 q) => new(q.X, -hh, q.Y);
        var b = new MeshBuilder();
        foreach (var (i0, i1, i2) in Ears(pp))
        {
            b.Tri(T(pp[i0]), T(pp[i1]), T(pp[i2]), 100000);
            // The bottom repeats the top triangles in reverse order, so the two caps face opposite
            // ways.
            b.Tri(B(pp[i2]), B(pp[i1]), B(pp[i0]), 100001);
        }
        for (int i = 0; i < n; i++)
        {
            var (p, q) = (pp[i], pp[(i + 1) % n]);
            b.Quad(B(p), B(q), T(q), T(p), i);
        }
        return b;
    }

    /// <summary>
    /// The outline is scaled per axis and mirrored in Y. Mirroring flips the winding, which
    /// ExtrudeEar then normalises. The result lies in the XZ plane with thickness along Y.
    /// </summary>
    private static EditMesh Flat(IEnumerable<Vector2> xy, float sx, float sy, float thick) =>
        ExtrudeEar(xy.Select(p => new Vector2(p.X * sx, -p.Y * sy)).ToArray(), thick).Build(flat: true);

    // side-profile generators: an outline is extruded to a slab, then
    // the axes are rolled so the slab's thickness runs along X
    private static EditMesh ProfileX(Vector2[] zy, float width)
    {
        // The outline's Y is centred on 0 first; for example, a triangle spanning 0..h becomes
        // −h/2..h/2.
        float mid = (zy.Min(p => p.Y) + zy.Max(p => p.Y)) / 2;
        var b = ExtrudeEar(zy.Select(p => new Vector2(p.X, p.Y - mid)).ToArray(), width);
        // After the swap, thickness runs along X, outline Y along Y, and outline X along Z.
        b.Map(p => new Vector3(p.Y, p.Z, p.X));
        return b.Build(flat: true);
    }

    private static Vector2[] Arc(float cx, float cy, float rx, float ry, float a0, float a1, int n)
    {
        // Both ends are included, giving n + 1 points. Passing a1 < a0 walks clockwise, which Arch
        // uses for its inner edge.
        var p = new Vector2[n + 1];
        for (int i = 0; i <= n; i++)
        {
            float t = a0 + (a1 - a0) * i / n;
            p[i] = new(cx + rx * MathF.Cos(t), cy + ry * MathF.Sin(t));
        }
        return p;
    }

    public static EditMesh RoundedBox(float w, float h, float d, float r, int seg)
    {
        // The corner radius stays just under half the smallest side. For example, w = 2, h = 1, d
        // = 4, r = 1 give 0.495.
        r = MathF.Min(r, MathF.Min(w, MathF.Min(h, d)) / 2 * 0.99f);
        var b = new MeshBuilder();
        float hw = w / 2, hh = h / 2, hd = d / 2;
        b.Grid(new(hw, -hh, -hd), new(0, h, 0), new(0, 0, d), seg, 0, Vector3.UnitX);
        b.Grid(new(-hw, -hh, -hd), new(0, h, 0), new(0, 0, d), seg, 0, -Vector3.UnitX);
        b.Grid(new(-hw, hh, -hd), new(w, 0, 0), new(0, 0, d), seg, 0, Vector3.UnitY);
        b.Grid(new(-hw, -hh, -hd), new(w, 0, 0), new(0, 0, d), seg, 0, -Vector3.UnitY);
        b.Grid(new(-hw, -hh, hd), new(w, 0, 0), new(0, h, 0), seg, 0, Vector3.UnitZ);
        b.Grid(new(-hw, -hh, -hd), new(w, 0, 0), new(0, h, 0), seg, 0, -Vector3.UnitZ);

        // lo and hi bound the inner box whose surface lies r in from every face.
        var lo = new Vector3(-hw + r, -hh + r, -hd + r);
        var hi = new Vector3(hw - r, hh - r, hd - r);
        b.Map(p =>
        {
            // Each vertex is clamped to the inner box, and its offset is reset to length r.
            // Corners become sphere octants and edges become quarter cylinders. Points in a face's
            // interior already have offset r along one axis, so they stay put.
            var c = Vector3.Clamp(p, lo, hi);
            var off = p - c;
            return off.LengthSquared() > 1e-10f ? c + Vector3.Normalize(off) * r : p;
        });
        return b.Build(flat: true);
    }

    // isosceles triangle profile, base × height, `len` thick
    public static EditMesh Triangle(float bs, float h, float len) =>
        ProfileX(new[] { new Vector2(-bs / 2, 0), new(bs / 2, 0), new(0, h) }, len);

    // semicircle profile, `len` thick
    public static EditMesh HalfCylinder(float r, float len, int sides) =>
        ProfileX(Arc(0, 0, r, r, 0, MathF.PI, sides), len);

    // revolved paraboloid
    public static EditMesh Paraboloid(float r, float h, int sides, int rings)
    {
        // The profile starts with the base radius at y = −h/2; the loop begins at i = 1 because
        // (r, −h/2) is already present.
        var segs = new List<Vector2> { Pt(0, -h / 2), Pt(r, -h / 2) };
        for (int i = 1; i <= rings; i++)
        {
            // The radius shrinks linearly while height follows 1 − tt². For example, rings = 2
            // gives i = 1 at r/2 and y = h/4, then i = 2 as the apex at h/2.
            float rr = r * (1 - (float)i / rings);
            float tt = rr / r;
            segs.Add(Pt(rr, -h / 2 + h * (1 - tt * tt)));
        }
        var b = new MeshBuilder();
        Lathe(b, Chain(segs), sides, flat: false);
        return b.Build(flat: true);
    }

    // bicone with flat-shaded facets
    public static EditMesh Diamond(float r, float h, int sides)
    {
        // Two cones meet at a girdle of radius r at y = 0, with apexes at ±h/2; flat lathing
        // numbers each facet separately.
        var segs = new List<(Vector2, Vector2, int)>
        {
            (Pt(0, -h / 2), Pt(r, 0), 0), (Pt(r, 0), Pt(0, h / 2), 1),
        };
        var b = new MeshBuilder();
        Lathe(b, segs, sides, flat: true);
        return b.Build(flat: true);
    }

    private static readonly float Phi = (1 + MathF.Sqrt(5)) / 2;

    public static EditMesh Dodecahedron(float r)
    {
        // The 8 cube corners plus 12 cyclic permutations of (0, ±1/φ, ±φ) give 20 vertices, all at
        // radius √3 because 1/φ² + φ² = 3.
        var phi = Phi;
        var v = new List<Vector3>();
        float a = 1 / phi;
        foreach (float x in new[] { -1f, 1 })
            foreach (float y in new[] { -1f, 1 })
            {
                foreach (float z in new[] { -1f, 1 })
                    v.Add(new(x, y, z));
                v.Add(new(0, x * a, y * phi));
                v.Add(new(x * a, y * phi, 0));
                v.Add(new(y * phi, 0, x * a));
            }
        // This scales the √3-radius vertices down to radius r.
        float norm = r / MathF.Sqrt(3);
        var faces = new List<Vector3>();
        // Twelve face directions, cyclic permutations of (0, ±1, ±φ), each point at the centre of
        // one pentagon.
        foreach (float x in new[] { -1f, 1 })
            foreach (float y in new[] { -1f, 1 })
            {
                faces.Add(new(x, 0, y * phi));
                faces.Add(new(0, x * phi, y));
                faces.Add(new(x * phi, y, 0));
            }
        var b = new MeshBuilder();
        int g = 0;
        foreach (var f in faces)
        {
            var c = Vector3.Normalize(f);
            // A face's five corners are the vertices with the largest projection on its direction,
            // within 1e-3.
            float best = v.Max(p => Vector3.Dot(p, c));
            var outer = v.Where(p => Vector3.Dot(p, c) > best - 1e-3f).ToList();
            // u and w span the face plane. The helper axis switches to Y when c is nearly parallel
            // to X, keeping the cross product from going near zero.
            var u = Vector3.Normalize(Vector3.Cross(c, MathF.Abs(c.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY));
            var w = Vector3.Cross(c, u);
            // Sorting by angle in the u,w plane puts the corners in ring order. The fan from
            // outer[0] then splits the pentagon into three triangles sharing number g.
            outer = outer.OrderBy(p => MathF.Atan2(Vector3.Dot(p, w), Vector3.Dot(p, u))).ToList();
            for (int i = 1; i < outer.Count - 1; i++)
                b.Oriented(outer[0] * norm, outer[i] * norm, outer[i + 1] * norm, g);
            g++;
        }
        return b.Build(flat: true);
    }

    // ---- flat library two-D shapes ---------------------------------------

    public static EditMesh Heart(float size, float thick)
    {
        var pts = new List<Vector2>();
        for (int i = 0; i < 64; i++)
        {
            float t = Tau * i / 64;
            // Dividing by 34 keeps x within ±16/34 ≈ 0.47, and the bottom tip at t = π lands at y
            // = −17/34 = −0.5.
            pts.Add(new(16 * MathF.Pow(MathF.Sin(t), 3) / 34,
                        (13 * MathF.Cos(t) - 5 * MathF.Cos(2 * t) - 2 * MathF.Cos(3 * t) - MathF.Cos(4 * t)) / 34));
        }
        return Flat(pts, size, size, thick);
    }

    /// <summary>
    /// The values are read as x,y pairs; an odd trailing value is dropped.
    /// </summary>
    private static Vector2[] V(params float[] c)
    {
        var p = new Vector2[c.Length / 2];
        for (int i = 0; i < p.Length; i++) p[i] = new(c[2 * i], c[2 * i + 1]);
        return p;
    }

    /// <summary>
    /// This is a 12-corner plus sign in the unit square, with arms 0.3 wide.
    /// </summary>
    public static EditMesh Cross(float size, float thick) => Flat(V(
        -0.15f, -0.5f, 0.15f, -0.5f, 0.15f, -0.15f, 0.5f, -0.15f, 0.5f, 0.15f, 0.15f, 0.15f,
        0.15f, 0.5f, -0.15f, 0.5f, -0.15f, 0.15f, -0.5f, 0.15f, -0.5f, -0.15f, -0.15f, -0.15f), size, size, thick);

    /// <summary>
    /// The shaft runs from x = −0.5 to 0.1, the head flares to ±0.5, and the tip is at (0.5, 0).
    /// len scales X and width scales Y.
    /// </summary>
    public static EditMesh Arrow(float len, float width, float thick) => Flat(V(
        -0.5f, -0.15f, 0.1f, -0.15f, 0.1f, -0.5f, 0.5f, 0, 0.1f, 0.5f, 0.1f, 0.15f, -0.5f, 0.15f), len, width, thick);

    /// <summary>
    /// Six corners form an L whose two arms are 0.3 wide.
    /// </summary>
    public static EditMesh LShape(float size, float thick) => Flat(V(
        -0.5f, -0.5f, 0.5f, -0.5f, 0.5f, -0.2f, -0.2f, -0.2f, -0.2f, 0.5f, -0.5f, 0.5f), size, size, thick);

    /// <summary>
    /// This zigzag outline is non-convex, so it depends on ear clipping rather than a centre fan.
    /// </summary>
    public static EditMesh Bolt(float size, float thick) => Flat(V(
        0.1f, 0.5f, -0.3f, -0.05f, -0.02f, -0.05f, -0.1f, -0.5f, 0.3f, 0.08f, 0.02f, 0.08f), size, size, thick);

    // simple trapezoidal-tooth profile
    public static EditMesh Gear(int teeth, float diameter, float thick)
    {
        Vector2 Pl(float rad, float e) => new(rad * MathF.Cos(e), rad * MathF.Sin(e));
        var pts = new List<Vector2>();
        float step = Tau / teeth;
        for (int i = 0; i < teeth; i++)
        {
            float t0 = step * i;
            // Each tooth adds four points. The flank rises from root radius 0.38 to tip radius 0.5
            // over the first 15% of the tooth angle, holds until 45%, and drops back by 60%. The
            // remaining 40% is the root gap.
            pts.Add(Pl(0.38f, t0));
            pts.Add(Pl(0.5f, t0 + step * 0.15f));
            pts.Add(Pl(0.5f, t0 + step * 0.45f));
            pts.Add(Pl(0.38f, t0 + step * 0.6f));
        }
        return Flat(pts, diameter, diameter, thick);
    }

    public static EditMesh Crescent(float size, float thick)
    {
        var outerCirc = new List<Vector2>();
        for (int i = 0; i < 64; i++)
        {
            float t = Tau * i / 64;
            var p = new Vector2(0.5f * MathF.Cos(t), 0.5f * MathF.Sin(t));
            // The outer circle keeps only its points outside the circle of radius 0.42 centred at
            // (0.18, 0), which is the bitten-out part.
            if ((p - new Vector2(0.18f, 0)).Length() >= 0.42f) outerCirc.Add(p);
        }
        var innerCirc = new List<Vector2>();
        for (int i = 0; i < 64; i++)
        {
            float t = Tau * i / 64;
            var p = new Vector2(0.18f + 0.42f * MathF.Cos(t), 0.42f * MathF.Sin(t));
            if (p.Length() <= 0.5f) innerCirc.Add(p);
        }
        // The kept inner arc is reversed, so the joined list runs along the outer arc and then
        // back along the inner arc as one loop.
        innerCirc.Reverse();
        outerCirc.AddRange(innerCirc);
        return Flat(outerCirc, size, size, thick);
    }

    public static EditMesh Teardrop(float size, float thick, float angle)
    {
        // The angle is clamped to 10–90 degrees and converted to radians.
        float ang = Math.Clamp(angle, 10f, 90f) * MathF.PI / 180;
        // The tip sits where lines at this angle touch the radius-0.5 circle, at distance
        // 0.5/sin(ang) on +Y. For example, 30° puts the tip at y = 1.
        var pts = new List<Vector2> { new(0, 0.5f / MathF.Sin(ang)) };
        // The arc runs clockwise from angle ang down through the bottom to π − ang, the other
        // tangent point; at 30° the sweep is 240°.
        float sweep = MathF.PI + 2 * ang;
        for (int i = 0; i <= 64; i++)
        {
            float t = ang - sweep * i / 64;
            pts.Add(new(0.5f * MathF.Cos(t), 0.5f * MathF.Sin(t)));
        }
        return Flat(pts, size, size, thick);
    }

    /// <summary>
    /// The unit profile has four steps of 0.25. (1 − x)·d mirrors it in depth, y·h scales the rise,
    /// and w is the thickness along X.
    /// </summary>
    public static EditMesh Stairs(float w, float d, float h) => ProfileX(V(
        0, 0, 1, 0, 1, 0.25f, 0.75f, 0.25f, 0.75f, 0.5f, 0.5f, 0.5f, 0.5f, 0.75f, 0.25f, 0.75f, 0.25f, 1, 0, 1)
        .Select(p => new Vector2((1 - p.X) * d, p.Y * h)).ToArray(), w);

    public static EditMesh Arch(float w, float h, float thick)
    {
        var pts = new List<Vector2>();
        // The outer half-ellipse runs 0→π, then the inner one returns π→0, closing the band under
        // the arch.
        pts.AddRange(Arc(0, 0, w / 2, h, 0, MathF.PI, 32));
        pts.AddRange(Arc(0, 0, w * 0.3f, h * 0.6f, MathF.PI, 0, 32));
        return ProfileX(pts.Select(p => new Vector2(p.X, p.Y)).ToArray(), thick);
    }

    // ---- fasteners & threads ---------------------------------------------

    private static EditMesh Merge(params EditMesh[] parts)
    {
        var pos = new List<Vector3>();
        var idx = new List<int>();
        foreach (var m in parts)
        {
            // Indices are shifted by the vertices already gathered. For example, after a
            // 100-vertex part, the next part's index 0 becomes 100.
            int off = pos.Count;
            pos.AddRange(m.Positions);
            idx.AddRange(m.Indices.Select(i => i + off));
        }
        return new EditMesh(pos.ToArray(), idx.ToArray(), null);
    }

    private static EditMesh Shift(EditMesh m, Vector3 d)
    {
        // Shift moves the mesh in place and returns the same instance, after recomputing normals
        // for the moved positions.
        for (int i = 0; i < m.Positions.Length; i++) m.Positions[i] += d;
        m.RecomputeNormals();
        return m;
    }

    // countersink/counterbore for a fastener, meant to make a hole for it into
    // another piece; runs from y = 0 up to `depth`
    public static EditMesh FastenerRecess(float screw, float head, float headDepth,
        float depth, bool countersink, float angle)
    {
        // The head radius is kept at least 0.05 wider than the shank radius.
        float r1 = screw / 2, r2 = MathF.Max(head, screw + 0.1f) / 2;
        var profile = new List<Vector2> { Pt(0, 0), Pt(r1, 0) };
        if (countersink)
        {
            // angle is the included cone angle in degrees, and angle·π/360 is half of it in
            // radians. For example, screw 3, head 6 and angle 90 give hh = 1.5 / tan 45° = 1.5,
            // capped at depth.
            float hh = MathF.Min(depth, (r2 - r1) / MathF.Tan(angle * MathF.PI / 360));
            profile.Add(Pt(r1, depth - hh));
            profile.Add(Pt(r2, depth));
        }
        else
        {
            float hh = MathF.Min(headDepth, depth);
            // Counterbore: the shank radius steps out to the head radius hh below the top.
            profile.Add(Pt(r1, depth - hh));
            profile.Add(Pt(r2, depth - hh));
            profile.Add(Pt(r2, depth));
        }
        // The profile closes back to the axis at y = depth, so the lathed recess has both end
        // discs.
        profile.Add(Pt(0, depth));
        var b = new MeshBuilder();
        Lathe(b, Chain(profile), 48, flat: false);
        return b.Build(flat: true);
    }

    // hinge knuckle: a base with a pin along Y and a tube around the pin
    public static EditMesh HingeNode(float diameter, float length, float pin, float gap)
    {
        // The pin radius stays at least 0.3 inside the outer radius, and the base is a fixed 2
        // units tall.
        float r = diameter / 2, r2 = MathF.Min(pin / 2, r - 0.3f), offset = 2;
        float top = offset + gap + length;
        // The lathed profile is a base disc up to offset, a shoulder in to the pin radius, and the
        // pin up to top.
        var profile = new List<Vector2>
        {
            Pt(0, 0), Pt(r, 0), Pt(r, offset), Pt(r2, offset), Pt(r2, top), Pt(0, top),
        };
        var b = new MeshBuilder();
        Lathe(b, Chain(profile), 32, flat: false);
        // The sleeve bore is r2 + gap, and Tube further clamps it to r − 0.1. Centred at offset +
        // gap + length/2, the sleeve spans from offset + gap up to top. For example, diameter 6,
        // length 10, pin 2 and gap 0.2 give a sleeve from y = 2.2 to 12.2.
        var cap = Tube(r, r2 + gap, length, 48);
        Shift(cap, new Vector3(0, offset + gap + length / 2, 0));
        return Merge(b.Build(flat: true), cap);
    }

    // two interlocking toruses, offset along X and one turned upright,
    // then lifted so they sit on the construction plane
    public static EditMesh LinkedRings(float diameter, float thickness)
    {
        // R is the tube-centre radius, so each ring's outer edge reaches diameter/2.
        float R = diameter / 2 - thickness / 2;
        var a = Torus(R, thickness / 2, 48, 16);
        var b2 = Torus(R, thickness / 2, 48, 16);
        // Turning the second ring 90° about X stands it in the XY plane. With centres R apart,
        // each ring passes through the other's hole.
        var rotx = Matrix4x4.CreateRotationX(MathF.PI / 2);
        for (int i = 0; i < a.Positions.Length; i++) a.Positions[i] += new Vector3(-R / 2, 0, 0);
        for (int i = 0; i < b2.Positions.Length; i++)
            b2.Positions[i] = Vector3.Transform(b2.Positions[i], rotx) + new Vector3(R / 2, 0, 0);
        a.RecomputeNormals();
        b2.RecomputeNormals();
        var m = Merge(a, b2);
        // Lifting by the lowest Y puts the pair's bottom at y = 0.
        float land = m.Positions.Min(p => p.Y);
        return Shift(m, new Vector3(0, -land, 0));
    }

    // ---- generated threads ----------------------------------------------

    private const int ThreadN = 60;

    private static float Tri(float s, float pitch)
    {
        // This is a triangle wave with period pitch: 0 at multiples of pitch and 1 halfway
        // between. For example, s = 0.25 and pitch = 1 give 0.5. Floor keeps negative s in range.
        float x = s / pitch;
        x -= MathF.Floor(x);
        return 1 - MathF.Abs(2 * x - 1);
    }

    /// <summary>
    /// Point i of ThreadN evenly spaced around Y; any i beyond ThreadN wraps because sine and
    /// cosine are periodic.
    /// </summary>
    private static Vector3 Cyl(float r, float y, int i) =>
        new(r * MathF.Cos(Tau * i / ThreadN), y, r * MathF.Sin(Tau * i / ThreadN));

    /// <summary>
    /// The phase moves by pitch·i/ThreadN, so one full turn advances the profile one pitch and
    /// traces a helix. At i = 30 the crests sit half a pitch higher.
    /// </summary>
    private static float ThreadR(float rMin, float rMax, float pitch, float z, int i) =>
        rMin + (rMax - rMin) * Tri(z - pitch * (i % ThreadN) / ThreadN, pitch);

    // threaded wall between y0 and y0 + len: inward faces the axis (nut bore),
    // otherwise faces outward (bolt shank)
    private static void ThreadWall(MeshBuilder b, float rMin, float rMax, float pitch,
        float y0, float len, bool inward, int g)
    {
        // Axial slices number 16 per pitch, with a minimum of 16. For example, len 10 and pitch
        // 1.5 give ceil(6.67)·16 = 112.
        int segs = Math.Max(16, (int)MathF.Ceiling(len / pitch) * 16);
        for (int s = 0; s < segs; s++)
        {
            float z1 = len * s / segs, z2 = len * (s + 1) / segs;
            for (int i = 0; i < ThreadN; i++)
            {
                int j = (i + 1) % ThreadN;
                var p11 = Cyl(ThreadR(rMin, rMax, pitch, z1, i), y0 + z1, i);
                var p12 = Cyl(ThreadR(rMin, rMax, pitch, z1, j), y0 + z1, j);
                var p21 = Cyl(ThreadR(rMin, rMax, pitch, z2, j), y0 + z2, j);
                var p22 = Cyl(ThreadR(rMin, rMax, pitch, z2, i), y0 + z2, i);
                // The two branches list the same four corners in opposite order, which flips which
                // side the quad faces.
                if (inward) b.Quad(p11, p12, p21, p22, g);
                else b.Quad(p11, p22, p21, p12, g);
            }
        }
    }

    // point i of 60 along the perimeter of a hexagon with the given circumradius
    private static Vector3 HexPt(float circumR, float y, int i)
    {
        // Ten points per side over six sides make 60 = ThreadN, so hex perimeter point i pairs
        // with thread point i.
        int side = i / 10, k = i % 10;
        float t0 = MathF.PI / 3 * side, t1 = MathF.PI / 3 * (side + 1);
        var a = new Vector3(circumR * MathF.Cos(t0), y, circumR * MathF.Sin(t0));
        var b = new Vector3(circumR * MathF.Cos(t1), y, circumR * MathF.Sin(t1));
        return Vector3.Lerp(a, b, k / 10f);
    }

    // head across flats, shank threaded from the head up to `length`
    public static EditMesh HexBolt(float shank, float length, float across,
        float headHeight, float pitch)
    {
        // Across-flats equals circumradius·√3, so this recovers the corner radius.
        float circum = across / MathF.Sqrt(3);
        // The thread root sits 0.6·pitch inside the crest, but never below radius 0.1.
        float rMax = shank / 2, rMin = MathF.Max(0.1f, rMax - pitch * 0.6f);
        var b = new MeshBuilder();
        var top = new Vector3(0, headHeight, 0);
        var center = Vector3.Zero;
        for (int side = 0; side < 6; side++)
        {
            var a = HexPt(circum, 0, side * 10);
            var c = HexPt(circum, 0, (side + 1) * 10 % ThreadN);
            var at = a + new Vector3(0, headHeight, 0);
            var ct = c + new Vector3(0, headHeight, 0);
            // Each side gets a wall quad numbered by side, a top fan triangle at headHeight (10)
            // and a bottom fan triangle at y = 0 (11).
            b.Quad(a, at, ct, c, side);
            b.Tri(top, ct, at, 10);
            b.Tri(center, a, c, 11);
        }
        // The shank starts 0.5 inside the head and runs length + 0.5, so it ends at headHeight +
        // length.
        float baseY = headHeight - 0.5f, teardrop = length + 0.5f;
        ThreadWall(b, rMin, rMax, pitch, baseY, teardrop, inward: false, 20);
        var tip = new Vector3(0, baseY + teardrop, 0);
        for (int i = 0; i < ThreadN; i++)
        {
            int j = (i + 1) % ThreadN;
            // Both end fans use the same ThreadR inputs as ThreadWall's first and last rings (z =
            // 0 and z = len), so their rim edges coincide with the wall's.
            b.Tri(tip, Cyl(ThreadR(rMin, rMax, pitch, teardrop, j), baseY + teardrop, j),
                Cyl(ThreadR(rMin, rMax, pitch, teardrop, i), baseY + teardrop, i), 21);
            b.Tri(new Vector3(0, baseY, 0), Cyl(ThreadR(rMin, rMax, pitch, 0, i), baseY, i),
                Cyl(ThreadR(rMin, rMax, pitch, 0, j), baseY, j), 22);
        }
        return b.Build(flat: true);
    }

    // hex nut with an internally threaded bore
    public static EditMesh HexNut(float bore, float across, float thickness, float pitch)
    {
        float circum = across / MathF.Sqrt(3);
        // The bore crest radius is capped at 0.8 of the hex circumradius, keeping the bore inside
        // the hex.
        float rMax = MathF.Min(bore / 2, circum * 0.8f);
        float rMin = MathF.Max(0.1f, rMax - pitch * 0.6f);
        var b = new MeshBuilder();
        for (int i = 0; i < ThreadN; i++)
        {
            int j = (i + 1) % ThreadN, side = i / 10;
            var p1 = HexPt(circum, 0, i);
            var p2 = HexPt(circum, 0, j);
            var up = new Vector3(0, thickness, 0);
            // Step i gives an outer wall quad numbered by side. It also gives top and bottom
            // annuli joining hex point i to thread rim point i at y = thickness and y = 0.
            b.Quad(p1, p1 + up, p2 + up, p2, side);
            var c1 = Cyl(ThreadR(rMin, rMax, pitch, thickness, i), thickness, i);
            var c2 = Cyl(ThreadR(rMin, rMax, pitch, thickness, j), thickness, j);
            b.Quad(p1 + up, c1, c2, p2 + up, 10);
            var d1 = Cyl(ThreadR(rMin, rMax, pitch, 0, i), 0, i);
            var d2 = Cyl(ThreadR(rMin, rMax, pitch, 0, j), 0, j);
            b.Quad(p1, p2, d2, d1, 11);
        }
        // The bore faces the axis and spans the full thickness, so its end rings meet the annuli
        // above.
        ThreadWall(b, rMin, rMax, pitch, 0, thickness, inward: true, 20);
        return b.Build(flat: true);
    }
}
