using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// A scrolling list of labelled switches, where each pick stands on its own.
/// </summary>
public sealed class CatalogueCheckList : Border
{
    public CatalogueCheckList() : this(1) { }

    /// <summary>The switches laid out in <paramref name="columns"/> columns.</summary>
    public CatalogueCheckList(int columns)
    {
        _rows = new global::Avalonia.Controls.Primitives.UniformGrid { Columns = columns };
        BorderBrush = Ui.Line;
        BorderThickness = new Thickness(1);
        Background = Ui.White;
        Child = new ScrollViewer { Content = _rows };
    }

    /// <summary>Raised when one item's switch is thrown - the value is the item's
    /// own value, the state what the switch now is.</summary>
    public event Action<object?, bool>? Toggled;

    /// <summary>Lists these items - each its value, its line and whether it is picked - in
    /// this order, replacing what was there.</summary>
    public void SetItems(IEnumerable<(object? Value, string Line, bool On)> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // _filling stops the switches' IsChecked setting during the fill from raising Toggled;
        // only a later change by the user reaches it.
        _filling = true;
        _rows.Children.Clear();
        _boxes.Clear();
        foreach (var (value, line, on) in items)
        {
            var box = new CheckBox
            {
                Content = new TextBlock { Text = line, FontSize = 16, TextTrimming = TextTrimming.CharacterEllipsis },
                IsChecked = on,
                MinHeight = 40,
                Margin = new Thickness(10, 0)
            };
            // The value is copied into a local of the loop body, so each handler reports its own
            // item.
            var v = value;
            // The handler reads the box's state when it fires; IsChecked being null counts as off.
            box.IsCheckedChanged += (_, _) => { if (!_filling) Toggled?.Invoke(v, box.IsChecked == true); };
            _rows.Children.Add(box);
            _boxes.Add((value, box));
        }
        _filling = false;
    }

    /// <summary>The values whose switch is on, in the list's order.</summary>
    public IEnumerable<object?> Checked => _boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Value);

    private readonly Panel _rows;
    private readonly List<(object? Value, CheckBox Box)> _boxes = [];
    private bool _filling;
}
