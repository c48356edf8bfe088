using System.Numerics;
using lorveTra;

namespace lorveTra.Tests;

/// Small shared pieces for the model-core tests.
static class Core
{
    /// A library box (20 units a side unless given) standing on z = 0, centred on x = y = 0.
    public static EditMesh Box(float segments = 8) => ShapeLibrary.Get("box").Create([20, 20, 20, segments]);

    public static SceneNode Node(Vector3 at) => new() { Mesh = Box(), Position = at };

    public static Ray RayTo(Vector3 from, Vector3 to) => new(from, Vector3.Normalize(to - from));

    public static float Area(EditMesh m, int t) => Vector3.Cross(
        m.Positions[m.Indices[3 * t + 1]] - m.Positions[m.Indices[3 * t]],
        m.Positions[m.Indices[3 * t + 2]] - m.Positions[m.Indices[3 * t]]).Length() / 2;
}
