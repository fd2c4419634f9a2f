/*
 * Builds a phone dashboard by hand on a Blazor render tree, with three tabs of owner figures that
 * come from OwnerDashboard. Only the active tab's data is fetched: LoadAsync fills one of three
 * nullable snapshot fields, and each Render method shows a spinner while its field is still null.
 * Data is reloaded on a tab switch, on the FloorSignal Changed event and every 60 seconds from a
 * timer; the last two go through InvokeAsync and then call StateHasChanged themselves. Adding and
 * removing day messages is the only write, and both are refused for remote sessions. Dispose
 * unhooks the event and stops the timer.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Reports;

namespace ZalmeVex.Web.Components;

// Портал за шефот, на телефон - „Oksipulse". Еден поглед во секое
// време од денот: прометот, кој е на работа, што чека во кујна, контрола и
// последните 7 дена. Само за читање, освен пораките за денот.
public sealed class Dashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only to look up PulseAccess on demand, so the component still works when no PulseAccess
    /// is registered.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private FloorSignal Signal { get; set; } = default!;
    [Inject] private OwnerDashboard Owner { get; set; } = default!;
    [Inject] private PhoneSession Session { get; set; } = default!;

    /// <summary>
    /// Looked up again on every access. GetService returns null when the type isn't registered, and
    /// the as cast gives null on a type mismatch; either way RenderMore leaves out the Oksipulse
    /// section.
    /// </summary>
    private PulseAccess? Pulse => Services.GetService(typeof(PulseAccess)) as PulseAccess;

    /// <summary>
    /// Picks both the snapshot that LoadAsync fetches and the body that BuildRenderTree draws; the
    /// dashboard opens on Today.
    /// </summary>
    private enum Tab { Today, People, More }
    private Tab _tab = Tab.Today;

    /// <summary>
    /// The snapshots load lazily, one per tab, and a tab switch does not clear them. A null means
    /// never loaded and draws a spinner. A non-null value can be the previous load, still on screen
    /// while a new one is awaited.
    /// </summary>
    private DashboardToday? _today;
    private DashboardPeople? _people;
    private DashboardMore? _more;
    /// <summary>
    /// Bound through the change event, not input, so the field updates when the box commits (blur
    /// or Enter), not on each keystroke.
    /// </summary>
    private string _newMessage = string.Empty;

    /// <summary>
    /// Fires on a thread-pool thread, which is why its callback goes through OnChanged and
    /// InvokeAsync instead of touching component state directly.
    /// </summary>
    private System.Threading.Timer? _clock;

    /// <summary>
    /// Sequence numbers are fixed by hand and must stay unique and stable for diffing. The header
    /// uses 0–22, the tab bodies share 23–273 (Today 23–129, People 130–192, More 193–273) and the
    /// footer uses 274–294. New elements need numbers that don't clash with these ranges.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "top");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "title");
        // With no signed-in user, User is null and AddContent renders nothing, so the header shows
        // only the separators.
        builder.AddContent(4, Session.User?.DisplayName);
        builder.AddContent(5, " ");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "sub");
        builder.AddMarkupContent(8, "· ");
        // ?? binds tighter than ?:, so a missing user counts as not supervisor and gets an empty
        // label.
        builder.AddContent(9, Session.User?.IsSupervisor ?? false ? "супервизор" : "");
        builder.AddContent(10, Session.IsRemote ? " · Оксипулс" : "");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n    ");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "sub");
        // Owner.Now supplies the clock, and the mk-MK culture gives Macedonian day abbreviations,
        // e.g. a Monday at 14:05 on 3 March shows as the Macedonian short day name followed by "
        // 3.3. · 14:05".
        builder.AddContent(14, Owner.Now.ToString("ddd d.M. · HH:mm", new CultureInfo("mk-MK")));
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n    ");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "link");
        // EventCallback.Factory re-renders this component once LogOut returns.
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Session.LogOut));
        builder.AddMarkupContent(19, "Одјава");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n\r\n");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "body dash");
        // Only the active tab's body is rendered. The other tabs' snapshots stay in memory but
        // don't appear.
        switch (_tab)
        {
            case Tab.Today: RenderToday(builder); break;
            case Tab.People: RenderPeople(builder); break;
            case Tab.More: RenderMore(builder); break;
        }
        builder.CloseElement();
        builder.AddMarkupContent(274, "\r\n\r\n");

        builder.OpenElement(275, "div");
        builder.AddAttribute(276, "class", "dashfoot");
        builder.OpenElement(277, "button");
        builder.AddAttribute(278, "class", _tab == Tab.Today ? "on" : "");
        // ShowAsync returns a Task, so Blazor renders once while the load is awaited and again
        // after it completes. The "on" class marks the active tab.
        builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowAsync(Tab.Today)));
        builder.AddMarkupContent(280, "Денес");
        builder.CloseElement();
        builder.AddMarkupContent(281, "\r\n    ");
        builder.OpenElement(282, "button");
        builder.AddAttribute(283, "class", _tab == Tab.People ? "on" : "");
        builder.AddAttribute(284, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowAsync(Tab.People)));
        builder.AddMarkupContent(285, "Луѓе");
        builder.CloseElement();
        builder.AddMarkupContent(286, "\r\n    ");
        builder.OpenElement(287, "button");
        // This button never gets the "on" class because it leaves the dashboard through ToFloor
        // instead of switching a tab.
        builder.AddAttribute(288, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToFloor));
        builder.AddMarkupContent(289, "Сала");
        builder.CloseElement();
        builder.AddMarkupContent(290, "\r\n    ");
        builder.OpenElement(291, "button");
        builder.AddAttribute(292, "class", _tab == Tab.More ? "on" : "");
        builder.AddAttribute(293, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowAsync(Tab.More)));
        builder.AddMarkupContent(294, "Повеќе");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderToday(RenderTreeBuilder builder)
    {
        // A spinner fills the body until TodayAsync has returned at least once.
        var today = _today;
        if (today is null)
        {
            builder.AddMarkupContent(23, "<div class=\"centre\" style=\"min-height:40vh\"><div class=\"spinner\"></div></div>");
            return;
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "big");
        builder.AddMarkupContent(26, "<div class=\"lbl\">Промет денес</div>\r\n            ");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "amt");
        builder.AddContent(29, Den(today.Turnover));
        builder.CloseElement();
        if (today.LastWeekToNow is { } lastWeek)
        {
            // An equal total counts as up, so no change shows an up arrow with 0 %.
            bool up = today.Turnover.Minor >= lastWeek.Minor;
            // Computed in decimal with Math.Round's default to-even rounding. Today 12 000 against
            // 10 000 gives 100·2 000/10 000 = 20, shown as ▲ 20; today 8 000 gives −20, shown as ▼
            // 20 through Math.Abs. A last-week total of zero skips the division and shows 0.
            int percent = lastWeek.Minor != 0L
                ? (int)Math.Round(100m * (today.Turnover.Minor - lastWeek.Minor) / lastWeek.Minor)
                : 0;
            builder.OpenElement(30, "div");
            // Adding "dn" switches the comparison line to its falling style; a rise keeps the
            // plain "cmp" class.
            builder.AddAttribute(31, "class", "cmp " + (up ? "" : "dn"));
            builder.AddContent(32, up ? "▲" : "▼");
            builder.AddContent(33, " ");
            builder.AddContent(34, Math.Abs(percent));
            builder.AddMarkupContent(35, " % од истиот ден минатата недела до овој час (");
            builder.AddContent(36, Den(lastWeek));
            builder.AddContent(37, ")");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(38, "<div class=\"cmp mute\">нема податоци за истиот ден минатата недела</div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n        ");

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "split");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "big");
        builder.AddMarkupContent(44, "<div class=\"lbl\">Готовина</div>");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "amt s");
        builder.AddContent(47, Den(today.Cash));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\r\n            ");
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "big");
        builder.AddMarkupContent(51, "<div class=\"lbl\">Картичка</div>");
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "amt s");
        builder.AddContent(54, Den(today.Card));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\r\n        ");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "split");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "big");
        builder.AddMarkupContent(60, "<div class=\"lbl\">Сметки</div>");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "amt s");
        builder.AddContent(63, today.Bills);
        builder.CloseElement();
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "lbl");
        builder.AddMarkupContent(66, "просек ");
        builder.AddContent(67, Den(today.Average));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(68, "\r\n            ");
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "big");
        builder.AddMarkupContent(71, "<div class=\"lbl\">Попусти · сторно</div>");
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "amt s");
        builder.AddContent(74, Den(today.Discounts));
        builder.AddMarkupContent(75, " · ");
        builder.AddContent(76, today.Voids);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(77, "<div class=\"sec\">По часови <span>денес / минатата недела</span></div>\r\n        ");
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "bars");
        // The scale is the larger peak of the two series, so today's and last week's bars share
        // one axis. DefaultIfEmpty lets Max work on empty lists, and the floor of 1 keeps the
        // later division defined when everything is zero. Example: peaks of 30 000 and 40 000 give
        // top = 40 000, and an hour with 10 000 draws at 25 %.
        long top = Math.Max(1L, Math.Max(
            today.ByHour.Select(b => b.Total.Minor).DefaultIfEmpty(0L).Max(),
            today.ByHourLastWeek.Select(b => b.Total.Minor).DefaultIfEmpty(0L).Max()));
        // The union of hours from both series, ascending and without duplicates, so an hour that
        // only had sales last week still gets a column, with a zero-height bar for today.
        var hours = today.ByHour.Select(b => b.Hour)
            .Concat(today.ByHourLastWeek.Select(b => b.Hour))
            .Distinct()
            .OrderBy(h => h)
            .ToList();
        foreach (var hour in hours)
        {
            // A missing hour reads as 0. If a series held the same hour twice, only the first
            // entry would count.
            long current = today.ByHour.FirstOrDefault(b => b.Hour == hour)?.Total.Minor ?? 0L;
            long previous = today.ByHourLastWeek.FirstOrDefault(b => b.Hour == hour)?.Total.Minor ?? 0L;

            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "col");
            builder.OpenElement(82, "i");
            builder.AddAttribute(83, "class", "last");
            // Long integer division truncates, so heights are whole percentages from 0 to 100; 9
            // 999 of 40 000 gives 24 %.
            builder.AddAttribute(84, "style", "height:" + (100L * previous / top) + "%");
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n                    ");
            builder.OpenElement(86, "i");
            // Today's bar for the current hour of Owner.Now gets the "now" class; last week's bars
            // never do.
            builder.AddAttribute(87, "class", hour == Owner.Now.Hour ? "now" : "");
            builder.AddAttribute(88, "style", "height:" + (100L * current / top) + "%");
            builder.CloseElement();
            builder.AddMarkupContent(89, "\r\n                    ");
            builder.OpenElement(90, "span");
            builder.AddContent(91, hour);
            builder.CloseElement();
            builder.CloseElement();
        }
        // Shown only when both series are empty; an hour sold last week alone is enough to draw
        // columns.
        if (hours.Count == 0)
            builder.AddMarkupContent(92, "<div class=\"mute\">Уште нема наплатени сметки денес.</div>");
        builder.CloseElement();

        builder.AddMarkupContent(93, "<div class=\"sec\">Сега во локалот</div>\r\n        ");
        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "tbl");
        builder.OpenElement(96, "div");
        builder.OpenElement(97, "span");
        builder.AddAttribute(98, "class", "n");
        builder.AddContent(99, today.OpenTables);
        builder.AddContent(100, " ");
        builder.AddContent(101, today.OpenTables == 1 ? "маса" : "маси");
        builder.CloseElement();
        builder.OpenElement(102, "span");
        builder.AddAttribute(103, "class", "m");
        builder.AddMarkupContent(104, "отворени · ");
        builder.AddContent(105, Den(today.OnTables));
        builder.AddMarkupContent(106, " на масите");
        builder.CloseElement();
        if (today.Longest is { } longest)
        {
            builder.OpenElement(107, "span");
            // The longest-open table turns amber at 45 minutes or more. The minutes shown are
            // truncated, so 44.9 minutes shows 44 with no amber.
            builder.AddAttribute(108, "class", "r pill " + (longest.Age.TotalMinutes >= 45d ? "amb" : ""));
            builder.AddContent(109, longest.TableName);
            builder.AddMarkupContent(110, " · ");
            builder.AddContent(111, (int)longest.Age.TotalMinutes);
            builder.AddMarkupContent(112, "′");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(113, "\r\n            ");

        builder.OpenElement(114, "div");
        builder.AddMarkupContent(115, "<span class=\"n\">Кујна</span>");
        builder.OpenElement(116, "span");
        builder.AddAttribute(117, "class", "m");
        // With nothing waiting the text doesn't mention the oldest age. Otherwise it shows the
        // count and the oldest wait in minutes.
        builder.AddContent(118, today.KitchenWaiting == 0
            ? "нема нарачки што чекаат"
            : $"{today.KitchenWaiting} нарачки чекаат, најстара {today.KitchenOldestMinutes}′");
        builder.CloseElement();
        builder.AddMarkupContent(119, "\r\n                ");
        builder.OpenElement(120, "span");
        // The red or green status depends only on KitchenOldestMinutes, with red at 15 or more,
        // and not on the waiting count.
        builder.AddAttribute(121, "class", "r pill " + (today.KitchenOldestMinutes >= 15 ? "red" : "grn"));
        builder.AddContent(122, today.KitchenOldestMinutes >= 15 ? "доцни" : "во ред");
        builder.CloseElement();
        builder.CloseElement();

        // The slip row appears only when at least one table is listed, and the table names are
        // joined with commas.
        if (today.FailedSlipTables.Count > 0)
        {
            builder.OpenElement(123, "div");
            builder.AddMarkupContent(124, "<span class=\"n\">Слип</span>");
            builder.OpenElement(125, "span");
            builder.AddAttribute(126, "class", "m");
            builder.AddContent(127, string.Join(", ", today.FailedSlipTables));
            builder.AddMarkupContent(128, " — не е испечатен");
            builder.CloseElement();
            builder.AddMarkupContent(129, "<span class=\"r pill red\">! проверете</span>");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderPeople(RenderTreeBuilder builder)
    {
        var people = _people;
        if (people is null)
        {
            builder.AddMarkupContent(130, "<div class=\"centre\" style=\"min-height:40vh\"><div class=\"spinner\"></div></div>");
            return;
        }

        builder.AddMarkupContent(131, "<div class=\"sec\">На работа денес</div>\r\n        ");
        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "tbl");
        // A shift with no Out time counts as still running: it gets a lit dot and shows the start
        // time with the elapsed time from Len. A finished shift shows its start–end range.
        foreach (var shift in people.Shifts)
        {
            builder.OpenElement(134, "div");
            builder.OpenElement(135, "i");
            builder.AddAttribute(136, "class", "dot " + (shift.Out is null ? "on" : ""));
            builder.CloseElement();
            builder.OpenElement(137, "span");
            builder.AddAttribute(138, "class", "n");
            builder.AddContent(139, shift.Name);
            builder.CloseElement();
            builder.AddMarkupContent(140, "\r\n                    ");
            builder.OpenElement(141, "span");
            builder.AddAttribute(142, "class", "m");
            // The elapsed time is measured from Owner.Now, so it moves forward on each timer
            // reload.
            builder.AddContent(143, shift.Out is null
                ? $"од {shift.In:HH:mm} · {Len(Owner.Now - shift.In)}"
                : $"{shift.In:HH:mm} – {shift.Out:HH:mm}");
            builder.CloseElement();
            builder.AddMarkupContent(144, "\r\n                    ");
            builder.OpenElement(145, "span");
            builder.AddAttribute(146, "class", "r");
            builder.AddContent(147, Den(shift.Takings));
            builder.CloseElement();
            builder.CloseElement();
        }
        // The empty-state row sits inside the same table container so that it keeps the table
        // styling.
        if (people.Shifts.Count == 0)
            builder.AddMarkupContent(148, "<div><span class=\"m\">Никој не пријавил почеток на работа денес.</span></div>");
        builder.CloseElement();

        builder.AddMarkupContent(149, "<div class=\"sec\">Денес по келнер <span>промет · сметки · сторно</span></div>\r\n        ");
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "tbl");
        foreach (var user in people.ByUser)
        {
            builder.OpenElement(152, "div");
            builder.OpenElement(153, "span");
            builder.AddAttribute(154, "class", "n");
            builder.AddContent(155, user.Name);
            builder.CloseElement();
            builder.OpenElement(156, "span");
            builder.AddAttribute(157, "class", "m");
            builder.AddContent(158, user.Bills);
            builder.AddMarkupContent(159, " сметки");
            // The void count is added only when above zero, so a clean user shows just their bill
            // count.
            builder.AddContent(160, user.Voids > 0 ? $" · {user.Voids} сторно" : "");
            builder.CloseElement();
            builder.OpenElement(161, "span");
            builder.AddAttribute(162, "class", "r");
            builder.AddContent(163, Den(user.Total));
            builder.CloseElement();
            builder.CloseElement();
        }
        if (people.ByUser.Count == 0)
            builder.AddMarkupContent(164, "<div><span class=\"m\">Уште нема наплатени сметки.</span></div>");
        builder.CloseElement();

        builder.AddMarkupContent(165, "<div class=\"sec\">Контрола</div>\r\n        ");
        builder.OpenElement(166, "div");
        builder.AddAttribute(167, "class", "tbl");
        builder.OpenElement(168, "div");
        builder.AddMarkupContent(169, "<span class=\"n\">Откажани ставки</span>");
        builder.OpenElement(170, "span");
        builder.AddAttribute(171, "class", "m");
        // Each entry reads as the name followed by its line count, e.g. two users give "Ana 2,
        // Boris 1".
        builder.AddContent(172, people.Cancelled.Count == 0
            ? "нема"
            : string.Join(", ", people.Cancelled.Select(c => $"{c.Name} {c.Lines}")));
        builder.CloseElement();
        builder.AddMarkupContent(173, "\r\n                ");
        builder.OpenElement(174, "span");
        // The pill turns amber when any cancellation exists and shows the total of all Lines
        // across users.
        builder.AddAttribute(175, "class", "r pill " + (people.Cancelled.Any() ? "amb" : "grn"));
        builder.AddContent(176, people.Cancelled.Sum(c => c.Lines));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(177, "\r\n            ");

        var settlement = people.LastSettlement;
        string settlementText = "нема денес";
        if (settlement is { } last)
        {
            // Balances wins first. Otherwise IsShort picks the short or over label, followed by
            // the formatted Difference.
            string state = last.Balances ? "точно" : (last.IsShort ? "кусок " : "вишок ") + Den(last.Difference);
            settlementText = $"{last.Name} · {last.CreatedAt:HH:mm} · {state}";
        }
        builder.OpenElement(178, "div");
        builder.AddMarkupContent(179, "<span class=\"n\">Раздолжување</span>");
        builder.OpenElement(180, "span");
        builder.AddAttribute(181, "class", "m");
        builder.AddContent(182, settlementText);
        builder.CloseElement();
        builder.AddMarkupContent(183, "\r\n                ");
        builder.OpenElement(184, "span");
        // The pill is red only for a short settlement and green otherwise. Its text is "ок"
        // whenever a settlement exists and "–" when there is none today.
        builder.AddAttribute(185, "class", "r pill " + (settlement is { IsShort: true } ? "red" : "grn"));
        builder.AddContent(186, settlement is null ? "–" : "ок");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(187, "\r\n            ");

        string zText = "нема";
        // LastZ is a pair: Item1 is an optional number, appended as " · бр. N" only when present,
        // and Item2 is the timestamp shown as d.M. HH:mm.
        if (people.LastZ is { } z)
        {
            string number = z.Item1 is int no ? $" · бр. {no}" : "";
            zText = $"{z.Item2:d.M. HH:mm}{number}";
        }
        builder.OpenElement(188, "div");
        builder.AddMarkupContent(189, "<span class=\"n\">Последен Z</span>");
        builder.OpenElement(190, "span");
        builder.AddAttribute(191, "class", "m");
        builder.AddContent(192, zText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderMore(RenderTreeBuilder builder)
    {
        var more = _more;
        if (more is null)
        {
            builder.AddMarkupContent(193, "<div class=\"centre\" style=\"min-height:40vh\"><div class=\"spinner\"></div></div>");
            return;
        }

        builder.AddMarkupContent(194, "<div class=\"sec\">Порака за денес</div>\r\n        ");
        builder.OpenElement(195, "div");
        builder.AddAttribute(196, "class", "tbl");
        // Remote sessions see the messages read-only. Local sessions get a ✕ button on each
        // message.
        foreach (var message in more.Messages)
        {
            // The lambda captures this message's id, so each button removes its own message.
            var id = message.Id;
            if (Session.IsRemote)
            {
                builder.OpenElement(197, "div");
                builder.OpenElement(198, "span");
                builder.AddAttribute(199, "class", "m");
                builder.AddMarkupContent(200, "„");
                builder.AddContent(201, message.Text);
                builder.AddMarkupContent(202, "“");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(203, "div");
                builder.OpenElement(204, "span");
                builder.AddAttribute(205, "class", "m");
                builder.AddMarkupContent(206, "„");
                builder.AddContent(207, message.Text);
                builder.AddMarkupContent(208, "“");
                builder.CloseElement();
                builder.OpenElement(209, "button");
                builder.AddAttribute(210, "class", "x");
                builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(id)));
                builder.AddMarkupContent(212, "✕");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        // The add box is left out for remote sessions, in line with the IsRemote guard in
        // AddAsync.
        if (!Session.IsRemote)
        {
            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "add");
            builder.OpenElement(215, "input");
            builder.AddAttribute(216, "type", "text");
            builder.AddAttribute(217, "placeholder", "Нова порака за келнерите…");
            builder.AddAttribute(218, "maxlength", "200");
            // value, the onchange binder and SetUpdatesAttributeName together make a two-way
            // binding of _newMessage. maxlength only limits typing in the browser.
            builder.AddAttribute(219, "value", BindConverter.FormatValue(_newMessage));
            builder.AddAttribute(220, "onchange", EventCallback.Factory.CreateBinder(this, value => _newMessage = value, _newMessage));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(221, "button");
            builder.AddAttribute(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
            builder.AddMarkupContent(223, "Додади");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Shown only on a local session, and only when PulseAccess is registered and reports
        // IsOpen.
        if (!Session.IsRemote && Pulse is { IsOpen: true } pulse)
        {
            builder.AddMarkupContent(224, "<div class=\"sec\">Оксипулс — од насекаде</div>\r\n            ");
            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "tbl");
            builder.OpenElement(227, "div");
            builder.OpenElement(228, "span");
            builder.AddAttribute(229, "class", "m");
            builder.AddMarkupContent(230, "Овој преглед и надвор од ресторанот, на ");
            builder.AddContent(231, pulse.Hostname);
            builder.AddMarkupContent(232, ". Отворете го еднаш тука, на Wi-Fi, а потоа зачувајте го на почетниот екран.");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(233, "\r\n                ");
            builder.AddMarkupContent(234, "<div class=\"add\"><a class=\"btn\" href=\"/pulse/go\" target=\"_top\">Отвори „Оксипулс“ на овој телефон</a></div>");
            builder.CloseElement();
        }

        builder.AddMarkupContent(235, "<div class=\"sec\">Денес</div>\r\n        ");
        builder.OpenElement(236, "div");
        builder.AddAttribute(237, "class", "tbl");
        builder.OpenElement(238, "div");
        builder.AddMarkupContent(239, "<span class=\"n\">Нема денес (86)</span>");
        builder.OpenElement(240, "span");
        builder.AddAttribute(241, "class", "m");
        // Zero items reads as "ништо"; any other count is shown with "артикли".
        builder.AddContent(242, more.SoldOut == 0 ? "ништо" : $"{more.SoldOut} артикли");
        builder.CloseElement();
        builder.AddMarkupContent(243, "<span class=\"r m\">на касата</span>");
        builder.CloseElement();
        builder.AddMarkupContent(244, "\r\n            ");
        builder.OpenElement(245, "div");
        builder.AddMarkupContent(246, "<span class=\"n\">Среќен час</span>");
        builder.OpenElement(247, "span");
        builder.AddAttribute(248, "class", "m");
        builder.AddContent(249, more.HappyHoursOn.Count == 0
            ? "сега не важи ниеден"
            : string.Join(", ", more.HappyHoursOn.Select(r => $"{r.Name} до {r.To:HH\\:mm}")));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(250, "\r\n            ");
        builder.OpenElement(251, "div");
        builder.AddMarkupContent(252, "<span class=\"n\">Резервации</span>");
        builder.OpenElement(253, "span");
        builder.AddAttribute(254, "class", "m");
        // Only the first four reservations are listed. Trim removes the stray space when the time
        // or the name is empty.
        builder.AddContent(255, more.Reservations.Count == 0
            ? "нема"
            : string.Join(" · ", more.Reservations.Take(4).Select(r => (r.ReservedTime + " " + r.ReservedName).Trim())));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(256, "\r\n            ");
        builder.OpenElement(257, "div");
        builder.AddMarkupContent(258, "<span class=\"n\">Врска</span>");
        builder.OpenElement(259, "span");
        builder.AddAttribute(260, "class", "m");
        builder.AddContent(261, more.Backend);
        builder.CloseElement();
        // The pill is a fixed "ок". The row's varying part is the Backend text.
        builder.AddMarkupContent(262, "<span class=\"r pill grn\">ок</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(263, "<div class=\"sec\">Последните 7 дена <span>промет по ден</span></div>\r\n        ");
        builder.OpenElement(264, "div");
        builder.AddAttribute(265, "class", "bars");
        // Max here expects LastDays to hold at least one entry. The floor of 1 keeps the division
        // defined when every day's total is zero.
        long top = Math.Max(1L, more.LastDays.Max(d => d.Item2.Minor));
        foreach (var (day, total) in more.LastDays)
        {
            builder.OpenElement(266, "div");
            builder.AddAttribute(267, "class", "col");
            builder.OpenElement(268, "i");
            // Only the bar whose date equals Owner.Today is highlighted. Heights scale against the
            // week's best day, as in the hourly chart.
            builder.AddAttribute(269, "class", day == Owner.Today ? "now" : "");
            builder.AddAttribute(270, "style", "height:" + (100L * total.Minor / top) + "%");
            builder.CloseElement();
            builder.AddMarkupContent(271, "\r\n                    ");
            builder.OpenElement(272, "span");
            // Each column is labelled with its weekday abbreviation in the mk-MK culture.
            builder.AddContent(273, day.ToString("ddd", new CultureInfo("mk-MK")));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The handler and the timer are set up before the first load, so changes during that load
    /// still trigger a refresh. The timer's first tick comes 60 seconds after start and then
    /// repeats every 60 seconds.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Signal.Changed += OnChanged;
        _clock = new System.Threading.Timer(_ => OnChanged(), null,
            TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
        await LoadAsync();
    }

    /// <summary>
    /// Fetches data only for the current tab. The other snapshot fields keep whatever they last
    /// held.
    /// </summary>
    private async Task LoadAsync()
    {
        switch (_tab)
        {
            case Tab.Today: _today = await Owner.TodayAsync(); break;
            case Tab.People: _people = await Owner.PeopleAsync(); break;
            case Tab.More: _more = await Owner.MoreAsync(); break;
        }
    }

    /// <summary>
    /// The tab is set before the await, so the render during loading already shows the new tab,
    /// either as a spinner or with its older snapshot.
    /// </summary>
    private async Task ShowAsync(Tab tab)
    {
        _tab = tab;
        await LoadAsync();
    }

    /// <summary>
    /// Called from the timer thread or whoever raises Signal.Changed. InvokeAsync moves the reload
    /// onto the renderer's context, and StateHasChanged is needed because this isn't an event
    /// callback, which would re-render on its own.
    /// </summary>
    private void OnChanged() => InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });

    private void ToFloor() => Session.GoToFloor(true);

    private async Task AddAsync()
    {
        var user = Session.User;
        // Whitespace-only text is rejected, but accepted text is passed on untrimmed. The user id
        // comes from the session at the moment of the click.
        if (Session.IsRemote || user is null || _newMessage.Trim().Length == 0) return;

        await Owner.AddMessageAsync(_newMessage, user.Id);
        // The box is cleared only after the save returns, and the reload then brings the new
        // message into the list.
        _newMessage = string.Empty;
        await LoadAsync();
    }

    private async Task RemoveAsync(Guid id)
    {
        // Repeats the render-time rule, so a remote session can't remove a message even if the ✕
        // button is triggered somehow.
        if (Session.IsRemote) return;
        await Owner.RemoveMessageAsync(id);
        await LoadAsync();
    }

    /// <summary>
    /// All amounts on the dashboard go through MoneyText.Format, so currency formatting is set in
    /// one place.
    /// </summary>
    private static string Den(Money money) => MoneyText.Format(money);

    /// <summary>
    /// One hour or more shows whole hours and two-digit minutes, e.g. 2 h 5 m gives "2 ч 05′";
    /// under an hour shows minutes only, e.g. "45′". TotalHours includes whole days, so 26 h shows
    /// as "26 ч".
    /// </summary>
    private static string Len(TimeSpan span) => span.TotalHours >= 1
        ? $"{(int)span.TotalHours} ч {span.Minutes:00}′"
        : $"{span.Minutes}′";

    /// <summary>
    /// Unsubscribing keeps the FloorSignal from calling into a removed component, and disposing the
    /// timer stops its 60-second reloads.
    /// </summary>
    public void Dispose()
    {
        Signal.Changed -= OnChanged;
        _clock?.Dispose();
    }
}
