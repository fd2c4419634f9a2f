/*
 * Hosts the till's single window: a top bar docked above a clipped grid that stacks the current
 * screen and the dialog layer (shifted up together while the on-screen keyboard shows), the
 * keyboard itself and a fading toast. In a normal run the window opens on a starting screen,
 * StartAsync passes the start-up gates, then ShowLogin; a login raises LoggedIn, ShowHome picks
 * the counter or floor screen, and floor events swap in order screens that return to the floor
 * when done. The content of _screen is the shared notion of "current screen" that key routing,
 * idle logout, toasts and the manual all read. With a shots folder the start-up is skipped, the
 * window is placed off-screen, and ShotsAsync drives a scripted tour that saves PNG captures and
 * then closes the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.GuestScreen;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Stratus;
using ZalmeVex.Till;
using ZalmeVex.Web.Till;
using Serilog;

namespace ZalmeVex.Avalonia;

/// <summary>
/// Key and focus handlers are attached at window level, so every screen and dialog gets on-screen
/// keyboard, F1 and F11 behaviour without wiring its own.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly IServiceProvider _services;
    private readonly TopBar _bar = new();
    private readonly ContentControl _screen = new();
    private readonly DialogLayer _dialogs = new();
    /// <summary>
    /// Text of the toast; it is replaced on each Toast call, so only the latest message is shown.
    /// </summary>
    private readonly TextBlock _toastText = Controls.Ui.Text(string.Empty, 15, Controls.Ui.White);
    /// <summary>
    /// Faded in and out through its 250 ms opacity transition rather than by toggling visibility
    /// alone; hit testing is off so it never blocks taps beneath it.
    /// </summary>
    private readonly Border _toast;
    /// <summary>
    /// The pending hide step of the current toast, kept so that a newer toast can cancel it before
    /// it fades the new message.
    /// </summary>
    private IDisposable? _toastTimer;
    /// <summary>
    /// Starts hidden and bottom-aligned in the same cell as the lifted content, so it covers the
    /// lower part of the screen while shown.
    /// </summary>
    private readonly TouchKeyboard _keyboard = new() { IsVisible = false, VerticalAlignment = VerticalAlignment.Bottom };
    /// <summary>
    /// Holds the screen and the dialog layer together, so one render transform lifts both above the
    /// keyboard.
    /// </summary>
    private readonly Grid _lifted = new();
    /// <summary>
    /// Type of the most recent press, used by the focus handler to decide whether a focused text
    /// box should open the keyboard.
    /// </summary>
    private PointerType _lastPointer;
    /// <summary>
    /// Becomes true on the first non-Escape key and is only ever set to true here, so after any
    /// physical typing Escape no longer just closes the on-screen keyboard.
    /// </summary>
    private bool _realKeyboard;
    private IdleLogout? _idle;
    private IDisposable? _trainingWatch;
    /// <summary>
    /// True means order screens open in the keyboard variant; it is seeded from the terminal
    /// setting, overwritten by the user's stored mode and flipped by the floor's mode button.
    /// </summary>
    private bool _keyboardOrders;

    /// <summary>
    /// Set by the constructor, together with DialogLayer.Current, so other code can reach the
    /// window and its dialog layer statically.
    /// </summary>
    public static MainWindow? Current { get; private set; }
    public TopBar Bar => _bar;
    public IServiceProvider Services => _services;
    public DialogLayer Dialogs => _dialogs;
    internal TouchKeyboard Keyboard => _keyboard;

    internal object? CurrentScreen => _screen.Content;

    /// <summary>
    /// A non-null shots folder switches the window into screenshot mode; null is a normal run.
    /// </summary>
    public MainWindow(IServiceProvider services, string? shots = null)
    {
        _services = services;
        Title = "galreRo";
        if (typeof(MainWindow).Assembly.GetManifestResourceStream("galrero.ico") is { } icon)
            Icon = new WindowIcon(icon);
        Width = 1366;
        Height = 768;
        MinWidth = 1024;
        MinHeight = 600;
        Background = Controls.Ui.Page;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Windowed mode comes from the screenshot run or from ZALMEVEX_WINDOWED=1. Otherwise the
        // till runs borderless full screen.
        if (shots is null && Environment.GetEnvironmentVariable("ZALMEVEX_WINDOWED") != "1")
        {
            WindowDecorations = WindowDecorations.None;
            WindowState = WindowState.FullScreen;
        }
        // The clock is resolved on every read of Now, not captured once.
        _bar.Now = () => services.GetRequiredService<Core.Ports.IClock>().Now;
        _bar.ManualRequested += () => ManualPage.ShowForScreenAsync(_screen.Content);
        _toast = new Border
        {
            Background = Controls.Ui.Brush("#2B3542"), CornerRadius = new CornerRadius(6), Padding = new Thickness(18, 12),
            Margin = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Opacity = 0, IsHitTestVisible = false, Child = _toastText,
            Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(250) }],
        };
        // Added after the screen so the dialog layer draws above it in the same grid cell.
        _lifted.Children.Add(_screen);
        _lifted.Children.Add(_dialogs);
        // Animates the lift over 150 ms so the content slides rather than jumps when the keyboard
        // opens or closes.
        _lifted.Transitions =
        [
            new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(150) },
        ];
        // Clipping keeps the lifted content from painting outside this grid, over the top bar,
        // when it is translated upwards.
        var layers = new Grid { ClipToBounds = true };
        layers.Children.Add(_lifted);
        // Keyboard and toast sit outside _lifted, so they stay in place while the content moves.
        layers.Children.Add(_keyboard);
        layers.Children.Add(_toast);
        _keyboard.Hidden += HideKeyboard;
        var root = new DockPanel();
        DockPanel.SetDock(_bar, Dock.Top);
        root.Children.Add(_bar);
        root.Children.Add(layers);
        Content = root;
        // Tunnel routing lets the window see keys before the focused control does, so text boxes
        // cannot swallow F1, F11 or Escape.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        // Registered with handledEventsToo, so presses that a control already handled still record
        // the pointer type.
        AddHandler(PointerPressedEvent, (_, e) => _lastPointer = e.Pointer.Type, RoutingStrategies.Tunnel, true);

        AddHandler(GotFocusEvent, (_, e) =>
        {
            // FindAncestorOfType with true includes the source itself, so focus landing on a
            // TextBox or on any part inside it resolves to the box.
            if (e.Source is Visual visual && visual.FindAncestorOfType<TextBox>(true) is { } box)
            {
                // The keyboard opens on focus only after a touch or pen press, or when
                // ZALMEVEX_KEYBOARD is 1. A mouse or keyboard focus only retargets a keyboard that
                // is already showing.
                var pointer = _lastPointer is PointerType.Touch or PointerType.Pen || Environment.GetEnvironmentVariable("ZALMEVEX_KEYBOARD") == "1";
                if (pointer)
                {
                    ShowKeyboard(box);
                }
                else if (_keyboard.IsVisible)
                {
                    ShowKeyboard(box);
                }
            }
        }, RoutingStrategies.Bubble, true);
        // Posted so the check runs after focus has settled on the new element; moving from one
        // text box to another therefore keeps the keyboard open, while moving to anything else
        // hides it.
        AddHandler(LostFocusEvent, (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (_keyboard.IsVisible && FocusManager?.GetFocusedElement() is not TextBox)
                HideKeyboard();
        }), RoutingStrategies.Bubble, true);
        Current = this;
        DialogLayer.Current = _dialogs;
        if (shots is null)
        {
            // Shown while StartAsync runs; StartAsync feeds it progress text and replaces it with
            // the login screen at the end.
            _screen.Content = new StartingScreen();
            Opened += async (_, _) =>
            {
                await StartAsync();
            };
            // Kept in a variable so the same delegate can be removed on close; the reload is
            // posted onto the UI thread.
            EventHandler promotions = static (_, _) => Dispatcher.UIThread.Post(AvaloniaGuestScreen.ReloadPictures);
            GuestPromotionSync.Changed += promotions;
            Closed += (_, _) =>
            {
                GuestPromotionSync.Changed -= promotions;
                AvaloniaGuestScreen.Stop();
                _idle?.Dispose();
                _trainingWatch?.Dispose();
            };
        }
        if (shots != null)
        {
            ShowTillStatus();
            ShowLogin();
        }
        if (shots is not null)
        {
            // Far off-screen and out of the taskbar, so the window still renders for captures
            // without being seen.
            Position = new PixelPoint(-5000, 0);
            ShowInTaskbar = false;
            // A restart the pictures ask for (training, restore) is only pictured; the tour goes on.
            TillRestart.Intercept = _ => { };
            Opened += async (_, _) =>
            {
                await ShotsAsync(shots);
            };
        }
    }

    /// <summary>
    /// The fixed tour: types a PIN on the login screen, then, on a counter screen, walks a sale,
    /// payment, quick sale, day end, an order with modifiers, seeded table bills, floor list and
    /// plan, the table menu and four bill dialogs, capturing each step. The fixed delays give
    /// layout and transitions time to finish before every Save.
    /// </summary>
    private async Task ShotsAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        // Lets the first layout and the login screen settle before the first capture.
        await Task.Delay(900);
        var only = Environment.GetEnvironmentVariable("ZALMEVEX_SHOTS_ONLY");
        // ZALMEVEX_SHOTS_ONLY runs only the named sequence type and skips the fixed tour.
        if (!string.IsNullOrEmpty(only))
        {
            await SequencesAsync(folder, only);
            Close();
            return;
        }
        Save(folder, "avalonia-0-login");
        if (_screen.Content is LoginScreen login)
        {
            // Four ones and Return are fed straight into the login screen's key handler, as if
            // typed.
            var pin = new[] { Key.D1, Key.D1, Key.D1, Key.D1, Key.Return };
            foreach (var key in pin)
            {
                login.OnKey(key, KeyModifiers.None);
                await Task.Delay(50);
            }
        }
        await Task.Delay(800);
        Save(folder, "avalonia-0-home");
        // A restaurant till lands on the floor; switching to the counter screen lets the retail
        // part of the tour run.
        if (_screen.Content is FloorScreen)
        {
            await ShowCounterAsync(new Core.Ports.UserInfo(1, "marko", "Марко", false, false));
        }
        if (_screen.Content is RetailScreen retail)
        {
            await Task.Delay(700);
            await retail.TypeAsync("38600000101");
            await Task.Delay(400);
            // Not awaited yet: typing 301 opens a quantity dialog that is captured and answered
            // with 3 and Return before the typing task is awaited.
            var typing = retail.TypeAsync("301");
            await Task.Delay(500);
            Save(folder, "avalonia-1-quantity");
            _dialogs.OnKey(Key.D3);
            _dialogs.OnKey(Key.Return);
            await typing;
            await Task.Delay(400);
            Save(folder, "avalonia-1-counter");
            retail.OnKey(Key.F12, KeyModifiers.None);
            await Task.Delay(500);
            // Enters 1000 in the payment dialog; F12 then confirms it.
            foreach (var pointKey in new[] { Key.D1, Key.D0, Key.D0, Key.D0 })
                _dialogs.OnKey(pointKey);
            await Task.Delay(200);
            Save(folder, "avalonia-1-pay");
            _dialogs.OnKey(Key.F12);
            await Task.Delay(1200);
            Save(folder, "avalonia-1-paid");
            var outlet = _services.GetRequiredService<TerminalSettings>().Id;
            // The quick-sale layout is stored before F3 opens that screen, so its buttons are
            // filled.
            await _services.GetRequiredService<IQuickLayoutStore>().SaveAsync(outlet,
            [
                new(101, "Еспресо", "#6D4C41"), new(103, "Капучино", "#6D4C41"), new(105, "Турско кафе", "#6D4C41"),
                new(203, "Минерална вода", "#00838F"), new(201, "Кока-кола 0.33", "#00838F"),
                new(301, "Скопско 0.5", "#F9A825"), new(302, "Точено пиво 0.3", "#F9A825"),
                new(402, "Бурек", "#E64A19"),
            ]);
            retail.OnKey(Key.F3, KeyModifiers.None);
            await Task.Delay(900);
            if (_screen.Content is QuickSaleScreen quick)
            {
                await quick.TypeAsync("101");
                await quick.TypeAsync("203");
                await Task.Delay(400);
                Save(folder, "avalonia-1-quick-sale");
                quick.OnKey(Key.Escape, KeyModifiers.None);
                await Task.Delay(600);
                Save(folder, "avalonia-1-back");
            }
            // WaitAsync gives up after 900 ms with a TimeoutException while the dialog stays open;
            // ContinueWith reads the exception so it is observed, then the dialog is captured and
            // closed with Escape.
            await DialogLayer.Current.ShowAsync(new DayEndDialog(_services, new Core.Ports.UserInfo(3, "goran", "Горан", true, true)))
                .WaitAsync(TimeSpan.FromMilliseconds(900)).ContinueWith(t => _ = t.Exception, TaskScheduler.Default);
            Save(folder, "avalonia-1-day-end");
            _dialogs.OnKey(Key.Escape);
            var marko = new Core.Ports.UserInfo(1, "marko", "Марко", false, false);
            var bill = await ShowQuickBillAsync(marko);
            await Task.Delay(900);
            var master = _services.GetRequiredService<Core.Ports.IMasterDataStore>();
            foreach (var barcode in new[] { "101", "203", "402" })
            {
                if (await master.FindByCodeAsync(barcode) is { } scanned)
                    await bill.TapAsync(scanned);
            }
            await Task.Delay(400);
            Save(folder, "avalonia-2-order");
            if (await master.FindByCodeAsync("401") is { } special)
            {
                var size = new ModifierGroup(1, "Големина", ModifierKind.Variant, 1, 1, 1,
                [
                    new ModifierOption(1, "Мала", new Money(-6000), null, 1), new ModifierOption(2, "Средна", Money.Zero, null, 2),
                    new ModifierOption(3, "Фамилијарна", new Money(24000), null, 3),
                ]);
                var extras = new ModifierGroup(2, "Додатоци", ModifierKind.Extra, 0, 0, 2,
                [
                    new ModifierOption(11, "Сирење", new Money(3000), null, 1), new ModifierOption(12, "Шунка", new Money(4000), null, 2),
                    new ModifierOption(13, "Маслинки", new Money(2000), null, 3), new ModifierOption(14, "Без лук", Money.Zero, null, 4),
                ]);
                // Shown without awaiting so the open dialog can be captured, then dismissed with
                // Escape.
                _dialogs.ShowAsync(new ModifierDialog(special, [size, extras], 1));
                await Task.Delay(500);
                Save(folder, "avalonia-2-modifiers");
                _dialogs.OnKey(Key.Escape);
            }
            var sales = _services.GetRequiredService<SalesService>();
            var stores = _services.GetRequiredService<IMasterDataStore>();
            var sections = await stores.GetSectionsAsync();
            if (sections.FirstOrDefault() is { } section)
            {
                var tables = await stores.GetTablesAsync(section.Id);
                // Each tuple is deconstructed by position, so covers receives the Guests element;
                // e.g. (2, 2, "301 301 402") opens a bill on the third table and adds three lines,
                // and is skipped when the section has fewer than three tables.
                foreach (var (index, covers, lines) in new (int Table, long Guests, string Barcodes)[]
                {
                    (0, 1, "101 203"), (2, 2, "301 301 402"), (4, 1, "401"),
                })
                {
                    if (index >= tables.Count)
                        continue;
                    var opened = await sales.OpenBillAsync(covers, tables[index].Id, tables[index].Name);
                    await sales.SetGuestsAsync(opened, 2);
                    foreach (var barcode in lines.Split(' '))
                        if (await master.FindByCodeAsync(barcode) is { } product)
                            await sales.AddProductAsync(opened, product, Core.Domain.Quantity.One, covers);
                }
            }
            ShowHome(marko);
            await Task.Delay(1200);
            Save(folder, "avalonia-3-floor");
            if (await stores.GetSectionsAsync() is var areas && areas.FirstOrDefault() is { } floorSection)
            {
                var floorStore = _services.GetRequiredService<Core.Ports.IFloorPlanStore>();
                var floorTables = await floorStore.GetTablesAsync(floorSection.Id);
                for (var index = 0; index < floorTables.Count; index++)
                {
                    // The first six tables form one row of round tables and the rest a second row
                    // of squares; slot restarts at 0 for index 6. For index 7: slot 1, X = 1200 +
                    // 1450 = 2650, Y = 7000, size 900.
                    var left = index < 6;
                    var slot = left ? index : index - 6;
                    await floorStore.SavePlacementAsync(floorTables[index] with
                    {
                        X = 1200 + slot * 1450, Y = left ? 3300 : 7000,
                        Width = left ? 1000 : 900, Height = left ? 1000 : 900,
                        Shape = left ? Core.Ports.TableShape.Round : Core.Ports.TableShape.Square,
                        Rotation = index == 11 ? 45 : 0,
                    });
                }
                await floorStore.SaveObjectAsync(new Core.Ports.FloorObject(Guid.NewGuid(), floorSection.Id, Core.Ports.FloorObjectKind.Shape,
                    5000, 700, 7000, 700, 0, Core.Ports.TableShape.Round, null, "#8D6E63", null));
                await floorStore.SaveObjectAsync(new Core.Ports.FloorObject(Guid.NewGuid(), floorSection.Id, Core.Ports.FloorObjectKind.Shape,
                    5000, 700, 2000, 450, 0, Core.Ports.TableShape.Round, null, "#FFFFFF", "Шанк"));
                var state = _services.GetRequiredService<Core.Ports.ITableStateStore>();
                await state.SetNoteAsync(floorTables[0].Id, "без глутен");
                await state.SetReservationAsync(floorTables[7].Id, "Петровски", "21:30", "");
                // Stored before the next ShowHome, which builds a new floor screen after the
                // change, then captured as the plan.
                await _services.GetRequiredService<Core.Ports.ISettingsStore>().SetAsync("floor.view", "Plan");
            }
            ShowHome(marko);
            await Task.Delay(1200);
            Save(folder, "avalonia-3-plan");
            if (await stores.GetSectionsAsync() is var mapped && mapped.FirstOrDefault() is { } mappedSection
                && await stores.GetTablesAsync(mappedSection.Id) is var tables2 && tables2.FirstOrDefault() is { } openTable)
            {
                // The table menu is started without awaiting, captured, closed with Escape, and
                // only then awaited.
                var holding = new TableActions(_services, _services.GetRequiredService<ITillDialogs>(), marko).HoldAsync(this, openTable.Id, openTable.Name);
                await Task.Delay(500);
                Save(folder, "avalonia-3-table-menu");
                _dialogs.OnKey(Key.Escape);
                await holding;
            }
            if (await _services.GetRequiredService<Core.Ports.IDocumentStore>().GetOpenAsync() is var open
                && open.FirstOrDefault(o => o.OwnerUserId == 2) is { } other)
            {
                var second = await sales.GetRequiredAsync(other.Id);
                var dialogs = _services.GetRequiredService<ITillDialogs>();
                var round = new Core.Ports.RepeatRound(1, second.OpenedAt,
                [
                    ..second.ActiveLines.Select(l => new Core.Ports.RepeatLine(l.Id, l.Name, l.Quantity, l.UnitPrice, true, false, true)),
                ]);
                // Each dialog is started, captured after 600 ms, dismissed with Escape and
                // awaited, so the next one opens only after the previous has finished.
                foreach (var (name, show) in new (string Name, Func<Task> Show)[]
                {
                    ("avalonia-4-another-round", () => dialogs.AnotherRoundAsync(this, second.TableName ?? string.Empty, [round])),
                    ("avalonia-4-split-lines", () => dialogs.SplitLinesAsync(this, second)),
                    ("avalonia-4-split-guests", () => dialogs.SplitGuestsAsync(this, second)),
                    ("avalonia-4-customer", () => dialogs.CustomerAsync(this, marko)),
                })
                {
                    var shown = show();
                    await Task.Delay(600);
                    Save(folder, name);
                    _dialogs.OnKey(Key.Escape);
                    await shown;
                }
            }
        }
        await SequencesAsync(folder, null);
        Close();
    }

    /// <summary>
    /// Finds every concrete IShotSequence type in this assembly by reflection, keeps only the named
    /// one when only is set, creates each through its parameterless constructor and runs them by
    /// ascending Order.
    /// </summary>
    private async Task SequencesAsync(string folder, string? only)
    {
        foreach (var sequence in typeof(MainWindow).Assembly.GetTypes()
            .Where(t => typeof(Shots.IShotSequence).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false })
            .Where(t => only is null || t.Name == only)
            .Select(t => (Shots.IShotSequence)Activator.CreateInstance(t)!).OrderBy(s => s.Order))
        {
            try
            {
                // Every sequence starts from a freshly built home screen, so one sequence's
                // leftovers do not shape the next.
                ShowHome(new Core.Ports.UserInfo(1, "marko", "Марко", false, false));
                await Task.Delay(800);
                await sequence.RunAsync(this, folder);
            }
            catch (Exception error)
            {
                // A failing sequence leaves its exception text in a file named after its type, and
                // the loop goes on with the next sequence.
                File.WriteAllText(Path.Combine(folder, sequence.GetType().Name + "-failed.txt"), error.ToString());
            }
            // Dialogs left open are escaped one at a time, 100 ms apart, until the layer reports
            // none open.
            while (_dialogs.IsOpen)
            {
                _dialogs.OnKey(Key.Escape);
                await Task.Delay(100);
            }
        }
    }

    public void ShowKeyboard(TextBox box)
    {
        // Subscribes only when the target changes, so repeated focus on the same box does not
        // stack handlers.
        if (!ReferenceEquals(_keyboard.Target, box))
            box.DetachedFromVisualTree += BoxLeft;
        _keyboard.Target = box;
        _keyboard.IsVisible = true;
        // Posted at Loaded priority so the measurement runs after layout has placed the now
        // visible keyboard.
        Dispatcher.UIThread.Post(() =>
        {
            var available = _lifted.Bounds.Height - _keyboard.Height;
            var boxY = box.TranslatePoint(new Point(0, 0), _lifted)?.Y ?? 0;
            var boxBottom = boxY + box.Bounds.Height + 12;
            // A box inside a dialog resolves to the dialog's panel, i.e. the control whose visual
            // grandparent is the DialogLayer; its bottom edge then becomes the target that should
            // clear the keyboard.
            var dialog = box.GetVisualAncestors().OfType<Control>().FirstOrDefault(static c => c.GetVisualParent()?.GetVisualParent() is DialogLayer);
            var target = dialog?.TranslatePoint(new Point(0, dialog.Bounds.Height + 12), _lifted)?.Y ?? boxBottom;
            // The target is lifted clear, but not so far that the box's top goes above 8 px; the
            // next line then raises the lift to at least what the box itself needs. Example:
            // available 700 − 300 = 400, box at Y 500, 40 high, gives boxBottom 552, lift min(152,
            // 492) = 152, translateY(-152px).
            var lift = Math.Max(0, Math.Min(target - available, boxY - 8));
            lift = Math.Max(lift, boxBottom - available);
            _lifted.RenderTransform = TransformOperations.Parse($"translateY({-Math.Max(0, lift):0}px)");
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Hides the keyboard when its box leaves the visual tree, so it never keeps typing into a
    /// removed control; it unsubscribes itself either way.
    /// </summary>
    private void BoxLeft(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is TextBox box)
        {
            box.DetachedFromVisualTree -= BoxLeft;
            if (ReferenceEquals(_keyboard.Target, box))
                HideKeyboard();
        }
    }

    public void HideKeyboard()
    {
        _keyboard.IsVisible = false;
        _keyboard.Target = null;
        // Resetting to zero lets the transition slide the content back down.
        _lifted.RenderTransform = TransformOperations.Parse("translateY(0px)");
    }

    /// <summary>
    /// Runs the start-up gates in order: master reachability for a second till, licence terms,
    /// setup, background checks and the training-day check. A failing gate closes the window, or
    /// restarts it for an expired training day. Only after all of them are the watchers, status
    /// bar, guest screen and idle logout attached and the login screen shown; any exception is
    /// logged, shown and closes the window.
    /// </summary>
    private async Task StartAsync()
    {
        try
        {
            var dialogs = _services.GetRequiredService<ITillDialogs>();
            var client = Program.Client;
            if (client is not null && !await WaitForMasterScreen.EnsureReachableAsync(client))
            {
                Close();
                return;
            }
            // Remote support reads this till's settings, which a second till has from its master.
            RemoteSupportBanner.Watch(this);
            if (!await LicenceTermsDialog.EnsureAcceptedAsync(_services))
            {
                Log.Information("Условите не се прифатени; касата не стартува");
                Close();
                return;
            }
            if (!await SetupWizardDialog.EnsureSetUpAsync(_services))
            {
                Log.Information("Поставувањето е прекинато; касата не стартува");
                Close();
                return;
            }
            var starting = _screen.Content as StartingScreen;
            // The checks run on the thread pool; the first callback logs and reports each step,
            // the second posts to the UI thread and refreshes the login warning if the login
            // screen is already showing.
            await Task.Run(() => TillStartup.CheckAsync(_services, Program.Client is not null,
                text => { Log.Information("Start: {Step}", text); starting?.Show(text); },
                () => Dispatcher.UIThread.Post(async () =>
                {
                    if (_screen.Content is LoginScreen login)
                        await login.RefreshWarningAsync();
                })));
            starting?.Show("Уште малку…");
            var training = TrainingEntry.IsOn(_services);
            // An expired training day informs the user, restarts out of training and returns
            // before the login screen is ever shown.
            if (training && TrainingCopy.Expired(_services.GetRequiredService<BusinessDay>(), _services.GetRequiredService<Core.Ports.IClock>()))
            {
                await dialogs.InformAsync(this, "Работниот ден на обуката заврши. Касата ќе работи вистински.");
                TillRestart.Restart(false);
                return;
            }
            await TrainingCopy.NoteEndedAsync(_services, training);
            _trainingWatch = TrainingEntry.Watch(_services, dialogs);
            FiscalDevicePage.ChangeDevice = context => SetupWizardDialog.ChangeDeviceAsync(context.Services);
            FiscalDevicePage.Restart = () => TillRestart.Restart(training);
            // The host is started here only when Program.Background is set.
            if (Program.Background)
                Program.Host!.Start();
            if (Program.Client is not null)
                MasterMaskLayer.Attach(_services.GetRequiredService<MasterPulse>(), dialogs);
            ShowTillStatus();
            TopBarStatus.Attach(_services);
            var clock = _services.GetRequiredService<Core.Ports.IClock>();
            Festive.Watch(() => clock.Now,
                text => { if (_screen.Content is not LoginScreen) Toast(text); });
            await AvaloniaGuestScreen.StartAsync(_services, this);
            // Idle logout gets the current screen through a getter so it always sees the live
            // content; the callback discards the logout task.
            _idle = IdleLogout.Attach(this, _services, () => _screen.Content, () => _ = LogOutIdleAsync());
            ShowLogin();
        }
        catch (Exception error)
        {
            Log.Fatal(error, "galreRo failed to start");
            await _services.GetRequiredService<ITillDialogs>().InformAsync(this, "Стартувањето не успеа:\n\n" + error.Message);
            Close();
        }
    }

    private void ShowTillStatus()
    {
        var settings = _services.GetRequiredService<TerminalSettings>();
        var device = _services.GetRequiredService<Core.Ports.IFiscalDevice>();
        // A stub device is labelled as demo, otherwise the fiscal print queue's name is shown.
        var fiscal = device is Devices.Fiscal.StubFiscalDevice ? "демо" : _services.GetRequiredService<Core.Application.FiscalPrintQueue>().Name;
        // Name fallback: PosName, else Name, else a fixed label for a standalone till.
        _bar.ShowStatus("● " + (settings.PosName.Length > 0 ? settings.PosName : settings.Name.Length > 0 ? settings.Name : "Самостојна каса"),
            "Фискален: " + fiscal);
    }

    /// <summary>
    /// Lets an open order or quick-sale screen leave properly before logging out. Other failures
    /// are logged and the logout still happens; an OperationCanceledException is not caught and
    /// ends the method before the logout.
    /// </summary>
    private async Task LogOutIdleAsync()
    {
        try
        {
            switch (_screen.Content)
            {
                case OrderScreen order: await order.LeaveAsync(); break;
                case OrderKeyboardScreen order: await order.LeaveAsync(); break;
                case QuickSaleScreen quick: await quick.LeaveAsync(); break;
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Log.Error(error, "Idle logout: leaving the screen failed");
        }
        _services.GetRequiredService<LoginService>().Logout();
        ShowLogin();
    }

    public void SaveShot(string folder, string name) => Save(folder, name);

    private void Save(string folder, string name)
    {
        // Renders the whole window at 96 DPI into a bitmap sized from Bounds with the fractional
        // part truncated, then writes it as <name>.png in the folder.
        using var bitmap = new RenderTargetBitmap(new PixelSize((int)Bounds.Width, (int)Bounds.Height), new Vector(96, 96));
        bitmap.Render(this);
        bitmap.Save(Path.Combine(folder, name + ".png"));
    }

    private void ShowLogin()
    {
        _bar.Background = Controls.Ui.Dark;
        _bar.Show("Најава", string.Empty);
        // The idle timer stops, so the login screen itself never times out; ShowHome starts it
        // again.
        _idle?.Stop();
        var login = new LoginScreen(_services);
        // A new login screen is built on every call; the table it picked is passed on so the floor
        // can open it on start.
        login.LoggedIn += user => ShowHome(user, login.PickedTable);
        _screen.Content = login;
    }

    public void ShowHome(Core.Ports.UserInfo user) => ShowHome(user, null);

    /// <summary>
    /// A non-restaurant till goes straight to the counter screen. A restaurant till builds a floor
    /// screen whose events open order screens, administration or the login screen. The order mode
    /// starts from the terminal setting and is then replaced by the user's stored mode.
    /// </summary>
    private void ShowHome(Core.Ports.UserInfo user, PickedTable? picked)
    {
        _idle?.Start();
        if (!_services.GetRequiredService<TerminalSettings>().IsRestaurant)
        {
            ShowCounter(user);
            return;
        }
        _keyboardOrders = string.Equals(_services.GetRequiredService<TerminalSettings>().DefaultScreenMode, "Keyboard", StringComparison.OrdinalIgnoreCase);
        var floor = new FloorScreen(_services, user) { OpenOnStart = picked };
        floor.ShowMode(_keyboardOrders);
        floor.ModeAsked += () =>
        {
            _keyboardOrders = !_keyboardOrders;
            floor.ShowMode(_keyboardOrders);
            ScreenModePreference.SaveAsync(_services.GetRequiredService<Core.Ports.ISettingsStore>(), user.Id, _keyboardOrders);
        };
        ReadOwnModeAsync(floor, user);
        floor.LoggedOut += ShowLogin;
        floor.AdministrationAsked += () => _ = OpenAdministrationAsync(user, () => Show(floor, "Маси", user.DisplayName));
        floor.OrderOpened += (document, release) =>
        {
            // Releases the document before the floor screen is shown again.
            void back()
            {
                release();
                Show(floor, "Маси", user.DisplayName);
            }
            Control screen;
            if (_keyboardOrders)
            {
                var keyed = new OrderKeyboardScreen(_services, user, document);
                keyed.Done += back;
                screen = keyed;
            }
            else
            {
                var touch = new OrderScreen(_services, user, document);
                touch.Done += back;
                screen = touch;
            }
            // A document without a table gets the quick-sale title; otherwise the table name, or a
            // generic table label when it is null.
            Show(screen, document.TableId is null ? "Брза продажба" : document.TableName ?? "Маса", user.DisplayName);
        };
        Show(floor, "Маси", user.DisplayName);
    }

    private async Task ReadOwnModeAsync(FloorScreen floor, Core.Ports.UserInfo user)
    {
        // The current mode is passed as the default, and any stored value other than "Keyboard" is
        // read as touch.
        var mode = await ScreenModePreference.ReadAsync(
            _services.GetRequiredService<Core.Ports.ISettingsStore>(), user.Id, _keyboardOrders ? "Keyboard" : "Touch");
        _keyboardOrders = mode == "Keyboard";
        floor.ShowMode(_keyboardOrders);
    }

    /// <summary>
    /// Returns the screen so the tour can tap products into the bill.
    /// </summary>
    private async Task<OrderScreen> ShowQuickBillAsync(Core.Ports.UserInfo user)
    {
        var bill = await _services.GetRequiredService<SalesService>().OpenQuickBillAsync(user.Id);
        var screen = new OrderScreen(_services, user, bill);
        screen.Done += () => ShowHome(user);
        Show(screen, "Брза продажба", user.DisplayName);
        return screen;
    }

    public void ShowCounter(Core.Ports.UserInfo user)
        => _ = ShowCounterAsync(user);

    private async Task ShowCounterAsync(Core.Ports.UserInfo user)
    {
        _idle?.Start();
        // RetailHome receives ShowLogin, which it can call to go back to the login screen.
        var (screen, title) = await RetailHome.CreateAsync(_services, user, ShowLogin);
        Show(screen, title, user.DisplayName);
    }

    public async Task OpenAdministrationAsync(Core.Ports.UserInfo user, Action back)
    {
        // Without PIN-free administration a supervisor must confirm; a null result leaves the
        // current screen unchanged.
        if (!_services.GetRequiredService<LoginService>().CanEnterAdministrationWithoutPin()
            && await _services.GetRequiredService<ITillDialogs>().SupervisorAsync(this, null, "Потврди со ПИН на супервизор") is null)
            return;
        var screen = new AdminScreen(_services, user);
        screen.Done += back;
        Show(screen, "Администрација", user.DisplayName);
    }

    /// <summary>
    /// Timeline: opacity goes to 1 right away; after 3.5 s it goes to 0 (a 250 ms fade); 300 ms
    /// later the toast is hidden. A new toast disposes whichever step is pending, so an earlier
    /// timer never cuts the new message short. Blank messages are ignored.
    /// </summary>
    public void Toast(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;
        _toastText.Text = message;
        _toast.IsVisible = true;
        _toast.Opacity = 1;
        _toastTimer?.Dispose();
        _toastTimer = DispatcherTimer.RunOnce(() =>
        {
            _toast.Opacity = 0;
            _toastTimer = DispatcherTimer.RunOnce(() => _toast.IsVisible = false, TimeSpan.FromMilliseconds(300));
        }, TimeSpan.FromSeconds(3.5));
    }

    /// <summary>
    /// Still reports the text while the toast fades, because the opacity stays above zero until the
    /// fade ends.
    /// </summary>
    internal string? ToastShowing => _toast.Opacity > 0 ? _toastText.Text : null;

    public void Show(Control screen, string title, string user = "")
    {
        _bar.Show(title, user);
        _screen.Content = screen;
    }

    /// <summary>
    /// F11 goes to the screen first, unless a dialog is open; otherwise it toggles full screen only
    /// in windowed mode, and it is always marked handled. Keys pass through untouched while a
    /// ComboBox drop-down is open. Escape closes the on-screen keyboard until physical typing has
    /// been seen. An open dialog takes every key; otherwise an IKeyed screen gets the chance.
    /// </summary>
    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11)
        {
            if (_dialogs.IsOpen || _screen.Content is not IKeyed keyed || !keyed.OnKey(e.Key, e.KeyModifiers))
            {
                if (!_dialogs.IsOpen && Environment.GetEnvironmentVariable("ZALMEVEX_WINDOWED") == "1")
                    WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
            }
            e.Handled = true;
            return;
        }
        // Returning without handling leaves the key to the open drop-down, so arrows and Return
        // choose an item instead of driving the screen.
        if (FocusManager?.GetFocusedElement() as Control is { } focused
            && (focused.FindAncestorOfType<ComboBox>(true) ?? focused.FindLogicalAncestorOfType<ComboBox>(true)) is { IsDropDownOpen: true })
            return;

        // The manual opens for the current screen, but not on the login screen or over a dialog.
        if (e.Key == Key.F1 && !_dialogs.IsOpen && _screen.Content is not LoginScreen)
        {
            ManualPage.ShowForScreenAsync(_screen.Content);
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Escape)
            _realKeyboard = true;
        if (e.Key == Key.Escape && _keyboard.IsVisible && !_realKeyboard)
        {
            HideKeyboard();
            e.Handled = true;
            return;
        }
        if (_dialogs.IsOpen)
        {
            e.Handled = _dialogs.OnKey(e.Key);
            return;
        }
        if (_screen.Content is IKeyed screen && screen.OnKey(e.Key, e.KeyModifiers))
            e.Handled = true;
    }
}
