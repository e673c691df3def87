/*
 * Gives each test its own temporary folder tree, writes files with a fixed default write time, and
 * runs the fsync command-line app as a child process with a home folder inside that tree. A module
 * initializer moves HOME and the XDG folders of the test process to a temporary folder before any
 * test runs. Because tests change process-wide environment variables, the assembly attribute turns
 * off parallel test runs. Disposing deletes the tree.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FolderSync.Tests;

/// <summary>Temporary folders for one test, and fsync run as its own process with its own home folder.</summary>
internal sealed class Sandbox : IDisposable
{
    /// <summary>
    /// Runs once when the test assembly loads, before any test, so in-process code never touches
    /// the real user folders.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateUserFolders()
    {
        // Settings, logs and the Trash of in-process tests go to a folder of their own.
        var home = Directory.CreateTempSubdirectory("fsync-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Join(home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Join(home, ".config"));
    }

    /// <summary>
    /// Created once per Sandbox, and deleted again by Dispose.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("fsync-test-").FullName;
    /// <summary>
    /// The child process's home; Start creates it, and TrashFiles and LogDir point inside it.
    /// </summary>
    public string Home => Path.Join(Root, "home");
    public string TrashFiles => Path.Join(Home, ".local", "share", "Trash", "files");
    public string LogDir => Path.Join(Home, ".local", "state", "FolderSync", "logs");

    public string P(string relative) => Path.Join(Root, relative);

    /// <summary>
    /// Creates missing parent folders and sets the write time to the given UTC time, or to
    /// 2020-01-01 12:00 UTC, so files compare equal by date unless told otherwise. Returns the full
    /// path.
    /// </summary>
    public string Write(string relative, string text, DateTime? utc = null)
    {
        var path = P(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, utc ?? new DateTime(2020, 1, 1, 12, 0, 0, DateTimeKind.Utc));
        return path;
    }

    public string Read(string relative) => File.ReadAllText(P(relative));

    public Process Start(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // fsync.dll is expected beside the test assembly.
        psi.ArgumentList.Add(Path.Join(AppContext.BaseDirectory, "fsync.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        // These override the values inherited from this process; other variables, such as
        // XDG_CONFIG_HOME from the module initializer, are passed on unchanged.
        psi.Environment["HOME"] = Home;
        psi.Environment["XDG_DATA_HOME"] = Path.Join(Home, ".local", "share");
        Directory.CreateDirectory(Home);
        return Process.Start(psi)!;
    }

    public (int Code, string Out, string Err) Fsync(params string[] args)
    {
        using var p = Start(args);
        // Closing stdin gives the child end of input at once.
        p.StandardInput.Close();
        // Both streams are read before waiting, so a full output pipe cannot stall the child.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        // The test fails if fsync has not ended within 60 seconds.
        Assert.True(p.WaitForExit(60_000), "fsync did not end");
        return (p.ExitCode, stdout.Result, stderr.Result);
    }

    public void Dispose()
    {
        // Best-effort cleanup; a failed delete is ignored.
        try { Directory.Delete(Root, true); } catch { }
    }
}
