using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Devices.Fiscal;
using ZalmeVex.Printing;

namespace ZalmeVex.Till;

public static partial class TillServices
{
    /// <summary>
    /// The fiscal device and the slip printer the settings name. Training prints nothing fiscal:
    /// its receipts go to a stand-in device and its slips are marked as training.
    /// </summary>
    static partial void AddDevices(IServiceCollection services, TillOptions options)
    {
        services.AddSingleton<IFiscalDevice>(sp => options.Training
            ? new StubFiscalDevice("Обука")
            : FiscalDeviceFactory.CreateAsync(sp.GetRequiredService<ISettingsStore>(), sp.GetService<ILoggerFactory>())
                .GetAwaiter().GetResult());
        services.AddSingleton(sp => new FiscalPrintQueue(sp.GetRequiredService<IFiscalDevice>(), sp.GetRequiredService<IPrintJobStore>(),
            sp.GetRequiredService<IClock>(), sp.GetRequiredService<IAuditLog>()));
        services.AddSingleton(sp =>
        {
            var printer = SlipPrinterFactory.CreateAsync(sp.GetRequiredService<ISettingsStore>(), sp.GetService<ILoggerFactory>())
                .GetAwaiter().GetResult();
            return new SlipService(options.Training ? new TrainingSlipPrinter(printer) : printer, sp.GetService<ILogger<SlipService>>());
        });
    }
}
