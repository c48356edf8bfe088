/*
 * Tests picking and moving scene nodes: Scene.Raycast through a parented hierarchy, Gizmo move and
 * rotate drags that carry the Extras nodes along, and SelectionTool resize handles. The expected
 * numbers treat each Node box as spanning -10..10 in x and y and 0..20 in z.
 */
using System.Numerics;
using lorveTra;
using static lorveTra.Tests.Core;

namespace lorveTra.Tests;

public class SelectTests
{
    [Fact]
    public void RaycastPicksTheNearestVisibleNode()
    {
        var scene = new Scene();
        var near = Node(new(50, 0, 0));
        var group = new SceneNode { Position = new(0, 0, 0) };
        var far = Node(new(-20, 0, 0));
        scene.Add(Node(new(0, 0, 0)));
        scene.Add(group);
        scene.Add(near);
        scene.Add(far, group);
        // Because the group moves after far is added, far ends up at -50 + (-20) = -70 in world
        // space.
        group.Position = new(-50, 0, 0);   // the child follows its parent's move

        // The ray at z = 10 first meets near's +X face at world x = 60, which is T = 40 and the
        // local point (10, 0, 10).
        var hit = scene.Raycast(new Ray(new(100, 0, 10), -Vector3.UnitX));
        Assert.Same(near, hit!.Node);
        Assert.Equal(40f, hit.T, 4);
        Assert.Equal(new Vector3(10, 0, 10), hit.LocalPoint);

        near.Visible = false;
        // With near hidden, the same ray reaches the origin node's face at x = 10.
        Assert.Equal(10f, scene.Raycast(new Ray(new(100, 0, 10), -Vector3.UnitX))!.LocalPoint.X, 4);
        // From x = -200, the first face is far's at -80, so T = 120; the group has no mesh to hit.
        hit = scene.Raycast(new Ray(new(-200, 0, 10), Vector3.UnitX));
        Assert.Same(far, hit!.Node);
        Assert.Equal(120f, hit.T, 3);

        // At z = 30 the ray passes above every box top at z = 20, so nothing is hit.
        Assert.Null(scene.Raycast(new Ray(new(100, 0, 30), -Vector3.UnitX)));
    }

    [Fact]
    public void GizmoMoveSnapsToTheStepAndCarriesTheOtherSelectedNodes()
    {
        var node = Node(Vector3.Zero);
        var other = Node(new(0, 30, 0));
        var g = new Gizmo { Mode = TransformMode.Move, Node = node, Extras = [other], SnapStep = 5 };
        var press = new Ray(new(10, -100, 0), Vector3.UnitY);
        int axis = g.HitTest(press, 100);
        Assert.Equal(0, axis);
        Assert.True(g.Begin(axis, press, 100));
        // The pointer moves 7.3 along X, which lands as 5 on the step-5 grid, and other moves by
        // the same 5.
        g.Update(new Ray(new(17.3f, -100, 0), Vector3.UnitY));
        g.End();
        Assert.Equal(new Vector3(5, 0, 0), node.Position);
        Assert.Equal(new Vector3(5, 30, 0), other.Position);
        Assert.False(g.Dragging);
    }

    // A ring turns each object about the world axis, whatever its start rotation.
    [Fact]
    public void GizmoRotateTurnsAboutTheWorldAxis()
    {
        var turned = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2);
        var node = new SceneNode { Rotation = turned };
        var other = new SceneNode { Position = new(0, 30, 0), Rotation = turned };
        var g = new Gizmo { Mode = TransformMode.Rotate, Node = node, Extras = [other] };
        // The press meets the x = 0 plane at (0, 0, 10) and the update meets it at (0, 10, 0), a
        // quarter turn apart about X.
        Assert.True(g.Begin(0, new Ray(new(100, 0, 10), -Vector3.UnitX), 100));
        g.Update(new Ray(new(100, 10, 0), -Vector3.UnitX));
        g.End();
        foreach (var n in new[] { node, other })
            Assert.Equal(1f, MathF.Abs(Vector3.Transform(Vector3.UnitX, n.Rotation).Z), 4);
    }

    [Fact]
    public void ResizeKeepsTheOppositeFaceOrBottomCornerInPlace()
    {
        var node = Node(Vector3.Zero);
        var roots = new[] { node };
        var cam = new Vector3(10, -100, 10);
        var tool = new SelectionTool();
        tool.Layout(roots, cam);
        var arrow = tool.Handles.Single(h => h.Kind == HandleKind.Face && h.Axis == 0 && h.Sign == 1);
        var press = RayTo(cam, arrow.Center);
        var h = tool.HitTest(press)!;
        Assert.Equal(arrow.Key, h.Key);
        Assert.True(tool.BeginHandle(h, roots, press, cam));
        // The 10.2 pull lands as 10, widening the 20-wide box to 30 (scale 1.5). The centre moves
        // 5, which keeps the -X face at -10.
        tool.Drag(RayTo(cam, arrow.Center + new Vector3(10.2f, 0, 0)), false, 1);
        tool.End();
        Assert.Equal(new Vector3(1.5f, 1, 1), node.Scale);
        Assert.Equal(new Vector3(5, 0, 0), node.Position);

        // A corner cube with Shift scales uniformly about the opposite bottom corner.
        node = Node(Vector3.Zero);
        roots = [node];
        tool.Layout(roots, cam);
        var corner = tool.Handles.Single(h => h.Kind == HandleKind.Corner && h.Hx == 1 && h.Hy == 1);
        Assert.True(tool.BeginHandle(corner, roots, RayTo(cam, corner.Center), cam));
        // The Shift drag gives a uniform scale of 1.5, and the world minimum (-10, -10, 0) must
        // stay where it was.
        tool.Drag(RayTo(cam, corner.Center + new Vector3(10, 10, 0)), true, 0);
        tool.End();
        Assert.Equal(new Vector3(1.5f), node.Scale);
        var world = node.Mesh!.Positions.Select(p => Vector3.Transform(p, node.WorldMatrix)).ToArray();
        Assert.Equal((-10f, -10f, 0f), (world.Min(p => p.X), world.Min(p => p.Y), world.Min(p => p.Z)));
    }
}
