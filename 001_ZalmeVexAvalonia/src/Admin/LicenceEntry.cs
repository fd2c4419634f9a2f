using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Stratus;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// The licence button on the System screen. A standalone till opens its own licence page; a till
/// that takes its licence from Stratus, from the main till or from an external system opens the
/// edition page with a hint saying where its licence comes from.
/// </summary>
public static class LicenceEntry
{
    /// <summary>
    /// Registered under the "licence" admin entry key.
    /// </summary>
    [AdminEntry("licence")]
    public static async Task OpenAsync(AdminContext context)
    {
        var services = context.Services;

        // Read the licence once before deciding which page to show.
        var desktop = services.GetRequiredService<DesktopLicenceGate>();
        // Refresh first so IsStandalone and the state the page shows reflect the current licence,
        // not a stale one.
        await desktop.RefreshAsync();

        var edition = services.GetRequiredService<EditionService>();

        // Standalone tills get the full licence page; every other till only sees the edition page
        // with a hint.
        if (desktop.IsStandalone)
        {
            await ShowLicenceAsync(desktop, edition, context);
            return;
        }

        // Optional service: when it is not registered, the till is treated as not ERP.
        var backends = services.GetService<ZalmeVex.Core.Application.BackendSelection>();
        var erp = backends != null && backends.IsErp;
        // Client tills are told they use the main till's licence ahead of the ERP case, so the
        // client hint wins even when an external system is selected.
        var hint = context.IsClient
            ? "Оваа каса ја користи лиценцата на главната каса."
            : erp
                ? "Лиценцата за надворешен систем се внесува и проверува во „Надворешен систем“."
                : "Лиценцата ја дава претплатата на фирмата во Stratus. Касата ја проверува сама на секои "
                  + "4 часа; „Провери лиценца“ ја бара веднаш — на "
                  + "пример кога Ксенон Софт ја сменила претплатата.";
        var rules = new StratusLicenceRules(
            edition,
            services.GetRequiredService<StratusLicenceGate>(),
            context.IsClient || erp ? null : services.GetRequiredService<StratusPlanCheck>(),
            context.Dialogs,
            services.GetRequiredService<ZalmeVex.Core.Ports.IClock>());
        await DialogLayer.Current.ShowAsync(new EditionPage(rules, hint));
    }

    /// <summary>
    /// The standalone till's licence page; when the operator chose there to connect with a pasted
    /// Stratus key, the Stratus page opens next with that key.
    /// </summary>
    private static async Task ShowLicenceAsync(DesktopLicenceGate desktop, EditionService edition, AdminContext context)
    {
        var services = context.Services;
        var page = new LicencePage(
            new DesktopLicenceRules(desktop, services.GetRequiredService<DesktopLicenceCheck>(), context.Dialogs),
            context.Dialogs,
            edition,
            services.GetRequiredService<ZalmeVex.Core.Ports.IClock>(),
            services.GetService<QrActivationClient>());
        await DialogLayer.Current.ShowAsync(page);
        // Set only when the operator chose to connect with a pasted Stratus key; the Stratus page
        // opens after the licence page has closed.
        if (page.CarriedStratusKey != null)
        {
            await DialogLayer.Current.ShowAsync(new StratusPage(services, context.Dialogs, page.CarriedStratusKey));
        }
    }
}
