namespace ZalmeVex.Avalonia.Admin;

using global::Avalonia.Controls;
using global::Avalonia.Media;
using global::Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Stratus;
using ZalmeVex.Till;

/// <summary>
/// Where the till prints a customer bill and what it says on one. The header
/// is brought down from Stratus, and the till's own header stands in while
/// there is none. Fakture are printed to an A4 printer picked from the ones
/// on this machine.
/// </summary>
public sealed class InvoicesPage : PageDialog
{
    private readonly IServiceProvider _services;
    private readonly ISettingsStore _settings;
    private readonly IInvoicePrinter? _printer;
    /// <summary>
    /// Starts with one empty row until LoadAsync replaces the rows with this machine's printers.
    /// </summary>
    private readonly CatalogueList _printers = CatalogueList.Of("*", [string.Empty]);
    private readonly TextBlock _header = new()
    {
        FontSize = 15,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Ui.Ink
    };
    private readonly TextBlock _local = new()
    {
        FontSize = 15,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Ui.Ink
    };
    private readonly TextBlock _state = DevicesUi.StateLine();
    private IReadOnlyList<string> _names = [];

    public InvoicesPage(IServiceProvider services) : base("Фактури", width: 760, height: 720)
    {
        _services = services;
        _settings = services.GetRequiredService<ISettingsStore>();
        _printer = services.GetService<IInvoicePrinter>();

        _printers.Height = 200;

        // The header Stratus brings down.
        StackPanel stack = new() { Spacing = 8 };
        stack.Children.Add(DevicesUi.Heading("Заглавие и подножје (од Stratus)"));
        stack.Children.Add(_header);
        stack.Children.Add(DevicesUi.Row(10, DevicesUi.Button("Преземи од Stratus",
            async () => await DownloadAsync(), width: 240, height: 56)));

        // What the till prints when there is no Stratus to bring one down from,
        // or while nothing has been downloaded yet.
        stack.Children.Add(DevicesUi.Heading("Заглавие на касата (кога нема од Stratus)"));
        stack.Children.Add(_local);
        stack.Children.Add(DevicesUi.Row(10, DevicesUi.Button("Уреди заглавие на касата…",
            async () => await EditLocalAsync(), width: 300, height: 56)));

        // The printer the fakture go to.
        stack.Children.Add(DevicesUi.Heading("Печатач за фактури (A4)"));
        stack.Children.Add(_printers);
        stack.Children.Add(_state);
        stack.Children.Add(DevicesUi.Row(10, DevicesUi.Button("Пробна фактура",
            async () => await TrialAsync(), width: 220, height: 60)));

        ScrollViewer scroll = new() { Content = stack };
        Body = scroll;

        AddButton("Зачувај", async () => await SaveAsync());

        // Loading is posted on the UI thread after the page is attached, so the settings reads do
        // not hold up the constructor.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(async () => await LoadAsync());
    }

    private async Task LoadAsync()
    {
        await ShowHeaderAsync();

        // Without an IInvoicePrinter the list stays empty, and the page says that there are no
        // printers.
        _names = _printer?.Printers() ?? [];
        _printers.SetRows(_names.Select((name, i) =>
            new CatalogueRow(i, [name])));

        string selected = await _settings.GetAsync("invoice.printer") ?? string.Empty;
        // A saved printer that is no longer installed is not selected, yet the message below still
        // names it as in use.
        int at = _names.ToList().IndexOf(selected);
        if (at >= 0)
        {
            _printers.Select(at);
        }

        DevicesUi.Show(_state, _names.Count == 0
            ? new SetupMessage("На овој компјутер нема печатачи. Додајте го A4 печатачот " +
                "во системот и отворете го ова повторно.", true)
            : selected.Length == 0
                ? new SetupMessage("Изберете го печатачот за фактури.", true)
                : new SetupMessage("Фактурите одат на „" + selected + "“.", false));
    }

    /// <summary>
    /// Two sources can supply the header, and what they say is said on the page.
    /// The one Stratus brought down is taken first; failing that, the one
    /// written on this till.
    /// </summary>
    private async Task ShowHeaderAsync()
    {
        InvoiceHeader? fromStratus = InvoiceHeader.FromJson(
            await _settings.GetAsync("invoice.header"));
        // The last download error is kept in the settings, so it is still shown after the page is
        // closed and opened again.
        string failed = await _settings.GetAsync("invoice.header.error") ?? string.Empty;
        InvoiceHeader? local = await LocalInvoiceHeader.ReadAsync(_settings);

        _local.Text = local is null
            ? "Не е внесено." + (fromStratus is null
                ? " Без заглавие од Stratus или од касата, касата не издава фактура."
                : string.Empty)
            : $"{local.CompanyName} · ЕДБ {local.CompanyEdb} · број: {(local with { NumberTemplate = "{NUMBER}/{LONG_YEAR}" }).Number(1, DateTime.Now.Year)} …"
                + Environment.NewLine + (fromStratus is null
                    ? "Се користи — касата нема заглавие од Stratus."
                    : "Не се користи — касата има заглавие од Stratus.");
        // Red only when neither header exists, because then no invoice is issued.
        _local.Foreground = local is null && fromStratus is null ? Ui.Red : Ui.Ink;

        if (fromStratus is null)
        {
            _header.Text = "Уште не е преземено."
                + (local is null ? string.Empty : " Се користи заглавието на касата.")
                + (failed.Length > 0 ? Environment.NewLine + failed : string.Empty);
            // Muted rather than red when the local header stands in, because invoices can still be
            // printed.
            _header.Foreground = local is null ? Ui.Red : Ui.Muted;
            return;
        }

        List<string> lines =
        [
            "„" + (fromStratus.DocTypeName.Length > 0 ? fromStratus.DocTypeName
                : "Фактура/Испратница ПОС") + "“ (" + "240"
                + ") · магацин " + fromStratus.WarehouseCode + " · " + "број: "
                + fromStratus.Number(1, DateTime.Now.Year) + " …",
            // Kept on one line each.
            fromStratus.HeaderText.Replace("\r", string.Empty).Replace("\n", " · "),
            fromStratus.FooterText.Length > 0
                ? "Подножје: " + fromStratus.FooterText.Replace("\r", string.Empty).Replace("\n", " · ")
                : "Без подножје.",
            (fromStratus.LogoName.Length > 0 ? "Со лого. " : "Без лого. ")
                + "Преземено " + fromStratus.DownloadedAt.ToString("dd.MM.yyyy HH:mm",
                    System.Globalization.CultureInfo.GetCultureInfo("mk-MK")) + "."
        ];
        if (failed.Length > 0)
        {
            lines.Add("Последното преземање не успеа: " + failed);
        }
        _header.Text = string.Join(Environment.NewLine, lines);
        // A downloaded header is still shown when the latest download failed. It is drawn in red
        // so the old copy is not taken as current.
        _header.Foreground = failed.Length > 0 ? Ui.Red : Ui.Ink;
    }

    /// <summary>
    /// Brought down on the till itself, so a new bill style is in use at once —
    /// and an outage says so in the same place, instead of in a log nobody opens.
    /// </summary>
    private async Task DownloadAsync()
    {
        InvoiceHeaderSync? sync = _services.GetService<InvoiceHeaderSync>();
        // Both services must be registered. A sync without a Stratus client is reported the same
        // way as no sync.
        if (sync is null || _services.GetService<StratusClient>() is null)
        {
            await DialogLayer.Current.ShowAsync<string>(
                new MessageDialog("Касата не е поврзана со Stratus."));
            return;
        }

        try
        {
            // A successful run does not clear the stored error here. Any error that still shows
            // comes from what the sync leaves in the settings.
            await sync.RunAsync();
        }
        catch (Exception trying) when (trying is HttpRequestException or TaskCanceledException
            or InvalidOperationException)
        {
            // Only these exception types are recorded for the page. Any other exception still
            // propagates out of the button handler.
            await _settings.SetAsync("invoice.header.error", "Stratus не одговори: " + trying.Message);
        }
        await ShowHeaderAsync();
    }

    /// <summary>
    /// The header the till writes until Stratus has one it can print. The
    /// moment Stratus answers, that copy is used instead, and this one waits
    /// behind it unchanged.
    /// </summary>
    private async Task EditLocalAsync()
    {
        DialogLayer layer = DialogLayer.Current;
        InvoiceHeader? started = await LocalInvoiceHeader.ReadAsync(_settings);
        // A null result means the dialog was cancelled, and the saved header is left as it was.
        InvoiceHeader? edited = await layer.ShowAsync<InvoiceHeader?>(new LocalInvoiceHeaderDialog(started));
        if (edited is not null)
        {
            await LocalInvoiceHeader.SaveAsync(_settings, edited);
        }
        await ShowHeaderAsync();
    }

    /// <summary>
    /// The index is checked against _names because the list's rows and _names can differ, for
    /// example the single empty starting row.
    /// </summary>
    private string? Chosen => _printers.SelectedIndex is >= 0 and var at && at < _names.Count
        ? _names[at] : null;

    private async Task SaveAsync()
    {
        string? chosen = Chosen;
        if (chosen is null)
        {
            DevicesUi.Show(_state, new SetupMessage("Изберете го печатачот за фактури.", true));
            return;
        }
        await _settings.SetAsync("invoice.printer", chosen);
        Close(null);
    }

    /// <summary>A bill with a placeholder customer, printed where the fakture go.</summary>
    private async Task TrialAsync()
    {
        // The trial uses the printer highlighted now, even if it has not been saved, so a printer
        // can be tested before it is chosen.
        if ((_printer is not { } printer) || Chosen is not { } chosen)
        {
            DevicesUi.Show(_state, new SetupMessage("Прво изберете печатач.", true));
            return;
        }

        // The header is used as found; when there is none, a placeholder one
        // still lets the trial print.
        InvoiceHeader header = await InvoiceHeader.InUseAsync(_settings)
            ?? new InvoiceHeader { HeaderText = "Нема заглавие ни од Stratus ни од касата", FooterText = "Пробна фактура" };
        InvoiceSheet sheet = InvoiceSheet.From(TrialBill(), TrialCustomer, header,
            "ПРОБА", DateOnly.FromDateTime(DateTime.Now), "Проба");
        string? failure = await printer.PrintAsync(sheet, chosen);
        DevicesUi.Show(_state, failure is not null
            ? new SetupMessage(failure, true)
            : new SetupMessage("Пробната фактура отиде на „" + chosen + "“.", false));
    }

    private static Document TrialBill()
    {
        Document document = new()
        {
            Id = Guid.NewGuid(),
            Kind = DocumentKind.Receipt,
            BusinessDate = DateOnly.FromDateTime(DateTime.Now),
            TerminalId = Guid.Empty,
            OwnerUserId = 0,
            OpenedAt = DateTime.Now
        };
        (string name, decimal price, VatGroup group, int rate)[] lines =
        [
            ("Кафе", 80, VatGroup.A, 18),
            ("Пица", 450, VatGroup.B, 5),
            ("Вино", 900, VatGroup.A, 18)
        ];
        foreach ((string name, decimal price, VatGroup group, int rate) in lines)
        {
            document.AddLine(new DocumentLine
            {
                Id = Guid.NewGuid(),
                ProductId = 0,
                Code = string.Empty,
                Name = name,
                UnitPrice = Money.FromDecimal(price),
                VatGroup = group,
                VatRate = new Percent(rate * 100),
                AddedAt = DateTime.Now
            });
        }
        return document;
    }

    /// <summary>
    /// A fixed customer with an empty Guid, so no real customer record is used for the trial.
    /// </summary>
    private static readonly CustomerInfo TrialCustomer = new(
        Guid.Empty, null, string.Empty, "Пробен купувач ДООЕЛ",
        "4000000000000", "ул. Пробна бр. 1", "Скопје", true,
        "02 0000 000", "proba@primer.mk");
}
