/*
 * Shows the licence state as StratusLicenceRules reports it and, where the rules allow one, offers
 * a button that runs a licence check. The state is read when the page joins the visual tree and
 * read again after each check that returns. While a check runs, the button is disabled, and a
 * second tap during that time returns early.
 */
using Avalonia.Controls;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// What the licence permits this till: the state as the rules read it, a hint on where the
/// licence comes from, and a check on demand where the rules allow one.
/// </summary>
public sealed class EditionPage : PageDialog
{
    private readonly StratusLicenceRules _rules;
    private readonly Tap _checkNow;
    private readonly TextBlock _state = SystemTabUi.Line("", 15);

    public EditionPage(StratusLicenceRules rules, string hint) : base("Лиценца за galreRo", 720, 460)
    {
        _rules = rules;
        _checkNow = SystemTabUi.Button("Провери лиценца", TapKind.Primary, 220, 56);
        _checkNow.Click += async (_, _) => await CheckAsync();
        // The button is always built, but it is shown only when the rules say a check is possible.
        _checkNow.IsVisible = rules.CanCheck;
        var footer = SystemTabUi.Buttons(_checkNow);
        footer.Margin = new global::Avalonia.Thickness(0);
        SetFooter(footer);
        var stack = new StackPanel { Spacing = 4, Margin = new global::Avalonia.Thickness(0, 0, 14, 0) };
        stack.Children.Add(SystemTabUi.Heading("Оваа каса работи како"));
        _state.Margin = new global::Avalonia.Thickness(0, 4, 0, 8);
        stack.Children.Add(_state);
        stack.Children.Add(SystemTabUi.Hint(hint, 15));
        Body = SystemTabUi.Scroll(stack);
        // The state is loaded on attach because StateAsync must be awaited, and a constructor
        // cannot await.
        AttachedToVisualTree += async (_, _) => await ShowStateAsync();
    }

    private async Task ShowStateAsync()
    {
        var (caption, restricted) = await _rules.StateAsync();
        _state.Foreground = restricted ? Ui.Red : Ui.Ink;
        _state.Text = caption;
    }

    private async Task CheckAsync()
    {
        // Enabled doubles as a re-entry guard, so a click that arrives while a check is running is
        // dropped.
        if (!_checkNow.Enabled)
        {
            return;
        }
        _checkNow.Enabled = false;
        try
        {
            await _rules.CheckAsync(this);
        }
        finally
        {
            // Re-enabled in finally, so a check that throws does not leave the button dead.
            _checkNow.Enabled = true;
        }
        // Reached only when CheckAsync returns without throwing.
        await ShowStateAsync();
    }
}
