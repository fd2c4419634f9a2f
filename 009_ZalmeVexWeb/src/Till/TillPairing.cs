namespace ZalmeVex.Web.Till;

/// <summary>The pairing request body (field names match the client's JsonSerializer(Web) output).</summary>
public sealed record TillPairing(string Token, Guid DeviceId, string Name, string MasterName, int Schema, string? Thumbprint);
