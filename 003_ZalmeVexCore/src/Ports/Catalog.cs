using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

/// <summary>One product as the catalogue editor lists it, retired ones included.</summary>
public sealed record CatalogEntry(long Id, string Code, string Name, long? GroupId, string GroupName, Money Price, Percent VatRate,
    VatGroup VatGroup, Quantity Stock, bool IsLocal, bool IsRemoved, string ShortName, string? ButtonColor, string Uom, bool MadeInMk);

/// <summary>How a product or group button looks, and whether this till may change it.</summary>
public sealed record ButtonLook(string Title, string? Color, bool HasPicture, bool CanEdit);

/// <summary>A product button of the quick layout, by the product's remote id.</summary>
public sealed record QuickButton(long ProductRemoteId, string Caption, string? Color = null);

/// <summary>A customer an invoice can go to.</summary>
public sealed record CustomerInfo(Guid Id, long? RemoteId, string Code, string Name, string Edb, string Address, string City,
    bool IsVatPayer, string Phone, string Email);

/// <summary>A picture shown on the guest screen: from this till or from Stratus.</summary>
public sealed record GuestPromotion(Guid Id, string Source, string? RemoteKey, string? Hash, int SortOrder, byte[] Image)
{
    public bool IsFromStratus => Source == "stratus";
}

/// <summary>A section of tables.</summary>
public sealed record SectionInfo(Guid Id, string Name, int SortOrder);

/// <summary>A table in its section's grid.</summary>
public sealed record TableInfo(Guid Id, Guid SectionId, string Name, int GridRow, int GridCol, bool IsFixed);

/// <summary>A table's note and reservation.</summary>
public sealed record TableMemo(Guid TableId, string? Note, string? ReservedName, string? ReservedTime, string? ReservedComment)
{
    public bool IsReserved => ReservedName is not null || ReservedTime is not null;
}
