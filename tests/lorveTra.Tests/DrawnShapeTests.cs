/*
 * Checks DrawnShapes: Sample turns drawn nodes and their handles into outline points, and Extrude
 * and Revolve turn such points into closed meshes, measured with BooleanTests.Volume.
 */
using System.Numerics;

namespace lorveTra.Tests;

public class DrawnShapeTests
{
    /// <summary>
    /// Pairs consecutive values as node positions with no handles set; an odd last value is
    /// dropped.
    /// </summary>
    static List<DrawNode> Nodes(params float[] xy) =>
        [.. Enumerable.Range(0, xy.Length / 2).Select(i => new DrawNode { P = new(xy[2 * i], xy[2 * i + 1]) })];

    [Fact]
    public void ExtrudeGivesAreaTimesHeight()
    {
        // A 10 x 4 rectangle of area 40 extruded 5 high gives 200, and its middle is (5, 2).
        var outline = DrawnShapes.Sample(Nodes(0, 0, 10, 0, 10, 4, 0, 4), true);
        var (mesh, middle) = DrawnShapes.Extrude(outline, 5);
        Assert.Equal(200, BooleanTests.Volume(mesh), 2);
        Assert.True(mesh.IsClosed());
        Assert.Equal(new Vector2(5, 2), middle);
    }

    [Fact]
    public void RevolveGivesSolidOfRevolution()
    {
        // Each of the 96 wedges is 3 high with a cross-section of (2² - 1²)/2 · sin(2π/96), which
        // the expected value multiplies out.
        var outline = DrawnShapes.Sample(Nodes(1, 0, 2, 0, 2, 3, 1, 3), true);
        var (mesh, _) = DrawnShapes.Revolve(outline);
        // A tube 3 high between radii 1 and 2, on 96 sides.
        Assert.Equal(9 * Math.PI * 96 / (2 * Math.PI) * Math.Sin(2 * Math.PI / 96), BooleanTests.Volume(mesh), 2);
        Assert.True(mesh.IsClosed());
    }

    [Fact]
    public void HandlesBendTheOutline()
    {
        var nodes = Nodes(0, 0, 10, 0);
        nodes[0].Out = new(0, 5);
        nodes[1].In = new(10, 5);
        // The expectation matches a cubic curve with control points (0,0), (0,5), (10,5), (10,0):
        // with 25 samples index 12 is t = 0.5, where y = (0 + 3·5 + 3·5 + 0)/8 = 3.75.
        var pts = DrawnShapes.Sample(nodes, false);
        Assert.Equal(25, pts.Count);
        Assert.Equal(3.75f, pts[12].Y, 3);
    }

    [Fact]
    public void OutlineWithoutAreaIsRefused()
    {
        // Three points on one line enclose nothing, so Extrude must refuse with this message.
        var line = DrawnShapes.Sample(Nodes(0, 0, 5, 0, 10, 0), true);
        Assert.Equal("The outline has no area.", Assert.Throws<InvalidOperationException>(() => DrawnShapes.Extrude(line, 5)).Message);
        Assert.Throws<InvalidOperationException>(() => DrawnShapes.Revolve(Nodes(-1, 0, 1, 0, 1, 1).ConvertAll(n => n.P)));
    }
}
