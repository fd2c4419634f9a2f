/*
 * Runs one plan-lease check for this till and sorts the answer into Valid, NotLicensed or
 * NoAnswer, each with a message for the user. When the active endpoint lacks a base URL or key, no
 * request is made. A "valid" reply counts only if the gate accepts its payload and signature, and
 * a "notLicensed" reply is passed to the gate as a refusal. The finally block refreshes the
 * edition on every path, including an exception.
 */
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Licensing;

namespace ZalmeVex.Stratus;

// Asks Stratus for this till's plan lease and hands the answer to StratusLicenceGate, which is
// what the edition engine keys on. The edition is refreshed after every check, whatever the outcome.
public sealed class StratusPlanCheck
{
    // How often Stratus is asked about this till on its own.
    public static readonly TimeSpan Interval = TimeSpan.FromHours(4);

    private readonly StratusClient _client;
    private readonly StratusOptions _options;
    private readonly StratusLicenceGate _gate;
    private readonly EditionService _edition;
    private readonly string _tillId;
    private readonly Func<CancellationToken, Task<int>>? _secondTills;
    private readonly ILogger<StratusPlanCheck>? _log;

    public StratusPlanCheck(StratusClient client, StratusOptions options, StratusLicenceGate gate, EditionService edition,
        Guid tillId, ILogger<StratusPlanCheck>? log = null, Func<CancellationToken, Task<int>>? secondTills = null)
    {
        _client = client;
        _options = options;
        _gate = gate;
        _edition = edition;
        // The till id is kept as the Guid's default hyphenated string, which is the form sent with
        // each lease request.
        _tillId = tillId.ToString();
        _secondTills = secondTills;
        _log = log;
    }

    public async Task<(LicenceCheckOutcome, string)> RunAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_options.IsConfigured)
                return (LicenceCheckOutcome.NoAnswer, "Касата не е поврзана со Stratus.");

            // With no counter supplied this stays null, so the request carries no second-till
            // count instead of zero.
            int? secondTills = _secondTills is null
                ? null
                : await _secondTills(cancellationToken).ConfigureAwait(false);

            var response = await _client.GetPlanLeaseAsync(_tillId, secondTills, cancellationToken).ConfigureAwait(false);

            if (response is not null && response.Success && response.State == "valid")
            {
                // A "valid" state whose payload and signature the gate rejects is reported as
                // NoAnswer, not Valid.
                if (await _gate.AcceptAsync(response.Payload, response.Signature, cancellationToken).ConfigureAwait(false))
                    return (LicenceCheckOutcome.Valid, string.Empty);

                _log?.LogError("Stratus answered with a till licence that does not verify for till {Till}", _tillId);
                return (LicenceCheckOutcome.NoAnswer, "Добиената лиценца не може да се провери.");
            }

            if (response is not null && response.Success && response.State == "notLicensed")
            {
                _log?.LogWarning("Stratus: this till is not licensed ({Message})", response.Message);
                await _gate.RefusedAsync(cancellationToken).ConfigureAwait(false);
                return (LicenceCheckOutcome.NotLicensed,
                    string.IsNullOrWhiteSpace(response.Message) ? "Касата нема лиценца од Stratus." : response.Message);
            }

            // This is reached on a null or unsuccessful response or on any other state, and the
            // client's last error is preferred as the message.
            return (LicenceCheckOutcome.NoAnswer,
                string.IsNullOrWhiteSpace(_client.LastError) ? "Stratus не одговори." : _client.LastError);
        }
        finally
        {
            await _edition.RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
