/*
 * Checks the slip printer setup against the TillHost services: a blank target is refused and a
 * file target is saved and used at once. A test slip then writes into that file, a reload returns
 * the saved target, and choosing none leaves the state Bad.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Printing;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class SlipPrinterTests
{
    [Fact]
    public Task ASavedSlipPrinterIsUsedAtOnce_AndATestSlipReachesIt() => TillHost.RunAsync(async sp =>
    {
        var setup = new SlipPrinterSetup(sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<SlipService>(), new ScriptedDialogs(), null);
        await setup.LoadAsync();
        Assert.True((await setup.SaveAsync(new SlipPrinterChoice("", "80mm", "48", "9600"), -1)).Bad);
        // The file sits under AppPaths.Root, which TillHost points at a fresh temporary folder, so
        // it is removed with that folder.
        var file = Path.Combine(AppPaths.Root, "slips.txt");
        Assert.False((await setup.SaveAsync(new SlipPrinterChoice(file, "80mm", "48", "9600"), -1)).Bad);
        Assert.False(setup.State().Bad);
        Assert.False((await setup.TestAsync()).Bad);
        Assert.True(new FileInfo(file).Length > 0);
        Assert.Equal(file, (await setup.LoadAsync()).Current.Target);
        Assert.NotNull(await setup.NoneAsync(this));
        Assert.True(setup.State().Bad);
    });
}
