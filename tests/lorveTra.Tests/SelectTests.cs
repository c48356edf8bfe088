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
        group.Position = new(-50, 0, 0);   // the child follows its parent's move

        var hit = scene.Raycast(new Ray(new(100, 0, 10), -Vector3.UnitX));
        Assert.Same(near, hit!.Node);
        Assert.Equal(40f, hit.T, 4);
        Assert.Equal(new Vector3(10, 0, 10), hit.LocalPoint);

        near.Visible = false;
        Assert.Equal(10f, scene.Raycast(new Ray(new(100, 0, 10), -Vector3.UnitX))!.LocalPoint.X, 4);
        hit = scene.Raycast(new Ray(new(-200, 0, 10), Vector3.UnitX));
        Assert.Same(far, hit!.Node);
        Assert.Equal(120f, hit.T, 3);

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
        g.Update(new Ray(new(17.3f, -100, 0), Vector3.UnitY));
        g.End();
        Assert.Equal(new Vector3(5, 0, 0), node.Position);
        Assert.Equal(new Vector3(5, 30, 0), other.Position);
        Assert.False(g.Dragging);
    }

    [Fact]
    public void ResizeByAFaceHandleKeepsTheOppositeFaceInPlace()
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
        tool.Drag(RayTo(cam, arrow.Center + new Vector3(10.2f, 0, 0)), false, 1);
        tool.End();
        Assert.Equal(new Vector3(1.5f, 1, 1), node.Scale);
        Assert.Equal(new Vector3(5, 0, 0), node.Position);
    }
}
