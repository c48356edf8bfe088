// Extracted from src/lorveTra/MainWindow.cs

#nullable enable
#pragma warning disable CA5350
using ManifoldSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace lorveTra;

public partial class MainWindow
{
    /// <summary>
    /// Collects each selected root's extent along one axis (0 = X, 1 = Y, anything else = Z) from
    /// its world bounds, then moves every root along that axis only. Any mode other than "min" or
    /// "max" aligns centres. For example, extents [0,2] and [5,9] in centre mode give target
    /// (0+9)/2 = 4.5, so the first moves +3.5 and the second -2.5.
    /// </summary>
    private void AlignSelected(int axis, string mode)
    {
        var boxes = new List<(SceneNode Node, float Min, float Max)>();
        foreach (var r in _scene.SelectedRoots())
        {
            var b = WorldBounds(r).ToList();
            // Roots with no bounds are left out, so they don't count toward the two-shape minimum
            // and are never moved.
            if (b.Count > 0)
                boxes.Add((r, b.Min(x => AxisOf(x.Min, axis)), b.Max(x => AxisOf(x.Max, axis))));
        }
        if (boxes.Count < 2)
        {
            Info("Select two or more shapes to align.");
            return;
        }
        // The target is taken from the combined extent of the whole selection, not from any one
        // shape.
        var lo = boxes.Min(i => i.Min);
        var hi = boxes.Max(i => i.Max);
        var target = mode switch
        {
            "min" => lo,
            "max" => hi,
            _ => (lo + hi) / 2,
        };
        var moves = new List<(SceneNode Node, Vector3 Move)>();
        foreach (var b in boxes)
        {
            var d = Vector3.Zero;
            switch (axis)
            {
                case 0: d.X = target - axisValue(b.Min, b.Max); break;
                case 1: d.Y = target - axisValue(b.Min, b.Max); break;
                default: d.Z = target - axisValue(b.Min, b.Max); break;
            }
            moves.Add((b.Node, d));
        }

        // Picks the same edge or centre of a shape that the target was taken from, so the
        // difference is the distance that puts that point on the target.
        float axisValue(float min, float max) => mode switch
        {
            "min" => min,
            "max" => max,
            _ => (min + max) / 2,
        };
        // Each node's delta is looked up by reference in the moves list when MoveRoots asks for
        // it.
        MoveRoots(moves.Select(m => m.Node), n => moves.First(m => ReferenceEquals(m.Node, n)).Move, "Align " + NamesOf(moves.Select(m => m.Node)));
    }

    private void DropSelected()
    {
        var o = PlaneOrigin;
        var nrm = PlaneNormal;
        MoveRoots(
            _scene.SelectedRoots(),
            n =>
            {
                // Each point's signed distance above the work plane is found along its normal.
                // DefaultIfEmpty makes a shape with no points give 0, so it isn't moved.
                var low = WorldPoints(n).Select(p => Vector3.Dot(p - o, nrm)).DefaultIfEmpty().Min();
                // Moving by minus the lowest distance along the normal puts the lowest point
                // exactly on the plane, lifting shapes that are below it and lowering those above
                // it.
                return nrm * -low;
            },
            "Drop " + NamesOf(_scene.SelectedRoots())
        );
    }

    private void LayFlatSelected()
    {
        var origin = PlaneOrigin;
        var plane = PlaneNormal;
        var down = -plane;
        var roots = _scene.SelectedRoots();
        var ends = new List<(SceneNode Node, Xform Before, Xform After)>();
        var noFace = new List<SceneNode>();
        foreach (var n in roots)
        {
            var pts = WorldPoints(n).ToList();
            if (pts.Count == 0)
                continue;
            // Stays the identity when no flat bottom is found, so the shape is only dropped.
            var turn = Matrix4x4.Identity;
            // A flat face pointing down must exist before we turn the thing over.
            var face = FlatBottom(WorldTriangles(n), down);
            if (face is { } sole)
            {
                var lo = pts.Aggregate(Vector3.Min);
                var hi = pts.Aggregate(Vector3.Max);
                var centre = (lo + hi) / 2;
                // The rotation axis is perpendicular to both the face normal and down, and the
                // angle between them is acos of their clamped dot product. Together they turn the
                // face to point straight down. FlatBottom only returns normals with a positive dot
                // against down, so a near-zero cross means the face already points down and no
                // turn is needed.
                var cross = Vector3.Cross(sole, down);
                if (cross.LengthSquared() > 1e-12f)
                {
                    var turnRot = Quaternion.CreateFromAxisAngle(
                        Vector3.Normalize(cross),
                        MathF.Acos(Math.Clamp(Vector3.Dot(sole, down), -1f, 1f))
                    );
                    // Translating to the bounding-box centre, rotating, then translating back
                    // turns the shape in place instead of swinging it about the world origin.
                    turn =
                        Matrix4x4.CreateTranslation(-centre)
                        * Matrix4x4.CreateFromQuaternion(turnRot)
                        * Matrix4x4.CreateTranslation(centre);
                }
            }
            else
            {
                noFace.Add(n);
            }
            // The lowest point is measured after the turn, so the drop that follows lands the
            // rotated shape on the plane.
            var low = pts.Select(p => Vector3.Dot(Vector3.Transform(p, turn) - origin, plane)).Min();
            // With System.Numerics row vectors the turn is applied first and the drop second.
            var after = Xform.InWorld(n, turn * Matrix4x4.CreateTranslation(plane * -low));
            if (after is null)
            {
                Info(
                    $"Can't lay {n.Name} flat because its transform can't be rotated. Nothing was changed."
                );
                // Returns before any transform is applied, so a failure on any root leaves every
                // root unchanged.
                return;
            }
            ends.Add((n, Xform.From(n), after.Value));
        }
        if (noFace.Count > 0)
            Info($"No flat bottom found on {NamesOf(noFace)}, so it was only dropped onto the work plane.");
        // No undo entry is pushed when no root would actually change.
        if (ends.All(i => i.After == i.Before))
            return;
        // The new transforms are applied once here; the undo closures then swap between the saved
        // before and after states.
        foreach (var (node, _, after) in ends)
            after.Apply(node);
        _undo.Push(
            "Lay flat " + NamesOf(roots),
            () =>
            {
                foreach (var (node, before, _) in ends)
                    before.Apply(node);
            },
            () =>
            {
                foreach (var (node, _, after) in ends)
                    after.Apply(node);
            }
        );
        _scene.NotifyChanged();
    }

    /// <summary>Every triangle of <paramref name="root"/> and its descendants, in the same space as
    /// <see cref="WorldPoints"/> (so a mirrored node's triangles are flipped to face outward).</summary>
    private static IEnumerable<(Vector3 A, Vector3 B, Vector3 C)> WorldTriangles(SceneNode root)
    {
        // The root itself is included along with all of its descendants.
        foreach (var n in root.Descendants().Prepend(root))
        {
            var m = n.Mesh;
            if (m is null)
                continue;
            var w = n.WorldMatrix;
            // A negative determinant means the matrix reverses handedness. Swapping B and C
            // restores counter-clockwise winding, so the cross product still points outward.
            var mirrored = w.GetDeterminant() < 0;
            // Indices are read in threes. Trailing indices that don't make a whole triangle are
            // ignored.
            for (var t = 0; t + 2 < m.Indices.Length; t += 3)
            {
                var a = Vector3.Transform(m.Positions[m.Indices[t]], w);
                var b = Vector3.Transform(m.Positions[m.Indices[t + 1]], w);
                var c = Vector3.Transform(m.Positions[m.Indices[t + 2]], w);
                yield return mirrored ? (a, c, b) : (a, b, c);
            }
        }
    }

    /// <summary>The face that can be flat on the work plane, as a unit normal pointing the way it
    /// currently faces, or null when there isn't one. Triangles that share a direction are added
    /// together, which is what stops a faceted cylinder, cone or sphere claiming a flat bottom.</summary>
    private static Vector3? FlatBottom(IEnumerable<(Vector3 A, Vector3 B, Vector3 C)> tris, Vector3 down)
    {
        var faces = new Dictionary<(int, int, int), (float Area, Vector3 NormalSum)>();
        var total = 0f;
        foreach (var (a, b, c) in tris)
        {
            // The cross product's length is twice the triangle's area. Degenerate slivers are
            // skipped so they add neither area nor a direction.
            var cross = Vector3.Cross(b - a, c - a);
            var len = cross.Length();
            if (len < 1e-9f)
                continue;
            var n = cross / len;
            // Normals are bucketed by rounding each component times 50, a step of 0.02. For
            // example, (0, 0, -1) gives key (0, 0, -50), so coplanar triangles pointing the same
            // way land in one bucket.
            var key = (
                (int)MathF.Round(n.X * 50f),
                (int)MathF.Round(n.Y * 50f),
                (int)MathF.Round(n.Z * 50f)
            );
            var area = len / 2;
            faces.TryGetValue(key, out var f);
            // Adding the unnormalised cross products weights each triangle's direction by its area
            // within the bucket.
            faces[key] = (f.Area + area, f.NormalSum + cross);
            total += area;
        }
        Vector3? sole = null;
        var best = 0f;
        var soleArea = 0f;
        foreach (var f in faces.Values)
        {
            // The score is area times the cosine to down, so a large face tilted slightly away can
            // beat a small face pointing straight down. Faces pointing sideways or up score 0 or
            // less and are never chosen.
            var facing = f.Area * Vector3.Dot(Vector3.Normalize(f.NormalSum), down);
            if (facing > best)
            {
                best = facing;
                soleArea = f.Area;
                sole = Vector3.Normalize(f.NormalSum);
            }
        }
        // The winner must hold at least 1% of the total area. For a unit cube, the total is 6 and
        // the bottom is 1, which passes the 0.06 limit.
        return sole is not null && soleArea >= 0.01f * total ? sole : null;
    }

    // Mirror about the axis through the centre of the selection's bounding box, so each shape reflects
    // about its own centre and a group keeps its shape (mirroring about the work plane's pivot would
    // push every shape to a different distance across the table, which is the wrong thing for a group).
    private void MirrorSelected(int axis)
    {
        var roots = _scene.SelectedRoots();
        var pts = roots.SelectMany(WorldPoints).ToList();
        if (pts.Count == 0)
            return;
        var lo = pts.Aggregate(Vector3.Min);
        var hi = pts.Aggregate(Vector3.Max);
        var centre = (lo + hi) / 2;
        var flip = Vector3.One;
        switch (axis)
        {
            case 0: flip.X = -1; break;
            case 1: flip.Y = -1; break;
            default: flip.Z = -1; break;
        }
        // The matrix moves the centre to the origin, negates one axis, then moves the centre back,
        // reflecting about a plane through the centre.
        var reflect =
            Matrix4x4.CreateTranslation(-centre)
            * Matrix4x4.CreateScale(flip)
            * Matrix4x4.CreateTranslation(centre);
        var ends = new List<(SceneNode Node, Xform Before, Xform After)>();
        // Every root is checked before anything is applied, so one root that can't be reflected
        // leaves the whole selection unchanged.
        foreach (var n in roots)
        {
            var after = Xform.InWorld(n, reflect);
            if (after is null)
            {
                Info(
                    $"Can't mirror {n.Name} because its transform can't be reflected. Nothing was changed."
                );
                return;
            }
            ends.Add((n, Xform.From(n), after.Value));
        }
        foreach (var (node, _, after) in ends)
            after.Apply(node);
        _undo.Push(
            $"Mirror {NamesOf(roots)} {"XYZ"[axis]}",
            () =>
            {
                foreach (var (node, before, _) in ends)
                    before.Apply(node);
            },
            () =>
            {
                foreach (var (node, _, after) in ends)
                    after.Apply(node);
            }
        );
        _scene.NotifyChanged();
    }

    private void MirrorX_Click(object sender, RoutedEventArgs e) => MirrorSelected(0);

    private void MirrorY_Click(object sender, RoutedEventArgs e) => MirrorSelected(1);

    private void MirrorZ_Click(object sender, RoutedEventArgs e) => MirrorSelected(2);

    private void Workplane_Click(object sender, RoutedEventArgs e) => SetPlanePicking(WorkplaneBtn.IsChecked == true);

    private void ResetPlane_Click(object sender, RoutedEventArgs e) => ResetPlane();

    private void PlaneDrop_Click(object sender, RoutedEventArgs e) => DropSelected();

    private void LayFlat_Click(object sender, RoutedEventArgs e) => LayFlatSelected();

    /// <summary>
    /// The axis combo's selected index is passed as the axis number. "mid" reaches the centre
    /// branch of AlignSelected's switch.
    /// </summary>
    private void AlignMin_Click(object sender, RoutedEventArgs e) => AlignSelected(AlignAxis.SelectedIndex, "min");

    private void AlignCentre_Click(object sender, RoutedEventArgs e) => AlignSelected(AlignAxis.SelectedIndex, "mid");

    private void AlignMax_Click(object sender, RoutedEventArgs e) => AlignSelected(AlignAxis.SelectedIndex, "max");

    private static Vector3? PickColorDialog(MainWindow owner, Vector3 color)
    {
        // The dialog starts on the current colour, with its 0–1 channels converted to bytes.
        using var dlg = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            AnyColor = true,
            Color = System.Drawing.Color.FromArgb(ToByte(color.X), ToByte(color.Y), ToByte(color.Z)),
        };
        // The WPF window's native handle is passed as the owner of the Windows Forms dialog.
        var handle = new System.Windows.Interop.WindowInteropHelper(owner).Handle;
        if (dlg.ShowDialog(new WindowOwner(handle)) != System.Windows.Forms.DialogResult.OK)
            return null;
        // A cancelled dialog gives null, so callers keep the old colour. An accepted colour is
        // scaled back from bytes to 0–1.
        return new Vector3(dlg.Color.R / 255f, dlg.Color.G / 255f, dlg.Color.B / 255f);
    }

    private void PickTableColor()
    {
        if (PickColorDialog(this, _gl.TableColor) is { } c)
            _gl.TableColor = c;
    }

    private void PickWallColor()
    {
        if (PickColorDialog(this, _gl.WallColor) is { } c)
            _gl.WallColor = c;
    }

    private void TableTexture_Changed(ComboBox box)
    {
        // The flag makes this method ignore the selection change that RevertTableTexture itself
        // causes. An index of -1 means nothing is selected.
        if (_revertingTable || box.SelectedIndex < 0)
            return;
        var index = box.SelectedIndex;
        try
        {
            // The combo's index is cast straight to TableMaterial, so the item order must match
            // the enum's values.
            if ((TableMaterial)index == TableMaterial.Image)
            {
                var dlg = new OpenFileDialog
                {
                    Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
                };
                if (dlg.ShowDialog(this) != true)
                {
                    // Cancelling the file picker puts the combo back on the last material that was
                    // applied.
                    RevertTableTexture(box);
                    return;
                }
                _gl.SetTableMaterial(TableMaterial.Image, dlg.FileName);
            }
            else
            {
                _gl.SetTableMaterial((TableMaterial)index, null);
            }
            // The index is recorded only after the material has been set successfully, so a revert
            // always returns to a working choice.
            _tableTextureIndex = index;
        }
        catch (Exception ex)
            when (ex is IOException
                or UnauthorizedAccessException
                or NotSupportedException
                or InvalidOperationException
                or ArgumentException
                or OverflowException)
        {
            MessageBox.Show(
                this,
                "Could not load the table texture: " + ex.Message,
                "Table texture",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
            RevertTableTexture(box);
        }
    }

    private void RevertTableTexture(ComboBox box)
    {
        // The flag is set around the assignment so the selection change that follows is skipped by
        // TableTexture_Changed.
        _revertingTable = true;
        box.SelectedIndex = _tableTextureIndex;
        _revertingTable = false;
    }

    private void SavePresentationPhoto()
    {
        // The save dialog isn't shown at all unless RequireFullVersion allows it.
        if (!RequireFullVersion("Saving a photo"))
            return;
        var dlg = new SaveFileDialog
        {
            Filter = "PNG image (*.png)|*.png",
            DefaultExt = ".png",
            FileName = "lorveTra-photo.png",
        };
        if (dlg.ShowDialog(this) != true)
            return;
        try
        {
            _gl.SavePresentationImage(dlg.FileName);
            Info("Photo saved.");
        }
        catch (Exception ex)
            when (ex is IOException
                or UnauthorizedAccessException
                or InvalidOperationException
                or ArgumentException)
        {
            MessageBox.Show(
                this,
                "Could not save the photo: " + ex.Message,
                "Save photo",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }
}
