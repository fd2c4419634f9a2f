/*
 * Builds an admin dialog for the external system: it edits the address and the plain-http option,
 * shows this till's key, enters and checks a licence, and reports connection state. Every action
 * goes through one ErpConnection built from the context's services and dialogs, and the page only
 * copies its results into controls. Attaching to the visual tree subscribes to status changes and
 * loads options, key and state. Detaching unsubscribes. Successful actions and status changes end
 * in ShowStateAsync, which resets the connect button, the sync button and both state lines from
 * the state last read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Till;
using System.Threading.Tasks;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// The external system (ERP) page. It holds the system's address, whether a plain
/// <c>http://</c> address is allowed, this till's key, the licence and the
/// connection state.
///
/// <para>The key is shown as large, read-only text. <c>Копирај</c> puts it on the
/// clipboard. <c>Нов клуч</c> makes a new one.</para>
/// </summary>
public sealed class ErpPage : PageDialog
{
    private readonly AdminContext _context;
    private readonly ErpConnection _erp;
    private readonly TextBox _url = SystemTabUi.Box("https://erp.example");
    private readonly CheckBox _allowHttp = SystemTabUi.Check("Дозволи http:// (само за тестирање)");
    private readonly SelectableTextBlock _key = new()
    {
        FontFamily = new("Consolas, DejaVu Sans Mono, monospace"),
        FontSize = 24,
        FontWeight = FontWeight.Bold,
        Foreground = Ui.Ink,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Tap _connect = SystemTabUi.Button("Поврзи", TapKind.Primary, 140, 52);
    private readonly Tap _check = SystemTabUi.Button("Провери врска", TapKind.Normal, 166, 52);
    private readonly Tap _pull = SystemTabUi.Button("Синхронизирај сега", TapKind.Normal, 190, 52);
    private readonly TextBlock _checked = SystemTabUi.Line(string.Empty, 14, Ui.Muted);
    private readonly TextBox _licenceText = SystemTabUi.Box("NSL1.…  — залепете ја лиценцата од вашиот список на лиценци");
    private readonly Tap _checkLicence = SystemTabUi.Button("Провери лиценца", TapKind.Normal, 200, 52);
    private readonly TextBlock _licence = SystemTabUi.Line("", 15);
    private readonly TextBlock _state = SystemTabUi.Line("", 15);
    /// <summary>
    /// True only while LoadAsync writes stored options into the controls, so the check box handler
    /// does not save back the value it was just given.
    /// </summary>
    private bool _loading;

    public ErpPage(AdminContext context) : base("Надворешен систем (ERP)", 800, 860)
    {
        _context = context;
        _erp = new(context.Services, context.Dialogs);

        _allowHttp.IsCheckedChanged += async (_, _) =>
        {
            // IsChecked is nullable, and only true counts as allowed, so an indeterminate box
            // saves false.
            if (!_loading) await _erp.SetAllowHttpAsync(_allowHttp.IsChecked == true);
        };

        var newKey = SystemTabUi.Button("Нов клуч", TapKind.Normal, 150);
        newKey.Click += async (_, _) =>
        {
            var key = await _erp.NewKeyAsync(this);
            // A null result leaves the displayed key as it was.
            if (key is not null) _key.Text = key;
        };
        var copy = SystemTabUi.Button("Копирај", TapKind.Normal, 130);
        copy.Click += async (_, _) =>
        {
            // The toast appears only when CopyAsync reports success. A missing key text is copied
            // as an empty string.
            if (await SystemTabUi.CopyAsync(this, _key.Text ?? string.Empty))
                _context.Dialogs.Toast(this, "Клучот е копиран.");
        };

        // One button both connects and disconnects. IsErp is read at click time to pick the
        // action, and ShowStateAsync then relabels the button to match.
        _connect.Click += async (_, _) => await (_erp.IsErp ? DisconnectAsync() : ConnectAsync());
        _check.Click += async (_, _) => await CheckAsync();
        // PullNow is not awaited, so this handler returns at once.
        _pull.Click += (_, _) => _erp.PullNow(this);

        var enter = SystemTabUi.Button("Внеси", TapKind.Normal, 140);
        enter.Click += async (_, _) =>
        {
            if (await _erp.EnterLicenceAsync(this, _licenceText.Text ?? string.Empty))
            {
                // The box is cleared only after a successful entry, so a rejected licence stays
                // there for editing.
                _licenceText.Text = string.Empty;
                await ShowStateAsync();
            }
        };
        _checkLicence.Click += async (_, _) => await CheckLicenceAsync();

        var form = new StackPanel { Spacing = 2, Margin = new(0, 0, 14, 0) };
        form.Children.Add(SystemTabUi.Field("Адреса", _url));
        form.Children.Add(SystemTabUi.Field(string.Empty, _allowHttp));
        form.Children.Add(SystemTabUi.Field("Клуч на касата", _key));
        form.Children.Add(SystemTabUi.Field(string.Empty, SystemTabUi.Buttons(newKey, copy)));
        form.Children.Add(SystemTabUi.Field(string.Empty, SystemTabUi.Hint(
            "Внесете го клучот во надворешниот систем како запис за оваа каса, па притиснете „Поврзи“. " +
            "„Нов клуч“ го брише стариот — тогаш внесете го новиот и таму.")));
        form.Children.Add(SystemTabUi.Field(string.Empty, SystemTabUi.Buttons(_connect, _check, _pull)));
        form.Children.Add(SystemTabUi.Field(string.Empty, _checked));

        form.Children.Add(SystemTabUi.Heading("Лиценца"));
        form.Children.Add(SystemTabUi.Field("Лиценца", _licenceText));
        form.Children.Add(SystemTabUi.Field(string.Empty, SystemTabUi.Buttons(enter, _checkLicence)));
        form.Children.Add(SystemTabUi.Field(string.Empty, _licence));

        form.Children.Add(SystemTabUi.Heading("Состојба"));
        form.Children.Add(SystemTabUi.Field(string.Empty, _state));
        Body = SystemTabUi.Scroll(form);

        var docs = SystemTabUi.Button("Фактури и одбиени…", TapKind.Normal, 240, 56);
        // The string result of the documents page is ignored.
        docs.Click += async (_, _) => await DialogLayer.Current.ShowAsync<string>(new ErpDocumentsPage(_context));
        docs.HorizontalAlignment = HorizontalAlignment.Left;
        SetFooter(docs);

        // Subscribing on every attach and unsubscribing on every detach keeps handlers from
        // stacking when the page is shown again. Each attach also reloads options, key and state.
        AttachedToVisualTree += async (_, _) =>
        {
            _erp.Status.Changed += OnStatusChanged;
            await LoadAsync();
        };
        DetachedFromVisualTree += (_, _) => _erp.Status.Changed -= OnStatusChanged;
    }

    private async Task LoadAsync()
    {
        // The finally block clears the flag even if reading the options throws.
        _loading = true;
        try
        {
            _url.Text = _erp.Options.BaseUrl;
            _allowHttp.IsChecked = _erp.Options.AllowHttp;
        }
        finally { _loading = false; }
        // The key is loaded after the flag is cleared, then the state is shown.
        _key.Text = await _erp.EnsureKeyAsync();
        await ShowStateAsync();
    }

    /// <summary>
    /// Disabling check and connect while a probe runs stops overlapping probes. Turning it off
    /// re-enables them but keeps the result text in place.
    /// </summary>
    private void Checking(bool on)
    {
        _check.Enabled = !on;
        _connect.Enabled = !on;
        if (on) { _checked.Foreground = Ui.Muted; _checked.Text = "Се проверува…"; }
    }

    private void ShowProbe(ErpProbe probe)
    {
        _checked.Foreground = probe.Bad ? Ui.Red : Ui.Green;
        _checked.Text = probe.Text;
    }

    /// <summary>Probe the endpoint without connecting.</summary>
    private async Task CheckAsync()
    {
        // A null address from UrlAsync stops here, before any button is disabled.
        var url = await _erp.UrlAsync(this, _url.Text ?? string.Empty);
        if (url is null) return;
        Checking(true);
        try { ShowProbe(await _erp.ProbeAsync(url)); } finally { Checking(false); }
    }

    /// <summary>Probe the endpoint and connect this till to it.</summary>
    private async Task ConnectAsync()
    {
        var url = await _erp.UrlAsync(this, _url.Text ?? string.Empty);
        if (url is null) return;
        Checking(true);
        bool connected;
        try
        {
            // The callback shows the probe result and re-enables the buttons as soon as the probe
            // ends, before the connect finishes. The finally block re-enables them again in case
            // the callback never ran or an exception was thrown.
            connected = await _erp.ConnectAsync(this, url, probe => { ShowProbe(probe); Checking(false); });
        }
        finally { Checking(false); }
        if (connected) await ShowStateAsync();
    }

    private async Task DisconnectAsync()
    {
        if (await _erp.DisconnectAsync(this)) await ShowStateAsync();
    }

    private async Task CheckLicenceAsync()
    {
        // The button stays disabled for the whole check and is re-enabled in finally, even if the
        // check or the state refresh throws.
        _checkLicence.Enabled = false;
        try
        {
            await _erp.CheckLicenceAsync(this);
            await ShowStateAsync();
        }
        finally { _checkLicence.Enabled = true; }
    }

    private async Task ShowStateAsync()
    {
        // For example, when IsErp is true the button reads "Откачи", is destructive, and sync is
        // enabled. When it is false the button reads "Поврзи", is primary, and sync is disabled.
        var state = await _erp.StateAsync();
        _licence.Foreground = state.LicenceBad ? Ui.Red : Ui.Ink;
        _licence.Text = state.Licence;
        _connect.Label = state.IsErp ? "Откачи" : "Поврзи";
        _connect.Kind = state.IsErp ? TapKind.Destructive : TapKind.Primary;
        _pull.Enabled = state.IsErp;
        _state.Text = state.State;
    }

    private void OnStatusChanged(object? sender, System.EventArgs e)
        => global::Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = ShowStateAsync());
}
