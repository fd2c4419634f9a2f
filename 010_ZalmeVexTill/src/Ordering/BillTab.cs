namespace ZalmeVex.Till;

/// <summary>One open bill in the strip above the sales screen: its document, title, total and
/// whether it is the one showing.</summary>
public sealed record BillTab(Guid DocumentId, string Title, decimal Total, bool IsCurrent);
