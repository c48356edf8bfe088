/*
 * Builds the catalogue of parametric shapes: base templates that each pair ParamDef ranges with a
 * Geo builder, followed by ExtraShapes.Defs and FastenerShapes.Defs. The builders cast integer
 * parameters with (int) safely because ShapeDef.Create passes values through Fix, which clamps and
 * rounds them first.
 */
using System.Linq;

namespace lorveTra;

public static class ShapeLibrary {
    /// <summary>
    /// Continuous parameter. The default range of 0.1 to 1000 keeps sizes positive; entries that
    /// pass min 0, such as top radius and capsule length, can shrink to nothing.
    /// </summary>
    private static ParamDef P(string name, float def, float min = 0.1f, float max = 1000f) => new(name, def, min, max);
    /// <summary>
    /// Integer parameter. Clamp rounds it, and ShapeFit.Nearest never moves it when fitting a size.
    /// </summary>
    private static ParamDef N(string name, float def, float min, float max) => new(name, def, min, max, true);
    /// <summary>
    /// Each lambda reads v by position, so reordering a ParamDef array needs the same change in its
    /// builder call. For example, star has Points first, which is why it reads (int)v[0].
    /// </summary>
    private static ShapeDef[] Base() => new[] {
        new ShapeDef("box", "Box", new[] { P("Width", 20f), P("Height", 20f), P("Depth", 20f), N("Segments", 8f, 1, 64) }, v => Geo.Box(v[0], v[1], v[2], (int)v[3])),
        new ShapeDef("sphere", "Sphere", new[] { P("Radius", 10f), N("Detail", 16f, 2f, 96f) }, v => Geo.Sphere(v[0], (int)v[1])),
        new ShapeDef("cylinder", "Cylinder", new[] { P("Radius", 10f), P("Height", 20f), N("Sides", 32f, 3, 128) }, v => Geo.Frustum(v[0], v[0], v[1], (int)v[2], false)),
        new ShapeDef("cone", "Cone", new[] { P("Radius", 10f), P("Height", 20f), N("Sides", 32f, 3, 128) }, v => Geo.Frustum(v[0], 0f, v[1], (int)v[2], false)),
        new ShapeDef("frustum", "Frustum", new[] { P("Bottom radius", 10f), P("Top radius", 5f, 0f), P("Height", 20f), N("Sides", 32f, 3, 128) }, v => Geo.Frustum(v[0], v[1], v[2], (int)v[3], false)),
        new ShapeDef("pyramid", "Pyramid", new[] { P("Radius", 14f), P("Height", 20f), N("Sides", 4f, 3, 32) }, v => Geo.Frustum(v[0], 0f, v[1], (int)v[2], true)),
        new ShapeDef("prism", "Prism", new[] { P("Radius", 10f), P("Height", 20f), N("Sides", 6f, 3, 32) }, v => Geo.Frustum(v[0], v[0], v[1], (int)v[2], true)),
        new ShapeDef("torus", "Torus", new[] { P("Major radius", 10f), P("Minor radius", 3f), N("Major segments", 48f, 3, 128), N("Minor segments", 16f, 3, 64) }, v => Geo.Torus(v[0], v[1], (int)v[2], (int)v[3])),
        new ShapeDef("tube", "Tube", new[] { P("Outer radius", 10f), P("Inner radius", 8f), P("Height", 20f), N("Sides", 32f, 3, 128) }, v => Geo.Tube(v[0], v[1], v[2], (int)v[3])),
        // Length only runs down to zero: a sphere is the same primitive with no straight part.
        new ShapeDef("capsule", "Capsule", new[] { P("Radius", 5f), P("Length", 20f, 0f), N("Sides", 24f, 3, 128), N("Rings", 8f, 1, 32) }, v => Geo.Capsule(v[0], v[1], (int)v[2], (int)v[3])),
        new ShapeDef("halfsphere", "Half Sphere", new[] { P("Radius", 10f), N("Sides", 32f, 3, 128), N("Rings", 12f, 1, 64) }, v => Geo.HalfSphere(v[0], (int)v[1], (int)v[2])),
        new ShapeDef("wedge", "Wedge", new[] { P("Width", 20f), P("Depth", 20f), P("Height", 20f) }, v => Geo.Wedge(v[0], v[1], v[2])),
        new ShapeDef("star", "Star", new[] { N("Points", 5f, 3, 32), P("Outer radius", 10f), P("Inner radius", 4f), P("Height", 5f) }, v => Geo.Star((int)v[0], v[1], v[2], v[3])),
        new ShapeDef("tetra", "Tetrahedron", new[] { P("Radius", 10f) }, v => Geo.Tetrahedron(v[0])),
        new ShapeDef("octa", "Octahedron", new[] { P("Radius", 10f) }, v => Geo.Octahedron(v[0])),
        new ShapeDef("icosa", "Icosahedron", new[] { P("Radius", 10f) }, v => Geo.Icosahedron(v[0])),
    };

    /// <summary>
    /// Returns null when no Id matches. The comparison is an ordinal, case-sensitive string match,
    /// and with duplicate ids the earliest entry in All wins.
    /// </summary>
    public static ShapeDef Get(string id) => All.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// Built once, with the base shapes first, then extra shapes, then fasteners. That order
    /// decides which entry Get finds when two share an id.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ShapeDef> All { get; } =
        Base().Concat(ExtraShapes.Defs).Concat(FastenerShapes.Defs).ToArray();
}
