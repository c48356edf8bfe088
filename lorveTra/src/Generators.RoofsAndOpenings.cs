/*
 * Builds the roof and opening details as triangle meshes. RoofParts picks a roof style. RoofSolids
 * extrudes 2D outlines along two axes and intersects them with Meet, then sinks the result by the
 * overhang drop and moves it over the footprint. Dormers, a chimney and rooftop units are then
 * appended to that list. The outline helpers (Gable, Rake, Gambrel, Mansard, Barrel, ShedProfile,
 * Flared) return closed outlines whose first two points are the base at zb. HoleParts adds the
 * per-opening trim through HoleTrim, plus shutters, door leaves, sills and glazing bars. Failed or
 * empty ManifoldSharp booleans throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ManifoldSharp;

namespace lorveTra;

public static partial class Generators
{
// ===== geometry helpers ================================================================
private static List<Tm> DeckPosts(IReadOnlyList<Vector2> inner, double size, double z0, double z1)
{
    // Places one square post of side size, from z0 to z1, just inside each sufficiently convex
    // corner of the polygon inner, whichever way it is wound.
    var parts = new List<Tm>();
    // area accumulates twice the signed shoelace area; the unit square (0,0),(1,0),(1,1),(0,1)
    // sums to 2, so orient is 1 for counter-clockwise input and -1 for clockwise.
    double area = 0;
    for (int i = 0; i < inner.Count; i++)
    {
        Vector2 a = inner[i], b = inner[(i + 1) % inner.Count];
        area += a.X * b.Y - b.X * a.Y;
    }
    double orient = area >= 0 ? 1 : -1;
    for (int i = 0; i < inner.Count; i++)
    {
        Vector2 prev = inner[(i + inner.Count - 1) % inner.Count];
        Vector2 corner = inner[i];
        Vector2 next = inner[(i + 1) % inner.Count];
        Vector2 e1 = Vector2.Normalize(corner - prev), e2 = Vector2.Normalize(next - corner);
        // The cross product of the incoming and outgoing unit edges is the sine of the turn, and
        // multiplying by orient makes it positive at convex corners. Reflex, straight and shallow
        // corners below BarnFrameW get no post; a square's corners give exactly 1.
        if ((e1.X * e2.Y - e1.Y * e2.X) * orient < BarnFrameW)
        {
            continue;
        }

        // Backward plus forward edge points into the interior at a convex corner; for e1 = (1,0),
        // e2 = (0,1) this is (-1,1)/√2.
        Vector2 bisector = Vector2.Normalize(-e1 + e2);
        // span is the larger component of the unit bisector. Moving size/2/span along it puts an
        // axis-aligned post's corner on the polygon corner: in the example, size/2/0.707 along
        // (-1,1)/√2 offsets the centre by (-size/2, size/2). BarnFrameW·size then pulls the post
        // back toward the corner.
        double span = Math.Max(Math.Abs(bisector.X), Math.Abs(bisector.Y));
        Vector2 c = corner + bisector * (float)(size / 2 / span - BarnFrameW * size);
        parts.Add(BoxMesh(V3(c.X - size / 2, c.Y - size / 2, z0), V3(c.X + size / 2, c.Y + size / 2, z1)));
    }
    return parts;
}

private static List<Tm> SocketParts(BuildSpec b)
{
    // protr is b.H plus the peg height plus one fit clearance; the same fit value is handed on to
    // KeyBlocks.
    double fit = b.M("pegFit"), protr = b.H + b.M("pegH") + fit;
    return KeyBlocks(b, fit, protr);
}

// Trim, shutters, door leaves and posts, sills, and glazing bars for one opening.
private static List<Tm> HoleParts(BuildSpec b, WallHole h)
{
    var parts = new List<Tm>();
    string window = b.S("window");
    // Door leaves span depth fp..limitRecess, where fp is a BarnFrameW fraction of the recess d.
    double fw = b.M("frameW"), d = b.Recess;
    // ext lets door leaves and glazing bars run this far past the hole edges.
    double ext = 0.02 * b.K;
    double fp = BarnFrameW * d;
    double limitRecess = 0.5 * d;
    // With a minimum feature size, limitRecess rises to at least fp + Min but not past max(d,
    // d/2). With d = 1 and fp + Min = 0.7, it becomes min(max(0.5, 0.7), 1) = 0.7.
    if (b.Min > 0)
    {
        limitRecess = Math.Min(Math.Max(limitRecess, fp + b.Min), Math.Max(d, limitRecess));
    }

    // Only plain-style windows go without trim; doors always get it. The trim starts at a negative
    // depth of max(fw/2, 0.6·Min).
    if (window != "plain" || h.Door)
    {
        parts.AddRange(HoleTrim(b, h, fw, -Math.Max(fw / 2, 0.6 * b.Min), DoorFrameW * d));
    }

    // Shutters go only on plain rectangular house windows. Each is 45% of the hole width and sits
    // just outside the side trim, from depth -t to DoorFrameW·d.
    if (b.On("shutters") && b.House && h.Shape == "rect" && !h.Door && !h.Ribbon && !h.Dormer)
    {
        double sw = 0.45 * (h.U1 - h.U0), t = 0.03 * b.K;
        parts.Add(FBox(h.F, h.U0 - fw - sw, h.U0 - fw, h.Z0, h.Z1, -t, DoorFrameW * d));
        parts.Add(FBox(h.F, h.U1 + fw, h.U1 + fw + sw, h.Z0, h.Z1, -t, DoorFrameW * d));
    }

    if (h.Door)
    {
        double post = DoorPost(b);
        // Two-leaf doors split at mid and leave a post-wide gap for the centre post added after
        // the loop. With U0 = 0, U1 = 2 and post = 0.1, the leaves run 0-ext..0.95 and
        // 1.05..2+ext; a single leaf spans the hole plus ext each side.
        double mid = (h.U0 + h.U1) / 2;
        (double, double)[] leaves = h.TwoLeaf
            ? [(h.U0 - ext, mid - post / 2), (mid + post / 2, h.U1 + ext)]
            : [(h.U0 - ext, h.U1 + ext)];
        bool glass = b.On("glassDoor");
        // m is the glass-door frame member width and pb the push-bar height, each at least b.Min.
        double m = Math.Max(DoorFrameW * b.K, b.Min);
        double pb = Math.Max(PushBarW * b.K, b.Min);
        double z = (h.Z0 + h.Z1) / 2;
        // When the hole starts exactly at b.Found, the rail along h.Z0 grows to FloorT + m, so the
        // glazed part starts above the floor thickness.
        double topM = h.Z0 - b.Found < 1e-6 ? Math.Max(m, b.FloorT + m) : m;
        foreach (var (l, r) in leaves)
        {
            // A solid door is one box per leaf.
            if (!glass)
            {
                parts.Add(FBox(h.F, l, r, h.Z0, h.Z1 + ext, fp, limitRecess));
                continue;
            }

            // A glass leaf is two stiles, a member at h.Z1 and one at h.Z0, with the middle left
            // open. A push bar at mid-height spans inside the stiles' half widths and reaches
            // forward to -0.05·K.
            parts.Add(FBox(h.F, l, l + m, h.Z0, h.Z1 + ext, fp, limitRecess));
            parts.Add(FBox(h.F, r - m, r, h.Z0, h.Z1 + ext, fp, limitRecess));
            parts.Add(FBox(h.F, l + m, r - m, h.Z1 - m, h.Z1 + ext, fp, limitRecess));
            parts.Add(FBox(h.F, l + m, r - m, h.Z0, h.Z0 + topM, fp, limitRecess));
            parts.Add(FBox(h.F, l + m / 2, r - m / 2, z - pb / 2, z + pb / 2, -0.05 * b.K, limitRecess));
        }

        if (h.TwoLeaf)
        {
            // The centre post fills the gap left at mid and stands forward to -0.05·K like the
            // push bars.
            parts.Add(FBox(h.F, mid - post / 2, mid + post / 2, h.Z0, h.Z1 + ext, -0.05 * b.K, limitRecess));
        }
    }
    else
    {
        if (b.On("sills") && h.Shape == "rect")
        {
            // The sill spans the trim width under the hole, fw tall, projecting by sillOut and
            // reaching back half the recess.
            parts.Add(FBox(h.F, h.U0 - fw, h.U1 + fw, h.Z0 - fw, h.Z0, -b.M("sillOut"), 0.5 * d));
        }

        if (b.On("glazing"))
        {
            // The bars sit at the back of the opening: from wallT - glazeD to wallT in hollow
            // walls, otherwise from d - glazeD to d + ext.
            double mw = b.M("glazeW"), back = b.On("hollow") ? b.M("wallT") : d;
            double bar0 = back - b.M("glazeD"), bar1 = b.On("hollow") ? back : back + ext;
            void Vert(double x) => parts.Add(FBox(h.F, x - mw / 2, x + mw / 2, h.Z0 - ext, h.Z1 + ext, bar0, bar1));
            void Horiz(double z) => parts.Add(FBox(h.F, h.U0 - ext, h.U1 + ext, z - mw / 2, z + mw / 2, bar0, bar1));
            // StyleVert drops style-driven verticals on ribbon windows, which get their own evenly
            // spaced mullions below.
            void StyleVert(double x)
            {
                if (!h.Ribbon)
                {
                    Vert(x);
                }
            }

            double midU = (h.U0 + h.U1) / 2, midZ = (h.Z0 + h.Z1) / 2;
            // Plain or unlisted window styles add no bars here.
            switch (window)
            {
                case "doubleHung":
                    Horiz(midZ);
                    break;
                case "casement":
                    StyleVert(midU);
                    break;
                case "framed":
                    StyleVert(midU);
                    Horiz(midZ);
                    break;
                case "arched":
                    Vert(midU);
                    // The arched transom sits one hole width below... no, half the hole width
                    // below the top: a hole 1 wide and 3 tall starting at Z0 = 0 gets it at z =
                    // 2.5.
                    Horiz(h.Z1 - (h.U1 - h.U0) / 2);
                    break;
                case "grid":
                    // panesX columns need panesX - 1 bars; with panesX = 3 over U 0..3, the bars
                    // land at 1 and 2. A count of 1 or less adds none.
                    for (int i = 1; i < b.V.I("panesX"); i++)
                    {
                        StyleVert(h.U0 + (h.U1 - h.U0) * i / b.V.I("panesX"));
                    }

                    for (int j = 1; j < b.V.I("panesY"); j++)
                    {
                        Horiz(h.Z0 + (h.Z1 - h.Z0) * j / b.V.I("panesY"));
                    }

                    break;
                case "round":  // Wheel: centre spokes.
                    Vert(midU);
                    Horiz(midZ);
                    break;
            }

            if (h.Ribbon)
            {
                // Roughly one division per ribbonSpacing, at least one. Width 5 with spacing 2
                // rounds 2.5 to 2 (Math.Round rounds halves to even), giving a single mullion at
                // the midpoint.
                int divs = Math.Max(1, (int)Math.Round((h.U1 - h.U0) / b.M("ribbonSpacing")));
                for (int i = 1; i < divs; i++)
                {
                    Vert(h.U0 + (h.U1 - h.U0) * i / divs);
                }
            }
        }
    }

    return parts;
}

// Trim around a hole: four members around a rectangle (no bottom member under a door at
// ground level); other shapes get a band around the hole with the opening cut back out.
private static List<Tm> HoleTrim(BuildSpec b, WallHole h, double fw, double d0, double d1)
{
    var parts = new List<Tm>();
    if (h.Shape == "rect")
    {
        // ground is false only for a door whose bottom is at height zero. Such a door loses the
        // bottom member, and its side members stop at h.Z0.
        bool ground = !h.Door || h.Z0 > 1e-6;
        double bottom = ground ? h.Z0 - fw : h.Z0;
        // The side members run the full height including the top trim, while the top and bottom
        // members fill only between them, so the corners are not doubled.
        parts.Add(FBox(h.F, h.U0 - fw, h.U0, bottom, h.Z1 + fw, d0, d1));
        parts.Add(FBox(h.F, h.U1, h.U1 + fw, bottom, h.Z1 + fw, d0, d1));
        if (ground)
        {
            parts.Add(FBox(h.F, h.U0, h.U1, h.Z0 - fw, h.Z0, d0, d1));
        }

        parts.Add(FBox(h.F, h.U0, h.U1, h.Z1, h.Z1 + fw, d0, d1));
        return parts;
    }

    var band = ToManifold(Prism(h.F, HoleRing(h, fw), d0, d1));
    // The core prism overshoots the band by b.K at each end, so the difference leaves no skin
    // across the opening.
    var core = ToManifold(Prism(h.F, HoleRing(h), d0 - b.K, d1 + b.K));
    if (band == null || core == null)
    {
        throw new InvalidOperationException("Could not build a window trim.");
    }

    var trim = band.Difference(core);  // The hole opening stays clear.
    // An errored or triangle-less difference is treated as failure rather than returning an empty
    // trim.
    if (trim.Status() != Error.NoError || trim.NumTri() == 0)
    {
        throw new InvalidOperationException("Could not build a window trim.");
    }

    parts.Add(FromManifold(trim));
    return parts;
}

// Porch: deck slab, sloping roof slab, and posts.
private static List<Tm> PorchParts(BuildSpec b)
{
    // Porch positions run along the first wall face, with a full porch spanning 0 to b.W.
    WallFrame wf = WallFaces(b)[0].F;
    double K = b.K, hw = b.W / 2, d = b.M("porchDepth"), slab = 0.15 * K;
    bool full = b.On("porchFull");
    // half is half the porch width: half the door plus a 0.6·K margin. For double doors the / 2
    // applies only to 0.12·K, so the term is doorW + 0.06·K.
    double half = (b.On("doubleDoor") ? b.M("doorW") + DoorPostW * K / 2 : b.M("doorW") / 2) + 0.6 * K;
    double x0 = full ? 0 : hw - half, x1 = full ? b.W : hw + half;
    // The deck top is at least 0.15·K even without a foundation.
    double slabTop = Math.Max(b.Found, 0.15 * K);
    // roofFoot is the top of a ground-floor window (sill plus window height, or width for round
    // windows). The porch roof's wall-side underside clears both that window top and the door
    // head, each by a margin.
    double roofFoot = b.Found + b.M("sillH") + (b.S("window") == "round" ? b.M("windowW") : b.M("windowH"));
    double roofTop = Math.Max(b.Found + b.M("doorH") + BarnFrameW * K, roofFoot + SlideOverlap * K);
    // The roof slab falls SlideOverlap·d over the porch depth, and outerRailTop is its underside
    // at the outer edge.
    double roofDip = SlideOverlap * d;
    double outerRailTop = roofTop - roofDip;
    double railMin = 0.05 * K;
    // The deck runs from the wall face out to -d and back to railMin. The roof slab is a
    // four-point (depth, z) outline, slab thick, swept from x0 to x1.
    var parts = new List<Tm>
    {
        FBox(wf, x0, x1, 0, slabTop, -d, railMin),
        SlabAlong(wf, [
            P2(railMin, roofTop + slab),
            P2(-d, outerRailTop + slab),
            P2(-d, outerRailTop),
            P2(railMin, roofTop),
        ], x0, x1),
    };
    double postMin = x0 + BarnFrameW * K, postMax = x1 - BarnFrameW * K;
    // Posts stand at most about 3·K apart, with at least two; a 7·K span gives ceil(7/3) + 1 = 4
    // posts.
    int posts = Math.Max(2, (int)Math.Ceiling((postMax - postMin) / (3 * K)) + 1);
    // postZ adds the slab's rise across the post's 0.25·K depth, plus 0.02·K, to the outer
    // underside, so the posts reach into the sloping slab over their whole depth.
    double postZ = outerRailTop + 0.25 * K * roofDip / d + 0.02 * K;
    for (int i = 0; i < posts; i++)
    {
        double x = postMin + i * (postMax - postMin) / (posts - 1);
        parts.Add(FBox(wf, x - PushBarW * K, x + PushBarW * K, 0, postZ, -d + DoorFrameW * K, -d + 0.25 * K));
    }

    return parts;
}

private static Tm ChimneyStack(BuildSpec b, double zb, List<Tm> roof)
{
    double M(string key) => b.M(key);
    double K = b.K;
    double cw = M("chimneyW"), reach = 0.5 * M("wallT");
    // By default the stack is centred in width at 70% of the depth; left or right moves it to that
    // side, half a wall thickness in.
    double cx = b.W / 2, cy = b.D / 2;
    switch (b.S("chimney"))
    {
        case "left":
            cx = reach + cw / 2;
            break;
        case "right":
            cx = b.W - reach - cw / 2;
            break;
        default:
            cy = 0.7 * b.D;
            break;
    }

    // The top is chimneyH above the highest vertex of every roof part passed in, including dormers
    // when RoofParts added them first.
    double top = roof.SelectMany(t => t.P).Max(p => p.Z) + M("chimneyH");
    double inset = Math.Max(DoorFrameW * K, b.Min);
    Tm full = BoxMesh(V3(cx - cw / 2, cy - cw / 2, zb), V3(cx + cw / 2, cy + cw / 2, top));
    // The core is inset on all four sides and extends inset beyond both ends of the stack.
    Tm core = BoxMesh(V3(cx - cw / 2 + inset, cy - cw / 2 + inset, zb - inset), V3(cx + cw / 2 - inset, cy + cw / 2 - inset, top + inset));
    return Carve(full, [core], "the chimney");
}

// Roof.

private static string RoofStyle(BuildSpec b)
{
    // An explicit roof choice wins; auto maps the building type to a style, and unlisted types get
    // flat.
    string r = b.S("roof");
    if (r != "auto")
    {
        return r;
    }

    return b.S("type") switch
    {
        "modernHouse" => "shed",
        "olderHouse" or "cottage" or "backyardShed" or "carGarage" => "gable",
        "quonsetHut" => "barrel",
        _ => "flat",
    };
}

// The little gabled dormers that break a gable roof: a count of 0 disables them.
private static bool HasDormers(BuildSpec b)
    => !b.HalfRound && b.V.Has("dormers") && b.V.I("dormers") > 0 && RoofStyle(b) == "gable";

// Dormer body and window widths, window height, slope run, the window's rise above the dormer foot,
// the foot (wall dip), wall and peak heights.
private readonly record struct DormerSpec(double BodyW, double WindowW, double Wh, double Run, double Gap, double Foot, double Wall, double Peak);

// Geometry only: dormer widths, window height, slope run, wall dip, wall and peak heights.
private static DormerSpec DormerGeom(BuildSpec b)
{
    // Round windows make the dormer window as tall as it is wide.
    double K = b.K, dw = b.M("dormerW"), wh = b.S("window") == "round" ? dw : b.M("dormerH");
    double pr = b.M("frameW");
    // ww widens dw by the frame width plus SlideOverlap·K on each side.
    double ww = dw + 2 * (pr + SlideOverlap * K);
    double sr = pr + DoorFrameW * K, il = pr + BarnFrameW * K;
    // The main slope is capped at 55 degrees, as in RoofSolids, and the dormer's own pitch at 40.
    double hw = b.D / 2, t = Math.Tan(Math.Min(b.V.N("pitch"), 55) * Math.PI / 180);
    double sh = Math.Min(b.V.N("pitch"), 40) * Math.PI / 180;
    // ov is the height the dormer needs above its foot, including half its own gable rise. run is
    // capped at SlideOverlap of the half-depth and shortened until that height plus a
    // SlideOverlap·K margin fits under the ridge at slope t.
    double ov = sr + wh + il + ww / 2 * Math.Tan(sh);
    double run = Math.Min(SlideOverlap * hw, hw - (ov + SlideOverlap * K) / t);  // Ridge clearance.
    double dip = run * t;
    // wall is the roof rise at run plus the sill, window and lintel allowances; the peak adds half
    // ww times the dormer slope.
    double wall = dip + sr + wh + il;
    return new DormerSpec(ww, dw, wh, run, sr, dip, wall, wall + ww / 2 * Math.Tan(sh));
}

// Gable dormers spread along a pitched roof on the front, back or both slopes: each is a small
// tent joined to the roof, with a window carved into the tent's gable face.
private static List<Tm> WithDormers(BuildSpec b, double zb, List<Tm> roof)
{
    var dm = DormerGeom(b);
    double K = b.K, d0 = zb + SlideOverlap * K, run = dm.Run;
    int n = b.V.I("dormers");
    string side = b.S("dormerSide");
    string window = b.S("window");
    string style = window switch { "arched" => "arch", "round" => "circle", _ => "rect" };
    var wfs = WallFaces(b);
    var gFaces = new List<WallFrame>();
    // dormerSide front uses face 0 only and back uses face 1 only; any other value uses both.
    if (side != "back")
    {
        gFaces.Add(wfs[0].F);
    }

    if (side != "front")
    {
        gFaces.Add(wfs[1].F);
    }

    var parts = new List<Tm>(roof);
    var holes = new List<WallHole>();
    foreach (var wf in gFaces)
    {
        // Each dormer frame is the slope's wall frame moved run along its depth axis Ed.
        var df = new WallFrame(wf.O + wf.Ed * (float)run, wf.Eu, wf.Ed);

        for (int i = 0; i < n; i++)
        {
            // Dormers are spaced at (i + 0.5)/n of the width: n = 2 on width 10 gives centres 2.5
            // and 7.5.
            double u = b.W * (i + 0.5) / n;
            double base0 = d0 + dm.Foot, base1 = d0 + dm.Wall;
            // The outline dips DoorFrameW·K below base0, rises vertically to base1 and peaks at d0
            // + Peak. It is extruded from the set-back frame to DoorFrameW·K past the half-depth.
            var gpts = new List<Vector2>
            {
                P2(u - dm.BodyW / 2, base0 - DoorFrameW * K), P2(u + dm.BodyW / 2, base0 - DoorFrameW * K),
                P2(u + dm.BodyW / 2, base1), P2(u, d0 + dm.Peak), P2(u - dm.BodyW / 2, base1),
            };
            parts.Add(Prism(df, gpts, 0, b.D / 2 + DoorFrameW * K - run));
            double zlow = base0 + dm.Gap;
            // Each window hole is WindowW wide and Wh tall, starting Gap above base0.
            holes.Add(new WallHole(df, style, u - dm.WindowW / 2, u + dm.WindowW / 2, zlow, zlow + dm.Wh, false, false, false, true));
        }
    }

    // The tents are unioned with the roof parts first, so the window prisms cut the merged solid.
    var tents = UnionParts(parts) ?? throw new InvalidOperationException("Could not build the dormers.");
    // Each cutting prism runs from -K to b.HoleDepth in its dormer's frame.
    Tm solid = Carve(tents, [.. holes.Select(h => Prism(h.F, HoleRing(h), -K, b.HoleDepth))], "the dormer windows");
    var result = new List<Tm> { solid };
    foreach (var h in holes)
    {
        // Dormer windows get trim, sills and glazing from the same HoleParts used for wall
        // openings.
        result.AddRange(HoleParts(b, h));
    }

    return result;
}

private static List<Tm> RoofParts(BuildSpec b, double zb)
{
    // Order matters: dormers replace the roof list before the chimney measures its top from it,
    // and rooftop units go only on flat roofs.
    var fp = RoofFootprint(b);
    var solid = RoofSolids(b, zb, fp.X0, 0, fp.Span, b.D);
    if (HasDormers(b))
    {
        solid = WithDormers(b, zb, solid);
    }

    if (b.House && b.S("chimney") != "none")
    {
        solid.Add(ChimneyStack(b, zb, solid));
    }

    if (RoofStyle(b) == "flat")
    {
        solid.AddRange(RooftopUnitParts(b, zb, fp.X0, 0, fp.Span, b.D));
    }

    return solid;
}

private static List<Tm> RooftopUnitParts(BuildSpec b, double zb, double x0, double y0, double w, double d)
{
    var parts = new List<Tm>();
    int n = b.V.I("rooftopUnits");
    // deck equals the flat roof's top, c + slab in RoofSolids.
    double K = b.K, deck = zb + SlideOverlap * K + b.M("slab");
    double uw = 2 * K, uh = 1.4 * K;
    // Along the roof's longer side, so the units line up along the building.
    bool across = w >= d;
    double len = across ? w : d;
    double cx = x0 + w / 2, cy = y0 + d / 2;
    // No units are added when the count is zero or the roof's narrow side is under 4·K.
    if (n <= 0 || (across ? d : w) < 4 * K)
    {
        return parts;  // Too narrow to hold them.
    }

    for (int i = 0; i < n; i++)
    {
        // Units are spaced evenly along the long side about its centre: n = 2 on len 12 gives
        // offsets -2 and 2.
        double along = (i + 1) * len / (n + 1) - len / 2;
        double ux = across ? cx + along : cx, uy = across ? cy : cy + along;
        // Each unit is 2·K in x by 1.4·K in y whichever way they line up, and runs from 0.05·K
        // below the deck to 1·K above it.
        parts.Add(BoxMesh(V3(ux - uw / 2, uy - uh / 2, deck - 0.05 * K), V3(ux + uw / 2, uy + uh / 2, deck + 1 * K)));
    }

    return parts;
}

/// <summary>
/// Covers the whole b.W by b.D footprint.
/// </summary>
private static List<Tm> RoofSolids(BuildSpec b, double zb) => RoofSolids(b, zb, 0, 0, b.W, b.D);

// The roof over the footprint rectangle x0..x0+w by y0..y0+d, eaves on the walls. Pitched
// roofs are built centred on the origin, widened by the overhang, and then moved into place.
private static List<Tm> RoofSolids(BuildSpec b, double zb, double x0, double y0, double w, double d)
{
    // c is the eave line, SlideOverlap·K above the wall top zb.
    double c = zb + SlideOverlap * b.K, ov = b.M("overhang");

    // A profile extruded from -half to half along the frame's depth axis.
    Tm Ext(WallFrame u, List<Vector2> profile, double half) => Prism(u, profile, -half, half);

    string style = RoofStyle(b);
    if (style == "flat")
    {
        // A flat roof is one slab from zb to c + slab, widened by the overhang all round and
        // placed directly, without the centring used below.
        var flat = new List<Tm> { BoxMesh(V3(x0 - ov, y0 - ov, zb), V3(x0 + w + ov, y0 + d + ov, c + b.M("slab"))) };
        if (b.On("parapet"))
        {
            // Rim receives a height range from 0.05·K under the slab top to parapetH above it.
            flat.AddRange(Rim(b, x0, y0, w, d, 0, BarnFrameW * b.K, c + b.M("slab") - 0.05 * b.K, c + b.M("slab") + b.M("parapetH")));
        }

        return flat;
    }

    double A = d / 2 + ov, bw = w / 2 + ov;  // profile half-extents (outer edges)
    // Pitch is capped at 55 degrees; t is the rise per unit run.
    double pitch = b.V.N("pitch"), t = Math.Tan(Math.Min(pitch, 55) * Math.PI / 180);
    var crossU = new WallFrame(Vector3.Zero, Vector3.UnitY, Vector3.UnitX);   // profile across the depth, run along the width
    var along = new WallFrame(Vector3.Zero, Vector3.UnitX, Vector3.UnitY);  // profile across the width, run along the depth
    // How far the roof may drop below the wall top.
    double maxFlare = Math.Max(0, SlideOverlap * b.K - Math.Max(b.Min, DoorFrameW * b.K));
    // Without detachRoof, this term places no cap on the drop.
    double detachDrop = b.On("detachRoof") ? maxFlare : double.MaxValue;
    double Sl(double s) => ov > 0 ? Math.Min(s, maxFlare / ov) : s;  // Keeps the overhang's drop within maxFlare.
    double lift = 0;
    // HW and ZHW are the bare half-depth and half-width, for outlines that Flared widens itself.
    double HW = d / 2, ZHW = w / 2;
    Tm roof;
    switch (style)
    {
        case "gable":
            {
                roof = GableRoof(crossU, along, w / 2, A, bw, zb, c, t, ov);
                // lift is the slope's drop across the overhang, applied after the switch to sink
                // the roof.
                lift = ov * t;
                break;
            }

        case "shed":
            {
                // Shed roofs cap the pitch at 20 degrees.
                var tm = Math.Tan(Math.Min(pitch, 20) * Math.PI / 180);
                roof = Ext(crossU, ShedProfile(A, zb, c, tm), bw);
                lift = ov * tm;
                break;
            }

        case "hip":
            {
                // Hip intersects a gable across the depth with one across the width, each at slope
                // t over its own half-span, so all four sides slope.
                roof = Meet(Ext(crossU, Gable(A, zb, c, A * t), bw), Ext(along, Gable(bw, zb, c, bw * t), A));
                lift = ov * t;
                break;
            }

        case "pyramid":
            {
                // Both gables share rise r, so the along slope is r/bw; with A = 5, bw = 7 and t =
                // 1, that is 5/7. Each gable sinks by its own overhang drop (lo, lo2), capped by
                // detachDrop and zb. z0x sets both bases below either drop.
                double r = A * t;
                double lo = Math.Min(Math.Min(ov * t, detachDrop), Math.Max(0, zb));
                double lo2 = Math.Min(Math.Min(ov * r / bw, detachDrop), Math.Max(0, zb));
                double loX = Math.Max(lo, lo2);
                double z0x = zb - lo - lo2 - 1;  // low base for both profiles
                var across = Ext(crossU, Gable(A, z0x, c, r), bw).Xf(Matrix4x4.CreateTranslation(0, 0, (float)-lo));
                var alongR = Ext(along, Gable(bw, z0x, c, r), A).Xf(Matrix4x4.CreateTranslation(0, 0, (float)-lo2));
                roof = Meet(across, alongR);
                // The first cut removes everything below the lower eave; the second hollows the
                // footprint under the wall top.
                roof = Subtract(roof, BoxMesh(V3(-bw - 1, -A - 1, z0x - loX - 1), V3(bw + 1, A + 1, zb - loX)));
                roof = Subtract(roof, BoxMesh(V3(-w / 2, -d / 2, zb - loX - 1), V3(w / 2, d / 2, zb)));
                break;
            }

        case "gambrel":
            {
                // Gambrel, mansard and barrel keep lift at 0. Flared adds their overhang, dropped
                // at most maxFlare.
                var across = Ext(crossU, Flared(Gambrel(HW, zb, c, t), HW, ov, zb, c, Sl(t)), bw);
                var alongR = Ext(along, Flared(Gambrel(ZHW, zb, c, t), ZHW, ov, zb, c, Sl(t)), A);
                roof = Meet(across, alongR);
                break;
            }

        case "mansard":
            {
                // Mansard profiles met from both directions: a steep lower slope to the break, a flat deck above.
                var across = Ext(crossU, Flared(Mansard(HW, zb, c), HW, ov, zb, c, Sl(t)), bw);
                var alongR = Ext(along, Flared(Mansard(ZHW, zb, c), ZHW, ov, zb, c, Sl(t)), A);
                roof = Meet(across, alongR);
                break;
            }

        case "barrel":
            {
                // An arched vault across the width, running along the depth.
                double sl = Math.Min(t, 1);
                var alongSpan = sl >= 1 ? 1 : Math.Min(1, 2 * sl / (1 - sl * sl));
                roof = Ext(along, Flared(Barrel(ZHW, zb, c, ZHW * sl), ZHW, ov, zb, c, Sl(alongSpan)), A);
                break;
            }

        default:
            throw new InvalidOperationException($"Unknown roof style '{style}'.");
    }

    // Lower the roof by its overhang's drop (capped) and clear the footprint beneath the wall top.
    if (lift > 0)
    {
        // lift is capped by detachDrop and by zb, so the roof never sinks below z = 0. The box
        // then clears what sank into the footprint under the wall top.
        lift = Math.Min(Math.Min(lift, detachDrop), Math.Max(0, zb));
        roof = roof.Xf(Matrix4x4.CreateTranslation(0, 0, (float)-lift));
        roof = Subtract(roof, BoxMesh(V3(-w / 2, -d / 2, zb - lift - 1), V3(w / 2, d / 2, zb)));
    }

    // The pitched roof was built around the origin; this moves it to the footprint's centre.
    return new List<Tm> { roof.Xf(Matrix4x4.CreateTranslation((float)(x0 + w / 2), (float)(y0 + d / 2), 0)) };
}

private static List<Vector2> Flared(List<Vector2> p, double a, double ov, double zb, double c, double sl)
{
    // With no overhang, the same list comes back unchanged.
    if (ov <= 0)
    {
        return p;
    }

    // Widen the profile by the overhang, its outer edges dropped by ov * sl.
    double hf = a + ov, drop = ov * sl;
    // p must start with its two base points and then its right eave (a, c). The outline steps out
    // to hf, dropped by ov·sl, rises from (hf, c - drop) back to p[2], follows the top, and
    // mirrors on the left. For a = 5, ov = 1 and sl = 0.5: hf = 6 and drop = 0.5.
    var e = new List<Vector2> { p[0], p[1], P2(hf, zb - drop), P2(hf, c - drop) };
    e.AddRange(p.Skip(2));  // top edge
    e.Add(P2(-hf, c - drop));
    e.Add(P2(-hf, zb - drop));
    return e;
}

/// <summary>
/// The base is at zb, the walls rise to eave c, and the apex is rise above c at 0.
/// </summary>
private static List<Vector2> Gable(double a, double zb, double c, double rise) =>
    [P2(-a, zb), P2(a, zb), P2(a, c), P2(0, c + rise), P2(-a, c)];

// A profile widened by the overhang on both sides above the eave, up to the ridge height.
private static List<Vector2> Rake(double a, double ov, double zb, double eave, double ridge) =>
    [P2(-a, zb), P2(a, zb), P2(a, eave), P2(a + ov, eave), P2(a + ov, ridge),
     P2(-a - ov, ridge), P2(-a - ov, eave), P2(-a, eave)];

// A gable roof: the sloped prism clipped to the rake outline, its overhang beyond the gable
// walls trimmed to a thinner wing, plus solid strips under the eave overhangs.
private static Tm GableRoof(WallFrame across, WallFrame along, double hw, double a, double bw, double zb, double eave, double s, double ov)
{
    // The wing is the gable lowered by half the overhang measured square to the slope; sec
    // converts that into a vertical drop, and aEx is where the lowered slope reaches eave height.
    // With s = 1, ov = 1 and a = 5: drop 0.5, sec ≈ 1.414, aEx ≈ 4.29.
    double drop = 0.5 * ov, sec = Math.Sqrt(1 + s * s);
    double aEx = a - drop * sec / s, eEx = eave + a * s - drop * sec;
    var wing = new List<Vector2> { P2(-aEx, zb - 1), P2(aEx, zb - 1), P2(aEx, eave), P2(0, eEx), P2(-aEx, eave) };
    // The rake limits the roof to the walls' ±hw below the eave but lets it reach hw + ov above
    // it.
    var r = Meet(
        Prism(across, Gable(a, zb, eave, a * s), -bw, bw),
        Prism(along, Rake(hw, ov, zb, eave, eave + a * s), -a, a));
    // Beyond each gable wall, the wing is cut away, leaving a shell half an overhang thick
    // measured square to the slope.
    r = Subtract(r, Prism(across, wing, hw, bw + 1));
    r = Subtract(r, Prism(across, wing, -bw - 1, -hw));

    // Solid strips under both eave overhangs, up to the eave line.
    double hr = a - ov;
    var parts = new List<Tm>
    {
        r,
        BoxMesh(V3(-bw, hr, zb), V3(bw, a, eave)),
        BoxMesh(V3(-bw, -a, zb), V3(bw, -hr, eave))
    };
    return UnionParts(parts) ?? throw new InvalidOperationException("Could not build the roof.");
}

private static List<Vector2> Barrel(double a, double zb, double c, double rise)
{
    // A circular arc from eave level to the crown.
    double r = (a * a + rise * rise) / (2 * rise), cy = c + rise - r;
    int n = 24;
    double half = Math.Asin(Math.Min(1, a / r));
    var p = new List<Vector2> { P2(-a, zb), P2(a, zb), P2(a, c) };
    // The n - 1 interior points run from angle +half to -half, right to left, continuing the
    // outline after (a, c).
    for (int i = 1; i < n; i++)
    {
        double th = (half - 2 * half * i / n);
        p.Add(P2(r * Math.Sin(th), cy + r * Math.Cos(th)));
    }

    p.Add(P2(-a, c));
    return p;
}

/// <summary>
/// The top rises in a straight line from top at -a to top + 2a·t at +a.
/// </summary>
private static List<Vector2> ShedProfile(double a, double zb, double top, double t) =>
    [P2(-a, zb), P2(a, zb), P2(a, top + 2 * a * t), P2(-a, top)];

private static List<Vector2> Gambrel(double a, double zb, double top, double s)
{
    // Gambrel: a 65 degree lower pitch up to the knee, then slope `s` to the ridge; `top` is the eave.
    double steep = 0.4 * a, kneeZ = top + steep * Math.Tan(65 * Math.PI / 180);
    double ridge = kneeZ + (a - steep) * s;
    return [P2(-a, zb), P2(a, zb), P2(a, top), P2(a - steep, kneeZ), P2(0, ridge), P2(steep - a, kneeZ), P2(-a, top)];
}

private static List<Vector2> Mansard(double a, double zb, double top)
{
    // Mansard: a steep lower slope up to a flat deck; `top` is the eave.
    double hOut = 0.9 * a, kOut = 0.7 * a;
    return [P2(-a, zb), P2(a, zb), P2(a, top), P2(kOut, top + hOut), P2(-kOut, top + hOut), P2(-a, top)];
}

/// <summary>
/// Meet and Subtract run ManifoldSharp intersection and difference through Combine.
/// </summary>
private static Tm Meet(Tm a, Tm b) => Combine(a, b, (x, y) => x.Intersection(y));

private static Tm Subtract(Tm a, Tm b) => Combine(a, b, (x, y) => x.Difference(y));

// Clips each part to the slab xMin..xMax, dropping parts left empty.
private static List<Tm> ClipX(List<Tm> parts, double xMin, double xMax)
{
    // The cutter spans ±1000 in y and z, so only x is limited; any conversion or boolean failure
    // throws.
    var cutter = ToManifold(BoxMesh(V3(xMin, -1000, -1000), V3(xMax, 1000, 1000))) ?? throw new InvalidOperationException("Could not build the roof.");
    var output = new List<Tm>();
    foreach (var part in parts)
    {
        var piece = (ToManifold(part) ?? throw new InvalidOperationException("Could not build the roof.")).Intersection(cutter);
        if (piece.Status() != Error.NoError)
        {
            throw new InvalidOperationException("Could not build the roof.");
        }

        // Parts wholly outside the slab return no triangles and are dropped.
        if (piece.NumTri() > 0)
        {
            output.Add(FromManifold(piece));
        }
    }

    return output;
}
}
