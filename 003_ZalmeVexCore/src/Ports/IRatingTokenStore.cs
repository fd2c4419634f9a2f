namespace ZalmeVex.Core.Ports;

/// <summary>
/// Mints the rating token printed on every fiscal slip (readings
/// 58_rating.md): the TokenMessages string built for zalmeVexServer lead the
/// client signs it (Bramevia.Tax.Rating.RatingClient) and Stratus files
/// the ЧЕК it receives against the terminal's waiters who signed in at or
/// before the moment of purchase.
///
/// A port because what a token must not do is decided once, in the store,
/// not by its callers: Sale_WithDisAndTAX can be replayed by recovery
/// (the slip the device is holding has to carry a token that verifies
/// point for point), so minting must not consume a counter the way
/// ISequenceService consumes the slip number — the same slip printed
/// twice must hand out one token, or a replayed lead earns its waiters a
/// second ЧЕК. Implementations are retry-safe: two concurrent callers for
/// the same document agree on one token, and a token whose print never
/// completed is reused by the next print of that document.
/// </summary>
public interface IRatingTokenStore
{
    /// <summary>
    /// The document's 22-character token, created the first time, stored
    /// with the shift (date_of_shift), the waiter id and its own creation
    /// second—the same bytes (microsec) on every later call, but the
    /// token changes whenever the waiter logs in again. The zeros waiter
    /// anonymises (WaiterSecretFilter). The waiter's terminal_id is stored
    /// beside them: the client needs it only to print its own customer
    /// contact (CustomerContactMessages), and a slip that rated a minute
    /// earlier must not acquire one. The caller passes the current
    /// zalmeVexServer session's waiter and its login second (WaiterLeadKey);
    /// a second login moves the same РУЧНОЙ ККM to a fresh lead, so the
    /// ЧЕК only confirms receipts bought after that login. Nsec is left
    /// zero on that path: two ccTalk logins in one second are treated as
    /// one, not retired—on a reused device this merges the first lead with
    /// the second, both under one session key, after the first lead was
    /// already clearly late for the ЧЕК, and probably also leaves the
    /// token keeping the first lead while the session key presumed the
    /// second—narrow, unsolved with nsec zero, and the tick (0.1s) is the
    /// thing that would make the terminals behind it unreadable.
    /// </summary>
    Task<string> TokenForAsync(
        Guid documentId, long waiterUserId, DateTime at,
        CancellationToken cancellationToken = default);
}
