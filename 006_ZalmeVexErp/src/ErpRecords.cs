namespace ZalmeVex.Erp;

// The master data rows as the ERP sends them. Ids are the ERP's own, as text; a row the ERP switched
// off arrives with Active false and is kept on the till as removed.

public sealed class ErpGroup
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? Color { get; set; }

    public int Sort { get; set; }

    public bool ShowInSale { get; set; } = true;

    public bool Active { get; set; } = true;
}

public sealed class ErpProduct
{
    public string Id { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string ShortName { get; set; } = string.Empty;

    public string? GroupId { get; set; }

    public string Uom { get; set; } = string.Empty;

    /// <summary>Price with VAT, in minor units</summary>
    public long Price { get; set; }

    /// <summary>A, B, V or G (Cyrillic letters too), see <see cref="ErpVat"/></summary>
    public string VatGroup { get; set; } = string.Empty;

    public bool MadeInMk { get; set; }

    public string? Color { get; set; }

    /// <summary>Null when the ERP does not say; the till's stock is then left as it is</summary>
    public long? Stock { get; set; }

    public bool Active { get; set; } = true;
}

public sealed class ErpBarcode
{
    public string Barcode { get; set; } = string.Empty;

    public string ProductId { get; set; } = string.Empty;

    public bool Active { get; set; } = true;
}

public sealed class ErpUser
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Pin { get; set; } = string.Empty;

    public bool Supervisor { get; set; }

    public bool CanDiscount { get; set; }

    public bool Active { get; set; } = true;
}

public sealed class ErpCustomer
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Edb { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    public string City { get; set; } = string.Empty;

    public bool Active { get; set; } = true;
}

/// <summary>A happy hour: a discount on days of the week between two clock times</summary>
public sealed class ErpPriceRule
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>"mon" … "sun"</summary>
    public List<string> Days { get; set; } = [];

    /// <summary>"HH:mm"</summary>
    public string From { get; set; } = string.Empty;

    /// <summary>"HH:mm"; earlier than From for an hour that runs past midnight</summary>
    public string To { get; set; } = string.Empty;

    /// <summary>Hundredths of a percent, strictly between 0 and 10000</summary>
    public int Percent { get; set; }

    public bool Active { get; set; } = true;

    public List<string> GroupIds { get; set; } = [];

    public List<string> ProductIds { get; set; } = [];
}

/// <summary>All of the ERP's додатоци and combos at once; they replace the till's whole</summary>
public sealed class ErpModifierSet
{
    public List<ErpModifierGroup> Groups { get; set; } = [];

    public List<ErpComboItem> Combos { get; set; } = [];
}

public sealed class ErpModifierGroup
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>"variant" (exactly one choice) or "extra"</summary>
    public string Kind { get; set; } = string.Empty;

    public int MinChoices { get; set; }

    public int MaxChoices { get; set; }

    public int Sort { get; set; }

    public List<ErpModifierOption> Options { get; set; } = [];

    /// <summary>The product groups the modifier group is offered on</summary>
    public List<string> GroupIds { get; set; } = [];

    /// <summary>The products the modifier group is offered on</summary>
    public List<string> ProductIds { get; set; } = [];
}

public sealed class ErpModifierOption
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>Added to the parent's price, in minor units</summary>
    public long PriceDelta { get; set; }

    /// <summary>The product the option sells in the parent's place, if any</summary>
    public string? ProductId { get; set; }

    public int Sort { get; set; }
}

/// <summary>The ERP product that answers, as its info names it</summary>
public sealed class ErpSystem
{
    public string Name { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;
}

/// <summary>The shop this till is set into on the ERP</summary>
public sealed class ErpShop
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}
