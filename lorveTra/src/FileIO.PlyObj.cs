/*
 * Holds the number and colour formatting helpers the exporters share, plus the PLY and 3MF
 * exporters. Both exporters take bodies from ExportableMeshes and triangles from OrientedIndices,
 * write positions as the nodes hold them and return a triangle count. PLY writes one binary
 * stream, with the vertices of every body before any face. 3MF first builds a shared paint palette
 * for painted bodies and welds each body with WeldForExport. It then writes three XML entries into
 * a zip through WriteZipXml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Globalization;
using System.Numerics;

namespace lorveTra;

public static partial class FileIO
{
    /// <summary>
    /// G9 gives enough significant digits for a float to read back as the same value, and the
    /// invariant culture keeps '.' as the decimal point.
    /// </summary>
    private static string Num(float f) => f.ToString("G9", CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: 0.5 gives 127.5, which MathF.Round takes to the even 128; values outside 0..1 clamp
    /// to 0 or 255.
    /// </summary>
    private static byte ToByte(float c) => (byte)Math.Clamp(MathF.Round(c * 255f), 0, 255);

    /// <summary>
    /// Builds an RGBA hex string; colour (1, 0.5, 0) at alpha 1 gives #FF8000FF. Export3mf also
    /// uses it as its palette key, so colours that round to the same bytes share one material.
    /// </summary>
    private static string HexColor(Vector3 c, float alpha) =>
        $"#{ToByte(c.X):X2}{ToByte(c.Y):X2}{ToByte(c.Z):X2}{ToByte(alpha):X2}";

    /// <summary>
    /// Only spaces are replaced, so a name becomes a single whitespace-free token on the OBJ line.
    /// </summary>
    private static string SafeName(string name) =>
        name.Replace(' ', '_');

    /// <summary>Binary little-endian PLY with per-vertex RGBA — the common
    /// point-cloud colour layout ("red green blue alpha" uchar properties).</summary>
    public static int ExportPly(IReadOnlyList<SceneNode> nodes, string path, IProgress<double>? progress = null)
    {
        LicenseManager.EnsureCanSave();
        var bodies = ExportableMeshes(nodes);
        // The header declares the vertex and face totals before any data, so they are summed over
        // all bodies first.
        int verts = bodies.Sum(m => m.pos.Length);
        int faces = bodies.Sum(m => m.n.Mesh!.TriangleCount);
        WorkProgress wp = new(progress, verts + faces);
        string header = "ply\nformat binary_little_endian 1.0\ncomment lorveTra\n"
                        + $"element vertex {verts}\n"
                        + "property float x\nproperty float y\nproperty float z\n"
                        + "property uchar red\nproperty uchar green\nproperty uchar blue\nproperty uchar alpha\n"
                        + $"element face {faces}\n"
                        + "property list uchar int vertex_indices\nend_header\n";
        using BinaryWriter w = new(File.Create(path));
        // The ASCII header uses \n line ends, and the binary data follows straight after
        // end_header.
        w.Write(Encoding.ASCII.GetBytes(header));

        // Vertices
        foreach (var (n, pos) in bodies)
        {
            var cols = n.Mesh!.VertexColors;
            // Alpha is per body, so every vertex of a body carries the same alpha byte; the colour
            // comes from the vertex colours when present and from the node colour otherwise.
            byte alpha = ToByte(n.Alpha);
            for (int i = 0; i < pos.Length; i++)
            {
                Vector3 p = pos[i];
                Vector3 c = cols != null ? cols[i] : n.Color;
                w.Write(p.X);
                w.Write(p.Y);
                w.Write(p.Z);
                w.Write(ToByte(c.X));
                w.Write(ToByte(c.Y));
                w.Write(ToByte(c.Z));
                w.Write(alpha);
                wp.Tick();
            }
        }

        // Faces — indices relative to the cumulative vertex offset
        int vbase = 0;
        // Example: a body that follows a 100-vertex body has its indices offset by 100.
        foreach (var (n, pos) in bodies)
        {
            var idx = OrientedIndices(n);
            for (int i = 0; i < idx.Length; i += 3)
            {
                // Each face is a one-byte count of 3 followed by three 4-byte little-endian ints,
                // matching "property list uchar int".
                w.Write((byte)3);
                w.Write(vbase + idx[i]);
                w.Write(vbase + idx[i + 1]);
                w.Write(vbase + idx[i + 2]);
                wp.Tick();
            }

            vbase += pos.Length;
        }

        wp.Finish();
        return faces;
    }

    /// <summary>3MF: a zip holding 3dmodel.model with one base material per body
    /// (name + displaycolor), plus one per painted triangle colour, so the colours
    /// carry over.</summary>
    public static int Export3mf(IReadOnlyList<SceneNode> nodes, string path, IProgress<double>? progress = null)
    {
        LicenseManager.EnsureCanSave();
        var meshes = ExportableMeshes(nodes);

        // A painted body carries per-vertex colours; each of its triangles points at a
        // material holding its mean colour, listed after the body materials.
        var extraColors = new List<string>();
        var paletteIndex = new Dictionary<string, int>();
        // Entries stay null for unpainted bodies, which then use only their object-level material.
        var triMaterials = new int[meshes.Count][];
        for (int mi = 0; mi < meshes.Count; mi++)
        {
            var (n, _) = meshes[mi];
            var cols = n.Mesh!.VertexColors;
            if (cols == null)
                continue;
            var idx = OrientedIndices(n);
            var tris = new int[idx.Length / 3];
            for (int t = 0; t < tris.Length; t++)
            {
                // A triangle's paint is the mean of its three vertex colours; red plus two whites
                // gives about (1, 0.67, 0.67). Palette indices start at meshes.Count because
                // entries 0 to meshes.Count - 1 are the body materials, which are written first.
                string hex = HexColor((cols[idx[t * 3]] + cols[idx[t * 3 + 1]] + cols[idx[t * 3 + 2]]) / 3f,
                    n.Alpha);
                if (!paletteIndex.TryGetValue(hex, out int at))
                {
                    at = meshes.Count + extraColors.Count;
                    paletteIndex[hex] = at;
                    extraColors.Add(hex);
                }

                tris[t] = at;
            }

            triMaterials[mi] = tris;
        }

        // Welding can merge, drop and renumber, but src maps each kept triangle back to its place
        // in OrientedIndices, the same order triMaterials was built in.
        var welded = meshes.Select(m => WeldForExport(m.pos, OrientedIndices(m.n))).ToArray();
        // Progress counts welded vertices plus welded triangles, one tick each.
        WorkProgress wp = new(progress, welded.Sum(w => w.pos.Length + w.idx.Length / 3));

        using FileStream fs = File.Create(path);
        using ZipArchive zip = new(fs, ZipArchiveMode.Create);
        WriteZipXml(zip, "[Content_Types].xml", xw =>
        {
            xw.WriteStartElement("Types", "http://schemas.openxmlformats.org/package/2006/content-types");
            xw.WriteStartElement("Default");
            xw.WriteAttributeString("Extension", "rels");
            xw.WriteAttributeString("ContentType", "application/vnd.openxmlformats-package.relationships+xml");
            xw.WriteEndElement();
            xw.WriteStartElement("Default");
            xw.WriteAttributeString("Extension", "model");
            xw.WriteAttributeString("ContentType", "application/vnd.ms-package.3dmanufacturing-3dmodel+xml");
            xw.WriteEndElement();
            xw.WriteEndElement();
        });
        WriteZipXml(zip, "_rels/.rels", xw =>
        {
            xw.WriteStartElement("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships");
            xw.WriteStartElement("Relationship");
            xw.WriteAttributeString("Target", "/3D/3dmodel.model");
            xw.WriteAttributeString("Id", "rel0");
            xw.WriteAttributeString("Type", "http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel");
            xw.WriteEndElement();
            xw.WriteEndElement();
        });
        WriteZipXml(zip, "3D/3dmodel.model", xw =>
        {
            xw.WriteStartElement("model", "http://schemas.microsoft.com/3dmanufacturing/core/2015/02");
            // Positions are written unscaled, with the unit declared as millimetres.
            xw.WriteAttributeString("unit", "millimeter");
            xw.WriteStartElement("resources");

            // Base material group 1: one entry per body, then one per paint colour
            // referenced from triangles.
            xw.WriteStartElement("basematerials");
            xw.WriteAttributeString("id", "1");
            foreach (var (n, _) in meshes)
            {
                xw.WriteStartElement("base");
                xw.WriteAttributeString("name", n.Name);
                xw.WriteAttributeString("displaycolor", HexColor(n.Color, n.Alpha));
                xw.WriteEndElement();
            }

            foreach (string hex in extraColors)
            {
                xw.WriteStartElement("base");
                xw.WriteAttributeString("name", "Paint " + hex);
                xw.WriteAttributeString("displaycolor", hex);
                xw.WriteEndElement();
            }

            xw.WriteEndElement();

            for (int i = 0; i < meshes.Count; i++)
            {
                var (n, _) = meshes[i];
                var (pos, idx, src) = welded[i];
                xw.WriteStartElement("object");
                // Object ids start at 2 because id 1 belongs to the basematerials group.
                xw.WriteAttributeString("id", (i + 2).ToString(CultureInfo.InvariantCulture));
                xw.WriteAttributeString("type", "model");
                xw.WriteAttributeString("name", n.Name);
                xw.WriteAttributeString("pid", "1");
                // pid and pindex give the object its own body material as the default for its
                // triangles.
                xw.WriteAttributeString("pindex", i.ToString(CultureInfo.InvariantCulture));
                xw.WriteStartElement("mesh");
                xw.WriteStartElement("vertices");
                foreach (Vector3 v in pos)
                {
                    wp.Tick();
                    xw.WriteStartElement("vertex");
                    xw.WriteAttributeString("x", Num(v.X));
                    xw.WriteAttributeString("y", Num(v.Y));
                    xw.WriteAttributeString("z", Num(v.Z));
                    xw.WriteEndElement();
                }
                xw.WriteEndElement();

                xw.WriteStartElement("triangles");
                for (int t = 0; t < idx.Length; t += 3)
                {
                    xw.WriteStartElement("triangle");
                    xw.WriteAttributeString("v1", idx[t].ToString(CultureInfo.InvariantCulture));
                    xw.WriteAttributeString("v2", idx[t + 1].ToString(CultureInfo.InvariantCulture));
                    xw.WriteAttributeString("v3", idx[t + 2].ToString(CultureInfo.InvariantCulture));
                    wp.Tick();
                    int[]? tris = triMaterials[i];
                    if (tris != null)
                    {
                        xw.WriteAttributeString("pid", "1");
                        // Welded triangle t / 3 came from source triangle src[t / 3]; for example,
                        // t = 6 is the third welded triangle. Its paint entry overrides the
                        // object's default material.
                        xw.WriteAttributeString("p1", tris[src[t / 3]].ToString(CultureInfo.InvariantCulture));
                    }
                    xw.WriteEndElement();
                }

                xw.WriteEndElement(); // triangles
                xw.WriteEndElement(); // mesh
                xw.WriteEndElement(); // object
            }

            xw.WriteEndElement(); // resources
            // The build lists each object once, with no transform.
            xw.WriteStartElement("build");
            for (int i = 0; i < meshes.Count; i++)
            {
                xw.WriteStartElement("item");
                xw.WriteAttributeString("objectid",
                    (i + 2).ToString(CultureInfo.InvariantCulture));
                xw.WriteEndElement();
            }

            xw.WriteEndElement(); // build
            xw.WriteEndElement(); // model
        });
        wp.Finish();
        // Welding can drop collapsed triangles, so this count can be lower than the source
        // triangle count.
        return welded.Sum(w => w.idx.Length / 3);
    }

    /// <summary>
    /// Writes one compressed zip entry as UTF-8 XML without a byte-order mark. The usings dispose
    /// in reverse order, so the writer flushes before the entry stream closes.
    /// </summary>
    private static void WriteZipXml(ZipArchive zip, string name, Action<XmlWriter> body)
    {
        using Stream s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        using XmlWriter xw = XmlWriter.Create(s, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
        xw.WriteStartDocument();
        body(xw);
    }
}
