using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;

namespace ZalmeVex.Web;

/// <summary>
/// Who is knocking. A device is recognised by its pairing cookie; unknown ones are refused. Requests that
/// come through the remote door only reach a few open paths.
/// </summary>
internal static class PhoneGate
{
    /// <summary>
    /// Cookie name and the HttpContext.Items key match; endpoints read the recognised device from
    /// Items under this key.
    /// </summary>
    public const string Cookie = "nsox_phone";
    public const string Item = "nsox_phone";

    /// <summary>
    /// Reachable in the shop without a cookie so a new device can pair and load the script.
    /// </summary>
    private static readonly string[] Open = ["/pair", "/_framework/blazor.web.js", "/favicon.ico"];

    // Through the remote door only these paths and the Blazor connection are reachable.
    private static readonly string[] RemoteOpen = ["/", "/_framework/blazor.web.js", "/favicon.ico", "/pulse/claim", "/pair"];

    public static async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        var path = context.Request.Path.Value ?? "/";
        // Remote requests are first held to the short path list, then must still carry a pairing
        // cookie, except the claim itself.
        bool remote = PulseAccess.IsRemote(context);
        if (remote)
        {
            context.Items["nsox_remote"] = true;
            var access = context.RequestServices.GetService<PulseAccess>();
            // When the remote door is closed or missing, every remote path answers 404, as if
            // nothing were there.
            if (access is null || !access.IsOpen || (!RemoteOpen.Any(p => path.Equals(p, StringComparison.OrdinalIgnoreCase))
                && !path.StartsWith("/_blazor", StringComparison.OrdinalIgnoreCase)))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            if (path.Equals(PulseEndpoints.Claim, StringComparison.OrdinalIgnoreCase))
            {
                // Not a phone yet: the claim sets the cookie.
                await next(context).ConfigureAwait(false);
                return;
            }
        }
        else if (Open.Any(p => path.Equals(p, StringComparison.OrdinalIgnoreCase))
            || path.StartsWith("/till/", StringComparison.OrdinalIgnoreCase))
        {
            // Pairing and the till pages pass without a cookie.
            await next(context).ConfigureAwait(false);
            return;
        }

        var repository = context.RequestServices.GetRequiredService<ZalmeVex.Core.Application.PhonePairing>();
        // An empty or missing cookie goes to the repository as is and yields no phone.
        var phone = await repository.RecogniseAsync(context.Request.Cookies[Cookie], context.RequestAborted).ConfigureAwait(false);
        if (phone is null)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            // The Blazor connection is refused the same way; only say why on a page load.
            if (!path.StartsWith("/_blazor", StringComparison.OrdinalIgnoreCase))
            {
                context.RequestServices.GetService<PhoneServerLog>()?.Logger.LogWarning(
                    "Phone not recognised on {Path} ({Door}): {Cookie}", path, remote ? "Оксипулс" : "in the shop",
                    string.IsNullOrEmpty(context.Request.Cookies[Cookie]) ? "no pairing cookie came" : "a cookie came, but no paired phone has it");
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.WriteAsync(PhonePages.NotPaired(), context.RequestAborted).ConfigureAwait(false);
            }
            return;
        }
        // Stored before the remote and scanner checks so later middleware and endpoints can read
        // the device.
        context.Items[Item] = phone;
        // Scanners and screens are never let through the remote door.
        if (remote && (phone.IsScanner || phone.IsScreen))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        // The reader has its own door: whatever a scanner comes to, it is sent to /scan.
        var scanPath = path.Equals("/scan", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/scan/", StringComparison.OrdinalIgnoreCase);
        // Scanners may only use /scan, and other devices never may; mismatched GETs are redirected
        // to their own page.
        if (phone.IsScanner != scanPath)
        {
            // A Blazor circuit or a form post cannot follow a redirect usefully, so it is refused
            // outright.
            if (path.StartsWith("/_blazor", StringComparison.OrdinalIgnoreCase)
                || context.Request.Method != HttpMethods.Get)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            context.Response.Redirect(phone.IsScanner ? "/scan" : "/");
            return;
        }
        await next(context).ConfigureAwait(false);
    }
}
