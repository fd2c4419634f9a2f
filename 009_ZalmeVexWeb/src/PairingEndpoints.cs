/*
 * Maps the two pairing routes. A GET on /pair shows the pairing form when the query token t yields
 * a device kind for this access path, and otherwise the code-gone page. A POST completes the
 * pairing with the posted token and name, stores the returned device token in a strict, HTTP-only
 * cookie, and redirects home.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using ZalmeVex.Core.Application;

namespace ZalmeVex.Web;

/// <summary>
/// The door of the phone terminal: the phone offers
/// itself, the comptoir device confirms. The URL carries the pairing token;
/// the cookie carries the device identity.
/// </summary>
internal static class PairingEndpoints
{
    public static void Map(WebApplication app, bool secure)
    {
        app.MapGet("/pair", (HttpContext context, string? t, PhonePairing pairing)
            => Results.Content(t is not null && pairing.KindOf(t, PulseAccess.IsRemote(context)) is { } kind
                ? PhonePages.PairForm(t, kind is DeviceKind.Screen)
                : PhonePages.CodeGone(), "text/html; charset=utf-8"));

        app.MapPost("/pair", async (HttpContext context, PhonePairing pairing, ILoggerFactory logs) =>
        {
            var fields = await context.Request.ReadFormAsync(context.RequestAborted);
            // Read once, then passed to the pairing and used to force a Secure cookie even when
            // the secure flag is off.
            var viaPulse = PulseAccess.IsRemote(context);
            var result = await pairing.CompleteAsync(
                fields["t"].ToString(), fields["name"].ToString(), context.RequestAborted, viaPulse);
            // A null result shows the code-gone page without setting any cookie.
            if (result is not var (device, token))
                return Results.Content(PhonePages.CodeGone(), "text/html; charset=utf-8");

            context.Response.Cookies.Append("nsox_phone", token, new CookieOptions
            {
                HttpOnly = true, Secure = secure || viaPulse, SameSite = SameSiteMode.Strict,
                Path = "/", IsEssential = true, Expires = DateTimeOffset.UtcNow.AddYears(5),
            });
            return Results.Redirect("/");
        }).DisableAntiforgery();
    }
}
