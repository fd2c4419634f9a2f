using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>The order screen's side of the guests: built from the screen's parts, and the strip kept in step with the bill.</summary>
internal sealed partial class OrderGuests
{
    /// <summary>
    /// Guests over the order screen's bill: the bill panel stands as the owner of the questions,
    /// a refusal is said to the cashier, and every change redraws the bill and the strip.
    /// </summary>
    public OrderGuests(IServiceProvider services, OrderController order, ITillDialogs dialogs, BillPanel bill, GuestStrip strip)
        : this(bill, strip, bill, order, action => RunAsync(dialogs, bill, action), () => Redraw(strip, bill, order))
    {
    }

    /// <summary>Shows the table's guests with the chosen one marked; assigning needs a chosen line.</summary>
    public void Show() => ShowGuests(_strip, _bill, _order);

    private static void Redraw(GuestStrip strip, BillPanel bill, OrderController order)
    {
        bill.SetLines(order.Lines(), order.Total, order.AmountToPay);
        ShowGuests(strip, bill, order);
    }

    private static void ShowGuests(GuestStrip strip, BillPanel bill, OrderController order) =>
        strip.ShowGuests(Enumerable.Range(1, order.Document.Guests).ToList(), order.Guest, bill.SelectedLine is not null, order.MayServe);

    private static async Task RunAsync(ITillDialogs dialogs, object owner, Func<Task> action)
    {
        try { await action(); }
        catch (InvalidOperationException ex) { await dialogs.InformAsync(owner, ex.Message); }
    }
}
