using Meow.Core;
using Meow.Stubs;

namespace Meow.Tests;

// Reply, CreatePairCode and AckMailNotices send a JSON body whose media type comes from the
// StringTable stand-in, which is not a valid media type; those calls can only run with the real table.
public class ReplyClientTests
{
    [Fact]
    public async Task TalksToTheDaemonOverHttp()
    {
        using var daemon = new ReplyDaemonStub("secret");
        var client = new ReplyClient(daemon.BaseUrl, "secret");

        Assert.True(await client.Health());
        Assert.Null(await client.Check());
        var usage = await client.Usage();
        Assert.Equal((0, DateTime.UtcNow.ToString("yyyy-MM")), (usage.Requests, usage.Month));
        var (notices, status) = await client.MailNotices();
        Assert.Empty(notices);
        Assert.Equal((0, 0), (status.Stored, status.Pending));
    }

    [Fact]
    public async Task WrongTokenIsRefusedAndUnreachableDaemonIsUnhealthy()
    {
        using var daemon = new ReplyDaemonStub("secret");
        var client = new ReplyClient(daemon.BaseUrl, "wrong");

        Assert.Null((await Assert.ThrowsAsync<ReplyClientException>(client.Usage)).Status);
        await Assert.ThrowsAsync<ReplyClientException>(client.MailNotices);
        Assert.NotNull(await client.Check());
        Assert.False(await client.Health());

        var gone = daemon.BaseUrl;
        daemon.Dispose();
        Assert.False(await new ReplyClient(gone, "secret").Health());
    }
}
