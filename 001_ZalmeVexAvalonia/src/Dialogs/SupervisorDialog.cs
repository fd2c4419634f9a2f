/*
 * Keypad dialogs for a till. SupervisorDialog collects a PIN, typed on the keypad or swept through
 * a LoginKeyReader, and has LoginService confirm it; it closes with the user only when that user
 * is accepted, and for a take-over only when TableAccess also approves. NumberDialog builds a
 * signed decimal from key presses, keeping the digits as a comma string and the sign as a flag,
 * and closes with a NumberAnswer only inside its bounds. TextDialog returns trimmed text after an
 * optional async check. BillListFrame sizes and frames list windows, and each dialog's _busy flag
 * drops input while an awaited confirmation or check runs.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// One answer of NumberDialog: the number as typed and, when offered, the
/// ticked option.
public sealed record NumberAnswer(decimal Value, bool Option);

/// <summary>
/// Asks for the PIN of a supervisor (or of a user), typed on the keypad or
/// swept as a login key. For a table take-over the confirming user must also
/// be allowed to approve it for the cashier <paramref name="ownerUserId"/>.
/// </summary>
public sealed class SupervisorDialog : Dialog<UserInfo>
{
    private readonly LoginService _login;
    private readonly PinRule _rule;
    private readonly long _ownerUserId;
    private readonly TextBlock _pin;
    private readonly TextBlock _caption;
    private readonly string _ask;
    /// <summary>
    /// Every typed character goes to this reader with the current tick count; only a non-null
    /// result from Feed counts as a finished key sweep.
    /// </summary>
    private readonly LoginKeyReader _reader = new();
    /// <summary>
    /// The PIN typed on the keypad, at most 8 characters; it is only ever shown as dots.
    /// </summary>
    private string _digits = string.Empty;
    /// <summary>
    /// Set while a confirmation is awaited, so that both PressAsync and ConfirmAsync return early
    /// instead of starting a second call.
    /// </summary>
    private bool _busy;

    public SupervisorDialog(LoginService login, string caption,
        PinRule rule = PinRule.Supervisor, long ownerUserId = 0) : base(width: 420)
    {
        _login = login;
        _rule = rule;
        _ownerUserId = ownerUserId;
        _ask = caption;
        _caption = Caption(caption);
        _pin = new TextBlock { FontSize = 30, LetterSpacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Ui.Ink };

        StackPanel body = new() { Spacing = 12 };
        body.Children.Add(_caption);
        body.Children.Add(new Border { Height = 62, BorderBrush = Ui.Brush("#3A4450"), BorderThickness = new(1), Child = _pin });
        Keypad pad = new(Keypad.Pin, rowHeight: 66); pad.Pressed += key => PressAsync(key);
        body.Children.Add(pad);
        Tap no = new("Откажи", kind: TapKind.Ghost, fontSize: 17) { Height = 60, Margin = new(4, 14, 4, 0) };
        no.Click += (_, _) => Close(null);
        body.Children.Add(no);
        Child = body;
    }

    /// <summary>The confirmation is a key of the keyboard, like a login sweep.</summary>
    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Keyboard keys become sweep characters: D7 or NumPad7 gives '7', the letter C gives 'C',
        // and Tab or Enter gives '\r'; any other key gives null.
        char? typed = key switch
        {
            >= Key.D0 and <= Key.D9 => (char)('0' + (key - Key.D0)),
            >= Key.NumPad0 and <= Key.NumPad9 => (char)('0' + (key - Key.NumPad0)),
            >= Key.A and <= Key.Z => (char)('A' + (key - Key.A)),
            Key.Tab or Key.Enter => '\r',
            _ => null
        };
        // ConfirmAsync is started but not awaited, so OnKey returns true at once while the key
        // check runs.
        if (typed is { } c && _reader.Feed(c, Environment.TickCount64) is { } code)
        {
            ConfirmAsync(() => _rule == PinRule.Supervisor
                ? _login.ConfirmSupervisorKeyAsync(code)
                : _login.ConfirmUserKeyAsync(code));
            return true;
        }
        // Keys with no keypad meaning, and the comma, fall through here. Letters are swallowed so
        // that half a sweep never reaches the base handler, and other keys go on to base. Mapped
        // keys start PressAsync without awaiting it and report the key as handled.
        return Keypad.FromKey(key) switch
        {
            null or "," => key is >= Key.A and <= Key.Z || base.OnKey(key, modifiers),
            var pressed => (PressAsync(pressed), true).Item2
        };
    }

    private async Task PressAsync(string key)
    {
        if (_busy)
            return;
        // Backspace on an empty PIN leaves it empty.
        if (key == "⌫")
            _digits = _digits.Length == 0 ? string.Empty : _digits[..^1];
        else if (key == "Влез")
        {
            // Влез with nothing typed does nothing, and no refusal is shown.
            if (_digits.Length == 0)
                return;
            // Captures the PIN for the lambda, since ConfirmAsync empties _digits after the
            // answer.
            var pin = _digits;
            await ConfirmAsync(() => _rule == PinRule.Supervisor
                ? _login.ConfirmSupervisorAsync(pin)
                : _login.ConfirmUserAsync(pin));
            return;
        }
        else if (_digits.Length < 8)
        {
            _digits += key;
            // Typing again is the first answer to a refusal: delete, retry.
            _caption.Text = _ask;
            _caption.Foreground = Ui.Ink;
        }
        _pin.Text = new string('●', _digits.Length);
    }

    /// <summary>
    /// Runs one confirmation call and either closes with the user or writes the reason for refusal
    /// into the caption. If confirm throws, finally still clears _busy, but the display is not
    /// emptied.
    /// </summary>
    private async Task ConfirmAsync(Func<Task<UserInfo?>> confirm)
    {
        if (_busy)
            return;
        _busy = true;
        try
        {
            var user = await confirm();
            // Every answer empties the display; the next try starts afresh.
            _digits = string.Empty;
            _pin.Text = string.Empty;
            // A take-over stands only when the confirming user may approve it.
            if (user is not null
                && (_rule != PinRule.TakeOver || TableAccess.MayApproveTakeOver(user, _ownerUserId)))
            {
                Close(user);
                return;
            }
            // Say why the PIN is not accepted instead of only 'please retry'.
            _caption.Text = user is null
                ? _login.RefusalText
                  ?? (_rule == PinRule.Supervisor
                      ? "Тој ПИН не е на супервизор. Обидете се повторно."
                      : "Погрешен ПИН. Обидете се повторно.")
                : "Масата ја предава келнерот што ја води, или супервизор";
            _caption.Foreground = Ui.Red;
        }
        finally { _busy = false; }
    }
}

/// <summary>
/// A number typed on a keypad: digits and a comma, C, −, and Влез refused
/// unless the number lies between the allowed minimum and maximum.
/// </summary>
public sealed class NumberDialog : Dialog<NumberAnswer>
{
    private readonly decimal _minimum;
    private readonly decimal _maximum;
    private readonly TextBlock _value;
    private readonly TextBlock _problem;
    private readonly CheckBox? _option;
    /// <summary>
    /// Digits with at most one comma, without a sign; the sign lives in _negative.
    /// </summary>
    private string _typed;
    /// <summary>
    /// True until the first press; the first key other than Влез or − replaces the starting value
    /// instead of extending it.
    /// </summary>
    private bool _fresh = true;
    private bool _negative;

    public NumberDialog(string caption, decimal value = 0,
        decimal minimum = decimal.MinValue, decimal maximum = decimal.MaxValue, string? option = null)
        : base(width: 440)
    {
        _minimum = minimum;
        _maximum = maximum;
        _negative = value < 0;
        // Opened with -2.5, the dialog shows "−2,5": _negative is true and _typed is "2,5". The
        // format keeps three decimals, so 1.23456 gives "1,235". Zero starts empty and is shown as
        // "0".
        _typed = value == 0 ? string.Empty : Math.Abs(value).ToString("0.###",
            System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        _value = new TextBlock
        {
            FontSize = 32, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center, Margin = new(14, 0), Foreground = Ui.Ink
        };
        _problem = new TextBlock
        {
            FontSize = 14, Foreground = Ui.Red, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap
        };
        StackPanel body = new() { Spacing = 12 };
        body.Children.Add(Caption(caption));
        body.Children.Add(new Border { Height = 62, BorderBrush = Ui.Brush("#3A4450"), BorderThickness = new(1), Child = _value });
        body.Children.Add(_problem);
        Keypad pad = new(Keypad.Pin, rowHeight: 62);
        pad.Pressed += Press;
        body.Children.Add(pad);
        // Comma, C and Откажи in one row, the last column a little wider.
        Grid bottomRow = new() { ColumnDefinitions = new("*,*,1.12*"), Height = 64 };
        Tap comma = new(",", fontSize: 22) { Margin = new(4) };
        comma.Click += (_, _) => Press(",");
        Tap clear = new("C", fontSize: 22) { Margin = new(4) };
        clear.Click += (_, _) => Press("C");
        Tap no = new("Откажи", kind: TapKind.Ghost, fontSize: 17) { Margin = new(4) };
        no.Click += (_, _) => Close(null);

        Grid.SetColumn(clear, 1);
        Grid.SetColumn(no, 2);
        bottomRow.Children.Add(comma);
        bottomRow.Children.Add(clear);
        bottomRow.Children.Add(no);
        body.Children.Add(bottomRow);
        if (option is not null)
        {
            // An option to tick along with the answer.
            _option = new CheckBox { Content = option, FontSize = 15, Margin = new(4, 4, 0, 0) };
            body.Children.Add(_option);
        }
        Child = body;
        // Paints the starting value before any key is pressed.
        Show();
    }

    private void Press(string key)
    {
        _problem.Text = string.Empty;
        // Opened with 15, pressing 7 gives "7", not "157". Pressing − first keeps 15 and flips its
        // sign. Any press clears _fresh.
        if (_fresh && key is not ("Влез" or "−"))
        {
            _typed = string.Empty;
            _negative = false;
        }
        _fresh = false;
        switch (key)
        {
            case "Влез":
                Accept();
                return;
            case "⌫":
                _typed = _typed.Length == 0 ? string.Empty : _typed[..^1];
                break;
            case "C":
                _typed = string.Empty;
                _negative = false;
                break;
            case "−":
                _negative = !_negative;
                break;
            case ",":
                // A second comma is ignored, and a comma on an empty value becomes "0,".
                if (!_typed.Contains(','))
                    _typed = (_typed.Length == 0 ? "0" : _typed) + ",";
                break;
            default:
                // The limit counts the comma, so 12 characters in all.
                if (_typed.Length < 12)
                    _typed += key;
                break;
        }

        Show();
    }

    /// <summary>
    /// Turns the comma back into a point and parses invariantly, with no sign allowed in the text;
    /// the sign is applied afterwards. An empty value, or one that fails to parse, counts as 0.
    /// </summary>
    private decimal Value => decimal.TryParse(_typed.Replace(',', '.'),
        System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value)
        ? (_negative ? -value : value) : 0;

    private void Show()
    {
        _value.Text = (_negative ? "−" : string.Empty) + (_typed.Length == 0 ? "0" : _typed);
    }

    private void Accept()
    {
        var value = Value;
        // Out of range: beep and name the bounds, and the dialog stays open for another try.
        if (value < _minimum || value > _maximum)
        {
            Beep.Play();
            _problem.Text = $"Од {_minimum.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} до {_maximum.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}.";
            return;
        }

        // Option is false when no checkbox was offered or it is not ticked.
        Close(new(value, _option?.IsChecked ?? false));
    }

    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Physical keys that match a keypad key are handled exactly as taps.
        var code = Keypad.FromKey(key);
        if (code is not null)
        {
            Press(code);
            return true;
        }
        // '-' on the top row or the numeric keypad toggles the sign.
        if ((key == Key.OemMinus || key == Key.Subtract) && _minimum < 0)
        {
            Press("−");
            return true;
        }
        return base.OnKey(key, modifiers);
    }
}

/// <summary>
/// A free-text note: the trimmed text goes back, Откажи backs away with null.
/// An optional check may refuse the text and say why.
/// </summary>
public sealed class TextDialog : Dialog<string>
{
    private readonly TextBox _box;
    private readonly bool _allowEmpty;
    private readonly TextBlock _problem;
    /// <summary>
    /// Gets the trimmed text and returns null to accept it, or a message that refuses it.
    /// </summary>
    private readonly Func<string, Task<string?>>? _check;
    /// <summary>
    /// Set while _check is awaited, so that a second Enter is ignored.
    /// </summary>
    private bool _busy;

    public TextDialog(string title, string caption, string value = "", int maxLength = 100, bool allowEmpty = false,
        Func<string, Task<string?>>? check = null, IReadOnlyList<string>? chips = null) : base(width: 560)
    {
        _allowEmpty = allowEmpty;
        _check = check;
        _box = new TextBox { Text = value, MaxLength = maxLength, FontSize = 18, Height = 48 };
        _problem = new TextBlock { FontSize = 14, Foreground = Ui.Red, TextWrapping = TextWrapping.Wrap };
        StackPanel body = new() { Spacing = 12 };
        body.Children.Add(Caption(title, 20));
        body.Children.Add(Ui.Text(caption, 15, Ui.Muted));
        body.Children.Add(_box);
        body.Children.Add(_problem);
        if (chips is { Count: > 0 })
        {
            // A ready phrase is added to the end of the note.
            WrapPanel row = new();
            foreach (var chip in chips)
            {
                Tap tap = new(chip, fontSize: 15) { Height = 44, Margin = new(0, 0, 8, 8), Padding = new(10, 0) };
                // A chip on an empty or blank box becomes the whole text; otherwise it is appended
                // after a comma, so "no salt" plus chip "hot" gives "no salt, hot".
                tap.Click += (_, _) => _box.Text = string.IsNullOrWhiteSpace(_box.Text) ? chip : _box.Text.TrimEnd() + ", " + chip;
                row.Children.Add(tap);
            }
            body.Children.Add(row);
        }
        Tap no = new("Откажи", "Esc", TapKind.Ghost) { Width = 170, Height = 56 };
        no.Click += (_, _) => Close(null);
        Tap ok = new("Во ред", "Enter", TapKind.Primary) { Width = 200, Height = 56 };
        ok.Click += (_, _) => _ = AcceptAsync();
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { no, ok } });
        Child = body;
        // Focus and a full selection on showing let typing replace the starting value at once.
        _box.AttachedToVisualTree += (_, _) => { _box.Focus(); _box.SelectAll(); };
    }

    private async Task AcceptAsync()
    {
        // Whitespace-only text trims to empty, which is refused unless allowEmpty is set.
        var value = (_box.Text ?? string.Empty).Trim();
        if ((value.Length == 0 && !_allowEmpty) || _busy)
        {
            // A busy enter is the same void as an empty one at rest.
            _box.Focus();
            return;
        }
        _busy = true;
        try
        {
            // On refusal the message is shown and the text is selected for retyping, and the
            // dialog stays open.
            if (_check is not null && await _check(value) is { } problem)
            {
                _problem.Text = problem;
                _box.SelectAll();
                _box.Focus();
                return;
            }
        }
        finally { _busy = false; }
        // Runs after finally, so _busy is already cleared when the dialog closes.
        Close(value);
    }

    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Enter starts AcceptAsync without awaiting it; every other key goes to the base handler.
        if (key == Key.Enter)
        {
            _ = AcceptAsync();
            return true;
        }
        return base.OnKey(key, modifiers);
    }
}

/// <summary>The framing the till's list windows share.</summary>
internal static class BillListFrame
{
    /// <summary>
    /// Wanted 900 in a 720-high window gives 620; with no main window the cap is 668.
    /// </summary>
    public static double FitHeight(double wanted)
    {
        // Never taller than the main window less 100 (768 when there is none).
        return Math.Min(wanted, (MainWindow.Current?.Bounds.Height ?? 768) - 100);
    }

    /// <summary>The framing every list window shares: title on top, buttons at
    /// the bottom, the list between, in a border.</summary>
    public static DockPanel Build(Control title, Control list, Control? hint, Control buttons)
    {
        // Title and buttons are docked first; the hint, docked bottom after the buttons, sits just
        // above them. The bordered list is added last, so it fills the space that remains.
        DockPanel panel = new();
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(title);
        panel.Children.Add(buttons);
        if (hint is not null)
        {
            DockPanel.SetDock(hint, Dock.Bottom);
            panel.Children.Add(hint);
        }
        panel.Children.Add(new Border { BorderBrush = Ui.Line, BorderThickness = new(1), Child = list });
        return panel;
    }

    public static TextBlock Title(string text)
    {
        TextBlock title = Ui.Text(text, 20, Ui.Ink, FontWeight.Bold);
        // The bottom margin keeps the title apart from the list below it.
        title.Margin = new(0, 0, 0, 12);
        return title;
    }
}
