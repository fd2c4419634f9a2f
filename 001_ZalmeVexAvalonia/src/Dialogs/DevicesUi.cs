using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Building blocks for the devices editor: stacked caption-and-field pairs and
/// a line for what the last step said.
/// </summary>
internal static class DevicesUi
{
    /// <summary>
    /// Green for a message that is not a refusal; Show switches a line between this and red.
    /// </summary>
    public static readonly IBrush GoodInk = Ui.Brush("#1B5E20");

    public static TextBlock Label(string text, double size = 15) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Ui.Ink,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 4),
    };

    public static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 17,
        FontWeight = FontWeight.Bold,
        Foreground = Ui.Ink,
        Margin = new Thickness(0, 6, 0, 6),
    };

    /// <summary>
    /// A NaN width leaves the field sized by its layout; a number fixes it. A max length of 0 takes any length.
    /// </summary>
    public static TextBox Field(double width = double.NaN, string? placeholder = null, double size = 17, int maxLength = 0) => new()
    {
        Width = width,
        MaxLength = maxLength,
        FontSize = size,
        Height = 46,
        PlaceholderText = placeholder,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    public static StackPanel Captioned(string caption, Control field)
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(Label(caption));
        panel.Children.Add(field);
        return panel;
    }

    /// <summary>
    /// The spacing comes first because a params array must be the last parameter, so callers pass
    /// it before the children.
    /// </summary>
    public static StackPanel Row(double spacing = 10, params Control[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var child in children) { row.Children.Add(child); }
        return row;
    }

    /// <summary>What the last click on this dialog said — red when it refused.</summary>
    public static TextBlock StateLine() => new()
    {
        FontSize = 15,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 22,
        Foreground = GoodInk,
    };

    /// <summary>
    /// The same line is reused for each step, so both text and colour are replaced each time.
    /// </summary>
    public static void Show(TextBlock line, SetupMessage message)
    {
        line.Text = message.Text;
        line.Foreground = message.Bad ? Ui.Red : GoodInk;
    }

    /// <summary>A button whose click runs an asynchronous action.</summary>
    public static Tap Button(string text, Func<Task> action, TapKind kind = TapKind.Normal,
        double width = 190, double height = 56, IBrush? colour = null)
    {
        var tap = new Tap(text, kind: kind, colour: colour) { Width = width, Height = height };
        // The handler is async void in effect: an exception from the action is not returned to the
        // caller of Button.
        tap.Click += async (_, _) => await action();
        return tap;
    }
}
