using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// Една и съща логика при баркод и ръчно търсене:
///   1. точен баркод
///   2. точно съвпадение по код
///   3. търсене по името / кода
/// При един резултат се продължава, при няколко — показват се и се чака избор.
/// </summary>
public sealed class ProductLookup(IMasterDataStore products)
{
    /// <summary>Колко реда най-много се връщат</summary>
    public int Limit { get; set; } = 50;

    /// <summary>
    /// The steps stop at the first that yields anything; a single code match wins over any name
    /// matches.
    /// </summary>
    public async Task<LookupResult> FindAsync(string text, CancellationToken cancellationToken = default)
    {
        // Null text is not handled and throws here.
        var normalized = text.Trim();
        // Blank or whitespace input never reaches the store.
        if (normalized.Length is 0)
            return LookupResult.Nothing;

        // 1. Един баркод може да е на няколко артикула — тогава кандидатите
        // се показват за избор, вместо търсенето да откаже
        var byBarcode = await products.FindAllByBarcodeAsync(normalized, cancellationToken).ConfigureAwait(false);
        if (byBarcode.Count == 1) return LookupResult.Found(byBarcode[0], LookupMatch.Barcode);
        // Several barcode matches are shown for choice and the code and name search is skipped.
        if (byBarcode.Count > 1) return LookupResult.Many(byBarcode);

        var byCode = await products.FindByCodeAsync(normalized, cancellationToken).ConfigureAwait(false);
        // Exact code is checked only when no barcode matched, so a barcode equal to another
        // product's code finds the barcode product.
        if (byCode is not null) return LookupResult.Found(byCode, LookupMatch.Code);

        // Name search is capped at Limit rows, e.g. 50; a query matching more shows only those.
        var candidates = await products.SearchProductsAsync(normalized, Limit, cancellationToken).ConfigureAwait(false);
        return candidates.Count switch
        {
            0 => LookupResult.Nothing,
            1 => LookupResult.Found(candidates[0], LookupMatch.Name),
            _ => LookupResult.Many(candidates),
        };
    }

    public Task<IReadOnlyList<ProductInfo>> SearchAsync(string text, CancellationToken cancellationToken = default) =>
        products.SearchProductsAsync(text.Trim(), Limit, cancellationToken);
}

/// <summary>
/// Резултат от търсене
/// </summary>
/// <param name="Product">точно един намерен продукт — останалите полета са празни</param>
/// <param name="Candidates">няколко съвпадения — формата да ги покаже за избор</param>
public readonly record struct LookupResult(
    ProductInfo? Product,
    IReadOnlyList<ProductInfo> Candidates,
    LookupMatch Match)
{
    /// <summary>
    /// Nothing, Found and Many are the only shapes: at most one of Product or Candidates is filled.
    /// </summary>
    public static readonly LookupResult Nothing = new(null, [], LookupMatch.None);

    public static LookupResult Found(ProductInfo product, LookupMatch match) => new(product, [], match);

    public static LookupResult Many(IReadOnlyList<ProductInfo> candidates) => new(null, candidates, LookupMatch.None);

    public bool IsFound => Product is not null;
    public bool NeedsChoice => Product is null && Candidates.Count > 0;
    public bool IsEmpty => Product is null && Candidates.Count == 0;
}
