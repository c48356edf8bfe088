namespace lorveTra;

/// <summary>Counts work done out of a known total and reports the fraction (0..1) to a progress
/// sink. Tick is cheap enough for tight loops: the sink hears only each new 1/200 step.</summary>
public sealed class WorkProgress
{
    private const int Steps = 200;
    private readonly IProgress<double>? _progress;
    private readonly long _total;
    private long _done;
    private int _reported = -1;

    public WorkProgress(IProgress<double>? progress, long total)
    {
        _progress = progress;
        _total = Math.Max(1, total);
    }

    public void Tick(long n = 1)
    {
        if (_progress is null) return;
        _done += n;
        int step = (int)(Math.Min(_done, _total) * Steps / _total);
        if (step == _reported) return;
        _reported = step;
        _progress.Report((double)step / Steps);
    }

    public void Finish() => _progress?.Report(1);

    /// <summary>A sink that lays a sub-task's 0..1 onto <paramref name="start"/> ..
    /// start + <paramref name="span"/> of <paramref name="progress"/>; null stays null.</summary>
    public static IProgress<double>? Map(IProgress<double>? progress, double start, double span)
        => progress is null ? null : new Progress(f => progress.Report(start + span * f));

    private sealed class Progress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
