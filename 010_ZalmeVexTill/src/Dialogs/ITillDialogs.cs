using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// Everything the till asks or tells the cashier on screen. <c>owner</c> is the screen or page
/// asking; a dialog answers null when it is cancelled.
/// </summary>
public interface ITillDialogs
{
    /// <summary>A message with one button; done when it is closed.</summary>
    Task InformAsync(object owner, string message);

    /// <summary>
    /// A question answered yes or no; true only for <paramref name="yes"/>. <paramref name="danger"/>
    /// paints the yes button as one that deletes or cannot be undone.
    /// </summary>
    Task<bool> AskAsync(object owner, string message, string yes = "Да", bool danger = false);

    /// <summary>The key of the tapped choice, or null.</summary>
    Task<string?> ChooseAsync(object owner, string caption, IReadOnlyList<DialogChoice> choices);

    /// <summary>A short notice that goes by itself.</summary>
    void Toast(object owner, string message);

    /// <summary>A supervisor's PIN or key, asked with <paramref name="prompt"/>; the supervisor or null.</summary>
    Task<UserInfo?> SupervisorAsync(object owner, string? title = null, string prompt = "");

    /// <summary>A PIN that <paramref name="rule"/> accepts; the user who typed it or null.</summary>
    Task<UserInfo?> PinAsync(object owner, string title, string caption, PinRule rule, long ownerUserId = 0);

    Task<decimal?> NumberAsync(object owner, string caption, decimal value, decimal minimum, decimal maximum);

    Task<string?> TextAsync(object owner, string title, string caption, string value, int maxLength, bool allowEmpty);

    /// <summary>A note with ready phrases (<paramref name="chips"/>) to tap in; empty clears it.</summary>
    Task<string?> NoteAsync(object owner, string title, string caption, string value, int maxLength,
                            IReadOnlyList<string> chips);

    /// <summary>The lines of earlier rounds chosen to order again.</summary>
    Task<IReadOnlyList<Guid>?> AnotherRoundAsync(object owner, string tableName, IReadOnlyList<RepeatRound> rounds);

    /// <summary>What the waiter does with an order a guest sent from the table's QR code.</summary>
    Task<QrOrderAnswer?> QrOrderAsync(object owner, QrOrder order);

    /// <summary>The customer the bill is for.</summary>
    Task<CustomerPick?> CustomerAsync(object owner, UserInfo user);

    /// <summary>The quantity of each line that goes to the new bill.</summary>
    Task<IReadOnlyDictionary<Guid, decimal>?> SplitLinesAsync(object owner, Document document);

    /// <summary>For each guest, the quantity of each line that guest pays.</summary>
    Task<IReadOnlyList<IReadOnlyDictionary<Guid, decimal>>?> SplitGuestsAsync(object owner, Document document);

    /// <summary>A notice shown while work goes on; disposing it takes it away.</summary>
    IDisposable? Busy(object owner, string message);

    Task<PaymentAnswer?> PaymentAsync(object owner, PaymentRequest request);

    /// <summary>The number of a fiscal slip.</summary>
    Task<int?> SlipNumberAsync(object owner);
}
