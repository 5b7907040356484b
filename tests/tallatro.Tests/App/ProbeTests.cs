using tallatro.Services;
using tallatro.Models;
using Xunit;

namespace tallatro.Tests.App;

public class ProbeTests
{
    [Fact]
    public async Task Probe()
    {
        var d = new DeviceConfig { Id = "x" };
        Assert.Equal("x", d.Id);
        var c = new NamedPipesClient("nope-pipe");
        await Assert.ThrowsAnyAsync<Exception>(() => c.CallAsync<object>("getStatus"));
    }
}
