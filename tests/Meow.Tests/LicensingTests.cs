/*
 * Exercises LicenseManager's lease parsing, evaluation and refresh throttle, and LicenseStorage's
 * kept values, using in-memory secrets and no server.
 */
using Licensing;
using Meow.Core;

namespace Meow.Tests;

public class LicensingTests
{
    [Fact]
    public void SessionWithoutAValidLeaseIsNotLicensed()
    {
        var session = new LicenseSession(null);
        // ParseLicense returns null for a malformed lease, and applying that null leaves the
        // session unlicensed with status None, which IsInvalidLease treats as invalid.
        session.ApplyLease(LicenseManager.ParseLicense("not-a-lease"), "device", null);

        Assert.Null(LicenseManager.ParseLicense("not-a-lease"));
        Assert.False(session.IsValidNow);
        Assert.Equal(LicenseManager.LeaseStatus.None, session.Evaluate().Status);
        Assert.True(LicenseManager.IsInvalidLease(session.Evaluate()));
    }

    [Fact]
    public void RefreshWaitsOutTheThrottle()
    {
        var none = LicenseManager.EvaluateLease(null, "device", DateTimeOffset.UtcNow, null, null);
        var now = DateTimeOffset.UtcNow;

        // With no lease, a refresh is due when none was tried or the last one was seven hours ago,
        // but not one hour ago.
        Assert.True(LicenseManager.ShouldRefresh(none, now, null));
        Assert.True(LicenseManager.ShouldRefresh(none, now, now.AddHours(-7)));
        Assert.False(LicenseManager.ShouldRefresh(none, now, now.AddHours(-1)));
    }

    [Fact]
    public void StorageKeepsLastSeenAndInstallId()
    {
        var storage = new LicenseStorage(new InMemorySecretStore());
        var seen = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);

        storage.LastSeen = seen;
        Assert.Equal(seen, storage.LastSeen);
        storage.LastSeen = null;
        Assert.Null(storage.LastSeen);
        Assert.Equal(storage.GetOrCreateInstallId(), storage.GetOrCreateInstallId());
    }
}
