namespace lorveTra;

using System;
using System.Collections.Generic;
using System.Linq;

// The design's history. Every edit is made first and then pushed with the actions that take it
// back and make it again; Position counts the steps applied, and the steps past it are the undone
// ones. RemoveAt takes a step out and replays the later ones over the state before it: a step
// whose CanRedo says no, or whose redo throws, is marked failed and has no effect from then on.
public sealed class UndoStack
{
    private sealed class Step
    {
        public required string Name;
        public required Action Undo;
        public required Action Redo;
        public Func<bool>? CanRedo;
        public bool Failed;
    }

    private readonly List<Step> _steps = new();
    // The Position the design was last saved at (0, the empty start, at first); -1 once no
    // position in the history matches it any more.
    private int _clean;

    public event Action? Changed;

    // Asked with the number of undone steps before a push would discard them; false keeps them.
    public Func<int, bool>? ConfirmDiscard { get; set; }

    public int Position { get; private set; }

    public IReadOnlyList<string> Names => _steps.Select(s => s.Name).ToList();

    public bool IsClean => Position == _clean;

    public bool IsFailed(int index) => _steps[index].Failed;

    public void Push(string name, Action undo, Action redo, Func<bool>? canRedo = null)
    {
        int undone = _steps.Count - Position;
        if (undone > 0)
        {
            // Refused: the edit is taken back, so the kept steps still fit the scene.
            if (ConfirmDiscard?.Invoke(undone) == false)
            {
                undo();
                Changed?.Invoke();
                return;
            }
            _steps.RemoveRange(Position, undone);
            if (_clean > Position) _clean = -1;
        }
        _steps.Add(new Step { Name = name, Undo = undo, Redo = redo, CanRedo = canRedo });
        Position++;
        Changed?.Invoke();
    }

    public void Undo()
    {
        if (Position == 0) return;
        StepBack();
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (Position == _steps.Count) return;
        StepForward();
        Changed?.Invoke();
    }

    // 1-based: GoTo(n) leaves the first n steps applied, GoTo(0) none.
    public void GoTo(int position)
    {
        while (Position > position) StepBack();
        while (Position < Math.Min(position, _steps.Count)) StepForward();
        Changed?.Invoke();
    }

    // 0-based. The steps applied after the removed one are undone with it and replayed without it;
    // an undone step is simply dropped.
    public void RemoveAt(int index)
    {
        int target = index < Position ? Position - 1 : Position;
        while (Position > index) StepBack();
        _steps.RemoveAt(index);
        // Every state after the removed step is gone, the saved one too if it was among them.
        if (_clean > index) _clean = -1;
        while (Position < target) StepForward();
        Changed?.Invoke();
    }

    public void MarkClean() => _clean = Position;

    // The scene has been emptied by the caller: it no longer matches the saved design.
    public void Clear()
    {
        _steps.Clear();
        Position = 0;
        _clean = -1;
        Changed?.Invoke();
    }

    // Every change stays as it is and the history goes; a saved design stays saved.
    public void Flatten()
    {
        _clean = IsClean ? 0 : -1;
        _steps.Clear();
        Position = 0;
        Changed?.Invoke();
    }

    private void StepBack()
    {
        var step = _steps[--Position];
        if (!step.Failed) step.Undo();
    }

    private void StepForward()
    {
        var step = _steps[Position++];
        if (step.Failed) return;
        try
        {
            if (step.CanRedo?.Invoke() == false) step.Failed = true;
            else step.Redo();
        }
        catch (Exception)
        {
            step.Failed = true;
        }
    }
}
