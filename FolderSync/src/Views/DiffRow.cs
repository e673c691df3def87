/*
 * Holds both sides of one diff line. A row counts as changed when either side is not Unchanged,
 * and Of selects one side.
 */
using DiffPlex.DiffBuilder.Model;
using FolderSync.Core;

namespace FolderSync.Views
{
    /// <summary>One row in a line-by-line diff.</summary>
    public sealed record DiffRow(int Index, DiffPiece Left, DiffPiece Right)
    {
        public bool Changed => Left.Type != ChangeType.Unchanged || Right.Type != ChangeType.Unchanged;
        public DiffPiece Of(Side side) => side == Side.Left ? Left : Right;
    }
}
