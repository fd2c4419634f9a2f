/*
 * Checks that StratusClient fails softly: if the server cannot be reached, or plain HTTP is used
 * without being allowed, a call returns null and leaves a non-empty LastError.
 */
using ZalmeVex.Stratus;

namespace ZalmeVex.Tests.Stratus;

public sealed class StratusClientTests(StratusStubFixture stub) : IClassFixture<StratusStubFixture>
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task AnUnreachableStratusGivesNullAndSaysWhy()
    {
        var client = stub.Client($"http://127.0.0.1:{StratusStubFixture.ClosedPort()}");

        Assert.Null(await client.GetConfigAsync(Ct));
        Assert.NotEmpty(client.LastError);
    }

    [Fact]
    public async Task PlainHttpIsRefusedUnlessAllowed()
    {
        // Built without AllowHttp, unlike the fixture's Client helper, so the stub's http URL must
        // be refused before any data comes back.
        var client = new StratusClient(stub.Http, new StratusOptions { BaseUrl = stub.Url, ApiKey = "k" });

        Assert.Null(await client.GetTimeAsync(Ct));
        Assert.NotEmpty(client.LastError);
    }
}
