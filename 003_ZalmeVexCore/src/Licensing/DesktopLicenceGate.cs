namespace ZalmeVex.Core.Licensing;

using System.Globalization;
using System.Text.Json;

using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

/// <summary>
/// Stratus or nsOxygen licence for one nsOxygen till
/// (<c>IProductGate</c>).
///
/// <para>
/// A till is licensed through Stratus OR holds a signed, unexpired nsOxygen
/// (<c>desktop</c>) licence issued to this till's own installation.
/// Without either, the till runs free (<see cref="DesktopLicencePolicy"/>).
/// </para>
///
/// <para>
/// The paper lives in its own settings rows.
/// </para>
/// </summary>
public sealed class DesktopLicenceGate : IProductGate, IPhoneAllowance
{
    /// <summary>The signed grant text, as issued.</summary>
    public const string GrantKey = "desktop.licence.grant";

    /// <summary>The signed payload, verified on every read, never trusted raw.</summary>
    public const string PayloadKey = "desktop.licence.payload";

    /// <summary>The detached signature over <see cref="PayloadKey"/>'s exact bytes.</summary>
    public const string SignatureKey = "desktop.licence.signature";

    /// <summary>When the company refused the till (round trip).</summary>
    public const string RefusedAtKey = "desktop.licence.refused_at";

    /// <summary>When this till last asked the licence server.</summary>
    public const string CheckedAtKey = "desktop.licence.checked_at";

    /// <summary>The free lines, stored once so the choice survives a restarted till.</summary>
    public const string FreeProductsKey = "desktop.free_products";

    /// <summary>
    /// The settings rows hold the grant, lease, signature, refusal, last check and free lines.
    /// </summary>
    private readonly ISettingsStore _settings;
    private readonly IDbBridge _bridge;
    private readonly IClock _clock;
    private readonly BusinessDay _businessDay;
    private readonly BackendSelection _backend;
    private readonly string _tillId;
    private readonly Func<CancellationToken, Task<string>> _installId;

    /// <summary>A second till joins its parent: never standalone, never licensed.</summary>
    private readonly bool _secondTill;

    /// <summary>The verifying key, or <c>null</c> for the product's shipped key.</summary>
    private readonly string? _publicKeyPem;

    /// <summary>
    /// When null, Stratus never counts as licensing this till, now or before.
    /// </summary>
    private readonly StratusLicenceGate? _stratus;

    /// <summary>
    /// Full until the first refresh, so a till is not shown as free before its lease has been read.
    /// </summary>
    private volatile LicenceState _current = new(LicenceMode.Full, string.Empty, null, null, TrialPolicy.Default.ProductLimit);
    private volatile bool _standalone;
    private volatile bool _hasGrant;

    /// <summary>A paper held at some point (here or through Stratus).</summary>
    private volatile bool _hadLicence;

    /// <summary>
    /// Written by every refresh and read only through MaxPhones while licensed.
    /// </summary>
    private volatile int _phones;

    /// <summary>The free lines, or <c>null</c> while they are not decided.</summary>
    private volatile HashSet<long>? _freeProducts;

    /// <param name="settings">This till's own settings rows (where the paper is kept).</param>
    /// <param name="bridge">The till's database (for the free-lines query).</param>
    /// <param name="clock">When "now" is.</param>
    /// <param name="businessDay">To round a licence to its business day's end.</param>
    /// <param name="backend">An ERP backend holds its own licence.</param>
    /// <param name="tillId">This till's id: a licence names the one till it is for.</param>
    /// <param name="installId">
    /// This installation's permanent mark, for each read:
    /// a licence also names the one installation it is for.
    /// </param>
    /// <param name="secondTill">True when this till joins another till.</param>
    /// <param name="publicKeyPem">The verifying key, or <c>null</c> for the shipped key.</param>
    /// <param name="stratus">The Stratus licence, when the till may be licensed there.</param>
    public DesktopLicenceGate(
        ISettingsStore settings,
        IDbBridge bridge,
        IClock clock,
        BusinessDay businessDay,
        BackendSelection backend,
        Guid tillId,
        Func<CancellationToken, Task<string>> installId,
        bool secondTill = false,
        string? publicKeyPem = null,
        StratusLicenceGate? stratus = null)
    {
        _stratus = stratus;
        _settings = settings;
        _bridge = bridge;
        _clock = clock;
        _businessDay = businessDay;
        _backend = backend;
        _tillId = tillId.ToString();
        _installId = installId;
        _secondTill = secondTill;
        _publicKeyPem = publicKeyPem;
    }

    /// <summary>The state as last read; the products screen shows the words (<c>IProductGate</c>).</summary>
    public LicenceState Current => _current;

    /// <summary>True when the till is free-standing (<c>IProductGate</c>).</summary>
    public bool IsStandalone => _standalone;

    /// <summary>True while a signed, unexpired software licence is stored for this till and installation.</summary>
    public bool IsLicensed => _standalone && _hasGrant && _current.Mode != LicenceMode.Free;

    /// <summary>The application's installation mark.</summary>
    public Task<string> InstallIdAsync(CancellationToken cancellationToken = default)
        => _installId(cancellationToken);

    /// <summary>The stored grant, re-read and re-checked every time: never a cached one.</summary>
    public async Task<LicenceGrant?> ReadGrantAsync(CancellationToken cancellationToken = default)
    {
        // A valid grant of another kind is treated as no grant here.
        LicenceGrant? grant = LicenceText.Read(await _settings.GetAsync(GrantKey, cancellationToken).ConfigureAwait(false), _publicKeyPem);
        return grant is not null && grant.IsDesktop ? grant : null;
    }

    /// <summary>The stored grant as pasted.</summary>
    public Task<string?> ReadGrantTextAsync(CancellationToken cancellationToken = default) => _settings.GetAsync(GrantKey, cancellationToken);

    /// <summary>The verified lease for the stored grant and this installation, or <c>null</c>.</summary>
    public async Task<LicenceContent?> ReadLicenceAsync(CancellationToken cancellationToken = default)
    {
        LicenceGrant? grant = await ReadGrantAsync(cancellationToken).ConfigureAwait(false);
        if (grant is null)
            return null;

        string? payload = await _settings.GetAsync(PayloadKey, cancellationToken).ConfigureAwait(false);
        string? signature = await _settings.GetAsync(SignatureKey, cancellationToken).ConfigureAwait(false);

        // The signature binds the lease to this till's id; the install mark and licence id are
        // then matched separately.
        LicenceContent? lease = LicenceVerifier.Verify(payload, signature, _tillId, _publicKeyPem);
        string me = await _installId(cancellationToken).ConfigureAwait(false);

        // A lease for an earlier grant or another installation is dropped, even when its signature
        // checks.
        return lease is not null && lease.IsDesktop && lease.LicenceId == grant.LicenceId
            && string.Equals(lease.InstallId, me, StringComparison.OrdinalIgnoreCase)
            ? lease
            : null;
    }

    /// <summary>
    /// Takes a licence the visitor pasted in, and says why if it is not one.
    /// </summary>
    public async Task<string?> EnterAsync(string text, CancellationToken cancellationToken = default)
    {
        // Null is refused outright; empty or whitespace text fails the licence read below with the
        // visitor-facing message.
        ArgumentNullException.ThrowIfNull(text);

        // A licence of the wrong kind is named as such, never refused as if it
        // had failed: an ERP licence belongs on that other system.
        LicenceGrant? grant = LicenceText.Read(text, _publicKeyPem);
        if (grant is null)
            return "Ова не е лиценца издадена од Примерсофт. Копирајте ја целата лиценца.";

        // A valid non-desktop grant gets its own message rather than the generic not-a-licence
        // one.
        if (!grant.IsDesktop)
            return "Ова е лиценца за надворешен систем (ERP). Се внесува во „Надворешен систем“.";

        string me = await _installId(cancellationToken).ConfigureAwait(false);
        // The mismatch message shows this till's mark so the visitor can quote it when asking for
        // a licence.
        if (!string.Equals(grant.InstallId, me, StringComparison.OrdinalIgnoreCase))
            return $"Лиценцата е издадена за друга инсталација на nsOxygen. Инсталацијата на оваа каса е {me}.";

        // A different licence starts clean: the old lease and refusal belonged to the old one.
        long? previous = (await ReadGrantAsync(cancellationToken).ConfigureAwait(false))?.LicenceId;
        // Re-entering the same licence keeps its lease and any refusal, so pasting again cannot
        // clear a refusal.
        if (previous != grant.LicenceId)
        {
            await _settings.SetAsync(PayloadKey, null, cancellationToken).ConfigureAwait(false);
            await _settings.SetAsync(SignatureKey, null, cancellationToken).ConfigureAwait(false);
            await _settings.SetAsync(RefusedAtKey, null, cancellationToken).ConfigureAwait(false);
        }

        // Only trimmed text is stored, so the saved grant has no surrounding whitespace.
        await _settings.SetAsync(GrantKey, text.Trim(), cancellationToken).ConfigureAwait(false);
        // The state is recomputed at once, so a new grant shows as unconfirmed free until a lease
        // arrives.
        await RefreshAsync(cancellationToken).ConfigureAwait(false);

        return null;
    }

    /// <summary>Reads the lease and recomputes <see cref="Current"/> against now (<c>IProductGate</c>).</summary>
    public async Task<LicenceState> RefreshAsync(CancellationToken cancellationToken = default)
    {
        bool stratusLicensed = false;
        bool stratusEver = false;
        if (_stratus is not null)
        {
            // Stratus is refreshed first, because standalone depends on its current answer.
            await _stratus.RefreshAsync(cancellationToken).ConfigureAwait(false);
            stratusLicensed = _stratus.IsLicensed;
            stratusEver = await _stratus.WasEverLicensedAsync(cancellationToken).ConfigureAwait(false);
        }

        // An ERP backend, a parent till or Stratus owns the product licence otherwise.
        _standalone = !_secondTill && !_backend.IsErp && !stratusLicensed;

        LicenceGrant? grant = await ReadGrantAsync(cancellationToken).ConfigureAwait(false);
        LicenceContent? lease = await ReadLicenceAsync(cancellationToken).ConfigureAwait(false);

        // An unreadable stamp counts as no refusal.
        DateTime? refusedAt = ParseTime(await _settings.GetAsync(RefusedAtKey, cancellationToken).ConfigureAwait(false));

        // The grant flag only changes the words of the free state; it never licenses anything.
        LicenceState state = DesktopLicencePolicy.Evaluate(lease, refusedAt, _clock.Now, _businessDay, grant is not null);

        // These flags are set after evaluation, so readers briefly see new flags with the previous
        // state.
        _hasGrant = grant is not null;
        _hadLicence = grant is not null || stratusEver;
        // A lease that names no phone count allows one; a negative count becomes zero.
        _phones = Math.Max(0, lease?.Phones ?? 1);

        // Only a till that once held a licence gets a restricted line list. A till that never had
        // one sells freely up to the product cap.
        if (_standalone && _hadLicence && state.Mode == LicenceMode.Free)
            _freeProducts = await FreeProductsAsync(state.ProductLimit, cancellationToken).ConfigureAwait(false);
        else if (_freeProducts is not null || await _settings.GetAsync(FreeProductsKey, cancellationToken).ConfigureAwait(false) is not null)
        {
            // A licensed till owns the whole catalogue again: the free list, whether
            // held in memory or saved, is retired rather than left to resurface.
            await _settings.SetAsync(FreeProductsKey, null, cancellationToken).ConfigureAwait(false);
            // Both the memory copy and the saved row are cleared, so a later lapse picks lines
            // afresh.
            _freeProducts = null;
        }

        _current = state;
        return state;
    }

    /// <summary>
    /// Files a lease the licence server signed on demand: verified first (never
    /// trust a server's JSON raw), and refused if it is not for this till's
    /// paper and this installation.
    /// </summary>
    public async Task<bool> AcceptAsync(string payload, string signature, CancellationToken cancellationToken = default)
    {
        // The grant must already be stored; a lease cannot arrive before its licence is entered.
        LicenceGrant? grant = await ReadGrantAsync(cancellationToken).ConfigureAwait(false);
        string me = await _installId(cancellationToken).ConfigureAwait(false);

        if (grant is null ||
            LicenceVerifier.Verify(payload, signature, _tillId, _publicKeyPem) is not LicenceContent lease ||
            !lease.IsDesktop ||
            lease.LicenceId != grant.LicenceId ||
            !string.Equals(lease.InstallId, me, StringComparison.OrdinalIgnoreCase))
            return false;

        // Payload and signature are stored exactly as signed; any change to either fails
        // verification on the next read.
        await _settings.SetAsync(PayloadKey, payload, cancellationToken).ConfigureAwait(false);
        await _settings.SetAsync(SignatureKey, signature, cancellationToken).ConfigureAwait(false);

        // A company that renews the till has taken back its own decision.
        await _settings.SetAsync(RefusedAtKey, null, cancellationToken).ConfigureAwait(false);
        // The check time is stamped only after a lease has been accepted; a rejected one leaves it
        // untouched.
        await _settings.SetAsync(CheckedAtKey, Stamp(_clock.Now), cancellationToken).ConfigureAwait(false);

        await RefreshAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The company refused the till: the first refusal's moment is kept, so asking
    /// again does not lengthen the grace. The answer is kept as the till's last ask.
    /// </summary>
    public async Task RefusedAsync(CancellationToken cancellationToken = default)
    {
        // A stamp already present is kept, so repeated refusals keep the first moment and the
        // grace does not grow.
        if (string.IsNullOrEmpty(await _settings.GetAsync(RefusedAtKey, cancellationToken).ConfigureAwait(false)))
            await _settings.SetAsync(RefusedAtKey, Stamp(_clock.Now), cancellationToken).ConfigureAwait(false);

        await _settings.SetAsync(CheckedAtKey, Stamp(_clock.Now), cancellationToken).ConfigureAwait(false);
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>When this till last asked the licence server; <c>null</c> when never.</summary>
    public async Task<DateTime?> CheckedAtAsync(CancellationToken cancellationToken = default)
        => ParseTime(await _settings.GetAsync(CheckedAtKey, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Why adding another product would take this till beyond its free limit,
    /// in the words the screen shows the visitor; <c>null</c> when the till may
    /// add one.
    /// </summary>
    public async Task<string?> WhyNoMoreProductsAsync(CancellationToken cancellationToken = default)
    {
        // The state is refreshed first, so the answer reflects a lease that may have just lapsed
        // or arrived.
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
        if (!_standalone || IsLicensed)
            return null;

        // Retired products do not count, which is why retiring one frees a place.
        DbResult result = await _bridge.QueryAsync(
            "SELECT COUNT(*) AS cnt FROM md_product WHERE removed = 0;",
            new Dictionary<string, object?>(),
            cancellationToken).ConfigureAwait(false);
        // An empty result counts as zero products.
        long count = result.Rows.FirstOrDefault()?.GetInt64("cnt") ?? 0;

        // At or above the limit, no more are allowed; with a limit of 50, the 50th product may be
        // added but not the 51st.
        int limit = _current.ProductLimit;
        return count < limit
            ? null
            : $"Бесплатната верзија дозволува до {limit} артикли. За повеќе артикли е потребна лиценца за nsOxygen " +
              $"(Администрација → Систем → Лиценца) или Стratus.".Replace("Стratus", "Stratus");
    }

    /// <summary>
    /// Standalone: the licence's phones, or <c>0</c> when unlicensed; <c>null</c> when the till is not standalone.
    /// </summary>
    public int? MaxPhones => _standalone ? (IsLicensed ? _phones : 0) : null;

    /// <summary>Why a product may not be sold on a free till, or <c>null</c> (<c>IProductGate</c>).</summary>
    public string? WhyNot(long productId)
        => _standalone && _hadLicence && _current.Mode == LicenceMode.Free && _freeProducts is { } free && !free.Contains(productId)
            ? $"Потребна е лиценца. Во бесплатната верзија се продаваат само {_current.ProductLimit} артикли."
            : null;

    /// <summary>
    /// The lines the free till still sells: chosen once, by what the till last
    /// sold, and kept in the settings so the choice does not shift.
    /// </summary>
    private async Task<HashSet<long>> FreeProductsAsync(int limit, CancellationToken cancellationToken)
    {
        // A saved list is reused as is, even if some of its products have since been retired.
        string? saved = await _settings.GetAsync(FreeProductsKey, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(saved))
        {
            try
            {
                // A stored JSON null gives an empty set, which blocks every product until the list
                // is cleared.
                return [.. JsonSerializer.Deserialize<List<long>>(saved) ?? []];
            }
            catch (JsonException)
            {
                // A spoiled value simply chooses the lines again.
            }
        }

        // The most recently sold live products are kept; a till with no sales gets an empty list
        // and sells nothing.
        DbResult result = await _bridge.QueryAsync(
            """
            SELECT l.product_id, MAX(d.closed_at) AS last_sold
              FROM document_line l
              JOIN document d ON d.id = l.document_id
              JOIN md_product p ON p.id = l.product_id
             WHERE d.status = 'Closed' AND d.kind = 'Receipt' AND l.status = 'Active' AND p.removed = 0
             GROUP BY l.product_id
             ORDER BY last_sold DESC
             LIMIT @limit;
            """,
            new Dictionary<string, object?> { ["limit"] = limit },
            cancellationToken).ConfigureAwait(false);

        // Null or non-positive ids are dropped, so the list may hold fewer than the limit.
        List<long> ids = result.Rows.Select(row => row.GetInt64("product_id") ?? 0).Where(id => id > 0).ToList();
        await _settings.SetAsync(FreeProductsKey, JsonSerializer.Serialize(ids), cancellationToken).ConfigureAwait(false);

        return [.. ids];
    }

    /// <summary>
    /// Round-trip format keeps the kind and full precision so ParseTime reads back the same
    /// instant.
    /// </summary>
    private static string Stamp(DateTime value)
        => value.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or unreadable text gives null rather than an exception.
    /// </summary>
    private static DateTime? ParseTime(string? text)
        => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value) ? value : null;
}
