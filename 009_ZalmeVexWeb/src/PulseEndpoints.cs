/*
 * Maps the two GET handlers of the remote hand-off. Go works only for an in-shop request, and
 * Claim only for a remote one, as judged by PulseAccess.IsRemote. Both need a registered
 * PulseAccess whose IsOpen is true. A failed check on Go redirects to "/", and on Claim it shows
 * CodeGone. Now supplies the time used for both issuing and redeeming.
 */
namespace ZalmeVex.Web;

/// <summary>
/// Remote access. In the shop a paired phone goes to /pulse/go, which issues a claim code and sends it to
/// the remote host; there /pulse/claim redeems the code and sets the pairing cookie.
/// </summary>
internal static class PulseEndpoints
{
    /// <summary>
    /// This path is not on the gate's open list, so by the time the handler runs, the gate has
    /// already set the recognised phone in Items.
    /// </summary>
    public const string Go = "/pulse/go";
    public const string Claim = "/pulse/claim";

    public static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet(Go, (Microsoft.AspNetCore.Http.HttpContext context) =>
        {
            var access = context.RequestServices.GetService<PulseAccess>();
            if (PulseAccess.IsRemote(context) || access is null || !access.IsOpen)
            {
                return Microsoft.AspNetCore.Http.Results.Redirect("/");
            }
            // Only a phone paired in the shop goes on.
            if (context.Items[PhoneGate.Item] is not ZalmeVex.Core.Application.PhoneDevice phone
                || phone.IsScanner || phone.IsScreen
                || context.Request.Cookies[PhoneGate.Cookie] is not { Length: > 0 } token)
            {
                return Microsoft.AspNetCore.Http.Results.Redirect("/");
            }
            // The device's own pairing cookie value is handed to IssueClaim along with the current
            // time, and the short code returned stands in for it in the URL.
            var code = access.IssueClaim(token, Now(context));
            // The code is escaped for use in a query string. The browser then leaves the shop
            // server for the remote hostname over HTTPS.
            return Microsoft.AspNetCore.Http.Results.Redirect($"https://{access.Hostname}{Claim}?c={Uri.EscapeDataString(code)}");
        });
        app.MapGet(Claim, (Microsoft.AspNetCore.Http.HttpContext context) =>
        {
            var access = context.RequestServices.GetService<PulseAccess>();
            if (!PulseAccess.IsRemote(context) || access is null || !access.IsOpen)
            {
                return Microsoft.AspNetCore.Http.Results.Content(PhonePages.CodeGone(), "text/html; charset=utf-8");
            }
            // A missing "c" parameter reaches Redeem as an empty string.
            var token = access.Redeem(context.Request.Query["c"].ToString(), Now(context));
            if (token is null)
            {
                return Microsoft.AspNetCore.Http.Results.Content(PhonePages.CodeGone(), "text/html; charset=utf-8");
            }
            // Whatever token Redeem returns becomes the remote pairing cookie. Secure means it
            // travels only over HTTPS, and Lax lets it go with the top-level redirect to "/". It
            // lasts five years.
            context.Response.Cookies.Append(PhoneGate.Cookie, token,
                new Microsoft.AspNetCore.Http.CookieOptions
                {
                    HttpOnly = true,
                    Secure = true,
                    SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax,
                    Path = "/",
                    IsEssential = true,
                    Expires = DateTimeOffset.UtcNow.AddYears(5)
                });
            return Microsoft.AspNetCore.Http.Results.Redirect("/");
        });
    }

    /// <summary>
    /// Falls back to the local DateTime.Now when no IClock is registered.
    /// </summary>
    private static DateTime Now(Microsoft.AspNetCore.Http.HttpContext context)
        => context.RequestServices.GetService<ZalmeVex.Core.Ports.IClock>()?.Now ?? DateTime.Now;
}
