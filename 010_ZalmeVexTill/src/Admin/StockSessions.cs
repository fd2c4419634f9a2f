using System.Globalization;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// A write-off in progress: an open document of its own kind that takes products and their
/// quantities, saved (closed, with its number) once confirmed or cancelled when the page closes.
/// </summary>
public sealed class WriteOffSession(IMasterDataStore masterData, SalesService sales, UserInfo user)
{
    private bool _saved;

    public Document? Document { get; private set; }

    public IReadOnlyList<DocumentLine> Lines => Document?.ActiveLines ?? [];

    public Money Total => Document?.Total ?? Money.Zero;

    public bool CanSave => !_saved && Document is { IsEmpty: false };

    public async Task OpenAsync() => Document = await sales.OpenBillAsync(user.Id, null, null, DocumentKind.WriteOff).ConfigureAwait(false);

    public Task<IReadOnlyList<ProductInfo>> SearchAsync(string? text) => StockLookup.SearchAsync(masterData, text);

    public Task<ProductInfo?> FindTypedAsync(string? text) => StockLookup.FindTypedAsync(masterData, text);

    /// <summary>The typed quantity; 0 when it cannot be read.</summary>
    public static decimal ReadQuantity(string? text) =>
        decimal.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var q)
        && q > 0 && q <= 100_000 ? decimal.Round(q, 3) : 0;

    public async Task AddAsync(ProductInfo product, decimal quantity)
    {
        if (Document is not { } document || quantity <= 0) return;
        await sales.AddProductAsync(document, product, Quantity.FromDecimal(quantity), user.Id).ConfigureAwait(false);
        Document = await sales.GetRequiredAsync(document.Id).ConfigureAwait(false);
    }

    public async Task RemoveAsync(Guid lineId)
    {
        if (Document is not { } document) return;
        await sales.CancelLineAsync(document, lineId, user.Id, "отпис").ConfigureAwait(false);
        Document = await sales.GetRequiredAsync(document.Id).ConfigureAwait(false);
    }

    /// <summary>Confirms and saves the write-off; its number, or null when not saved.</summary>
    public async Task<int?> SaveAsync(ITillDialogs dialogs, object owner)
    {
        if (!CanSave || Document is not { } document) return null;
        if (!await dialogs.AskAsync(owner, $"Отпис на {document.ActiveLines.Count} ставки во вредност {MoneyText.Format(document.Total)}. Да се зачува?",
                "Зачувај").ConfigureAwait(false))
            return null;
        var number = await sales.CloseStockDocumentAsync(document).ConfigureAwait(false);
        _saved = true;
        return number;
    }

    /// <summary>Drops a write-off that was not saved.</summary>
    public async Task CancelAsync()
    {
        if (_saved || Document is not { } document) return;
        Document = null;
        await sales.CancelAsync(await sales.GetRequiredAsync(document.Id).ConfigureAwait(false), user.Id).ConfigureAwait(false);
    }

    public static string SavedText(int number) => $"Отписот бр. {number} е зачуван.";
}

/// <summary>
/// A stock take in progress: what was counted against what the till expected, kept as an open
/// document until it is saved, so an interrupted count can be resumed.
/// </summary>
public sealed class StockTakeSession(IMasterDataStore masterData, SalesService sales, UserInfo user)
{
    /// <summary>One counted product against the stock the till expected.</summary>
    public sealed record Row(DocumentLine Line, decimal Counted, decimal Expected)
    {
        public decimal Difference => Counted - Expected;
        public bool IsShort => Difference < 0;
        public bool IsOver => Difference > 0;
        public string CountedText => Counted.ToString("0.###", CultureInfo.InvariantCulture);
        public string ExpectedText => Expected.ToString("0.###", CultureInfo.InvariantCulture);
        public string DifferenceText => (Difference > 0 ? "+" : string.Empty) + Difference.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private readonly Dictionary<long, decimal> _expected = [];
    private bool _saved;

    public Document? Document { get; private set; }

    public IReadOnlyList<Row> Rows => Document?.ActiveLines
        .Select(l => new Row(l, l.Quantity.Value, _expected.GetValueOrDefault(l.ProductId))).ToList() ?? [];

    public string SummaryText
    {
        get
        {
            var rows = Rows;
            return $"Избројани: {rows.Count} · помалку: {rows.Count(r => r.IsShort)} · повеќе: {rows.Count(r => r.IsOver)}";
        }
    }

    /// <summary>Resumes the stock take left open, once confirmed, or starts a new one.</summary>
    public async Task StartOrResumeAsync(ITillDialogs dialogs, object owner)
    {
        var open = await sales.FindOpenStockTakeAsync();
        if (open is not null && !open.IsEmpty
            && await dialogs.AskAsync(owner, $"Има започнат попис со {open.ActiveLines.Count} ставки. Да се продолжи?", "Продолжи")
                .ConfigureAwait(false))
        {
            Document = open;
            foreach (var line in open.ActiveLines) await ExpectAsync(line.ProductId).ConfigureAwait(false);
            return;
        }
        if (open is not null) await sales.CancelAsync(open, user.Id).ConfigureAwait(false);
        Document = await sales.OpenBillAsync(user.Id, null, null, DocumentKind.StockTake).ConfigureAwait(false);
    }

    private async Task ExpectAsync(long productId)
    {
        if (!_expected.ContainsKey(productId) && await masterData.GetProductAsync(productId).ConfigureAwait(false) is { } product)
            _expected[productId] = product.Stock.Value;
    }

    public Task<IReadOnlyList<ProductInfo>> SearchAsync(string? text) => StockLookup.SearchAsync(masterData, text);

    public Task<ProductInfo?> FindTypedAsync(string? text) => StockLookup.FindTypedAsync(masterData, text);

    /// <summary>Counts <paramref name="quantity"/> more of the product.</summary>
    public async Task AddAsync(ProductInfo product, decimal quantity)
    {
        if (Document is not { } document || quantity <= 0) return;
        _expected.TryAdd(product.Id, product.Stock.Value);
        if (document.ActiveLines.FirstOrDefault(l => l.ProductId == product.Id) is { } counted)
            await sales.SetQuantityAsync(document, counted.Id, counted.Quantity + Quantity.FromDecimal(quantity)).ConfigureAwait(false);
        else
            await sales.AddProductAsync(document, product, Quantity.FromDecimal(quantity), user.Id).ConfigureAwait(false);
        Document = await sales.GetRequiredAsync(document.Id).ConfigureAwait(false);
    }

    /// <summary>Asks for the counted quantity of a line again.</summary>
    public async Task EditAsync(ITillDialogs dialogs, object owner, DocumentLine line)
    {
        if (Document is not { } document) return;
        var counted = await dialogs.NumberAsync(owner, $"Избројано: {line.Name}", line.Quantity.Value, 0.001m, 100_000m).ConfigureAwait(false);
        if (counted is not { } value) return;
        await sales.SetQuantityAsync(document, line.Id, Quantity.FromDecimal(value)).ConfigureAwait(false);
        Document = await sales.GetRequiredAsync(document.Id).ConfigureAwait(false);
    }

    public async Task RemoveAsync(Guid lineId)
    {
        if (Document is not { } document) return;
        await sales.CancelLineAsync(document, lineId, user.Id, "попис").ConfigureAwait(false);
        Document = await sales.GetRequiredAsync(document.Id).ConfigureAwait(false);
    }

    /// <summary>Confirms and saves the count as a closed document; its rows, or null when not saved.</summary>
    public async Task<IReadOnlyList<Row>?> SaveAsync(ITillDialogs dialogs, object owner)
    {
        if (_saved || Document is not { IsEmpty: false } document) return null;
        var rows = Rows;
        if (!await dialogs.AskAsync(owner, SummaryText + ". Да се затвори пописот?", "Затвори").ConfigureAwait(false))
            return null;
        await sales.CloseStockDocumentAsync(document).ConfigureAwait(false);
        _saved = true;
        return rows;
    }

    /// <summary>The document to cancel when the page closes unsaved: only an empty one; a count is kept to resume.</summary>
    public Document? TakeAbandoned()
    {
        if (_saved || Document is not { IsEmpty: true } document) return null;
        Document = null;
        return document;
    }

    public Task CancelAsync(Document document) => sales.CancelAsync(document, user.Id);

    public static string SavedText(IReadOnlyList<Row> rows) =>
        $"Пописот е зачуван: {rows.Count} ставки, со разлика {rows.Count(r => r.Difference != 0)}.";
}

/// <summary>Finding products for the stock pages: a search, or the typed barcode or code.</summary>
internal static class StockLookup
{
    public static Task<IReadOnlyList<ProductInfo>> SearchAsync(IMasterDataStore masterData, string? text) =>
        masterData.SearchProductsAsync((text ?? string.Empty).Trim(), 100);

    public static async Task<ProductInfo?> FindTypedAsync(IMasterDataStore masterData, string? text)
    {
        var typed = (text ?? string.Empty).Trim();
        if (typed.Length == 0) return null;
        return await masterData.FindByBarcodeAsync(typed).ConfigureAwait(false)
               ?? await masterData.FindByCodeAsync(typed).ConfigureAwait(false);
    }
}
