/*
 * Maps admin entry ids to the System tab's device and settings pages, one static method per id.
 * Each method opens its page on the current dialog layer and completes when that dialog finishes.
 * Most pages take the whole AdminContext or just its Services. The stations entry first resolves
 * where stations come from, and on a Local source it shows a message instead of opening the page.
 */
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>Each settings page, by its declared id, as the System tab's own admin.</summary>
public static class DevicesEntries
{
    [AdminEntry("fiscal")]
    public static System.Threading.Tasks.Task OpenFiscalAsync(AdminContext context)
        => DialogLayer.Current.ShowAsync(new FiscalDevicePage(context));

    [AdminEntry("fiscalClock")]
    public static System.Threading.Tasks.Task OpenFiscalClockAsync(AdminContext context)
        => DialogLayer.Current.ShowAsync(new FiscalClockPage(context));

    [AdminEntry("serviceMoney")]
    public static System.Threading.Tasks.Task OpenServiceMoneyAsync(AdminContext context)
        => DialogLayer.Current.ShowAsync(new ServiceMoneyPage(context));

    [AdminEntry("periodicDate")]
    public static System.Threading.Tasks.Task OpenPeriodicByDateAsync(AdminContext context)
        => DialogLayer.Current.ShowAsync(new PeriodicByDatePage(context));

    [AdminEntry("periodicZ")]
    public static System.Threading.Tasks.Task OpenPeriodicByNumberAsync(AdminContext context)
        => DialogLayer.Current.ShowAsync(new PeriodicByNumberPage(context));

    /// <summary>
    /// The slip printer page needs only the service provider, not the user or dialogs.
    /// </summary>
    [AdminEntry("printer")]
    public static System.Threading.Tasks.Task OpenPrinterAsync(AdminContext context)
        => DialogLayer.Current.ShowAsync(new SlipPrinterPage(context.Services));

    [AdminEntry("stations")]
    public static async System.Threading.Tasks.Task OpenStationsAsync(AdminContext context)
    {
        // The station source is resolved before any UI appears, because this decides whether the
        // page opens at all.
        var source = await StationAvailability.ResolveAsync(context.Services);
        // On a free till (Local), the page never opens and a message is shown instead.
        if (source == StationSource.Local)
        {
            // The dialog helper from the context shows the message here, not the dialog layer used
            // by the pages.
            await context.Dialogs.InformAsync(null, StationPrinterSetup.NotInFreeMessage);
            return;
        }

        // The resolved source is handed to the page, so the page works with the same source that
        // allowed it to open.
        await DialogLayer.Current.ShowAsync(new StationsPage(context.Services, context.User, source));
    }

    [AdminEntry("invoices")]
    public static System.Threading.Tasks.Task OpenInvoicesAsync(AdminContext context)
        => DialogLayer.Current.ShowAsync(new InvoicesPage(context.Services));

    [AdminEntry("guestScreen")]
    public static System.Threading.Tasks.Task OpenGuestScreenAsync(AdminContext context)
        => DialogLayer.Current.ShowAsync(new GuestScreenPage(context.Services));
}
