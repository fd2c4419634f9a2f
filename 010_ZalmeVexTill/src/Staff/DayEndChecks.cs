using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>After a Z: offers the new version when one is waiting.</summary>
public static class DayEndUpdateOffer
{
    /// <summary>True when there is a new version and the user wants it now.</summary>
    public static async Task<bool> AskAsync(object owner, IServiceProvider services, ITillDialogs dialogs)
    {
        if (services.GetService<UpdateService>() is not { } updates) return false;
        // Stays on the caller's thread, where the question is asked.
        var check = await updates.CheckAsync();
        return check.Available is { } manifest
            && await dialogs.AskAsync(owner, $"Денот е затворен. Достапна е нова верзија {manifest.Version}. Да се ажурира сега?",
                "Ажурирај").ConfigureAwait(false);
    }
}

/// <summary>
/// Before a Z: the cash and card the fiscal device took today against the fiscal bills the till
/// closed today. Null when the device cannot tell its day's payments.
/// </summary>
public static class DayPaymentsCheck
{
    /// <summary>What was found, and whether it is a problem (the two differ).</summary>
    public static async Task<(string Text, bool Bad)?> CompareAsync(IServiceProvider services)
    {
        if (services.GetService<IFiscalDevice>() is not IFiscalDeviceInfo device) return null;
        if (await device.ReadDayPaymentsAsync().ConfigureAwait(false) is not { } payments) return null;
        var documents = services.GetRequiredService<IDocumentStore>();
        var day = services.GetRequiredService<BusinessDay>().DateOf(services.GetRequiredService<IClock>().Now);
        Money cash = Money.Zero, card = Money.Zero;
        foreach (var bill in (await documents.GetClosedAsync(day).ConfigureAwait(false)).Where(b => b.FiscalMode == FiscalMode.Fiscal))
        {
            if (await documents.GetAsync(bill.Id).ConfigureAwait(false) is not { } document) continue;
            var sign = document.Kind == DocumentKind.Void ? -1 : 1;
            foreach (var payment in document.Payments)
            {
                var amount = new Money(sign * payment.Amount.Minor);
                if (payment.Type == PaymentType.Card) card += amount;
                else cash += amount;
            }
        }
        var bad = cash != payments.Cash || card != payments.Card;
        return ((bad ? "Уредот и касата не се согласуваат. " : "Уредот и касата се согласуваат. ")
            + $"Готовина: уред {MoneyText.Format(payments.Cash)}, каса {MoneyText.Format(cash)}; "
            + $"картичка: уред {MoneyText.Format(payments.Card)}, каса {MoneyText.Format(card)}.", bad);
    }
}
