/*
 * Checks that a pasted licence which fails verification leaves the till restricted and on the free
 * edition. It also checks that the licence reminder speaks only once when shown twice in a row.
 * The reminder runs against a small ServiceCollection holding the host's edition, settings and
 * clock services plus the scripted dialogs, whose Said list counts the messages.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Stratus;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class LicenceTests
{
    [Fact]
    public Task NoPastedLicenceVerifies_TheTillStaysFreeAndIsRemindedOnceADay() => TillHost.RunAsync(async sp =>
    {
        var dialogs = new ScriptedDialogs();
        var rules = new DesktopLicenceRules(sp.GetRequiredService<DesktopLicenceGate>(), sp.GetRequiredService<DesktopLicenceCheck>(), dialogs);
        // EnterAsync returns false for this token, and the licence state is then Restricted.
        Assert.False(await rules.EnterAsync(this, "NSL1.eyJsaWNlbmNlSWQiOjF9.c2lnbmF0dXJl"));
        Assert.True((await rules.StateAsync()).Restricted);
        var edition = await sp.GetRequiredService<EditionService>().RefreshAsync();
        Assert.Equal(EditionKind.Free, edition.Kind);
        // Describe is given the current local time; the free edition's text starts with a fixed
        // word.
        Assert.StartsWith("бесплатна", EditionDescription.Describe(edition, DateTime.Now));

        var screens = new ServiceCollection()
            .AddSingleton(sp.GetRequiredService<EditionService>()).AddSingleton<ITillDialogs>(dialogs)
            .AddSingleton(sp.GetRequiredService<ISettingsStore>()).AddSingleton(sp.GetRequiredService<IClock>()).BuildServiceProvider();
        var boss = new UserInfo(1, "boss", "Шеф", true, true);
        // Said is cleared so only messages from the two ShowAsync calls count; Assert.Single shows
        // the second call said nothing.
        dialogs.Said.Clear();
        await LicenceNag.ShowAsync(this, screens, boss);
        await LicenceNag.ShowAsync(this, screens, boss);
        Assert.Single(dialogs.Said);
    });
}
