/*
 * Parses the raw argument array into public fields in a single left-to-right pass. The first word
 * that is not an option becomes the lower-cased command, and later such words go into Positional.
 * Options that take a value consume the next argument through Value. Any problem raises
 * ArgumentException, which Program reports as a usage error. Parse checks only the command name;
 * mode and --list values are validated by the command that uses them.
 */
namespace FolderSync.Cli;

/// <summary>Command-line options shared by all commands.</summary>
internal sealed class Options
{
    public string? Command;          // "copy" | "compare"
    public List<string> Positional = [];
    public string? Mode;
    /// <summary>
    /// Default is the processor count clamped to 4..16, so 2 cores give 4 and 32 cores give 16;
    /// only -t replaces it.
    /// </summary>
    public int Threads = Math.Clamp(Environment.ProcessorCount, 4, 16);
    public string? Exclude;
    public string? ReportFile;
    public string? ListWhat;         // "diff" | "all" | "none"
    public string? LogFile;
    public bool DryRun;
    public bool Verify;
    public bool NoTrash;
    public bool Yes;
    public bool Quiet;
    public bool NoProgress;
    public bool ShowHelp;
    public bool ShowVersion;
    public bool NoLog;
    public bool LogFiles;

    public static Options Parse(string[] args)
    {
        var opt = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            switch (a)
            {
                case "-h" or "--help" or "-?" or "/?":
                    opt.ShowHelp = true;
                    break;
                case "--version":
                    opt.ShowVersion = true;
                    break;
                case "-m" or "--mode":
                    opt.Mode = Value(args, ref i, a);
                    break;
                case "-x" or "--exclude":
                    // Repeated -x options accumulate, joined by ';', so "-x .git -x bin" yields
                    // ".git;bin". Only one branch of the conditional runs, so exactly one argument
                    // is consumed either way.
                    opt.Exclude = string.IsNullOrEmpty(opt.Exclude) ? Value(args, ref i, a) : opt.Exclude + ";" + Value(args, ref i, a);
                    break;
                case "-t" or "--threads":
                    // A failed TryParse leaves Threads at 0, but the exception aborts parsing
                    // anyway, so that value is never used.
                    if (!int.TryParse(Value(args, ref i, a), out opt.Threads) || opt.Threads is < 1 or > 256)
                        throw new ArgumentException("--threads must be a number between 1 and 256.");
                    break;
                case "--report":
                    opt.ReportFile = Value(args, ref i, a);
                    break;
                case "--list":
                    opt.ListWhat = Value(args, ref i, a);
                    break;
                case "-n" or "--dry-run" or "--preview":
                    opt.DryRun = true;
                    break;
                case "--verify":
                    opt.Verify = true;
                    break;
                case "--no-trash":
                    opt.NoTrash = true;
                    break;
                case "-y" or "--yes":
                    opt.Yes = true;
                    break;
                case "-q" or "--quiet":
                    opt.Quiet = true;
                    break;
                case "--no-progress":
                    opt.NoProgress = true;
                    break;
                case "--log":
                    opt.LogFile = Value(args, ref i, a);
                    break;
                case "--log-files":
                    opt.LogFiles = true;
                    break;
                case "--no-log":
                    opt.NoLog = true;
                    break;
                default:
                    // A lone "-" does not count as an option, and neither does a word starting
                    // with '/' other than "/?". Both fall through and become the command or a
                    // positional argument.
                    if (a.StartsWith('-') && a.Length > 1)
                        throw new ArgumentException("Unknown option '" + a + "'.");
                    if (opt.Command is null)
                        opt.Command = a.ToLowerInvariant();
                    else
                        opt.Positional.Add(a);
                    break;
            }
        }

        // A missing command is allowed here; Program then prints the help and exits with the usage
        // code unless help was asked for.
        if (opt.Command is not (null or "copy" or "compare"))
            throw new ArgumentException("Unknown command '" + opt.Command + "'. Use copy or compare.");
        return opt;
    }

    private static string Value(string[] args, ref int i, string option)
    {
        // On entry i points at the option itself. Incrementing it makes the loop skip the value,
        // and any next word is accepted as the value, even one starting with '-'.
        if (i + 1 >= args.Length) throw new ArgumentException("Option " + option + " needs a value.");
        return args[++i];
    }
}
