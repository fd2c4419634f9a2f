using ZalmeVex.Core.Domain;

namespace ZalmeVex.Till;

/// <summary>
/// What the cash count dialog closes with: the counted total and how many of each note or coin
/// (denomination in denars → pieces), zero rows left out.
/// </summary>
public sealed record CashCountAnswer(Money Counted, IReadOnlyDictionary<int, int> Notes);
