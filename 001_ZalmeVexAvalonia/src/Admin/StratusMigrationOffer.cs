/*
 * Offers a fresh till the move of its legacy catalogue to master data. When a MasterDataSync is
 * registered and MigrationWizardSteps produces a question, the user is asked. A refusal is stored
 * as the state "declined", and an acceptance opens the migration wizard.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Stratus;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>Serves a fresh till the offer to take the legacy catalogue over to master data.</summary>
public static class StratusMigrationOffer
{
    public static async Task OfferAsync(AdminContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        try
        {
            StratusOptions? options = context.Services.GetService<StratusOptions>();
            CatalogueMigration? migration = context.Services.GetService<CatalogueMigration>();
            MasterDataSync? sync = context.Services.GetService<MasterDataSync>();
            if (sync == null) return;
            string? question = await MigrationWizardSteps.OfferAsync(options, migration);
            if (question == null) return;
            if (!await context.Dialogs.AskAsync(null, question, "Префрли", false)) { await migration!.SetStateAsync("declined"); return; }
            await DialogLayer.Current.ShowAsync<string>(new StratusMigrationWizard(migration!, sync, context.Dialogs));
        }
        catch (Exception error)
        {
            // Any failure is logged as a warning and swallowed, so the caller carries on without
            // an offer.
            ILogger<StratusMigrationWizard>? log = context.Services.GetService<ILogger<StratusMigrationWizard>>();
            log?.LogWarning(error, "The migration offer could not be made");
        }
    }
}
