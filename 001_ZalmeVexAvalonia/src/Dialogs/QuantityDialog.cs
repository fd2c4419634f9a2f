/*
 * Collects an item quantity with a touch keypad, reached through two factories that differ in
 * mode, starting value and whether stock is shown. Keypad presses and physical keys both go
 * through Press, which edits the typed string `_typed` and redraws the box. Accept validates that
 * string with QuantityRules.TryRead and either closes with the value or shows the problem. When
 * that check fails, it sets `_fresh` again, so the next key replaces the entry instead of
 * appending to it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Количината на ставката - со тастатура на допир. Предложената количина е означена: првата притисната цифра ја заменува,
/// а по неуспешна потврда новиот внес почнува одново.
/// </summary>
public sealed class QuantityDialog : Dialog<NumberAnswer>
{
    private readonly TextBlock _value;
    private readonly TextBlock _problem;
    private readonly bool _setting;
    /// <summary>
    /// The raw entry. It may hold a point from the formatted start value; Show always displays it
    /// as a comma.
    /// </summary>
    private string _typed;
    /// <summary>
    /// While true, the next key other than "Влез" first clears `_typed`, so the proposed value
    /// counts as selected.
    /// </summary>
    private bool _fresh = true;

    private QuantityDialog(bool setting, string code, string name, decimal price, string uom, decimal current, decimal? stock, decimal start)
        : base(640)
    {
        _setting = setting;
        _typed = QuantityRules.Format(start);

        _value = new TextBlock { FontSize = 32, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0) };
        _value.Foreground = Ui.Ink;
        _problem = new TextBlock { FontSize = 14, Foreground = Ui.Red, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, MinHeight = 18 };

        // Податоците за ставката: шифра, опис, цена, единица мера, моментална количина и лагер.
        var facts = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 0, 0, 6) };
        // Local helper that adds one label/value row to the facts grid. Only row 1, the
        // description, is bold.
        void row(int row, string label, string value)
        {
            facts.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var l = Ui.Text(label, 14, Ui.Muted);
            l.Margin = new Thickness(0, 1, 10, 1);
            var v = Ui.Text(value, 16, Ui.Ink, row == 1 ? FontWeight.Bold : FontWeight.Normal);
            v.TextWrapping = TextWrapping.Wrap;
            Grid.SetRow(l, row);
            Grid.SetRow(v, row);
            Grid.SetColumn(v, 1);
            facts.Children.Add(l);
            facts.Children.Add(v);
        }
        row(0, "Шифра:", code);
        row(1, "Опис:", name);
        row(2, "Цена:", MoneyText.Format(price));
        row(3, "Единица мера:", string.IsNullOrWhiteSpace(uom) ? "—" : uom);
        row(4, "Моментална количина:", QuantityRules.Format(current));
        // Both a null stock and a zero stock show a dash. ForSetting always passes null, so
        // setting mode always shows the dash.
        row(5, "Лагер:", stock is { } st && st != 0 ? QuantityRules.Format(st) : "—");

        var form = new StackPanel { Spacing = 10 };
        form.Children.Add(Caption(setting ? "Сетирање на количина" : "Додавање на количина"));
        form.Children.Add(facts);
        form.Children.Add(Ui.Text(setting ? "Количина" : "Додади количина", 14, Ui.Muted));

        var box = new Border { Height = 62, BorderBrush = Ui.Brush("#3A4450"), BorderThickness = new Thickness(1), Child = _value };
        form.Children.Add(box);
        form.Children.Add(_problem);

        var buttons = new UniformGrid { Columns = 2, Height = 64 };
        var cancel = new Tap("Откажи", null, TapKind.Cancel, fontSize: 17) { Margin = new Thickness(0, 0, 6, 0) };
        var accept = new Tap(setting ? "Потврди" : "Додади", null, TapKind.Confirm, fontSize: 17) { Margin = new Thickness(6, 0, 0, 0) };
        cancel.Click += (_, _) => Close(null);
        accept.Click += (_, _) => Accept();
        buttons.Children.Add(cancel);
        buttons.Children.Add(accept);
        form.Children.Add(buttons);

        // Тастатурата е десно од формата.
        var keypad = new Keypad(["1", "2", "3", "4", "5", "6", "7", "8", "9", ",", "0", "⌫"], columns: 3, rowHeight: 66)
        {
            Width = 250,
            Margin = new Thickness(18, 34, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        keypad.Pressed += Press;

        var layout = new DockPanel();
        DockPanel.SetDock(keypad, Dock.Right);
        layout.Children.Add(keypad);
        layout.Children.Add(form);
        Child = layout;
        // Draws the start value in the box before any key is pressed.
        Show();
    }

    /// <summary>Додавање на ставка: внесената количина се додава на она што веќе е на сметката.</summary>
    public static QuantityDialog ForAdding(ProductInfo product, decimal alreadyOnBill, decimal start = 1m)
    {
        ArgumentNullException.ThrowIfNull(product);
        return new(false, product.Code, product.Name, product.Price.Amount, product.Uom, alreadyOnBill,
            product.Stock.Value, start > 0 ? start : 1m);
    }

    /// <summary>Сетирање: количината на ставката се заменува со внесената.</summary>
    public static QuantityDialog ForSetting(string code, string name, decimal price, string uom, decimal current)
    {
        // Setting mode starts from the item's current quantity and passes no stock.
        return new(true, code, name, price, uom, current, null, current);
    }

    private void Press(string key)
    {
        _problem.Text = string.Empty;
        // "Влез" is excluded so that Enter accepts the proposed value instead of clearing it.
        // Example: start "1", then press "5", and `_typed` goes from empty to "5".
        if (_fresh && key != "Влез")
        {
            _typed = string.Empty;
        }

        _fresh = false;
        switch (key)
        {
            case "Влез":
                Accept();
                return;
            case "⌫":
                // On a fresh entry the string was just cleared, so backspace leaves it empty and
                // Show displays "0".
                _typed = _typed.Length > 0 ? _typed[..^1] : string.Empty;
                break;
            case ",":
                // A second separator is ignored, whether comma or point. A separator on an empty
                // entry becomes "0,".
                if (!_typed.Contains(',') && !_typed.Contains('.'))
                {
                    _typed = (_typed.Length == 0 ? "0" : _typed) + ',';
                }

                break;
            default:
                // Once the entry is 14 characters long, further digits are dropped silently.
                if (_typed.Length < 14)
                {
                    _typed += key;
                }

                break;
        }

        Show();
    }

    private void Show() => _value.Text = _typed.Length == 0 ? "0" : _typed.Replace('.', ',');

    private void Accept()
    {
        // TryRead receives the mode flag, so the same text can be valid for adding and rejected
        // for setting, or the reverse.
        if (!QuantityRules.TryRead(_typed, _setting, out var value, out var problem))
        {
            _problem.Text = problem;
            // After a rejected entry, the next digit starts a new entry instead of extending the
            // bad one.
            _fresh = true;
            return;
        }

        Close(new NumberAnswer(value, false));
    }

    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Keys that Keypad.FromKey maps to a keypad symbol act exactly like a tap. All other keys
        // fall through to the base dialog handling.
        if (Keypad.FromKey(key) is { } symbol)
        {
            Press(symbol);
            return true;
        }

        return base.OnKey(key, modifiers);
    }
}
