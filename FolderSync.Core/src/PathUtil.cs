namespace FolderSync.Core;

/// <summary>Path relations, compared with Scanner.PathComparer.</summary>
public static class PathUtil
{
    /// <summary>True when path lies strictly below root: "/data2" is not inside "/data", and no folder is inside itself.</summary>
    public static bool IsInside(string root, string path) => RelativeTo(root, path) is { Length: > 0 };

    /// <summary>The path relative to root: "" for the root itself, null when path is not root or below it.</summary>
    public static string? RelativeTo(string root, string path)
    {
        root = Scanner.NormalizeRoot(root);
        path = Scanner.NormalizeRoot(path);
        if (Scanner.PathComparer.Equals(root, path)) return "";
        // A bare root such as "/" or "C:\" already ends with its separator.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (path.Length <= prefix.Length || !Scanner.PathComparer.Equals(path[..prefix.Length], prefix)) return null;
        return path[prefix.Length..];
    }

    /// <summary>The mount point (or drive root) that holds the path. The path itself need not exist yet.</summary>
    public static string MountPointOf(string path)
    {
        path = Scanner.NormalizeRoot(path);
        var best = Path.GetPathRoot(path) ?? path;
        foreach (var mount in MountPoints())
        {
            if (mount.Length > best.Length && RelativeTo(mount, path) != null)
                best = mount;
        }
        return best;
    }

    public static bool SameVolume(string a, string b) => Scanner.PathComparer.Equals(MountPointOf(a), MountPointOf(b));

    private static IEnumerable<string> MountPoints()
    {
        if (OperatingSystem.IsLinux())
        {
            string[] lines;
            try { lines = File.ReadAllLines("/proc/self/mountinfo"); }
            catch { yield break; }
            // The fifth field is the mount point, with spaces and other special characters written
            // as octal escapes such as "\040".
            foreach (var line in lines)
            {
                var fields = line.Split(' ');
                if (fields.Length > 4) yield return Unescape(fields[4]);
            }
            yield break;
        }
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch { yield break; }
        foreach (var d in drives) yield return d.RootDirectory.FullName;
    }

    private static string Unescape(string field)
    {
        if (!field.Contains('\\')) return field;
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < field.Length; i++)
        {
            if (field[i] == '\\' && i + 3 < field.Length)
            {
                sb.Append((char)Convert.ToInt32(field.Substring(i + 1, 3), 8));
                i += 3;
            }
            else sb.Append(field[i]);
        }
        return sb.ToString();
    }
}
