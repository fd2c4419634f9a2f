using System.Globalization;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Што делат страниците на фискалниот апарат под „Денес“: часовникот, службените пари и
/// периодичните извештаи.
/// </summary>
internal static class FiscalPages
{
    public const string NoDevice = "Фискалниот апарат не го поддржува ова.";

    /// <summary>The till's fiscal device as the one that sets its clock, moves cash and prints
    /// periodic reports; null when the device has no such functions.</summary>
    public static IFiscalOperations? Operations(AdminContext context) =>
        context.Services.GetRequiredService<IFiscalDevice>() as IFiscalOperations;

    public static string Stamp(DateTime when) => when.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>A day picker as the reports use, in the local dd.MM.yyyy form.</summary>
    public static CalendarDatePicker DateBox() => new()
    {
        SelectedDateFormat = CalendarDatePickerFormat.Custom, CustomDateFormatString = "dd.MM.yyyy",
        FontSize = 17, Height = 46, Width = 200,
    };

    public static void Refuse(TextBlock line, string text) => DevicesUi.Show(line, new SetupMessage(text, true));

    /// <summary>What the device said about a report: printed, not supported, or its error.</summary>
    public static void Show(TextBlock line, FiscalOperationResult result) => DevicesUi.Show(line, new SetupMessage(
        result.Success ? "Извештајот е испечатен на фискалниот апарат."
            : result.Message ?? (result.Supported ? "Апаратот не го испечати извештајот." : NoDevice),
        !result.Success));
}
