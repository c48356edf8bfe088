using System.Linq;
using System.Numerics;
using ManifoldSharp;

namespace lorveTra;

/// <summary>
/// Parametric CSG shape generators: each builds a triangle mesh from its parameters, and can describe
/// those parameters as an editable list. Used by both the manual <c>Shape { ... }</c> block and the
/// AI tools, so generators must be deterministic and side-effect free.
/// </summary>
public static partial class Generators
{
    /// <summary>Subtract cutter solids from a solid via destructive boolean (CSG difference).</summary>
    static Tm Carve(Tm solid, List<Tm> cutters, string what)
    {
        if (cutters.Count == 0)
        {
            return solid;
        }
        string fail = "Could not cut " + what + ".";
        Manifold? target = ToManifold(solid);
        if (target == null)
        {
            throw new InvalidOperationException(fail);
        }
        List<Manifold> cuts = cutters.Select(c => ToManifold(c) ?? throw new InvalidOperationException(fail)).ToList();
        Manifold r = target.Difference(Manifold.BatchBoolean(cuts, OpType.Add));
        if (r.Status() != Error.NoError || r.NumTri() == 0)
        {
            throw new InvalidOperationException(fail);
        }
        return FromManifold(r);
    }

    /// <summary>Interior cavity for the carve-out: one box, or one per floor when interior floors are on.</summary>
    static List<Tm> CavityParts(BuildSpec b)
    {
        double wt = b.M("wallT"), ft = b.M("floorT");
        double ceilTop = b.H + b.K;
        if (!b.On("intFloors"))
        {
            return new List<Tm> { BoxMesh(V3(wt, wt, b.Found + ft), V3(b.W - wt, b.D - wt, ceilTop)) };
        }
        var cavs = new List<Tm>();
        for (int i = 0; i < b.Floors; i++)
        {
            double z0 = b.Found + i * b.FH + ft;
            double z1 = i == b.Floors - 1 ? ceilTop : b.Found + (i + 1) * b.FH;
            cavs.Add(BoxMesh(V3(wt, wt, z0), V3(b.W - wt, b.D - wt, z1)));
        }
        return cavs;
    }

    /// <summary>Four keyed registration blocks (tabs / sockets), one centered on each wall.</summary>
    static List<Tm> KeyBlocks(BuildSpec b, double grow, double top)
    {
        double half = b.M("pegSize") / 2 + grow, z0 = b.H - 0.05 * b.K, keyC = b.M("wallT") - b.M("pegSize") / 2;
        double cx = b.W / 2, cy = b.D / 2;
        double rx = b.W / 4 + grow, ry = b.D / 4 + grow;
        return new List<Tm>
        {
            BoxMesh(V3(keyC - half, cy - ry, z0), V3(keyC + half, cy + ry, top)),
            BoxMesh(V3(b.W - keyC - half, cy - ry, z0), V3(b.W - keyC + half, cy + ry, top)),
            BoxMesh(V3(cx - rx, keyC - half, z0), V3(cx + rx, keyC + half, top)),
            BoxMesh(V3(cx - rx, b.D - keyC - half, z0), V3(cx + rx, b.D - keyC + half, top))
        };
    }

    /// <summary>house-pegs: pegs out of a base component, keyed into its walls.</summary>
    static List<Tm> PegParts(BuildSpec b) => KeyBlocks(b, 0, b.H + b.M("pegH"));

    /// <summary>house-sockets: keyed pockets cut into a top component, bottom open.</summary>
    static List<Tm> SocketParts(BuildSpec b) => KeyBlocks(b, b.M("pegFit"), b.H + b.M("pegH") + b.M("pegFit"));

    /// <summary>Mesh parts for one hole: optional trim, shutters, door leaves, sill and glazing bars.</summary>
    static List<Tm> HoleParts(BuildSpec b, WallHole h)
    {
        var parts = new List<Tm>();
        string window = b.S("window");
        double fw = b.M("frameW"), wt = b.Recess;
        double ext = 0.02 * b.K, behind = BarnFrameW * wt, proud = 0.5 * wt;
        if (window != "plain")    // plain openings stay trimless
        {
            parts.AddRange(HoleTrim(b, h, fw, -fw / 2, DoorFrameW * wt));
        }
        if (b.On("shutters") && b.House && h.Shape == "rect" && !h.Door && !h.Ribbon)
        {
            double shW = 0.45 * (h.U1 - h.U0);
            double shD = 0.03 * b.K;
            parts.Add(FBox(h.F, h.U0 - fw - shW, h.U0 - fw, h.Z0, h.Z1, -shD, DoorFrameW * wt));
            parts.Add(FBox(h.F, h.U1 + fw, h.U1 + fw + shW, h.Z0, h.Z1, -shD, DoorFrameW * wt));
        }
        if (h.Door)
        {
            double pcb = 0.12 * b.K;
            double mid = (h.U0 + h.U1) / 2;
            // Single leaf spans the opening; double leaves split at a center post.
            (double leafL, double leafR)[] leaves = h.TwoLeaf
                ? [(h.U0 - ext, mid - pcb / 2), (mid + pcb / 2, h.U1 + ext)]
                : [(h.U0 - ext, h.U1 + ext)];
            bool glass = b.On("glassDoor");
            double framePcb = DoorFrameW * b.K, barT = 0.07 * b.K, midZ = (h.Z0 + h.Z1) / 2;
            foreach ((double l, double r) in leaves)
            {
                // Solid slab, or a glass frame with stiles and top and base rails.
                if (!glass)
                {
                    parts.Add(FBox(h.F, l, r, h.Z0, h.Z1 + ext, behind, proud));
                }
                else
                {
                    parts.Add(FBox(h.F, l, l + framePcb, h.Z0, h.Z1 + ext, behind, proud)); // left stile
                    parts.Add(FBox(h.F, r - framePcb, r, h.Z0, h.Z1 + ext, behind, proud));
                    parts.Add(FBox(h.F, l + framePcb, r - framePcb, h.Z1 - framePcb, h.Z1 + ext, behind, proud));
                    parts.Add(FBox(h.F, l + framePcb, r - framePcb, h.Z0, h.Z0 + framePcb, behind, proud));
                    // Single mid bar across the glass panel.
                    parts.Add(FBox(h.F, l + framePcb / 2, r - framePcb / 2, midZ - barT / 2, midZ + barT / 2,
                        -0.05 * b.K, proud));
                }
            }
            if (h.TwoLeaf)
            {
                parts.Add(FBox(h.F, mid - pcb / 2, mid + pcb / 2, h.Z0, h.Z1 + ext, -0.05 * b.K, proud));
            }
            return parts;
        }
        // Rect windows get a projecting sill.
        if (b.On("sills") && h.Shape == "rect")
        {
            parts.Add(FBox(h.F, h.U0 - fw, h.U1 + fw, h.Z0 - fw, h.Z0, -b.M("sillOut"), 0.5 * wt));
        }
        if (!b.On("glazing"))
        {
            return parts;
        }
        double mw = b.M("glazeW");
        double past = b.On("hollow") ? b.M("wallT") : wt;
        double depth = b.M("glazeD");

        double bar0 = past - depth, bar1 = b.On("hollow") ? past : past + ext;

        void Vert(double ax)
        {
            parts.Add(FBox(h.F, ax - mw / 2, ax + mw / 2, h.Z0 - ext, h.Z1 + ext, bar0, bar1));
        }

        void Horiz(double ay)
        {
            parts.Add(FBox(h.F, h.U0 - ext, h.U1 + ext, ay - mw / 2, ay + mw / 2, bar0, bar1));
        }

        double mu = (h.U0 + h.U1) / 2, mz = (h.Z0 + h.Z1) / 2;

        switch (window)
        {
            case "doubleHung": Horiz(mz); break;
            case "casement": Vert(mu); break;
            case "framed": Vert(mu); Horiz(mz); break;
            case "arched": Vert(mu); Horiz(h.Z1 - (h.U1 - h.U0) / 2); break; // springing line
            // Divided lites: grids size panes by the count properties; round carries the same pair.
            case "grid":
                for (int i = 1; i < b.V.I("panesX"); i++) Vert(h.U0 + (h.U1 - h.U0) * i / b.V.I("panesX"));
                for (int i = 1; i < b.V.I("panesY"); i++) Horiz(h.Z0 + (h.Z1 - h.Z0) * i / b.V.I("panesY"));
                break;
            case "round": Vert(mu); Horiz(mz); break;
        }

        // Ribbon: mullions spaced by property across the banding.
        if (h.Ribbon)
        {
            int n = Math.Max(1, (int)Math.Round((h.U1 - h.U0) / b.M("ribbonSpacing")));
            for (int i = 1; i < n; i++)
            {
                Vert(h.U0 + (h.U1 - h.U0) * i / n);
            }
        }
        return parts;
    }

    /// <summary>Frame/trim around a hole: four boards for a rect opening, otherwise an outline ring.</summary>
    static List<Tm> HoleTrim(BuildSpec b, WallHole h, double fw, double d0, double d1)
    {
        var parts = new List<Tm>();
        if (h.Shape == "rect")
        {
            // Doors on grade get no bottom board.
            bool full = !h.Door || b.Found > 0;
            double bot = full ? h.Z0 - fw : h.Z0;
            parts.Add(FBox(h.F, h.U0 - fw, h.U0, bot, h.Z1 + fw, d0, d1));
            parts.Add(FBox(h.F, h.U1, h.U1 + fw, bot, h.Z1 + fw, d0, d1));
            if (full)
            {
                parts.Add(FBox(h.F, h.U0, h.U1, h.Z0 - fw, h.Z0, d0, d1));
            }
            parts.Add(FBox(h.F, h.U0, h.U1, h.Z1, h.Z1 + fw, d0, d1));
        }
        else
        {
            Manifold? outer = ToManifold(Prism(h.F, HoleRing(h, fw), d0, d1));
            Manifold? inner = ToManifold(Prism(h.F, HoleRing(h, 0), d0 - b.K, d1 + b.K));
            if (outer == null || inner == null)
            {
                throw new InvalidOperationException("Could not build a window trim.");
            }
            Manifold ring = outer.Difference(inner);
            if (ring.Status() != Error.NoError || ring.NumTri() == 0)
            {
                throw new InvalidOperationException("Could not build a window trim.");
            }
            parts.Add(FromManifold(ring));
        }
        return parts;
    }

    /// <summary>Small porch at the front door: a deck, a sloped roof slab and posts.</summary>
    static List<Tm> PorchParts(BuildSpec b)
    {
        WallFrame face = WallFaces(b)[0].F;
        double s = b.K, cx = b.W / 2, porchD = b.M("porchDepth");
        double z = 0.15 * s;
        // Full porch spans the front; otherwise the stoop spans the door width beyond the wall.
        bool full = b.On("porchFull");
        double pad = (b.On("doubleDoor") ? b.M("doorW") + 0.12 * s / 2 : b.M("doorW") / 2) + 0.6 * s;
        double pl = full ? 0 : cx - pad, pr = full ? b.W : cx + pad;
        double deckTop = Math.Max(b.Found, 0.15 * s);
        double winTop = b.Found + b.M("sillH") + (b.S("window") == "round" ? b.M("windowW") : b.M("windowH"));
        double lintelTop = Math.Max(b.Found + b.M("doorH") + BarnFrameW * s, winTop + SlideOverlap * s);
        double gableHi = SlideOverlap * porchD, gableLo = lintelTop - gableHi;
        double bit = 0.05 * s;
        var parts = new List<Tm>
        {
            FBox(face, pl, pr, 0, deckTop, -porchD, bit),
            SlabAlong(face, [P2(bit, lintelTop + z), P2(-porchD, gableLo + z), P2(-porchD, gableLo), P2(bit, lintelTop)], pl, pr)
        };

        // Posts under the roof slab.
        double postL = pl + BarnFrameW * s, postR = pr - BarnFrameW * s;
        int postN = Math.Max(2, (int)Math.Ceiling((postR - postL) / (3 * s)) + 1);
        double postTop = gableLo + 0.25 * s * gableHi / porchD + 0.02 * s;
        for (int i = 0; i < postN; i++)
        {
            double x = postL + i * (postR - postL) / (postN - 1);
            parts.Add(FBox(face, x - PushBarW * s, x + PushBarW * s, 0, postTop, -porchD + DoorFrameW * s,
                -porchD + 0.25 * s));
        }
        return parts;
    }

    /// <summary>A chimney stack through the roof: a masonry block with a flue open at both ends.</summary>
    static Tm ChimneyStack(BuildSpec b, double zb, List<Tm> roof)
    {
        // Place by property.
        double q = b.M("chimneyW");
        double gx = 0.5 * b.M("wallT");
        double cx = b.W / 2, cy = b.D / 2;
        switch (b.S("chimney"))
        {
            case "left": cx = gx + q / 2; break;
            case "right": cx = b.W - gx - q / 2; break;
            default: cy = 0.7 * b.D; break; // back
        }
        double top = roof.SelectMany(t => t.P).Max(t => t.Z) + b.M("chimneyH");
        double drop = DoorFrameW * b.K; // flue wall thickness
        Tm block = BoxMesh(V3(cx - q / 2, cy - q / 2, zb), V3(cx + q / 2, cy + q / 2, top));
        Tm fl = BoxMesh(V3(cx - q / 2 + drop, cy - q / 2 + drop, zb - drop), V3(cx + q / 2 - drop, cy + q / 2 - drop, top + drop));
        return Carve(block, [fl], "the chimney");
    }

    /// <summary>Resolve <c>roof: auto</c> against the house type; explicit styles pass through.</summary>
    static string RoofStyle(BuildSpec b)
    {
        string v = b.S("roof");
        return v != "auto" ? v : b.S("type") switch
        {
            "modernHouse" => "shed",
            "olderHouse" => "gable",
            _ => "flat"
        };
    }

    static List<Tm> RoofParts(BuildSpec b, double zb)
    {
        var parts = RoofSolids(b, zb);
        if (b.House && b.S("chimney") != "none")
        {
            parts.Add(ChimneyStack(b, zb, parts));
        }
        return parts;
    }

    static List<Tm> RoofSolids(BuildSpec b, double zb)
    {
        double top = zb + SlideOverlap * b.K;
        double ov = b.M("overhang");
        string style = RoofStyle(b);

        Tm Ext(WallFrame n, List<Vector2> profile, double half) => Prism(n, profile, -half, half);

        if (style == "flat")
        {
            var r = new List<Tm> { BoxMesh(V3(-ov, -ov, zb), V3(b.W + ov, b.D + ov, top + b.M("slab"))) };
            if (b.On("parapet"))
            {
                r.AddRange(Rim(b, 0, BarnFrameW * b.K, top + b.M("slab") - 0.05 * b.K, top + b.M("slab") + b.M("parapetH")));
            }
            return r;
        }

        double a = b.D / 2 + ov;   // side half-width (over the gable)
        double bw = b.W / 2 + ov;  // front half-width (beyond the rakes)
        double s = b.V.N("pitch");
        double tn = Math.Tan(Math.Min(s, 55) * Math.PI / 180);
        var across = new WallFrame(Vector3.Zero, Vector3.UnitY, Vector3.UnitX);
        var along = new WallFrame(Vector3.Zero, Vector3.UnitX, Vector3.UnitY);

        // Pitched profiles run across, prisms along; two-way styles intersect both wings.
        Tm piece = style switch
        {
            "gable" => GableRoof(across, along, b.W / 2, a, bw, zb, top, tn, ov),

            "shed" => Ext(across, ShedProfile(a, zb, top, Math.Tan(Math.Min(s, 20) * Math.PI / 180)), bw),
            "hip" => Meet(Ext(across, Gable(a, zb, top, a * tn), bw), Ext(along, Gable(bw, zb, top, bw * tn), a)),
            // Same rise both ways, so the wings meet at a single apex.
            "pyramid" => Meet(Ext(across, Gable(a, zb, top, a * tn), bw), Ext(along, Gable(bw, zb, top, a * tn), a)),
            "gambrel" => Meet(Ext(across, Gambrel(a, zb, top, tn), bw), Ext(along, Gambrel(bw, zb, top, tn), a)),
            "mansard" => Meet(Ext(across, Mansard(a, zb, top), bw), Ext(along, Mansard(bw, zb, top), a)),
            _ => throw new InvalidOperationException($"Unknown roof style '{style}'.")
        };
        return [piece.Xf(Matrix4x4.CreateTranslation((float)(b.W / 2), (float)(b.D / 2), 0))]; // hull is centered on the footprint
    }

    static List<Vector2> Gable(double hw, double zb, double top, double rise) => [P2(-hw, zb), P2(hw, zb), P2(hw, top), P2(0, top + rise), P2(-hw, top)];

    /// <summary>A profile widened by the overhang above the eave, so the roof reaches past the gable ends.</summary>
    static List<Vector2> Rake(double hw, double ov, double zb, double eave, double ridge) => [
        P2(-hw, zb), P2(hw, zb), P2(hw, eave), P2(hw + ov, eave), P2(hw + ov, ridge), P2(-hw - ov, ridge), P2(-hw - ov, eave), P2(-hw, eave)];

    // Gable prism in the across frame, clipped by the rake profile; fascia boards run along the eaves.
    static Tm GableRoof(WallFrame across, WallFrame along, double hw, double a, double bw,
        double zb, double eave, double s, double ov)
    {
        double rk = 0.5 * ov; // half the rake overhang
        double q = Math.Sqrt(1 + s * s);
        // Gable end pulled in along the plane normal so the rake stops at it.
        double end = a - rk * q / s, gt = eave + a * s - rk * q;
        var gable = new List<Vector2> { P2(-end, zb - 1), P2(end, zb - 1), P2(end, eave), P2(0, gt), P2(-end, eave) };
        Tm core = Meet(Prism(across, Gable(a, zb, eave, a * s), -bw, bw), Prism(along, Rake(hw, ov, zb, eave, eave + a * s), -a, a));
        core = Subtract(core, Prism(across, gable, hw, bw + 1)); // gable ends recede to match the eaves
        core = Subtract(core, Prism(across, gable, -bw - 1, -hw));
        double fe1 = a - ov;
        return UnionParts([core, BoxMesh(V3(-bw, fe1, zb), V3(bw, a, eave)), BoxMesh(V3(-bw, -a, zb), V3(bw, -fe1, eave))], false, 0.02) ?? throw new InvalidOperationException("Could not build the roof.");
    }

    static List<Vector2> ShedProfile(double hw, double zb, double top, double t) => [P2(-hw, zb), P2(hw, zb), P2(hw, top + 2 * hw * t), P2(-hw, top)];

    static List<Vector2> Gambrel(double hw, double zb, double top, double s)
    {
        double k = 0.4 * hw; // wall-to-break distance
        double z = top + k * Math.Tan(65 * Math.PI / 180);
        double z1 = z + (hw - k) * s;
        return [P2(-hw, zb), P2(hw, zb), P2(hw, top), P2(hw - k, z), P2(0, z1), P2(k - hw, z), P2(-hw, top)];
    }

    static List<Vector2> Mansard(double hw, double zb, double top)
    {
        double b = 0.7 * hw, h = 0.9 * hw;
        return [P2(-hw, zb), P2(hw, zb), P2(hw, top), P2(b, top + h), P2(-b, top + h), P2(-hw, top)];
    }

    /// <summary>Roof intersection: the wing faces meet at the corners.</summary>
    static Tm Meet(Tm a, Tm b) => Combine(a, b, (x, y) => x.Intersection(y));

    static Tm Subtract(Tm a, Tm b) => Combine(a, b, (x, y) => x.Difference(y));

    static Tm Combine(Tm a, Tm b, Func<Manifold, Manifold, Manifold> op)
    {
        Manifold? ma = ToManifold(a), mb = ToManifold(b);
        if (ma == null || mb == null)
        {
            throw new InvalidOperationException("Could not build the roof.");
        }
        Manifold m = op(ma, mb);
        if (m.Status() != Error.NoError || m.NumTri() == 0)
        {
            throw new InvalidOperationException("Could not build the roof."); // wings never crossed
        }
        return FromManifold(m);
    }

    /// <summary>Manifold output back into preview geometry.</summary>
    static Tm FromManifold(Manifold m)
    {
        MeshGL g = m.GetMeshGL();
        int n = (int)g.NumProp;
        var t = new Tm();
        for (int i = 0; i + n <= g.VertProperties.Count; i += n)
        {
            t.Add(new Vector3(g.VertProperties[i], g.VertProperties[i + 1], g.VertProperties[i + 2]));
        }
        foreach (uint v in g.TriVerts)
        {
            t.I.Add((int)v);
        }
        return t;
    }

    // ------------------------------------------------------------------ field/color helpers

    static GenField Num(string key, string label, double v, double min, double max = 5000) =>
        new(key, label, GenKind.Number, v, min, max);

    static GenField Int(string key, string label, double v, double min, double max) =>
        new(key, label, GenKind.Integer, v, min, max);

    static GenField Check(string key, string label, bool v) => new(key, label, GenKind.Check, v ? 1 : 0, 0, 1);

    static GenField Choice(string key, string label, int sel, params (string Id, string Label)[] options) =>
        new(key, label, GenKind.Choice, sel, 0, options.Length - 1, options);

    static Vector3 Hex(int rgb) => new((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);

    #region Catalog

    /// <summary>Look up a generator by id.</summary>
    public static GenDef? Get(string id) => All.FirstOrDefault(g => g.Id == id);

    static double Smooth(double t) => t <= 0 ? 0 : t >= 1 ? 1 : t * t * (3 - 2 * t);

    static double Hash(double i, double j, double k)
    {
        double v = Math.Sin(i * 12.9898 + j * 78.233 + k * 37.719) * 43758.5453;
        return v - Math.Floor(v);
    }

    /// <summary>Footprint ring: the boundary of an inside predicate, found along each ray.</summary>
    static (double X, double Y)[] Outline(Func<double, double, bool> inside, int n, double reach)
    {
        var pts = new (double X, double Y)[n];
        for (int i = 0; i < n; i++)
        {
            double a = i / (double)n * 2 * Math.PI, cos = Math.Cos(a), sin = Math.Sin(a);
            // 60 halvings shrink the bracket to ~reach×2⁻⁶⁰ — far below any footprint feature.
            double lo = 0, hi = reach;
            for (int b = 0; b < 60; b++)
            {
                double r = (lo + hi) / 2;
                if (inside(r * cos, r * sin)) lo = r; else hi = r;
            }
            pts[i] = (lo * cos, lo * sin);
        }
        return pts;
    }

    /// <summary>Weld coincident vertices, average their normals across creases below the threshold,
    /// drop degenerates and flip the winding if the mesh turned out inside out — so every
    /// generator hands the shell renderer a clean, consistently oriented triangle list; duplicate
    /// corner triangles would z-fight and write normals spikes at shared edges.</summary>
    internal static EditMesh Finish(IList<Vector3> pos, IList<int> idx, float creaseDeg, IList<Vector3>? colors = null,
        bool exactWeld = false)
    {
        float cosC = MathF.Cos(creaseDeg * MathF.PI / 180);
        var key = new Dictionary<(float, float, float), int>();
        var weldPos = new List<Vector3>();
        var remap = new int[pos.Count];
        for (int i = 0; i < remap.Length; i++)
        {
            Vector3 p = pos[i];
            var k = exactWeld ? (p.X, p.Y, p.Z) : (MathF.Round(p.X * 1000), MathF.Round(p.Y * 1000), MathF.Round(p.Z * 1000));
            if (!key.TryGetValue(k, out int w))
            {
                w = weldPos.Count;
                weldPos.Add(p);
                key[k] = w;
            }
            remap[i] = w;
        }
        var tris = new List<(int A, int B, int C, Vector3 N)>(idx.Count / 3);
        var triSrc = new List<int>(idx.Count / 3);
        var degCount = new int[weldPos.Count + 1];
        for (int i = 0; i + 2 < idx.Count; i += 3)
        {
            int a = remap[idx[i]], b = remap[idx[i + 1]], c = remap[idx[i + 2]];
            if (a != b && b != c && a != c)                               // shed triangles welded to a line
            {
                Vector3 raw = Vector3.Cross(weldPos[b] - weldPos[a], weldPos[c] - weldPos[a]);
                float l = raw.Length();
                // Zero-area triangles get an upward placeholder normal.
                tris.Add((a, b, c, l < 1e-9f ? Vector3.UnitZ : raw / l));
                triSrc.Add(i);
                degCount[a + 1]++; degCount[b + 1]++; degCount[c + 1]++;
            }
        }
        var start = new int[weldPos.Count + 1];
        for (int v = 0; v < weldPos.Count; v++) start[v + 1] = start[v] + degCount[v + 1];
        var cursor = new int[weldPos.Count];
        var incident = new int[start[^1]];
        for (int t = 0; t < tris.Count; t++)
        {
            foreach (int v in new[] { tris[t].A, tris[t].B, tris[t].C })
            {
                incident[start[v] + cursor[v]++] = t;
            }
        }
        var outPos = new List<Vector3>(weldPos.Count);
        var outCol = colors == null ? null : new List<Vector3>(weldPos.Count);
        var outIdx = new int[tris.Count * 3];
        var groupN = new List<Vector3>();
        var groupC = new List<Vector3>();
        var groupOut = new List<int>();
        for (int v = 0; v < weldPos.Count; v++)
        {
            groupN.Clear();
            groupC.Clear();
            groupOut.Clear();
            for (int k = start[v]; k < start[v + 1]; k++)
            {
                int t = incident[k];
                Vector3 n = tris[t].N;
                int slot = tris[t].A == v ? 0 : tris[t].B == v ? 1 : 2;
                Vector3 col = colors == null ? Vector3.Zero : colors[idx[triSrc[t] + slot]];
                int g = -1;
                for (int i = 0; i < groupN.Count; i++)
                {
                    if (Vector3.Dot(Vector3.Normalize(groupN[i]), n) >= cosC
                        && (colors == null || Vector3.DistanceSquared(groupC[i], col) < 1e-6f))
                    {
                        g = i;
                        break;
                    }
                }
                if (g < 0)
                {
                    g = groupN.Count;
                    groupN.Add(Vector3.Zero);
                    groupC.Add(col);
                    groupOut.Add(outPos.Count);
                    outPos.Add(weldPos[v]);
                    outCol?.Add(col);
                }
                groupN[g] += n;
                outIdx[t * 3 + slot] = groupOut[g];
            }
        }
        double vol = 0;
        for (int i = 0; i < outIdx.Length; i += 3)
        {
            vol += Vector3.Dot(outPos[outIdx[i]], Vector3.Cross(outPos[outIdx[i + 1]], outPos[outIdx[i + 2]]));
        }
        if (vol < 0)
        {
            // Negative signed volume: flip every triangle to face outward.
            for (int i = 0; i < outIdx.Length; i += 3)
            {
                (outIdx[i + 1], outIdx[i + 2]) = (outIdx[i + 2], outIdx[i + 1]);
            }
        }
        return new EditMesh([.. outPos], outIdx, outCol == null ? null : [.. outCol]);
    }

#endregion
}
