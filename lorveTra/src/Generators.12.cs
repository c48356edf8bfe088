using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using lorveTra.Rendering;

namespace lorveTra;

/// <summary>
/// Parametric model generators.
/// </summary>
public static partial class Generators
{
    private const double EntryInset = 1.0; // the left-wall entry door's inset from the far corner
    private const double BarnFrameW = 0.200; // the framing member width: door posts, headers, clearances
    private const double BraceW = 0.12; // the X-brace member width
    private const double SlideOverlap = 0.30; // the track reach past a sliding-door opening
    private const double DoorPostW = 0.12; // the door post width
    private const double DoorFrameW = 0.10; // the framing member face of a door
    private const double PushBarW = 0.07; // the push and pull bars
    private const int MaxWindowParts = 1500;

    /// How far a main door's leaves reach past its opening end.
    private static double MainDoorReach(GenValues v) =>
        BarnFrameW + (v.S("mainDoorType") == "sliding" ? SlideOverlap : 0);

    #region Generator 1: barn
    private static GenDef BarnDef()
    {
        return new GenDef("barn", "Barn Generator", "Barn", Hex(0x8B3A2A), new[]
        {
            Choice("type", "Barn type", 0, ("gable", "Gable barn"), ("gambrel", "Gambrel (dairy) barn"),
                ("monitor", "Monitor barn"), ("hip", "Hip barn"), ("shed", "Shed (lean-to) barn")),
            Choice("scale", "Model scale", 3, ("z", "Z (1:220)"), ("n", "N (1:160)"), ("tt", "TT (1:120)"),
                ("ho", "HO (1:87)"), ("s", "S (1:64)"), ("o", "O (1:48)"), ("g", "G (1:22.5)"),
                ("custom", "Custom ratio")),
            Num("customRatio", "Custom ratio (1 : x)", 87, 1, 1000),
            Num("width", "Width (x) m", 12, 1, 500), Num("depth", "Length (y) m", 18, 1, 500),
            Num("eaveH", "Eave height m", 4.2, 2, 30),
            Check("hollow", "Hollow walls (open at the base)", true),
            Num("wallT", "Wall thickness m", 0.30, 0.10, 1.5),
            // roof
            Choice("roof", "Roof style", 0, ("gable", "Gable"), ("gambrel", "Gambrel"),
                ("monitor", "Monitor"), ("hip", "Hip"), ("shed", "Shed")),
            Num("pitch", "Roof pitch (degrees; shed roofs use at most 15)", 30, 5, 55),
            Num("overhang", "Eave overhang m", 0.5, 0, 3),
            Check("cupola", "Cupola (needs a roof with a ridge)", false),
            Num("cupolaW", "Cupola width m", 1.2, 0.4, 4),
            Num("cupolaH", "Cupola height above ridge m", 1.2, 0.4, 4),
            // openings
            Check("doorFront", "Large door on front gable", true),
            Check("doorBack", "Large door on back gable", false),
            Check("doorLeft", "Large door on left side", false),
            Check("doorRight", "Large door on right side", false),
            Choice("mainDoorType", "Main door type", 0, ("sliding", "Sliding"), ("swing", "Swing")),
            Num("mainDoorW", "Main door opening width m", 3.6, 1, 10),
            Num("mainDoorH", "Main door opening height m", 3.0, 1, 10),
            Check("xBrace", "X-brace on main door leaves", true),
            Check("hayFront", "Hay loft door in front gable", false),
            Check("hayBack", "Hay loft door in back gable", false),
            Num("hayW", "Hay loft door width m", 1.2, 0.5, 4),
            Num("hayH", "Hay loft door height m", 1.2, 0.5, 4),
            Check("entryDoor", "Small entry door (left side)", true),
            Num("entryW", "Entry door width m", 0.9, 0.5, 2),
            Num("entryH", "Entry door height m", 2.0, 1.5, 3),
            // windows
            Check("windows", "Windows (side walls)", true),
            Choice("window", "Window style", 1, ("plain", "Plain opening"), ("framed", "Framed"),
                ("doubleHung", "Double-hung"), ("casement", "Casement"), ("grid", "Grid panes")),
            Num("windowW", "Window width m", 0.9, 0.20, 10),
            Num("windowH", "Window height m", 1.2, 0.20, 10),
            Num("sillH", "Sill height m", 1.2, 0, 10),
            Num("bayW", "Window spacing m", 3, 1.5, 10),
            Int("panesX", "Grid panes across", 2, 1, 8), Int("panesY", "Grid panes down", 3, 1, 8),
            Num("frameW", "Trim width m", 0.08, 0.01, 0.5),
            Num("recess", "Window and door recess depth m", 0.10, 0.02, 2),
            Check("glazing", "Glazing bars (muntins and mullions)", false),
            Num("glazeW", "Muntin and mullion width m", 0.10, 0.01, 0.5),
            Num("glazeD", "Muntin and mullion depth m (from inside wall)", 0.09, 0.01, 0.5),
            Check("sills", "Window sills", true), Num("sillOut", "Sill projection m", 0.10, 0.02, 1),
        }, BarnBody, ValidateBarn, null, BarnPreset);
    }
    /// <summary>
    /// Switching the barn type (field id "type") resets every field except the type and the
    /// scale fields to its default, then applies the roof, pitch and cupola choices of that type.
    /// </summary>
    private static IReadOnlyDictionary<string, object>? BarnPreset(string key, string type)
    {
        if (key != "type") return null;
        Dictionary<string, object>? t = type switch
        {
            "gable" => new() { ["roof"] = "gable", ["cupola"] = false },
            "gambrel" => new() { ["roof"] = "gambrel", ["pitch"] = 40.0, ["cupola"] = true },
            "monitor" => new() { ["roof"] = "monitor", ["cupola"] = false },
            "hip" => new() { ["roof"] = "hip", ["cupola"] = true },
            "shed" => new() { ["roof"] = "shed", ["cupola"] = false },
            _ => null,
        };
        if (t == null) return null;
        var merged = new Dictionary<string, object>();
        foreach (GenField f in BarnDef().Fields)
            merged[f.Key] = f.Kind switch
            {
                GenKind.Choice => f.Options![(int)f.DefaultValue].Item1,
                GenKind.Check => f.DefaultValue != 0,
                _ => f.DefaultValue,
            };
        merged.Remove("type");
        merged.Remove("scale");
        merged.Remove("customRatio");
        foreach ((string k, object val) in t) merged[k] = val;
        return merged;
    }

    /// <summary>
    /// Rejects size and option combinations the builder cannot make; null when the values are valid.
    /// </summary>
    private static string? ValidateBarn(GenValues v)
    {
        BuildSpec b = BarnSpec(v);
        double wh = v.N("eaveH"), width = v.N("width"), depth = v.N("depth");
        if (MainDoorKeys.Any(k => v.B(k)) && v.N("mainDoorH") + BarnFrameW > wh - BarnFrameW)
            return "The main doors are too tall for the walls. Lower the door height or raise the eave height.";
        double[] lens = { width, width, depth, depth };
        for (int k = 0; k < 4; k++)
            if (v.B(MainDoorKeys[k]) && v.N("mainDoorW") + 2 * MainDoorReach(v) + 0.4 > lens[k])
                return "The main doors are too wide for the " + MainDoorWalls[k] + " wall.";
        if (v.B("doorLeft") && v.B("entryDoor"))
        {
            double lo = v.N("mainDoorW") / 2 + MainDoorReach(v), hi = depth - EntryInset;
            double lo2 = hi - v.N("entryW");
            if (depth / 2 - lo < hi && lo2 < depth / 2 + lo)
                return "The left main door overlaps the entry door. Move the entry door, make the main door narrower, or turn one of them off.";
        }
        bool hay = HayDoorKeys.Any(k => v.B(k));
        if (hay && v.S("roof") is "hip" or "shed")
            return "Hay loft doors go in the gable ends. Choose a gable, gambrel, or monitor roof, or turn the hay loft doors off.";
        for (int k = 0; k < 2; k++)
            if (v.B(HayDoorKeys[k]) && v.N("hayW") + 2 * BarnFrameW + 2 * BarnFrameW > lens[k])
                return "The hay loft door is too wide for the " + MainDoorWalls[k] + " wall.";
        if (hay && HayDoorTop(b) - b.M("hayH") - BarnFrameW * b.K < b.H)
            return "The hay loft doors do not fit in the gable. Lower the hay loft door height or width, or use a steeper pitch or a taller eave.";
        if (BarnHayDoors(b).Any(hay => BarnMainDoors(b).Any(o => TooClose(hay, o, 0.6 * b.K))))
            return "A hay loft door is too close to the main door on the same gable. Raise the hay loft door, lower the main door, or turn one off.";
        if (v.B("entryDoor") && v.N("entryH") > wh - SlideOverlap)
            return "The entry door is too tall for the walls. Lower the door height or raise the eave height.";
        if (v.B("entryDoor") && EntryInset + v.N("entryW") + SlideOverlap > depth)
            return "The entry door is too wide for the left wall. Make the barn longer or use a narrower entry door.";
        if (v.B("windows") && v.N("sillH") + v.N("windowH") > wh - SlideOverlap)
            return "The windows do not fit below the eave. Lower the sill or window height, or raise the eave height.";
        if (v.B("windows") && v.N("windowW") + SlideOverlap > v.N("bayW"))
            return "The window spacing is too close for the window width.";
        if (v.N("recess") >= Math.Min(width, depth) / 2)
            return "The window recess is too deep for this footprint.";
        if (v.B("hollow") && v.N("recess") > v.N("wallT"))
            return "With hollow walls, the window recess cannot be deeper than the wall thickness.";
        if (v.B("glazing"))
        {
            if (v.N("glazeD") > 0.8 * (v.B("hollow") ? v.N("wallT") : v.N("recess")))
                return "The muntin and mullion depth is too deep for the window opening. Use a smaller depth, or a thicker wall or deeper recess.";
        }
        if (v.B("hollow") && 2 * v.N("wallT") + 0.5 > Math.Min(width, depth))
            return "The walls are too thick for this footprint.";
        if (v.B("cupola") && v.S("roof") == "shed")
            return "A cupola needs a roof with a ridge. Turn off the cupola or choose a different roof.";
        if (v.B("cupola") && v.N("cupolaW") >= Math.Min(width, depth) / 2)
            return "The cupola is too wide for this barn.";
        WallHole? dr = BarnEntry(b);
        int windowParts = BarnWindows(b).Sum(h => HoleParts(b, h).Count) + (dr == null ? 0 : HoleParts(b, dr).Count)
                        + BarnMainDoors(b).Sum(d => MainDoorParts(b, d).Count)
                        + BarnHayDoors(b).Sum(d => HayDoorParts(b, d).Count);
        if (windowParts > MaxWindowParts)
            return $"Too many window parts for one build ({windowParts}, limit {MaxWindowParts}). Use wider window spacing, fewer grid panes, or a shorter barn.";
        return null;
    }

    /// <summary>
    /// The barn: the wall block (hollowed when asked) with its openings cut, the trim and door
    /// members, the roof with the hay loft doors carved out, and the optional cupola, joined
    /// into one mesh.
    /// </summary>
    private static EditMesh BarnBody(GenValues v)
    {
        BuildSpec b = BarnSpec(v);
        double zb = RoofBase(b);
        Tm room = BoxMesh(Vector3.Zero, V3(b.W, b.D, b.H));
        if (b.On("hollow"))
        {
            double t = b.M("wallT");
            Tm hole = BoxMesh(V3(t, t, -b.K), V3(b.W - t, b.D - t, zb));
            room = Carve(room, new List<Tm> { hole }, "the barn interior");
        }
        List<WallHole> mainDoors = BarnMainDoors(b);
        WallHole? entry = BarnEntry(b);
        List<WallHole> windows = BarnWindows(b);
        var holes = new List<WallHole>(windows);
        holes.AddRange(mainDoors);
        List<WallHole> hay = BarnHayDoors(b);
        holes.AddRange(hay);
        if (entry != null) holes.Add(entry);
        var opened = new List<Tm> { CutHoles(room, holes, b) };
        foreach (WallHole h in windows) opened.AddRange(HoleParts(b, h));
        if (entry != null) opened.AddRange(HoleParts(b, entry));
        foreach (WallHole h in mainDoors) opened.AddRange(MainDoorParts(b, h));
        foreach (WallHole h in hay) opened.AddRange(HayDoorParts(b, h));
        Tm roof0 = BarnRoofSolid(b, zb, out double ridge);
        roof0 = Carve(roof0, hay.Select(h => Prism(h.F,
            HoleRing(h, 0), -b.K, b.HoleDepth)).ToList(), "the hay loft doors");
        opened.Add(roof0);
        if (b.On("cupola")) opened.AddRange(CupolaParts(b, ridge));
        Tm? part = UnionParts(opened, true) ?? throw new InvalidOperationException("Could not join the barn parts.");
        return Finish(part.P, part.I, 30f);
    }
    private static BuildSpec BarnSpec(GenValues v)
    {
        var shell = new BuildSpec(v, 0);
        return new BuildSpec(v, shell.M("eaveH"));
    }

    // The roof solid starts this far below the eave so that it overlaps the walls.
    private static double RoofBase(BuildSpec b) => b.H - SlideOverlap * b.K;

    private static double BarnSlope(BuildSpec b) => Math.Tan(Math.Min(b.V.N("pitch"), 55) * Math.PI / 180);

    /// <summary>
    /// The roof structure: gable, gambrel, hip, monitor, or shed, over the wall solid.
    /// Ridge is the highest point, for the cupola.
    /// </summary>
    private static Tm BarnRoofSolid(BuildSpec b, double zb, out double ridge)
    {
        double top = b.H;
        double hw = b.W / 2 + b.M("overhang"), hd = b.D / 2 + b.M("overhang");
        double s = BarnSlope(b);
        Tm part;
        switch (b.S("roof"))
        {
            case "gable":
            {
                double oh = b.M("overhang");
                double halfH = b.W / 2 + oh;
                var lenF = new WallFrame(Vector3.Zero, Vector3.UnitY, Vector3.UnitX);
                var widF = new WallFrame(Vector3.Zero, Vector3.UnitX, Vector3.UnitY);
                part = GableRoof(lenF, widF, b.D / 2, halfH, b.D / 2 + oh, zb, top, s, oh)
                    .Xf(Matrix4x4.CreateRotationZ((float)(Math.PI / 2)));
                ridge = top + halfH * s;
                break;
            }
            case "gambrel":
            {
                List<Vector2> prof = Gambrel(hw, zb, top, s);
                ridge = prof.Max(p => p.Y);
                part = Prism(RidgeFrame, prof, -hd, hd);
                break;
            }
            case "shed":
            {
                double sl = Math.Tan(Math.Min(b.V.N("pitch"), 15) * Math.PI / 180);
                List<Vector2> prof = ShedProfile(hw, zb, top, sl);
                ridge = prof.Max(p => p.Y);
                part = Prism(RidgeFrame, prof, -hd, hd);
                break;
            }
            case "hip":
                ridge = top + Math.Min(hw, hd) * s;
                part = Meet(Prism(RidgeFrame, Gable(hw, zb, top, hw * s), -hd, hd),
                    Prism(EndFrame, Gable(hd, zb, top, hd * s), -hw, hw));
                break;
            case "monitor":
            {
                double roll = BarnFrameW * b.K; // the upper deck sinks this far into the lower one
                var (lower, upper) = MonitorProfiles(hw, zb, top, s, roll);
                ridge = upper.Max(p => p.Y);
                part = UnionParts(new[] { Prism(RidgeFrame, lower, -hd, hd), Prism(RidgeFrame, upper, -hd, hd) }, false)
                    ?? throw new InvalidOperationException("Could not build the roof.");
                break;
            }
            default:
                throw new InvalidOperationException("Unknown roof style '" + b.S("roof") + "'.");
        }
        return part.Xf(Matrix4x4.CreateTranslation((float)(b.W / 2), (float)(b.D / 2), 0));
    }

    /// <summary>
    /// Cross profiles of the monitor roof: the lower deck, rising at a shallow slope from the
    /// eaves to the raised center, and the upper deck over the center, its base sunk by
    /// <paramref name="sink"/> into the lower deck.
    /// </summary>
    private static (List<Vector2> lower, List<Vector2> upper) MonitorProfiles(double hw, double zb, double top, double s, double sink)
    {
        double hr = SlideOverlap * hw;
        double zLo = top + (hw - hr) * Math.Tan(15 * Math.PI / 180);
        double zHi = zLo + 0.6 * hr;
        var lower = new List<Vector2>
            { P2(-hw, zb), P2(hw, zb), P2(hw, top), P2(hr, zLo), P2(-hr, zLo), P2(-hw, top) };
        var upper = new List<Vector2> { P2(-hr, zLo - sink), P2(hr, zLo - sink), P2(hr, zHi), P2(0, zHi + hr * s), P2(-hr, zHi) };
        return (lower, upper);
    }

    private static List<Tm> CupolaParts(BuildSpec b, double ridge)
    {
        double k = b.K, hwc = b.M("cupolaW") / 2, hw = b.W / 2, hd = b.D / 2;
        // the box sinks into the roof slope below the ridge
        double bTop = ridge - hwc * BarnSlope(b) - BarnFrameW * k;
        double bBot = ridge + 0.5 * b.M("cupolaH");
        double lTip = ridge + b.M("cupolaH");
        Tm box = BoxMesh(V3(hw - hwc, hd - hwc, bTop), V3(hw + hwc, hd + hwc, bBot));
        var prof = new List<Vector2>
            { P2(-hwc, bBot - DoorFrameW * k), P2(hwc, bBot - DoorFrameW * k), P2(0, lTip) };
        Tm gable = Meet(Prism(RidgeFrame, prof, -hwc, hwc), Prism(EndFrame, prof, -hwc, hwc))
            .Xf(Matrix4x4.CreateTranslation((float)hw, (float)hd, 0));
        return new List<Tm> { box, gable };
    }

    /// <summary>
    /// The main door openings: one centered on each flagged wall, from the floor to the door height.
    /// </summary>
    private static List<WallHole> BarnMainDoors(BuildSpec b)
    {
        var r = new List<WallHole>();
        List<WallFace> faces = WallFaces(b);
        for (int k = 0; k < MainDoorKeys.Length; k++)
        {
            if (!b.On(MainDoorKeys[k])) continue;
            double h2 = b.M("mainDoorW") / 2;
            double mid0 = faces[k].Length / 2;
            r.Add(new WallHole(faces[k].F,
                "rect", mid0 - h2, mid0 + h2, 0, b.M("mainDoorH"), true, false, false));
        }
        return r;
    }

    /// <summary>The entry door on the left wall near the far corner, floor included, or null when off.</summary>
    private static WallHole? BarnEntry(BuildSpec b)
    {
        if (!b.On("entryDoor")) return null;
        double max0 = b.D - EntryInset * b.K;
        return new WallHole(WallFaces(b)[2].F,
            "rect", max0 - b.M("entryW"), max0, 0, b.M("entryH"), true, false, false);
    }

    /// <summary>
    /// The hay loft door openings: one centered on each flagged gable, its top at the highest
    /// point the roof allows.
    /// </summary>
    private static List<WallHole> BarnHayDoors(BuildSpec b)
    {
        var r = new List<WallHole>();
        List<WallFace> faces = WallFaces(b);
        double hw = b.M("hayW") / 2, hh = b.M("hayH");
        for (int k = 0; k < 2; k++)
        {
            if (!b.On(HayDoorKeys[k])) continue;
            double mid0 = faces[k].Length / 2;
            double hi = HayDoorTop(b);
            r.Add(new WallHole(faces[k].F,
                "rect", mid0 - hw, mid0 + hw, hi - hh, hi, false, false, false));
        }
        return r;
    }

    /// <summary>
    /// The highest the hay loft doors may reach: the lowest roof top across the
    /// opening (sampled along its width), less two frame widths.
    /// </summary>
    private static double HayDoorTop(BuildSpec b)
    {
        const int n = 20;
        double reach = b.M("hayW") / 2 + BarnFrameW * b.K;
        double lowest = double.MaxValue;
        for (int i = 0; i <= n; i++)
            lowest = Math.Min(lowest, RoofTopAt(b, reach * i / n));
        return lowest - BarnFrameW * b.K - BarnFrameW * b.K;
    }

    /// <summary>The roof height at lateral position x (outer cross profile of the generator's roof).</summary>
    private static double RoofTopAt(BuildSpec b, double x)
    {
        double zb = RoofBase(b), top = b.H, hw = b.W / 2 + b.M("overhang"), s = BarnSlope(b);
        var profs = new List<List<Vector2>>();
        switch (b.S("roof"))
        {
            case "gambrel": profs.Add(Gambrel(hw, zb, top, s)); break;
            case "monitor":
                var (lower, upper) = MonitorProfiles(hw, zb, top, s, 0); profs.Add(lower); profs.Add(upper); break;
            default: profs.Add(Gable(hw, zb, top, hw * s)); break;
        }
        return profs.Max(p => ProfileTop(p, x));
    }

    /// <summary>Top of a convex profile ring at lateral position x (the higher endpoint on vertical segments).</summary>
    private static double ProfileTop(List<Vector2> ring, double x)
    {
        const double Min = double.MinValue;
        double best = Min;
        for (int i = 0; i < ring.Count; i++)
        {
            Vector2 a = ring[i], c = ring[(i + 1) % ring.Count];
            if (x < Math.Min(a.X, c.X) || x > Math.Max(a.X, c.X)) continue;
            double y = a.X == c.X ? Math.Max(a.Y, c.Y) : a.Y + (c.Y - a.Y) * (x - a.X) / (c.X - a.X);
            best = Math.Max(best, y);
        }
        return best;
    }

    /// <summary>
    /// The windows the builder will cut: equally spaced openings on both side walls. The spacing
    /// field is the requested spacing; the count is the largest that fits whole, and the spacing
    /// actually built is depth/count, so windows sit in the middle of each bay. Windows that
    /// would come too close to a door are skipped.
    /// </summary>
    private static List<WallHole> BarnWindows(BuildSpec b)
    {
        var r = new List<WallHole>();
        if (!b.On("windows")) return r;
        List<WallFace> faces = WallFaces(b);
        List<WallHole> doors = BarnMainDoors(b);
        doors.AddRange(BarnHayDoors(b));
        WallHole? entry = BarnEntry(b);
        if (entry != null) doors.Add(entry);
        double dw = b.M("windowW");
        double sill = b.M("sillH"), top = sill + b.M("windowH");
        int n = (int)Math.Floor(b.D / b.M("bayW") + 1e-6);
        for (int face = 2; face <= 3; face++)
        {
            for (int i = 0; i < n; i++)
            {
                double mid = b.D * (i + 0.5) / n;
                var win = new WallHole(faces[face].F, "rect", mid - dw / 2, mid + dw / 2, sill, top, false, false, false);
                if (!doors.Any(o => TooClose(win, o, SlideOverlap * b.K))) r.Add(win);
            }
        }
        return r;
    }

    /// <summary>True when two openings overlap: same wall, and within <paramref name="margin"/> in both directions.</summary>
    private static bool TooClose(WallHole a, WallHole o, double margin) =>
        a.F == o.F && a.U0 < o.U1 + margin && o.U0 < a.U1 + margin
                   && a.Z0 < o.Z1 + margin && o.Z0 < a.Z1 + margin;

    /// <summary>
    /// The main door members on the outside of the wall: a post each side and a header over the
    /// opening, then two leaves, either sliding (with a track beam and a sill track) or swinging
    /// (on a sill, with a handle bar between them), each leaf with an optional X-brace.
    /// </summary>
    private static List<Tm> MainDoorParts(BuildSpec b, WallHole h)
    {
        WallFrame f = h.F;
        bool sliding = b.S("mainDoorType") == "sliding";
        double k = b.K, t = DoorFrameW * k, bw = BarnFrameW * k, mid = (h.U0 + h.U1) / 2, zTop = h.Z1;
        double ez0 = zTop + t; // the leaves reach one door frame width above the opening
        double reach = sliding ? SlideOverlap * k : 0;
        bool brace = b.On("xBrace");
        var parts = new List<Tm>
        {
            FBox(f, h.U0 - reach - bw, h.U0 - reach, 0, zTop + bw, -0.12 * k, 0.05 * k),
            FBox(f, h.U1 + reach, h.U1 + reach + bw, 0, zTop + bw, -0.12 * k, 0.05 * k),
            FBox(f, h.U0, h.U1, zTop, zTop + bw, -0.12 * k, 0.05 * k),
        };
        if (b.S("mainDoorType") == "sliding")
        {
            // two leaves meeting at the middle, a track beam above them
            const double Proj = 0.14, Bar = 0.06;
            double p = Proj * k, gap = DoorFrameW * k;
            double o = SlideOverlap * k;
            var leaves = new (double, double)[] { (h.U0 - o, mid + gap), (mid - gap, h.U1 + o) };
            foreach ((double la, double lb) in leaves)
            {
                parts.Add(FBox(f, la, lb, 0, ez0, -p, -Bar * k));
                if (brace) parts.AddRange(BraceLeaf(f, la, lb, 0, ez0, -p - 0.06 * k, -p, 0.12 * k / 2));
            }
            parts.Add(FBox(f, h.U0 - o, h.U1 + o, zTop + 0.05 * k, zTop + bw, -p - 0.06 * k, -Bar * k)); // track beam
            parts.Add(FBox(f, h.U0 - o, h.U1 + o, 0, 0.15 * k, -p - 0.06 * k, -Bar * k)); // sill track
        }
        else
        {
            // one hinged leaf each side, sitting on the sill
            double jut = 0.06 * k, gap = 0.04 * k, la = 0.12 * k;
            parts.Add(FBox(f, h.U0, h.U1, 0, bw, -0.12 * k, 0.05 * k)); // sill
            var leaves = new (double, double)[] { (h.U0 - 0.02 * k, mid - la / 2), (mid + la / 2, h.U1 + 0.02 * k) };
            foreach ((double a, double c) in leaves)
            {
                parts.Add(FBox(f, a, c, 0, ez0, -jut, gap));
                if (brace) parts.AddRange(BraceLeaf(f, a, c, 0, ez0, -jut - 0.06 * k, -jut, 0.12 * k / 2));
            }
            parts.Add(FBox(f, mid - la / 2, mid + la / 2, 0, ez0, -0.10 * k, gap)); // handle bar
        }
        return parts;
    }

# endregion
}
