namespace ZalmeVex.Core.Ports;

public interface IButtonLookEditor
{
    Task<ButtonLook?> GetAsync(ButtonKind kind, long id, CancellationToken cancellationToken = default);
    Task SetColorAsync(ButtonKind kind, long id, string color, CancellationToken cancellationToken = default);
    /// <summary>
    /// The picture is passed as PNG bytes.
    /// </summary>
    Task SetPictureAsync(ButtonKind kind, long id, byte[] png, CancellationToken cancellationToken = default);
    Task ClearPictureAsync(ButtonKind kind, long id, CancellationToken cancellationToken = default);
}

public interface ICatalogEditor
{
    Task<IReadOnlyList<CatalogEntry>> ListAsync(string search = "", CancellationToken cancellationToken = default);
    Task<long> CreateProductAsync(CatalogDraft draft, CancellationToken cancellationToken = default);
    Task UpdateProductAsync(long id, CatalogDraft draft, CancellationToken cancellationToken = default);
    Task RetireProductAsync(long id, CancellationToken cancellationToken = default);
    Task RestoreProductAsync(long id, CancellationToken cancellationToken = default);
    Task<long> CreateGroupAsync(string name, string? color = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// exceptId is left out of the check, so a product can keep its own code when it is edited.
    /// </summary>
    Task<bool> CodeTakenAsync(string code, long? exceptId = null, CancellationToken cancellationToken = default);
}

public interface ICustomerStore
{
    Task<IReadOnlyList<CustomerInfo>> SearchAsync(string text, int limit = 50, CancellationToken cancellationToken = default);
    Task<CustomerInfo?> GetAsync(Guid id, CancellationToken cancellationToken = default);
    Task<CustomerInfo?> FindByEdbAsync(string edb, CancellationToken cancellationToken = default);
    /// <summary>
    /// Every field is required as a string, and userId goes with the new customer.
    /// </summary>
    Task<CustomerInfo> CreateAsync(string name, string edb, string address, string city, string phone, string email, long userId,
        CancellationToken cancellationToken = default);
}

public interface IDayMessageStore
{
    Task<IReadOnlyList<DayMessage>> GetForDayAsync(DateOnly businessDate, CancellationToken cancellationToken = default);
    Task<DayMessage> AddAsync(DateOnly businessDate, string text, long userId, CancellationToken cancellationToken = default);
    Task RemoveAsync(Guid id, CancellationToken cancellationToken = default);
}

public interface IFavouriteProducts
{
    /// <summary>
    /// Favourites are per terminal and per business day, and max caps how many come back.
    /// </summary>
    Task<IReadOnlyList<long>> GetAsync(Guid terminalId, DateOnly businessDate, int max, CancellationToken cancellationToken = default);
}

public interface IFiscalDevice
{
    string Name { get; }
    Task<FiscalDeviceStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<FiscalPrintResult> PrintReceiptAsync(FiscalReceipt receipt, CancellationToken cancellationToken = default);
    Task<FiscalPrintResult> RecoverOpenReceiptAsync(CancellationToken cancellationToken = default);
}
