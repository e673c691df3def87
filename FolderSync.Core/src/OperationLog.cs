/*
 * Records one operation in the log under an eight-character tag. Start writes the START line and
 * the detail lines, flushes them, and links itself to the progress object so its errors and
 * warnings land under the same tag. While it runs, a timer adds a PROGRESS line every two seconds
 * when the progress text has changed. End writes the one END line and stops later PROGRESS lines.
 * Dispose stops the timer and the keep-awake, unlinks the progress and flushes, but writes no END
 * line itself.
 */
namespace FolderSync.Core;

/// <summary>
/// One operation in the log: a START line with its details, PROGRESS lines now and then while it
/// runs, and one END line. It keeps the computer awake while it runs.
/// </summary>
public sealed class OperationLog : IDisposable
{
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Eight hex digits of a GUID with no spaces, so Log's line pattern reads it as the single tag
    /// field.
    /// </summary>
    private readonly string _id = Guid.NewGuid().ToString("N")[..8];
    private readonly OperationProgress _progress;
    private readonly KeepAwake _keepAwake;
    private readonly Timer _timer;
    private string _lastProgress = "";
    /// <summary>
    /// 0 while running and 1 once ended; the timer thread reads it, hence Volatile and Interlocked.
    /// </summary>
    private int _ended;

    private OperationLog(string kind, string description, OperationProgress progress)
    {
        _progress = progress;
        _keepAwake = KeepAwake.Start(description);
        _timer = new Timer(_ => WriteProgress(), null, ProgressInterval, ProgressInterval);
    }

    public static OperationLog Start(string kind, string description, OperationProgress progress, IEnumerable<string> details)
    {
        var op = new OperationLog(kind, description, progress);
        Log.Write("INFO", op._id, "START " + kind + ": " + description, flush: false);
        foreach (var line in details) Log.Info(line, op._id);
        // Flushing here puts START on disk before any work, so a crash right after still leaves an
        // open operation for FindInterrupted.
        Log.Flush();
        progress.Operation = op;
        if (Log.Detailed) progress.FileLogger = line => Log.Info(line, op._id);
        return op;
    }

    public void Note(string text) => Log.Info(text, _id);

    public void Warn(string text) => Log.Write("WARN", _id, text, flush: false);

    internal void LogError(string text) => Log.Write("ERROR", _id, text, flush: false);

    private void WriteProgress()
    {
        if (Volatile.Read(ref _ended) != 0) return;
        var p = _progress;
        var text = p.Phase;
        if (!p.Indeterminate && p.TotalFiles > 0)
            text += $" {p.DoneFiles:N0}/{p.TotalFiles:N0} files, {Format.Size(p.DoneBytes)}/{Format.Size(p.TotalBytes)}";
        if (!string.IsNullOrEmpty(p.Current)) text += " — " + p.Current;
        // Unchanged text is skipped, so a stalled operation does not fill the log with identical
        // lines.
        if (text == _lastProgress) return;
        _lastProgress = text;
        Log.Write("INFO", _id, "PROGRESS " + text, flush: true);
    }

    /// <summary>Ends the operation. Only the first of Finish, Cancelled and Failed is written.</summary>
    public void Finish(string result, bool success = true) => End(success ? "OK" : "FAILED", result);

    public void Cancelled() => End("CANCELLED", "Cancelled after " + Format.Duration(_progress.Stopwatch.Elapsed));

    public void Failed(Exception exception) => End("FAILED", exception.ToString());

    private void End(string outcome, string result)
    {
        // Exchange returns the old value, so only the first caller sees 0 and writes.
        if (Interlocked.Exchange(ref _ended, 1) != 0) return;
        var errors = _progress.Errors.Count;
        Log.Write(outcome == "OK" ? "INFO" : "WARN", _id,
            $"END {outcome}: {result}" + (errors > 0 ? $" ({errors:N0} error(s))" : ""), flush: true);
    }

    public void Dispose()
    {
        _timer.Dispose();
        _keepAwake.Dispose();
        // Another operation may have taken over this progress object since; it is cleared only if
        // it is still this one.
        if (_progress.Operation == this) _progress.Operation = null;
        _progress.FileLogger = null;
        Log.Flush();
    }
}
