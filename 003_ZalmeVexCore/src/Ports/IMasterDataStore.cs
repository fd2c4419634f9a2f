using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

/// <summary>
/// Local catalog and counterparty projection. Operators work against this store;
/// it is filled exclusively by SyncMasterDataFromStratus.
/// Port—the app never names the database engine.
/// </summary>
public interface IMasterDataStore
{
    /// <summary>
    /// At most one product for the code, or null; the code may be carried by several lines, and
    /// FindAllByBarcodeAsync returns all of them.
    /// </summary>
    Task<ProductInfo?> FindByBarcodeAsync(string barcode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every product line carrying the code — one article is commonly
    /// stocked under several lines (the código 0.00 dummies and the real
    /// line alike; ITEMS.CODE has no uniqueness constraint), and Z report
    /// details covers every one of them: SearchByBarcode answers List
    /// ("Found more that one item for given barcode.") and, unless the
    /// matches are equal in all details, asks the seller to pick one before
    /// the sale starts (BarcodeList.cs, APosWindow.cs). Inactive lines
    /// count; the two active default products that collide on price,
    /// subgroup, uses-pattern and VAT take the pattern's value cache
    /// suffix (pos_application.dat) instead and stay out of the pick.
    /// </summary>
    Task<IReadOnlyList<ProductInfo>> FindAllByBarcodeAsync(
        string barcode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lookup by inventory code; null when no product line carries it.
    /// </summary>
    Task<ProductInfo?> FindByCodeAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// One product by its numeric id, or null when the projection does not hold it.
    /// </summary>
    Task<ProductInfo?> GetProductAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Free-text search over the local catalog, returning at most limit products (50 when not
    /// given).
    /// </summary>
    Task<IReadOnlyList<ProductInfo>> SearchProductsAsync(
        string text, int limit = 50, CancellationToken cancellationToken = default);

    /// <summary>
    /// Products whose group is the given one; the projection is filled only by the Stratus sync.
    /// </summary>
    Task<IReadOnlyList<ProductInfo>> GetProductsOfGroupAsync(
        long groupId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every product line whose group is hidden—group ids in the order the
    /// dbMinihighlights query lists them (dbminihighlights.cs,
    /// ht_getProductsOfHiddenGroups>0, GetProductsOfHiddenGroups): the
    /// groups flagged in groups.per_local's hide column (comma-separated,
    /// loaded once, pos_application.dat's hide parameter), that Z report
    /// details therefore keep off the hot keys, reached instead by the
    /// filter apparatus (ButtonTemplate4x8 becomes a numeric "hidden"
    /// keypad item) and the ProcessPredefinedSearches "show hidden" code,
    /// by their barcodes and inventory codes.
    /// </summary>
    Task<IReadOnlyList<ProductInfo>> GetProductsOfHiddenGroupsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Product groups of the local catalog, including those hidden from the hot keys.
    /// </summary>
    Task<IReadOnlyList<ProductGroupInfo>> GetGroupsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The receptionist user with this txt_code (zalmeVexServer.receptionist.getReceptionistByPin:
    /// where txt_code=? and receptionist=true).
    /// </summary>
    Task<UserInfo?> FindUserByPinAsync(string pin, CancellationToken cancellationToken = default);

    /// <summary>
    /// How many receptionist users carry this txt_code (receivingcash.cs,
    /// ht_receiverPinExists—a PIN that matches more than one account
    /// identifies no one by itself).
    /// </summary>
    Task<int> CountUsersWithPinAsync(
        string pin, CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks a user up by the remote identity the sync gave it, not by PIN; null when unknown.
    /// </summary>
    Task<UserInfo?> GetUserAsync(long remoteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sections of the catalog projection, the same ones whose tables GetTablesAsync lists.
    /// </summary>
    Task<IReadOnlyList<SectionInfo>> GetSectionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Tables of one section from the catalog projection; an unknown section gives an empty list or
    /// none.
    /// </summary>
    Task<IReadOnlyList<TableInfo>> GetTablesAsync(
        Guid sectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Код НДС groups and the special-tax elements they combine, for the
    /// VatCalculator.
    /// </summary>
    Task<VatRules> GetVatRulesAsync(CancellationToken cancellationToken = default);
}
