/*
 * Turns a comparison tree into item counts, a one-line verdict, difference lines, a CSV text and
 * notes in the operation's log. Every output walks the same Items sequence, in the
 * parent-before-children order of SelfAndDescendants. That sequence leaves out the root and any
 * folder present on both sides, so the counts and the listed lines cover the same items. LogResult
 * combines Count, Describe and DifferenceLines.
 */
using System.Text;

namespace FolderSync.Core;

/// <summary>Item counts of a comparison. Folders present on both sides are not counted: their status is a roll-up.</summary>
public sealed record ReportCounts(int Identical, int Different, int LeftOnly, int RightOnly, int Errors)
{
    /// <summary>
    /// Identical is not checked, so a tree with no items at all also counts as all identical.
    /// </summary>
    public bool AllIdentical => Different == 0 && LeftOnly == 0 && RightOnly == 0 && Errors == 0;
}

/// <summary>Texts and files made from a comparison result.</summary>
public static class Report
{
    /// <summary>The items that carry a status of their own: files, and folders missing on one side or facing a file.</summary>
    private static IEnumerable<CompareNode> Items(CompareNode root) =>
        root.SelfAndDescendants().Where(n => n.Parent != null && !(n.Left?.IsDirectory == true && n.Right?.IsDirectory == true));

    public static ReportCounts Count(CompareNode root)
    {
        int identical = 0, different = 0, leftOnly = 0, rightOnly = 0, errors = 0;
        foreach (var n in Items(root))
        {
            switch (n.Status)
            {
                case ItemStatus.Identical: identical++; break;
                case ItemStatus.Different: different++; break;
                case ItemStatus.LeftOnly: leftOnly++; break;
                case ItemStatus.RightOnly: rightOnly++; break;
                // Every status other than the four named ones counts as an error, the same split
                // StatusText uses.
                default: errors++; break;
            }
        }
        return new ReportCounts(identical, different, leftOnly, rightOnly, errors);
    }

    /// <summary>The one-line verdict.</summary>
    public static string Describe(ReportCounts c, CompareMode mode)
    {
        var how = mode switch
        {
            CompareMode.Fast => "size + date",
            CompareMode.Smart => "size + date, content where the date differs",
            _ => "full content",
        };
        // Counts (5, 0, 0, 0, 0) in Fast mode give "✓ The folders are identical: 5 item(s) match
        // (size + date).".
        if (c.AllIdentical)
            return $"✓ The folders are identical: {c.Identical:N0} item(s) match ({how}).";
        // Categories at zero are left out, while the identical count is always added last, even at
        // zero. Counts (3, 2, 0, 0, 1) give "⚠ Differences found: 2 different, 1 error(s), 3
        // identical (…)"; the ⚠ appears only when there are errors.
        var parts = new List<string>();
        if (c.Different > 0) parts.Add($"{c.Different:N0} different");
        if (c.LeftOnly > 0) parts.Add($"{c.LeftOnly:N0} only left");
        if (c.RightOnly > 0) parts.Add($"{c.RightOnly:N0} only right");
        if (c.Errors > 0) parts.Add($"{c.Errors:N0} error(s)");
        parts.Add($"{c.Identical:N0} identical");
        return (c.Errors > 0 ? "⚠ " : "≠ ") + "Differences found: " + string.Join(", ", parts) + $" ({how}).";
    }

    /// <summary>One line an item, identical ones only when asked for.</summary>
    public static IEnumerable<string> DifferenceLines(CompareNode root, bool includeIdentical)
    {
        foreach (var n in Items(root))
        {
            if (n.Status == ItemStatus.Identical && !includeIdentical) continue;
            var label = n.Status switch
            {
                ItemStatus.Identical => "=  identical ",
                ItemStatus.Different => "≠  different ",
                ItemStatus.LeftOnly => "◀  only left ",
                ItemStatus.RightOnly => "▶  only right",
                _ => "!  error     ",
            };
            // The labels are padded to one width so the paths line up, and folders get a trailing
            // separator, such as "docs/" on Unix.
            yield return $"{label}  {n.RelativePath}{(n.IsDirectory ? Path.DirectorySeparatorChar : "")}" +
                         (string.IsNullOrEmpty(n.Note) ? "" : "  (" + n.Note + ")");
        }
    }

    /// <summary>The CSV report: a header row, then the path, status, note, and size and date of each side.</summary>
    public static string ToCsv(CompareResult result, bool includeIdentical)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Path,Type,Status,Note,Left size,Left modified,Right size,Right modified");
        foreach (var n in Items(result.Root))
        {
            if (n.Status == ItemStatus.Identical && !includeIdentical) continue;
            // Sizes stay empty for folders, but a folder's date is still written when that side
            // exists.
            string[] fields =
            [
                n.RelativePath, n.IsDirectory ? "Folder" : "File", n.Status.ToString(), n.Note ?? "",
                n.Left is { IsDirectory: false } l ? l.Size.ToString() : "",
                n.Left is { } ld ? Format.Date(ld.LastWriteUtc) : "",
                n.Right is { IsDirectory: false } r ? r.Size.ToString() : "",
                n.Right is { } rd ? Format.Date(rd.LastWriteUtc) : "",
            ];
            sb.AppendLine(string.Join(',', fields.Select(Quote)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// A field holding a comma, a quote or a line break is wrapped in quotes with inner quotes
    /// doubled: a"b,c becomes "a""b,c".
    /// </summary>
    private static string Quote(string field) =>
        field.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + field.Replace("\"", "\"\"") + "\"" : field;

    /// <summary>The counts and at most maxLines difference lines into the operation's log.</summary>
    public static void LogResult(OperationLog? op, CompareResult result, int maxLines)
    {
        if (op is null) return;
        op.Note("Result: " + Describe(Count(result.Root), result.Mode) + " in " + Format.Duration(result.Elapsed));
        var shown = 0;
        foreach (var line in DifferenceLines(result.Root, includeIdentical: false))
        {
            // The comparison runs before the increment, so with maxLines 2 the first two lines are
            // noted, and a third line only triggers the cut-off note. With maxLines 0, only the
            // note is written, and only when there is at least one difference.
            if (shown++ == maxLines)
            {
                op.Note("… more differences are left out of the log");
                break;
            }
            op.Note(line);
        }
    }
}
