namespace ZalmeVex.Core.Application;

public static class QrOrderSettingKeys
{
    public const string Enabled = "qr.enabled";
    public const string Confirm = "qr.confirm";
    /// <summary>
    /// This and the next value are values for the Confirm key, not keys.
    /// </summary>
    public const string ConfirmAlways = "always";
    public const string ConfirmDrinksDirect = "drinks";
    public const string Pickup = "qr.pickup";
    /// <summary>
    /// This and the next value are values for the Pickup key, not keys.
    /// </summary>
    public const string PickupTable = "table";
    public const string PickupBar = "bar";
    public const string DrinkGroups = "qr.drinkGroups";
    public const string StoreName = "qr.storeName";
    public const string MenuHash = "qr.menuHash";
}
