/*
 * Describes the document-type and company header that Stratus returns for an invoice.
 * System.Text.Json binds each property to the camelCase field named in its attribute.
 */
using System.Text.Json.Serialization;

namespace ZalmeVex.Stratus;

public sealed class StratusInvoiceHeaderResponse : StratusResponse
{
    /// <summary>
    /// This starts false, so it is true only when the reply sends true.
    /// </summary>
    [JsonPropertyName("docTypeFound")] public bool DocTypeFound { get; set; }
    [JsonPropertyName("docTypeId")] public long DocTypeId { get; set; }
    [JsonPropertyName("daysValue")] public int DaysValue { get; set; }
    /// <summary>
    /// The string fields start empty, so a field missing from the reply reads as an empty string; a
    /// field sent as JSON null still becomes null.
    /// </summary>
    [JsonPropertyName("docTypeCode")] public string DocTypeCode { get; set; } = string.Empty;
    [JsonPropertyName("docTypeName")] public string DocTypeName { get; set; } = string.Empty;
    [JsonPropertyName("warehouseCode")] public string WarehouseCode { get; set; } = string.Empty;
    [JsonPropertyName("numberTemplate")] public string NumberTemplate { get; set; } = string.Empty;
    [JsonPropertyName("companyName")] public string CompanyName { get; set; } = string.Empty;
    [JsonPropertyName("companyEdb")] public string CompanyEdb { get; set; } = string.Empty;
    [JsonPropertyName("headerText")] public string HeaderText { get; set; } = string.Empty;
    [JsonPropertyName("footerText")] public string FooterText { get; set; } = string.Empty;
    [JsonPropertyName("logoName")] public string LogoName { get; set; } = string.Empty;
    [JsonPropertyName("logoBase64")] public string LogoBase64 { get; set; } = string.Empty;
    [JsonPropertyName("logoStamp")] public string LogoStamp { get; set; } = string.Empty;
    /// <summary>
    /// These three flags start true. A reply that leaves one out keeps that part shown, and only an
    /// explicit false turns it off.
    /// </summary>
    [JsonPropertyName("showTotalWithWords")] public bool ShowTotalWithWords { get; set; } = true;
    [JsonPropertyName("showIssuedBy")] public bool ShowIssuedBy { get; set; } = true;
    [JsonPropertyName("showReceivedBy")] public bool ShowReceivedBy { get; set; } = true;
}
