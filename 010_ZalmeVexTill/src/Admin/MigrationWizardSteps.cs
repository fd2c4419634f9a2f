/*
 * Builds the words and choice lists for a wizard that moves the till's own groups, products and
 * users to Stratus. OfferAsync decides whether to offer the move at all. Steps turns a
 * MigrationPlan into pages, each reading its items from the plan through a delegate. Choices,
 * ToText and FromText map between MigrationAction values and their words through one shared table.
 * Confirm and Result then give the counts before and after the move.
 */
using ZalmeVex.Stratus;

namespace ZalmeVex.Till;

/// <summary>One step of the move to Stratus: the groups, the products or the users, with its hint.</summary>
public sealed record MigrationStep(string Title, string Hint, Func<MigrationPlan, IReadOnlyList<MigrationItem>> Items);

/// <summary>The words and choices of the wizard that moves the till's own catalogue and users to Stratus.</summary>
public static class MigrationWizardSteps
{
    /// <summary>
    /// The one table for both directions of the mapping, so each text must be unique; its order is
    /// the order Choices lists them in.
    /// </summary>
    private static readonly (MigrationAction Action, string Text)[] Actions =
    [
        (MigrationAction.SendAsNew, "Испрати како нов"), (MigrationAction.MatchTo, "Истиот е во Stratus"),
        (MigrationAction.Skip, "Не префрлај"), (MigrationAction.Retire, "Тргни го"), (MigrationAction.Ask, "Одлучи…"),
    ];

    public const string NothingToMove = "Касата нема свои артикли, групи или корисници за префрлање: сè е веќе од Stratus.";

    /// <summary>The offer made once, to a till connected to Stratus that still has its own catalogue; null when none applies.</summary>
    public static async Task<string?> OfferAsync(StratusOptions? options, CatalogueMigration? migration)
    {
        if (options is not { IsConfigured: true } || migration is null) return null;
        // Any saved migration state stops the offer, which is what keeps it to a single time.
        if ((await migration.GetStateAsync().ConfigureAwait(false)).Length > 0) return null;
        var count = await migration.CountLocalAsync().ConfigureAwait(false);
        // With nothing local to move there is no offer at all, not an offer of zero items.
        return count == 0 ? null
            : $"Касата има {count} свои артикли, групи и корисници. Да се префрлат во Stratus, за да се уредуваат таму?";
    }

    public static List<MigrationStep> Steps(MigrationPlan plan)
    {
        var steps = new List<MigrationStep>();
        // Empty parts get no step, so StepTitle's count covers only shown steps; a plan with
        // groups and users but no products gives "(1/2)" and "(2/2)".
        if (plan.Groups.Count > 0) steps.Add(new("Групи", "Групите што ги има во Stratus се поврзуваат; другите се испраќаат.", p => p.Groups));
        if (plan.Products.Count > 0)
            steps.Add(new("Артикли", "Проверете ги артиклите со „Одлучи…“: иста шифра, друг назив може да е друг артикл.", p => p.Products));
        if (plan.Users.Count > 0) steps.Add(new("Корисници", "Корисниците со исто име се поврзуваат; ПИН-овите остануваат.", p => p.Users));
        return steps;
    }

    public static string Intro(MigrationPlan plan) =>
        $"Ќе се префрлат {plan.Groups.Count} групи, {plan.Products.Count} артикли и {plan.Users.Count} корисници. "
        + "Прегледајте го секој чекор, па притиснете „Префрли“.";

    public static string StepTitle(MigrationStep step, int index, int count) => $"Префрлање во Stratus — {step.Title} ({index + 1}/{count})";

    /// <summary>
    /// "Истиот е во Stratus" is offered only when a candidate exists, and "Одлучи…" only while the
    /// item is still undecided, so once another action is picked it cannot be chosen again.
    /// </summary>
    public static IReadOnlyList<string> Choices(MigrationItem item) =>
        [.. Actions.Where(a => a.Action switch
        {
            MigrationAction.MatchTo => item.CandidateId != 0,
            MigrationAction.Ask => item.Action == MigrationAction.Ask,
            _ => true,
        }).Select(a => a.Text)];

    /// <summary>
    /// ToText uses First and throws for an action missing from the table. FromText below checks for
    /// a null Text because FirstOrDefault gives a default tuple when no words match, so null or
    /// unknown text becomes Ask.
    /// </summary>
    public static string ToText(MigrationAction action) => Actions.First(a => a.Action == action).Text;

    /// <summary>The action of a choice's words; an unknown one leaves the item undecided.</summary>
    public static MigrationAction FromText(string? text) => Actions.FirstOrDefault(a => a.Text == text) is { Text: not null } found
        ? found.Action
        : MigrationAction.Ask;

    /// <summary>
    /// A CandidateId of zero means Stratus has no match.
    /// </summary>
    public static string Candidate(MigrationItem item) => item.CandidateId == 0
        ? "нема во Stratus"
        : $"{item.CandidateTitle} ({item.CandidateReason})";

    /// <summary>A match not sure enough to take without a look.</summary>
    public static bool IsWeak(MigrationItem item) => item.CandidateId != 0 && item.Action == MigrationAction.Ask;

    public static string Confirm(MigrationPlan plan)
    {
        var all = plan.All.ToList();
        // Undecided items are reported as staying on the till; skipped ones appear in none of the
        // counts.
        var open = all.Count(i => i.Action == MigrationAction.Ask);
        return $"Се испраќаат {all.Count(i => i.Action == MigrationAction.SendAsNew)}, се поврзуваат {all.Count(i => i.Action == MigrationAction.MatchTo)}, "
            + $"се тргаат {all.Count(i => i.Action == MigrationAction.Retire)}."
            + (open > 0 ? $" {open} неодлучени остануваат на касата." : string.Empty) + " Да се префрли?";
    }

    public static string NoConnection(string why) => "Stratus не одговори, па не може да се спореди што веќе има: " + why;

    public static string Failed(string why) => "Префрлањето застана: " + why + " Што е испратено, останува; обидете се повторно подоцна.";

    /// <summary>
    /// Each failure goes on its own line under the summary.
    /// </summary>
    public static string Result(MigrationReport report) =>
        $"Испратени: {report.Sent}. Поврзани: {report.Exists}. Тргнати: {report.Skipped}. Неуспешни: {report.Failed}."
        + (report.Failures.Count > 0 ? Environment.NewLine + string.Join(Environment.NewLine, report.Failures) : string.Empty);
}
