using System.Numerics;
using ManifoldSharp;
using lorveTra;
using BMatrix4x4 = System.Numerics.Matrix4x4;

namespace lorveTra;

/// <summary>
/// Parametric generators: plaque, logwall, bigtree, shrub.
/// Each one produces real polyhedral geometry (a <see cref="EditMesh"/>) from a
/// set of settings (<see cref="GenValues"/>).
/// </summary>
public static partial class Generators
{
    // =================================================================
    // PLAQUE GENERATOR
    // =================================================================
    private static EditMesh Plaque(GenValues v)
    {
        var a = v.N("width") / 2;              // half-width
        var b = v.N("length") / 2;             // half-height (Z)
        var c = v.N("thickness");              // overall (flange) thickness
        var d = v.N("relief");                 // step / depth of the relief band
        var e = 1 - v.N("border") / Math.Min(a, b); // inner:outer scale of the flange
        var f = (1 + e) / 2;                   // mid scale of the double step

        // the plan edge outline
        var plan = PlaqueOutline(v);

        // the cross-section profile — rows of (outline scale, height), bottom to top
        (double S, double Z)[] prof;
        switch (v.S("style"))
        {
            case "plain":
                prof = [(1, 0), (1, c)];
                break;
            case "bevel":
                prof = [(1, 0), (1, c - d), (e, c)];
                break;
            case "rim":
                prof = [(1, 0), (1, c), (e, c), (e, c - d)];
                break;
            case "panel":
                prof = [(1, 0), (1, c - d), (e, c - d), (e, c)];
                break;
            case "frame":
                prof = [(1, 0), (1, c), (e, c - d)];
                break;
            case "line":
                var g = e + SlideOverlap * (1 - e);
                prof = [(1, 0), (1, c - d), (g, c - d), (g, c), (e, c), (e, c - d)];
                break;
            case "stepped":
                prof = [(1, 0), (1, c - d), (f, c - d), (f, c - d / 2), (e, c - d / 2), (e, c)];
                break;
            case "groove":
                prof = [(1, 0), (1, c), (f, c), (f, c - d), (e, c - d), (e, c)];
                break;
            case "cove":
            case "rounded":
                List<(double S, double Z)> arc = [(1, 0), (1, c - d)]; // a quarter-circle transition band
                for (var i = 1; i <= 10; i++)
                {
                    var h = Math.PI / 2 * i / 10;
                    arc.Add(v.S("style") == "rounded"
                        ? (e + (1 - e) * Math.Cos(h), c - d + d * Math.Sin(h))
                        : (e + (1 - e) * (1 - Math.Sin(h)), c - d + d * (1 - Math.Cos(h))));
                }
                prof = [.. arc];
                break;
            default:
                throw new InvalidOperationException("Unknown plaque design: " + v.S("style"));
        }

        // sweep the plan outline up through the profile to get a watertight solid
        var k = plan.Count;
        var P = new List<Vector3>();
        var I = new List<int>();
        foreach (var (s, z) in prof)
            foreach (var (ex, ey) in plan)
                P.Add(new Vector3((float)(ex * s), (float)(ey * s), (float)z));
        var rim = P.Count;
        var top = rim + 1;
        var baseRow = (prof.Length - 1) * k;
        P.Add(Vector3.Zero);                                            // bottom centre
        P.Add(new Vector3(0, 0, (float)prof[^1].Z));                    // top centre
        for (var q = 0; q < k; q++)
        {
            var r = (q + 1) % k;
            I.AddRange([rim, r, q, top, baseRow + q, baseRow + r]);     // bottom and top caps
            for (var m = 0; m < prof.Length - 1; m++)                   // the side, swept in blocks
            {
                var n = m * k + q;
                var o = m * k + r;
                var s = n + k;
                var t = o + k;
                I.AddRange([n, o, t, n, t, s]);
            }
        }
        var plaque = Finish(P, I, 30f, null, false);

        // mounting holes: a cylinder straight through the plate for each hole,
        // optionally widened at the top by a countersink cone
        var holes = PlaqueHoles(v);
        if (holes.Count == 0) return plaque;

        var rad = v.N("holeDia") / 2;
        var cr = Math.Min(rad, 0.8 * c);  // countersink depth, kept within the plate
        var shapes = new List<Manifold>();
        foreach (var (x, y) in holes)
        {
            List<Tm> made =
            [
                Cylinder((float)(c + 2), (float)rad, (float)rad, 48)
                    .Xf(BMatrix4x4.CreateTranslation((float)x, (float)y, -1)),
            ];
            if (v.B("countersink"))
                made.Add(Cylinder((float)(cr + 0.5), (float)rad, (float)(rad + cr + 0.5), 48)
                    .Xf(BMatrix4x4.CreateTranslation((float)x, (float)y, (float)(c - cr))));

            foreach (var part in made)
                shapes.Add(ToManifold(part) ?? throw new InvalidOperationException("Could not build a mounting hole."));
        }

        // boolean-cut the holes out of the plaque
        var cut = (ToManifold(Tm.FromEdit(plaque)) ?? throw new InvalidOperationException("Could not prepare the plaque for hole cutting."))
            .Difference(Manifold.BatchBoolean(shapes, OpType.Add));
        if (cut.Status() != Error.NoError || cut.NumTri() == 0)
            throw new InvalidOperationException("Could not cut the mounting holes.");
        var mesh = cut.GetMeshGL(-1);
        var propCount = (int)mesh.NumProp;
        var nt = new Tm();
        for (var n = 0; n + propCount <= mesh.VertProperties.Count; n += propCount)
            nt.Add(new Vector3(mesh.VertProperties[n], mesh.VertProperties[n + 1], mesh.VertProperties[n + 2]));
        foreach (var t in mesh.TriVerts)
            nt.I.Add((int)t);
        return Finish(nt.P, nt.I, 30f, null, false);
    }

    // =================================================================
    // LOGWALL GENERATOR — a stack of horizontal logs with jittered ends and
    //   a rough surface. Flatten clamps each log on its sides or on its top
    //   and bottom; Taper narrows the log ends; Union combines the logs
    //   into one solid.
    // =================================================================

    // ---- LOGWALL GENERATOR ----
    private static EditMesh LogWall(GenValues v)
    {
        var L = v.N("width");
        double h = v.N("height");
        var diameter = v.N("diameter");      // log diameter (Ø)
        var c = v.N("gap");                  // vertical gap between logs
        var texture = v.N("texture");       // surface texture
        var flatten = v.S("flatten");       // none | sides | other (top and bottom)
        var d = v.N("flatDepth");           // flatten depth
        var n = v.N("plain");               // length of the plain slab set into the middle
        var taper = v.B("taper");            // taper the log ends
        var R = diameter / 2;
        double e = diameter + c;             // pitch from one log to the next
        int nL = Math.Max(1, (int)Math.Floor((h + c) / e));
        var g = nL * diameter + (nL - 1) * c;       // total height of the stack
        var t = R - d;                     // flattened flat height; <=0 when d>=R (flatten falls back to round)

        // one log as its own closed mesh: a jittered, optionally tapered cylinder
        // along x, capped at both ends
        Tm MakePart(double zc, int seed)
        {
            var x0 = -L / 2 - L * 0.02 * Hash(seed, 11, 5);
            var x1 = L / 2 + L * 0.02 * Hash(seed, 7, 3);
            var bx = x1 - x0;
            var tt = Math.Min(1.5 * diameter, bx / 2);
            List<double> st = [];
            for (var i = 0; i <= 12; i++) st.Add(x0 + bx * i / 12);
            if (taper) for (var i = 1; i <= 4; i++) { st.Add(x0 + tt * i / 4); st.Add(x1 - tt * i / 4); }
            st.Sort();
            List<double> s2 = [];
            foreach (var p in st) if (s2.Count == 0 || p - s2[^1] > 1e-6) s2.Add(p);
            var ring = s2.Count;
            List<double> phis = [];
            for (var i = 0; i < 36; i++) phis.Add(2 * Math.PI * i / 36);
            var hasFlat = flatten != "none" && t > 0 && t < R;
            if (hasFlat)
            {
                var a = flatten == "sides" ? Math.Acos(t / R) : Math.Asin(t / R);
                foreach (var ang in new[] { a, -a, Math.PI - a, Math.PI + a })
                    phis.Add(((ang % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI));
                phis.Sort();
                for (var i = phis.Count - 1; i > 0; i--) if (phis[i] - phis[i - 1] < 1e-6) phis.RemoveAt(i); // sorted: adjacent check suffices
            }
            var azimuths = phis.Count;
            double RAt(double x) // log cross-section radius at axial position x
            {
                var cH = Math.Min(x - x0, x1 - x);
                return taper && cH < tt ? R * (0.5 + 0.5 * cH / tt) : R;
            }
            int RingAt(int azimuth, int level) => level * azimuths + azimuth % azimuths; // ring index at (position, azimuth)
            var mm = new Tm();
            for (var vL = 0; vL < ring; vL++)
            for (var i = 0; i < azimuths; i++)
            {
                var x = s2[vL];
                var v = phis[i];
                var k = RAt(x) + texture * (Hash(i, vL, seed) - 0.5);
                double py = k * Math.Cos(v), pz = k * Math.Sin(v);
                if (hasFlat) { if (flatten == "sides") py = Math.Clamp(py, -t, t); else pz = Math.Clamp(pz, -t, t); }
                mm.Add(new Vector3((float)s2[vL], (float)py, (float)(zc + pz)));
            }
            var cEnd0 = mm.Add(new Vector3((float)x0, 0f, (float)zc));
            var cEnd1 = mm.Add(new Vector3((float)x1, 0f, (float)zc));
            for (var vL = 0; vL < ring - 1; vL++)
            for (var i = 0; i < azimuths; i++)
            {
                var r1 = RingAt(i, vL);
                var r2 = RingAt(i + 1, vL);
                var q1 = RingAt(i, vL + 1);
                var q2 = RingAt(i + 1, vL + 1);
                mm.Tri(r1, r2, q2); // outward winding
                mm.Tri(r1, q2, q1);
            }
            for (var i = 0; i < azimuths; i++)
            {
                mm.Tri(cEnd0, RingAt(i + 1, 0), RingAt(i, 0));
                mm.Tri(cEnd1, RingAt(i, ring - 1), RingAt(i + 1, ring - 1));
            }
            return mm.Fix();
        }

        var parts = new List<Tm>();
        var plain = Math.Min(n, L);
        if (plain > 0)
            parts.Add(BoxMesh(new Vector3((float)(-plain / 2), -1f, 0f), new Vector3((float)(plain / 2), 1f, (float)g)));
        for (var k = 0; k < nL; k++)
            parts.Add(MakePart(R + k * e, k + 1));
        Tm? combined = v.B("union") ? UnionParts(parts, joinOverlaps:false, 0.02) : null;
        if (combined == null) { combined = new Tm(); foreach (var p in parts) combined.Append(p); }
        return Finish(combined.P, combined.I, 70, null, false);
    }

    // =================================================================
    // BIGTREE GENERATOR — a trunk growing from the origin, recursively
    //   branching into foliage at the tips, with roots spreading at its foot.
    // =================================================================

    // A deterministic random number source from a 32-bit seed (mulberry32), so a
    // tree or shrub can be regenerated identically from the same seed.
    private static Func<double> SeededRandom(uint seed)
    {
        var state = seed;

        return () =>
        {
            state += 0x6D2B79F5u;
            var t = state;
            t = (t ^ (t >> 15)) * (t | 1u);
            t ^= t + (t ^ (t >> 7)) * (t | 61u);
            return (t ^ (t >> 14)) / 4294967296.0;
        };
    }

    // A blob — a wobbly sphere used for leaf clusters: a latitude/longitude sphere
    // whose radius is wobbled by a lobed sine pattern plus a touch of hashed roughness.
    private static Tm Blob(double R, int L, int S, double amp, double rough, double ph)
    {
        double Disp(int s, int t, double th, double phi) =>
            1 + amp * (0.6 * (Math.Abs(Math.Sin(th * 3 + ph + 2 * Math.Sin(phi * 2 + th))) - 0.5)
                + rough * 0.5 * (Hash(s, t, ph) - 0.5));
        int RowAt(int u, int v) => (v - 1) * S + u % S;
        var b = new Tm();
        for (var e = 1; e < L; e++)
        {
            var f = Math.PI * e / L;
            var g = Math.Sin(f);
            var h = -Math.Cos(f);
            for (var i = 0; i < S; i++)
            {
                var j = 2 * Math.PI * i / S;
                var k = R * Disp(i, e, j, f);
                b.Add(new Vector3((float)(k * g * Math.Cos(j)), (float)(k * g * Math.Sin(j)), (float)(k * h)));
            }
        }

        var c = b.Add(new Vector3(0, 0, (float)-(R * Disp(0, 0, 0, 0))));
        var d = b.Add(new Vector3(0, 0, (float)(R * Disp(0, 1, 0, Math.PI))));
        for (var l = 1; l < L - 1; l++)
        for (var m = 0; m < S; m++)
        {
            var n = RowAt(m, l);
            var o = RowAt(m + 1, l);
            var p = RowAt(m, l + 1);
            var q = RowAt(m + 1, l + 1);
            b.Tri(n, o, q);
            b.Tri(n, q, p);
        }

        for (var r = 0; r < S; r++)
        {
            b.Tri(c, RowAt(r + 1, 1), RowAt(r, 1));
            b.Tri(d, RowAt(r, L - 1), RowAt(r + 1, L - 1));
        }

        return b.Fix();
    }

    private static EditMesh Tree(GenValues v)
    {
        BMatrix4x4 BETWEEN(System.Numerics.Vector3 A, System.Numerics.Vector3 B) => BMatrix4x4.CreateRotationY(MathF.Acos(Math.Clamp(A.Z, -1f, 1f))) * BMatrix4x4.CreateRotationZ(MathF.Atan2(A.Y, A.X)) * BMatrix4x4.CreateTranslation(B); // turns +Z towards A, then moves to B
        var t = v.N("height");                  // overall height; the first trunk segment takes 40% of it when the tree branches
        var c = v.N("trunk");                   // diameter of the main trunk
        double SPREAD = v.N("spread");          // branch angle from the parent direction, in degrees
        double Z = v.N("lenRatio");             // ratio of branch length to parent length
        var rr = v.N("thin");                   // tip radius : base radius of each segment
        var dth = v.N("leaf");                  // size of the foliage clusters
        var db = v.N("bark");                   // depth of the bark ridges
        var rough = v.N("rough");               // bark and foliage roughness
        var b = v.N("flare");                   // extra radius flared out at the foot of the trunk
        var y = v.N("rootLen");                 // root length, as a multiple of the trunk diameter
        var n = v.N("rootThick");               // root base radius, as a fraction of the trunk radius
        int L = v.I("levels");                  // levels of branching
        int B = v.I("branches");                // new branches per fork
        int ridges = v.I("ridges");             // number of bark ridges around a trunk segment
        int r = v.I("roots");                   // number of roots
        var F = v.B("foliage");                 // add leaf clusters at the branch tips
        var z = v.B("continue");                // carry the trunk straight on through each fork
        const double πRange = Math.PI * 2;
        double vr = Math.Clamp(v.N("vary"), 0.0, 1.0); // randomness of angles, lengths and sizes
        var σ = (uint)v.I("seed");
        if (σ == 0) σ = (uint)Random.Shared.Next(1, int.MaxValue); // seed=0 means "pick one"
        var Rnd = SeededRandom(σ);
        var parts = new List<Tm>();
        var wood = Hex(6306850);       // wood colour
        var wk = Hex(2647080);      // leaf-green
        var minZ = Math.Sin(0.2792526803190927); // branches never point lower than 16° above horizontal

        Vector3 Seg(Vector3 wi, Vector3 _b, double len, double r0, double r1)
        {
            parts.Add(Cylinder((float)len, (float)r0, (float)r1, 12).Xf(BETWEEN(_b, wi)).Paint(wood));
            var wo = wi + _b * (float)len;
            if (r1 > 0.01)
                parts.Add(Sphere((float)(r1 * 1.1), 12).Xf(BMatrix4x4.CreateTranslation(wo)).Paint(wood)); // joint sphere at the tip
            return wo;
        }

        // one trunk segment: a frustum whose skin carries twisting bark ridges and
        // hashed roughness, optionally flared at its foot
        Vector3 Trunk(Vector3 wi, Vector3 _b, double len, double r0, double r1, bool flareOn)
        {
            var pq = new Tm();
            var vTw = Rnd() * πRange; // per-segment ridge phase
            var size = Math.Min(1, r0 / (c / 2)); // radius relative to the main trunk's
            var sides = size > 0.6 ? 48 : size > 0.3 ? 32 : 24;
            int AtF(int around, int row) => row * sides + around % sides;
            var ux = Math.Clamp((int)(len * 1.2), 8, 40);
            for (var gj = 0; gj <= ux; gj++)
            {
                var kk = (double)gj / ux;
                var len2 = len * kk;
                var phi = r0 + (r1 - r0) * kk;
                var E = 1 + (flareOn ? b : 0) * Math.Exp(-len2 / Math.Max(r0 * 2, 1e-6));
                for (var gk = 0; gk < sides; gk++)
                {
                    var ey = πRange * gk / sides;
                    var ez = Math.Abs(Math.Sin(ey * ridges / 2 + vTw + 2 * Math.Sin(len2 * 0.15 + ey * 2)));
                    var uw = db * size * (0.6 * (ez - 0.5) + rough * (Hash(gk, gj, 3) - 0.5));
                    var rj = Math.Max(0.05, phi * E + uw);
                    pq.Add(new Vector3((float)(rj * Math.Cos(ey)), (float)(rj * Math.Sin(ey)), (float)len2));
                }
            }

            var dc = pq.Add(Vector3.Zero);
            var dc2 = pq.Add(new Vector3(0, 0, (float)len));
            for (var gj = 0; gj < ux; gj++)
            for (var gk = 0; gk < sides; gk++)
            {
                var q1 = AtF(gk, gj);
                var q2 = AtF(gk + 1, gj);
                var q3 = AtF(gk, gj + 1);
                var q4 = AtF(gk + 1, gj + 1);
                pq.Tri(q1, q2, q4);
                pq.Tri(q1, q4, q3);
            }
            for (var gk = 0; gk < sides; gk++)
            {
                pq.Tri(dc, AtF(gk + 1, 0), AtF(gk, 0));
                pq.Tri(dc2, AtF(gk, ux), AtF(gk + 1, ux));
            }
            parts.Add(pq.Fix().Xf(BETWEEN(_b, wi)).Paint(wood));
            var wo = wi + _b * (float)len;
            if (r1 > 0.01)
                parts.Add(Sphere((float)(r1 * 1.1), 12).Xf(BMatrix4x4.CreateTranslation(wo)).Paint(wood)); // joint sphere at the tip
            return wo;
        }

        void LeafCluster(Vector3 Mw, double R)
        {
            var tR = 0.5 + rough;
            parts.Add(Blob(R * 1.15, 12, 20, 0.6, tR, Rnd() * πRange)
                .Xf(BMatrix4x4.CreateTranslation(Mw)).Paint(wk));
        }

        void Grow(Vector3 wi, Vector3 _b, double len, double r0, int level)
        {
            var r1 = r0 * rr;
            var K = level <= 3 ? Trunk(wi, _b, len, r0, r1, level == 0) : Seg(wi, _b, len, r0, r1); // the thick lower levels get ridged bark
            if (level >= L)
            {
                if (F) LeafCluster(K, dth * (1 + (Rnd() - 0.5) * vr * 0.6));
                return;
            }

            var count = B;
            if (level > 0 && B > 2 && Rnd() < vr * 0.4) count--; // fewer branches now and then
            for (int total = count + (z ? 1 : 0), j = 0; j < total; j++)
            {
                var Φt = SPREAD * (1 + (Rnd() - 0.5) * (BarnFrameW + vr)) / 57.29577951308232;
                var vs = (πRange * (j + Rnd() * (BarnFrameW + vr))) / count;
                var vE = z && j == count
                    ? new Vector3(0, 0, 1)
                    : new Vector3((float)(Math.Sin(Φt) * Math.Cos(vs)),
                        (float)(Math.Sin(Φt) * Math.Sin(vs)), (float)Math.Cos(Φt));
                var wH = _b;
                Vector3 zc = Math.Abs(_b.Z) < 0.99f
                    ? new Vector3(0, 0, 1)
                    : new Vector3(1, 0, 0);
                var wR = Vector3.Normalize(Vector3.Cross(wH, zc));
                var wV = Vector3.Cross(wH, wR);
                var _d = Vector3.Normalize(wH * vE.Z + wR * vE.X + wV * vE.Y);
                if (_d.Z < minZ)
                {
                    var vL = (float)Math.Sqrt(1 - minZ * minZ) /
                             MathF.Max(MathF.Sqrt(_d.X * _d.X + _d.Y * _d.Y), 1e-6f);
                    _d = new Vector3(_d.X * vL, _d.Y * vL, (float)minZ);
                }

                Grow(K, _d, len * Z * (1 + (Rnd() - 0.5) * vr * 0.8), r1 * 0.9 * (1 + (Rnd() - 0.5) * vr * 0.3), level + 1);
            }
        }

        var jj = t * (L > 0 ? 0.4 : 1); // length of the first trunk segment
        var v06 = vr * 6 / 57.29577951308232 * Rnd();   // radial tilt from straight up
        var Y = Rnd() * πRange;               // tilt direction
        var wc = new Vector3((float)(Math.Sin(v06) * Math.Cos(Y)),
            (float)(Math.Sin(v06) * Math.Sin(Y)), (float)Math.Cos(v06));
        Grow(Vector3.Zero, wc, jj, c / 2, 0);
        // roots — tapering chains of segments that head down to just above the ground
        var vH = parts.Count;
        for (var j = 0; j < r; j++)
        {
            var vu = c / 2 * n;
            var dR = c * y;
            var x1_b = πRange * (j + Rnd() * 0.5) / r;
            var r0 = vu;
            var wK = new Vector3(0, 0, (float)(vu * 0.8));
            for (var x = 0; x < 5; x++)
            {
                x1_b += (Rnd() - 0.5) * 0.7;
                var r1 = r0 * 0.7;
                var x1_j = Math.Max(-0.9, Math.Min(0.9, (r1 * 0.8 - wK.Z) / (dR / 5)));
                var x1_q = Math.Sqrt(1 - x1_j * x1_j);
                wK = Seg(wK,
                    new Vector3((float)(x1_q * Math.Cos(x1_b)), (float)(x1_q * Math.Sin(x1_b)), (float)x1_j), dR / 5, r0,
                    r1);
                r0 = r1;
            }
        }

        var mm = v.B("union") ? UnionParts(parts, joinOverlaps:true, 0.0001) : null;

        if (mm == null)
        {
            // keep the roots to z>=0: intersect each root part that dips below the ground
            // with a large box (parts wholly above z=0 pass through unchanged)
            var id = System.Numerics.Matrix4x4.Identity;
            var cut = BoxMesh(new System.Numerics.Vector3(-1000, -1000, 0),
                new System.Numerics.Vector3(1000, 1000, 1000)).Paint(wood).ToEdit();
            for (var i = vH; i < parts.Count; i++)
                if (parts[i].MinZ < -0.0001f)
                {
                    var m = MeshBoolean.Boolean(
                        new[] { (parts[i].ToEdit(), id), (cut, id) }, BoolOp.Intersect);
                    parts[i] = m == null ? new Tm() : Tm.FromEdit(m);
                }

            mm = new Tm();
            foreach (var p in parts) mm.Append(p);
        }

        return mm.P.Count == 0 ? null : Finish(mm.P, mm.I, 60, mm.Col, true);
    }

    // =================================================================
    // SHRUB GENERATOR — a dome of leaf blobs scattered through a
    //   half-spheroid and unioned into one solid; the mound and flat
    //   shapes are built as a single body instead.
    // =================================================================

    // ---- SHRUB GENERATOR ----
    private static EditMesh Shrub(GenValues v)
    {
        var ai = v.N("length");    // x
        var a = v.N("depth");      // y
        var b = v.N("height");     // z
        var c = v.N("leaf");       // leaf blob size
        var d = Math.Clamp(v.N("vary"), 0.0, 1.0);       // randomness of placement and blob size
        double e = 2 * Math.PI;
        var f = (uint)v.I("seed");  // 0 → pick one at random; a recorded seed regenerates the same shrub
        if (f == 0) f = (uint)Random.Shared.Next(1, int.MaxValue);
        var g = SeededRandom(f);

        var h = v.S("shape");      // normal | mound | flat
        var j = ai / 2; // x radius
        var k = a / 2;  // y radius
        if (h != "normal") return ShrubBody(j, k, b, d, h, g);

        var m = 2.0943951023931953 * j * k * b; // half-spheroid volume
        var o = 4.1887902047863905 * c * c * c / 2; // half a blob's volume, so the blobs overlap
        var p = Math.Clamp((int)Math.Round(m / o), 6, 80);
        var q = g() * e;
        var wk = Hex(2647080);
        List<Tm> parts = [];
        for (var r = 0; r < p; r++)
        {
            var y = g() * e;
            var z = g();
            var A = Math.Sqrt(1 - z * z);
            var B = A * Math.Cos(y);
            var u = A * Math.Sin(y);
            var C = 1 + 0.15 * d * Math.Sin(3 * y + q);
            var s = 0.8 * Math.Cbrt(g()) * C;
            var n = new Vector3((float)(j * s * B), (float)(k * s * u), (float)(b * s * z));
            var D = c * (1 + (g() - 0.5) * d * 0.6);
            parts.Add(Blob(D * 1.15, 12, 20, 0.6, 0.5, g() * e)
                .Xf(System.Numerics.Matrix4x4.CreateTranslation(n)).Paint(wk));
        }
        var mm = UnionParts(parts, joinOverlaps:true, 0.0001) ?? throw new InvalidOperationException("The shrub could not be unioned into one solid. Try another seed or a smaller foliage radius.");
        return mm.P.Count == 0 ? null : Finish(mm.P, mm.I, 60, mm.Col, true);
    }
}
