/*
 * Builds rows of Tap buttons from one of two fixed layouts and rebuilds them whenever the layout
 * or shift changes; each button passes its key string to Press. Press handles the mode keys
 * itself, then edits Target's text directly: it takes the selection, or the caret as an empty
 * range, replaces it with the typed text and puts the caret after the insertion. Enter in a
 * single-line box is raised as a key press instead of being inserted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ZalmeVex.Avalonia.Controls;

/// <summary>
/// The on-screen keyboard of a touch till: Macedonian Cyrillic, or Latin, with digits above.
/// It types into <see cref="Target"/> at the caret, over any selection, as a real keyboard
/// would; "Сокриј" asks the owner to put it away.
/// </summary>
public sealed class TouchKeyboard : Border
{
    /// <summary>
    /// Press and Row compare key strings against these constants, so a layout must use the
    /// constants rather than retyped symbols.
    /// </summary>
    private const string Back = "⌫", Shift = "⇧", Latin = "ABC", Cyrillic = "АБВ", Space = "␣", Enter = "Влез", Hide = "Сокриј";

    private static readonly string[][] CyrillicRows =
    [
        ["1", "2", "3", "4", "5", "6", "7", "8", "9", "0", Back],
        ["љ", "њ", "е", "р", "т", "ѕ", "у", "и", "о", "п", "ш", "ѓ"],
        ["а", "с", "д", "ф", "г", "х", "ј", "к", "л", "ч", "ќ", "ж"],
        [Shift, "з", "џ", "ц", "в", "б", "н", "м", ",", ".", "-", Enter],
    ];

    private static readonly string[][] LatinRows =
    [
        ["1", "2", "3", "4", "5", "6", "7", "8", "9", "0", Back],
        ["q", "w", "e", "r", "t", "y", "u", "i", "o", "p", "@"],
        ["a", "s", "d", "f", "g", "h", "j", "k", "l", ":", "/"],
        [Shift, "z", "x", "c", "v", "b", "n", "m", ",", ".", "-", Enter],
    ];

    private readonly StackPanel _rows = new() { Spacing = 4 };
    private bool _latin, _shift;

    /// <summary>The keyboard has been put away by its own key.</summary>
    public event Action? Hidden;

    /// <summary>The box the keys type into; null types nowhere.</summary>
    public TextBox? Target { get; set; }

    public TouchKeyboard()
    {
        Height = 300;
        Background = Ui.Brush("#2B3542");
        Padding = new Thickness(8);
        Child = _rows;
        Build();
    }

    private void Press(string key)
    {
        switch (key)
        {
            case Hide: Hidden?.Invoke(); return;
            // A rebuild is needed because the key labels show the shift state.
            case Shift: _shift = !_shift; Build(); return;
            case Latin or Cyrillic: _latin = key == Latin; Build(); return;
        }
        if (Target is not { } box) return;
        var text = box.Text ?? string.Empty;
        // SelectionStart can lie past SelectionEnd when text is selected backwards, so the range
        // is ordered first. With no selection the caret is clamped to the text, so a caret at 7 in
        // a four-letter text becomes 4.
        var start = Math.Min(box.SelectionStart, box.SelectionEnd);
        var end = Math.Max(box.SelectionStart, box.SelectionEnd);
        if (start == end) start = end = Math.Clamp(box.CaretIndex, 0, text.Length);
        switch (key)
        {
            case Back:
                // Backspace takes the selection, or else the letter before the caret.
                if (start == end && start > 0) start--;
                Put(box, text, start, end, string.Empty);
                return;
            // A box that takes no returns gets a KeyDown Enter, so its handlers act as if a real
            // key were pressed. A multi-line box falls through and gets a new line.
            case Enter when !box.AcceptsReturn:
                box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter, Source = box });
                return;
        }
        var typed = key switch { Space => " ", Enter => Environment.NewLine, _ => _shift ? key.ToUpperInvariant() : key };
        // With MaxLength 10 and ten letters typed, replacing a two-letter selection with one key
        // gives 9 and is allowed. With no selection it would give 11, so the key is dropped.
        if (box.MaxLength > 0 && text.Length - (end - start) + typed.Length > box.MaxLength) return;
        Put(box, text, start, end, typed);
        // Shift holds for one letter only.
        if (_shift) { _shift = false; Build(); }
    }

    private static void Put(TextBox box, string text, int start, int end, string typed)
    {
        box.Text = text[..start] + typed + text[end..];
        box.SelectionStart = box.SelectionEnd = box.CaretIndex = start + typed.Length;
    }

    private void Build()
    {
        _rows.Children.Clear();
        foreach (var row in _latin ? LatinRows : CyrillicRows)
            _rows.Children.Add(Row(row));
        _rows.Children.Add(Row([_latin ? Cyrillic : Latin, Space, Hide]));
    }

    private UniformGrid Row(IReadOnlyList<string> keys)
    {
        var grid = new UniformGrid { Rows = 1, Columns = keys.Count, Height = 52 };
        foreach (var key in keys)
        {
            // Only single characters are raised. Labels such as "Влез" or "ABC" stay as they are.
            var label = key.Length == 1 && _shift ? key.ToUpperInvariant() : key;
            var kind = key is Hide or Enter ? TapKind.Primary : key.Length > 1 || key is Shift or Back ? TapKind.Dark : TapKind.Normal;
            var tap = new Tap(label, kind: kind, fontSize: 20) { Margin = new Thickness(2) };
            tap.Click += (_, _) => Press(key);
            grid.Children.Add(tap);
        }
        return grid;
    }
}
