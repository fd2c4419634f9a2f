using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using Microsoft.Extensions.Logging;

namespace ZalmeVex.Stratus;

/// <summary>
///     Pulls the invoice header (document type 240) from Stratus and stores it under
///     <c>invoice.header</c>, so the company details on an invoice come from Stratus.
/// </summary>
public sealed class InvoiceHeaderSync
{
    public const string Entity = "invoice";

    private readonly StratusClient _client;
    private readonly ISettingsStore _settings;
    private readonly IClock _clock;
    private readonly ILogger<InvoiceHeaderSync>? _log;

    public InvoiceHeaderSync(StratusClient client, ISettingsStore settings, IClock clock, ILogger<InvoiceHeaderSync>? log = null)
    {
        _client = client;
        _settings = settings;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    ///     The header as Stratus described it. When Stratus is unreachable or refuses, the copy already on the
    ///     cash register is kept rather than reported missing.
    /// </summary>
    public async Task<InvoiceHeader?> RunAsync(CancellationToken cancellationToken = default)
    {
        var response = await _client.GetInvoiceHeaderAsync(cancellationToken).ConfigureAwait(false);
        // A null response means Stratus was not reached; the stored header is returned and no
        // error is recorded.
        if (response is null)
            return await KeptAsync(cancellationToken).ConfigureAwait(false);
        if (!response.Success || !response.DocTypeFound)
        {
            var reason = string.IsNullOrWhiteSpace(response.ErrorDescription)
                ? "Stratus не го даде заглавието на фактурата (тип на документ 240)."
                : response.ErrorDescription;
            _log?.LogWarning("Invoice header refused: {Reason}", reason);
            // The refusal reason is kept so it can be shown while the older header stays in use.
            await _settings.SetAsync("invoice.header.error", reason, cancellationToken).ConfigureAwait(false);
            return await KeptAsync(cancellationToken).ConfigureAwait(false);
        }

        var header = new InvoiceHeader
        {
            DocTypeId = response.DocTypeId,
            DocTypeName = response.DocTypeName,
            WarehouseCode = response.WarehouseCode,
            NumberTemplate = response.NumberTemplate,
            CompanyName = response.CompanyName,
            CompanyEdb = response.CompanyEdb,
            HeaderText = response.HeaderText,
            FooterText = response.FooterText,
            LogoName = response.LogoName,
            LogoBase64 = response.LogoBase64,
            LogoStamp = response.LogoStamp,
            DaysValue = response.DaysValue,
            ShowTotalWithWords = response.ShowTotalWithWords,
            ShowIssuedBy = response.ShowIssuedBy,
            ShowReceivedBy = response.ShowReceivedBy,
            DownloadedAt = _clock.Now,
        };
        // The header is saved before the error is cleared, so a failure between the two leaves the
        // old error beside the new header.
        await _settings.SetAsync("invoice.header", header.ToJson(), cancellationToken).ConfigureAwait(false);
        await _settings.SetAsync("invoice.header.error", string.Empty, cancellationToken).ConfigureAwait(false);
        return header;
    }

    /// <summary>The header last received from Stratus, or <c>null</c> before the first successful pull.</summary>
    public async Task<InvoiceHeader?> KeptAsync(CancellationToken cancellationToken = default)
        => InvoiceHeader.FromJson(await _settings.GetAsync("invoice.header", cancellationToken).ConfigureAwait(false));
}
