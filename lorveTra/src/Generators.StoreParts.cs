/*
 * Turns a store's build values into solids: the roof, the wall shell and its hollow, garage doors,
 * and the parts outside the shell. StoreRoof reads the spec and footprint and gathers roof solids
 * through StoreRoofParts, StoreRoofSolids, StoreWingRoof and StoreWingSolid. It then either clips
 * the result to the inside of the walls or seats it on the wall top and carves peg sockets. The
 * other methods return lists of solids for their callers to unite or cut, so overlaps between
 * parts matter. Sizes scale with b.K and are held at or above b.Min so thin parts stay printable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace lorveTra;

public static partial class Generators
{
    /// <summary>the store roof as a part of its own, or null when the roof
    /// is not detached.  A decked roof is trimmed to the space inside the
    /// walls; any other is seated on the wall top with the roof-top parts
    /// and, with pegs, carved with their sockets.</summary>
    private static EditMesh StoreRoof(GenValues v)
    {
        var b = StoreSpec(v);
        // Callers must accept a null result, which means the roof stays part of the store body.
        if (!b.On("detachRoof")) return null;
        var fp = StoreFootprint(b);
        if (DeckRoof(b))
        {
            // The decked roof's base is lowered by SlideOverlap·K below the wall top so it reaches
            // down into the walls before being clipped.
            var attic = UnionParts(StoreRoofParts(b, fp, b.H - SlideOverlap * b.K), false, 0.02)
                ?? throw new InvalidOperationException("Could not build the roof.");
            // Intersecting with a prism inset by the deck inset plus pegFit keeps only what fits
            // inside the walls with clearance, from the wall top up to 30·K above it.
            var clear = Meet(attic,
                StorePrism(StoreOffset(fp, -(DeckInset(b) + b.M("pegFit"))), b.H, b.H + 30 * b.K, null));
            return Finish(clear.P, clear.I, 30, null);
        }
        // The roof-top parts (false front, band sign) are added here so they come away with a
        // detached roof rather than staying on the walls.
        var parts = StoreRoofParts(b, fp, b.H);
        parts.AddRange(StoreRoofTop(b, StoreLayoutOf(b, fp)));
        var res = SeatRoof(UnionParts(parts, false, 0.02)
            ?? throw new InvalidOperationException("Could not build the roof."), b.H);
        // Passing socket = true grows each block by pegFit, so the sockets are looser than the
        // pegs they receive.
        if (b.On("pegs")) res = Carve(res, StoreKeyBlocks(b, fp, true), "the roof sockets");
        return Finish(res.P, res.I, 30, null);
    }

    /// <summary>whether the roof is detached and not a decked one, so that
    /// it sits on the wall top</summary>
    private static bool TabbedRoof(BuildSpec b) =>
        b.On("detachRoof") && !DeckRoof(b);

    /// <summary>the roof's locating blocks: one along the middle half of
    /// every face long enough to carry it, set inside the wall.  As sockets
    /// they are grown by the fit.</summary>
    private static List<Tm> StoreKeyBlocks(BuildSpec b, List<Vector2> fp, bool socket)
    {
        // The fit is zero for pegs and pegFit for sockets, so one method gives both shapes.
        double sz = b.M("pegSize"), ph = b.M("pegH"), fit = socket ? b.M("pegFit") : 0;
        double wT = b.M("wallT");
        var cs = new List<Tm>();
        foreach (var fc in StoreFaces(fp))
        {
            // A face shorter than three peg sizes gets no block; with pegSize 2, a 5-long face is
            // skipped.
            if (fc.Length < 3 * sz) continue;
            double len = fc.Length;
            // The block spans the face from a quarter to three quarters of its length, widened by
            // the fit; a 20-long face with fit 0.2 gives 4.8 to 15.2. Across the face it runs from
            // wT − sz to wT, and it starts 0.05·K below the wall top so it overlaps the wall.
            cs.Add(FBox(fc.F, (len / 4) - fit, 3 * len / 4 + fit,
                b.H - 0.05 * b.K, b.H + ph + fit, wT - sz - fit, wT + fit));
        }
        return cs;
    }

    /// the solids the store shell is assembled from: walls, plinth, belts
    /// between the storeys and cornice
    private static List<Tm> StoreShellParts(BuildSpec b, List<Vector2> fp)
    {
        // The walls start as one solid prism of the whole footprint; the hollow comes from
        // StoreCavity.
        var l = new List<Tm> { StorePrism(fp, 0, b.H, null) };
        double po = b.M("plinthOut");
        // The plinth is added only when both the foundation height and plinthOut are positive.
        if (b.Found > 0 && po > 0) l.Add(StorePrism(StoreOffset(fp, po), 0, b.Found, null));
        if (b.On("bands"))
        {
            double bo = b.M("bandOut");
            // Belts sit only between storeys. For three floors there are two, centred on Found +
            // FH and Found + 2·FH, each 2·bandOut tall.
            for (int i = 1; i < b.Floors; i++)
            {
                double zc = b.Found + i * b.FH;
                l.Add(StoreBand(fp, bo, 2 * bo, zc - bo, zc + bo));
            }
        }
        // The cornice's bottom is clamped at zero so a cornice taller than the walls does not
        // reach below the ground.
        if (b.On("cornice")) { double co = b.M("corniceOut"); l.Add(StoreBand(fp, co, 2 * co, Math.Max(0, b.H - b.M("corniceH")), b.H)); }
        return l;
    }

    /// <summary>the hollow inside the store's walls: one per storey when
    /// there are interior floors, else a single one up through the top</summary>
    private static List<Tm> StoreCavity(BuildSpec b, List<Vector2> fp)
    {
        double wT = b.M("wallT"), fT = b.FloorT;
        // The top is set K above the walls so the single cavity, or the top storey's, breaks out
        // through the wall top.
        double inner = b.H + b.K;
        var ci = StoreOffset(fp, -wT);
        if (!b.On("intFloors")) return new List<Tm> { StorePrism(ci, b.Found + fT, inner, null) };
        var l = new List<Tm>();
        for (int f = 0; f < b.Floors; f++)
        {
            double z0 = b.Found + f * b.FH + fT;
            // Each storey's hollow ends at the next floor line, and the next begins FloorT above
            // it, which leaves a floor slab. With Found 1, FH 10, FloorT 0.5 and two floors, the
            // hollows run 1.5–11 and 11.5–(H + K).
            double z1 = f == b.Floors - 1 ? inner : b.Found + (f + 1) * b.FH;
            l.Add(StorePrism(ci, z0, z1, null));
        }
        return l;
    }

    /// the parts of a garage door: the trim round the opening and, unless
    /// the bay is open, a door set back in the wall - a gridded glass door,
    /// a slatted sectional or roll-up door, or a panelled one with a solid
    /// lower panel, rails above it and a mid rail.
    private static List<Tm> GarageParts(BuildSpec b, WallHole h, bool open)
    {
        double s = b.K, fw = b.M("frameW"), depth = b.Recess, eps = 0.02 * s;
        // The door sits between lip and face, set back from the wall front. lip is half the recess
        // but leaves at least Min in front, never below zero; a recess of 2 with Min 0.4 gives lip
        // 1.
        double face = depth, lip = Math.Max(0, Math.Min(0.5 * depth, depth - b.Min));
        // The lintel depth is at least 0.04·K or 0.6·Min, but never more than lip.
        double lintel = Math.Min(Math.Max(0.04 * s, 0.6 * b.Min), lip);
        var l = HoleTrim(b, h, fw, -Math.Max(fw / 2, 0.6 * b.Min), DoorFrameW * depth);
        string style = b.S("garageStyle");
        // an open bay: the trim alone, no door
        if (open || style == "open") return l;
        double opH = h.Z1 - h.Z0;
        bool all = style == "allGlass", modern = style == "sectional" || style == "rollup";
        if (all)
        {
            double pr = Math.Max(DoorFrameW * s, b.Min);
            double uw = h.U1 - h.U0;
            // The pane count is capped so each pane is at least three bar widths across. A 10-wide
            // opening with bars of 0.5 allows at most 6 panes, so asking for 8 gives 6. The same
            // rule caps the rows.
            int panes = Math.Max(1, Math.Min(b.V.I("garagePanes"), (int)(uw / (3 * pr))));
            int rows = Math.Max(1, Math.Min(b.V.I("garagePaneRows"), (int)(opH / (3 * pr))));
            // a frame round the opening, then glazing bars between the panes
            l.Add(FBox(h.F, h.U0 - eps, h.U1 + eps, h.Z0, h.Z0 + pr, lip, face));
            l.Add(FBox(h.F, h.U0 - eps, h.U1 + eps, h.Z1 - pr, h.Z1 + eps, lip, face));
            l.Add(FBox(h.F, h.U0 - eps, h.U0 + pr, h.Z0, h.Z1 + eps, lip, face));
            l.Add(FBox(h.F, h.U1 - pr, h.U1 + eps, h.Z0, h.Z1 + eps, lip, face));
            for (int i = 1; i < rows; i++)
            {
                // Bars sit at even fractions of the height, so rows − 1 bars make rows equal
                // panes.
                double z = h.Z0 + opH * i / rows;
                l.Add(FBox(h.F, h.U0, h.U1, z - pr / 2, z + pr / 2, lip, face));
            }
            for (int j = 1; j < panes; j++)
            {
                double u = h.U0 + uw * j / panes;
                l.Add(FBox(h.F, u - pr / 2, u + pr / 2, h.Z0, h.Z1, lip, face));
            }
            return l;
        }
        if (modern)
        {
            l.Add(FBox(h.F, h.U0 - eps, h.U1 + eps, h.Z0, h.Z1 + eps, lip, face));
            double sp = Math.Max(0.06 * s, b.Min);
            // Roll-up doors get at most 12 slats and sectional ones at most 4, with never fewer
            // than 2. An 8-tall opening with sp 0.4 gives 8, which stays 8 for a roll-up and
            // becomes 4 for a sectional door.
            int slats = Math.Min(style == "rollup" ? 12 : 4, Math.Max(2, (int)(opH / (2.5 * sp))));
            for (int i = 1; i < slats; i++)
            {
                double z = h.Z0 + opH * i / slats;
                // The slat lines stand from lip − lintel to just past lip, proud of the door leaf
                // toward the wall front.
                l.Add(FBox(h.F, h.U0, h.U1, z - sp / 2, z + sp / 2, lip - lintel, lip + eps));
            }
            return l;
        }
        // A panelled door is solid over its lower 60 % and open above, with stiles and a head rail
        // framing the upper part.
        double ft = Math.Max(DoorFrameW * s, b.Min), panH = h.Z0 + 0.6 * opH;
        l.Add(FBox(h.F, h.U0 - eps, h.U1 + eps, h.Z0, panH, lip, face));
        l.Add(FBox(h.F, h.U0 - eps, h.U0 + ft, panH, h.Z1 + eps, lip, face));
        l.Add(FBox(h.F, h.U1 - ft, h.U1 + eps, panH, h.Z1 + eps, lip, face));
        l.Add(FBox(h.F, h.U0, h.U1, h.Z1 - ft, h.Z1 + eps, lip, face));
        // The rail count is the smaller of round(width / 0.9·K) and width / 2.5·ft, but at least
        // 2. A width of 9 with K 1 and ft 0.3 gives min(10, 12) = 10, so 9 rails.
        int rails = Math.Max(2, Math.Min((int)Math.Round((h.U1 - h.U0) / (0.9 * s)),
            (int)((h.U1 - h.U0) / (2.5 * ft))));
        for (int i = 1; i < rails; i++)
        {
            double u = h.U0 + (h.U1 - h.U0) * i / rails;
            l.Add(FBox(h.F, u - ft / 2, u + ft / 2, panH, h.Z1, lip, face));
        }
        // The mid rail straddles the panel top and stands forward of the leaf like the sectional
        // slats.
        l.Add(FBox(h.F, h.U0, h.U1, panH - 0.02 * s, panH + ft, lip - lintel, face));
        return l;
    }

    /// the store roof's solids, with a chimney on the first wing and, on a
    /// flat roof, the rooftop units over that wing
    private static List<Tm> StoreRoofParts(BuildSpec b, List<Vector2> fp, double zb)
    {
        var l = StoreRoofSolids(b, fp, zb);
        var ws = StoreWings(b);
        if (b.S("chimney") != "none")
        {
            // the stack is built for the first wing's plan, then moved onto it
            (double X, double Y, double W, double Depth) w = ws[0];
            var ws2 = StoreWingSpec(b, w.W, w.Depth);
            // The stack is placed relative to the wing's own origin, so the translation by the
            // wing's corner puts it over that wing.
            l.Add(ChimneyStack(ws2, zb, l).Xf(Matrix4x4.CreateTranslation((float)w.X, (float)w.Y, 0)));
        }
        if (b.S("roof") == "flat")
        {
            (double X, double Y, double W, double Depth) w = ws[0];
            l.AddRange(RooftopUnitParts(b, zb, w.X, w.Y, w.W, w.Depth));
        }
        return l;
    }

    /// the store roof's own solids: a flat slab with its parapet, or the
    /// wings' roofs united and, on an angled plan, trimmed to the overhang
    private static List<Tm> StoreRoofSolids(BuildSpec b, List<Vector2> fp, double zb)
    {
        // tie is the wall-top level raised by SlideOverlap·K; the slab and the wing roofs build
        // their upper parts from it.
        double s = b.K, tie = zb + SlideOverlap * s, ov = b.M("overhang");
        if (b.S("roof") == "flat")
        {
            double top = tie + b.M("slab");
            var cs = new List<Tm> { StorePrism(StoreOffset(fp, ov), zb, top, null) };
            if (b.On("parapet"))
                cs.Add(StorePrism(fp, top - 0.05 * s, top + b.M("parapetH"),
                    StoreOffset(fp, -Math.Max(BarnFrameW * s, 1.5 * b.Min))));
            return cs;
        }
        var wings = StoreWings(b).Select(w => StoreWingRoof(b, w, zb)).ToList();
        // Wings are united only when there are several, so a single wing avoids a boolean step.
        var roof = wings.Count != 1
            ? UnionParts(wings, false, 0.02) ?? throw new InvalidOperationException("Could not build the roof.")
            : wings[0];
        if (StoreAngled(b))
            roof = Meet(roof, StorePrism(StoreOffset(fp, ov), zb - s, zb + 4 * b.H + 40 * s, null));
        return new List<Tm> { roof };
    }

    /// one wing's roof, built along its ridge and turned a quarter about
    /// the wing's centre when the ridge runs along the depth
    private static Tm StoreWingRoof(BuildSpec b, (double X, double Y, double W, double Depth) w, double zb)
    {
        // An unset ridge follows the longer side. The 1e-6 tolerance makes a square wing's ridge
        // run along its width.
        bool depthRidge = b.S("ridge") switch { "depth" => true, "width" => false, _ => w.Depth > w.W + 1e-6 };
        double along = depthRidge ? w.Depth : w.W, across = depthRidge ? w.W : w.Depth;
        var roof = StoreWingSolid(StoreWingSpec(b, along, across), zb);
        if (!depthRidge) return roof.Xf(Matrix4x4.CreateTranslation((float)w.X, (float)w.Y, 0));
        var half = new Vector3((float)(along / 2), (float)(across / 2), 0);
        var centre = new Vector3((float)(w.X + w.W / 2), (float)(w.Y + w.Depth / 2), 0);
        // The solid is centred on the origin, turned 90° and moved to the wing's centre. For a
        // wing 4 wide and 10 deep at the origin, half is (5, 2); after turning, it spans x −2..2
        // and y −5..5, then 0..4 by 0..10.
        return roof.Xf(Matrix4x4.CreateTranslation(-half)
            * Matrix4x4.CreateRotationZ((float)(Math.PI / 2))
            * Matrix4x4.CreateTranslation(centre));
    }

    /// the roof solid of one wing: a barrel vault or a butterfly of two
    /// inward slopes, else the shared roof solids
    private static Tm StoreWingSolid(BuildSpec b, double zb)
    {
        string roof = b.S("roof");
        // Any roof other than barrel or butterfly comes from the shared RoofSolids, using its
        // first solid only.
        if (roof != "barrel" && roof != "butterfly") return RoofSolids(b, zb)[0];
        double s = b.K, tie = zb + SlideOverlap * s, ov = b.M("overhang");
        // The profile is drawn across the depth and extruded along the width, both grown by the
        // overhang, then moved so it is centred on the wing.
        double hd = b.D / 2 + ov, hw = b.W / 2 + ov;
        // The pitch is capped at 55° before its tangent is taken, so steep settings cannot give
        // huge rises.
        double slope = Math.Tan(Math.Min(b.V.N("pitch"), 55) * Math.PI / 180);
        var fr = new WallFrame(Vector3.Zero, Vector3.UnitY, Vector3.UnitX);
        Tm solid;
        if (roof == "barrel")
        {
            // an arc through both eaves, its rise taken from the pitch
            double rise = hd * Math.Min(slope, 0.6);
            // The circle passes through both eaves at tie and peaks rise above tie. With hd 5 and
            // rise 2, r = (25 + 4) / 4 = 7.25, the centre lies 5.25 below tie, and the half-angle
            // is asin(5 / 7.25) ≈ 43.6°.
            double r = (hd * hd + rise * rise) / (2 * rise);
            double cz = tie + rise - r;
            double a = Math.Asin(hd / r);
            var pts = new List<Vector2> { P2(-hd, zb), P2(hd, zb), P2(hd, tie) };
            // Fifteen inner arc points run from the positive eave side to the negative one; the
            // eave points themselves are added separately to close the outline.
            for (int i = 1; i < 16; i++)
            {
                double t = a - 2 * a * i / 16;
                pts.Add(P2(r * Math.Sin(t), cz + r * Math.Cos(t)));
            }
            pts.Add(P2(-hd, tie));
            solid = Prism(fr, pts, -hw, hw);
        }
        else
        {
            // Each butterfly half is lowest at the centre line and rises by up to half of hd at
            // its eave; the two halves are united into one solid.
            double rise = hd * Math.Min(slope, 0.5);
            var left = Prism(fr, new List<Vector2> { P2(-hd, zb), P2(0, zb), P2(0, tie), P2(-hd, tie + rise) }, -hw, hw);
            var right = Prism(fr, new List<Vector2> { P2(0, zb), P2(hd, zb), P2(hd, tie + rise), P2(0, tie) }, -hw, hw);
            solid = UnionParts(new List<Tm> { left, right }, false, 0.02)
                ?? throw new InvalidOperationException("Could not build the roof.");
        }
        return solid.Xf(Matrix4x4.CreateTranslation((float)(b.W / 2), (float)(b.D / 2), 0));
    }

    /// the store's parts beyond its shell: the awning, a pylon sign and a canopy
    private static List<Tm> StoreExtras(BuildSpec b, StoreLayout lay)
    {
        var l = new List<Tm>();
        l.AddRange(StoreAwning(b, lay));
        l.AddRange(StorePylon(b));
        l.AddRange(StoreCanopy(b));
        return l;
    }

    /// store roof-top parts: the false front and a band sign
    private static List<Tm> StoreRoofTop(BuildSpec b, StoreLayout lay)
    {
        var l = new List<Tm>();
        l.AddRange(StoreFalseFront(b, lay));
        l.AddRange(StoreBandSign(b, lay));
        return l;
    }

    /// <summary>
    /// The sloped awning is 0.12·K thick and the other kinds BarnFrameW·K, but none is thinner than
    /// 1.5·Min.
    /// </summary>
    private static double StoreAwningThick(BuildSpec b) =>
        Math.Max((b.S("awning") == "awning" ? 0.12 : BarnFrameW) * b.K,
            1.5 * b.Min);

    /// the awning over the entrance face: a sloped shelf, a flat one, or a
    /// flat walkway cover standing on posts along its outer edge
    private static List<Tm> StoreAwning(BuildSpec b, StoreLayout lay)
    {
        var l = new List<Tm>();
        string mode = b.S("awning");
        if (mode == "none" || lay.Entrance == null) return l;
        double s = b.K, depth = b.M("awningDepth");
        double gap = 0.05 * s;
        double a0 = 0, a1 = lay.Entrance.Length;
        // unless asked to run the full length, the awning covers only the
        // doors on the entrance face, with a margin either side
        if (!b.On("awningFull") && lay.Doors.Count > 0)
        {
            // Only doors on the entrance face count; if there are none, the awning spans the whole
            // face.
            var ds = lay.Doors.Where(d => d.F ==
                lay.Entrance.F).ToList();
            if (ds.Count > 0)
            {
                a0 = Math.Max(0, ds.Min(d => d.U0) - 0.6 * s);
                // The door extents get a 0.6·K margin and are clamped to the face's ends.
                a1 = Math.Min(lay.Entrance.Length, ds.Max(d => d.U1) + 0.6 * s);
            }
        }
        // The awning sits a quarter K above the tallest opening so it clears the doors.
        double zTop = StoreOpeningTop(b) + 0.25 * s;
        if (mode == "awning")
        {
            double th = StoreAwningThick(b), eps = SlideOverlap * depth;
            // sloped: the outer edge drops below the edge at the wall
            l.Add(SlabAlong(lay.Entrance.F, new[] {
                P2(gap, zTop + th), P2(-depth, zTop - eps + th),
                P2(-depth, zTop - eps), P2(gap, zTop) }, a0, a1));
            return l;
        }
        double thick = StoreAwningThick(b);
        l.Add(SlabAlong(lay.Entrance.F, new[] {
            P2(gap, zTop), P2(-depth, zTop), P2(-depth, zTop + thick), P2(gap, zTop + thick) }, a0, a1));
        if (mode == "walkway")
        {
            // posts evenly spaced under the outer edge
            double p0 = a0 + 0.25 * s, p1 = a1 - 0.25 * s;
            // Posts are spaced about 3.5·K apart, with never fewer than two. A 10·K run gives
            // ceil(2.86) + 1 = 4 posts.
            int n = Math.Max(2, (int)Math.Ceiling((p1 - p0) / (3.5 * s)) + 1);
            double ft = Math.Max(DoorFrameW * s, 0.75 * b.Min);
            for (int i = 0; i < n; i++)
            {
                double u = p0 + (p1 - p0) * i / (n - 1);
                // Each post rises from the ground to just above the cover's underside, centred
                // BarnFrameW·K in from its outer edge.
                l.Add(FBox(lay.Entrance.F, u - ft, u + ft, 0,
                    zTop + 0.05 * s, -depth + BarnFrameW * s - ft, -depth + BarnFrameW * s + ft));
            }
        }
        return l;
    }

    /// <summary>the false front over the entrance face: flat, peaked or
    /// stepped.  It rises from the wall top on a tabbed roof, else from a
    /// little below it.</summary>
    private static List<Tm> StoreFalseFront(BuildSpec b, StoreLayout lay)
    {
        var l = new List<Tm>();
        // A corner entrance gets no false front.
        if (!b.On("falseFront") || lay.Entrance == null || lay.Entrance.Side == "corner") return l;
        double s = b.K, fh = b.M("falseFrontH"), len = lay.Entrance.Length;
        // The front is at least SlideOverlap·K thick, or as thick as the wall if that is more.
        double D = Math.Max(SlideOverlap * s, b.M("wallT"));
        // On a tabbed roof the front belongs to the roof and starts at the wall top. Otherwise it
        // starts half K lower so it overlaps the walls.
        double bot = TabbedRoof(b) ? b.H : b.H - 0.5 * s, top = b.H + fh;
        switch (b.S("falseFrontStyle"))
        {
            case "peaked":
            {
                // The peak is 15 % of the face length, capped at 3·K.
                double apex = Math.Min(0.15 * len, 3 * s);
                l.Add(Prism(lay.Entrance.F, new List<Vector2> {
                    P2(0, bot), P2(len, bot), P2(len, top), P2(len / 2, top + apex), P2(0, top) }, 0, D));
                break;
            }
            case "stepped":
                l.Add(FBox(lay.Entrance.F, 0, len, bot, b.H + 0.6 * fh, 0, D));
                // A stepped front is a full-width part to 60 % of its height, plus a full-height
                // part from SlideOverlap·len to 0.7·len.
                l.Add(FBox(lay.Entrance.F, SlideOverlap * len, 0.7 * len, bot, top, 0, D));
                break;
            default:
                l.Add(FBox(lay.Entrance.F, 0, len, bot, top, 0, D));
                break;
        }
        return l;
    }

    /// the band sign across the middle of the entrance face: on the false
    /// front when there is one, else just under the roof edge, held out
    /// past the overhang
    private static List<Tm> StoreBandSign(BuildSpec b, StoreLayout lay)
    {
        var l = new List<Tm>();
        if (b.S("sign") != "band" || lay.Entrance == null) return l;
        double s = b.K, h = b.M("signH");
        double th = Math.Max(b.M("signT"), b.Min);
        // The sign spans the middle 70 % of the entrance face.
        double spanA = lay.Entrance.Length * 0.15, spanB = lay.Entrance.Length * 0.85;
        double bot, eps;
        if (b.On("falseFront") && lay.Entrance.Side != "corner")
        {
            // On the false front, the sign's offset runs from −0.4·th to 0.6·th, so it stands
            // partly forward of the front and partly inside it.
            bot = b.H + SlideOverlap * b.M("falseFrontH"); eps = -0.4 * th;
        }
        else
        {
            // Without a false front, the sign's bottom follows the roof edge, lowered by that
            // edge's drop. It is held out by the overhang or 0.4·th, whichever is larger.
            bot = (TabbedRoof(b) ? b.H : b.H - SlideOverlap * s) + 0.15 * s
                  - RoofEdgeDrop(b, lay.Entrance);
            eps = -Math.Max(b.M("overhang"), 0.4 * th);
        }
        l.Add(FBox(lay.Entrance.F, spanA, spanB, bot, bot + h, eps, eps + th));
        return l;
    }

    /// how far the roof edge over a face drops below the wall top: the
    /// overhang's rise at the pitch on pitched roofs, on a gable only over
    /// the faces its slopes run down to; nothing on other roofs.
    private static double RoofEdgeDrop(BuildSpec b, StoreFace e)
    {
        string roA = b.S("roof");
        // Flat, barrel and butterfly roofs leave the edge at wall height, so no drop is needed.
        if (roA != "gable" && roA != "hip" && roA != "pyramid" &&
            roA != "gambrel" && roA != "mansard") return 0;
        if (roA == "gable")
        {
            (double X, double Y, double W, double Depth) w = StoreWings(b)[0];
            // The ridge direction is chosen by the same rule as in StoreWingRoof, judged on the
            // first wing only.
            bool depthRidge = b.S("ridge") switch { "depth" => true, "width" => false, _ => w.Depth > w.W + 1e-6 };
            // With the ridge along the width, the drop applies to the front and back faces; along
            // the depth, it applies to the left and right faces. Other faces get zero.
            bool endFace = (e.Side == "front" || e.Side == "back") && !depthRidge
                        || (e.Side == "left" || e.Side == "right") && depthRidge;
            if (!endFace) return 0;
        }
        // With an overhang of 1 and a pitch of 45°, the drop is 1; pitches above 55° count as 55°.
        return b.M("overhang") * Math.Tan(Math.Min(b.V.N("pitch"), 55) * Math.PI / 180);
    }

    /// a pylon sign standing off the store's corner: a post and its board
    private static List<Tm> StorePylon(BuildSpec b)
    {
        var l = new List<Tm>();
        if (b.S("sign") != "pylon") return l;
        double s = b.K, sh = b.M("signH");
        double half = Math.Max(0.25 * s, b.Min), ft = Math.Max(BarnFrameW * s, 0.75 * b.Min);
        // The post stands at a fixed spot off the store's origin corner, at (−3·K, −1.5·K). Its
        // top is 6·K plus the sign height.
        double x = -3 * s, y = -1.5 * s, topZ = 6 * s + sh;
        l.Add(BoxMesh(V3(x - half, y - half, 0), V3(x + half, y + half, topZ)));
        // the board across the top of the post
        l.Add(BoxMesh(V3(x - 1.1 * s, y - ft, topZ - sh * 1.6), V3(x + 1.1 * s, y + ft, topZ + BarnFrameW * s)));
        return l;
    }

    /// a canopy in front of or beside the store, or standing free over fuel
    /// islands, with its columns and any pumps beneath it
    private static List<Tm> StoreCanopy(BuildSpec b)
    {
        var cs = new List<Tm>();
        string mode = b.S("canopy");
        if (mode == "none") return cs;
        double s = b.K, cw = b.M("canopyW"), cd = b.M("canopyD"), ch = b.M("canopyH"), ct = b.M("canopyT");
        bool side = mode == "side";
        // Parts are given in along/outward terms; for a side canopy the axes are swapped, so along
        // runs in y and outward in x.
        Tm Box(double a0, double a1, double o0, double o1, double z0, double z1) => side ? BoxMesh(V3(o0, a0, z0), V3(o1, a1, z1)) : BoxMesh(V3(a0, o0, z0), V3(a1, o1, z1));
        double a0, a1, o0, o1;
        // A side canopy is centred on the depth and runs out from x = W. A front canopy is centred
        // on the width and ends at y = 0, or canopyGap in front of the store for an island.
        if (side) { a0 = (b.D - cw) / 2; a1 = a0 + cw; o0 = b.W; o1 = b.W + cd; }
        else { a0 = (b.W - cw) / 2; a1 = a0 + cw; o1 = -(mode == "island" ? b.M("canopyGap") : 0); o0 = o1 - cd; }
        double t0 = o0, t1 = o1;
        // An attached canopy lower than the walls is pushed DoorFrameW·K into the wall so the two
        // overlap.
        if (mode != "island" && ch < b.H) { if (side) t0 -= DoorFrameW * s; else t1 += DoorFrameW * s; }
        cs.Add(Box(a0, a1, t0, t1, ch, ch + ct));
        // the columns: a row along the outer edge, or along both edges of
        // a free-standing island canopy
        int cols = b.V.I("canopyCols");
        double felt = Math.Max(SlideOverlap * s, b.Min), inset = 0.5 * s;
        var outs = new List<double>();
        // Columns stand along the outer edge only, or along both edges for an island canopy.
        if (mode == "island") outs.Add(o0 + inset);
        else outs.Add(side ? o1 - inset : o0 + inset);
        if (mode == "island") outs.Add(o1 - inset);
        foreach (double o in outs)
            for (int i = 0; i < cols; i++)
            {
                // Columns are spread evenly between points inset 0.5·K from each end. For cw 10
                // with 3 columns, they sit 0.5, 5 and 9.5 past a0.
                double al = a0 + inset + (cw - 2 * inset) * i / (cols - 1);
                cs.Add(Box(al - felt, al + felt, o - felt, o + felt, 0, ch + 0.05 * s));
            }
        // fuel pumps: islands spread evenly across the canopy's depth
        int pumps = b.V.I("pumps");
        // An island's length is cw − 1.5·K, capped at 8·K, and centred on the canopy.
        double pw = Math.Min(cw - 1.5 * s, 8 * s), cen = (a0 + a1) / 2;
        for (int i = 0; i < pumps; i++)
        {
            // Islands sit at equal fractions of the canopy's depth; two pumps land at one third
            // and two thirds.
            double o = o0 + (o1 - o0) * (i + 1) / (pumps + 1);
            double bh = Math.Max(BarnFrameW * s, 1.5 * b.Min), isle = Math.Max(SlideOverlap * s, b.Min);
            double lh = Math.Max(0.22 * s, 0.8 * b.Min);
            // the island and the two dispenser housings on it
            cs.Add(Box(cen - pw / 2, cen + pw / 2, o - inset, o + inset, 0, bh));
            foreach (double sgn in new[] { -0.25, 0.25 })
            {
                double fc = cen + pw * sgn;
                cs.Add(Box(fc - isle, fc + isle, o - lh, o + lh, bh * 0.75, 1.5 * s));
                // Each housing gets a slightly wider cap from 1.45·K to 1.65·K, overlapping the
                // housing's top.
                cs.Add(Box(fc - isle - 0.04 * s, fc + isle + 0.04 * s, o - lh - 0.04 * s, o + lh + 0.04 * s, 1.45 * s, 1.65 * s));
            }
        }
        return cs;
    }
}
