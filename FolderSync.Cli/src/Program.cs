/*
 * Runs the fsync command line. Main sets UTF-8 output, parses options, answers --version and
 * --help, configures logging, warns about interrupted earlier operations, wires Ctrl+C to a
 * cancellation token and dispatches to CopyAsync or CompareAsync. Each command validates its two
 * folders, opens an OperationLog entry, runs the Core work under a ProgressLine, prints results
 * and maps them to an exit code. Exceptions are recorded on the log entry and rethrown, and Main
 * turns them into exit codes: cancellation gives 130, ArgumentException 3 and anything else 2.
 * Copy first plans and then executes, with the dry-run exit and the mirror-deletion prompt in
 * between.
 */
using FolderSync.Core;

namespace FolderSync.Cli;

/// <summary>Command-line front end: <c>fsync copy</c> and <c>fsync compare</c>.</summary>
internal static class Program
{
    private const int ExitOk = 0;
    private const int ExitDifferences = 1;
    private const int ExitErrors = 2;
    private const int ExitUsage = 3;
    private const int ExitCancelled = 130;

    private const string Help =
        """
        fsync — FolderSync command line: fast folder copy, compare and validate

        Usage:
          fsync copy    <source> <target> [options]
          fsync compare <left>   <right>  [options]

        Copy options:
          -m, --mode <new|all|mirror>    new    = only new & changed files (default)
                                         all    = copy and overwrite everything
                                         mirror = like new, and delete items that only exist in target
          -n, --dry-run                  Preview: show what would be done, change nothing
              --verify                   Re-read every copied file and compare it byte by byte
              --no-trash                 Overwrite/delete permanently (default: old versions go to the Recycle Bin/Trash)
          -y, --yes                      Do not ask for confirmation before deleting (mirror)

        Compare options:
          -m, --mode <fast|smart|exact>  fast  = size + date
                                         smart = size + date, content when only the date differs (default)
                                         exact = compare all file contents
              --report <file.csv>        Write a CSV report of all items
              --list <diff|all|none>     Which items to print (default: diff)

        Common options:
          -x, --exclude "<patterns>"     Names or relative paths to skip, e.g. ".git;node_modules;*.tmp;bin/*"
          -t, --threads <n>              Parallel file operations (default: CPU count, 4–16; use 1–2 for HDDs)
          -q, --quiet                    Only print the summary
              --no-progress              Do not show the progress line
              --log <file>               Write the log to this file (default: one file per day in the log folder)
              --log-files                Also log every copied / deleted / differing file (large logs)
              --no-log                   Do not write a log file
          -h, --help                     Show this help
              --version                  Show the version

        Examples:
          fsync copy D:\Photos E:\Backup\Photos --dry-run
          fsync copy ~/Projects /Volumes/Backup/Projects -m mirror --verify -x ".git;node_modules"
          fsync compare ./site ./site-backup -m exact --report diff.csv

        Log folder:
          Windows: %LOCALAPPDATA%\FolderSync\Logs   macOS: ~/Library/Logs/FolderSync   Linux: ~/.local/state/FolderSync/logs

        Exit codes:
          0 = success / folders identical    1 = differences found or verification failed
          2 = errors occurred                3 = invalid arguments            130 = cancelled (Ctrl+C)
        """;

    private static async Task<int> Main(string[] args)
    {
        try
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch
        {
            // ignore console encoding quirks
        }

        Options options;
        try
        {
            // Parsing happens before Log.Init, so a bad command line exits with code 3 without
            // touching any log.
            options = Options.Parse(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            Console.Error.WriteLine("Run 'fsync --help' for usage.");
            return ExitUsage;
        }

        if (options.ShowVersion)
        {
            Console.WriteLine("fsync (FolderSync) " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3));
            return ExitOk;
        }

        // With no command and no help flag the help text is still printed, but the exit code is 3
        // rather than 0.
        if (options.ShowHelp || options.Command is null)
        {
            Console.WriteLine(Help);
            return options.ShowHelp ? ExitOk : ExitUsage;
        }

        Log.Enabled = !options.NoLog;
        Log.Detailed = options.LogFiles;
        Log.Init("fsync", options.LogFile);
        // Arguments containing spaces are wrapped in quotes so the logged line reads as typed,
        // e.g. D:\My Photos becomes "D:\My Photos".
        Log.Info("Command line: fsync " + string.Join(' ', args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)), "-");

        foreach (Log.OperationMarker interrupted in Log.FindInterrupted())
        {
            Console.Error.WriteLine($"⚠ Previous {interrupted.Kind.ToLowerInvariant()} did not finish: \"{interrupted.Description}\" " +
                $"(started {interrupted.Started:yyyy-MM-dd HH:mm}, last progress {interrupted.LastUpdate:yyyy-MM-dd HH:mm}: {interrupted.LastProgress})");
        }

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps the process alive, so the running work observes the token and
            // throws OperationCanceledException. The command's catch then marks the log entry
            // cancelled and Main returns 130. Repeated presses only re-cancel; the message prints
            // once.
            e.Cancel = true; // we shut down gracefully below
            if (!cts.IsCancellationRequested)
                Console.Error.WriteLine("\nCancelling…");
            cts.Cancel();
        };

        try
        {
            // Parse only lets copy, compare or null through, and null has already returned above,
            // so the discard arm is not reached from parsed input.
            return options.Command switch
            {
                "copy" => await CopyAsync(options, cts.Token),
                "compare" => await CompareAsync(options, cts.Token),
                _ => ExitUsage
            };
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("Cancelled.");
            return ExitCancelled;
        }
        catch (ArgumentException ex)
        {
            // Folder and mode problems found after parsing are usage errors too.
            Console.Error.WriteLine("Error: " + ex.Message);
            Console.Error.WriteLine("Run 'fsync --help' for usage.");
            return ExitUsage;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            return ExitErrors;
        }
    }

    // ------------------------------------------------------------------ copy

    private static async Task<int> CopyAsync(Options o, CancellationToken ct)
    {
        // "changed" and "overwrite" are accepted as aliases, and no -m means NewAndChanged.
        var mode = o.Mode?.ToLowerInvariant() switch
        {
            null or "new" or "changed" => CopyMode.NewAndChanged,
            "all" or "overwrite" => CopyMode.OverwriteAll,
            "mirror" => CopyMode.Mirror,
            _ => throw new ArgumentException("Unknown copy mode '" + o.Mode + "'. Use new, all or mirror.")
        };

        // The copy target may be missing; only the source has to exist.
        var (source, target) = ValidateFolders(o, targetMustExist: false);
        var progress = new OperationProgress();
        using var op = OperationLog.Start("copy", $"Copy {source} → {target}" + (o.DryRun ? " (dry run)" : ""),
            progress, Log.CopyDetails(source, target, mode, o.Verify, !o.NoTrash, o.Threads, o.Exclude, "fsync command line"));
        try
        {
            CopyJob job;
            // Each progress line is disposed before anything else is printed, so the render loop
            // cannot overwrite the plan, the prompt or the summary.
            using (ProgressLine.Start(progress, o))
                job = await Copier.PlanFolderCopyAsync(source, target, mode, new ExcludeFilter(o.Exclude), progress, ct);
            // Verify and UseTrash are set after planning but before DescribeCopyJob, so the logged
            // job description includes them.
            job.Verify = o.Verify;
            job.UseTrash = !o.NoTrash;
            Log.DescribeCopyJob(op, job);

            // A dry run exits with 0 even when deletions are planned, and it never asks for
            // confirmation.
            if (o.DryRun)
            {
                if (!o.Quiet)
                    PrintPlan(job);
                Console.WriteLine("Dry run: " + job.Summary);
                op.Finish("Dry run only, nothing changed: " + job.Summary);
                return ExitOk;
            }

            if (job.IsEmpty)
            {
                Console.WriteLine($"✓ Nothing to copy — target is up to date ({job.Skipped:N0} files checked).");
                op.Finish($"Nothing to copy — target is up to date ({job.Skipped:N0} files checked)");
                return ExitOk;
            }

            // Mirror deletions need confirmation unless --yes is given. With redirected input the
            // command refuses with exit 3 instead of reading a reply. Otherwise it shows up to 20
            // items, files before folders, and any answer other than y or yes aborts with exit 0.
            // End of input gives null, which also aborts.
            if (job.DeleteCount > 0 && !o.Yes)
            {
                string what = o.NoTrash ? "PERMANENTLY" : "to the " + Trash.Name;
                if (Console.IsInputRedirected)
                {
                    Console.Error.WriteLine($"Mirror would delete {job.DeleteCount:N0} item(s) {what}. Re-run with --yes to confirm, or --dry-run to review.");
                    op.Finish("Not started: mirror deletions need --yes", false);
                    return ExitUsage;
                }
                foreach (string path in job.FilesToDelete.Concat(job.DirsToDelete).Take(20))
                    Console.WriteLine("  - " + Path.GetRelativePath(target, path));
                if (job.DeleteCount > 20)
                    Console.WriteLine($"  … and {job.DeleteCount - 20:N0} more");
                Console.Write($"Delete {job.DeleteCount:N0} item(s) from the target {what}? [y/N] ");
                string? answer = Console.ReadLine()?.Trim().ToLowerInvariant();
                if (answer is not ("y" or "yes"))
                {
                    Console.WriteLine("Aborted.");
                    op.Finish("Not started: user declined the mirror deletions");
                    return ExitOk;
                }
            }

            // Restarting the stopwatch keeps planning time and prompt time out of the rate and ETA
            // shown during execution.
            progress.Stopwatch.Restart();
            CopySummary summary;
            using (ProgressLine.Start(progress, o))
                summary = await Copier.ExecuteAsync(job, o.Threads, progress, ct);

            PrintErrors(progress, o);
            // Verification failures take precedence in the exit code: 3 errors plus 1 verify
            // failure return 1, not 2.
            bool clean = summary.Errors == 0 && summary.VerifyFailures == 0;
            Console.WriteLine((clean ? "✓ " : "⚠ ") + summary);
            // Items of kind Backup were kept inside the target's own .FolderSync-Trash folder.
            // Otherwise, trashed items went to the system trash.
            var replaced = summary.Undo.Trashed.Where(t => t.Kind == TrashKind.Backup).ToList();
            // When items were kept in the target's backup folder, that message is shown instead of
            // the system-trash message.
            if (replaced.Count > 0)
                Console.WriteLine($"  {replaced.Count:N0} replaced/deleted item(s) were saved in {Path.Join(target, Trash.BackupFolderName)}");
            else if (summary.Trashed > 0)
                Console.WriteLine($"  {summary.Trashed:N0} replaced/deleted item(s) can be restored from the {Trash.Name}.");
            op.Finish(summary.ToString(), clean);
            if (!o.Quiet && Log.Enabled)
                Console.WriteLine("  Log: " + Log.CurrentFile);

            if (summary.VerifyFailures > 0) return ExitDifferences;
            return summary.Errors > 0 ? ExitErrors : ExitOk;
        }
        catch (OperationCanceledException) { op.Cancelled(); throw; }
        catch (Exception ex) { op.Failed(ex); throw; }
    }

    private static void PrintPlan(CopyJob job)
    {
        // Rel falls back to the full path when the job has no TargetRoot.
        string Rel(string t) => job.TargetRoot is null ? t : Path.GetRelativePath(job.TargetRoot, t);
        foreach (string d in job.DirsToDelete) Console.WriteLine($"  - delete     {Rel(d)}{Path.DirectorySeparatorChar}");
        foreach (string f in job.FilesToDelete) Console.WriteLine("  - delete     " + Rel(f));
        foreach (string d in job.DirsToCreate) Console.WriteLine($"  d mkdir      {Rel(d)}{Path.DirectorySeparatorChar}");
        // Only the file copies are sorted, case-insensitively by target path; deletions and new
        // folders print in the job's own order.
        foreach (FileCopy f in job.Files.OrderBy(f => f.Target, StringComparer.OrdinalIgnoreCase))
            Console.WriteLine($"  {(f.Overwrites ? "~ overwrite " : "+ new       ")} {Rel(f.Target)} ({Format.Size(f.Size)})");
    }

    // --------------------------------------------------------------- compare

    private static async Task<int> CompareAsync(Options o, CancellationToken ct)
    {
        // Smart is the default, and "content" is an alias for exact.
        var mode = o.Mode?.ToLowerInvariant() switch
        {
            null or "smart" => CompareMode.Smart,
            "fast" => CompareMode.Fast,
            "exact" or "content" => CompareMode.Exact,
            _ => throw new ArgumentException("Unknown compare mode '" + o.Mode + "'. Use fast, smart or exact.")
        };
        // --list is validated after the mode, so a bad mode is reported first; the default is
        // "diff".
        string list = o.ListWhat?.ToLowerInvariant() ?? "diff";
        if (list is not ("diff" or "all" or "none"))
            throw new ArgumentException("--list must be diff, all or none.");

        // Compare needs both folders to exist.
        var (left, right) = ValidateFolders(o, targetMustExist: true);
        var progress = new OperationProgress();
        using var op = OperationLog.Start("compare", $"Compare / validate {left} ↔ {right}",
            progress, Log.CompareDetails(left, right, mode, o.Threads, o.Exclude, "fsync command line"));
        try
        {
            CompareResult result;
            using (ProgressLine.Start(progress, o))
                result = await FolderComparer.CompareAsync(left, right, mode, new ExcludeFilter(o.Exclude), o.Threads, progress, ct);
            result.Elapsed = progress.Stopwatch.Elapsed;

            if (!o.Quiet && list != "none")
            {
                foreach (string line in Report.DifferenceLines(result.Root, includeIdentical: list == "all"))
                    Console.WriteLine("  " + line);
            }

            if (o.ReportFile is not null)
            {
                // The report always includes identical items, whatever --list says.
                // UTF8Encoding(true) writes a byte-order mark, and a relative path resolves
                // against the current directory.
                await File.WriteAllTextAsync(o.ReportFile, Report.ToCsv(result, includeIdentical: true), new System.Text.UTF8Encoding(true), ct);
                Console.WriteLine("Report written to " + Path.GetFullPath(o.ReportFile));
                op.Note("CSV report written to " + Path.GetFullPath(o.ReportFile));
            }

            PrintErrors(progress, o);
            var counts = Report.Count(result.Root);
            Console.WriteLine(Report.Describe(counts, mode) + " [" + Format.Duration(result.Elapsed) + "]");
            Report.LogResult(op, result, 1000);
            op.Finish(Report.Describe(counts, mode), counts.Errors == 0);
            if (!o.Quiet && Log.Enabled)
                Console.WriteLine("  Log: " + Log.CurrentFile);

            // Errors outrank differences: any error returns 2 even when differences were also
            // found.
            if (counts.Errors > 0) return ExitErrors;
            return counts.AllIdentical ? ExitOk : ExitDifferences;
        }
        catch (OperationCanceledException) { op.Cancelled(); throw; }
        catch (Exception ex) { op.Failed(ex); throw; }
    }

    // --------------------------------------------------------------- shared

    private static (string Source, string Target) ValidateFolders(Options o, bool targetMustExist)
    {
        // Checks run in a fixed order: argument count, existence of the raw paths, normalization,
        // sameness, then nesting in both directions. The normalized paths are what callers
        // receive.
        if (o.Positional.Count != 2)
            throw new ArgumentException("'" + o.Command + "' needs exactly two folders.");
        string source = o.Positional[0], target = o.Positional[1];
        if (!Directory.Exists(source)) throw new ArgumentException("Folder not found: " + source);
        if (targetMustExist && !Directory.Exists(target)) throw new ArgumentException("Folder not found: " + target);
        source = Scanner.NormalizeRoot(source);
        target = Scanner.NormalizeRoot(target);
        // The sameness and nesting tests use the forms returned by Scanner.NormalizeRoot, not the
        // text as typed.
        if (Scanner.PathComparer.Equals(source, target))
            throw new ArgumentException("Both arguments point to the same folder.");
        if (PathUtil.IsInside(source, target) || PathUtil.IsInside(target, source))
            throw new ArgumentException("One folder is inside the other.");
        return (source, target);
    }

    /// <summary>
    /// The header always shows the total, but quiet mode prints at most 20 errors. For example, 25
    /// errors give "25 error(s):", 20 lines and then "  …"; without --quiet all 25 are printed.
    /// </summary>
    private static void PrintErrors(OperationProgress progress, Options o)
    {
        if (progress.Errors.IsEmpty) return;
        Console.Error.WriteLine($"{progress.Errors.Count:N0} error(s):");
        int shown = 0;
        foreach (string error in progress.Errors)
        {
            if (o.Quiet && shown >= 20) { Console.Error.WriteLine("  …"); break; }
            Console.Error.WriteLine("  " + error);
            shown++;
        }
    }
}
