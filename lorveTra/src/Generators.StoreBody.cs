/*
 * Builds the mesh for a shop or store building and checks its settings in plain words before it is
 * built. StoreLayoutOf decides every wall opening in a fixed order: entrance doors, back door,
 * service window, garage bays, then windows. Each placed opening reserves its span on its wall, so
 * later openings avoid it, and only the first problem found is kept. ValidateStore runs its own
 * numeric checks, then builds the same layout to catch placement problems and to count fitted
 * parts. StoreBody rebuilds that layout, joins the shell, cuts all openings, adds fittings, extras
 * and the roof. StoreOffset, StoreRing and StorePrism are the polygon helpers behind the footprint
 * bands and cut-outs.
 */
using System.Numerics;

namespace lorveTra;

public static partial class Generators
{
    // The wall for a side: "corner" is the leftmost angled corner facing the
    // front; any other side picks the longest wall on that side
    private static StoreFace PickFace(List<StoreFace> faces, string side)
        => side == "corner"
            ? faces.Where(f => f.Side == "corner" && f.Out.Y < 0)
                   .OrderBy(f => f.Out.X).FirstOrDefault()
            : faces.Where(f => f.Side == side)
                   .OrderByDescending(f => Math.Round(f.Length, 3))
                   .ThenBy(f => f.F.O.X).ThenBy(f => f.F.O.Y).FirstOrDefault();

    /// <summary>
    /// Falls back from the requested side to the front wall, then to the longest wall; the result
    /// is null only when the face list is empty, which the null-forgiving operator hides.
    /// </summary>
    private static StoreFace PickEntrance(List<StoreFace> faces, string entrance)
        => PickFace(faces, entrance) ?? PickFace(faces, "front") ?? faces.OrderByDescending(f => f.Length).FirstOrDefault()!;

    // Shift a polygon outward (d > 0) or inward: every corner moves along the
    // average of its two edge normals, scaled so the sides stay parallel
    private static List<Vector2> StoreOffset(IReadOnlyList<Vector2> poly, double d)
    {
        // Turns the edge direction a quarter turn clockwise, which points outward when the polygon
        // runs counter-clockwise, so a positive d grows it.
        static Vector2 Normal(Vector2 a, Vector2 b) { var e = Vector2.Normalize(b - a); return new Vector2(e.Y, -e.X); }
        int n = poly.Count;
        var result = new List<Vector2>(n);
        for (int i = 0; i < n; i++)
        {
            Vector2 prev = poly[(i + n - 1) % n], cur = poly[i], next = poly[(i + 1) % n];
            Vector2 n1 = Normal(prev, cur), n2 = Normal(cur, next);
            // One plus the cosine between the two edge normals. At a square corner the normals are
            // (1,0) and (0,1), so scale is 1 and the corner moves by (d,d), shifting both sides by
            // d. On a straight run the normals match, so scale is 2 and the point moves d along
            // the normal. The 1e-3 floor keeps a near-reversing spike from dividing by zero.
            double scale = 1 + Vector2.Dot(n1, n2);
            result.Add(cur + (n1 + n2) * (float)(d / Math.Max(scale, 1e-3)));
        }
        return result;
    }

    // One closed polygon ring (no repeated end point) in the right winding for
    // an outer boundary (ccw) or a hole
    private static List<ManifoldSharp.Linalg.Vec2> StoreRing(IReadOnlyList<Vector2> ring, bool ccw)
    {
        double turn = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            Vector2 a = ring[i], b = ring[(i + 1) % ring.Count];
            // Shoelace sum: a positive total means the ring runs counter-clockwise with y pointing
            // up.
            turn += (double)a.X * b.Y - (double)b.X * a.Y; // twice the signed area
        }
        var pts = ring.Select(p => new ManifoldSharp.Linalg.Vec2(p.X, p.Y)).ToList();
        // Reverses only when the measured winding disagrees with the one asked for, so callers may
        // pass either winding.
        if (turn > 0 != ccw) pts.Reverse();
        return pts;
    }

    // Extruded prism between two elevations; hole adds an opening (counter-wound)
    private static Tm StorePrism(IReadOnlyList<Vector2> outer, double z0, double z1,
        IReadOnlyList<Vector2>? hole = null)
    {
        var polygons = new List<List<ManifoldSharp.Linalg.Vec2>> { StoreRing(outer, ccw: true) };
        if (hole != null) polygons.Add(StoreRing(hole, ccw: false));
        // Extrude starts at height zero, so the mesh is lifted to z0 afterwards.
        ManifoldSharp.Manifold m = ManifoldSharp.Manifold.Extrude(
            new ManifoldSharp.CrossSection(polygons).ToPolygons(), (float)(z1 - z0));
        // A failed or empty extrusion usually means a self-crossing outline, for example an offset
        // pushed past the footprint's narrowest part.
        if (m.Status() != ManifoldSharp.Error.NoError || m.NumTri() == 0) throw new InvalidOperationException("Could not build the building outline.");
        Tm t = FromManifold(m);
        for (int i = 0; i < t.P.Count; i++) t.P[i] += new Vector3(0, 0, (float)z0);
        return t;
    }

    // Ring band between the footprint grown by grow and by grow - thick, from z0 to z1
    private static Tm StoreBand(List<Vector2> fp, double grow, double thick, double z0, double z1)
        => StorePrism(StoreOffset(fp, grow), z0, z1, StoreOffset(fp, grow - thick));

    // Wall spans not covered by reserved openings; edge keeps openings off
    // the corners
    private static List<(double U0, double U1)> FreeSpans(double length, double edge,
        IEnumerable<(double U0, double U1)> reserved)
    {
        var spans = new List<(double, double)>();
        // Sweeps the reservations left to right, with pos marking the end of wall already covered.
        // With length 10, edge 0.5 and reservations (3,4) and (3.5,6), the sweep yields (0.5,3),
        // skips the overlap because 3.5 is not past 4, and ends with (6,9.5).
        double pos = edge, end = length - edge;
        foreach (var r in reserved.OrderBy(r => r.U0))
        {
            if (r.U0 > pos) spans.Add((pos, Math.Min(r.U0, end)));
            // Max merges overlapping or nested reservations, so pos never moves backwards.
            pos = Math.Max(pos, r.U1);
        }
        if (pos < end) spans.Add((pos, end));
        // Drops spans of zero or negative width, which arise when a reservation runs into the
        // corner margin.
        return spans.Where(s => s.Item2 - s.Item1 > 1e-6).ToList();
    }

    // The storefront wall openings and their reserved spans, in a fixed order
    // so the checks, the cut and the part count all agree
    private static StoreLayout StoreLayoutOf(BuildSpec b, List<Vector2> fp)
    {
        var M = new StoreLayout { Faces = StoreFaces(fp) };
        List<StoreFace> walls = M.Faces;
        // Garage bays keep this margin from the wall ends.
        double K = b.K, margin = SlideOverlap * K;
        // One reservation list per face, looked up by face.Index, so Index must match the face's
        // position in Faces.
        var reservedByFace = walls.Select(_ => new List<(double U0, double U1)>()).ToList();
        void Reserve(StoreFace face, double u0, double u1) => reservedByFace[face.Index].Add((u0, u1));
        StoreFace front = PickEntrance(walls, b.S("entrance"));
        M.Entrance = front;
        double dw = b.M("doorW"), post = DoorPost(b);
        bool dbl = b.On("doubleDoor");
        // A double door is two leaves with a post between them. For example, leaves of 0.9 and a
        // post of 0.1 give an opening of 1.9.
        double openingW = dbl ? 2 * dw + post : dw;
        if (b.On("door") && front != null)
        {
            int doors = b.V.I("units"); // the wall splits into an equal gap per door
            // The entrance wall is split into one equal share per shop front, and each share gets
            // one door.
            double gap = front.Length / doors;
            // Each share must leave 0.4·K beside its opening. A 12-wide wall with 3 fronts gives
            // shares of 4.
            if (openingW + .4 * K > gap)
                M.Problem = doors > 1
                    ? "The doors are too wide for the number of shop fronts. Use fewer shop fronts or narrower doors."
                    : "The door is too wide for the wall it is on.";
            // Places the door within its share. For example, with a share of 4, door 1 set to
            // "left" is centred at (1 + .27) × 4 = 5.08.
            double frac = b.S("doorPos") switch { "left" => .27, "right" => .73, _ => .5 };
            // Stops adding doors once a problem is recorded, so a failing layout carries no
            // partial doors.
            for (int i = 0; i < doors && M.Problem == null; i++)
            {
                double mid = Math.Min(Math.Max((i + frac) * gap, i * gap + openingW / 2 + .2 * K),
                    (i + 1) * gap - openingW / 2 - .2 * K);
                M.Doors.Add(new WallHole(front.F, "rect", mid - openingW / 2, mid + openingW / 2,
                    b.Found, b.Found + b.M("doorH"), true, false, dbl, false));
                Reserve(front, mid - openingW / 2, mid + openingW / 2);
            }
        }
        if (b.On("backDoor"))
        {
            StoreFace? back = PickFace(walls, "back");
            if (back != null && back != front)
            {
                if (dw + .4 * K > back.Length)
                {
                    // ??= keeps any earlier problem, so the message shown is always the first one
                    // found.
                    M.Problem ??= "The door is too wide for the back wall.";
                }
                else
                {
                    double center = back.Length / 2;
                    M.Doors.Add(new WallHole(back.F, "rect", center - dw / 2, center + dw / 2,
                        b.Found, b.Found + b.M("doorH"), true, false, false, false));
                    Reserve(back, center - dw / 2, center + dw / 2);
                }
            }
        }
        if (b.On("driveThru"))
        {
            // The right wall is preferred and the left wall is used only when no right wall
            // exists.
            StoreFace? side = PickFace(walls, "right") ?? PickFace(walls, "left");
            double winW = 1.2 * K;
            if (side == null || side.Length < winW + 1.4 * K)
            {
                M.Problem ??= "There is no side wall long enough for the service window.";
            }
            else
            {
                // Centred at 35% along the wall, but never nearer the start than half the window
                // plus 0.7·K. With K=1 and a 3-long wall, 1.05 loses to 1.3, so the window spans
                // 0.7 to 1.9.
                double span = Math.Max(side.Length * 0.35, winW / 2 + .7 * K);
                if (reservedByFace[side.Index].Any(r => span + winW / 2 > r.U0 && span - winW / 2 < r.U1))
                {
                    M.Problem ??= "The service window would cut into the doors on its wall. Choose a different entrance wall or move the doors.";
                }
                else
                {
                    // The counter sits 1.0·K above the foundation and the hatch is 1.1·K tall;
                    // ValidateStore's fixed 2.1 check mirrors these two figures.
                    double floorTop = b.Found + 1.0 * K;
                    M.Service = new WallHole(side.F, "rect", span - winW / 2, span + winW / 2,
                        floorTop, floorTop + 1.1 * K, false, false, false, false);
                    // The service window is also kept in Windows so it is cut, fitted and counted like
                    // any window; Service holds it separately for the counter shelf in StoreBody.
                    M.Windows.Add(M.Service);
                    Reserve(side, span - winW / 2, span + winW / 2);
                }
            }
        }
        int bays = b.V.I("garageBays");
        if (bays > 0)
        {
            string wall = b.S("garageWall");
            // Any unknown wall choice falls back to the front wall; the paired choices place a
            // full set of bays on each wall.
            string[] sides = wall switch
            {
                "back" => ["back"], "left" => ["left"], "right" => ["right"],
                "frontBack" => ["front", "back"], "leftRight" => ["left", "right"], _ => ["front"]
            };
            double width = b.M("garageW"), height = b.M("garageH"), pier = b.M("garagePier");
            // Bays plus the piers between them. For example, 2 bays of 3 with a 0.5 pier need 6.5.
            double total = bays * width + (bays - 1) * pier;
            int open = b.V.I("garageOpen");
            foreach (string s in sides)
            {
                StoreFace? face = PickFace(walls, s);
                if (face == null) { M.Problem ??= $"This building shape has no {s} wall for the garage bays."; continue; }
                // The bays go into the widest span left free by the doors and the service window,
                // so their placement depends on the order of the steps above.
                var gaps = FreeSpans(face.Length, margin, reservedByFace[face.Index]);
                var gap = gaps.Count == 0 ? (0.0, 0.0) : gaps.OrderByDescending(s => s.Item2 - s.Item1).First();
                if (gap.Item2 - gap.Item1 < total) { M.Problem ??= $"The garage bays do not fit on the {s} wall. Use fewer or narrower bays, or a longer wall" + (reservedByFace[face.Index].Count > 0 ? ", or move the door." : "."); continue; }
                // Centres the group of bays inside that span.
                double u = gap.Item1 + (gap.Item2 - gap.Item1 - total) / 2;
                for (int i = 0; i < bays; i++)
                {
                    double v = u + i * (width + pier);
                    // Bays start at zero rather than at the foundation top, so they cut through
                    // the plinth down to the ground.
                    var hole = new WallHole(face.F, "rect", v, v + width, 0, b.Found + height,
                        true, false, false, false);
                    M.Garage.Add(hole);
                    // The first garageOpen bays are flagged open; StoreBody passes that flag on to
                    // GarageParts.
                    if (i < open) M.GarageOpen.Add(hole);
                    Reserve(face, v, v + width);
                }
            }
        }
        string winStyle = b.S("window");
        string kind = winStyle == "arched" ? "arch" : winStyle == "round" ? "circle" : "rect";
        // Round windows use their width as their height, giving a square bounding box.
        double width2 = b.M("windowW"), height2 = winStyle == "round" ? width2 : b.M("windowH"), space = b.M("bayW");
        double frontSill = b.M("storefrontSill"), frontH = b.M("storefrontH");
        string storefront = b.S("storefront");
        foreach (StoreFace face in walls)
        {
            // Angled corner walls follow the front setting when they face the front, and the back
            // setting otherwise.
            string per = face.Side switch
            {
                "front" => "winFront", "back" => "winBack",
                "left" => "winLeft", "right" => "winRight",
                _ => face.Out.Y < 0 ? "winFront" : "winBack"
            };
            bool storeFace = storefront switch
            {
                "front" => front != null && face.Index == front!.Index,
                "all" => b.On(per),
                _ => false
            };
            double length = face.Length;
            // A copy of this wall's reservations, taken after every door, service window and bay
            // has been placed.
            var taken = reservedByFace[face.Index].Select(r => (r.U0, r.U1)).ToList();
            for (int f = 0; f < b.Floors; f++)
            {
                // On a storefront wall the ground floor gets glass in place of regular windows,
                // even when that wall's window setting is off.
                if (f == 0 && storeFace) // ground floor storefront glass in the free spans
                {
                    foreach (var span in FreeSpans(length, .4 * K, taken))
                        if (span.U1 - span.U0 >= 1 * K)
                            M.Windows.Add(new WallHole(face.F, "rect", span.U0, span.U1,
                                b.Found + frontSill, b.Found + frontSill + frontH, false, true, false, false));
                    continue;
                }
                if (!b.On(per)) continue;
                double sill = b.Found + f * b.FH + b.M("sillH");
                double top = sill + height2;
                // Doors, bays and the service window all sit on the ground floor, so upper floors
                // ignore the reservations.
                var reserved = f == 0 ? taken : [];
                if (winStyle == "ribbon") // one window across each free span of the wall
                {
                    foreach (var span in FreeSpans(length, SlideOverlap * K, reserved))
                        if (span.U1 - span.U0 > SlideOverlap * K)
                            M.Windows.Add(new WallHole(face.F, "rect", span.U0, span.U1, sill, top, false, true, false, false));
                    continue;
                }
                // Counts how many windows fit with 0.4·K between them and at each end. For
                // example, with length 10, K=1 and width 1.2: 9.2 / 1.6 = 5.75, giving 5. A bay
                // spacing of 2.5 then caps the count at 4, centred at 2, 4, 6 and 8.
                int maxByWidth = (int)Math.Floor((length - .8 * K) / (width2 + .4 * K) + 1e-6);
                int count = Math.Max(0, Math.Min((int)Math.Floor(length / space + 1e-6), maxByWidth));
                var centers = new List<(double U0, double U1)>();
                for (int i = 0; i < count; i++)
                {
                    double u = length * (i + 1) / (count + 1);
                    centers.Add((u - width2 / 2, u + width2 / 2));
                }
                // When any evenly spaced window would overlap a reserved opening, the windows are
                // instead spread within each free span.
                if (centers.Any(c => reserved.Any(r => c.U1 > r.U0 && c.U0 < r.U1)))
                {
                    centers.Clear();
                    foreach (var span in FreeSpans(length, .4 * K, reserved))
                    {
                        double avail = span.U1 - span.U0;
                        // Takes the smaller of the count that physically fits and the
                        // spacing-based count, which is at least 1. A span too narrow for even one
                        // window still gives 0.
                        int n = Math.Min((int)Math.Floor((avail + .4 * K) / (width2 + .4 * K) + 1e-6), Math.Max(1, (int)Math.Round(avail / space)));
                        for (int i = 0; i < n; i++)
                        {
                            double u = span.U0 + avail * (i + 1) / (n + 1);
                            centers.Add((u - width2 / 2, u + width2 / 2));
                        }
                    }
                }
                foreach (var c in centers)
                    M.Windows.Add(new WallHole(face.F, kind, c.Item1, c.Item2, sill, top, false, false, false, false));
            }
        }

        return M;
    }

    // Tallest wall opening above the ground floor (awning attachment)
    private static double StoreOpeningTop(BuildSpec b)
    {
        // Uses the same storefront-or-window choice and round-window height as StoreLayoutOf, so
        // the awning check matches what is built.
        double windowH = b.S("window") == "round" ? b.M("windowW") : b.M("windowH");
        double top = b.Found + (b.S("storefront") != "none"
            ? b.M("storefrontSill") + b.M("storefrontH") : b.M("sillH") + windowH);
        if (b.On("door")) top = Math.Max(top, b.Found + b.M("doorH"));
        return top;
    }

    // Plain-language checks of the settings; null when the building can be made
    private static string? ValidateStore(GenValues v)
    {
        v = StorePrinted(v);
        // The spec takes the converted values and the minimum feature size, which StoreBody also
        // uses for thin parts.
        var b = new BuildSpec(v) { Min = v.N("minFeature") };
        double width = v.N("width"), depth = v.N("depth");
        double wingW = v.N("armW"), wingD = v.N("armD"), clip = v.N("cut");
        // Usable ground-floor height: the floor height less the door frame width, less the larger
        // of the band allowance (twice bandOut) and the cornice height.
        double floor = v.N("floorHeight") - DoorFrameW
            - Math.Max(v.B("bands") ? 2 * v.N("bandOut") : 0, v.B("cornice") ? v.N("corniceH") : 0);
        // The narrowest dimension the thickness checks must respect; the wing shapes narrow it to
        // their wing sizes.
        double limit = Math.Min(width, depth);
        switch (v.S("shape"))
        {
            case "L":
                // Each wing must leave at least 1 of the main width and depth; the T shape needs 2
                // across the width and the U shape needs 2 beside its two arms.
                if (wingW >= width - 1 || wingD >= depth - 1)
                    return "The L-shape wings are too big for the width and depth. Use narrower or shallower wings.";
                limit = Math.Min(wingW, wingD);
                break;
            case "T":
                if (wingW >= width - 2 || wingD >= depth - 1)
                    return "The T-shape wings are too big for the width and depth. Use a narrower stem or a shallower bar.";
                limit = Math.Min(wingW, wingD);
                break;
            case "U":
                if (2 * wingW + 2 >= width || wingD >= depth - 1)
                    return "The U-shape arms are too big for the width and depth. Use narrower arms or a shallower back bar.";
                limit = Math.Min(wingW, wingD);
                break;
            case "cutCorner":
                if (clip >= Math.Min(width, depth) - .5)
                    return "The angled corner is too big for this footprint.";
                break;
            case "cutFront":
            case "octagon":
                if (2 * clip + .5 >= Math.Min(width, depth))
                    return "The angled corners are too big for this footprint.";
                break;
        }
        // Two wall thicknesses plus 0.5 must fit across the narrowest dimension, so the cavity
        // stays open.
        if (v.B("hollow") && 2 * v.N("wallT") + .5 > limit) return "The walls are too thick for this footprint.";
        if (v.B("hollow") && v.N("recess") > v.N("wallT"))
            return "With hollow walls, the window recess cannot be deeper than the wall thickness.";
        if (v.N("recess") >= limit / 2) return "The window recess is too deep for this footprint.";
        // Muntins may fill at most 80% of the opening depth, which is the wall thickness when
        // walls are hollow and the recess depth otherwise.
        if (v.B("glazing") && v.N("glazeD") > .8 * (v.B("hollow") ? v.N("wallT") : v.N("recess")))
            return "The muntin and mullion depth is too deep for the window opening. Use a smaller depth, or a thicker wall or deeper recess.";
        if (v.B("cornice") && v.N("corniceOut") * 2 >= limit / 2) return "The cornice is too deep for this footprint.";
        string winStyle = v.S("window");
        if (winStyle == "arched" && v.N("windowH") < v.N("windowW") / 2)
            return "Arched windows need a height of at least half their width.";
        bool anyWin = v.B("winLeft") || v.B("winRight") || v.B("winFront") || v.B("winBack");
        double topReq = v.N("sillH") + (winStyle == "round" ? v.N("windowW") : v.N("windowH"));
        if (anyWin && topReq > floor)
            return "Windows do not fit on the floor. Lower the sill or window height, or raise the floor height.";
        if (v.S("storefront") != "none" && v.N("storefrontSill") + v.N("storefrontH") > floor)
            return "The storefront glass does not fit on the floor. Lower it or raise the floor height.";
        if (v.B("door") && v.N("doorH") > floor) return "The door is too tall for the ground floor. Lower it or raise the floor height.";
        if (v.B("backDoor") && v.N("doorH") > floor) return "The door is too tall for the ground floor. Lower it or raise the floor height.";
        if (v.I("garageBays") > 0 && v.N("garageH") > floor) return "The garage bays are too tall for the ground floor. Lower them or raise the floor height.";
        // 2.1 is the service window's 1.0 sill plus its 1.1 height, the same figures StoreLayoutOf
        // uses scaled by K.
        if (v.B("driveThru") && 2.1 > floor) return "The service window does not fit on the floor. Raise the floor height.";
        if (v.S("chimney") != "none" && v.N("chimneyW") >= Math.Min(width, depth) / 3)
            return "The chimney is too wide for this footprint.";
        if (v.B("falseFront") && v.S("entrance") == "corner" && StoreAngled(b))
            return "A false front needs a straight entrance wall. Choose a different entrance wall or turn it off.";
        if (v.S("canopy") != "none")
        {
            // A car lane must fit beside each island
            int islands = v.I("pumps");
            // Each island is 1.0 deep, with a lane on both sides of every island. For example, 2
            // islands with 3-wide lanes need 2 + 3 × 3 = 11.
            double need = islands * 1.0 + (islands + 1) * v.N("pumpLane");
            if (islands > 0 && v.N("canopyD") < need - 1e-6)
                return $"The canopy is too shallow for a car lane beside each of {islands} pump island(s). It needs a depth of at least {need:0.#} m, or use fewer islands or a narrower lane.";
        }
        if (v.I("pumps") > 0 && v.S("canopy") == "none")
            return "Pump islands need a fuel canopy. Choose a canopy or set the pumps to 0.";
        if (v.I("pumps") > 0 && v.N("canopyW") < 3) return "The canopy is too short for pump islands.";
        if (v.S("canopy") != "none" && v.N("canopyT") * 2 > v.N("canopyH")) return "The canopy is too thick for its clearance.";
        List<Vector2> fp = StoreFootprint(b);
        // Runs the same layout StoreBody uses, so any door, window or garage placement problem is
        // reported here instead of failing during the build.
        StoreLayout M = StoreLayoutOf(b, fp);
        if (M.Problem != null) return M.Problem;
        // The awning needs 0.25·K above the highest opening plus its own thickness, and must stay
        // 0.05·K below the building height.
        if (v.S("awning") != "none" && StoreOpeningTop(b) + .25 * b.K + StoreAwningThick(b) > b.H - .05 * b.K)
            return "The awning does not fit above the openings. Lower the openings or raise the floor height.";
        if (DeckRoof(b) && v.B("hollow") && limit - 2 * v.N("wallT") < 2 * v.N("pylonW") + .5)
            return "The roof support posts are too big for this footprint. Use smaller posts.";
        if (v.B("detachRoof") && v.B("pegs") && !DeckRoof(b))
        {
            double tabSize = v.N("pegSize"), fitGap = v.N("pegFit");
            if (tabSize + 2 * fitGap >= v.N("wallT"))
                return "The tab thickness plus its clearance must be less than the wall thickness. Use thinner tabs or thicker walls.";
            // The slot the tabs sit in is the slide overlap, deepened by the slab on flat roofs;
            // tabs and their clearance may fill 85% of it.
            double slideSlot = SlideOverlap + (v.S("roof") == "flat" ? v.N("slab") : 0);
            if (v.N("pegH") + fitGap > .85 * slideSlot)
                return "The tabs are too tall for the roof edge. Use shorter tabs.";
        }
        // Garage glass is estimated per bay rather than built, so the count is only a guide
        // against MaxWindowParts.
        int glassPerBay = v.S("garageStyle") == "allGlass"
            ? 4 + v.I("garagePaneRows") + v.I("garagePanes")
            : 12;
        int parts = M.Windows.Concat(M.Doors).Sum(h => HoleParts(b, h).Count) + M.Garage.Count * glassPerBay;
        if (parts > MaxWindowParts)
            return $"Too many window parts for one build ({parts}, limit {MaxWindowParts}). Use wider window spacing, fewer floors, fewer grid panes, or wider ribbon spacing.";
        return null;
    }

    // Shop-front recipe: many window and door openings laid out from the
    // footprint with manifold booleans
    private static EditMesh StoreBody(GenValues v)
    {
        BuildSpec b = StoreSpec(v);
        List<Vector2> fp = StoreFootprint(b);
        StoreLayout M = StoreLayoutOf(b, fp);
        // Only reached when validation was skipped, so it raises the same plain message
        // ValidateStore would return.
        if (M.Problem != null) throw new InvalidOperationException(M.Problem);
        Tm body = UnionParts(StoreShellParts(b, fp), false, .02)
            ?? throw new InvalidOperationException("Could not join the walls.");
        // The interior is carved before openings are cut, so windows and doors pass through the
        // thinned walls.
        if (b.On("hollow")) body = Carve(body, StoreCavity(b, fp), "the building interior");
        var holes = M.Windows.Concat(M.Doors).Concat(M.Garage).ToList();
        // All openings are cut in one pass on the joined body; fittings are added afterwards so
        // the cut never removes them.
        var parts = new List<Tm> { CutHoles(body, holes, b) };
        foreach (WallHole hole in M.Windows.Concat(M.Doors)) parts.AddRange(HoleParts(b, hole));
        foreach (WallHole bay in M.Garage) parts.AddRange(GarageParts(b, bay, M.GarageOpen.Contains(bay)));
        if (M.Service is { } service)
            parts.Add(FBox(service.F, service.U0 - DoorFrameW * b.K, service.U1 + DoorFrameW * b.K,
                service.Z0 - Math.Max(.08 * b.K, b.Min), service.Z0, -.4 * b.K, .05 * b.K));
        parts.AddRange(StoreExtras(b, M));
        // Roof-top parts are left out only when the roof is detached and is not a deck roof.
        if (!b.On("detachRoof") || DeckRoof(b))
            parts.AddRange(StoreRoofTop(b, M));
        if (!b.On("detachRoof"))
        {
            // The fixed roof sits SlideOverlap·K below the wall top, so it overlaps the walls and
            // joins them in the final union.
            parts.AddRange(StoreRoofParts(b, fp, b.H - SlideOverlap * b.K));
        }
        else if (DeckRoof(b)) // roof deck on roof supports: carve the open sky and posts
        {
            Tm roof = UnionParts(StoreRoofParts(b, fp, b.H - SlideOverlap * b.K), false, .02)
                ?? throw new InvalidOperationException("Could not build the roof.");
            // Removes a prism inset from the footprint, from 0.4·K below the top to far above it,
            // leaving an open roof rim.
            parts.Add(Carve(roof, [StorePrism(StoreOffset(fp, -DeckInset(b)), b.H - .4 * b.K, b.H + 30 * b.K)],
                "the roof opening"));
            if (b.On("hollow"))
                parts.AddRange(DeckPosts(StoreOffset(fp, -b.M("wallT")), b.M("pylonW"), DeckPostBase(b), b.H));
        }
        else if (b.On("pegs"))
        {
            // Key blocks locate the detached roof on the walls.
            parts.AddRange(StoreKeyBlocks(b, fp, false));
        }
        Tm shell = UnionParts(parts, false, .02) ?? throw new InvalidOperationException("Could not join the building parts.");
        // Every part is joined into one shell before Finish builds the final mesh.
        return Finish(shell.P, shell.I, 30f);
    }
}
