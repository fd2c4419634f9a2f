/*
 * Checks MigrationWizardSteps without a host. No offer is made for an unconfigured StratusOptions.
 * A plan with one product to send as new and one with a candidate to ask about becomes a single
 * step, whose choices, weak flag, text round trip and confirmation summary are then checked.
 */
using ZalmeVex.Stratus;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

public sealed class MigrationTests
{
    [Fact]
    public async Task TheWizardOffersOnlyTheChoicesAnItemHas_AndNoOfferWithoutStratus()
    {
        Assert.Null(await MigrationWizardSteps.OfferAsync(new StratusOptions(), null));
        var plan = new MigrationPlan();
        plan.Products.Add(new MigrationItem { Kind = MigrationKind.Product, Title = "101 Кафе", Action = MigrationAction.SendAsNew });
        plan.Products.Add(new MigrationItem { Kind = MigrationKind.Product, Title = "102 Чај", CandidateId = 7, CandidateTitle = "102 Чај зелен",
            CandidateReason = "иста шифра, друг назив", Action = MigrationAction.Ask });
        var step = Assert.Single(MigrationWizardSteps.Steps(plan));
        var (alone, unsure) = (step.Items(plan)[0], step.Items(plan)[1]);
        // The item without a candidate is not offered MatchTo among its choices.
        Assert.DoesNotContain(MigrationWizardSteps.ToText(MigrationAction.MatchTo), MigrationWizardSteps.Choices(alone));
        Assert.True(MigrationWizardSteps.IsWeak(unsure));
        // ToText and FromText round-trip MatchTo, so choosing its text sets the action.
        unsure.Action = MigrationWizardSteps.FromText(MigrationWizardSteps.ToText(MigrationAction.MatchTo));
        Assert.Equal(MigrationAction.MatchTo, unsure.Action);
        // With one item sent as new and the other now matched, the confirmation counts 1 and 1.
        Assert.StartsWith("Се испраќаат 1, се поврзуваат 1", MigrationWizardSteps.Confirm(plan));
    }
}
