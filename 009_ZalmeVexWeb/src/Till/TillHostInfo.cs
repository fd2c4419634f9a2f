namespace ZalmeVex.Web.Till;

/// <summary>
/// What a second till learns of this host when it pairs or pings: the host's display name, the
/// database schema version it runs and its terminal id.
/// </summary>
public sealed record TillHostInfo(string Name, int SchemaVersion, Guid TerminalId);
