using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>
/// The retail home a signed-in cashier lands on, by the «retail.screen» setting: «Сметки», the
/// bill list, or «Продавница», the onscreen till, which starts on the quick sale when the
/// setting says «Quick».
/// </summary>
public static class RetailHome
{
    /// <summary>Settles the left-open payments, then builds the chosen home screen; the caller
    /// hosts it together with its ribbon screen name.</summary>
    public static async Task<(Control Screen, string Name)> CreateAsync(IServiceProvider services,
        UserInfo user, Action loggedOut)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Open payments are settled on a worker thread before any home screen is built, so the
        // screen never sees them unsettled.
        await Task.Run(() => PaymentsLeftOpen.Settle(services));
        var store = services.GetService<ISettingsStore>();
        // A missing settings store or unset value falls back to «Sale», the till.
        var terminal = (store is null ? null : await store.GetAsync("retail.screen")) ?? "Sale";
        // Setting values are matched without regard to case; anything other than Receipts opens
        // the till.
        if (string.Equals(terminal, "Receipts", StringComparison.OrdinalIgnoreCase))
        {
            var receipts = new ReceiptsScreen(services, user);
            receipts.LoggedOut += loggedOut;
            return (receipts, "Сметки"); // ribbon: «Сметки» — the retail home on the bill list
        }
        var sale = new RetailScreen(services, user)
        {
            StartOnQuickSale = string.Equals(terminal, "Quick", StringComparison.OrdinalIgnoreCase),
        };
        sale.LoggedOut += loggedOut;
        return (sale, "Продавница"); // ribbon: «Продавница» — the retail home on the till
    }
}
