/*
 * Supplies the colours, binding converters and row model for a folder-comparison view. Palette
 * maps each comparison status to a foreground brush and a faint row tint, and Converters exposes
 * those mappings, plus indentation, expander glyph and action colouring, as value converters for
 * bindings. PreviewItem describes one planned sync step with its display text, and notifies
 * listeners when its Include checkbox changes.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using FolderSync.Core;

namespace FolderSync.Views;

/// <summary>Theme-independent status hues (work on light and dark backgrounds).</summary>
public static class Palette
{
    public static readonly IBrush Identical = new SolidColorBrush(Color.Parse("#2E9D5B"));
    public static readonly IBrush Different = new SolidColorBrush(Color.Parse("#E08A00"));
    public static readonly IBrush LeftOnly = new SolidColorBrush(Color.Parse("#2F7BEA"));
    public static readonly IBrush RightOnly = new SolidColorBrush(Color.Parse("#9B4DDB"));
    public static readonly IBrush Error = new SolidColorBrush(Color.Parse("#D93838"));

    /// <summary>Very light row tint — used only for non-identical rows.</summary>
    public static readonly IBrush DifferentBg = new SolidColorBrush(Color.Parse("#22E08A00"));
    /// <summary>
    /// Eight-digit hex is alpha first, so each tint reuses its status hue behind a low alpha
    /// prefix.
    /// </summary>
    public static readonly IBrush LeftOnlyBg = new SolidColorBrush(Color.Parse("#1F2F7BEA"));
    public static readonly IBrush RightOnlyBg = new SolidColorBrush(Color.Parse("#1F9B4DDB"));
    public static readonly IBrush ErrorBg = new SolidColorBrush(Color.Parse("#26D93838"));

    // Diff-view line tints (low alpha so text stays readable in light & dark)
    public static readonly IBrush DiffDeletedLine = new SolidColorBrush(Color.Parse("#30E5484D"));
    public static readonly IBrush DiffInsertedLine = new SolidColorBrush(Color.Parse("#3030A46C"));
    public static readonly IBrush DiffModifiedLine = new SolidColorBrush(Color.Parse("#30F5A623"));
    public static readonly IBrush DiffDeletedWord = new SolidColorBrush(Color.Parse("#80E5484D"));
    public static readonly IBrush DiffInsertedWord = new SolidColorBrush(Color.Parse("#8030A46C"));
    public static readonly IBrush DiffEmptyLine = new SolidColorBrush(Color.Parse("#18808080"));
    public static readonly IBrush LineNumber = new SolidColorBrush(Color.Parse("#808080"));

    /// <summary>
    /// Error and any status not listed here fall to the default arm and get the red Error brush.
    /// </summary>
    public static IBrush ForStatus(ItemStatus s) => s switch
    {
        ItemStatus.Identical => Identical,
        ItemStatus.Different => Different,
        ItemStatus.LeftOnly => LeftOnly,
        ItemStatus.RightOnly => RightOnly,
        _ => Error,
    };

    /// <summary>
    /// Identical and any unlisted status fall to the default arm and get Transparent, so only
    /// non-identical rows are tinted.
    /// </summary>
    public static IBrush RowForStatus(ItemStatus s) => s switch
    {
        ItemStatus.Different => DifferentBg,
        ItemStatus.LeftOnly => LeftOnlyBg,
        ItemStatus.RightOnly => RightOnlyBg,
        ItemStatus.Error => ErrorBg,
        _ => Brushes.Transparent, // identical rows stay plain — theme adapts
    };
}

public static class Converters
{
    /// <summary>
    /// These converters only wrap Palette lookups, so bound views and code calling Palette directly
    /// share the same brush instances.
    /// </summary>
    public static readonly IValueConverter StatusBrush =
        new FuncValueConverter<ItemStatus, IBrush>(s => Palette.ForStatus(s));

    public static readonly IValueConverter RowBrush =
        new FuncValueConverter<ItemStatus, IBrush>(s => Palette.RowForStatus(s));

    /// <summary>
    /// Only the left margin grows, by 18 per level: a level-3 row gets a left margin of 54 and
    /// level 0 gets none.
    /// </summary>
    public static readonly IValueConverter Indent =
        new FuncValueConverter<int, Thickness>(level => new Thickness(level * 18, 0, 0, 0));

    /// <summary>The tree's expander glyph: pointing down while the folder is expanded.</summary>
    public static readonly IValueConverter ExpanderGlyph =
        new FuncValueConverter<bool, string>(expanded => expanded ? "▾" : "▸");

    /// <summary>
    /// NewFile and CreateFolder share the green Identical brush and Overwrite gets orange; Delete
    /// reaches the default arm and shows red.
    /// </summary>
    public static readonly IValueConverter ActionBrush =
        new FuncValueConverter<PreviewAction, IBrush>(a => a switch
        {
            PreviewAction.NewFile => Palette.Identical,
            PreviewAction.CreateFolder => Palette.Identical,
            PreviewAction.Overwrite => Palette.Different,
            _ => Palette.Error,
        });
}

/// <summary>What the preview says a planned item will do.</summary>
public enum PreviewAction { NewFile, Overwrite, CreateFolder, Delete }

/// <summary>One synchronization operation with a human-readable description.</summary>
public sealed class PreviewItem : System.ComponentModel.INotifyPropertyChanged
{
    public PreviewItem(PreviewAction action, string fullPath, string relativePath,
        long size, bool isDirectory, FileCopy? copy)
    {
        Action = action;
        FullPath = fullPath;
        // Directories get a trailing separator, so "docs" shows as "docs/" or "docs\" depending on
        // the platform separator.
        RelativePath = relativePath + (isDirectory ? Path.DirectorySeparatorChar.ToString() : "");
        Size = size;
        IsDirectory = isDirectory;
        Copy = copy;
    }

    public PreviewAction Action { get; }
    public string FullPath { get; }
    public string RelativePath { get; }
    public long Size { get; }
    public bool IsDirectory { get; }
    public FileCopy? Copy { get; }

    /// <summary>
    /// Starts true, so every item counts as included until it is unchecked.
    /// </summary>
    private bool _include = true;
    public bool Include
    {
        get => _include;
        // Returns early when the value is unchanged, so PropertyChanged fires only on a real
        // change.
        set { if (_include == value) return; _include = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Include))); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Delete is the only enum member not listed here, so it reaches the default arm.
    /// </summary>
    public string ActionText => Action switch
    {
        PreviewAction.NewFile => "+ New",
        PreviewAction.Overwrite => "~ Overwrite",
        PreviewAction.CreateFolder => "+ Folder",
        _ => "− Delete",
    };

    /// <summary>
    /// Directories and zero-byte new files show an empty size; a 0-byte Overwrite still goes
    /// through Format.Size.
    /// </summary>
    public string SizeText => IsDirectory
        ? "" : (Action == PreviewAction.NewFile && Size == 0 ? "" : Format.Size(Size));
}
