/*
 * Builds meshes with MeshBoolean from two 2 mm cubes that overlap by half, and checks each result
 * by its enclosed volume and closedness, by colour kept on an operand's faces, by a hole cut with
 * Combine, and by Overlaps.
 */
using System.Numerics;

namespace lorveTra.Tests;

public class BooleanTests
{
    /// <summary>
    /// Sums the signed volumes of the tetrahedra each triangle makes with the origin; a closed,
    /// outward-wound mesh gives its volume, 8 for a 2 mm cube, and other test classes reuse it.
    /// </summary>
    internal static double Volume(EditMesh m)
    {
        double v = 0;
        var p = m.Positions; var i = m.Indices;
        for (int t = 0; t < i.Length; t += 3) v += Vector3.Dot(p[i[t]], Vector3.Cross(p[i[t + 1]], p[i[t + 2]]));
        return v / 6;
    }

    // Two 2 mm cubes, the second shifted 1 mm along x: they share half their volume.
    static readonly (EditMesh, Matrix4x4) A = (EditMesh.CreateBox(1, 2), Matrix4x4.Identity);
    static readonly (EditMesh, Matrix4x4) B = (EditMesh.CreateBox(1, 2), Matrix4x4.CreateTranslation(1, 0, 0));

    /// <summary>
    /// A spans -1..1 and B 0..2 in x: union 8 + 8 - 4 = 12, A minus B leaves 4, and the shared slab
    /// is 4.
    /// </summary>
    [Theory]
    [InlineData(BoolOp.Union, 12)]
    [InlineData(BoolOp.Subtract, 4)]
    [InlineData(BoolOp.Intersect, 4)]
    public void BooleanOfTwoBoxes(BoolOp op, double volume)
    {
        var m = MeshBoolean.Boolean([A, B], op)!;
        Assert.Equal(volume, Volume(m), 3);
        Assert.True(m.IsClosed());
    }

    [Fact]
    public void ColourStaysOnItsOperandsFaces()
    {
        var box = EditMesh.CreateBox(1, 2);
        var red = new EditMesh(box.Positions, box.Indices, [.. box.Positions.Select(_ => new Vector3(1, 0, 0))]);
        var m = MeshBoolean.Boolean([(red, Matrix4x4.Identity), B], BoolOp.Union)!;
        var cols = m.VertexColors!;
        for (int k = 0; k < m.VertexCount; k++)
        {
            // Only red reaches x = -1 and only B reaches x = 2; B has no colours of its own and is
            // expected to come out white.
            if (m.Positions[k].X < -0.9f) Assert.Equal(new Vector3(1, 0, 0), cols[k]);
            if (m.Positions[k].X > 1.9f) Assert.Equal(Vector3.One, cols[k]);
        }
    }

    [Fact]
    public void GroupHoleIsCut()
    {
        // The bar is 1 x 1 and 4 long in z, so it passes through the cube and removes 1 x 1 x 2: 8
        // - 2 = 6.
        var hole = (EditMesh.CreateBox(1, 1), Matrix4x4.CreateScale(1, 1, 4));
        var m = MeshBoolean.Combine([A], [hole])!;
        Assert.Equal(6, Volume(m), 3);
        Assert.True(m.IsClosed());
    }

    [Fact]
    public void OverlapsOnlyWhenTheySharePart()
    {
        Assert.True(MeshBoolean.Overlaps(A.Item1, A.Item2, B.Item1, B.Item2));
        // Moved 3 along x, B spans 2..4, clear of A, which ends at 1.
        Assert.False(MeshBoolean.Overlaps(A.Item1, A.Item2, B.Item1, Matrix4x4.CreateTranslation(3, 0, 0)));
    }
}
