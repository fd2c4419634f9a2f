/*
 * Shows the state of the till's remote support session in an admin dialog and lets the user start
 * or stop it. The constructor builds the panel and wires three things: the unattended check box to
 * a save, the button to start-or-stop, and the support object's Changed event for as long as the
 * page is in the visual tree. Each time the page is attached, LoadAsync reads the stored
 * unattended flag, fills in the key, SSH client, terminal and screen lines, and then calls
 * ShowState. ShowState alone turns the support state into the band text, its colour and the
 * button's label, kind and enabled flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

public sealed class RemoteSupportPage : PageDialog
{
    private readonly AdminContext _context;
    private readonly RemoteSupport _support;
    /// <summary>
    /// Starts empty; ShowState fills it after loading and on every Changed event.
    /// </summary>
    private readonly Border _state = SystemTabUi.Band(SystemTabUi.Line(string.Empty, 16));
    private readonly CheckBox _unattended = SystemTabUi.Check(
        "Дозволи Вектор Софт да се поврзе за поддршка и кога никој не е на касата");
    private readonly TextBlock _key = SystemTabUi.Line("—", 14, Ui.Muted);
    private readonly TextBlock _ssh = SystemTabUi.Line("—", 14, Ui.Muted);
    private readonly TextBlock _terminal = SystemTabUi.Line("—", 14, Ui.Muted);
    private readonly TextBlock _screen = SystemTabUi.Line("—", 14, Ui.Muted);

    /// <summary>Зачувувањето на „дозволи кога нема каса“ не смее да се повтори, додека се прикажуваат вредностите.</summary>
    private bool _loading;

    private readonly Tap _start;

    public RemoteSupportPage(AdminContext context) : base("Далечинска поддршка", 900, 620)
    {
        _context = context;
        _support = RemoteSupport.For(context.Services);

        StackPanel panel = new() { Spacing = 4, Margin = new Thickness(0, 0, 14, 0) };
        panel.Children.Add(_state);
        panel.Children.Add(SystemTabUi.Hint(
            "Вектор Софт се поврзува преку Stratus до терминалот и екранот на оваа каса, без промени на рутерот. " +
            "Додека трае, горе на екранот стои лента со „Стоп“. Сесијата завршува сама по " +
            $"{((int)RemoteSupportRules.SessionLimit.TotalHours).ToString(System.Globalization.CultureInfo.InvariantCulture)} часа. " +
            "Секоја сесија се запишува во записите на касата."));

        panel.Children.Add(SystemTabUi.Heading("Кога никој не е на касата"));
        panel.Children.Add(_unattended);
        panel.Children.Add(SystemTabUi.Hint(
            "Ако е исклучено, Вектор Софт може да се поврзе само кога некој на касата ќе притисне „Дозволи далечинска поддршка“."));

        panel.Children.Add(SystemTabUi.Heading("Касата"));
        panel.Children.Add(SystemTabUi.Field("Клуч", _key, 130));
        panel.Children.Add(SystemTabUi.Field("Врска", _ssh, 130));
        panel.Children.Add(SystemTabUi.Field("Терминал", _terminal, 130));
        panel.Children.Add(SystemTabUi.Field("Екран", _screen, 130));

        Body = SystemTabUi.Scroll(panel);

        // This also fires when LoadAsync sets IsChecked; SaveUnattendedAsync then sees _loading
        // and does not write the loaded value back.
        _unattended.IsCheckedChanged += async (_, _) => await SaveUnattendedAsync();
        // The label, kind and enabled flag set here are replaced by ShowState to match the session
        // state.
        _start = AddButton("Дозволи далечинска поддршка", StartOrStopAsync, TapKind.Ok, 330);

        // ShowState touches controls, so it is posted to the UI thread instead of running in
        // whatever context raises Changed.
        Action changed = () => Dispatcher.UIThread.Post(ShowState);
        _support.Changed += changed;
        // The same delegate instance is removed, so the detached page no longer reacts to Changed.
        DetachedFromVisualTree += (_, _) => _support.Changed -= changed;
        // Loading runs on every attach, not in the constructor, so reopening the page shows fresh
        // values.
        AttachedToVisualTree += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The guard covers only the stored-flag read; finally clears it even if the read throws.
        _loading = true;
        try
        {
            _unattended.IsChecked = await _support.AllowFromStratusAsync();
        }
        finally
        {
            _loading = false;
        }

        try
        {
            // The fingerprint is computed off the UI thread, and a failure is shown in red in
            // place of the key instead of ending the load.
            _key.Text = await Task.Run(() => _support.Key.Fingerprint);
        }
        catch (Exception ex)
        {
            _key.Text = "Клучот не може да се направи: " + ex.Message;
            _key.Foreground = Ui.Red;
        }

        // Null means no SSH client was found.
        string? ssh = RemoteSupportCommand.FindSsh();
        _ssh.Text = ssh != null ? "OpenSSH (" + ssh + ")" : "Нема OpenSSH клиент (ssh) — мора да се инсталира.";

        _terminal.Text = TerminalText();
        _screen.Text = RemoteSupportScreen.Describe(RemoteSupportScreen.Detect());
        ShowState();
    }

    /// <summary>
    /// Only checks whether the SSH server file exists: System32\OpenSSH\sshd.exe on Windows,
    /// /usr/sbin/sshd elsewhere.
    /// </summary>
    private static string TerminalText()
    {
        if (OperatingSystem.IsWindows())
        {
            string server = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "OpenSSH", "sshd.exe");
            return File.Exists(server) ? "OpenSSH сервер на Windows (само локално)" : "Нема OpenSSH сервер — терминалот не е достапен.";
        }

        return File.Exists("/usr/sbin/sshd") ? "OpenSSH сервер (само локално)" : "Нема OpenSSH сервер — терминалот не е достапен.";
    }

    private void ShowState()
    {
        string text = _support.State switch
        {
            RemoteSupportState.Active =>
                "Далечинска поддршка е активна — Вектор Софт"
                + (_support.EndsAt is { } ends ? ", до " + ends.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : string.Empty)
                + ".",
            RemoteSupportState.Starting => "Се поврзува со Stratus и релејот…",
            _ => _support.LastMessage.Length > 0 && _support.LastMessage != "Далечинската поддршка е активна."
                ? "Не е активна. " + _support.LastMessage
                : "Далечинската поддршка не е активна.",
        };

        IBrush brush = _support.State switch
        {
            RemoteSupportState.Active => Ui.Orange,
            RemoteSupportState.Starting => Ui.Blue,
            _ => _support.LastMessage.Length > 0 && !_support.LastMessage.StartsWith("Далечинската", StringComparison.Ordinal)
                ? SystemTabUi.Warning : Ui.Muted,
        };

        SystemTabUi.Say(_state, text, brush);
        // Off gives the start button; Active gives Stop; Starting disables the button until the
        // state changes.
        _start.Label = _support.State == RemoteSupportState.Off ? "Дозволи далечинска поддршка" : "Стоп";
        _start.Kind = _support.State == RemoteSupportState.Off ? TapKind.Ok : TapKind.Action;
        _start.Enabled = _support.State != RemoteSupportState.Starting;
    }

    private async Task StartOrStopAsync()
    {
        // Active stops the session with a reason and the user id, Starting is ignored, and only
        // Off starts a session; a non-null error string from StartAsync is shown to the user.
        if (_support.State == RemoteSupportState.Active)
        {
            await _support.StopAsync("Запрено од Администрација.", _context.User.Id);
            return;
        }

        if (_support.State != RemoteSupportState.Off)
            return;

        string? error = await _support.StartAsync(RemoteSupportOrigin.Admin, _context.User.Id);
        if (error != null)
            await _context.Dialogs.InformAsync(this, error);
    }

    private async Task SaveUnattendedAsync()
    {
        if (_loading)
            return;
        // An indeterminate check box is saved as false.
        await _support.SetAllowFromStratusAsync(_unattended.IsChecked ?? false, _context.User.Id);
        _context.Dialogs.Toast(this, _unattended.IsChecked == true
            ? "Вектор Софт може да се поврзе и кога никој не е на касата."
            : "Вектор Софт може да се поврзе само кога некој на касата ќе дозволи.");
    }
}
