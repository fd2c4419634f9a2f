/*
 * A dialog that splits a bill by its lines: the user ticks the lines that move to a new bill, can
 * narrow the last ticked line to part of its quantity, and gets back a map from line id to the
 * quantity that moves. Each row toggle updates _portions and _last, then redraws that row and the
 * totals. The portion button asks for a number for _last, clamps it, and unticks the line on zero.
 * Split is enabled only when something is chosen and something still stays, Cancel closes with
 * null, and Accept closes with a copy of the map.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Разделба на сметката по ставки: се штиклираат ставките што одат на новата. Враќа колку
/// од секоја ставка оди.
/// </summary>
public sealed class SplitLinesDialog : Dialog<IReadOnlyDictionary<Guid, decimal>>
{
    /// <summary>
    /// Line id to the quantity moving to the new bill; a key is present exactly while its row is
    /// ticked, and its value is at most the line's quantity.
    /// </summary>
    private readonly Dictionary<Guid, decimal> _portions = new();
    private readonly List<(DocumentLine Line, CheckRow Row)> _rows = new();
    /// <summary>
    /// Captured once, so the remaining amount is always this total minus the moving amount.
    /// </summary>
    private readonly decimal _total;
    private readonly TextBlock _stays = Ui.Text(string.Empty, 18, Ui.Ink, FontWeight.Bold);
    private readonly TextBlock _goes = Ui.Text(string.Empty, 18, Ui.Blue, FontWeight.Bold);
    private readonly Tap _split = new("Раздели", null, TapKind.Primary, null, 17) { Height = 64 };
    private readonly Tap _portion = new("Колку од ставката", null, default, null, 16) { Width = 210, Height = 58 };
    /// <summary>
    /// The most recently ticked line, which the portion button acts on; cleared when that line is
    /// unticked or its portion is set to zero.
    /// </summary>
    private DocumentLine? _last;

    public SplitLinesDialog(Document document) : base(760)
    {
        _total = document.Total.Amount;

        var left = new StackPanel();
        foreach (var line in document.ActiveLines)
        {
            var row = new CheckRow(line.Name, MoneyText.Format(line.Total), false,
                                   line.Quantity.Value.ToString("0.###"));
            row.Toggled += () =>
            {
                if (row.Checked)
                {
                    // Ticking always starts at the full quantity, which discards any partial
                    // portion chosen before the line was unticked.
                    _portions[line.Id] = line.Quantity.Value;
                    _last = line;
                }
                else
                {
                    _portions.Remove(line.Id);
                    if (_last == line) _last = null;
                }
                ShowLine(line, row);
                ShowTotals();
            };
            _rows.Add((line, row));
            left.Children.Add(row);
        }

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            Margin = new Thickness(0, 12, 0, 0),
        };
        var stays = new StackPanel { Spacing = 2 };
        stays.Children.Add(Ui.Text("Останува", 14, Ui.Muted));
        _stays.FontSize = 22;
        stays.Children.Add(_stays);
        var goes = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        var goesLabel = Ui.Text("Нова сметка", 14, Ui.Muted);
        goesLabel.HorizontalAlignment = HorizontalAlignment.Right;
        goes.Children.Add(goesLabel);
        _goes.FontSize = 22;
        _goes.HorizontalAlignment = HorizontalAlignment.Right;
        goes.Children.Add(_goes);
        _portion.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_portion, 1);
        Grid.SetColumn(goes, 2);
        footer.Children.Add(stays);
        footer.Children.Add(_portion);
        footer.Children.Add(goes);

        _portion.Click += (_, _) => _ = AskPortionAsync();

        var buttons = new UniformGrid { Columns = 2, Margin = new Thickness(0, 14, 0, 0) };
        var cancel = new Tap("Откажи", null, TapKind.Ghost, null, 17) { Height = 64, Margin = new Thickness(0, 0, 10, 0) };
        cancel.Click += (_, _) => Close(null);
        _split.Margin = new Thickness(10, 0, 0, 0);
        _split.Click += (_, _) => Accept();
        buttons.Children.Add(cancel);
        buttons.Children.Add(_split);

        var header = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(Caption(
            string.IsNullOrEmpty(document.TableName) ? "Раздели сметка" : $"Раздели ја сметката на „{document.TableName}“"));
        header.Children.Add(new TextBlock
        {
            Text = "Изберете ги ставките што одат на новата сметка.",
            FontSize = 14,
            Foreground = Ui.Muted,
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        var body = new DockPanel { Height = 640 };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(footer, Dock.Bottom);
        body.Children.Add(header);
        body.Children.Add(buttons);
        body.Children.Add(footer);

        var list = new DockPanel();
        var head = CheckRow.ColumnsHeader("Опис", "Кол.", "Износ");
        DockPanel.SetDock(head, Dock.Top);
        list.Children.Add(head);
        list.Children.Add(new ScrollViewer { Content = left });

        body.Children.Add(new Border { BorderBrush = Ui.Line, BorderThickness = new Thickness(1), Child = list });

        Child = body;
        ShowTotals();
    }

    private async Task AskPortionAsync()
    {
        // Ставката под штиклот (последно допрена), а не секоја штиклирана.
        var line = _last;
        // With nothing ticked there is nothing to narrow, so it returns silently; the message
        // appears only when lines are ticked but the last one was unticked.
        if (line is null)
        {
            if (_portions.Count > 0) await DialogLayer.Current.ShowAsync<string>(new MessageDialog("Прво избери ја ставката."));
            return;
        }
        // A quantity of 1 or less cannot be divided, so the line moves whole.
        if (line.Quantity.Value <= 1)
        {
            await DialogLayer.Current.ShowAsync<string>(new MessageDialog("Ставка со една количина оди цела."));
            return;
        }

        // Prefills the number dialog with the quantity currently moving, or the full quantity if
        // none is recorded.
        var current = _portions.TryGetValue(line.Id, out var taken) ? taken : line.Quantity.Value;
        var answer = await DialogLayer.Current.ShowAsync<NumberAnswer>(new NumberDialog(
            $"Колку од „{line.Name}“ одат? (од {line.Quantity.Value:0.###})", current, 0, line.Quantity.Value));
        if (answer is null) return;

        var row = _rows.First(r => r.Line == line).Row;
        // Keeps the answer within 0 and the line's quantity; for a quantity of 3, an answer of 5
        // becomes 3, and -1 becomes 0, which unticks the line.
        var v = Math.Clamp(answer.Value, 0, line.Quantity.Value);
        if (v <= 0)
        {
            row.Checked = false;
            _portions.Remove(line.Id);
            _last = null;
        }
        else _portions[line.Id] = v;

        ShowLine(line, row);
        ShowTotals();
    }

    private void ShowLine(DocumentLine line, CheckRow row)
    {
        var full = line.Quantity.Value.ToString("0.###");
        // A partial portion shows as "2 / 3" for 2 of 3; a full or unticked line shows only "3".
        row.Quantity = _portions.TryGetValue(line.Id, out var take) && take < line.Quantity.Value
            ? $"{take:0.###} / {full}"
            : full;
        // Ticked lines show the amount for their portion as computed by SplitRules, and unticked
        // lines show the line's full total.
        row.Detail = _portions.TryGetValue(line.Id, out var part)
            ? MoneyText.Format(SplitRules.PortionTotal(line, part))
            : MoneyText.Format(line.Total);
    }

    private void ShowTotals()
    {
        // Each entry is priced by finding its line in _rows by id, so every key in _portions must
        // belong to a listed line.
        var goes = _portions.Sum(p => SplitRules.PortionTotal(_rows.First(r => r.Line.Id == p.Key).Line, p.Value));
        _goes.Text = MoneyText.Format(goes);
        _stays.Text = MoneyText.Format(_total - goes);

        // True when every row is ticked at its full quantity; for example, with two lines both
        // fully ticked nothing would stay, so Split is disabled.
        var all = _portions.Count == _rows.Count && _rows.All(r => _portions[r.Line.Id] >= r.Line.Quantity.Value);
        _split.Enabled = _portions.Count > 0 && !all;
        _portion.Enabled = _portions.Count > 0;
    }

    private void Accept()
    {
        // Rechecks the enabled state and returns a new dictionary, so later changes to _portions
        // do not reach the caller.
        if (_split.Enabled) Close(new Dictionary<Guid, decimal>(_portions));
    }
}
