namespace FolderSync.Core;

/// <summary>
/// This holds the comparison tree with both roots; only Elapsed and WarningCount can be set after creation.
/// </summary>
public sealed class CompareResult
{
    public required CompareNode Root { get; init; }
    public required string LeftRoot { get; init; }
    public required string RightRoot { get; init; }
    public CompareMode Mode { get; init; }
    public TimeSpan Elapsed { get; set; }
    /// <summary>Files whose contents differ although size and date match; set by Copier.MarkPossiblyBadCopies.</summary>
    public int WarningCount { get; set; }
}
