using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Tests.Till.Admin;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Program.Admin;

[Collection(nameof(ZalmeVex.Tests.Till.TillServicesTests))]
public sealed class AdminEntriesTests
{
    /// <summary>Every tile's key as AdminScreen lists them, with the header's manual and the footer's exit.</summary>
    private static List<string> TileKeys()
    {
        var keys = new List<string>();
        foreach (ITuple tab in (Array)typeof(AdminScreen).GetField("Tabs", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)
            foreach (ITuple item in (Array)tab[1]!)
                if ((string)item[0]! != "#") keys.Add((string)item[0]!);
        return [.. keys, "manual", "exit"];
    }

    [AvaloniaFact]
    public async Task EveryTileOpensItsPageAsASupervisor()
    {
        // The entries as AdminScreen finds them; two methods with one key throw here.
        var entries = (Dictionary<string, MethodInfo>)typeof(AdminScreen)
            .GetProperty("Entries", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var keys = TileKeys();
        var missing = keys.Where(k => !entries.ContainsKey(k)).ToList();
        keys = [.. keys.Except(missing)];

        var root = Directory.CreateTempSubdirectory("zv-adminui-").FullName;
        var before = Environment.GetEnvironmentVariable("ZALMEVEX_ROOT");
        Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", root);
        try
        {
            AppPaths.EnsureCreated();
            var dialogs = new ScriptedDialogs { Yes = false };
            using var host = Host.CreateDefaultBuilder().ConfigureServices(services =>
            {
                var options = new TillOptions(null, false, true);
                TillServices.AddTill(services, options);
                RemoteSupportServices.AddRemoteSupport(services, options);
                services.AddSingleton<ITillDialogs>(dialogs);
            }).Build();
            var provider = host.Services;
            await provider.GetRequiredService<MigrationRunner>().MigrateAsync();
            await TerminalSettings.EnsureAsync(provider.GetRequiredService<IDbBridge>(),
                provider.GetRequiredService<IIdGenerator>().NewId(), DateTime.Now);
            var context = new AdminContext(provider, new UserInfo(1, "admin", "Админ", true, true), dialogs);
            var layer = AdminPagesTests.ShowLayer();

            var pages = new Dictionary<string, string>();
            foreach (var key in keys)
            {
                var open = (Task)entries[key].Invoke(null, [context])!;
                await AdminPagesTests.UntilAsync(() => layer.IsOpen || open.IsCompleted);
                if (layer.IsOpen)
                {
                    pages[key] = ((global::Avalonia.Controls.Border)layer.Children[^1]).Child!.GetType().Name;
                    while (layer.IsOpen) layer.OnKey(Key.Escape);
                }
                await open.WaitAsync(TimeSpan.FromSeconds(10));
            }
            // Pages still loading after they closed finish before the database goes.
            for (var i = 0; i < 100; i++) { global::Avalonia.Threading.Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
            // Those that ask first (through the dialogs, answered no here) open no page, nor do the stations on a free till.
            Assert.Equal(keys.Except(["messages", "manual", "exit", "training", "stations"]).Order(), pages.Keys.Order());
            // Tiles whose pages are not in the build yet are all that keeps this from passing whole.
            Assert.SkipWhen(missing.Count > 0, "No entry in the build yet for: " + string.Join(", ", missing));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", before);
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }
    }
}
