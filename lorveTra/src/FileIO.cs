using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace lorveTra;

public static partial class FileIO
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>All mesh data is packed as base64 of raw binary — compact and fast to
    /// read.</summary>
    private static string Pack(float[] a)
    {
        byte[] b = new byte[a.Length * 4];
        System.Buffer.BlockCopy(a, 0, b, 0, b.Length);
        return System.Convert.ToBase64String(b);
    }

    private static float[] UnpackFloats(string s)
    {
        byte[] b = System.Convert.FromBase64String(s);
        float[] a = new float[b.Length / 4];
        System.Buffer.BlockCopy(b, 0, a, 0, a.Length * 4);
        return a;
    }

    private static string Pack(int[] a)
    {
        byte[] b = new byte[a.Length * 4];
        System.Buffer.BlockCopy(a, 0, b, 0, b.Length);
        return System.Convert.ToBase64String(b);
    }

    private static int[] UnpackInts(string s)
    {
        byte[] b = System.Convert.FromBase64String(s);
        int[] a = new int[b.Length / 4];
        System.Buffer.BlockCopy(b, 0, a, 0, a.Length * 4);
        return a;
    }

    private static float[] Flatten(Vector3[] v)
    {
        float[] a = new float[v.Length * 3];
        for (int i = 0; i < v.Length; i++)
        {
            a[i * 3] = v[i].X;
            a[i * 3 + 1] = v[i].Y;
            a[i * 3 + 2] = v[i].Z;
        }
        return a;
    }

    private sealed class ProjectDto
    {
        public int Version { get; set; } = 2;
        public List<NodeDto> Nodes { get; set; } = new();
    }

    public static void SaveProject(Scene scene, string path)
    {
        LicenseManager.EnsureCanSave();
        ProjectDto dto = new();
        var index = IndexOf(SceneNode.Flatten(scene.Root.Children));
        foreach (SceneNode n in scene.Root.Children)
            dto.Nodes.Add(ToDto(n, index));
        File.WriteAllText(path, JsonSerializer.Serialize(dto, Json));
    }

    /// <summary>progress gets a 0..1 fraction as the nodes are read.</summary>
    public static List<SceneNode> LoadProject(string path, IProgress<double>? progress = null)
    {
        ProjectDto dto = JsonSerializer.Deserialize<ProjectDto>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException("Empty project file.");
        List<SceneNode> roots = new(dto.Nodes.Count);
        for (int i = 0; i < dto.Nodes.Count; i++)
        {
            roots.Add(FromDto(dto.Nodes[i]));
            progress?.Report((i + 1.0) / dto.Nodes.Count);
        }
        LinkRoofs(roots, dto.Nodes);
        return roots;
    }

    /// <summary>World-space copies of the visible, non-hole meshes of the given roots and
    /// their descendants (or of the whole scene), with the winding flipped where the
    /// transform mirrors — ready for an exporter.</summary>
    public static List<SceneNode> SnapshotNodes(Scene scene, IReadOnlyCollection<SceneNode>? roots = null)
    {
        IEnumerable<SceneNode> all = roots == null
            ? scene.Nodes
            : roots.SelectMany(r => r.Descendants().Prepend(r));
        List<SceneNode> snap = new();
        foreach (SceneNode n in all)
        {
            if (n.Mesh == null || !n.Visible || n.IsHole)
                continue;
            Matrix4x4 m = n.WorldMatrix;
            int[] idx = (int[])n.Mesh.Indices.Clone();
            if (m.GetDeterminant() < 0)
                for (int i = 0; i < idx.Length; i += 3)
                    (idx[i + 1], idx[i + 2]) = (idx[i + 2], idx[i + 1]);
            Vector3[] pos = n.Mesh.Positions.Select(p => Vector3.Transform(p, m)).ToArray();
            snap.Add(new SceneNode
            {
                Name = n.Name, Color = n.Color, Alpha = n.Alpha,
                Mesh = new EditMesh(pos, idx, (Vector3[]?)n.Mesh.VertexColors?.Clone())
            });
        }
        return snap;
    }

    /// <summary>Meshes with no triangles are dropped.</summary>
    static List<(SceneNode n, Vector3[] pos)> ExportableMeshes(IReadOnlyList<SceneNode> nodes) =>
        [.. Bodies(nodes).Where(m => m.n.Mesh!.Indices.Length != 0)];

    /// <summary>A node's triangle indices with the winding flipped when its transform
    /// mirrors, so exported (and then imported) triangles face outward.</summary>
    static int[] OrientedIndices(SceneNode node)
    {
        int[] idx = (int[])node.Mesh!.Indices.Clone();
        if (node.WorldMatrix.GetDeterminant() < 0)
            for (int i = 0; i < idx.Length; i += 3)
                (idx[i + 1], idx[i + 2]) = (idx[i + 2], idx[i + 1]);
        return idx;
    }

    /// <summary>Welds coincident vertices by quantised position, drops the triangles the
    /// weld collapses and the vertices no triangle uses any more, and turns the result
    /// outward when its signed volume is negative. src gives each kept triangle's index
    /// in the source.</summary>
    static (Vector3[] pos, int[] idx, int[] src) WeldForExport(Vector3[] pos, int[] idx)
    {
        var map = new Dictionary<(int, int, int), int>();
        int[] remap = new int[pos.Length];
        var ws = new List<Vector3>();
        for (int i = 0; i < pos.Length; i++)
        {
            Vector3 p = pos[i];
            var key = ((int)MathF.Round(p.X * 10000), (int)MathF.Round(p.Y * 10000), (int)MathF.Round(p.Z * 10000));
            if (!map.TryGetValue(key, out int w))
            {
                w = ws.Count;
                map[key] = w;
                ws.Add(p);
            }
            remap[i] = w;
        }

        var newIdx = new List<int>(idx.Length);
        var kept = new List<int>(idx.Length / 3);
        for (int i = 0; i < idx.Length; i += 3)
        {
            int a = remap[idx[i]], b = remap[idx[i + 1]], c = remap[idx[i + 2]];
            if (a == b || b == c || a == c) continue;
            kept.Add(i / 3);
            newIdx.Add(a);
            newIdx.Add(b);
            newIdx.Add(c);
        }

        // Renumber the vertices in order of first use, leaving out the unused ones.
        int[] map3 = new int[ws.Count];
        Array.Fill(map3, -1);
        var kept3 = new List<Vector3>();
        int[] idx2 = newIdx.ToArray();
        for (int i = 0; i < idx2.Length; i++)
        {
            int v = idx2[i];
            if (map3[v] < 0)
            {
                map3[v] = kept3.Count;
                kept3.Add(ws[v]);
            }
            idx2[i] = map3[v];
        }

        double vol = 0;
        for (int i = 0; i < idx2.Length; i += 3)
        {
            Vector3 a = kept3[idx2[i]], b = kept3[idx2[i + 1]], c = kept3[idx2[i + 2]];
            vol += Vector3.Dot(a, Vector3.Cross(b, c));
        }
        if (vol < 0)
            for (int i = 0; i < idx2.Length; i += 3)
                (idx2[i + 1], idx2[i + 2]) = (idx2[i + 2], idx2[i + 1]);
        return (kept3.ToArray(), idx2, kept.ToArray());
    }
}
