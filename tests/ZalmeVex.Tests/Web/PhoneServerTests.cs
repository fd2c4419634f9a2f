/*
 * Drives the phone server over HTTP through PhoneHost, with a fresh host and database for each
 * test. The tests cover pairing by code and the one-shot cookie, the gate that keeps unpaired
 * requests out and sends each device kind to its own pages, the remote door opened through
 * PulseAccess and marked by a Cf-Ray header, the kitchen screen, the scanner endpoint, the
 * second-till endpoints that run SQL and locks on the master, and TLS. The helpers at the end
 * build the pairing form, remote-marked requests and token-carrying JSON posts.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Web;
using ZalmeVex.Web.Till;

namespace ZalmeVex.Tests.Web;

public sealed class PhoneServerTests
{
    [Fact]
    public async Task Pairing_GivesTheCookieThatOpensThePinLogin_AndTheCodeOnlyOnce()
    {
        await using var host = await PhoneHost.StartAsync();
        var code = host.Pairing.NewCode(3, DeviceKind.Phone, null, false);
        // The code from the pairing link opens a form that posts it back in the field t.
        var form = await host.Client().GetStringAsync($"/pair?t={code}");
        Assert.Contains("name=\"t\"", form);

        using var paired = await host.Client().PostAsync("/pair", Form(code, "Марко"));
        Assert.Equal(HttpStatusCode.Redirect, paired.StatusCode);
        // Single asserts the response sets exactly one cookie.
        var cookie = paired.Headers.GetValues("Set-Cookie").Single();
        Assert.StartsWith("nsox_phone=", cookie);
        Assert.Contains("httponly", cookie, StringComparison.OrdinalIgnoreCase);

        // The code is spent: a second pairing with it gets no cookie.
        using var again = await host.Client().PostAsync("/pair", Form(code, "Друг"));
        // A code can pair one device only; a second post with it sets no cookie.
        Assert.False(again.Headers.Contains("Set-Cookie"));

        // The paired phone gets the app, prerendered at the PIN pad, with the script that makes it live.
        var token = cookie["nsox_phone=".Length..cookie.IndexOf(';')];
        // The cookie value alone opens the app page for the paired phone.
        var page = await host.Client(token).GetStringAsync("/");
        // The Blazor marker shows the page was prerendered, and the keys class is the PIN pad it
        // starts on.
        Assert.Contains("<!--Blazor:", page);
        Assert.Contains("class=\"keys\"", page);
        Assert.Contains("/_framework/blazor.web.js", page);
    }

    [Fact]
    public async Task Gate_RefusesWhatIsNotPaired_AndKeepsEachKindAtItsOwnDoor()
    {
        await using var host = await PhoneHost.StartAsync();
        var client = host.Client();

        using var home = await client.GetAsync("/");
        Assert.Equal(HttpStatusCode.Forbidden, home.StatusCode);
        Assert.Contains("не е поврзан", await home.Content.ReadAsStringAsync());
        // A cookie value no pairing issued is refused like no cookie at all.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client("forged").GetAsync($"/table/{Guid.NewGuid()}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/scan/code", JsonContent.Create(new { code = "101" }))).StatusCode);
        // The remote door is closed: nothing is there at all.
        using var remote = new HttpRequestMessage(HttpMethod.Get, "/pair");
        remote.Headers.Add("Cf-Ray", "x");
        // A Cf-Ray header marks the request as coming through the remote door, which answers 404
        // while it is not open.
        Assert.Equal(HttpStatusCode.NotFound, (await client.SendAsync(remote)).StatusCode);
        // The Blazor script is open before pairing, and comes from the embedded package file.
        var script = await client.GetStringAsync("/_framework/blazor.web.js");
        Assert.Contains("Blazor", script);

        var scanner = await host.PairAsync(DeviceKind.Scanner, "Скенер");
        var phone = await host.PairAsync(DeviceKind.Phone, "Телефон");
        // Each kind is redirected to its own page: a scanner from the home page to /scan, a phone
        // from /scan back to the home page.
        Assert.Equal("/scan", (await host.Client(scanner).GetAsync("/")).Headers.Location?.ToString());
        Assert.Equal("/", (await host.Client(phone).GetAsync("/scan")).Headers.Location?.ToString());
        // A phone's cookie cannot post scans even though it is paired.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client(phone).PostAsync("/scan/code", JsonContent.Create(new { code = "101" }))).StatusCode);
        Assert.Contains("ZXingBrowser", await host.Client(scanner).GetStringAsync("/scan/zxing.js"));
    }

    [Fact]
    public async Task RemoteDoor_ClaimCarriesThePhoneOut_AndLetsOnlyThePagesOnItsList()
    {
        var pulse = new PulseAccess();
        // The PulseAccess instance goes into the server's container, so the test can open the
        // remote door on it.
        await using var host = await PhoneHost.StartAsync(s => s.AddSingleton(pulse));
        var phone = await host.PairAsync(DeviceKind.Phone, "Телефон");
        var scanner = await host.PairAsync(DeviceKind.Scanner, "Скенер");
        // While the door is closed, /pulse/go sends the phone back to the home page.
        Assert.Equal("/", (await host.Client(phone).GetAsync("/pulse/go")).Headers.Location?.ToString());   // door closed

        pulse.Open("remote-shop.example");
        var go = (await host.Client(phone).GetAsync("/pulse/go")).Headers.Location!;
        // Once opened, /pulse/go redirects to the remote host name given to Open.
        Assert.Equal("remote-shop.example", go.Host);
        using var claim = await Remote(host.Client(), go.PathAndQuery);
        Assert.Equal(HttpStatusCode.Redirect, claim.StatusCode);
        // The claim needs no cookie of its own; it answers with the cookie of the phone that asked
        // for the link.
        Assert.Contains($"nsox_phone={phone}", claim.Headers.GetValues("Set-Cookie").Single());
        Assert.False((await Remote(host.Client(), go.PathAndQuery)).Headers.Contains("Set-Cookie"));   // one-shot

        Assert.Equal(HttpStatusCode.OK, (await Remote(host.Client(phone), "/")).StatusCode);
        // Through the remote door the phone gets its home page, but a table page is not on the
        // door's list and answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Remote(host.Client(phone), $"/table/{Guid.NewGuid()}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Remote(host.Client(scanner), "/")).StatusCode);
        // A scanner's cookie and no cookie are both refused at the remote door.
        Assert.Equal(HttpStatusCode.Forbidden, (await Remote(host.Client(), "/")).StatusCode);
    }

    [Fact]
    public async Task KitchenScreen_ShowsTheOpenTicketsOfItsOwnStations()
    {
        await using var host = await PhoneHost.StartAsync();
        // Builds a one-line ticket for a given station and table, so two tickets differ only in
        // those.
        KitchenTicket Ticket(long station, string table) => new(Guid.NewGuid(), Guid.NewGuid(), 1, station, "Кујна", table, "Марко", 2,
            null, DateTime.Now, null, [new KitchenTicketLine(Guid.NewGuid(), "Пица Капричиоза", Quantity.FromDecimal(2), "без печурки", false)]);
        await host.Board.AddAsync(Ticket(1, "Маса 7"));
        await host.Board.AddAsync(Ticket(2, "Маса 9"));
        // The screen is paired to station 1 only, so only the first ticket should show.
        var screen = await host.PairAsync(DeviceKind.Screen, "Екран", [1]);

        // The page is HTML-decoded first so the assertions match the text even if it was written
        // as entities.
        var page = WebUtility.HtmlDecode(await host.Client(screen).GetStringAsync("/"));

        Assert.Contains("class=\"kds\"", page);
        Assert.Contains("Маса 7", page);
        Assert.Contains("без печурки", page);
        Assert.DoesNotContain("Маса 9", page);
    }

    [Fact]
    public async Task Scanner_PostsACodeToTheAttachedSale()
    {
        await using var host = await PhoneHost.StartAsync();
        var scanner = host.Client(await host.PairAsync(DeviceKind.Scanner, "Скенер"));
        var scanned = new List<string>();
        // The handler records each code and answers with a fixed result; disposing the attachment
        // detaches it when the test ends.
        using var _ = host.Scans.Attach((code, _) =>
        {
            scanned.Add(code);
            return Task.FromResult(new PhoneScanResult(PhoneScanState.Added, "Додадено", "Еспресо", 80m, 80m));
        }, () => 80m);

        using var response = await scanner.PostAsync("/scan/code", JsonContent.Create(new { code = "101" }));
        var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

        Assert.Equal(["101"], scanned);
        Assert.Equal("Added", answer["state"]!.GetValue<string>());
        // The price comes back as text with two decimals and a comma separator, so 80m gives
        // "80,00".
        Assert.Equal("80,00", answer["price"]!.GetValue<string>());
    }

    [Fact]
    public async Task SecondTill_PairsWithATillCode_ThenQueriesAndLocksThroughTheMaster()
    {
        await using var host = await PhoneHost.StartAsync();
        var client = host.Client();
        // A till route without a token is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(client, "/till/query", null, new JsonObject { ["sql"] = "select 1" })).StatusCode);
        // A phone's code does not pair a till, nor does a phone's cookie open the till's routes.
        using var wrong = await client.PostAsync("/till/pair", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["code"] = host.Pairing.NewCode(3, DeviceKind.Phone, null, false), ["name"] = "Каса 2" }));
        // A code issued for a phone is refused on the till's pairing route.
        Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);
        var phone = await host.PairAsync(DeviceKind.Phone, "Телефон");
        // A phone's cookie sent as the till token is refused as well.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(client, "/till/query", phone, new JsonObject { ["sql"] = "select 1" })).StatusCode);

        using var pair = await client.PostAsync("/till/pair", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["code"] = host.Pairing.NewCode(3, DeviceKind.Till, null, false), ["name"] = "Каса 2" }));
        // Pairing a till answers with JSON, not a cookie: the master's name from TillHostInfo and
        // the token for the till routes.
        var paired = JsonNode.Parse(await pair.Content.ReadAsStringAsync())!;
        Assert.Equal("Каса 1", paired["hostName"]!.GetValue<string>());
        var token = paired["token"]!.GetValue<string>();

        // Parameters travel as typed wrappers, so {"i": 7} is an integer, and cells come back the
        // same way, {"s": ...} for text.
        var query = await Json(client, "/till/query", token, new JsonObject
        {
            ["sql"] = "SELECT display_name AS name, @p AS p FROM md_user WHERE id = @id",
            ["p"] = new JsonObject { ["p"] = new JsonObject { ["i"] = 7 }, ["id"] = new JsonObject { ["i"] = 1 } },
        });
        Assert.Equal("Марко", query["rows"]![0]!["name"]!["s"]!.GetValue<string>());
        Assert.Equal(7, query["rows"]![0]!["p"]!["i"]!.GetValue<long>());

        var batch = await Json(client, "/till/batch", token, new JsonObject
        {
            ["commands"] = new JsonArray(
                new JsonObject { ["sql"] = "UPDATE md_user SET display_name = display_name WHERE id <= 3" },
                new JsonObject { ["sql"] = "SELECT display_name AS name FROM md_user WHERE id = 2", ["rows"] = true }),
        });
        // The update touches users 1 to 3, so it reports three affected rows.
        Assert.Equal(3, batch["results"]![0]!["affected"]!.GetValue<int>());
        Assert.Equal("Ана", batch["results"]![1]!["rows"]![0]!["name"]!["s"]!.GetValue<string>());

        var table = Guid.NewGuid();
        var take = await Json(client, "/till/locks/take", token, new JsonObject { ["table"] = table.ToString(), ["userId"] = 1, ["userName"] = "Марко" });
        // A null holder means no one else held the table, so the lock was taken.
        Assert.Null(take["holder"]);
        // The lock is visible to any other holder, here a made-up phone id.
        Assert.NotNull(host.Locks.HeldByOther(table, "phone:x"));
        var pulse = await Json(client, "/till/pulse", token, new JsonObject { ["holds"] = new JsonArray(table.ToString()) });
        Assert.Equal(table, pulse["locks"]![0]!["table"]!.GetValue<Guid>());
        // The pulse answers with the locks this till holds and a floor counter above zero.
        Assert.True(pulse["floor"]!.GetValue<int>() > 0);
    }

    [Fact]
    public async Task Tls_ServesWithTheCertificateKeptInTheFolder_AndTheCookieIsSecure()
    {
        await using var host = await PhoneHost.StartAsync(tls: true);
        Assert.Equal("https", host.Address.Scheme);
        // The ping answers over TLS with the master's name.
        Assert.Contains("Каса 1", await host.Client().GetStringAsync("/till/ping"));
        using var paired = await host.Client().PostAsync("/pair", Form(host.Pairing.NewCode(3, DeviceKind.Phone, null, false), "Марко"));
        // Over TLS the pairing cookie is marked secure.
        Assert.Contains("secure", paired.Headers.GetValues("Set-Cookie").Single(), StringComparison.OrdinalIgnoreCase);
    }

    private static Task<HttpResponseMessage> Remote(HttpClient client, string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        // The Cf-Ray header is what marks a request as coming through the remote door.
        request.Headers.Add("Cf-Ray", "test");
        return client.SendAsync(request);
    }

    private static FormUrlEncodedContent Form(string code, string name) =>
        new(new Dictionary<string, string> { ["t"] = code, ["name"] = name });

    private static Task<HttpResponseMessage> Post(HttpClient client, string path, string? token, JsonObject body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body.ToJsonString()) };
        // The till token travels in its own header, not as a cookie.
        if (token is not null) request.Headers.Add(TillEndpoints.TokenHeader, token);
        return client.SendAsync(request);
    }

    private static async Task<JsonNode> Json(HttpClient client, string path, string token, JsonObject body)
    {
        using var response = await Post(client, path, token, body);
        // Fails the test on any refusal before the body is parsed.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }
}
