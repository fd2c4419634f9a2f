/*
 * Edits the till's Stratus connection. The address, key, sync interval and http permission are
 * read from the form into a fresh StratusTyped through Typed and handed to a StratusConnection,
 * which stores, activates, syncs and disconnects. Each button handler calls one connection method;
 * where that method returns a line, the line goes to the timestamped log box and the state line is
 * refreshed, and a null line ends the handler with the form left as it was. The state line is also
 * filled once the page is attached, and the migration wizard opens only when the connection gives
 * no reason against it.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Stratus;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>The Stratus administration page: enter a key and it connects to the matching Stratus on its address.</summary>
/// <param name="carriedKey">A key carried here from another administration screen (the licence page offers it
/// to a till that holds a Stratus key); once shown it can be edited before activation.</param>
public sealed class StratusPage : PageDialog
{
    /// <summary>
    /// Kept only to resolve CatalogueMigration and MasterDataSync when the migration wizard is
    /// opened.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ITillDialogs _dialogs;
    /// <summary>
    /// The page's reads and changes of the Stratus settings go through this object.
    /// </summary>
    private readonly StratusConnection _connection;
    private readonly Tap _production;
    private readonly Tap _test;
    private readonly TextBox _url;
    private readonly TextBox _key;
    private readonly TextBox _sync;
    private readonly CheckBox _allowHttp;
    private readonly TextBlock _state;
    private readonly Tap _syncNow;
    private readonly TextBox _log;
    public StratusPage(IServiceProvider services, ITillDialogs dialogs, string? carriedKey = null) : base("Поврзување со Stratus", 720, 760)
    {
        _services = services;
        _dialogs = dialogs;
        // The first five services are required and throw if unregistered; SyncSignals comes from
        // GetService and may be null.
        _connection = new StratusConnection(
            services.GetRequiredService<ISettingsStore>(),
            services.GetRequiredService<StratusOptions>(),
            services.GetRequiredService<StratusClient>(),
            services.GetRequiredService<MasterDataSync>(),
            services.GetRequiredService<OutboxUploader>(),
            services.GetService<SyncSignals>());
        _production = SystemTabUi.Button("Продукција", TapKind.Button, 290, 52);
        _test = SystemTabUi.Button("Тест", TapKind.Button, 290, 52);
        _url = SystemTabUi.Box("");
        _key = SystemTabUi.Box("");
        _sync = SystemTabUi.Box("", 120);
        _allowHttp = SystemTabUi.Check("Дозволи http:// (само за тестирање)");
        _state = SystemTabUi.Line("Не е поврзан");
        _syncNow = SystemTabUi.Button("Синхронизирај сега", TapKind.Button, 290, 60);
        _log = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontSize = 13, Height = 110, Background = Ui.Face };

        Tap activate = SystemTabUi.Button("Зачувај и активирај", TapKind.Go, 290, 60);
        Tap disconnect = SystemTabUi.Button("Исклучи го Stratus (самостојна каса)", TapKind.Button, 600, 52);
        Tap migrate = SystemTabUi.Button("Префрли ги артиклите и корисниците од касата во Stratus …", TapKind.Button, 600, 52);
        _production.Click += async (_, _) => await ChooseAsync(false);
        _test.Click += async (_, _) => await ChooseAsync(true);
        activate.Click += async (_, _) => await ActivateAsync();
        _syncNow.Click += async (_, _) => await SyncNowAsync();
        disconnect.Click += async (_, _) => await DisconnectAsync();
        migrate.Click += async (_, _) => await OpenMigrationWizardAsync();

        StackPanel page = new() { Orientation = Orientation.Horizontal, Spacing = 20 };
        page.Children.Add(_sync);
        page.Children.Add(_allowHttp);
        StackPanel stack = new() { Spacing = 4, Margin = new global::Avalonia.Thickness(0, 0, 14, 0) };
        stack.Children.Add(SystemTabUi.Line("Каде праќа касата", 15, Ui.Muted));
        stack.Children.Add(SystemTabUi.Buttons(_production, _test));
        stack.Children.Add(SystemTabUi.Line("Адреса (на пример https://stratus.example)", 15, Ui.Muted));
        stack.Children.Add(_url);
        stack.Children.Add(SystemTabUi.Line("Клуч за поврзување на касата (Stratus → Продавница → Продажни места; почнува со „galrero“)", 15, Ui.Muted));
        stack.Children.Add(_key);
        stack.Children.Add(SystemTabUi.Line("Синхронизација на секои (минути)", 15, Ui.Muted));
        stack.Children.Add(page);
        _state.Margin = new global::Avalonia.Thickness(0, 8, 0, 8);
        stack.Children.Add(_state);
        stack.Children.Add(SystemTabUi.Buttons(activate, _syncNow));
        stack.Children.Add(SystemTabUi.Buttons(disconnect));
        stack.Children.Add(SystemTabUi.Buttons(migrate));
        stack.Children.Add(_log);
        Body = SystemTabUi.Scroll(stack);

        // The sync minutes come from the current settings, while ShowEndpoint fills the address,
        // key and http permission from the options.
        _sync.Text = _connection.Current.SyncMinutes;
        ShowEndpoint();
        // The carried key is applied after ShowEndpoint so that it replaces the stored key in the
        // box; it is trimmed and only placed in the box here.
        if (!string.IsNullOrWhiteSpace(carriedKey))
        {
            _key.Text = carriedKey.Trim();
            Log("Клучот е пренесен од „Лиценца“. Проверете ја адресата и притиснете „Зачувај и активирај“.");
        }
        // The state line is filled in once the page is shown.
        AttachedToVisualTree += async (_, _) => await ShowStateAsync();
    }

    /// <summary>
    /// Built anew on each read, so it reflects whatever is typed at that moment; null text becomes
    /// empty and an indeterminate checkbox counts as http not allowed.
    /// </summary>
    private StratusTyped Typed => new(_url.Text ?? string.Empty, _key.Text ?? string.Empty, _allowHttp.IsChecked == true, _sync.Text ?? string.Empty);

    /// <summary>Shows the stored endpoint and marks the chosen destination.</summary>
    private void ShowEndpoint()
    {
        StratusOptions options = _connection.Options;
        _url.Text = options.BaseUrl;
        _key.Text = options.ApiKey;
        _allowHttp.IsChecked = options.AllowHttp;
        // The chosen destination is marked by its look: production shows as Go when it is in use,
        // and test as Danger when it is, with the other button left plain.
        _production.Kind = options.UseTest ? TapKind.Button : TapKind.Go;
        _test.Kind = options.UseTest ? TapKind.Danger : TapKind.Button;
        Title = _connection.Title;
    }

    private async Task ShowStateAsync() => _state.Text = await _connection.StateAsync();

    /// <summary>Switches between the production and the test destination.</summary>
    private async Task ChooseAsync(bool useTest)
    {
        // The typed values go along with the choice; a null line ends the handler without
        // refreshing the form, the log or the state.
        string? line = await _connection.ChooseAsync(useTest, Typed);
        if (line == null) return;
        ShowEndpoint();
        Log(line);
        await ShowStateAsync();
    }

    /// <summary>Returns the till to running without Stratus.</summary>
    private async Task DisconnectAsync()
    {
        // On a null line the boxes keep their text; otherwise the address and key boxes are
        // cleared and the line is logged.
        string? line = await _connection.DisconnectAsync(this, _dialogs);
        if (line == null) return;
        _url.Text = string.Empty;
        _key.Text = string.Empty;
        Log(line);
        await ShowStateAsync();
    }

    /// <summary>A licence key or an old till's key is turned away; any other key is activated.</summary>
    private async Task ActivateAsync()
    {
        // Only the two rejected kinds return early with a message; any other kind falls through to
        // activation.
        switch (ActivationCode.Of(_key.Text))
        {
            case ActivationCodeKind.Licence:
                await _dialogs.InformAsync(this,
                    "Ова е лиценца, не клуч за Stratus.\n\n" +
                    "Лиценцата се внесува во Администрација → „Лиценца“, и само на каса без Stratus. " +
                    "Клучот за Stratus го има во Stratus → Продавница → Продажни места и почнува со „galrero“.");
                return;
            case ActivationCodeKind.OldZalmeVexKey:
                await _dialogs.InformAsync(this,
                    "Овој клуч е за продажно место на стариот zalmeVex (почнува со „nsdocpos“) и Stratus не го прифаќа за galreRo.\n\n" +
                    "Во Stratus → Продавница → Продажни места направете продажно место за galreRo и земете го неговиот клуч.");
                return;
        }
        // Activation writes its progress lines to the log through the Log callback, and the state
        // line is then read again.
        await _connection.ActivateAsync(Typed, Log);
        await ShowStateAsync();
    }

    private async Task SyncNowAsync()
    {
        // The button is disabled for the duration so a second sync cannot start from it; the
        // finally block re-enables it and refreshes the state even if the sync throws.
        _syncNow.Enabled = false;
        try { await _connection.SyncNowAsync(Log); }
        finally { _syncNow.Enabled = true; await ShowStateAsync(); }
    }

    /// <summary>Opens the wizard that moves the till's items and users to Stratus, unless something stands in the way.</summary>
    private async Task OpenMigrationWizardAsync()
    {
        // A non-null reason is shown instead of opening the wizard.
        string? reason = _connection.WhyNoMigration();
        if (reason != null) { await _dialogs.InformAsync(this, reason); return; }
        await DialogLayer.Current.ShowAsync<string>(new StratusMigrationWizard(
            _services.GetRequiredService<CatalogueMigration>(), _services.GetRequiredService<MasterDataSync>(), _dialogs));
    }

    private void Log(string message)
    {
        // Each entry is stamped with the local time as HH:mm:ss, followed by two spaces, the
        // message and a newline; a null text is treated as empty.
        _log.Text = (_log.Text ?? string.Empty) + $"{DateTime.Now:HH:mm:ss}  {message}{Environment.NewLine}";
        // The caret is moved past the last entry.
        _log.CaretIndex = _log.Text.Length;
    }
}
