namespace ZalmeVex.Tests;

public class BuildTests
{
    [Fact]
    public void CoreAssemblyLoads() => Assert.Equal("ZalmeVex.Core", typeof(ZalmeVex.Core.Domain.Money).Assembly.GetName().Name);
}
