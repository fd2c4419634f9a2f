/*
 * Hosts the phone web app in a Kestrel server that it builds, starts and stops on demand.
 * StartAsync sets up listening on loopback or all interfaces, with optional TLS through
 * ConfigureHttps. It registers the phone services and then the caller's extra services. It then
 * wires request handling in order: mk-MK localisation, PhoneGate, antiforgery and then the
 * endpoints. The running app is kept in _app, which IsRunning and StopAsync read. Address is
 * filled from the first bound URL only once startup has succeeded.
 */
using System.Globalization;
using System.Net;
using System.Net.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;

namespace ZalmeVex.Web;

/// <summary>
/// A null Tls leaves the listener on plain HTTP. LoopbackOnly binds to the IPv4 loopback address
/// only, instead of every interface.
/// </summary>
public sealed record PhoneServerOptions(int Port, PhoneTls? Tls, bool LoopbackOnly = false);

public sealed class PhoneServer(PhoneServerOptions options,
    Action<IServiceCollection> addServices, PhoneSettings? settings = null) : IAsyncDisposable
{
    /// <summary>
    /// This is the only supported culture and the default, so every request is formatted as mk-MK
    /// whatever the browser asks for.
    /// </summary>
    private static readonly CultureInfo Mk = new("mk-MK");

    private readonly PhoneServerOptions _options = options;
    /// <summary>
    /// This callback runs after the built-in registrations. With the default container, a later
    /// registration of the same service wins when one instance is resolved, so callers can replace
    /// these.
    /// </summary>
    private readonly Action<IServiceCollection> _addServices = addServices;
    /// <summary>
    /// Without settings, a PhoneSettings built from the default auto-logout is registered, so pages
    /// always find one in the container.
    /// </summary>
    private readonly PhoneSettings _settings = settings ?? new PhoneSettings(ZalmeVex.Data.TerminalSettings.DefaultAutoLogoutSeconds);

    private WebApplication? _app;
    public Uri? Address { get; private set; }
    public bool IsRunning => _app is not null;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(PhoneServer).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });
        // With no providers, nothing is logged unless the caller registers a PhoneServerLog, which
        // the gate looks up.
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(kestrel =>
        {
            if (_options.LoopbackOnly)
            {
                kestrel.Listen(IPAddress.Loopback, _options.Port, ConfigureHttps);
            }
            else
            {
                kestrel.ListenAnyIP(_options.Port, ConfigureHttps);
            }
        });
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddAntiforgery();
        builder.Services.AddScoped<PhoneSession>();
        builder.Services.AddSingleton<PhoneLogins>();
        builder.Services.AddSingleton<PhonePinLocks>();
        builder.Services.AddSingleton(_settings);
        builder.Services.AddScoped<PhoneTables>();
        builder.Services.AddScoped<OwnerDashboard>();
        _addServices(builder.Services);

        var app = builder.Build();
        app.UseRequestLocalization(new RequestLocalizationOptions
        {
            DefaultRequestCulture = new RequestCulture(Mk),
            SupportedCultures = [Mk],
            SupportedUICultures = [Mk]
        });
        // The gate must run before antiforgery and the endpoints, so unrecognised devices are
        // refused before any page or handler runs.
        app.Use(PhoneGate.InvokeAsync);
        app.UseAntiforgery();
        // The script comes from an embedded resource. The gate lists this path as open, so
        // unpaired devices can still load it.
        app.MapGet("/_framework/blazor.web.js", () => Results.Stream(
            typeof(PhoneServer).Assembly
                .GetManifestResourceStream("zalmevex.web.blazor.web.js")!,
            "text/javascript"));
        PairingEndpoints.Map(app, _options.Tls is not null);
        PulseEndpoints.Map(app);
        ZalmeVex.Web.Till.TillEndpoints.Map(app);
        ScannerPage.Map(app);
        app.MapRazorComponents<ZalmeVex.Web.Components.App>().AddInteractiveServerRenderMode();
        // _app is assigned only after a successful start, so if StartAsync throws, IsRunning stays
        // false.
        await app.StartAsync(cancellationToken).ConfigureAwait(false);
        _app = app;
        Address = new Uri(app.Urls.First().Replace("[::]", "localhost", StringComparison.Ordinal));
    }

    /// <summary>
    /// Runs once for each listen address. Without Tls it adds nothing, so the endpoint stays plain
    /// HTTP.
    /// </summary>
    private void ConfigureHttps(ListenOptions listen)
    {
        if (_options.Tls is null)
        {
            return;
        }
        // Every handshake gets the same prebuilt certificate context; the client hello is ignored.
        listen.UseHttps(new TlsHandshakeCallbackOptions
        {
            OnConnection = _ => ValueTask.FromResult(new SslServerAuthenticationOptions
            {
                ServerCertificateContext = _options.Tls.Context
            })
        });
    }

    public async Task StopAsync()
    {
        if (_app is { } app)
        {
            // Cleared before awaiting, so a later StopAsync or DisposeAsync finds nothing and does
            // not stop the app twice.
            _app = null;
            await app.StopAsync().ConfigureAwait(false);
            await app.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// On a server that was never started, this does nothing.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}

public sealed record PhoneServerLog(Microsoft.Extensions.Logging.ILogger Logger);
