/*
 * Builds the solids of a model building. The house shell is a list of overlapping boxes: the wall
 * box, the garage wing, the plinth, and the rims for floor bands and cornice, plus lofted cornice
 * fillets. Window, door and garage openings are described as WallHole outlines. They are cut from
 * that shell in one batch by Carve, and CavityParts hollows it. Each facade is a WallFrame whose
 * "along" axis runs counter-clockwise seen from above and whose "into" axis points inward. 2D (u,
 * v) outlines become solids through Loft or Prism, which triangulate their caps by ear clipping. A
 * detached roof is seated flat on the wall top and gets sockets for the PegParts; a detached flat
 * roof instead becomes a plug that fits the DeckRim opening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ManifoldSharp;

namespace lorveTra;

// Building pieces: the roof, the wall shell and its openings, the garage wing, cavities and key blocks.
public static partial class Generators {
    /// <summary>
    /// Returns null when the roof stays on the walls, so callers get no separate roof piece.
    /// </summary>
    private static EditMesh BuildingRoof(GenValues v) {
        var b = new BuildSpec(v);
        if (!Detached(b)) return null;
        if (DeckRoof(b)) {
            // the flat roof is cut down to the plug that sits in the deck opening
            var plug = Meet(UnionParts(RoofParts(b, b.H - SlideOverlap * b.K), false)
                ?? throw new InvalidOperationException("Could not build the roof."), DeckBox(b, b.M("pegFit"), b.H));
            // The plug's DeckBox is inset by pegFit more than the opening that DeckRim cuts with
            // fit 0, so the plug clears the opening by pegFit on every side.
            return Finish(plug.P, plug.I, 30f);
        }
        var roof = SeatRoof(UnionParts(RoofParts(b, b.H), false)
            ?? throw new InvalidOperationException("Could not build the roof."), b.H);
        // The sockets receive the pegs that PegParts stands on the wall tops.
        if (b.On("pegs")) roof = Carve(roof, SocketParts(b), what: "the roof sockets");
        return Finish(roof.P, roof.I, 30f);
    }

    // Everything of the roof below the wall top is cut away, so it rests on a flat seat.
    private static Tm SeatRoof(Tm roof, double zb) => Subtract(roof, BoxMesh(V3(-10000, -10000, zb - 1000), V3(10000, 10000, zb)));

    // The four facades, each as a WallFrame (origin, along the wall, into the wall), with its length
    // and the option that switches its windows on
    private static List<WallFace> WallFaces(BuildSpec b) => [
        new(new WallFrame(Vector3.Zero, Vector3.UnitX, Vector3.UnitY), b.W, Front: true, Back: false, "winFront"),
        new(new WallFrame(V3(b.W, b.D, 0), -Vector3.UnitX, -Vector3.UnitY), b.W, Front: false, Back: true, "winBack"),
        new(new WallFrame(V3(0, b.D, 0), -Vector3.UnitY, Vector3.UnitX), b.D, Front: false, Back: false, "winLeft"),
        new(new WallFrame(V3(b.W, 0, 0), Vector3.UnitY, -Vector3.UnitX), b.D, Front: false, Back: false, "winRight"),];

    private static Vector3 V3(double x, double y, double z) => new((float)x, (float)y, (float)z);
    private static Vector2 P2(double x, double y) => new((float)x, (float)y); // 2D wall coordinates: x = u (along), y = v
    /// <summary>
    /// Never narrower than b.Min. For example, with K = 1 and Min = 0.2 the post is 0.2 rather than
    /// 0.12.
    /// </summary>
    private static double DoorPost(BuildSpec b) => Math.Max(DoorPostW * b.K, b.Min); // narrow post flanking each door

    // planar rim ring between outer (grow) and inner (grow - thick) rectangular
    // boundaries, four overlapping boxes
    private static IEnumerable<Tm> Rim(BuildSpec b, double grow, double thick, double z0, double z1)
        => Rim(b, 0, 0, b.W, b.D, grow, thick, z0, z1);

    /// <summary>
    /// The two y strips span the full outer width, corners included. The x strips only fill between
    /// them, so each corner is covered once.
    /// </summary>
    private static IEnumerable<Tm> Rim(BuildSpec b, double x0, double y0, double w, double d, double grow, double thick, double z0, double z1) {
        // x1 and y1 are taken from the unmoved x0 and y0 before those are pushed out by grow. For
        // example, x0 = 0, w = 10, grow = 0.5 gives x from -0.5 to 10.5.
        var x1 = x0 + w + grow; var y1 = y0 + d + grow; x0 -= grow; y0 -= grow;
        yield return BoxMesh(V3(x0, y0, z0), V3(x1, y0 + thick, z1));               // y- face strip
        yield return BoxMesh(V3(x0, y1 - thick, z0), V3(x1, y1, z1));               // y+ face strip
        yield return BoxMesh(V3(x0, y0 + thick, z0), V3(x0 + thick, y1 - thick, z1)); // x- face strip
        yield return BoxMesh(V3(x1 - thick, y0 + thick, z0), V3(x1, y1 - thick, z1)); // x+ face strip
    }

    private static List<Tm> ShellParts(BuildSpec b) {
        // bands, cornice and plinth are rims that overlap the wall box, so the union stays one solid
        var parts = new List<Tm> { BoxMesh(Vector3.Zero, V3(b.W, b.D, b.H)) };
        // The wing box touches the wall box along x = 0 or x = W, so the union joins them.
        if (HasGarage(b)) parts.Add(GarageWing(b));
        double pl = b.M("plinthOut");
        // The plinth exists only when both the foundation height and plinthOut are positive; it
        // rises from the ground to Found.
        if (b.Found > 0 && pl > 0) parts.Add(BoxMesh(V3(-pl, -pl, 0), V3(b.W + pl, b.D + pl, b.Found)));
        if (b.On("bands")) {
            double bandOut = b.M("bandOut"), bandH = 2 * bandOut;
            // Bands sit at the inner floor levels 1 to Floors-1, so a one-storey house gets none.
            // With grow = bandOut and thickness 2·bandOut, each band reaches bandOut outside the
            // wall and bandOut into it.
            for (var i = 1; i < b.Floors; i++) { double fz = b.Found + i * b.FH; parts.AddRange(Rim(b, bandOut, bandH, fz - bandOut, fz + bandOut)); }
        }
        if (b.On("cornice")) {
            double co = b.M("corniceOut");
            // Clamped so that a cornice taller than the house starts at the ground.
            double z0 = Math.Max(0, b.H - b.M("corniceH"));
            parts.AddRange(Rim(b, co, 2 * co, z0, b.H));
            // r ≤ co keeps the fillet within the cornice's outward reach, and r ≤ z0 keeps its
            // lowest point z0 - r at or above the ground.
            double fr = Math.Min(b.M("corniceFillet"), Math.Min(co, z0));
            if (fr > 0) parts.AddRange(CorniceFillets(b, fr, z0));
        }
        return parts;
    }

    // Under-cornice profile against the wall: a quarter-circle of radius r (8 chord segments) from the
    // wall up to the cornice's underside; extruded along every facade, mitred at both corners
    private static List<Tm> CorniceFillets(BuildSpec b, double r, double z0) {
        // With one segment the arc becomes the straight edge from (-r, z0) to (0, z0 - r), giving
        // a triangular section.
        int segs = b.S("corniceStyle") == "chamfer" ? 1 : 8; // bevel only: a single flat face
        var ring = new List<Vector2> { P2(0, z0) };
        for (var j = 0; j <= segs; j++) {
            double a = Math.PI / 2 * (1 - (double)j / segs);
            // The arc's centre is (-r, z0 - r), so it runs from (-r, z0) under the cornice to (0,
            // z0 - r) on the wall. It bulges toward the corner (0, z0), which makes the profile
            // non-convex.
            ring.Add(P2(-r + r * Math.Cos(a), z0 - r + r * Math.Sin(a)));
        }
        var parts = new List<Tm>();
        foreach (var face in WallFaces(b)) {
            // The new frame swaps the axes, so the profile's x is measured along the wall's depth
            // axis, where negative means outside the wall, and its extrusion runs along the
            // facade.
            var f = new WallFrame(face.F.O, face.F.Ed, face.F.Eu); // profile across the wall, extruded along it
            // For example, with r = 0.3 the outermost point runs from u = -0.3 to Length + 0.3,
            // while points on the wall face stay within 0 to Length. Neighbouring facades
            // therefore meet in a 45° mitre.
            double[] v = [.. ring.Select(p => (double)p.X)], d1 = [.. v.Select(x => face.Length - x)]; // each profile point runs past both corners by its own offset
            parts.Add(Loft(f, ring, v, d1));
        }
        return parts;
    }

    // Opening outline in the facade plane, grown by g on every side
    private static List<Vector2> HoleRing(WallHole h, double g = 0) {
        // span is the half-width and uc the centre of the opening along the wall.
        double span = (h.U1 - h.U0) / 2, uc = (h.U0 + h.U1) / 2; var ring = new List<Vector2>();
        switch (h.Shape) {
            case "arch":
                // The semicircle's centre sits span below Z1, so its top reaches exactly Z1. For
                // example, U0 = 2, U1 = 4, Z1 = 5 gives span 1 and a centre at (3, 4), with the
                // arc running from (4, 4) over (3, 5) to (2, 4).
                double sp = h.Z1 - span;
                ring.Add(P2(h.U0 - g, h.Z0 - g));
                ring.Add(P2(h.U1 + g, h.Z0 - g));
                // Angles 0 to π inclusive give 17 arc points. Growth widens the radius but keeps
                // the centre, so the top also moves up by g.
                for (var j = 0; j <= 16; j++) { double a = Math.PI * j / 16; ring.Add(P2(uc + (span + g) * Math.Cos(a), sp + (span + g) * Math.Sin(a))); }
                break;
            case "circle":
                // The circle's diameter is the opening width and its bottom sits at Z0, so Z1 is
                // ignored; WallHoles makes round windows as tall as they are wide.
                for (var j = 0; j < 32; j++) { double a = 2 * Math.PI * j / 32; ring.Add(P2(uc + (span + g) * Math.Cos(a), h.Z0 + span + (span + g) * Math.Sin(a))); }
                break;
            default:
                // The corners go counter-clockwise in (u, v), as in the other shapes.
                ring = [P2(h.U0 - g, h.Z0 - g), P2(h.U1 + g, h.Z0 - g), P2(h.U1 + g, h.Z1 + g), P2(h.U0 - g, h.Z1 + g)];
                break;
        }
        return ring;
    }

    private static Tm Prism(WallFrame f, IReadOnlyList<Vector2> ring, double d0, double d1)
        => Loft(f, ring, [.. Enumerable.Repeat(d0, ring.Count)], [.. Enumerable.Repeat(d1, ring.Count)]);

    // 2D outline in wall coordinates -> closed solid, each vertex running from its own depth d0 to d1
    private static Tm Loft(WallFrame f, IReadOnlyList<Vector2> ring, double[] d0, double[] d1) {
        var t = new Tm();
        var n = ring.Count;
        for (var j = 0; j < n; j++) t.Add(f.Map(ring[j].X, ring[j].Y, d0[j]));
        for (var j = 0; j < n; j++) t.Add(f.Map(ring[j].X, ring[j].Y, d1[j]));
        // The d0 cap is wound the reverse way of the d1 cap, so both face outward from the solid.
        foreach ((int a, int b, int c) in TriangulateRing(ring)) { t.Tri(a, c, b); t.Tri(n + a, n + b, n + c); }
        // Each ring edge j→k gives a quad of two triangles joining the two layers.
        for (var j = 0; j < n; j++) { var k = (j + 1) % n; t.Tri(j, k, n + k); t.Tri(j, n + k, n + j); }
        return t.Fix();
    }

    // Ear clipping for any simple ring - the fillet profile is non-convex.
    // Output inherits the ring's winding.
    private static List<(int, int, int)> TriangulateRing(IReadOnlyList<Vector2> ring) {
        int n = ring.Count;
        var tris = new List<(int, int, int)>();
        // Shoelace sum; only its sign is used, to pick the winding.
        double area = 0; for (var i = 0; i < n; i++) { var a = ring[i]; var c = ring[(i + 1) % n]; area += (double)a.X * c.Y - (double)c.X * a.Y; }
        // Multiplying by this sign makes Cross positive at convex corners whatever the ring's
        // winding, so one test serves both.
        double sign = area >= 0 ? 1 : -1; // +1 counter-clockwise, -1 clockwise
        var idx = Enumerable.Range(0, n).ToList();
        while (idx.Count > 3) {
            int m = idx.Count, ear = -1;
            for (var i = 0; i < m && ear < 0; i++) {
                int pa = idx[(i + m - 1) % m], pb = idx[i], pc = idx[(i + 1) % m];
                // A corner counts as an ear only if it is convex and no other remaining vertex
                // lies strictly inside its triangle. Points exactly on an edge do not block it.
                if (Cross(pa, pb, pc) <= 1e-12) continue; // reflex or flat corner
                bool ok = true;
                foreach (var o in idx) if (o != pa && o != pb && o != pc && Cross(pa, pb, o) > 1e-12 && Cross(pb, pc, o) > 1e-12 && Cross(pc, pa, o) > 1e-12) { ok = false; break; }
                if (ok) ear = i;
            }
            if (ear < 0) ear = Enumerable.Range(0, m).OrderBy(i => Cross(idx[(i + m - 1) % m], idx[i], idx[(i + 1) % m])).First(); // numeric guard
            int a = idx[(ear + m - 1) % m], b = idx[ear], c = idx[(ear + 1) % m];
            // The vertex is removed even when its triangle is skipped, so the loop always shrinks
            // by one.
            if (Cross(a, b, c) > 1e-12) tris.Add((a, b, c)); // skip degenerate leftovers
            idx.RemoveAt(ear);
        }
        // The last three indices are kept without a degeneracy check. The ring must have at least
        // three points, or idx[2] is out of range.
        tris.Add((idx[0], idx[1], idx[2]));
        return tris;
        double Cross(int a, int b, int c) { var p = ring[a]; var q = ring[b]; var r = ring[c]; return ((q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X)) * sign; }
    }

    // convex section extruded along the wall from u0 to u1
    private static Tm SlabAlong(WallFrame f, IReadOnlyList<Vector2> dv, double u0, double u1) {
        var t = new Tm(); var n = dv.Count; // dv: section as (x = depth, y = height)
        for (var j = 0; j < n; j++) t.Add(f.Map(u0, dv[j].Y, dv[j].X));
        for (var j = 0; j < n; j++) t.Add(f.Map(u1, dv[j].Y, dv[j].X));
        // Both caps are fans from vertex 0, which is why the section must be convex.
        for (var j = 1; j < n - 1; j++) { t.Tri(0, j + 1, j); t.Tri(n, n + j, n + j + 1); }
        for (var j = 0; j < n; j++) { int k = (j + 1) % n; t.Tri(j, k, n + k); t.Tri(j, n + k, n + j); }
        return t.Fix();
    }

    // box in wall coordinates (u0..u1 along, v0..v1 up, d0..d1 into the wall); a frame that runs
    // along an axis gives an axis-aligned box, a slanted one a prism
    private static Tm FBox(WallFrame f, double u0, double u1, double v0, double v1, double d0, double d1) {
        // Both Eu components are nonzero only for a slanted facade, which then needs a true prism.
        if (Math.Abs(f.Eu.X) > 1e-4 && Math.Abs(f.Eu.Y) > 1e-4) return Prism(f, [P2(u0, v0), P2(u1, v0), P2(u1, v1), P2(u0, v1)], d0, d1);
        var lo = new Vector3(float.MaxValue); var hi = new Vector3(float.MinValue);
        // The eight mapped corners are reduced to a min and max, so reversed frames also work. For
        // example, the back face running along -X maps u from 0 to 1 to x from W down to W-1,
        // giving the box W-1 to W.
        foreach (var u in new[]{ u0, u1 }) foreach (var y in new[]{ v0, v1 }) foreach (var d in new[]{ d0, d1 }) { var p = f.Map(u, y, d); lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
        return BoxMesh(lo, hi);
    }

    // every window and door opening on every facade; ribbon makes each storey one sill-to-head strip
    // per wall, split by the door and the garage
    private static List<WallHole> WallHoles(BuildSpec b) {
        // The front always qualifies; the other walls only with winBack and not on a standalone
        // garage. Each wall is then gated again by its own window option.
        var faces = WallFaces(b).Where(f => f.Front || (b.On("winBack") && !b.Standalone)).ToList();
        var holes = new List<WallHole>();
        string ws = b.S("window"), shape = ws == "arched" ? "arch" : ws == "round" ? "circle" : "rect";
        // A round window's height equals its width, matching the circle outline.
        double ww = b.M("windowW"), wh = ws == "round" ? ww : b.M("windowH"), gap = 0.8 * b.K;
        double bayw = b.M("bayW"), doorC = b.W / 2, dw = b.M("doorW"), post = DoorPostW * b.K;
        bool frontDoor = b.On("door") && !b.Standalone, backDoor = b.On("backDoor");
        for (var i = 0; i < b.Floors; i++) {
            // Each storey's sills sit sillH above that storey's floor line.
            double sz0 = b.Found + i * b.FH + b.M("sillH"), sz1 = sz0 + wh;
            foreach (var f in faces) {
                if (!b.On(f.WindowOption)) continue;
                // Doors only count on the ground floor: the front door on the front wall, the back
                // door on the back wall.
                var cover = GarageCover(b, f); bool door = i == 0 && (f.Front ? frontDoor : f.Back && backDoor);
                double dpost = DoorGuard(f.Front);
                if (ws == "ribbon") {
                    // The strips stop SlideOverlap·K short of both corners.
                    double m = SlideOverlap * b.K, u1 = f.Length - SlideOverlap * b.K; // a door cuts the ribbon into two strips
                    var spans = door
                        ? new[] { (m, Math.Min(u1, doorC - dpost)), (Math.Max(m, doorC + dpost), u1) }
                        : new[] { (m, u1) };
                    if (cover is var (c0, c1)) spans = [.. spans.SelectMany(s => Uncovered(s, (c0, c1)))];
                    if (b.HalfRound) {
                        // Strips are clipped to doorC ± ArchSpan at the window head height.
                        double hs = ArchSpan(b, sz1); // keep the strip inside the arch at its head
                        spans = [.. spans.Select(s => (Math.Max(s.Item1, doorC - hs), Math.Min(s.Item2, doorC + hs)))];
                    }
                    // Slivers no longer than SlideOverlap·K are dropped.
                    foreach (var (a0, a1) in spans) if (a1 - a0 > SlideOverlap * b.K) holes.Add(new(f.F, "rect", a0, a1, sz0, sz1, false, true, false, false));
                    continue;
                }
                // n is how many windows of width ww with a gap fit, less one, and pw also caps the
                // count at one per bay. For example, L = 10, ww = 1, gap = 0.8, bayW = 3 gives n =
                // 4 and pw = 3, with centres at 2.5, 5 and 7.5. The 1e-6 keeps an exact fit from
                // rounding down.
                int n = (int)Math.Floor(f.Length / (ww + gap) + 1e-6) - 1, pw = Math.Max(0, Math.Min((int)Math.Floor(f.Length / bayw + 1e-6), n));
                for (var k = 0; k < pw; k++) {
                    double cc = f.Length * (k + 1) / (pw + 1), u0 = cc - ww / 2, u1 = cc + ww / 2;
                    // A window that reaches into the door's guard zone is dropped, not moved. With
                    // dw = 1 and a post of 0.12, the zone is doorC ± 0.62, so a window centred on
                    // the door goes.
                    if (door && u1 > doorC - dpost && u0 < doorC + dpost) continue;
                    if (cover is var (g0, g1) && u1 > g0 && u0 < g1) continue;
                    // A window is dropped when either of its sides lies farther from doorC than
                    // the arch's span at head height.
                    if (b.HalfRound && Math.Max(Math.Abs(u0 - doorC), Math.Abs(u1 - doorC)) > ArchSpan(b, sz1)) continue;
                    holes.Add(new(f.F, shape, u0, u1, sz0, sz1, false, false, false, false));
                }
            }
        }
        foreach (var f in WallFaces(b).Where(ff => ff.Front ? frontDoor : ff.Back && backDoor)) {
            // Only the front door can be doubled: two leaves with a post between them.
            bool dbl = f.Front && b.On("doubleDoor"); double wid = dbl ? 2 * dw + post : dw;
            // Doors are centred at W/2 on both the front and back walls, which are both W long,
            // and rise from the foundation top.
            holes.Add(new(f.F, "rect", doorC - wid / 2, doorC + wid / 2, b.Found, b.Found + b.M("doorH"), true, false, dbl, false));
        }
        return holes;
        // half the door opening plus the post beside it
        double DoorGuard(bool front) => (front && b.On("doubleDoor") ? 2 * dw + post : dw) / 2 + DoorPost(b);
    }

    // Garage wing
    private static bool HasGarage(BuildSpec b) => !b.Standalone && b.V.Has("garage") && b.S("garage") != "none";
    private static int GarageBays(BuildSpec b) => b.S("garage") == "double" ? 2 : 1;
    /// <summary>
    /// For example, a double garage with garageW = 3 and garagePier = 0.5 is 2·3 + 3·0.5 = 7.5
    /// wide.
    /// </summary>
    private static double GarageWingW(BuildSpec b) => GarageBays(b) * b.M("garageW") + (GarageBays(b) + 1) * b.M("garagePier");
    private static double GarageX0(BuildSpec b) => b.S("garageSide") == "right" ? b.W : -GarageWingW(b);
    private static double GarageTop(BuildSpec b) => Merged(b) ? b.H : b.Found + b.M("garageWallH"); // merged: the wing is as high as the house
    private static bool Merged(BuildSpec b) => HasGarage(b) && b.Floors == 1; // a one-storey house shares its roof with the garage
    private static bool Detached(BuildSpec b) => !b.HalfRound && b.On("detachRoof"); // never for the half-round roof
    private static double GarageDepth(BuildSpec b) => Merged(b) ? b.D : b.M("garageDepth");
    /// <summary>
    /// A merged footprint covers house and wing. For example, with W = 10 and a 7.5-wide wing, a
    /// left wing gives (-7.5, 17.5) and a right wing (0, 17.5).
    /// </summary>
    private static (double X0, double Span) RoofFootprint(BuildSpec b) => !Merged(b) ? (0, b.W) : (Math.Min(0, GarageX0(b)), b.W + GarageWingW(b));
    private static Tm GarageWing(BuildSpec b) => BoxMesh(V3(GarageX0(b), 0, 0), V3(GarageX0(b) + GarageWingW(b), GarageDepth(b), GarageTop(b)));

    private static List<Tm> GarageRoofParts(BuildSpec b) {
        // zb sits SlideOverlap·K below the wing top, so the roof overlaps the wall.
        double w = GarageWingW(b), d = b.M("garageDepth"), zb = GarageTop(b) - SlideOverlap * b.K; bool right = b.S("garageSide") == "right";
        // A barrel roof covers just the wing and is clipped at the house wall.
        if (RoofStyle(b) == "barrel") { var whole = RoofSolids(b, zb, right ? b.W : GarageX0(b), 0, w, d); return right ? ClipX(whole, b.W, 1000) : ClipX(whole, -1000, 0); }
        // For example, w = 7.5, W = 10, d = 6 and an overhang of 0.5 give len = max(15, 7) = 15.
        double len = Math.Max(w + Math.Max(0.5 * b.W, w), d + 2 * b.M("overhang")); // the slope runs on into the house
        // The roof solid starts at the wing's outer edge on either side and runs len - w on into
        // the house.
        double x0 = right ? b.W + w - len : GarageX0(b);
        var wingHalf = RoofSolids(b, zb, x0, 0, len, d);
        wingHalf = right ? ClipX(wingHalf, 0, 1000) : ClipX(wingHalf, -1000, b.W);
        // When the roof is detached, the wing roof is cut through the house's full height;
        // otherwise it is cut only up to just under the wall top.
        double zTop = Detached(b) ? 10000 : b.H - SlideOverlap * b.K;
        // The first box covers the house's x span in front of the front wall, the second the house
        // itself from y = 0 upward.
        var house = new List<Tm> { BoxMesh(V3(0, -1000, -1000), V3(b.W, 0, 1000)), BoxMesh(V3(0, 0, -1000), V3(b.W, 1000, zTop)), };
        return CutParts(wingHalf, house);
    }

    private static WallFrame GarageFrame(BuildSpec b) => new(V3(GarageX0(b), 0, 0), Vector3.UnitX, Vector3.UnitY);
    private static List<WallHole> GarageHoles(BuildSpec b) {
        var h = new List<WallHole>();
        // A standalone garage's doors are set on the front facade at equal gaps and run from the
        // ground to Found + garageH.
        if (b.Standalone) { double w = b.M("garageW"), gap = StandaloneGap(b); for (var k = 0; k < StandaloneBays(b); k++) { double u0 = gap + k * (w + gap); h.Add(new(WallFaces(b)[0].F, "rect", u0, u0 + w, 0, b.Found + b.M("garageH"), true, false, false, false)); } return h; }
        if (!HasGarage(b)) return h;
        double gw = b.M("garageW"), pier = b.M("garagePier");
        // Wing doors start one pier in and are separated by piers, matching GarageWingW.
        for (var k = 0; k < GarageBays(b); k++) { double u0 = pier + k * (gw + pier); h.Add(new(GarageFrame(b), "rect", u0, u0 + gw, 0, b.Found + b.M("garageH"), true, false, false, false)); }
        return h;
    }

    // Standalone garage: equal gaps beside and between the doors
    private static int StandaloneBays(BuildSpec b) => b.S("garage") == "double" ? 2 : 1;
    /// <summary>
    /// For example, W = 8 with two 3-wide doors gives gaps of (8 - 6)/3 ≈ 0.67.
    /// </summary>
    private static double StandaloneGap(BuildSpec b) => (b.W - StandaloneBays(b) * b.M("garageW")) / (StandaloneBays(b) + 1);

    // stretch of a wall that gets no windows: where the wing joins the house wall, or the row of
    // doors on a standalone garage's front
    private static (double U0, double U1)? GarageCover(BuildSpec b, WallFace face) {
        if (b.Standalone) {
            if (!face.Front) return null;
            var g = GarageHoles(b);
            // The cover spans all the door openings, widened by SlideOverlap·K on each end.
            return g.Count != 0 ? (g.Min(h => h.U0) - SlideOverlap * b.K, g.Max(h => h.U1) + SlideOverlap * b.K) : null;
        }
        // Only the side wall adjoining the wing is covered: winRight for a right wing, winLeft for
        // a left one.
        if (!HasGarage(b) || face.WindowOption != (b.S("garageSide") == "right" ? "winRight" : "winLeft")) return null;
        double a = Merged(b) ? face.Length : b.M("garageDepth") + SlideOverlap * b.K;
        // The right face runs +Y from the front corner, so its front end is u = 0. The left face
        // runs -Y from (0, D), so its front end is u = Length.
        return b.S("garageSide") == "right" ? (0.0, a) : (face.Length - a, face.Length);
    }

    /// <summary>
    /// Returns zero, one or two pieces. For example, span (1, 9) with cover (3, 5) gives (1, 3) and
    /// (5, 9). Merely touching ends count as no overlap.
    /// </summary>
    private static IEnumerable<(double, double)> Uncovered((double U0, double U1) span, (double U0, double U1) cover) {
        if (span.U1 <= cover.U0 || span.U0 >= cover.U1) { yield return span; yield break; }
        if (span.U0 < cover.U0) yield return (span.U0, cover.U0);
        if (span.U1 > cover.U1) yield return (cover.U1, span.U1);
    }

    private static Tm CutHoles(Tm shell, List<WallHole> holes, BuildSpec b)
        => Carve(shell, [.. holes.Select(h => Prism(h.F, HoleRing(h, 0), -0.25 * b.K, b.M("wallT") + 0.25 * b.K))], what: "the window openings");

    /// <summary>
    /// An empty cutter list returns the input unchanged. Otherwise all cutters are unioned in one
    /// batch and subtracted once. Any failed conversion, error status or empty result throws with
    /// the given description.
    /// </summary>
    private static Tm Carve(Tm solid, List<Tm> cutters, string what) {
        if (cutters.Count == 0) return solid;
        string error = "Could not cut " + what + ".";
        var under = ToManifold(solid) ?? throw new InvalidOperationException(error);
        var remove = cutters.Select(c => ToManifold(c) ?? throw new InvalidOperationException(error)).ToList();
        var carved = under.Difference(Manifold.BatchBoolean(remove, OpType.Add));
        if (carved.Status() != Error.NoError || carved.NumTri() == 0) throw new InvalidOperationException(error);
        return FromManifold(carved);
    }

    // hollow inside the walls: one solid, or one per storey with floors between them
    private static List<Tm> CavityParts(BuildSpec b) {
        // The cavity rises K above the wall top, so it always opens through the top.
        double t = b.M("wallT"), fz = b.FloorT, topz = b.H + b.K;
        if (!b.On("intFloors")) return [BoxMesh(V3(t, t, b.Found + fz), V3(b.W - t, b.D - t, topz)),];
        var parts = new List<Tm>();
        for (var i = 0; i < b.Floors; i++) {
            // Each storey's cavity starts FloorT above its floor line and ends at the next floor
            // line, leaving a FloorT-thick floor between storeys. For example, Found = 1, FH = 3,
            // FloorT = 0.2 and two floors give 1.2–4 and 4.2 to the top.
            double lo = b.Found + i * b.FH + fz, hi = i == b.Floors - 1 ? topz : b.Found + (i + 1) * b.FH;
            parts.Add(BoxMesh(V3(t, t, lo), V3(b.W - t, b.D - t, hi)));
        }
        return parts;
    }

    // four key blocks on the wall tops, one centred on each side, reaching up to top
    private static List<Tm> KeyBlocks(BuildSpec b, double grow, double top) {
        var fp = RoofFootprint(b); double x0 = fp.X0, span = fp.Span;
        double r = b.M("pegSize") / 2 + grow, z0 = b.H - 0.05 * b.K; // tucked under the wall top
        // With grow = 0 a block's inner face lies at wallT, flush with the inner wall face, and
        // its outer face lies at wallT - pegSize.
        double inset = b.M("wallT") - b.M("pegSize") / 2;
        // Each block covers the middle half of its side, plus grow at each end.
        double cx = x0 + span / 2, cy = b.D / 2, hw = span / 4 + grow, hd = b.D / 4 + grow;
        return [BoxMesh(V3(x0 + inset - r, cy - hd, z0), V3(x0 + inset + r, cy + hd, top)),
            BoxMesh(V3(x0 + span - inset - r, cy - hd, z0), V3(x0 + span - inset + r, cy + hd, top)),
            BoxMesh(V3(cx - hw, inset - r, z0), V3(cx + hw, inset + r, top)),
            BoxMesh(V3(cx - hw, b.D - inset - r, z0), V3(cx + hw, b.D - inset + r, top)),];
    }

    // pegs standing on the wall tops
    private static List<Tm> PegParts(BuildSpec b) => KeyBlocks(b, 0, b.H + b.M("pegH"));

    // a detached flat roof: a deck whose plug drops into the opening of the wall top
    private static bool DeckRoof(BuildSpec b) => Detached(b) && RoofStyle(b) == "flat";
    /// <summary>
    /// With a parapet the inset is at least BarnFrameW·K or 1.5·Min, whichever is larger, and never
    /// less than the wall thickness.
    /// </summary>
    private static double DeckInset(BuildSpec b) => Math.Max(b.M("wallT"), b.On("parapet") ? Math.Max(BarnFrameW * b.K, 1.5 * b.Min) : 0);

    // the deck opening inside its inset rim, from z0 up to well above the roof; fit widens the inset
    private static Tm DeckBox(BuildSpec b, double fit, double z0) {
        var fp = RoofFootprint(b); double x0 = fp.X0;
        double inset = DeckInset(b) + fit;
        // The top, 30·K above the wall top, clears the roof.
        return BoxMesh(V3(x0 + inset, inset, z0), V3(x0 + fp.Span - inset, b.D - inset, b.H + 30 * b.K));
    }

    // the deck opening cut out of the roof, starting just below the wall top
    private static Tm DeckRim(BuildSpec b, Tm roof) => Carve(roof, [DeckBox(b, 0, b.H - 0.4 * b.K)], what: "the roof opening");

    // inner outline of the walls
    private static List<Vector2> CavityRing(BuildSpec b) {
        double t = b.M("wallT");
        // The same inner rectangle that CavityParts hollows out.
        return [P2(t, t), P2(b.W - t, t), P2(b.W - t, b.D - t), P2(t, b.D - t),];
    }

    // floor level of the top storey (or of the single cavity)
    private static double DeckPostBase(BuildSpec b) => b.Found + (b.On("intFloors") ? (b.Floors - 1) * b.FH : 0) + b.FloorT;
}
