/*
 * Runs the payment step for a sale and closes with a PaymentAnswer, or with null on cancel. The
 * constructor builds the whole layout (method buttons, quick-amount keys, received field, keypad,
 * change, fiscal box) and ends with Apply, which runs Show. Taps, the keypad and function keys all
 * change shared state (_type, _typed, _cardPart, _armed) and then call Show to redraw every
 * dependent label. AcceptAsync hands that state to PaymentRules.Compose or ComposeSplit. It closes
 * the dialog when an answer comes back and otherwise shows the returned failure text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs
{
    /// <summary>
    /// Плаќање: избор на начин, внесување на примениот износ, кусурот и
    /// фискалната во десно. Сумата за готовина се заокружува.
    /// </summary>
    public sealed class PaymentDialog : Dialog<PaymentAnswer>
    {
        /// <summary>
        /// Index-aligned with MethodNames and with _methods, so Apply can mark the chosen button by
        /// position. The constructor loop and Apply both depend on this order.
        /// </summary>
        private static readonly PaymentType[] Types =
            [PaymentType.Cash, PaymentType.Card, PaymentType.Invoice];
        private static readonly string[] MethodNames = ["Готовина", "Картичка", "Фактура"];

        private readonly PaymentRequest _request;
        private readonly Tap[] _methods;
        private readonly TextBlock _received;
        private readonly TextBlock _change;
        private readonly CheckBox _fiscal;
        private readonly Keypad _pad;
        private PaymentType _type;
        private bool _invoiceAllowed;
        private readonly TextBlock _big;
        private readonly TextBlock _rounding;
        private decimal _collect;
        private string _typed = string.Empty;
        /// <summary>
        /// Each banknote quick key paired with its original caption, so Disarm can put the caption
        /// back after an armed "pay · change" label.
        /// </summary>
        private readonly List<(Tap Key, string Text)> _notes = [];
        /// <summary>
        /// The banknote key tapped once and waiting for a second tap to pay. It is null when no key
        /// is armed.
        /// </summary>
        private Tap? _armed;

        // Дел картичка: тие денари од сметката одат на картичка,
        // остатокот во готово.
        private decimal _cardPart;
        private readonly TextBlock _split;
        private readonly Tap _splitKey = new("Дел картичка", "F4");

        /// <summary>
        /// Amount still to be paid in cash once the card part is taken off. For example, a bill of
        /// 1250 with a card part of 1000 leaves a Due of 250.
        /// </summary>
        private decimal Due => _request.Amount - _cardPart;

        public PaymentDialog(PaymentRequest request) : base(540)
        {
            _received = new TextBlock
            {
                FontSize = 26, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0),
                Foreground = Ui.Ink
            };
            _change = Ui.Text("0,00", 30, Ui.Ink, FontWeight.Bold);
            _fiscal = new CheckBox
            {
                Content = "Фискална сметка", IsChecked = true,
                FontSize = 15, Margin = new Thickness(0, 10, 0, 4)
            };
            _big = Ui.Text(string.Empty, 46, Ui.Ink, FontWeight.Bold);
            _rounding = Ui.Text(string.Empty, 13, Ui.Muted);

            _request = request;
            _invoiceAllowed = request.InvoiceAllowed;
            // The amount to collect at the start, from the full bill. It sizes the quick banknote
            // keys and the first "exact" caption.
            decimal collect = PaymentRules.ToCollect(request.Amount, request.WholeDenars);

            var quick = new UniformGrid { Rows = 1, Height = 60 };
            void Add(string text, TapKind kind, PaymentType type, decimal? given)
            {
                var key = new Tap(text, kind: kind, fontSize: 16) { Margin = new Thickness(4) };
                // The key captures its own type and banknote value. QuickAsync uses the key
                // reference to tell a first tap from a second.
                key.Click += (_, _) => QuickAsync(key, type, given);
                // A key with a banknote value can be armed. Of the keys without one, only the Cash
                // key is kept as _exactKey, so Show can relabel it when Due changes.
                if (given is not null) _notes.Add((key, text));
                else if (type == PaymentType.Cash) _exactKey = key;
                quick.Children.Add(key);
            }

            // Копчињата на тастатурата и „Откажи“ се иста висина.
            const double keyHeight = 64;

            var stack = new StackPanel { Spacing = 8 };
            if (!string.IsNullOrEmpty(request.Title))
                stack.Children.Add(Ui.Text(request.Title!, 16, Ui.Ink, FontWeight.Bold));
            stack.Children.Add(Ui.Text("ЗА НАПЛАТА", 13, Ui.Muted));

            _collect = collect;
            _big.HorizontalAlignment = HorizontalAlignment.Right;
            stack.Children.Add(_big);
            // The rounding line is only added to the layout when the start amount differs after
            // rounding. Show still updates its text in every case.
            if (collect != request.Amount)
            {
                _rounding.HorizontalAlignment = HorizontalAlignment.Right;
                stack.Children.Add(_rounding);
            }

            _split = Ui.Text(string.Empty, 14, Ui.Ink, FontWeight.Bold);
            _split.HorizontalAlignment = HorizontalAlignment.Right;
            _split.IsVisible = false;
            stack.Children.Add(_split);

            var methods = new UniformGrid { Columns = 4, Height = 68 };
            _methods = new[]
            {
                new Tap(MethodNames[0], "F1"), new Tap(MethodNames[1], "F2"), new Tap(MethodNames[2], "F3")
            };
            // The count of 3 matches the three entries in Types, MethodNames and _methods.
            for (int i = 0; i < 3; i++)
            {
                var type = Types[i];
                _methods[i].Margin = new Thickness(4);
                _methods[i].Click += (_, _) => ChooseAsync(type);
                methods.Children.Add(_methods[i]);
            }
            _splitKey.Margin = new Thickness(4);
            _splitKey.Click += (_, _) => SplitAsync();
            methods.Children.Add(_splitKey);
            stack.Children.Add(methods);

            quick.Height = 60;
            Add($"Точно {Money(collect)}", TapKind.Secondary, default, null);
            // One key per suggested banknote. Its caption is the formatted amount with ",00"
            // removed.
            foreach (var note in PaymentRules.QuickNotes(collect))
                Add(MoneyText.Format(note).Replace(",00", string.Empty), TapKind.Neutral, default, note);
            Add("Плати со картичка", TapKind.Secondary, PaymentType.Card, null);

            stack.Children.Add(quick);
            stack.Children.Add(Ui.Text("Примено", 13, Ui.Muted));
            stack.Children.Add(new Border
            {
                Height = 46, BorderBrush = Ui.Brush("#3A4450"), BorderThickness = new Thickness(1),
                Child = _received
            });

            var keypadRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("280,*"), Margin = new Thickness(0, 6, 0, 0)
            };
            // The keypad sends each key's text to Press. "⌫" and "Влез" are handled there as
            // backspace and confirm.
            _pad = new Keypad(["1", "2", "3", "4", "5", "6", "7", "8", "9", "⌫", "0", "Влез"], 3, keyHeight);
            _pad.Pressed += Press;
            keypadRow.Children.Add(_pad);

            var column = new StackPanel { Spacing = 8, Margin = new Thickness(18, 0, 0, 0) };
            column.Children.Add(Ui.Text("Кусур", 13, Ui.Muted));
            _change.HorizontalAlignment = HorizontalAlignment.Right;
            column.Children.Add(_change);
            column.Children.Add(_fiscal);
            var doPay = new Tap("Плати", "F12", TapKind.Accent) { Height = 72 };
            doPay.Click += (_, _) => AcceptAsync();
            column.Children.Add(doPay);
            // „Откажи“ оди ИСПОД „Плати“.
            var doCancel = new Tap("Откажи", "Esc", TapKind.Danger) { Height = keyHeight };
            doCancel.Click += (_, _) => Close(null);
            column.Children.Add(doCancel);
            Grid.SetColumn(column, 1);
            keypadRow.Children.Add(column);
            stack.Children.Add(keypadRow);

            Child = stack;
            // Called last because Apply and Show write to every control built above.
            // PaymentRules.StartType decides the opening method from the request's preference and
            // whether an invoice is allowed.
            Apply(PaymentRules.StartType(request.StartWith, request.InvoiceAllowed));
        }

        private async Task ChooseAsync(PaymentType type)
        {
            Disarm();
            // A refusal reason from the request blocks invoices outright and is shown to the
            // cashier.
            if (type == PaymentType.Invoice && _request.InvoiceRefusal is { } cannot)
            {
                await DialogLayer.Current.ShowAsync(new MessageDialog($"Фактура: {cannot}"));
                return;
            }
            // When an invoice is not yet allowed, the request's customer chooser gets one chance.
            // A successful choice enables invoices for the rest of this dialog.
            if (type == PaymentType.Invoice && !_invoiceAllowed)
            {
                if (_request.ChooseCustomer is not { } choose)
                {
                    await DialogLayer.Current.ShowAsync(new MessageDialog(
                        "Фактура се издава на еден купувач. Наплатете го делот на гостинот посебно."));
                    return;
                }
                if (!await choose()) return;
                _invoiceAllowed = true;
            }
            Apply(type);
        }

        private void Apply(PaymentType type)
        {
            // Read before _type changes, so leaving an invoice can set the fiscal box back to
            // checked.
            bool wasInvoice = _type == PaymentType.Invoice;
            _type = type;
            // Дел картичка живее само на „Готовина“ — промена на начин го гаси.
            if (type != PaymentType.Cash && _cardPart > 0) _cardPart = 0;
            for (int i = 0; i < _methods.Length; i++)
            {
                _methods[i].Kind = Types[i] == type ? TapKind.Accent : TapKind.Neutral;
                _methods[i].Label = (Types[i] == type ? "✓ " : string.Empty) + MethodNames[i];
            }
            // The keypad only accepts input for cash. Press also ignores keys for other methods,
            // so a hardware digit key has no effect either.
            _pad.IsEnabled = type == PaymentType.Cash;
            _pad.Opacity = type == PaymentType.Cash ? 1 : 0.5;
            _fiscal.IsEnabled = type != PaymentType.Invoice;
            // An invoice always turns the fiscal box off and locks it. Switching from an invoice
            // to another method turns it back on.
            if (type == PaymentType.Invoice) _fiscal.IsChecked = false;
            else if (wasInvoice) _fiscal.IsChecked = true;
            Show();
        }

        private void Press(string key)
        {
            Disarm();
            if (_type != PaymentType.Cash) return;
            switch (key)
            {
                case "Влез": _ = AcceptAsync(); return;
                // Backspace drops the last character and does nothing on empty input.
                case "⌫": _typed = _typed.Length > 0 ? _typed[..^1] : string.Empty; break;
                case ",":
                    // Only one comma is allowed, and the input stays under 9 characters. A comma
                    // on empty input becomes "0,".
                    if (!_typed.Contains(',') && _typed.Length < 9)
                        _typed = (_typed.Length == 0 ? "0" : _typed) + ",";
                    break;
                default:
                    if (_typed.Length < 9) _typed += key;
                    break;
                }
            Show();
        }

        private void Show()
        {
            // Text that cannot be parsed counts as 0 received, so the change is computed against
            // zero.
            decimal received = PaymentRules.TryParse(_typed, out decimal d) ? d : 0;
            bool cash = _type == PaymentType.Cash;
            // При дел картичка сето внесено и бројчаникот го следат остатокот, не целата сметка.
            decimal collect = PaymentRules.ToCollect(Due, _request.WholeDenars);
            // Cash shows the rounded amount still due, while card and invoice show the exact bill.
            _big.Text = Money(cash ? collect : _request.Amount);
            _rounding.Text = cash
                ? $"Сума: {Money(Due)}  ·  заокружено: {Money(collect)}"
                : "Точниот износ — без заокружување";
            _split.IsVisible = _cardPart > 0;
            _split.Text = $"Картичка {Money(_cardPart)}  ·  во готово остануваат {Money(Due)}";
            _splitKey.Kind = _cardPart > 0 ? TapKind.Accent : TapKind.Neutral;
            _splitKey.Label = _cardPart > 0 ? "✓ Дел картичка" : "Дел картичка";
            if (_exactKey is not null) _exactKey.Label = $"Точно {Money(collect)}";
            _received.Text = _typed;
            // The change uses the active method and the remaining Due, so with a card part it is
            // worked out against the cash share only.
            _change.Text = Money(PaymentRules.Change(_type, Due, received, _request.WholeDenars));
        }

        /// <summary>
        /// Брзите копчиња. Копче со апоен на првиот допир само го прикажува
        /// кусурот („Плати · кусур …“), а наплатата станува со вториот.
        /// </summary>
        private Task QuickAsync(Tap key, PaymentType type, decimal? given)
        {
            // First tap on a banknote key: switch to cash, fill the received field with the note
            // and show the change on the key. Nothing is charged yet.
            if (given is { } money && !ReferenceEquals(_armed, key))
            {
                Apply(PaymentType.Cash);
                // The "0" format writes the amount with no decimals. For example, a note of 500
                // becomes "500".
                _typed = money.ToString("0", CultureInfo.InvariantCulture);
                Show();
                // Disarm first so that any other armed key goes back to normal before this one is
                // marked.
                Disarm();
                _armed = key;
                key.Label = $"Плати · кусур {Money(PaymentRules.Change(PaymentType.Cash, Due, money, _request.WholeDenars))}";
                key.Kind = TapKind.Accent;
                return Task.CompletedTask;
            }

            // Reached on the second tap of an armed key, or on any key without a banknote value.
            // The exact and card keys leave _typed empty before accepting.
            Apply(type);
            _typed = given?.ToString("0", CultureInfo.InvariantCulture) ?? string.Empty;
            Show();
            return AcceptAsync();
        }

        private void Disarm()
        {
            foreach (var (k, t) in _notes)
            {
                k.Label = t;
                k.Kind = TapKind.Neutral;
            }
            _armed = null;
        }

        private Tap? _exactKey;

        /// <summary>
        /// Toggles the split. A tap while a card part is set removes it. Otherwise the typed amount
        /// becomes the card part.
        /// </summary>
        private async Task SplitAsync()
        {
            Disarm();
            // Пак допир го крева.
            if (_cardPart > 0)
            {
                _cardPart = 0;
                Show();
                return;
            }
            if (!PaymentRules.TryParse(_typed, out decimal part) || part <= 0)
            {
                await DialogLayer.Current.ShowAsync(new MessageDialog(
                    "Внесете колку се плаќа со картичка, па допрете „Дел картичка“."));
                return;
            }
            // The card part must be smaller than the whole bill. Paying the full amount by card
            // goes through the Card method instead.
            if (part >= _request.Amount)
            {
                await DialogLayer.Current.ShowAsync(new MessageDialog(
                    "Делот со картичка мора да е помал од сметката. За цела сметка со картичка — „Картичка“."));
                return;
            }
            _cardPart = part;
            // The field is cleared so the cashier can then type the cash received against the
            // smaller Due.
            _typed = string.Empty;
            Apply(PaymentType.Cash);
        }

        private async Task AcceptAsync()
        {
            string failure = string.Empty;
            // With a card part set, the split is composed from the full amount and the card part.
            // Otherwise the chosen method is composed alone. A null answer means failure, and
            // failure then holds the message to show.
            PaymentAnswer? answer = _cardPart > 0
                ? PaymentRules.ComposeSplit(_request.Amount, _cardPart, _typed, _fiscal.IsChecked == true, _request.WholeDenars, out failure)
                : PaymentRules.Compose(_type, _request.Amount, _typed, _fiscal.IsChecked == true, _request.WholeDenars, out failure);
            if (answer is not null)
            {
                Close(answer);
                return;
            }
            await DialogLayer.Current.ShowAsync(new MessageDialog(failure));
            // After a failure, input above 9999999 is cleared so the cashier does not have to
            // erase it digit by digit.
            if (PaymentRules.TryParse(_typed, out decimal ready) && ready > 9999999m)
            {
                _typed = string.Empty;
                Show();
            }
        }

        public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
        {
            switch (key)
            {
                // F1 to F4 and F12 match the captions on the method, split and Pay buttons.
                case Key.F1: ChooseAsync(PaymentType.Cash); return true;
                case Key.F2: ChooseAsync(PaymentType.Card); return true;
                case Key.F3: ChooseAsync(PaymentType.Invoice); return true;
                case Key.F4: SplitAsync(); return true;
                case Key.F12: AcceptAsync(); return true;
            }
            // Keys the keypad can map are sent through Press, the same path as on-screen taps. Any
            // other key goes to the base dialog.
            string? digit = Keypad.FromKey(key);
            if (digit is not null) { Press(digit); return true; }
            return base.OnKey(key, modifiers);
        }

        private static string Money(decimal amount) => MoneyText.Format(amount);
    }
}
