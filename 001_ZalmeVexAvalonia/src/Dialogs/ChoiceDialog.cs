using Avalonia.Controls;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// A caption over a column of choices: a tap closes with the choice's key, Откажи and Escape with
/// null. A choice that is not enabled is shown but cannot be tapped.
/// </summary>
public sealed class ChoiceDialog : Dialog<string>
{
    public ChoiceDialog(string caption, IReadOnlyList<DialogChoice> choices) : base(width: 480)
    {
        ArgumentNullException.ThrowIfNull(choices);
        var list = new StackPanel { Spacing = 8 };
        foreach (var choice in choices)
        {
            var tap = new Tap(choice.Label) { Height = 56, Enabled = choice.Enabled };
            var key = choice.Key;
            tap.Click += (_, _) => Close(key);
            list.Children.Add(tap);
        }
        var cancel = new Tap("Откажи", "Esc", TapKind.Ghost) { Height = 56 };
        cancel.Click += (_, _) => Close(null);
        var scroll = new ScrollViewer { Content = list };
        Child = new StackPanel { Spacing = 14, Children = { Caption(caption), scroll, cancel } };
    }
}
