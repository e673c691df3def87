/*
 * Turns a separated pattern string, always prefixed by BuiltIn, into file-name patterns and
 * relative-path patterns, and tests scanned items against both, ignoring case. Name patterns are
 * checked first against the bare name, and path patterns only when any exist.
 */
namespace FolderSync.Core;

/// Exclude patterns. ';' or ',' separated. Patterns without '/' match the file name anywhere ("*.log", "cache");
/// patterns with '/' match the relative path ("src/bin/*").
public sealed class ExcludeFilter
{
    public static readonly ExcludeFilter None = new("");
    private readonly string[] _namePatterns;
    private readonly string[] _pathPatterns;

    public const string BuiltIn = ".FolderSync-Trash;*.fstmp";

    public ExcludeFilter(string patterns)
    {
        var all = (BuiltIn + ";" + patterns).Split([';', ',', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Replace('\\', '/').Trim('/')).Where(p => p.Length > 0).ToArray();
        _pathPatterns = all.Where(p => p.Contains('/')).ToArray();
        _namePatterns = all.Where(p => !p.Contains('/')).ToArray();
    }

    public bool IsEmpty => _namePatterns.Length == 0 && _pathPatterns.Length == 0;

    public bool IsExcluded(ReadOnlySpan<char> name, string relativePath)
    {
        foreach (var pattern in _namePatterns)
            if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern, name, ignoreCase: true)) return true;
        if (_pathPatterns.Length > 0)
        {
            // Backslashes in the relative path are turned into '/' so that it matches path
            // patterns written with '/'.
            var rel = relativePath.Replace('\\', '/');
            foreach (var pattern in _pathPatterns)
                if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern, rel, ignoreCase: true)) return true;
        }
        return false;
    }
}
