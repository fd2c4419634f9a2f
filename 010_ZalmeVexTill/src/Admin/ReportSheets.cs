namespace ZalmeVex.Till;

using System.Globalization;
using System.Text;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Reports;

/// <summary>One column of a report sheet: header, relative width and right alignment.</summary>
public sealed record ReportColumn(string Header, int Width = 1, bool Right = false);

/// <summary>One row of a report sheet: its cells and whether it is shown in red.</summary>
public sealed record ReportRow(IReadOnlyList<string> Cells, bool Red = false);

/// <summary>One table of the reports page: a title, its columns and its rows.</summary>
public sealed record ReportSheet(string Title, IReadOnlyList<ReportColumn> Columns, IReadOnlyList<ReportRow> Rows);

/// <summary>The reports page's sheets, loaded for a date range from the day and supervisor reports.</summary>
public sealed class ReportSheets(DayReportService days, SupervisorReports supervisor, IClock clock)
{
    private static readonly CultureInfo Mk = CultureInfo.GetCultureInfo("mk-MK");

    /// <summary>The control log filter: every kind first, then each audit kind by its label.</summary>
    public static IReadOnlyList<string> ControlFilter { get; } = ["Сите", .. SupervisorReports.Kinds.Select(k => k.Label)];

    /// <summary>UTF-8 with a byte order mark, so spreadsheets read the Cyrillic text.</summary>
    public static Encoding CsvEncoding { get; } = new UTF8Encoding(true);

    /// <summary>The summary text of the loaded range.</summary>
    public string Summary { get; private set; } = string.Empty;

    /// <summary>How many control entries the selected filter holds.</summary>
    public string ControlHint { get; private set; } = string.Empty;

    /// <summary>The bills of the loaded range, in the order of the Bills sheet.</summary>
    public IReadOnlyList<BillRow> BillRows { get; private set; } = [];

    public ReportSheet Users { get; private set; } = Empty("По келнер");
    public ReportSheet Products { get; private set; } = Empty("Артикли");
    public ReportSheet Bills { get; private set; } = Empty("Сметки");
    public ReportSheet Control { get; private set; } = Empty("Контрола");
    public ReportSheet Discounts { get; private set; } = Empty("Попусти");
    public ReportSheet Hours { get; private set; } = Empty("По час");
    public ReportSheet Open { get; private set; } = Empty("Отворени сметки");
    public ReportSheet Tables { get; private set; } = Empty("Маси");

    /// <summary>Every sheet, in tab order, for the CSV export.</summary>
    public IReadOnlyList<ReportSheet> All => [Users, Products, Bills, Control, Discounts, Hours, Open, Tables];

    /// <summary>Loads every sheet for the range; <paramref name="filter"/> indexes <see cref="ControlFilter"/>.</summary>
    public async Task LoadAsync(DateOnly from, DateOnly to, int filter)
    {
        var summary = await days.SummaryAsync(from, to).ConfigureAwait(false);
        StringBuilder text = new();
        text.Append(CultureInfo.InvariantCulture, $"{from:dd.MM.yyyy} – {to:dd.MM.yyyy}   Промет: {M(summary.Turnover)}   ");
        text.Append(CultureInfo.InvariantCulture, $"Фискални: {summary.FiscalBills} ({M(summary.FiscalTotal)})   Нефискални: {summary.NonFiscalBills} ({M(summary.NonFiscalTotal)})   ");
        text.Append(CultureInfo.InvariantCulture, $"Сторна: {summary.VoidBills} ({M(summary.VoidTotal)})   Отворени: {summary.OpenBills} ({M(summary.OpenTotal)})");
        if (summary.Payments.Count > 0) text.AppendLine().Append(string.Join("   ", summary.Payments.Select(p => $"{ClosedBillDetails.PaymentText(Enum.Parse<PaymentType>(p.Type))}: {p.Count} ({M(p.Total)})")));
        Summary = text.ToString();
        Users = new("По келнер", [new("Келнер", 3), new("Сметки", 1, true), new("Сторна", 1, true), new("Готовина", 2, true), new("Вкупно", 2, true)],
            [.. summary.ByUser.Select(u => new ReportRow([u.Name, N(u.Bills), N(u.Voids), M(u.Cash), M(u.Total)]))]);
        var products = await days.ProductSalesAsync(from, to).ConfigureAwait(false);
        Products = new("Артикли", [new("Шифра", 1), new("Артикл", 4), new("Количина", 1, true), new("Откажано", 1, true), new("Вкупно", 2, true)],
            [.. products.Select(p => new ReportRow([p.Code, p.Name, Q(p.Quantity), Q(p.Cancelled), M(p.Total)], p.Cancelled.Value != 0))]);
        BillRows = await days.BillsAsync(from, to).ConfigureAwait(false);
        Bills = new("Сметки", [new("Број", 1, true), new("Вид", 1), new("Фискал", 1), new("Маса", 2), new("Келнер", 2), new("Затворена", 2), new("Вкупно", 2, true)],
            [.. BillRows.Select(b => new ReportRow([N(b.Number), b.IsVoid ? "Сторно" : "Сметка", ClosedBillDetails.ModeText(Enum.Parse<FiscalMode>(b.FiscalMode)), b.TableName, b.UserName, b.ClosedAt?.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) ?? string.Empty, M(b.Total)], b.IsVoid))]);
        var discounts = await supervisor.DiscountsByUserAsync(from, to).ConfigureAwait(false);
        var cancels = await supervisor.CancelledLinesByUserAsync(from, to).ConfigureAwait(false);
        Discounts = new("Попусти", [new("Келнер", 3), new("Сметки / ставки", 1, true), new("Вредност", 2, true), new("Удел %", 1, true)],
            [.. discounts.Select(d => new ReportRow([d.Name, N(d.Bills), M(d.Given), d.Share.ToString("0.0", Mk)])),
             .. cancels.Select(c => new ReportRow(["Откажано: " + c.Name, N(c.Lines), M(c.Value), string.Empty], true))]);
        var hours = await supervisor.ByHourAsync(from, to).ConfigureAwait(false);
        Hours = new("По час", [new("Час", 1), new("Ставки", 1, true), new("Вкупно", 2, true)],
            [.. hours.Select(h => new ReportRow([h.Hour.ToString("00", CultureInfo.InvariantCulture) + ":00", N(h.Lines), M(h.Total)]))]);
        var open = await supervisor.OpenBillsNowAsync(clock.Now).ConfigureAwait(false);
        Open = new("Отворени сметки", [new("Маса", 2), new("Келнер", 2), new("Отворена", 2), new("Време", 1, true), new("Рунди", 1, true), new("Вкупно", 2, true)],
            [.. open.Select(o => new ReportRow([o.TableName, o.User, o.OpenedAt.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture), T(o.Age), N(o.Rounds), M(o.Total)], o.IsPaying))]);
        var tables = await supervisor.TableTimeByUserAsync(from, to).ConfigureAwait(false);
        Tables = new("Маси", [new("Келнер", 3), new("Сметки", 1, true), new("Просечно", 1, true), new("Најдолго", 1, true), new("Вкупно", 2, true)],
            [.. tables.Select(t => new ReportRow([t.Name, N(t.Bills), T(t.Average), T(t.Longest), M(t.Total)]))]);
        await LoadControlAsync(from, to, filter).ConfigureAwait(false);
    }

    /// <summary>Loads the control log for the range, filtered by the <see cref="ControlFilter"/> index.</summary>
    public async Task LoadControlAsync(DateOnly from, DateOnly to, int filter)
    {
        var kinds = SupervisorReports.Kinds;
        IReadOnlyList<string>? actions = filter > 0 && filter <= kinds.Count ? [kinds[filter - 1].Code] : null;
        var log = await supervisor.ControlLogAsync(from, to, actions).ConfigureAwait(false);
        string Label(string code) => kinds.FirstOrDefault(k => k.Code == code).Label ?? code;
        Control = new("Контрола", [new("Време", 2), new("Настан", 2), new("Корисник", 2), new("Одобрил", 2), new("Маса", 1), new("Детали", 4)],
            [.. log.Select(a => new ReportRow([a.At.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), Label(a.Action), a.User, a.Approver, a.TableName, a.Details]))]);
        ControlHint = $"Контрола ({ControlFilter[Math.Clamp(filter, 0, ControlFilter.Count - 1)]}): {log.Count} записи";
    }

    /// <summary>The lines of one bill as one text, cancelled lines marked.</summary>
    public async Task<string> LinesAsync(BillRow bill)
    {
        var lines = await days.BillLinesAsync(bill.Id).ConfigureAwait(false);
        if (lines.Count == 0) return $"Сметка {bill.Number}: нема ставки.";
        return $"Сметка {bill.Number}: " + string.Join("; ", lines.Select(l => $"{l.Name} {Q(l.Quantity)} × {M(l.UnitPrice)} = {M(l.Total)}"
            + (l.IsCancelled || l.CancelledQuantity.Value != 0 ? $" (откажано {Q(l.CancelledQuantity)} {l.CancelReason} {l.CancelledBy})".TrimEnd() : string.Empty)));
    }

    /// <summary>The suggested export file name for the range.</summary>
    public static string FileName(DateOnly from, DateOnly to) =>
        from == to ? $"izvestaj_{from:yyyy-MM-dd}.csv" : $"izvestaj_{from:yyyy-MM-dd}_{to:yyyy-MM-dd}.csv";

    /// <summary>The sheets as semicolon-separated text: each sheet's title, header and rows, a blank line between.</summary>
    public static string Csv(IEnumerable<ReportSheet> sheets)
    {
        StringBuilder csv = new();
        foreach (var sheet in sheets)
        {
            csv.Append(Field(sheet.Title)).Append("\r\n");
            csv.Append(string.Join(";", sheet.Columns.Select(c => Field(c.Header)))).Append("\r\n");
            foreach (var row in sheet.Rows) csv.Append(string.Join(";", row.Cells.Select(Field))).Append("\r\n");
            csv.Append("\r\n");
        }
        return csv.ToString();
    }

    private static string Field(string value) =>
        value.IndexOfAny([';', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private static ReportSheet Empty(string title) => new(title, [], []);
    private static string M(Money money) => money.Amount.ToString("N2", Mk);
    private static string Q(Quantity quantity) => quantity.Value.ToString("0.###", Mk);
    private static string N(int value) => value.ToString(CultureInfo.InvariantCulture);
    private static string T(TimeSpan span) => $"{(int)span.TotalHours}:{span.Minutes:00}";
}
