using System.Text;

namespace FolderSync.Views;

/// <summary>
/// A text file held as lines for the diff window. It remembers the encoding (with or without a
/// byte-order mark), the line ending and whether the file ended with a newline, so WriteTo gives
/// back the same bytes for unchanged lines.
/// </summary>
public sealed class TextDoc
{
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

    public List<string> Lines { get; } = [];
    public bool Exists { get; set; }
    public bool Dirty { get; set; }
    public Encoding Encoding { get; set; } = new UTF8Encoding(false);
    public string NewLine { get; set; } = "\n";
    public bool TrailingNewLine { get; set; } = true;

    /// <summary>The lines as DiffPlex reads them.</summary>
    public string JoinedForDiff => string.Join('\n', Lines);

    /// <summary>Reads a file; null gives the empty document of a missing side.</summary>
    public static TextDoc Load(string? path)
    {
        var doc = new TextDoc();
        if (path is null) return doc;
        doc.Exists = true;
        var bytes = File.ReadAllBytes(path);
        var (encoding, skip) = Detect(bytes);
        doc.Encoding = encoding;
        var text = encoding.GetString(bytes, skip, bytes.Length - skip);
        doc.NewLine = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // "a\nb\n" splits into "a", "b" and a last empty piece that is the trailing newline.
        doc.TrailingNewLine = lines.Length > 1 && lines[^1].Length == 0;
        doc.Lines.AddRange(doc.TrailingNewLine ? lines[..^1] : lines);
        return doc;
    }

    private static (Encoding Encoding, int Skip) Detect(byte[] b)
    {
        if (b is [0xEF, 0xBB, 0xBF, ..]) return (new UTF8Encoding(true), 3);
        if (b is [0xFF, 0xFE, 0, 0, ..]) return (new UTF32Encoding(false, true), 4);
        if (b is [0xFF, 0xFE, ..]) return (new UnicodeEncoding(false, true), 2);
        if (b is [0xFE, 0xFF, ..]) return (new UnicodeEncoding(true, true), 2);
        try
        {
            StrictUtf8.GetCharCount(b);
            return (new UTF8Encoding(false), 0);
        }
        catch (DecoderFallbackException)
        {
            // Not UTF-8: every byte maps to one character in Latin-1, so it reads and writes back unchanged.
            return (Encoding.Latin1, 0);
        }
    }

    public (List<string> Lines, bool Trailing) Snapshot() => ([.. Lines], TrailingNewLine);

    public void Restore((List<string> Lines, bool Trailing) state)
    {
        if (Lines.SequenceEqual(state.Lines) && TrailingNewLine == state.Trailing) return;
        Lines.Clear();
        Lines.AddRange(state.Lines);
        TrailingNewLine = state.Trailing;
        Dirty = true;
    }

    /// <summary>Writes the lines in the document's own encoding, line ending and final newline.</summary>
    public void WriteTo(string path)
    {
        var text = string.Join(NewLine, Lines) + (TrailingNewLine ? NewLine : "");
        File.WriteAllText(path, text, Encoding);
    }
}
