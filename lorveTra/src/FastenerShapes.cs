/*
 * Lists fastener and linkage shapes in the same way as the extra shapes: each lambda reads v by
 * the position of its ParamDef. The Countersink parameter is an integer from 0 to 1 that becomes a
 * bool through v[4] > 0.5f, so 1 selects the countersunk head. Each thread pitch is limited to
 * 0.2..5.
 */
using System.Collections.Generic;

namespace lorveTra;

// Fastener and linkage parts: a screw recess (a subtractive shape taken out
// of another shape), a hinge-knuckle node, linked rings, and a threaded hex
// bolt and nut.
internal static class FastenerShapes
{
    private static ParamDef P(string name, float def, float min = 0.1f, float max = 1000f) =>
        new(name, def, min, max);

    private static ParamDef N(string name, float def, float min, float max) =>
        new(name, def, min, max, Integer: true);

    /// <summary>
    /// The hinge gap may go down to 0.05, below the usual 0.1 minimum.
    /// </summary>
    public static IEnumerable<ShapeDef> Defs { get; } =
    [
        new ShapeDef("fastener", "Fastener Recess",
            [
                P("Screw dia", 3.4f), P("Head dia", 6.5f), P("Head depth", 3.3f),
                P("Depth", 10), N("Countersink", 0, 0, 1), P("Head angle", 90, 30, 150),
            ],
            v => Geo.FastenerRecess(v[0], v[1], v[2], v[3], v[4] > 0.5f, v[5])),
        new ShapeDef("hinge", "Hinge Node",
            [P("Diameter", 10), P("Length", 10), P("Pin", 3.5f), P("Gap", 0.3f, 0.05f, 5)],
            v => Geo.HingeNode(v[0], v[1], v[2], v[3])),
        new ShapeDef("rings", "Linked Rings",
            [P("Diameter", 20), P("Thickness", 3)],
            v => Geo.LinkedRings(v[0], v[1])),
        new ShapeDef("hexbolt", "Hex Bolt",
            [P("Shank", 5), P("Length", 20), P("Head", 8), P("Head height", 3.5f), P("Pitch", 0.8f, 0.2f, 5)],
            v => Geo.HexBolt(v[0], v[1], v[2], v[3], v[4])),
        new ShapeDef("hexnut", "Hex Nut",
            [P("Bore", 5.2f), P("Across flats", 8), P("Thickness", 4), P("Pitch", 0.8f, 0.2f, 5)],
            v => Geo.HexNut(v[0], v[1], v[2], v[3])),
    ];
}
