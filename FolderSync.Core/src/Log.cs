using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace FolderSync.Core;

/// <summary>
/// The log: plain text lines appended to one file a day in <see cref="Directory"/>, or to the file
/// given to Init. Each line holds the time, the program and its process id, the level, a tag (the
/// operation's id, or "-") and the message. Operations write START, PROGRESS and END lines, from
/// which FindInterrupted tells the operations that a killed or crashed run left unfinished.
/// </summary>
public static partial class Log
{
    private static readonly object Gate = new();
    private static readonly StringBuilder Pending = new();
    private static Timer? _flushTimer;
    private static string _app = AppDomain.CurrentDomain.FriendlyName;
    private static string? _file;

    public static bool Enabled { get; set; } = true;

    /// <summary>Also log every copied, deleted and verified file.</summary>
    public static bool Detailed { get; set; }

    public static string Directory
    {
        get
        {
            // DoNotVerify: the folders are created on the first write.
            if (OperatingSystem.IsWindows())
                return Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "FolderSync", "Logs");
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
            if (OperatingSystem.IsMacOS())
                return Path.Join(home, "Library", "Logs", "FolderSync");
            return Path.Join(home, ".local", "state", "FolderSync", "logs");
        }
    }

    /// <summary>The file given to Init, or today's file in the log folder.</summary>
    public static string CurrentFile => _file ?? Path.Join(Directory, string.Create(CultureInfo.InvariantCulture, $"FolderSync-{DateTime.Now:yyyy-MM-dd}.log"));

    /// <summary>Names the program in each line; a null file means one file a day in the log folder.</summary>
    public static void Init(string appName, string? file)
    {
        _app = appName;
        _file = file is null ? null : Path.GetFullPath(file);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
    }

    public static void Info(string message) => Info(message, "-");

    public static void Info(string message, string tag) => Write("INFO", tag, message, flush: false);

    public static void Error(string message, Exception? exception = null) =>
        Write("ERROR", "-", exception is null ? message : message + ": " + exception, flush: true);

    internal static void Write(string level, string tag, string message, bool flush)
    {
        if (!Enabled) return;
        var line = string.Create(CultureInfo.InvariantCulture, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{_app} {Environment.ProcessId}] {level} {tag} {message.ReplaceLineEndings(" ⏎ ")}");
        lock (Gate)
        {
            Pending.AppendLine(line);
            _flushTimer ??= new Timer(_ => Flush(), null, 1000, 1000);
        }
        if (flush || Pending.Length > 64 * 1024) Flush();
    }

    /// <summary>Writes the lines still held in memory to the log file.</summary>
    public static void Flush()
    {
        lock (Gate)
        {
            if (Pending.Length == 0) return;
            try
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(CurrentFile)!);
                File.AppendAllText(CurrentFile, Pending.ToString());
            }
            catch { /* the log never stops the work */ }
            Pending.Clear();
        }
    }

    // ------------------------------------------------------------------ operation details

    public static List<string> CopyDetails(string source, string target, CopyMode mode, bool verify, bool useTrash, int threads, string? exclude, string startedFrom) =>
    [
        "Source: " + source,
        "Target: " + target,
        "Mode: " + mode,
        $"Verify: {(verify ? "yes" : "no")}, {(useTrash ? "old versions to the " + Trash.Name : "overwrite and delete permanently")}, threads: {threads}",
        "Exclude: " + (string.IsNullOrWhiteSpace(exclude) ? "(none)" : exclude) + " (always: " + ExcludeFilter.BuiltIn + ")",
        "Started from: " + startedFrom,
    ];

    public static List<string> CompareDetails(string left, string right, CompareMode mode, int threads, string? exclude, string startedFrom) =>
    [
        "Left: " + left,
        "Right: " + right,
        $"Mode: {mode}, threads: {threads}",
        "Exclude: " + (string.IsNullOrWhiteSpace(exclude) ? "(none)" : exclude) + " (always: " + ExcludeFilter.BuiltIn + ")",
        "Started from: " + startedFrom,
    ];

    /// <summary>The plan's summary, and with Detailed every planned item.</summary>
    public static void DescribeCopyJob(OperationLog? op, CopyJob job)
    {
        if (op is null) return;
        op.Note("Plan: " + job.Summary);
        if (!Detailed) return;
        foreach (var d in job.DirsToDelete) op.Note("Plan: delete folder " + d);
        foreach (var f in job.FilesToDelete) op.Note("Plan: delete " + f);
        foreach (var d in job.DirsToCreate) op.Note("Plan: create folder " + d);
        foreach (var f in job.Files) op.Note($"Plan: {(f.Overwrites ? "overwrite" : "copy")} {f.Source} → {f.Target} ({Format.Size(f.Size)})");
    }

    // ------------------------------------------------------------------ interrupted operations

    /// <summary>An operation that started and never ended.</summary>
    public sealed record OperationMarker(string Id, string Kind, string Description, DateTime Started, DateTime LastUpdate, string LastProgress);

    [GeneratedRegex(@"^(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}) \[(.*) (\d+)\] (\w+) (\S+) (\S+)(?: (.*))?$")]
    private static partial Regex LineRegex();

    /// <summary>
    /// The operations of earlier runs that started and never ended (crash, power cut, killed
    /// process). Each is reported once: a REPORTED line closes it for later starts.
    /// </summary>
    public static List<OperationMarker> FindInterrupted()
    {
        if (!Enabled) return [];
        Flush();
        var open = new Dictionary<string, (OperationMarker Marker, int Pid)>();
        var closed = new HashSet<string>();
        var files = new List<string> { CurrentFile };
        try
        {
            if (System.IO.Directory.Exists(Directory))
                files.AddRange(System.IO.Directory.GetFiles(Directory, "FolderSync-*.log").Order().TakeLast(7));
        }
        catch { }

        foreach (var file in files.Distinct(Scanner.PathComparer).Where(File.Exists))
        {
            IEnumerable<string> lines;
            try { lines = File.ReadLines(file).ToList(); }
            catch { continue; }
            foreach (var line in lines)
            {
                var m = LineRegex().Match(line);
                if (!m.Success) continue;
                var time = DateTime.ParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                string tag = m.Groups[5].Value, word = m.Groups[6].Value, rest = m.Groups[7].Value;
                switch (word)
                {
                    case "START":
                        // "START kind: description"
                        var colon = rest.IndexOf(": ", StringComparison.Ordinal);
                        var kind = colon < 0 ? rest : rest[..colon];
                        var description = colon < 0 ? "" : rest[(colon + 2)..];
                        open[tag] = (new OperationMarker(tag, kind, description, time, time, "(no progress recorded)"), int.Parse(m.Groups[3].Value));
                        break;
                    case "PROGRESS" when open.TryGetValue(tag, out var o):
                        open[tag] = (o.Marker with { LastUpdate = time, LastProgress = rest }, o.Pid);
                        break;
                    case "END" or "REPORTED":
                        closed.Add(tag);
                        break;
                    default:
                        if (open.TryGetValue(tag, out var p))
                            open[tag] = (p.Marker with { LastUpdate = time }, p.Pid);
                        break;
                }
            }
        }

        var result = open.Where(o => !closed.Contains(o.Key) && !StillRunning(o.Value.Pid, o.Value.Marker.Started))
            .Select(o => o.Value.Marker).OrderBy(m => m.Started).ToList();
        foreach (var m in result)
            Write("WARN", m.Id, "REPORTED as not finished: " + m.Kind + ": " + m.Description, flush: true);
        return result;
    }

    private static bool StillRunning(int pid, DateTime started)
    {
        if (pid == Environment.ProcessId) return true;
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            // A process that started after the operation only reuses the id.
            return !process.HasExited && process.StartTime <= started.AddSeconds(1);
        }
        catch
        {
            return false;
        }
    }
}
