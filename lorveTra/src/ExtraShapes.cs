/*
 * Lists the extra shapes, each a ShapeDef pairing an id, a display name, its parameter definitions
 * and a lambda that builds the mesh through Geo. The lambda receives the parameter values as array
 * v in the same order as the ParamDef list, so reordering or inserting a parameter means shifting
 * every index in that lambda. The pentagon, hexagon and octagon pass the same radius twice to
 * Geo.Frustum with a fixed side count of 5, 6 or 8. The square frustum uses 4 sides with separate
 * bottom and top radii.
 */
using System;
using System.Collections.Generic;

namespace lorveTra;

// A library of extra primitive shapes (rounded box, frustums, prisms and
// more), each a set of parameters plus a builder for its mesh.
internal static class ExtraShapes
{
    /// <summary>
    /// Continuous parameter with a default range of 0.1 to 1000. Only the square frustum's top
    /// radius overrides the minimum, to 0, so that radius alone may reach zero while every other
    /// radius stays positive.
    /// </summary>
    private static ParamDef P(string name, float def, float min = 0.1f, float max = 1000f) =>
        new(name, def, min, max);

    /// <summary>
    /// Marks the parameter Integer, but its value still reaches the builders as a float, which is
    /// why their lambdas cast it with (int), e.g. Segments 16 within 4..48.
    /// </summary>
    private static ParamDef N(string name, float def, float min, float max) =>
        new(name, def, min, max, Integer: true);

    /// <summary>
    /// Built once when the class is first used, and then shared by every caller.
    /// </summary>
    public static IEnumerable<ShapeDef> Defs { get; } =
    [
        new ShapeDef("rbox", "Rounded Box", [P("Width", 20), P("Height", 20), P("Depth", 20), P("Radius", 4), N("Segments", 16, 4, 48)],
            v => Geo.RoundedBox(v[0], v[1], v[2], v[3], (int)v[4])),
        new ShapeDef("sqfrustum", "Square Frustum", [P("Bottom radius", 14), P("Top radius", 7, 0), P("Height", 20)],
            v => Geo.Frustum(v[0], v[1], v[2], 4, true)),
        new ShapeDef("pentagon", "Pentagon", [P("Radius", 10), P("Height", 20)],
            v => Geo.Frustum(v[0], v[0], v[1], 5, true)),
        new ShapeDef("hexagon", "Hexagon", [P("Radius", 10), P("Height", 20)],
            v => Geo.Frustum(v[0], v[0], v[1], 6, true)),
        new ShapeDef("octagon", "Octagon", [P("Radius", 10), P("Height", 20)],
            v => Geo.Frustum(v[0], v[0], v[1], 8, true)),
        new ShapeDef("triangle", "Triangle", [P("Base", 20), P("Height", 20), P("Length", 20)],
            v => Geo.Triangle(v[0], v[1], v[2])),
        new ShapeDef("halfcyl", "Half Cylinder", [P("Radius", 10), P("Length", 20), N("Sides", 32, 4, 128)],
            v => Geo.HalfCylinder(v[0], v[1], (int)v[2])),
        new ShapeDef("paraboloid", "Paraboloid", [P("Radius", 10), P("Height", 20), N("Sides", 48, 3, 128), N("Rings", 16, 2, 64)],
            v => Geo.Paraboloid(v[0], v[1], (int)v[2], (int)v[3])),
        new ShapeDef("diamond", "Diamond", [P("Radius", 10), P("Height", 20), N("Sides", 8, 3, 64)],
            v => Geo.Diamond(v[0], v[1], (int)v[2])),
        new ShapeDef("dodeca", "Dodecahedron", [P("Radius", 10)],
            v => Geo.Dodecahedron(v[0])),
        new ShapeDef("heart", "Heart", [P("Size", 20), P("Thickness", 8)],
            v => Geo.Heart(v[0], v[1])),
        new ShapeDef("cross", "Cross", [P("Size", 20), P("Thickness", 8)],
            v => Geo.Cross(v[0], v[1])),
        new ShapeDef("arrow", "Arrow", [P("Length", 30), P("Width", 20), P("Thickness", 8)],
            v => Geo.Arrow(v[0], v[1], v[2])),
        new ShapeDef("lshape", "L-Shape", [P("Size", 20), P("Thickness", 10)],
            v => Geo.LShape(v[0], v[1])),
        new ShapeDef("stairs", "Stairs", [P("Width", 20), P("Depth", 20), P("Height", 20)],
            v => Geo.Stairs(v[0], v[1], v[2])),
        new ShapeDef("arch", "Arch", [P("Width", 30), P("Height", 20), P("Thickness", 10)],
            v => Geo.Arch(v[0], v[1], v[2])),
        new ShapeDef("gear", "Gear", [N("Teeth", 12, 4, 48), P("Diameter", 30), P("Thickness", 8)],
            v => Geo.Gear((int)v[0], v[1], v[2])),
        new ShapeDef("crescent", "Crescent", [P("Size", 20), P("Thickness", 8)],
            v => Geo.Crescent(v[0], v[1])),
        new ShapeDef("bolt", "Bolt", [P("Size", 20), P("Thickness", 8)],
            v => Geo.Bolt(v[0], v[1])),
        new ShapeDef("teardrop", "Teardrop", [P("Size", 20), P("Thickness", 20), P("Angle", 45, 10, 90)],
            v => Geo.Teardrop(v[0], v[1], v[2])),
    ];
}
