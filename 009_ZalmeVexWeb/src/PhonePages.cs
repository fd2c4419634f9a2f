/*
 * Builds the small standalone HTML pages served outside the Blazor app: a pairing form, an
 * invalid-code page and a not-paired page. Page wraps each body in the same Macedonian-language
 * document and inlines Style.
 */
using System.Net;

namespace ZalmeVex.Web;

internal static class PhonePages
{
    /// <summary>
    /// Style is inserted into Page as an interpolated value, so its CSS braces need no doubling.
    /// The .centre rule stacks content in a full-height column, and inputs and buttons are capped
    /// at 320px wide for phone screens.
    /// </summary>
    public const string Style = """
        :root { --topbar:#1f2a36; --muted:#5b6b7b; --bg:#e9edf1; --panel:#fff; --border:#c3ccd6; --text:#1d2733;
                --primary:#2e7d32; --accent:#1565c0; --danger:#c62828; --brand:#ff5a00; }
        * { box-sizing:border-box; }
        html, body { margin:0; min-height:100%; background:var(--bg); color:var(--text);
                     font:16px/1.4 "Segoe UI", Roboto, Arial, sans-serif; -webkit-tap-highlight-color:transparent; }
        .mark { font-weight:700; font-size:30px; } .mark i { color:var(--brand); font-style:normal; }
        .centre { min-height:100vh; display:flex; flex-direction:column; align-items:center; justify-content:center;
                  padding:24px; text-align:center; gap:12px; }
        .muted { color:var(--muted); }
        input[type=text] { width:100%; max-width:320px; font:inherit; padding:12px; border:1px solid var(--border);
                           border-radius:10px; background:#fff; }
        button, .btn { font:600 16px/1 inherit; font-family:inherit; border:none; border-radius:10px; padding:15px 22px;
                       background:var(--primary); color:#fff; width:100%; max-width:320px; }
        """;

    /// <summary>
    /// The body is inserted unencoded, so callers pass finished markup. Any outside value must be
    /// encoded before it reaches this method, as PairForm does with the code.
    /// </summary>
    private static string Page(string body) => $"""
        <!DOCTYPE html>
        <html lang="mk"><head><meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1, viewport-fit=cover">
        <title>nsOxygen</title><style>{Style}</style></head>
        <body><div class="centre"><div class="mark">ns<i>Oxygen</i></div>{body}</div></body></html>
        """;

    /// <summary>
    /// Posts to /pair with the code HTML-encoded in hidden field "t". The name is limited to 40
    /// characters and required by the browser. The screen flag switches the heading, hint and
    /// placeholder between a kitchen screen and a phone. Setting display:contents on the form lets
    /// its fields lay out as items of the centred column.
    /// </summary>
    public static string PairForm(string code, bool screen = false) => Page($"""
        <h2 style="margin:8px 0 0">{(screen ? "Поврзи го екранот во кујна" : "Поврзи го телефонот")}</h2>
        <p class="muted" style="max-width:320px">{(screen ? "Име по кое касата ќе го препознае, на пр. „Таблет Кујна“ или „Екран Шанк“." : "Име по кое касата ќе го препознае, на пр. „Марко“ или „Телефон 3“.")}</p>
        <form method="post" action="/pair" style="display:contents">
          <input type="hidden" name="t" value="{WebUtility.HtmlEncode(code)}">
          <input type="text" name="name" maxlength="40" placeholder="{(screen ? "Име на екранот" : "Име на телефонот")}" autocomplete="off" required>
          <button type="submit">Поврзи</button>
        </form>
        """);

    /// <summary>
    /// The claim endpoint shows this page when remote access is closed, the request is not remote,
    /// or the code does not redeem.
    /// </summary>
    public static string CodeGone() => Page("""
        <h2 style="margin:8px 0 0">Кодот не важи</h2>
        <p class="muted" style="max-width:320px">Веќе е искористен или истекол. Побарајте нов QR-код на главната каса:
        Администрација → Мобилни телефони/Таблети → Поврзи телефон.</p>
        """);

    /// <summary>
    /// The gate writes this page with a 403 status when a page load comes from a device it does not
    /// recognise.
    /// </summary>
    public static string NotPaired() => Page("""
        <h2 style="margin:8px 0 0">Телефонот не е поврзан</h2>
        <p class="muted" style="max-width:320px">Супервизорот го поврзува телефонот од главната каса:
        Администрација → Мобилни телефони/Таблети → Поврзи телефон, па скенирајте го QR-кодот.</p>
        """);
}
