/*
 * Exercises UndoStack using a List<int> as the scene, where each step is a pair of delegates that
 * remove and re-add a number, optionally gated by canRedo. The tests cover undo, redo, GoTo,
 * RemoveAt replaying later steps, steps that fail on replay, the clean mark, and ConfirmDiscard
 * when pushing over undone steps.
 */
namespace lorveTra.Tests;

public class UndoStackTests
{
    // The "scene" is a list of numbers; each step adds one, made before it is pushed.
    static void Add(UndoStack undo, List<int> scene, int n, Func<bool>? canRedo = null)
    {
        scene.Add(n);
        undo.Push("Add " + n, () => scene.Remove(n), () => scene.Add(n), canRedo);
    }

    [Fact]
    public void UndoRedoAndGoTo()
    {
        var undo = new UndoStack(); var scene = new List<int>();
        Add(undo, scene, 1); Add(undo, scene, 2); Add(undo, scene, 3);
        undo.Undo();
        Assert.Equal([1, 2], scene);
        undo.Redo();
        Assert.Equal([1, 2, 3], scene);
        undo.GoTo(1);
        Assert.Equal([1], scene);
        // Position counts the steps applied, and Names also keeps the undone ones.
        Assert.Equal(1, undo.Position);
        undo.GoTo(3);
        Assert.Equal([1, 2, 3], scene);
        Assert.Equal(["Add 1", "Add 2", "Add 3"], undo.Names);
    }

    [Fact]
    public void RemoveAtReplaysTheLaterStepsAndDropsAnUndoneOne()
    {
        var undo = new UndoStack(); var scene = new List<int>();
        Add(undo, scene, 1); Add(undo, scene, 2); Add(undo, scene, 3); Add(undo, scene, 4);
        undo.Undo();
        // With Add 4 undone, removing step 0 takes out 1 and replays Add 2 and Add 3, which leaves
        // [2, 3] at Position 2 with Add 4 still listed.
        undo.RemoveAt(0);
        Assert.Equal([2, 3], scene);
        Assert.Equal(2, undo.Position);
        Assert.Equal(["Add 2", "Add 3", "Add 4"], undo.Names);
        // Index 2 is now the undone Add 4, and dropping it changes neither the scene nor Position.
        undo.RemoveAt(2);
        Assert.Equal([2, 3], scene);
        Assert.Equal(2, undo.Position);
    }

    [Fact]
    public void AStepThatCannotBeReplayedIsFailedAndHasNoEffect()
    {
        var undo = new UndoStack(); var scene = new List<int>();
        Add(undo, scene, 1);
        Add(undo, scene, 2, () => scene.Contains(1));
        scene.Add(3);
        undo.Push("Add 3", () => scene.Remove(3), () => throw new InvalidOperationException());
        Add(undo, scene, 4);
        // Once Add 1 is removed, Add 2's canRedo is false and Add 3's redo throws, so both are
        // marked failed and have no effect, while Add 4 replays into [4]. The indices shift down
        // by one, so IsFailed(0..2) refer to Add 2, Add 3 and Add 4.
        undo.RemoveAt(0);
        Assert.Equal([4], scene);
        Assert.Equal([true, true, false], [undo.IsFailed(0), undo.IsFailed(1), undo.IsFailed(2)]);
        // Going to 0 leaves the scene empty because only Add 4 had any effect.
        undo.GoTo(0);
        Assert.Empty(scene);
    }

    [Fact]
    public void CleanMarkFollowsTheSavedPosition()
    {
        var undo = new UndoStack(); var scene = new List<int>();
        Assert.True(undo.IsClean);
        Add(undo, scene, 1);
        undo.MarkClean();
        Add(undo, scene, 2);
        Assert.False(undo.IsClean);
        undo.Undo();
        // Undoing back to position 1, where the mark was set, makes the stack clean again.
        Assert.True(undo.IsClean);
        undo.Flatten();
        // Flatten drops all steps but keeps the state counted as clean.
        Assert.True(undo.IsClean);
        Assert.Empty(undo.Names);
        Add(undo, scene, 3);
        undo.MarkClean();
        undo.Undo();
        Add(undo, scene, 4);
        // Add 4 replaces the undone Add 3 that carried the mark, so neither the new position 1 nor
        // position 0 is clean.
        Assert.False(undo.IsClean);
        undo.Undo();
        Assert.False(undo.IsClean);
    }

    [Fact]
    public void APushOverUndoneStepsAsksAndKeepsThemOnNo()
    {
        var undo = new UndoStack(); var scene = new List<int>();
        int asked = 0; bool answer = false;
        undo.ConfirmDiscard = n => { asked = n; return answer; };
        Add(undo, scene, 1); Add(undo, scene, 2); Add(undo, scene, 3);
        undo.GoTo(1);
        Add(undo, scene, 9);
        // GoTo(1) leaves two undone steps, so ConfirmDiscard is asked with 2. On no, the push is
        // refused and the 9 the helper already added is taken out again, leaving [1] and three
        // names.
        Assert.Equal(2, asked);
        Assert.Equal([1], scene);
        Assert.Equal(3, undo.Names.Count);
        answer = true;
        Add(undo, scene, 9);
        // On yes, the undone Add 2 and Add 3 are discarded.
        Assert.Equal(["Add 1", "Add 9"], undo.Names);
        Assert.Equal([1, 9], scene);
    }
}
