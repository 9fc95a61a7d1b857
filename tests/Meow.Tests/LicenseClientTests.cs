/*
 * Runs LicenseClient against a local LicenseServerStub to check how server failures map to
 * LicenseFailure kinds.
 */
using Meow.Core;
using Meow.Stubs;

namespace Meow.Tests;

public class LicenseClientTests
{
    [Fact]
    public async Task ActivationIsRefusedByTheServer()
    {
        using var server = new LicenseServerStub();
        var client = new Licensing.LicenseClient(Licensing.LicenseClient.ParseEndpoints(server.BaseUrl.AbsoluteUri));

        // The stub refuses activation with its RefusalCode, which the client surfaces as a Refused
        // failure that does not revoke.
        var refused = await Assert.ThrowsAsync<LicenseServerException>(() => client.ActivateAsync("KEY", "machine", "attest", "token"));
        Assert.Equal(LicenseFailure.Refused, refused.Kind);
        Assert.Equal(LicenseServerStub.RefusalCode, refused.Code);
        Assert.False(refused.Revokes);
    }

    [Fact]
    public async Task NoServerOrOnlyDeadServersAreNotRefusals()
    {
        // With no endpoints at all, renewal fails as NotConfigured.
        var none = new Licensing.LicenseClient([]);
        Assert.Equal(LicenseFailure.NotConfigured, (await Assert.ThrowsAsync<LicenseServerException>(() => none.RenewAsync("KEY", "m", "t"))).Kind);

        var server = new LicenseServerStub();
        var gone = server.BaseUrl;
        // Disposing the stub before the call leaves an address nothing answers, which the client
        // reports as Unreachable rather than Refused.
        server.Dispose();
        var dead = new Licensing.LicenseClient([gone]);
        Assert.Equal(LicenseFailure.Unreachable, (await Assert.ThrowsAsync<LicenseServerException>(() => dead.RenewAsync("KEY", "m", "t"))).Kind);
    }
}
