/*
 * Holds user preferences stored as indented JSON. Load falls back to defaults when the file is
 * missing, unreadable or deserializes to null. Save silently drops any I/O or serialization error,
 * so callers never see exceptions from either.
 */
using System.Text.Json;
using FolderSync.Core;

namespace FolderSync
{
    /// <summary>JSON settings under %APPDATA%/FolderSync/.</summary>
    public sealed class AppSettings
    {
        public string LeftFolder { get; set; } = "";
        public string RightFolder { get; set; } = "";
        public CompareMode CompareMode { get; set; } = CompareMode.Fast;
        public string Exclude { get; set; } = ".DS_Store; Thumbs.db; desktop.ini; ~$*";
        public CopyMode CopyMode { get; set; }
        public bool PreviewBeforeCopy { get; set; } = true;
        public bool UseTrash { get; set; } = true;
        public bool VerifyAfterCopy { get; set; }
        public bool DetailedLog { get; set; }
        /// <summary>
        /// The default worker count is the processor count clamped to 4..16, so 2 cores give 4 and
        /// 32 cores give 16.
        /// </summary>
        public int Threads { get; set; } = Math.Clamp(Environment.ProcessorCount, 4, 16);
        public List<string> RecentFolders { get; set; } = [];

        /// <summary>
        /// DoNotVerify returns the path even when the folder does not exist yet; Save creates it
        /// before writing.
        /// </summary>
        static string FilePath => Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "FolderSync", "settings.json");

        public static AppSettings Load()
        {
            try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new(); } catch { }
            return new();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        public void AddRecent(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return;
            // An existing entry is moved to the front instead of duplicated. Matching ignores
            // case, and the new spelling replaces the old one.
            RecentFolders.RemoveAll(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase));
            RecentFolders.Insert(0, folder);
            // Keeps at most 15 entries, dropping the oldest from the end.
            if (RecentFolders.Count > 15) RecentFolders.RemoveRange(15, RecentFolders.Count - 15);
        }
    }
}
