using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Devices.Fiscal;
using ZalmeVex.Printing;
using ZalmeVex.Web.Till;

namespace ZalmeVex.Till;

/// <summary>What the setup wizard must ask at the start.</summary>
public enum SetupNeed
{
    /// <summary>The till is set up.</summary>
    None,

    /// <summary>Set up before the licence choice existed: only that is asked.</summary>
    LicenceOnly,

    /// <summary>A new till: every page.</summary>
    Everything,
}

/// <summary>The fiscal device as saved in the settings.</summary>
public sealed record SetupDevice(string Kind, string Port, string Model, string Baud);

public static partial class SetupWizardSteps
{
    /// <summary>Set once the wizard has finished.</summary>
    public const string DoneKey = "setup.done";

    /// <summary>The licence choice: "own" (free or the till's own licence) or "stratus".</summary>
    public const string LicenceKey = "setup.licence";

    /// <summary>The fiscal device kinds the wizard offers, in its order.</summary>
    public static readonly IReadOnlyList<string> DeviceKinds = ["serial", "tcp", "stub"];

    public static async Task<SetupNeed> NeedAsync(IServiceProvider services, bool client)
    {
        var settings = services.GetRequiredService<ISettingsStore>();
        // A second till's own part is its devices, kept on it alone.
        if (client) return await settings.GetAsync(FiscalDeviceFactory.KindKey).ConfigureAwait(false) is null ? SetupNeed.Everything : SetupNeed.None;
        if (await settings.GetAsync(DoneKey).ConfigureAwait(false) != "1")
        {
            // A till that already sold was set up before the wizard kept its mark.
            var sold = (await services.GetRequiredService<IDbBridge>()
                .QueryAsync("SELECT COUNT(*) AS n FROM document;").ConfigureAwait(false)).First?.GetInt64("n") > 0;
            if (!sold) return SetupNeed.Everything;
            await settings.SetAsync(DoneKey, "1").ConfigureAwait(false);
        }
        return await settings.GetAsync(LicenceKey).ConfigureAwait(false) is null ? SetupNeed.LicenceOnly : SetupNeed.None;
    }

    public static Task SaveLicenceAsync(ISettingsStore settings, bool own) => settings.SetAsync(LicenceKey, own ? "own" : "stratus");

    public static async Task SaveTerminalAsync(TerminalSettings terminal, IDbBridge database, bool retail, bool touch, TimeOnly dayStart,
        bool vatPayer)
    {
        terminal.Vertical = retail ? "Retail" : "Restaurant";
        terminal.DefaultScreenMode = touch ? "Touch" : "Keyboard";
        terminal.BusinessDayStart = dayStart;
        terminal.IsVatPayer = vatPayer;
        await terminal.SaveAsync(database).ConfigureAwait(false);
    }

    public static async Task<SetupDevice> LoadDeviceAsync(ISettingsStore settings)
    {
        async Task<string> Read(string key) => await settings.GetAsync(key).ConfigureAwait(false) ?? string.Empty;
        var kind = await Read(FiscalDeviceFactory.KindKey).ConfigureAwait(false);
        return new SetupDevice(kind.Length == 0 ? "stub" : kind, await Read(FiscalDeviceFactory.PortKey).ConfigureAwait(false),
            await Read(FiscalDeviceFactory.ModelKey).ConfigureAwait(false), await Read(FiscalDeviceFactory.BaudKey).ConfigureAwait(false));
    }

    public static async Task SaveDeviceAsync(ISettingsStore settings, string kind, string port, string model, string baud)
    {
        var none = kind == "stub";
        await settings.SetAsync(FiscalDeviceFactory.KindKey, kind).ConfigureAwait(false);
        await settings.SetAsync(FiscalDeviceFactory.PortKey, none ? null : port).ConfigureAwait(false);
        await settings.SetAsync(FiscalDeviceFactory.ModelKey, none ? null : model).ConfigureAwait(false);
        await settings.SetAsync(FiscalDeviceFactory.BaudKey, kind == "serial" ? baud : null).ConfigureAwait(false);
    }

    public static string DescribeDevice(string kind, string model, string port) => kind switch
    {
        "serial" => $"{model} на {(port.Length > 0 ? port : "(нема порт)")}",
        "tcp" => $"{model} на мрежа, {port}",
        _ => "Без фискален апарат",
    };

    /// <summary>The slip printers this computer has.</summary>
    public static IReadOnlyList<SlipPrinterTarget> Printers() => SlipPrinterFactory.Enumerate();

    public static async Task SavePrinterAsync(ISettingsStore settings, SlipPrinterTarget? printer)
    {
        await settings.SetAsync(SlipPrinterFactory.KindKey, printer?.Kind ?? "none").ConfigureAwait(false);
        await settings.SetAsync(SlipPrinterFactory.TargetKey, printer?.Target).ConfigureAwait(false);
    }

    /// <summary>Prints a test slip on the printer; whether it printed and the words to show.</summary>
    public static async Task<(bool Printed, string Message)> TestPrinterAsync(ISettingsStore settings, SlipPrinterTarget printer)
    {
        var result = await new SlipService(SlipPrinterFactory.ForTarget(printer.Target)).PrintTestAsync().ConfigureAwait(false);
        return result.Success ? (true, "Пробата е испечатена.") : (false, "Пробата не се испечати: " + result.Message);
    }

    /// <summary>The last page: what the wizard will set up.</summary>
    public static string Summary(ClientConfig? client, bool free, bool standalone, string vertical, string screenMode, bool vatPayer,
        string device, string? printer, QuickSetupPlan? plan)
    {
        var text = new StringBuilder();
        if (client is not null) text.AppendLine($"Втора каса „{client.Name}“ на главната {client.Master.Host}.");
        else
        {
            text.AppendLine(free ? "Бесплатна верзија." : standalone ? "Самостојна каса со лиценца." : "Каса со Stratus.");
            text.AppendLine($"{vertical}, {screenMode}, {(vatPayer ? "даночен обврзник" : "не е даночен обврзник")}.");
        }
        text.AppendLine($"Фискален апарат: {device}.");
        text.AppendLine($"Печатач на маркери: {printer ?? "нема"}.");
        if (plan is not null)
        {
            text.AppendLine($"Администратор: {plan.Administrator.Name}; корисници: {plan.Users.Count}; групи: {plan.Groups.Count}; артикли: {plan.Ticked.Count}.");
            if (!plan.Retail) text.AppendLine(string.Join(", ", plan.Rooms.Select(r => $"{r.Name} ({QuickSetup.TablesText(r.Tables)})")) + ".");
        }
        return text.ToString().TrimEnd();
    }
}
