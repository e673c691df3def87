namespace FolderSync.Core;

/// <summary>
/// One entry on the undo stack — everything a single completed operation changed, recorded as it ran.
/// </summary>
public sealed class UndoEntry
{
    public UndoEntry(string description) => Description = description;

    /// <summary>Button label, e.g. "Delete 1 item".</summary>
    public string Description { get; }

    /// <summary>
    /// Local time rather than UTC, so it reads naturally when shown to the user.
    /// </summary>
    public DateTime Time { get; } = DateTime.Now;

    /// <summary>Files created or modified — undo deletes them.</summary>
    public List<string> WrittenFiles { get; } = [];

    /// <summary>Folders this operation created — undo removes them only if empty afterwards.</summary>
    public List<string> CreatedDirs { get; } = [];

    /// <summary>Everything moved into the Trash folder.</summary>
    public List<TrashedItem> Trashed { get; } = [];

    /// <summary>Count of operations that could not be undone.</summary>
    public int Irreversible { get; set; }

    /// <summary>
    /// Irreversible is not counted, so an entry whose only record is irreversible items is treated
    /// as empty and Push drops it.
    /// </summary>
    public bool IsEmpty => WrittenFiles.Count == 0 && CreatedDirs.Count == 0 && Trashed.Count == 0;

    /// <summary>Paths whose state this entry changes.</summary>
    public IEnumerable<string> AffectedPaths =>
        WrittenFiles.Concat(CreatedDirs).Concat(Trashed.Select(t => t.OriginalPath)).Distinct(Scanner.PathComparer);

    public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (WrittenFiles.Count > 0) parts.Add($"remove {WrittenFiles.Count:N0} written file(s)");
            if (CreatedDirs.Count > 0) parts.Add($"remove {CreatedDirs.Count:N0} created folder(s) when empty");
            if (Trashed.Count > 0) parts.Add($"restore {Trashed.Count:N0} item(s) from the {Trash.Name}");
            // For example, 3 written files and 1 trashed item give "remove 3 written file(s),
            // restore 1 item(s) from the …".
            var text = parts.Count == 0 ? "nothing to undo" : string.Join(", ", parts);
            if (Irreversible > 0)
                text += $"\n\n⚠ {Irreversible:N0} item(s) were overwritten or deleted permanently and cannot be restored.";
            return text;
        }
    }

    /// <summary>Reverses the entry. Returns recoverable problems; the rest is restored on a best-effort basis.</summary>
    public List<string> Execute()
    {
        var problems = new List<string>();

        // Folders that a trashed item is restored to are kept.
        var restoredPaths = new HashSet<string>(Trashed.Select(t => t.OriginalPath), Scanner.PathComparer);

        foreach (var f in WrittenFiles)
        {
            // Written files go first so the created folders holding them can be empty by the time
            // folders are checked. A file already gone is skipped without being reported.
            try { if (File.Exists(f)) Copier.DeleteFile(f); }
            catch (Exception ex) { problems.Add(f + ": " + ex.Message); }
        }

        // Created folders deepest-first; only while they are still empty.
        foreach (var d in CreatedDirs.OrderByDescending(d => d.Length))
        {
            // A child path is always longer than its parent, so sorting by length reaches nested
            // folders before the folders that contain them.
            try
            {
                if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any() && !restoredPaths.Contains(d))
                    Directory.Delete(d);
            }
            catch (Exception ex) { problems.Add(d + ": " + ex.Message); }
        }

        // Restore in reverse order of trashing.
        for (var i = Trashed.Count - 1; i >= 0; i--)
        {
            // Later trashings are undone first, the reverse of the order they were applied.
            var t = Trashed[i];
            try { Trash.Restore(t); }
            catch (Exception ex) { problems.Add(t.OriginalPath + ": " + ex.Message); }
        }
        // Empty when everything succeeded. Each message is the path followed by the exception
        // text.
        return problems;
    }
}

/// <summary>The undo stack. Oldest entries are discarded past the cap so a long session cannot grow memory without bound.</summary>
public sealed class UndoHistory
{
    public const int MaxEntries = 50;

    private readonly List<UndoEntry> _entries = [];

    public IReadOnlyList<UndoEntry> Entries => _entries;
    public UndoEntry? Last => _entries.Count > 0 ? _entries[^1] : null;
    public event Action? Changed;

    public void Push(UndoEntry entry)
    {
        if (entry.IsEmpty) return;
        _entries.Add(entry);
        // Each push adds one entry, so dropping the single oldest keeps the count at most
        // MaxEntries.
        if (_entries.Count > MaxEntries) _entries.RemoveAt(0);
        Changed?.Invoke();
    }

    public UndoEntry? Pop()
    {
        if (_entries.Count == 0) return null;
        var entry = _entries[^1];
        // The entry is removed even though it has not run yet. Executing it is left to the caller.
        _entries.RemoveAt(_entries.Count - 1);
        Changed?.Invoke();
        return entry;
    }
}
