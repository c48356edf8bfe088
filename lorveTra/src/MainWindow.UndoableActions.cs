/*
 * Helpers for undoable edits: recording where nodes sit in their parents so they can be put back,
 * and gathering meshes into one mesh or into Boolean operands. SlotsOf captures node, parent and
 * index before removal, and RestoreSlots reinserts them in ascending index order. MeshNodes finds
 * the nodes holding geometry, Merged bakes several meshes into one frame, and BoolInputs with
 * WithNodeColor make operands agree on whether they carry vertex colors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ManifoldSharp;

namespace lorveTra;

public partial class MainWindow
{
    /// <summary>
    /// Indices are read from the live tree, so this must run before any of the nodes is removed;
    /// every node is assumed to have a parent.
    /// </summary>
    private List<Slot> SlotsOf(IEnumerable<SceneNode> nodes) =>
        [.. nodes.Select(n => new Slot(n, n.Parent!, n.Parent!.Children.IndexOf(n)))
                 .OrderBy(s => s.Index)];

    private void RestoreSlots(IEnumerable<Slot> slots)
    {
        // Ascending index order: each put-back lands before the next higher one is reinserted
        foreach (var slot in slots.OrderBy(s => s.Index))
            _scene.Insert(slot.Node, slot.Parent, slot.Index);
    }

    // Every node in n's tree that holds geometry, n included
    private static IEnumerable<SceneNode> MeshNodes(SceneNode n) =>
        (n.Mesh is not null ? (SceneNode[])[n] : []).Concat(
        n.Descendants().Where(d => d.Mesh is not null));

    // The nodes' meshes appended into one mesh in toLocal's frame
    private static EditMesh? Merged(IEnumerable<SceneNode> nodes, Matrix4x4 toLocal)
    {
        var group = nodes.Where(n => n.Mesh is not null).ToList();
        bool painted = group.Any(n => n.Mesh!.VertexColors is not null);   // unpainted meshes then add their flat color
        var verts = new List<Vector3>();
        var paint = new List<Vector3>();
        var tris = new List<int>();
        foreach (var n in group)
        {
            // Takes each vertex from the node's space through world into toLocal's frame.
            var local = n.WorldMatrix * toLocal;
            // Offsets this mesh's indices past the vertices already gathered; e.g. after an
            // 8-vertex mesh, index 0 becomes 8.
            int baseIdx = verts.Count;
            bool flip = local.GetDeterminant() < 0;
            verts.AddRange(n.Mesh!.Positions.Select(p => Vector3.Transform(p, local)));
            if (painted)
                paint.AddRange(n.Mesh.VertexColors ?? [.. Enumerable.Repeat(n.Color, n.Mesh.Positions.Length)]);
            for (int t = 0; t < n.Mesh.Indices.Length; t += 3)
            {
                // Mirroring (negative determinant) reverses triangle orientation
                tris.Add(n.Mesh.Indices[t] + baseIdx);
                tris.Add(n.Mesh.Indices[flip ? t + 2 : t + 1] + baseIdx);
                tris.Add(n.Mesh.Indices[flip ? t + 1 : t + 2] + baseIdx);
            }
        }
        // No triangles at all gives null rather than an empty mesh.
        return tris.Count is 0 ? null : new EditMesh([.. verts], [.. tris], painted ? [.. paint] : null);
    }

    // Operands for a Boolean: each mesh with its world matrix; when any
    // operand is painted, every one gets vertex colors.
    private static List<(EditMesh Mesh, Matrix4x4 World)> BoolInputs(IReadOnlyList<SceneNode> nodes)
    {
        // Every node is assumed to have a mesh.
        bool painted = nodes.Any(n => n.Mesh!.VertexColors is not null);
        return [.. nodes.Select(n => (painted ? WithNodeColor(n.Mesh!, n.Color) : n.Mesh!, n.WorldMatrix))];
    }

    // The mesh painted in the node's flat color; an already painted mesh is kept
    private static EditMesh WithNodeColor(EditMesh m, Vector3 color) => m.VertexColors is null
        ? new EditMesh((Vector3[])m.Positions.Clone(), (int[])m.Indices.Clone(),
                        [.. Enumerable.Repeat(color, m.Positions.Length)])
        : m;
}
