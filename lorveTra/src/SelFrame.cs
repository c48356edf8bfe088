using System.Numerics;

namespace lorveTra;

/// <summary>Oriented transform frame for the current selection.</summary>
public sealed class SelFrame
{
    /// <summary>Selected node, or null when none is set.</summary>
    public SceneNode? Node;

    /// <summary>World-space centre of the frame box.</summary>
    public Vector3 Center;

    /// <summary>Size along each local axis.</summary>
    public Vector3 Size;

    /// <summary>Orientation of the local axes in world space.</summary>
    public Quaternion Q = Quaternion.Identity;

    /// <summary>Local bounds min along each local axis.</summary>
    public Vector3 LocalMin;

    /// <summary>Local bounds max along each local axis.</summary>
    public Vector3 LocalMax;

    /// <summary>Axis map for single-node frames.</summary>
    public int[] Map = { 0, 1, 2 };

    /// <summary>Axis signs for single-node frames.</summary>
    public float[] Sgn = { 1, 1, 1 };

    /// <summary>True when the frame has a node.</summary>
    public bool Single => Node != null;

    /// <summary>World direction of local axis i.</summary>
    public Vector3 Axis(int i) => Vector3.Transform(SelectionTool.Unit(i), Q);

    /// <summary>World position of box corner c with bit n selecting max on axis n.</summary>
    public Vector3 Corner(int c) =>
        Center + Vector3.Transform(new Vector3(
            (c & 1) != 0 ? Size.X / 2f : -Size.X / 2f,
            (c & 2) != 0 ? Size.Y / 2f : -Size.Y / 2f,
            (c & 4) != 0 ? Size.Z / 2f : -Size.Z / 2f), Q);
}
