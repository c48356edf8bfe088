using System.Numerics;

namespace lorveTra.Tests;

public class EdgeModTests
{
    [Fact]
    public void BoxHasTwelveSharpEdges() => Assert.Equal(12, EdgeMods.SharpEdges(EditMesh.CreateBox(3, 2)).Count);

    // Chamfering a 2 mm cube's edge by 0.5 cuts a prism of 0.5 * 0.5 / 2 * 2; a fillet and a
    // facet cut a little less than the quarter-round corner (1 - pi/4) * 0.25 * 2.
    [Theory]
    [InlineData(EdgeOp.Chamfer, 1, 0.25)]
    [InlineData(EdgeOp.Fillet, 1, 0.107)]
    [InlineData(EdgeOp.Facet, 3, 0.107)]
    public void OutsideEdgeLosesMaterial(EdgeOp op, int segments, double cut)
    {
        var box = EditMesh.CreateBox(1, 2);
        var edge = EdgeMods.SharpEdges(box)[0];
        var m = EdgeMods.Apply(box, Vector3.One, edge, op, 0.5f, segments);
        Assert.Equal(8 - cut, BooleanTests.Volume(m), 0.05);
        Assert.True(m.IsClosed());
    }

    // A 20 mm box at scale (2,1,1) is 40 x 20 x 20; a 2 mm chamfer on an edge along x cuts
    // 2 * 2 / 2 * 40. The result is at full size (the window installs it with a unit scale), and a
    // mirroring scale still gives an outward winding.
    [Theory]
    [InlineData(2f)]
    [InlineData(-2f)]
    public void ScaledEdgeKeepsTheScale(float sx)
    {
        var box = EditMesh.CreateBox(1, 20);
        var edge = EdgeMods.SharpEdges(box).First(e => MathF.Abs(e.B.X - e.A.X) > 1);
        var m = EdgeMods.Apply(box, new Vector3(sx, 1, 1), edge, EdgeOp.Chamfer, 2, 1);
        Assert.Equal(16000 - 80, BooleanTests.Volume(m), 10.0);
        Assert.True(m.IsClosed());
    }

    [Fact]
    public void InsideEdgeGainsMaterial()
    {
        // An L of two boxes; its one inside edge runs along y.
        var l = MeshBoolean.Boolean([(EditMesh.CreateBox(1, 2), Matrix4x4.Identity),
            (EditMesh.CreateBox(1, 2), Matrix4x4.CreateTranslation(1, 0, 1))], BoolOp.Union)!;
        var inside = EdgeMods.SharpEdges(l).Single(e => Vector3.Distance((e.A + e.B) / 2, new(0, 0, 1)) < 1e-3f);
        var m = EdgeMods.Apply(l, Vector3.One, inside, EdgeOp.Chamfer, 0.5f, 1);
        Assert.Equal(BooleanTests.Volume(l) + 0.25, BooleanTests.Volume(m), 0.05);
    }

    [Fact]
    public void OversizeIsRefused()
    {
        var box = EditMesh.CreateBox(1, 2);
        var e = Assert.Throws<InvalidOperationException>(() => EdgeMods.Apply(box, Vector3.One, EdgeMods.SharpEdges(box)[0], EdgeOp.Chamfer, 10, 1));
        Assert.Equal("The size is too large for this edge. Try a smaller one.", e.Message);
    }
}
