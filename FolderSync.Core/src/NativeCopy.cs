namespace FolderSync.Core;

/// <summary>
/// Copies one file through a temporary ".fstmp" file beside the target, which replaces the target
/// only once it is complete, so a cancelled or failed copy never leaves a half-written target.
/// </summary>
public static class NativeCopy
{
    private const int ChunkSize = 1024 * 1024;

    /// <summary>A missing target folder surfaces as DirectoryNotFoundException.</summary>
    public static void Copy(string source, string target, long size, Action<long>? onBytes, CancellationToken ct)
    {
        var temp = target + ".fstmp";
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(ChunkSize);
        try
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan))
            using (var output = new FileStream(temp, new FileStreamOptions
                   {
                       Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None,
                       BufferSize = 1, PreallocationSize = Math.Max(0, size),
                   }))
            {
                int read;
                while ((read = input.Read(buffer, 0, ChunkSize)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    onBytes?.Invoke(read);
                }
                // Preallocation reserves the planned size; a source that shrank meanwhile must not
                // leave zeros at the end.
                output.SetLength(output.Position);
            }
            if (!OperatingSystem.IsWindows())
            {
                try { File.SetUnixFileMode(temp, File.GetUnixFileMode(source)); } catch { /* best effort */ }
            }
            File.Move(temp, target, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); } catch { }
            throw;
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
