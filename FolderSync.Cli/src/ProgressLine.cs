/*
 * Redraws one status line on standard error every 250 ms from a background task while an operation
 * runs. Start returns a do-nothing disposable when output is quiet, progress is switched off or
 * standard error is redirected. Dispose stops the loop, waits for it and blanks the line, so later
 * output starts on a clean line.
 */
using FolderSync.Core;

namespace FolderSync.Cli;

/// <summary>Renders a one-line, in-place progress display on standard error.</summary>
internal sealed class ProgressLine : IDisposable
{
    private readonly OperationProgress _p;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    private int _lastLength;

    private ProgressLine(OperationProgress p)
    {
        _p = p;
        _loop = Task.Run(async () =>
        {
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    Render();
                    // The delay observes the stop token, so Dispose ends the wait at once; the
                    // resulting cancellation is swallowed by the catch below.
                    await Task.Delay(250, _stop.Token);
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    public static IDisposable Start(OperationProgress p, Options o) =>
        (o.Quiet || o.NoProgress || Console.IsErrorRedirected) ? new Nothing() : new ProgressLine(p);

    private void Render()
    {
        var sb = new System.Text.StringBuilder(_p.Phase);
        // With a known file total it shows percentage, counts, bytes, speed and ETA; otherwise it
        // shows the current item name.
        if (!_p.Indeterminate && _p.TotalFiles > 0)
        {
            sb.Append($" {_p.Fraction * 100,5:0.0}%  {_p.DoneFiles:N0}/{_p.TotalFiles:N0} files");
            if (_p.TotalBytes > 0)
                sb.Append($", {Format.Size(_p.DoneBytes)}/{Format.Size(_p.TotalBytes)}");
            if (_p.BytesPerSecond > 0)
                sb.Append($", {Format.Size((long)_p.BytesPerSecond)}/s");
            if (_p.Eta is { } eta)
                sb.Append($", ETA {Format.Duration(eta)}");
        }
        else if (!string.IsNullOrEmpty(_p.Current))
        {
            sb.Append(": ").Append(_p.Current);
        }

        int width;
        // Reading WindowWidth can throw when there is no console window, so 120 is used instead.
        // Subtracting one avoids wrapping at the last column, and 20 is the minimum.
        try { width = Math.Max(20, Console.WindowWidth - 1); }
        catch { width = 120; }
        string text = sb.Length > width ? sb.ToString(0, width) : sb.ToString();
        // The carriage return rewrites the line in place. Padding erases leftovers from a longer
        // earlier line: a 60-character line followed by a 52-character one adds 8 spaces.
        Console.Error.Write("\r" + text + new string(' ', Math.Max(0, _lastLength - text.Length)));
        _lastLength = text.Length;
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waiting for the loop first means no Render can run at the same time as the clearing
        // write below.
        try { _loop.Wait(); } catch { }
        Console.Error.Write("\r" + new string(' ', _lastLength) + "\r");
    }

    private sealed class Nothing : IDisposable
    {
        public void Dispose() { }
    }
}
