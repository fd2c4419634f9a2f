using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// The fiscal device's money that is not a sale: the drawer opened without a bill and the service
/// money put in or taken out. Each is written to the audit log, and the service money also as the
/// day's cash movement that the cash settlement counts; a device without these functions refuses them.
/// </summary>
public sealed class FiscalCashService
{
    private readonly IFiscalDevice _device;
    private readonly IAuditLog? _audit;
    private readonly IDbBridge? _db;
    private readonly TradingDay? _day;
    private readonly IIdGenerator? _ids;
    private readonly IClock? _clock;

    public FiscalCashService(IFiscalDevice device, IAuditLog? audit = null, IDbBridge? db = null, TradingDay? day = null,
        IIdGenerator? ids = null, IClock? clock = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _audit = audit;
        _db = db;
        _day = day;
        _ids = ids;
        _clock = clock;
    }

    private IFiscalOperations? Operations => _device as IFiscalOperations;

    /// <summary>Opens the cash drawer; false when the device refused or has none.</summary>
    public async Task<bool> OpenDrawerAsync(long? userId = null, CancellationToken cancellationToken = default)
    {
        if (Operations is not { } operations) return false;
        var opened = await operations.OpenDrawerAsync(cancellationToken).ConfigureAwait(false);
        if (opened && _audit is not null)
            await _audit.WriteAsync("Fiscal.DrawerOpened", "fiscal", _device.Name, userId,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        return opened;
    }

    /// <summary>Service money put in (positive) or taken out (negative); false when the device refused.</summary>
    public async Task<bool> CashInOutAsync(Money amount, long? userId = null, CancellationToken cancellationToken = default)
    {
        if (amount.IsZero || Operations is not { } operations) return false;
        var done = await operations.CashInOutAsync(amount, cancellationToken).ConfigureAwait(false);
        if (done && _audit is not null)
            await _audit.WriteAsync(amount.IsNegative ? "Fiscal.CashOut" : "Fiscal.CashIn", "fiscal", _device.Name, userId,
                data: new { amount = amount.Minor }, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (done && _db is not null)
            await _db.ExecuteAsync("""
                INSERT INTO fiscal_cash_movement (id, business_date, user_id, amount_minor, created_at)
                VALUES (@id, @day, @user, @amount, @at);
                """, new Dictionary<string, object?>
            {
                ["id"] = _ids!.NewId(), ["day"] = await _day!.TodayAsync(cancellationToken).ConfigureAwait(false),
                ["user"] = userId, ["amount"] = amount.Minor, ["at"] = _clock!.Now,
            }, cancellationToken).ConfigureAwait(false);
        return done;
    }

    /// <summary>The cash the device counts in its drawer, or null when it cannot tell.</summary>
    public Task<FiscalCashInDevice?> ReadCashAsync(CancellationToken cancellationToken = default) =>
        Operations?.ReadCashAsync(cancellationToken) ?? Task.FromResult<FiscalCashInDevice?>(null);
}
