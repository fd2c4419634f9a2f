using System.Text.Json.Serialization;

namespace ZalmeVex.Erp;

/// <summary>One answer per submitted event — exactly one, never silence and never a partial success</summary>
public sealed class ErpResult
{
    public const string Accepted = "accepted";

    /// <summary>Also means done — a retry is the normal state once the till is in cash-only mode, and the client takes it as success</summary>
    public const string Duplicate = "duplicate";

    /// <summary>v1.2.7: the till has not been set into the new hub, or into no hub at all — test the connection again before letting go of the result</summary>
    public const string Retry = "retry";

    public const string Rejected = "rejected";

    /// <summary>
    /// The till's own id for the event, echoed back so each answer can be matched to what was sent.
    /// </summary>
    [JsonPropertyName("client_id")]
    public string ClientId { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// The hub's id for the stored event; it may be absent, for example on a rejection.
    /// </summary>
    public string? Id { get; set; }

    public string? Message { get; set; }

    public ErpInvoice? Invoice { get; set; }

    /// <summary>
    /// Stored means the hub holds the event, whether from this submission or an earlier one; retry
    /// is neither stored nor rejected.
    /// </summary>
    public bool IsStored => Status is Accepted or Duplicate;

    public bool IsRejected => Status == Rejected;
}

public sealed class ErpResults
{
    public List<ErpResult> Results { get; set; } = [];
}

public sealed class ErpInvoice
{
    public string Number { get; set; } = string.Empty;

    /// <summary>
    /// May be null even when an invoice number is present.
    /// </summary>
    public string? PdfUrl { get; set; }
}
