using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

/// <summary>Well-known keys and small helpers, so callers don't scatter the magic strings.</summary>
public static class ServiceSettingKeys
{
    public const string BillWaitMinutes = "floor.bill_wait_minutes";

    /// <summary>Which printer pre-bill jobs go to — "Pos" or "Fiscal".</summary>
    public const string PreBillPrinter = "prebill.printer";

    /// <summary>
    /// Accepted values for the pre-bill printer setting; the comparison needs the exact casing.
    /// </summary>
    public const string PreBillPrinterPos = "Pos";
    public const string PreBillPrinterFiscal = "Fiscal";

    public const string WifiName = "prebill.wifi_name";

    public const string WifiPassword = "prebill.wifi_password";

    public const string ReviewUrl = "prebill.review_url";

    public const string RatingQr = "prebill.rating_qr";

    /// <summary>
    /// Toggles whether the floor screen shows takings.
    /// </summary>
    public const string FloorShowTakings = "floor.show_takings";

    public const string FloorShowHeat = "floor.show_heat";

    public const string ShiftCashCount = "shift.cash_count";

    /// <summary>
    /// Builds a separate key for each user, so user 42 gets "motd.seen.42".
    /// </summary>
    public static string MessagesSeen(long userId) => $"motd.seen.{userId}";
}
