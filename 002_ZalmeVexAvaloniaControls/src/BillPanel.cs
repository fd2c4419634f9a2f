using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Controls;

/// <summary>
/// The bill beside the products: one row per line with its quantity, price and amount, the
/// total and what is left to pay under them. A tap picks a line, a double tap opens it. On a
/// bill that is sent to the kitchen the lines not yet sent are marked; cancelled lines stay,
/// struck through.
/// </summary>
public sealed class BillPanel : Border
{
    private readonly bool _sendable, _withDiscount;
    private readonly StackPanel _rows = new();
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _total = Ui.Text(string.Empty, 24, Ui.Ink, FontWeight.Bold);
    private readonly TextBlock _toPay = Ui.Text(string.Empty, 16, Ui.Blue, FontWeight.Bold);
    private IReadOnlyList<BillLineView> _lines = [];
    private BillLineView? _selected;

    /// <summary>A line was tapped twice.</summary>
    public event Action<BillLineView>? LineDoubleTapped;

    /// <summary>A line was opened: tapped twice.</summary>
    public event Action<BillLineView>? LineActivated;

    /// <summary>The picked line changed.</summary>
    public event Action? SelectionChanged;

    /// <param name="sendable">The bill goes to the kitchen, so unsent lines are marked.</param>
    /// <param name="withDiscount">A column shows each line's discount.</param>
    public BillPanel(bool sendable = true, bool withDiscount = false)
    {
        _sendable = sendable;
        _withDiscount = withDiscount;
        Background = Ui.White;
        BorderBrush = Ui.Line;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(6);
        _scroll = new ScrollViewer { Content = _rows };
        var head = Row("Артикл", "Кол.", "Цена", "Попуст", "Износ", Ui.Muted, FontWeight.Bold);
        head.Background = Ui.Face;
        var foot = new DockPanel { Margin = new Thickness(12, 8) };
        foot.Children.Add(Ui.Text("Вкупно", 18, Ui.Muted));
        _total.HorizontalAlignment = HorizontalAlignment.Right;
        foot.Children.Add(_total);
        _toPay.HorizontalAlignment = HorizontalAlignment.Right;
        _toPay.Margin = new Thickness(12, 0, 12, 8);
        var layout = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(_toPay, Dock.Bottom);
        DockPanel.SetDock(foot, Dock.Bottom);
        layout.Children.Add(head);
        layout.Children.Add(_toPay);
        layout.Children.Add(foot);
        layout.Children.Add(_scroll);
        Child = layout;
    }

    /// <summary>The line picked, or null.</summary>
    public BillLineView? SelectedLine => _selected;

    /// <summary>Shows the lines, the total and, when it differs from the total, what is left to
    /// pay. The picked line stays picked while a line of its id is still there.</summary>
    public void SetLines(IReadOnlyList<BillLineView> lines, decimal total, decimal? toPay = null)
    {
        ArgumentNullException.ThrowIfNull(lines);
        _lines = lines;
        _total.Text = Ui.Money(total);
        _toPay.Text = toPay is { } left && left != total ? "За плаќање " + Ui.Money(left) : string.Empty;
        _toPay.IsVisible = _toPay.Text.Length > 0;
        var kept = _selected is null ? null : lines.FirstOrDefault(l => l.Id == _selected.Id);
        var changed = !Equals(kept, _selected);
        _selected = kept;
        Draw();
        if (changed) SelectionChanged?.Invoke();
    }

    /// <summary>Picks the line with this id; an id not shown picks nothing.</summary>
    public void Select(Guid id) => Pick(_lines.FirstOrDefault(l => l.Id == id));

    /// <summary>Moves the pick by <paramref name="step"/> lines, held inside the bill; with
    /// nothing picked, a step down starts at the first line and any other at the last.</summary>
    public void MoveSelection(int step)
    {
        if (_lines.Count == 0) { Pick(null); return; }
        var index = _selected is null ? -1 : _lines.ToList().FindIndex(l => l.Id == _selected.Id);
        index = index < 0 ? (step > 0 ? 0 : _lines.Count - 1) : Math.Clamp(index + step, 0, _lines.Count - 1);
        Pick(_lines[index]);
    }

    private void Pick(BillLineView? line)
    {
        if (Equals(line, _selected)) return;
        _selected = line;
        Draw();
        SelectionChanged?.Invoke();
    }

    private void Draw()
    {
        _rows.Children.Clear();
        foreach (var line in _lines)
        {
            var picked = line.Id == _selected?.Id;
            var ink = picked ? Ui.White : line.IsCancelled ? Ui.Soft : Ui.Ink;
            var name = line.Name + (line.Note is { Length: > 0 } note ? " · " + note : string.Empty)
                + (line.Guest is { } guest ? $" (гостин {guest})" : string.Empty);
            var row = Row(name, Quantity(line.Quantity), Ui.Money(line.UnitPrice),
                line.DiscountPercent == 0 ? string.Empty : $"{line.DiscountPercent:0.##}%", Ui.Money(line.Amount), ink,
                _sendable && line.IsNew ? FontWeight.Bold : FontWeight.Normal);
            row.Background = picked ? Ui.Blue : Brushes.Transparent;
            // An unsent line wears a green bar down its left edge.
            row.BorderBrush = _sendable && line.IsNew ? Ui.Green : Brushes.Transparent;
            row.BorderThickness = new Thickness(4, 0, 0, 1);
            if (line.IsCancelled)
                foreach (var text in ((Grid)row.Child!).Children.OfType<TextBlock>())
                    text.TextDecorations = TextDecorations.Strikethrough;
            row.PointerPressed += (_, _) => Pick(line);
            row.DoubleTapped += (_, _) =>
            {
                Pick(line);
                LineDoubleTapped?.Invoke(line);
                LineActivated?.Invoke(line);
            };
            _rows.Children.Add(row);
        }
        if (_selected is not null && _rows.Children.Count > 0)
            _rows.Children[_lines.ToList().FindIndex(l => l.Id == _selected.Id)].BringIntoView();
    }

    private static string Quantity(decimal quantity) => quantity.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);

    private Border Row(string name, string quantity, string price, string discount, string amount, IBrush ink, FontWeight weight)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(_withDiscount ? "*,60,90,70,100" : "*,60,90,0,100") };
        string[] cells = [name, quantity, price, discount, amount];
        for (var i = 0; i < cells.Length; i++)
        {
            var text = Ui.Text(cells[i], 16, ink, weight);
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.HorizontalAlignment = i == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            text.IsVisible = i != 3 || _withDiscount;
            Grid.SetColumn(text, i);
            grid.Children.Add(text);
        }
        return new Border { Child = grid, Padding = new Thickness(10, 8), MinHeight = 44, Cursor = new Cursor(StandardCursorType.Hand) };
    }
}
