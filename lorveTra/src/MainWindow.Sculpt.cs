/*
 * Drives the sculpting panel and the start of a stroke. Entering sculpt mode or switching tool
 * cancels any stroke and shows only the settings the current tool uses. A pointer press either
 * picks a dot (Fix), fills a hole (Fill), or claims the body under the ray and records the first
 * stroke point twice: once in the mesh's own space in _sPts and once in world space in _sTrail.
 * The stroke direction is fixed at that moment from Shift. Mesh-space normals are flipped toward
 * the camera and carried through scale changes with inverse scaling.
 */
using Silk.NET.OpenGL;
using System;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace lorveTra;

// Free-hand sculpting.
//
// Nothing here runs until a sculpt tool is the current tool. A stroke starts
// on the body under the pointer; Shift makes it work the opposite way.
public partial class MainWindow
{
    /// <summary>
    /// Math.Max turns a combo with no selection (-1) into the first enum value.
    /// </summary>
    private SculptTool CurTool => (SculptTool)Math.Max(0, ToolBox.SelectedIndex);
    private BrushShape CurShape => (BrushShape)Math.Max(0, BrushShapeBox.SelectedIndex);

    private void SculptModeChanged()
    {
        if (SculptPanel == null) return;
        var on = Sculpting;
        SculptPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Any mode change drops the current stroke and hover, and leaving sculpt mode also clears
        // the dots.
        CancelStroke();
        _sHover = null;
        if (!on) { _dots.Clear(); return; }

        _sTarget = SculptTargetFromSelection();
        UpdateSculptPanel();
        Info("Select a body, then drag on it. Shift does the opposite. [ and ] change size.");
    }

    // Switching tools drops any stroke in progress and reshapes the panel.
    private void SculptTool_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (SculptPanel == null || FixPanel == null) return;
        CancelStroke();
        UpdateSculptPanel();
        if (Sculpting) Info(SculptEngine.Help(CurTool));
    }

    // Settings the current tool doesn't use are hidden rather than sitting
    // there meaning nothing.
    private void UpdateSculptPanel()
    {
        if (FixPanel == null || DepthPanel == null) return;
        var tool = CurTool;
        var fix = tool == SculptTool.Fix;
        FixPanel.Visibility = fix ? Visibility.Visible : Visibility.Collapsed;
        SizePanel.Visibility = fix ? Visibility.Collapsed : Visibility.Visible;
        // The brush shape is hidden for Fix and for any tool the engine says does not use it.
        BrushShapeBox.Visibility = fix || !SculptEngine.UsesBrushShape(tool)
            ? Visibility.Collapsed : Visibility.Visible;
        DepthPanel.Visibility = SculptEngine.UsesDepth(tool) ? Visibility.Visible : Visibility.Collapsed;
        StrengthPanel.Visibility = SculptEngine.UsesStrength(tool)
            ? Visibility.Visible : Visibility.Collapsed;
        SmoothStrokeBox.Visibility = SculptEngine.UsesSmoothStroke(tool)
            ? Visibility.Visible : Visibility.Collapsed;
        DepthLabel.Text = tool == SculptTool.Add ? "Height mm"
                        : tool == SculptTool.Pull || tool == SculptTool.Inflate ? "Distance mm" : "Depth mm";
    }

    private void SculptHelp_Click(object sender, RoutedEventArgs e)
        => MessageDialog.Show(this, SculptEngine.Help(CurTool), "Sculpt: " + SculptEngine.Label(CurTool));

    // A sculpt stroke goes onto one body, so only a selected single body with
    // a mesh and no children is taken from the selection.
    private SceneNode SculptTargetFromSelection()
    {
        var s = _scene.Selected;
        // Returns null unless the selection is a leaf body that has a mesh.
        return s != null && s.Mesh != null && s.Children.Count == 0 ? s : null;
    }

    // Add and Pull push outward by default; Shift inverts that.
    private bool EffectiveAdd(bool shift) => (CurTool is SculptTool.Add or SculptTool.Pull) == !shift;

    private void CancelStroke()
    {
        _sStroking = false;
        _sPts.Clear(); _sTrail.Clear();
        // A _dragDot of -1 means no dot is being dragged.
        _sEnd = null; _dragDot = -1;
    }

    // Normal of the hit triangle in mesh space, flipped if needed so that it
    // faces the camera.
    private Vector3 LocalNormal(SceneNode node, int tri, Vector3 worldPoint)
    {
        var mesh = node.Mesh!;
        var o = tri * 3;
        var nLocal = Vector3.Cross(mesh.Positions[mesh.Indices[o + 1]] - mesh.Positions[mesh.Indices[o]],
                                   mesh.Positions[mesh.Indices[o + 2]] - mesh.Positions[mesh.Indices[o]]);
        // A degenerate triangle falls back to +Z rather than normalising a zero vector.
        nLocal = nLocal.LengthSquared() > 1e-18f ? Vector3.Normalize(nLocal) : Vector3.UnitZ;
        // The facing test runs in world space against the direction from the hit point to the
        // camera.
        if (Vector3.Dot(WorldNormal(node, nLocal), _gl.CameraPosition - worldPoint) < 0f) nLocal = -nLocal;
        return nLocal;
    }

    // Mesh-local normal back into world space, for comparing which way it
    // faces against the eye.
    private static Vector3 WorldNormal(SceneNode node, Vector3 nLocal)
    {
        // A transform that cannot be inverted leaves the normal as it is.
        if (!Matrix4x4.Invert(node.WorldMatrix, out var inv)) return nLocal;
        // The inverse-transpose keeps the normal perpendicular to the surface under non-uniform
        // scale.
        var w = Vector3.TransformNormal(nLocal, Matrix4x4.Transpose(inv));
        return w.LengthSquared() > 1e-18f ? Vector3.Normalize(w) : nLocal;
    }

    // Scale components this close to zero are replaced with a tiny positive
    // value, so nothing divides by a true zero.
    private static Vector3 SafeScale(Vector3 s)
        => new(MathF.Abs(s.X) < 1e-6f ? 1e-6f : s.X,
               MathF.Abs(s.Y) < 1e-6f ? 1e-6f : s.Y,
               MathF.Abs(s.Z) < 1e-6f ? 1e-6f : s.Z);

    // The same point, expressed under a new scale. Both the position and the
    // normal change, so the normal comes out renormalised.
    private static StrokePt ToScaled(StrokePt p, Vector3 scale)
    {
        var s = SafeScale(scale);
        // Positions are multiplied by the scale and normals divided by it. With scale (2,1,1), the
        // point (1,1,1) becomes (2,1,1), and the normal (0.707,0.707,0) becomes (0.354,0.707,0),
        // which renormalises to (0.447,0.894,0).
        var n = p.N / s;
        return new StrokePt(p.P * s, n.LengthSquared() > 1e-18f ? Vector3.Normalize(n) : p.N);
    }

    // Where the pointer is on the body, expressed on the unscaled model.
    private StrokePt HitPoint(Hit h) => new(h.LocalPoint, LocalNormal(h.Node, h.Triangle, h.WorldPoint));

    // What the pointer is over, if it is a body with a mesh. Hitting another
    // body makes it the target and selects it.
    private Hit ClaimHit(Ray ray)
    {
        var hit = _scene.Raycast(ray);
        if (hit == null || hit.Node.Mesh == null) return null;
        // Hitting a different body switches the target, drops the old body's dots and moves the
        // selection to it.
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
        // Presses are ignored while _sBusy is set. Otherwise the press position is recorded before
        // any stroke state is reset.
        if (_sBusy) return;
        _downX = x; _downY = y;
        CancelStroke();
        if (CurTool == SculptTool.Fix)
        {
            _dragDot = DotAt(ray);
            return;
        }
        if (CurTool == SculptTool.Fill)
        {
            FillHoleAt(ray);
            return;
        }

        var h = ClaimHit(ray);          // the first body hit wins
        if (h == null) return;

        // Both lists start with the same hit, in mesh space and in world space.
        var p0 = HitPoint(h);
        _sPts.Add(p0);
        _sTrail.Add(new StrokePt(h.WorldPoint, WorldNormal(h.Node, p0.N)));
        _sLastWorld = h.WorldPoint;
        // Shift is read only here, so the stroke keeps one direction even if Shift changes
        // mid-drag.
        _sAdd = EffectiveAdd(GlHost.ShiftDown);
        _sStroking = true;
    }
}
