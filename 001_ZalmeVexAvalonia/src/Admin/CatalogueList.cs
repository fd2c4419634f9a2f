using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// A headed grid of catalogue rows with whole-row selection: the chosen row is
/// lit and a double-tap activates it. Each row may carry its own background, ink
/// and per-cell ink, and rows that cannot be chosen are shown the same way.
/// </summary>
public sealed class CatalogueList : Border
{
    public CatalogueList(params IReadOnlyList<CatalogueColumn> columns)
    {
        _columns = columns;
        Padding = new Thickness(1);
        BorderBrush = Ui.Line;
        BorderThickness = new Thickness(1);
        Background = Ui.White;
        _rows.Spacing = 1;
        _rows.Background = Rule;
        // The header row is added only when some heading has text, so a list with all-empty
        // headings starts straight with body rows and the header takes no place in _shown or the
        // indices.
        if (columns.Any(c => c.Header.Length > 0))
            _rows.Children.Add(Cells([.. columns.Select(c => c.Header)], FontWeight.Normal, Ui.Muted, null));
        _scroll.Content = _rows;
        _empty.TextAlignment = TextAlignment.Center;
        _empty.Margin = new Thickness(10);
        _empty.IsVisible = false;
        // The scroller and the empty text share one grid cell, so the empty text sits over the
        // rows' place rather than beside it.
        var panel = new Grid();
        panel.Children.Add(_scroll);
        panel.Children.Add(_empty);
        Child = panel;
    }

    private readonly IReadOnlyList<CatalogueColumn> _columns;
    private readonly StackPanel _rows = new();
    private readonly ScrollViewer _scroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    private readonly TextBlock _empty = Ui.Text("", 16, Ui.Muted);
    private readonly List<(CatalogueRow Row, Border Surface)> _shown = [];
    private static readonly IBrush Chosen = Ui.Brush("#DCE8F7");
    private static readonly IBrush Rule = Ui.Brush("#E4E9EE");
    private int _selected = -1;

    /// <summary>
    /// A list over the given columns: widths is one GridLength per column, comma
    /// separated ("140,150,*,60,50,80"); headings the column names; right the
    /// columns that hold right-aligned figures.
    /// </summary>
    public static CatalogueList Of(string widths, IReadOnlyList<string> headings, params int[] right)
    {
        ArgumentNullException.ThrowIfNull(widths);
        ArgumentNullException.ThrowIfNull(headings);
        // A width missing from the list falls back to "*", so "140,150" over four headings gives
        // the last two columns an equal share of what is left.
        var sizes = widths.Split(',');
        return new CatalogueList([.. headings.Select((heading, column) =>
            new CatalogueColumn(heading, column < sizes.Length ? sizes[column].Trim() : "*", right.Contains(column)))]);
    }

    /// <summary>The height a body row is held to at least, so a column given to a
    /// note that runs over lines keeps every other row as tall as the others.</summary>
    public double RowHeight { get; set; } = 44;
    /// <summary>The size of the body's cells.</summary>
    public double RowFontSize { get; set; } = 16;

    /// <summary>Shown instead of the rows while there are none.</summary>
    public string EmptyText
    {
        get => _empty.Text ?? string.Empty;
        // The empty text shows only while no rows are shown and the text is not empty; SetRows
        // repeats this test, since either side may change first.
        set { _empty.Text = value; _empty.IsVisible = _shown.Count == 0 && !string.IsNullOrEmpty(value); }
    }

    /// <summary>Raised when rows are set or a row is chosen.</summary>
    public event Action? SelectionChanged;

    /// <summary>Raised when a selectable row is double-tapped.</summary>
    public event Action? Activated;

    /// <summary>The number of rows now shown.</summary>
    public int Count => _shown.Count;
    /// <summary>The chosen row's place, or -1 - you track the row itself by its
    /// tag (<see cref="CatalogueRow.Tag"/>).</summary>
    public int SelectedIndex => _selected;
    /// <summary>The chosen row's tag, or null when nothing is chosen.</summary>
    public object? SelectedTag => _selected >= 0 && _selected < _shown.Count ? _shown[_selected].Row.Tag : null;

    /// <summary>The rows, in this order - replacing what was there and choosing none.</summary>
    public void SetRows(IEnumerable<CatalogueRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The header row, when there is one, stays above the new rows.
        var header = _rows.Children.Count - _shown.Count;
        _rows.Children.RemoveRange(header, _shown.Count);
        _shown.Clear();
        _selected = -1;
        foreach (var row in rows)
        {
            // The place is taken before the row is added, so each handler holds its own row's
            // index rather than the final count.
            var index = _shown.Count;
            var surface = new Border
            {
                MinHeight = RowHeight, Background = row.Back ?? Ui.White, BorderBrush = Rule, BorderThickness = new Thickness(0, 0, 0, 1),
                Child = Cells(row.Cells, row.Bold ? FontWeight.Bold : FontWeight.Normal, row.Ink, row.CellInk, header: false)
            };
            // Rows that cannot be chosen get no hand cursor and no handlers, so pressing one
            // leaves the selection as it was and a double-tap does not raise Activated.
            if (row.Selectable)
            {
                surface.Cursor = new Cursor(StandardCursorType.Hand);
                surface.PointerPressed += (_, _) => Select(index);
                surface.DoubleTapped += (_, _) => Activated?.Invoke();
            }
            _rows.Children.Add(surface);
            _shown.Add((row, surface));
        }
        _empty.IsVisible = _shown.Count == 0 && !string.IsNullOrEmpty(_empty.Text);
        SelectionChanged?.Invoke();
    }

    /// <summary>Chooses the row at the place - -1, or anywhere past the end, for
    /// none - and brings it into view; an unselectable row chooses nothing.</summary>
    public void Select(int index)
    {
        // Choosing an unselectable row, or a place out of range, clears the selection rather than
        // keeping the old one.
        _selected = index >= 0 && index < _shown.Count && _shown[index].Row.Selectable ? index : -1;
        for (var i = 0; i < _shown.Count; i++)
            _shown[i].Surface.Background = i == _selected ? Chosen : _shown[i].Row.Back ?? Ui.White;
        if (_selected >= 0)
            _shown[_selected].Surface.BringIntoView();
        SelectionChanged?.Invoke();
    }

    /// <summary>Chooses the first row whose tag match allows.</summary>
    public void SelectWhere(Func<object?, bool> match)
    {
        ArgumentNullException.ThrowIfNull(match);
        // FindIndex gives -1 when nothing matches, so no match clears the selection.
        Select(_shown.FindIndex(shown => match(shown.Row.Tag)));
    }

    /// <summary>Chooses the row whose tag is such - none, when there is none.</summary>
    public void SelectTag(object? tag) => Select(tag is null ? -1 : _shown.FindIndex(shown => Equals(shown.Row.Tag, tag)));

    /// <summary>Moves the chosen row by this many, held within the list; with
    /// none chosen it chooses the first row.</summary>
    public void Step(int by)
    {
        if (_shown.Count > 0)
            Select(Math.Clamp(_selected < 0 ? 0 : _selected + by, 0, _shown.Count - 1));
    }

    private Grid Cells(IReadOnlyList<string> cells, FontWeight weight, IBrush? ink,
        IReadOnlyDictionary<int, IBrush>? cellInk, bool header = true)
    {
        var grid = new Grid { Margin = new Thickness(10, 0) };
        for (var column = 0; column < _columns.Count; column++)
        {
            // Each call parses the widths again, so a width that GridLength cannot parse throws
            // when rows are built, not when the list is made.
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Parse(_columns[column].Width)));
            var text = column < cells.Count ? cells[column] : string.Empty;
            var size = header ? 14.0 : RowFontSize;
            // A column's own ink wins over the row's ink, which wins over the default ink.
            var value = Ui.Text(text, size, cellInk != null && cellInk.TryGetValue(column, out var own) ? own : ink ?? Ui.Ink, weight);
            // Headers and right-aligned figures stay on one line and are cut with an ellipsis;
            // other body cells wrap, so a long note grows the row above RowHeight.
            if (header || _columns[column].Right)
                value.TextTrimming = TextTrimming.CharacterEllipsis;
            else
            {
                value.TextWrapping = TextWrapping.Wrap;
                value.VerticalAlignment = VerticalAlignment.Center;
            }
            value.Margin = new Thickness(column == 0 ? 0 : 8, header ? 0 : 6, 0, header ? 0 : 6);
            value.HorizontalAlignment = _columns[column].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            Grid.SetColumn(value, column);
            grid.Children.Add(value);
        }
        return grid;
    }
}
