using System.Collections.Concurrent;
using System.Diagnostics;

namespace FolderSync.Core;

/// <summary>
/// Progress of one running operation, shared by the worker threads that write it and the display
/// that reads it. Counters are updated with Interlocked so many threads can report at once.
/// </summary>
public sealed class OperationProgress
{
    private int _totalFiles, _doneFiles;
    private long _totalBytes, _doneBytes;
    // Stopwatch time of the last ResetDone, so the speed covers only the current phase.
    private long _doneSinceTicks;

    public string Phase { get; set; } = "";
    public string Current { get; set; } = "";
    public bool Indeterminate { get; set; }

    /// <summary>Runs from creation; callers restart it to time only the part that matters.</summary>
    public Stopwatch Stopwatch { get; } = Stopwatch.StartNew();

    /// <summary>"path: message" texts, in the order they were recorded.</summary>
    public ConcurrentQueue<string> Errors { get; } = new();

    /// <summary>Set while detailed logging is on; receives one line for each file handled.</summary>
    public Action<string>? FileLogger { get; set; }

    /// <summary>The operation log this progress belongs to, which receives errors and warnings.</summary>
    internal OperationLog? Operation { get; set; }

    public int TotalFiles => Volatile.Read(ref _totalFiles);
    public int DoneFiles => Volatile.Read(ref _doneFiles);
    public long TotalBytes => Interlocked.Read(ref _totalBytes);
    public long DoneBytes => Interlocked.Read(ref _doneBytes);

    public void SetTotals(int files, long bytes)
    {
        Volatile.Write(ref _totalFiles, files);
        Interlocked.Exchange(ref _totalBytes, bytes);
    }

    public void ResetDone()
    {
        Volatile.Write(ref _doneFiles, 0);
        Interlocked.Exchange(ref _doneBytes, 0);
        Interlocked.Exchange(ref _doneSinceTicks, Stopwatch.Elapsed.Ticks);
    }

    public void AddBytes(long n) => Interlocked.Add(ref _doneBytes, n);

    public void FileCompleted() => Interlocked.Increment(ref _doneFiles);

    public void FileDone(long bytes)
    {
        AddBytes(bytes);
        FileCompleted();
    }

    /// <summary>0 to 1, by bytes when the totals have bytes, otherwise by files.</summary>
    public double Fraction
    {
        get
        {
            long total = TotalBytes, done = DoneBytes;
            if (total <= 0)
            {
                total = TotalFiles;
                done = DoneFiles;
            }
            return total <= 0 ? 0 : Math.Clamp((double)done / total, 0, 1);
        }
    }

    private TimeSpan PhaseElapsed
    {
        get
        {
            var elapsed = Stopwatch.Elapsed;
            var since = TimeSpan.FromTicks(Interlocked.Read(ref _doneSinceTicks));
            // A restart after the reset makes the stopwatch the shorter measure.
            return since <= elapsed ? elapsed - since : elapsed;
        }
    }

    public double BytesPerSecond
    {
        get
        {
            var seconds = PhaseElapsed.TotalSeconds;
            return seconds < 0.5 ? 0 : DoneBytes / seconds;
        }
    }

    /// <summary>Null until enough has been done to estimate the rest.</summary>
    public TimeSpan? Eta
    {
        get
        {
            var speed = BytesPerSecond;
            var remaining = TotalBytes - DoneBytes;
            if (speed <= 0 || TotalBytes <= 0 || PhaseElapsed.TotalSeconds < 2) return null;
            return TimeSpan.FromSeconds(Math.Max(0, remaining) / speed);
        }
    }

    public void Error(string path, Exception ex) => ErrorMessage(path + ": " + ex.Message);

    public void ErrorMessage(string text)
    {
        Errors.Enqueue(text);
        Operation?.LogError(text);
    }

    /// <summary>A warning that is not an error: it goes into the operation's log.</summary>
    public void Warning(string text) => Operation?.Warn(text);
}
