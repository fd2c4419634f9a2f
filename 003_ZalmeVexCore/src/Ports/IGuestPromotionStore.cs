namespace ZalmeVex.Core.Ports;

/// <summary>
/// Pictures shown to guests during idle time (zalmeVexServer's PromotionsDAO,
/// promotions.dat). Port.
/// </summary>
public interface IGuestPromotionStore
{
    /// <summary>
    /// Every stored picture, in the ordering that AddAsync appends to and MoveAsync changes.
    /// </summary>
    Task<IReadOnlyList<GuestPromotion>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores one picture as given (promotionFiles' file set arrives
    /// already resized and JPEG-encoded) at the end of the ordering.
    /// </summary>
    Task<GuestPromotion> AddAsync(
        byte[] jpeg, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes one picture by its local identity; the interface states no other effect on the
    /// ordering.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Moves one picture by the given number of steps in the ordering
    /// (promotionFiles' moving up/down).
    /// </summary>
    Task MoveAsync(Guid id, int by, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the projection with what came from Stratus
    /// (AbstractMatmanApiFacade.GetAllGuestPromotions/CleanGuestPromotions):
    /// the whole set, in the remote's order, each with its remote identity,
    /// MD5 and bytes; ChangedUtc is stamped by the store. Nothing here
    /// queues—catalog mirroring never does.
    /// </summary>
    Task ReplaceFromStratusAsync(
        IReadOnlyList<(string RemoteId, string? Md5, byte[] Jpeg)> pictures,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Identity and MD5 of every stored picture, by remote id — what has
    /// to be checked before an empty Stratus answer may clean the
    /// projection: remote pictures without MD5 are always downloaded
    /// (promotionFiles' md5 comparison take), so a stored picture whose
    /// remote entry carries none is nonetheless acquired.
    /// </summary>
    Task<IReadOnlyDictionary<string, string?>> StratusHashesAsync(
        CancellationToken cancellationToken = default);
}
