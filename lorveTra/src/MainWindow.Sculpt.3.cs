// Extracted from src/lorveTra/MainWindow.cs

using System;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;

namespace lorveTra;

public partial class MainWindow
{
    #region Sculpt

    /// <summary>
    /// A selected index of -1, meaning nothing is chosen, is clamped to 0, so the first tool
    /// applies.
    /// </summary>
    private SculptTool CurTool => (SculptTool)Math.Max(0, ToolBox.SelectedIndex);

    private BrushShape CurShape => (BrushShape)Math.Max(0, BrushShapeBox.SelectedIndex);

    private void SculptModeChanged()
    {
        if (SculptPanel is null)
            return;
        var on = Sculpting;
        SculptPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Any stroke or dot drag in progress is dropped on each mode change, whether sculpting
        // turns on or off.
        CancelStroke();
        _sHover = null;
        if (!on)
        {
            // Leaving sculpt mode discards the placed dots.
            _dots.Clear();
            return;
        }
        _sTarget = SculptTargetFromSelection();
        UpdateSculptPanel();
        Info("Select a body, then drag on it. Shift does the opposite. [ and ] change size.");
    }

    private void SculptTool_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (SculptPanel is null || FixPanel is null)
            return;
        CancelStroke();
        UpdateSculptPanel();
        if (Sculpting)
            Info(SculptEngine.Help(CurTool));
    }

    private void UpdateSculptPanel()
    {
        if (FixPanel is null || DepthPanel is null)
            return;
        var t = CurTool;
        var fix = t == SculptTool.Fix;
        FixPanel.Visibility = fix ? Visibility.Visible : Visibility.Collapsed;
        SizePanel.Visibility = fix ? Visibility.Collapsed : Visibility.Visible;
        // The brush shape box shows only for non-Fix tools that use a shape.
        BrushShapeBox.Visibility = fix || !SculptEngine.UsesBrushShape(t) ? Visibility.Collapsed : Visibility.Visible;
        DepthPanel.Visibility = SculptEngine.UsesDepth(t) ? Visibility.Visible : Visibility.Collapsed;
        StrengthPanel.Visibility = SculptEngine.UsesStrength(t) ? Visibility.Visible : Visibility.Collapsed;
        SmoothStrokeBox.Visibility = SculptEngine.UsesSmoothStroke(t) ? Visibility.Visible : Visibility.Collapsed;
        DepthLabel.Text = t switch
        {
            SculptTool.Add => "Height mm",
            SculptTool.Pull or SculptTool.Inflate => "Distance mm",
            _ => "Depth mm",
        };
    }

    private void SculptHelp_Click(object sender, RoutedEventArgs e) =>
        MessageDialog.Show(this, SculptEngine.Help(CurTool), "Sculpt: " + SculptEngine.Label(CurTool));

    private SceneNode? SculptTargetFromSelection()
    {
        var sel = _scene.Selected;
        // Only a body with a mesh and no children qualifies; a group or an empty selection gives
        // null.
        return sel is not null && sel.Mesh is not null && sel.Children.Count == 0 ? sel : null;
    }

    /// <summary>
    /// `is` binds before `==`, so the result is true when "tool is Add or Pull" differs from shift:
    /// Add without shift adds, Add with shift removes, and other tools add only with shift.
    /// </summary>
    private bool EffectiveAdd(bool shift) =>
        CurTool is SculptTool.Add or SculptTool.Pull == shift ? false : true;

    /// <summary>
    /// Resets all stroke state; _dragDot -1 means no dot is being dragged.
    /// </summary>
    private void CancelStroke()
    {
        _sStroking = false;
        _sPts.Clear();
        _sTrail.Clear();
        _sEnd = null;
        _dragDot = -1;
    }

    /// <summary>
    /// The face normal comes from the cross product of triangle tri's two edges, with UnitZ for a
    /// degenerate triangle; it is flipped when its world direction points away from the camera.
    /// </summary>
    private Vector3 LocalNormal(SceneNode node, int tri, Vector3 worldPoint)
    {
        var m = node.Mesh!;
        var i = tri * 3;
        var cross = Vector3.Cross(
            m.Positions[m.Indices[i + 1]] - m.Positions[m.Indices[i]],
            m.Positions[m.Indices[i + 2]] - m.Positions[m.Indices[i]]
        );
        var n = cross.LengthSquared() > 1e-18f ? Vector3.Normalize(cross) : Vector3.UnitZ;
        if (Vector3.Dot(WorldNormal(node, n), _gl.CameraPosition - worldPoint) < 0)
            n = -n;
        return n;
    }

    /// <summary>
    /// Normals use the inverse transpose so that non-uniform scale keeps them perpendicular to the
    /// surface; a non-invertible matrix returns the local normal unchanged.
    /// </summary>
    private static Vector3 WorldNormal(SceneNode node, Vector3 nLocal)
    {
        if (!Matrix4x4.Invert(node.WorldMatrix, out var inv))
            return nLocal;
        var world = Vector3.TransformNormal(nLocal, Matrix4x4.Transpose(inv));
        return world.LengthSquared() > 1e-18f ? Vector3.Normalize(world) : nLocal;
    }

    /// <summary>
    /// Near-zero components become +1e-6 so later divisions stay finite; (2, 0, 1) becomes (2,
    /// 1e-6, 1).
    /// </summary>
    private static Vector3 SafeScale(Vector3 s) =>
        new(
            MathF.Abs(s.X) < 1e-6f ? 1e-6f : s.X,
            MathF.Abs(s.Y) < 1e-6f ? 1e-6f : s.Y,
            MathF.Abs(s.Z) < 1e-6f ? 1e-6f : s.Z
        );

    /// <summary>
    /// Positions are multiplied by the scale and normals divided by it, then renormalised: scale
    /// (2,1,1) turns normal (1,1,0) into the direction of (0.5,1,0).
    /// </summary>
    private static StrokePt ToScaled(StrokePt p, Vector3 scale)
    {
        var safe = SafeScale(scale);
        var n = p.N / safe;
        return new(p.P * safe, n.LengthSquared() > 1e-18f ? Vector3.Normalize(n) : p.N);
    }

    private StrokePt HitPoint(Hit h) => new(h.LocalPoint, LocalNormal(h.Node, h.Triangle, h.WorldPoint));

    /// <summary>
    /// A hit on another body makes it the target, clears the old body's dots and selects it.
    /// </summary>
    private Hit? ClaimHit(Ray ray)
    {
        var hit = _scene.Raycast(ray);
        if (hit is null || hit.Node.Mesh is null)
            return null;
        if (hit.Node != _sTarget)
        {
            _sTarget = hit.Node;
            _dots.Clear();
            _scene.Selected = hit.Node;
        }
        return hit;
    }

    private void SculptDown(Ray ray, int x, int y)
    {
        if (_sBusy)
            return;
        // The press position is kept for the 4-pixel click-versus-drag test.
        _downX = x;
        _downY = y;
        CancelStroke();
        if (CurTool == SculptTool.Fix)
        {
            _dragDot = DotAt(ray);
            return;
        }
        var hit = ClaimHit(ray);
        if (hit is null)
            return;
        var sp = HitPoint(hit);
        _sPts.Add(sp);
        _sTrail.Add(new(hit.WorldPoint, WorldNormal(hit.Node, sp.N)));
        // The first point seeds the distance used to space later stroke points.
        _sLastWorld = hit.WorldPoint;
        // The add or remove direction is fixed at the press, so changing shift mid-stroke has no
        // effect.
        _sAdd = EffectiveAdd(GlHost.ShiftDown);
        _sStroking = true;
    }
    #endregion
}
