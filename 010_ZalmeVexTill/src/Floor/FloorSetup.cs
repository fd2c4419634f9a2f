using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Printing;
using ZalmeVex.Stratus;

namespace ZalmeVex.Till;

/// <summary>The floor's switches on the tables page.</summary>
public sealed record FloorSwitches(bool UsersCanCreateTables, bool WaitersSeeOtherTables, bool WaitersSeeOtherAmounts, bool PlanView);

/// <summary>
/// The floor's setup without its looks, shared by the tables page and the floor editor: sections,
/// tables and objects made, renamed and removed (a table or a room with an open bill stays), the
/// table types, the switches, the room's floor and picture, and the call stickers. Every change is
/// written to the audit log under the employee logged in, with the user who opened the setup.
/// </summary>
public sealed class FloorSetup
{
    /// <summary>The longest name of a table or a section.</summary>
    public const int MaxName = 40;

    public const string UsersCanCreateKey = "tables.users_can_create";
    public const string SeeOthersKey = "tables.waiters_see_others";
    public const string SeeOtherAmountsKey = "tables.waiters_see_other_amounts";
    public const string ViewKey = "floor.view";

    private readonly IMasterDataStore _masterData;
    private readonly IFloorPlanStore _plan;
    private readonly ITableConfigStore _tables;
    private readonly ISettingsStore? _settings;
    private readonly ITillDialogs _dialogs;
    private readonly UserInfo _user;
    private readonly ICurrentEmployee? _employee;
    private readonly ITrainingMode? _training;
    private readonly IMasterDataDeleter _deleter;
    private readonly IOrderSplitStore? _bills;

    public FloorSetup(IMasterDataStore masterData, IFloorPlanStore plan, ITableConfigStore tables, ISettingsStore? settings,
        ITillDialogs dialogs, UserInfo user, ICurrentEmployee? employee, ITrainingMode? training, IMasterDataDeleter? deleter,
        IOrderSplitStore? bills)
    {
        ArgumentNullException.ThrowIfNull(masterData);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(user);
        _masterData = masterData;
        _plan = plan;
        _tables = tables;
        _settings = settings;
        _dialogs = dialogs;
        _user = user;
        _employee = employee;
        _training = training;
        _deleter = deleter ?? new MasterDataDeleter(tables, plan, null);
        _bills = bills;
    }

    /// <summary>The setup over the till's registered stores, for <paramref name="user"/>.</summary>
    public static FloorSetup For(IServiceProvider services, UserInfo user)
    {
        ArgumentNullException.ThrowIfNull(services);
        return new FloorSetup(services.GetRequiredService<IMasterDataStore>(), services.GetRequiredService<IFloorPlanStore>(),
            services.GetRequiredService<ITableConfigStore>(), services.GetService<ISettingsStore>(),
            services.GetRequiredService<ITillDialogs>(), user, services.GetService<ICurrentEmployee>(),
            services.GetService<ITrainingMode>(), services.GetService<IMasterDataDeleter>(), services.GetService<IOrderSplitStore>());
    }

    // --- Names ---

    /// <summary>Why <paramref name="name"/> cannot name a new section, or null.</summary>
    public static string? SectionNameProblem(IReadOnlyList<SectionInfo> existing, string name)
    {
        ArgumentNullException.ThrowIfNull(existing);
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0) return "Внесете име на салата.";
        if (trimmed.Length > MaxName) return $"Името е подолго од {MaxName} знаци.";
        return existing.Any(s => string.Equals(s.Name.Trim(), trimmed, StringComparison.CurrentCultureIgnoreCase))
            ? $"Сала „{trimmed}“ веќе постои." : null;
    }

    /// <summary>Whether a table already carries the name.</summary>
    public Task<bool> NameIsTakenAsync(string name) => _tables.NameIsTakenAsync(name);

    /// <summary>Why <paramref name="name"/> cannot name a table, or null; keeping <paramref name="current"/> is fine.</summary>
    public async Task<string?> TableNameProblemAsync(string name, string? current = null)
    {
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0) return "Внесете име на масата.";
        if (trimmed.Length > MaxName) return $"Името е подолго од {MaxName} знаци.";
        if (current is not null && string.Equals(trimmed, current.Trim(), StringComparison.CurrentCultureIgnoreCase)) return null;
        return await _tables.NameIsTakenAsync(trimmed).ConfigureAwait(false) ? $"Маса „{trimmed}“ веќе постои." : null;
    }

    // --- Sections ---

    public async Task<SectionInfo> CreateSectionAsync(string name)
    {
        var section = await _tables.CreateSectionAsync(name).ConfigureAwait(false);
        await AuditAsync("FloorSectionCreated", "section", section.Id, new { section.Name }).ConfigureAwait(false);
        return section;
    }

    /// <summary>Renames the section; why not (told to the user too), or null when renamed.</summary>
    public async Task<string?> RenameSectionAsync(SectionInfo section, string name)
    {
        ArgumentNullException.ThrowIfNull(section);
        var others = (await _masterData.GetSectionsAsync()).Where(s => s.Id != section.Id).ToList();
        if (SectionNameProblem(others, name) is { } problem)
        {
            await _dialogs.InformAsync(null, problem);
            return problem;
        }
        await _tables.RenameSectionAsync(section.Id, name).ConfigureAwait(false);
        await AuditAsync("FloorSectionRenamed", "section", section.Id, new { from = section.Name, to = name.Trim() }).ConfigureAwait(false);
        return null;
    }

    /// <summary>Removes an empty section once the user agrees; false when it stays.</summary>
    public async Task<bool> DeleteSectionAsync(ITillDialogs dialogs, object owner, SectionInfo section)
    {
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(section);
        var tables = await _masterData.GetTablesAsync(section.Id);
        if (tables.Count > 0)
        {
            await dialogs.InformAsync(owner, $"Салата „{section.Name}“ има {tables.Count} маси. Прво избришете ги или преместете ги.")
                .ConfigureAwait(true);
            return false;
        }
        if (!await dialogs.AskAsync(owner, $"Да се избрише салата „{section.Name}“?", "Избриши", danger: true).ConfigureAwait(true))
            return false;
        if (!await _deleter.DeleteSectionAsync(section.Id).ConfigureAwait(true))
        {
            await dialogs.InformAsync(owner, $"Салата „{section.Name}“ не може да се избрише.").ConfigureAwait(true);
            return false;
        }
        await AuditAsync("FloorSectionDeleted", "section", section.Id, new { section.Name }).ConfigureAwait(false);
        return true;
    }

    // --- Tables ---

    /// <summary>A new fixed table; <paramref name="copyOf"/> names the table it copies, for the log.</summary>
    public async Task<TableInfo> CreateTableAsync(Guid sectionId, string name, string? copyOf = null)
    {
        var table = await _tables.CreateAsync(sectionId, name, isFixed: true).ConfigureAwait(false);
        await AuditAsync("FloorTableCreated", "table", table.Id, new { table.Name, section = sectionId, copyOf }).ConfigureAwait(false);
        return table;
    }

    public async Task RenameTableAsync(Guid tableId, string oldName, string newName)
    {
        await _tables.RenameAsync(tableId, newName).ConfigureAwait(false);
        await AuditAsync("FloorTableRenamed", "table", tableId, new { from = oldName, to = newName.Trim() }).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes a table once the user agrees; a table with an open bill stays. The table's id when
    /// it went, null when it stays.
    /// </summary>
    public async Task<Guid?> DeleteTableAsync(ITillDialogs dialogs, object owner, Guid tableId, string name)
    {
        ArgumentNullException.ThrowIfNull(dialogs);
        if (await IsBusyAsync(tableId).ConfigureAwait(true))
        {
            await dialogs.InformAsync(owner, $"Масата „{name}“ има отворена сметка и не може да се избрише.").ConfigureAwait(true);
            return null;
        }
        if (!await dialogs.AskAsync(owner, $"Да се избрише масата „{name}“?", "Избриши", danger: true).ConfigureAwait(true))
            return null;
        if (!await _deleter.DeleteTableAsync(tableId).ConfigureAwait(false)) return null;
        await AuditAsync("FloorTableDeleted", "table", tableId, new { name }).ConfigureAwait(false);
        return tableId;
    }

    /// <summary>What of the picked pieces can go: the tables without an open bill, the objects,
    /// and the names of the tables that stay.</summary>
    public async Task<(IReadOnlyList<FloorTable> Tables, IReadOnlyList<FloorObject> Objects, IReadOnlyList<string> Busy)>
        PlanDeleteAsync(IEnumerable<(FloorTable? Table, FloorObject? Object)> picked)
    {
        ArgumentNullException.ThrowIfNull(picked);
        var tables = new List<FloorTable>();
        var objects = new List<FloorObject>();
        var busy = new List<string>();
        foreach (var (table, floorObject) in picked)
        {
            if (floorObject is not null) objects.Add(floorObject);
            else if (table is null) continue;
            else if (await IsBusyAsync(table.Id).ConfigureAwait(false)) busy.Add(table.Name);
            else tables.Add(table);
        }
        return (tables, objects, busy);
    }

    /// <summary>Removes the tables and objects; the undo steps of what went.</summary>
    public async Task<IReadOnlyList<FloorUndoStep>> DeleteTheseAsync(IReadOnlyList<FloorTable> tables, IReadOnlyList<FloorObject> objects)
    {
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(objects);
        var steps = new List<FloorUndoStep>();
        foreach (var table in tables)
        {
            if (!await _deleter.DeleteTableAsync(table.Id).ConfigureAwait(false)) continue;
            await AuditAsync("FloorTableDeleted", "table", table.Id, new { table.Name }).ConfigureAwait(false);
            steps.Add(FloorUndo.TableStep($"бришење на „{table.Name}“", table.Id, table.SectionId, table));
        }
        foreach (var floorObject in objects)
        {
            await DeleteObjectAsync(floorObject.Id, floorObject.Kind).ConfigureAwait(false);
            steps.Add(FloorUndo.ObjectStep($"бришење на „{FloorBuiltIns.ObjectName(floorObject)}“", floorObject.Id,
                floorObject.SectionId, floorObject));
        }
        return steps;
    }

    /// <summary>Gives the table a type: its shape, and its picture's proportions.</summary>
    public async Task ApplyTypeAsync(Guid sectionId, Guid tableId, TableType? type, int pictureWidth, int pictureHeight)
    {
        var table = (await _plan.GetTablesAsync(sectionId).ConfigureAwait(false)).FirstOrDefault(t => t.Id == tableId);
        if (table is null) return;
        var shape = type?.Shape ?? table.Shape;
        var height = shape == TableShape.Round ? table.EffectiveWidth
            : pictureWidth > 0 && pictureHeight > 0 ? (int)Math.Round((double)table.EffectiveWidth * pictureHeight / pictureWidth)
            : table.Height;
        await _plan.SavePlacementAsync(table with { TypeId = type?.Id, Shape = shape, Height = height }).ConfigureAwait(false);
        await AuditAsync("FloorTableTyped", "table", tableId, new { type = type?.Name }).ConfigureAwait(false);
    }

    /// <summary>The table types, the built-in ones put in first on a floor that has none.</summary>
    public async Task<IReadOnlyList<TableType>> TypesAsync(FloorPictureFolder pictures)
    {
        if (_settings is not null)
        {
            try
            {
                await FloorBuiltIns.InstallTableTypesAsync(_plan, _settings, pictures).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // The folder cannot be written: the types there are shown without the built-in ones.
            }
        }
        return await _plan.GetTypesAsync().ConfigureAwait(false);
    }

    /// <summary>The name of each typed table's type in the section.</summary>
    public async Task<Dictionary<Guid, string>> TypeNamesAsync(Guid sectionId, IReadOnlyList<TableType> types)
    {
        ArgumentNullException.ThrowIfNull(types);
        var names = types.ToDictionary(t => t.Id, t => t.Name);
        var result = new Dictionary<Guid, string>();
        foreach (var table in await _plan.GetTablesAsync(sectionId).ConfigureAwait(false))
            if (table.TypeId is { } typeId && names.TryGetValue(typeId, out var name)) result[table.Id] = name;
        return result;
    }

    // --- Objects ---

    /// <summary>Stores a new object; <paramref name="copyOf"/> is the object it copies, for the log.</summary>
    public async Task<FloorObject> AddObjectAsync(FloorObject floorObject, Guid? copyOf = null)
    {
        var stored = await _plan.SaveObjectAsync(floorObject).ConfigureAwait(false);
        await AuditAsync("FloorObjectAdded", "floor_object", stored.Id,
            new { kind = stored.Kind.ToString(), section = stored.SectionId, copyOf }).ConfigureAwait(false);
        return stored;
    }

    public async Task DeleteObjectAsync(Guid objectId, FloorObjectKind kind)
    {
        await _plan.DeleteObjectAsync(objectId).ConfigureAwait(false);
        await AuditAsync("FloorObjectDeleted", "floor_object", objectId, new { kind = kind.ToString() }).ConfigureAwait(false);
    }

    // --- The room ---

    /// <summary>The room's floor where it has no picture.</summary>
    public async Task SetRoomColourAsync(Guid sectionId, string hex)
    {
        if (_settings is null) return;
        await _settings.SetAsync(FloorColours.KeyPrefix + sectionId.ToString("D"), FloorColours.Normalise(hex)).ConfigureAwait(false);
        await AuditAsync("FloorColourSet", "section", sectionId, new { colour = FloorColours.Normalise(hex) }).ConfigureAwait(false);
    }

    /// <summary>The room's picture; null takes it away.</summary>
    public async Task SetRoomPictureAsync(Guid sectionId, ImportedPicture? picture)
    {
        await _plan.SetSectionImageAsync(sectionId, picture?.FileName, picture?.Width ?? 0, picture?.Height ?? 0).ConfigureAwait(false);
        await AuditAsync("FloorPictureSet", "section", sectionId, new { file = picture?.FileName }).ConfigureAwait(false);
    }

    // --- Call stickers ---

    /// <summary>Where a guest's phone goes from a table's sticker: this path and the table's call token on Stratus.</summary>
    public const string CallPath = "call/";

    /// <summary>
    /// Prints a sticker for each table of the section on the slip printer: the table's name and
    /// the QR code a guest scans to call the waiter (through Stratus, which brings the call here).
    /// </summary>
    public async Task PrintCallStickersAsync(IServiceProvider services, ITillDialogs dialogs, object owner, Guid sectionId)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(dialogs);
        if (services.GetService<StratusOptions>() is not { IsConfigured: true } stratus)
        {
            await dialogs.InformAsync(owner, "Повикот преку QR оди преку Stratus. Прво поврзете ја касата со Stratus.").ConfigureAwait(true);
            return;
        }
        if (services.GetService<SlipService>() is not { IsConfigured: true } slips || services.GetService<TableCalls>() is not { } calls)
        {
            await dialogs.InformAsync(owner, "Нема поставен печатач за сметки.").ConfigureAwait(true);
            return;
        }
        var tables = await _masterData.GetTablesAsync(sectionId).ConfigureAwait(true);
        if (tables.Count == 0)
        {
            await dialogs.InformAsync(owner, "Во салата нема маси.").ConfigureAwait(true);
            return;
        }
        if (!await dialogs.AskAsync(owner, $"Да се испечатат {tables.Count} налепници со QR за повик?", "Печати").ConfigureAwait(true))
            return;
        var address = new Uri(stratus.BaseUrl.TrimEnd('/') + "/");
        using (dialogs.Busy(owner, "Се печатат налепниците…"))
        {
            foreach (var table in tables)
            {
                var token = await calls.TokenForAsync(table.Id).ConfigureAwait(true);
                var slip = new SlipDocument { Title = "QR " + table.Name }
                    .Heading(table.Name)
                    .Qr(new Uri(address, CallPath + token).ToString(), "Скенирајте за да го повикате келнерот")
                    .Blank();
                var printed = await slips.PrintAsync(slip).ConfigureAwait(true);
                if (!printed.Success)
                {
                    await dialogs.InformAsync(owner, $"Налепницата за „{table.Name}“ не се испечати: {printed.Message}").ConfigureAwait(true);
                    return;
                }
            }
        }
        await AuditAsync("FloorCallStickersPrinted", "section", sectionId, new { tables = tables.Count });
        dialogs.Toast(owner, $"Испечатени се {tables.Count} налепници.");
    }

    // --- Switches ---

    public async Task<FloorSwitches> ReadSwitchesAsync()
    {
        if (_settings is null) return new FloorSwitches(false, true, true, false);
        return new FloorSwitches(
            await _settings.GetBoolAsync(UsersCanCreateKey, false).ConfigureAwait(false),
            await _settings.GetBoolAsync(SeeOthersKey, true).ConfigureAwait(false),
            await _settings.GetBoolAsync(SeeOtherAmountsKey, true).ConfigureAwait(false),
            string.Equals(await _settings.GetAsync(ViewKey).ConfigureAwait(false), "Plan", StringComparison.OrdinalIgnoreCase));
    }

    public async Task SaveSwitchesAsync(bool usersCanCreateTables, bool waitersSeeOtherTables, bool waitersSeeOtherAmounts)
    {
        if (_settings is null) return;
        await _settings.SetAsync(UsersCanCreateKey, usersCanCreateTables ? "1" : "0").ConfigureAwait(false);
        await _settings.SetAsync(SeeOthersKey, waitersSeeOtherTables ? "1" : "0").ConfigureAwait(false);
        await _settings.SetAsync(SeeOtherAmountsKey, waitersSeeOtherAmounts ? "1" : "0").ConfigureAwait(false);
        await AuditAsync("FloorSwitchesSaved", null, null,
            new { usersCanCreateTables, waitersSeeOtherTables, waitersSeeOtherAmounts }).ConfigureAwait(false);
    }

    /// <summary>Whether the floor shows the room's plan or the grid of tiles.</summary>
    public async Task SaveFloorViewAsync(bool plan)
    {
        if (_settings is null) return;
        await _settings.SetAsync(ViewKey, plan ? "Plan" : "Grid").ConfigureAwait(false);
        await AuditAsync("FloorViewSaved", null, null, new { view = plan ? "Plan" : "Grid" }).ConfigureAwait(false);
    }

    // --- The log ---

    /// <summary>Writes an undo or redo of the editor to the log.</summary>
    public Task AuditStepAsync(string action, FloorUndoGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        return AuditAsync(action, "section", group.SectionId, new { group.What, steps = group.Steps.Count });
    }

    private async Task<bool> IsBusyAsync(Guid tableId) =>
        _bills is not null && (await _bills.OpenOnTableAsync(tableId).ConfigureAwait(false)).Count > 0;

    private Task AuditAsync(string action, string? entity, Guid? id, object? data) =>
        _employee?.RecordAsync(action, entity, id?.ToString(), _user.Id,
            _training?.IsTraining == true ? new { training = true, data } : data) ?? Task.CompletedTask;
}
