/*
 * Lays out a header row docked above a scroll viewer that holds one bordered grid per data row,
 * and tracks a single selected row by index. The header and the rows are built by the same Line
 * method from the shared column list, so their column widths line up. SetRows replaces every row,
 * clears the selection and raises SelectionChanged. Select and Move change the index, repaint the
 * row backgrounds and raise the same event, and a double click raises Activated with the row's
 * item.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using ZalmeVex.Avalonia.Controls;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// A table with a fixed header and scrolling rows. A column takes the width it is given,
/// or shares the remaining width when it is given none.
/// </summary>
public sealed class ServiceTable<T> : DockPanel where T : class
{
    private readonly IReadOnlyList<ServiceColumn> _columns;
    private readonly StackPanel _rows = new();
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _empty = new()
    {
        Margin = new global::Avalonia.Thickness(12),
        FontSize = 15,
        Foreground = Ui.Muted,
        IsVisible = false,
    };

    private static readonly IBrush Chosen  = Ui.Brush("#DCE8F7");
    private static readonly IBrush RowLine = Ui.Brush("#E4E9EE");

    /// <summary>
    /// Kept in the same order as the border children in _rows, so an index means the same row in
    /// both.
    /// </summary>
    private List<ServiceRow<T>> _items = new();
    /// <summary>
    /// -1 means no row is selected.
    /// </summary>
    private int _selected = -1;

    public ServiceTable(IReadOnlyList<ServiceColumn> columns, double rowHeight = 46, double fontSize = 16)
    {
        _columns     = columns;
        RowHeight    = rowHeight;
        CellFontSize = fontSize;

        // The header row sits above the scroll area so it stays put as rows scroll.
        Border header = new()
        {
            Background      = Ui.Face,
            BorderBrush     = Ui.Line,
            BorderThickness = new global::Avalonia.Thickness(0, 0, 0, 1),
            Child           = Line(columns.Select(c => c.Header).ToList(), Ui.Ink, true),
        };
        DockPanel.SetDock(header, Dock.Top);
        Children.Add(header);

        Panel body = new();
        body.Children.Add(_rows);
        body.Children.Add(_empty);
        _scroll = new ScrollViewer { Content = body };
        Children.Add(_scroll);
    }

    public double RowHeight { get; }
    public double CellFontSize { get; }

    /// <summary>Shown when the table holds no rows, so an empty result is said rather than shown blank.</summary>
    public string EmptyText
    {
        get => _empty.Text ?? string.Empty;
        // Visibility is recomputed only in SetRows, so a new text shows after the next call to it.
        set => _empty.Text = value;
    }

    public int Count => _items.Count;
    public IReadOnlyList<T> Items
    {
        get
        {
            // Builds a new list on each read, so callers get a copy of the items.
            var list = new List<T>();
            list.AddRange(_items.Select(r => r.Item));
            return list.AsReadOnly();
        }
    }
    /// <summary>
    /// Returns null for -1 or for an index the current rows no longer reach.
    /// </summary>
    public T? Selected => _selected < 0 || _selected >= _items.Count ? null : _items[_selected].Item;
    public int SelectedIndex => _selected;

    public event Action? SelectionChanged;
    public event Action<T>? Activated;

    public void SetRows(IEnumerable<ServiceRow<T>> rows)
    {
        _items = rows.ToList();
        _rows.Children.Clear();
        for (int i = 0; i < _items.Count; i++)
        {
            // Copied into a per-iteration local so each click handler selects its own row, not the
            // final loop value.
            int index = i;
            ServiceRow<T> row = _items[i];
            Border cell = new()
            {
                Background      = Ui.White,
                BorderBrush     = RowLine,
                BorderThickness = new global::Avalonia.Thickness(0, 0, 0, 1),
                Cursor          = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand),
                Child           = Line(row.Cells, row.Ink ?? Ui.Ink, row.Bold),
            };
            cell.PointerPressed += (_, e) =>
            {
                Select(index);
                // The row is selected first, so handlers see it as the selection when Activated
                // runs on a double click.
                if (e.ClickCount >= 2) Activated?.Invoke(row.Item);
            };
            _rows.Children.Add(cell);
        }

        // An empty table with no EmptyText stays blank.
        _empty.IsVisible = _items.Count == 0 && !string.IsNullOrEmpty(_empty.Text);
        _selected = -1;
        SelectionChanged?.Invoke();
    }

    public void Select(int index)
    {
        // Out-of-range indexes are clamped: with 3 rows, Select(10) picks index 2 and Select(-4)
        // picks index 0. With no rows the index becomes -1, and SelectionChanged is still raised.
        _selected = _items.Count == 0 ? -1 : Math.Clamp(index, 0, _items.Count - 1);
        for (int i = 0; i < _rows.Children.Count; i++)
        {
            if (_rows.Children[i] is not Border cell) continue;
            cell.Background = i == _selected ? Chosen : Ui.White;
            if (i == _selected) cell.BringIntoView();
        }
        SelectionChanged?.Invoke();
    }

    public void Move(int delta)
    {
        if (_items.Count == 0) return;
        // With nothing selected, any step starts at the first row. Otherwise the step is added and
        // Select clamps it, so moving down from the last row stays there.
        Select(_selected < 0 ? 0 : _selected + delta);
    }

    private Grid Line(IReadOnlyList<string> cells, IBrush ink, bool bold)
    {
        Grid grid = new()
        {
            Margin    = new global::Avalonia.Thickness(10, 0),
            MinHeight = RowHeight,
        };
        for (int i = 0; i < _columns.Count; i++)
        {
            ServiceColumn column = _columns[i];
            // A positive width is a fixed pixel width; zero or less gives a star share of the
            // width that remains.
            grid.ColumnDefinitions.Add(new ColumnDefinition(column.Width > 0
                ? new GridLength(column.Width)
                : new GridLength(1, GridUnitType.Star)));

            // Missing cells show as empty, and cells beyond the column count are ignored.
            TextBlock text = Ui.Text(i < cells.Count ? cells[i] : string.Empty, CellFontSize, ink,
                bold ? FontWeight.Bold : FontWeight.Normal);
            if (column.Wrap)
            {
                text.TextWrapping = TextWrapping.Wrap;
                text.VerticalAlignment = VerticalAlignment.Center;
            }
            else
            {
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                // The full value is offered as a tip in case the column cuts it off.
                if (!string.IsNullOrEmpty(text.Text)) ToolTip.SetTip(text, text.Text);
            }
            text.HorizontalAlignment = column.Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            // Right-aligned text keeps a wider right margin, 18 against 6.
            text.Margin = new global::Avalonia.Thickness(column.Right ? 6 : 0, 6, column.Right ? 18 : 6, 6);

            Grid.SetColumn(text, i);
            grid.Children.Add(text);
        }
        return grid;
    }
}
