namespace ZalmeVex.Core.Application;

/// <summary>
/// What the phone shows after a scan: the state, a message, and for an added product its name, its
/// price and the sale's total so far.
/// </summary>
public sealed record PhoneScanResult(PhoneScanState State, string Message, string? Product = null, decimal Price = 0, decimal? Total = null);
