using Avalonia.Controls;
using Avalonia.Layout;

namespace ZalmeVex.Avalonia;

/// <summary>Grid shapes that keep a page usable from 1024×600 up to a large screen.</summary>
public static class Responsive
{
    /// <summary>
    /// A page of one working card beside a tool column: the shell's single column, its rows (a
    /// top bar, then the card, which takes the rest of the height when <paramref name="card"/> is
    /// Stretch or Center, else only its own), the top bar's columns (title, a strip that takes the
    /// rest, a button) and the content's columns (the card, a gap, the tools at 340).
    /// </summary>
    public static (ColumnDefinitions shell, RowDefinitions body, ColumnDefinitions topbar, ColumnDefinitions content)
        OneCardFills(VerticalAlignment card) =>
        (new ColumnDefinitions("*"),
         new RowDefinitions(card is VerticalAlignment.Stretch or VerticalAlignment.Center ? "Auto,*" : "Auto,Auto"),
         new ColumnDefinitions("Auto,*,Auto"),
         new ColumnDefinitions("*,12,340"));
}
