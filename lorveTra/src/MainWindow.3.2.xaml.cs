/*
 * Group, ungroup, hole, hide and show, join, separate and boolean button handlers for the scene
 * tree. Most handlers snapshot what they need, build an apply closure and a revert closure, run
 * the apply once, and push both onto _undo, sometimes with a predicate that decides whether redo
 * is still possible. Group and Join await MeshBoolean.RunBig for mesh work and change the scene
 * only after every await has finished. Separate does the same with SplitConnected, then swaps each
 * multi-piece source for its pieces at the source's old slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;

namespace lorveTra;

public partial class MainWindow
{
    /// <summary>
    /// The new group takes the first slot's parent and index. Every await in the hole-cutting pass
    /// finishes before Take runs, so a failure, an open mesh or an empty outcome returns without
    /// changing the scene.
    /// </summary>
    private async void Group_Click(object sender, RoutedEventArgs e)
    {
        List<Slot> slots = SlotsOf(_scene.SelectedRoots());
        if (slots.Count < 2)
        {
            Info("Select two or more objects (Shift+click) to group.");
            return;
        }

        SceneNode parent = slots[0].Parent;
        int index = slots[0].Index;
        List<SceneNode> members = slots.Select(s => s.Node).ToList();
        // Each member's transform is captured before anything is reparented, and Take looks it up
        // through members.IndexOf when adding kept members to the group.
        List<Xform> memberXforms = members.Select(Xform.From).ToList();
        SceneNode group = new SceneNode { Name = $"Group {++_counter}" };

        // A boolean only makes sense between closed shapes. Holes that overlap a solid
        // sharing this group are cut into it now, so the holes land in the group
        // already cut and the group stays one movable unit. Nothing touches the scene
        // until the cutting finishes.
        List<SceneNode> holes = members.Where(m => m.Mesh != null && m.IsHole).ToList();
        // Solids include mesh nodes nested inside members, but holes are only top-level members
        // that carry a mesh themselves.
        List<SceneNode> solids = members.SelectMany(MeshNodes).Where(n => !n.IsHole).Distinct().ToList();
        List<(SceneNode Node, EditMesh Before, EditMesh After)> cuts = [];
        HashSet<SceneNode> usedHoles = [];

        if (holes.Count > 0 && solids.Count > 0)
        {
            // Every mesh under the members is checked, not only the holes and solids that will be
            // cut, so any open mesh cancels the whole group.
            if (members.SelectMany(MeshNodes).Any(m => !m.Mesh.IsClosed()))
            {
                Info("Cutting holes needs closed (watertight) shapes; some selected meshes have open edges.");
                return;
            }

            IsEnabled = false;
            ShowBusy("Cutting holes...", determinate: false);
            IProgress<double> progress = BusyProgress();
            try
            {
                for (int si = 0; si < solids.Count; si++)
                {
                    SceneNode s = solids[si];
                    // Each solid reports into an equal slice of the bar: with four solids, the one
                    // at si = 2 starts at 0.5 and spans 0.25.
                    IProgress<double> solidProgress =
                        WorkProgress.Map(progress, (double)si / solids.Count, 1.0 / solids.Count);
                    // This cheap bounding-box test runs on the UI thread and narrows the
                    // candidates before the exact Overlaps test runs in the background.
                    List<SceneNode> candidates = holes.Where(h => WorldOverlap(h, s)).ToList();
                    if (candidates.Count == 0) continue;

                    Matrix4x4 solidWorld = s.WorldMatrix;
                    EditMesh solidSource = s.Mesh;
                    List<SceneNode> overlapping = await MeshBoolean.RunBig(() =>
                        candidates.Where(h => MeshBoolean.Overlaps(solidSource, solidWorld, h.Mesh, h.WorldMatrix))
                            .ToList());
                    if (overlapping.Count == 0) continue;
                    // A hole that overlaps any solid is marked as used and is later left out of
                    // the group.
                    usedHoles.UnionWith(overlapping);

                    // Hole matrices are multiplied by the inverse of the solid's world matrix, so
                    // the solid goes into Combine with Identity and the cut mesh stays in the
                    // solid's own local frame.
                    Matrix4x4.Invert(s.WorldMatrix, out Matrix4x4 inv);
                    EditMesh solidMesh = s.Mesh;
                    List<(EditMesh Mesh, Matrix4x4 World)> holeInputs =
                        overlapping.Select(h => (h.Mesh, h.WorldMatrix * inv)).ToList();
                    EditMesh cut = await MeshBoolean.RunBig(() =>
                        MeshBoolean.Combine([(solidMesh, Matrix4x4.Identity)], holeInputs, solidProgress));
                    // The untouched mesh is stored as Before so that Take and Restore can swap
                    // between the two through UndoOps.Edit.
                    cuts.Add((s, solidMesh, cut));
                }
            }
            catch (Exception ex)
            {
                // Cuts already computed are discarded, and the finally block re-enables the window
                // before the method returns.
                Info(ex.Message);
                return;
            }
            finally
            {
                HideBusy();
                IsEnabled = true;
            }
        }

        HashSet<SceneNode> consumed = [];
        foreach ((SceneNode node, _, EditMesh? after) in cuts)
            if (after == null) consumed.Add(node); // entirely inside a hole: nothing left

        List<SceneNode> kept = members.Where(m => !usedHoles.Contains(m) && !consumed.Contains(m)).ToList();
        // Consumed solids nested inside a member are listed separately so Take can remove them
        // from under their parents.
        List<Slot> nestedGone = SlotsOf(cuts.Where(c => c.After == null && !members.Contains(c.Node)).Select(c => c.Node));
        if (kept.Count == 0)
        {
            Info("Nothing is left after cutting the holes.");
            return;
        }

        // PreGroupColor is recorded on every mesh whatever the Multicolor setting, and Restore
        // clears it again.
        bool unifyColor = !(MulticolorBtn.IsChecked == true);
        List<SceneNode> meshes = members.SelectMany(MeshNodes).ToList();
        List<Vector3> oldColors = meshes.Select(m => m.Color).ToList();
        for (int k = 0; k < meshes.Count; k++) meshes[k].PreGroupColor = oldColors[k];
        // The colour comes from the first mesh node under the first kept member, or from that
        // member itself when it holds no mesh.
        Vector3 groupColor = MeshNodes(kept[0]).Select(m => (Vector3?)m.Color).FirstOrDefault() ?? kept[0].Color;
        List<Slot> taken = slots;

        void Take()
        {
            foreach (Slot s in taken) _scene.Remove(s.Node);
            foreach (Slot s in nestedGone) _scene.Remove(s.Node);
            // The saved index is clamped to the parent's current child count: an index of 3 with
            // two children left gives 2.
            _scene.Insert(group, parent, Math.Min(index, parent.Children.Count));
            for (int k = 0; k < kept.Count; k++) group.AddChild(kept[k], memberXforms[members.IndexOf(kept[k])]);
            if (unifyColor)
                foreach (SceneNode m in meshes) m.Color = groupColor;
            else
                for (int k = 0; k < meshes.Count; k++) meshes[k].Color = oldColors[k];
            foreach ((SceneNode node, EditMesh before, EditMesh? after) in cuts)
                if (after != null)
                    UndoOps.Edit(node, before, after, "Group hole");
            _scene.Selected = group;
        }

        // Restore reverses Take in order, and it resets colours only when Take unified them, since
        // Take leaves them unchanged otherwise.
        void Restore()
        {
            _scene.Remove(group);
            RestoreSlots(taken);
            RestoreSlots(nestedGone);
            for (int k = 0; k < meshes.Count; k++)
            {
                meshes[k].PreGroupColor = null;
                if (unifyColor) meshes[k].Color = oldColors[k];
            }
            foreach ((SceneNode node, EditMesh before, EditMesh? after) in cuts)
                if (after != null)
                    UndoOps.Edit(node, after, before, "Group hole");
            _scene.SetSelection(taken.Select(s => s.Node));
        }

        Take();
        _undo.Push("Group " + NamesOf(members) + " as " + group.Name, Restore, Take, () => Restorable([parent]));
    }

    // Overlap test on bounding boxes in world space: a cheap check so a group's
    // scattered holes are only cut into the members that actually need them.
    private static bool WorldOverlap(SceneNode first, SceneNode second)
    {
        (Vector3 aMin, Vector3 aMax) = PositionBounds(first.Mesh.Positions.Select(v => Vector3.Transform(v, first.WorldMatrix)));
        (Vector3 bMin, Vector3 bMax) = PositionBounds(second.Mesh.Positions.Select(v => Vector3.Transform(v, second.WorldMatrix)));
        // Strict comparisons mean boxes that only touch on a face do not count as overlapping.
        return aMin.X < bMax.X && aMax.X > bMin.X &&
               aMin.Y < bMax.Y && aMax.Y > bMin.Y &&
               aMin.Z < bMax.Z && aMax.Z > bMin.Z;
    }

    /// <summary>
    /// Only selected roots that have no mesh and at least one child are treated as groups.
    /// </summary>
    private void Ungroup_Click(object sender, RoutedEventArgs e)
    {
        List<SceneNode> groups = _scene.SelectedRoots()
            .Where(n => n.Mesh == null && n.Children.Count > 0).ToList();
        if (groups.Count == 0)
        {
            Info("Select a group to ungroup.");
            return;
        }

        var steps = groups.Select(g =>
        {
            // Was keeps the child's own local transform for Settle, and Now keeps the transform
            // with the group folded in for Loosen.
            var members = g.Children.Select(c => (Node: c, Was: Xform.From(c), Now: WorldXform(c, g))).ToList();
            return (Group: g, Slot: SlotsOf([g])[0], Members: members);
        }).ToList();

        void Loosen()
        {
            foreach (var st in steps)
            {
                _scene.Remove(st.Group);
                // The index is clamped once and then incremented, so members land in order at the
                // group's former position.
                int at = Math.Min(st.Slot.Index, st.Slot.Parent.Children.Count);
                st.Group.Children.Clear(); // reparent without recomputing the local transform
                foreach ((SceneNode m, _, Xform now) in st.Members)
                {
                    m.LocalPosition = now.Position;
                    m.LocalRotation = now.Rotation;
                    m.LocalScale = now.Scale;
                    _scene.Insert(m, st.Slot.Parent, at++);
                }
            }

            _scene.SetSelection(steps.SelectMany(st => st.Members.Select(m => m.Node)));
        }

        // Settle reverses Loosen by detaching each member, reattaching it to its group with the
        // Was transform, and reinserting the group.
        void Settle()
        {
            foreach (var st in steps)
            {
                foreach ((SceneNode m, Xform was, _) in st.Members)
                {
                    _scene.Remove(m);
                    st.Group.AddChild(m, was);
                }

                _scene.Insert(st.Group, st.Slot.Parent, Math.Min(st.Slot.Index, st.Slot.Parent.Children.Count));
            }

            _scene.SetSelection(steps.Select(st => st.Group));
        }

        Loosen();
        _undo.Push("Ungroup " + NamesOf(steps.Select(s => s.Group)),
            Settle, Loosen, () => Restorable([.. groups]));
    }

    // A member's transform with the group folded in, so it stays put when released
    // into the group's parent.
    private static Xform WorldXform(SceneNode child, SceneNode group)
    {
        // In System.Numerics row-vector order the child's matrix is applied first and the group's
        // second. Only the group's local matrix is folded in, because members move up into the
        // group's parent.
        Matrix4x4.Decompose(child.LocalMatrix * group.LocalMatrix, out Vector3 scale, out System.Numerics.Quaternion rot, out Vector3 pos);
        return new Xform(pos, rot, scale);
    }

    private void Hole_Click(object sender, RoutedEventArgs e)
    {
        List<SceneNode> selected = _scene.SelectedRoots().SelectMany(MeshNodes).Distinct().ToList();
        bool hole = HoleBox.IsChecked == true;
        // Only nodes whose flag differs are changed and recorded, so undo never flips a node that
        // was already in the requested state.
        List<SceneNode> changed = selected.Where(t => t.IsHole != hole).ToList();
        if (changed.Count == 0) return; // already in the requested state

        foreach (SceneNode n in changed) n.IsHole = hole;
        _undo.Push("Make " + NamesOf(changed) + " " + (hole ? "a hole" : "solid"),
            () => { foreach (SceneNode n in changed) n.IsHole = !hole; },
            () => { foreach (SceneNode n in changed) n.IsHole = hole; });
    }

    private void Hide_Click(object sender, RoutedEventArgs e)
    {
        // Only visible selected roots are hidden and recorded, and the selection is then cleared.
        List<SceneNode> nodes = _scene.SelectedRoots().Where(n => n.Visible).ToList();
        if (nodes.Count == 0) return;

        foreach (SceneNode n in nodes) n.Visible = false;
        _scene.Selected = null;
        _undo.Push("Hide " + NamesOf(nodes),
            () => { foreach (SceneNode n in nodes) n.Visible = true; },
            () => { foreach (SceneNode n in nodes) n.Visible = false; });
    }

    private void ShowAll_Click(object sender, RoutedEventArgs e)
    {
        // Every descendant of the scene root is scanned, but only nodes that were hidden are
        // recorded for undo.
        List<SceneNode> nodes = _scene.Root.Descendants().Where(n => !n.Visible).ToList();
        if (nodes.Count == 0) return;

        foreach (SceneNode n in nodes) n.Visible = true;
        _undo.Push("Show all",
            () => { foreach (SceneNode n in nodes) n.Visible = false; },
            () => { foreach (SceneNode n in nodes) n.Visible = true; });
    }

    private async void Join_Click(object sender, RoutedEventArgs e)
    {
        List<SceneNode> nodes = _scene.SelectedRoots(); // the individual items, before flattening into meshes
        // Hidden meshes are dropped before counting, and the join needs at least one solid and two
        // meshes in all.
        List<SceneNode> all = nodes.SelectMany(MeshNodes).Where(n => n.Visible).Distinct().ToList();
        List<SceneNode> solids = all.Where(n => !n.IsHole).ToList();
        List<SceneNode> holes = all.Where(n => n.IsHole).ToList();
        if (solids.Count == 0 || all.Count < 2)
        {
            Info("Select two or more objects to join.");
            return;
        }

        List<Slot> slots = SlotsOf(nodes);
        Vector3 color = solids[0].Color;
        // With holes the cut runs off the UI thread; the joined mesh replaces the
        // originals when it lands.
        Info("Joining...");
        IsEnabled = false;
        ShowBusy("Joining shapes...", determinate: false);
        await YieldToPaint();
        EditMesh? result = null;
        string? error = null;
        try
        {
            if (holes.Count == 0)
                result = Merged(solids, Matrix4x4.Identity);
            else
            {
                List<(EditMesh Mesh, Matrix4x4 World)> solidInputs = BoolInputs(solids);
                List<(EditMesh Mesh, Matrix4x4 World)> holeInputs =
                    holes.Select(n => (n.Mesh, n.WorldMatrix)).ToList();
                // Setting error instead of returning lets the finally block re-enable the window
                // before the shared error report runs.
                if (solids.Any(n => !n.Mesh.IsClosed()) || holes.Any(n => !n.Mesh.IsClosed()))
                {
                    error = "Holes need closed (watertight) shapes; some selected meshes have open edges.";
                }
                else
                {
                    IProgress<double> progress = BusyProgress();
                    result = await MeshBoolean.RunBig(() => MeshBoolean.Combine(solidInputs, holeInputs, progress));
                }
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            HideBusy();
            IsEnabled = true;
        }
        if (error != null)
        {
            Info(error);
            return;
        }
        if (result == null)
        {
            Info("The result is empty.");
            return;
        }

        // Without holes the merged node keeps a full copy of its mesh. With holes the combined
        // result goes through ReplaceWithMesh, flagged as joined, and redo is allowed only while
        // every input is still in the scene.
        if (holes.Count == 0)
            ReplaceWithJoin(slots, solids, result, color, $"Joined {++_counter}");
        else
            ReplaceWithMesh(slots, result, "Join " + NamesOf(all) + " into one solid", color,
                $"Joined {++_counter}", () => all.All(_scene.Contains), true);
    }

    // The joined mesh replaces the originals as one node, which also keeps a copy
    // of its full mesh and position.
    private void ReplaceWithJoin(List<Slot> slots, List<SceneNode> solids, EditMesh worldMesh, Vector3 color, string name)
    {
        // The full mesh and position are copied once here and reassigned on every Take, so redo
        // puts back the same values.
        SceneNode node = FileIO.Centered(name, worldMesh);
        node.Color = color;
        node.IsJoined = true;
        EditMesh fullMesh = node.Mesh.Clone();
        Vector3 fullPos = node.Position;
        SceneNode parent = _scene.Root;
        // The joined node always goes under the scene root at the lowest original index, clamped
        // to the root's child count, even when some slots had other parents.
        int index = Math.Min(slots.Min(s => s.Index), _scene.Root.Children.Count);
        List<Slot> taken = slots;

        void Take()
        {
            foreach (Slot s in taken) _scene.Remove(s.Node);
            _scene.Insert(node, parent, Math.Min(index, parent.Children.Count));
            node.JoinedFullMesh = fullMesh;
            node.JoinedFullPosition = fullPos;
            _scene.Selected = node;
        }

        Take();
        // Undo removes the joined node and restores every original slot, and redo is allowed only
        // while Restorable accepts the root.
        _undo.Push("Join " + NamesOf(solids) + " into one solid", () =>
        {
            _scene.Remove(node); // back to the originals
            RestoreSlots(slots);
            _scene.SetSelection(slots.Select(s => s.Node));
        }, Take, () => Restorable([parent]));
    }

    // Replaces the given slots with one new node built from a world-space mesh.
    private void ReplaceWithMesh(List<Slot> slots, EditMesh worldMesh, string undoName, Vector3 color, string name,
        Func<bool> canRedo, bool joined = false)
    {
        SceneNode node = FileIO.Centered(name, worldMesh);
        node.Color = color;
        node.IsJoined = joined;
        SceneNode parent = _scene.Root;
        // The same placement as ReplaceWithJoin applies: under the root at the lowest original
        // index. The caller's canRedo decides whether redo is allowed.
        int index = Math.Min(slots.Min(s => s.Index), _scene.Root.Children.Count);
        List<Slot> taken = slots;

        void Take()
        {
            foreach (Slot s in taken) _scene.Remove(s.Node);
            _scene.Insert(node, parent, Math.Min(index, parent.Children.Count));
            _scene.Selected = node;
        }

        Take();
        _undo.Push(undoName, () =>
        {
            _scene.Remove(node);
            RestoreSlots(taken);
            _scene.SetSelection(taken.Select(s => s.Node));
        }, Take, canRedo);
    }

    private async void Separate_Click(object sender, RoutedEventArgs e)
    {
        List<SceneNode> sources = _scene.SelectedRoots().SelectMany(MeshNodes).Distinct().ToList();
        if (sources.Count == 0)
        {
            Info("Select a mesh to separate.");
            return;
        }

        // Snapshots taken now; the connectivity pass runs off the UI thread.
        var snaps = sources.Select(src => (src.Name, src.Color, src.IsHole, src.LocalMatrix,
            Mesh: new EditMesh(src.Mesh.Positions.ToArray(), src.Mesh.Indices.ToArray(),
                (Vector3[]?)src.Mesh.VertexColors?.Clone()))).ToList();

        // Each split holds its index into sources, and only sources that break into more than one
        // piece are added.
        var splits = new List<(int Source, List<SceneNode> Pieces)>();
        await WithProgressBusy("Separating...", async p =>
        {
            for (int k = 0; k < snaps.Count; k++)
            {
                int src = k;
                var (name, color, hole, world, mesh) = snaps[src];
                // SplitConnected runs on the snapshot copy, not the live mesh, and each source
                // gets an equal slice of the progress bar.
                List<EditMesh> pieces = await MeshBoolean.RunBig(() => mesh.SplitConnected(
                    WorkProgress.Map(p, (double)src / snaps.Count, 1.0 / snaps.Count)));
                if (pieces.Count <= 1) continue;

                var nodes = pieces.Select((piece, i) =>
                {
                    // Pieces are named with a 1-based suffix, so a source called Box yields Box 1,
                    // Box 2 and so on.
                    SceneNode n = FileIO.Centered(pieces.Count > 1 ? $"{name} {i + 1}" : name, piece);
                    n.Color = color;
                    n.IsHole = hole;
                    return n;
                }).ToList();
                // Each centred piece's matrix is followed by the source's local matrix, which puts
                // it back where it was inside the source's parent.
                foreach (SceneNode n in nodes) n.LocalMatrix = n.LocalMatrix * world;
                splits.Add((src, nodes));
            }
        });

        // Slots are looked up only after the background pass has finished.
        var plan = splits.Select(s => (Source: sources[s.Source], Slot: SlotsOf([sources[s.Source]])[0], s.Pieces))
            .ToList();
        if (plan.Count == 0)
        {
            Info("Nothing to separate: each selected mesh is a single piece.");
            return;
        }

        void Split()
        {
            foreach (var p in plan)
            {
                // Pieces are inserted one after another at the source's clamped former index.
                int at = Math.Min(p.Slot.Index, p.Slot.Parent.Children.Count);
                _scene.Remove(p.Source);
                foreach (SceneNode n in p.Pieces) _scene.Insert(n, p.Slot.Parent, at++);
            }

            _scene.SetSelection(plan.SelectMany(p => p.Pieces));
        }

        // Every piece is removed before any source is reinserted, so indices from different
        // sources do not interfere.
        void Join()
        {
            foreach (var p in plan) foreach (SceneNode n in p.Pieces) _scene.Remove(n);
            foreach (var p in plan) _scene.Insert(p.Source, p.Slot.Parent, Math.Min(p.Slot.Index, p.Slot.Parent.Children.Count));
            _scene.SetSelection(plan.Select(p => p.Source));
        }

        Split();
        _undo.Push("Separate " + NamesOf(plan.Select(p => p.Source)), Join, Split, () => Restorable([.. plan.Select(p => p.Slot.Parent)]));
    }

    /// <summary>
    /// Each boolean button calls Boolean with its own operation.
    /// </summary>
    private void Union_Click(object sender, RoutedEventArgs e) => Boolean(BoolOp.Union);
    private void Subtract_Click(object sender, RoutedEventArgs e) => Boolean(BoolOp.Subtract);
    private void Intersect_Click(object sender, RoutedEventArgs e) => Boolean(BoolOp.Intersect);
}
