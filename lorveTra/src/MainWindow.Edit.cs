using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace lorveTra;

public partial class MainWindow
{
    // Where each removed root was, in order of its place in its parent's list, so restoring in
    // this order lands everything back where it started.
    private List<Slot> SlotsOf(IEnumerable<SceneNode> nodes) =>
        nodes.Select(n => new Slot(n, n.Parent!, n.Parent!.Children.IndexOf(n)))
             .OrderBy(s => s.Index).ToList();

    private void RestoreSlots(IEnumerable<Slot> slots)
    {
        foreach (var slot in slots.OrderBy(s => s.Index)) _scene.Insert(slot.Node, slot.Parent, slot.Index);
    }

    // The node itself and its descendants, those that carry a mesh.
    private static IEnumerable<SceneNode> MeshNodes(SceneNode n) =>
        (n.Mesh != null ? new[] { n } : []).Concat(n.Descendants().Where(d => d.Mesh != null));

    // Their shapes as one mesh, each corner carried into `toLocal`'s space and the faces
    // re-oriented for mirroring transforms. If any shape is painted, the plain ones are painted
    // in their node colour. Null when there are no triangles.
    private static EditMesh Merged(IEnumerable<SceneNode> nodes, Matrix4x4 toLocal)
    {
        var piece = nodes.Where(n => n.Mesh != null).ToList();
        var painted = piece.Any(n => n.Mesh.VertexColors != null);
        var pos = new List<Vector3>();
        var col = new List<Vector3>();
        var tris = new List<int>();
        foreach (var node in piece)
        {
            var m = node.WorldMatrix * toLocal;
            var at = pos.Count;
            var turned = m.GetDeterminant() < 0;
            pos.AddRange(node.Mesh.Positions.Select(p => Vector3.Transform(p, m)));
            if (painted) col.AddRange(node.Mesh.VertexColors ??
                                      Enumerable.Repeat(node.Color, node.Mesh.Positions.Length).ToArray());
            for (var i = 0; i < node.Mesh.Indices.Length; i += 3)
            {
                tris.Add(node.Mesh.Indices[i] + at);
                tris.Add(node.Mesh.Indices[turned ? i + 2 : i + 1] + at);
                tris.Add(node.Mesh.Indices[turned ? i + 1 : i + 2] + at);
            }
        }

        return tris.Count == 0
            ? null
            : new EditMesh(pos.ToArray(), tris.ToArray(), painted ? col.ToArray() : null);
    }

    // The selection's shapes as Boolean inputs, each with its world transform. If any shape is
    // painted, the plain ones are painted in their node colour so the result keeps every colour.
    private static List<(EditMesh Mesh, Matrix4x4 World)> BoolInputs(IReadOnlyList<SceneNode> nodes)
    {
        var painted = nodes.Any(n => n.Mesh.VertexColors != null);
        return nodes.Select(n => (painted ? WithNodeColor(n.Mesh, n.Color) : n.Mesh, n.WorldMatrix))
                    .ToList();
    }

    private static EditMesh WithNodeColor(EditMesh m, Vector3 color)
    {
        return m.VertexColors == null
            ? new EditMesh((Vector3[])m.Positions.Clone(), (int[])m.Indices.Clone(),
                Enumerable.Repeat(color, m.Positions.Length).ToArray())
            : m;
    }

    private void Info(string text) => StatusText.Text = text;

    private static string NamesOf(IEnumerable<SceneNode> nodes)
    {
        var names = nodes.Select(n => n.Name).ToList();
        return names.Count <= 3
            ? string.Join(", ", names)
            : $"{string.Join(", ", names.Take(3))} and {names.Count - 3} more";
    }

    // A deep copy of a node and its children, meshes included.
    private static SceneNode CloneTree(SceneNode src)
    {
        var node = new SceneNode
        {
            Name = src.Mesh == null ? src.Name : src.Name + " copy",
            Mesh = src.Mesh?.Clone(),
            Position = src.Position,
            Rotation = src.Rotation,
            Scale = src.Scale,
            Color = src.Color,
            Alpha = src.Alpha,
            Visible = src.Visible,
            IsHole = src.IsHole,
            IsJoined = src.IsJoined,
            ShapeId = src.ShapeId,
            ShapeParams = (float[])src.ShapeParams?.Clone(),
            GenId = src.GenId,
            GenParams = src.GenParams == null
                ? null
                : new Dictionary<string, double>(src.GenParams),
        };
        foreach (var child in src.Children) node.AddChild(CloneTree(child));
        return node;
    }

    // The extent of the roots' solid (non-hole) shapes along `dir` in world space; 0 when there
    // is nothing to measure.
    private static float WidthAlong(IEnumerable<SceneNode> roots, Vector3 dir)
    {
        var low = float.MaxValue;
        var high = float.MinValue;
        foreach (var node in roots.SelectMany(MeshNodes).Where(n => !n.IsHole))
        {
            var matrix = node.WorldMatrix;
            foreach (var p in node.Mesh.Positions)
            {
                var q = Vector3.Dot(Vector3.Transform(p, matrix), dir);
                low = MathF.Min(low, q);
                high = MathF.Max(high, q);
            }
        }

        return high > low ? high - low : 0f;
    }

    private async void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        var roots = _scene.SelectedRoots();
        if (roots.Count == 0) return;

        // The spacing to leave between the copy and the original, typed in the toolbar.
        if (!float.TryParse(DupGapBox.Text.Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var gap) || !float.IsFinite(gap) || gap < 0)
        {
            Info("Duplicate gap must be a number of 0 or more.");
            return;
        }

        var tris = roots.SelectMany(MeshNodes).Sum(n => (long)(n.Mesh.Indices.Length / 3));
        var right = _gl.ScreenRight;
        var name = NamesOf(roots);
        Info("Duplicating...");
        IsEnabled = false;
        var busyMessage = "Duplicating " + name + "...";
        ShowBusy(busyMessage, false);
        var stopwatch = Stopwatch.StartNew();
        var ticker = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromSeconds(1) };
        ticker.Tick += (_, _) => BusyStatus.Text = busyMessage + "  " + stopwatch.Elapsed.ToString(@"mm\:ss");
        ticker.Start();

        List<SceneNode> copies = null;
        string error = null;
        TimeSpan measureTime = TimeSpan.Zero, cloneTime = TimeSpan.Zero;
        try
        {
            copies = await Task.Run(() =>
            {
                var copies = roots.Select(CloneTree).ToList();
                var firstStep = DateTime.UtcNow;

                // Each copy is stepped along the screen's right by the shape's width plus the gap.
                var snap = _gl.SnapToFace;
                var mode = snap == 0 ? gap : (float)(Math.Ceiling(snap / 16) * 16);
                var width = mode != gap
                    ? WidthAlong(roots, right) + MathF.Max(mode - WidthAlong(copies, right), 0)
                    : 0;
                var steps = roots.Select(n => WidthAlong(new[] { n }, right)).ToList();
                if (snap > 0 || gap > 0)
                {
                    for (var i = 0; i < roots.Count; i++)
                    {
                        steps[i] = WidthAlong(new[] { roots[i] }, right) + mode;
                    }
                }

                var offset = right * MathF.Max(steps.DefaultIfEmpty(0).Max(), width);

                measureTime = DateTime.UtcNow - firstStep;
                var secondStep = DateTime.UtcNow;

                foreach (var copy in copies) copy.Position += offset;
                cloneTime = DateTime.UtcNow - secondStep;
                return copies;
            });
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            ticker.Stop();
            stopwatch.Stop();
            HideBusy();
            IsEnabled = true;
            LogDuplicate(name, tris, measureTime, cloneTime, stopwatch.Elapsed, error);
        }

        if (error != null)
        {
            Info(error);
            return;
        }

        if (copies == null) return;

        foreach (var copy in copies) _scene.Add(copy, null);
        _scene.SetSelection(copies);
        _undo.Push("Duplicate " + name,
            () => copies.ForEach(n => _scene.Remove(n)),
            () => copies.ForEach(n => _scene.Add(n, null)),
            () => copies.TrueForAll(n => _scene.Nodes.Contains(n)));
    }

    // One line per duplicate with its timings, appended to a log file in the temp folder.
    private static void LogDuplicate(string name, long tris, TimeSpan measure,
        TimeSpan clone, TimeSpan total, string error)
    {
        try
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "lorveTra-duplicate.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} duplicate \"{name}\" tris={tris:N0} " +
                $"measure={measure.TotalSeconds:F2}s clone={clone.TotalSeconds:F2}s " +
                $"total={total.TotalSeconds:F2}s" +
                (error == null ? "" : " error=" + error) + Environment.NewLine);
        }
        catch (IOException) { }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var slots = SlotsOf(_scene.SelectedRoots());
        if (slots.Count == 0) return;

        var taken = slots;
        foreach (var slot in taken) _scene.Remove(slot.Node);
        _undo.Push("Delete " + NamesOf(slots.Select(s => s.Node)),
            () => RestoreSlots(taken),
            () => taken.ForEach(s => _scene.Remove(s.Node)),
            () => taken.TrueForAll(s => s.Node.Parent != null));
    }
}
