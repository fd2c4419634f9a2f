/*
 * Builds the licence terms dialog: the scrolling terms, a box to tick and the Да / Не buttons. Да
 * is enabled only while the box is ticked, and runs AcceptAsync. Не closes the dialog with null
 * without calling AcceptAsync. The settings store and clock are kept in fields for the accepting
 * step.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Avalonia.Admin;

// The terms' layout: the text to scroll through, the box to tick, and Да / Не.
public sealed partial class LicenceTermsDialog
{
    public LicenceTermsDialog(ISettingsStore settings, IClock clock) : base(780)
    {
        _settings = settings;
        _clock = clock;
        _accept = new CheckBox { Content = "Ги прочитав условите и ги прифаќам", FontSize = 16 };
        // Да starts disabled, so the terms cannot be accepted before the box is ticked.
        _yes = new Tap("Да, прифаќам", "Enter", TapKind.Primary) { Width = 220, Height = 56, Enabled = false };
        _yes.Click += async (_, _) => await AcceptAsync();
        // Да becomes available only once the box is ticked.
        _accept.IsCheckedChanged += (_, _) => _yes.Enabled = _accept.IsChecked == true;
        var no = new Tap("Не", "Esc", TapKind.Ghost) { Width = 160, Height = 56 };
        // Не closes with null and does not accept the terms.
        no.Click += (_, _) => Close(null!);

        // Horizontal scrolling is off, so the wrapped terms fit the dialog's width and scroll only
        // vertically.
        var text = new ScrollViewer
        {
            Height = 440,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new TextBlock { Text = LicenceTerms.Text, FontSize = 15, Foreground = Ui.Ink, TextWrapping = TextWrapping.Wrap },
        };
        Child = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                Caption("Услови за користење", 20),
                new Border { BorderBrush = Ui.Line, BorderThickness = new Thickness(1), Padding = new Thickness(12), Child = text },
                _accept,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { no, _yes } },
            },
        };
    }
}
