/*
 * Provides the work-plane and selection commands (mirror, drop, lay flat, align), the table and
 * wall colour pickers, the table-material combo and the presentation photo export. Mirror and lay
 * flat each work out a world-space end transform for every selected root before touching any of
 * them, so a single failure aborts with the scene unchanged. They then apply every end and push
 * one undo step whose two closures reapply either the start or the end transforms. Drop and align
 * instead hand a per-root offset to MoveRoots. The texture combo shares _revertingTable and
 * _tableTextureIndex with RevertTableTexture so a failed or cancelled choice can be put back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace lorveTra;

// The work plane, the tools that use it, and colours/presentation.
public partial class MainWindow
{
    // ---- workplane controls -------------------------------------------

    private void Workplane_Click(object sender, RoutedEventArgs e)
        => SetPlanePicking(WorkplaneBtn.IsChecked == true);

    private void ResetPlane_Click(object sender, RoutedEventArgs e) => ResetPlane();
    private void PlaneDrop_Click(object sender, RoutedEventArgs e) => DropSelected();

    // ---- selected-shape tools (no workplane needed) ---------------------

    private void MirrorX_Click(object sender, RoutedEventArgs e) => MirrorSelected(0);
    private void MirrorY_Click(object sender, RoutedEventArgs e) => MirrorSelected(1);
    private void MirrorZ_Click(object sender, RoutedEventArgs e) => MirrorSelected(2);

    // Mirrors every selected shape across the plane through the centre of the
    // whole selection. The group stays exactly where it is.
    //
    // It is one undoable step. If any shape's transform can't be reflected,
    // nothing is changed.
    private void MirrorSelected(int axis)
    {
        // The mirror plane comes from the points of all selected roots together, so the shapes
        // swap places within the group as well as flipping.
        var roots = _scene.SelectedRoots();
        var pts = roots.SelectMany(WorldPoints).ToList();
        // With no points there is nothing to mirror, and no undo step is pushed.
        if (pts.Count == 0) return;

        var min = pts.Aggregate(Vector3.Min);
        var max = pts.Aggregate(Vector3.Max);
        // Centre of the combined box; for X spanning -2 to 6 the centre is 2, so x maps to 4 - x,
        // sending -2 to 6 and 6 to -2, and the box stays put.
        var centre = (min + max) / 2f;
        var scale = Vector3.One;
        switch (axis) { case 0: scale.X = -1; break; case 1: scale.Y = -1; break; default: scale.Z = -1; break; }
        // System.Numerics applies row-vector matrices left to right: move the centre to the
        // origin, flip the one axis, then move back.
        var mirror = Matrix4x4.CreateTranslation(-centre)
                   * Matrix4x4.CreateScale(scale)
                   * Matrix4x4.CreateTranslation(centre);

        // Every end is computed before any is applied, which is what lets the early return below
        // leave the scene untouched.
        var ends = new List<(SceneNode Node, Xform Start, Xform End)>();
        foreach (var node in roots)
        {
            var want = Xform.InWorld(node, mirror);
            if (want == null)
            {
                Info($"Can't mirror {node.Name} because its transform can't be reflected. Nothing was changed.");
                return;
            }
            // The start is captured here, before any shape moves, so undo restores the exact prior
            // state.
            ends.Add((node, Xform.From(node), (Xform)want));
        }

        foreach (var (node, _, end) in ends) end.Apply(node);
        // The axis index 0, 1 or 2 picks the letter X, Y or Z for the undo label.
        _undo.Push($"Mirror {NamesOf(roots)} {"XYZ"[axis]}",
            () => { foreach (var (node, start, _) in ends) start.Apply(node); },
            () => { foreach (var (node, _, end) in ends) end.Apply(node); });
        _scene.NotifyChanged();
    }

    private void DropSelected()
    {
        // The plane is read once so every shape is dropped onto the same plane.
        var origin = PlaneOrigin;
        var normal = PlaneNormal;
        MoveRoots(_scene.SelectedRoots(), n =>
        {
            // Signed offset of each point along the plane normal; a shape with no points gets 0
            // and so does not move.
            var lowest = WorldPoints(n).Select(p => Vector3.Dot(p - origin, normal))
                                       .DefaultIfEmpty(0f).Min();
            // With normal (0,0,1) at height 0, a lowest point at z = 3 gives a move of (0,0,-3),
            // and a lowest point at z = -2 is lifted by 2.
            return normal * -lowest;   // bringing the lowest point onto the plane
        }, $"Drop {NamesOf(_scene.SelectedRoots())}");
    }

    private void LayFlat_Click(object sender, RoutedEventArgs e) => LayFlatSelected();

    // Rolls every selected shape so its flat bottom lies flat on the work
    // plane, then drops it there. "Flat bottom" is found on the shape itself:
    // triangles are grouped by their (coarsely quantised) facing, and the
    // group whose area, weighted by how squarely it points down, is largest
    // wins.
    //
    // The whole selection lays down in one undo step. A shape whose transform
    // can't be rotated makes the whole command a no-op.
    private void LayFlatSelected()
    {
        var origin = PlaneOrigin;
        var normal = PlaneNormal;
        var down = -normal;                 // the way "flat" means
        var roots = _scene.SelectedRoots();
        var ends = new List<(SceneNode Node, Xform Start, Xform End)>();
        var noFlat = new List<SceneNode>();

        foreach (var node in roots)
        {
            var pts = WorldPoints(node).ToList();
            // Shapes with no points are skipped entirely, and they get neither an undo entry nor a
            // message.
            if (pts.Count == 0) continue;

            var turn = Matrix4x4.Identity;
            // A non-null result always has a positive dot with down, because FlatBottom only
            // accepts groups that point down.
            var bottom = FlatBottom(WorldTriangles(node), down);
            if (bottom is Vector3 b)
            {
                var min = pts.Aggregate(Vector3.Min);
                var max = pts.Aggregate(Vector3.Max);
                var pivot = (min + max) / 2f;   // turn about the shape's box centre

                // Tilt as little as possible: rotate the bottom onto "down".
                var axis = Vector3.Cross(b, down);
                // A near-zero cross product here can only mean the bottom already faces down, so
                // the shape keeps the identity turn and is only dropped.
                if (axis.LengthSquared() > 1e-12f)
                {
                    // Clamping keeps Acos from returning NaN when rounding pushes the dot product
                    // just past ±1.
                    var angle = MathF.Acos(Math.Clamp(Vector3.Dot(b, down), -1f, 1f));
                    var q = Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), angle);
                    turn = Matrix4x4.CreateTranslation(-pivot)
                         * Matrix4x4.CreateFromQuaternion(q)
                         * Matrix4x4.CreateTranslation(pivot);
                }
            }
            else noFlat.Add(node);

            // Whether laid over or only dropped, it ends resting on the work
            // plane like a drop.
            var lifted = turn * Matrix4x4.CreateTranslation(
                normal * -pts.Min(p => Vector3.Dot(Vector3.Transform(p, turn) - origin, normal)));
            // The drop distance is measured on the turned points, so the lift matches where the
            // shape ends up after rotating.
            var end = Xform.InWorld(node, lifted);
            if (end == null)
            {
                Info($"Can't lay {node.Name} flat because its transform can't be rotated. Nothing was changed.");
                return;
            }
            ends.Add((node, Xform.From(node), (Xform)end));
        }

        if (noFlat.Count > 0)
            Info($"No flat bottom found on {NamesOf(noFlat)}, so it was only dropped onto the work plane.");
        // This also covers an empty list: when nothing would move, no undo step is pushed.
        if (ends.All(i => i.End == i.Start)) return;

        foreach (var (node, _, end) in ends) end.Apply(node);
        _undo.Push($"Lay flat {NamesOf(roots)}",
            () => { foreach (var (node, start, _) in ends) start.Apply(node); },
            () => { foreach (var (node, _, end) in ends) end.Apply(node); });
        _scene.NotifyChanged();
    }

    // Every triangle of a shape and its descendants, in world space.
    private static IEnumerable<(Vector3 A, Vector3 B, Vector3 C)> WorldTriangles(SceneNode root)
    {
        // The root comes first, then its descendants, so a parent's own mesh is counted as well.
        foreach (var n in root.Descendants().Prepend(root))
        {
            var mesh = n.Mesh;
            if (mesh == null) continue;
            var world = n.WorldMatrix;
            // A negative determinant reverses triangle winding, so swapping B and C keeps the
            // cross-product normals facing the same way they did before the reflection.
            var mirrored = world.GetDeterminant() < 0f;
            // A trailing index count that is not a multiple of three is ignored.
            for (var t = 0; t + 2 < mesh.Indices.Length; t += 3)
            {
                var a = Vector3.Transform(mesh.Positions[mesh.Indices[t]], world);
                var b = Vector3.Transform(mesh.Positions[mesh.Indices[t + 1]], world);
                var c = Vector3.Transform(mesh.Positions[mesh.Indices[t + 2]], world);
                yield return mirrored ? (a, c, b) : (a, b, c);
            }
        }
    }

    // The normal of the facing group whose area times how squarely it points
    // down is largest, or null when nothing points down or that group holds
    // less than a hundredth of the shape's total area.
    private static Vector3? FlatBottom(
        IEnumerable<(Vector3 A, Vector3 B, Vector3 C)> tris, Vector3 down)
    {
        // Normals are bucketed by each component times 50, rounded. A face with normal (0,0,-1)
        // keys as (0,0,-50), while one tilted to x = 0.013 rounds to key 1 and falls in a separate
        // group.
        var groups = new Dictionary<(int, int, int), (float Area, Vector3 Sum)>();
        float total = 0f;
        foreach (var (a, b, c) in tris)
        {
            // The cross length is twice the triangle area. That is why it is halved when summed,
            // and why the raw vectors are summed, so larger triangles steer the group normal more.
            var raw = Vector3.Cross(b - a, c - a);
            var area = raw.Length();
            // Degenerate triangles are skipped so the normalisation below never divides by zero.
            if (area < 1e-9f) continue;
            var normal = raw / area;
            var key = ((int)MathF.Round(normal.X * 50f),
                       (int)MathF.Round(normal.Y * 50f),
                       (int)MathF.Round(normal.Z * 50f));
            groups.TryGetValue(key, out var g);
            groups[key] = (g.Area + area / 2f, g.Sum + raw);
            total += area / 2f;
        }

        Vector3? best = null;
        float bestDrop = 0f, bestArea = 0f;

        foreach (var (area, sum) in groups.Values)
        {
            var n = Vector3.Normalize(sum);
            // Groups facing sideways or up give a drop of zero or less and can never beat the
            // starting bestDrop of 0.
            var drop = area * Vector3.Dot(n, down);
            if (drop > bestDrop) { bestDrop = drop; bestArea = area; best = n; }
        }

        // For example, with a total area of 200, a winning group of 1.5 is under the 2 threshold
        // and yields null.
        return best is { } found && bestArea >= 0.01f * total ? found : null;
    }

    // ---- alignment --------------------------------------------------------

    private void AlignMin_Click(object sender, RoutedEventArgs e) => AlignSelected(AlignAxis.SelectedIndex, "min");
    private void AlignCentre_Click(object sender, RoutedEventArgs e) => AlignSelected(AlignAxis.SelectedIndex, "mid");
    private void AlignMax_Click(object sender, RoutedEventArgs e) => AlignSelected(AlignAxis.SelectedIndex, "max");

    // Lines up two or more shapes on one axis: every selected shape's low,
    // middle or high face on that axis gets moved to a common line, in one
    // undo step. The line is the lowest, highest or middle of the group as a
    // whole, and the middle one is of their combined bounds rather than each
    // shape's own.
    private void AlignSelected(int axis, string mode)
    {
        var items = new List<(SceneNode node, float min, float max)>();
        foreach (var node in _scene.SelectedRoots())
        {
            var pts = WorldBounds(node).ToList();
            // Shapes with no bounds are left out and do not count toward the two needed.
            if (pts.Count == 0) continue;
            items.Add((node, pts.Min(b => AxisOf(b.min, axis)),
                              pts.Max(b => AxisOf(b.max, axis))));
        }
        if (items.Count < 2) { Info("Select two or more shapes to align."); return; }

        var lo = items.Min(i => i.min);
        var hi = items.Max(i => i.max);
        // With shapes spanning X 0 to 4 and 10 to 12, mid gives a target of 6, so the first moves
        // by +4 and the second by -5, and both end up centred on 6.
        var target = mode switch { "min" => lo, "max" => hi, _ => (lo + hi) / 2f };

        var deltas = items.ToDictionary(i => i.node, i =>
        {
            var from = mode switch { "min" => i.min, "max" => i.max, _ => (i.min + i.max) / 2f };
            var d = Vector3.Zero;
            switch (axis) { case 0: d.X = target - from; break; case 1: d.Y = target - from; break; default: d.Z = target - from; break; }
            return d;
        });

        MoveRoots(items.Select(i => i.node), n => deltas[n], $"Align {NamesOf(items.Select(i => i.node))}");
    }

    // ---- factory table colours and the work plane --------------------------

    // The picker only changes the colour when the dialog is confirmed.
    private void PickTableColor()
    {
        // The current colour seeds the dialog, and a null result leaves it as it was.
        var picked = PickColorDialog(this, _gl.TableColor);
        if (picked is Vector3 c) _gl.TableColor = c;
    }

    private void PickWallColor()
    {
        var picked = PickColorDialog(this, _gl.WallColor);
        if (picked is Vector3 c) _gl.WallColor = c;
    }

    private static Vector3? PickColorDialog(MainWindow owner, Vector3 color)
    {
        using var dialog = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            AnyColor = true,
            Color = System.Drawing.Color.FromArgb(
                ToByte(color.X), ToByte(color.Y), ToByte(color.Z)),
        };
        // Passing the main window's handle as owner keeps this Windows Forms dialog on top of the
        // WPF window. Its 0–255 bytes are scaled back to the 0–1 range used by the colour vectors.
        return dialog.ShowDialog(new WindowOwner(new System.Windows.Interop.WindowInteropHelper(owner).Handle))
            == System.Windows.Forms.DialogResult.OK
            ? new Vector3(dialog.Color.R / 255f, dialog.Color.G / 255f, dialog.Color.B / 255f)
            : null;
    }

    // ---- table and backdrop materials ---------------------------------------

    // A preset loads straight away; the picture entry opens a picker and puts
    // the previous choice back if none is chosen.
    private void TableTexture_Changed(ComboBox box)
    {
        // The flag stops the SelectedIndex change made by a revert from re-entering this handler,
        // and a negative index means nothing is selected.
        if (_revertingTable || box.SelectedIndex < 0) return;
        var index = box.SelectedIndex;
        try
        {
            // Entry 4 asks for an image file, and every other index is cast straight to a
            // TableMaterial.
            if (index == 4)
            {
                var dialog = new OpenFileDialog
                {
                    Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
                };
                if (dialog.ShowDialog(this) != true) { RevertTableTexture(box); return; }
                _gl.SetTableMaterial(TableMaterial.Image, dialog.FileName);
            }
            else _gl.SetTableMaterial((TableMaterial)index, null);
            // The index is stored only after the material loads, so a revert always returns to the
            // last choice that worked.
            _tableTextureIndex = index;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
            or NotSupportedException or InvalidOperationException or ArgumentException
            or OverflowException)
        {
            MessageBox.Show(this, "Could not load the table texture: " + ex.Message,
                "Table texture", MessageBoxButton.OK, MessageBoxImage.Error);
            RevertTableTexture(box);
        }
    }

    // Putting the combo back without the change event firing again.
    private void RevertTableTexture(ComboBox box)
    {
        // The flag is set before the selection changes, so the change event this triggers returns
        // at once.
        _revertingTable = true;
        box.SelectedIndex = _tableTextureIndex;
        _revertingTable = false;
    }

    // Saves the presentation view to a PNG.
    private void SavePresentationPhoto()
    {
        // When the full-version check returns false, no dialog is shown.
        if (!RequireFullVersion("Saving a photo")) return;
        var dialog = new SaveFileDialog
        {
            Filter = "PNG image (*.png)|*.png",
            DefaultExt = ".png",
            FileName = "lorveTra-photo.png",
        };
        if (dialog.ShowDialog(this) != true) return;
        // The saved message is shown only if writing the image did not throw.
        try { _gl.SavePresentationImage(dialog.FileName); Info("Photo saved."); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                                          or InvalidOperationException or ArgumentException)
        { MessageBox.Show(this, "Could not save the photo: " + ex.Message, "Save photo",
            MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
