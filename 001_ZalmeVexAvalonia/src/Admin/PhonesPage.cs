/*
 * Lists the devices paired with this till and lets the admin pair a new phone or scanner, cut a
 * device off, or switch a phone between own and shared use. All device work goes through one
 * PhonesAdmin built from the phone service, pairing, phone store, settings and dialogs. The list
 * loads when the page is attached and again after each revoke or mode change, and it reselects the
 * device that was selected before. The footer buttons follow the selection through ShowButtons. A
 * pairing code appears in the right column as a QR, its link and the time it is valid until.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Printing;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Мобилни телефони и таблети: what is paired with this till (phones, kitchen screens, scanners
/// and other tills), a new phone or scanner paired through a QR code, a device cut off, and a
/// phone switched between the waiter's own and a shared one.
/// </summary>
public sealed class PhonesPage : PageDialog
{
    private static readonly string[] Headings = ["Име", "Вид", "Поврзан", "Последно виден", "Начин"];

    private readonly PhonesAdmin _admin;
    private readonly UserInfo _user;
    /// <summary>
    /// The name column takes the remaining width; the other four columns have fixed widths.
    /// </summary>
    private readonly CatalogueList _list = CatalogueList.Of("*,110,150,150,120", Headings);
    private readonly PhonesQrView _qr = new() { Width = 260, Height = 260, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly SelectableTextBlock _link = new() { FontSize = 13, Foreground = Ui.Ink, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly TextBlock _until = SystemTabUi.Line(string.Empty, 14, Ui.Muted);
    /// <summary>
    /// Holds the QR, the link and the expiry; it stays hidden until a code is first asked for.
    /// </summary>
    private readonly StackPanel _code = new() { Spacing = 6, Width = 290, IsVisible = false };
    private readonly Tap _revoke = SystemTabUi.Button("Прекини врска", TapKind.Danger, 200, 56);
    private readonly Tap _mode = SystemTabUi.Button("Свој / заеднички", TapKind.Normal, 200, 56);

    public PhonesPage(AdminContext context) : base("Мобилни телефони и таблети", 1100, 720)
    {
        IServiceProvider services = context.Services;
        _user = context.User;
        _admin = new PhonesAdmin(services.GetRequiredService<PhoneService>(), services.GetRequiredService<PhonePairing>(),
            services.GetRequiredService<IPhoneStore>(), services.GetRequiredService<ISettingsStore>(), context.Dialogs);
        _list.EmptyText = "Нема поврзани уреди.";
        _list.Height = 480;
        _list.SelectionChanged += ShowButtons;

        var phone = SystemTabUi.Button("Поврзи телефон", TapKind.Primary, 200, 56);
        phone.Click += (_, _) => NewCode(DeviceKind.Phone);
        var scanner = SystemTabUi.Button("Поврзи скенер", TapKind.Normal, 200, 56);
        scanner.Click += (_, _) => NewCode(DeviceKind.Scanner);
        _revoke.Click += async (_, _) => await RevokeAsync();
        _mode.Click += async (_, _) => await SwitchModeAsync();

        _code.Children.Add(_qr);
        _code.Children.Add(_link);
        _code.Children.Add(_until);
        var right = new StackPanel { Spacing = 10, Width = 310, Margin = new Thickness(16, 0, 0, 0) };
        right.Children.Add(phone);
        right.Children.Add(scanner);
        right.Children.Add(_code);
        right.Children.Add(SystemTabUi.Hint("Телефонот или скенерот треба да е на истата мрежа како касата. Скенирајте го кодот со камерата " +
            "и отворете го линкот. Екраните за кујна се поврзуваат од „Станици и печатачи“, а друга каса од „Додај каса“."));

        var body = new DockPanel();
        DockPanel.SetDock(right, Dock.Right);
        body.Children.Add(right);
        body.Children.Add(_list);
        Body = body;
        SetFooter(SystemTabUi.Buttons(_revoke, _mode));
        // Run once here so both footer buttons start disabled while nothing is selected.
        ShowButtons();
        AttachedToVisualTree += async (_, _) => await LoadAsync();
    }

    /// <summary>Shows a pairing code as its QR, with the link under it and until when it holds.</summary>
    public void ShowCode(string code, bool[,] modules, DateTime until)
    {
        _qr.Modules = modules;
        _link.Text = code;
        _until.Text = "Важи до " + until.ToString("HH:mm", CultureInfo.InvariantCulture);
        _code.IsVisible = true;
    }

    private void NewCode(DeviceKind kind)
    {
        // A null code means the phone server is not running on this till; the panel is still
        // shown, with that message and an empty QR, so the admin sees why nothing appeared.
        if (_admin.NewCode(_user, kind) is not { } code)
        {
            _link.Text = "Серверот за телефони не работи на оваа каса.";
            _qr.Modules = null;
            _until.Text = string.Empty;
            _code.IsVisible = true;
            return;
        }
        // If the link yields no QR modules, the panel is left as it was. The expiry is computed
        // here in local time as now plus the code lifetime.
        if (QrCode.Modules(code.Link) is { } modules)
            ShowCode(code.Link, modules, DateTime.Now + PhonePairing.CodeLifetime);
    }

    /// <summary>
    /// The selected row's tag, which LoadAsync sets to the PhoneDevice itself.
    /// </summary>
    private PhoneDevice? Selected => _list.SelectedTag as PhoneDevice;

    private void ShowButtons()
    {
        _revoke.Enabled = Selected is not null;
        // Only a waiter's phone runs as its own or a shared one.
        _mode.Enabled = Selected is { Kind: DeviceKind.Phone };
    }

    private async Task LoadAsync()
    {
        // Kept before the rows are replaced, because the reloaded list holds new PhoneDevice
        // objects and the old selection can only be found again by Id.
        PhoneDevice? selected = Selected;
        IReadOnlyList<PhoneDevice> devices = await _admin.DevicesAsync();
        _list.SetRows(devices.Select(d => new CatalogueRow(d, [
            d.Name,
            d.Kind switch { DeviceKind.Screen => "Екран", DeviceKind.Till => "Каса", DeviceKind.Scanner => "Скенер", _ => "Телефон" },
            d.PairedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),
            d.LastSeenAt?.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) ?? "—",
            d.Kind != DeviceKind.Phone ? string.Empty : d.Mode == PhoneMode.Shared ? "Заеднички" : "Свој",
        ])));
        // With nothing selected before, selected?.Id is null and no row matches.
        _list.SelectWhere(tag => tag is PhoneDevice d && d.Id == selected?.Id);
        // Run again because the reselected device, or the lack of one, decides which buttons are
        // enabled.
        ShowButtons();
    }

    private async Task RevokeAsync()
    {
        if (Selected is not { } device) return;
        // The list reloads only when RevokeAsync reports true.
        if (await _admin.RevokeAsync(this, device, _user))
            await LoadAsync();
    }

    private async Task SwitchModeAsync()
    {
        if (Selected is not { Kind: DeviceKind.Phone } device) return;
        // Shared becomes Own; any other mode becomes Shared.
        await _admin.SetModeAsync(device, device.Mode == PhoneMode.Shared ? PhoneMode.Own : PhoneMode.Shared);
        await LoadAsync();
    }
}
