/*
 * Shows a full-screen dialog for laying out one floor section at a time: its tables, decor
 * objects, room picture and floor colour. The constructor builds three parts: a bar with one
 * button per section, a FloorEditorView canvas, and a tool panel whose buttons are switched on and
 * off by the current selection. Edits from the canvas or the tools change a FloorEditItem in
 * place. SaveAsync then turns its 0–1 fractions back into integer units out of 10000 and writes
 * them to the plan store, pushing the earlier record as an undo step first. Undo, redo, paste,
 * delete and type changes reload the whole section through OpenSectionAsync. Keys reach the editor
 * in two stages: OnKey records them, and a tunnelling window handler acts on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Мајсторот за распоред на салата: слика, под, маси, предмети. Слики за предметите се избираат од галеријата
/// или од датотека, слика за салата — од нејзиниот сафат. Се движи со влечење, Ctrl+клик или Ctrl+A повеќе;
/// Ctrl+C и Ctrl+V копираат, Ctrl+Z / Ctrl+Y враќаат назад и повторуваат. Секоја промена се зачувува веднаш.
/// </summary>
public sealed class FloorEditorDialog : Dialog<string>
{
    /// <summary>Ја отвора картата за мајсторот за распоред и чека додека не се затвори.</summary>
    public static async Task OpenAsync(IServiceProvider services, UserInfo user, Guid sectionId)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(user);
        // The returned dialog result is ignored; the caller only waits until the dialog has
        // closed.
        await DialogLayer.Current!.ShowAsync<string>(
            new FloorEditorDialog(services, user, sectionId));
    }

    /// <summary>
    /// Sizes the dialog to the dialog layer, less 16 for a margin. The layer is used only when both
    /// its sides are positive. Otherwise the size falls back to 1024×700, which gives 1008 wide and
    /// 684 high.
    /// </summary>
    private static double Fit(bool width)
    {
        var bounds = DialogLayer.Current?.Bounds;
        var size = bounds is { Width: > 0, Height: > 0 } ? bounds.Value.Size : new Size(1024, 700);
        return (width ? size.Width : size.Height) - 16;
    }

    private readonly IMasterDataStore _masterData;
    private readonly IFloorPlanStore _plan;
    private readonly ITableConfigStore _tables;
    /// <summary>
    /// Nullable: when it is null, StartAsync skips installing the built-in table types, and
    /// FloorColours.ReadAsync is called with null.
    /// </summary>
    private readonly ISettingsStore? _settings;
    private readonly ITillDialogs _dialogs;
    /// <summary>
    /// Carries out the create, rename, delete, picture, colour and audit operations that need more
    /// than a single plan-store call.
    /// </summary>
    private readonly FloorSetup _setup;
    private readonly FloorSetupPictures _pictures;
    /// <summary>
    /// Read only by LoadSectionsAsync to choose the first section to open; if no section has this
    /// id, the first section is opened instead.
    /// </summary>
    private readonly Guid _initialSectionId;

    private readonly StackPanel _sectionBar;
    private readonly StackPanel _tools;
    private readonly ScrollViewer _toolScroll;
    private readonly FloorEditorView _floor;
    private readonly TextBlock _selectedLabel;
    private readonly TextBlock _hint;
    /// <summary>
    /// Pairs each section button with its section id so OpenSectionAsync can highlight the open
    /// section's button.
    /// </summary>
    private readonly List<(Guid Id, Tap Button)> _sectionButtons = [];
    /// <summary>Ставките што не важат за предмет.</summary>
    /// <summary>Ставките за боја на избраниот предмет — и облиците.</summary>
    /// <summary>Ставките за натпис на избраниот предмет.</summary>
    /// <summary>Порамнувања што важат од два нагоре.</summary>
    /// <summary>Порамнувања за распоред што важат од три нагоре.</summary>
    private readonly List<Control> _needsSelection = [], _tableOnly = [], _colourable = [], _wordsOnly = [],
        _twoOrMore = [], _threeOrMore = [];
    /// <summary>
    /// Null until BuildTools assigns them, which is why ShowSelection and UpdateUndoButtons check
    /// before using them.
    /// </summary>
    private Tap? _restoreShapeButton, _deleteButton, _undoButton, _redoButton;

    // Во споменот, по овластениот дел: кој е кој и каков му е типот.
    private readonly Dictionary<Guid, FloorTable> _byId = [];
    /// <summary>
    /// Holds the open section's decor objects. SaveAsync and Before check this map before _byId, so
    /// an id found here is always treated as an object, not a table.
    /// </summary>
    private readonly Dictionary<Guid, FloorObject> _objects = [];
    /// <summary>
    /// Reloaded on every OpenSectionAsync and on each pass of ManageTypesAsync, so type edits show
    /// up without reopening the dialog.
    /// </summary>
    private IReadOnlyList<TableType> _types = [];

    /// <summary>
    /// The clipboard holds record snapshots, not canvas items. It survives a switch of section, and
    /// each paste replaces it with the new copies.
    /// </summary>
    private List<FloorTable> _copiedTables = [];
    private List<FloorObject> _copiedObjects = [];
    // Враќањето и повторувањето — запиша се во споменот, не во трајното.
    private readonly List<FloorUndoGroup> _undo = [], _redo = [];

    /// <summary>
    /// Null until a section has loaded, or after GetSectionAsync returns null; most tools return at
    /// once while it is null.
    /// </summary>
    private FloorSection? _section;
    /// <summary>
    /// Set by OnKey (or by the front-most check in OnWindowKey) and cleared once OnWindowKey
    /// consumes the matching key.
    /// </summary>
    private Key? _keyForMe;

    /// <summary>
    /// The base size and the Width/Height set later both come from Fit, so the dialog starts at the
    /// layer's size.
    /// </summary>
    private FloorEditorDialog(IServiceProvider services, UserInfo user, Guid sectionId) : base(Fit(true), Fit(false))
    {
        _masterData = services.Find<IMasterDataStore>();
        _plan = services.Find<IFloorPlanStore>();
        _tables = services.Find<ITableConfigStore>();
        _settings = services.Find<ISettingsStore>();
        _dialogs = services.Find<ITillDialogs>();
        _setup = new FloorSetup(_masterData, _plan, _tables, _settings, _dialogs, user,
            services.Find<ICurrentEmployee>(), services.Find<ITrainingMode>(), services.Find<IMasterDataDeleter>(),
            services.Find<IOrderSplitStore>());
        // Owns the loaded pictures for the floor folder and is disposed when the dialog leaves the
        // visual tree.
        _pictures = new FloorSetupPictures(AppPaths.FloorFolder);
        _initialSectionId = sectionId;

        _sectionBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _tools = new StackPanel { Spacing = 6 };
        _toolScroll = new ScrollViewer
        {
            Width = FloorEditRules.PanelWidth,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _tools
        };
        // The move and resize callbacks start the save and discard its task, so the canvas
        // callback returns before the store write finishes.
        _floor = new FloorEditorView
        {
            RoomColour = Palette.Hex(0xFAF3E2),
            OnSelectionChanged = ShowSelection,
            OnMoved = (pressed, items) => _ = MovedAsync(pressed, items),
            OnSizeChanged = item => _ = ChangedAsync(item),
            // Максимумот зависи од облик, слика и режим, па го зема сè од една страна.
            LimitsOf = item => FloorEditRules.Limits(item.IsDecor)
        };
        _selectedLabel = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold };
        _hint = new TextBlock { FontSize = 14, Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap };

        Title = "Мајсторот за распоред";
        // Responsive supplies the column and row definitions for the shell, the top bar and the
        // content grid.
        var layout = Responsive.OneCardFills(VerticalAlignment.Center);
        var shell = new Grid { ColumnDefinitions = layout.shell, RowDefinitions = layout.body };
        var topbar = new Grid { ColumnDefinitions = layout.topbar, Margin = new global::Avalonia.Thickness(0, 0, 0, 10) };
        topbar.Children.Add(new TextBlock
        {
            Text = "Салата",
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });
        var bar = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Visible,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _sectionBar
        };
        // The section bar sits in column 1, between the title in column 0 and the home button in
        // column 2; it scrolls sideways when there are many sections.
        global::Avalonia.Controls.Grid.SetColumn(bar, 1);
        topbar.Children.Add(bar);
        // Closes with "ok", the same result as the Done button at the bottom of the tool panel.
        var home = Ui.Button("Почеток", _ => Close("ok"), width: 180, height: 50);
        home.Margin = new global::Avalonia.Thickness(16, 0, 0, 0);
        global::Avalonia.Controls.Grid.SetColumn(home, 2);
        topbar.Children.Add(home);
        shell.Children.Add(topbar);

        var content = new Grid { ColumnDefinitions = layout.content };
        var floorCard = new Border
        {
            Background = Ui.Card,
            BorderBrush = Ui.Border,
            BorderThickness = new global::Avalonia.Thickness(1),
            CornerRadius = new global::Avalonia.CornerRadius(8),
            Child = _floor
        };
        var toolCard = new Border
        {
            Background = Ui.Card,
            BorderBrush = Ui.Border,
            BorderThickness = new global::Avalonia.Thickness(1),
            CornerRadius = new global::Avalonia.CornerRadius(8),
            Padding = new global::Avalonia.Thickness(10),
            Child = _toolScroll
        };
        // The floor card keeps the default column 0 and the tool card goes to column 2, as the
        // content column definitions lay them out.
        global::Avalonia.Controls.Grid.SetColumn(toolCard, 2);
        content.Children.Add(floorCard);
        content.Children.Add(toolCard);
        // Row 1 places the canvas and tools under the top bar in row 0.
        global::Avalonia.Controls.Grid.SetRow(content, 1);
        shell.Children.Add(content);

        Child = shell;
        Width = Fit(true);
        Height = Fit(false);
        // Built before attachment, so the first ShowSelection runs against an empty canvas and
        // disables every selection tool.
        BuildTools();

        // The key handler goes on the main window as a tunnelling handler, so it sees keys before
        // focused children. StartAsync is posted to the UI dispatcher, so loading begins after
        // attachment has finished; its task is discarded.
        AttachedToVisualTree += (_, _) =>
        {
            MainWindow.Current?.AddHandler(InputElement.KeyDownEvent, OnWindowKey,
                global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
            Dispatcher.UIThread.Post(() => StartAsync());
        };
        // Detaching undoes both attachment steps: it removes the window key handler and disposes
        // the picture store.
        DetachedFromVisualTree += (_, _) =>
        {
            MainWindow.Current?.RemoveHandler(InputElement.KeyDownEvent, OnWindowKey);
            _pictures.Dispose();
        };
    }

    /// <summary>За тестовите.</summary>
    internal FloorEditorView Floor => _floor;

    /// <summary>
    /// Lets a caller bring the bottom of the tool panel, with the undo and done buttons, into view.
    /// </summary>
    internal void ScrollToolsToEnd() => _toolScroll.ScrollToEnd();

    // Ги вградува типовите маси (кога има поставки), па ги вчитува салите.
    private async Task StartAsync()
    {
        // Built-in table types are installed only when a settings store exists. Failures of the
        // two caught kinds leave the editor running without them.
        if (_settings is not null)
        {
            try
            {
                await FloorBuiltIns.InstallTableTypesAsync(_plan, _settings, _pictures);
            }
            catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException)
            {
                // Вградените типови не можат да се запишат — се продолжува без нив.
            }
        }
        // Sections are loaded whether or not the built-in install ran or failed.
        await LoadSectionsAsync();
    }

    /// <summary>
    /// The call order here is the top-to-bottom order of the panel. Each selection tool is also
    /// added to category lists, which ShowSelection later walks to enable or disable it.
    /// </summary>
    private void BuildTools()
    {
        Heading("Сала");
        Tool("Слика на салата…", ChooseRoomPictureAsync, TapKind.Primary);
        Tool("Отстрани ја сликата", RemoveRoomPictureAsync);
        Tool("Под на салата…", ChooseFloorColourAsync);
        Tool("+ Нова маса", AddTableAsync, TapKind.Accent);
        Tool("+ Предмет", AddObjectAsync);
        Heading("Избрано");
        _tools.Children.Add(_selectedLabel);
        var rename = Tool("Преименувај", RenameAsync);
        // Rename needs a selection and also a table, so it sits in both lists; ShowSelection
        // disables it for decor items.
        _needsSelection.Add(rename);
        _tableOnly.Add(rename);
        var words = Tool("Текст…", ChangeWordsAsync);
        _needsSelection.Add(words);
        _wordsOnly.Add(words);
        var colour = Tool("Боја…", ChangeColourAsync);
        _needsSelection.Add(colour);
        _colourable.Add(colour);
        // Shape, size and rotation rows need only a selection, so they apply to decor items as
        // well as tables.
        _needsSelection.Add(Row(("Квадрат", () => SetShape(TableShape.Square)),
            ("Круг", () => SetShape(TableShape.Round)),
            ("Овал", () => SetShape(TableShape.Oval))));
        // The steps of 100 are passed to FloorEditRules.Resize, which decides the new size from
        // the item's kind, picture and roundness.
        _needsSelection.Add(Row(("− Помала", () => ChangeSize(-100, -100)),
            ("+ Поголема", () => ChangeSize(100, 100))));
        _needsSelection.Add(Row(("Потесна", () => ChangeSize(-100, 0)),
            ("Пошироко", () => ChangeSize(100, 0))));
        _needsSelection.Add(Row(("↺ 15°", () => Rotate(-15)), ("↻ 15°", () => Rotate(15))));
        // Not in any category list; ShowSelection enables it only when a selected item has a
        // picture with its own shape.
        _restoreShapeButton = Tool("Врати облик", RestoreShapeAsync);
        var type = Tool("Тип на маса…", ChooseTypeAsync);
        _needsSelection.Add(type);
        _tableOnly.Add(type);
        // In _needsSelection, so it follows the single selection. The multi-selection branch of
        // ShowSelection re-enables it and relabels it with the count.
        _deleteButton = Tool("Избриши ја масата", DeleteAsync, TapKind.Danger);
        _needsSelection.Add(_deleteButton);
        Heading("Порамни избраните");
        _twoOrMore.Add(Row(("⇤ Лево", () => _floor.Arrange(FloorAlign.Left)),
            ("↔ Средина", () => _floor.Arrange(FloorAlign.CenterHorizontal)),
            ("Десно ⇥", () => _floor.Arrange(FloorAlign.Right))));
        _twoOrMore.Add(Row(("⤒ Горе", () => _floor.Arrange(FloorAlign.Top)),
            ("↕ Средина", () => _floor.Arrange(FloorAlign.CenterVertical)),
            ("Долу ⤓", () => _floor.Arrange(FloorAlign.Bottom))));
        // Distributing evenly needs three or more items, so these buttons go in _threeOrMore.
        _threeOrMore.Add(Row(("Рамномерно ↔", () => _floor.Arrange(FloorAlign.DistributeHorizontally)),
            ("Рамномерно ↕", () => _floor.Arrange(FloorAlign.DistributeVertically))));
        _twoOrMore.Add(Tool("Иста големина", SameSizeAsync));
        Heading("Типови маси");
        Tool("Типови маси…", ManageTypesAsync);

        // The same text is put back by ShowSelection whenever no warning applies.
        _hint.Text = "Повлечи маса за да ја поместиш. Стрелките ја поместуваат за една точка, со Shift за десет. " +
                     "Квадратчињата на избраната ја менуваат големината (со Ctrl и двете страни заедно), кругчето " +
                     "над неа ја врти (со Shift по 15°). Ctrl+клик или влечење по празен под избира повеќе, " +
                     "Ctrl+A сите. Ctrl+C и Ctrl+V ги копираат избраните, Ctrl+Z враќа назад, Ctrl+Y повторува. " +
                     "Секоја промена е веднаш зачувана.";
        _tools.Children.Add(_hint);
        _undoButton = Tool("↶ Врати (Ctrl+Z)", UndoAsync);
        _redoButton = Tool("↷ Повтори (Ctrl+Y)", RedoAsync);
        // Both lists are empty here, so undo and redo start disabled.
        UpdateUndoButtons();
        // Built directly rather than through Tool because its handler is the synchronous Close,
        // not an async action.
        var done = new Tap("Готово", null, TapKind.Dark, Ui.Dark) { Height = 56 };
        done.Click += (_, _) => Close("ok");
        _tools.Children.Add(done);
        ShowSelection();
    }

    private void Heading(string text)
    {
        _tools.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Foreground = Ui.Muted,
            Margin = new global::Avalonia.Thickness(0, 10, 0, 0)
        });
    }

    /// <summary>
    /// Adds a full-width button that awaits the action on click. It returns the button so
    /// BuildTools can put it in the category lists.
    /// </summary>
    private Tap Tool(string text, Func<Task> action, TapKind kind = TapKind.Normal)
    {
        var button = new Tap(text, kind: kind) { Height = 56 };
        button.Click += async (_, _) => await action();
        _tools.Children.Add(button);
        return button;
    }

    /// <summary>Неколку мали копчиња во еден ред што го исполнува панелот — ⇤ ↔ ⇥.</summary>
    private Control Row(params (string Label, Action Action)[] buttons)
    {
        // One column per button keeps widths equal. For three buttons, the first two get a right
        // margin of 6 and the last gets 0, so the row ends flush with the panel edge.
        var grid = new UniformGrid { Columns = buttons.Length, Height = 56 };
        for (var i = 0; i < buttons.Length; i++)
        {
            (string label, Action action) = buttons[i];
            var button = new Tap(label, fontSize: 15)
            {
                Margin = new global::Avalonia.Thickness(0, 0, i == buttons.Length - 1 ? 0 : 6, 0)
            };
            button.Click += (_, _) => action();
            grid.Children.Add(button);
        }
        _tools.Children.Add(grid);
        return grid;
    }

    /// <summary>Tap се оневозможува сам; другите се бледат, а копчињата во нив се оневозможуваат.</summary>
    private static void Enable(Control control, bool enabled)
    {
        // A Tap switches itself through Enabled. Any other control, in practice a Row grid, is
        // disabled, dimmed to half opacity, and has its direct Tap children switched too.
        if (control is Tap tap)
        {
            tap.Enabled = enabled;
            return;
        }
        control.IsEnabled = enabled;
        control.Opacity = enabled ? 1 : 0.5;
        if (control is Panel panel)
            foreach (var child in panel.Children.OfType<Tap>())
                child.Enabled = enabled;
    }

    /// <summary>Алатите се пишуваат според она што е избрано — само она што може нешто да направи е кликабилно.</summary>
    private void ShowSelection()
    {
        // Enables the alignment tools from the count first: for example, 2 selected enables
        // _twoOrMore and disables _threeOrMore, and 3 enables both.
        var several = _floor.SelectedItems.Count;
        foreach (var control in _twoOrMore) Enable(control, several >= 2);
        foreach (var control in _threeOrMore) Enable(control, several >= 3);

        if (several > 1)
        {
            _selectedLabel.Text = $"Избрани: {several}";
            // All single-item tools are turned off first. Delete is in _needsSelection, so it must
            // be re-enabled after this loop, not before.
            foreach (var control in _needsSelection.Concat(_tableOnly).Concat(_colourable).Concat(_wordsOnly)) Enable(control, false);
            if (_deleteButton is not null)
            {
                Enable(_deleteButton, true);
                _deleteButton.Label = $"Избриши ги избраните ({several})";
            }
            if (_restoreShapeButton is not null)
                Enable(_restoreShapeButton, _floor.SelectedItems.Any(HasOwnShape));
            _hint.Text = FloorEditRules.SeveralHint(several);
            _hint.Foreground = Ui.Muted;
            return;
        }
        // This branch covers zero or one selected item; with none, the label shows a dash and
        // every selection tool is disabled.
        var item = _floor.Selected;
        _selectedLabel.Text = item is null ? "—" : item.Name;
        foreach (var control in _needsSelection) Enable(control, item is not null);
        foreach (var control in _tableOnly) Enable(control, item is not null && !(item.IsDecor));
        // A null item matches neither kind, so colour stays disabled when nothing is selected.
        foreach (var control in _colourable) Enable(control, item?.Decor is FloorObjectKind.Shape or FloorObjectKind.Label);
        foreach (var control in _wordsOnly) Enable(control, item?.Decor == FloorObjectKind.Label);
        if (_restoreShapeButton is not null) Enable(_restoreShapeButton, item is not null && HasOwnShape(item));
        if (_deleteButton is not null) _deleteButton.Label = item is not null && item.IsDecor
            ? "Избриши го предметот" : "Избриши ја масата";
        // Overlapping a dead-space object is checked before the too-small check, so a table with
        // both problems shows only the dead-space warning, in red.
        if (item is not null && !item.IsDecor && DeadSpaceUnder(item) is not null)
        {
            _hint.Text = FloorEditRules.DeadSpaceHint(item.Name);
            _hint.Foreground = Ui.Red;
            return;
        }
        if (item is not null && !item.IsDecor && item.TooSmall)
        {
            _hint.Text = FloorEditRules.TooSmallHint(item.Name);
            _hint.Foreground = Ui.Red;
            return;
        }
        // No warning applies, so the general hint comes back in the muted colour.
        _hint.Text = "Повлечи маса за да ја поместиш. Стрелките ја поместуваат за една точка, со Shift за десет. " +
                     "Квадратчињата на избраната ја менуваат големината (со Ctrl и двете страни заедно), кругчето " +
                     "над неа ја врти (со Shift по 15°). Ctrl+клик или влечење по празен под избира повеќе, " +
                     "Ctrl+A сите. Ctrl+C и Ctrl+V ги копираат избраните, Ctrl+Z враќа назад, Ctrl+Y повторува. " +
                     "Секоја промена е веднаш зачувана.";
        _hint.Foreground = Ui.Muted;
    }

    /// <summary>Стрелките, Delete и A/C/V/Z/Y не се трошат тука — ги фаќа картата во OnWindowKey.</summary>
    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Returning false for map keys leaves them unconsumed by the dialog layer; the recorded
        // key is what OnWindowKey later acts on.
        switch (key)
        {
            case var mapKey when IsMapKey(mapKey):
                // Marks that this dialog was offered the key, so the window handler treats the
                // press as meant for the editor.
                _keyForMe = key;
                return false;
            default:
                return base.OnKey(key, modifiers);
        }
    }

    /// <summary>The keys the map takes: the arrows, Delete and A/C/V/Z/Y.</summary>
    private static bool IsMapKey(Key key) => key is Key.Left or Key.Right or Key.Up or Key.Down or Key.Delete
        or Key.A or Key.C or Key.V or Key.Z or Key.Y;

    /// <summary>
    /// Tunnelling handler on the main window; it runs for every key press in the window while the
    /// editor is attached.
    /// </summary>
    private void OnWindowKey(object? sender, KeyEventArgs e)
    {
        // Only keys that OnKey recorded for this dialog are handled. Any other key passes through
        // untouched, and the record is cleared so that one key press acts once. A window runs its
        // tunnelling handlers last-added first, so the front editor records the key itself here.
        if (IsMapKey(e.Key) && Parent is Control { Parent: DialogLayer layer } shade && layer.Children[^1] == shade) _keyForMe = e.Key;
        // Also returns when nothing is recorded, since a null never equals a pressed key.
        if (_keyForMe != e.Key) return;
        _keyForMe = null;
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        switch (e.Key)
        {
            // The async actions in this switch are started without awaiting; the handler only
            // marks the key handled.
            case Key.Delete when !ctrl && !alt: DeleteAsync();         break;
            case Key.A when ctrl:          _floor.SelectAll();         break;
            case Key.C when ctrl:          CopySelected();             break;
            case Key.V when ctrl:          PasteAsync();               break;
            case Key.Y when ctrl:          RedoAsync();                break;
            // Ctrl+Shift+Z must be tested before plain Ctrl+Z, because the switch takes the first
            // matching case.
            case Key.Z when ctrl && shift: RedoAsync();                break;
            case Key.Z when ctrl:          UndoAsync();                break;
            // Arrows count as handled only when Nudge reports that it moved something; otherwise
            // the default case returns and leaves the event unhandled.
            case Key.Left or Key.Right or Key.Up or Key.Down
                when _floor.Nudge(e.Key, e.KeyModifiers):
                break;
            default:
                return;
        }
        // Reached only by the cases that acted, so unhandled combinations such as a bare A still
        // reach other controls.
        e.Handled = true;
    }

    // --- Почеток ---

    private async Task LoadSectionsAsync()
    {
        // Rebuilds the section bar from scratch each time, dropping old buttons and their id
        // pairs.
        var sections = await _masterData.GetSectionsAsync(CancellationToken.None);
        _sectionBar.Children.Clear();
        _sectionButtons.Clear();
        foreach (var section in sections)
        {
            var button = new Tap(section.Name) { Width = 190, Height = 52 };
            var id = section.Id;
            button.Click += async (_, _) => await OpenSectionAsync(id);
            _sectionButtons.Add((id, button));
            _sectionBar.Children.Add(button);
        }
        // Prefers the section the dialog was opened for, else the first one; with no sections,
        // nothing opens and _section stays null.
        var start = sections.FirstOrDefault(s => s.Id == _initialSectionId) ?? sections.FirstOrDefault();
        if (start is not null) await OpenSectionAsync(start.Id);
    }

    /// <summary>
    /// Reloads everything for one section from the stores. Undo, paste, delete, renames and type
    /// changes all call this to refresh the canvas and both caches.
    /// </summary>
    private async Task OpenSectionAsync(Guid sectionId)
    {
        // Копчето за салата се означува со Primary; останатите со Normal.
        foreach (var (id, button) in _sectionButtons) button.Kind = id == sectionId ? TapKind.Primary : TapKind.Normal;
        _section = await _plan.GetSectionAsync(sectionId);
        // Types are reloaded even when the section turns out to be missing; a missing section
        // leaves the canvas as it was.
        _types = await _plan.GetTypesAsync();
        if (_section is null) return;
        var tables = await _plan.GetTablesAsync(sectionId);
        // Масите без место се распоредуваат — и се зачувуваат.
        var placed = FloorAutoLayout.Place(tables, _section.Aspect);
        // Only tables whose stored record had IsPlaced false are written back, so tables already
        // placed are not re-saved on every open.
        foreach (var table in placed.Where(t => tables.First(o => o.Id == t.Id) is { IsPlaced: false }))
            await _plan.SavePlacementAsync(table);
        // Both caches are replaced wholesale from the store, so records cached before this call
        // are not used afterwards.
        _byId.Clear();
        foreach (var table in placed) _byId[table.Id] = table;
        var objects = await _plan.GetObjectsAsync(sectionId);
        _objects.Clear();
        foreach (var o in objects) _objects[o.Id] = o;

        _floor.RoomImage = _pictures.Get(_section.ImageFile);
        _floor.RoomAspect = _section.Aspect;
        _floor.FloorHex = await FloorColours.ReadAsync(_settings, sectionId);
        _floor.SetItems(objects.Select(ToItem).Concat(placed.Select(ToItem)));
        // Clears the selection; callers that need it back reselect by id after this returns.
        _floor.Selected = null;
        ShowSelection();
    }

    /// <summary>
    /// Converts stored units out of 10000 into canvas fractions: X 2500 becomes 0.25. A table with
    /// no stored position lands at 5000, the centre (0.5, 0.5).
    /// </summary>
    private FloorEditItem ToItem(FloorTable table)
    {
        // The picture comes from the table's type; a table with no type, or whose type id is not
        // in _types, passes null to _pictures.Get.
        var type = table.TypeId is { } typeId ? _types.FirstOrDefault(t => t.Id == typeId) : null;
        var item = new FloorEditItem
        {
            Id = table.Id,
            Name = table.Name,
            SubCaption = table.IsFixed ? null : "привремена",
            X = (table.X ?? 5000) / 10000d,
            Y = (table.Y ?? 5000) / 10000d,
            Width = table.EffectiveWidth / 10000d,
            Height = table.EffectiveHeight / 10000d,
            Shape = table.Shape,
            Rotation = table.Rotation,
            Picture = _pictures.Get(type?.ImageFile)
        };
        // Set after the item exists, because the check needs its width and height.
        item.TooSmall = IsTooSmall(item);
        return item;
    }

    /// <summary>
    /// Objects always have a stored position, so unlike tables no centre default is applied.
    /// </summary>
    private FloorEditItem ToItem(FloorObject floorObject) => new()
    {
        Id = floorObject.Id,
        Decor = floorObject.Kind,
        Name = FloorBuiltIns.ObjectName(floorObject),
        X = floorObject.X / 10000d,
        Y = floorObject.Y / 10000d,
        Width = floorObject.Width / 10000d,
        Height = floorObject.Height / 10000d,
        Shape = floorObject.Shape,
        Rotation = floorObject.Rotation,
        Picture = _pictures.Get(floorObject.ImageFile),
        Fill = !string.IsNullOrEmpty(floorObject.Color) && Color.TryParse(floorObject.Color, out var color)
            ? color : null,
        Text = floorObject.Text
    };

    /// <summary>Мртов простор под масата, ако го има.</summary>
    private FloorEditItem? DeadSpaceUnder(FloorEditItem table)
    {
        // Returns the first dead-space object whose canvas bounds intersect the table's bounds, or
        // null when none do.
        var bounds = _floor.BoundsOf(table);
        return _floor.Items.FirstOrDefault(i => i is { Decor: FloorObjectKind.DeadSpace } && _floor.BoundsOf(i).Intersects(bounds));
    }

    /// <summary>
    /// Without an open section, the check assumes a 16:9 room.
    /// </summary>
    private bool IsTooSmall(FloorEditItem item) => FloorEditRules.TooSmall(
        item.Width, item.Height, _section?.Aspect ?? 16d / 9);

    /// <summary>Слика со сопствен облик — ќе држи форма, не се растега.</summary>
    private static bool HasOwnShape(FloorEditItem item) => FloorEditRules.HasOwnShape(
        item.PictureWidth, item.PictureHeight, item.Shape);

    // --- Уредувања ---

    /// <summary>Повеќе поместени одеднаш — заедно во една група, за еден чекор назад да ги врати сите.</summary>
    private async Task MovedAsync(FloorEditItem pressed, IReadOnlyList<FloorEditItem> items)
    {
        if (items.Count > 1) await SaveTogetherAsync(items);
        else await SaveAsync(pressed);
        ShowSelection();
    }

    /// <summary>Се памти каде стоат масата и предметот; новата положба заживува штом се спушти.</summary>
    private async Task SaveAsync(FloorEditItem item, FloorTable? before = null, bool remember = true)
    {
        // Objects are looked up first. Their undo step holds the cached record from before this
        // save, taken before the new record replaces it.
        if (_objects.TryGetValue(item.Id, out var previousObject))
        {
            if (remember) Remember([FloorUndo.ObjectStep($"„{FloorBuiltIns.ObjectName(previousObject)}“",
                previousObject.Id, previousObject.SectionId, previousObject)], alsoNudge: true);
            var floorObject = previousObject with
            {
                X = (int)Math.Round(item.X * 10000d),
                Y = (int)Math.Round(item.Y * 10000d),
                Width = (int)Math.Round(item.Width * 10000d),
                Height = (int)Math.Round(item.Height * 10000d),
                Shape = item.Shape,
                Rotation = item.Rotation,
                Color = item.Fill is { } fill ? $"#{fill.R:X2}{fill.G:X2}{fill.B:X2}" : null,
                Text = item.Text
            };
            // The record returned by the store replaces the cached one, and the item's name is
            // refreshed from it.
            _objects[item.Id] = await _plan.SaveObjectAsync(floorObject);
            item.Name = FloorBuiltIns.ObjectName(_objects[item.Id]);
            return;
        }
        // An id in neither cache is neither saved nor recorded.
        if (!_byId.TryGetValue(item.Id, out var table)) return;
        // A caller that has already changed the cache, as ApplyType does, passes the older record
        // as before so that undo restores it. Position and size saves pass alsoNudge true, while
        // creations, deletions and renames pass false.
        if (remember) Remember([FloorUndo.TableStep($"„{(before ?? table).Name}“", (before ?? table).Id,
            (before ?? table).SectionId, before ?? table)], alsoNudge: true);
        // Only position, size, shape and rotation are copied from the item; TypeId and the other
        // fields keep their cached values.
        table = table with
        {
            X = (int)Math.Round(item.X * 10000d),
            Y = (int)Math.Round(item.Y * 10000d),
            Width = (int)Math.Round(item.Width * 10000d),
            Height = (int)Math.Round(item.Height * 10000d),
            Shape = item.Shape,
            Rotation = item.Rotation
        };
        _byId[item.Id] = table;
        await _plan.SavePlacementAsync(table);
    }

    /// <summary>
    /// Changes the single selected item's shape and saves it through ChangedAsync without awaiting.
    /// </summary>
    private void SetShape(TableShape shape)
    {
        var item = _floor.Selected;
        if (item is null) return;
        item.Shape = shape;
        // A round shape forces height to equal width, so a width of 0.12 gives a height of 0.12.
        if (shape == TableShape.Round) item.Height = item.Width;
        _ = ChangedAsync(item);
    }

    /// <summary>
    /// Changes the single selected item's size through FloorEditRules.Resize and saves it without
    /// awaiting.
    /// </summary>
    private void ChangeSize(int widthStep, int heightStep)
    {
        var item = _floor.Selected;
        if (item is null) return;
        (item.Width, item.Height) = FloorEditRules.Resize(
            item.Width, item.Height, item.IsDecor, item.Picture != null,
            item.Shape == TableShape.Round, widthStep, heightStep);
        _ = ChangedAsync(item);
    }

    /// <summary>Големината на избраните се враќа според нивната слика — сите во еден чекор.</summary>
    private async Task RestoreShapeAsync()
    {
        // Only selected items with their own-shaped picture change; with none, nothing is saved or
        // recorded.
        var items = _floor.SelectedItems.Where(HasOwnShape).ToList();
        if (items.Count == 0) return;
        // Undo records are read from the caches before any save replaces them.
        var steps = Before(items);
        foreach (var item in items)
        {
            (item.Width, item.Height) = FloorEditRules.RestoreShape(
                item.Width, item.PictureWidth, item.PictureHeight, item.IsDecor);
            item.TooSmall = !item.IsDecor && IsTooSmall(item);
        }
        await SaveStepAsync(items, steps);
    }

    private async Task SameSizeAsync()
    {
        // The first selected item is the size and rotation reference. It is left out of the
        // changes and of the undo group.
        if (_floor.SelectedItems.Count < 2 || _floor.FirstSelected is not { } first) return;
        var others = _floor.SelectedItems.Where(i => i != first).ToList();
        var steps = Before(others);
        foreach (var item in others)
        {
            (item.Width, item.Height) = FloorEditRules.SameSize(
                first.Width, first.Height, item.IsDecor, item.Shape == TableShape.Round);
            item.Rotation = first.Rotation;
            item.TooSmall = !item.IsDecor && IsTooSmall(item);
        }
        await SaveStepAsync(others, steps);
    }

    /// <summary>
    /// Builds one undo step per item from its cached record, checking objects before tables; ids in
    /// neither cache are skipped.
    /// </summary>
    private List<FloorUndoStep> Before(IEnumerable<FloorEditItem> items)
    {
        var steps = new List<FloorUndoStep>();
        foreach (var item in items)
        {
            if (_objects.TryGetValue(item.Id, out var floorObject))
                steps.Add(FloorUndo.ObjectStep($"„{FloorBuiltIns.ObjectName(floorObject)}“", floorObject.Id,
                    floorObject.SectionId, floorObject));
            else if (_byId.TryGetValue(item.Id, out var table))
                steps.Add(FloorUndo.TableStep($"„{table.Name}“", table.Id, table.SectionId, table));
        }
        return steps;
    }

    /// <summary>
    /// Redraws and refreshes the tools first, then saves each item without its own step and records
    /// all of them as one group with alsoNudge false.
    /// </summary>
    private async Task SaveStepAsync(IReadOnlyList<FloorEditItem> items, List<FloorUndoStep> steps)
    {
        _floor.InvalidateVisual();
        ShowSelection();
        foreach (var item in items) await SaveAsync(item, remember: false);
        if (steps.Count > 0) Remember(steps, alsoNudge: false);
    }

    /// <summary>
    /// Turns the single selected item by the given degrees through FloorEditRules.Rotate and saves
    /// it without awaiting.
    /// </summary>
    private void Rotate(int degrees)
    {
        var item = _floor.Selected;
        if (item is null) return;
        item.Rotation = FloorEditRules.Rotate(item.Rotation, degrees);
        _ = ChangedAsync(item);
    }

    /// <summary>
    /// Like SaveStepAsync, but with no redraw, since the canvas has already drawn the move, and
    /// with alsoNudge true.
    /// </summary>
    private async Task SaveTogetherAsync(IReadOnlyList<FloorEditItem> items)
    {
        var steps = Before(items);
        foreach (var item in items) await SaveAsync(item, remember: false);
        if (steps.Count > 0) Remember(steps, alsoNudge: true);
    }

    /// <summary>
    /// Only tables can be too small; decor items are always reset to false.
    /// </summary>
    private async Task ChangedAsync(FloorEditItem item, FloorTable? before = null, bool remember = true)
    {
        item.TooSmall = !item.IsDecor && IsTooSmall(item);
        _floor.InvalidateVisual();
        ShowSelection();
        await SaveAsync(item, before, remember);
    }

    /// <summary>
    /// Passes the current UTC time to FloorUndo.Remember, which updates both lists; the buttons are
    /// then refreshed to match.
    /// </summary>
    private void Remember(IReadOnlyList<FloorUndoStep> steps, bool alsoNudge)
    {
        FloorUndo.Remember(_undo, _redo, steps, alsoNudge, DateTime.UtcNow);
        UpdateUndoButtons();
    }

    private void UpdateUndoButtons()
    {
        if (_undoButton is not null) _undoButton.Enabled = _undo.Count > 0;
        if (_redoButton is not null) _redoButton.Enabled = _redo.Count > 0;
    }

    /// <summary>
    /// Undo and redo share StepAsync with the two lists swapped; the last argument names the audit
    /// entry.
    /// </summary>
    private Task UndoAsync() => StepAsync(_undo, _redo, "Вратено", "Нема што да се врати.", "FloorUndone");
    private Task RedoAsync() => StepAsync(_redo, _undo, "Повторено", "Нема што да се повтори.", "FloorRedone");

    /// <summary>
    /// Го зема последниот чекор од едниот ред, го применува и го става во другиот; чекорот се запишува
    /// во ревизијата, а засегнатите маси и предмети остануваат избрани.
    /// </summary>
    private async Task StepAsync(List<FloorUndoGroup> from, List<FloorUndoGroup> to, string done, string nothing, string audit)
    {
        // A null result means the source list had nothing to apply, which shows a toast and
        // changes nothing.
        var step = await FloorUndo.TakeAsync(_plan, _tables, from, to);
        if (step is not (var group, var selected)) { _dialogs.Toast(this, nothing); return; }
        UpdateUndoButtons();
        // The step is audited before reloading. The reload uses the group's own section, which may
        // switch the editor to another section.
        await _setup.AuditStepAsync(audit, group);
        await OpenSectionAsync(group.SectionId);
        // Reselects the items the step touched; ids that no longer exist on the canvas are
        // skipped.
        _floor.Select(_floor.Items.Where(i => selected.Contains(i.Id)));
        ShowSelection();
        _dialogs.Toast(this, done + ": " + group.What);
    }

    private async Task ChooseRoomPictureAsync()
    {
        // A cancelled file choice yields no bytes and ends here, as does having no open section.
        if (_section is null || await FloorSetupAsk.PictureFileAsync("Слика на салата") is not { } bytes) return;
        ImportedPicture picture;
        // An import failure of this kind is shown to the user, and the room picture is left
        // unchanged.
        try { picture = _pictures.ImportRoom(bytes); }
        catch (InvalidOperationException ex) { await _dialogs.InformAsync(this, ex.Message); return; }
        await _setup.SetRoomPictureAsync(_section.Id, picture);
        await OpenSectionAsync(_section.Id);
    }

    private async Task RemoveRoomPictureAsync()
    {
        // Does nothing when the section has no picture, so no confirmation is asked.
        if (_section is null || !_section.HasImage) return;
        if (!await _dialogs.AskAsync(this, $"Да се отстрани сликата на „{_section.Name}“? Масите остануваат каде што се.",
            "Отстрани")) return;
        await _setup.SetRoomPictureAsync(_section.Id, null);
        await OpenSectionAsync(_section.Id);
    }

    private async Task ChooseFloorColourAsync()
    {
        if (_section is null) return;
        var current = await FloorColours.ReadAsync(_settings, _section.Id);
        var hex = await FloorSetupAsk.FloorColourAsync(_section.Name, current);
        // A cancelled or unchanged choice saves nothing and does not reload.
        if (hex is null || hex == current) return;
        await _setup.SetRoomColourAsync(_section.Id, hex);
        await OpenSectionAsync(_section.Id);
        // Сликата го покрива подот — да не изгледа дека ништо не се сменило.
        if (_section.HasImage)
            await _dialogs.InformAsync(this, "Салата има слика, па подот не се гледа. Ќе се види кога ќе ја отстраните сликата.");
    }

    /// <summary>Нова маса на средината на салата; ако има типови, со избран тип.</summary>
    private async Task AddTableAsync()
    {
        // Prompts for a name, which TableNameProblemAsync validates, and then for a type when
        // types exist. Cancelling either prompt creates nothing.
        if (_section is null) return;
        var name = await FloorSetupAsk.TextAsync("Нова маса", "Име на новата маса", "", n => _setup.TableNameProblemAsync(n));
        if (name is null) return;
        TableType? type = null;
        if (_types.Count > 0)
        {
            var chosen = await FloorSetupAsk.TableTypeAsync(name, _types, _pictures);
            if (!chosen.Confirmed) return;
            // A confirmed choice can still carry a null type, which leaves the table untyped.
            type = chosen.Type;
        }
        var section = _section.Id;
        var created = await _setup.CreateTableAsync(section, name);
        // Every new table starts at the centre (5000, 5000), 900 × 900 units, that is 9% of each
        // room side, square and fixed.
        await _plan.SavePlacementAsync(new FloorTable(created.Id, section, created.Name, true,
            5000, 5000, 900, 900, TableShape.Square));
        await OpenSectionAsync(section);
        _floor.Selected = _floor.Items.FirstOrDefault(i => i.Id == created.Id);
        if (type is not null && _floor.Selected is { } item && _byId.TryGetValue(item.Id, out var table))
        {
            ApplyType(item, table, type);
            // The type is saved with remember false, so creating the table stays the only undo
            // step for it.
            await ChangedAsync(item, remember: false);
        }
        // A null before record marks the step as a creation.
        Remember([FloorUndo.TableStep($"нова маса „{created.Name}“", created.Id, section, null)], alsoNudge: false);
    }

    /// <summary>Ги памти избраните маси и предмети за Ctrl+V.</summary>
    private void CopySelected()
    {
        // Copies the cached records of the selected items. Tables and objects go into separate
        // lists, and items in neither cache are left out.
        var items = _floor.SelectedItems;
        if (items.Count == 0) return;
        _copiedTables = [.. items.Where(i => _byId.ContainsKey(i.Id)).Select(i => _byId[i.Id])];
        _copiedObjects = [.. items.Where(i => _objects.ContainsKey(i.Id)).Select(i => _objects[i.Id])];
        _dialogs.Toast(this, items.Count == 1
            ? $"„{items[0].Name}“ е копирано. Ctrl+V прави уште едно."
            : $"Копирани се {items.Count}. Ctrl+V ги прави уште еднаш, како што стојат.");
    }

    /// <summary>Померени за еден квадрат, та копиите да не лежат токму врв-во-врв.</summary>
    private async Task PasteAsync()
    {
        if (_section is null || _copiedTables.Count + _copiedObjects.Count == 0) return;
        // CopiedBox gives the section the copies came from and their combined bounds; PasteOffset
        // uses the bounds to pick the shift.
        var (fromSection, minX, minY, maxX, maxY) = FloorEditRules.CopiedBox(_copiedTables, _copiedObjects);
        // Поместено само во истата сала — во друга се залепува каде што било.
        var (shiftX, shiftY) = FloorEditRules.PasteOffset(
            fromSection == _section.Id, minX, minY, maxX, maxY);
        var steps = new List<FloorUndoStep>();
        var newTables = new List<FloorTable>();
        foreach (var source in _copiedTables)
        {
            // Each copy gets a fresh name. CopyNameAsync keeps asking NameIsTakenAsync, so names
            // stay unique among tables.
            var name = await FloorEditRules.CopyNameAsync(source.Name, n => _setup.NameIsTakenAsync(n));
            var created = await _setup.CreateTableAsync(_section.Id, name, source.Name);
            var table = source with { Id = created.Id, SectionId = _section.Id, Name = created.Name, IsFixed = true,
                X = FloorEditRules.Inside((source.X ?? 5000) + shiftX), Y = FloorEditRules.Inside((source.Y ?? 5000) + shiftY) };
            await _plan.SavePlacementAsync(table);
            newTables.Add(table);
            steps.Add(FloorUndo.TableStep($"нова маса „{created.Name}“", created.Id, _section.Id, null));
        }
        var newObjects = new List<FloorObject>();
        foreach (var source in _copiedObjects)
        {
            // Guid.Empty leaves the new object's id to AddObjectAsync, which also receives the
            // source id.
            var copy = source with { Id = Guid.Empty, SectionId = _section.Id,
                X = FloorEditRules.Inside(source.X + shiftX), Y = FloorEditRules.Inside(source.Y + shiftY) };
            // The record returned by the store, with its real id, is what goes into the clipboard
            // and the undo step.
            var stored = await _setup.AddObjectAsync(copy, source.Id);
            newObjects.Add(stored);
            steps.Add(FloorUndo.ObjectStep($"нов „{FloorBuiltIns.ObjectName(stored)}“", stored.Id,
                _section.Id, null));
        }
        // Следното Ctrl+V ги копира залепените, па новите копии одат уште понатаму.
        Remember(steps, alsoNudge: false);
        _copiedTables = newTables;
        _copiedObjects = newObjects;
        // Ids of the new items, collected before the reload so they can be selected afterwards.
        var ids = newTables.Select(t => t.Id).Concat(newObjects.Select(o => o.Id)).ToHashSet();
        await OpenSectionAsync(_section.Id);
        _floor.Select(_floor.Items.Where(i => ids.Contains(i.Id)));
    }

    private async Task RenameAsync()
    {
        var item = _floor.Selected;
        if (item is null || _section is null) return;
        // The validator is given the current name, so keeping the same name is not reported as a
        // problem.
        var name = await FloorSetupAsk.TextAsync("Преименувај маса", $"Ново име за „{item.Name}“",
            item.Name, n => _setup.TableNameProblemAsync(n, item.Name));
        if (name is null) return;
        // Captures the table record before the rename, as the undo record; it is null for an id
        // that is not a cached table.
        _byId.TryGetValue(item.Id, out var renamed);
        await _setup.RenameTableAsync(item.Id, item.Name, name);
        var id = item.Id;
        if (renamed is not null) Remember([FloorUndo.TableStep($"името „{name}“", id, renamed.SectionId, renamed)], alsoNudge: false);
        await OpenSectionAsync(_section.Id);
        // Reselects by the saved id, because the reload replaces every canvas item.
        _floor.Selected = _floor.Items.FirstOrDefault(i => i.Id == id);
    }

    /// <summary>Ја брише избраната маса или предмет; кога се избрани повеќе — со едно прашање за сите.</summary>
    private async Task DeleteAsync()
    {
        // With more than one item selected, DeleteSeveralAsync takes over and asks a single
        // question for all of them.
        if (_floor.SelectedItems.Count > 1)
        {
            await DeleteSeveralAsync();
            return;
        }
        if (_floor.Selected is not { } item || _section is null) return;
        // Decor is deleted after one confirmation. The cached record, still present because the
        // section has not been reloaded, becomes the undo record.
        if (item.Decor is { } kind)
        {
            if (!await _dialogs.AskAsync(this, $"Да се избрише „{item.Name}“?", "Избриши", danger: true)) return;
            await _setup.DeleteObjectAsync(item.Id, kind);
            if (_objects.TryGetValue(item.Id, out var before))
                Remember([FloorUndo.ObjectStep($"бришење на „{FloorBuiltIns.ObjectName(before)}“", before.Id,
                    before.SectionId, before)], alsoNudge: false);
            await OpenSectionAsync(_section.Id);
            return;
        }
        _byId.TryGetValue(item.Id, out var deleted);
        // A null result from DeleteTableAsync ends the delete without an undo step or a reload.
        if (await _setup.DeleteTableAsync(_dialogs, this, item.Id, item.Name) is null) return;
        if (deleted is not null) Remember([FloorUndo.TableStep($"бришење на „{deleted.Name}“", deleted.Id, deleted.SectionId, deleted)], alsoNudge: false);
        await OpenSectionAsync(_section.Id);
    }

    private async Task DeleteSeveralAsync()
    {
        if (_section is null) return;
        var items = _floor.SelectedItems;
        // Each selected item is passed as a pair with a table or an object (or both null). The
        // plan returns the tables and objects to delete and the names of busy tables, which are
        // kept.
        var (tables, objects, busy) = await _setup.PlanDeleteAsync(items.Select(i =>
            (_byId.GetValueOrDefault(i.Id), _objects.GetValueOrDefault(i.Id))));
        var (what, note) = FloorEditRules.DeleteSummary(tables.Count, objects.Count, busy);
        // When nothing can be deleted, for example when every selected table is busy, the note
        // explains why and nothing is asked.
        if (tables.Count + objects.Count == 0)
        {
            await _dialogs.InformAsync(this, "Ништо не се брише." + note);
            return;
        }
        if (!await _dialogs.AskAsync(this, $"Да се избришат {what}?" + note, "Избриши", danger: true)) return;
        // DeleteTheseAsync returns the undo steps, recorded as one group.
        Remember(await _setup.DeleteTheseAsync(tables, objects), alsoNudge: false);
        await OpenSectionAsync(_section.Id);
        if (busy.Count > 0) _dialogs.Toast(this, $"Избришани: {what}. Останаа масите со сметка: {string.Join(", ", busy)}.");
    }

    private async Task ChooseTypeAsync()
    {
        // Works only on a selected table; decor items and an empty selection end here.
        if (_floor.Selected is not { } item || !_byId.TryGetValue(item.Id, out var table)) return;
        if (_types.Count == 0)
        {
            await _dialogs.InformAsync(this, "Сè уште нема типови маси. Додај ги во „Типови маси…“.");
            return;
        }
        var chosen = await FloorSetupAsk.TableTypeAsync(item.Name, _types, _pictures);
        if (!chosen.Confirmed) return;
        // ApplyType replaces the cached record, but the local table still holds the record from
        // before the change. Passing it to ChangedAsync lets undo restore the old type.
        ApplyType(item, table, chosen.Type);
        await ChangedAsync(item, table);
    }

    /// <summary>Масата добива облик и слика на типот — прикажана одма, без повторно отварање.</summary>
    private void ApplyType(FloorEditItem item, FloorTable table, TableType? type)
    {
        // A null type clears TypeId and keeps the table's current shape.
        table = table with { TypeId = type?.Id, Shape = type?.Shape ?? table.Shape };
        _byId[item.Id] = table;
        item.Picture = _pictures.Get(type?.ImageFile);
        item.Shape = table.Shape;
        // Round forces height = width. Otherwise, when the picture has both dimensions, the height
        // follows the picture's proportions; with neither, the size is kept.
        if (item.Shape == TableShape.Round) item.Height = item.Width;
        else if (item is { PictureWidth: > 0, PictureHeight: > 0 })
            // Новиот облик е своја слика — висината се мери од ширината, а не се зачувува старата.
            item.Height = FloorEditRules.TypedHeight(item.Width, item.PictureWidth, item.PictureHeight);
    }

    /// <summary>Листата на типови маси: нов тип или уредување на постоечки, додека не се затвори.</summary>
    private async Task ManageTypesAsync()
    {
        // Each pass reloads the types, so edits from the previous pass appear in the list; a
        // cancelled choice ends the loop.
        while (true)
        {
            _types = await _plan.GetTypesAsync();
            var key = await FloorSetupAsk.ChooseAsync(_dialogs, this, "Типови маси", FloorEditRules.TypeChoices(_types));
            if (key is null) break;
            // The key "new" starts a new type; any other key must parse as the id of an existing
            // type, and keys that don't match are ignored.
            if (key == "new")
                await NewTypeAsync();
            else if (Guid.TryParse(key, out var id) && _types.FirstOrDefault(t => t.Id == id) is { } found)
                await EditTypeAsync(found);
        }
        // Reloads so tables show their updated type pictures and shapes, then reselects the
        // previously selected item by id.
        if (_section is not null)
        {
            var selected = _floor.Selected?.Id;
            await OpenSectionAsync(_section.Id);
            _floor.Selected = _floor.Items.FirstOrDefault(i => i.Id == selected);
        }
    }

    private async Task NewTypeAsync()
    {
        var name = await FloorSetupAsk.TextAsync("Нов тип маса", "Име (на пр. „Тркалезна за 4“)", "");
        // Cancelling either the name or the shape prompt creates nothing.
        if (name is null || await AskShapeAsync(name) is not { } shape) return;
        // Guid.Empty asks the store for a new type; the returned type, with its stored id, is the
        // one used for the picture.
        var type = await _plan.SaveTypeAsync(new TableType(Guid.Empty, name, shape));
        if (await _dialogs.AskAsync(this,
            $"Да се избере слика за „{type.Name}“? Најдобро е слика од горе, со проѕирна позадина.", "Избери слика"))
            await SetTypePictureAsync(type);
    }

    private async Task EditTypeAsync(TableType type)
    {
        // A cancelled choice or an unknown key matches no case and changes nothing.
        switch (await FloorSetupAsk.ChooseAsync(_dialogs, this, type.Name, FloorEditRules.TypeActions))
        {
            case "picture":
                await SetTypePictureAsync(type);
                break;
            case "nopicture":
                await _plan.SaveTypeAsync(type with { ImageFile = null });
                break;
            case "shape":
                if (await AskShapeAsync(type.Name) is { } shape)
                    await _plan.SaveTypeAsync(type with { Shape = shape });
                break;
            case "rename":
                var name = await FloorSetupAsk.TextAsync("Преименувај тип", "Ново име", type.Name);
                if (name is not null) await _plan.SaveTypeAsync(type with { Name = name });
                break;
            case "delete":
                if (await _dialogs.AskAsync(this, $"Да се избрише типот „{type.Name}“? " +
                    $"Масите од овој тип остануваат, само без слика.", "Избриши", danger: true))
                    await _plan.DeleteTypeAsync(type.Id);
                break;
        }
    }

    /// <summary>
    /// A cancelled file choice returns at once; an import failure is shown and leaves the type
    /// unchanged.
    /// </summary>
    private async Task SetTypePictureAsync(TableType type)
    {
        if (await FloorSetupAsk.PictureFileAsync($"Слика за „{type.Name}“") is not { } bytes) return;
        try
        {
            // The same import as for object pictures; only the file name is stored on the type.
            var picture = _pictures.ImportTable(bytes);
            await _plan.SaveTypeAsync(type with { ImageFile = picture.FileName });
        }
        catch (InvalidOperationException ex) { await _dialogs.InformAsync(this, ex.Message); }
    }

    private async Task<TableShape?> AskShapeAsync(string name)
    {
        var key = await FloorSetupAsk.ChooseAsync(_dialogs, this, $"Облик на „{name}“", FloorEditRules.ShapeChoices);
        // The chosen key must be a TableShape name; anything else, or a cancel, yields null.
        return key is not null && Enum.TryParse<TableShape>(key, out var shape) ? shape : null;
    }

    /// <summary>Нов предмет: од галеријата, своја слика, натпис или облик.</summary>
    private async Task AddObjectAsync()
    {
        if (_section is null) return;
        var section = _section.Id;
        // The arm for any other non-null key must come after the three fixed keys. It treats the
        // key as a shape choice for FloorEditRules.ShapeObject, and null means the choice was
        // cancelled.
        FloorObject? floorObject = await FloorSetupAsk.ChooseAsync(_dialogs, this, "Нов предмет", FloorEditRules.NewObjectChoices)
            switch
            {
                "gallery" => await PictureFromGalleryAsync(section),
                "own" => await PictureFromFileAsync(section),
                "label" => await AskWordsAsync(null) is not { } text ? null
                    : FloorEditRules.LabelObject(section, text),
                { } shape => FloorEditRules.ShapeObject(section, shape),
                null => null
            };
        // Any cancelled path leaves floorObject null, so nothing is added.
        if (floorObject is null) return;
        // The stored record supplies the real id, which the undo step uses as a creation with no
        // before record and which is selected after the reload.
        var stored = await _setup.AddObjectAsync(floorObject);
        Remember([FloorUndo.ObjectStep($"нов „{FloorBuiltIns.ObjectName(stored)}“", stored.Id,
            stored.SectionId, null)], alsoNudge: false);
        await OpenSectionAsync(section);
        _floor.Selected = _floor.Items.FirstOrDefault(i => i.Id == stored.Id);
    }

    private async Task<FloorObject?> PictureFromGalleryAsync(Guid section)
    {
        // Offers only gallery entries that IsAvailable accepts; if none pass, the user is told and
        // no object is made.
        var gallery = FloorBuiltIns.Objects.Where(FloorBuiltIns.IsAvailable).ToList();
        if (gallery.Count == 0)
        {
            await _dialogs.InformAsync(this, "Галеријата со слики не е вградена во оваа каса.");
            return null;
        }
        var choice = await FloorSetupAsk.ChooseAsync(_dialogs, this, "Галерија",
            [.. gallery.Select(e => new DialogChoice(e.Name, e.Resource, Emphasis.Normal, true))]);
        // The choice is matched back to its entry by resource; a cancel finds no entry and returns
        // null.
        var entry = gallery.FirstOrDefault(e => e.Resource == choice);
        if (entry is null) return null;
        // Install puts the entry's picture into the picture store; the object takes the entry's
        // own shape.
        return FloorEditRules.PictureObject(section, FloorBuiltIns.Install(entry, _pictures), entry.Shape);
    }

    private async Task<FloorObject?> PictureFromFileAsync(Guid section)
    {
        if (await FloorSetupAsk.PictureFileAsync("Слика за предметот") is not { } bytes) return null;
        // A picture from a file always starts square; an import failure is shown and yields no
        // object.
        try { return FloorEditRules.PictureObject(section, _pictures.ImportTable(bytes), TableShape.Square); }
        catch (InvalidOperationException ex) { await _dialogs.InformAsync(this, ex.Message); return null; }
    }

    private static async Task<string?> AskWordsAsync(string? current)
    {
        var text = await FloorSetupAsk.TextAsync("Натпис", "Што да пишува? (на пр. „Шанк“, „Тоалет →“)",
            current ?? string.Empty);
        // Empty or whitespace-only text counts as a cancel; other text is trimmed.
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    private async Task ChangeWordsAsync()
    {
        var item = _floor.Selected;
        // Only labels have editable text; any other selection ends here.
        if (item is not { Decor: FloorObjectKind.Label }) return;
        if (await AskWordsAsync(item.Text) is not { } text) return;
        item.Text = text;
        // SaveAsync records the undo step and refreshes the item's name from the stored label
        // before the redraw.
        await SaveAsync(item);
        _floor.InvalidateVisual();
        ShowSelection();
    }

    private async Task ChangeColourAsync()
    {
        var item = _floor.Selected;
        // Only shapes and labels take a colour, matching the _colourable tools enabled by
        // ShowSelection.
        if (item is not { Decor: FloorObjectKind.Shape or FloorObjectKind.Label }) return;
        var key = await FloorSetupAsk.ChooseAsync(_dialogs, this, "Боја", FloorEditRules.ColourChoices);
        if (key is null) return;
        // The "default" key clears Fill, which SaveAsync stores as a null colour; any other key is
        // parsed as a colour.
        item.Fill = key == "default" ? null : Color.Parse(key);
        await SaveAsync(item);
        _floor.InvalidateVisual();
    }
}
