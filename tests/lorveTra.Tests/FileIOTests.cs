/*
 * Round-trips meshes and scenes through FileIO in a temporary folder that each test instance
 * creates and Dispose deletes. Import tests write STL, OBJ, 3MF and SVG files by hand and check
 * triangle counts, extents and placement. Export tests write two cubes to six formats, read some
 * back and inspect the bytes of others. Licence sets the static licence state through reflection
 * before exporting or saving, and AssertSame compares project and clipboard round trips node by
 * node.
 */
using System.IO.Compression;
using System.Numerics;
using System.Reflection;
using System.Text.Json;

namespace lorveTra.Tests;

/// <summary>
/// Tests of one collection never run at the same time, so these and LicenseTests cannot overwrite
/// each other's static licence state mid-test.
/// </summary>
[Collection("Licence")]
public class FileIOTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test, since each test gets its own class instance; Dispose removes
    /// it with everything in it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("lorveTra").FullName;
    public void Dispose() => Directory.Delete(_dir, true);
    string F(string name) => Path.Combine(_dir, name);

    // A fresh trial (what a true first run sets up), or one run out: demo mode.
    static void Licence(bool trial) =>
        typeof(LicenseManager).GetField("_state", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null,
            new LicenseState { TrialStartUtc = DateTime.UtcNow.AddDays(trial ? 0 : -30), LastSeenUtc = DateTime.UtcNow });

    static readonly EditMesh Cube = EditMesh.CreateBox(1, 20); // 8 vertices, 12 triangles, -10..10

    /// <summary>
    /// Bounding-box extent: component-wise maximum minus minimum over all vertices, e.g. (20, 20,
    /// 20) for Cube.
    /// </summary>
    static Vector3 Size(EditMesh m) =>
        m.Positions.Aggregate(Vector3.Max) - m.Positions.Aggregate(Vector3.Min);

    /// <summary>
    /// The same signed tetrahedron sum as BooleanTests.Volume, in float: 8000 for Cube, while a
    /// mirrored cube whose winding was not turned counts -8000.
    /// </summary>
    static float Volume(EditMesh m) =>
        m.Indices.Chunk(3).Sum(t => Vector3.Dot(m.Positions[t[0]], Vector3.Cross(m.Positions[t[1]], m.Positions[t[2]]))) / 6;

    /// <summary>
    /// Writes Cube's 12 triangles as STL, either as text or in the binary layout of an 80-byte
    /// header, a triangle count and 50 bytes per triangle.
    /// </summary>
    void WriteStl(string path, bool binary)
    {
        var tris = Cube.Indices.Chunk(3).Select(t => t.Select(i => Cube.Positions[i]).ToArray()).ToList();
        if (!binary)
        {
            // Normals are written as zero; Invariant formatting keeps '.' as the decimal separator
            // under any culture.
            File.WriteAllText(path, "solid c\n" + string.Concat(tris.Select(t => "facet normal 0 0 0\nouter loop\n"
                + string.Concat(t.Select(p => FormattableString.Invariant($" vertex {p.X} {p.Y} {p.Z}\n"))) + "endloop\nendfacet\n")));
            return;
        }
        using var w = new BinaryWriter(File.Create(path));
        w.Write(new byte[80]);
        // The count goes out as a 4-byte int.
        w.Write(tris.Count);
        foreach (var t in tris)
        {
            // Each record is a zero normal of three floats, the three corners as nine floats, then
            // a 2-byte attribute field: 12 + 36 + 2 = 50 bytes.
            w.Write(new byte[12]);
            foreach (var p in t) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
            w.Write((short)0);
        }
    }

    /// <summary>
    /// Creates a zip whose entries each hold their text; called with no entries it makes an empty
    /// archive, which the error test relies on.
    /// </summary>
    static void WriteZip(string path, params (string name, string text)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            // Disposing the writer closes the entry's stream before the next entry is created,
            // keeping one entry open at a time.
            using var s = new StreamWriter(zip.CreateEntry(name).Open());
            s.Write(text);
        }
    }

    [Fact]
    public void ImportsStlObj3mfAndSvg()
    {
        // Both STL forms are written to the same path in turn and must import alike.
        foreach (bool binary in new[] { true, false })
        {
            WriteStl(F("c.stl"), binary);
            var n = FileIO.ImportStl(F("c.stl"));
            Assert.Equal(("c", 12, new Vector3(20)), (n.Name, n.Mesh!.TriangleCount, Size(n.Mesh)));
            // Cube spans -10..10, so the node sits at the x, y centre 0 and at the lowest z, -10.
            Assert.Equal(new Vector3(0, 0, -10), n.Position); // centred, bottom at zero
        }

        // Quads, v/vt/vn forms and negative indices.
        File.WriteAllText(F("c.obj"), "v 0 0 0\nv 20 0 0\nv 20 20 0\nv 0 20 0\nv 0 0 20\nv 20 0 20\nv 20 20 20\nv 0 20 20\n"
            + "vt 0 0\nvn 0 0 1\nf 1/1/1 4//1 3 2\nf -4 -3 -2 -1\nf 1 2 6 5\nf 3 4 8 7\nf 4 1 5 8\nf 2 3 7 6\n");
        // The six quads become 12 triangles; negative indices count back from the last vertex, so
        // -4..-1 are vertices 5 to 8, the top face.
        var o = FileIO.ImportObj(F("c.obj"));
        // This cube spans 0..20, so the position is again the x, y centre (10, 10) with the lowest
        // z, 0.
        Assert.Equal((12, new Vector3(20), new Vector3(10, 10, 0)), (o.Mesh!.TriangleCount, Size(o.Mesh), o.Position));

        // A model named by the rels, in centimetres: a tetrahedron placed twice as components
        // (one moved 2 along X), the build item stretching Z by 2.
        WriteZip(F("t.3mf"),
            ("_rels/.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='r' "
                + "Target='/3D/m.model' Type='http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel'/></Relationships>"),
            ("3D/m.model", "<model unit='centimeter' xmlns='http://schemas.microsoft.com/3dmanufacturing/core/2015/02'><resources>"
                + "<object id='1'><mesh><vertices><vertex x='0' y='0' z='0'/><vertex x='1' y='0' z='0'/><vertex x='0' y='1' z='0'/>"
                + "<vertex x='0' y='0' z='1'/></vertices><triangles><triangle v1='0' v2='2' v3='1'/><triangle v1='0' v2='1' v3='3'/>"
                + "<triangle v1='0' v2='3' v3='2'/><triangle v1='1' v2='2' v3='3'/></triangles></mesh></object>"
                + "<object id='2'><components><component objectid='1'/><component objectid='1' transform='1 0 0 0 1 0 0 0 1 2 0 0'/>"
                + "</components></object></resources><build><item objectid='2' transform='1 0 0 0 1 0 0 0 2 0 0 0'/></build></model>"));
        // Centimetres scale by 10: the two tetrahedra span 0..3 in x and 0..1 in y, and with the
        // stretch 0..2 in z, giving (30, 10, 20) mm and 4 + 4 triangles.
        var t = FileIO.ImportThreeMf(F("t.3mf"));
        Assert.Equal((8, new Vector3(30, 10, 20)), (t.Mesh!.TriangleCount, Size(t.Mesh)));

        File.WriteAllText(F("r.svg"), "<svg xmlns='http://www.w3.org/2000/svg'><rect x='0' y='0' width='20' height='10'/></svg>");
        // A 20 x 10 rectangle extruded by the depth 5 passed here makes a box of 12 triangles.
        var s = FileIO.ImportSvg(F("r.svg"), 5);
        Assert.Equal((12, new Vector3(20, 10, 5)), (s.Mesh!.TriangleCount, Size(s.Mesh)));
    }

    [Fact]
    public void AFileNotOfItsFormatGivesTheCodesOwnError()
    {
        // Each malformed input must fail with FileIO's own exception type and message: plain text
        // read as STL, an empty zip read as 3MF, and an SVG whose only path is unfilled.
        File.WriteAllText(F("x.stl"), "not a mesh");
        Assert.Equal("No triangles found.", Assert.Throws<InvalidDataException>(() => FileIO.ImportStl(F("x.stl"))).Message);
        WriteZip(F("x.3mf"));
        // An archive with no entries gives a message naming the model part that was looked for.
        Assert.Contains("missing '3D/3dmodel.model'", Assert.Throws<InvalidDataException>(() => FileIO.ImportThreeMf(F("x.3mf"))).Message);
        File.WriteAllText(F("x.svg"), "<svg xmlns='http://www.w3.org/2000/svg'><path d='M0 0 H9 V9 Z' fill='none'/></svg>");
        Assert.StartsWith("No filled shapes", Assert.Throws<InvalidOperationException>(() => FileIO.ImportSvg(F("x.svg"), 5)).Message);
    }

    // A red cube, and a green-painted one mirrored along X, snapshot as the window does.
    static List<SceneNode> TwoNodes()
    {
        var scene = new Scene();
        scene.Add(new SceneNode { Name = "red", Mesh = Cube, Color = new(1, 0, 0) });
        // The green node has vertex colours instead of a Color, and its x scale of -1 mirrors it,
        // which reverses its triangles' winding in world space.
        scene.Add(new SceneNode { Name = "green", Scale = new(-1, 1, 1), Position = new(50, 0, 0),
            Mesh = new EditMesh(Cube.Positions, Cube.Indices, Enumerable.Repeat(new Vector3(0, 1, 0), 8).ToArray()) });
        return FileIO.SnapshotNodes(scene);
    }

    [Fact]
    public void ExportsReadBackWithTheirTrianglesAndColours()
    {
        // Exporting is checked against the licence; a trial started just now allows it.
        Licence(trial: true);
        var nodes = TwoNodes();
        // Each exporter is expected to return 24, the 12 triangles of each cube. Read back, a
        // volume of 2 x 8000 = 16000 shows both cubes wound outward, where an unturned mirror
        // would cancel the sum to 0.
        foreach (var (ext, export) in new (string, Func<IReadOnlyList<SceneNode>, string, IProgress<double>?, int>)[]
            { ("stl", FileIO.ExportStl), ("obj", FileIO.ExportObj), ("o.obj", FileIO.ExportObjMtl), ("ply", FileIO.ExportPly),
              ("3mf", FileIO.Export3mf), ("glb", FileIO.ExportGlb) })
            Assert.Equal(24, export(nodes, F("e." + ext), null));

        // Both cubes face outward: the mirrored one's winding was turned.
        foreach (var n in new[] { FileIO.ImportStl(F("e.stl")), FileIO.ImportObj(F("e.obj")), FileIO.ImportObj(F("e.o.obj")),
                                  FileIO.ImportThreeMf(F("e.3mf")) })
            Assert.Equal((24, 16000f), (n.Mesh!.TriangleCount, MathF.Round(Volume(n.Mesh))));
        // Text OBJ carries a colour after each vertex's position, and the green cube's 8 vertices
        // end in 0 1 0.
        Assert.Equal(8, File.ReadLines(F("e.obj")).Count(l => l.StartsWith("v ") && l.EndsWith(" 0 1 0")));
        // ExportObjMtl writes its materials beside the OBJ under the same base name, and the red
        // node's colour becomes the diffuse Kd.
        Assert.Contains("Kd 1 0 0", File.ReadAllText(F("e.o.mtl")));
        // The 3MF model part holds each colour as #RRGGBBAA, here with full alpha.
        string model = new StreamReader(ZipFile.OpenRead(F("e.3mf")).GetEntry("3D/3dmodel.model")!.Open()).ReadToEnd();
        Assert.Contains("displaycolor=\"#FF0000FF\"", model);
        Assert.Contains("displaycolor=\"#00FF00FF\"", model);

        // Binary PLY: an ASCII header, then 16 vertices of 16 bytes (three floats and four colour
        // bytes) and 24 faces of 13 bytes (a count byte and three 4-byte indices).
        byte[] ply = File.ReadAllBytes(F("e.ply"));
        // The first 400 bytes hold the whole header; binary bytes decoded past it do not disturb
        // the Contains checks.
        string head = System.Text.Encoding.ASCII.GetString(ply, 0, 400);
        Assert.Contains("element vertex 16\n", head);
        Assert.Contains("element face 24\n", head);
        // 11 is the length of end_header plus its newline, so v0 is the offset where vertex data
        // starts.
        int v0 = head.IndexOf("end_header\n") + 11;
        // The colour bytes sit at offset 12 within a vertex; vertex 0 is the red cube's first and
        // vertex 8 is the green cube's first.
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 255, 0, 255 }, ply[(v0 + 12)..(v0 + 16)].Concat(ply[(v0 + 8 * 16 + 12)..(v0 + 8 * 16 + 16)]));
        // The header plus 16 x 16 + 24 x 13 = 256 + 312 bytes must make up the whole file.
        Assert.Equal(ply.Length, v0 + 16 * 16 + 24 * 13);

        byte[] glb = File.ReadAllBytes(F("e.glb"));
        // The GLB header holds a magic int at 0 and the total length at 8; the JSON chunk's length
        // sits at 12, and its data starts at 20, after that chunk's own 8-byte header.
        Assert.Equal((0x46546C67, glb.Length), (BitConverter.ToInt32(glb, 0), BitConverter.ToInt32(glb, 8)));
        var gltf = JsonDocument.Parse(glb.AsMemory(20, BitConverter.ToInt32(glb, 12))).RootElement;
        Assert.Equal(2, gltf.GetProperty("meshes").GetArrayLength());
        // Each cube has 8 positions and 36 indices (12 triangles x 3), and the green cube, the
        // only one with vertex colours, has one more accessor of 8.
        Assert.Equal([8, 36, 8, 8, 36], gltf.GetProperty("accessors").EnumerateArray().Select(a => a.GetProperty("count").GetInt32()));
        // The first material carries the red node's colour with alpha 1.
        Assert.Equal([1f, 0, 0, 1], gltf.GetProperty("materials")[0].GetProperty("pbrMetallicRoughness")
            .GetProperty("baseColorFactor").EnumerateArray().Select(e => e.GetSingle()));
    }

    [Fact]
    public void DemoModeRefusesToExportAndWritesNothing()
    {
        // A trial begun 30 days ago has run out, leaving demo mode.
        Licence(trial: false);
        Assert.Throws<LicenseRequiredException>(() => FileIO.ExportStl(TwoNodes(), F("d.stl")));
        // The refusal has to come before the output file is created.
        Assert.False(File.Exists(F("d.stl")));
    }

    /// <summary>
    /// Compares two nodes field by field, then their children recursively in order. Arrays compare
    /// element by element, and a node without a mesh matches only another node without one.
    /// </summary>
    static void AssertSame(SceneNode a, SceneNode b)
    {
        Assert.Equal((a.Name, a.Position, a.Rotation, a.Scale, a.Color, a.Alpha, a.PreGroupColor, a.Visible, a.IsHole, a.IsJoined),
                     (b.Name, b.Position, b.Rotation, b.Scale, b.Color, b.Alpha, b.PreGroupColor, b.Visible, b.IsHole, b.IsJoined));
        Assert.Equal((a.ShapeId, a.GenId), (b.ShapeId, b.GenId));
        Assert.Equal(a.ShapeParams, b.ShapeParams);
        Assert.Equal(a.GenParams, b.GenParams);
        Assert.Equal(a.Mesh?.Positions, b.Mesh?.Positions);
        Assert.Equal(a.Mesh?.Indices, b.Mesh?.Indices);
        Assert.Equal(a.Mesh?.VertexColors, b.Mesh?.VertexColors);
        Assert.Equal(a.Children.Count, b.Children.Count);
        for (int i = 0; i < a.Children.Count; i++) AssertSame(a.Children[i], b.Children[i]);
    }

    // A library cylinder, one library box whose mesh was edited since, a group of a hole and a
    // painted part, and a library box with a side filled with paint (it keeps its id and params).
    static List<SceneNode> Design()
    {
        // A library shape with every transform field and a partial alpha set, whose mesh is
        // exactly what the library builds from its params.
        var cyl = new SceneNode { Name = "Cyl", ShapeId = "cylinder", ShapeParams = [5, 30, 12], Position = new(1, 2, 3),
            Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.5f), Scale = new(1, 2, 1), Color = new(1, 0, 0), Alpha = 0.5f };
        cyl.Mesh = ShapeLibrary.Get("cylinder").Create(cyl.ShapeParams);
        var box = new SceneNode { Name = "Box", ShapeId = "box", ShapeParams = [10, 20, 30, 1] };
        box.Mesh = ShapeLibrary.Get("box").Create(box.ShapeParams);
        // Moving one vertex makes the mesh differ from what its params build, so the round trip
        // must return these edited positions rather than a rebuilt box.
        box.Mesh.Positions[0] += Vector3.UnitZ;
        // A joined, hidden group whose two children are compared recursively.
        var group = new SceneNode { Name = "G", Color = new(0, 1, 0), IsJoined = true, Visible = false };
        group.AddChild(new SceneNode { Name = "Hole", IsHole = true, Mesh = EditMesh.CreateBox(1, 5), PreGroupColor = new(0, 0, 1) });
        // Each vertex's colour comes from its position, with -10..10 mapped to 0..1 in each
        // channel.
        group.AddChild(new SceneNode { Name = "Painted", Position = new(0, 9, 0),
            Mesh = new EditMesh(Cube.Positions, Cube.Indices, Cube.Positions.Select(p => p / 20 + new Vector3(0.5f)).ToArray()) });
        var filled = new SceneNode { Name = "Filled", ShapeId = "box", ShapeParams = [20, 20, 20, 1] };
        filled.Mesh = SculptEngine.FillRegion(ShapeLibrary.Get("box").Create(filled.ShapeParams), 0, new(1, 0, 0), new(0.5f));
        return [cyl, box, group, filled];
    }

    [Fact]
    public void AProjectSavedAndOpenedGivesBackItsNodes()
    {
        // Saving runs under a fresh trial, as exporting does.
        Licence(trial: true);
        var scene = new Scene();
        var design = Design();
        foreach (var n in design) scene.Add(n);
        FileIO.SaveProject(scene, F("p.lorve"));
        var back = FileIO.LoadProject(F("p.lorve"));
        Assert.Equal(design.Count, back.Count);
        for (int i = 0; i < back.Count; i++) AssertSame(design[i], back[i]);
        // The first node, the unedited cylinder, is stored with JSON null for its positions, which
        // GetString returns as null; for AssertSame to pass, its mesh must be rebuilt from its
        // shape id and params on load.
        Assert.Null(JsonDocument.Parse(File.ReadAllText(F("p.lorve"))).RootElement.GetProperty("Nodes")[0].GetProperty("Positions").GetString());
    }

    [Fact]
    public void CopyAndPasteGivesTheSameNodes()
    {
        var design = Design();
        // A generated node with params and a roof that is one of its own children.
        var fun = new SceneNode { Name = "House", GenId = "house", GenParams = new() { ["Floors"] = 2 } };
        fun.AddChild(new SceneNode { Name = "Roof", Mesh = Cube });
        fun.GenRoof = fun.Children[0];
        design.Add(fun);
        // SaveNodes produces the form LoadNodes reads back, with no file involved and no licence
        // state set.
        var back = FileIO.LoadNodes(FileIO.SaveNodes(design));
        for (int i = 0; i < back.Count; i++) AssertSame(design[i], back[i]);
        // GenRoof must point at the loaded child itself, not at an equal copy.
        Assert.Same(back[^1].Children[0], back[^1].GenRoof);
    }
}
