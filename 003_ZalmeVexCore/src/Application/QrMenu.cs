/*
 * Builds the menu for QR ordering at the table as JSON, together with a hash of that JSON and a
 * map from picture file name to product. Optional stores that are absent give an empty modifier
 * setup and no descriptions, so the menu still builds. Groups shown in sale are walked by sort
 * order, then name. Only products with a positive price that are not sold out are kept, and each
 * one gets its happy-hour price, description, allergens, picture name and modifiers. The hash lets
 * a caller tell whether the menu has changed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// Готовото меню: JSON, хеш на JSON-а, картините (файл → артикул) и броят артикули.
/// </summary>
public sealed record QrMenu(
	string Json,
	string Hash,
	IReadOnlyDictionary<string, long> Pictures,
	int Products);

/// <summary>
/// Менюто за QR поръчка от масата: групите и артикулите, които се продават,
/// с цената в момента, модификаторите и картините. В менюто влиза само името
/// на картината, а хешът показва дали менюто се е променило.
/// </summary>
public static class QrMenuBuilder
{
	public static async Task<QrMenu> BuildAsync(
		IMasterDataStore masterData,
		IModifierStore? modifiers,
		IProductMenuStore? menu,
		HappyHour? happyHour,
		SoldOut? soldOut,
		QrOrderSettings settings,
		string storeName,
		Func<long, string?> pictureOf,
		DateTime now,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(masterData);
		ArgumentNullException.ThrowIfNull(settings);
		ArgumentNullException.ThrowIfNull(pictureOf);

		var setup = modifiers is null
			? ModifierSetup.None
			: await modifiers.GetAsync(cancellationToken).ConfigureAwait(false);

		IReadOnlyDictionary<long, ProductMenuInfo> extras = menu is null
			? new Dictionary<long, ProductMenuInfo>()
			: await menu.GetAllAsync(cancellationToken).ConfigureAwait(false);

		var groups = (await masterData.GetGroupsAsync(cancellationToken).ConfigureAwait(false))
			.Where(g => g.ShowInSale)
			.OrderBy(g => g.SortOrder)
			.ThenBy(g => g.Name)
			.ToList();

		var pictures = new Dictionary<string, long>();
		var outGroups = new List<object>();
		var outProducts = new List<object>();

		foreach (var group in groups)
		{
			// Без цена и спрените от продажба не влизат в менюто
			var visible = (await masterData.GetProductsOfGroupAsync(group.Id, cancellationToken).ConfigureAwait(false))
				.Where(p => p.Price.Minor > 0 && soldOut?.IsOff(p.Id) != true)
				.ToList();
			// A group with no visible products is left out, so the menu never lists an empty
			// group.
			if (visible.Count == 0)
				continue;

			outGroups.Add(new { id = group.Id, name = group.Name });

			foreach (var product in visible)
			{
				// При активно намаление се показва намалената цена, а старата — в sale
				var rule = happyHour?.For(product, now);
				var price = rule is null
					? product.Price
					: LinePricing.UnitPriceAfterDiscount(product.Price, rule.Percent);

				// A product with no extras entry gets an empty description and allergen value 0.
				extras.TryGetValue(product.Id, out var info);

				var picture = pictureOf(product.Id) ?? string.Empty;

				// TryAdd keeps the first product for a picture name that several products share,
				// and empty names are not recorded.
				if (picture.Length > 0)
					pictures.TryAdd(picture, product.Id);

				// sale is 0 unless the discount changed the price; a variant always has exactly
				// one choice, whatever its stored limits say.
				outProducts.Add(new
				{
					id       = product.Id,
					group    = group.Id,
					name     = product.Name,
					price    = price.Minor,
					sale     = price == product.Price ? 0L : product.Price.Minor,
					desc     = info?.Description ?? string.Empty,
					allergens = Allergens.CodesOf(info?.Allergens ?? 0),
					picture,
					modifiers = setup.For(product.Id, product.GroupId).Select(m => new
					{
						id          = m.Id,
						name        = m.Name,
						kind        = m.Kind == ModifierKind.Variant ? "variant" : "extra",
						minChoices  = m.Kind == ModifierKind.Variant ? 1 : m.MinChoices,
						maxChoices  = m.Kind == ModifierKind.Variant ? 1 : m.MaxChoices,
						options = m.Options
							.OrderBy(o => o.SortOrder)
							.Select(o => new
							{
								id         = o.Id,
								name       = o.Name,
								priceDelta = o.PriceDelta.Minor,
							}),
					}),
				});
			}
		}

		var json = JsonSerializer.Serialize(new
		{
			v        = PROTOCOL,
			store    = storeName,
			enabled  = settings.Enabled,
			serving  = settings.PickupAtBar ? "bar" : "table",
			groups   = outGroups,
			products = outProducts,
		}, JsonOptions);

		// The SHA-256 hash is taken over the exact UTF-8 bytes of the serialized JSON, so any
		// change in order, price, text or settings gives a new hash.
		return new QrMenu(
			Json: json,
			Hash: Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json))),
			Pictures: pictures,
			Products: outProducts.Count);
	}

	/// <summary>Хеш на съдържанието на картината.</summary>
	public static string PictureHash(byte[] bytes) =>
		Convert.ToHexStringLower(SHA1.HashData(bytes));

	/// <summary>
	/// Written into the JSON as v.
	/// </summary>
	private const int PROTOCOL = 1;

	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};
}
