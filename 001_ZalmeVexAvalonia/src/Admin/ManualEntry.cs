using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>The admin's „Упатство“: asks which manual, the till's own or the quick start, and opens it.</summary>
public static class ManualEntry
{
    [AdminEntry("manual")]
    public static async Task OpenAsync(AdminContext context)
    {
        string? which = await context.Dialogs.ChooseAsync(null!, "Кое упатство?",
        [
            new DialogChoice("Упатство за касата", "user", Emphasis.Normal, true),
            new DialogChoice(ManualPage.QuickStart, "quick", Emphasis.Normal, true),
        ]);
        if (which == "user") await ManualPage.ShowAsync(ManualKind.User);
        else if (which == "quick") await ManualPage.ShowQuickStartAsync();
    }
}
