using System.Globalization;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// What the till sent to the external system (ERP): documents, customers and daily closures, each
/// with its state, the ERP's number, and the ERP's reason when it refused one. A refused item is
/// never sent again by itself; „Испрати повторно“ puts it back in the queue once it is fixed.
/// </summary>
public sealed class ErpDocumentsPage : PageDialog
{
    /// <summary>How many of the latest items the page lists.</summary>
    private const int Shown = 300;

    private static readonly string[] Headings = ["Креирано", "Што", "Број", "Износ", "Состојба", "Во ERP", "Причина"];

    private readonly IDbBridge _bridge;
    private readonly CatalogueList _list = CatalogueList.Of("150,130,80,110,110,110,*", Headings, 3);
    private readonly CheckBox _refusedOnly = SystemTabUi.Check("Само одбиените");
    private readonly Tap _again = SystemTabUi.Button("Испрати повторно", TapKind.Primary, 220, 56);

    public ErpDocumentsPage(AdminContext context) : base("Фактури и одбиени во надворешниот систем", 1100, 700)
    {
        _bridge = context.Services.GetRequiredService<IDbBridge>();
        _list.EmptyText = "Ништо не е пратено во надворешниот систем.";
        _list.Height = 500;
        _list.SelectionChanged += () => _again.Enabled = _list.SelectedTag is Item { Refused: true };
        _refusedOnly.IsCheckedChanged += async (_, _) => await LoadAsync();
        _again.Click += async (_, _) => await SendAgainAsync();
        _again.Enabled = false;

        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(_refusedOnly);
        body.Children.Add(_list);
        Body = body;
        SetFooter(_again);
        AttachedToVisualTree += async (_, _) => await LoadAsync();
    }

    /// <summary>One outbox item as listed; <see cref="Refused"/> when the ERP turned it down.</summary>
    private sealed record Item(Guid Id, bool Refused);

    private async Task LoadAsync()
    {
        DbResult rows = await _bridge.QueryAsync(
            """
            SELECT o.id, o.entity_type, o.status, o.created_at, o.erp_id, o.last_error, d.number, d.total_minor, c.name
              FROM outbox o
              LEFT JOIN document d ON o.entity_type = 'Document' AND d.id = o.entity_id
              LEFT JOIN customer c ON o.entity_type = 'Customer' AND c.id = o.entity_id
             WHERE o.entity_type IN ('Customer', 'Document', 'FiscalClosure') AND (@refused = 0 OR o.status = 'Rejected')
             ORDER BY o.created_at DESC
             LIMIT @limit;
            """,
            new Dictionary<string, object?> { ["refused"] = _refusedOnly.IsChecked == true ? 1 : 0, ["limit"] = Shown });
        _list.SetRows(rows.Rows.Select(row =>
        {
            bool refused = row.GetString("status") == "Rejected";
            string[] cells =
            [
                row.GetDateTime("created_at")?.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) ?? string.Empty,
                row.GetString("entity_type") switch { "Document" => "Документ", "Customer" => "Купувач", _ => "Дневен извештај" },
                row.GetInt64("number")?.ToString(CultureInfo.InvariantCulture) ?? row.GetString("name") ?? string.Empty,
                row.GetInt64("total_minor") is { } total ? MoneyText.Format(new Money(total)) : string.Empty,
                row.GetString("status") switch
                {
                    "Sent" => "Пратено", "Rejected" => "Одбиено", "Skipped" => "Не се праќа", _ => "Чека",
                },
                row.GetString("erp_id") ?? string.Empty,
                row.GetString("last_error") ?? string.Empty,
            ];
            return new CatalogueRow(new Item(row.GetGuid("id") ?? Guid.Empty, refused), cells, refused ? Ui.Red : null);
        }));
        _again.Enabled = _list.SelectedTag is Item { Refused: true };
    }

    /// <summary>The refused item goes back in the queue, to be sent on the uploader's next pass.</summary>
    private async Task SendAgainAsync()
    {
        if (_list.SelectedTag is not Item { Refused: true } item) return;
        await _bridge.ExecuteAsync(
            "UPDATE outbox SET status = 'Pending', attempts = 0, next_attempt_at = NULL WHERE id = @id AND status = 'Rejected';",
            new Dictionary<string, object?> { ["id"] = item.Id });
        await LoadAsync();
    }
}
