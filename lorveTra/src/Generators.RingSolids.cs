/*
 * Generates closed triangle meshes for pedestals, plaques, log walls and rock-like blobs from
 * named measurement values. Every solid is built the same way: rings of points are stacked,
 * neighbouring rings are joined by quads split into two triangles, and a centre vertex fans each
 * open end shut. Plaque outlines are closed 2D point lists that are scaled per ring by a style
 * profile of (scale, z) pairs. Mounting holes are cut afterwards with a Manifold boolean
 * difference, and the result is read back into a fresh mesh. Every generator ends in Finish.
 */
using System;
using System.Collections.Generic;
using ManifoldSharp;

namespace lorveTra;

public static partial class Generators
{
    /// <summary>
    /// Sweeps a profile into a solid: each profile entry (inset, z) becomes one ring from Ellipse,
    /// inset by the entry's first item and placed at its z.
    /// </summary>
    static EditMesh Pedestal(GenValues v)
    {
        var shape = v.S("shape");
        var wx = v.N("width"); var wy = v.N("length"); var h = v.N("height");
        // For "round" both semi-axes are half the smaller side, so width 40 and length 60 give rA
        // = rB = 20; any other shape gives rA = 20, rB = 30.
        var round = shape == "round";
        System.ValueTuple<double, double>[] profile;
        var rA = round ? Math.Min(wx, wy) / 2 : wx / 2;
        var rB = round ? rA : wy / 2;
        var rR = 0.25 * Math.Min(rA, rB);
        // Trim is capped at 45% of the smallest of rA, rB and height: rA = 20, rB = 30, h = 10
        // caps it at 4.5.
        var trim = Math.Min(v.N("trim"), 0.45 * Math.Min(Math.Min(rA, rB), h));
        profile = PedestalProfile(v.S("style"), h, trim);
        // Index layout: ring k holds k*MR to k*MR+MR-1, n is the bottom centre, T = n+1 the top
        // centre, and B is the first index of the last ring; the arithmetic assumes every ring has
        // exactly MR points.
        const int MR = 128; int n = profile.Length * MR; int T = n + 1; int B = (profile.Length - 1) * MR;
        var P = new List<System.Numerics.Vector3>(); var I = new List<int>();
        foreach (var ring in profile)
        {
            double sx = ring.Item1, z = ring.Item2;
            foreach (var xy in Ellipse(rA - sx, rB - sx, rR - sx, 1e-6)) { double x = xy.Item1, y = xy.Item2; P.Add(new((float)x, (float)y, (float)z)); }
        }
        P.Add(new(0, 0, (float)profile[0].Item2));
        P.Add(new(0, 0, (float)profile[profile.Length - 1].Item2));
        for (var i = 0; i < MR; i++)
        {
            var i1 = (i + 1) % MR;
            // The two cap fans are wound in opposite directions because one is seen from below and
            // the other from above.
            I.AddRange(new[] { n, i1, i }); I.AddRange(new[] { T, B + i, B + i1 });
        }
        for (var k = 0; k < profile.Length - 1; k++)
        {
            for (var i = 0; i < MR; i++)
            {
                var i1 = (i + 1) % MR;
                // Each quad between ring k and k+1 becomes triangles p-p1-q1 and p-q1-q; i1 wraps
                // the last column back to 0 so the seam closes.
                var p = k * MR + i; var p1 = k * MR + i1; var q = (k + 1) * MR + i; var q1 = (k + 1) * MR + i1;
                I.AddRange(new[] { p, p1, q1, p, q1, q });
            }
        }
        return Finish(P, I, 30);

        // One ring of MR points around the footprint; the sizes are kept above eps so the
        // bisection in Outline always has a shape to find.
        (double X, double Y)[] Ellipse(double a, double b, double r, double eps) =>
            Outline((x, y) => InFootprint(shape, x, y, Math.Max(a, eps), Math.Max(b, eps), Math.Max(r, eps)), MR, 2 * Math.Max(Math.Max(a, b), eps));
    }

    /// <summary>
    /// Returns a closed outline centred on the origin, with a and b as half extents and the first
    /// point not repeated at the end; an unknown shape name throws.
    /// </summary>
    static List<System.ValueTuple<double, double>> PlaqueOutline(GenValues v)
    {
        var a = v.N("width") / 2; var b = v.N("length") / 2; var rx = Math.Min(a, b); var cr = v.N("corner");
        var P = new List<System.ValueTuple<double, double>>();
        switch (v.S("shape"))
        {
            case "rectangle":
                P.AddRange(new[] { (-a, -b), (a, -b), (a, b), (-a, b) }); break;
            case "rounded":
                var c = Math.Min(cr, 0.98 * rx);
                for (var j = 0; j < 4; j++)
                {
                    // Corner centres go top-right, top-left, bottom-left, bottom-right, and arc j
                    // sweeps j*90 to j*90+90 degrees, so the 36 points run counter-clockwise.
                    var ox = j == 0 || j == 3 ? a - c : -a + c; var oy = j < 2 ? b - c : -b + c;
                    for (var k = 0; k <= 8; k++)
                    {
                        var aang = (j * 90 + k * 90.0 / 8) * Math.PI / 180;
                        P.Add((ox + c * Math.Cos(aang), oy + c * Math.Sin(aang)));
                    }
                }
                break;
            case "clipped":
                var ci = Math.Min(cr, 0.95 * rx);
                // Each corner is chamfered by ci along both of its edges, listed counter-clockwise
                // from the bottom edge.
                P.AddRange(new[] { (-a + ci, -b), (a - ci, -b), (a, -b + ci), (a, b - ci), (a - ci, b), (-a + ci, b), (-a, b - ci), (-a, -b + ci) });
                break;
            case "notched":
                var n = Math.Min(cr, 0.95 * rx);
                var corners = new[] { (a, -b), (a, b), (-a, b), (-a, -b) };
                for (var j = 0; j < 4; j++)
                {
                    // The quarter circle is centred on the corner itself and swept clockwise
                    // (corner 0 goes from 180 to 90 degrees), so it bites an inward notch.
                    var start = (j * 90 + 180) * Math.PI / 180;
                    for (var k = 0; k <= 8; k++)
                    {
                        var aang = start - k * (Math.PI / 2) / 8;
                        P.Add((corners[j].Item1 + n * Math.Cos(aang), corners[j].Item2 + n * Math.Sin(aang)));
                    }
                }
                break;
            case "oval":
                for (var k = 0; k < 96; k++) { var t = 2 * Math.PI * k / 96; P.Add((a * Math.Cos(t), b * Math.Sin(t))); }
                break;
            case "shield":
                P.AddRange(new[] { (0.0, -b), (a, -0.35 * b), (a, b), (-a, b), (-a, -0.35 * b) });
                break;
            case "hexagon":
                P.AddRange(new[] { (-a, 0.0), (-a / 2, -b), (a / 2, -b), (a, 0.0), (a / 2, b), (-a / 2, b) });
                break;
            case "arch":
                // The arch's vertical radius is capped at 1.8b, and cy = b - aa puts its crown at
                // y = b: a = 30, b = 10 gives aa = 18 and cy = -8.
                var aa = Math.Min(a, 1.8 * b); var cy = b - aa;
                P.Add((-a, -b)); P.Add((a, -b));
                for (var k = 0; k <= 32; k++) { var t = Math.PI * k / 32; P.Add((a * Math.Cos(t), cy + aa * Math.Sin(t))); }
                break;
            case "scalloped":
                // Scallop count is rounded to a multiple of 4, at least 4; 10 gives
                // Math.Round(2.5) = 2 under .NET's default round-half-to-even, so nb = 8.
                var nb = Math.Max(4, (int)Math.Round(v.N("scallops") / 4) * 4);
                var sp = nb * 12;
                for (var k = 0; k < sp; k++)
                {
                    var ang = 2 * Math.PI * k / sp;
                    // |cos(nb*ang/2)| has nb bumps per turn, so the radius factor swings between
                    // 0.94 and 1.0, sampled 12 times per scallop.
                    var rs = 0.94 + 0.06 * Math.Abs(Math.Cos(nb * ang / 2));
                    P.Add((a * rs * Math.Cos(ang), b * rs * Math.Sin(ang)));
                }
                break;
            case "shieldFlat": case "shieldPeak": case "shieldCrown":
                foreach (var pt in ShieldOutline(v.S("shape"))) P.Add((pt.Item1 * a, pt.Item2 * b));
                break;
            default: throw new InvalidOperationException("Unknown plaque outline: " + v.S("shape"));
        }
        return P;
    }

    // Points along a quadratic bezier from p to q, bowed toward the origin; `sag` is relative to the chord length
    static IEnumerable<System.ValueTuple<double, double>> BowedCurve((double, double) p, (double, double) q, double sag, int steps)
    {
        var tx = q.Item1 - p.Item1; var ty = q.Item2 - p.Item2;
        var len = Math.Sqrt(tx * tx + ty * ty);
        var mx = (p.Item1 + q.Item1) / 2; var my = (p.Item2 + q.Item2) / 2;
        // A zero-length chord gets a zero normal, which puts the control point on the midpoint.
        var nx = len == 0 ? 0 : -ty / len; var ny = len == 0 ? 0 : tx / len;
        if (nx * (-mx) + ny * (-my) < 0) { nx = -nx; ny = -ny; }   // normal points at the origin
        var ccx = mx + nx * sag * len; var ccy = my + ny * sag * len;
        // Starting at i = 1 leaves out p, so appending to a list that already ends at p doesn't
        // duplicate it; the last point is exactly q.
        for (var i = 1; i <= steps; i++)
        {
            var t = (double)i / steps; var o = 1 - t;
            yield return (o * o * p.Item1 + 2 * o * t * ccx + t * t * q.Item1, o * o * p.Item2 + 2 * o * t * ccy + t * t * q.Item2);
        }
    }

    // Unit shield outlines: top at y = 1, tip at y = -1
    static List<System.ValueTuple<double, double>> ShieldOutline(string kind)
    {
        var (lip, lipInset, shoulder, sideBow, waist, tipBow) = kind switch
        {
            "shieldFlat" => (0.30, 0.00, 0.30, 0.20, -0.05, 0.35),
            "shieldCrown" => (0.30, 0.10, 0.35, 0.22, 0.00, 0.30),
            "shieldPeak" => (0.00, 0.00, 0.18, 0.15, 0.10, 0.50),
            _ => throw new InvalidOperationException("Unknown shield: " + kind),
        };
        // The right half is built from the top centre (0, 1); when lip > 0, six points run out to
        // x = lip and drop by lipInset*t², so "shieldCrown" ends 0.1 lower at x = 0.3.
        var pts = new List<System.ValueTuple<double, double>> { (0.0, 1.0) };
        if (lip > 0) for (var k = 1; k <= 6; k++) { var t = k / 6.0; pts.Add((lip * t, 1.0 - lipInset * t * t)); }
        var s1 = (1.0, 1.0 - shoulder);
        pts.AddRange(BowedCurve(pts[pts.Count - 1], s1, sideBow, 12));
        var p4 = (1.0, waist);
        pts.Add(p4);
        // cL is the height from the waist down to the tip, and both inner control points scale
        // with it; for "shieldFlat" the waist is -0.05, so cL = 0.95 and h1c = (1, -0.3825).
        var cL = p4.Item2 + 1;
        var h1c = (1.0, p4.Item2 - tipBow * cL);
        var dip = (0.35, -1.0 + 0.22 * cL);
        for (var k = 1; k <= 16; k++)
        {
            var t = k / 16.0; var o = 1 - t;
            // This is a cubic bezier from p4 to the tip (0, -1); the tip contributes no x term and
            // the -t³ term in y.
            pts.Add((3 * o * o * t * h1c.Item1 + 3 * o * t * t * dip.Item1 + o * o * o * p4.Item1,
                     3 * o * o * t * h1c.Item2 + 3 * o * t * t * dip.Item2 + o * o * o * p4.Item2 - t * t * t));
        }
        var outline = new List<System.ValueTuple<double, double>>();
        // The right half is reversed to run from the tip up to the top, then mirrored to x < 0
        // without its first and last points, so neither the top nor the tip appears twice.
        for (var i = pts.Count - 1; i >= 0; i--) outline.Add(pts[i]);
        for (var i = 1; i < pts.Count - 1; i++) outline.Add((-pts[i].Item1, pts[i].Item2));
        return outline;
    }

    /// <summary>
    /// Hole centres sit inset from the edges: "two" on the horizontal centre line, "four" near the
    /// corners, "top" centred below the top edge; any other value gives an empty list.
    /// </summary>
    static List<System.ValueTuple<double, double>> PlaqueHoles(GenValues v)
    {
        var a = v.N("width") / 2; var b = v.N("length") / 2; var inset = v.N("holeInset");
        return v.S("holes") switch
        {
            "two" => new() { (-a + inset, 0.0), (a - inset, 0.0) },
            "four" => new() { (-a + inset, -b + inset), (a - inset, -b + inset), (a - inset, b - inset), (-a + inset, b - inset) },
            "top" => new() { (0.0, b - inset) },
            _ => new(),
        };
    }

    // Crossing-number test and distance to the outline
    static bool PointInPolygon(List<System.ValueTuple<double, double>> poly, double x, double y)
    {
        var inside = false;
        // Only edges that straddle y are tested, so a horizontal edge never reaches the division.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if ((poly[i].Item2 > y) != (poly[j].Item2 > y) && x < (poly[j].Item1 - poly[i].Item1) * (y - poly[i].Item2) / (poly[j].Item2 - poly[i].Item2) + poly[i].Item1)
                inside = !inside;
        return inside;
    }

    static double DistanceToPolygon(List<System.ValueTuple<double, double>> poly, double x, double y)
    {
        var dist = double.MaxValue;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var dx = poly[i].Item1 - poly[j].Item1; var dy = poly[i].Item2 - poly[j].Item2;
            var len2 = dx * dx + dy * dy;
            // t projects the point onto the segment and is clamped to its ends; a zero-length edge
            // measures to its start point.
            var t = len2 == 0 ? 0 : Math.Clamp(((x - poly[j].Item1) * dx + (y - poly[j].Item2) * dy) / len2, 0, 1);
            dist = Math.Min(dist, Math.Sqrt(Math.Pow(x - (poly[j].Item1 + t * dx), 2) + Math.Pow(y - (poly[j].Item2 + t * dy), 2)));
        }
        return dist;
    }

    static EditMesh Plaque(GenValues v)
    {
        var a = v.N("width") / 2; var b = v.N("length") / 2; var t = v.N("thickness");
        // re is the inner scale: a border of 3 on a smallest half extent of 30 gives re = 0.9, and
        // F = 0.95 is halfway to the outer edge.
        var e = v.N("relief"); var re = 1 - v.N("border") / Math.Min(a, b);
        var F = (1 + re) / 2;
        var O = PlaqueOutline(v);
        System.ValueTuple<double, double>[] S;
        switch (v.S("style"))
        {
            // Every style starts at full size at z = 0, and e is the relief depth measured down
            // from the top at t.
            case "plain": S = new[] { (1.0, 0.0), (1.0, t) }; break;
            case "bevel": S = new[] { (1.0, 0.0), (1.0, t - e), (re, t) }; break;
            case "rim": S = new[] { (1.0, 0.0), (1.0, t), (re, t), (re, t - e) }; break;
            case "panel": S = new[] { (1.0, 0.0), (1.0, t - e), (re, t - e), (re, t) }; break;
            case "frame": S = new[] { (1.0, 0.0), (1.0, t), (re, t - e) }; break;
            // ls = re + SlideOverlap*(1 - re) falls between re and 1 only while SlideOverlap is in
            // [0, 1].
            case "line": var ls = re + SlideOverlap * (1.0 - re); S = new[] { (1.0, 0.0), (1.0, t - e), (ls, t - e), (ls, t), (re, t), (re, t - e) }; break;
            case "stepped": S = new[] { (1.0, 0.0), (1.0, t - e), (F, t - e), (F, t - e / 2), (re, t - e / 2), (re, t) }; break;
            case "groove": S = new[] { (1.0, 0.0), (1.0, t), (F, t), (F, t - e), (re, t - e), (re, t) }; break;
            case "cove": case "rounded":
                var prof = new List<System.ValueTuple<double, double>> { (1.0, 0.0), (1.0, t - e) };
                // quarter-round edge: convex for "rounded", concave for "cove"
                for (var k = 1; k <= 10; k++) { var ang = Math.PI / 2 * k / 10; prof.Add(v.S("style") == "rounded" ? (re + (1 - re) * Math.Cos(ang), t - e + e * Math.Sin(ang)) : (re + (1 - re) * (1 - Math.Sin(ang)), t - e + e * (1 - Math.Cos(ang)))); }
                S = prof.ToArray(); break;
            default: throw new InvalidOperationException("Unknown plaque design: " + v.S("style"));
        }
        var n = O.Count;
        var P = new List<System.Numerics.Vector3>(); var I = new List<int>();
        foreach (var pt in S)
        {
            var s = pt.Item1;
            foreach (var o in O) { var x = o.Item1; var y = o.Item2; P.Add(new((float)(x * s), (float)(y * s), (float)pt.Item2)); }
        }
        // Same layout as the pedestal, with ct and cb as centre vertices; the top centre takes the
        // last entry's z, which for "rim" is t - e, not t.
        var ct = P.Count; var cb = ct + 1; var wv = (S.Length - 1) * n;
        P.Add(System.Numerics.Vector3.Zero); P.Add(new(0, 0, (float)S[S.Length - 1].Item2));
        for (var i = 0; i < n; i++)
        {
            var i1 = (i + 1) % n;
            I.AddRange(new[] { ct, i1, i, cb, wv + i, wv + i1 });
            for (var k = 0; k < S.Length - 1; k++)
            {
                var p = k * n + i; var p1 = k * n + i1; var q = p + n; var q1 = p1 + n;
                I.AddRange(new[] { p, p1, q1, p, q1, q });
            }
        }
        var m = Finish(P, I, 30);

        var H = PlaqueHoles(v);
        if (H.Count == 0) return m;
        // Countersink depth is capped by the radius and by 80% of the thickness: r = 2, t = 3
        // gives cs = min(2, 2.4) = 2.
        var r = v.N("holeDia") / 2; var cs = Math.Min(r, 0.8 * t);
        var leftovers = new List<Manifold>();
        foreach (var hole in H)
        {
            // The through cylinder is lowered by 1 with height t + 2; the cone's height and wide
            // radius both exceed cs by 0.5.
            var bt = new List<Tm> { Cylinder((float)(t + 2), (float)r, (float)r, 48).Xf(System.Numerics.Matrix4x4.CreateTranslation((float)hole.Item1, (float)hole.Item2, -1)) };
            if (v.B("countersink")) bt.Add(Cylinder((float)(cs + 0.5), (float)r, (float)(r + cs + 0.5), 48).Xf(System.Numerics.Matrix4x4.CreateTranslation((float)hole.Item1, (float)hole.Item2, (float)(t - cs))));
            foreach (var bm in bt) leftovers.Add(ToManifold(bm) ?? throw new InvalidOperationException("Could not build a mounting hole."));
        }
        var plate = ToManifold(Tm.FromEdit(m)) ?? throw new InvalidOperationException("Could not prepare the plaque for hole cutting.");
        // All hole solids are merged in one batch and subtracted once, and an error status or an
        // empty result throws.
        var cut = plate.Difference(Manifold.BatchBoolean(leftovers, OpType.Add));
        if (cut.Status() != Error.NoError || cut.NumTri() == 0) throw new InvalidOperationException("Could not cut the mounting holes.");
        var cutMesh = cut.GetMeshGL();
        var cutStride = (int)cutMesh.NumProp; var G = new Tm();
        // Positions are the first three properties of each vertex record; stepping by NumProp
        // skips any extra properties, and the bound drops a trailing partial record.
        for (var k = 0; k + cutStride <= cutMesh.VertProperties.Count; k += cutStride)
            G.Add(new(cutMesh.VertProperties[k], cutMesh.VertProperties[k + 1], cutMesh.VertProperties[k + 2]));
        foreach (var tri in cutMesh.TriVerts) G.I.Add((int)tri);
        return Finish(G.P, G.I, 30);
    }

    static EditMesh LogWall(GenValues v)
    {
        var L = v.N("width"); var h = v.N("height"); var dia = v.N("diameter"); var gap = v.N("gap");
        var tex = v.N("texture"); var flatten = v.S("flatten"); var flatDepth = v.N("flatDepth");
        var plain = v.N("plain"); var taper = v.B("taper");

        var R = dia / 2; var pitch = dia + gap;
        var n = Math.Max(1, (int)Math.Floor((h + gap) / pitch));   // the courses that fit the height
        // h = 100, dia = 20, gap = 2 gives floor(102/22) = 4 courses and W = 4*20 + 3*2 = 86; at
        // least one course is made even when the height is less than one log.
        var W = n * dia + (n - 1) * gap;

        // distance from the log's axis to its flats
        var h1 = R - flatDepth;

        // Builds one log along x with its axis at height zc; each end is pushed outward by L*0.02
        // times a Hash value keyed by the seed.
        Tm Log(double zc, int seed)
        {
            var x0 = -L / 2 - L * 0.02 * Hash(seed, 11, 5);
            var x1 = L / 2 + L * 0.02 * Hash(seed, 7, 3);
            var bx = x1 - x0;
            var tt = Math.Min(1.5 * dia, bx / 2);       // the taper zone at each end
            var X = new List<double>();
            for (var j = 0; j <= 12; j++) X.Add(x0 + bx * j / 12);
            if (taper) for (var a = 1; a <= 4; a++) { X.Add(x0 + tt * a / 4); X.Add(x1 - tt * a / 4); }  // extra rings through the taper zones
            X.Sort();
            var xc = new List<double>();
            // After sorting, points within 1e-6 of the previous kept point are dropped, so
            // coinciding rings don't make zero-width bands.
            foreach (var x in X) if (xc.Count == 0 || x - xc[xc.Count - 1] > 1e-6) xc.Add(x);
            var cc = xc.Count;

            var ang = new List<double>();
            for (var j = 0; j < 36; j++) ang.Add(2 * Math.PI * j / 36);
            // Flats apply only when h1 is strictly between 0 and R, which needs a flatDepth
            // between 0 and R.
            bool clamp = flatten != "none" && h1 > 0 && h1 < R;
            if (clamp)
            {
                // Extra angles go where the circle meets the flat lines (cos θ = h1/R for "sides",
                // sin θ = h1/R otherwise), so the flat's edges land on vertices; R = 10 and
                // flatDepth = 3 give h1 = 7.
                var ang0 = flatten == "sides" ? Math.Acos(h1 / R) : Math.Asin(h1 / R);
                foreach (var th in new[] { ang0, -ang0, Math.PI - ang0, Math.PI + ang0 }) ang.Add(((th % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI));
                ang.Sort();
                for (var j = ang.Count - 1; j > 0; j--) if (ang[j] - ang[j - 1] < 1e-6) ang.RemoveAt(j);
            }
            var A = ang.Count;

            double RAt(double x)
            {
                var d = Math.Min(x - x0, x1 - x);
                // In the taper zone the radius grows from R/2 at the very end to R at tt inward.
                return taper && d < tt ? R * (0.5 + 0.5 * d / tt) : R;
            }
            // a % A wraps a = A back to column 0 so the ring closes.
            int At(int a, int r) { return r * A + a % A; }
            var domed = new Tm();
            for (var r = 0; r < cc; r++)
            {
                for (var a = 0; a < A; a++)
                {
                    var th = ang[a];
                    // Subtracting 0.5 centres the texture offset on the plain radius.
                    var rho = RAt(xc[r]) + tex * (Hash(a, r, seed) - 0.5);
                    double y = rho * Math.Cos(th), z = rho * Math.Sin(th);
                    if (clamp)
                    {
                        if (flatten == "sides") y = Math.Clamp(y, -h1, h1);
                        else z = Math.Clamp(z, -h1, h1);
                    }
                    domed.Add(new((float)xc[r], (float)y, (float)(zc + z)));
                }
            }
            int i0 = domed.Add(new((float)x0, 0, (float)zc)), i1 = domed.Add(new((float)x1, 0, (float)zc));
            for (var r = 0; r < cc - 1; r++)
                for (var a = 0; a < A; a++)
                {
                    var p = At(a, r); var p1 = At(a + 1, r); var q = At(a, r + 1); var q1 = At(a + 1, r + 1);
                    domed.Tri(p, p1, q1); domed.Tri(p, q1, q);
                }
            for (var a = 0; a < A; a++)
            {
                domed.Tri(i0, At(a + 1, 0), At(a, 0));
                domed.Tri(i1, At(a, cc - 1), At(a + 1, cc - 1));
            }                                           // the ends
            return domed.Fix();
        }

        var parts = new List<Tm>();
        var pad = Math.Min(plain, L);
        // The pad box is at most L wide, spans y from -1 to 1 and runs from z = 0 to the wall
        // height W.
        if (pad > 0) parts.Add(BoxMesh(new((float)(-pad / 2), -1, 0), new((float)(pad / 2), 1, (float)W)));

        // Course i sits at R + i*pitch, so the bottom log's axis is R above z = 0; seeds start at
        // 1.
        for (var i = 0; i < n; i++) parts.Add(Log(R + i * pitch, i + 1));
        var M = v.B("union") ? UnionParts(parts, false, 0.02) : null;
        // Plain appending is used when union is off or UnionParts returns null.
        if (M == null) { M = new Tm(); foreach (var k in parts) M.Append(k); }
        return Finish(M.P, M.I, 70);
    }

    // Seeded hash noise, stable across regenerations
    static Func<double> SeededRandom(uint seed)
    {
        // s lives in the closure and advances on every call, so each returned function has its own
        // sequence; dividing by 2^32 keeps results in [0, 1).
        var s = seed;
        return () => 
        {
            s += 0x6D2B79F5U;
            uint z = s;
            z = (z ^ (z >> 15)) * (1 | z);
            z ^= z + (z ^ (z >> 7)) * (61 | z);
            return (z ^ (z >> 14)) / 4294967296.0;
        };
    }

    /// <summary>
    /// Makes L - 1 latitude rings of S points plus two poles; L = 4 and S = 8 give 24 ring
    /// vertices, with B = 24 and Tp = 25.
    /// </summary>
    static Tm Blob(double R, int L, int S, double amp, double rough, double ph)
    {
        // Lobed bulge plus seeded noise
        double Disp(int u, int v, double th, double phi) =>
            1 + amp * (0.6 * (Math.Abs(Math.Sin(th * 3 + ph + 2 * Math.Sin(phi * 2 + th))) - 0.5) + rough * 0.5 * (Hash(u, v, ph) - 0.5));
        int rowAt(int u, int v)
        {
            return (v - 1) * S + (((u % S) + S) % S);  // wraparound
        }
        var T = new Tm();
        for (var L1 = 1; L1 < L; L1++)
        {
            var phi = Math.PI * L1 / L;
            // cp = -cos(phi) puts ring 1 near the bottom, and z rises as L1 grows.
            var sp = Math.Sin(phi); var cp = -Math.Cos(phi);
            for (var u = 0; u < S; u++)
            {
                var th = 2 * Math.PI * u / S;
                var rho = R * Disp(u, L1, th, phi);
                T.Add(new((float)(rho * sp * Math.Cos(th)), (float)(rho * sp * Math.Sin(th)), (float)(rho * cp)));
            }
        }
        var B = T.Add(new System.Numerics.Vector3(0, 0, (float)(-R * Disp(0, 0, 0, 0))));
        var Tp = T.Add(new System.Numerics.Vector3(0, 0, (float)(R * Disp(0, 1, 0, Math.PI))));
        // Neighbouring latitude rings are joined by quads, and the loop stops one short because
        // ring L - 1 has no ring above it.
        for (var L1 = 1; L1 < L - 1; L1++)
        {
            for (var u = 0; u < S; u++)   // seam meets itself
            {
                var a = rowAt(u, L1); var b = rowAt(u + 1, L1);
                var cIdx = rowAt(u, L1 + 1); var d = rowAt(u + 1, L1 + 1);
                T.Tri(a, b, d); T.Tri(a, d, cIdx);
            }
        }
        // The first and last rings are fanned to the bottom and top poles in opposite windings.
        for (var i = 0; i < S; i++) { T.Tri(B, rowAt(i + 1, 1), rowAt(i, 1)); T.Tri(Tp, rowAt(i, L - 1), rowAt(i + 1, L - 1)); }
        return T.Fix();
    }
}
