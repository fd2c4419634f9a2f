using ZalmeVex.Core.Domain.Documents;

namespace ZalmeVex.Till;

/// <summary>
/// What the payment dialog is asked to take: the amount of the bill, its heading, whether an
/// invoice may be issued, the way of paying to start with and whether cash is rounded to whole
/// denars.
/// </summary>
public sealed class PaymentRequest(decimal Total, string? Heading, bool SalesBookReady, PaymentType? PreferredType,
    bool ChangeByCash)
{
    /// <summary>The bill's total, in denars.</summary>
    public decimal Amount { get; } = Total;

    /// <summary>Shown above the amount, e.g. "Наплата — гостин 2"; none when empty.</summary>
    public string? Title { get; } = Heading;

    /// <summary>Whether an invoice may be issued straight away (a customer is already on the bill).</summary>
    public bool InvoiceAllowed { get; } = SalesBookReady;

    /// <summary>The way of paying the dialog starts on; null leaves the choice to the rules.</summary>
    public PaymentType? StartWith { get; } = PreferredType;

    /// <summary>Whether cash is collected in whole denars (the rest is rounded).</summary>
    public bool WholeDenars { get; } = ChangeByCash;

    /// <summary>Why an invoice cannot be issued for this bill at all; null when it can.</summary>
    public string? InvoiceRefusal { get; init; }

    /// <summary>
    /// Lets the cashier choose the invoice's customer; true once one is on the bill. Null where no
    /// customer can be chosen (a guest's part of a split bill).
    /// </summary>
    public Func<Task<bool>>? ChooseCustomer { get; init; }
}
