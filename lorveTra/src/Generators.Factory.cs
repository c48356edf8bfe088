/*
 * Builds printable factory models from the settings form. FactoryDef bundles the field list with
 * the body builder, the validator, the separate-roof builder and the type preset hook. FactoryBody
 * gets a spec, footprint and layout from the shared Store helpers, then builds the body in order:
 * shell, carved interior, punched openings, window, door and dock fittings, the roof or its
 * seating, and the smokestack, all unioned into one mesh. FactoryRoof returns a second piece only
 * when the roof is detachable. Both builders call FactoryRoofParts with the same spec, so the roof
 * shape on the body always matches the loose roof piece.
 */
namespace lorveTra;

using System.Numerics;
using ManifoldSharp;

public static partial class Generators
{
    // Subtracts the cutters from each part; parts that are cut away entirely are dropped.
    private static List<Tm> CutParts(List<Tm> parts, List<Tm> cutters)
    {
        // Each cutter is converted once up front and reused for every part. If any cutter or part
        // fails to convert, the whole roof build stops with the same message.
        List<Manifold> cut = cutters.Select(c => ToManifold(c) ?? throw new InvalidOperationException("Could not build the roof.")).ToList();
        List<Tm> result = new();
        foreach (Tm part in parts)
        {
            Manifold m = ToManifold(part) ?? throw new InvalidOperationException("Could not build the roof.");
            // The cutters are subtracted one after another, and each Difference result replaces m.
            foreach (Manifold c in cut) m = m.Difference(c);
            // The status is checked only once, after all the cutters have been applied.
            if (m.Status() != Error.NoError) throw new InvalidOperationException("Could not build the roof.");
            // A part with no triangles left lay wholly inside the cutters and is dropped instead
            // of raising an error. The result can therefore be shorter than parts, or empty.
            if (m.NumTri() > 0) result.Add(FromManifold(m));
        }
        return result;
    }

    /// <summary>
    /// Applies the caller's boolean op to a and b, in that order. Unlike CutParts, an empty result
    /// counts as a failure here.
    /// </summary>
    private static Tm Combine(Tm a, Tm b, Func<Manifold, Manifold, Manifold> op)
    {
        Manifold ma = ToManifold(a) ?? throw new InvalidOperationException("Could not build the roof.");
        Manifold mb = ToManifold(b) ?? throw new InvalidOperationException("Could not build the roof.");
        Manifold m = op(ma, mb);
        if (m.Status() != Error.NoError || m.NumTri() == 0) throw new InvalidOperationException("Could not build the roof.");
        return FromManifold(m);
    }

    private static Tm FromManifold(Manifold m)
    {
        MeshGL raw = m.GetMeshGL();
        // NumProp is the number of floats in each vertex record, and only the first three (x, y,
        // z) are read. With a stride of 3 and 9 floats the loop reads three vertices. The loop
        // test i + stride <= Count skips any trailing partial record.
        int stride = (int)raw.NumProp;
        Tm t = new();
        for (int i = 0; i + stride <= raw.VertProperties.Count; i += stride)
            t.Add(new Vector3(raw.VertProperties[i], raw.VertProperties[i + 1], raw.VertProperties[i + 2]));
        // TriVerts indexes vertex records in the order they were read above, so the indices point
        // straight into t's vertices, three per triangle.
        foreach (uint vertex in raw.TriVerts) t.I.Add((int)vertex);
        return t;
    }

    // ---------------------------------------------------------------------------
    // Factory Generator

    private static (string, string)[] FactoryTypes => new[]
    {
        ("singleStorey", "Factory - Single-storey steel shed (gable roof, ribbon windows, dock doors)"),
        ("sawtooth", "Factory - Sawtooth north-light textile mill"),
        ("monitor", "Factory - Monitor-roof assembly plant"),
        ("brickMill", "Factory - Multi-storey brick mill (flat roof, parapet, smokestack)"),
        ("concreteFrame", "Factory - Daylight concrete-frame factory (3 storeys)"),
        ("foundry", "Factory - Foundry with tall smokestack"),
        ("quonset", "Factory - Quonset (barrel roof) shed"),
        ("loadingDock", "Factory - Loading-dock warehouse (flat roof, rooftop units)"),
        ("lPlant", "Factory - L-shaped plant"),
        ("uPlant", "Factory - U-shaped plant with courtyard"),
    };

    /// <summary>
    /// A Choice default is an index into its options: scale 3 is HO and window 7 is ribbon. Num and
    /// Int take a default, a minimum and a maximum. A new array is built on every call.
    /// </summary>
    private static GenField[] FactoryFields()
    {
        // FactoryPreset resets every field to these defaults before it applies a type's overrides.
        // Changing a default here therefore changes every preset that does not set that field
        // itself.
        return new[]
        {
            // Shape and size
            Choice("type", "Factory type", 0, FactoryTypes),
            Choice("scale", "Model scale", 3, new (string, string)[] { ("z", "Z (1:220)"), ("n", "N (1:160)"), ("tt", "TT (1:120)"), ("ho", "HO (1:87)"), ("s", "S (1:64)"), ("o", "O (1:48)"), ("g", "G (1:22.5)"), ("custom", "Custom ratio") }),
            Num("customRatio", "Custom ratio (1 : x)", 87, 1, 1000),
            Choice("shape", "Building shape", 0, new (string, string)[] { ("rect", "Rectangle"), ("L", "L-shape"), ("T", "T-shape"), ("U", "U-shape (courtyard in front)") }),
            Int("floors", "Number of floors", 1, 1, 8),
            Num("width", "Width (x) m", 48, 1, 500),
            Num("depth", "Depth (y) m", 24, 1, 500),
            Num("armW", "Wing width m (L, T and U shapes)", 12, 2, 200),
            Num("armD", "Wing depth m (L, T and U shapes)", 12, 2, 200),
            Num("floorHeight", "Floor height m", 8, 2, 20),
            Num("foundation", "Foundation height m", 0.3, 0, 5),
            // Construction
            Check("hollow", "Hollow walls and floors", true),
            Num("wallT", "Wall thickness m", 0.4, 0.1, 1.5),
            Check("intFloors", "Interior floors", true),
            Num("floorT", "Floor slab thickness m", 0.09, 0.05, 0.5),
            Num("minFeature", "Thinnest printable detail mm (thinner details are thickened to this)", 1, 0.2, 5),
            Num("plinthOut", "Plinth projection m", 0, 0, 2),
            Check("bands", "Floor bands", false),
            Num("bandOut", "Band projection m", 0.12, 0.02, 1),
            Check("cornice", "Cornice", false),
            Num("corniceH", "Cornice height m", 0.5, 0.05, 3),
            Num("corniceOut", "Cornice projection m", 0.25, 0.02, 2),
            // Roof
            Choice("roof", "Roof style", 1, new (string, string)[] { ("flat", "Flat"), ("gable", "Gable"), ("shed", "Shed (lean-to)"), ("barrel", "Barrel (curved, Quonset)"), ("sawtooth", "Sawtooth (north light)"), ("monitor", "Monitor (raised central roof)") }),
            Choice("ridge", "Ridge direction", 0, new (string, string)[] { ("auto", "Along the longest side"), ("width", "Along the width (x)"), ("depth", "Front to back (y)") }),
            Num("pitch", "Roof pitch (degrees)", 22, 5, 55),
            Num("overhang", "Eave overhang m", 0.6, 0, 3),
            Num("slab", "Flat roof slab thickness m", 0.3, 0.05, 2),
            Check("parapet", "Parapet on flat roofs", true),
            Num("parapetH", "Parapet height m", 1.2, 0.2, 3),
            Int("sawTeeth", "Sawtooth bays per wing (sawtooth roof)", 4, 2, 12),
            Num("monitorW", "Monitor width m (monitor roof)", 8, 2, 60),
            Num("monitorH", "Monitor height above the roof m (monitor roof)", 2.5, 0.5, 10),
            Int("rooftopUnits", "Rooftop air conditioning units (flat roofs)", 0, 0, 12),
            // Detachable roof
            Check("detachRoof", "Detachable roof (separate piece)", false),
            Check("pegs", "Keying tabs and matching roof sockets (pitched roofs)", true),
            Num("pegSize", "Tab thickness m", 0.24, 0.05, 0.4),
            Num("pegH", "Tab height m", 0.15, 0.05, 0.2),
            Num("pegFit", "Socket and deck clearance m", 0.02, 0, 0.05),
            Num("pylonW", "Flat roof support post size m (corner posts under a detachable flat roof)", 0.6, 0.2, 2),
            // Stack
            Choice("stack", "Smokestack (free-standing, prints as its own piece)", 0, new (string, string)[] { ("none", "None"), ("square", "Square"), ("round", "Round") }),
            Choice("stackSide", "Smokestack side", 0, new (string, string)[] { ("right", "Right"), ("left", "Left"), ("back", "Back") }),
            Num("stackH", "Smokestack height m", 18, 3, 120),
            Num("stackD", "Smokestack width m", 2.5, 0.5, 15),
            Check("stackCap", "Smokestack cap collar", true),
            // Windows
            Choice("window", "Window style", 7, new (string, string)[] { ("plain", "Plain opening"), ("framed", "Framed"), ("doubleHung", "Double-hung"), ("casement", "Casement"), ("grid", "Grid panes"), ("arched", "Arched top"), ("round", "Round"), ("ribbon", "Ribbon") }),
            Num("windowW", "Window width m", 2.4, 0.2, 10),
            Num("windowH", "Window height m", 2.4, 0.2, 10),
            Num("sillH", "Sill height above floor m", 1.2, 0, 3),
            Num("bayW", "Window spacing m (wider walls get more windows)", 5, 1.5, 10),
            Int("panesX", "Grid panes across", 2, 1, 8),
            Int("panesY", "Grid panes down", 3, 1, 8),
            Num("frameW", "Trim width m", 0.1, 0.01, 0.5),
            Num("recess", "Window recess depth m", 0.3, 0.02, 2),
            Check("glazing", "Glazing bars (muntins and mullions)", true),
            Num("glazeW", "Muntin and mullion width m", 0.06, 0.01, 0.5),
            Num("glazeD", "Muntin and mullion depth m (from inside wall)", 0.06, 0.01, 0.5),
            Num("ribbonSpacing", "Ribbon and storefront mullion spacing m", 2.5, 0.3, 5),
            Check("sills", "Window sills", false),
            Num("sillOut", "Sill projection m", 0.1, 0.02, 1),
            Check("winLeft", "Windows on left side", true),
            Check("winRight", "Windows on right side", true),
            Check("winFront", "Windows on front", true),
            Check("winBack", "Windows on back", false),
            // Storefront
            Choice("storefront", "Storefront glass (large glass on the ground floor, offices)", 0, new (string, string)[] { ("none", "None"), ("front", "Entrance wall only"), ("all", "All walls with windows") }),
            Num("storefrontSill", "Storefront sill height m", 0.5, 0, 2),
            Num("storefrontH", "Storefront glass height m", 2.4, 0.5, 8),
            // Entrance and loading docks
            Check("door", "Entrance door", true),
            Choice("entrance", "Entrance wall", 0, new (string, string)[] { ("front", "Front"), ("left", "Left"), ("right", "Right"), ("back", "Back") }),
            Choice("doorPos", "Door position on the wall", 0, new (string, string)[] { ("center", "Center"), ("left", "Toward the left"), ("right", "Toward the right") }),
            Int("units", "Entrances along the entrance wall", 1, 1, 12),
            Num("doorW", "Door width m (each leaf of a double door)", 1.2, 0.5, 4),
            Num("doorH", "Door height m", 2.2, 1.5, 5),
            Check("doubleDoor", "Double front door", false),
            Check("glassDoor", "Glass doors (frame around a large glass opening, with a push bar)", false),
            Check("backDoor", "Back door (uses the door size above)", false),
            Int("garageBays", "Loading dock doors (per wall)", 2, 0, 12),
            Choice("garageWall", "Loading dock wall", 1, new (string, string)[] { ("front", "Front"), ("back", "Back"), ("left", "Left"), ("right", "Right"), ("frontBack", "Front and back"), ("leftRight", "Left and right") }),
            Choice("garageStyle", "Dock door style", 0, new (string, string)[] { ("sectional", "Sectional (4 panels)"), ("rollup", "Roll-up (fine ribs)"), ("glass", "Glass-top sectional"), ("open", "Open bay (no door)"), ("allGlass", "Full glass (rows of window panes)") }),
            Int("garagePaneRows", "Full glass door: rows of panes", 4, 1, 8),
            Int("garagePanes", "Full glass door: panes per row", 4, 1, 8),
            Int("garageOpen", "Dock bays left open (no door), counted from the left per wall", 0, 0, 12),
            Num("garageW", "Dock door width m", 4, 1.5, 10),
            Num("garageH", "Dock door height m", 3.8, 1.5, 8),
            Num("garagePier", "Wall between dock doors m", 1.5, 0.3, 5),
        };
    }

    private static GenDef FactoryDef()
    {
        // The arguments are a key, a title, a short name, a colour, the fields, and then the
        // callbacks: the body mesh builder, the validator, the detachable-roof builder and the
        // preset hook.
        return new GenDef("factory", "Factory Generator", "Factory", Hex(0x9AA5AD),
            FactoryFields(), FactoryBody, ValidateFactory, FactoryRoof, FactoryPreset);
    }

    // Fills in the hidden "cut" value when it is missing.
    private static GenValues FactoryHidden(GenValues v)
    {
        // "cut" is not among FactoryFields, so this is the only place it gets a value. A value
        // that is already present is kept.
        if (!v.Has("cut")) return v.With(new Dictionary<string, double> { ["cut"] = 0 });
        return v;
    }

    private static IReadOnlyDictionary<string, object>? FactoryPreset(string key, string type)
    {
        // Only a change to the type dropdown fills in a preset. Any other key returns null, which
        // leaves the settings unchanged.
        if (key != "type") return null;
        var over = FactoryTypeOverrides(type);
        // An unknown type also returns null, so nothing is overwritten.
        if (over == null) return null;
        var ov = new Dictionary<string, object>();
        foreach (GenField f in FactoryFields())
        {
            // Defaults are turned into the form's value types. A Choice index becomes its option
            // key (roof default 1 becomes "gable"), a Check becomes true when nonzero, and any
            // other default stays a number.
            object value = f.Kind switch
            {
                GenKind.Choice => f.Options![(int)f.DefaultValue].Item1,
                GenKind.Check => f.DefaultValue != 0,
                _ => f.DefaultValue
            };
            ov[f.Key] = value;
        }
        // These keys are taken out so a preset keeps the user's type, scale, custom ratio and
        // thinnest detail. Every other field is reset to its default, so nothing from the previous
        // preset carries over.
        ov.Remove("type");
        ov.Remove("scale");
        ov.Remove("customRatio");
        ov.Remove("minFeature");
        // The type's overrides are applied last, so they win over the defaults.
        foreach ((string k, object v) in over) ov[k] = v;
        return ov;
    }

    // Settings for each factory type (set over the defaults).
    private static Dictionary<string, object>? FactoryTypeOverrides(string type)
    {
        switch (type)
        {
            // The single-storey shed sets nothing of its own and gets the field defaults: a gable
            // roof, ribbon windows and two dock doors on the back wall.
            case "singleStorey":
                return Ov();
            case "sawtooth":
                // A pitch of 30 falls inside the 10–45 degree clamp used by FactorySawtoothParts.
                return Ov("width", 60, "depth", 30, "floorHeight", 9, "roof", "sawtooth", "pitch", 30,
                    "overhang", 0.3, "sawTeeth", 5, "window", "grid", "windowW", 2, "windowH", 3,
                    "sillH", 1.5, "bayW", 6, "panesX", 3, "panesY", 2, "garageBays", 0, "winBack", false);
            case "monitor":
                // A pitch of 8 falls inside the 5–20 degree clamp used by FactoryMonitorParts.
                return Ov("width", 60, "depth", 26, "floorHeight", 9, "roof", "monitor", "pitch", 8,
                    "overhang", 0.5, "monitorW", 14, "monitorH", 3, "window", "grid", "windowW", 2,
                    "windowH", 3, "sillH", 2.5, "bayW", 6, "panesX", 3, "panesY", 2, "winBack", false);
            case "brickMill":
                // Besides the roof, cornice, bands and sills, this preset turns on a square stack
                // on the back wall.
                return Ov("floors", 3, "width", 36, "depth", 18, "floorHeight", 4.5, "roof", "flat",
                    "parapetH", 1, "window", "grid", "windowW", 1.6, "windowH", 2.6, "sillH", 0.9,
                    "bayW", 3.6, "panesX", 3, "panesY", 4, "cornice", true, "corniceH", 0.6,
                    "corniceOut", 0.3, "bands", true, "bandOut", 0.15, "sills", true, "sillOut", 0.12,
                    "garageBays", 0, "winBack", true, "stack", "square", "stackSide", "back",
                    "stackH", 22, "stackD", 3);
            case "concreteFrame":
                return Ov("floors", 3, "width", 42, "depth", 20, "floorHeight", 4.2, "roof", "flat",
                    "parapetH", 0.8, "wallT", 0.3, "window", "ribbon", "windowH", 2.8, "sillH", 0.8,
                    "ribbonSpacing", 1.8, "garageBays", 0, "rooftopUnits", 2);
            case "foundry":
                return Ov("width", 40, "depth", 30, "floorHeight", 10, "roof", "gable", "pitch", 30,
                    "overhang", 0.8, "window", "grid", "windowW", 2, "windowH", 3.2, "sillH", 2.5,
                    "bayW", 6, "panesX", 2, "panesY", 3, "garageBays", 2, "garageWall", "back",
                    "stack", "round", "stackSide", "back", "stackH", 40, "stackD", 4, "winBack", false);
            case "quonset":
                return Ov("width", 30, "depth", 18, "floorHeight", 5.5, "roof", "barrel", "pitch", 45,
                    "overhang", 0.4, "window", "framed", "windowW", 1.4, "windowH", 1.4, "sillH", 1.2,
                    "bayW", 4, "winFront", false, "winBack", false, "garageBays", 0, "backDoor", true);
            case "loadingDock":
                return Ov("width", 56, "depth", 30, "floorHeight", 7, "roof", "flat", "parapetH", 1,
                    "rooftopUnits", 4, "window", "framed", "windowW", 1.4, "windowH", 1.4, "sillH", 2.2,
                    "winBack", false, "garageBays", 4, "garageWall", "back", "garageW", 3.6, "garageH", 4.2,
                    "garagePier", 1.2);
            case "lPlant":
                // The L shape uses armW and armD for its wing. The square stack stands beside the
                // right wall.
                return Ov("shape", "L", "width", 40, "depth", 30, "armW", 14, "armD", 14,
                    "floorHeight", 7, "roof", "gable", "pitch", 25, "window", "grid", "windowW", 2.2,
                    "windowH", 3, "sillH", 1.5, "bayW", 5, "panesX", 3, "panesY", 3, "garageBays", 1,
                    "garageWall", "back", "winBack", true, "stack", "square", "stackSide", "right",
                    "stackH", 20, "stackD", 2.5);
            case "uPlant":
                return Ov("shape", "U", "width", 44, "depth", 36, "armW", 10, "armD", 12,
                    "floorHeight", 7, "roof", "gable", "pitch", 28, "window", "grid", "windowW", 2.2,
                    "windowH", 3, "sillH", 1.5, "bayW", 5, "panesX", 3, "panesY", 3, "garageBays", 0,
                    "backDoor", true, "doorW", 1.4, "winBack", true);
            default:
                return null;
        }
    }

    // The smokestack's footprint: its style ("square" or "round") and its centre.
    private sealed class Sp
    {
        public string style = "";
        public Vector2 c;
        // The outline of half-size h around the centre.
        public List<Vector2> Ring(double h) => [.. Outline((x, y) => InFootprint(style, x, y, h, h, 0), 32, 2 * h).Select(p => c + P2(p.X, p.Y))];
    }

    // Free-standing smokestack as its own printed piece, beside the wall chosen in the dropdown.
    private static List<Tm> FactoryStackParts(BuildSpec b)
    {
        var sp = new Sp();
        List<Tm> parts = new();
        sp.style = b.S("stack");
        // With "none" the list stays empty, so no stack is added to the body.
        if (sp.style == "none") return parts;
        double k = b.K;
        // stackD is the full width, and half of it is passed to Ring as the half-size.
        double halfD = b.M("stackD") / 2;
        double gap = 1.0 * k;                                  // clearance from the wall
        double bh = b.M("stackH");
        // The stack centre is placed clear of the chosen wall. "left" puts it at negative x,
        // "back" beyond y = D, and any other value, including "right", beyond x = W. For example,
        // with K = 1, W = 48, D = 24 and stackD = 2.5, the right-hand centre is (50.25, 12).
        sp.c = b.S("stackSide") switch
        {
            "left" => P2(-(gap + halfD), b.D / 2),
            "back" => P2(b.W / 2, b.D + gap + halfD),
            _ => P2(b.W + gap + halfD, b.D / 2)
        };
        parts.Add(StorePrism(sp.Ring(halfD), 0, bh));
        // The cap is a ring widened by SlideOverlap·K that covers the top 0.8·K of the stack, so
        // it stands out as a collar.
        if (b.V.B("stackCap")) parts.Add(StorePrism(sp.Ring(halfD + SlideOverlap * k), bh - 0.8 * k, bh));
        return parts;
    }

    /// <summary>
    /// The loop sums cross products (twice the signed area, the shoelace sum). A negative total
    /// means the ring is clockwise. For (0,0), (1,0), (0,1) the sum is 1, so that ring is kept as
    /// it is. A zero-area ring is left unchanged.
    /// </summary>
    private static List<Vector2> FactoryCcw(List<Vector2> ring)
    {
        double area = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            Vector2 a = ring[i];
            Vector2 b = ring[(i + 1) % ring.Count];
            area += (double)a.X * b.Y - (double)b.X * a.Y;
        }
        // Reverse changes the caller's list in place, and that same list is returned.
        if (area < 0) ring.Reverse();
        return ring;
    }

    // Sawtooth roof: one tooth per bay, sloping up to a vertical face.
    private static List<Tm> FactorySawtoothParts(BuildSpec b, double zb)
    {
        double k = b.K;
        double eave = zb + SlideOverlap * k;                   // the wall top
        double ov = b.M("overhang");
        int teeth = b.V.I("sawTeeth");
        // The pitch is clamped to 10–45 degrees, tighter than the field's 5–55 range, and rise is
        // the height gained per metre of run. At 30 degrees rise is about 0.577, so a 12 m bay
        // peaks about 6.93 m above the eave.
        double rise = Math.Tan(Math.Clamp(b.V.N("pitch"), 10, 45) * Math.PI / 180);
        List<Tm> parts = new();
        foreach ((double ox, double oy, double w, double depth) in StoreWings(b))
        {
            // Each wing's width is split evenly into sawTeeth bays, so the tooth count applies per
            // wing. The field's minimum of 2 keeps the divisor above zero.
            double bay = w / teeth;
            double peak = bay * rise;
            for (int i = 0; i < teeth; i++)
            {
                double x0 = ox + i * bay;
                double x1 = x0 + bay;
                // The profile in (x, z) has a flat base at zb, a vertical face at x1 rising to
                // eave + peak, and a slope falling back to the eave at x0. It runs from the
                // overhang in front of the wing to the overhang behind it.
                List<Vector2> tooth = FactoryCcw(new List<Vector2>
                {
                    P2(x0, zb), P2(x1, zb), P2(x1, eave + peak), P2(x0, eave)
                });
                parts.Add(Prism(RidgeFrame, tooth, oy - ov, oy + depth + ov));
            }
        }
        return parts;
    }

    // Monitor roof: a low-pitched roof on each wing with a raised monitor along its middle.
    private static List<Tm> FactoryMonitorParts(BuildSpec b, double zb)
    {
        double k = b.K;
        double eave = zb + SlideOverlap * k;
        double ov = b.M("overhang");
        double halfM = b.M("monitorW") / 2;
        double hm = b.M("monitorH");
        double fr = BarnFrameW * k;
        // The pitch is clamped to 5–20 degrees here, flatter than for sawtooth roofs.
        double rise = Math.Tan(Math.Clamp(b.V.N("pitch"), 5, 20) * Math.PI / 180);
        List<Tm> parts = new();
        foreach ((double ox, double oy, double w, double depth) in StoreWings(b))
        {
            double cx = ox + w / 2;
            double hc = w / 2 + ov;
            // mTop is where the slope meets the monitor wall. The slope rises from the eave over
            // the run from the overhang edge to the monitor side. For w = 60, overhang 0.5 and
            // monitorW 14, hc is 30.5, the run is 23.5 and, at 8 degrees, mTop is about eave +
            // 3.30.
            double mTop = eave + (hc - halfM) * rise;
            List<Vector2> ring = FactoryCcw(new List<Vector2>
            {
                P2(cx - hc, zb), P2(cx + hc, zb), P2(cx + hc, eave), P2(cx + halfM, mTop), P2(cx - halfM, mTop), P2(cx - hc, eave)
            });
            // The monitor starts fr below mTop so it overlaps the main roof and joins it. It rises
            // hm and is capped by a 10 degree ridge across its width.
            List<Vector2> monitor = FactoryCcw(new List<Vector2>
            {
                P2(cx - halfM, mTop - fr), P2(cx + halfM, mTop - fr), P2(cx + halfM, mTop + hm),
                P2(cx, mTop + hm + halfM * Math.Tan(10 * Math.PI / 180)), P2(cx - halfM, mTop + hm)
            });
            parts.Add(Prism(RidgeFrame, ring, oy - ov, oy + depth + ov));
            parts.Add(Prism(RidgeFrame, monitor, oy - ov, oy + depth + ov));
        }
        return parts;
    }

    // The roof parts of a factory (parts sit from zb up so they overlap the shell for a seamless join).
    private static List<Tm> FactoryRoofParts(BuildSpec b, List<Vector2> fp, double zb)
    {
        // Only sawtooth and monitor roofs are built in this file. Flat, gable, shed and barrel
        // roofs all come from StoreRoofSolids using the footprint.
        List<Tm> parts = b.S("roof") switch
        {
            "sawtooth" => FactorySawtoothParts(b, zb),
            "monitor" => FactoryMonitorParts(b, zb),
            _ => StoreRoofSolids(b, fp, zb)
        };
        // Rooftop units are added only for flat roofs, and only on the first wing that StoreWings
        // returns. The tuple passes that wing's origin, width and depth.
        if (b.S("roof") == "flat")
        {
            var wing = StoreWings(b)[0];
            parts.AddRange(RooftopUnitParts(b, zb, wing.Item1, wing.Item2, wing.Item3, wing.Item4));
        }
        return parts;
    }

    private static EditMesh FactoryBody(GenValues v)
    {
        // The hidden value has to be filled in before StoreSpec reads the values.
        v = FactoryHidden(v);
        BuildSpec b = StoreSpec(v);
        List<Vector2> fp = StoreFootprint(b);
        StoreLayout lay = StoreLayoutOf(b, fp);
        // A layout problem stops the build with its own message, before any geometry is made.
        if (lay.Problem != null) throw new InvalidOperationException(lay.Problem);

        Tm shell = UnionParts(StoreShellParts(b, fp), false) ?? throw new InvalidOperationException("Could not join the walls.");
        if (b.On("hollow")) shell = Carve(shell, StoreCavity(b, fp), "the building interior");
        // All windows, doors and dock openings are cut from the shell in one pass before the
        // fittings are added. Cutting afterwards would also remove the frames and doors placed in
        // those openings.
        List<WallHole> punched = lay.Windows.Concat(lay.Doors).Concat(lay.Garage).ToList();
        List<Tm> parts = new() { CutHoles(shell, punched, b) };
        foreach (WallHole h in lay.Windows.Concat(lay.Doors))
            parts.AddRange(HoleParts(b, h));
        foreach (WallHole h in lay.Garage)
            parts.AddRange(GarageParts(b, h, lay.GarageOpen.Contains(h)));

        // An attached roof starts SlideOverlap·K below the wall top so it fuses with the shell.
        if (!b.On("detachRoof"))
        {
            parts.AddRange(FactoryRoofParts(b, fp, b.H - SlideOverlap * b.K));
        }
        else if (DeckRoof(b))
        {
            Tm body = UnionParts(FactoryRoofParts(b, fp, b.H - SlideOverlap * b.K), false)
                ?? throw new InvalidOperationException("Could not build the roof.");
            // The opening prism is the footprint shrunk by DeckInset, running from 0.4·K below the
            // wall top to 30·K above it so it passes through any roof height. This leaves a rim on
            // the body, and FactoryRoof returns the cut-out centre as the loose deck.
            parts.Add(Carve(body, new() { StorePrism(StoreOffset(fp, -DeckInset(b)), b.H - 0.4 * b.K, b.H + 30 * b.K) }, "the roof opening"));
            // Posts sized by pylonW stand inside the inner wall face, from DeckPostBase up to the
            // wall top, to hold the deck.
            if (b.On("hollow")) parts.AddRange(DeckPosts(StoreOffset(fp, -b.M("wallT")), b.M("pylonW"), DeckPostBase(b), b.H));
        }
        else if (b.On("pegs"))
        {
            // The body gets the key blocks (false). FactoryRoof carves matching sockets into the
            // roof from the same call with true.
            parts.AddRange(StoreKeyBlocks(b, fp, false));
        }

        // The stack stands a gap away from the walls, so it stays a separate body within the
        // union.
        parts.AddRange(FactoryStackParts(b));
        Tm g = UnionParts(parts, false) ?? throw new InvalidOperationException("Could not join the building parts.");
        return Finish(g.P, g.I, 30);
    }

    private static EditMesh? FactoryRoof(GenValues v)
    {
        v = FactoryHidden(v);
        BuildSpec b = StoreSpec(v);
        // With an attached roof there is no separate roof piece.
        if (!b.On("detachRoof")) return null;
        List<Vector2> fp = StoreFootprint(b);
        if (DeckRoof(b))
        {
            // The deck is the same roof solid kept only within the footprint shrunk by DeckInset
            // plus pegFit, from the wall top up. With DeckInset 1 and pegFit 0.02, its edge sits
            // 1.02 inside the footprint, leaving 0.02 clearance to the rim opening at 1.0.
            Tm roof = Meet(UnionParts(FactoryRoofParts(b, fp, b.H - SlideOverlap * b.K), false) ?? throw new InvalidOperationException("Could not build the roof."),
                StorePrism(StoreOffset(fp, -(DeckInset(b) + b.M("pegFit"))), b.H, b.H + 30 * b.K));
            return Finish(roof.P, roof.I, 30);
        }
        // A pitched roof is built from the wall top itself, with no overlap downward, before
        // SeatRoof is applied to it.
        Tm rp = SeatRoof(UnionParts(FactoryRoofParts(b, fp, b.H), false) ?? throw new InvalidOperationException("Could not build the roof."), b.H);
        // The sockets use the same key blocks as the body's tabs, so tabs and sockets line up.
        if (b.On("pegs")) rp = Carve(rp, StoreKeyBlocks(b, fp, true), "the roof sockets");
        return Finish(rp.P, rp.I, 30);
    }
}
