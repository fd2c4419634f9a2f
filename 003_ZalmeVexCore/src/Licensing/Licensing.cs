namespace ZalmeVex.Core.Licensing;

/// <summary>
/// Unknown is 0, so a default ActivationCodeKind is Unknown.
/// </summary>
public enum ActivationCodeKind
{
    Unknown,
    Licence,
    StratusKey,
    OldZalmeVexKey
}

public enum EditionKind
{
    Free,
    Desktop,
    Stratus,
    Erp
}

public enum Feature
{
    Tables,
    Phones,
    PhoneScanner,
    KitchenSlips,
    KitchenScreen,
    QrOrdering,
    GuestScreen,
    Modifiers,
    PriceRules,
    Invoices,
    BackupToStratus,
    RemoteSupport,
    PurchaseReminder,
    SecondTill,
    Pulse,
    LoginPicture
}

public interface IProductGate
{
    string? WhyNot(long productId);
}

/// <summary>
/// Full is 0, so a default LicenceMode is Full, not Free.
/// </summary>
public enum LicenceMode
{
    Full,
    Warning,
    Free
}

public enum Vertical
{
    Restaurant,
    Retail
}
