/*
 * Plain records: a column's header, width and right alignment, and a row pairing an item with its
 * cell texts and optional ink and bold.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZalmeVex.Avalonia.Dialogs
{
    public sealed record ServiceColumn(string Header, double Width = 0, bool Right = false)
    {
        /// <summary>
        /// Right-aligned columns do not wrap; all others do.
        /// </summary>
        public bool Wrap => !Right;
    }

    public sealed record ServiceRow<T>(T Item, IReadOnlyList<string> Cells, IBrush? Ink = null, bool Bold = false) where T : class;
}
