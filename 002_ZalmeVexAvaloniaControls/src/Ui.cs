/*
 * Builds the app's shared look: a fixed palette of solid brushes made once when the class first
 * loads, plus factories that return text blocks, tiles, check-box lines, money strings and
 * measured text with common defaults. Callers read the brushes directly and call the factories;
 * nothing else is stored.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
namespace ZalmeVex.Avalonia.Controls;

[SuppressMessage("Performance", "CA1861", Justification = "Intentional")]
[SuppressMessage("Naming", "CA1720", Justification = "Intentional")]
public static class Ui
{
    /// <summary>
    /// Card and Border reuse the White and Line instances, so they must stay after them; a field
    /// read before its initializer runs would be null.
    /// </summary>
    public static readonly IBrush
        Dark = Brush("#1F2A36"),
        Page = Brush("#EEF1F4"),
        Face = Brush("#F7F9FB"),
        Line = Brush("#D5DCE3"),
        Ink = Brush("#1B2430"),
        Muted = Brush("#5B6B7B"),
        Soft = Brush("#AAB6C3"),
        Blue = Brush("#1565C0"),
        Green = Brush("#2E7D32"),
        Red = Brush("#C62828"),
        Orange = Brush("#FF5A00"),
        White = Brushes.White,
        Card = White,
        Border = Line;
    /// <summary>
    /// Color.Parse throws on text it can't read, and a throw while these fields initialize leaves
    /// the whole class unusable.
    /// </summary>
    public static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
    public static FontFamily Serif => Fonts.Serif;
    /// <summary>
    /// A null color falls back to Ink.
    /// </summary>
    public static TextBlock Text(
        string text,
        double size,
        IBrush? color = null,
        FontWeight weight = FontWeight.Normal) =>
        new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = color ?? Ink,
            FontWeight = weight,
            VerticalAlignment = VerticalAlignment.Center,
        };
    /// <summary>A plain tile of the given size that runs <paramref name="click"/> with itself.</summary>
    public static Tap Button(string text, Action<Tap> click, double width = double.NaN, double height = double.NaN,
        TapKind kind = TapKind.Normal)
    {
        // NaN, the default for width and height, leaves that dimension to layout.
        var tap = new Tap(text, kind: kind) { Width = width, Height = height };
        // The handler captures tap, so click receives the tile itself rather than the event
        // sender.
        tap.Click += (_, _) => click(tap);
        return tap;
    }
    /// <summary>A check box with its label beside it, on a line of its own.</summary>
    public static CheckBox ToggleLine(string label) =>
        new CheckBox { Content = Text(label, 15), VerticalAlignment = VerticalAlignment.Center };
    public static string Money(decimal amount) =>
        ZalmeVex.Core.Domain.MoneyText.Format(amount);
    public static FormattedText Formatted(
        string text,
        double size,
        IBrush brush,
        FontWeight weight = FontWeight.Normal,
        FontFamily? family = null)
    {
        // A null family falls back to FontFamily.Default; text is shaped left to right in the
        // current culture.
        return new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(family ?? FontFamily.Default, FontStyle.Normal, weight),
            size,
            brush);
    }
}
