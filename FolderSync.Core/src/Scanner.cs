/*
 * Scans a directory tree into a map from relative path to file metadata, and moves files or
 * folders out of a destination so that they can be restored later. Both parts share
 * `Scanner.PathComparer`, which decides whether paths differing only in case count as the same.
 * `MoveToTrash` first reduces the input to distinct top-level paths that exist. It then tries the
 * platform bin: a batched shell delete on Windows, or a per-item native or FreeDesktop move on
 * macOS and Linux. Anything still in place goes into a timestamped backup folder, and the
 * resulting `TrashedItem` records drive `Restore` and `Describe`.
 */
using System.IO.Enumeration;
using System.Runtime.InteropServices;


namespace FolderSync.Core;


public static class Scanner
{
    /// <summary>
    /// Paths are case-sensitive only on Linux. Elsewhere "A.txt" and "a.txt" become one key, both
    /// in `Scan` results and in the de-duplication inside `DistinctTopLevel`.
    /// </summary>
    public static StringComparer PathComparer { get; } =
        OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Trims whitespace and then surrounding double quotes, makes the path absolute, and strips
    /// trailing separators. If stripping would leave nothing or a bare drive, it keeps the
    /// separator: "/" stays "/", "C:\" stays "C:\", and "/data/" becomes "/data".
    /// </summary>
    public static string NormalizeRoot(string root)
    {
        string full = Path.GetFullPath(root.Trim().Trim('"'));
        string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed.Length == 0 || trimmed.EndsWith(':') ? full : trimmed;
    }

    public static Dictionary<string, FileMeta> Scan(string root, ExcludeFilter filter, CancellationToken ct, Action<int>? onCount = null)
    {
        root = NormalizeRoot(root);
        // This is the number of characters to cut from a full path to get a relative one. A
        // normalized root ends in a separator only when it is a filesystem or drive root, so
        // otherwise one extra character skips the separator. Example: root "/data" has length 5,
        // so prefix is 6 and "/data/a/b.txt" becomes "a/b.txt".
        int prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root.Length : root.Length + 1;

        Dictionary<string, FileMeta> result = new(PathComparer);
        // A missing root and an empty folder both give an empty map, without an exception.
        if (!Directory.Exists(root))
            return result;

        // Setting `AttributesToSkip` to None overrides the .NET default of skipping hidden and
        // system entries, so they are listed too. `IgnoreInaccessible` silently skips entries that
        // cannot be read.
        EnumerationOptions options = new()
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.None,
            ReturnSpecialDirectories = false,
        };

        int counted = 0;
        // The transform runs only for included entries. Directories are recorded with length 0,
        // and times are kept as UTC.
        foreach ((string rel, FileMeta meta) in new FileSystemEnumerable<(string Rel, FileMeta Meta)>(
            root,
            (ref FileSystemEntry e) => (e.ToFullPath().Substring(prefix),
                        new FileMeta(e.IsDirectory, e.IsDirectory ? 0L : e.Length, e.LastWriteTimeUtc.UtcDateTime)),
            options)
        {
            // Excluded entries are left out of the result. The recurse predicate also refuses to
            // descend into excluded folders and into reparse points such as symlinks and
            // junctions, so the contents of both are never listed and link cycles cannot loop.
            ShouldIncludePredicate = (ref FileSystemEntry e) => filter.IsEmpty || !filter.IsExcluded(e.FileName, RelativeOf(ref e, prefix)),
            ShouldRecursePredicate = (ref FileSystemEntry e) => (e.Attributes & FileAttributes.ReparsePoint) == 0
                                                && (filter.IsEmpty || !filter.IsExcluded(e.FileName, RelativeOf(ref e, prefix))),
        })
        {
            // Uses the indexer rather than Add, so a second path equal under `PathComparer`
            // overwrites the first instead of throwing.
            result[rel] = meta;
            // The mask makes this fire when the count is a multiple of 1024. Cancellation throws
            // out of the loop, and the partly built map is discarded.
            if ((++counted & 1023) == 0)
            {
                ct.ThrowIfCancellationRequested();
                onCount?.Invoke(counted);
            }
        }

        // Reports the exact final total, which is usually not a multiple of 1024.
        onCount?.Invoke(counted);
        return result;
    }

    /// <summary>
    /// The predicates run before the transform, so they rebuild the relative path from the entry's
    /// directory and name. If the joined path is no longer than the prefix, it is returned whole.
    /// </summary>
    private static string RelativeOf(ref FileSystemEntry e, int prefix)
    {
        string name = Path.Join(e.Directory, e.FileName);
        return name.Length > prefix ? name[prefix..] : name;
    }
}


/// <summary>
/// `TrashPath` is where the item now lives. It is null when a bin move succeeded but the location
/// could not be found. `InfoPath` is a metadata file that `Restore` deletes after moving the item
/// back.
/// </summary>
public sealed record TrashedItem(string OriginalPath, bool IsDirectory, TrashKind Kind, string? TrashPath, string? InfoPath);


// Moves deleted files/folders out of the destination. Where the OS bin is reachable (Windows Recycle Bin via
// SHFileOperation, the macOS Trash via NSFileManager, the FreeDesktop trash on Linux) that is used; elsewhere
// the item goes into a hidden backup folder inside the root.
public static class Trash
{
    /// <summary>
    /// Created under the root, or under the item's parent, with one subfolder per `MoveToTrash`
    /// call.
    /// </summary>
    public const string BackupFolderName = ".FolderSync-Trash";

    // Display name of the OS bin on this platform.
    public static string Name => OperatingSystem.IsWindows() ? "Recycle Bin" : "Trash";

    /// <summary>
    /// Returns only the items that were actually moved. Paths that exist as neither file nor folder
    /// are dropped silently. `onError` fires only when the final backup-folder move fails, and
    /// those items are absent from the result.
    /// </summary>
    public static List<TrashedItem> MoveToTrash(IEnumerable<string> paths, string? fallbackRoot, Action<string, Exception>? onError = null, OperationProgress? progress = null)
    {
        List<TrashedItem> trashed = [];
        List<(string Path, bool IsDir)> targets = DistinctTopLevel(paths)
            .Select(p => (Path: p, IsDir: Directory.Exists(p)))
            .Where(t => t.IsDir || File.Exists(t.Path))
            .ToList();

        if (targets.Count == 0)
            return trashed;

        if (progress is not null)
            progress.Phase = $"Moving to {Name}";

        List<(string Path, bool IsDir)> notMoved = [];

        // On Windows the whole set goes through one batched path. Other platforms move one item at
        // a time.
        if (OperatingSystem.IsWindows())
        {
            trashed.AddRange(WindowsRecycleBin.Move(targets, notMoved));
        }
        else
        {
            foreach ((string path, bool isDir) in targets)
            {
                if (progress is not null)
                    progress.Current = path;

                string? trashedPath = null, infoPath = null;
                bool ok;

                try
                {
                    // On a platform that is neither macOS nor Linux, `ok` is false, so every item
                    // falls through to the backup folder. An exception from native code is treated
                    // the same way.
                    ok = OperatingSystem.IsMacOS() ? MacTrash.TryMove(path, out trashedPath)
                       : OperatingSystem.IsLinux() && LinuxTrash.TryMove(path, isDir, out trashedPath, out infoPath);
                }
                catch
                {
                    ok = false;
                }

                if (ok)
                    trashed.Add(new TrashedItem(path, isDir, OperatingSystem.IsMacOS() ? TrashKind.RecycleBin : TrashKind.FreedesktopTrash, trashedPath, infoPath));
                else
                    notMoved.Add((path, isDir));
            }
        }

        // One stamp per call, in local time to the millisecond, so every fallback item from this
        // call shares a single session folder.
        string session = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");

        foreach ((string path, bool isDir) in notMoved)
        {
            if (progress is not null)
                progress.Current = path;

            try
            {
                trashed.Add(MoveToBackup(path, isDir, fallbackRoot, session));
            }
            catch (Exception ex)
            {
                onError?.Invoke(path, ex);
            }
        }

        return trashed;
    }

    /// <summary>
    /// Checks, in order: a known trash location, a free original location, and the item still being
    /// in the trash. Each failure throws before anything moves. Removing `InfoPath` happens after
    /// the move and ignores errors, so a leftover record never undoes a restore.
    /// </summary>
    public static void Restore(TrashedItem t)
    {
        if (t.TrashPath is null)
            throw new InvalidOperationException($"The item is in the {Trash.Name} but could not be located automatically. Please restore it manually from the {Trash.Name}.");

        if (File.Exists(t.OriginalPath) || Directory.Exists(t.OriginalPath))
            throw new IOException("Cannot restore: something already exists at the original location.");

        bool inTrash = t.IsDirectory ? Directory.Exists(t.TrashPath) : File.Exists(t.TrashPath);
        if (!inTrash)
            throw new FileNotFoundException("The item is no longer in the " + Trash.Name + " (it may have been emptied).");

        // The original parent folder may have been removed since the item was trashed.
        Directory.CreateDirectory(Path.GetDirectoryName(t.OriginalPath)!);

        if (t.IsDirectory)
            Directory.Move(t.TrashPath, t.OriginalPath);
        else
            File.Move(t.TrashPath, t.OriginalPath);

        if (t.InfoPath is not null)
        {
            try { File.Delete(t.InfoPath); }
            catch { }
        }
    }

    public static string Describe(TrashedItem t)
    {
        return t.Kind == TrashKind.Backup ? "backup folder (" + t.TrashPath + ")" : Trash.Name;
    }

    /// <summary>
    /// Inside the root, the item keeps its relative structure: root "/r", path "/r/a/b.txt" and
    /// session S give "/r/.FolderSync-Trash/S/a/b.txt". Outside the root, its parent is used:
    /// "/x/c.txt" gives "/x/.FolderSync-Trash/S/c.txt". An existing target makes the move throw,
    /// and the caller reports that through `onError`.
    /// </summary>
    private static TrashedItem MoveToBackup(string path, bool isDir, string? root, string session)
    {
        string rootForPath = root is not null && PathUtil.IsInside(root, path)
            ? root
            : Path.GetDirectoryName(path)!;

        string rel = Path.GetRelativePath(rootForPath, path);
        string trashPath = Path.Join(rootForPath, BackupFolderName, session, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(trashPath)!);

        if (isDir)
            Directory.Move(path, trashPath);
        else
            File.Move(path, trashPath);

        return new TrashedItem(path, isDir, TrashKind.Backup, trashPath, null);
    }

    // Keep only the highest-level item of any selected tree, so a folder is never trashed twice.
    private static List<string> DistinctTopLevel(IEnumerable<string> paths)
    {
        // An ancestor path is always shorter than its descendants, so sorting by length lets each
        // kept path be tested only against earlier ones. "/a/b" is dropped when
        // `PathUtil.IsInside` places it under an already kept "/a".
        List<string> ordered = paths
            .Select(Path.GetFullPath)
            .Distinct(Scanner.PathComparer)
            .OrderBy(p => p.Length)
            .ToList();

        List<string> kept = [];
        foreach (string p in ordered)
        {
            if (kept.Any(r => PathUtil.IsInside(r, p)))
                continue;
            kept.Add(p);
        }
        return kept;
    }


    private static class WindowsRecycleBin
    {
        [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        /// <summary>
        /// Sequential layout with Unicode strings. The field order and types must match the native
        /// structure that `SHFileOperationW` reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public nint hwnd;
            public uint wFunc;
            public string pFrom;
            public string? pTo;
            public ushort fFlags;
            [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
            public nint hNameMappings;
            public string? lpszProgressTitle;
        }

        private const uint FO_DELETE = 0x0003;
        private const ushort FOF_SILENT = 0x0004;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOERRORUI = 0x0400;
        private const ushort FOF_WANTNUKEWARNING = 0x4000;

        /// <summary>
        /// Sends eligible items through the shell delete in chunks. Success is then judged only by
        /// whether each path has disappeared. Items still present, or not eligible, are appended to
        /// `notMoved` for the backup fallback. For moved items, the recycle bin is indexed to find
        /// where each one went.
        /// </summary>
        public static List<TrashedItem> Move(List<(string Path, bool IsDir)> items, List<(string Path, bool IsDir)> notMoved)
        {
            List<TrashedItem> done = [];

            List<(string Path, bool IsDir)> eligible = [];
            foreach ((string p, bool isDir) in items)
            {
                if (CanUseRecycleBin(p)) eligible.Add((p, isDir));
                else notMoved.Add((p, isDir));
            }

            if (eligible.Count == 0)
                return done;

            // Backdated five seconds so that info files written as the operation begins still pass
            // the time filter in `IndexRecycleBin`.
            DateTime started = DateTime.UtcNow.AddSeconds(-5);

            foreach ((string Path, bool IsDir)[] chunk in eligible.Chunk(500))
            {
                SHFILEOPSTRUCT op = new()
                {
                    wFunc = FO_DELETE,
                    pFrom = string.Join('\0', chunk.Select(b => b.Path)) + "\0\0",
                    fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI | FOF_WANTNUKEWARNING,
                };

                // The return code is ignored. The existence check that follows is what decides
                // success for each item.
                try { SHFileOperation(ref op); }
                catch { /* per-item status below */ }
            }

            List<(string Path, bool IsDir)> moved = [];
            foreach ((string p, bool isDir) in eligible)
            {
                if (File.Exists(p) || Directory.Exists(p))
                    notMoved.Add((p, isDir));
                else
                    moved.Add((p, isDir));
            }

            Dictionary<string, (string RecyclePath, string InfoPath, long Time)> index = new(StringComparer.OrdinalIgnoreCase);

            foreach (string driveRoot in moved.Select(m => Path.GetPathRoot(m.Path)!).Distinct(StringComparer.OrdinalIgnoreCase))
                IndexRecycleBin(driveRoot, started, index);

            foreach ((string p, bool isDir) in moved)
            {
                // When no info file matched, `entry` stays default, so the record gets a null
                // `TrashPath`. `Restore` will then refuse and ask the user to restore the item
                // manually.
                index.TryGetValue(p, out (string RecyclePath, string InfoPath, long Time) entry);
                done.Add(new TrashedItem(p, isDir, TrashKind.RecycleBin, entry.RecyclePath, entry.InfoPath));
            }

            return done;

            // Allows only local fixed drives, non-UNC paths, and paths shorter than 260
            // characters. Any exception while probing also means ineligible.
            static bool CanUseRecycleBin(string path)
            {
                try
                {
                    if (path.StartsWith(@"\\"))
                        return false;           // UNC has no volume information we can trust here
                    if (path.Length >= 260)
                        return false;           // SHFileOperation is MAX_PATH-bound (\\?\ not accepted)

                    string? driveRoot = Path.GetPathRoot(path);
                    if (string.IsNullOrEmpty(driveRoot))
                        return false;

                    return new DriveInfo(driveRoot).DriveType == DriveType.Fixed;
                }
                catch
                {
                    return false;   // no recyclable store here; let the backup-folder path decide
                }
            }
        }

        /// <summary>
        /// Reads the current user's folder under `$Recycle.Bin`, named by their SID, and parses
        /// every `$I` info file written since `sinceUtc`. When several files name the same original
        /// path, the one with the latest stored time wins. All errors are swallowed, so failing
        /// here only leaves locations unknown.
        /// </summary>
        private static void IndexRecycleBin(string driveRoot, DateTime sinceUtc, Dictionary<string, (string RecyclePath, string InfoPath, long Time)> index)
        {
            try
            {
                string? sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
                if (sid is null) return;
                string sidDir = Path.Join(driveRoot, "$Recycle.Bin", sid);
                if (!Directory.Exists(sidDir)) return;

                EnumerationOptions opts = new() { AttributesToSkip = FileAttributes.None, IgnoreInaccessible = true };
                foreach (string info in Directory.EnumerateFiles(sidDir, "$I*", opts))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(info) < sinceUtc)
                            continue;

                        byte[] b = File.ReadAllBytes(info);
                        // 28 bytes cover the version, time and length fields read below.
                        if (b.Length < 28) continue;
                        long version = BitConverter.ToInt64(b, 0);
                        long timeUtc = BitConverter.ToInt64(b, 16);

                        string orig;
                        // For version 2 and later, a character count at offset 24 precedes the
                        // path at 28. For example, a count of 10 reads 20 bytes. Older files hold
                        // a fixed 260-character field at 24. Both reads are clamped to the bytes
                        // actually present.
                        if (version >= 2)
                        {
                            int chars = BitConverter.ToInt32(b, 24);
                            orig = System.Text.Encoding.Unicode.GetString(b, 28, Math.Min(chars * 2, b.Length - 28));
                        }
                        else
                        {
                            orig = System.Text.Encoding.Unicode.GetString(b, 24, Math.Min(260 * 2, b.Length - 24));
                        }

                        // Drops the terminator and any padding after the first NUL.
                        int nul = orig.IndexOf('\0');
                        if (nul >= 0) orig = orig[..nul];

                        // The data item sits beside its info file, with "$R" in place of the first
                        // two characters of the name: "$IABC.txt" becomes "$RABC.txt".
                        string recyclePath = Path.Join(sidDir, "$R" + Path.GetFileName(info)[2..]);
                        if (!index.TryGetValue(orig, out var cur) || cur.Time < timeUtc)
                            index[orig] = (recyclePath, info, timeUtc);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }


    // NSFileManager trashItemAtURL:resultingItemURL:error:, called directly through the Objective-C runtime.
    private static class MacTrash
    {
        private const string ObjC = "/usr/lib/libobjc.A.dylib";

        [DllImport(ObjC, EntryPoint = "objc_getClass")] private static extern nint objc_getClass(string name);
        [DllImport(ObjC, EntryPoint = "sel_registerName")] private static extern nint sel_registerName(string name);
        [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPush")] private static extern nint objc_autoreleasePoolPush();
        [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPop")] private static extern void objc_autoreleasePoolPop(nint pool);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector, nint arg);
        /// <summary>
        /// One native entry point is declared under several signatures so that each call passes the
        /// right argument types. `SendUtf8` marshals the managed string as a UTF-8 C string.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendUtf8(nint receiver, nint selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SendTrash(nint receiver, nint selector, nint url, out nint resultingUrl, out nint error);

        private static readonly object Gate = new();
        private static bool _foundationLoaded;

        /// <summary>
        /// Loads Foundation once, then does all Objective-C calls inside an autorelease pool that
        /// is popped even on failure. `trashedPath` stays null if the trash call returns no
        /// resulting URL.
        /// </summary>
        public static bool TryMove(string path, out string? trashedPath)
        {
            trashedPath = null;

            lock (Gate)
            {
                // The flag is set only after a successful load. A failed load throws, the caller
                // counts the item as not moved, and the load is tried again on the next call.
                if (!_foundationLoaded)
                {
                    // libobjc does not link Foundation, so the classes are unknown until it is loaded.
                    NativeLibrary.Load("/System/Library/Frameworks/Foundation.framework/Foundation");
                    _foundationLoaded = true;
                }
            }

            nint pool = objc_autoreleasePoolPush();
            try
            {
                nint fileManager = Send(objc_getClass("NSFileManager"), sel_registerName("defaultManager"));

                nint pathStr = SendUtf8(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), path);
                nint url = Send(objc_getClass("NSURL"), sel_registerName("fileURLWithPath:"), pathStr);

                // The error object is discarded. A false return just sends the item to the backup
                // folder.
                if (!SendTrash(fileManager, sel_registerName("trashItemAtURL:resultingItemURL:error:"), url,
                              out nint resultingUrl, out _))
                    return false;

                if (resultingUrl != nint.Zero)
                {
                    // The UTF-8 buffer belongs to the autorelease pool, so it is copied into a
                    // managed string before the pool is popped.
                    nint resultPath = Send(Send(resultingUrl, sel_registerName("path")), sel_registerName("UTF8String"));
                    trashedPath = Marshal.PtrToStringUTF8(resultPath);
                }

                return true;
            }
            finally
            {
                objc_autoreleasePoolPop(pool);
            }
        }
    }


    // FreeDesktop.org "Trash" layout: $XDG_DATA_HOME/Trash when the item is on the same volume, otherwise
    // .Trash-UID at the item's mount point. Each item gets a .trashinfo record next to it.
    private static class LinuxTrash
    {
        /// <summary>
        /// Takes the first (real) UID field from the "Uid:" line in `/proc/self/status`, and falls
        /// back to the user name if that cannot be read.
        /// </summary>
        private static string UserId()
        {
            try
            {
                foreach (string line in File.ReadLines("/proc/self/status"))
                    if (line.StartsWith("Uid:"))
                        return line.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries)[1];
            }
            catch { }
            return Environment.UserName;
        }

        /// <summary>
        /// `$XDG_DATA_HOME/Trash`, or `~/.local/share/Trash` when the variable is unset or empty.
        /// </summary>
        private static string HomeTrash
        {
            get
            {
                string? data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                if (string.IsNullOrEmpty(data))
                    data = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                return Path.Join(data, "Trash");
            }
        }

        /// <summary>
        /// Writes a `.trashinfo` record first and then moves the item under a matching name in
        /// `files`. If the move fails, the record is deleted. Returns false when the trash folders
        /// cannot be created or no free name is found.
        /// </summary>
        public static bool TryMove(string path, bool isDir, out string? trashedPath, out string? infoPath)
        {
            trashedPath = infoPath = null;

            string trash, originalRelative;
            string home = HomeTrash;

            if (PathUtil.SameVolume(path, home))
            {
                trash = home;
                // The home trash records the absolute path. A per-mount trash records the path
                // relative to its mount point.
                originalRelative = path;
            }
            else
            {
                string mount = PathUtil.MountPointOf(path);
                trash = Path.Join(mount, ".Trash-" + UserId());
                originalRelative = Path.GetRelativePath(mount, path);
            }

            string filesDir = Path.Join(trash, "files");
            string infoDir = Path.Join(trash, "info");
            try
            {
                Directory.CreateDirectory(filesDir);
                Directory.CreateDirectory(infoDir);
            }
            catch { return false; }

            string baseName = Path.GetFileName(path);
            // Each segment is percent-encoded while the slashes are kept, so "my dir/a b" becomes
            // "my%20dir/a%20b".
            string encoded = string.Join('/', originalRelative.Split('/').Select(Uri.EscapeDataString));
            string infoContent = "[Trash Info]\nPath=" + encoded + "\nDeletionDate="
                               + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "\n";

            // Tries `name`, then `name.2`, `name.3` and so on, up to 9999. A name is skipped if
            // its target already exists or its info file cannot be created anew.
            for (int n = 1; n < 10000; n++)
            {
                string name = n == 1 ? baseName : baseName + "." + n;
                string info = Path.Join(infoDir, name + ".trashinfo");
                string files = Path.Join(filesDir, name);

                if (File.Exists(files) || Directory.Exists(files)) continue;

                try
                {
                    using FileStream s = new(info, FileMode.CreateNew, FileAccess.Write);
                    s.Write(System.Text.Encoding.UTF8.GetBytes(infoContent));
                }
                catch (IOException) when (File.Exists(info))
                {
                    continue;
                }

                try
                {
                    if (isDir) Directory.Move(path, files); else File.Move(path, files);
                }
                catch
                {
                    try { File.Delete(info); } catch { }
                    return false;
                }

                trashedPath = files;
                infoPath = info;
                return true;
            }
            // Every candidate name was taken.
            return false;
        }
    }
}
