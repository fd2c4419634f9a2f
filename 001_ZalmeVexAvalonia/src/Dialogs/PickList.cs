/*
 * Shows given controls as rows in a bordered, fixed-height scrolling list. Clicking a row sets
 * SelectedIndex to that row's position, which repaints every row's background and raises
 * SelectionChanged. SetItems replaces all rows and resets the choice to -1 without raising the
 * event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// A scrolling list of rows, one of them chosen at a time.
/// </summary>
internal sealed class PickList : Border
{
    private readonly StackPanel _rows = new();
    /// <summary>
    /// -1 means no row is chosen, and it is the only value used for that.
    /// </summary>
    private int _selected = -1;

    public PickList(double height)
    {
        Height = height;
        BorderBrush = Ui.Line;
        BorderThickness = new Thickness(1);
        Background = Ui.White;
        Child = new ScrollViewer { Content = _rows };
    }

    /// <summary>Every row that has been put in, the scrolled-off ones included.</summary>
    public int Count => _rows.Children.Count;

    /// <summary>Replaces the rows; nothing is chosen afterwards.</summary>
    public void SetItems(IEnumerable<Control> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        _rows.Children.Clear();
        _selected = -1;
        foreach (var item in items)
        {
            // The index is read before the row is added and captured by the click handler, so the
            // third row added always selects 2.
            var index = _rows.Children.Count;
            var row = new Border
            {
                MinHeight = 46,
                Padding = new Thickness(10, 4),
                BorderBrush = Ui.Brush("#E4E9EE"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background = Ui.White,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = item,
            };
            row.PointerPressed += (_, _) => SelectedIndex = index;
            _rows.Children.Add(row);
        }
    }

    /// <summary>The chosen row, or -1 when nothing is.</summary>
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Out-of-range values become -1; for example, 5 with three rows clears the choice. The
            // event fires on every set, even when the value has not changed.
            _selected = value >= 0 && value < _rows.Children.Count ? value : -1;
            for (var i = 0; i < _rows.Children.Count; i++)
            {
                ((Border)_rows.Children[i]).Background =
                    i == _selected ? Ui.Brush("#DCE9F8") : Ui.White;
            }
            SelectionChanged?.Invoke(_selected);
        }
    }

    public event Action<int>? SelectionChanged;
}
