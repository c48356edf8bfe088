/*
 * Implements the toolbar commands that restructure the scene: grouping with hole cutting,
 * ungrouping, marking shapes solid or hole, hiding and showing, joining, separating and the
 * boolean buttons. Each command reads the current selection and computes everything first, often
 * awaiting mesh booleans. If the input doesn't qualify it returns with an Info message, and only
 * after that does it change the scene. Larger commands gather their data in a nested state object
 * and push its Revert, Apply and CanRedo to _undo. Simple toggles push closures over exactly the
 * nodes they changed. Long work disables the window and shows a busy indicator, and both are
 * restored in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;

namespace lorveTra;

public partial class MainWindow
{
    private async void Group_Click(object sender, RoutedEventArgs e)
    {
        var state = new GroupState { window = this };
        state.slots = SlotsOf(_scene.SelectedRoots());
        if (state.slots.Count < 2)
        {
            Info("Select two or more objects (Shift+click) to group.");
            return;
        }
        // The new group takes the parent and index of the first selected slot.
        state.parent = state.slots[0].Parent;
        state.index = state.slots[0].Index;
        state.members = state.slots.Select(s => s.Node).ToList();
        state.memberXforms = state.members.Select(Xform.From).ToList();
        // _counter is shared with joins, so after "Joined 3" the next group is named "Group 4".
        state.group = new SceneNode { Name = $"Group {++_counter}" };

        // Only members that are meshes themselves act as cutting holes, so a hole inside a
        // selected subgroup cuts nothing. Solids are gathered through MeshNodes of every member,
        // and Distinct drops repeats.
        var holes = state.members.Where(m => m.Mesh != null && m.IsHole).ToList();
        var solids = state.members.SelectMany(MeshNodes).Where(n => !n.IsHole).Distinct().ToList();
        state.cuts = new List<(SceneNode, EditMesh, EditMesh)>();
        state.usedHoles = new HashSet<SceneNode>();

        // With no holes, or no solids, the group is formed without any cutting.
        if (holes.Count > 0 && solids.Count > 0)
        {
            // This check runs before the busy indicator, so returning here leaves the scene
            // untouched.
            if (state.members.SelectMany(MeshNodes).Any(m => !m.Mesh.IsClosed()))
            {
                Info("Cutting holes needs closed (watertight) shapes; some selected meshes have open edges.");
                return;
            }
            // The window stays disabled across the awaits, and finally re-enables it on every
            // path, including the return in catch.
            IsEnabled = false;
            ShowBusy("Cutting holes...", false);
            var progress = BusyProgress();
            try
            {
                for (int si = 0; si < solids.Count; si++)
                {
                    var s = solids[si];
                    // Each solid gets an equal slice of the progress bar, starting at si/count and
                    // spanning 1/count. With 4 solids, the third one reports within 0.5 to 0.75.
                    var solidProgress = WorkProgress.Map(progress, (double)si / solids.Count, 1d / solids.Count);
                    // A cheap world-space box test filters the holes before the exact overlap
                    // test.
                    var candidates = holes.Where(h => WorldOverlap(h, s)).ToList();
                    if (candidates.Count == 0)
                    {
                        continue;
                    }
                    // The matrix and mesh are copied into locals, so the lambda passed to RunBig
                    // works on these values instead of reading the node.
                    var solidWorld = s.WorldMatrix;
                    var solidSource = s.Mesh;
                    var hits = await MeshBoolean.RunBig(() =>
                        candidates.Where(h => MeshBoolean.Overlaps(solidSource, solidWorld, h.Mesh, h.WorldMatrix)).ToList());
                    if (hits.Count == 0)
                    {
                        continue;
                    }
                    // usedHoles collects every hole that actually overlapped at least one solid.
                    state.usedHoles.UnionWith(hits);
                    Matrix4x4.Invert(s.WorldMatrix, out var inv);
                    var solidMesh = s.Mesh;
                    // With System.Numerics row vectors, h.WorldMatrix * inv takes a hole vertex to
                    // world space and then into the solid's local space. So the solid enters
                    // Combine with identity and the result stays in the solid's own frame.
                    var holeInputs = hits.Select(h => (h.Mesh, h.WorldMatrix * inv)).ToList();
                    var cut = await MeshBoolean.RunBig(() =>
                        MeshBoolean.Combine(new[] { (solidMesh, Matrix4x4.Identity) }, holeInputs, solidProgress));
                    // The mesh as it was before cutting is stored beside the result, so both
                    // versions are kept.
                    state.cuts.Add((s, solidMesh, cut));
                }
            }
            catch (Exception ex)
            {
                // Any failure abandons the whole command; Apply has not run, so the scene is
                // unchanged.
                Info(ex.Message);
                return;
            }
            finally
            {
                HideBusy();
                IsEnabled = true;
            }
        }

        // A solid whose cut left nothing is consumed by its holes.
        state.consumed = new HashSet<SceneNode>();
        // A null result from Combine marks that solid as consumed.
        foreach (var (node, _, result) in state.cuts)
        {
            if (result == null)
            {
                state.consumed.Add(node);
            }
        }
        state.kept = state.members.Where(state.IsKept).ToList();
        state.nestedGone = SlotsOf(state.cuts.Where(state.IsNestedGone).Select(c => c.Item1));
        // If every member would disappear, no group is created and nothing is pushed to undo.
        if (state.kept.Count == 0)
        {
            Info("Nothing is left after cutting the holes.");
            return;
        }

        // Colors are unified when the Multicolor toggle is off; an unset IsChecked counts as off.
        state.unifyColor = !MulticolorBtn.IsChecked.GetValueOrDefault();
        state.meshes = state.members.SelectMany(MeshNodes).ToList();
        // Colors are recorded in oldColors, index for index with meshes, and on each node's
        // PreGroupColor before Apply.
        state.oldColors = state.meshes.Select(m => m.Color).ToList();
        for (int i = 0; i < state.meshes.Count; i++)
        {
            state.meshes[i].PreGroupColor = state.oldColors[i];
        }
        // The cast to a nullable lets FirstOrDefault report "no mesh node" as null rather than as
        // a zero vector. In that case the first kept member's own color is used.
        state.groupColor = MeshNodes(state.kept[0]).Select(m => (Vector3?)m.Color).FirstOrDefault() ?? state.kept[0].Color;
        state.taken = state.slots;
        state.Apply();
        // Revert is pushed as the undo action and Apply as the redo action.
        _undo.Push("Group " + NamesOf(state.members) + " as " + state.group.Name, state.Revert, state.Apply, state.CanRedo);
    }

    /// <summary>
    /// Builds axis-aligned boxes from every vertex transformed to world space. The comparisons are
    /// strict, so boxes that only touch don't count: a spanning X 0..1 and b spanning 1..2 gives 1
    /// &gt; 1, which is false. Both nodes need a Mesh.
    /// </summary>
    private static bool WorldOverlap(SceneNode a, SceneNode b)
    {
        var (aMin, aMax) = PositionBounds(a.Mesh.Positions.Select(v => Vector3.Transform(v, a.WorldMatrix)));
        var (bMin, bMax) = PositionBounds(b.Mesh.Positions.Select(v => Vector3.Transform(v, b.WorldMatrix)));
        return aMin.X < bMax.X && aMax.X > bMin.X
            && aMin.Y < bMax.Y && aMax.Y > bMin.Y
            && aMin.Z < bMax.Z && aMax.Z > bMin.Z;
    }

    private void Ungroup_Click(object sender, RoutedEventArgs e)
    {
        var state = new UngroupState { window = this };
        // A selected root counts as a group only if it has no mesh of its own and at least one
        // child.
        var groups = _scene.SelectedRoots().Where(n => n.Mesh == null && n.Children.Count > 0).ToList();
        if (groups.Count == 0)
        {
            Info("Select a group to ungroup.");
            return;
        }
        state.steps = new List<(SceneNode, Slot, List<(SceneNode, Xform, Xform)>)>();
        foreach (var g in groups)
        {
            // For each child this records its current local Xform and its transform combined with
            // the group's.
            var children = g.Children.Select(c => (c, Xform.From(c), WorldXform(c, g))).ToList();
            state.steps.Add((g, SlotsOf(new[] { g })[0], children));
        }
        state.Apply();
        _undo.Push("Ungroup " + NamesOf(state.steps.Select(s => s.Item1)), state.Revert, state.Apply, state.CanRedo);
    }

    private static Xform WorldXform(SceneNode child, SceneNode group)
    {
        // In row-vector order the child's local matrix applies first, then the group's. Only the
        // group's own local matrix is used, not those of its ancestors.
        Matrix4x4.Decompose(child.LocalMatrix * group.LocalMatrix, out var scale, out var rotation, out var translation);
        return new Xform(translation, rotation, scale);
    }

    private bool IsHoleMode => HoleBtn.IsChecked.GetValueOrDefault();

    private void SetHoleMode(bool hole)
    {
        // The two toggles are always set to opposite states.
        HoleBtn.IsChecked = hole;
        SolidBtn.IsChecked = !hole;
    }

    private void Solid_Click(object sender, RoutedEventArgs e)
    {
        SetHoleMode(false);
        ApplyHoleMode();
    }

    private void Hole_Click(object sender, RoutedEventArgs e)
    {
        SetHoleMode(true);
        ApplyHoleMode();
    }

    private void ApplyHoleMode()
    {
        // Hole mode applies to every mesh node under the selected roots, including nested ones.
        var targets = _scene.SelectedRoots().SelectMany(MeshNodes).Distinct().ToList();
        bool value = IsHoleMode;
        // Only nodes whose flag differs are collected, so undoing with !value restores exactly
        // their previous state. If none differ, no undo entry is pushed.
        var changed = targets.Where(t => t.IsHole != value).ToList();
        if (changed.Count == 0)
        {
            return;
        }
        foreach (var node in changed)
        {
            node.IsHole = value;
        }
        _undo.Push("Make " + NamesOf(changed) + " " + (value ? "a hole" : "solid"),
            () =>
            {
                foreach (var node in changed)
                {
                    node.IsHole = !value;
                }
            },
            () =>
            {
                foreach (var node in changed)
                {
                    node.IsHole = value;
                }
            },
            null);
    }

    private void Hide_Click(object sender, RoutedEventArgs e)
    {
        // Only roots that are currently visible are hidden, so undo does not reveal shapes that
        // were already hidden.
        var nodes = _scene.SelectedRoots().Where(n => n.Visible).ToList();
        if (nodes.Count == 0)
        {
            return;
        }
        foreach (var node in nodes)
        {
            node.Visible = false;
        }
        // The selection is cleared because it would otherwise point at hidden nodes.
        _scene.Selected = null;
        _undo.Push("Hide " + NamesOf(nodes),
            () =>
            {
                foreach (var node in nodes)
                {
                    node.Visible = true;
                }
            },
            () =>
            {
                foreach (var node in nodes)
                {
                    node.Visible = false;
                }
            },
            null);
    }

    private void ShowAll_Click(object sender, RoutedEventArgs e)
    {
        // Collects every hidden descendant of the root, not only selected nodes, and undo hides
        // exactly those again.
        var nodes = _scene.Root.Descendants().Where(n => !n.Visible).ToList();
        if (nodes.Count == 0)
        {
            return;
        }
        foreach (var node in nodes)
        {
            node.Visible = true;
        }
        _undo.Push("Show all",
            () =>
            {
                foreach (var node in nodes)
                {
                    node.Visible = false;
                }
            },
            () =>
            {
                foreach (var node in nodes)
                {
                    node.Visible = true;
                }
            },
            null);
    }

    private async void Join_Click(object sender, RoutedEventArgs e)
    {
        var roots = _scene.SelectedRoots();
        // Hidden meshes are left out of the join. The command needs at least one solid and two
        // meshes in total, counting holes.
        var all = roots.SelectMany(MeshNodes).Distinct().Where(n => n.Visible).ToList();
        var solids = all.Where(n => !n.IsHole).ToList();
        var holes = all.Where(n => n.IsHole).ToList();
        if (solids.Count == 0 || all.Count < 2)
        {
            Info("Select two or more objects to join.");
            return;
        }
        var slots = SlotsOf(roots);
        // The joined shape takes the color of the first solid.
        var color = solids[0].Color;
        Info("Joining...");
        IsEnabled = false;
        ShowBusy("Joining shapes...", false);
        await YieldToPaint();

        EditMesh result = null;
        string error = null;
        try
        {
            if (holes.Count == 0)
            {
                result = Merged(solids, Matrix4x4.Identity);
            }
            else
            {
                // Solids go through BoolInputs, while each hole is paired directly with its world
                // matrix.
                var solidInputs = BoolInputs(solids);
                var holeInputs = holes.Select(n => (n.Mesh, n.WorldMatrix)).ToList();
                // The message is stored instead of shown, so it appears only after finally has
                // hidden the busy indicator.
                if (solids.Any(n => !n.Mesh.IsClosed()) || holes.Any(n => !n.Mesh.IsClosed()))
                {
                    error = "Holes need closed (watertight) shapes; some selected meshes have open edges.";
                }
                else
                {
                    var progress = BusyProgress();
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

        // Without holes the join goes through JoinState. With holes it becomes a plain mesh
        // replacement, which can be redone only while all of its inputs are still in the scene.
        // The counter advances only when a result is used.
        if (holes.Count == 0)
        {
            ReplaceWithJoin(slots, solids, result, color, $"Joined {++_counter}");
        }
        else
        {
            ReplaceWithMesh(slots, result, "Join " + NamesOf(all) + " into one solid", color, $"Joined {++_counter}",
                () => all.All(_scene.Contains), true);
        }
    }

    private void ReplaceWithJoin(List<Slot> slots, List<SceneNode> solids, EditMesh worldMesh, Vector3 color, string name)
    {
        var state = new JoinState { solids = solids, window = this, name = name, slots = slots };
        state.node = FileIO.Centered(state.name, worldMesh);
        state.node.Color = color;
        state.node.IsJoined = true;
        state.fullMesh = state.node.Mesh.Clone();
        state.fullPos = state.node.Position;
        state.parent = _scene.Root;
        // The new node always goes under the root, at the smallest slot index capped at the root's
        // child count. Slots at 3 and 5 give index 3.
        state.index = Math.Min(state.slots.Min(s => s.Index), _scene.Root.Children.Count);
        state.taken = state.slots;
        state.Apply();
        _undo.Push("Join " + NamesOf(state.solids) + " into one solid", state.Revert, state.Apply, state.CanRedo);
    }

    private void ReplaceWithMesh(List<Slot> slots, EditMesh worldMesh, string undoName, Vector3 color, string name, Func<bool> canRedo, bool joined = false)
    {
        var node = FileIO.Centered(name, worldMesh);
        node.Color = color;
        node.IsJoined = joined;
        var parent = _scene.Root;
        // Slot indices may belong to other parents, so the index is capped once here and again at
        // insertion, after the removals have shrunk the root.
        int index = Math.Min(slots.Min(s => s.Index), _scene.Root.Children.Count);
        foreach (var slot in slots)
        {
            _scene.Remove(slot.Node);
        }
        _scene.Insert(node, parent, Math.Min(index, parent.Children.Count));
        _scene.Selected = node;
        _undo.Push(undoName,
            () =>
            {
                // Undo removes the new node, puts the original nodes back into their slots and
                // selects them.
                _scene.Remove(node);
                RestoreSlots(slots);
                _scene.SetSelection(slots.Select(s => s.Node));
            },
            () =>
            {
                // Redo repeats the forward steps with the same node instance, so later undo
                // entries that refer to it stay valid.
                foreach (var slot in slots)
                {
                    _scene.Remove(slot.Node);
                }
                _scene.Insert(node, parent, Math.Min(index, parent.Children.Count));
                _scene.Selected = node;
            },
            canRedo);
    }

    private async void Separate_Click(object sender, RoutedEventArgs e)
    {
        var state = new SeparateState { window = this };
        state.sources = _scene.SelectedRoots().SelectMany(MeshNodes).Distinct().ToList();
        if (state.sources.Count == 0)
        {
            Info("Select a mesh to separate.");
            return;
        }
        // Each source is copied into new arrays, along with its name, color, hole flag and local
        // matrix. Vertex colors are cloned only when present, otherwise they stay null.
        state.snaps = state.sources.Select(src => (
            src.Name,
            src.Color,
            src.IsHole,
            src.LocalMatrix,
            new EditMesh(src.Mesh.Positions.ToArray(), src.Mesh.Indices.ToArray(), (Vector3[])src.Mesh.VertexColors?.Clone())))
            .ToList();
        state.splits = new List<(int, List<SceneNode>)>();
        await WithProgressBusy("Separating...", state.Split);
        // ToPlan turns what Split produced into a plan. An empty plan means nothing is applied and
        // nothing is pushed to undo.
        state.plan = state.splits.Select(state.ToPlan).ToList();
        if (state.plan.Count == 0)
        {
            Info("Nothing to separate: each selected mesh is a single piece.");
            return;
        }
        state.Apply();
        _undo.Push("Separate " + NamesOf(state.plan.Select(p => p.Item1)), state.Revert, state.Apply, state.CanRedo);
    }

    private void Union_Click(object sender, RoutedEventArgs e)
    {
        // All three boolean buttons share Boolean and differ only in the BoolOp they pass.
        Boolean(BoolOp.Union);
    }

    private void Subtract_Click(object sender, RoutedEventArgs e)
    {
        Boolean(BoolOp.Subtract);
    }

    private void Intersect_Click(object sender, RoutedEventArgs e)
    {
        Boolean(BoolOp.Intersect);
    }

    /// <summary>What a grouping step needs to apply and revert itself.</summary>
    private sealed partial class GroupState
    {
        public MainWindow window;
        public List<Slot> slots;
        public SceneNode parent;
        public int index;
        public List<SceneNode> members;
        public List<Xform> memberXforms;
        public SceneNode group;
        /// <summary>
        /// Each entry holds the solid, its mesh before cutting and the cut result; a null result
        /// means the solid was consumed.
        /// </summary>
        public List<(SceneNode, EditMesh, EditMesh)> cuts;
        public HashSet<SceneNode> usedHoles;
        public HashSet<SceneNode> consumed;
        public List<SceneNode> kept;
        /// <summary>
        /// Slots of the cut solids that IsNestedGone selects.
        /// </summary>
        public List<Slot> nestedGone;
        public bool unifyColor;
        public List<SceneNode> meshes;
        /// <summary>
        /// Parallel to meshes: entry i is the color meshes[i] had before grouping.
        /// </summary>
        public List<Vector3> oldColors;
        public Vector3 groupColor;
        /// <summary>
        /// Group_Click sets this to the same list as slots.
        /// </summary>
        public List<Slot> taken;

        /// <summary>A member stays in the group unless it is a hole that cut or a consumed solid.</summary>
        public bool IsKept(SceneNode m) => !usedHoles.Contains(m) && !consumed.Contains(m);

        /// <summary>A consumed solid inside a selected subgroup, which the group step removes itself.</summary>
        public bool IsNestedGone((SceneNode, EditMesh, EditMesh) cut) => cut.Item3 == null && !members.Contains(cut.Item1);

        public void Apply()
        {
            foreach (var s in taken) window._scene.Remove(s.Node);
            foreach (var s in nestedGone) window._scene.Remove(s.Node);
            window._scene.Insert(group, parent, Math.Min(index, parent.Children.Count));
            foreach (var m in kept)
            {
                group.AddChild(m);
                memberXforms[members.IndexOf(m)].Apply(m);
            }
            for (int i = 0; i < meshes.Count; i++)
            {
                meshes[i].PreGroupColor = oldColors[i];
                meshes[i].Color = unifyColor ? groupColor : oldColors[i];
            }
            foreach (var (node, _, after) in cuts)
                if (after != null) node.Mesh = after;
            window._scene.Selected = group;
        }

        public void Revert()
        {
            window._scene.Remove(group);
            window.RestoreSlots(taken);
            window.RestoreSlots(nestedGone);
            for (int i = 0; i < meshes.Count; i++)
            {
                meshes[i].PreGroupColor = null;
                if (unifyColor) meshes[i].Color = oldColors[i];
            }
            foreach (var (node, before, after) in cuts)
                if (after != null) node.Mesh = before;
            window._scene.SetSelection(taken.Select(s => s.Node));
        }

        public bool CanRedo() => window._scene.Contains(parent);
    }

    /// <summary>What an ungrouping step needs to apply and revert itself.</summary>
    private sealed partial class UngroupState
    {
        public MainWindow window;
        /// <summary>
        /// Each entry holds the group, its slot, and for every child the child with its local Xform
        /// and combined Xform.
        /// </summary>
        public List<(SceneNode, Slot, List<(SceneNode, Xform, Xform)>)> steps;

        /// <summary>Releases every child into the group's parent at the group's place, keeping it where it stands.</summary>
        public void Apply()
        {
            foreach (var (group, slot, children) in steps)
            {
                window._scene.Remove(group);
                int at = Math.Min(slot.Index, slot.Parent.Children.Count);
                foreach (var (child, _, now) in children)
                {
                    now.Apply(child);
                    window._scene.Insert(child, slot.Parent, at++);
                }
            }
            window._scene.SetSelection(steps.SelectMany(s => s.Item3.Select(c => c.Item1)));
        }

        public void Revert()
        {
            foreach (var (group, slot, children) in steps)
            {
                foreach (var (child, was, _) in children)
                {
                    window._scene.Remove(child);
                    group.AddChild(child);
                    was.Apply(child);
                }
                window._scene.Insert(group, slot.Parent, Math.Min(slot.Index, slot.Parent.Children.Count));
            }
            window._scene.SetSelection(steps.Select(s => s.Item1));
        }

        public bool CanRedo() => steps.All(s => window._scene.Contains(s.Item1));
    }

    /// <summary>What a join step needs to apply and revert itself.</summary>
    private sealed partial class JoinState
    {
        public List<SceneNode> solids;
        public MainWindow window;
        public string name;
        public List<Slot> slots;
        public SceneNode node;
        /// <summary>
        /// A clone of the joined node's mesh, taken right after it was built.
        /// </summary>
        public EditMesh fullMesh;
        public Vector3 fullPos;
        public SceneNode parent;
        public int index;
        public List<Slot> taken;

        public void Apply()
        {
            foreach (var s in taken) window._scene.Remove(s.Node);
            window._scene.Insert(node, parent, Math.Min(index, parent.Children.Count));
            window._scene.Selected = node;
        }

        /// <summary>Back to the originals.</summary>
        public void Revert()
        {
            window._scene.Remove(node);
            window.RestoreSlots(slots);
            window._scene.SetSelection(slots.Select(s => s.Node));
        }

        public bool CanRedo() => window._scene.Contains(parent);
    }

    /// <summary>What a separate step needs to apply and revert itself.</summary>
    private sealed partial class SeparateState
    {
        public MainWindow window;
        public List<SceneNode> sources;
        /// <summary>
        /// One entry per source, in the same order: name, color, hole flag, local matrix and copied
        /// mesh.
        /// </summary>
        public List<(string, Vector3, bool, Matrix4x4, EditMesh)> snaps;
        /// <summary>
        /// Filled by Split while the busy indicator is shown, then mapped to plan.
        /// </summary>
        public List<(int, List<SceneNode>)> splits;
        public List<(SceneNode, Slot, List<SceneNode>)> plan;

        /// <summary>
        /// Splits each snapshot into its connected pieces off the UI thread; a source of more than
        /// one piece adds its pieces, placed where the source stood, to splits.
        /// </summary>
        public async Task Split(IProgress<double> progress)
        {
            for (int k = 0; k < snaps.Count; k++)
            {
                var (name, color, hole, local, mesh) = snaps[k];
                progress.Report((double)k / snaps.Count);
                var pieces = await MeshBoolean.RunBig(() => mesh.SplitComponents());
                if (pieces.Count <= 1) continue;
                var nodes = pieces.Select((piece, i) =>
                {
                    var n = FileIO.Centered($"{name} {i + 1}", piece);
                    n.Color = color;
                    n.IsHole = hole;
                    Matrix4x4.Decompose(n.LocalMatrix * local, out var scale, out var rotation, out var position);
                    new Xform(position, rotation, scale).Apply(n);
                    return n;
                }).ToList();
                splits.Add((k, nodes));
            }
        }

        public (SceneNode, Slot, List<SceneNode>) ToPlan((int, List<SceneNode>) split) =>
            (sources[split.Item1], window.SlotsOf([sources[split.Item1]])[0], split.Item2);

        /// <summary>Each source gives way to its pieces at its own place.</summary>
        public void Apply()
        {
            foreach (var (source, slot, pieces) in plan)
            {
                int at = Math.Min(slot.Index, slot.Parent.Children.Count);
                window._scene.Remove(source);
                foreach (var n in pieces) window._scene.Insert(n, slot.Parent, at++);
            }
            window._scene.SetSelection(plan.SelectMany(p => p.Item3));
        }

        public void Revert()
        {
            foreach (var (_, _, pieces) in plan)
                foreach (var n in pieces) window._scene.Remove(n);
            foreach (var (source, slot, _) in plan)
                window._scene.Insert(source, slot.Parent, Math.Min(slot.Index, slot.Parent.Children.Count));
            window._scene.SetSelection(plan.Select(p => p.Item1));
        }

        public bool CanRedo() => plan.All(p => window._scene.Contains(p.Item2.Parent));
    }
}
