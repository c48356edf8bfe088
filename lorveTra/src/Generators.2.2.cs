/*
 * Builds a parametric building model: a preset function fills every field for a chosen building
 * type, a validator rejects designs that cannot be built, and two mesh builders produce the body
 * and an optional separate roof. Both builders create a BuildSpec from the values, then assemble
 * parts, mostly from boxes and from polygons extruded through a wall's depth in a WallFrame. The
 * shell is a solid box that is unioned, optionally hollowed, and then has window and door openings
 * carved from it. WallHoles computes every opening once, and its output drives the cutting, the
 * trim parts and the validator's part count, so all three agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace lorveTra;

public static partial class Generators
{
    /// <summary>
    /// Frames an opening with four boxes: two jambs that run the full height plus the frame width
    /// above and below, and a head and a sill between them. It adds an infill panel 0.02·k wider
    /// than the hole on each side and an X brace in front of the panel. Panel and brace share the
    /// outer depth band, so the pieces overlap and can be unioned.
    /// </summary>
    private static List<Tm> HayDoorParts(BuildSpec b, WallHole h)
    {
        var f = h.F;
        double k = b.K;
        double bb = BarnFrameW * k;
        double z0 = h.Z0;
        double z1 = h.Z1;
        return
        [
            FBox(f, h.U0 - bb, h.U0, z0 - bb, z1 + bb, -0.12 * k, 0.05 * k),
            FBox(f, h.U1, h.U1 + bb, z0 - bb, z1 + bb, -0.12 * k, 0.05 * k),
            FBox(f, h.U0, h.U1, z1, z1 + bb, -0.12 * k, 0.05 * k),
            FBox(f, h.U0, h.U1, z0 - bb, z0, -0.12 * k, 0.05 * k),
            FBox(f, h.U0 - 0.02 * k, h.U1 + 0.02 * k, z0, z1, -0.06 * k, 0.04 * k),
            .. BraceLeaf(f, h.U0, h.U1, z0, z1, -0.12 * k, -0.06 * k, 0.12 * k / 2.0),
        ];
    }

    /// <summary>
    /// Two bars that run corner to corner across the rectangle and form an X. Both have the same
    /// half-width and depth range.
    /// </summary>
    private static List<Tm> BraceLeaf(WallFrame f, double u0, double u1, double z0, double z1, double d0, double d1, double halfW) => new()
    {
        Bar(f, P2(u0, z0), P2(u1, z1), halfW, d0, d1),
        Bar(f, P2(u0, z1), P2(u1, z0), halfW, d0, d1),
    };

    /// <summary>
    /// Builds a rectangle of half-width halfW centred on segment p–q and extrudes it between depths
    /// d0 and d1. For example, p=(0,0), q=(2,0), halfW 0.1 gives d=(1,0), a perpendicular of (0,1),
    /// c=(1,0) and hl=1, so the corners are (0,−0.1), (2,−0.1), (2,0.1), (0,0.1).
    /// </summary>
    private static Tm Bar(WallFrame f, Vector2 p, Vector2 q, double halfW, double d0, double d1)
    {
        var d = Vector2.Normalize(q - p);
        // Rotates the unit direction a quarter turn to get the bar's width axis.
        var p1 = new Vector2(-d.Y, d.X);
        Vector2 c = (p + q) / 2f;
        float hl = Vector2.Distance(p, q) / 2f;
        float hw = (float)halfW;
        var r = new List<Vector2>
        {
            c - d * hl - p1 * hw, c + d * hl - p1 * hw, c + d * hl + p1 * hw, c - d * hl + p1 * hw,
        };
        return Prism(f, r, d0, d1);
    }

    // ── Building generator     ──────────────────────────────────────────────────────────────────

    private static GenDef BuildingDef() => new(
        "building", "Building Generator", "Building", Hex(0xB8A88A),
        [
            Choice("type", "Building type", 0,
                ("modernHouse", "Modern house"), ("olderHouse", "Older house"), ("oldBuilding", "Old building"), ("modernBuilding", "Modern building")),
            Choice("scale", "Model scale", 3,
                ("z", "Z (1:220)"), ("n", "N (1:160)"), ("tt", "TT (1:120)"), ("ho", "HO (1:87)"),
                ("s", "S (1:64)"), ("o", "O (1:48)"), ("g", "G (1:22.5)"), ("custom", "Custom ratio")),
            Num("customRatio", "Custom ratio (1 : x)", 87, 1, 1000),

            Int("floors", "Number of floors", 2, 1, 12),
            Num("width", "Width (x) m", 12, 1, 500),
            Num("depth", "Depth (y) m", 9, 1, 500),
            Num("floorHeight", "Floor height m", 3, 2, 10),
            Num("foundation", "Foundation height m", BarnFrameW, 0, 5),
            Check("hollow", "Hollow walls and floors", true),
            Num("wallT", "Wall thickness m", SlideOverlap, DoorFrameW, 1.5),
            Check("intFloors", "Interior floors", true),
            Num("floorT", "Floor slab thickness m", 0.15, 0.05, 0.5),
            Num("plinthOut", "Plinth projection m", 0, 0, 2),
            Check("bands", "Floor bands", false),
            Num("bandOut", "Band projection m", 0.12, 0.02, 1),
            Check("cornice", "Cornice", false),
            Num("corniceH", "Cornice height m", 0.5, 0.05, 3),
            Num("corniceOut", "Cornice projection m", 0.25, 0.02, 2),
            Choice("corniceStyle", "Cornice crease", 0, ("fillet", "Concave fillet"), ("chamfer", "45 degree chamfer")),
            Num("corniceFillet", "Cornice crease size m (fillet radius or chamfer leg)", 0.15, 0, 1),

            Choice("roof", "Roof style", 4, ("auto", "Automatic (by building type)"), ("flat", "Flat"), ("gable", "Gable"),
                ("hip", "Hip"), ("shed", "Shed (lean-to)"), ("gambrel", "Gambrel"), ("mansard", "Mansard"), ("pyramid", "Pyramid")),
            Num("pitch", "Roof pitch (degrees)", 30, 5, 55),
            Num("overhang", "Eave overhang m", 0.5, 0, 3),
            Num("slab", "Flat roof slab thickness m", SlideOverlap, 0.05, 2),
            Check("parapet", "Parapet on flat roofs", true),
            Num("parapetH", "Parapet height m", 0.9, BarnFrameW, 3),
            Choice("chimney", "Chimney (houses)", 0, ("none", "None"), ("back", "Back of roof"), ("left", "Left side of roof"), ("right", "Right side of roof")),
            Num("chimneyW", "Chimney width m", 0.5, SlideOverlap, 1.2),
            Num("chimneyH", "Chimney height above roof m", 0.9, SlideOverlap, 3),
            Check("detachRoof", "Detachable roof (separate piece)", false),
            Check("pegs", "Keying tabs and matching roof sockets", true),
            Num("pegSize", "Tab thickness m", 0.24, 0.05, 0.4),
            Num("pegH", "Tab height m", 0.15, 0.05, BarnFrameW),
            Num("pegFit", "Socket clearance m", 0.02, 0, 0.05),

            Choice("window", "Window style", 3, ("plain", "Plain opening"), ("framed", "Framed"), ("doubleHung", "Double-hung"),
                ("casement", "Casement"), ("grid", "Grid panes"), ("arched", "Arched top"), ("round", "Round"), ("ribbon", "Ribbon")),
            Num("windowW", "Window width m", 0.9, BarnFrameW, 10),
            Num("windowH", "Window height m", 1.4, BarnFrameW, 10),
            Num("sillH", "Sill height above floor m", 0.8, 0, 3),
            Num("bayW", "Window spacing m (wider walls get more windows)", 2.5, 1.5, 6),
            Int("panesX", "Grid panes across", 2, 1, 8),
            Int("panesY", "Grid panes down", 3, 1, 8),
            Num("frameW", "Trim width m", 0.08, 0.01, 0.5),
            Num("recess", "Window recess depth m", SlideOverlap, 0.02, 2),
            Check("glazing", "Glazing bars (muntins and mullions)", false),
            Num("glazeW", "Muntin and mullion width m", DoorFrameW, 0.01, 0.5),
            Num("glazeD", "Muntin and mullion depth m (from inside wall)", 0.09, 0.01, 0.5),
            Num("ribbonSpacing", "Ribbon mullion spacing m", 1.2, SlideOverlap, 5),
            Check("sills", "Window sills", true),
            Num("sillOut", "Sill projection m", DoorFrameW, 0.02, 1),
            Check("shutters", "Shutters beside windows (houses)", false),
            Check("winLeft", "Windows on left side", true),
            Check("winRight", "Windows on right side", true),
            Check("winFront", "Windows on front", true),
            Check("winBack", "Windows on back", true),

            Check("door", "Front door", true),
            Num("doorW", "Door width m (each leaf of a double door)", 1, 0.5, 3),
            Num("doorH", "Door height m", 2.1, 1.5, 4),
            Check("doubleDoor", "Double front door", false),
            Check("glassDoor", "Glass doors (frame around a large glass opening, with a push bar)", false),
            Check("backDoor", "Back door (uses the door size above)", false),
            Check("porch", "Front porch (houses, needs door)", false),
            Num("porchDepth", "Porch depth m", 1.5, 0.5, 6),
            Check("porchFull", "Porch runs full width of house", false),
        ],
        BuildingBody, ValidateBuilding, BuildingRoof, BuildingPreset);

    /// <summary>
    /// Returns a complete value set for a building type, not just the fields that change. It starts
    /// from every field's default, then overlays the type's overrides. This means switching type
    /// resets any fields the user edited. An empty override set, as for modernHouse, therefore
    /// means "all defaults".
    /// </summary>
    private static IReadOnlyDictionary<string, object>? BuildingPreset(string key, string type)
    {
        // Only the type selector carries presets. Any other key, and any unknown type value, gives
        // null.
        if (key != "type") return null;
        Dictionary<string, object>? d;
        switch (type)
        {
            case "modernHouse":
                d = new Dictionary<string, object>();
                break;
            case "olderHouse":
                d = new Dictionary<string, object> { ["width"] = 9d, ["depth"] = 8d, ["floorHeight"] = 2.8, ["foundation"] = BarnFrameW,
                    ["plinthOut"] = 0.15, ["bands"] = true, ["roof"] = "gable", ["pitch"] = 35d, ["overhang"] = 0.6,
                    ["window"] = "doubleHung", ["windowH"] = 1.5, ["frameW"] = DoorFrameW, ["porch"] = true };
                break;
            case "oldBuilding":
                d = new Dictionary<string, object> { ["floors"] = 4d, ["width"] = 12d, ["depth"] = 15d, ["floorHeight"] = 4d,
                    ["foundation"] = 1d, ["plinthOut"] = BarnFrameW, ["bands"] = true, ["bandOut"] = 0.15, ["cornice"] = true,
                    ["corniceH"] = 0.6, ["corniceOut"] = SlideOverlap, ["roof"] = "flat", ["parapet"] = true, ["parapetH"] = 0.9, ["wallT"] = 0.45,
                    ["window"] = "arched", ["windowW"] = 1.2, ["windowH"] = 2.2, ["sillH"] = 0.9, ["frameW"] = 0.12, ["glazing"] = false,
                    ["doorW"] = 1.2, ["doorH"] = 2.4 };
                break;
            case "modernBuilding":
                d = new Dictionary<string, object> { ["floors"] = 5d, ["width"] = 24d, ["depth"] = 16d, ["floorHeight"] = 3.6,
                    ["foundation"] = BarnFrameW, ["roof"] = "flat", ["parapet"] = false, ["slab"] = 0.4, ["overhang"] = 0.6,
                    ["window"] = "ribbon", ["ribbonSpacing"] = 1.5, ["windowH"] = 2.2, ["sillH"] = 0.6, ["sills"] = false,
                    ["frameW"] = 0.06, ["recess"] = 0.25, ["doorW"] = 2d, ["doorH"] = 2.6 };
                break;
            default:
                return null;
        }
        var s = new Dictionary<string, object>();
        // Defaults come from a freshly built definition. A choice stores an option index, which is
        // turned into its option key. A check becomes true when its value is nonzero. Every other
        // field keeps its number.
        foreach (var f in BuildingDef().Fields)
            s[f.Key] = f.Kind == GenKind.Choice ? f.Options[(int)f.Value].Item1 : f.Kind == GenKind.Check ? f.Value != 0 : (object)f.Value;
        // These keys are removed so that applying a preset never changes the selected type or the
        // model scale.
        s.Remove("type"); s.Remove("scale"); s.Remove("customRatio");
        foreach (var kv in d) s[kv.Key] = kv.Value;
        return s;
    }

    /// <summary>Returns an error message if the design will not build, null if it is fine</summary>
    private static string? ValidateBuilding(GenValues v)
    {
        // Gives the usable height of one storey for windows and doors. It takes the floor height
        // less DoorFrameW, then subtracts whichever is larger: the full band depth (twice bandOut)
        // or the cornice height. For example, a 3 m floor with 0.12 m bands and no cornice loses
        // 0.24, leaving 2.76 before DoorFrameW is taken off.
        double fh = v.N("floorHeight") - DoorFrameW - Math.Max(v.B("bands") ? 2 * v.N("bandOut") : 0, v.B("cornice") ? v.N("corniceH") : 0);
        string wKind = v.S("window");
        // A round window is as tall as it is wide, so its width sets its top. For example, a 0.8
        // sill with a 1.4 high rectangle reaches 2.2.
        double winTop = v.N("sillH") + (wKind == "round" ? v.N("windowW") : v.N("windowH"));
        // HoleRing starts the arch's half circle at height Z1 − half-width. A window shorter than
        // half its width would start the arch below the sill. For example, a 1.2 wide window needs
        // a height of at least 0.6.
        if (wKind == "arched" && v.N("windowH") < v.N("windowW") / 2)
            return "Arched windows need a height of at least half their width.";
        if (winTop > fh)
            return "Windows do not fit on the floor. Lower the sill or window height, or raise the floor height.";
        // Both doors are measured against the same storey height, since they sit on the ground
        // floor.
        if ((v.B("door") || v.B("backDoor")) && v.N("doorH") > fh)
            return "The door is too tall for the ground floor. Lower it or raise the floor height.";
        // A double door is two leaves plus a 0.12 post. It must leave 0.4 of wall: with doorW 1
        // the opening is 2.12, so the width must be at least 2.52.
        if (v.B("door") && (v.B("doubleDoor") ? 2 * v.N("doorW") + 0.12 : v.N("doorW")) > v.N("width") - 0.4)
            return "The door is too wide for the wall it is on.";
        // The back door is always single, and the back wall has the same length as the front.
        if (v.B("backDoor") && v.N("doorW") > v.N("width") - 0.4)
            return "The door is too wide for the wall it is on.";
        // Keeps recesses from opposite walls from meeting inside a solid body.
        if (v.N("recess") >= Math.Min(v.N("width"), v.N("depth")) / 2)
            return "The window recess is too deep for this footprint.";
        if (v.B("hollow") && v.N("recess") > v.N("wallT"))
            return "With hollow walls, the window recess cannot be deeper than the wall thickness.";
        // Bars may use at most 80% of the depth they sit in: the wall when hollow, the recess
        // pocket otherwise. For example, a 0.3 wall allows 0.24.
        if (v.B("glazing") && v.N("glazeD") > 0.8 * (v.B("hollow") ? v.N("wallT") : v.N("recess")))
            return "The muntin and mullion depth is too deep for the window opening. Use a smaller depth, or a thicker wall or deeper recess.";
        // Two walls plus 0.5 of interior must fit across the narrower side.
        if (v.B("hollow") && 2 * v.N("wallT") + 0.5 > Math.Min(v.N("width"), v.N("depth")))
            return "The walls are too thick for this footprint.";
        // A socket is the tab plus clearance on both sides. With 0.24 tabs and 0.02 clearance, the
        // 0.28 total must stay under the wall thickness.
        if (v.B("detachRoof") && v.B("pegs") && v.N("pegSize") + 2 * v.N("pegFit") >= v.N("wallT"))
            return "The keying tabs and sockets are too thick for the wall thickness. Use thinner tabs or thicker walls.";
        // The spec is built only after the checks on plain values pass. The remaining checks need
        // its derived House flag and its openings.
        var spec = new BuildSpec(v);
        if (spec.House && v.S("chimney") != "none" && v.N("chimneyW") >= Math.Min(v.N("width"), v.N("depth")) / 3)
            return "The chimney is too wide for this footprint.";
        // Counts parts by running the same WallHoles and HoleParts that BuildingBody uses, so the
        // limit applies to exactly what would be unioned.
        int windowParts = WallHoles(spec).Sum(h => HoleParts(spec, h).Count);
        if (windowParts > MaxWindowParts)
            return $"Too many window parts for one build ({windowParts}, limit {MaxWindowParts}). Use wider window spacing, fewer floors, fewer grid panes, or wider ribbon spacing.";
        return null;
    }

    /// <summary>Building body; with a detachable roof it gets the keying tabs instead of the roof</summary>
    private static EditMesh BuildingBody(GenValues v)
    {
        var b = new BuildSpec(v);
        // UnionParts gives null when it cannot join the parts, and that becomes an exception here.
        var shell = UnionParts(ShellParts(b)) ?? throw new InvalidOperationException("Could not join the walls.");
        if (b.On("hollow"))
            shell = Carve(shell, CavityParts(b), "the building interior");
        // The openings are computed once. The same list both cuts the shell and supplies the trim
        // parts placed in those cuts.
        var holes = WallHoles(b);
        var cut = new List<Tm> { CutHoles(shell, holes, b) };
        cut.AddRange(holes.SelectMany(h => HoleParts(b, h)));
        // A porch also needs a house type and a front door. The porch check alone does not add
        // one.
        if (b.On("porch") && b.House && b.On("door"))
            cut.AddRange(PorchParts(b));
        // An attached roof starts SlideOverlap·K below the wall top so that it overlaps the walls
        // and unions into one solid. With a detachable roof, the body gets tabs instead.
        // BuildingRoof then builds the roof at exactly b.H.
        if (!b.On("detachRoof"))
            cut.AddRange(RoofParts(b, b.H - SlideOverlap * b.K));
        else if (b.On("pegs"))
            cut.AddRange(PegParts(b));
        var result = UnionParts(cut) ?? throw new InvalidOperationException("Could not join the building parts.");
        return Finish(result.P, result.I, 30f);
    }

    /// <summary>Separate roof piece of a detachable roof, with sockets for the keying tabs; null otherwise</summary>
    private static EditMesh? BuildingRoof(GenValues v)
    {
        // Produces a piece only for a detachable roof, and null otherwise. Its sockets are carved
        // where PegParts puts the body's tabs.
        var b = new BuildSpec(v);
        if (!b.On("detachRoof"))
            return null;
        var roof = UnionParts(RoofParts(b, b.H)) ?? throw new InvalidOperationException("Could not build the roof.");
        if (b.On("pegs"))
            roof = Carve(roof, SocketParts(b), "the roof sockets");
        return Finish(roof.P, roof.I, 30f);
    }

    // ── Walls ────────────────────────────────────────────────────────────────────────────────

    private static List<WallFace> WallFaces(BuildSpec b) => new()
    {
        new WallFace(new WallFrame(Vector3.Zero, Vector3.UnitX, Vector3.UnitY), b.W, true, false, "winFront"),
        new WallFace(new WallFrame(V3(b.W, b.D, 0), -Vector3.UnitX, -Vector3.UnitY), b.W, false, true, "winBack"),
        new WallFace(new WallFrame(V3(0, b.D, 0), -Vector3.UnitY, Vector3.UnitX), b.D, false, false, "winLeft"),
        new WallFace(new WallFrame(V3(b.W, 0, 0), Vector3.UnitY, -Vector3.UnitX), b.D, false, false, "winRight"),
    };

    /// <summary>
    /// Narrows double coordinates to the float components that Vector3 needs.
    /// </summary>
    private static Vector3 V3(double x, double y, double z) => new((float)x, (float)y, (float)z);

    private static Vector2 P2(double x, double y) => new((float)x, (float)y);

    /// <summary>
    /// Builds a rectangular ring around the footprint, grown outward by grow, with walls thick
    /// deep, between z0 and z1. The front and back boxes span the full grown width. The side boxes
    /// fit between them, so the corners are not covered twice. ShellParts passes thick = 2·grow, so
    /// each ring reaches as far inside the wall face as it sticks out, and it overlaps the shell.
    /// </summary>
    private static IEnumerable<Tm> Rim(BuildSpec b, double grow, double thick, double z0, double z1)
    {
        double x0 = -grow, x1 = b.W + grow, y0 = -grow, y1 = b.D + grow;
        yield return BoxMesh(V3(x0, y0, z0), V3(x1, y0 + thick, z1));
        yield return BoxMesh(V3(x0, y1 - thick, z0), V3(x1, y1, z1));
        yield return BoxMesh(V3(x0, y0 + thick, z0), V3(x0 + thick, y1 - thick, z1));
        yield return BoxMesh(V3(x1 - thick, y0 + thick, z0), V3(x1, y1 - thick, z1));
    }

    /// <summary>
    /// The shell starts as one solid box of the full footprint and height. BuildingBody carves the
    /// cavity and openings out of it later, after everything here has been unioned.
    /// </summary>
    private static List<Tm> ShellParts(BuildSpec b)
    {
        var parts = new List<Tm> { BoxMesh(Vector3.Zero, V3(b.W, b.D, b.H)) };
        double plinth = b.M("plinthOut");
        // The plinth is added only when both the foundation height and the plinth projection are
        // positive. It rises from 0 to the foundation top.
        if (b.Found > 0 && plinth > 0)
            parts.Add(BoxMesh(V3(-plinth, -plinth, 0), V3(b.W + plinth, b.D + plinth, b.Found)));
        if (b.On("bands"))
        {
            double band = b.M("bandOut");
            // Bands go only on the joints between storeys, not at the ground or the roof. For
            // example, three floors give bands at Found+FH and Found+2·FH.
            for (int fl = 1; fl < b.Floors; fl++)
            {
                double z = b.Found + fl * b.FH;
                parts.AddRange(Rim(b, band, 2 * band, z - band, z + band));
            }
        }
        if (b.On("cornice"))
        {
            double cOut = b.M("corniceOut");
            // The cornice's lower edge is clamped at 0, so a cornice taller than the building
            // starts from the ground.
            double cz = Math.Max(0, b.H - b.M("corniceH"));
            parts.AddRange(Rim(b, cOut, 2 * cOut, cz, b.H));
            // The crease is capped by the cornice projection and by the cornice's lower edge. With
            // fillet 0.15, projection 0.25 and the edge at 5, r stays 0.15.
            double r = Math.Min(b.M("corniceFillet"), Math.Min(cOut, cz));
            if (r > 0)
                parts.AddRange(CorniceFillets(b, r, cz));
        }
        return parts;
    }

    /// <summary>
    /// Fills the corner under the cornice with a strip along each wall. The profile's first
    /// coordinate is wall depth, where negative is outside the face, as in CutHoles. Its second
    /// coordinate is height. Each profile point is extruded along the wall from its own start to
    /// its own end, so the ends are mitred and strips on neighbouring walls meet on the corner
    /// diagonal.
    /// </summary>
    private static List<Tm> CorniceFillets(BuildSpec b, double r, double z0)
    {
        var profile = new List<Vector2> { P2(0, z0) };
        // A chamfer is a single straight step. A fillet uses eight segments.
        int steps = b.S("corniceStyle") == "chamfer" ? 1 : 8;
        for (int i = 0; i <= steps; i++)
        {
            // t runs from π/2 down to 0. The curve starts at (−r, z0), under the cornice's outer
            // reach, and ends at (0, z0−r) on the wall, around a centre at (−r, z0−r). This makes
            // the curve concave.
            double t = Math.PI / 2 * (1 - (double)i / steps);
            profile.Add(P2(-r + r * Math.Cos(t), z0 - r + r * Math.Sin(t)));
        }
        var parts = new List<Tm>();
        foreach (var face in WallFaces(b))
        {
            // The frame's axes are reordered so that the profile's first coordinate runs through
            // the wall's depth, and the extrusion runs along the wall.
            var frame = new WallFrame(face.F.O, face.F.Ed, face.F.Eu);
            double[] start = profile.Select(p => (double)p.X).ToArray();
            // A point r outside the face runs from −r to Length+r. For example, on a 12 wall with
            // r 0.15 it runs from −0.15 to 12.15, while the point on the face runs from 0 to 12.
            double[] end = start.Select(u => face.Length - u).ToArray();
            parts.Add(Loft(frame, profile, start, end));
        }
        return parts;
    }

    /// <summary>
    /// Outlines an opening in wall coordinates (u along the wall, z up), enlarged by grow on every
    /// side.
    /// </summary>
    private static List<Vector2> HoleRing(WallHole h, double grow)
    {
        double half = (h.U1 - h.U0) / 2;
        double mid = (h.U0 + h.U1) / 2;
        var ring = new List<Vector2>();
        switch (h.Shape)
        {
            case "arch":
            {
                // The arch's half circle rests at Z1 minus half the width, so its crown lands on
                // Z1. For example, U 0–1.2 with Z1 2.2 springs at 1.6.
                double spring = h.Z1 - half;
                ring.Add(P2(h.U0 - grow, h.Z0 - grow));
                ring.Add(P2(h.U1 + grow, h.Z0 - grow));
                // There are 17 points from the right side (t=0) over to the left (t=π). Together
                // with the two base corners, they close the ring.
                for (int i = 0; i <= 16; i++)
                {
                    double t = Math.PI * i / 16;
                    ring.Add(P2(mid + (half + grow) * Math.Cos(t), spring + (half + grow) * Math.Sin(t)));
                }
                break;
            }
            case "circle":
            {
                // The circle's diameter is the hole width and it is centred at Z0+half. Z1 is not
                // used. WallHoles gives round windows a height equal to their width, so the two
                // agree.
                for (int i = 0; i < 32; i++)
                {
                    double t = 2 * Math.PI * i / 32;
                    ring.Add(P2(mid + (half + grow) * Math.Cos(t), h.Z0 + half + (half + grow) * Math.Sin(t)));
                }
                break;
            }
            default:
                ring.Add(P2(h.U0 - grow, h.Z0 - grow));
                ring.Add(P2(h.U1 + grow, h.Z0 - grow));
                ring.Add(P2(h.U1 + grow, h.Z1 + grow));
                ring.Add(P2(h.U0 - grow, h.Z1 + grow));
                break;
        }
        return ring;
    }

    /// <summary>
    /// Extrudes a ring straight through the wall, with every point sharing the same two depths.
    /// </summary>
    private static Tm Prism(WallFrame f, IReadOnlyList<Vector2> ring, double d0, double d1) =>
        Loft(f, ring, Enumerable.Repeat(d0, ring.Count).ToArray(), Enumerable.Repeat(d1, ring.Count).ToArray());

    /// <summary>
    /// The ring is placed twice: the first n points at their d0 depths, the next n at their d1
    /// depths. Per-point depths allow slanted ends, as used by CorniceFillets.
    /// </summary>
    private static Tm Loft(WallFrame f, IReadOnlyList<Vector2> ring, double[] d0, double[] d1)
    {
        var m = new Tm();
        int n = ring.Count;
        for (int i = 0; i < n; i++)
            m.Add(f.Map(ring[i].X, ring[i].Y, d0[i]));
        for (int i = 0; i < n; i++)
            m.Add(f.Map(ring[i].X, ring[i].Y, d1[i]));
        // Each end cap is a fan of n−2 triangles from its first point. The second cap reverses the
        // winding of the first, so the caps face opposite ways.
        for (int i = 1; i < n - 1; i++)
        {
            m.Tri(0, i + 1, i);
            m.Tri(n, n + i, n + i + 1);
        }
        // Each ring edge i→j becomes a side quad of two triangles. The modulo joins the last point
        // back to the first.
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            m.Tri(i, j, n + j);
            m.Tri(i, n + j, n + i);
        }
        return m.Fix();
    }

    /// <summary>
    /// Uses the same topology as Loft, but here the profile gives depth (X) and height (Y), and the
    /// extrusion runs along the wall from u0 to u1.
    /// </summary>
    private static Tm SlabAlong(WallFrame f, IReadOnlyList<Vector2> dv, double u0, double u1)
    {
        var m = new Tm();
        int n = dv.Count;
        for (int i = 0; i < n; i++)
            m.Add(f.Map(u0, dv[i].Y, dv[i].X));
        for (int i = 0; i < n; i++)
            m.Add(f.Map(u1, dv[i].Y, dv[i].X));
        for (int i = 1; i < n - 1; i++)
        {
            m.Tri(0, i + 1, i);
            m.Tri(n, n + i, n + i + 1);
        }
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            m.Tri(i, j, n + j);
            m.Tri(i, n + j, n + i);
        }
        return m.Fix();
    }

    /// <summary>
    /// Maps all eight corners of a wall-space box to world space and keeps their bounds. For
    /// WallFaces frames, whose axes are ±X or ±Y, this equals the mapped box.
    /// </summary>
    private static Tm FBox(WallFrame f, double u0, double u1, double v0, double v1, double d0, double d1)
    {
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        foreach (double u in new[] { u0, u1 })
            foreach (double v in new[] { v0, v1 })
                foreach (double d in new[] { d0, d1 })
                {
                    var p = f.Map(u, v, d);
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                }
        return BoxMesh(lo, hi);
    }

    // ── Openings ─────────────────────────────────────────────────────────────────────────────

    /// <summary>Window and door openings of every wall</summary>
    private static List<WallHole> WallHoles(BuildSpec b)
    {
        var holes = new List<WallHole>();
        var faces = WallFaces(b);
        string shape = b.S("window") switch { "arched" => "arch", "round" => "circle", _ => "rect" };
        // gap is the least space between neighbouring windows. post is the mullion between
        // double-door leaves and also the extra clearance beside a door.
        double
            win = b.M("windowW"),
            h = b.S("window") == "round" ? win : b.M("windowH"),
            gap = 0.8 * b.K,
            bay = b.M("bayW"),
            c = b.W / 2,
            dw = b.M("doorW"),
            post = 0.12 * b.K;
        bool frontDoor = b.On("door"), backDoor = b.On("backDoor");

        // Half-width of the zone kept free around a door's centre. For a single door with dw 1 and
        // post 0.12 this is 0.62; for a double door it is 1.18.
        double Margin(bool front) => (front && b.On("doubleDoor") ? 2 * dw + post : dw) / 2 + post;

        for (int fl = 0; fl < b.Floors; fl++)
        {
            // The window bottom for each storey. For example, with Found 0.5, FH 3 and sill 0.8,
            // the second floor (fl=1) starts at 4.3.
            double z0 = b.Found + fl * b.FH + b.M("sillH");
            double z1 = z0 + h;
            foreach (var face in faces) if (b.On(face.WindowOption))
                {
                    // Windows stay out of a door's zone only on the ground floor, on the front
                    // when there is a front door, or on the back when there is a back door.
                    bool noWindow = fl == 0 && (face.Front ? frontDoor : face.Back && backDoor);
                    double side = Margin(face.Front);
                    if (b.S("window") == "ribbon")
                    {
                        // A ribbon is inset from both wall ends. Around a door it splits into two
                        // strips, and a strip no longer than the inset is dropped.
                        var edge = SlideOverlap * b.K;
                        foreach (var (i, j) in noWindow
                            ? new[] { (edge, Math.Min(face.Length - edge, c - side)), (Math.Max(edge, c + side), face.Length - edge) }
                            : new[] { (edge, face.Length - edge) })
                            if (j - i > SlideOverlap * b.K)
                                holes.Add(new WallHole(face.F, "rect", i, j, z0, z1, false, true, false));
                    }
                    else
                    {
                        // n is how many windows fit with the minimum gap, less one. The count is
                        // also limited by the bay spacing and held at zero or more. 1e-6 keeps an
                        // exact multiple from rounding down. For example, L 12, win 0.9 and gap
                        // 0.8 give n 6, and bay 2.5 gives count 4.
                        int n = (int)Math.Floor(face.Length / (win + gap) + 1e-6) - 1;
                        int count = Math.Max(0, Math.Min((int)Math.Floor(face.Length / bay + 1e-6), n));
                        for (int i = 0; i < count; i++)
                        {
                            // Windows are spread evenly. Four windows on 12 sit at 2.4, 4.8, 7.2
                            // and 9.6.
                            double pos = face.Length * (i + 1) / (count + 1);
                            double a = pos - win / 2, e = pos + win / 2;
                            // A skipped window leaves an empty bay, and the other windows do not
                            // move. With c 6 and side 0.62, the window spanning 4.35–5.25 ends
                            // before 5.38 and is kept.
                            if (noWindow && e > c - side && a < c + side) continue; // keep clear of the door
                            holes.Add(new WallHole(face.F, shape, a, e, z0, z1, false, false, false));
                        }
                    }
                }
        }
        var doorFaces = faces.Where(fs => fs.Front ? frontDoor : fs.Back && backDoor);
        foreach (var face in doorFaces)
        {
            bool doubleLeaf = face.Front && b.On("doubleDoor");
            double width = doubleLeaf ? 2 * dw + post : dw;
            // Doors are centred on the wall and run from the foundation top up by doorH.
            holes.Add(new WallHole(face.F, "rect", c - width / 2, c + width / 2, b.Found, b.Found + b.M("doorH"), true, false, doubleLeaf));
        }
        return holes;
    }

    /// <summary>
    /// Cuts all openings in one Carve. Each prism starts 0.01·K outside the face. With hollow walls
    /// it goes through the wall into the cavity; otherwise it stops at the recess depth, leaving a
    /// blind pocket.
    /// </summary>
    private static Tm CutHoles(Tm shell, List<WallHole> holes, BuildSpec b) =>
        Carve(shell,
            holes.Select(h => Prism(h.F, HoleRing(h, 0), -0.01 * b.K, b.On("hollow") ? b.M("wallT") + 0.01 * b.K : b.M("recess"))).ToList(),
            "the window openings");
}
