/*
 * Shows a table's QR order parsed from its JSON lines, with a total in hundredths shown as money,
 * and answers with a QrOrderAnswer. Show rebuilds every row from _lines on each call. Change edits
 * one line's q and sum in place and then redraws. Accept keeps the lines whose quantity is above
 * zero, copies them, and closes with true and their JSON. Refusing closes with false, the order's
 * JSON as received and a reason text.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Application;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// A guest's order from the table's QR code, for the waiter to take onto the bill (Enter) or
/// refuse. In edit mode (<see cref="StartEditing"/>) each line's quantity can be changed; a line
/// brought to nought is left out.
/// </summary>
public sealed class QrOrderDialog : Dialog<QrOrderAnswer>
{
    /// <summary>
    /// The parsed lines, which Change edits in place; each object's q, sum (in hundredths), unit,
    /// name and n fields are read.
    /// </summary>
    private readonly JsonArray _lines;
    private readonly StackPanel _rows = new() { Spacing = 4 };
    private readonly TextBlock _total = new() { FontSize = 20, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Right };
    private bool _editing;

    public QrOrderDialog(QrOrder order) : base(width: 640)
    {
        ArgumentNullException.ThrowIfNull(order);
        // Blank JSON gives an empty array, and JSON that parses to something other than an array
        // also gives an empty array; JSON that cannot be parsed throws from JsonNode.Parse.
        _lines = JsonNode.Parse(string.IsNullOrWhiteSpace(order.LinesJson) ? "[]" : order.LinesJson) as JsonArray ?? [];
        var edit = new Tap("Измени", "F2") { Width = 150, Height = 56 };
        edit.Click += (_, _) => StartEditing();
        var refuse = new Tap("Одбиј", null, TapKind.Danger) { Width = 150, Height = 56 };
        // A refusal returns the order's lines as they came in, not any quantities changed in this
        // dialog.
        refuse.Click += (_, _) => Close(new QrOrderAnswer(false, order.LinesJson, "Одбиено од келнерот"));
        var accept = new Tap("Прифати", "Enter", TapKind.Pay) { Width = 200, Height = 56 };
        accept.Click += (_, _) => Accept();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { edit, refuse, accept },
        };
        Child = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                Caption($"Нарачка од QR — маса {order.Table}"),
                new ScrollViewer { Content = _rows },
                _total, buttons,
            },
        };
        // The first drawing has no − and + buttons, because _editing is still false.
        Show();
    }

    /// <summary>Shows − and + beside each line.</summary>
    public void StartEditing()
    {
        // Nothing sets _editing back to false, so every later redraw keeps the buttons.
        _editing = true;
        Show();
    }

    private void Show()
    {
        _rows.Children.Clear();
        // The total adds each line's stored sum, so it always matches the amounts listed in the
        // rows.
        long total = 0;
        foreach (var line in _lines.OfType<JsonObject>())
        {
            // A missing q or sum reads as 0, and any line that is not a JSON object is skipped by
            // OfType.
            var quantity = (decimal?)line["q"] ?? 0;
            var sum = (long?)line["sum"] ?? 0;
            total += sum;
            var row = new DockPanel { Height = 44 };
            // Sums are in hundredths, so a sum of 12345 is shown as Ui.Money(123.45).
            var amount = Ui.Text(Ui.Money(sum / 100m), 16);
            DockPanel.SetDock(amount, Dock.Right);
            row.Children.Add(amount);
            if (_editing)
            {
                var more = new Tap("+") { Width = 44, Height = 40, Margin = new(4, 0) };
                more.Click += (_, _) => Change(line, 1);
                var less = new Tap("−") { Width = 44, Height = 40, Margin = new(4, 0) };
                less.Click += (_, _) => Change(line, -1);
                // Both buttons dock right in the order they are added, so the row reads "− +
                // amount" from left to right.
                DockPanel.SetDock(more, Dock.Right);
                DockPanel.SetDock(less, Dock.Right);
                row.Children.Add(more);
                row.Children.Add(less);
            }
            var note = (string?)line["n"] is { Length: > 0 } n ? " — " + n : string.Empty;
            // As the last child, this text fills the rest of the row; a non-empty n is added after
            // a dash.
            row.Children.Add(Ui.Text($"{quantity:0.###} × {(string?)line["name"]}{note}", 16));
            _rows.Children.Add(row);
        }
        _total.Text = "Вкупно " + Ui.Money(total / 100m);
    }

    private void Change(JsonObject line, int by)
    {
        // The quantity never drops below 0: q 1 with − gives 0, and a further − leaves it at 0.
        var quantity = Math.Max(0, ((decimal?)line["q"] ?? 0) + by);
        line["q"] = quantity;
        // sum is worked out again from unit and rounded with Math.Round's default to-even rule: q
        // 2.5 and unit 101 give 252.5, stored as 252. A line without unit gets a sum of 0.
        line["sum"] = (long)Math.Round(quantity * ((long?)line["unit"] ?? 0));
        Show();
    }

    private void Accept()
    {
        // Lines brought to 0 are dropped. DeepClone is needed because a JsonNode can have only one
        // parent, and these lines still belong to _lines.
        var kept = new JsonArray(_lines.OfType<JsonObject>().Where(l => ((decimal?)l["q"] ?? 0) > 0)
            .Select(l => (JsonNode)l.DeepClone()).ToArray());
        Close(new QrOrderAnswer(true, kept.ToJsonString(), string.Empty));
    }

    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        switch (key)
        {
            // Enter accepts the order whether or not editing is on.
            case Key.Enter:
                Accept();
                return true;
            case Key.F2:
                StartEditing();
                return true;
            default:
                return base.OnKey(key, modifiers);
        }
    }
}
