/*
 * Builds the building generator: it declares the fields, fills preset values when the building
 * type changes, checks that the sizes fit before building, and assembles one solid mesh.
 * BuildingPreset and ValidateBuilding both work from the same field keys that BuildingDef
 * declares, and ValidateBuilding builds the same BuildSpec as BuildingBody so the two agree on
 * geometry. BuildingBody either hands off to the half-round hut path, or joins the shell, carves
 * the interior, cuts wall and garage openings, and adds window, garage, porch and roof parts
 * before one final union. The validator counts the window parts a build would make, so an
 * oversized build is refused before any mesh work starts.
 */
using System.Numerics;

namespace lorveTra;

public static partial class Generators
{
    /// <summary>
    /// Builds a framed door opening. Side posts run from U0 - m to U1 + m and reach m below the
    /// bottom and above the top, so they cover the corners. Top and bottom bars span only U0 to U1
    /// and butt against the posts. A panel slightly wider than the opening fills the gap, and an
    /// 'X' brace lies on its outer face. Every size is multiplied by b.K.
    /// </summary>
    private static List<Tm> HayDoorParts(BuildSpec b, WallHole h)
    {
        var fr = h.F;
        var k = b.K;
        // m is the width of every frame bar, both the posts and the rails.
        var m = BarnFrameW * k;
        var zb = h.Z0;
        var zt = h.Z1;
        var parts = new List<Tm>
        {
            FBox(fr, h.U0 - m, h.U0, zb - m, zt + m, -0.12 * k, 0.05 * k),
            FBox(fr, h.U1, h.U1 + m, zb - m, zt + m, -0.12 * k, 0.05 * k),
            FBox(fr, h.U0, h.U1, zt, zt + m, -0.12 * k, 0.05 * k),
            FBox(fr, h.U0, h.U1, zb - m, zb, -0.12 * k, 0.05 * k),
            FBox(fr, h.U0 - 0.02 * k, h.U1 + 0.02 * k, zb, zt, -0.06 * k, 0.04 * k),
        };
        // The brace blade is 0.12 * k wide in total; Bar takes half of it.
        var rodHalfW = 0.12 * k / 2;
        // The braces span depth -0.12k to -0.06k. This puts them flush with the front of the
        // frame, and they meet the panel exactly at its front face at -0.06k. Because their ends
        // sit on the opening corners, the squared blade ends reach slightly into the frame bars.
        parts.AddRange(BraceLeaf(fr, h.U0, h.U1, zb, zt, -0.12 * k, -0.06 * k, rodHalfW));
        return parts;
    }

    // An 'X' of two flat braces between the opposite corners of a rectangle.
    private static List<Tm> BraceLeaf(WallFrame fr, double u0, double u1, double z0, double z1, double d0, double d1, double halfW)
        => new()
        {
            Bar(fr, P2(u0, z0), P2(u1, z1), halfW, d0, d1),
            Bar(fr, P2(u0, z1), P2(u1, z0), halfW, d0, d1),
        };

    // The flat blade of an 'X' brace along a wall, between two points of its plane.
    private static Tm Bar(WallFrame fr, Vector2 p, Vector2 q, double halfW, double d0, double d1)
    {
        // d is the unit direction from p to q, and perp is d turned a quarter turn left. For
        // example, if p = (0,0), q = (2,0) and halfW = 0.1, then d = (1,0), perp = (0,1), mid =
        // (1,0) and hl = 1.
        var d = Vector2.Normalize(q - p);
        var perp = new Vector2(-d.Y, d.X);
        var mid = (p + q) / 2;
        var hl = (float)(Vector2.Distance(p, q) / 2);
        var hw = (float)halfW;
        // The corners walk around the rectangle in one turning direction for any p and q, because
        // perp is always on the same side of d. In the example above they are (0,-0.1), (2,-0.1),
        // (2,0.1), (0,0.1).
        var pts = new List<Vector2> { mid - d * hl - perp * hw, mid + d * hl - perp * hw, mid + d * hl + perp * hw, mid - d * hl + perp * hw };
        return Prism(fr, pts, d0, d1);
    }

    // ---------------------------------------------------------------- building
    private static GenDef BuildingDef() => new(
        "building", "Building Generator", "Building", Hex(0xB8A88A),
        new GenField[]
        {
            Choice("type", "Building type", 0, ("modernHouse", "Modern house"), ("olderHouse", "Older house"), ("oldBuilding", "Old building"), ("modernBuilding", "Modern building"), ("cottage", "Cottage"), ("backyardShed", "Backyard shed"), ("carGarage", "Stand-alone car garage"), ("quonsetHut", "Quonset hut (half-round building)")),
            Choice("scale", "Model scale", 3, ("z", "Z (1:220)"), ("n", "N (1:160)"), ("tt", "TT (1:120)"), ("ho", "HO (1:87)"), ("s", "S (1:64)"), ("o", "O (1:48)"), ("g", "G (1:22.5)"), ("custom", "Custom ratio")),
            Num("customRatio", "Custom ratio (1 : x)", 87, 1, 1000),
            Int("floors", "Number of floors", 2, 1, 12),
            Num("width", "Width (x) m", 12, 1.0, 500),
            Num("depth", "Depth (y) m", 9, 1.0, 500),
            Num("floorHeight", "Floor height m", 3, 2.0, 10),
            Num("foundation", "Foundation height m", 0.2, 0.0, 5),
            Check("hollow", "Hollow walls and floors", true),
            Num("wallT", "Wall thickness m", SlideOverlap, DoorFrameW, 1.5),
            Check("intFloors", "Interior floors", true),
            Num("floorT", "Floor slab thickness m", 0.09, 0.05, 0.5),
            Num("plinthOut", "Plinth projection m", 0, 0, 2),
            Check("bands", "Floor bands", false),
            Num("bandOut", "Band projection m", 0.12, 0.02, 1),
            Check("cornice", "Cornice", false),
            Num("corniceH", "Cornice height m", 0.5, 0.05, 3),
            Num("corniceOut", "Cornice projection m", 0.25, 0.02, 2),
            Choice("corniceStyle", "Cornice crease", 0, ("fillet", "Concave fillet"), ("chamfer", "45 degree chamfer")),
            Num("corniceFillet", "Cornice crease size m (fillet radius or chamfer leg)", 0.15, 0, 1),
            Choice("roof", "Roof style", 4, ("auto", "Automatic (by building type)"), ("flat", "Flat"), ("gable", "Gable"), ("hip", "Hip"), ("shed", "Shed (lean-to)"), ("gambrel", "Gambrel"), ("mansard", "Mansard"), ("pyramid", "Pyramid"), ("barrel", "Barrel (arched, front to back)")),
            Num("pitch", "Roof pitch (degrees; 45 makes a semicircular arch)", 30, 5, 55),
            Num("overhang", "Eave overhang m", 0.5, 0, 3),
            Num("slab", "Flat roof slab thickness m", SlideOverlap, 0.05, 2),
            Check("parapet", "Parapet on flat roofs", true),
            Num("parapetH", "Parapet height m", 0.9, BarnFrameW, 3),
            Choice("chimney", "Chimney (houses)", 0, ("none", "None"), ("back", "Back of roof"), ("left", "Left side of roof"), ("right", "Right side of roof")),
            Num("chimneyW", "Chimney width m", 0.5, SlideOverlap, 1.2),
            Num("chimneyH", "Chimney height above roof m", 0.9, SlideOverlap, 3),
            Int("dormers", "Dormers per side (gabled roofs)", 0, 0, 6),
            Choice("dormerSide", "Dormer side", 0, ("front", "Front slope"), ("back", "Back slope"), ("both", "Both slopes")),
            Num("dormerW", "Dormer window width m", 0.8, 0.4, 3),
            Num("dormerH", "Dormer window height m", 1.0, 0.4, 3),
            Int("rooftopUnits", "Rooftop air conditioning units (flat roofs)", 0, 0, 8),
            Check("detachRoof", "Detachable roof (separate piece)", false),
            Check("pegs", "Keying tabs and matching roof sockets (pitched roofs)", true),
            Num("pegSize", "Tab thickness m", 0.24, 0.05, 0.4),
            Num("pegH", "Tab height m", 0.15, 0.05, BarnFrameW),
            Num("pegFit", "Socket and deck clearance m", 0.02, 0, 0.05),
            Num("pylonW", "Flat roof support post size m (corner posts under a detachable flat roof)", 0.6, BarnFrameW, 2),
            Choice("window", "Window style", 3, ("plain", "Plain opening"), ("framed", "Framed"), ("doubleHung", "Double-hung"), ("casement", "Casement"), ("grid", "Grid panes"), ("arched", "Arched top"), ("round", "Round"), ("ribbon", "Ribbon")),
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
            Num("doorW", "Door width m (each leaf of a double door)", 1.0, 0.5, 3),
            Num("doorH", "Door height m", 2.1, 1.5, 4),
            Check("doubleDoor", "Double front door", false),
            Check("glassDoor", "Glass doors (frame around a large glass opening, with a push bar)", false),
            Check("backDoor", "Back door (uses the door size above)", false),
            Check("porch", "Front porch (houses, needs door)", false),
            Num("porchDepth", "Porch depth m", 1.5, 0.5, 6),
            Check("porchFull", "Porch runs full width of house", false),
            Choice("garage", "Garage (houses; the bays of a stand-alone garage)", 0, ("none", "None"), ("single", "Single garage"), ("double", "Double garage")),
            Choice("garageSide", "Garage side", 0, ("left", "Left"), ("right", "Right")),
            Num("garageDepth", "Garage depth m", 6, 3, 20),
            Num("garageW", "Garage door width m (each bay)", 2.6, 1.5, 5),
            Num("garageH", "Garage door height m", 2.3, 1.5, 4),
            Num("garageWallH", "Garage wall height m", 3.0, 1.8, 5),
            Num("garagePier", "Wall between garage doors and at the sides m", 0.8, SlideOverlap, 2),
            Choice("garageStyle", "Garage door style", 0, ("sectional", "Sectional (4 panels)"), ("rollup", "Roll-up (fine ribs)"), ("glass", "Glass-top sectional"), ("open", "Open bay (no door)"), ("allGlass", "Full glass (rows of window panes)")),
            Int("garagePaneRows", "Full glass door: rows of panes", 4, 1, 8),
            Int("garagePanes", "Full glass door: panes per row", 4, 1, 8)
        },
        build: BuildingBody,
        validate: ValidateBuilding,
        buildRoof: BuildingRoof,
        presets: BuildingPreset);

    /// <summary>
    /// Runs when a field changes, but only acts for the "type" key; any other key, or an unknown
    /// type, returns null. The result starts from every field's default and then applies the
    /// preset's overrides. Picking a type therefore resets all other fields, not just the ones the
    /// preset names. For example, "olderHouse" sets width 9 and a gable roof, while floors falls
    /// back to its default of 2.
    /// </summary>
    private static IReadOnlyDictionary<string, object>? BuildingPreset(string key, string type)
    {
        if (key != "type") return null;
        var values = type switch
        {
            // The default full-size residential house.
            "modernHouse" => new Dictionary<string, object>(),

            // An old wood house with a dormered steep roof over a porch.
            "olderHouse" => new Dictionary<string, object>
            {
                ["width"] = 9d, ["depth"] = 8d, ["floorHeight"] = 2.8, ["foundation"] = BarnFrameW,
                ["plinthOut"] = 0.15, ["bands"] = true,
                ["roof"] = "gable", ["pitch"] = 35d, ["overhang"] = 0.6,
                ["window"] = "doubleHung", ["windowH"] = 1.5, ["frameW"] = DoorFrameW,
                ["porch"] = true
            },

            // A tall heavy building with thick walls, full cornice, parapet and arched windows.
            "oldBuilding" => new Dictionary<string, object>
            {
                ["floors"] = 4d, ["width"] = 12d, ["depth"] = 15d, ["floorHeight"] = 4.0,
                ["foundation"] = 1.0, ["plinthOut"] = BarnFrameW, ["bands"] = true, ["bandOut"] = 0.15,
                ["cornice"] = true, ["corniceH"] = 0.6, ["corniceOut"] = SlideOverlap,
                ["roof"] = "flat", ["parapet"] = true, ["parapetH"] = 0.9,
                ["wallT"] = 0.45,
                ["window"] = "arched", ["windowW"] = 1.2, ["windowH"] = 2.2, ["sillH"] = 0.9,
                ["frameW"] = 0.12, ["glazing"] = false,
                ["doorW"] = 1.2, ["doorH"] = 2.4
            },

            // A wide low flat-roofed building with a ribbon of windows.
            "modernBuilding" => new Dictionary<string, object>
            {
                ["floors"] = 5d, ["width"] = 24d, ["depth"] = 16d, ["floorHeight"] = 3.6,
                ["foundation"] = BarnFrameW,
                ["roof"] = "flat", ["parapet"] = false, ["slab"] = 0.4, ["overhang"] = 0.6,
                ["window"] = "ribbon", ["ribbonSpacing"] = 1.5, ["windowH"] = 2.2, ["sillH"] = 0.6,
                ["sills"] = false, ["frameW"] = 0.06, ["recess"] = 0.25,
                ["doorW"] = 2.0, ["doorH"] = 2.6
            },

            // A small single-storey house with a fireplace chimney on the gable.
            "cottage" => new Dictionary<string, object>
            {
                ["floors"] = 1d, ["width"] = 8d, ["depth"] = 7d, ["floorHeight"] = 2.7,
                ["foundation"] = 0.25, ["plinthOut"] = DoorFrameW,
                ["roof"] = "gable", ["pitch"] = 45d, ["overhang"] = 0.4,
                ["chimney"] = "left", ["chimneyW"] = 0.7,
                ["window"] = "framed", ["windowW"] = 0.8, ["windowH"] = 1.1, ["sillH"] = 0.9,
                ["frameW"] = DoorFrameW, ["glazing"] = true, ["glazeW"] = 0.05, ["glazeD"] = 0.08,
                ["shutters"] = true,
                ["doorW"] = 0.9, ["doorH"] = 2.1,
                ["porch"] = true, ["porchDepth"] = 1.2
            },

            // A tiny garden shed with small side windows and a double door.
            "backyardShed" => new Dictionary<string, object>
            {
                ["floors"] = 1d, ["width"] = 3d, ["depth"] = 2.7, ["floorHeight"] = 2.4,
                ["foundation"] = DoorFrameW, ["wallT"] = 0.12, ["floorT"] = 0.08,
                ["roof"] = "gable", ["pitch"] = 22d, ["overhang"] = 0.25,
                ["window"] = "framed", ["windowW"] = 0.5, ["windowH"] = 0.5, ["sillH"] = 1.2,
                ["frameW"] = 0.04, ["recess"] = 0.08, ["sills"] = false, ["winFront"] = false,
                ["winBack"] = false,
                ["doubleDoor"] = true, ["doorW"] = 0.6, ["doorH"] = 1.9
            },

            // A stand-alone single-floor garage: two bay doors, windows on the sides,
            // and a plain back door instead of the front door.
            "carGarage" => new Dictionary<string, object>
            {
                ["floors"] = 1d, ["width"] = 6.6, ["depth"] = 6.0, ["floorHeight"] = 3.0,
                ["foundation"] = 0.15, ["wallT"] = BarnFrameW, ["recess"] = BarnFrameW,
                ["roof"] = "gable", ["pitch"] = 28d, ["overhang"] = 0.4,
                ["window"] = "framed", ["windowW"] = 0.9, ["windowH"] = 0.8, ["sillH"] = 1.4,
                ["frameW"] = 0.06, ["winFront"] = false, ["winBack"] = false,
                ["door"] = false, ["backDoor"] = true, ["doorW"] = 0.9, ["doorH"] = 2.1,
                ["garage"] = "double", ["garageW"] = 2.4, ["garageH"] = 2.2
            },

            // A half-round hut with small framed windows on the back.
            "quonsetHut" => new Dictionary<string, object>
            {
                ["width"] = 6.1, ["depth"] = 10d, ["foundation"] = 0d,
                ["wallT"] = DoorFrameW, ["floorT"] = DoorFrameW,
                ["window"] = "framed", ["windowW"] = 0.6, ["windowH"] = 0.6, ["sillH"] = 1.1,
                ["frameW"] = 0.05, ["recess"] = DoorFrameW, ["sills"] = false,
                ["winLeft"] = false, ["winRight"] = false, ["winFront"] = false, ["winBack"] = true,
                ["doubleDoor"] = true, ["doorW"] = 1.0, ["doorH"] = 2.1
            },

            _ => null
        };
        // An empty preset, as for modernHouse, still passes this test, so it returns plain
        // defaults.
        if (values == null) return null;

        var defaults = new Dictionary<string, object>();
        // Defaults come from a fresh BuildingDef, so they always match the declared fields. A
        // Choice default is stored as its option key, taken through the option index; a Check
        // default becomes a bool; everything else stays a number. The presets above use the same
        // forms, with doubles even for Int fields such as floors = 4d.
        foreach (var f in BuildingDef().Fields)
        {
            object v = f.Kind switch
            {
                GenKind.Choice => f.Options[(int)f.Value].Value,
                GenKind.Check => f.Value != 0,
                _ => f.Value
            };
            defaults[f.Key] = v;
        }
        // Scale and the custom ratio are dropped so that changing the building type keeps the
        // user's model scale. Type is dropped so the field that triggered the preset is not
        // rewritten.
        defaults.Remove("type");
        defaults.Remove("scale");
        defaults.Remove("customRatio");
        // Preset values are applied last, so they override the defaults.
        foreach (var (name, v) in values) defaults[name] = v;
        return defaults;
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when everything fits. Plain field checks
    /// come first. The checks that need BuildSpec geometry come next. The costly count of window
    /// parts comes last, because it builds every hole's parts.
    /// </summary>
    private static string? ValidateBuilding(GenValues v)
    {
        // The usable height of a floor below its frame, bands and cornice.
        var bottom = v.N("floorHeight") - DoorFrameW
            - Math.Max(v.B("bands") ? 2 * v.N("bandOut") : 0.0, v.B("cornice") ? v.N("corniceH") : 0.0);
        // This is the top of the window above the floor. A round window uses its width as its
        // height, so with sill 0.8 and width 0.9 the top is 1.7. In the usable height, bands count
        // twice their projection: with bandOut 0.12 that is 0.24, and a 0.5 cornice would be taken
        // instead because it is larger.
        var winZ = v.N("sillH") + (v.S("window") == "round" ? v.N("windowW") : v.N("windowH"));
        var halfRound = v.S("type") == "quonsetHut";
        // Arched windows need a height of at least half their width: a 1.2 wide arch needs at
        // least 0.6.
        if (v.S("window") == "arched" && v.N("windowH") < v.N("windowW") / 2)
            return "Arched windows need a height of at least half their width.";
        // The floor height limit does not apply to a half-round hut.
        if (!halfRound && winZ > bottom)
            return "Windows do not fit on the floor. Lower the sill or window height, or raise the floor height.";
        // Front and back doors share one size, so a single height check covers both.
        if ((v.B("door") || v.B("backDoor")) && !halfRound && v.N("doorH") > bottom)
            return "The door is too tall for the ground floor. Lower it or raise the floor height.";
        if (v.B("door"))
        {
            // A double door counts two leaves plus 0.12 between them. With doorW 1.0 that is 2.12,
            // which must be at most width - 0.4, so 11.6 on a 12 wide front.
            var ww = v.B("doubleDoor") ? 2 * v.N("doorW") + 0.12 : v.N("doorW");
            if (ww > v.N("width") - 0.4)
                return "The door is too wide for the wall it is on.";
        }
        // The back door is always a single leaf, so its width alone is checked.
        if (v.B("backDoor") && v.N("doorW") > v.N("width") - 0.4)
            return "The door is too wide for the wall it is on.";
        // The recess must stay under half the shorter side, so a 6 m by 9 m footprint allows less
        // than 3.
        if (v.N("recess") >= Math.Min(v.N("width"), v.N("depth")) / 2)
            return "The window recess is too deep for this footprint.";
        if (v.B("hollow") && v.N("recess") > v.N("wallT"))
            return "With hollow walls, the window recess cannot be deeper than the wall thickness.";
        if (v.B("glazing"))
        {
            // Glazing bars may use at most 80% of the wall thickness on hollow walls, or of the
            // recess depth on solid walls. With glazeD 0.09 the limiting thickness must be at
            // least 0.1125.
            var thinner = v.B("hollow") ? v.N("wallT") : v.N("recess");
            if (v.N("glazeD") > 0.8 * thinner)
                return "The muntin and mullion depth is too deep for the window opening. Use a smaller depth, or a thicker wall or deeper recess.";
        }
        // Two walls plus 0.5 must fit across the shorter side. With wallT 0.45 that needs at least
        // 1.4.
        if (v.B("hollow") && 2 * v.N("wallT") + 0.5 > Math.Min(v.N("width"), v.N("depth")))
            return "The walls are too thick for this footprint.";
        // The checks after this line use BuildSpec and the shared geometry helpers, so they see
        // the same derived sizes the build uses. Some still compare raw field values, and others
        // compare multiples of spec.K.
        var spec = new BuildSpec(v, null);
        if (spec.HalfRound)
        {
            // On a hollow half-round hut, wall plus floor must be under a quarter of the width.
            // For width 6.1 that limit is 1.525.
            if (v.B("hollow") && v.N("wallT") + v.N("floorT") >= 0.5 * v.N("width") / 2)
                return "The walls and floor are too thick for this width. Use thinner walls or a wider building.";
            // The roof is a curve, not a sloped ridge, so even a low door has to
            // sit under the arch. Check doors are narrower than the arch there.
            double dw = Math.Max(v.B("door") ? (v.B("doubleDoor") ? 2 * v.N("doorW") + 0.12 : v.N("doorW")) : 0,
                v.B("backDoor") ? v.N("doorW") : 0) * spec.K;
            // dw is the widest door opening, either the front door (single or double) or the back
            // door. It is compared, halved, with the free half width at the top of the door.
            // ArchSpan returns 0 at or above the arch, so a door taller than the arch fails here
            // too.
            if (dw > 0 && ArchSpan(spec, spec.Found + spec.M("doorH")) < dw / 2)
                return "The door does not fit under the arch. Use a lower or narrower door, or a wider building.";
        }
        // This applies only to detachable roofs that use tabs rather than a deck. A tab plus the
        // clearance on both sides must be thinner than the wall: 0.24 + 2 * 0.02 = 0.28.
        if (Detached(spec) && v.B("pegs") && !DeckRoof(spec) && v.N("pegSize") + 2 * v.N("pegFit") >= v.N("wallT"))
            return "The keying tabs and sockets are too thick for the wall thickness. Use thinner tabs or thicker walls.";
        // Inside a hollow building, the shorter inner span (shorter side minus two walls) must
        // hold two posts plus 0.5. With pylonW 0.6 the span must exceed 1.7.
        if (DeckRoof(spec) && v.B("hollow")
            && Math.Min(v.N("width"), v.N("depth")) - 2 * v.N("wallT") < 2 * v.N("pylonW") + 0.5)
            return "The roof support posts are too big for this footprint. Use smaller posts.";
        // Only house types get a chimney. It must be narrower than a third of the shorter side, so
        // under 2.33 on a 7 m deep cottage.
        if (spec.House && v.S("chimney") != "none" && v.N("chimneyW") >= Math.Min(v.N("width"), v.N("depth")) / 3)
            return "The chimney is too wide for this footprint.";
        // Air conditioning units stand in one row along the longer side, aw being true when the
        // width is the longer side. The short side must be at least 4 * K. The long side splits
        // into units + 1 gaps, each at least (acc + SlideOverlap) * K; for example, 3 units divide
        // W by 4.
        if (v.I("rooftopUnits") > 0 && RoofStyle(spec) == "flat")
        {
            var aw = spec.W >= spec.D;
            if ((aw ? spec.D : spec.W) < 4 * spec.K)
                return "The roof is too narrow for air conditioning units. Use fewer units or a wider building.";
            double acc = aw ? 2 : 1.4;
            if ((aw ? spec.W : spec.D) / (v.I("rooftopUnits") + 1) < acc * spec.K + SlideOverlap * spec.K)
                return "Too many air conditioning units for the length of the roof. Use fewer units.";
        }
        // A garage choice is refused on types that are neither a house nor the stand-alone garage.
        if (v.S("garage") != "none" && !spec.House && !spec.Standalone)
            return "Garages are only available on house types and the stand-alone garage.";
        if ((HasGarage(spec) || spec.Standalone) && v.N("garageH") > bottom)
            return "The garage doors are too tall for the ground floor. Lower them or raise the floor height.";
        // The wall height and depth rules apply only to a garage built as its own wing beside the
        // house, not to one merged into the building.
        if (HasGarage(spec) && !Merged(spec) && v.N("garageWallH") < v.N("garageH") + SlideOverlap)
            return "The garage walls must be at least 0.3 m taller than the garage doors.";
        if (HasGarage(spec) && !Merged(spec) && v.N("garageDepth") >= v.N("depth"))
            return "The garage is as deep as the house. Use a shallower garage or a deeper house.";
        // StandaloneGap must leave at least SlideOverlap * K of room once the bay doors are placed
        // across the garage's width.
        if (spec.Standalone && StandaloneGap(spec) < SlideOverlap * spec.K)
            return "The garage doors do not fit the width of the garage. Use a wider garage, a single bay, or narrower doors.";
        // Count the window parts the build will make, and refuse too many
        // before any building happens.
        var glass = GarageHoles(spec).Count
            * (v.S("garageStyle") == "allGlass" ? 4 + v.I("garagePaneRows") + v.I("garagePanes") : 12);
        var dn = 0;
        if (HasDormers(spec))
        {
            // Dormer sizes come from the same DormerGeom the build uses; a negative Run means the
            // dormer does not fit under the slope.
            var d = DormerGeom(spec);
            var n = v.I("dormers");
            if (v.S("window") == "arched" && v.N("dormerH") < v.N("dormerW") / 2)
                return "Arched dormer windows need a height of at least half their width.";
            if (d.Run < 0)
                return "The dormers are too tall for this roof. Use a smaller dormer window, a steeper roof pitch, or a deeper building.";
            // Each dormer gets W / n of the roof width, and that share must exceed the dormer's
            // own width by at least SlideOverlap * K.
            if (spec.W / n - d.WindowW < SlideOverlap * spec.K)
                return "Too many dormers, or dormers too wide, for the width of the roof. Use fewer or narrower dormers.";
            var shape = v.S("window") == "arched" ? "arch" : v.S("window") == "round" ? "circle" : "rect";
            // A sample hole of dormer window size, in a unit frame at the origin, is used only to
            // count the parts one dormer window produces.
            var hole = new WallHole(new WallFrame(Vector3.Zero, Vector3.UnitX, Vector3.UnitY), shape, 0, d.WindowW, 0, d.Wh, false, false, false, true);
            // The per-window count is multiplied by the number of dormers, and doubled when both
            // slopes get them.
            dn = n * (v.S("dormerSide") == "both" ? 2 : 1) * HoleParts(spec, hole).Count;
        }
        // Every wall hole's parts, all garage door parts and all dormer parts are summed against
        // MaxWindowParts.
        var total = WallHoles(spec).Sum(h => HoleParts(spec, h).Count) + glass + dn;
        if (total > MaxWindowParts)
            return $"Too many window parts for one build ({total}, limit {MaxWindowParts}). Use wider window spacing, fewer floors, fewer grid panes, or wider ribbon spacing.";
        return null;
    }

    // ------------------------------------------------------------------ build
    private static EditMesh BuildingBody(GenValues v)
    {
        // The same BuildSpec that ValidateBuilding checked drives the whole build; the half-round
        // hut replaces all of the steps below.
        var b = new BuildSpec(v, null);
        if (b.HalfRound) return HalfRoundBody(b);
        // A null union becomes an exception with a message, so a failed join stops the build
        // rather than producing an empty mesh.
        var body = UnionParts(ShellParts(b), false) ?? throw new InvalidOperationException("Could not join the walls.");
        if (b.On("hollow")) body = Carve(body, CavityParts(b), "the building interior");
        var holes = WallHoles(b);
        var garageHoles = GarageHoles(b);
        // Wall and garage openings are cut in a single pass. Window and door parts are added only
        // afterwards, so the cut does not remove them.
        var pieces = new List<Tm> { CutHoles(body, holes.Concat(garageHoles).ToList(), b) };
        foreach (var hole in holes) pieces.AddRange(HoleParts(b, hole));
        foreach (var hole in garageHoles) pieces.AddRange(GarageParts(b, hole, false));
        // Only a garage built as its own wing gets its own roof; a merged garage sits under the
        // main roof.
        if (HasGarage(b) && !Merged(b)) pieces.AddRange(GarageRoofParts(b));
        // A porch is built only on house types that have a front door, even if the porch box is
        // ticked.
        if (b.On("porch") && b.House && b.On("door")) pieces.AddRange(PorchParts(b));
        // A fixed roof starts SlideOverlap * K below the wall top, so it overlaps the walls and
        // joins them in the final union. A detachable roof is not added here; the body keeps
        // either a deck rim or tabs to locate it.
        if (!Detached(b))
            pieces.AddRange(RoofParts(b, b.H - SlideOverlap * b.K));
        else if (DeckRoof(b))
        {
            // The deck rim is shaped from the whole roof joined into one solid.
            var roof = UnionParts(RoofParts(b, b.H - SlideOverlap * b.K), false) ?? throw new InvalidOperationException("Could not build the roof.");
            // The rim is shaped from the roof after it is joined into one solid, so it follows the
            // whole roof outline.
            pieces.Add(DeckRim(b, roof));
            // A hollow building also gets support posts under the deck.
            if (b.On("hollow"))
                pieces.AddRange(DeckPosts(CavityRing(b), b.M("pylonW"), DeckPostBase(b), b.H));
        }
        else if (b.On("pegs"))
            pieces.AddRange(PegParts(b));
        // Everything is joined in one union before Finish, so the output is a single solid.
        var result = UnionParts(pieces, false) ?? throw new InvalidOperationException("Could not join the building parts.");
        return Finish(result.P, result.I, 30f, null, false);
    }

    // The points of a half circle over the top, from angle th0 to pi - th0.
    private static List<Vector2> HalfCircle(double cx, double zc, double r, double th0)
    {
        // Makes 65 points, endpoints included, going from right to left. With th0 = 0, r = 1 the
        // first point is (cx + 1, zc), point 32 is (cx, zc + 1) and the last is (cx - 1, zc). A
        // larger th0 raises both ends to zc + r·sin(th0).
        var pts = new List<Vector2>();
        const int n = 64;
        for (int i = 0; i <= n; i++)
        {
            var t = th0 + (Math.PI - 2 * th0) * i / n;
            pts.Add(P2(cx + r * Math.Cos(t), zc + r * Math.Sin(t)));
        }
        return pts;
    }

    // The half width of an end wall opening under the arch at height z, inside
    // the walls and trim. Zero when the level is at or above the arch.
    private static double ArchSpan(BuildSpec b, double z)
    {
        // winR is the usable radius: half the width, minus the wall when hollow, the trim width
        // and DoorFrameW * K. For example, with winR 2 and z 1.2 above the base, the span is
        // sqrt(4 - 1.44) = 1.6. Any level below the base gets the full winR.
        double winR = b.W / 2 - (b.On("hollow") ? b.M("wallT") : 0)
            - b.M("frameW") - DoorFrameW * b.K;
        double d = z - b.Found;
        if (winR <= 0 || d >= winR) return 0;
        return d <= 0 ? winR : Math.Sqrt(winR * winR - d * d);
    }

    // One solid half-round hut, in place of the usual walls, roofs and floors.
    private static EditMesh HalfRoundBody(BuildSpec b)
    {
        // The hut is an arch profile of radius W / 2 centred at the foundation height, pushed
        // along y from 0 to D.
        double R = b.W / 2, zb = b.Found;
        var fr = new WallFrame(Vector3.Zero, Vector3.UnitX, Vector3.UnitY);
        var pts = new List<Vector2>();
        // Bottom right corner, then the arch, then the bottom left corner.
        if (zb > 0) pts.Add(P2(b.W, 0));
        pts.AddRange(HalfCircle(R, zb, R, 0));
        if (zb > 0) pts.Add(P2(0, 0));
        var pieces = new List<Tm> { Prism(fr, pts, 0, b.D) };
        var pl = b.M("plinthOut");
        // The plinth is a box as tall as the foundation that sticks out by plinthOut on all four
        // sides.
        if (zb > 0 && pl > 0)
            pieces.Add(BoxMesh(V3(-pl, -pl, 0), V3(b.W + pl, b.D + pl, zb)));
        var body = UnionParts(pieces, false) ?? throw new InvalidOperationException("Could not join the walls.");
        if (b.On("hollow"))
        {
            // The inner arch has radius R - wallT. It starts at angle a, where sin(a) = FloorT /
            // ri, so its ends sit FloorT above the base and the straight chord between them leaves
            // a floor slab. For example, ri 3 and FloorT 0.09 give sin(a) = 0.03. The clamp keeps
            // the Asin argument at or below 0.99.
            double th = b.M("wallT"), ri = R - th;
            // Keep a chord floor at the interior base.
            double a = Math.Asin(Math.Clamp(b.FloorT / ri, 0, 0.99));
            var roof = HalfCircle(R, zb, ri, a);
            // The cut runs from wallT to D - wallT, so both end walls stay solid.
            var cut = Prism(fr, roof, th, b.D - th);
            body = Carve(body, new List<Tm> { cut }, "the building interior");
        }
        // Windows and doors are cut and dressed the same way as on other buildings, and their
        // parts are added after the cut so they are kept.
        var holes = WallHoles(b);
        var result = new List<Tm> { CutHoles(body, holes, b) };
        foreach (var h in holes) result.AddRange(HoleParts(b, h));
        var final = UnionParts(result, false) ?? throw new InvalidOperationException("Could not join the building parts.");
        return Finish(final.P, final.I, 30f, null, false);
    }
}
