/*
 * Tests SvgOutline.Read through a helper that wraps the markup in an svg root inside a temporary
 * file and deletes the file even when reading throws. Expected polygons have y negated relative to
 * SVG coordinates, and shapes with no fill or inside defs yield nothing.
 */
using System.Numerics;
using lorveTra;

namespace lorveTra.Tests;

public class SvgTests
{
    static List<List<Vector2>> Read(string body)
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "<svg xmlns=\"http://www.w3.org/2000/svg\">" + body + "</svg>");
        try { return SvgOutline.Read(file); } finally { File.Delete(file); }
    }

    [Fact]
    public void ReadsPathsArcsRectAndCircleAndSkipsUnfilledShapes()
    {
        var polys = Read("""
            <path d="M0 0 h10 v10 Z"/>
            <rect x="20" y="0" width="5" height="4" fill="none"/>
            <rect x="20" y="0" width="5" height="4"/>
            <circle cx="50" cy="5" r="3" style="stroke:black; fill : none"/>
            <circle cx="50" cy="5" r="3"/>
            <defs><rect width="9" height="9"/></defs>
            <path d="M0 0 a5 5 0 1010 0 Z"/>
            """);
        // Seven elements produce four polygons: the rect and circle with fill none (one set by
        // attribute, one inside style with spaces around the colon) and the rect in defs are
        // dropped.
        Assert.Equal(4, polys.Count);
        // The closing Z does not repeat the start point, and v10 comes out as y = -10.
        Assert.Equal([new(0, 0), new(10, 0), new(10, -10)], polys[0]);
        Assert.Equal([new(20, 0), new(25, 0), new(25, -4), new(20, -4)], polys[1]);
        Assert.All(polys[2], p => Assert.Equal(3f, Vector2.Distance(p, new(50, -5)), 4));
        // The circle is approximated by more than 32 points, all at radius 3.
        Assert.True(polys[2].Count > 32);
        // The arc's flags written run together with its end point: a half circle about (5, 0).
        Assert.All(polys[3], p => Assert.Equal(5f, Vector2.Distance(p, new(5, 0)), 3));
        Assert.Equal(new Vector2(10, 0), polys[3][^1]);
    }

    [Fact]
    public void AFileWithNothingFilledOrAnUnreadablePathIsRefused()
    {
        Assert.Throws<InvalidOperationException>(() => Read("<circle r=\"3\" fill=\"none\"/>"));
        // L10 is missing its y coordinate.
        Assert.Throws<InvalidOperationException>(() => Read("<path d=\"M0 0 L10\"/>"));
    }
}
