using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using ZalmeVex.Avalonia.Controls;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// A message with one button, or a question when <c>yes</c> is given: the yes button closes with
/// "yes", Откажи and Escape with null. <c>dangerous</c> paints the yes button red; a question
/// that is not <c>cancelable</c> takes no Escape and is answered with a button.
/// </summary>
public sealed class MessageDialog : Dialog<string>
{
    private readonly string _answer;
    private readonly bool _cancelable;

    public MessageDialog(string text, string? yes = null, bool dangerous = false, bool cancelable = true) : base(width: 520)
    {
        _cancelable = cancelable;
        _answer = yes is null ? "ok" : "yes";
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center,
        };
        if (yes is not null)
        {
            var no = new Tap("Откажи", "Esc", TapKind.Ghost) { Width = 180, Height = 56 };
            no.Click += (_, _) => Close(null);
            buttons.Children.Add(no);
        }
        var ok = new Tap(yes ?? "Во ред", "Enter", dangerous ? TapKind.Danger : TapKind.Primary) { Width = 200, Height = 56 };
        ok.Click += (_, _) => Close(_answer);
        buttons.Children.Add(ok);
        Child = new StackPanel { Spacing = 22, Children = { Caption(text), buttons } };
    }

    /// <summary>Enter answers as the main button does.</summary>
    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        if (key is not (Key.Enter or Key.Return))
            return _cancelable ? base.OnKey(key, modifiers) : key == Key.Escape;
        Close(_answer);
        return true;
    }
}
