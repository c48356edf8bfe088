/*
 * Runs the sculpt tools on a sphere of radius 10, using a short stroke across its top, and judges
 * the results by geometry rather than by exact vertices. Moments captures volume and centroid,
 * while Key rounds positions so that untouched vertices can be matched through a hash set.
 * ChangedNearTheStrokeOnly combines the two checks. Further tests cover Fix after a Pull, Fill and
 * FillHoleAtRay on the sphere with its cap removed, and colouring with Paint and FillRegion.
 */
using System.Numerics;

namespace lorveTra.Tests;

public class SculptTests
{
    static readonly EditMesh Sphere = EditMesh.CreateSphere(4, 10);

    // A point on the sphere, seen from above at (x, y).
    static StrokePt On(float x, float y)
    {
        // For example, On(0.15, 0) gives n ≈ (0.148, 0, 0.989), so the point is ≈ (1.48, 0, 9.89),
        // and n is also the sphere's outward normal there.
        var n = Vector3.Normalize(new(x, y, 1));
        return new(n * 10, n);
    }

    static readonly StrokePt[] Stroke = [On(0.15f, 0), On(-0.15f, 0)]; // across the top, 3 mm long

    // Six times the volume, and 24 times its first moments (the centroid times the volume).
    static double[] Moments(EditMesh m)
    {
        var r = new double[4];
        foreach (var t in m.Indices.Chunk(3))
        {
            Vector3 a = m.Positions[t[0]], b = m.Positions[t[1]], c = m.Positions[t[2]], s = a + b + c;
            // det is a·(b×c), six times the signed volume of the tetrahedron from the origin to
            // the triangle. The products are cast to double before subtracting to limit rounding.
            // Since that tetrahedron's centroid is (a+b+c)/4, det·s equals 24 × volume × centroid.
            double det = a.X * ((double)b.Y * c.Z - (double)b.Z * c.Y) + a.Y * ((double)b.Z * c.X - (double)b.X * c.Z)
                       + a.Z * ((double)b.X * c.Y - (double)b.Y * c.X);
            r[0] += det; r[1] += det * s.X; r[2] += det * s.Y; r[3] += det * s.Z;
        }
        return r;
    }

    /// <summary>
    /// Rounding to thousandths puts vertices that differ by less than 0.0005 on the same integer
    /// triple.
    /// </summary>
    static (int, int, int) Key(Vector3 p) => ((int)MathF.Round(p.X * 1000), (int)MathF.Round(p.Y * 1000), (int)MathF.Round(p.Z * 1000));

    // Closed, of another volume or centroid, and every vertex over 12 mm from the stroke one the input had.
    static void ChangedNearTheStrokeOnly(EditMesh before, EditMesh after, string tool)
    {
        Assert.True(after.IsClosed(), tool);
        // At least one of the four sums must move by more than 0.01.
        Assert.True(Moments(after).Zip(Moments(before)).Max(d => Math.Abs(d.First - d.Second)) > 1e-2, tool);
        var had = before.Positions.Select(Key).ToHashSet();
        // Only vertices more than 12 from both stroke endpoints are checked, and each of them must
        // reproduce the key of some input vertex.
        Assert.All(after.Positions.Where(p => Stroke.All(s => Vector3.Distance(p, s.P) > 12)), p => Assert.Contains(Key(p), had));
    }

    [Fact]
    public void EachToolChangesTheSphereNearTheStrokeOnlyAndKeepsItClosed()
    {
        // Fix and Fill need a bump or a hole to act on, so they are checked below. The fifth
        // option is false only for Carve.
        foreach (var tool in Enum.GetValues<SculptTool>().Except([SculptTool.Fix, SculptTool.Fill]))
            ChangedNearTheStrokeOnly(Sphere, SculptEngine.Run(tool, Sphere, Stroke,
                new SculptOptions(BrushShape.Sphere, 8, 1, 1, tool != SculptTool.Carve, false)), tool.ToString());

        // Fix: a pulled-up bump, ringed by dots, is smoothed back.
        var bump = SculptEngine.Run(SculptTool.Pull, Sphere, Stroke, new SculptOptions(BrushShape.Sphere, 4, 2, 1, true, false));
        // These four dots lie about 4.47 from the vertical axis, forming a ring around the pulled
        // bump.
        var fixedUp = SculptEngine.FixSurface(bump, [On(0.5f, 0), On(0, 0.5f), On(-0.5f, 0), On(0, -0.5f)], 1, 1);
        ChangedNearTheStrokeOnly(bump, fixedUp, "Fix");
        // The smoothing must lower the volume, which is the first moment sum.
        Assert.True(Moments(fixedUp)[0] < Moments(bump)[0]);
    }

    [Fact]
    public void FillClosesTheHoleUnderTheBrushOrTheRay()
    {
        // The sphere with the triangles around its top taken out.
        int[] kept = Sphere.Indices.Chunk(3).Where(t => t.Max(i => Sphere.Positions[i].Z) < 9.5f).SelectMany(t => t).ToArray();
        var holed = new EditMesh(Sphere.Positions, kept);
        Assert.False(holed.IsClosed());
        var o = new SculptOptions(BrushShape.Sphere, 12, 1, 1, false, false);
        // The brush is centred on the top point (0, 0, 10), above the hole.
        Assert.True(SculptEngine.Run(SculptTool.Fill, holed, [On(0, 0)], o).IsClosed());
        // This ray drops straight down at x = y = 1, inside the hole, so it passes through the
        // hole without meeting the surface.
        Assert.True(SculptEngine.FillHoleAtRay(holed, new(1, 1, 30), -Vector3.UnitZ, 0.5f).IsClosed()); // through the gap
        // At z = 9 the sphere's cross-section has radius √19 ≈ 4.36, so this ray at x = 4.5 misses
        // the surface by about 0.14, just outside the rim.
        Assert.True(SculptEngine.FillHoleAtRay(holed, new(4.5f, 30, 9), -Vector3.UnitY, 0.5f).IsClosed()); // past its edge
        // This ray meets the sphere's side at (10, 0, 0), far below the hole.
        Assert.StartsWith("No open hole", Assert.Throws<InvalidOperationException>(
            () => SculptEngine.FillHoleAtRay(holed, new(30, 0, 0), -Vector3.UnitX, 0.5f)).Message);
    }

    [Fact]
    public void PaintBrushAndFillColourTheRightTriangles()
    {
        Vector3 red = new(1, 0, 0), grey = new(0.5f);
        var m = SculptEngine.Paint(Sphere, Stroke, 2, 1, red, grey, false);
        int painted = 0;
        foreach (var t in m.Indices.Chunk(3))
        {
            var c = (m.Positions[t[0]] + m.Positions[t[1]] + m.Positions[t[2]]) / 3;
            var ab = Stroke[1].P - Stroke[0].P;
            // A triangle counts as under the brush when its centroid lies within 2 of the stroke
            // segment. The nearest point on the segment comes from clamping the projection
            // parameter to [0, 1].
            bool under = Vector3.Distance(c, Stroke[0].P + ab * Math.Clamp(Vector3.Dot(c - Stroke[0].P, ab) / ab.LengthSquared(), 0, 1)) < 2;
            painted += under ? 1 : 0;
            Assert.All(t, i => Assert.Equal(under ? red : grey, m.VertexColors![i]));
        }
        // At least one triangle must be painted and at least one left grey.
        Assert.InRange(painted, 1, m.TriangleCount - 1);

        var box = EditMesh.CreateBox(2, 20);
        // This picks the first triangle whose three vertices all lie above z = 9, which is one on
        // the box's top face.
        int top = Enumerable.Range(0, box.TriangleCount).First(t => box.Positions[box.Indices[t * 3]].Z > 9 && box.Positions[box.Indices[t * 3 + 1]].Z > 9 && box.Positions[box.Indices[t * 3 + 2]].Z > 9);
        var f = SculptEngine.FillRegion(box, top, red, grey);
        // FillRegion must colour exactly the triangles lying wholly above z = 9 red and all others
        // grey, checked vertex by vertex.
        Assert.All(f.Indices.Chunk(3), t => Assert.All(t, i => Assert.Equal(t.All(j => f.Positions[j].Z > 9) ? red : grey, f.VertexColors![i])));
    }
}
