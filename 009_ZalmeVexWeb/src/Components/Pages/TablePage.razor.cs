/*
 * Shows one table's bill on a phone and lets the user add items, edit the unsent round, confirm
 * it, or take over a locked table with a PIN. When parameters are set, the page opens the routed
 * table through PhoneTables and reads whether lines may be shown and the table's note. Rendering
 * then builds, from private fields, either the bill or the product picker, followed by overlay
 * sheets for modifiers, quantity, a line's note and portion, guest count and PIN. Handlers change
 * those fields and call PhoneTables methods that return an error text or null, which is shown in
 * the error area. A location-changing handler registered at start turns back navigation into
 * closing the topmost sheet, and lets it through only when no sheet is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Web.Components.Pages;

/// <summary>
/// Таа маса — сметката, додавање артикли (со калапи и количина),
/// потврда на нарачката и преземање на заклучена маса со ПИН.
/// </summary>
[Route("/table/{Id:guid}")]
public class TablePage : ComponentBase, IDisposable
{
	/// <summary>
	/// Injected services: Tables holds the open Bill and the flags (MayOrder, JustSeated,
	/// CanTakeOver, ReadOnlyBecause) that decide which buttons and sheets appear.
	/// </summary>
	[Inject] private NavigationManager Navigation { get; set; } = default!;
	[Inject] private ISettingsStore Settings { get; set; } = default!;
	[Inject] private PhoneTables Tables { get; set; } = default!;
	[Inject] private PhoneSession Session { get; set; } = default!;

	[Parameter] public Guid Id { get; set; }

	/// <summary>
	/// _error holds the last failure text returned by a Tables call; null empties the error area,
	/// and while Bill is null it also decides between spinner and error message.
	/// </summary>
	private string? _error, _note;
	/// <summary>
	/// Gates the whole bill list, including the unsent round and the total; filled by
	/// ReadTableAsync.
	/// </summary>
	private bool _seeLines;
	/// <summary>
	/// _busy disables the confirm button while ConfirmAsync runs, _picking swaps the bill for the
	/// product picker, and _hint shows the one-time tap/hold hint.
	/// </summary>
	private bool _busy, _picking, _hint;

	/// <summary>
	/// A non-blank _search hides the group chips and makes SearchAsync load products by search
	/// instead of by group.
	/// </summary>
	private string _search = string.Empty;
	/// <summary>
	/// The selected group chip; null selects the "Други" chip and is passed as-is to ProductsAsync.
	/// </summary>
	private long? _groupId;
	private bool _hasOthers;

	// Друго? тогаш колку
	private decimal? _otherAmount;

	// калапи
	private ProductInfo? _sheetFor;
	/// <summary>
	/// Modifier groups of the product in _sheetFor; filled by AddAsync each time the sheet opens.
	/// </summary>
	private IReadOnlyList<ModifierGroup> _sheetGroups = Array.Empty<ModifierGroup>();
	/// <summary>
	/// The single chosen variant across all variant groups; a variant tap replaces it and never
	/// clears it.
	/// </summary>
	private ModifierOption? _variant;
	/// <summary>
	/// Chosen non-variant options; readonly only as a reference, its contents are changed by Toggle
	/// and cleared when a new sheet opens.
	/// </summary>
	private readonly List<ModifierOption> _extras = new();
	private string? _sheetNote;
	/// <summary>
	/// Quantity on the modifier sheet; its minus button keeps it at 1 or more, its plus button has
	/// no upper bound.
	/// </summary>
	private int _sheetAmount = 1;
	private string? _sheetError;
	/// <summary>
	/// Guest count on the seating sheet; starts at 2 and is kept between openings of that sheet.
	/// </summary>
	private int _guests = 2;

	// Линија од новата нарачка: белешка, порција и бришење
	private DocumentLine? _line;
	/// <summary>
	/// Text being edited for the line in _line; copied from the line when its sheet opens.
	/// </summary>
	private string? _comment;
	private int _portion;                      // 0 = цела

	// Преземи со ПИН на заклучена маса
	private bool _takingOver;
	/// <summary>
	/// Error text returned by TakeOverAsync; shown by PinPad and kept until the next attempt.
	/// </summary>
	private string? _pinError;

	/// <summary>
	/// Registration of the location-changing handler; disposing it in Dispose stops this page from
	/// catching navigation after it is gone.
	/// </summary>
	private IDisposable? _navigating;
	/// <summary>
	/// Set only by BackAsync so that its own NavigateTo is not intercepted by
	/// OnLocationChangingAsync.
	/// </summary>
	private bool _leaving;

	/// <summary>
	/// Количина во новата, сè уште неиспратена нарачка.
	/// </summary>
	private decimal NewCount => Tables.Bill?.CurrentRound.Sum(l => l.Quantity.Value) ?? 0;

	/// <summary>
	/// Sums the unsent quantities of one product over all its lines, so a product added once plain
	/// (1) and once with modifiers (2) shows a badge of 3.
	/// </summary>
	private decimal CountOf(long productId) =>
		Tables.Bill?.CurrentRound.Where(l => l.ProductId == productId).Sum(l => l.Quantity.Value) ?? 0;

	/// <summary>
	/// Groups are loaded on the first PickAsync; an empty list is what triggers that load.
	/// </summary>
	private IReadOnlyList<ProductGroupInfo> _groups = Array.Empty<ProductGroupInfo>();
	private IReadOnlyList<ProductInfo> _products = Array.Empty<ProductInfo>();

	protected override void OnInitialized()
	{
		// Registered once per component instance; the returned handle is released in Dispose.
		_navigating = Navigation.RegisterLocationChangingHandler(OnLocationChangingAsync);
	}

	/// <summary>
	/// Назад (прелистувач или лента) прво го затвора отворениот лист;
	/// дури потоа се напушта масата.
	/// </summary>
	private async ValueTask OnLocationChangingAsync(LocationChangingContext context)
	{
		// BackAsync has already called LeaveAsync and set this flag, so returning here avoids
		// blocking its navigation and calling LeaveAsync a second time.
		if (_leaving) return;

		// Navigation is blocked while any sheet or the picker is open; the seating sheet counts as
		// open while JustSeated and MayOrder both hold.
		if (_takingOver || _amountFor is not null || _sheetFor is not null || _line is not null || _picking
			|| (Tables.JustSeated && Tables.MayOrder))
		{
			context.PreventNavigation();

			// Exactly one layer closes per back press, in this order: PIN sheet, modifier sheet,
			// quantity sheet, line sheet, seating sheet, then the picker. The seating sheet is
			// closed by SetGuestsAsync(0), the same call as its "Прескокни" button.
			if (_takingOver) _takingOver = false;
			else if (_sheetFor is not null) _sheetFor = null;
			else if (_amountFor is not null) _amountFor = null;
			else if (_line is not null) _line = null;
			else if (Tables.JustSeated && Tables.MayOrder) await Tables.SetGuestsAsync(0);
			else _picking = false;

			// This handler is not an event callback of the component, so the change would not be
			// drawn without an explicit re-render.
			StateHasChanged();
			return;
		}

		// Nothing is open, so navigation proceeds after the table is left.
		await Tables.LeaveAsync();
	}

	public void Dispose()
	{
		_navigating?.Dispose();
	}

	/// <summary>
	/// Runs again whenever the route parameter changes, so the same instance can switch from one
	/// table to another.
	/// </summary>
	protected override async Task OnParametersSetAsync()
	{
		// Без најавен корисник или на приказ само за преглед маса не се отвора.
		if (Session.User is null || Session.IsRemote) return;

		// Opens only when the current bill belongs to another table or there is none, so returning
		// to an already open table does not reopen it; a failure text lands in _error and is shown
		// beside the back button while Bill stays null.
		if (Tables.Bill?.TableId != Id)
			_error = await Tables.OpenAsync(Id);

		// Runs even when opening failed; it then clears the note and leaves only the line
		// permission to read.
		await ReadTableAsync();
	}

	/// <summary>
	/// Дали ставките смеат да се видат и белешката на масата.
	/// </summary>
	private async Task ReadTableAsync()
	{
		// The note is reset first so a note from a previously opened table does not stay on screen
		// when this table has none.
		_seeLines = await Tables.MaySeeLinesAsync();
		_note = null;

		if (Tables.Bill?.TableId is { } table)
		{
			var note = await Tables.NoteAsync(table);
			// Whitespace-only notes count as no note and hide the note box.
			if (note is not null && !string.IsNullOrWhiteSpace(note)) _note = note;
		}
	}

	/// <summary>
	/// Sets the guest count from the seating sheet; "Прескокни" passes 0.
	/// </summary>
	private async Task SeatAsync(int guests)
	{
		await Tables.SetGuestsAsync(guests);
	}

	/// <summary>
	/// Opens the picker and clears any old error; groups, the hidden-groups flag and the first
	/// group's products are fetched only on the first opening. With no groups, _groupId becomes
	/// null and the products of the null group are shown.
	/// </summary>
	private async Task PickAsync()
	{
		_picking = true;
		_error = null;

		if (_groups.Count == 0)
		{
			_groups = await Tables.GroupsAsync();
			_hasOthers = await Tables.HasHiddenGroupsAsync();
			_groupId = _groups.FirstOrDefault()?.Id;
			await ShowGroupAsync(_groupId);
		}

		// напомената за задржување се покажува само еднаш по корисник
		var hintKey = $"phone.hold_hint.{Session.User!.Id}";
		if (!await Settings.GetBoolAsync(hintKey))
		{
			_hint = true;
			await Settings.SetAsync(hintKey, "1");
		}
	}

	/// <summary>
	/// Selects a group and replaces the product list with that group's products; null is passed
	/// through for the "Други" chip.
	/// </summary>
	private async Task ShowGroupAsync(long? group)
	{
		_groupId = group;
		_products = await Tables.ProductsAsync(group);
	}

	/// <summary>
	/// Called on every keystroke; a blank box restores the products of the selected group,
	/// otherwise the trimmed text is searched across products.
	/// </summary>
	private async Task SearchAsync(ChangeEventArgs e)
	{
		_search = e.Value?.ToString() ?? string.Empty;

		_products = string.IsNullOrWhiteSpace(_search)
			? await Tables.ProductsAsync(_groupId)
			: await Tables.SearchAsync(_search.Trim());
	}

	/// <summary>
	/// Допир = 1; задржи = количина. Артикл со калапи го отвора
	/// листот; инаку оди кон серверот.
	/// </summary>
	private async Task AddAsync(ProductInfo product, decimal amount = 1)
	{
		// Modifier groups are fetched on every tap. A product with any group opens the sheet
		// instead of being added; only products without groups go straight to Tables.AddAsync.
		var groups = await Tables.ModifierGroupsAsync(product);

		if (groups.Count > 0)
		{
			_sheetFor = product;
			_sheetGroups = groups;
			// The preselected variant is the first option with zero price delta over all variant
			// groups, or null when every variant costs extra or there are none.
			_variant = groups.Where(g => g.Kind == ModifierKind.Variant)
				.SelectMany(g => g.Options).FirstOrDefault(o => o.PriceDelta.IsZero);
			_extras.Clear();
			_sheetNote = null;
			// The sheet works in whole units: a held amount of 2.5 becomes 2, and anything below 1
			// becomes 1.
			_sheetAmount = (int)Math.Max(1, amount);
			_sheetError = null;
			return;
		}

		_error = await Tables.AddAsync(product, amount);
	}

	/// <summary>
	/// A variant option always replaces _variant. Any other option toggles: tapping a chosen one
	/// removes it. In a single-choice group, the group's other options are removed first, so with A
	/// chosen, tapping B leaves only B, and tapping A again leaves the group empty.
	/// </summary>
	private void Toggle(ModifierGroup group, ModifierOption option)
	{
		if (group.Kind == ModifierKind.Variant)
			_variant = option;
		else if (_extras.Any(e => e.Id == option.Id))
			_extras.RemoveAll(e => e.Id == option.Id);
		else
		{
			if (group.IsSingle) _extras.RemoveAll(e => group.Options.Any(o => o.Id == e.Id));
			_extras.Add(option);
		}

		// Any change clears the sheet's validation message, so it reappears only on the next add.
		_sheetError = null;
	}

	private async Task AddWithModifiersAsync(ProductInfo product)
	{
		// WhyNot checks the current choice against the groups; a non-null reason keeps the sheet
		// open with that message and nothing is sent.
		var why = ModifierChoice.WhyNot(_sheetGroups, _variant, _extras);
		if (why is not null) { _sheetError = why; return; }

		_error = await Tables.AddWithModifiersAsync(product,
			new ModifierChoice(_variant, _extras.ToList(), _sheetNote), _sheetAmount);
		_sheetFor = null;
	}

	/// <summary>
	/// Задржан артикл (листот „Колку?“): 1 до 6, „Друго…“ и откажи.
	/// </summary>
	private ProductInfo? _amountFor;

	private async Task AddHeldAsync(decimal amount)
	{
		// A zero or negative amount only closes the sheet. A product with modifiers goes through
		// AddAsync, so the quantity sheet closes and the modifier sheet opens with the truncated
		// amount.
		if (_amountFor is { } product && amount > 0)
			await AddAsync(product, amount);

		_amountFor = null;
		_otherAmount = null;
	}

	/// <summary>
	/// Линија во новата нарачка: + − ја менуваат количината; допир на името
	/// отвора лист за белешка, порција и бришење.
	/// </summary>
	private async Task StepAsync(DocumentLine line, decimal by)
	{
		// Sends the new absolute quantity, so minus on a line of 1 sends 0, the same value
		// RemoveAsync uses.
		var failure = await Tables.SetQuantityAsync(line.Id, line.Quantity.Value + by);
		_error = failure;
	}

	private async Task SaveCommentAsync(DocumentLine line)
	{
		// A portion goes along only when it is strictly between 0 and the line's quantity. For a
		// line of 4, portion 2 sends 2, while portion 4 sends null and the note applies to the
		// whole line.
		var amount = line.Quantity.Value;
		_error = await Tables.SetCommentAsync(line.Id, _comment,
			_portion > 0 && _portion < amount ? _portion : (decimal?)null);
		_line = null;
	}

	/// <summary>
	/// Removal is a quantity of 0; the line sheet closes whatever the result.
	/// </summary>
	private async Task RemoveAsync(DocumentLine line)
	{
		_error = await Tables.SetQuantityAsync(line.Id, 0);
		_line = null;
	}

	/// <summary>
	/// Лист за неиспратена линија; само кога смее да се нарачува.
	/// </summary>
	private void OpenLine(DocumentLine line)
	{
		// Without order rights the tap does nothing, so the sheet never opens for a read-only
		// bill.
		if (!Tables.MayOrder) return;
		_line = line;
		_comment = line.Comment;
		// The default portion is the whole-unit quantity clamped to 1..6: 3 gives 3 (equal to the
		// quantity, so saving sends no portion), 8 gives 6, 0.5 gives 1.
		_portion = (int)Math.Max(1, Math.Min(6, decimal.Truncate(line.Quantity.Value)));
	}

	private async Task ConfirmAsync()
	{
		_busy = true;
		try
		{
			// The table name is read before confirming, so the message does not depend on what
			// Bill holds afterwards.
			var table = Tables.Bill?.TableName;
			var failure = await Tables.ConfirmAsync();
			// On failure the page stays on the bill with the error shown; on success a flash
			// message is set and the page leaves the table.
			if (failure is not null)
			{
				_error = failure;
				return;
			}

			// Порака што се покажува по враќањето кон масите.
			Session.Flash = "Нарачката за " + table + " е испратена.";

			await BackAsync();
		}
		finally
		{
			// Runs on every exit, including the early return and any exception, so the confirm
			// button is never left disabled.
			_busy = false;
		}
	}

	private async Task BackAsync()
	{
		// Must be set before NavigateTo so the location-changing handler lets this navigation
		// through.
		_leaving = true;               // навигацијата не се спречува
		await Tables.LeaveAsync();
		Navigation.NavigateTo("/", forceLoad: false);
	}

	private async Task TakeOverAsync(string pin)
	{
		// On success the PIN sheet closes and permissions and note are reread for the new owner;
		// on failure the sheet stays open with the returned text.
		_pinError = await Tables.TakeOverAsync(pin);
		if (_pinError is null)
		{
			_takingOver = false;
			await ReadTableAsync();
		}
	}

	/// <summary>
	/// Builds the markup by hand with fixed sequence numbers per call site, which Blazor's diffing
	/// depends on, so a moved or reused number breaks updates. Order: login gate, view-only gate,
	/// loading or error, then the picker or the bill, then the overlays; overlays added later sit
	/// above earlier ones.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		if (Session.User is null)
		{
			// No user: only the PIN login is drawn, matching OnParametersSetAsync, which opens
			// nothing in that case.
			builder.OpenComponent<PinLogin>(0);
			builder.CloseComponent();
			return;
		}

		if (Session.IsRemote)
		{
			// View-only session: a message and a back button that navigates home without leaving a
			// table, since none was opened.
			builder.OpenElement(1, "div");
			builder.AddAttribute(2, "class", "centre");
			builder.AddAttribute(3, "style", "min-height:50vh");
			builder.AddMarkupContent(4, "<p>„Оксипулс“ е само за преглед.</p>");
			builder.OpenElement(5, "button");
			builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/", false, false)));
			builder.AddContent(7, "Назад");
			builder.CloseElement();
			builder.CloseElement();
			return;
		}

		// Bill is null while opening is in progress or after it failed; _error tells the two
		// apart.
		var bill = Tables.Bill;
		if (bill is null)
		{
			builder.OpenElement(8, "div");
			builder.AddAttribute(9, "class", "top");
			builder.OpenElement(10, "button");
			builder.AddAttribute(11, "class", "link back");
			builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackAsync));
			builder.AddContent(13, "‹ Назад");
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(15, "div");
			builder.AddAttribute(16, "class", "centre");
			builder.AddAttribute(17, "style", "min-height:50vh");
			if (_error is null)
			{
				builder.AddMarkupContent(18, "<div class=\"spinner\"></div>");
			}
			else
			{
				builder.OpenElement(19, "p");
				builder.AddContent(20, _error);
				builder.CloseElement();
				builder.OpenElement(22, "button");
				builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackAsync));
				builder.AddContent(24, "Назад кон масите");
				builder.CloseElement();
			}
			builder.CloseElement();
			return;
		}

		if (_picking)
		{
			// Picker view: the header back button only closes the picker and stays on the table.
			builder.OpenElement(25, "div");
			builder.AddAttribute(26, "class", "top");
			builder.OpenElement(27, "button");
			builder.AddAttribute(28, "class", "link back");
			builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _picking = false));
			builder.AddContent(30, "‹ ");
			builder.AddContent(31, bill.TableName);
			builder.AddContent(32, " · артикли");
			builder.CloseElement();
			builder.OpenElement(34, "span");
			builder.AddAttribute(35, "class", "sub");
			// Passing null leaves the span empty when there are no new items.
			builder.AddContent(36, NewCount > 0 ? $"{NewCount:0.###} нови" : null);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(37, "div");
			builder.AddAttribute(38, "class", "body");
			builder.OpenElement(39, "input");
			builder.AddAttribute(40, "class", "search");
			builder.AddAttribute(41, "type", "search");
			builder.AddAttribute(42, "placeholder", "🔍 Барај артикл или шифра…");
			builder.AddAttribute(43, "value", _search);
			builder.AddAttribute(44, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchAsync));
			builder.AddAttribute(45, "autocomplete", "off");
			builder.CloseElement();

			// Group chips are shown only when the search box is blank, since a search ignores the
			// group.
			if (string.IsNullOrWhiteSpace(_search))
			{
				builder.OpenElement(46, "div");
				builder.AddAttribute(47, "class", "chips");
				foreach (var group in _groups)
				{
					var id = group.Id;
					builder.OpenElement(48, "button");
					// The chip matching _groupId gets the "on" class; for other chips the class
					// ends with a trailing space and nothing else.
					builder.AddAttribute(49, "class", "chip " + (_groupId == id ? "on" : null));
					builder.AddAttribute(50, "style", "background:" + (group.Color ?? "#5f6a78"));
					builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowGroupAsync(id)));
					builder.AddContent(52, group.ShortName);
					builder.CloseElement();
				}
				// The "Други" chip appears only when HasHiddenGroupsAsync reported hidden groups,
				// and it selects the null group.
				if (_hasOthers)
				{
					builder.OpenElement(53, "button");
					builder.AddAttribute(54, "class", "chip " + (_groupId is null ? "on" : null));
					builder.AddAttribute(55, "style", "background:#5f6a78");
					builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowGroupAsync(null)));
					builder.AddContent(57, "Други");
					builder.CloseElement();
				}
				builder.CloseElement();
			}

			if (_hint)
			{
				builder.OpenElement(58, "div");
				builder.AddAttribute(59, "class", "hint-line");
				builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _hint = false));
				builder.AddContent(61, "Допир додава еден. Задржи на артикл за количина.");
				builder.CloseElement();
			}

			builder.OpenElement(62, "div");
			builder.AddAttribute(63, "class", "prods");
			foreach (var product in _products)
			{
				// Sold-out products keep both handlers; only their class and the price text
				// ("НЕМА") change.
				var soldOut = Tables.IsSoldOut(product.Id);
				var count = CountOf(product.Id);
				builder.OpenElement(64, "button");
				builder.AddAttribute(65, "class", "p " + (soldOut ? "out" : null));
				builder.AddAttribute(66, "data-hold");
				builder.AddAttribute(67, "style", "border-left-color:" + (product.ButtonColor ?? product.GroupColor ?? "#6d4c41"));
				builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddAsync(product, 1)));
				// A hold opens the quantity sheet for this product instead of adding one; the
				// data-hold attribute is set on every product button.
				builder.AddAttribute(69, "onhold", EventCallback.Factory.Create<EventArgs>(this, () => _amountFor = product));
				if (count > 0)
				{
					builder.OpenElement(70, "span");
					builder.AddAttribute(71, "class", "badge");
					builder.AddContent(72, count.ToString("0.###"));
					builder.CloseElement();
				}
				builder.OpenElement(73, "span");
				builder.AddAttribute(74, "class", "nm");
				// Falls back to the full name when the short name is blank.
				builder.AddContent(75, string.IsNullOrWhiteSpace(product.ShortName) ? product.Name : product.ShortName);
				builder.CloseElement();
				builder.OpenElement(77, "span");
				builder.AddAttribute(78, "class", "pr");
				builder.AddContent(79, soldOut ? "НЕМА" : MoneyText.Format(product.Price));
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();

			builder.OpenElement(81, "div");
			builder.AddAttribute(82, "class", "error");
			builder.AddContent(83, _error);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(84, "div");
			builder.AddAttribute(85, "class", "bottom");
			builder.OpenElement(86, "button");
			builder.AddAttribute(87, "class", "accent");
			builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _picking = false));
			builder.AddContent(89, "Назад кон сметката (");
			builder.AddContent(90, NewCount.ToString("0.###"));
			builder.AddContent(91, ")");
			builder.CloseElement();
			builder.CloseElement();
		}
		else
		{
			// Bill view: here the header back button leaves the table through BackAsync.
			builder.OpenElement(92, "div");
			builder.AddAttribute(93, "class", "top");
			builder.OpenElement(94, "button");
			builder.AddAttribute(95, "class", "link back");
			builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackAsync));
			builder.AddContent(97, "‹ ");
			builder.AddContent(98, bill.TableName);
			builder.CloseElement();
			builder.OpenElement(100, "span");
			builder.AddAttribute(101, "class", "sub");
			builder.AddContent(102, bill.Guests > 0 ? $"{bill.Guests} гости · " : null);
			// Elapsed time since the bill opened, measured against local time, and refreshed only
			// when the page re-renders.
			builder.AddContent(103, FloorTimer.Minutes(bill.OpenedAt, DateTime.Now));
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(104, "div");
			builder.AddAttribute(105, "class", "body");

			// When ReadOnlyBecause has a value, its reason is shown with a lock above the lines.
			if (Tables.ReadOnlyBecause is { } why)
			{
				builder.OpenElement(106, "div");
				builder.AddAttribute(107, "class", "readonly");
				builder.AddContent(108, "🔒 ");
				builder.AddContent(109, why);
				builder.CloseElement();
			}

			if (_note is not null)
			{
				builder.OpenElement(110, "div");
				builder.AddAttribute(111, "class", "note");
				builder.AddContent(112, "📝 ");
				builder.AddContent(113, _note);
				builder.CloseElement();
			}

			if (_seeLines)
			{
				builder.OpenElement(114, "div");
				builder.AddAttribute(115, "class", "bill");

				// Only confirmed lines are listed here, grouped by round number in ascending
				// order, each round under its own header.
				foreach (var round in bill.ActiveLines.Where(l => l.IsConfirmed).GroupBy(l => l.Round).OrderBy(g => g.Key))
				{
					builder.OpenElement(116, "div");
					builder.AddAttribute(117, "class", "round");
					builder.OpenElement(118, "span");
					builder.AddContent(119, "Нарачка ");
					builder.AddContent(120, round.Key);
					builder.CloseElement();
					builder.AddMarkupContent(121, "<span>испратена</span>");
					builder.CloseElement();

					foreach (var sent in round)
					{
						builder.OpenElement(122, "div");
						builder.AddAttribute(123, "class", "line");
						builder.OpenElement(124, "span");
						builder.AddAttribute(125, "class", "q");
						builder.AddContent(126, sent.Quantity.Value.ToString("0.###"));
						builder.AddContent(127, "×");
						builder.CloseElement();
						builder.OpenElement(129, "span");
						builder.AddAttribute(130, "class", "nm");
						builder.AddContent(131, sent.Name);
						builder.AddContent(132, sent.Comment is null ? null : " › " + sent.Comment);
						builder.CloseElement();
						builder.OpenElement(134, "span");
						builder.AddAttribute(135, "class", "pr");
						builder.AddContent(136, MoneyText.Format(sent.Total));
						builder.CloseElement();
						builder.CloseElement();
					}
				}

				// The unsent round follows the sent ones; its lines can be tapped and, with order
				// rights, stepped.
				if (bill.CurrentRound.Any())
				{
					builder.AddMarkupContent(137, "<div class=\"round new\"><span><b>Нова нарачка</b></span><span>не е испратена</span></div>");
					foreach (var line in bill.CurrentRound)
					{
						builder.OpenElement(138, "div");
						builder.AddAttribute(139, "class", "line new");
						builder.OpenElement(140, "span");
						builder.AddAttribute(141, "class", "nm");
						builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenLine(line)));
						builder.AddContent(143, line.Name);
						if (line.Comment is not null)
						{
							builder.OpenElement(144, "span");
							builder.AddAttribute(145, "class", "comment");
							builder.AddContent(146, "› ");
							builder.AddContent(147, line.Comment);
							builder.CloseElement();
						}
						builder.CloseElement();

						// Without order rights the steppers are omitted, leaving name and total.
						if (Tables.MayOrder)
						{
							builder.OpenElement(148, "span");
							builder.AddAttribute(149, "class", "step");
							builder.OpenElement(150, "button");
							builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StepAsync(line, -1)));
							builder.AddContent(152, "−");
							builder.CloseElement();
							builder.OpenElement(154, "span");
							builder.AddContent(155, line.Quantity.Value.ToString("0.###"));
							builder.CloseElement();
							builder.OpenElement(157, "button");
							builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StepAsync(line, 1)));
							builder.AddContent(159, "+");
							builder.CloseElement();
							builder.CloseElement();
						}

						builder.OpenElement(160, "span");
						builder.AddAttribute(161, "class", "pr");
						builder.AddContent(162, MoneyText.Format(line.Total));
						builder.CloseElement();
						builder.CloseElement();
					}
				}

				// Shown when the bill reports itself empty; the total row still follows.
				if (bill.IsEmpty)
					builder.AddMarkupContent(163, "<div class=\"line\"><span class=\"nm muted\">Сè уште нема ништо на масата.</span></div>");

				builder.OpenElement(164, "div");
				builder.AddAttribute(165, "class", "total");
				builder.AddMarkupContent(166, "<span>Вкупно</span>");
				builder.OpenElement(167, "span");
				builder.AddContent(168, MoneyText.Format(bill.Total));
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
			}

			builder.OpenElement(169, "div");
			builder.AddAttribute(170, "class", "error");
			builder.AddContent(171, _error);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(172, "div");
			builder.AddAttribute(173, "class", "bottom");
			// With order rights: add and confirm, the latter disabled while there is no new line
			// or a confirm is running. Otherwise only the takeover button, and only when
			// CanTakeOver allows it.
			if (Tables.MayOrder)
			{
				builder.OpenElement(174, "button");
				builder.AddAttribute(175, "class", "ghost");
				builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickAsync));
				builder.AddContent(177, "+ Додај артикли");
				builder.CloseElement();
				builder.OpenElement(179, "button");
				builder.AddAttribute(180, "class", "primary");
				builder.AddAttribute(181, "disabled", !bill.CurrentRound.Any() || _busy);
				builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
				builder.AddContent(183, "Потврди нарачка ");
				builder.AddContent(184, NewCount > 0 ? $"({NewCount:0.###})" : null);
				builder.CloseElement();
			}
			else if (Tables.CanTakeOver)
			{
				builder.OpenElement(185, "button");
				builder.AddAttribute(186, "class", "accent");
				builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _takingOver = true));
				builder.AddContent(188, "Преземи (ПИН)");
				builder.CloseElement();
			}
			builder.CloseElement();
		}

		// Modifier sheet: a tap on the shade closes it, and the sheet stops click propagation so
		// taps inside it do not reach the shade.
		if (_sheetFor is { } sheetProduct)
		{
			builder.OpenElement(189, "div");
			builder.AddAttribute(190, "class", "shade");
			builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sheetFor = null));
			builder.OpenElement(192, "div");
			builder.AddAttribute(193, "class", "sheet mods");
			builder.AddEventStopPropagationAttribute(194, "onclick", true);
			builder.OpenElement(195, "h3");
			builder.AddContent(196, sheetProduct.Name);
			builder.CloseElement();
			builder.OpenElement(198, "p");
			// One summary entry per group: variants ask for one choice, other groups are marked
			// required or optional.
			builder.AddContent(199, string.Join(" · ", _sheetGroups.Select(g =>
				g.Kind == ModifierKind.Variant ? g.Name + ": изберете една"
				: g.IsRequired ? g.Name + ": задолжително"
				: g.Name + ": по желба")));
			builder.CloseElement();

			foreach (var group in _sheetGroups)
			{
				builder.OpenElement(200, "div");
				builder.AddAttribute(201, "class", "mod-head");
				builder.AddContent(202, group.Name.ToUpperInvariant());
				builder.CloseElement();
				builder.OpenElement(204, "div");
				builder.AddAttribute(205, "class", "mod-opts");
				foreach (var option in group.Options)
				{
					// An option shows as chosen if it is the variant or among the extras.
					var on = _variant?.Id == option.Id || _extras.Any(e => e.Id == option.Id);
					builder.OpenElement(206, "button");
					builder.AddAttribute(207, "class", on ? "on" : null);
					builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(group, option)));
					// Variants show the full price (product price plus delta); paid extras show
					// only their surcharge; free extras show just the name.
					builder.AddContent(209, group.Kind == ModifierKind.Variant
						? option.Name + " " + MoneyText.Format(sheetProduct.Price + option.PriceDelta)
						: option.IsPaid ? "+ " + option.Name + " " + MoneyText.Format(option.PriceDelta) : option.Name);
					builder.CloseElement();
				}
				builder.CloseElement();
			}

			builder.OpenElement(210, "input");
			builder.AddAttribute(211, "type", "text");
			builder.AddAttribute(212, "maxlength", 60);
			builder.AddAttribute(213, "placeholder", "Белешка за кујната…");
			builder.AddAttribute(214, "style", "margin-top:10px");
			// Bound on change, not on input, so the note is stored when the field loses focus or
			// is submitted.
			builder.AddAttribute(215, "value", BindConverter.FormatValue(_sheetNote));
			builder.AddAttribute(216, "onchange", EventCallback.Factory.CreateBinder(this, value => _sheetNote = value, _sheetNote));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();

			builder.OpenElement(218, "div");
			builder.AddAttribute(219, "class", "mod-sum");
			builder.OpenElement(220, "span");
			builder.AddAttribute(221, "class", "step");
			builder.OpenElement(222, "button");
			builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sheetAmount = Math.Max(1, _sheetAmount - 1)));
			builder.AddContent(224, "−");
			builder.CloseElement();
			builder.OpenElement(226, "span");
			builder.AddContent(227, _sheetAmount);
			builder.CloseElement();
			builder.OpenElement(229, "button");
			builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sheetAmount++));
			builder.AddContent(231, "+");
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(233, "b");
			// Preview total from the current choice without a note, multiplied by the sheet
			// quantity; for example, a unit total of 150 with quantity 3 shows 450.
			builder.AddContent(234, MoneyText.Format(
				new ModifierChoice(_variant, _extras, null).TotalOf(sheetProduct.Price).Amount * _sheetAmount));
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(236, "div");
			builder.AddAttribute(237, "class", "error");
			builder.AddContent(238, _sheetError);
			builder.CloseElement();

			builder.OpenElement(240, "div");
			builder.AddAttribute(241, "class", "row");
			builder.OpenElement(242, "button");
			builder.AddAttribute(243, "class", "ghost");
			builder.AddAttribute(244, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sheetFor = null));
			builder.AddContent(245, "Откажи");
			builder.CloseElement();
			builder.OpenElement(247, "button");
			builder.AddAttribute(248, "class", "primary");
			builder.AddAttribute(249, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddWithModifiersAsync(sheetProduct)));
			builder.AddContent(250, "Додади");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		// Quantity sheet after a hold: six quick buttons add 1 to 6 at once, and "Друго…" takes
		// any positive amount.
		if (_amountFor is { } held)
		{
			builder.OpenElement(251, "div");
			builder.AddAttribute(252, "class", "shade");
			builder.AddAttribute(253, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _amountFor = null));
			builder.OpenElement(254, "div");
			builder.AddAttribute(255, "class", "sheet");
			builder.AddEventStopPropagationAttribute(256, "onclick", true);
			builder.OpenElement(257, "h3");
			builder.AddContent(258, held.Name);
			builder.CloseElement();
			builder.AddMarkupContent(260, "<p>Колку?</p>");
			builder.OpenElement(261, "div");
			builder.AddAttribute(262, "class", "quick");
			for (var i = 1; i <= 6; i++)
			{
				// Copied into a local so each button's lambda keeps its own value rather than the
				// loop variable.
				var amount = i;
				builder.OpenElement(263, "button");
				builder.AddAttribute(264, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddHeldAsync(amount)));
				builder.AddContent(265, amount);
				builder.CloseElement();
			}
			builder.CloseElement();

			builder.OpenElement(267, "div");
			builder.AddAttribute(268, "class", "other-amount");
			builder.OpenElement(269, "input");
			builder.AddAttribute(270, "type", "number");
			builder.AddAttribute(271, "inputmode", "decimal");
			builder.AddAttribute(272, "min", "0");
			builder.AddAttribute(273, "step", "1");
			builder.AddAttribute(274, "placeholder", "Друго…");
			// Invariant culture is used both to format and to parse, so the decimal separator is
			// always a point whatever the server's culture.
			builder.AddAttribute(275, "value", BindConverter.FormatValue(_otherAmount, CultureInfo.InvariantCulture));
			builder.AddAttribute(276, "onchange", EventCallback.Factory.CreateBinder(this, value => _otherAmount = value, _otherAmount, CultureInfo.InvariantCulture));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(278, "div");
			builder.AddAttribute(279, "class", "row");
			builder.OpenElement(280, "button");
			builder.AddAttribute(281, "class", "primary");
			// Disabled while the field is empty or not positive; a null amount compares as not
			// greater than 0.
			builder.AddAttribute(282, "disabled", !(_otherAmount > 0));
			builder.AddAttribute(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddHeldAsync(_otherAmount ?? 0)));
			builder.AddContent(284, "Додај");
			builder.CloseElement();
			builder.OpenElement(286, "button");
			builder.AddAttribute(287, "class", "ghost");
			builder.AddAttribute(288, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _amountFor = null));
			builder.AddContent(289, "Откажи");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		// Line sheet for an unsent line: note, optional portion, save, cancel and delete.
		if (_line is { } chosen)
		{
			builder.OpenElement(290, "div");
			builder.AddAttribute(291, "class", "shade");
			builder.AddAttribute(292, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _line = null));
			builder.OpenElement(293, "div");
			builder.AddAttribute(294, "class", "sheet");
			builder.AddEventStopPropagationAttribute(295, "onclick", true);
			builder.OpenElement(296, "h3");
			builder.AddContent(297, chosen.Name);
			builder.CloseElement();
			builder.AddMarkupContent(299, "<p>Белешка за кујната</p>");
			builder.OpenElement(300, "input");
			builder.AddAttribute(301, "type", "text");
			builder.AddAttribute(302, "maxlength", 60);
			builder.AddAttribute(303, "placeholder", "на пр. без лук");
			builder.AddAttribute(304, "value", BindConverter.FormatValue(_comment));
			builder.AddAttribute(305, "onchange", EventCallback.Factory.CreateBinder(this, value => _comment = value, _comment));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();

			var quantity = chosen.Quantity.Value;
			// The portion picker appears only for whole quantities above 1; for 8 it offers 1 to
			// 6, for 1 it is hidden and saving sends no portion.
			if (quantity > 1 && quantity == decimal.Truncate(quantity))
			{
				builder.OpenElement(306, "p");
				builder.AddAttribute(307, "style", "margin-top:12px");
				builder.AddContent(308, "За колку од ");
				builder.AddContent(309, quantity.ToString("0"));
				builder.AddContent(310, "?");
				builder.CloseElement();
				builder.OpenElement(312, "div");
				builder.AddAttribute(313, "class", "quick");
				for (var i = 1; i <= (int)quantity && i <= 6; i++)
				{
					var amount = i;
					builder.OpenElement(314, "button");
					builder.AddAttribute(315, "class", _portion == amount ? "on" : null);
					builder.AddAttribute(316, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _portion = amount));
					builder.AddContent(317, amount);
					builder.CloseElement();
				}
				builder.CloseElement();
			}

			builder.OpenElement(318, "div");
			builder.AddAttribute(319, "class", "row");
			builder.OpenElement(320, "button");
			builder.AddAttribute(321, "class", "primary");
			builder.AddAttribute(322, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveCommentAsync(chosen)));
			builder.AddContent(323, "Зачувај");
			builder.CloseElement();
			builder.OpenElement(325, "button");
			builder.AddAttribute(326, "class", "ghost");
			builder.AddAttribute(327, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _line = null));
			builder.AddContent(328, "Откажи");
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(330, "div");
			builder.AddAttribute(331, "class", "row");
			builder.OpenElement(332, "button");
			builder.AddAttribute(333, "class", "danger");
			builder.AddAttribute(334, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(chosen)));
			builder.AddContent(335, "Избриши ставка");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		// Seating sheet: its shade has no close handler, so it ends through its buttons or back
		// navigation, both of which call SetGuestsAsync.
		if (Tables.JustSeated && Tables.MayOrder)
		{
			builder.OpenElement(336, "div");
			builder.AddAttribute(337, "class", "shade");
			builder.OpenElement(338, "div");
			builder.AddAttribute(339, "class", "sheet");
			builder.OpenElement(340, "h3");
			builder.AddContent(341, Tables.Bill?.TableName);
			builder.CloseElement();
			builder.AddMarkupContent(343, "<p>Број на гости</p>");
			builder.OpenElement(344, "div");
			builder.AddAttribute(345, "class", "bigstep");
			builder.OpenElement(346, "button");
			// The minus button stops at 0; the plus button has no upper bound.
			builder.AddAttribute(347, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _guests = Math.Max(0, _guests - 1)));
			builder.AddContent(348, "−");
			builder.CloseElement();
			builder.OpenElement(350, "span");
			builder.AddContent(351, _guests);
			builder.CloseElement();
			builder.OpenElement(353, "button");
			builder.AddAttribute(354, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _guests++));
			builder.AddContent(355, "+");
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(357, "div");
			builder.AddAttribute(358, "class", "row");
			builder.OpenElement(359, "button");
			builder.AddAttribute(360, "class", "primary");
			builder.AddAttribute(361, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SeatAsync(_guests)));
			builder.AddContent(362, "Отвори маса");
			builder.CloseElement();
			builder.OpenElement(364, "button");
			builder.AddAttribute(365, "class", "ghost");
			builder.AddAttribute(366, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SeatAsync(0)));
			builder.AddContent(367, "Прескокни");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		// PIN sheet: PinPad reports the entered PIN to TakeOverAsync and shows _pinError; only the
		// cancel button or back navigation close it.
		if (_takingOver)
		{
			builder.OpenElement(368, "div");
			builder.AddAttribute(369, "class", "shade");
			builder.OpenElement(370, "div");
			builder.AddAttribute(371, "class", "sheet");
			builder.AddMarkupContent(372, "<h3>Преземи ја масата</h3>");
			builder.AddMarkupContent(373, "<p>ПИН на келнерот на масата или на супервизор</p>");
			builder.OpenComponent<PinPad>(374);
			builder.AddComponentParameter(375, "OnPin", EventCallback.Factory.Create<string>(this, TakeOverAsync));
			builder.AddComponentParameter(376, "Error", _pinError);
			builder.CloseComponent();
			builder.OpenElement(378, "div");
			builder.AddAttribute(379, "class", "row");
			builder.OpenElement(380, "button");
			builder.AddAttribute(381, "class", "ghost");
			builder.AddAttribute(382, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _takingOver = false));
			builder.AddContent(383, "Откажи");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}
	}
}
