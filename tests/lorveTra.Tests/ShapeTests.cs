/*
 * Checks the ShapeLibrary definitions, parameter clamping through Fix, refitting a cylinder's
 * parameters to a target size through ShapeFit, and ModelScales conversion factors.
 */
using System.Numerics;
using lorveTra;

namespace lorveTra.Tests;

public class ShapeTests
{
    [Fact]
    public void EveryLibraryShapeBuildsAClosedMeshFromItsDefaults()
    {
        foreach (var def in ShapeLibrary.All)
        {
            // Every definition built from its defaults must be non-empty and closed, and must rest
            // on z = 0 to four decimals.
            var m = def.Create(null);
            Assert.True(m.TriangleCount > 0, def.Id);
            Assert.True(m.IsClosed(), def.Id);
            Assert.Equal(0f, m.Positions.Min(p => p.Z), 4);
        }
    }

    [Fact]
    public void FixBringsValuesIntoTheirRanges()
    {
        var box = ShapeLibrary.Get("box");
        // Too small, too large, kept, a side count rounded; a short array is padded with defaults.
        Assert.Equal([0.1f, 1000f, 20f, 8f], box.Fix([-5f, 5000f, 20f, 7.6f]));
        // The padding shows that the box defaults end with 20, 20, 8.
        Assert.Equal([30f, 20f, 20f, 8f], box.Fix([30f]));
        Assert.Equal(box.Defaults, box.Fix(null!));
    }

    [Fact]
    public void ResizeRefitsThePrimitive()
    {
        var cyl = ShapeLibrary.Get("cylinder");
        var size = new Vector3(30, 30, 40);
        // A 30 × 30 × 40 size gives radius 15 (half the width) and height 40, while the third
        // parameter keeps its default of 32. A Remainder of One means no leftover scale is needed.
        var p = ShapeFit.Nearest(cyl, cyl.Defaults, size, out var fitted);
        Assert.Equal(15f, p[0], 1);
        Assert.Equal(40f, p[1], 1);
        Assert.Equal(32f, p[2]);
        Assert.Equal(Vector3.One, ShapeFit.Remainder(fitted, size));
    }

    [Fact]
    public void ASizeNoParameterReachesIsMadeUpByAScale()
    {
        var cyl = ShapeLibrary.Get("cylinder");
        var size = new Vector3(30, 20, 40);
        // A single radius cannot meet both x = 30 and y = 20, so Remainder must supply a stretch
        // that takes the fitted size to the target within 1e-3.
        ShapeFit.Nearest(cyl, cyl.Defaults, size, out var fitted);
        var rest = ShapeFit.Remainder(fitted, size);
        Assert.True(Vector3.Distance(fitted * rest, size) < 1e-3f);
        Assert.NotEqual(Vector3.One, rest);
    }

    [Fact]
    public void ModelScaleFactorConvertsBetweenNamedScales()
    {
        var ho = ModelScales.All.First(s => s.Name == "HO");
        var o = ModelScales.All.First(s => s.Name == "O");
        // The HO-to-O factor is 87/48 ≈ 1.8125, and S and Diecast share one ratio, so their factor
        // is exactly 1.
        Assert.Equal(87.0 / 48.0, ModelScales.Factor(ho, o), 9);
        Assert.Equal(1.0, ModelScales.Factor(ModelScales.All.First(s => s.Name == "S"), ModelScales.All.First(s => s.Name == "Diecast")));
    }
}
