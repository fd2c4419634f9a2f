/*
 * Builds the dependency injection container that the till's selling screens resolve from. It sits
 * over a migrated temporary database and wires in a stub fiscal device and scripted dialogs. Every
 * store shares one database bridge, one id generator and one test clock, so documents, print jobs
 * and the audit log see the same time and ids. Slips from the till's own printer are written to a
 * unique temp file, which tests read back. ScriptedDialogs replaces the cashier: each question
 * takes the next queued answer and each message is recorded, so tests queue answers in the order
 * the code asks its questions.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Stores;
using ZalmeVex.Devices.Fiscal;
using ZalmeVex.Printing;
using ZalmeVex.Tests.CoreServices;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Ordering;

/// <summary>The services the selling screens resolve, over a migrated temp database and the stub fiscal device.</summary>
internal sealed class TillDb : IAsyncDisposable
{
    /// <summary>
    /// TillDb.Marko is the cashier used by most tests. TillDb.Boss, built with both boolean flags
    /// set, runs the voiding test.
    /// </summary>
    public static readonly UserInfo Marko = new(1, "marko", "Марко", false, false);
    public static readonly UserInfo Boss = new(9, "ana", "Ана", true, true);

    /// <summary>
    /// The product id also serves as the product's code string, and the stock quantity starts at
    /// zero.
    /// </summary>
    public static ProductInfo Product(long id, string name, decimal price) => new(id, id.ToString(), name, name, 1, "ком",
        Money.FromDecimal(price), new Percent(1800), VatGroup.A, true, "", Quantity.Zero);

    private readonly ServiceDb _db;
    /// <summary>
    /// A GUID in the name keeps the file unique per test, so tests running in parallel never share
    /// slips.
    /// </summary>
    public readonly string SlipFile = Path.Combine(Path.GetTempPath(), $"zv-till-slips-{Guid.NewGuid():N}.txt");

    private TillDb(ServiceDb db)
    {
        _db = db;
        var ids = new UuidV7Generator();
        var clock = new TestClock();
        // Only one terminal id is created, and the audit log, the print job store and SalesService
        // all receive it.
        var terminal = Guid.NewGuid();
        var services = new ServiceCollection();
        services.AddSingleton<IDbBridge>(db.Bridge);
        services.AddSingleton<IClock>(clock);
        services.AddSingleton<IIdGenerator>(ids);
        services.AddSingleton(new BusinessDay(BusinessDay.DefaultStart));
        services.AddSingleton<IDocumentStore>(new SqliteDocumentStore(db.Bridge, ids, clock: clock));
        services.AddSingleton(sp => new TradingDay(sp.GetRequiredService<BusinessDay>(), sp.GetRequiredService<IDocumentStore>(), clock));
        services.AddSingleton<IMasterDataStore>(new SqliteMasterDataStore(db.Bridge));
        services.AddSingleton<ISettingsStore>(new SqliteSettingsStore(db.Bridge));
        services.AddSingleton<IStationStore>(new SqliteStationStore(db.Bridge));
        services.AddSingleton<ISlipFailureStore>(new SqliteSlipFailureStore(db.Bridge));
        services.AddSingleton<IShiftStore>(new SqliteShiftStore(db.Bridge));
        services.AddSingleton<IAuditLog>(new SqliteAuditLog(db.Bridge, ids, clock, terminal));
        // The same stub instance is registered as the device and fed into FiscalPrintQueue, so
        // tests can inspect Device.Printed whichever path printed.
        services.AddSingleton<IFiscalDevice>(Device);
        services.AddSingleton(sp => new FiscalPrintQueue(Device, new SqlitePrintJobStore(db.Bridge, ids, clock, terminal), clock));
        // Every slip sent to the till's printer is written into SlipFile.
        services.AddSingleton(new SlipService(SlipPrinterFactory.ForTarget(SlipFile)));
        services.AddSingleton(sp => new SalesService(sp.GetRequiredService<IDocumentStore>(), clock, ids,
            sp.GetRequiredService<BusinessDay>(), terminal));
        services.AddSingleton<ITillDialogs>(Dialogs);
        // The tests resolve KitchenSlips and ParkedReceipts, which none of the lines above
        // register, so they come in through this call.
        services.AddTillOrdering();
        Services = services.BuildServiceProvider();
    }

    public StubFiscalDevice Device { get; } = new();
    public ScriptedDialogs Dialogs { get; } = new();
    public ServiceProvider Services { get; }
    public SalesService Sales => Services.GetRequiredService<SalesService>();
    public IDocumentStore Documents => Services.GetRequiredService<IDocumentStore>();

    public static async Task<TillDb> CreateAsync() => new(await ServiceDb.CreateAsync());

    /// <summary>
    /// The provider is disposed before the database it uses, and the slip file is deleted last.
    /// File.Delete does nothing if no slip was ever printed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        await _db.DisposeAsync();
        File.Delete(SlipFile);
    }
}

/// <summary>The cashier's answers, given in advance; a question with no answer ready fails the test.</summary>
internal sealed class ScriptedDialogs : ITillDialogs
{
    /// <summary>
    /// Answers are consumed first in, first out, one per question. Each must be of the type the
    /// question returns, or the cast in Next fails.
    /// </summary>
    public Queue<object?> Answers { get; } = new();
    public List<string> Told { get; } = [];

    /// <summary>
    /// An empty queue throws, naming the expected type, so a question the test did not expect shows
    /// up as a failure and never blocks.
    /// </summary>
    private T Next<T>() => Answers.Count > 0 ? (T)Answers.Dequeue()! : throw new InvalidOperationException($"No {typeof(T).Name} answer ready.");

    /// <summary>
    /// InformAsync and Toast ask nothing: they only record the message in Told for assertions.
    /// </summary>
    public Task InformAsync(object owner, string message) { Told.Add(message); return Task.CompletedTask; }
    public Task<bool> AskAsync(object owner, string message, string yes = "Да", bool danger = false) => Task.FromResult(Next<bool>());
    public Task<string?> ChooseAsync(object owner, string caption, IReadOnlyList<DialogChoice> choices) => Task.FromResult(Next<string?>());
    public void Toast(object owner, string message) => Told.Add(message);
    public Task<UserInfo?> SupervisorAsync(object owner, string? title = null, string prompt = "") => Task.FromResult(Next<UserInfo?>());
    public Task<UserInfo?> PinAsync(object owner, string title, string caption, PinRule rule, long ownerUserId = 0) => Task.FromResult(Next<UserInfo?>());
    public Task<decimal?> NumberAsync(object owner, string caption, decimal value, decimal minimum, decimal maximum) => Task.FromResult(Next<decimal?>());
    public Task<string?> TextAsync(object owner, string title, string caption, string value, int maxLength, bool allowEmpty) => Task.FromResult(Next<string?>());
    public Task<string?> NoteAsync(object owner, string title, string caption, string value, int maxLength, IReadOnlyList<string> chips) => Task.FromResult(Next<string?>());
    public Task<IReadOnlyList<Guid>?> AnotherRoundAsync(object owner, string tableName, IReadOnlyList<RepeatRound> rounds) => Task.FromResult(Next<IReadOnlyList<Guid>?>());
    public Task<QrOrderAnswer?> QrOrderAsync(object owner, QrOrder order) => Task.FromResult(Next<QrOrderAnswer?>());
    public Task<CustomerPick?> CustomerAsync(object owner, UserInfo user) => Task.FromResult(Next<CustomerPick?>());
    public Task<IReadOnlyDictionary<Guid, decimal>?> SplitLinesAsync(object owner, Document document) => Task.FromResult(Next<IReadOnlyDictionary<Guid, decimal>?>());
    public Task<IReadOnlyList<IReadOnlyDictionary<Guid, decimal>>?> SplitGuestsAsync(object owner, Document document) => Task.FromResult(Next<IReadOnlyList<IReadOnlyDictionary<Guid, decimal>>?>());
    /// <summary>
    /// Returns null, which means no busy indicator is shown.
    /// </summary>
    public IDisposable? Busy(object owner, string message) => null;
    public Task<PaymentAnswer?> PaymentAsync(object owner, PaymentRequest request) => Task.FromResult(Next<PaymentAnswer?>());
    public Task<int?> SlipNumberAsync(object owner) => Task.FromResult(Next<int?>());
}
