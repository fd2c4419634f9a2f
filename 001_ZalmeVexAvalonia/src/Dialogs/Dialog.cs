using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// A box shown on the <see cref="DialogLayer"/> that ends with one result;
/// <see cref="Closed"/> fires once it has one.
/// </summary>
public abstract class Dialog<T> : Border, IKeyed where T : class
{
    /// <summary>
    /// The one result of the dialog; later calls to Close are ignored.
    /// </summary>
    private readonly TaskCompletionSource<T> _done = new();

    public event Action? Closed;

    public Task<T> Result => _done.Task;

    /// <summary>What the dialog is, as screen readers name it; a page shows its own title.</summary>
    protected string? Title { get => AutomationProperties.GetName(this); set => AutomationProperties.SetName(this, value); }

    protected Dialog(double width)
    {
        Width = width;
        Background = Ui.White;
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(26, 22);
        BoxShadow = BoxShadows.Parse("0 12 48 0 #80000000");
    }

    /// <summary>A box of a set width and, unless NaN, a set height that still fits the window.</summary>
    protected Dialog(double widthDip, double heightDip = double.NaN) : this(widthDip) => Height = BillListFrame.FitHeight(heightDip);

    /// <summary>Closes with no result, as Escape does.</summary>
    protected void Close() => Close(default!);

    protected void Close(T result)
    {
        // TrySetResult succeeds only the first time, so Closed fires once even if Escape and a
        // button both close it.
        if (_done.TrySetResult(result))
        {
            Closed?.Invoke();
        }
    }

    /// <summary>
    /// Escape closes the dialog with no result; every other key is left to
    /// the dialog's own override.
    /// </summary>
    public virtual bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        if (key != Key.Escape)
        {
            return false;
        }

        // Escape gives a null result, which callers read as no choice made.
        Close(default!);
        return true;
    }

    protected static TextBlock Caption(string text, double size = 17) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = FontWeight.Bold,
        Foreground = Ui.Ink,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
    };
}
