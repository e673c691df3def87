namespace FolderSync.Core;

/// <summary>
/// Only Mirror deletes. The other two modes differ only in which items they copy.
/// </summary>
public enum CopyMode
{
    /// <summary>Copy missing or changed items; never delete.</summary>
    NewAndChanged,
    /// <summary>Copy every eligible item regardless of comparison result; never delete.</summary>
    OverwriteAll,
    /// <summary>Make the destination match: copy eligible items and delete destination extras.</summary>
    Mirror,
}

public enum CompareMode
{
    /// <summary>Same size and timestamp.</summary>
    Fast,
    Smart,
    /// <summary>Byte-for-byte comparison. Slow.</summary>
    Exact,
}

/// <summary>
/// Result of comparing one item across the left and right sides.
/// </summary>
public enum ItemStatus
{
    Identical,
    Different,
    LeftOnly,
    RightOnly,
    Error,
}

public enum Side { Left, Right }

/// <summary>Which kind of deleted-item store an operation put things into.</summary>
public enum TrashKind
{
    /// <summary>The Recycle Bin.</summary>
    RecycleBin,
    /// <summary>The Trash folder on a Mac.</summary>
    MacTrash,
    /// <summary>The FreeDesktop.org Trash.</summary>
    FreedesktopTrash,
    /// <summary>The application's own backup store.</summary>
    Backup,
}
