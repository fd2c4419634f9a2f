using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;

namespace ZalmeVex.Core.Application;

/// <summary>
/// Tickets are always fetched by station ids. An empty station list is passed through as it is.
/// </summary>
public interface IKitchenTicketStore
{
    Task AddAsync(KitchenTicket ticket, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<KitchenTicket>> OpenAsync(IReadOnlyCollection<long> stations, CancellationToken cancellationToken = default);
    /// <summary>
    /// count is given by the caller on each call.
    /// </summary>
    Task<IReadOnlyList<KitchenTicket>> RecentlyDoneAsync(IReadOnlyCollection<long> stations, int count, CancellationToken cancellationToken = default);
    Task SetDoneAsync(Guid ticketId, DateTime? at, CancellationToken cancellationToken = default);
    Task ToggleLineAsync(Guid ticketId, Guid lineId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<KitchenState>> StatesAsync(IReadOnlyCollection<Guid> documents, CancellationToken cancellationToken = default);
    /// <summary>
    /// Acknowledge works on a document id, while the other calls here use ticket ids.
    /// </summary>
    Task AcknowledgeAsync(Guid documentId, DateTime at, CancellationToken cancellationToken = default);
}

public interface IModifierEditor
{
    /// <summary>
    /// The same min and max pair is sent on both add and update, so an update must send both again.
    /// </summary>
    Task<long> AddGroupAsync(string name, ModifierKind kind, int minChoices, int maxChoices, CancellationToken cancellationToken = default);
    Task UpdateGroupAsync(long id, string name, ModifierKind kind, int minChoices, int maxChoices, CancellationToken cancellationToken = default);
    Task RemoveGroupAsync(long id, CancellationToken cancellationToken = default);
    /// <summary>
    /// priceDelta is Money rather than a raw number. productId is optional.
    /// </summary>
    Task<long> AddOptionAsync(long groupId, string name, Money priceDelta, long? productId, CancellationToken cancellationToken = default);
    Task UpdateOptionAsync(long id, string name, Money priceDelta, long? productId, CancellationToken cancellationToken = default);
    Task RemoveOptionAsync(long id, CancellationToken cancellationToken = default);
    /// <summary>
    /// applies sets or clears the link between the group and one object of the given kind.
    /// </summary>
    Task SetTargetAsync(long groupId, string kind, long objectId, bool applies, CancellationToken cancellationToken = default);
    /// <summary>
    /// The combo is given as a whole list of items for the product.
    /// </summary>
    Task SetComboAsync(long productId, IReadOnlyList<ComboItem> items, CancellationToken cancellationToken = default);
}

public interface IModifierStore
{
    Task<ModifierSetup> GetAsync(CancellationToken cancellationToken = default);
}

public interface IPhoneStore
{
    Task<IReadOnlyList<PhoneDevice>> GetAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The hash is stored next to the device, and FindActiveAsync looks devices up by that same
    /// hash. Both sides must hash a token the same way, or a registered phone will not be found.
    /// </summary>
    Task AddAsync(PhoneDevice phone, string tokenHash, CancellationToken cancellationToken = default);
    Task<PhoneDevice?> FindActiveAsync(string tokenHash, CancellationToken cancellationToken = default);
    Task TouchAsync(Guid id, DateTime at, CancellationToken cancellationToken = default);
    /// <summary>
    /// A revoke records who did it and when.
    /// </summary>
    Task RevokeAsync(Guid id, long userId, DateTime at, CancellationToken cancellationToken = default);
    Task SetModeAsync(Guid id, PhoneMode mode, CancellationToken cancellationToken = default);
    Task SetStationsAsync(Guid id, IReadOnlyList<long> stations, CancellationToken cancellationToken = default);
}

public interface IPriceRuleStore
{
    Task<IReadOnlyList<PriceRule>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<PriceRule> SaveAsync(PriceRule rule, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid ruleId, CancellationToken cancellationToken = default);
}

public interface IProductMenuStore
{
    Task<ProductMenuInfo?> GetAsync(long productId, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<long, ProductMenuInfo>> GetAllAsync(CancellationToken cancellationToken = default);
    Task SetAsync(ProductMenuInfo info, CancellationToken cancellationToken = default);
}

public interface IQrOrderStore
{
    /// <summary>
    /// A whole batch of remote orders is merged in one call.
    /// </summary>
    Task<bool> MergeAsync(IReadOnlyList<RemoteQrOrder> orders, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<QrOrder>> ActiveAsync(CancellationToken cancellationToken = default);
    Task<QrOrder?> GetAsync(long id, CancellationToken cancellationToken = default);
    /// <summary>
    /// A claim records who took the order from whom, why, which lines, and when.
    /// </summary>
    Task ClaimAsync(long id, string from, string to, string by, string reason, string linesJson, DateTime at, bool queue, CancellationToken cancellationToken = default);
    Task ConfirmedAsync(long id, Guid documentId, string by, string linesJson, DateTime at, CancellationToken cancellationToken = default);
    Task ReleaseAsync(long id, CancellationToken cancellationToken = default);
}

public interface IRoundPrinter
{
    Task<string> PrintRoundAsync(Document document, int round, string waiterName, CancellationToken cancellationToken = default);
}

public interface ISlipFailureStore
{
    /// <summary>
    /// Failures stay open until ResolveAsync is called with that failure's id.
    /// </summary>
    Task AddAsync(SlipFailure failure, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SlipFailure>> OpenAsync(Guid documentId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is a set of document ids, so each document appears at most once.
    /// </summary>
    Task<IReadOnlySet<Guid>> DocumentsWithOpenAsync(CancellationToken cancellationToken = default);
    Task ResolveAsync(Guid failureId, DateTime at, CancellationToken cancellationToken = default);
}

public interface ISoldOutStore
{
    /// <summary>
    /// Sold-out marks are keyed by business day, so a mark set on one day is not returned for
    /// another. Set and clear must use the same day.
    /// </summary>
    Task<IReadOnlyList<long>> GetAsync(DateOnly businessDay, CancellationToken cancellationToken = default);
    Task SetAsync(long productId, DateOnly businessDay, long? userId, DateTime at, CancellationToken cancellationToken = default);
    Task ClearAsync(long productId, DateOnly businessDay, CancellationToken cancellationToken = default);
}

public interface IStationEditor
{
    Task<long> AddAsync(string name, string color, CancellationToken cancellationToken = default);
    Task RenameAsync(long id, string name, CancellationToken cancellationToken = default);
    Task SetDefaultAsync(long id, CancellationToken cancellationToken = default);
    Task RemoveAsync(long id, CancellationToken cancellationToken = default);
    /// <summary>
    /// stationId is nullable here and on RouteProductAsync.
    /// </summary>
    Task RouteGroupAsync(long groupId, long? stationId, CancellationToken cancellationToken = default);
    Task RouteProductAsync(long productId, long? stationId, CancellationToken cancellationToken = default);
}

public interface IStationStore
{
    Task<StationSetup> GetAsync(CancellationToken cancellationToken = default);
}

public interface ITableCallStore
{
    Task<string> TokenForAsync(Guid tableId, string token, DateTime at, CancellationToken cancellationToken = default);
    /// <summary>
    /// Remote calls are merged in one batch, like the QR orders.
    /// </summary>
    Task<bool> MergeAsync(IReadOnlyList<RemoteTableCall> calls, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OpenTableCall>> OpenAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A table is handled by its id, and the call returns a list of ids.
    /// </summary>
    Task<IReadOnlyList<long>> HandleAsync(Guid tableId, DateTime at, CancellationToken cancellationToken = default);
}
