/*
 * Drives the floor setup and its undo and redo against a migrated SQLite file in a temp folder.
 * The section, table, plan and settings stores are real; the open-bill store is a fake and the
 * dialogs answer yes. The tests create and rename sections and tables, refuse duplicate names and
 * deletes while a bill is open, undo and redo moves, additions and deletions through FloorUndo's
 * two lists, and check the auto layout. Dialogs, also used by other test files, is a DispatchProxy
 * that answers any ITillDialogs call without a UI.
 */
using System.Reflection;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Data.Stores;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Floor;

/// <summary>The floor's setup and the editor's undo on a real SQLite file, as the tables page and the editor drive them.</summary>
public sealed class FloorSetupTests : IAsyncLifetime
{
    private readonly string _folder = Directory.CreateTempSubdirectory("zv-floor-").FullName;
    private LocalBridge _bridge = null!;
    private SqliteMasterDataStore _masterData = null!;
    private SqliteFloorPlanStore _plan = null!;
    private SqliteTableConfigStore _tables = null!;
    /// <summary>
    /// A table id put in Busy reports one open receipt, which is what blocks its delete.
    /// </summary>
    private readonly BusyTables _busy = new();
    private readonly UserInfo _goran = new(3, "goran", "Горан", true, true);

    public async ValueTask InitializeAsync()
    {
        _bridge = new LocalBridge(Path.Combine(_folder, "zalmevex.db"));
        // The schema is migrated onto the fresh file before any store is built over it.
        await new MigrationRunner(_bridge).MigrateAsync();
        var ids = new UuidV7Generator();
        _masterData = new SqliteMasterDataStore(_bridge);
        _plan = new SqliteFloorPlanStore(_bridge, ids);
        _tables = new SqliteTableConfigStore(_bridge, ids);
    }

    public async ValueTask DisposeAsync()
    {
        await _bridge.DisposeAsync();
        // Pooled connections are cleared so the database file is no longer held when the folder is
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Each call builds a new FloorSetup over the same stores and the shared _busy set, so state
    /// lives only in the database and in _busy.
    /// </summary>
    private FloorSetup Setup(ITillDialogs? dialogs = null) => new(_masterData, _plan, _tables, new SqliteSettingsStore(_bridge), dialogs ?? Dialogs.AnswerYes(), _goran,
        null, null, new MasterDataDeleter(_tables, _plan, null), _busy);

    [Fact]
    public async Task Setup_AddsASectionAndATable_AndRefusesADuplicateName()
    {
        var setup = Setup();
        var section = await setup.CreateSectionAsync("Тераса");
        // The check ignores case and surrounding spaces: " тераса " clashes with the existing
        // section, while a new name passes.
        Assert.NotNull(FloorSetup.SectionNameProblem(await _masterData.GetSectionsAsync(), " тераса "));
        Assert.Null(FloorSetup.SectionNameProblem(await _masterData.GetSectionsAsync(), "Бар"));
        // A rename the name check refuses is told on the page (it reads no answer), and the name stays.
        var said = new ZalmeVex.Tests.Till.Admin.ScriptedDialogs();
        // A blank name is refused with a message shown to the user, and the section keeps its old
        // name.
        Assert.NotNull(await Setup(said).RenameSectionAsync(section, " "));
        Assert.Equal(["Внесете име на салата."], said.Said);
        Assert.Equal("Тераса", Assert.Single(await _masterData.GetSectionsAsync()).Name);

        var table = await setup.CreateTableAsync(section.Id, "5");
        Assert.Equal("5", Assert.Single(await _masterData.GetTablesAsync(section.Id)).Name);
        Assert.NotNull(await setup.TableNameProblemAsync("5"));
        // Passing the table's current name as the second argument lets it keep that name.
        Assert.Null(await setup.TableNameProblemAsync("5", "5"));
        Assert.Null(await setup.TableNameProblemAsync("6"));

        // A table with an open bill stays; without one it goes.
        _busy.Busy.Add(table.Id);
        // While the table is busy, its delete returns null and the section holding it cannot be
        // deleted either.
        Assert.Null(await setup.DeleteTableAsync(Dialogs.AnswerYes(), this, table.Id, "5"));
        Assert.False(await setup.DeleteSectionAsync(Dialogs.AnswerYes(), this, section));
        _busy.Busy.Clear();
        // Once free, the delete returns the table's id and the empty section can go.
        Assert.Equal(table.Id, await setup.DeleteTableAsync(Dialogs.AnswerYes(), this, table.Id, "5"));
        Assert.Empty(await _masterData.GetTablesAsync(section.Id));
        Assert.True(await setup.DeleteSectionAsync(Dialogs.AnswerYes(), this, section));
        Assert.Empty(await _masterData.GetSectionsAsync());
    }

    [Fact]
    public async Task Undo_PutsAMovedTableBack_AndRedoMovesItAgain()
    {
        var setup = Setup();
        var section = await setup.CreateSectionAsync("Сала");
        var created = await setup.CreateTableAsync(section.Id, "1");
        var before = new FloorTable(created.Id, section.Id, "1", true, 5000, 5000, 900, 900, TableShape.Square);
        await _plan.SavePlacementAsync(before);
        List<FloorUndoGroup> undo = [], redo = [];

        // Two arrow presses in a row are one change; the move is saved, then taken back.
        var now = DateTime.UtcNow;
        // The second Remember comes 300 ms later with the same flag and joins the first group, so
        // one undo returns the table to the position from before the first press.
        FloorUndo.Remember(undo, redo, [FloorUndo.TableStep("„1“", before.Id, section.Id, before)], true, now);
        FloorUndo.Remember(undo, redo, [FloorUndo.TableStep("„1“", before.Id, section.Id, before with { X = 5010 })], true,
            now.AddMilliseconds(300));
        Assert.Single(undo);
        // This saved placement is what redo must bring back.
        await _plan.SavePlacementAsync(before with { X = 5020, Y = 6000 });

        var step = await FloorUndo.TakeAsync(_plan, _tables, undo, redo);
        // TakeAsync returns a pair whose second item is the selection to show, here including the
        // moved table.
        Assert.True(step is (_, var selected) && selected.Contains(before.Id));
        Assert.Equal((5000, 5000), Position(await _plan.GetTablesAsync(section.Id)));
        Assert.Empty(undo);

        // Redo takes from the redo list and pushes onto the undo list, the reverse of undo.
        Assert.NotNull(await FloorUndo.TakeAsync(_plan, _tables, redo, undo));
        Assert.Equal((5020, 6000), Position(await _plan.GetTablesAsync(section.Id)));
        // With the redo list empty, TakeAsync returns null.
        Assert.Null(await FloorUndo.TakeAsync(_plan, _tables, redo, undo));
    }

    [Fact]
    public async Task Undo_RemovesANewTable_AndBringsADeletedOneBackWithItsPlace()
    {
        var setup = Setup();
        var section = await setup.CreateSectionAsync("Сала");
        var created = await setup.CreateTableAsync(section.Id, "7");
        await _plan.SavePlacementAsync(new FloorTable(created.Id, section.Id, "7", true, 2000, 3000, 900, 900, TableShape.Round));
        List<FloorUndoGroup> undo = [], redo = [];
        // A step with null as the earlier state records a newly added table, so undoing it deletes
        // the table.
        FloorUndo.Remember(undo, redo, [FloorUndo.TableStep("нова маса „7“", created.Id, section.Id, null)], false, DateTime.UtcNow);

        await FloorUndo.TakeAsync(_plan, _tables, undo, redo);
        Assert.Empty(await _plan.GetTablesAsync(section.Id));

        // Redo recreates the table with the name, placement and shape it had.
        await FloorUndo.TakeAsync(_plan, _tables, redo, undo);
        var back = Assert.Single(await _plan.GetTablesAsync(section.Id));
        Assert.Equal(("7", 2000, 3000, TableShape.Round), (back.Name, back.X, back.Y, back.Shape));

        // A delete of several comes back as one step.
        var steps = await setup.DeleteTheseAsync([back], []);
        FloorUndo.Remember(undo, redo, steps, false, DateTime.UtcNow);
        Assert.Empty(await _plan.GetTablesAsync(section.Id));
        await FloorUndo.TakeAsync(_plan, _tables, undo, redo);
        Assert.Equal(back, Assert.Single(await _plan.GetTablesAsync(section.Id)));
    }

    [Fact]
    public void AutoLayout_PlacesNewTablesClearOfPlacedOnes()
    {
        var section = Guid.NewGuid();
        var placed = new FloorTable(Guid.NewGuid(), section, "1", true, 700, 1244, 900, 900, TableShape.Square);
        var loose = Enumerable.Range(2, 4).Select(n => new FloorTable(Guid.NewGuid(), section, $"{n}", true, null, null, 0, 0,
            TableShape.Square)).ToList();
        // The placed table keeps its spot and its place first in the result. The four unplaced
        // ones all get positions, all five differ, and none lands on the placed table's spot.
        var result = FloorAutoLayout.Place([placed, .. loose], 16d / 9);
        Assert.Equal(placed, result[0]);
        Assert.All(result, t => Assert.True(t.IsPlaced));
        Assert.Equal(5, result.Select(t => (t.X, t.Y)).Distinct().Count());
        Assert.DoesNotContain(result.Skip(1), t => t.X == 700 && t.Y == 1244);
    }

    /// <summary>
    /// Reads the position of the first table only; the tests here have a single table per section.
    /// </summary>
    private static (int?, int?) Position(IReadOnlyList<FloorTable> tables) => (tables[0].X, tables[0].Y);

    /// <summary>The open bills of the tables the test marks busy.</summary>
    private sealed class BusyTables : IOrderSplitStore
    {
        public HashSet<Guid> Busy { get; } = [];

        /// <summary>
        /// Returns one open receipt for a busy table and none otherwise.
        /// </summary>
        public Task<IReadOnlyList<OpenDocumentInfo>> OpenOnTableAsync(Guid tableId, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<OpenDocumentInfo>>(Busy.Contains(tableId)
                ? [new OpenDocumentInfo(Guid.NewGuid(), DocumentKind.Receipt, tableId, "", 1, DateTime.Now, Money.Zero, 1)]
                : []);
    }
}

/// <summary>Dialogs that answer every question with yes and every other ask with nothing.</summary>
public class Dialogs : DispatchProxy
{
    public static ITillDialogs AnswerYes() => Create<ITillDialogs, Dialogs>();

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        // A Task<bool> answers true and a plain Task completes. Any other Task<T> is built by
        // reflection as Task.FromResult with a null argument, which gives null, or the default for
        // a value type. Any other return type gets null.
        var type = targetMethod!.ReturnType;
        if (type == typeof(Task<bool>)) return Task.FromResult(true);
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0])
                .Invoke(null, [null]);
        return null;
    }
}
