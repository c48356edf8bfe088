/*
 * Writes binary STL and an OBJ with per-vertex colours. Both read each node's mesh positions as
 * they are, and reverse a triangle's winding when the node's world matrix mirrors. They take every
 * given node through Bodies, without the ExportableMeshes filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Numerics;

namespace lorveTra;

public static partial class FileIO
{
    /// <summary>Binary STL with an 80-byte header and one facet per triangle.</summary>
    public static int ExportStl(IReadOnlyList<SceneNode> nodes, string path, IProgress<double>? progress = null)
    {
        LicenseManager.EnsureCanSave();
        var bodies = Bodies(nodes);
        int tris = bodies.Sum(m => m.n.Mesh!.TriangleCount);
        WorkProgress wp = new(progress, tris);
        using BinaryWriter w = new(File.Create(path));
        byte[] header = new byte[80];
        Encoding.ASCII.GetBytes("lorveTra binary STL").CopyTo(header, 0);
        w.Write(header);
        // The triangle count fills the 4 bytes after the header. Each facet then takes 50 bytes:
        // the normal, three corners and a zero attribute word.
        w.Write((uint)tris);
        foreach (var (n, pos) in bodies)
        {
            int[] ix = n.Mesh!.Indices;
            Matrix4x4 m = n.WorldMatrix;
            bool flip = m.GetDeterminant() < 0;
            for (int i = 0; i < ix.Length; i += 3)
            {
                // Swapping the second and third corners reverses the winding for mirrored nodes.
                Vector3 a = pos[ix[i]], b = pos[ix[flip ? i + 2 : i + 1]], c = pos[ix[flip ? i + 1 : i + 2]];
                Vector3 nrm = Vector3.Cross(b - a, c - a);
                // The facet normal follows the possibly swapped corners, and degenerate triangles
                // get +Z.
                nrm = nrm.LengthSquared() > 1e-20f ? Vector3.Normalize(nrm) : Vector3.UnitZ;
                foreach (Vector3 v in new[] { nrm, a, b, c })
                {
                    w.Write(v.X);
                    w.Write(v.Y);
                    w.Write(v.Z);
                }
                w.Write((ushort)0);
                wp.Tick();
            }
        }
        wp.Finish();
        return tris;
    }

    /// <summary>OBJ with per-vertex colours (the common "v x y z r g b" extension).</summary>
    public static int ExportObj(IReadOnlyList<SceneNode> nodes, string path, IProgress<double>? progress = null)
    {
        LicenseManager.EnsureCanSave();
        var bodies = Bodies(nodes);
        WorkProgress wp = new(progress, bodies.Sum(m => m.pos.Length + m.n.Mesh!.TriangleCount));
        StringBuilder sb = new();
        sb.AppendLine("# lorveTra");
        // OBJ numbers vertices from 1, continuing across bodies.
        int vbase = 1, tris = 0;
        CultureInfo inv = CultureInfo.InvariantCulture;

        foreach (var (node, pos) in bodies)
        {
            sb.Append("o ").AppendLine(node.Name.Replace(' ', '_'));
            var cols = node.Mesh!.VertexColors;
            for (int i = 0; i < pos.Length; i++)
            {
                wp.Tick();
                Vector3 p = pos[i];
                // Positions keep up to five decimals and colours four, with trailing zeros
                // dropped: 1.234567 becomes 1.23457 and 2.0 becomes 2.
                sb.Append("v ")
                    .Append(p.X.ToString("0.#####", inv)).Append(' ')
                    .Append(p.Y.ToString("0.#####", inv)).Append(' ')
                    .Append(p.Z.ToString("0.#####", inv));
                if (cols != null)
                {
                    Vector3 c = cols[i];
                    sb.Append(' ')
                        .Append(c.X.ToString("0.####", inv)).Append(' ')
                        .Append(c.Y.ToString("0.####", inv)).Append(' ')
                        .Append(c.Z.ToString("0.####", inv));
                }

                sb.AppendLine();
            }

            int[] ix = node.Mesh.Indices;
            bool flip = node.WorldMatrix.GetDeterminant() < 0;
            for (int i = 0; i < ix.Length; i += 3)
            {
                int a = ix[i] + vbase, b = ix[flip ? i + 2 : i + 1] + vbase, c = ix[flip ? i + 1 : i + 2] + vbase;
                sb.Append("f ").Append(a).Append(' ').Append(b).Append(' ')
                    .AppendLine(c.ToString());
                wp.Tick();
            }

            vbase += pos.Length;
            tris += ix.Length / 3;
        }

        wp.Finish();
        // The text is built completely in memory and written in one call, after Finish has been
        // reported.
        File.WriteAllText(path, sb.ToString());
        return tris;
    }

    /// <summary>Each node paired with its mesh positions.</summary>
    private static List<(SceneNode n, Vector3[] pos)> Bodies(IReadOnlyList<SceneNode> nodes) =>
        [.. nodes.Select(n => (n, pos: n.Mesh!.Positions))];
}
