/*
 * Rescales the selected top-level shapes by a unit-conversion factor as one undoable step. The
 * selection's world bounding box is shown in the dialog and fixes the pivot, ModelScales.Factor
 * turns the dialog's two choices into a factor, and every root's new transform is computed before
 * any is applied. PushTransforms then records the old transforms for undo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;

namespace lorveTra;

// Model scaling (e.g. a printer schematic drawn in inches shown in mm)
public partial class MainWindow
{
    // Scale the selection to a real-world size.
    //   1. Dialog: "schematic units are ___" -> "real size should be ___"
    //   2. Every object scales about the X and Y center of the whole selection,
    //      keeping its bottom: the pieces keep their layout relative to each other
    //   3. The change is undoable
    private void ModelReScaler_Click(object sender, RoutedEventArgs e)
    {
        var roots = _scene.SelectedRoots().ToList();
        if (roots.Count == 0) { Info("Select one or more shapes to resize."); return; }

        // A root without geometry adds no box, and a selection with no boxes at all stops here.
        var boxes = roots.SelectMany(WorldBounds).ToList();
        if (boxes.Count == 0) { Info("The selection has no geometry to resize."); return; }
        var min = boxes.Select(b => b.Item1).Aggregate(Vector3.Min);
        var max = boxes.Select(b => b.Item2).Aggregate(Vector3.Max);
        var dlg = new ScaleDialog(this, max - min);
        if (dlg.ShowDialog() != true) return;

        double factor = ModelScales.Factor(dlg.From, dlg.To);
        // A factor within 1e-9 of 1 would change nothing, so no transform is touched and no undo
        // entry is pushed.
        if (Math.Abs(factor - 1.0) < 1e-9) { Info($"The selection is already at {dlg.To.Name} scale."); return; }

        // The pivot is centred in X and Y and sits at the bottom in Z, so the floor stays at
        // min.Z; e.g. a box from (0,0,0) to (10,4,2) scaled by 25.4 keeps (5,2,0), and x=0 moves
        // to 5+(0-5)*25.4 = -122.
        var pivot = new Vector3((min.X + max.X) / 2f, (min.Y + max.Y) / 2f, min.Z);
        // System.Numerics multiplies row vectors, so the leftmost matrix applies first: move the
        // pivot to the origin, scale, then move back.
        var scale = Matrix4x4.CreateTranslation(-pivot)
                  * Matrix4x4.CreateScale((float)factor)
                  * Matrix4x4.CreateTranslation(pivot);

        // Every transform is worked out first, so a failure changes nothing
        var adjustments = new List<(SceneNode Node, Xform From, Xform To)>();
        foreach (var root in roots)
        {
            // InWorld gives null for a root it can't scale, and the return here comes before any
            // transform is applied.
            if (Xform.InWorld(root, scale) is not { } to)
            {
                Info("Can't resize " + root.Name + " because its transform can't be scaled. Nothing was changed.");
                return;
            }
            adjustments.Add((root, Xform.From(root), to));
        }

        foreach (var (node, _, to) in adjustments) to.Apply(node);
        PushTransforms("Scale", [.. adjustments.Select(i => (i.Node, i.From))]);
        _scene.NotifyChanged();
        Info($"Resized {NamesOf(roots)} from {dlg.From.Name} to {dlg.To.Name} scale (factor {factor:0.####}).");
    }
}
