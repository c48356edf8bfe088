/*
 * Defines the barn generator's settings, presets, checks and mesh build. BarnDef registers the
 * fields along with BarnBody, ValidateBarn and BarnPreset. The validator and the builder both get
 * their openings from the same functions: BarnMainDoors, BarnEntry, BarnHayDoors and BarnWindows.
 * Each one recomputes positions from a BuildSpec, so what is checked is exactly what gets built.
 * The door and hay-door key arrays are indexed in step with WallFaces (front, back, left, right),
 * which ties each setting to its wall. BarnBody cuts every opening from the walls in one pass,
 * adds trim, doors, the roof and the cupola, then unions everything into one mesh.
 */
using System.Numerics;

namespace lorveTra;

/// <summary>
/// Parametric building generators. The barn comes in gable, gambrel, monitor, hip, and shed
/// forms. Its settings are checked before it is built as one solid mesh.
/// </summary>
public static partial class Generators
{
    /// <summary>
    /// Gap between the left wall's far end (u equal to the depth) and the entry door's right edge.
    /// The validator uses it unscaled; BarnEntry multiplies it by b.K.
    /// </summary>
    private const double EntryInset = 1.0;

    // Frame-part thicknesses in model size units.
    private const double BarnFrameW = 0.2;
    /// <summary>
    /// X-brace width; MainDoorParts halves it before passing it to BraceLeaf.
    /// </summary>
    private const double BraceW = 0.12;
    /// <summary>
    /// Used for several purposes: the sliding leaves' overlap past the opening, the roof's sink
    /// into the walls, door and window clearances, the default wall thickness, and the monitor
    /// roof's knuckle fraction.
    /// </summary>
    private const double SlideOverlap = 0.3;
    private const double DoorPostW = 0.12;
    private const double DoorFrameW = 0.1;
    private const double PushBarW = 0.07;

    /// <summary>
    /// Cap on the total part count over all windows, the entry door, main doors and hay doors, as
    /// summed at the end of ValidateBarn.
    /// </summary>
    private const int MaxWindowParts = 1500;

    private const double PumpIslandW = 1.0;

    // Index order matches WallFaces: front, back, left, right.
    private static readonly string[] MainDoorKeys = ["doorFront", "doorBack", "doorLeft", "doorRight"];
    /// <summary>
    /// Wall names for error messages, indexed like MainDoorKeys; the hay door messages reuse the
    /// first two.
    /// </summary>
    private static readonly string[] MainDoorWalls = ["front", "back", "left", "right"];
    /// <summary>
    /// Index 0 and 1 match the front and back faces, so hay doors only ever go on the two end
    /// walls.
    /// </summary>
    private static readonly string[] HayDoorKeys = ["hayFront", "hayBack"];

    /// <summary>
    /// The two frames swap their second and third axes, so the same profile extruded in each runs
    /// along the other horizontal axis. The hip roof and the cupola cap rely on this when they meet
    /// two prisms.
    /// </summary>
    private static readonly WallFrame RidgeFrame =
        new(System.Numerics.Vector3.Zero, System.Numerics.Vector3.UnitX, System.Numerics.Vector3.UnitY);
    private static readonly WallFrame EndFrame =
        new(System.Numerics.Vector3.Zero, System.Numerics.Vector3.UnitY, System.Numerics.Vector3.UnitX);

    // How far a main door's frame reaches past the opening on each side.
    private static double MainDoorReach(GenValues v) =>
        BarnFrameW + (v.S("mainDoorType") == "sliding" ? SlideOverlap : 0);

    // -----------------------------------------------------------------------
    // Barn
    // -----------------------------------------------------------------------

    private static GenDef BarnDef() => new(
        "barn", "Barn Generator", "Barn", Hex(0x8B3A2A),
        [
            Choice("type", "Barn type", 0,
            [
                ("gable", "Gable barn"), ("gambrel", "Gambrel (dairy) barn"),
                ("monitor", "Monitor barn"), ("hip", "Hip barn"), ("shed", "Shed (lean-to) barn"),
            ]),

            // Model scale and size
            Choice("scale", "Model scale", 3,
            [
                ("z", "Z (1:220)"), ("n", "N (1:160)"), ("tt", "TT (1:120)"), ("ho", "HO (1:87)"),
                ("s", "S (1:64)"), ("o", "O (1:48)"), ("g", "G (1:22.5)"), ("custom", "Custom ratio"),
            ]),
            Num("customRatio", "Custom ratio (1 : x)", 87, 1, 1000),
            Num("width", "Width (x) m", 12, 1, 500),
            Num("depth", "Length (y) m", 18, 1, 500),
            Num("eaveH", "Eave height m", 4.2, 2, 30),
            Check("hollow", "Hollow walls (open at the base)", true),
            Num("wallT", "Wall thickness m", SlideOverlap, DoorFrameW, 1.5),

            // Roof
            Choice("roof", "Roof style", 0,
            [
                ("gable", "Gable"), ("gambrel", "Gambrel"), ("monitor", "Monitor"),
                ("hip", "Hip"), ("shed", "Shed"),
            ]),
            Num("pitch", "Roof pitch (degrees; shed roofs use at most 15)", 30, 5, 55),
            Num("overhang", "Eave overhang m", 0.5, 0, 3),
            Check("cupola", "Cupola (needs a roof with a ridge)", false),
            Num("cupolaW", "Cupola width m", 1.2, 0.4, 4),
            Num("cupolaH", "Cupola height above ridge m", 1.2, 0.4, 4),

            // Barn doors
            Check("doorFront", "Large door on front gable", true),
            Check("doorBack", "Large door on back gable", false),
            Check("doorLeft", "Large door on left side", false),
            Check("doorRight", "Large door on right side", false),
            Choice("mainDoorType", "Main door type", 0,
            [
                ("sliding", "Sliding"), ("swing", "Swing"),
            ]),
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

            // Windows
            Check("windows", "Windows (side walls)", true),
            Choice("window", "Window style", 1,
            [
                ("plain", "Plain opening"), ("framed", "Framed"),
                ("doubleHung", "Double-hung"), ("casement", "Casement"), ("grid", "Grid panes"),
            ]),
            Num("windowW", "Window width m", 0.9, BarnFrameW, 10),
            Num("windowH", "Window height m", 1.2, BarnFrameW, 10),
            Num("sillH", "Sill height m", 1.2, 0, 10),
            Num("bayW", "Window spacing m", 3.0, 1.5, 10),
            Int("panesX", "Grid panes across", 2, 1, 8),
            Int("panesY", "Grid panes down", 3, 1, 8),
            Num("frameW", "Trim width m", 0.08, 0.01, 0.5),
            Num("recess", "Window and door recess depth m", DoorFrameW, 0.02, 2),
            Check("glazing", "Glazing bars (muntins and mullions)", false),
            Num("glazeW", "Muntin and mullion width m", DoorFrameW, 0.01, 0.5),
            Num("glazeD", "Muntin and mullion depth m (from inside wall)", 0.09, 0.01, 0.5),
            Check("sills", "Window sills", true),
            Num("sillOut", "Sill projection m", DoorFrameW, 0.02, 1),
        ],
        BarnBody, ValidateBarn, null, BarnPreset);

    // When the barn type changes, returns every setting at its default with that type's roof
    // profile applied; the type, scale, and custom ratio keep their values.
    private static IReadOnlyDictionary<string, object?>? BarnPreset(string key, string type)
    {
        // Only a change of barn type applies a preset; changes to any other key return null.
        if (key != "type")
        {
            return null;
        }

        // Each type sets a roof style and the cupola switch; only gambrel also changes the pitch,
        // to 40. An unrecognised type returns null, so nothing changes.
        var profile = type switch
        {
            "gable" => new Dictionary<string, object?> { ["roof"] = "gable", ["cupola"] = false },
            "gambrel" => new Dictionary<string, object?>
            {
                ["roof"] = "gambrel", ["pitch"] = 40.0, ["cupola"] = true,
            },
            "monitor" => new Dictionary<string, object?> { ["roof"] = "monitor", ["cupola"] = false },
            "hip" => new Dictionary<string, object?> { ["roof"] = "hip", ["cupola"] = true },
            "shed" => new Dictionary<string, object?> { ["roof"] = "shed", ["cupola"] = false },
            _ => null,
        };
        if (profile == null)
        {
            return null;
        }

        // The defaults are rebuilt from the field list itself, so they always match BarnDef.
        var def = BarnDef();
        var full = new Dictionary<string, object?>();
        foreach (var f in def.Fields)
        {
            // A choice's default is an option index, so the option key is stored instead (window
            // default 1 becomes "framed"). A check's default is stored as a bool, nonzero meaning
            // true; numbers pass through as they are.
            object? d = f.Kind switch
            {
                GenKind.Choice => f.Options[(int)f.DefaultValue].Item1,
                GenKind.Check => f.DefaultValue != 0,
                _ => f.DefaultValue,
            };
            full[f.Key] = d;
        }

        // These three keys are left out of the result, so the caller's current type, scale and
        // custom ratio stay as they are.
        full.Remove("type");
        full.Remove("scale");
        full.Remove("customRatio");
        // The type's profile overrides the defaults. For gambrel the result is every default plus
        // roof "gambrel", pitch 40 and cupola on.
        foreach (var (k, val) in profile)
        {
            full[k] = val;
        }

        return full;
    }

    private static string? ValidateBarn(GenValues v)
    {
        // Checks run in a fixed order and the first failure's message is returned; null means the
        // settings are valid. The later checks rebuild the exact hole lists BarnBody uses, so
        // overlaps are judged on real positions.
        var b = BarnSpec(v);
        double eave = v.N("eaveH");
        double width = v.N("width");
        double depth = v.N("depth");
        // The door plus its header frame must stay below the eave less one frame width. With
        // defaults: 3.0 + 0.2 = 3.2 is within 4.2 − 0.2 = 4.0.
        if (MainDoorKeys.Any(k => v.B(k)) &&
            v.N("mainDoorH") + BarnFrameW > eave - BarnFrameW)
        {
            return "The main doors are too tall for the walls. Lower the door height or raise the eave height.";
        }

        // Front and back walls span the width; left and right span the depth, in WallFaces order.
        double[] baySpan = [width, width, depth, depth];
        for (int i = 0; i < MainDoorKeys.Length; i++)
        {
            // The opening plus the frame reach on both sides plus 0.4 must fit the wall. For a
            // sliding 3.6 door: 3.6 + 2 × 0.5 + 0.4 = 5.0, against a width of 12.
            if (v.B(MainDoorKeys[i]) &&
                v.N("mainDoorW") + 2 * MainDoorReach(v) + 0.4 > baySpan[i])
            {
                return $"The main doors are too wide for the {MainDoorWalls[i]} wall.";
            }
        }

        // The left main door sits at the wall's center; the entry door sits near its far end.
        if (v.B("doorLeft") && v.B("entryDoor"))
        {
            // Compares u-ranges along the left wall. With depth 18, a 3.6 sliding door covers 6.7
            // to 11.3, and a 0.9 entry door covers 16.1 to 17, so they do not overlap.
            double hw = v.N("mainDoorW") / 2 + MainDoorReach(v);
            double mainLeft = depth / 2 - hw, mainRight = depth / 2 + hw;
            double entryRight = depth - EntryInset;
            double entryLeft = entryRight - v.N("entryW");
            if (mainLeft < entryRight && entryLeft < mainRight)
            {
                return "The left main door overlaps the entry door. Move the entry door, make " +
                       "the main door narrower, or turn one of them off.";
            }
        }

        bool anyHay = HayDoorKeys.Any(k => v.B(k));
        // Hip and shed roofs have no gable ends, so any hay door is refused for them.
        if (anyHay && v.S("roof") is "hip" or "shed")
        {
            return "Hay loft doors go in the gable ends. Choose a gable, gambrel, or monitor roof, or turn the hay loft doors off.";
        }

        for (int i = 0; i < HayDoorKeys.Length; i++)
        {
            // Hay doors need 0.4 clear on each side; index i is 0 or 1, so the span is always the
            // width.
            if (v.B(HayDoorKeys[i]) && v.N("hayW") + 0.4 + 0.4 > baySpan[i])
            {
                return $"The hay loft door is too wide for the {MainDoorWalls[i]} wall.";
            }
        }

        // The door's bottom, less one frame width, must stay above the wall top H. Otherwise the
        // door would reach down into the eave wall instead of sitting within the gable.
        if (anyHay && HayDoorTop(b) - b.M("hayH") - BarnFrameW * b.K < b.H)
        {
            return "The hay loft doors do not fit in the gable. Lower the hay loft door " +
                   "height or width, or use a steeper pitch or a taller eave.";
        }

        var mainDoors = BarnMainDoors(b);
        // Any hay door within 0.6 × b.K of a main door on the same face, in both u and z, is
        // refused.
        if (BarnHayDoors(b).Any(hay => mainDoors.Any(o => TooClose(hay, o, 0.6 * b.K))))
        {
            return "A hay loft door is too close to the main door on the same gable. " +
                   "Raise the hay loft door, lower the main door, or turn one off.";
        }

        // Entry door and window heights must leave 0.3 below the eave.
        if (v.B("entryDoor") && v.N("entryH") > eave - SlideOverlap)
        {
            return "The entry door is too tall for the walls. Lower the door height or raise the eave height.";
        }

        if (v.B("entryDoor") && EntryInset + v.N("entryW") + SlideOverlap > depth)
        {
            return "The entry door is too wide for the left wall. Make the barn longer or use a narrower entry door.";
        }

        if (v.B("windows") && v.N("sillH") + v.N("windowH") > eave - SlideOverlap)
        {
            return "The windows do not fit below the eave. Lower the sill or window height, or raise the eave height.";
        }

        // The spacing must exceed the window width by 0.3, so neighbouring bays never touch.
        if (v.B("windows") && v.N("windowW") + SlideOverlap > v.N("bayW"))
        {
            return "The window spacing is too close for the window width.";
        }

        // The recess must stay under half the shorter side; hollow walls also limit it to the wall
        // thickness.
        if (v.N("recess") >= Math.Min(width, depth) / 2)
        {
            return "The window recess is too deep for this footprint.";
        }

        if (v.B("hollow") && v.N("recess") > v.N("wallT"))
        {
            return "With hollow walls, the window recess cannot be deeper than the wall thickness.";
        }

        // Glazing bars may use at most 80% of the depth they sit in: the wall thickness when the
        // walls are hollow, otherwise the recess. With defaults: 0.09 ≤ 0.8 × 0.3 = 0.24.
        if (v.B("glazing") &&
            v.N("glazeD") > 0.8 * (v.B("hollow") ? v.N("wallT") : v.N("recess")))
        {
            return "The muntin and mullion depth is too deep for the window opening. Use a " +
                   "smaller depth, or a thicker wall or deeper recess.";
        }

        // Leaves at least 0.5 of interior between opposite hollow walls.
        if (v.B("hollow") && 2 * v.N("wallT") + 0.5 > Math.Min(width, depth))
        {
            return "The walls are too thick for this footprint.";
        }

        if (v.B("cupola") && v.S("roof") == "shed")
        {
            return "A cupola needs a roof with a ridge. Turn off the cupola or choose a different roof.";
        }

        // The cupola must be narrower than half the shorter side.
        if (v.B("cupola") && v.N("cupolaW") >= Math.Min(width, depth) / 2)
        {
            return "The cupola is too wide for this barn.";
        }

        var entry = BarnEntry(b);
        // Counts the parts the build would actually create, using the same part functions BarnBody
        // calls. That way the limit is checked before any mesh work starts.
        int parts =
            BarnWindows(b).Sum(h => HoleParts(b, h).Count) +
            (entry == null ? 0 : HoleParts(b, entry).Count) +
            BarnMainDoors(b).Sum(d => MainDoorParts(b, d).Count) +
            BarnHayDoors(b).Sum(d => HayDoorParts(b, d).Count);
        if (parts > MaxWindowParts)
        {
            return $"Too many window parts for one build ({parts}, limit {MaxWindowParts}). " +
                   "Use wider window spacing, fewer grid panes, or a shorter barn.";
        }

        return null;
    }

    // The whole barn as one mesh: the body box (hollowed if asked) with its openings cut, the
    // window and door parts, the roof with the hay loft doors cut through, and the cupola.
    private static EditMesh BarnBody(GenValues v)
    {
        var b = BarnSpec(v);
        // The interior cut stops at the roof base, so a slab of SlideOverlap × b.K is left under
        // the roof. It starts at −b.K so the bottom face is cut clean through, leaving walls of
        // thickness t.
        double zb = RoofBase(b);
        var body = BoxMesh(System.Numerics.Vector3.Zero, V3(b.W, b.D, b.H));
        if (b.On("hollow"))
        {
            double t = b.M("wallT");

            // Open the base so the interior is real, walk-in space.
            body = Carve(body, [BoxMesh(V3(t, t, -b.K), V3(b.W - t, b.D - t, zb))],
                "the barn interior");
        }

        var mainDoors = BarnMainDoors(b);
        var entry = BarnEntry(b);
        var windows = BarnWindows(b);
        // Windows, main doors, hay doors and the entry door are all cut from the body in one
        // CutHoles call.
        var holes = new List<WallHole>(windows);
        holes.AddRange(mainDoors);
        var hayDoors = BarnHayDoors(b);
        holes.AddRange(hayDoors);
        if (entry != null)
        {
            holes.Add(entry);
        }

        var parts = new List<Tm> { CutHoles(body, holes, b) };
        foreach (var h in windows)
        {
            parts.AddRange(HoleParts(b, h));
        }

        if (entry != null)
        {
            parts.AddRange(HoleParts(b, entry));
        }

        foreach (var d in mainDoors)
        {
            parts.AddRange(MainDoorParts(b, d));
        }

        foreach (var d in hayDoors)
        {
            parts.AddRange(HayDoorParts(b, d));
        }

        // The gable triangles above the eave belong to the roof prism, so the hay door openings
        // are cut again through the roof solid. The cutters run from b.K past the overhang to the
        // hole depth.
        var roofSolid = BarnRoofSolid(b, zb, out double ridge);
        var solidOpen = Carve(roofSolid,
            hayDoors.Select(h => Prism(h.F, HoleRing(h, 0), -b.K - b.M("overhang"), b.HoleDepth)).ToList(),
            "the hay loft doors");
        parts.Add(solidOpen);

        // The cupola pokes through the roof, so no roof carve.
        if (b.On("cupola"))
        {
            parts.AddRange(CupolaParts(b, ridge));
        }

        // All parts are unioned into one mesh; a failed union throws instead of returning a
        // partial model.
        var joined = UnionParts(parts, true, 0.02) ??
                     throw new InvalidOperationException("Could not join the barn parts.");
        return Finish(joined.P, joined.I, 30f);
    }

    // A spec whose wall height is the eave height.
    private static BuildSpec BarnSpec(GenValues v)
    {
        // b0 is built with height 0 only to read eaveH through M. That value becomes the real
        // spec's wall height.
        var b0 = new BuildSpec(v, 0);
        return new BuildSpec(v, b0.M("eaveH"));
    }

    // The roof's base, sunk SlideOverlap into the walls so roof and walls overlap.
    private static double RoofBase(BuildSpec b) => b.H - SlideOverlap * b.K;

    /// <summary>
    /// Pitch is capped at 55 degrees, converted to radians, and turned into a rise per unit run; 30
    /// degrees gives about 0.577.
    /// </summary>
    private static double BarnSlope(BuildSpec b) =>
        Math.Tan(Math.Min(b.V.N("pitch"), 55) * Math.PI / 180);

    // The roof solid for the chosen style, built around the origin and then moved over the
    // footprint's center; ridge returns the roof's peak height.
    private static Tm BarnRoofSolid(BuildSpec b, double zb, out double ridge)
    {
        // Every profile is built centred on the origin; the final translation places it over the
        // footprint centre. RoofTopAt relies on this by taking x relative to the centre.
        double zt = b.H;
        double hw = b.W / 2 + b.M("overhang");
        double back = b.D / 2 + b.M("overhang");
        double slope = BarnSlope(b);
        Tm built;
        switch (b.S("roof"))
        {
            case "gable":
                {
                    double ovh = b.M("overhang");
                    // The gable roof is built with the end and ridge frames swapped and then
                    // rotated 90 degrees about Z. Its peak is the eave plus the half span
                    // (overhang included) times the slope; with width 12, overhang 0.5 and 30
                    // degrees that is about 3.75 above the eave.
                    double ridgeX = b.W / 2 + ovh;
                    built = GableRoof(EndFrame, RidgeFrame, b.D / 2, ridgeX, b.D / 2 + ovh, zb, zt, slope, ovh)
                        .Xf(System.Numerics.Matrix4x4.CreateRotationZ((float)(Math.PI / 2)));
                    ridge = zt + ridgeX * slope;
                    break;
                }
            case "gambrel":
                // Gambrel, shed and monitor profiles are extruded over the full depth plus
                // overhang at both ends. Their peak is the profile's highest y.
                var g = Gambrel(hw, zb, zt, slope);
                ridge = g.Max(p => p.Y);
                built = Prism(RidgeFrame, g, -back, back);
                break;
            case "shed":
                // Shed roofs cap the pitch at 15 degrees, not 55.
                var s = ShedProfile(hw, zb, zt, Math.Tan(Math.Min(b.V.N("pitch"), 15) * Math.PI / 180));
                ridge = s.Max(p => p.Y);
                built = Prism(RidgeFrame, s, -back, back);
                break;
            case "monitor":
                // The raised section is sunk one frame width into the lower roof, so the two
                // prisms overlap and union into one solid.
                var (hump, sash) = MonitorProfiles(hw, zb, zt, slope, BarnFrameW * b.K);
                ridge = sash.Max(p => p.Y);
                built = UnionParts([Prism(RidgeFrame, hump, -back, back),
                    Prism(RidgeFrame, sash, -back, back)],
                    false, 0.02) ?? throw new InvalidOperationException("Could not build the roof.");
                break;
            case "hip":
                // Where a gable prism along each axis meets the other.
                ridge = zt + Math.Min(hw, back) * slope;
                built = Meet(Prism(RidgeFrame, Gable(hw, zb, zt, hw * slope), -back, back),
                             Prism(EndFrame, Gable(back, zb, zt, back * slope), -hw, hw));
                break;
            default:
                throw new InvalidOperationException($"Unknown roof style '{b.S("roof")}'.");
        }

        return built.Xf(System.Numerics.Matrix4x4.CreateTranslation((float)(b.W / 2), (float)(b.D / 2), 0));
    }

    // The monitor roof's two profiles: the low-pitched lower roof (15 degrees) and the raised
    // center section on top of it, sunk by sink into the lower roof.
    private static (List<Vector2> hump, List<Vector2> sash) MonitorProfiles(
        double hw, double zb, double top, double s, double sink)
    {
        // With hw 6.5: knuckle is 1.95, the lower roof rises 4.55 × tan 15° ≈ 1.22 to the hump,
        // and the vertical sash adds 0.6 × 1.95 ≈ 1.17 before the top pitch.
        double knuckle = SlideOverlap * hw;
        double yHump = top + (hw - knuckle) * Math.Tan(15 * Math.PI / 180);
        double yRidge = yHump + 0.6 * knuckle;
        var hump = new List<Vector2>
        {
            P2(-hw, zb), P2(hw, zb), P2(hw, top), P2(knuckle, yHump), P2(-knuckle, yHump), P2(-hw, top),
        };
        // The sash starts sink below the hump top so it overlaps the lower roof. RoofTopAt passes
        // 0 because it only needs the upper edge.
        var sash = new List<Vector2>
        {
            P2(-knuckle, yHump - sink), P2(knuckle, yHump - sink), P2(knuckle, yRidge),
            P2(0, yRidge + knuckle * s), P2(-knuckle, yRidge),
        };
        return (hump, sash);
    }

    // The cupola: a box set down into the roof at the ridge, capped by a small hip roof made
    // where two gable prisms meet. ridge is the barn's peak.
    private static List<Tm> CupolaParts(BuildSpec b, double ridge)
    {
        double mult = b.K;
        double halfW = b.M("cupolaW") / 2;
        double cx = b.W / 2, cy = b.D / 2;
        // The roof at half the cupola width from the ridge is halfW × slope lower, so the box
        // starts a frame width below that and is buried in the roof. With cupola width 1.2 at 30
        // degrees, that is 0.55 below the ridge.
        double baseZ = ridge - halfW * BarnSlope(b) - BarnFrameW * mult;
        double doorZ = ridge + 0.5 * b.M("cupolaH");
        double topZ = ridge + b.M("cupolaH");
        var box = BoxMesh(V3(cx - halfW, cy - halfW, baseZ), V3(cx + halfW, cy + halfW, doorZ));
        // The cap profile starts a door-frame width below the box top, so the cap and box overlap.
        var bigProfile = new List<Vector2>
            { P2(-halfW, doorZ - DoorFrameW * mult), P2(halfW, doorZ - DoorFrameW * mult), P2(0, topZ) };
        var saddle = Meet(
            Prism(RidgeFrame, bigProfile, -halfW, halfW),
            Prism(EndFrame, bigProfile, -halfW, halfW))
            .Xf(System.Numerics.Matrix4x4.CreateTranslation((float)cx, (float)cy, 0));
        return [box, saddle];
    }

    private static List<WallHole> BarnMainDoors(BuildSpec b)
    {
        var holes = new List<WallHole>();
        var faces = WallFaces(b);
        for (int i = 0; i < MainDoorKeys.Length; i++)
        {
            if (!b.On(MainDoorKeys[i]))
            {
                continue;
            }

            // Each door is centred on its face: on a 12-long face a 3.6 door runs from u 4.2 to
            // 7.8, starting at the ground.
            double hw = b.M("mainDoorW") / 2, span = faces[i].Length / 2;
            holes.Add(new WallHole(faces[i].F, "rect", span - hw, span + hw, 0,
                b.M("mainDoorH"), true, false, false, false));
        }

        return holes;
    }

    // The small entry door on the left wall, EntryInset in from that wall's far end.
    private static WallHole? BarnEntry(BuildSpec b)
    {
        if (!b.On("entryDoor"))
        {
            return null;
        }

        // faces[2] is the left wall in WallFaces order, and the door's right edge sits EntryInset
        // in from the wall's far end.
        double right = b.D - EntryInset * b.K;
        return new WallHole(WallFaces(b)[2].F, "rect", right - b.M("entryW"), right, 0,
            b.M("entryH"), true, false, false, false);
    }

    // The hay loft doors, centered in the front and back gables with their tops just under
    // the roof.
    private static List<WallHole> BarnHayDoors(BuildSpec b)
    {
        var holes = new List<WallHole>();
        var faces = WallFaces(b);
        double hw = b.M("hayW") / 2, h = b.M("hayH");
        for (int i = 0; i < HayDoorKeys.Length; i++)
        {
            if (!b.On(HayDoorKeys[i]))
            {
                continue;
            }

            // All hay doors share one top height, because HayDoorTop depends only on the roof and
            // door width.
            double span = faces[i].Length / 2, top = HayDoorTop(b);
            holes.Add(new WallHole(faces[i].F, "rect", span - hw, span + hw,
                top - h, top, false, false, false, false));
        }

        return holes;
    }

    // The highest top a hay loft door can have: the lowest roof point, sampled across the
    // door's half-width and frame, less two frame widths.
    private static double HayDoorTop(BuildSpec b)
    {
        // Samples 21 points from the centre (x = 0) out to the half-width plus a frame. The lowest
        // roof height among them bounds the door, whatever the roof shape.
        double hw = b.M("hayW") / 2 + BarnFrameW * b.K;
        double minTop = double.MaxValue;
        for (int i = 0; i <= 20; i++)
        {
            minTop = Math.Min(minTop, RoofTopAt(b, hw * i / 20.0));
        }

        return minTop - BarnFrameW * b.K - BarnFrameW * b.K;
    }

    // The barn roof's surface height at an x (the roof styles hip and shed never carry
    // hay doors).
    private static double RoofTopAt(BuildSpec b, double x)
    {
        double zb = RoofBase(b);
        double zt = b.H;
        double hw = b.W / 2 + b.M("overhang");
        double slope = BarnSlope(b);
        var parts = new List<List<Vector2>>();
        // Gable, hip and shed all fall to the default gable profile; monitor takes the higher of
        // its two profiles at x.
        switch (b.S("roof"))
        {
            case "gambrel":
                parts.Add(Gambrel(hw, zb, zt, slope));
                break;
            case "monitor":
                var (hump, sash) = MonitorProfiles(hw, zb, zt, slope, 0);
                parts.Add(hump);
                parts.Add(sash);
                break;
            default:
                parts.Add(Gable(hw, zb, zt, hw * slope));
                break;
        }

        return parts.Max(p => ProfileTop(p, x));
    }

    // The highest point of the polygon's edges at x.
    private static double ProfileTop(List<Vector2> ring, double x)
    {
        // Returns double.MinValue when no edge spans x.
        double top = double.MinValue;
        for (int j = 0; j < ring.Count; j++)
        {
            var a = ring[j];
            var c = ring[(j + 1) % ring.Count];
            if (x < Math.Min(a.X, c.X) || x > Math.Max(a.X, c.X))
            {
                continue;
            }

            // A vertical edge gives its higher endpoint; otherwise y is interpolated along the
            // edge. For an edge from (0,10) to (6,7) at x = 3, that gives 8.5.
            double y = a.X == c.X ? Math.Max(a.Y, c.Y) : a.Y + (c.Y - a.Y) * (x - a.X) / (c.X - a.X);
            top = Math.Max(top, y);
        }

        return top;
    }

    // Windows on the two side walls, one per bay along the depth, skipping any that come too
    // close to a door.
    private static List<WallHole> BarnWindows(BuildSpec b)
    {
        var holes = new List<WallHole>();
        if (!b.On("windows"))
        {
            return holes;
        }

        double clear = SlideOverlap * b.K;
        var faces = WallFaces(b);
        var mainDoors = BarnMainDoors(b);
        // Hay doors and the entry door join the main doors here, so windows keep clear of every
        // opening.
        mainDoors.AddRange(BarnHayDoors(b));
        var entry = BarnEntry(b);
        if (entry != null)
        {
            mainDoors.Add(entry);
        }

        double ww = b.M("windowW"), sill = b.M("sillH");
        double wz1 = sill + b.M("windowH");
        // The 1e-6 stops an exact multiple that divides just short of a whole number from losing a
        // bay. With a depth of 18 and spacing 3 this gives 6 bays, centred at 1.5, 4.5, and so on
        // to 16.5.
        int bays = (int)Math.Floor(b.D / b.M("bayW") + 1e-6);
        // Sides 2 and 3 are the left and right walls.
        for (int side = 2; side <= 3; side++)
        {
            for (int k = 0; k < bays; k++)
            {
                double u = b.D * (k + 0.5) / bays;
                var win = new WallHole(faces[side].F, "rect", u - ww / 2, u + ww / 2, sill, wz1,
                    false, false, false, false);
                if (!mainDoors.Any(o => TooClose(win, o, clear)))
                {
                    holes.Add(win);
                }
            }
        }

        return holes;
    }

    /// <summary>
    /// Two holes are too close when they share a face and their u- and z-ranges overlap after each
    /// is widened by margin. For example, a window ending at u 5.0 and a door starting at 5.2 clash
    /// with margin 0.3 if their heights also overlap.
    /// </summary>
    private static bool TooClose(WallHole a, WallHole o, double margin) =>
        a.F == o.F && a.U0 < o.U1 + margin && o.U0 < a.U1 + margin &&
        a.Z0 < o.Z1 + margin && o.Z0 < a.Z1 + margin;

    // A main door's parts: two posts and a header around the opening, then the leaves (with
    // X-braces if asked) and either the sliding door's top and bottom rails or the swing
    // door's sill and center stile.
    private static List<Tm> MainDoorParts(BuildSpec b, WallHole h)
    {
        var fr = h.F;
        bool sliding = b.S("mainDoorType") == "sliding";
        double mult = b.K;
        double pw = BarnFrameW * mult, dfw = DoorFrameW * mult;
        double bh = BraceW * mult;
        double wc = (h.U0 + h.U1) / 2;
        double wz1 = h.Z1, fzTop = wz1 + dfw;
        // Sliding doors push the posts out by SlideOverlap so the leaves, which extend that far
        // past the opening, fit between them.
        double y = sliding ? SlideOverlap * mult : 0;
        bool xb = b.On("xBrace");
        var parts = new List<Tm>
        {
            // The posts either side, reaching up past the header, and the header itself.
            FBox(fr, h.U0 - y - pw, h.U0 - y, 0, wz1 + pw, -0.12 * mult, 0.05 * mult),
            FBox(fr, h.U1 + y, h.U1 + y + pw, 0, wz1 + pw, -0.12 * mult, 0.05 * mult),
            FBox(fr, h.U0, h.U1, wz1, wz1 + pw, -0.12 * mult, 0.05 * mult),
        };
        if (b.S("mainDoorType") == "sliding")
        {
            double ly0 = -0.14 * mult, ly1 = -0.06 * mult;
            double dfwr = DoorFrameW * mult;
            double slideOv = SlideOverlap * mult;
            // Each leaf reaches past the centre by a frame width, so the two overlap by 2 × dfwr
            // in the middle. Both rise a frame width above the opening.
            var leaves = new (double a, double c)[]
            {
                (h.U0 - slideOv, wc + dfwr), (wc - dfwr, h.U1 + slideOv),
            };
            foreach (var (a, c) in leaves)
            {
                parts.Add(FBox(fr, a, c, 0, fzTop, ly0, ly1));
                if (xb)
                {
                    // Braces sit in the 0.06 just outside the leaf, from −0.2 to −0.14 (× mult).
                    parts.AddRange(BraceLeaf(fr, a, c, 0, fzTop, ly0 - 0.06 * mult, ly0, bh / 2));
                }
            }

            // The top rail starts 0.05 above the opening, below the leaf tops, and the bottom rail
            // starts at the ground. Both reach back to the leaves' rear face, so rails and leaves
            // union together.
            parts.Add(FBox(fr, h.U0 - slideOv, h.U1 + slideOv, wz1 + 0.05 * mult,
                wz1 + BarnFrameW * mult, -0.2 * mult, ly1));
            parts.Add(FBox(fr, h.U0 - slideOv, h.U1 + slideOv, 0, 0.15 * mult,
                -0.2 * mult, ly1));
        }
        else
        {
            double ly0 = -0.06 * mult, ly1 = 0.04 * mult;
            double lw = 0.12 * mult;
            // Swing doors get a sill across the opening. Their leaves overhang the outer edges by
            // 0.02 and leave a gap of lw at the centre, which the centre stile fills at a deeper
            // position.
            parts.Add(FBox(fr, h.U0, h.U1, 0, pw, -0.12 * mult, 0.05 * mult));
            var leaves = new (double a, double c)[]
            {
                (h.U0 - 0.02 * mult, wc - lw / 2), (wc + lw / 2, h.U1 + 0.02 * mult),
            };
            foreach (var (a, c) in leaves)
            {
                parts.Add(FBox(fr, a, c, 0, fzTop, ly0, ly1));
                if (xb)
                {
                    parts.AddRange(BraceLeaf(fr, a, c, 0, fzTop, ly0 - 0.06 * mult, ly0, bh / 2));
                }
            }

            parts.Add(FBox(fr, wc - lw / 2, wc + lw / 2, 0, fzTop, -0.1 * mult, ly1));
        }

        return parts;
    }
}
