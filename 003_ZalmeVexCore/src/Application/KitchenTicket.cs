using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Application;

/// <summary>Состояние кухни для документа.</summary>
public sealed record KitchenState(Guid DocumentId, string? StationName, bool Done);

/// <summary>Одна строка корешка: имя + количество + опциональный комментарий официанта.</summary>
public sealed record KitchenTicketLine(Guid LineId, string Name, Quantity Quantity, string? Comment, bool Crossed);

/// <summary>Кухонный корешок документа: станция, стол, официант, гости, примечание и строки.</summary>
public sealed record KitchenTicket(
    Guid Id, Guid DocumentId, int Round, long StationId, string StationName,
    string? TableName, string? WaiterName, int? Guests, string? Note,
    DateTime CreatedAt, DateTime? DoneAt, IReadOnlyList<KitchenTicketLine> Lines);
