/*
 * Static factories build the controls that the system pages share: text lines, inputs, buttons,
 * labelled rows, message bands and scroll viewers, plus a clipboard helper. Each call returns a
 * new control, so callers never share instances. Band and Say work as a pair: Band wraps a
 * TextBlock, and Say later casts the band's child back to that TextBlock to set the text and
 * colour.
 */
using ZalmeVex.Avalonia.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Црта за страниците на Систем: тие ги делат овие елементи и добиваат ист изглед.
/// </summary>
internal static class SystemTabUi
{
    /// <summary>
    /// The migration wizard uses this brush to mark weak candidates.
    /// </summary>
    public static readonly IBrush Warning = Ui.Brush("#B26A00");

    public static TextBlock Heading(string text) => new()
    {
        Text = text, FontSize = 18, FontWeight = FontWeight.Bold,
        Foreground = Ui.Ink, Margin = new Thickness(0, 10, 0, 6), TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The migration wizard calls this at size 15 for its step hint.
    /// </summary>
    public static TextBlock Hint(string text, double size = 14) => new()
    {
        Text = text, FontSize = size, Foreground = Ui.Muted,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6),
    };

    public static TextBlock Line(string text = "", double size = 15, IBrush? brush = null) => new()
    {
        Text = text, FontSize = size, Foreground = brush ?? Ui.Ink,
        TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <param name="width">
    /// <c>NaN</c> го шири полето по целата ширина; инаку полето ја има дадената ширина и стои лево.
    /// </param>
    public static TextBox Box(string placeholder = "", double width = double.NaN) => new()
    {
        PlaceholderText = placeholder,
        FontSize = 16, Height = 44, Width = width,
        VerticalContentAlignment = VerticalAlignment.Center,
        HorizontalAlignment = double.IsNaN(width) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
    };

    public static CheckBox Check(string text) => new()
    {
        Content = text, FontSize = 15, MinHeight = 40,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    public static Tap Button(string text, TapKind kind = TapKind.Neutral, double width = 220, double height = 52) => new(text, null, kind, null, 15)
    { Width = width, Height = height };

    /// <summary>Хоризонтален ред копчиња.</summary>
    public static StackPanel Buttons(params Control[] buttons)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 4) };
        foreach (var button in buttons) row.Children.Add(button);
        return row;
    }

    /// <summary>Ред: ознака со дадена ширина, па контролата до неа.</summary>
    public static Grid Field(string caption, Control control, double captionWidth = 170)
    {
        // A captionWidth of 170 gives the definition "170,*", a fixed caption column next to a
        // column that takes the rest of the width.
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions($"{captionWidth},*"), Margin = new Thickness(0, 4) };
        // The caption has no column set, so it lands in column 0.
        row.Children.Add(Line(caption, 15, Ui.Muted));
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    /// <summary>Лента за порака; <see cref="Say"/> ја пишува и ја обојува.</summary>
    public static Border Band(TextBlock text) => new() { Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(4), Child = text, Margin = new Thickness(0, 4) };

    public static void Say(Border band, string text, IBrush colour)
    {
        // The cast throws if the band's child is not a TextBlock, as Band creates one.
        TextBlock line = (TextBlock)band.Child!;
        line.Text = text;
        line.Foreground = colour;
        // The background repeats the text colour at alpha 22 of 255, so #B26A00 gives
        // ARGB(22,178,106,0), a faint tint; a brush that is not solid clears the background.
        band.Background = colour is ISolidColorBrush c ? new SolidColorBrush(Color.FromArgb(22, c.Color.R, c.Color.G, c.Color.B)) : null;
    }

    /// <summary>
    /// Turning off horizontal scrolling keeps wrapping text at the viewer's width instead of
    /// letting it grow sideways.
    /// </summary>
    public static ScrollViewer Scroll(Control content) => new() { Content = content, HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

    /// <summary>Го копира текстот во таблата со исечоци; враќа <c>false</c> ако не успее.</summary>
    public static async Task<bool> CopyAsync(Control from, string text)
    {
        try
        {
            // A control outside any top level yields no clipboard, so the method returns false.
            var clipboard = TopLevel.GetTopLevel(from)?.Clipboard;
            if (clipboard is not null) { await clipboard.SetTextAsync(text); return true; }
        }
        catch (Exception error) when (error is InvalidOperationException or System.Runtime.InteropServices.ExternalException) { }
        return false;
    }
}
