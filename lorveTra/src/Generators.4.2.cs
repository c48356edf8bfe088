/*
 * Turns the program's Tm meshes into ManifoldSharp solids and back, unions many parts at once, and
 * supplies the primitive and 2D helpers the generators build from. ToManifold welds nearby
 * vertices and drops collapsed triangles before import. UnionParts imports its parts in parallel,
 * merges them in chunks and converts the result back to a Tm, optionally cut at z = 0. BoxMesh,
 * Cylinder and Sphere emit closed Tm primitives through Add, Tri and Fix. Landscape and Pedestal
 * read GenValues and hand vertex and index lists to Finish, while the plaque helpers give
 * outlines, hole centres and point-versus-polygon tests in plain (x, y) coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using ManifoldSharp;
using ManifoldSharp.Linalg;

namespace lorveTra;

public static partial class Generators
{
    private static Manifold? ToManifold(Tm t)
    {
        // Maps each rounded position to its welded vertex index; the first source vertex to reach
        // a key supplies the stored position and, when present, the colour.
        var weld = new Dictionary<(long, long, long), uint>();
        // Six properties per vertex (position, then colour) when the mesh has colours, else three;
        // Col is read by the same index as P, so it must be at least as long.
        var mesh = new MeshGL { NumProp = (uint)(t.Col == null ? 3 : 6) };
        // map[i] is the welded index that source vertex i collapses to.
        var map = new uint[t.P.Count];
        for (int i = 0; i < map.Length; i++)
        {
            var p = t.P[i];
            // Weld at 0.1mm: single precision from interpolation/rotation
            // arithmetic leaves 1e-6 noise that would split coincident boundary
            // vertices; crude welding knits open seams shut.
            var key = ((long)Math.Round(p.X * 10000), (long)Math.Round(p.Y * 10000), (long)Math.Round(p.Z * 10000));
            if (!weld.TryGetValue(key, out var v))
            {
                // New indices follow insertion order, so each matches the vertex's slot in
                // VertProperties.
                v = (uint)weld.Count;
                weld[key] = v;
                mesh.VertProperties.Add(p.X);
                mesh.VertProperties.Add(p.Y);
                mesh.VertProperties.Add(p.Z);
                if (t.Col != null)
                {
                    var c = t.Col[i];
                    mesh.VertProperties.Add(c.X);
                    mesh.VertProperties.Add(c.Y);
                    mesh.VertProperties.Add(c.Z);
                }
            }

            map[i] = v;
        }

        // Indices are read in threes; a trailing incomplete triple is ignored.
        for (int i = 0; i + 2 < t.I.Count; i += 3)
        {
            var a = map[t.I[i]];
            var b = map[t.I[i + 1]];
            var c = map[t.I[i + 2]];
            // A triangle with two corners welded together would be degenerate, so it is dropped
            // rather than imported.
            if (a != b && b != c && a != c)
            {
                mesh.TriVerts.Add(a);
                mesh.TriVerts.Add(b);
                mesh.TriVerts.Add(c);
            }
        }

        // If the plain import reports an error, the mesh is retried with FromMeshGLRobust; the
        // result is kept only when it then has no error and at least one triangle, otherwise the
        // method returns null.
        var m = Manifold.FromMeshGL(mesh);
        if (m.Status() != Error.NoError)
        {
            m = Manifold.FromMeshGLRobust(mesh);
        }
        return m.Status() == Error.NoError && m.NumTri() > 0 ? m : null;
    }

    /// BatchBooleans union of a piece group. trimBelowZero caps undercut detail
    /// at the plinth top for grounded pieces.
    private static Tm? UnionParts(IEnumerable<Tm> parts, bool trimBelowZero, double tolerance = 0.02)
    {
        var src = parts.ToList();
        // Meshes import in parallel; the union is chunked across cores, then
        // the chunk results are batched together.
        var imported = new Manifold?[src.Count];
        // Each task writes only its own slot, so the shared array needs no locking; parts that
        // fail to import stay null and are filtered out next.
        Parallel.For(0, src.Count, i => imported[i] = ToManifold(src[i]));
        var ms = imported.Where(m => m != null).Select(m => m!).ToList();
        // Null when no part could be imported, which includes an empty input.
        if (ms.Count == 0)
        {
            return null;
        }

        // About one chunk per six solids, at least one and at most one per core. For example, 20
        // solids on 8 cores give 20 / 6 = 3 chunks, covering the ranges 0–6, 6–13 and 13–20.
        int chunks = Math.Min(Environment.ProcessorCount, Math.Max(1, ms.Count / 6));
        var partial = new Manifold[chunks];
        Parallel.For(0, chunks, c =>
        {
            // Integer division spreads the remainder, so the ranges tile the list with no gap or
            // overlap, and every chunk holds at least one solid because chunks never exceeds the
            // count.
            int a = c * ms.Count / chunks, b = (c + 1) * ms.Count / chunks;
            partial[c] = Manifold.BatchBoolean(ms.GetRange(a, b - a), OpType.Add);
        });
        // A single chunk already holds the full union, so the second batch is skipped.
        var merged = chunks == 1 ? partial[0] : Manifold.BatchBoolean(partial, OpType.Add);
        if (merged.Status() != Error.NoError)
        {
            return null;
        }

        // Slight smoothing collapses the splitter-plane facets stair-stepping
        // on curved boolean seams; the tolerance only widens edges already
        // shorter than 2cm, so sharp structure is untouched.
        merged = merged.SetTolerance(tolerance);
        if (trimBelowZero)
        {
            // Keeps only the part on the +Z side of the z = 0 plane.
            merged = merged.TrimByPlane(new Vec3(0, 0, 1), 0);
        }
        // An error from either step, or a trim that leaves nothing, gives null.
        if (merged.Status() != Error.NoError || merged.NumTri() == 0)
        {
            return null;
        }

        var o = merged.GetMeshGL();
        var result = new Tm();
        int np = (int)o.NumProp;
        // Colour is copied back only when the output has at least six properties and some input
        // had colours; otherwise the result carries positions only.
        bool vertexColor = np >= 6 && src.Any(s => s.Col != null);
        if (vertexColor)
        {
            result.Col = new List<Vector3>();
        }

        // Each vertex takes np consecutive floats; only the first three, or six with colour, are
        // read, so any extra properties are skipped.
        for (int i = 0; i + np <= o.VertProperties.Count; i += np)
        {
            result.Add(new Vector3(o.VertProperties[i], o.VertProperties[i + 1], o.VertProperties[i + 2]));
            if (vertexColor)
            {
                result.Col!.Add(new Vector3(o.VertProperties[i + 3], o.VertProperties[i + 4], o.VertProperties[i + 5]));
            }
        }

        foreach (var v in o.TriVerts)
        {
            result.I.Add((int)v);
        }

        return result;
    }

    /// <summary>
    /// Corner i takes hi on an axis when that axis's bit is set (bit 0 for X, bit 1 for Y, bit 2
    /// for Z), so corner 0 is lo and corner 7 is hi.
    /// </summary>
    private static Tm BoxMesh(Vector3 lo, Vector3 hi)
    {
        var m = new Tm();
        for (int i = 0; i < 8; i++)
        {
            m.Add(new Vector3((i & 1) == 0 ? lo.X : hi.X, (i & 2) == 0 ? lo.Y : hi.Y, (i & 4) == 0 ? lo.Z : hi.Z));
        }

        // Each row is one face as a quad, split below into two triangles that share its first
        // corner.
        int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
        foreach (var f in faces)
        {
            m.Tri(f[0], f[1], f[2]);
            m.Tri(f[0], f[2], f[3]);
        }

        return m.Fix();
    }

    /// Cylinder or (r1 < r0) cone along +Z from z=0.
    private static Tm Cylinder(float len, float r0, float r1, int seg)
    {
        // Ring vertices are interleaved: 2i is the bottom point at step i and 2i + 1 the top one,
        // which is what a0, a1, b0 and b1 index below.
        var m = new Tm();
        for (int i = 0; i < seg; i++)
        {
            float a = MathF.Tau * i / seg;
            m.Add(new Vector3(r0 * MathF.Cos(a), r0 * MathF.Sin(a), 0));
            m.Add(new Vector3(r1 * MathF.Cos(a), r1 * MathF.Sin(a), len));
        }

        // The cap centres are added after the 2·seg ring points.
        int bot = m.Add(Vector3.Zero), top = m.Add(new Vector3(0, 0, len));
        for (int i = 0; i < seg; i++)
        {
            // j1 wraps, so the last segment closes back onto the first.
            int j1 = (i + 1) % seg;
            int a0 = i * 2, a1 = i * 2 + 1, b0 = j1 * 2, b1 = j1 * 2 + 1;
            m.Tri(a0, b0, b1);
            m.Tri(a0, b1, a1);
            // Each segment adds two side triangles and one fan triangle on each cap, 4·seg in all.
            m.Tri(bot, b0, a0);
            m.Tri(top, a1, b1);
        }

        return m.Fix();
    }

    private static Tm Sphere(float r, int seg)
    {
        // Latitude count, at least three; for example, seg = 16 gives 8, which means 7 vertex
        // rings of 16 points plus the two poles.
        int rings = Math.Max(3, seg / 2);
        var m = new Tm();
        for (int ring = 1; ring < rings; ring++)
        {
            // cp is -cos(phi), so ring 1 sits nearest the pole at z = -r and the rings climb
            // toward +z.
            float phi = MathF.PI * ring / rings, sp = MathF.Sin(phi), cp = -MathF.Cos(phi);
            for (int s = 0; s < seg; s++)
            {
                float a = MathF.Tau * s / seg;
                m.Add(new Vector3(r * sp * MathF.Cos(a), r * sp * MathF.Sin(a), r * cp));
            }
        }

        int south = m.Add(new Vector3(0, 0, -r)), north = m.Add(new Vector3(0, 0, r));
        // At(t, u) indexes point t on vertex ring u (1-based), with t wrapped so that t = seg
        // returns to the first point.
        int At(int t, int u) => (u - 1) * seg + (t % seg);
        // Quads join each vertex ring to the next, rings - 2 bands in all.
        for (int ring = 1; ring < rings - 1; ring++)
        {
            for (int s = 0; s < seg; s++)
            {
                int a = At(s, ring), b = At(s + 1, ring), c = At(s, ring + 1), d = At(s + 1, ring + 1);
                m.Tri(a, b, d);
                m.Tri(a, d, c);
            }
        }

        // Each pole is joined to its nearest ring by a fan, the two fans wound in opposite orders.
        for (int s = 0; s < seg; s++)
        {
            m.Tri(south, At(s + 1, 1), At(s, 1));
            m.Tri(north, At(s, rings - 1), At(s + 1, rings - 1));
        }

        return m.Fix();
    }

    private static EditMesh Landscape(GenValues v)
    {
        // With s = Smooth((t - 0.5) / 0.2), the result is t / 0.7 where s is 0 and exactly 1 where
        // s is 1, with s blending in between; the caller also clamps it to 1, so the highest
        // ground comes out flat.
        double CapPeaks(double t)
        {
            double s = Smooth((t - (0.7 - 0.2)) / 0.2);
            return (t - s * (t - 0.7)) / 0.7;
        }

        // Resolution grows with detail, clamped to 1–4; for example, detail 2 gives 64 rings of
        // 256 points.
        int detail = Math.Clamp(v.I("detail"), 1, 4);
        int layers = 32 * detail;
        int segs = 128 * detail;
        string shape = v.S("shape");
        double width = v.N("width"), length = v.N("length"), height = v.N("height");
        bool chamferedDown = v.S("edges") == "tapered";
        bool flatten = v.B("flatten");

        bool round = shape == "round";
        // A round shape uses the smaller of width and length for both radii.
        double ra = round ? Math.Min(width, length) / 2 : width / 2;
        double rb = round ? ra : length / 2;
        double rc = 0.25 * Math.Min(ra, rb);
        var outline = Outline(Inside, segs, Math.Max(ra, rb) * 2);
        int seed = v.I("seed");
        // Seed 0 uses an unseeded generator, so each build differs; any other seed repeats the
        // same ten bumps.
        var rnd = seed == 0 ? new Random() : new Random(seed);
        var bumps = Enumerable.Range(0, 10).Select(RandomBump).ToArray();

        // Vertex 0 is the centre, since the arrays default to 0 there with layer 0. Ring i's point
        // s sits at 1 + (i - 1)·segs + s, at the outline point scaled by i / layers.
        int n = 1 + layers * segs;
        var vx = new double[n];
        var vy = new double[n];
        var lay = new int[n];
        for (int i = 1; i <= layers; i++)
        {
            for (int s = 0; s < segs; s++)
            {
                int id = 1 + (i - 1) * segs + s;
                vx[id] = outline[s].Item1 * i / layers;
                vy[id] = outline[s].Item2 * i / layers;
                lay[id] = i;
            }
        }

        var h = new double[n];
        for (int i = 0; i < n; i++)
        {
            h[i] = BumpField(vx[i] / ra, vy[i] / rb);
        }

        // Heights are normalised to 0–1; a flat field would have a zero range, so it is set to 1
        // to avoid dividing by zero.
        double min = h.Min(), range = h.Max() - min;
        if (range == 0)
        {
            range = 1;
        }

        double peak = Math.Min(1, height);
        var verts = new List<Vector3>(n * 2);
        var z = new double[n];
        for (int i = 0; i < n; i++)
        {
            double t = (h[i] - min) / range;
            double q = flatten ? Math.Min(1, CapPeaks(t)) : t;
            double layerT = (double)lay[i] / layers;
            // Without tapered edges z runs from 10% of height up to height, so height 5 gives 0.5
            // to 5. Tapered edges start at peak, which is at most 1, and add the remaining height
            // scaled by q and by Smooth of (1 - layerT) / 0.4, where layerT is 1 on the outer
            // ring.
            z[i] = chamferedDown ? peak + (height - peak) * q * Smooth((1 - layerT) / 0.4) : height * (.1 + .9 * q);
        }

        // The first n vertices form the top surface; the next n repeat them at z = 0 as the flat
        // base, so base vertex i has index n + i.
        for (int i = 0; i < n; i++)
        {
            verts.Add(new Vector3((float)vx[i], (float)vy[i], (float)z[i]));
        }

        for (int i = 0; i < n; i++)
        {
            verts.Add(new Vector3((float)vx[i], (float)vy[i], 0f));
        }

        var tris = new List<int>();
        // The centre fans of top and base are wound in opposite orders, so the two sheets face
        // opposite ways.
        for (int s = 0; s < segs; s++)
        {
            AddTri(0, Ring(1, s), Ring(1, s + 1));
            AddTri(n, n + Ring(1, s + 1), n + Ring(1, s));
        }

        for (int layer = 1; layer < layers; layer++)
        {
            for (int s = 0; s < segs; s++)
            {
                int a = Ring(layer, s), b2 = Ring(layer, s + 1), c2 = Ring(layer + 1, s + 1), d = Ring(layer + 1, s);
                AddTri(a, d, c2);
                AddTri(a, c2, b2);
                AddTri(n + a, n + c2, n + d);
                AddTri(n + a, n + b2, n + c2);
            }
        }

        for (int s = 0; s < segs; s++)
        {
            int a = Ring(layers, s), b2 = Ring(layers, s + 1);
            // The outer rim joins each top ring point to its base copy with two triangles per
            // segment, closing the solid.
            tris.AddRange(new[] { b2, a, n + a, b2, n + a, n + b2 });
        }

        return Finish(verts, tris, 50f, null, false);

        bool Inside(double x, double y)
        {
            double du = Math.Abs(x / ra), dv = Math.Abs(y / rb);
            // The normalised radius makes the boundary the ellipse with semi-axes ra and rb.
            if (shape == "ellipse" || round)
            {
                return Math.Sqrt(du * du + dv * dv) <= 1;
            }

            if (du <= 1 - rc || dv <= 1 - rc)
            {
                return true;
            }

            double ex = du - (1 - rc), ey = dv - (1 - rc);
            return ex * ex + ey * ey <= rc * rc;
        }

        (double phase, double amp, double cx, double cy) RandomBump(int _) => (rnd.NextDouble() * Math.PI * 2, rnd.NextDouble(), (rnd.NextDouble() - 0.5) * 2, (rnd.NextDouble() - 0.5) * 2);

        // Sums ten cosine ripples, each taken over the distance from a random centre in normalised
        // coordinates, with wavelength 2π/3 in those units and a random amplitude of 0–1 and a
        // random phase.
        double BumpField(double x, double y) => bumps.Sum(k => k.amp * Math.Cos(Math.Sqrt((x - k.cx) * (x - k.cx) + (y - k.cy) * (y - k.cy)) * 3 + k.phase));

        // Layer 0 is the single centre vertex whatever s is; other layers wrap s, so s = segs
        // closes the ring.
        int Ring(int layer, int s) => layer == 0 ? 0 : 1 + (layer - 1) * segs + s % segs;

        void AddTri(int i0, int i1, int i2)
        {
            tris.Add(i0);
            tris.Add(i1);
            tris.Add(i2);
        }
    }

    /// <summary>
    /// Each pair is (inset from the outline, height), listed bottom to top. For example, chamfer
    /// with H = 2 and t = 0.3 keeps the full outline up to z = 1.7 and steps in by 0.3 at z = 2; an
    /// unknown style throws.
    /// </summary>
    private static (double r, double z)[] PedestalProfile(string style, double H, double t)
    {
        return style switch
        {
            "plain" => new[] { (0.0, 0.0), (0.0, H) },
            "chamfer" => new[] { (0.0, 0.0), (0.0, H - t), (t, H) },
            "bevel" => new[] { (t, 0.0), (0.0, t), (0.0, H) },
            "stepped" => new[] { (0.0, 0.0), (0.0, H * 0.2), (t, H * 0.2), (t, H) },
            "capped" => new[] { (t, 0.0), (t, H * 0.85), (0.0, H * 0.85), (0.0, H) },
            "tapered" => new[] { (0.0, 0.0), (t, H) },
            "curved" => pr(16, f => (t * f, H * (1 - Math.Cos(Math.PI / 2 * f)))),
            "hourglass" => pr(16, f => (t * f, H * Math.Sin(Math.PI / 2 * f))),
            "vase" => pr(16, f => (t * Math.Sin(Math.PI / 2 * (1 - f)), H * f)),
            "cove" => new[] { (t, 0.0), (t, H * 0.15) }.Concat(pr(8, f => (t - Math.Sin(Math.PI / 2 * (1 - f)) * t * 0.4, Math.Cos(Math.PI / 2 * (1 - f)) * H * 0.2 + H * 0.2)).Skip(1)).Concat(new[] { (t * 0.6, H - H * 0.15), (t, H - H * 0.15), (0.0, H) }).ToArray(),
            "doubleBulge" => pr(32, f => (t * Math.Abs(Math.Sin(f * Math.Tau)), H * f)),
            _ => throw new InvalidOperationException($"Unknown pedestal style: {style}"),
        };
    }
    private static EditMesh Pedestal(GenValues v)
    {
        string shape = v.S("shape");
        double width = v.N("width"), length = v.N("length"), height = v.N("height");
        bool round = shape == "round";
        double a = round ? Math.Min(width, length) / 2 : width / 2;
        double b = round ? a : length / 2;
        double rc = 0.25 * Math.Min(a, b);

        // The trim is capped at 45% of the smaller of the half-extents and the height; for
        // example, trim 1 with a = 2, b = 3 and height 1.5 becomes 0.675.
        double t = Math.Min(v.N("trim"), 0.45 * Math.Min(Math.Min(a, b), height));
        var profile = PedestalProfile(v.S("style"), height, t);
        int n = profile.Length;
        var verts = new List<Vector3>();
        // Each profile pair becomes one ring of 128 points, so ring k starts at index k·128.
        foreach (var (rr, z) in profile)
        {
            foreach (var o in Ring(rr))
            {
                verts.Add(new Vector3((float)o.x, (float)o.y, (float)z));
            }
        }

        // top indexes the centre at the first profile height and bot the centre at the last; last
        // is the first index of the final ring.
        int top = n * 128, bot = top + 1, last = (n - 1) * 128;
        verts.Add(new Vector3(0, 0, (float)profile[0].z));
        verts.Add(new Vector3(0, 0, (float)profile[^1].z));
        var tris = new List<int>();
        // Fans close both ends, wound in opposite orders.
        for (int s = 0; s < 128; s++)
        {
            int sp = (s + 1) % 128;
            tris.AddRange(new[] { top, sp, s });
            tris.AddRange(new[] { bot, last + s, last + sp });
        }

        // Consecutive rings are joined by two triangles per segment.
        for (int ring = 0; ring < n - 1; ring++)
        {
            for (int s = 0; s < 128; s++)
            {
                int sp = (s + 1) % 128;
                int p0 = ring * 128 + s, p1 = ring * 128 + sp, c0 = (ring + 1) * 128 + s, c1 = (ring + 1) * 128 + sp;
                tris.AddRange(new[] { p0, p1, c1, p0, c1, c0 });
            }
        }

        return Finish(verts, tris, 30f, null, false);

        IEnumerable<(double x, double y)> Ring(double inset)
        {
            for (int s = 0; s < 128; s++)
            {
                double ang = Math.Tau * s / 128, cs = Math.Cos(ang), sn = Math.Sin(ang);
                if (shape == "round")
                {
                    yield return ((a - inset) * cs, (a - inset) * sn);
                }
                else
                {
                    // A rounded outline shrinks its corner radius by the inset, so while inset is
                    // below rc each inset ring keeps the outer ring's corner centres; a rectangle
                    // uses no radius.
                    double cr = shape == "rectangle" ? 0 : Math.Max(0, rc - inset);
                    yield return (Math.Sign(cs) * (a - inset - cr) + cr * cs, Math.Sign(sn) * (b - inset - cr) + cr * sn);
                }
            }
        }
    }

    /// Closed plaque outline, so hole positions can be tested against it with
    /// point-in-polygon and edge distance.
    private static List<(double X, double Y)> PlaqueOutline(GenValues v)
    {
        // hw and hl are the half extents; rc, the smaller one, bounds the corner sizes below.
        double hw = v.N("width") / 2, hl = v.N("length") / 2, rc = Math.Min(hw, hl);
        double corner = v.N("corner");
        var outline = new List<(double X, double Y)>();
        string shape = v.S("shape");
        switch (shape)
        {
            case "rectangle":
                outline.AddRange(new[] { (-hw, -hl), (hw, -hl), (hw, hl), (-hw, hl) });
                break;
            case "rounded":
                {
                    // Arcs are capped at 98% of rc. Quadrant q centres its arc at the inset corner
                    // (right for q 0 and 3, top for q 0 and 1) and sweeps 90° from q·90°, so the
                    // nine points per corner follow counter-clockwise.
                    double r = Math.Min(corner, 0.98 * rc);
                    for (int q = 0; q < 4; q++)
                    {
                        bool right = q == 0 || q == 3;
                        double cx = right ? hw - r : -hw + r, cy = q < 2 ? hl - r : -hl + r;
                        for (int s = 0; s <= 8; s++)
                        {
                            double ang = (q * 90 + s * 90.0 / 8) * Math.PI / 180;
                            outline.Add((cx + r * Math.Cos(ang), cy + r * Math.Sin(ang)));
                        }
                    }

                    break;
                }
            case "clipped":
                {
                    // Eight points cut a 45° chamfer of length c off each corner, with c capped at
                    // 95% of rc.
                    double c = Math.Min(corner, 0.95 * rc);
                    outline.AddRange(new[] { (-hw + c, -hl), (hw - c, -hl), (hw, -hl + c), (hw, hl - c), (hw - c, hl), (-hw + c, hl), (-hw, hl - c), (-hw, -hl + c) });
                    break;
                }
            case "notched":
                {
                    // Each corner becomes a concave quarter circle of radius n centred on the
                    // corner itself; for q = 0, the bottom-right corner, the angle falls from 180°
                    // to 90°, running from (hw - n, -hl) to (hw, -hl + n).
                    double n = Math.Min(corner, 0.95 * rc);
                    var corners = new[] { (hw, -hl), (hw, hl), (-hw, hl), (-hw, -hl) };
                    for (int q = 0; q < 4; q++)
                    {
                        var (x, y) = corners[q];
                        double center = (q * 90 + 180) * Math.PI / 180;
                        for (int s = 0; s <= 8; s++)
                        {
                            double ang = center - s * (Math.PI / 2) / 8;
                            outline.Add((x + n * Math.Cos(ang), y + n * Math.Sin(ang)));
                        }
                    }

                    break;
                }
            case "oval":
                for (int s = 0; s < 96; s++)
                {
                    double ang = Math.Tau * s / 96;
                    outline.Add((hw * Math.Cos(ang), hl * Math.Sin(ang)));
                }

                break;
            // Five points, with the point at the bottom centre and the side corners at 0.35·hl
            // below the middle.
            case "shield":
                outline.AddRange(new[] { (0.0, -hl), (hw, -0.35 * hl), (hw, hl), (-hw, hl), (-hw, -0.35 * hl) });
                break;
            case "hexagon":
                outline.AddRange(new[] { (-hw, 0.0), (-hw / 2, -hl), (hw / 2, -hl), (hw, 0.0), (hw / 2, hl), (-hw / 2, hl) });
                break;
            case "arch":
                {
                    // The arc's vertical radius is at most hw and 1.8·hl, and its centre sits at
                    // fl = hl - aw, so the top reaches exactly hl; after the bottom corners it
                    // runs from (hw, fl) over to (-hw, fl).
                    double aw = System.Math.Min(hw, 1.8 * hl), fl = hl - aw;
                    outline.Add((-hw, -hl));
                    outline.Add((hw, -hl));
                    for (int s = 0; s <= 32; s++)
                    {
                        double ang = System.Math.PI * s / 32;
                        outline.Add((hw * System.Math.Cos(ang), fl + aw * System.Math.Sin(ang)));
                    }
                    break;
                }
            case "scalloped":
                // The lobe count is a multiple of four and at least four; Math.Round sends halves
                // to even, so scallops 12 gives 12 lobes and 10 gives 8. Each lobe gets twelve
                // samples, and the radius varies between 94% and 100% of the ellipse.
                int lobes = System.Math.Max(4, (int)System.Math.Round(v.N("scallops") / 4) * 4);
                int samples = lobes * 12;
                for (int s = 0; s < samples; s++)
                {
                    double ang = System.Math.Tau * s / samples;
                    double r = 0.94 + 0.06 * System.Math.Abs(System.Math.Cos(lobes * ang / 2));
                    outline.Add((hw * r * System.Math.Cos(ang), hl * r * System.Math.Sin(ang)));
                }
                break;
            case "shieldFlat":
            case "shieldPeak":
            case "shieldCrown":
                // Shield points come in unit coordinates, with the bottom tip at (0, -1) and the
                // top centre at (0, 1), and are scaled to the half extents.
                foreach (var (x, y) in ShieldOutline(v.S("shape")))
                {
                    outline.Add((x * hw, y * hl));
                }
                break;
            default: throw new InvalidOperationException($"Unknown plaque outline: {v.S("shape")}");
        }

        return outline;
    }
    private static IEnumerable<(double X, double Y)> BowedCurve((double X, double Y) p, (double X, double Y) q, double sag, int steps)
    {
        // mx and my give the chord midpoint, and nx and ny its unit normal; a zero-length chord
        // leaves the normal at zero, so the control point stays at the midpoint.
        double dx = q.X - p.X, dy = q.Y - p.Y, chord = Math.Sqrt(dx * dx + dy * dy);
        double mx = (p.X + q.X) / 2, my = (p.Y + q.Y) / 2;
        double nx = chord == 0 ? 0 : -dy / chord, ny = chord == 0 ? 0 : dx / chord;
        // The normal is flipped to point from the midpoint toward the origin, so positive sag bows
        // the curve inward.
        if (nx * -mx + ny * -my < 0)
        {
            nx = -nx;
            ny = -ny;
        }

        // Quadratic Bézier control point, pushed sag chord-lengths off the midpoint; the loop
        // yields steps points, leaving out p and ending exactly at q.
        double cx = mx + nx * sag * chord, cy = my + ny * sag * chord;
        for (int s = 1; s <= steps; s++)
        {
            double t = (double)s / steps, m = 1 - t;
            yield return (m * m * p.X + 2 * m * t * cx + t * t * q.X, m * m * p.Y + 2 * m * t * cy + t * t * q.Y);
        }
    }
    private static List<(double X, double Y)> ShieldOutline(string kind)
    {
        // depth and cut shape the crest run from the top centre, band and dip the bowed drop to
        // the side tip, and wing and across the lower curve to the bottom.
        var (depth, cut, band, dip, wing, across) = kind switch
        {
            "shieldFlat" => (0.30, 0.00, 0.30, 0.20, -0.05, 0.35),
            "shieldCrown" => (0.30, 0.10, 0.35, 0.22, 0.00, 0.30),
            "shieldPeak" => (0.00, 0.00, 0.18, 0.15, 0.10, 0.50),
            _ => throw new InvalidOperationException($"Unknown shield: {kind}"),
        };
        var crest = new List<(double X, double Y)> { (0, 1) };
        // With depth 0 the crest is only (0, 1), and the bowed curve starts from the top centre.
        if (depth > 0)
        {
            for (int k = 1; k <= 6; k++)
            {
                double tt = k / 6.0;
                crest.Add((depth * tt, 1 - cut * tt * tt));
            }
        }

        var tip = (1.0, 1 - band);
        crest.AddRange(BowedCurve(crest[^1], tip, dip, 12));
        var beak = (X: 1.0, Y: wing);
        crest.Add(beak);
        // u is the beak's height above the bottom tip; both cubic control points scale with it.
        double u = wing + 1;
        var h = (X: 1.0, Y: wing - across * u);
        var e = (X: 0.35, Y: -1 + 0.22 * u);
        // Cubic Bézier from the beak through controls h and e to the bottom tip (0, -1); the t³
        // term carries that end point, whose x is 0.
        for (int k = 1; k <= 16; k++)
        {
            double t = k / 16.0, m = 1 - t;
            crest.Add((3 * m * m * t * h.X + 3 * m * t * t * e.X + m * m * m * beak.X, m * m * m * beak.Y + 3 * m * m * t * h.Y + 3 * m * t * t * e.Y - t * t * t));
        }

        // The right half is listed bottom to top, then mirrored to the left without its two points
        // on the axis, so the outline runs counter-clockwise with no repeated point.
        var right = new List<(double, double)>();
        for (int k = crest.Count - 1; k >= 0; k--)
        {
            right.Add(crest[k]);
        }

        for (int k = 1; k < crest.Count - 1; k++)
        {
            right.Add((-crest[k].X, crest[k].Y));
        }

        return right;
    }
    private static List<(double X, double Y)> PlaqueHoles(GenValues v)
    {
        // Centres are inset from the bounding half extents, not from the outline; any holes value
        // other than the three listed gives no holes.
        double hw = v.N("width") / 2, hl = v.N("length") / 2, inset = v.N("holeInset");
        return v.S("holes") switch
        {
            "two" => new List<(double, double)> { (-(hw - inset), 0), (hw - inset, 0) },
            "four" => new List<(double, double)> { (-(hw - inset), -(hl - inset)), (hw - inset, -(hl - inset)), (hw - inset, hl - inset), (-(hw - inset), hl - inset) },
            "top" => new List<(double, double)> { (0, hl - inset) },
            _ => new List<(double, double)>(),
        };
    }
    private static bool PointInPolygon(List<(double X, double Y)> poly, double x, double y)
    {
        bool inside = false;
        // j trails i, so each pass tests the edge from vertex j to vertex i, the first being the
        // closing edge from the last vertex; an empty polygon gives false.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            // Even-odd rule with a ray toward +x: an edge counts when exactly one end lies
            // strictly above y, so a vertex on the ray is not counted twice, and when the crossing
            // lies right of x. Straddling also excludes horizontal edges, so the division never
            // divides by zero.
            if ((poly[i].Y > y) != (poly[j].Y > y) && x < (poly[j].X - poly[i].X) * (y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
            {
                inside = !inside;
            }
        }

        return inside;
    }
    private static double DistanceToPolygon(List<(double X, double Y)> poly, double x, double y)
    {
        double best = double.MaxValue;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            double dx = poly[i].X - poly[j].X, dy = poly[i].Y - poly[j].Y, len2 = dx * dx + dy * dy;
            // t projects the point onto the edge, clamped to the segment; a zero-length edge
            // measures to its vertex.
            double t = len2 == 0 ? 0 : Math.Clamp(((x - poly[j].X) * dx + (y - poly[j].Y) * dy) / len2, 0, 1);
            best = Math.Min(best, Math.Sqrt(Math.Pow(x - (poly[j].X + t * dx), 2) + Math.Pow(y - (poly[j].Y + t * dy), 2)));
        }

        // Unsigned distance to the nearest edge, inside or out; an empty polygon gives
        // double.MaxValue.
        return best;
    }
}
