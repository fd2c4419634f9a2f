using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Stratus;

namespace ZalmeVex.Till;

/// <summary>Registers remote support: the session object, its key kept under the data root.</summary>
public static class RemoteSupportServices
{
    public static IServiceCollection AddRemoteSupport(IServiceCollection services, TillOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        services.AddSingleton(sp =>
        {
            var support = new RemoteSupport(sp.GetRequiredService<ISettingsStore>(), sp.GetService<IAuditLog>(),
                sp.GetRequiredService<IClock>(), sp.GetRequiredService<ILogger<RemoteSupport>>(),
                Path.Combine(AppPaths.Root, "remote-support"));
            // Support asks through Stratus: a start goes ahead only where the till allows it unattended.
            if (sp.GetService<RemoteSupportBell>() is { } bell)
            {
                bell.Rang += ring => _ = ring.Action switch
                {
                    "start" => support.StartAsync(RemoteSupportOrigin.Stratus, 0),
                    "stop" => support.StopAsync(ring.Message.Length > 0 ? ring.Message : "Запрено од Вектор Софт."),
                    _ => Task.CompletedTask,
                };
            }
            return support;
        });
        return services;
    }
}
