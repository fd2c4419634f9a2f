namespace ZalmeVex.Erp;

/// <summary>A composite's recipe line: a combo is defined in the ERP as a row in product_combos</summary>
public sealed class ErpComboItem
{
    /// <summary>The parent dish, which the pull upgrades into a composite</summary>
    public string ProductId { get; set; } = string.Empty;

    /// <summary>
    /// The component each portion of the parent draws on; the quantity below says how much of it
    /// goes into one parent.
    /// </summary>
    public string ComponentProductId { get; set; } = string.Empty;

    /// <summary>How much of the component, in milligrams</summary>
    public long Quantity { get; set; } = 1000;
}
