/*
 * Builds the standalone till's licence page: a state line, an edition line, QR activation, a field
 * for pasting a licence, a check on demand, and a hidden installation number with a copy button.
 * Every action goes through DesktopLicenceRules, and ShowStateAsync rereads the state on attach
 * and after activation, entry or check returns. Busy disables the three action buttons together
 * while an entry or check runs, and each handler returns early when its button is disabled. A
 * pasted Stratus key can instead close the page, leaving the key in CarriedStratusKey for the
 * caller.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Stratus;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// The standalone till's licence: its state and edition, activation by QR, a licence entered by
/// pasting, a check on demand, and this till's installation number behind "Детали".
/// </summary>
public sealed class LicencePage : PageDialog
{
    private readonly DesktopLicenceRules _rules;
    private readonly ITillDialogs _dialogs;
    private readonly SelectableTextBlock _installId;
    private readonly TextBox _licenceText;
    private readonly TextBlock _state;
    private readonly TextBlock _edition;
    /// <summary>
    /// These three are optional. The edition line is filled only when both the service and the
    /// clock are given, and activation is hidden without a QR client.
    /// </summary>
    private readonly EditionService? _editionService;
    private readonly IClock? _clock;
    private readonly QrActivationClient? _qrClient;
    private readonly Tap _activate;

    /// <summary>
    /// The Stratus key the operator pasted into the licence field and chose to connect with; the
    /// caller opens the Stratus page with it.
    /// </summary>
    public string? CarriedStratusKey { get; private set; }
    /// <summary>
    /// Together with _activate, these are the buttons Busy toggles, and their Enabled flags also
    /// act as re-entry guards in the handlers.
    /// </summary>
    private readonly Tap _enter;
    private readonly Tap _checkNow;

    public LicencePage(
        DesktopLicenceRules rules,
        ITillDialogs dialogs,
        EditionService? edition = null,
        IClock? clock = null,
        QrActivationClient? qrClient = null)
        : base("Лиценца за galreRo", 720, 680)
    {
        // Selectable, so the operator can still read and select the number by hand when Копирај
        // fails, as the failure message asks.
        _installId = new SelectableTextBlock
        {
            FontFamily = new FontFamily("Consolas, DejaVu Sans Mono, monospace"),
            FontSize = 16,
            Foreground = Ui.Ink,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        // Multi-line and wrapping, since a pasted licence may span lines. The text is trimmed only
        // for classification, and EnterAsync passes the untrimmed text to the rules.
        _licenceText = new TextBox
        {
            PlaceholderText = "NSL1.…  — залепете ја лиценцата што ја добивте од Ксенон Софт",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas, DejaVu Sans Mono, monospace"),
            FontSize = 13,
            Height = 76,
        };
        _state = SystemTabUi.Line("", 15);
        _edition = SystemTabUi.Line("", 15);
        _rules = rules;
        _dialogs = dialogs;
        _editionService = edition;
        _clock = clock;
        _qrClient = qrClient;
        _activate = SystemTabUi.Button("Активирај автоматски", TapKind.Primary, 250, 56);
        _activate.Click += async (_, _) => await ActivateAsync();
        // Hidden rather than disabled when there is no QR client. ActivateAsync also returns early
        // on a null client.
        _activate.IsVisible = qrClient != null;
        _checkNow = SystemTabUi.Button("Провери лиценца", TapKind.Default, 200, 56);
        _checkNow.Click += async (_, _) => await CheckAsync();
        var footer = SystemTabUi.Buttons(_activate, _checkNow);
        footer.Margin = new global::Avalonia.Thickness(0);
        SetFooter(footer);

        _enter = SystemTabUi.Button("Внеси лиценца", TapKind.Default, 190, 52);
        _enter.Click += async (_, _) => await EnterAsync();
        _enter.HorizontalAlignment = HorizontalAlignment.Right;

        var copy = SystemTabUi.Button("Копирај", TapKind.Default, 140, 52);
        copy.Click += async (_, _) => await CopyInstallIdAsync();
        var copyRow = new DockPanel { Margin = new global::Avalonia.Thickness(0, 4) };
        DockPanel.SetDock(copy, Dock.Right);
        copyRow.Children.Add(copy);
        copyRow.Children.Add(_installId);

        var details = new StackPanel { Spacing = 4, IsVisible = false };
        details.Children.Add(SystemTabUi.Heading("Инсталација на оваа каса"));
        details.Children.Add(copyRow);
        details.Children.Add(SystemTabUi.Hint(
            "Овој број го бара поддршката на Ксенон Софт. За активирање не е потребен."));

        // The installation number is only for support, so it stays hidden until asked for.
        var showDetails = SystemTabUi.Button("Детали", TapKind.Default, 140, 48);
        showDetails.HorizontalAlignment = HorizontalAlignment.Right;
        // One-way: once shown, the details stay visible and the Детали button stays hidden for the
        // life of the page.
        showDetails.Click += (_, _) => { details.IsVisible = true; showDetails.IsVisible = false; };

        var stack = new StackPanel { Spacing = 4, Margin = new global::Avalonia.Thickness(0, 0, 14, 0) };
        _state.Margin = new global::Avalonia.Thickness(0, 0, 0, 4);
        stack.Children.Add(_state);
        _edition.Margin = new global::Avalonia.Thickness(0, 0, 0, 8);
        stack.Children.Add(_edition);
        stack.Children.Add(SystemTabUi.Hint(
            "Со лиценца од Ксенон Софт касата работи без ограничување на артиклите, со "
            + "станици, печатачи и екрани во кујна, и телефони колку што дозволува лиценцата."));
        // The activation instructions appear only when QR activation is available, matching the
        // visibility of _activate.
        if (qrClient != null)
        {
            stack.Children.Add(SystemTabUi.Heading("Активирање"));
            stack.Children.Add(SystemTabUi.Hint(
                "На телефонот најавете се на moj.aktivacija.example и отворете „Активирај каса“. "
                + "Потоа притиснете „Активирај автоматски“ и скенирајте го кодот што ќе се појави."));
        }
        stack.Children.Add(SystemTabUi.Heading("Рачно внесување"));
        stack.Children.Add(SystemTabUi.Hint(
            "Ако касата нема интернет: залепете ја лиценцата што ја добивте од Ксенон Софт. "
            + "Лиценцата е само за каса без Stratus; клучот за Stratus (почнува со „galrero“) се "
            + "внесува во „Поврзување со Stratus“."));
        stack.Children.Add(_licenceText);
        stack.Children.Add(_enter);
        showDetails.Margin = new global::Avalonia.Thickness(0, 12, 0, 0);
        stack.Children.Add(showDetails);
        stack.Children.Add(details);
        Body = SystemTabUi.Scroll(stack);

        // The state is loaded on attach because the rules' calls are asynchronous and the
        // constructor cannot await them.
        AttachedToVisualTree += async (_, _) => await ShowStateAsync();
    }

    private async Task ShowStateAsync()
    {
        // The installation number is filled here. Until this runs, it is empty and
        // CopyInstallIdAsync does nothing.
        _installId.Text = await _rules.InstallIdAsync();
        var (caption, restricted) = await _rules.StateAsync();
        _state.Foreground = restricted ? Ui.Red : Ui.Ink;
        _state.Text = caption;
        // Both optional dependencies are needed to describe the edition. Without either, the
        // edition line keeps its initial empty text.
        if (_editionService != null && _clock != null)
        {
            _edition.Text = "Касата работи како: "
                + EditionDescription.Describe(await _editionService.RefreshAsync(), _clock.Now);
        }
    }

    private async Task CopyInstallIdAsync()
    {
        // Nothing is copied before ShowStateAsync fills the number, or when the rules returned an
        // empty one.
        if (string.IsNullOrEmpty(_installId.Text))
        {
            return;
        }
        // CopyAsync reports success as a bool. On failure, the operator is told to copy the number
        // from the screen, which the selectable text allows.
        if (await SystemTabUi.CopyAsync(this, _installId.Text))
        {
            _dialogs.Toast(this, "Бројот на инсталацијата е копиран.");
        }
        else
        {
            await _dialogs.InformAsync(this, "Копирањето не успеа. Препишете го бројот од екранот.");
        }
    }

    /// <summary>Opens the QR activation dialog, then shows the state again.</summary>
    private async Task ActivateAsync()
    {
        if (_qrClient == null || !_activate.Enabled)
        {
            return;
        }
        // The dialog is given the rules' activation for this client. The state is reread once the
        // dialog closes, whatever its outcome.
        await DialogLayer.Current.ShowAsync(new QrActivationDialog(_rules.Activation(_qrClient)));
        await ShowStateAsync();
    }

    private async Task EnterAsync()
    {
        if (!_enter.Enabled)
        {
            return;
        }
        // A Stratus key pasted into this field is a plausible mistake: the operator is asked
        // whether to connect with it instead.
        var typed = (_licenceText.Text ?? string.Empty).Trim();
        // Only a Stratus key or an old key is intercepted here. Any other kind, including
        // unrecognised text, falls through to the rules below.
        switch (ActivationCode.Of(typed))
        {
            case ActivationCodeKind.StratusKey:
                // Declining leaves the text in the field and the page open. Either way, the method
                // returns without calling the rules or rereading the state.
                if (await _dialogs.AskAsync(
                        this,
                        "Ова е клуч за поврзување со Stratus, не лиценца.\n\nЛиценцата е само за каса "
                        + "без Stratus; каса поврзана со Stratus ја добива лиценцата сама.\n\nДа се "
                        + "поврзе касата со Stratus со овој клуч?",
                        "Поврзи со Stratus", false))
                {
                    // Close at once, before anything awaits: the owner reads the carried key
                    // after its ShowAsync returns.
                    CarriedStratusKey = typed;
                    _licenceText.Text = string.Empty;
                    Close("stratus");
                }
                return;
            case ActivationCodeKind.OldZalmeVexKey:
                // A key is not a licence: say what it is rather than that the licence is no good.
                await _dialogs.InformAsync(
                    this,
                    "Овој клуч е за продажно место на стариот zalmeVex (почнува со „nsdocpos“) " +
                    "и Stratus не го прифаќа за galreRo.\n\n" +
                    "Во Stratus → Продавница → Продажни места направете продажно место за galreRo и земете го неговиот клуч.");
                // Returns without entering, leaving the text in the field for the operator to
                // replace.
                return;
        }
        // Busy disables all three actions, so no check or activation can start while the entry
        // runs.
        Busy(true);
        try
        {
            // The field is cleared only when the rules report success, so a rejected licence stays
            // in the field.
            if (await _rules.EnterAsync(this, _licenceText.Text ?? string.Empty))
            {
                _licenceText.Text = string.Empty;
            }
        }
        finally
        {
            // The finally block re-enables the buttons even when the rules throw. The state
            // refresh below runs only when they return.
            Busy(false);
        }
        await ShowStateAsync();
    }

    private async Task CheckAsync()
    {
        if (!_checkNow.Enabled)
        {
            return;
        }
        // Same pattern as entry: while a check runs, entry and activation are blocked too.
        Busy(true);
        try
        {
            await _rules.CheckAsync(this);
        }
        finally
        {
            Busy(false);
        }
        await ShowStateAsync();
    }

    private void Busy(bool on)
    {
        // One chained assignment gives all three buttons the same value, so they change together.
        _checkNow.Enabled = _activate.Enabled = _enter.Enabled = !on;
    }
}
