using System.ComponentModel;

namespace FolderSync.Core;

/// <summary>
/// One item of the comparison tree. The root has an empty name and no parent. The texts and sort
/// keys are what the desktop grid binds; NotifyAll refreshes them after the node changed.
/// </summary>
public sealed class CompareNode : INotifyPropertyChanged
{
    private static readonly string[] BoundProperties =
    [
        nameof(Depth), nameof(CanExpand), nameof(IsExpanded), nameof(Status), nameof(NameText), nameof(StatusText),
        nameof(LeftSizeText), nameof(LeftDateText), nameof(RightSizeText), nameof(RightDateText),
    ];

    private readonly int _depth;

    public CompareNode(string name, string relativePath, CompareNode? parent)
    {
        Name = name;
        RelativePath = relativePath;
        Parent = parent;
        // The root and its children are both at level 0, since the root is never shown as a row.
        _depth = parent?.Parent == null ? 0 : parent._depth + 1;
    }

    public string Name { get; }
    public string RelativePath { get; }
    public CompareNode? Parent { get; }
    public List<CompareNode> Children { get; } = [];
    public FileMeta? Left { get; set; }
    public FileMeta? Right { get; set; }
    public ItemStatus Status { get; set; }
    public string? Note { get; set; }
    /// <summary>Total size of the files below a folder on each side; set by RecomputeFolders.</summary>
    public long LeftSize { get; set; }
    public long RightSize { get; set; }
    public bool IsExpanded { get; set; }

    /// <summary>A folder on either side. The root counts as a folder.</summary>
    public bool IsDirectory => Parent == null || Left?.IsDirectory == true || Right?.IsDirectory == true;

    /// <summary>The flat list shows the relative path and no indentation.</summary>
    public bool ShowFullPath { get; set; }

    public int Depth => ShowFullPath ? 0 : _depth;
    public bool CanExpand => IsDirectory && Children.Count > 0;

    /// <summary>This node, then every node below it, parents before their children.</summary>
    public IEnumerable<CompareNode> SelfAndDescendants()
    {
        var stack = new Stack<CompareNode>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            yield return node;
            for (var i = node.Children.Count - 1; i >= 0; i--) stack.Push(node.Children[i]);
        }
    }

    // ---- texts bound by the grid

    public string NameText => ShowFullPath ? RelativePath : Name;

    public string StatusText
    {
        get
        {
            var text = Status switch
            {
                ItemStatus.Identical => "Identical",
                ItemStatus.Different => "Different",
                ItemStatus.LeftOnly => "Only left",
                ItemStatus.RightOnly => "Only right",
                _ => "Error",
            };
            return string.IsNullOrEmpty(Note) ? text : text + " — " + Note;
        }
    }

    public string LeftSizeText => SizeText(Left, LeftSize);
    public string RightSizeText => SizeText(Right, RightSize);
    public string LeftDateText => Left is { IsDirectory: false } l ? Format.Date(l.LastWriteUtc) : "";
    public string RightDateText => Right is { IsDirectory: false } r ? Format.Date(r.LastWriteUtc) : "";

    // Missing sides sort before every present one.
    public long SortLeftSize => Left == null ? -1 : Left.IsDirectory ? LeftSize : Left.Size;
    public long SortRightSize => Right == null ? -1 : Right.IsDirectory ? RightSize : Right.Size;
    public DateTime SortLeftDate => Left?.LastWriteUtc ?? DateTime.MinValue;
    public DateTime SortRightDate => Right?.LastWriteUtc ?? DateTime.MinValue;

    private static string SizeText(FileMeta? meta, long folderSize) =>
        meta == null ? "" : Format.Size(meta.IsDirectory ? folderSize : meta.Size);

    public event PropertyChangedEventHandler? PropertyChanged;

    public void NotifyAll()
    {
        if (PropertyChanged is not { } handler) return;
        foreach (var name in BoundProperties) handler(this, new PropertyChangedEventArgs(name));
    }
}
