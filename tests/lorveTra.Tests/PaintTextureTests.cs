/*
 * Checks painting and relief baking on a box whose top lies at z = 20 and whose sides run from -10
 * to 10. The first test projects a pixel rectangle through a view-projection matrix, finds the
 * node under it with BoxPaint.Find, recolours it with BoxPaint.Paint, then sums triangle areas to
 * measure the painted patch. The second test selects the top face from a seed triangle with
 * Texturing.SelectRegion. It then bakes a striped height field onto that face twice, once raised
 * and once engraved.
 */
using System.Numerics;
using lorveTra;
using static lorveTra.Tests.Core;

namespace lorveTra.Tests;

public class PaintTextureTests
{
    [Fact]
    public void BoxPaintColoursJustTheSurfaceInsideTheBox()
    {
        // Looking straight down on the box's top (z = 20, 80 units away), 10 pixels a unit.
        var node = Node(Vector3.Zero);
        // A field of view of 2·atan(0.25) makes the half view height 0.25 × 80 = 20 units at the
        // top face. So 400 pixels span 40 units, which gives 10 pixels a unit, with pixel 200 on
        // the axis.
        var vp = Matrix4x4.CreateLookAt(new(0, 0, 100), Vector3.Zero, Vector3.UnitY)
               * Matrix4x4.CreatePerspectiveFieldOfView(2 * MathF.Atan(0.25f), 1, 1, 500);
        // Screen y runs downward, so pixel rows 100..200 map to y = 10..0.
        var rect = new BoxPaint.Rect(200, 100, 300, 200);   // x 0..10, y 0..10 on the top
        // Find must report exactly one hit for the single node, and that hit's Visible data is
        // passed into Paint.
        var hit = Assert.Single(BoxPaint.Find([node], vp, 400, 400, rect));
        Vector3 grey = new(0.5f), red = new(1, 0, 0);
        var m = BoxPaint.Paint(node.Mesh!, grey, hit.Visible, node.WorldMatrix * vp, 400, 400, rect, red);

        float painted = 0, all = 0;
        for (int t = 0; t < m.TriangleCount; t++)
        {
            all += Area(m, t);
            var c = Enumerable.Range(0, 3).Select(k => m.VertexColors![m.Indices[3 * t + k]]).ToArray();
            // Every triangle must be wholly red or wholly grey, so Paint has to split triangles
            // along the rectangle's edges rather than colour the ones that straddle it.
            Assert.True(c.All(x => x == red) || c.All(x => x == grey));
            if (c[0] != red) continue;
            painted += Area(m, t);
            // Each vertex of a painted triangle must lie on the top face, inside the 0..10 square,
            // with 1e-3 of slack.
            foreach (var p in Enumerable.Range(0, 3).Select(k => m.Positions[m.Indices[3 * t + k]]))
                Assert.True(p.Z > 19.999f && p.X > -1e-3f && p.X < 10.001f && p.Y > -1e-3f && p.Y < 10.001f, p.ToString());
        }
        // The painted area is 10 × 10 = 100. The whole surface is six 20 × 20 faces, 2400 in all,
        // so splitting triangles must neither add area nor lose it.
        Assert.Equal(100f, painted, 2);
        Assert.Equal(2400f, all, 1);
    }

    [Fact]
    public void BakeRaisesOrEngravesOnlyTheSelectedSide()
    {
        var box = Box(1);
        int seed = Enumerable.Range(0, box.TriangleCount).First(t => box.Positions[box.Indices[3 * t]].Z == 20
            && box.Positions[box.Indices[3 * t + 1]].Z == 20 && box.Positions[box.Indices[3 * t + 2]].Z == 20);
        var top = Texturing.SelectRegion(box, seed)!;
        // For Box(1), the region grown from a top triangle is exactly the top face's two
        // triangles.
        Assert.Equal(2, top.Count(s => s));
        // Stripes four texels wide: light in one half, dark in the other.
        var field = new Texturing.Field(8, 8, Enumerable.Range(0, 64).Select(i => (byte)(i % 8 < 4 ? 255 : 0)).ToArray());

        foreach (bool engraved in new[] { false, true })
        {
            // The 2 passed here shows up as a rise or sink of 2 units.
            var m = Texturing.Bake(box, field, 10, 2, engraved, top);
            var upper = m.Positions.Where(p => p.Z > 1).ToArray();
            // When raised, the top spans z 20..22; when engraved, it spans 18..20.
            Assert.Equal(engraved ? 20f : 22f, upper.Max(p => p.Z), 2);
            Assert.Equal(engraved ? 18f : 20f, upper.Min(p => p.Z), 2);
            // The light stripe rises, or sinks when engraved; the dark one stays on the face.
            var face = upper.Where(p => p.Z > 15 && MathF.Abs(p.Y) < 9.5f).ToArray();
            Assert.All(face.Where(p => p.X is > 0.5f and < 3.5f), p => Assert.Equal(engraved ? 18f : 22f, p.Z, 1));
            Assert.All(face.Where(p => p.X is > 6.5f and < 8.5f), p => Assert.Equal(20f, p.Z, 1));
            // No vertex may leave the box's footprint of |x|, |y| ≤ 10 or fall below z = 0, even
            // when engraving.
            Assert.All(m.Positions, p => Assert.True(p.Z >= 0 && MathF.Abs(p.X) <= 10 && MathF.Abs(p.Y) <= 10, p.ToString()));
        }
    }
}
