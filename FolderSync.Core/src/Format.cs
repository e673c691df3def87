namespace FolderSync.Core;

/// <summary>Texts shown to the user for sizes, durations and dates.</summary>
public static class Format
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>Binary units: 1536 bytes give "1.5 KB".</summary>
    public static string Size(long bytes)
    {
        if (Math.Abs(bytes) < 1024) return $"{bytes:N0} B";
        double value = bytes;
        var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return $"{value:0.#} {Units[unit]}";
    }

    /// <summary>"850 ms", "12.3 s", "4m 05s" or "2h 03m".</summary>
    public static string Duration(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        if (t.TotalSeconds < 1) return $"{t.TotalMilliseconds:0} ms";
        if (t.TotalMinutes < 1) return $"{t.TotalSeconds:0.0} s";
        if (t.TotalHours < 1) return $"{t.Minutes}m {t.Seconds:00}s";
        return $"{(int)t.TotalHours}h {t.Minutes:00}m";
    }

    /// <summary>A UTC time shown in local time.</summary>
    public static string Date(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}
