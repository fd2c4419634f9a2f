using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;

namespace ZalmeVex.Till;

/// <summary>Registers remote support: the session object, its key kept under the data root.</summary>
public static class RemoteSupportServices
{
    public static IServiceCollection AddRemoteSupport(IServiceCollection services, TillOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        services.AddSingleton(sp => new RemoteSupport(sp.GetRequiredService<ISettingsStore>(), sp.GetService<IAuditLog>(),
            sp.GetRequiredService<IClock>(), sp.GetRequiredService<ILogger<RemoteSupport>>(),
            Path.Combine(AppPaths.Root, "remote-support")));
        return services;
    }
}
