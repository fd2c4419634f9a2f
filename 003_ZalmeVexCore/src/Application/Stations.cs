namespace ZalmeVex.Core.Application;

/// <summary>A kitchen or bar station that slips and tickets go to.</summary>
public sealed record KitchenStation(long Id, string Name, string? Color, int SortOrder, bool IsDefault);

/// <summary>
/// The stations and where products go: a product's own route wins over its group's, and the
/// default station takes the rest.
/// </summary>
public sealed record StationSetup(IReadOnlyList<KitchenStation> Stations, IReadOnlyDictionary<long, long> GroupRoutes,
    IReadOnlyDictionary<long, long> ProductRoutes)
{
    public static StationSetup None { get; } = new([], new Dictionary<long, long>(), new Dictionary<long, long>());

    public bool IsEmpty => Stations.Count == 0;

    /// <summary>The station marked default, or null when none is.</summary>
    public KitchenStation? Default => Stations.FirstOrDefault(s => s.IsDefault);
}

/// <summary>A slip that did not print, kept open until someone resolves it.</summary>
public sealed record SlipFailure(Guid Id, Guid DocumentId, int Round, long? StationId, string StationName, string Message, DateTime FailedAt);
