/*
 * Status text, name lists, deep copying, and the Duplicate and Delete commands with their undo
 * entries. Duplicate reads the gap and picks a direction with GridRightDirection. A worker thread
 * then measures the selection's width along that direction with WidthAlong and deep-copies each
 * root with CloneTree, shifted by width plus gap. The copies join the scene back on the UI thread.
 * Delete records each root's slot with SlotsOf and removes the roots, and its undo reinserts them
 * through RestoreSlots; both commands reuse the same node objects on every undo and redo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ManifoldSharp;

namespace lorveTra;

public partial class MainWindow
{
    private void Info(string text) => StatusText.Text = text;

    // Up to three names, then a count of the rest
    private static string NamesOf(IEnumerable<SceneNode> nodes)
    {
        var names = nodes.Select(n => n.Name).ToList();
        // Five names give "A, B, C and 2 more".
        if (names.Count <= 3) return string.Join(", ", names);
        return $"{string.Join(", ", names.Take(3))} and {names.Count - 3} more";
    }

    // Deep copy of a tree
    private static SceneNode CloneTree(SceneNode src)
    {
        // Only nodes holding a mesh get " copy" appended; group nodes keep their name. Children
        // are copied recursively below.
        var copy = new SceneNode
        {
            Name = src.Mesh is null ? src.Name : src.Name + " copy",
            Mesh = src.Mesh?.Clone(),
            Position = src.Position, Rotation = src.Rotation, Scale = src.Scale,
            Color = src.Color, Alpha = src.Alpha,
            Visible = src.Visible, IsHole = src.IsHole, IsJoined = src.IsJoined,
            ShapeId = src.ShapeId, ShapeParams = (float[]?)src.ShapeParams?.Clone(),
            GenId = src.GenId,
            GenParams = src.GenParams is { } genParams && genParams is not null
                ? new Dictionary<string, double>(genParams)
                : null,
            TextSpec = src.TextSpec,
        };
        foreach (var child in src.Children) copy.AddChild(CloneTree(child));
        return copy;
    }

    // Duplicate places a copy of the selection beside it, along the grid's
    // horizontal axis that points most toward screen right, with the extra
    // space the Duplicate gap box specifies.
    // Holes don't count toward the width; they are copied with their owner.
    // Undone/redone as one undo entry
    private static float WidthAlong(IEnumerable<SceneNode> roots, Vector3 dir)
    {
        // A tree with no non-hole geometry leaves lo above hi and gives 0, so the copy sits just
        // one gap away; projections from -5 to 15 give a width of 20.
        float lo = float.MaxValue, hi = float.MinValue;
        foreach (var root in roots)
            foreach (var n in MeshNodes(root).Where(n => !n.IsHole))
            {
                var m = n.WorldMatrix;
                foreach (var p in n.Mesh!.Positions)
                {
                    float c = Vector3.Dot(Vector3.Transform(p, m), dir);
                    lo = MathF.Min(lo, c);
                    hi = MathF.Max(hi, c);
                }
            }
        return hi > lo ? hi - lo : 0f;
    }

    private Vector3 GridRightDirection()
    {
        // The grid axis, either way round, that points most toward screen right,
        // whether the grid lies flat or stands on a wall
        var gridX = Vector3.TransformNormal(Vector3.UnitX, _gl.GridFrame);
        var gridZ = Vector3.TransformNormal(Vector3.UnitY, _gl.GridFrame);
        var right = _gl.ScreenRight;
        var best = gridX;
        // The candidate with the largest dot product wins, and ties keep the earlier one; e.g.
        // with screen right (0.6,0.8,0) and grid axes along world X and Y, +Y scores 0.8 and is
        // chosen.
        foreach (var cand in new[] { gridX, -gridX, gridZ, -gridZ })
            if (Vector3.Dot(cand, right) > Vector3.Dot(best, right)) best = cand;
        return best;
    }

    private async void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        var roots = _scene.SelectedRoots();
        if (roots.Count == 0) return;
        // Invariant culture, so "2.5" parses the same on any locale; NaN, infinity and negatives
        // are refused.
        if (!float.TryParse(DupGapBox.Text.Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float gap) || !float.IsFinite(gap) || gap < 0)
        {
            Info("Duplicate gap must be a number of 0 or more."); return;
        }

        // Trees can be heavy, so measuring and cloning run on a background
        // thread while a busy message shows
        long tris = roots.SelectMany(MeshNodes).Sum(n => n.Mesh!.TriangleCount);
        // Computed before the worker starts, so the worker uses these captured values and only
        // reads the nodes.
        var right = GridRightDirection();
        string name = NamesOf(roots);
        Info("Duplicating...");
        // A disabled window blocks further input, including another Duplicate, while the worker
        // reads the selection.
        IsEnabled = false;
        string busyMessage = "Duplicating " + name + "...";
        ShowBusy(busyMessage, showProgress: false);
        var watch = Stopwatch.StartNew();
        // Elapsed seconds, so a long run visibly still works
        var ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        ticker.Tick += (_, _) => SetBusyMessage(
            busyMessage + (char)0x20 + (char)0x00b7 + (char)0x20 + (int)watch.Elapsed.TotalSeconds + "s");
        ticker.Start();
        List<SceneNode>? copies = null;
        string? error = null;
        TimeSpan measureTime = TimeSpan.Zero, cloneTime = TimeSpan.Zero;

        try
        {
            copies = await Task.Run(() =>
            {
                var measure = Stopwatch.StartNew();
                float pitch = WidthAlong(roots, right) + gap;
                measureTime = measure.Elapsed;

                var clone = Stopwatch.StartNew();
                var clones = roots.Select(CloneTree).ToList();
                // Each copy shifts by one pitch; a 20-wide selection with gap 5 moves 25 along the
                // chosen direction.
                foreach (var c in clones) c.Position += right * pitch;
                cloneTime = clone.Elapsed;
                return clones;
            });
        }
        catch (Exception ex) { error = ex.Message; }
        finally
        {
            // The finally block restores the window and writes the log line even when the worker
            // throws.
            ticker.Stop();
            watch.Stop();
            HideBusy();
            IsEnabled = true;
            LogDuplicate(name, tris, measureTime, cloneTime, watch.Elapsed, error);
        }

        if (error is not null) { Info(error); return; }
        if (copies is null) return;

        // Copies join the scene only after the worker has finished, on the UI thread.
        foreach (var c in copies) _scene.Add(c);
        _scene.SetSelection(copies);
        // Undo and redo reuse the same copy objects, so nothing is cloned again.
        _undo.Push("Duplicate " + name,
            () => { foreach (var c in copies) _scene.Remove(c); _scene.SetSelection([]); },
            () =>   { foreach (var c in copies) _scene.Add(c);              _scene.SetSelection(copies);  },
            () => copies.Count > 0);
    }

    // %TEMP%\lorveTra-duplicate.log: timings of each duplicate, to diagnose slow ones
    private static void LogDuplicate(string name, long tris, TimeSpan measure, TimeSpan clone, TimeSpan total, string? error)
    {
        try
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} duplicate \"{name}\" tris={tris:N0} " +
                          $"measure={measure.TotalSeconds:F2}s clone={clone.TotalSeconds:F2}s total={total.TotalSeconds:F2}s" +
                          (error is null ? "" : " error=" + error);
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "lorveTra-duplicate.log"),
                               line + Environment.NewLine);
        }
        catch (IOException) { }                    // the log is a courtesy, never a reason to throw
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Slots are read before anything is removed, so each index reflects the original tree.
        var slots = SlotsOf(_scene.SelectedRoots());
        if (slots.Count is 0) return;

        // Reinsertion in ascending index order rebuilds the original order; e.g. siblings at 1 and
        // 3 go back to 1 first, so the one at 3 lands in its old place.
        var taken = slots; RemoveTakenSlots();
        _undo.Push(
            "Delete " + NamesOf(slots.Select(s => s.Node)),
            () => RestoreSlots(taken),
            RemoveTakenSlots,
            () => taken.Count > 0);

        // Deletes now and again on redo
        void RemoveTakenSlots() { foreach (var s in taken) _scene.Remove(s.Node); }
    }
}
