/*
 * Declares the JSON shapes that System.Text.Json fills from the Stratus service's replies, one
 * response class per kind of call. Every response derives from StratusResponse, so callers can
 * check the shared success flag and error code before reading type-specific data. List endpoints
 * that return cursor paging derive from StratusPagedResponse instead. Amounts, rates and
 * quantities are kept as the strings the server sends. Defaults on strings and lists mean that a
 * key missing from the JSON leaves an empty value rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalmeVex.Stratus;

/// <summary>
/// Abstract root for every reply type. Success, ErrorCode and ErrorDescription are read from the
/// short keys "success", "errC" and "errD".
/// </summary>
public abstract class StratusResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("errC")]
    public int ErrorCode { get; set; }

    [JsonPropertyName("errD")]
    public string ErrorDescription { get; set; } = string.Empty;

    /// <summary>
    /// True only when ErrorCode is exactly 1005 or 3000. For example, ErrorCode 3000 gives true and
    /// 1006 gives false. It is computed on each read and has no JSON key of its own.
    /// </summary>
    public bool NeedsToken => ErrorCode is 1005 or 3000;
    /// <summary>
    /// True only for the three codes 1009, 1010 and 1011. A code of 0 or 1008 gives false. It is
    /// independent of NeedsToken, since no code satisfies both.
    /// </summary>
    public bool HandlerMissing => ErrorCode is 1009 or 1010 or 1011;
}

public sealed class StratusTokenResponse : StratusResponse
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    [JsonPropertyName("licenseeId")]
    public long LicenseeId { get; set; }

    [JsonPropertyName("warehouseId")]
    public long WarehouseId { get; set; }

    /// <summary>
    /// The token reply supplies PosId under the key "posNubmer", spelled exactly this way. Renaming
    /// the attribute value would stop the field from binding, so PosId would stay 0.
    /// </summary>
    [JsonPropertyName("posNubmer")]
    public long PosId { get; set; }

    [JsonPropertyName("docTypeReceiptId")]
    public long DocTypeReceiptId { get; set; }

    [JsonPropertyName("posName")]
    public string PosName { get; set; } = string.Empty;
}

public sealed class StratusConfigResponse : StratusResponse
{
    [JsonPropertyName("licenseeId")]
    public long LicenseeId { get; set; }

    [JsonPropertyName("warehouseId")]
    public long WarehouseId { get; set; }

    /// <summary>
    /// The config reply fills the same PosId name from a different key, "warehousePosId", than the
    /// token reply does.
    /// </summary>
    [JsonPropertyName("warehousePosId")]
    public long PosId { get; set; }

    [JsonPropertyName("companyName")]
    public string CompanyName { get; set; } = string.Empty;

    [JsonPropertyName("edb")]
    public string Edb { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a config reply that omits "vatPayer" is treated as a VAT payer. Only an
    /// explicit false turns it off.
    /// </summary>
    [JsonPropertyName("vatPayer")]
    public bool VatPayer { get; set; } = true;

    [JsonPropertyName("warehouseName")]
    public string WarehouseName { get; set; } = string.Empty;

    [JsonPropertyName("posName")]
    public string PosName { get; set; } = string.Empty;

    [JsonPropertyName("vatRates")]
    public List<StratusVatRate> VatRates { get; set; } = [];

    [JsonPropertyName("serverTime")]
    public string ServerTime { get; set; } = string.Empty;
}

public sealed class StratusVatRate
{
    [JsonPropertyName("groupCode")]
    public string GroupCode { get; set; } = string.Empty;

    /// <summary>
    /// The rate stays as text, such as "0.00" when absent. Any numeric use requires the caller to
    /// parse it.
    /// </summary>
    [JsonPropertyName("rate")]
    public string Rate { get; set; } = "0.00";

    [JsonPropertyName("fiscalByte")]
    public int FiscalByte { get; set; }
}

public sealed class StratusTimeResponse : StratusResponse
{
    [JsonPropertyName("serverTime")]
    public string ServerTime { get; set; } = string.Empty;

    [JsonPropertyName("serverTimeUtc")]
    public string ServerTimeUtc { get; set; } = string.Empty;
}

/// <summary>
/// Adds paging state to list replies: HasMore and an opaque NextCursor string, which is empty when
/// the key is missing.
/// </summary>
public abstract class StratusPagedResponse : StratusResponse
{
    [JsonPropertyName("hasMore")]
    public bool HasMore { get; set; }

    [JsonPropertyName("nextCursor")]
    public string NextCursor { get; set; } = string.Empty;
}

public sealed class StratusProductListResponse : StratusPagedResponse
{
    [JsonPropertyName("products")]
    public List<StratusProduct> Products { get; set; } = [];
}

public sealed class StratusProduct
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("shortName")]
    public string ShortName { get; set; } = string.Empty;

    [JsonPropertyName("groupCode")]
    public string GroupCode { get; set; } = string.Empty;

    [JsonPropertyName("uom")]
    public string Uom { get; set; } = string.Empty;

    /// <summary>
    /// Price and VAT are kept as decimal strings defaulting to "0.00", so no rounding happens
    /// during deserialization.
    /// </summary>
    [JsonPropertyName("priceWVat")]
    public string PriceWithVat { get; set; } = "0.00";

    [JsonPropertyName("vat")]
    public string Vat { get; set; } = "0.00";

    [JsonPropertyName("madeInMK")]
    public bool MadeInMk { get; set; }

    [JsonPropertyName("imageId")]
    public long ImageId { get; set; }

    [JsonPropertyName("buttonColor")]
    public string ButtonColor { get; set; } = string.Empty;

    [JsonPropertyName("imageHash")]
    public string ImageHash { get; set; } = string.Empty;

    [JsonPropertyName("lastChange")]
    public string LastChange { get; set; } = string.Empty;

    /// <summary>
    /// A removal flag carried on the product record itself. An entry with Removed set still arrives
    /// in the Products list alongside live products.
    /// </summary>
    [JsonPropertyName("removed")]
    public bool Removed { get; set; }
}

public sealed class StratusGroupListResponse : StratusPagedResponse
{
    [JsonPropertyName("groups")]
    public List<StratusGroup> Groups { get; set; } = [];
}

public sealed class StratusButtonImageListResponse : StratusPagedResponse
{
    [JsonPropertyName("images")]
    public List<StratusButtonImage> Images { get; set; } = [];
}

public sealed class StratusButtonImageDataResponse : StratusResponse
{
    [JsonPropertyName("images")]
    public List<StratusButtonImageData> Images { get; set; } = [];
}

public sealed class StratusUserListResponse : StratusPagedResponse
{
    [JsonPropertyName("users")]
    public List<StratusUser> Users { get; set; } = [];
}

public sealed class StratusBarcodeListResponse : StratusPagedResponse
{
    [JsonPropertyName("barcodes")]
    public List<StratusBarcode> Barcodes { get; set; } = [];
}

public sealed class StratusCustomerListResponse : StratusPagedResponse
{
    [JsonPropertyName("customers")]
    public List<StratusCustomer> Customers { get; set; } = [];
}

/// <summary>
/// Stock replies derive from the plain base, not the paged one, so they carry no HasMore or
/// NextCursor.
/// </summary>
public sealed class StratusStockListResponse : StratusResponse
{
    [JsonPropertyName("stock")]
    public List<StratusStock> Stock { get; set; } = [];
}

public sealed class StratusStock
{
    [JsonPropertyName("productId")]
    public long ProductId { get; set; }

    /// <summary>
    /// The default "0.000" uses three decimals, unlike the two-decimal defaults used for prices and
    /// rates.
    /// </summary>
    [JsonPropertyName("quantity")]
    public string Quantity { get; set; } = "0.000";
}

public sealed class StratusUploadResponse : StratusResponse
{
    [JsonPropertyName("results")]
    public List<StratusUploadResult> Results { get; set; } = [];
}

public sealed class StratusPhoneNameResponse : StratusResponse
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("certState")]
    public string CertState { get; set; } = string.Empty;

    [JsonPropertyName("certificate")]
    public string Certificate { get; set; } = string.Empty;

    [JsonPropertyName("certError")]
    public string CertError { get; set; } = string.Empty;
}

public sealed class StratusTableCallsResponse : StratusResponse
{
    [JsonPropertyName("calls")]
    public List<StratusTableCall> Calls { get; set; } = [];
}

public sealed class StratusRatingSummaryResponse : StratusResponse
{
    [JsonPropertyName("minimum")]
    public int Minimum { get; set; }

    [JsonPropertyName("waiters")]
    public List<StratusWaiterRating> Waiters { get; set; } = [];
}

public sealed class StratusQrMenuResponse : StratusResponse
{
    [JsonPropertyName("missing")]
    public List<string> Missing { get; set; } = [];
}

public sealed class StratusQrOrdersResponse : StratusResponse
{
    [JsonPropertyName("orders")]
    public List<StratusQrOrder> Orders { get; set; } = [];
}

/// <summary>
/// Adds no members, so deserializing into it reads only the shared success and error fields.
/// </summary>
public sealed class StratusResponseEcho : StratusResponse
{
}
