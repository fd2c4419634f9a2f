/*
 * Wires the guest strip and bill panel to the order controller once, in the constructor. Choosing,
 * adding or assigning a guest runs the matching controller call through the supplied run wrapper,
 * then redraws. Controller document changes also trigger a redraw.
 */
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>
/// The guest strip and the bill panel's assign tap, wired once at setup
/// over the ticket's owner.
/// </summary>
internal sealed partial class OrderGuests
{
    private readonly GuestStrip _strip;
    private readonly BillPanel _bill;
    private readonly OrderController _order;

    public OrderGuests(object owner, GuestStrip strip, BillPanel bill, OrderController order,
        Func<Func<Task>, Task> run, Action redraw)
    {
        _strip = strip;
        _bill = bill;
        _order = order;
        strip.GuestChosen += guest => run(async () => { await order.ChooseGuestAsync(owner, guest); redraw(); });
        strip.GuestAdded += () => run(async () => { await order.AddGuestAsync(); redraw(); });
        strip.AssignRequested += () => run(async () =>
        {
            // An assign tap with no selected bill line does nothing, not even a redraw.
            var line = bill.SelectedLine;
            if (line != null)
            {
                await order.AssignGuestAsync(owner, line.Id);
                redraw();
            }
        });
        bill.SelectionChanged += Show;
        // Posting defers the redraw to the UI thread's queue, whichever thread raises the event.
        order.DocumentChanged += (_, _) => Dispatcher.UIThread.Post(redraw);
    }
}
