/*
 * Writes the given bodies as one binary glTF file, or as an OBJ with a companion MTL file. Both
 * exporters first call EnsureCanSave and take only meshes that have triangles, through
 * ExportableMeshes. They take each body's triangles from OrientedIndices, so mirrored nodes keep
 * outward winding. Positions are written exactly as the nodes hold them, with no transform
 * applied. Progress ticks once per written vertex, colour, index or face, and each exporter
 * returns the number of triangles written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Numerics;

namespace lorveTra;

public static partial class FileIO
{
    /// <summary>GLB: a single binary glTF with one node + mesh per body and one baseColor
    /// material each, converted from Z-up to Y-up.</summary>
    public static int ExportGlb(IReadOnlyList<SceneNode> nodes, string path, IProgress<double>? progress = null)
    {
        LicenseManager.EnsureCanSave();
        // An empty list throws before File.Create runs, so no partial GLB is left behind.
        var meshes = ExportableMeshes(nodes);
        if (meshes.Count == 0)
            throw new InvalidOperationException("No visible solids to export.");
        // The total matches the ticks below: one per position, one per vertex colour and one per
        // index.
        WorkProgress wp = new(progress, meshes.Sum(m =>
            m.pos.Length + (m.n.Mesh!.VertexColors?.Length ?? 0) + m.n.Mesh.Indices.Length));

        using MemoryStream bin = new();
        using BinaryWriter bw = new(bin);
        // A body adds two or three accessors and views but one material, mesh and node. Each
        // reference index is read from a list's Count just before its Add, so the order of Adds
        // matters.
        var accessors = new List<object>();
        var views = new List<object>();
        var materials = new List<object>();
        var meshesDto = new List<object>();
        var nodesDto = new List<object>();
        int faces = 0;
        for (int mi = 0; mi < meshes.Count; mi++)
        {
            var (n, pos) = meshes[mi];
            int[] idx = OrientedIndices(n);
            faces += idx.Length / 3;
            // Bounds start inverted so the first vertex sets them; the position accessor carries
            // them as min and max.
            Vector3 min = new(float.MaxValue), max = new(float.MinValue);
            // Every block is appended to the one shared buffer, so its byte offset is the stream
            // position before writing.
            int posStart = (int)bin.Position;
            foreach (Vector3 p0 in pos)
            {
                // Example: (0, 0, 1) becomes (0, 1, 0) and (0, 1, 0) becomes (0, 0, -1); this map
                // has determinant +1, so triangle winding is unchanged.
                Vector3 p = new(p0.X, p0.Z, -p0.Y); // Z-up to Y-up
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
                bw.Write(p.X);
                bw.Write(p.Y);
                bw.Write(p.Z);
                wp.Tick();
            }
            float[] mn = { min.X, min.Y, min.Z }, mx = { max.X, max.Y, max.Z };
            int posBv = views.Count;
            // Twelve bytes per vertex: three 4-byte floats.
            views.Add(new { buffer = 0, byteOffset = posStart, byteLength = pos.Length * 12, target = 34962 });
            int posAcc = accessors.Count;
            accessors.Add(new { bufferView = posBv, componentType = 5126, count = pos.Length, type = "VEC3", min = mn, max = mx });

            var attrs = new Dictionary<string, int> { ["POSITION"] = posAcc };
            var cols = n.Mesh!.VertexColors;
            if (cols != null)
            {
                int colStart = (int)bin.Position;
                foreach (Vector3 c in cols)
                {
                    // Colours are clamped to 0..1 only as written; the mesh's own colours are not
                    // changed.
                    bw.Write(Math.Clamp(c.X, 0f, 1f));
                    bw.Write(Math.Clamp(c.Y, 0f, 1f));
                    bw.Write(Math.Clamp(c.Z, 0f, 1f));
                    wp.Tick();
                }

                int colBv = views.Count;
                views.Add(new { buffer = 0, byteOffset = colStart, byteLength = cols.Length * 12, target = 34962 });
                attrs["COLOR_0"] = accessors.Count;
                accessors.Add(new { bufferView = colBv, componentType = 5126, count = cols.Length, type = "VEC3" });
            }

            int idxStart = (int)bin.Position;
            foreach (int v in idx)
            {
                // Indices go out as 4-byte unsigned values, which matches the view's byteLength of
                // idx.Length * 4.
                bw.Write((uint)v);
                wp.Tick();
            }

            int idxBv = views.Count;
            views.Add(new { buffer = 0, byteOffset = idxStart, byteLength = idx.Length * 4, target = 34963 });
            int idxAcc = accessors.Count;
            accessors.Add(new { bufferView = idxBv, componentType = 5125, count = idx.Length, type = "SCALAR" });

            // Material, mesh and node all use index mi, so the primitive's material and the
            // scene's node list line up. A painted body gets a white base factor so its vertex
            // colours show unchanged; otherwise the clamped node colour is used. Any alpha below 1
            // selects blending.
            materials.Add(new
            {
                name = n.Name,
                pbrMetallicRoughness = cols == null
                    ? new
                    {
                        baseColorFactor = new[]
                        {
                            Math.Clamp(n.Color.X, 0f, 1f), Math.Clamp(n.Color.Y, 0f, 1f),
                            Math.Clamp(n.Color.Z, 0f, 1f), Math.Clamp(n.Alpha, 0f, 1f)
                        },
                        metallicFactor = 0f, roughnessFactor = 0.8f
                    }
                    : new { baseColorFactor = new[] { 1f, 1f, 1f, Math.Clamp(n.Alpha, 0f, 1f) }, metallicFactor = 0f, roughnessFactor = 0.8f },
                alphaMode = n.Alpha < 1f ? "BLEND" : "OPAQUE"
            });
            meshesDto.Add(new
            {
                name = n.Name, primitives = new[]
                {
                    new Dictionary<string, object?> { ["attributes"] = attrs, ["indices"] = idxAcc, ["material"] = mi }
                }
            });
            nodesDto.Add(new { name = n.Name, mesh = mi });
        }
        // The writer is flushed before bin.Length and bin.ToArray are read, so every written byte
        // is counted.
        bw.Flush();
        wp.Finish();

        var doc = new
        {
            asset = new { version = "2.0", generator = "lorveTra" },
            scene = 0,
            scenes = new[] { new { nodes = Enumerable.Range(0, meshes.Count).ToArray() } },
            nodes = nodesDto, meshes = meshesDto, materials, accessors, bufferViews = views,
            buffers = new[] { new { byteLength = (int)bin.Length } }
        };
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(doc);
        // Both chunks must be 4-byte aligned: (n + 3) & ~3 rounds up, so 101 becomes 104. The JSON
        // chunk is padded with spaces, and the binary chunk with the zeros Array.Resize adds.
        byte[] padded = new byte[(json.Length + 3) & ~3];
        Array.Fill(padded, (byte)' ');
        Array.Copy(json, padded, json.Length);
        byte[] binBytes = bin.ToArray();
        Array.Resize(ref binBytes, (binBytes.Length + 3) & ~3);

        using FileStream fs = File.Create(path);
        using BinaryWriter w = new(fs);
        w.Write(0x46546C67u);                       // "glTF"
        w.Write(2u);
        // The total is the 12-byte file header, plus an 8-byte length-and-type header for each
        // chunk, plus both padded chunk bodies.
        w.Write((uint)(12 + 8 + padded.Length + 8 + binBytes.Length));
        w.Write((uint)padded.Length);
        w.Write(0x4E4F534Au);                       // "JSON"
        w.Write(padded);
        w.Write((uint)binBytes.Length);
        w.Write(0x004E4942u);                       // "BIN\0"
        w.Write(binBytes);
        return faces;
    }

    /// <summary>
    /// Exports a list of nodes (with their meshes) as OBJ + MTL files, one material per body.
    /// </summary>
    public static int ExportObjMtl(IReadOnlyList<SceneNode> nodes, string path, IProgress<double>? progress = null)
    {
        LicenseManager.EnsureCanSave();
        var bodies = ExportableMeshes(nodes);
        // Unlike ExportGlb, an empty body list is not rejected: both files are still written with
        // only their header lines, and 0 is returned.
        WorkProgress wp = new(progress, bodies.Sum(m => m.pos.Length + m.n.Mesh!.TriangleCount));
        StringBuilder obj = new();
        StringBuilder mtl = new();
        obj.AppendLine("# lorveTra");
        // Only the file name goes on the mtllib line, and the MTL is written beside the OBJ under
        // the same base name.
        obj.Append("mtllib ").AppendLine(Path.GetFileNameWithoutExtension(path) + ".mtl");
        // OBJ vertex numbers start at 1 and continue across bodies; vbase is the number that the
        // current body's vertex 0 receives.
        int vbase = 1, faces = 0, m0 = 0;
        foreach (var (node, pos) in bodies)
        {
            // The running prefix keeps material names unique when bodies share a name; for
            // example, a second body called "Red Box" gets m1_Red_Box.
            string name = $"m{m0++}_{SafeName(node.Name)}";
            Vector3 col = node.Color;
            mtl.Append("newmtl ").AppendLine(name);
            // Kd holds the node colour and d its alpha, while any per-vertex colours go on the v
            // lines instead.
            mtl.Append("Kd ").Append(Num(col.X)).Append(' ').Append(Num(col.Y)).Append(' ').AppendLine(Num(col.Z));
            mtl.Append("d ").AppendLine(Num(node.Alpha));
            mtl.AppendLine("illum 2");
            mtl.AppendLine();
            obj.Append("o ").AppendLine(SafeName(node.Name));
            var cols = node.Mesh!.VertexColors;
            for (int i = 0; i < pos.Length; i++)
            {
                wp.Tick();
                Vector3 p = pos[i];
                obj.Append("v ").Append(Num(p.X)).Append(' ').Append(Num(p.Y)).Append(' ').Append(Num(p.Z));
                if (cols != null)
                {
                    Vector3 c = cols[i];
                    obj.Append(' ').Append(Num(c.X)).Append(' ').Append(Num(c.Y)).Append(' ').Append(Num(c.Z));
                }
                obj.AppendLine();
            }
            obj.Append("usemtl ").AppendLine(name);
            int[] idx = OrientedIndices(node);
            for (int i = 0; i < idx.Length; i += 3)
            {
                // Example: with vbase 9, the local triangle (0, 1, 2) is written as "f 9 10 11".
                obj.Append("f ").Append(vbase + idx[i]).Append(' ').Append(vbase + idx[i + 1])
                   .Append(' ').AppendLine((vbase + idx[i + 2]).ToString(CultureInfo.InvariantCulture));
                wp.Tick();
            }
            vbase += pos.Length;
            faces += idx.Length / 3;
        }
        File.WriteAllText(path, obj.ToString());
        File.WriteAllText(Path.ChangeExtension(path, ".mtl"), mtl.ToString());
        wp.Finish();
        return faces;
    }
}
