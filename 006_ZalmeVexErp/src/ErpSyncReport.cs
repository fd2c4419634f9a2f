/*
 * Counts what one ERP pull received for each kind of record, flags a failure with its error text,
 * and sums and formats the counts for a log line.
 */
namespace ZalmeVex.Erp;

public sealed class ErpSyncReport
{
    public int Groups { get; set; }

    public int Products { get; set; }

    public int Barcodes { get; set; }

    public int Users { get; set; }

    public int Customers { get; set; }

    /// <summary>v1.2.8: happy-hour rules received off the wire</summary>
    public int PriceRules { get; set; }

    /// <summary>v1.2.8: modifiers received off the wire</summary>
    public int Modifiers { get; set; }

    public bool Failed { get; set; }

    public string Error { get; set; } = string.Empty;

    /// <summary>
    /// Every count adds in, so 2 groups and 10 products with the rest zero gives 12.
    /// </summary>
    public int Total => Groups + Products + Barcodes + Users + Customers + PriceRules + Modifiers;

    /// <summary>
    /// Error is appended only when Failed is true.
    /// </summary>
    public override string ToString() => $"groups {Groups}, products {Products}, barcodes {Barcodes}, users {Users}, customers {Customers}, happy hours {PriceRules}, додатоци {Modifiers}" +
                                         (Failed ? " — failed: " + Error : string.Empty);
}
