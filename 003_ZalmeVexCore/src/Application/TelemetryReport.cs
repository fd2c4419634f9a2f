using System.Text.Json;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// The usage report a till sends once a day: its build and platform and a few counts, no names
/// and no amounts. It waits in the outbox as a "Telemetry" row until the uploader sends it.
/// </summary>
public sealed class TelemetryReport
{
    private readonly IDbBridge _bridge;
    private readonly IClock _clock;
    private readonly IIdGenerator _ids;
    private readonly Guid _tillId;

    public TelemetryReport(IDbBridge bridge, IClock clock, IIdGenerator ids, Guid tillId)
    {
        _bridge = bridge;
        _clock = clock;
        _ids = ids;
        _tillId = tillId;
    }

    /// <summary>The report as it would be sent now, as JSON.</summary>
    public async Task<string> BuildAsync(CancellationToken cancellationToken = default)
    {
        var since = _clock.Now.AddDays(-1);
        var counts = (await _bridge.QueryAsync(
            """
            SELECT (SELECT COUNT(*) FROM md_product WHERE IFNULL(removed, 0) = 0) AS products,
                   (SELECT COUNT(*) FROM md_user WHERE IFNULL(removed, 0) = 0 AND IFNULL(is_active, 1) = 1) AS users,
                   (SELECT COUNT(*) FROM document WHERE status = 'Closed' AND closed_at >= @since) AS bills,
                   (SELECT COUNT(*) FROM document WHERE status IN ('Open', 'Paying')) AS open_bills,
                   (SELECT COUNT(*) FROM zalmevex_phone WHERE revoked_at IS NULL) AS phones;
            """,
            new Dictionary<string, object?> { ["since"] = since }, cancellationToken).ConfigureAwait(false)).First;
        return JsonSerializer.Serialize(new
        {
            till = _tillId,
            version = AppBuild.Version,
            arch = UpdateService.Arch,
            os = Environment.OSVersion.VersionString,
            at = _clock.Now,
            products = counts?.GetInt64("products") ?? 0,
            users = counts?.GetInt64("users") ?? 0,
            billsLastDay = counts?.GetInt64("bills") ?? 0,
            openBills = counts?.GetInt64("open_bills") ?? 0,
            phones = counts?.GetInt64("phones") ?? 0,
        });
    }

    /// <summary>Puts today's report in the outbox, unless one is already waiting.</summary>
    public async Task<bool> QueueAsync(CancellationToken cancellationToken = default)
    {
        var waiting = (await _bridge.QueryAsync(
            "SELECT COUNT(*) AS n FROM outbox WHERE entity_type = 'Telemetry' AND sent_at IS NULL;",
            null, cancellationToken).ConfigureAwait(false)).First?.GetInt64("n") ?? 0;
        if (waiting > 0) return false;
        await _bridge.ExecuteAsync(
            """
            INSERT INTO outbox (id, entity_type, entity_id, priority, payload_json, status, created_at)
            VALUES (@id, 'Telemetry', @till, 90, @payload, 'Pending', @at);
            """,
            new Dictionary<string, object?>
            {
                ["id"] = _ids.NewId(), ["till"] = _tillId.ToString(),
                ["payload"] = await BuildAsync(cancellationToken).ConfigureAwait(false), ["at"] = _clock.Now,
            }, cancellationToken).ConfigureAwait(false);
        return true;
    }
}
