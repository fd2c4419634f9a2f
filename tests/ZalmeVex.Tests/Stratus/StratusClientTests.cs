using ZalmeVex.Stratus;

namespace ZalmeVex.Tests.Stratus;

public sealed class StratusClientTests(StratusStubFixture stub) : IClassFixture<StratusStubFixture>
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task RowsPutIntoStratusComeOnceThroughTheCursor()
    {
        await stub.SeedAsync("groups", """[{"id":7,"code":"7","name":"Пијалоци","sortOrder":2}]""");
        var client = stub.Client();

        var first = await client.GetGroupsAsync(string.Empty, Ct);
        var again = await client.GetGroupsAsync(first!.NextCursor, Ct);

        Assert.True(first.Success);
        Assert.Contains(first.Groups, g => g.Id == 7 && g.Name == "Пијалоци" && g.SortOrder == 2);
        Assert.Empty(again!.Groups);
    }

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
        var client = new StratusClient(stub.Http, new StratusOptions { BaseUrl = stub.Url, ApiKey = "k" });

        Assert.Null(await client.GetTimeAsync(Ct));
        Assert.NotEmpty(client.LastError);
    }

    [Fact]
    public async Task TheLicenceAndPlanLeaseAreRefused()
    {
        var client = stub.Client();

        var licence = await client.GetLicenceAsync(1, Guid.NewGuid().ToString(), Ct);
        var lease = await client.GetPlanLeaseAsync(Guid.NewGuid().ToString(), 1, Ct);

        Assert.Equal("notLicensed", licence!.State);
        Assert.Equal("notLicensed", lease!.State);
        Assert.Empty(licence.Payload);
    }
}
