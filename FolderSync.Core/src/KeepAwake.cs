/*
 * Keeps the machine from sleeping while an instance is alive, using a different mechanism on each
 * OS. On Windows a dedicated thread sets the execution state and holds it until released. On macOS
 * and Linux a helper process holds the block and is tied to this process id. Instances are created
 * with Start and ended with Dispose, and any setup failure is swallowed so the work goes on
 * without a block.
 */
using System.Runtime.InteropServices;

namespace FolderSync.Core;

/// <summary>Prevents the OS from sleeping while a long operation runs.</summary>
public sealed class KeepAwake : IDisposable
{
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    private const uint ES_AWAYMODE_REQUIRED = 0x00000040;

    private readonly System.Threading.Thread? _thread;

    private readonly System.Diagnostics.Process? _helper;

    private readonly System.Threading.ManualResetEventSlim _release = new();

    private KeepAwake(string reason)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The execution state applies to the thread that sets it. So this thread sets it,
                // waits on _release, then restores plain ES_CONTINUOUS. IsBackground keeps the
                // thread from holding the process open.
                _thread = new System.Threading.Thread(() =>
                {
                    SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_AWAYMODE_REQUIRED);
                    _release.Wait();
                    SetThreadExecutionState(ES_CONTINUOUS);
                })
                {
                    IsBackground = true,
                    Name = "KeepAwake"
                };
                _thread.Start();
            }
            else if (OperatingSystem.IsMacOS())
            {
                // Passing -w with this process id makes caffeinate stop on its own when this
                // process exits, even if Dispose never runs.
                _helper = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("caffeinate", $"-i -w {Environment.ProcessId}")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
            }
            else if (OperatingSystem.IsLinux())
            {
                var psi = new System.Diagnostics.ProcessStartInfo("systemd-inhibit")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                };
                // Adding each argument separately keeps a reason with spaces as one argument. The
                // inhibitor wraps "tail --pid=<id> -f /dev/null", which ends when this process
                // exits and so releases the lock.
                foreach (string a in new[] { "--what=sleep:idle", "--who=FolderSync", "--why=" + reason, "--mode=block", "tail", $"--pid={Environment.ProcessId}", "-f", "/dev/null" })
                    psi.ArgumentList.Add(a);
                _helper = System.Diagnostics.Process.Start(psi);
            }
        }
        catch { /* best effort only */ }
    }

    public static KeepAwake Start(string reason) => new(reason);

    public void Dispose()
    {
        // Setting the event lets the Windows thread clear the state; on other systems no thread is
        // waiting on it.
        _release.Set();
        try
        {
            // Killing the helper releases its block at once; any error from the check or the kill
            // is ignored.
            if (_helper is { HasExited: false })
                _helper.Kill();
        }
        catch { }
        _helper?.Dispose();
    }
}
