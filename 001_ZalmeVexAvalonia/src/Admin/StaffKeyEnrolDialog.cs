/*
 * Fills a login-key enrolment dialog from a reader that types like a keyboard. Keys that map to
 * digits or letters go to a LoginKeyReader with millisecond timestamps. Tab or Enter feeds a
 * carriage return, and the dialog closes with any code that comes back. A 100 ms timer also
 * flushes reads that stop without a terminator. Escape cancels only when the reader is not in the
 * middle of a burst.
 */
using avaloniaTimer = global::Avalonia.Threading.DispatcherTimer;
using Avalonia.Controls;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// Captures one enrolment token as keyboard-wedge text plus partial-read flush.
public sealed class StaffKeyEnrolDialog : Dialog<string>
{
    /// <summary>
    /// The handle of the repeating flush timer. Disposing it when the dialog closes stops the
    /// ticks.
    /// </summary>
    readonly IDisposable _quiet;
    readonly LoginKeyReader _reader = new();

    public StaffKeyEnrolDialog(string caption = "Допри го клучот или картичката на читачот…") : base(width: 460)
    {
        var body = new StackPanel { Spacing = 24 };
        body.Children.Add(Caption("Клуч / картичка", 15));
        var prompt = Caption(caption, 19);
        prompt.MinHeight = 90;
        prompt.Margin = new global::Avalonia.Thickness(0, 10, 0, 0);
        body.Children.Add(prompt);
        var cancel = new Tap("Откажи", null, TapKind.Default, null, 17) { Height = 56 };
        cancel.Click += (_, _) => Close(null);
        body.Children.Add(cancel);
        Child = body;
        // Returning true keeps the timer ticking, and it stops only when disposed.
        _quiet = avaloniaTimer.Run(() =>
        {
            var token = _reader.Flush(Environment.TickCount64);
            if (token != null) Close(token);
            return true;
        }, TimeSpan.FromMilliseconds(100));
        Closed += _quiet.Dispose;
    }

    public override bool OnKey(global::Avalonia.Input.Key key, global::Avalonia.Input.KeyModifiers modifiers = global::Avalonia.Input.KeyModifiers.None)
    {
        var now = Environment.TickCount64;
        // During a burst, Escape falls through and is swallowed, because Character maps it to
        // null.
        if (key == global::Avalonia.Input.Key.Escape && !_reader.InBurst(now))
            return base.OnKey(key, modifiers);
        // Tab and Enter both end a read as a carriage return.
        if (key is global::Avalonia.Input.Key.Tab or global::Avalonia.Input.Key.Enter)
        {
            if (_reader.Feed('\r', now) is { } code) Close(code);
            return true;
        }

        if (Character(key) is { } character) _reader.Feed(character, now);
        // Every other key is consumed, so stray keys never reach the base dialog handling.
        return true;
    }

    /// <summary>
    /// Maps the top-row and numpad digits to '0' to '9', and A to Z to uppercase letters whatever
    /// the Shift state. For example, NumPad7 gives '7' and Key.C gives 'C'. Any other key gives
    /// null.
    /// </summary>
    static char? Character(global::Avalonia.Input.Key key) => key switch
    {
        >= global::Avalonia.Input.Key.D0 and <= global::Avalonia.Input.Key.D9
            => (char)('0' + (key - global::Avalonia.Input.Key.D0)),
        >= global::Avalonia.Input.Key.NumPad0 and <= global::Avalonia.Input.Key.NumPad9
            => (char)('0' + (key - global::Avalonia.Input.Key.NumPad0)),
        >= global::Avalonia.Input.Key.A and <= global::Avalonia.Input.Key.Z
            => (char)('A' + (key - global::Avalonia.Input.Key.A)),
        _ => null,
    };
}
