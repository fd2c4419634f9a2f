using System.Text.Json.Serialization;

namespace ZalmeVex.Erp;

/// <summary>
/// The hub's description of itself, read before a pull; its protocol decides whether the pull may
/// go on at all.
/// </summary>
public sealed class ErpInfo
{
    /// <summary>
    /// Only the part before the first dot is looked at, so "1.4" passes and "2.0" or an empty
    /// string does not.
    /// </summary>
    public string Protocol { get; set; } = string.Empty;

    public ErpSystem Erp { get; set; } = new();

    public ErpCompany Company { get; set; } = new();

    public ErpShop Shop { get; set; } = new();

    public ErpTill Till { get; set; } = new();

    public List<string> Capabilities { get; set; } = [];

    /// <summary>v1.2.8: the server's clock at the moment of the reply — Daemon adopts it for a hub it knows by key, unless one of its own KDS screens is still recent enough to set the clock</summary>
    public string ServerTime { get; set; } = string.Empty;

    /// <summary>1 is everything we look at today; a 2 is the hub saying it moved past us, and a pull must stop rather than be written down wrong</summary>
    public bool IsCompatible => Protocol.Split('.')[0] == "1";

    /// <summary>
    /// Capability names are compared without regard to case, so "Modifiers" and "modifiers" count
    /// as the same.
    /// </summary>
    public bool Can(string capability) => Capabilities.Any(c => string.Equals(c, capability, StringComparison.OrdinalIgnoreCase));
}

public sealed class ErpCompany
{
    public string Name { get; set; } = string.Empty;

    public string Edb { get; set; } = string.Empty;

    /// <summary>Vat on prices is a fact about the company, not about one shop</summary>
    public bool VatPayer { get; set; } = true;
}

public sealed class ErpTill
{
    public string Name { get; set; } = string.Empty;
}
