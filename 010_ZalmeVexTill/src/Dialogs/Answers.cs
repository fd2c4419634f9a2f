using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>How the bill is paid: one payment, or a card part and the rest in cash; and whether a fiscal receipt is printed.</summary>
public sealed record PaymentAnswer(IReadOnlyList<Payment> Payments, bool Fiscal);

/// <summary>The customer chosen for a bill; null <see cref="Customer"/> is a guest without one.</summary>
public sealed record CustomerPick(CustomerInfo? Customer);

/// <summary>
/// What the waiter did with a guest's QR order: <see cref="Accepted"/> takes it onto the table's
/// bill with <see cref="LinesJson"/> (as sent, or as edited); otherwise it is refused for <see cref="Reason"/>.
/// </summary>
public sealed record QrOrderAnswer(bool Accepted, string LinesJson, string Reason);
