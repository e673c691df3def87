namespace FolderSync.Core;

/// <summary>What Scanner records for one file or folder.</summary>
public sealed record FileMeta(bool IsDirectory, long Size, DateTime LastWriteUtc);
