/*
 * Checks this till's licence through StratusClient. RunAsync needs a parsed grant and configured
 * Stratus options before asking anything. It sends the grant's licence id with the till id,
 * accepts a "valid" answer only if the gate verifies its signed payload, and lets "notLicensed"
 * record a refusal in the gate. Every other case ends as NoAnswer, carrying the client's last
 * error when there is one.
 */
using ZalmeVex.Core.Licensing;
using Microsoft.Extensions.Logging;

namespace ZalmeVex.Stratus;

/// <summary>
///     Periodic + on-startup licence verification for this cash register. When Stratus is configured the
///     client asks it (sending the licence id + tillId). A credited answer is written back as the signed
///     grant Stratus returns, so the offline copy stays current.
/// </summary>
public sealed class LicenceCheck
{
    private readonly StratusClient _client;
    private readonly StratusOptions _options;
    private readonly DesktopLicenceGate _gate;
    private readonly string _tillId;
    private readonly ILogger<LicenceCheck>? _log;

    public LicenceCheck(StratusClient client, StratusOptions options, DesktopLicenceGate gate, Guid tillId, ILogger<LicenceCheck>? log = null)
    {
        _client = client;
        _options = options;
        _gate = gate;
        _tillId = tillId.ToString();
        _log = log;
    }

    public async Task<(LicenceCheckOutcome Outcome, string Message)> RunAsync(CancellationToken cancellationToken = default)
    {
        var grant = await _gate.ReadGrantAsync(cancellationToken).ConfigureAwait(false);
        if (grant is null)
            return (LicenceCheckOutcome.NoAnswer, "Внесете ја лиценцата на касата.");
        // Without configuration no request is made, and the result is NoAnswer rather than a
        // refusal.
        if (!_options.IsConfigured)
            return (LicenceCheckOutcome.NoAnswer, "Лиценцата не може да се провери: касата нема пристап до серверот за лиценци.");

        // Only the licence id travels here, not the grant text; a null answer means the client
        // failed and left its reason in LastError.
        var answer = await _client.GetLicenceAsync(grant.LicenceId, _tillId, cancellationToken).ConfigureAwait(false);
        if (answer is not null && answer.Success && answer.State == "valid")
        {
            // A "valid" answer whose payload fails verification ends as NoAnswer, and the gate
            // keeps what it had.
            if (await _gate.AcceptAsync(answer.Payload, answer.Signature, cancellationToken).ConfigureAwait(false))
                return (LicenceCheckOutcome.Valid, string.Empty);
            _log?.LogError("Stratus answered with a licence that does not verify for till {Till}", _tillId);
            return (LicenceCheckOutcome.NoAnswer, "Добиената лиценца не може да се провери.");
        }

        if (answer is not null && answer.Success && answer.State == "notLicensed")
        {
            _log?.LogWarning("Stratus: this till has no ERP licence ({Message})", answer.Message);
            await _gate.RefusedAsync(cancellationToken).ConfigureAwait(false);
            // The server's message is shown when present, otherwise a fixed fallback.
            return (LicenceCheckOutcome.NotLicensed, string.IsNullOrWhiteSpace(answer.Message) ? "Касата нема лиценца за надворешен систем." : answer.Message);
        }

        // no answer at all — Stratus down or no network.
        return (LicenceCheckOutcome.NoAnswer, string.IsNullOrWhiteSpace(_client.LastError) ? "Серверот за лиценци не одговори." : _client.LastError);
    }

    /// <summary>
    /// Spacing between repeated checks: four hours.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(4);
}
