/*
 * Converts scene nodes to and from their serialised form, recursing through children. ToDto stores
 * positions and indices only when SameAsShape finds that the mesh no longer matches its shape
 * generator, and it stores any per-vertex colours either way. FromDto mirrors this: when no
 * indices were saved, it regenerates the mesh from ShapeId and the params. The roof link is
 * written as an index the caller supplies, and FromDto leaves it for a later pass to restore.
 */
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace lorveTra;

public static partial class FileIO
{
    /// <summary>Scene node to serialised node; GenRoof is stored as the roof's index in
    /// <paramref name="index"/>.</summary>
    private static NodeDto ToDto(SceneNode n, Dictionary<SceneNode, int> index)
    {
        // A roof missing from the index, such as one outside the nodes being saved, is written as
        // no roof.
        int? roof = null;
        if (n.GenRoof != null && index.TryGetValue(n.GenRoof, out int r))
            roof = r;
        NodeDto d = new()
        {
            Name = n.Name,
            ShapeId = n.ShapeId,
            Params = n.ShapeParams,
            GenId = n.GenId,
            GenParams = n.GenParams,
            GenRoof = roof,
            Position = new[] { n.Position.X, n.Position.Y, n.Position.Z },
            Rotation = new[] { n.Rotation.X, n.Rotation.Y, n.Rotation.Z, n.Rotation.W },
            Scale = new[] { n.Scale.X, n.Scale.Y, n.Scale.Z },
            Color = new[] { n.Color.X, n.Color.Y, n.Color.Z },
            PreGroupColor = n.PreGroupColor is Vector3 pc ? new[] { pc.X, pc.Y, pc.Z } : null,
            // Alpha is only stored when below 1.
            Alpha = n.Alpha < 1f ? n.Alpha : null,
            Visible = n.Visible,
            IsHole = n.IsHole,
            IsJoined = n.IsJoined
        };

        // Positions and indices are left out together, and that is what sends FromDto down its
        // regenerate path.
        if (n.Mesh != null)
        {
            // A mesh that is not (or no longer) its library shape is stored whole.
            if (!SameAsShape(n))
            {
                d.Positions = Pack(Flatten(n.Mesh.Positions));
                d.Indices = Pack(n.Mesh.Indices);
            }
            // Colours are packed even for an unchanged shape, because regeneration restores only
            // positions and indices.
            if (n.Mesh.VertexColors is Vector3[] cols)
                d.Colors = Pack(Flatten(cols));
        }

        foreach (SceneNode c in n.Children)
            d.Children.Add(ToDto(c, index));
        return d;
    }

    /// <summary>Serialised node dto to scene, handle symmetric write.</summary>
    private static SceneNode FromDto(NodeDto d)
    {
        // GenParams is copied into a new dictionary, so the node and the DTO do not share one
        // instance.
        SceneNode node = new()
        {
            Name = d.Name,
            ShapeId = d.ShapeId,
            ShapeParams = d.Params,
            GenId = d.GenId,
            GenParams = d.GenParams == null ? null : new Dictionary<string, double>(d.GenParams)
        };
        node.Position = new Vector3(d.Position[0], d.Position[1], d.Position[2]);
        node.Rotation = new Quaternion(d.Rotation[0], d.Rotation[1], d.Rotation[2], d.Rotation[3]);
        node.Scale = new Vector3(d.Scale[0], d.Scale[1], d.Scale[2]);
        node.Color = new Vector3(d.Color[0], d.Color[1], d.Color[2]);
        // A PreGroupColor of any length other than 3 is read as none.
        node.PreGroupColor = d.PreGroupColor is { Length: 3 } pg ? new Vector3(pg[0], pg[1], pg[2]) : null;
        // A missing Alpha means opaque.
        node.Alpha = System.Math.Clamp(d.Alpha ?? 1f, 0f, 1f);
        node.Visible = d.Visible;
        node.IsHole = d.IsHole;
        node.IsJoined = d.IsJoined;

        // Regeneration needs no stored indices and a ShapeId the library knows. A node with both
        // positions and indices gets them as stored, and any other combination leaves Mesh unset.
        if (d.Indices == null && node.ShapeId != null && ShapeLibrary.Get(node.ShapeId) is { } gen)
        {
            // Regenerate from the captured slider values, with any stored colours; positions
            // stored without indices (older files) replace the generated ones.
            node.ShapeParams = gen.Fix(d.Params);
            node.Mesh = gen.Create(node.ShapeParams);
            // Colours are attached only when their count matches the regenerated vertex count;
            // otherwise they are dropped.
            if (Colors(node.Mesh.VertexCount) is { } painted)
                node.Mesh = new EditMesh(node.Mesh.Positions, node.Mesh.Indices, painted);
            if (d.Positions != null)
            {
                float[] p = UnpackFloats(d.Positions);
                // Stored positions of the wrong length are ignored and the generated ones kept.
                // Matching positions overwrite the mesh's array in place, and the normals are
                // rebuilt afterwards.
                if (p.Length == node.Mesh.VertexCount * 3)
                {
                    for (int i = 0; i < node.Mesh.VertexCount; i++)
                        node.Mesh.Positions[i] = new Vector3(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]);
                    node.Mesh.RecomputeNormals();
                }
            }
        }
        else if (d.Positions != null && d.Indices != null)
        {
            float[] p = UnpackFloats(d.Positions);
            // p.Length / 3 truncates, so a trailing partial vertex is discarded.
            var pos = new Vector3[p.Length / 3];
            for (int i = 0; i < pos.Length; i++)
                pos[i] = new Vector3(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]);
            node.Mesh = new EditMesh(pos, UnpackInts(d.Indices), Colors(pos.Length));
        }

        foreach (NodeDto c in d.Children)
            node.AddChild(FromDto(c));
        return node;

        // The stored colours, when there is one per vertex.
        Vector3[]? Colors(int count)
        {
            // For example, 8 vertices need exactly 24 floats; any other count, or no stored
            // colours, gives null.
            Vector3[]? cols = null;
            if (d.Colors != null)
            {
                float[] f = UnpackFloats(d.Colors);
                if (f.Length == count * 3)
                {
                    cols = new Vector3[count];
                    for (int i = 0; i < cols.Length; i++)
                        cols[i] = new Vector3(f[i * 3], f[i * 3 + 1], f[i * 3 + 2]);
                }
            }
            return cols;
        }
    }

    /// <summary>True when the node's mesh still equals what its shape generator makes
    /// from its params, so its positions need not be stored.</summary>
    private static bool SameAsShape(SceneNode n)
    {
        // Without a known generator or without a mesh, a node never counts as its shape, so ToDto
        // stores its data in full.
        ShapeDef? def = n.ShapeId == null ? null : ShapeLibrary.Get(n.ShapeId);
        if (def == null || n.Mesh == null)
            return false;
        // Builds a fresh mesh from the current params, then compares the vertex count and each
        // position within a squared distance of 1e-10, which is a distance of about 1e-5.
        EditMesh fresh = def.Create(n.ShapeParams);
        if (fresh.VertexCount != n.Mesh.VertexCount)
            return false;
        for (int i = 0; i < fresh.VertexCount; i++)
            if (Vector3.DistanceSquared(fresh.Positions[i], n.Mesh.Positions[i]) > 1e-10f)
                return false;
        return true;
    }
}
