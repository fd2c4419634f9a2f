/*
 * Builds the local admin menu as a three-row grid: a header with tab buttons plus manual and close
 * tiles, a scrolling page of large tiles, and a footer holding the exit tile. Tabs and tiles come
 * from the static Tabs table. Every tile click, including manual and exit, goes through OpenAsync.
 * OpenAsync looks up a static method marked with AdminEntryAttribute by key and invokes it with
 * the shared AdminContext. Once the screen is attached to the visual tree, tiles are adjusted for
 * client tills, licence presence and station availability, and the training tile is relabelled at
 * construction and after each OpenAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>
/// Локалното Admin мени, како мрежа од големи плочи распоредени по јазичиња. Ги собира
/// административните екрани на едно место. Секој екран се наоѓа преку атрибутот AdminEntryAttribute.
/// </summary>
public sealed class AdminScreen : Grid, IKeyed
{
    /// <summary>
    /// Tabs in display order; each item is a key, a label and a flag that hides the item when the
    /// terminal is not a restaurant. The constructor renames the tab at index 2 for non-restaurant
    /// terminals, so reordering tabs changes which one is renamed. Keys other than the heading key
    /// become _buttons keys, so a repeated key leaves only its last tile reachable by key.
    /// </summary>
    private static readonly (string Tab, (string Key, string Label, bool Frame)[] Items)[] Tabs =
    {
        ("Денес", new[] {
            ("dayEnd", "Дневен извештај", false),
            ("settlement", "Раздолжување", false),
            ("reports", "Извештаи", false),
            ("soldOut", "Нема денес (86)", true),
            ("messages", "Пораки за денес", false),
            ("clock", "Работно време", false),
            ("#", "Фискален апарат", false),
            ("fiscalClock", "Датум и час", false),
            ("serviceMoney", "Службени пари", false),
            ("periodicDate", "Периодичен по датум", false),
            ("periodicZ", "Периодичен по Z", false),
        }),
        ("Артикли и залиха", new[] {
            ("products", "Артикли", false),
            ("quickLayout", "Брза продажба", false),
            ("happyHour", "Среќен час", false),
            ("writeOff", "Кало-растур", false),
            ("stockTake", "Попис", false),
        }),
        ("Сала и персонал", new[] {
            ("tables", "Маси", true),
            ("service", "Сметка за маса и смена", true),
            ("staff", "Корисници", false),
            ("phones", "Мобилни телефони/Таблети", false),
        }),
        ("Уреди", new[] {
            ("fiscal", "Фискален апарат", false),
            ("printer", "Печатач на маркери (POS принтер)", false),
            ("stations", "Станици и печатачи", true),
            ("guestScreen", "Екран за гостинот", false),
            ("invoices", "Фактури", false),
            ("secondTill", "Додај каса", false),
        }),
        ("Систем", new[] {
            ("stratus", "Stratus", false),
            ("erp", "Надворешен систем", false),
            ("licence", "Лиценца", false),
            ("general", "Општи поставки", false),
            ("update", "Ажурирање", false),
            ("backup", "Резервна копија", false),
            ("diagnostics", "Дијагностика", false),
            ("training", "Обука", false),
            ("remoteSupport", "Далечинска поддршка", false),
        }),
    };

    /// <summary>
    /// Овие треба да се вршат на главната каса, па на клиентот се оневозможуваат.
    /// </summary>
    private static readonly HashSet<string> MasterOnly = new()
    {
        "stratus", "erp", "phones", "secondTill", "backup", "training", "remoteSupport",
    };

    /// <summary>Заглавието на група копчиња. Не e копче, туку етикета во сопствена страна.</summary>
    private const string Heading = "#";

    /// <summary>
    /// Filled on first access to Entries and shared by all instances. The scan covers every type in
    /// this assembly. ToDictionary throws if two methods carry the same key, and that exception
    /// surfaces inside OpenAsync's try block.
    /// </summary>
    private static Dictionary<string, MethodInfo>? _entries;

    /// <summary>
    /// Административните екрани, пронајдени преку атрибутот AdminEntryAttribute.
    /// </summary>
    private static Dictionary<string, MethodInfo> Entries => _entries ??=
        typeof(AdminScreen).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Select(m => (Method: m, Entry: m.GetCustomAttribute<AdminEntryAttribute>()))
            .Where(x => x.Entry is not null)
            .ToDictionary(x => x.Entry!.Key, x => x.Method);

    /// <summary>
    /// Built once per screen and passed as the only argument to every admin entry method.
    /// </summary>
    private readonly AdminContext _context;
    private readonly Grid _tabStrip = new();
    private readonly ContentControl _page = new() { Margin = new Thickness(20) };
    /// <summary>
    /// _tabButtons and _pages are parallel lists: index t in both belongs to tab t.
    /// </summary>
    private readonly List<Tap> _tabButtons = new();
    private readonly List<ScrollViewer> _pages = new();
    /// <summary>
    /// Lets later code relabel, disable or hide a tile by its key; heading items never enter it.
    /// </summary>
    private readonly Dictionary<string, Tap> _buttons = new();

    /// <summary>
    /// Raised by the close tile and by Escape in OnKey.
    /// </summary>
    public event Action? Done;

    public AdminScreen(IServiceProvider services, UserInfo user)
    {
        _context = new AdminContext(services, user, services.GetRequiredService<ITillDialogs>());
        // Read once, so the set of visible tiles and the tab name are fixed for the life of this
        // screen.
        bool restaurant = services.GetRequiredService<TerminalSettings>().IsRestaurant;

        Background = Ui.Page;
        RowDefinitions = new RowDefinitions("Auto,*,Auto");

        var header = new DockPanel
        {
            Background = Ui.White,
            Margin = new Thickness(0, 0, 0, 1),
        };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(12, 10) };
        var manual = new Tap("Упатство") { Width = 180, Height = 52 };
        // The returned task is discarded; OpenAsync catches entry exceptions itself. "manual" has
        // no tile, so if no entry exists the message shows the raw key.
        manual.Click += (_, _) => OpenAsync("manual");
        var close = new Tap("Затвори", hint: "Esc", kind: TapKind.Accent) { Width = 190, Height = 52 };
        close.Click += (_, _) => Done?.Invoke();
        actions.Children.Add(manual);
        actions.Children.Add(close);
        // Docked right before the tab strip is added, so the strip, as the last child, takes the
        // remaining width.
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);
        header.Children.Add(new Border { Padding = new Thickness(12, 10), Child = _tabStrip });
        Children.Add(header);

        Grid.SetRow(_page, 1);
        Children.Add(_page);

        // Излезот од програмата е одвоен од менито, за да не се притисне случајно.
        var exit = new Tap("Излез од програмата", kind: TapKind.Danger) { Width = 240, Height = 52, HorizontalAlignment = HorizontalAlignment.Right };
        // Routed through OpenAsync, so it is ignored while a dialog layer is open.
        exit.Click += (_, _) => OpenAsync("exit");
        var footer = new Border
        {
            Background = Ui.White,
            BorderBrush = Ui.Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 10),
            Child = exit,
        };
        Grid.SetRow(footer, 2);
        Children.Add(footer);

        for (int t = 0; t < Tabs.Length; t++)
        {
            (string tab, (string Key, string Label, bool)[] items) = Tabs[t];
            // Copied to a local so each click handler captures its own tab index, not the shared
            // loop variable.
            int index = t;

            var button = new Tap(t == 2 && !restaurant ? "Персонал" : tab, fontSize: 15) { Height = 52, Margin = new Thickness(0, 0, 8, 0) };
            button.Click += (_, _) => ShowTab(index);
            // One star column per tab, so the buttons share the strip width equally.
            _tabStrip.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(button, t);
            _tabStrip.Children.Add(button);
            _tabButtons.Add(button);

            var grid = new StackPanel();
            // Current row for tiles; a heading replaces it, so later tiles flow under that
            // heading.
            var reportRow = new WrapPanel();
            grid.Children.Add(reportRow);

            foreach ((string key, string label, bool frame) in items)
            {
                // Restaurant-only items, for example tables, are skipped entirely, so they never
                // appear in _buttons.
                if (frame && !restaurant)
                {
                    continue;
                }

                if (key == Heading)
                {
                    grid.Children.Add(new TextBlock
                    {
                        Text = label, FontSize = 18, FontWeight = FontWeight.Bold,
                        Foreground = Ui.Ink, Margin = new Thickness(0, 10, 0, 10),
                    });
                    reportRow = new WrapPanel();
                    grid.Children.Add(reportRow);
                    continue;
                }

                // Daily report and reports tiles are accented, diagnostics uses the info style,
                // and every other tile is normal.
                var box = new Tap(label, kind: key is "dayEnd" or "reports" ? TapKind.Accent
                    : key == "diagnostics" ? TapKind.Info : TapKind.Normal, fontSize: 17)
                {
                    Width = 250,
                    Height = 110,
                    Margin = new Thickness(0, 0, 14, 14),
                };
                box.Click += (_, _) => OpenAsync(key);
                _buttons[key] = box;
                reportRow.Children.Add(box);
            }

            // Wrapped in a ScrollViewer so long tabs scroll; its position in _pages matches the
            // tab index.
            _pages.Add(new ScrollViewer { Content = grid });
        }

        // Must run after the tiles exist, because it finds the training tile through _buttons.
        ShowTraining();
        ShowTab(0);
        // The availability checks are asynchronous, so they run on attach instead of blocking
        // construction.
        AttachedToVisualTree += async (_, _) => await ShowWhatThisTillHasAsync();
    }

    private void ShowTab(int index)
    {
        for (int t = 0; t < _tabButtons.Count; t++)
        {
            // Exactly one tab button, the selected one, is accented; index must be within _pages.
            _tabButtons[t].Kind = t == index ? TapKind.Accent : TapKind.Normal;
        }
        _page.Content = _pages[index];
    }

    /// <summary>Копчето за обука покажува дали обуката е вклучена.</summary>
    private void ShowTraining()
    {
        // Does nothing when the training tile is absent.
        if (_buttons.TryGetValue("training", out var training))
        {
            // A missing TillOptions service counts as training off.
            bool active = _context.Services.GetService<TillOptions>() is { Training: true };
            training.Label = active ? "Заврши обука" : "Обука";
            training.Kind = active ? TapKind.Danger : TapKind.Normal;
        }
    }

    /// <summary>
    /// Што е достапно на ОВАА каса: на клиентот се оневозможуваат копчињата што се само за главната
    /// каса, лиценцата се прикажува само ако постои, а станиците се означуваат кога не се достапни.
    /// </summary>
    private async Task ShowWhatThisTillHasAsync()
    {
        // Master-only tiles stay visible but are disabled, with a suffix added to the label.
        if (_context.IsClient)
        {
            foreach (string entry in MasterOnly)
            {
                if (_buttons.TryGetValue(entry, out var tap))
                {
                    tap.Enabled = false;
                    tap.Label += "\n(на главната каса)";
                }
            }
        }

        if (_buttons.TryGetValue("licence", out var licence))
        {
            // Shown only when the desktop licence gate service is registered.
            licence.IsVisible = _context.Services.GetService<ZalmeVex.Core.Licensing.DesktopLicenceGate>() is not null;
        }

        Tap? stationsButton;
        // Short-circuits, so availability is resolved only when the stations tile exists, which
        // means restaurant terminals only.
        if (_buttons.TryGetValue("stations", out stationsButton)
            && await StationAvailability.ResolveAsync(_context.Services) == ZalmeVex.Core.Application.StationSource.Local)
        {
            stationsButton!.Label = "Станици и печатачи\n(не е во бесплатната верзија)";
            // The tile is dimmed but stays clickable.
            stationsButton!.Opacity = 0.55;
        }

        // Runs last, after all tile adjustments.
        await StratusMigrationOffer.OfferAsync(_context);
    }

    /// <summary>
    /// Го отвора административниот екран за копчето <paramref name="key"/>, пронајден преку
    /// AdminEntryAttribute. Грешките се запишуваат и се покажуваат на продавачот.
    /// </summary>
    public async Task OpenAsync(string key)
    {
        DialogLayer? layer = DialogLayer.Current;
        // Returns when a dialog is already open, so a second click cannot stack another screen;
        // with no current layer it proceeds.
        if (layer?.IsOpen ?? false) return;

        // На клиентот овие екрани не се отвораат.
        if (MasterOnly.Contains(key) && _context.IsClient)
        {
            return;
        }

        try
        {
            // Static methods are invoked with a null target. A key counts as handled only when a
            // method is found and its result is a Task; otherwise the not-yet-available message is
            // shown.
            if (Entries.TryGetValue(key, out MethodInfo? open)
                && open.Invoke(null, new object?[] { _context }) is Task done)
            {
                await done;
            }
            else
            {
                // Uses the tile label when a tile exists, otherwise the raw key.
                string name = _buttons.TryGetValue(key, out Tap? tap) ? tap.Label : key;
                await _context.Dialogs.InformAsync(this, $"„{name}“ уште не е пренесено во новата каса.");
            }
        }
        catch (Exception ex)
        {
            // Reflection wraps synchronous exceptions in TargetInvocationException, so the inner
            // one is unwrapped; faults from the awaited task arrive unwrapped.
            Exception cause = ex is TargetInvocationException { InnerException: { } root } ? root : ex;
            // ObjectDisposedException derives from InvalidOperationException, so it is excluded
            // here and logged as an error; other invalid-operation refusals are logged only as
            // warnings.
            if (cause is InvalidOperationException and not ObjectDisposedException)
            {
                Log.Warning(cause, "Администрација „{Entry}“ refused", key);
            }
            else
            {
                Log.Error(cause, "Администрација „{Entry}“ failed", key);
            }
            // The cause's message is shown to the user whichever way it was logged.
            await _context.Dialogs.InformAsync(this, cause.Message);
        }

        // Екранот може да ја вклучи или исклучи обуката, па копчето се освежува.
        ShowTraining();
    }

    /// <summary>
    /// Only Escape is handled, regardless of modifiers; it returns true so the caller stops
    /// routing, and every other key returns false.
    /// </summary>
    public bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        if (key == Key.Escape)
        {
            Done?.Invoke();
            return true;
        }
        return false;
    }
}
