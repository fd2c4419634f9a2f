using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>A dialog with a title, a body a subclass fills in, and a bottom row holding the
/// buttons and an optional footer.</summary>
public abstract class PageDialog : Dialog<string>
{
    readonly TextBlock _title;
    readonly StackPanel _buttons;
    readonly ContentControl _body;
    readonly DockPanel _bottom;

    protected Tap CloseButton { get; }

    protected PageDialog(double widthDip, double heightDip = double.NaN)
        : base(Fit(widthDip, 40, 2000), heightDip)
    {
        // The title starts empty; subclasses set it through Title.
        _title = Caption(string.Empty);

        CloseButton = new Tap("Затвори", null, TapKind.Ghost);
        CloseButton.Click += (_, _) => Close(null);

        _buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Spacing = 10,
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                new Panel { Width = 12 },
                CloseButton,
            },
        };

        _body = new() { Content = null };
        // The body takes what the title and the bottom row leave, so a page of a set height keeps its buttons on it.
        var separator = new Separator();
        Child = new DockPanel
        {
            VerticalSpacing = 8,
            Children =
            {
                _title,
                (_bottom = new() { LastChildFill = false, Children = { _buttons } }),
                separator,
                _body,
            },
        };
        DockPanel.SetDock(_title, Dock.Top);
        DockPanel.SetDock(_bottom, Dock.Bottom);
        DockPanel.SetDock(separator, Dock.Bottom);
    }

    /// <summary>A page with its title.</summary>
    protected PageDialog(string title, double width, double height = double.NaN)
        : this(width, height) => Title = title;

    /// <summary>A width that still fits onscreen, so a dialog does not open off it.</summary>
    static double Fit(double wanted, double margin, double fallback)
    {
        // Without a main window the fallback stands in for the screen width; for example, a wish
        // of 620 on a 600-wide window gives 560.
        var screen = MainWindow.Current?.Bounds.Width ?? fallback;
        return Math.Min(wanted, screen - margin);
    }

    protected new string Title { set => _title.Text = value; }

    /// <summary>What fills the body.</summary>
    protected Control? Body
    {
        get => _body.Content as Control;
        set => _body.Content = value;
    }

    protected Tap AddButton(string text, Func<Task> action, TapKind kind = TapKind.Secondary,
                            double width = 190, string? key = null)
    {
        var tap = new Tap(text, key, kind, null, 16) { Width = width, Height = 56 };
        tap.Click += async (_, _) => await action();
        // Inserting before the last child keeps Close at the end, whatever the number of added
        // buttons.
        _buttons.Children.Insert(_buttons.Children.Count - 1, tap);
        return tap;
    }

    /// <summary>A control on the bottom row, beside the buttons.</summary>
    protected void SetFooter(Control footer) => _bottom.Children.Add(footer);
}
