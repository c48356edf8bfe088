/*
 * Builds railroad depots, sheds and small stations on the shared store building code, and fills
 * the dialog with a named design's choices. RailroadPreset starts from every field's blank
 * default, lays the shared plain look over it, then lays the chosen design's overrides on top, so
 * later layers win. RailroadBody, RailroadRoof and ValidateRailroad each pass the raw choices
 * through RailroadHidden first, so all three work from the same spec and footprint. The body and
 * the detached roof both build the roof at the same height, so the roof opening cut into the body
 * lines up with the roof piece. ValidateRailroad returns a message for the first choice that
 * cannot be built, or null.
 */
using System.Collections.Generic;
using System.Linq;

namespace lorveTra;

public static partial class Generators
{
    // --- Railroad depot: the building-spec engine, with presets ---
    //
    // One generator builds every railroad depot, shed and small station
    // from a list of choices. Each named type copies the choices of one
    // design into the dialog, so the clamps, size limits and wall holes
    // behave exactly as they do when you choose the values yourself.
    // Switching Type to Custom gives full control from that moment.

    /// <summary>Original station designs. Each one sets the choices
    /// that produce it; once copied in, the dialog works exactly as
    /// for a Custom depot.</summary>
    private static IReadOnlyDictionary<string, object>? RailroadPreset(string key, string type)
    {
        // Only a change of the "type" choice yields a preset; for any other key the method returns
        // null and produces no set of choices.
        if (key != "type") return null;
        // Any type name not listed in RailroadTypeOverrides gives null, so no preset is produced
        // for it either.
        var typed = RailroadTypeOverrides(type);
        if (typed == null) return null;
        var result = new Dictionary<string, object>();
        // Every field is first reset to its blank default, so no value from the previous design
        // survives. A choice field's DefaultValue is an index into its options, and the option's
        // Value is stored: a default of 2 stores the third option's Value. A check field becomes a
        // bool that is true for any nonzero default.
        foreach (var field in RailroadFields())
            result[field.Key] = field.Kind switch
            {
                GenKind.Choice => field.Options[(int)field.DefaultValue].Value,
                GenKind.Check => field.DefaultValue != 0,
                _ => field.DefaultValue,
            };
        // These four keys are dropped so the result carries no value for them: the type itself,
        // the scale, the custom ratio and the minimum feature size are not part of any design.
        result.Remove("type");
        result.Remove("scale");
        result.Remove("customRatio");
        result.Remove("minFeature");
        // The order of the two loops sets precedence. The plain look overwrites the blank
        // defaults, and the design's own overrides overwrite both: if both set "canopy", the
        // design's value is the one returned.
        foreach (var (k, v) in RailroadPlain)
            result[k] = v;
        foreach (var (k, v) in typed)
            result[k] = v;
        return result;
    }

    /// <summary>Per-design overrides on top of the blank defaults and
    /// the shared plain look. Anything not listed keeps its blank
    /// default, so a preset can be as bare or as decked out as the
    /// design needs.</summary>
    private static Dictionary<string, object>? RailroadTypeOverrides(string type)
    {
        // Each design lists only the keys it changes, with numbers, strings and bools matching the
        // dialog's own fields. A name not matched here returns null, which RailroadPreset passes
        // on as no preset.
        return type switch
        {
            // A small country depot: a raised foundation, a platform
            // along the entrance side and a canopy over it.
            "countryStation" => Ov(
                "foundation", 0.9,
                "platform", "front", "platformW", 18, "platformD", 3, "platformH", 0.9,
                "canopy", "front", "canopyH", 4.3),
            // A Victorian two-story depot: a hip roof, tall arched
            // windows with sills, a double door, a platform and canopy
            // along the front, bands and a deep cornice.
            "victorianStation" => Ov(
                "floors", 2, "width", 28, "depth", 12, "floorHeight", 4.2,
                "foundation", 0.9, "plinthOut", 0.2,
                "roof", "hip", "pitch", 28, "overhang", 0.8,
                "cornice", true, "corniceH", 0.5, "corniceOut", 0.25,
                "bands", true, "bandOut", 0.15,
                "window", "arched", "windowW", 1.4, "windowH", 2.4, "sillH", 0.9,
                "bayW", 3.5, "sills", true, "sillOut", 0.1,
                "platform", "front", "platformW", 26, "platformD", 3, "platformH", 0.9,
                "canopy", "front", "canopyW", 26, "canopyD", 3.6, "canopyH", 4.6,
                "canopyT", 0.3, "canopyCols", 6,
                "entrance", "front", "doubleDoor", true, "doorW", 1.2, "doorH", 2.4,
                "garageBays", 0, "winBack", false),
            // A 1950s suburban stop: one floor, ribbon windows, a flat
            // roof with a parapet and rooftop units, a glass storefront
            // and glass double doors at the entrance, a front platform
            // and an island canopy.
            "modernStation" => Ov(
                "floors", 1, "width", 36, "depth", 14, "floorHeight", 5,
                "foundation", 0.9, "platform", "front", "platformW", 34, "platformD", 4,
                "platformH", 0.9,
                "roof", "flat", "parapet", true, "parapetH", 1.0, "rooftopUnits", 2,
                "window", "ribbon", "windowH", 2.4, "sillH", 0.8, "ribbonSpacing", 2.5,
                "storefront", "front", "storefrontSill", 0.5, "storefrontH", 3.2,
                "canopy", "island", "canopyW", 34, "canopyD", 5, "canopyH", 4.2,
                "canopyT", 0.4, "canopyGap", 2.5, "canopyCols", 7,
                "entrance", "front", "doubleDoor", true, "doorW", 1.4, "doorH", 2.6,
                "glassDoor", true, "garageBays", 0, "winBack", false),
            // A Victorian terminal: a two-story L shape with a gable
            // roof, double-hung windows with sills, a cornice and bands,
            // a front platform, an island canopy and a double door at
            // the entrance.
            "terminalStation" => Ov(
                "shape", "L", "width", 40, "depth", 20, "armW", 14, "armD", 12,
                "floors", 2, "floorHeight", 4.2, "foundation", 0.9,
                "platform", "front", "platformW", 30, "platformD", 4, "platformH", 0.9,
                "roof", "gable", "pitch", 30, "overhang", 0.8,
                "cornice", true, "corniceH", 0.4, "corniceOut", 0.2,
                "bands", true, "bandOut", 0.12,
                "window", "doubleHung", "windowW", 1.3, "windowH", 2.0, "sillH", 0.9,
                "bayW", 3.5, "sills", true, "sillOut", 0.1,
                "canopy", "island", "canopyW", 30, "canopyD", 4, "canopyH", 4.0,
                "canopyT", 0.35, "canopyGap", 2, "canopyCols", 6,
                "entrance", "front", "doubleDoor", true, "doorW", 1.2, "doorH", 2.4,
                "garageBays", 0, "winBack", true),
            // A low freight depot: six sectional truck doors along the
            // front, no windows on the front or back, a gable roof and a
            // door round the back.
            "freightDepot" => Ov(
                "width", 60, "depth", 18, "floorHeight", 6.5, "foundation", 0.4,
                "roof", "gable", "pitch", 24, "overhang", 0.6,
                "window", "framed", "windowW", 1.6, "windowH", 1.6, "sillH", 2.5,
                "bayW", 6, "winFront", false, "winBack", false,
                "garageBays", 6, "garageWall", "front", "garageStyle", "sectional",
                "garageW", 4, "garageH", 4.5, "garagePier", 1.5,
                "entrance", "back", "door", true, "doorW", 1.0, "doorH", 2.2),
            // A long monitor engine house: tall grid-sash windows down
            // both long sides, tall truck doors at both ends, the
            // monitor clerestory running the length of the roof.
            "engineHouse" => Ov(
                "width", 60, "depth", 28, "floorHeight", 9, "foundation", 0.4,
                "roof", "monitor", "pitch", 8, "overhang", 0.5,
                "monitorW", 12, "monitorH", 3,
                "window", "grid", "windowW", 1.8, "windowH", 3.0, "sillH", 2.2, "bayW", 5,
                "panesX", 3, "panesY", 3,
                "garageBays", 4, "garageWall", "frontBack", "garageStyle", "sectional",
                "garageW", 6, "garageH", 6.2, "garagePier", 3, "winFront", false,
                "winBack", false, "winLeft", true, "winRight", true,
                "entrance", "left", "door", true, "doorW", 1.0, "doorH", 2.2),
            // A little signal tower beside the tracks: ribbon windows on
            // three sides, the door round the back, one truck opening in
            // front, topped by a hip roof.
            "signalBox" => Ov(
                "width", 9, "depth", 8, "floorHeight", 4.6, "foundation", 1.0,
                "roof", "hip", "pitch", 26, "overhang", 0.5,
                "window", "ribbon", "windowH", 2.2, "sillH", 0.6, "ribbonSpacing", 1.0,
                "winLeft", true, "winRight", true, "winFront", true, "winBack", false,
                "door", true, "doorW", 0.9, "doorH", 2.1, "entrance", "back",
                "canopy", "none", "garageBays", 1, "garageWall", "front",
                "bands", false, "cornice", false),
            // A small two-story section-crew house: a steep gable roof,
            // double-hung sashes with sills, a plain front door, and no
            // canopy or truck doors.
            "sectionHouse" => Ov(
                "width", 12, "depth", 8, "floors", 2, "floorHeight", 3.2,
                "foundation", 0.5,
                "roof", "gable", "pitch", 40, "overhang", 0.5,
                "window", "doubleHung", "windowW", 0.9, "windowH", 1.4, "sillH", 0.9,
                "bayW", 5, "sills", true, "sillOut", 0.08,
                "door", true, "doorW", 0.9, "doorH", 2.0, "entrance", "front",
                "winBack", true,
                "canopy", "none", "garageBays", 0),
            // A tiny flat-roofed water-pump station: one floor, framed
            // windows with sills but none at the back, no cornice or
            // bands, a parapet, and one truck opening.
            "pumpHouse" => Ov(
                "width", 7, "depth", 5, "floors", 1, "floorHeight", 3.4,
                "foundation", 0.3,
                "roof", "flat", "parapet", true, "parapetH", 0.6,
                "window", "framed", "windowW", 0.8, "windowH", 1.2, "sillH", 1.4,
                "bayW", 2.5, "sills", true, "sillOut", 0.06,
                "door", true, "doorW", 0.9, "doorH", 2.1, "entrance", "front",
                "winBack", false,
                "canopy", "none", "garageBays", 1, "cornice", false, "bands", false),
            // A one-storey track shed, the opposite of the flat-roofed
            // pump house: gable roof, framed windows down both sides but
            // none on the ends, a single door round the back, and a small
            // truck opening on the front.
            "railsideShed" => Ov(
                "width", 10, "depth", 6, "floors", 1, "floorHeight", 3.2,
                "foundation", 0.3,
                "roof", "gable", "pitch", 25, "overhang", 0.4,
                "window", "framed", "windowW", 0.8, "windowH", 1.0, "sillH", 1.4,
                "bayW", 3, "sills", true, "sillOut", 0.06,
                "winFront", false, "winBack", false, "winLeft", true, "winRight", true,
                "door", true, "doorW", 0.9, "doorH", 2.0, "entrance", "back",
                "doubleDoor", false,
                "garageBays", 1, "garageWall", "front", "garageStyle", "sectional",
                "garageW", 3.2, "garageH", 2.8, "garagePier", 1,
                "canopy", "none", "cornice", false, "bands", false),
            // A four-storey railway office: a flat slab on a low
            // foundation, grid windows with sills, a rooftop unit and a
            // parapet, cornice and bands, a double door at the entrance,
            // and no canopies or garage bays.
            "railwayOffice" => Ov(
                "width", 24, "depth", 12, "floors", 4, "foundation", 0.6,
                "roof", "flat", "parapet", true, "parapetH", 1.0,
                "cornice", true, "corniceH", 0.5, "corniceOut", 0.25,
                "bands", true, "bandOut", 0.12, "rooftopUnits", 1,
                "window", "grid", "windowW", 1.4, "windowH", 1.8, "sillH", 0.9,
                "bayW", 3.2, "panesX", 2, "panesY", 3,
                "sills", true, "sillOut", 0.1,
                "door", true, "doorW", 1.2, "doorH", 2.4, "doubleDoor", true,
                "entrance", "front", "winBack", true,
                "canopy", "none", "garageBays", 0),
            _ => null,
        };
    }

    /// <summary>The depot body: the shell with its openings, platform
    /// and canopy, and the roof or what the detached roof sits on.</summary>
    private static EditMesh RailroadBody(GenValues v)
    {
        // The same preparation runs in RailroadRoof and ValidateRailroad, so the body, the roof
        // and the checks all see the same values.
        v = RailroadHidden(v);
        var b = StoreSpec(v);
        var fp = StoreFootprint(b);
        // The layout places every window, door and garage opening on the footprint. When they do
        // not fit, Problem holds the message, and it is thrown here so nothing half-built is
        // returned.
        var layout = StoreLayoutOf(b, fp);
        if (layout.Problem != null) throw new System.InvalidOperationException(layout.Problem);
        // UnionParts returns null when the wall parts cannot be joined; that null becomes an
        // exception with a readable message.
        var shell = UnionParts(StoreShellParts(b, fp), false, 0.02)
            ?? throw new System.InvalidOperationException("Could not join the walls.");
        // For hollow buildings the interior is carved out before any openings are cut, so the
        // holes pass through the remaining wall thickness.
        if (b.On("hollow"))
            shell = Carve(shell, StoreCavity(b, fp), "the building interior");
        // Windows, doors and garage openings are gathered into one list, so the shell is cut by
        // all of them in a single step.
        var holes = layout.Windows.Concat(layout.Doors).Concat(layout.Garage).ToList();
        var parts = new List<Tm>
        {
            CutHoles(shell, holes, b),
        };
        // Windows and doors get their added parts from HoleParts. Garage openings go through
        // GarageParts instead, told whether the opening is listed in GarageOpen.
        foreach (var h in layout.Windows.Concat(layout.Doors))
            parts.AddRange(HoleParts(b, h));
        foreach (var h in layout.Garage)
            parts.AddRange(GarageParts(b, h, layout.GarageOpen.Contains(h)));
        // The platform and canopy are added as loose parts and joined with everything else in the
        // final union.
        parts.AddRange(RailroadPlatform(b));
        parts.AddRange(StoreCanopy(b));
        if (!b.On("detachRoof"))
        {
            // An attached roof is built SlideOverlap times K below the wall tops, so it sinks into
            // the walls and the union has overlapping volume to join.
            parts.AddRange(FactoryRoofParts(b, fp, b.H - SlideOverlap * b.K));
        }
        else if (DeckRoof(b))
        {
            // A deck roof stays on the body as a rim. The whole roof is built at the same lowered
            // height RailroadRoof uses, then the centre is carved away by a prism over the
            // footprint shrunk by DeckInset. The prism runs from 0.4 K below the wall top to 30 K
            // above it.
            var roofParts = UnionParts(
                FactoryRoofParts(b, fp, b.H - SlideOverlap * b.K), false, 0.02)
                ?? throw new System.InvalidOperationException("Could not build the roof.");
            parts.Add(Carve(roofParts, new List<Tm>
            {
                StorePrism(StoreOffset(fp, -DeckInset(b)), b.H - 0.4 * b.K, b.H + 30 * b.K, null),
            }, "the roof opening"));
            // A hollow building has no solid core under the deck, so posts are added inside the
            // inner wall line. They run from DeckPostBase up to the wall top to hold the detached
            // deck piece.
            if (b.On("hollow"))
                parts.AddRange(DeckPosts(StoreOffset(fp, -b.M("wallT")),
                    b.M("pylonW"), DeckPostBase(b), b.H));
        }
        else if (b.On("pegs"))
        {
            // The body gets the key blocks in their body form (false); RailroadRoof carves the
            // matching sockets with the same call in roof form (true).
            parts.AddRange(StoreKeyBlocks(b, fp, false));
        }
        // Every part is joined into one mesh; a failed join is reported rather than returning
        // loose pieces.
        var body = UnionParts(parts, false, 0.02) ?? throw new System.InvalidOperationException(
            "Could not join the building parts.");
        return Finish(body.P, body.I, 30.0f, null, false);
    }

    /// <summary>The detached roof, or null when the roof stays on the
    /// body. A deck roof is trimmed to the piece that fits inside the
    /// walls; any other roof is seated at the wall tops, with sockets
    /// for the tabs when they are on.</summary>
    private static EditMesh? RailroadRoof(GenValues v)
    {
        // The roof is prepared from the same values as the body so its footprint and height match
        // the opening or wall tops on the body.
        v = RailroadHidden(v);
        var b = StoreSpec(v);
        // With the roof kept on the body there is no separate piece, so null is returned.
        if (!b.On("detachRoof")) return null;
        var fp = StoreFootprint(b);
        if (DeckRoof(b))
        {
            // The deck piece comes from the same lowered roof as the body's rim. Its prism is
            // inset by DeckInset plus pegFit, one pegFit further in than the body's opening, which
            // leaves that clearance all round. If DeckInset gives 1 and pegFit gives 0.2, the
            // opening edge sits 1 in from the footprint and the piece's edge 1.2 in. The prism
            // starts at the wall top rather than 0.4 K below.
            var roof = Meet(UnionParts(
                FactoryRoofParts(b, fp, b.H - SlideOverlap * b.K), false, 0.02)
                ?? throw new System.InvalidOperationException("Could not build the roof."),
                StorePrism(StoreOffset(fp, -(DeckInset(b) + b.M("pegFit"))), b.H, b.H + 30 * b.K, null));
            return Finish(roof.P, roof.I, 30.0f, null, false);
        }
        else
        {
            // A roof that is not a deck is built right at the wall top, without the SlideOverlap
            // drop used for the attached roof.
            var seated = UnionParts(FactoryRoofParts(b, fp, b.H), false, 0.02)
                ?? throw new System.InvalidOperationException("Could not build the roof.");
            var roof = SeatRoof(seated, b.H);
            // Sockets are carved with the roof form of the same key blocks the body adds as tabs,
            // so each tab has a matching socket.
            if (b.On("pegs"))
                roof = Carve(roof, StoreKeyBlocks(b, fp, true),
                    "the roof sockets");
            return Finish(roof.P, roof.I, 30.0f, null, false);
        }
    }

    /// <summary>The platform: a slab from the ground up to its height,
    /// centred on the width. A front platform reaches just into the
    /// wall; any other stands off by the platform gap.</summary>
    private static List<Tm> RailroadPlatform(BuildSpec b)
    {
        // With no platform the list stays empty, and the body union gets nothing extra.
        var parts = new List<Tm>();
        var style = b.S("platform");
        if (style == "none") return parts;
        double k = b.K;
        double platformW = b.M("platformW");
        double platformD = b.M("platformD");
        double hp = b.M("platformH");
        // The platform is centred on the building width. If b.W is 28 and platformW gives 26, the
        // slab runs from x 1 to x 27.
        double rx0 = (b.W - platformW) / 2;
        double rx1 = rx0 + platformW;
        bool atFront = style == "front";
        // A front platform reaches DoorFrameW times K past the front face into the wall, so it
        // joins the body. Any other style stops short of the face by the platform gap, and both
        // kinds sit on the negative-y side of the front wall.
        double ry1 = atFront ? DoorFrameW * k : -b.M("platformGap");
        // Tracing a depth of 3: a front platform spans y from -3 to the frame depth. With a gap of
        // 1, any other style spans y from -4 to -1. Either way the slab rises from the ground at z
        // 0 to the platform height.
        double ry0 = (atFront ? 0 : -b.M("platformGap")) - platformD;
        parts.Add(BoxMesh(V3(rx0, ry0, 0), V3(rx1, ry1, hp)));
        return parts;
    }

    /// <summary>Checks on top of the shared store checks.</summary>
    private static string? ValidateRailroad(GenValues v)
    {
        // The same preparation as the body and roof is used, plus StorePrinted, so the checks
        // match what would actually be built.
        v = RailroadHidden(v);
        v = StorePrinted(v);
        var b = new BuildSpec(v) { Min = v.N("minFeature") };
        double k = b.K;
        double W = v.N("width"), D = v.N("depth");
        double armW = v.N("armW"), armD = v.N("armD");
        // The clear height of a floor is the floor height minus the door frame, minus whichever
        // takes more room: the doubled band projection or the cornice height. With floorHeight
        // 4.2, bandOut 0.15 and corniceH 0.5, the cornice's 0.5 is subtracted instead of 0.3.
        double clear = v.N("floorHeight") - DoorFrameW
            - System.Math.Max(v.B("bands") ? 2 * v.N("bandOut") : 0,
                              v.B("cornice") ? v.N("corniceH") : 0);
        // thinWing is the narrowest span of the footprint: the smaller of width and depth for a
        // plain block, and the smaller arm size for shaped footprints.
        double thinWing = System.Math.Min(W, D);
        switch (v.S("shape"))
        {
            // Each guarded case is tried before its plain case, so an oversized shape returns its
            // message before thinWing is changed. The terminal preset passes: armW 14 is under 40
            // - 1 and armD 12 under 20 - 1, and thinWing becomes 12.
            case "L" when armW >= W - 1.0 || armD >= D - 1.0:
                return "The L-shape wings are too big for the width and depth. Use narrower or shallower wings.";
            case "L":
                thinWing = System.Math.Min(armW, armD);
                break;
            case "T" when armW >= W - 2.0 || armD >= D - 1.0:
                return "The T-shape wings are too big for the width and depth. Use a narrower stem or a shallower bar.";
            case "T":
                thinWing = System.Math.Min(armW, armD);
                break;
            // A U has two arms across the width, so twice the arm width plus 2 must stay below the
            // width.
            case "U" when 2 * armW + 2.0 >= W || armD >= D - 1.0:
                return "The U-shape arms are too big for the width and depth. Use narrower arms or a shallower back bar.";
            case "U":
                thinWing = System.Math.Min(armW, armD);
                break;
        }
        // Two walls plus 0.5 must fit in the narrowest span; with thinWing 12 the wall thickness
        // may be at most 5.75.
        if (v.B("hollow") && 2 * v.N("wallT") + 0.5 > thinWing)
            return "The walls are too thick for this footprint.";
        if (v.B("hollow") && v.N("recess") > v.N("wallT"))
            return "With hollow walls, the window recess cannot be deeper than the wall thickness.";
        if (v.N("recess") >= thinWing / 2)
            return "The window recess is too deep for this footprint.";
        // Muntin depth is limited to 80% of the depth the window opening actually has: the wall
        // thickness for hollow walls, the recess otherwise.
        if (v.B("glazing") && v.N("glazeD") > 0.8
            * (v.B("hollow") ? v.N("wallT") : v.N("recess")))
            return "The muntin and mullion depth is too deep for the window opening. Use a smaller depth, or a thicker wall or deeper recess.";
        // The cornice projection counts twice, once for each side, and must stay under half the
        // narrowest span.
        if (v.B("cornice") && v.N("corniceOut") * 2 >= thinWing / 2)
            return "The cornice is too deep for this footprint.";
        string window = v.S("window");
        if (window == "arched" && v.N("windowH") < v.N("windowW") / 2)
            return "Arched windows need a height of at least half their width.";
        bool anyWindow = v.B("winLeft") || v.B("winRight") || v.B("winFront") || v.B("winBack");
        // A round window uses its width as its height; every other kind uses the window height.
        // Sill plus that height must fit in the clear height.
        double topHeight = v.N("sillH")
            + (window == "round" ? v.N("windowW") : v.N("windowH"));
        // The window check is skipped when no wall has windows, so a windowless building is not
        // rejected for its window sizes.
        if (anyWindow && topHeight > clear)
            return "Windows do not fit on the floor. Lower the sill or window height, or raise the floor height.";
        if (v.S("storefront") != "none"
            && v.N("storefrontSill") + v.N("storefrontH") > clear)
            return "The storefront glass does not fit on the floor. Lower it or raise the floor height.";
        if (v.B("door") && v.N("doorH") > clear)
            return "The door is too tall for the ground floor. Lower it or raise the floor height.";
        // A back door is checked against the same door height as the main door, with the same
        // message.
        if (v.B("backDoor") && v.N("doorH") > clear)
            return "The door is too tall for the ground floor. Lower it or raise the floor height.";
        if (v.I("garageBays") > 0 && v.N("garageH") > clear)
            return "The dock doors are too tall for the ground floor. Lower them or raise the floor height.";
        if (v.S("canopy") != "none")
        {
            // A canopy thicker than half its height is rejected.
            if (v.N("canopyT") * 2 > v.N("canopyH"))
                return "The canopy is too thick for its clearance.";
            // A front canopy must sit below the top of the ground floor. The Victorian preset
            // passes: canopyH 4.6 is under 0.9 + 4.2 = 5.1.
            if (v.S("canopy") == "front"
                && v.N("canopyH") >= v.N("foundation") + v.N("floorHeight"))
                return "An attached canopy must sit below the first floor. Lower it or raise the floor height.";
        }
        // The small tolerance lets a platform exactly as high as the foundation pass, as in every
        // preset here, where both are 0.9.
        if (v.S("platform") == "front"
            && v.N("platformH") > v.N("foundation") + 1e-9)
            return "An attached platform cannot be higher than the foundation, or it covers the entrance. Lower the platform or raise the foundation.";
        string roof = v.S("roof");
        if (roof == "monitor")
        {
            double mw = v.N("monitorW");
            // Each wing width is divided by K to compare it in the dialog's units, and the monitor
            // plus 1.2 must fit inside every wing.
            foreach (var (_, _, wingW, _) in StoreWings(b))
                if (mw + 1.2 > wingW / k)
                    return "The monitor is too wide for the roof. Use a narrower monitor or a wider building.";
        }
        // These checks apply only to detached roofs with tabs that are not deck roofs, which is
        // the case where RailroadRoof carves sockets.
        if (v.B("detachRoof") && v.B("pegs") && !DeckRoof(b))
        {
            double pw = v.N("pegSize"), fit = v.N("pegFit");
            // The tab and its clearance on both sides must fit within the wall thickness.
            if (pw + 2 * fit >= v.N("wallT"))
                return "The tab thickness plus its clearance must be less than the wall thickness. Use thinner tabs or thicker walls.";
            // The rim is the depth available for a tab: the slide overlap, plus the slab for a
            // flat roof. Tab height plus clearance may use at most 85% of it.
            double rim = SlideOverlap + (roof == "flat" ? v.N("slab") : 0.0);
            if (v.N("pegH") + fit > 0.85 * rim)
                return "The tabs are too tall for the roof edge. Use shorter tabs.";
        }
        // For a hollow deck building, the span inside two walls must take two posts plus 0.5.
        if (DeckRoof(b) && v.B("hollow")
            && thinWing - 2 * v.N("wallT") <
            2 * v.N("pylonW") + 0.5)
            return "The roof support posts are too big for this footprint. Use smaller posts.";
        // The full layout is run here so every placement problem is caught before building, with
        // the same message the build would throw.
        var footprint = StoreFootprint(b);
        var layout = StoreLayoutOf(b, footprint);
        if (layout.Problem != null) return layout.Problem;
        // Each garage door counts 12 parts, except an all-glass door, which counts 4 plus its pane
        // rows and panes; HoleParts gives the count for windows and doors.
        int garagePanes = v.S("garageStyle") == "allGlass" ? 4 + v.I("garagePaneRows") + v.I("garagePanes") : 12;
        int windowParts = layout.Windows.Concat(layout.Doors)
            .Sum(h => HoleParts(b, h).Count) + layout.Garage.Count * garagePanes;
        // The total must not exceed MaxWindowParts, and the message shows both the count and the
        // limit.
        if (windowParts > MaxWindowParts)
            return $"Too many window parts for one build ({windowParts}, limit {MaxWindowParts}). Use wider window spacing, fewer floors, fewer grid panes, or wider ribbon spacing.";
        // Null means every check passed and the depot can be built.
        return null;
    }

    // --- Small business buildings (commerce, gas, auto) ---

    private static (string Key, string Descr)[] StoreTypes => new[]
    {
        ("convenience", "Store - Convenience store"),

        ("cornerStore", "Store - Corner store / bodega (angled corner)"),
        ("mainStreet", "Store - Main Street storefront (2-story)"),
        ("generalStore", "Store - Country general store (porch)"),
        ("falseFront", "Store - Old West false-front store"),
        ("hardware", "Store - Hardware store"),
        ("stripMall", "Store - Strip mall"),
        ("lShopping", "Store - L-shaped shopping center"),
        ("uShopping", "Store - U-shaped courtyard shopping center"),
        ("supermarket", "Store - Supermarket"),
        ("discount", "Store - Discount / dollar store"),
        ("bigBox", "Store - Big-box store"),
        ("department", "Store - Department store (3-story)"),
        ("pharmacy", "Store - Drugstore / pharmacy (corner entrance, drive-thru)"),
        ("roadsideMarket", "Store - Roadside farm market"),
        ("autoParts", "Store - Auto parts store"),
        ("diner", "Restaurant - Diner (railcar style)"),
        ("googieCoffee", "Restaurant - Googie coffee shop (butterfly roof)"),
        ("fastFood", "Restaurant - Fast food with drive-thru"),
        ("fastFoodMansard", "Restaurant - Fast food (1970s mansard roof)"),
        ("driveIn", "Restaurant - Drive-in / carhop stand"),
        ("coffeeKiosk", "Restaurant - Drive-thru coffee kiosk"),
        ("iceCream", "Restaurant - Ice cream / walk-up stand"),
        ("cafe", "Restaurant - Cafe / bistro (angled corner)"),
        ("pizzeria", "Restaurant - Pizzeria"),
        ("familyRestaurant", "Restaurant - Family restaurant (hip roof)"),
        ("tRestaurant", "Restaurant - T-shaped restaurant"),
        ("roadhouse", "Restaurant - Roadhouse / BBQ (porch)"),
        ("steakhouse", "Restaurant - Steakhouse / lodge"),
        ("pub", "Restaurant - Pub / tavern (2-story)"),
        ("gasConvenience", "Gas station - Convenience store with pump canopy"),
        ("gasKiosk", "Gas station - Pay kiosk with island canopy"),
        ("gasHouseCanopy", "Gas station - House with canopy (1920s)"),
        ("gasCottage", "Gas station - English cottage / Tudor"),
        ("gasColonial", "Gas station - Colonial Revival"),
        ("gasMission", "Gas station - Mission Revival"),
        ("gasBox", "Gas station - Box station (1930s)"),
        ("gasStreamline", "Gas station - Streamline Moderne (angled front)"),
        ("gasPagoda", "Gas station - Pagoda kiosk (octagon)"),
        ("gasGoogie", "Gas station - Googie (butterfly roof)"),
        ("gasFullService", "Gas station - Full service with garage bays"),
        ("gasCornerMart", "Gas station - Corner mart (angled corner)"),
        ("gasTruckStop", "Gas station - Truck stop / travel center"),
        ("autoRepair", "Auto - Repair garage"),
        ("quickLube", "Auto - Quick lube (drive-through bays)"),
        ("carWash", "Auto - Car wash tunnel"),
        ("tireShop", "Auto - Tire shop"),
        ("autoDealer", "Auto - Car dealership showroom"),
    };
}
