/*
 * Checks that the product editor, when its database answers on another thread as a second till's
 * would, still opens its dialogs on the UI thread. RemoteBridge wraps the real bridge and delays
 * every call onto a pool thread. ThreadNotingDialogs is a DispatchProxy for ITillDialogs that
 * records, for each call, whether it ran on the Avalonia UI thread, and answers no. The test runs
 * under AvaloniaFact, so there is a UI thread to compare against.
 */
using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Stores;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class UiThreadTests
{
    /// <summary>A second till's database: every call answers later, off the UI thread, as the master's over HTTP does.</summary>
    private sealed class RemoteBridge(IDbBridge master) : IDbBridge
    {
        public async Task<DbResult> QueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default)
        {
            // The 1 ms delay with ConfigureAwait(false) moves the rest of each call off the
            // caller's thread, so the editor gets its answer on a pool thread.
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);
            return await master.QueryAsync(sql, parameters, cancellationToken).ConfigureAwait(false);
        }

        public async Task<int> ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default)
        {
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);
            return await master.ExecuteAsync(sql, parameters, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IReadOnlyList<DbCommandResult>> ExecuteBatchAsync(IReadOnlyList<DbCommand> commands, CancellationToken cancellationToken = default)
        {
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);
            return await master.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Dialogs that note whether each was opened on the UI thread and answer no.</summary>
    public class ThreadNotingDialogs : DispatchProxy
    {
        public List<bool> OnUiThread { get; } = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            OnUiThread.Add(Dispatcher.UIThread.CheckAccess());
            // A Task<bool> call answers false; every other call gets a completed Task.
            return method?.ReturnType == typeof(Task<bool>) ? Task.FromResult(false) : Task.CompletedTask;
        }
    }

    [AvaloniaFact]
    public Task ASecondTillsProductEditor_AsksOnTheUiThreadAfterItsDatabaseAnswers() => TillHost.RunAsync(async sp =>
    {
        // The editor reaches the real database only through RemoteBridge.
        var catalog = new SqliteCatalogEditor(new RemoteBridge(sp.GetRequiredService<IDbBridge>()));
        var dialogs = DispatchProxy.Create<ITillDialogs, ThreadNotingDialogs>();
        var free = new CatalogDraft("777", "Вода", "", null, "ком", Money.Zero, VatGroup.G, Percent.Zero);

        // The code is checked on the master first; the price-0 question then comes up on the page's thread.
        Assert.Null(await ProductsEditing.SaveAsync(catalog, dialogs, this, null, free));
        // One dialog opened, on the UI thread. The cast goes through object because the proxy is
        // typed as ITillDialogs.
        Assert.Equal([true], ((ThreadNotingDialogs)(object)dialogs).OnUiThread);
    });
}
