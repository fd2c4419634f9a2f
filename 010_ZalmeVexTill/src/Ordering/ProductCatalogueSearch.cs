using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>The product list's search: an exact code or barcode first, then the names that match.</summary>
public static class ProductCatalogueSearch
{
    /// <summary>The most products listed.</summary>
    public const int Limit = 200;

    /// <summary>The products for the typed text; the first ones of the catalogue when it is empty.</summary>
    public static async Task<IReadOnlyList<ProductInfo>> FindAsync(IMasterDataStore products, string? text)
    {
        var search = (text ?? string.Empty).Trim();
        var found = new List<ProductInfo>();
        if (search.Length > 0)
        {
            if (await products.FindByCodeAsync(search).ConfigureAwait(false) is { } byCode) found.Add(byCode);
            found.AddRange(await products.FindAllByBarcodeAsync(search).ConfigureAwait(false));
        }
        found.AddRange(await products.SearchProductsAsync(search, Limit).ConfigureAwait(false));
        return found.DistinctBy(p => p.Id).Take(Limit).ToList();
    }
}
