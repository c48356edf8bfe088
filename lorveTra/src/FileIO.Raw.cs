/*
 * Imports STL, SVG, OBJ and 3MF files, one scene node each. The STL, OBJ and 3MF readers feed
 * corner positions through a Welder, which merges coincident points, drops degenerate triangles
 * and builds the indexed mesh. Every importer passes its mesh to Centered. The 3MF path also uses
 * ThreeMfReader to collect pieces, plus the helpers at the end to find the model part, parse units
 * and transforms, and read required attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Globalization;
using System.Numerics;
using System.IO.Compression;

namespace lorveTra;

public static partial class FileIO
{
    /// <summary>Recentres a freshly created/imported mesh on its XY centre with Z at zero
    /// — the same "centre bottom" frame every Create* shape uses, so imports enter the
    /// scene where a new shape would.</summary>
    internal static SceneNode Centered(string name, EditMesh mesh)
    {
        // Example: bounds x 0..10, y 0..4 and z 2..5 give c = (5, 2, 2). The mesh moves by -c and
        // Position becomes c, so adding Position back restores the original coordinates.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        foreach (Vector3 p in mesh.Positions)
        {
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }

        Vector3 c = new((min.X + max.X) / 2, (min.Y + max.Y) / 2, min.Z);
        for (int i = 0; i < mesh.Positions.Length; i++)
            mesh.Positions[i] -= c;
        // Normals are rebuilt because the positions were moved in place.
        mesh.RecomputeNormals();
        return new SceneNode { Name = name, Mesh = mesh, Position = c };
    }

    /// <summary>Accepts binary or ASCII STL; welds coincident vertices into an indexed
    /// mesh and drops degenerate triangles, so STLs from any source work.</summary>
    public static SceneNode ImportStl(string path, IProgress<double>? progress = null)
    {
        byte[] data = File.ReadAllBytes(path);
        Welder wd = new();
        string name = Path.GetFileNameWithoutExtension(path);
        WorkProgress wp = new(progress, data.Length);
        bool binary = false;
        // A file counts as binary only when its length is exactly 84 + 50 × the facet count stored
        // at byte 80; 12 facets need 684 bytes. Any other length is read as ASCII text.
        if (data.Length >= 84)
        {
            uint count = BitConverter.ToUInt32(data, 80);
            // Long arithmetic keeps a large count from overflowing the comparison.
            binary = 84L + 50L * count == data.Length;
        }
        if (binary)
        {
            uint count = BitConverter.ToUInt32(data, 80);
            int o = 84;
            for (uint i = 0; i < count; i++)
            {
                o += 12; // normal, recomputed anyway
                int[] t = new int[3];
                for (int k = 0; k < 3; k++)
                {
                    Vector3 p = new(BitConverter.ToSingle(data, o), BitConverter.ToSingle(data, o + 4),
                        BitConverter.ToSingle(data, o + 8));
                    t[k] = wd.Add(p);
                    o += 12;
                }
                // Skips the 2-byte attribute field that ends each 50-byte facet.
                o += 2;
                wd.Tri(t[0], t[1], t[2]);
                wp.Tick(50);
            }
        }
        else
        {
            // Every three consecutive vertex lines make one triangle; facet, loop and other lines
            // are ignored.
            List<int> cur = new();
            foreach (string raw in Encoding.ASCII.GetString(data).Split('\n'))
            {
                wp.Tick(raw.Length + 1);
                string ln = raw.Trim();
                if (!ln.StartsWith("vertex", StringComparison.OrdinalIgnoreCase))
                    continue;
                string[] f = ln.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 4)
                    continue;
                Vector3 p = new(float.Parse(f[1], CultureInfo.InvariantCulture),
                    float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture));
                cur.Add(wd.Add(p));
                if (cur.Count == 3)
                {
                    wd.Tri(cur[0], cur[1], cur[2]);
                    cur.Clear();
                }
            }
        }
        wp.Finish();
        return Centered(name, wd.Build());
    }

    public static SceneNode ImportSvg(string path, float height) =>
        Centered(Path.GetFileNameWithoutExtension(path), DrawnShapes.ExtrudeRings(SvgOutline.Read(path), height).Item1);

    /// <summary>OBJ: just v and f (triangles or fan-triangulated polygons, any
    /// v/vt/vn index forms, negative indices); faces referencing the same vertex in
    /// different groups are welded back together where the positions coincide.</summary>
    public static SceneNode ImportObj(string path, IProgress<double>? progress = null)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        List<Vector3> verts = new();
        Welder wd = new();
        Dictionary<int, int> map = new(); // obj index → welder index (shared vertices)
        // Only the part before the first slash is read, so 5, 5/2 and 5//3 all name vertex 5. OBJ
        // counts from 1, and negative numbers count back from the vertices read so far: with 10
        // vertices, -1 becomes index 9 and 3 becomes index 2.
        int Map(string tok)
        {
            int slash = tok.IndexOf('/');
            int oi = int.Parse(slash >= 0 ? tok[..slash] : tok, inv);
            oi = oi < 0 ? verts.Count + oi : oi - 1;
            // Each OBJ vertex is added to the welder once and then reused by every face that names
            // it.
            if (!map.TryGetValue(oi, out int wi))
            {
                wi = wd.Add(verts[oi]);
                map[oi] = wi;
            }
            return wi;
        }
        WorkProgress wp = new(progress, new FileInfo(path).Length);
        foreach (string raw in File.ReadLines(path))
        {
            wp.Tick(raw.Length + 1);
            string[] p = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0)
                continue;
            // Vertex lines with fewer than three coordinates, and all other line types, are
            // skipped.
            if (p[0] == "v" && p.Length >= 4)
            {
                Vector3 v = new(float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv));
                verts.Add(v);
                continue;
            }
            if (p[0] != "f" || p.Length < 4)
                continue;
            int[] ring = p.Skip(1).Select(Map).ToArray();
            // Fan triangulation: a face with n corners gives n - 2 triangles (0, i, i + 1), so
            // quad a b c d gives abc and acd.
            for (int i = 1; i < ring.Length - 1; i++)
                wd.Tri(ring[0], ring[i], ring[i + 1]);
        }
        wp.Finish();
        return Centered(Path.GetFileNameWithoutExtension(path), wd.Build());
    }

    /// <summary>Reads a 3MF's build items (with their nested components) into one welded
    /// shape, scaled to millimetres.</summary>
    public static SceneNode ImportThreeMf(string path, IProgress<double>? progress = null)
    {
        using ZipArchive zip = ZipFile.OpenRead(path);
        ThreeMfReader reader = new(zip);
        string mainPath = ThreeMfModelPath(zip);
        XElement root = reader.LoadModel(mainPath);
        // The model's unit scales every position to millimetres, and a missing unit means
        // millimetres.
        float unit = ThreeMfUnitScale(root.Attribute("unit")?.Value);

        var pieces = reader.ReadPieces(mainPath, root);
        WorkProgress wp = new(progress, pieces.Sum(p => (long)p.tris.Length));
        Welder wd = new();
        foreach (var (pos, tris, m) in pieces)
        {
            // A mirroring transform, one with a negative determinant, would turn triangles inside
            // out, so two corners are swapped.
            bool flip = m.GetDeterminant() < 0;
            // Each piece's vertices are transformed, scaled and then welded, so pieces with
            // coinciding positions join.
            int[] ids = [.. pos.Select(p => wd.Add(Vector3.Transform(p, m) * unit))];
            foreach (int[] t in tris)
            {
                // The uint cast folds negative indices into the same range check.
                if (t.Any(i => (uint)i >= ids.Length))
                    throw new InvalidDataException("A 3MF triangle refers to a missing vertex.");
                if (flip)
                    wd.Tri(ids[t[0]], ids[t[2]], ids[t[1]]);
                else
                    wd.Tri(ids[t[0]], ids[t[1]], ids[t[2]]);
                wp.Tick();
            }
        }
        wp.Finish();
        return Centered(Path.GetFileNameWithoutExtension(path), wd.Build());
    }

    private static string ThreeMfModelPath(ZipArchive zip)
    {
        // Follows the package relationship whose Type ends in /3dmodel, and falls back to the
        // fixed path when there is no rels entry or no such relationship.
        ZipArchiveEntry? rels = zip.GetEntry("_rels/.rels");
        if (rels != null)
        {
            using Stream s = rels.Open();
            foreach (XElement e in Named(XDocument.Load(s).Root, "Relationship"))
                if (e.Attribute("Type")?.Value.EndsWith("/3dmodel", StringComparison.Ordinal) == true)
                    return Attr(e, "Target").TrimStart('/');
        }

        return "3D/3dmodel.model";
    }

    /// <summary>
    /// Returns the factor from a 3MF unit to millimetres, for example 25.4 for inch; unknown units
    /// throw.
    /// </summary>
    private static float ThreeMfUnitScale(string? unit) => (unit ?? "millimeter") switch
    {
        "micron" => 0.001f,
        "millimeter" => 1f,
        "centimeter" => 10f,
        "inch" => 25.4f,
        "foot" => 304.8f,
        "meter" => 1000f,
        _ => throw new InvalidDataException($"Unsupported 3MF unit '{unit}'."),
    };

    /// <summary>A 3MF transform: twelve numbers, the 4x3 part of a row-vector matrix.</summary>
    private static Matrix4x4 ParseThreeMfTransform(string text)
    {
        float[] m = [.. text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => float.Parse(s, CultureInfo.InvariantCulture))];
        if (m.Length != 12)
            throw new InvalidDataException("A 3MF transform must have 12 numbers.");
        // System.Numerics applies matrices to row vectors, so the twelve numbers fill three
        // columns row by row, with the translation in the last row. For example, "1 0 0 0 1 0 0 0
        // 1 5 6 7" is a move by (5, 6, 7).
        return new Matrix4x4(m[0], m[1], m[2], 0, m[3], m[4], m[5], 0, m[6], m[7], m[8], 0, m[9], m[10], m[11], 1);
    }

    /// <summary>
    /// Matches by local name only, so elements are found whatever namespace the document uses.
    /// </summary>
    private static IEnumerable<XElement> Named(XElement? parent, string name) =>
        parent == null ? Enumerable.Empty<XElement>() : parent.Elements().Where(e => e.Name.LocalName == name);

    /// <summary>
    /// Required attributes throw when missing; optional ones are read through Attribute directly.
    /// </summary>
    private static string Attr(XElement e, string name) =>
        e.Attribute(name)?.Value ?? throw new InvalidDataException($"A 3MF element is missing '{name}'.");

    private static float Num(XElement e, string name) =>
        float.Parse(Attr(e, name), CultureInfo.InvariantCulture);

    private static int Index(XElement e, string name) =>
        int.Parse(Attr(e, name), CultureInfo.InvariantCulture);
}
