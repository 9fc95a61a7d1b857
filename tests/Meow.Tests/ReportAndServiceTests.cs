/*
 * Covers when ReportSeason calls for a yearly recap, how ReportPack opens sealed packs, and how
 * ReplyService finds a reply daemon through an address file.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Meow.Core;
using Meow.Stubs;

namespace Meow.Tests;

public class ReportAndServiceTests
{
    [Fact]
    public void RecapSeasonNudgesOncePerSeasonAndCallsOlderScansStale()
    {
        var january = new DateTime(2027, 1, 10);
        // A January date belongs to the previous year's recap; a nudge from late November still
        // allows another, one from early December does not, and none is due in June.
        Assert.Equal(2026, ReportSeason.Year(january));
        Assert.True(ReportSeason.ShouldNudge(january, null));
        Assert.True(ReportSeason.ShouldNudge(january, new DateTime(2026, 11, 30)));
        Assert.False(ReportSeason.ShouldNudge(january, new DateTime(2026, 12, 2)));
        Assert.False(ReportSeason.ShouldNudge(new DateTime(2026, 6, 1), null));
        // Scans follow the same line: one from November, or none at all, is stale, while one from
        // December is not.
        Assert.True(ReportSeason.IsStale(new DateTime(2026, 11, 1), january));
        Assert.False(ReportSeason.IsStale(new DateTime(2026, 12, 5), january));
        Assert.True(ReportSeason.IsStale(null, january));
    }

    /// <summary>
    /// Builds what ReportPack.Open reads: the SHA-256 of a gzip body followed by that body, which
    /// holds JSON mapping file names to contents.
    /// </summary>
    private static byte[] Seal(string json)
    {
        using var body = new MemoryStream();
        using (var zip = new GZipStream(body, CompressionMode.Compress, leaveOpen: true))
            zip.Write(Encoding.UTF8.GetBytes(json));
        return [.. SHA256.HashData(body.ToArray()), .. body.ToArray()];
    }

    [Fact]
    public void ReportPackOpensASealedPackAndRefusesABrokenSeal()
    {
        var pack = Seal("{\"recap.js\":\"go()\"}");
        Assert.Equal("go()", ReportPack.Open(pack)["recap.js"]);
        // Flipping one bit of the body makes the hash disagree, so Open throws.
        pack[^1] ^= 1;
        Assert.Throws<CryptographicException>(() => ReportPack.Open(pack));
    }

    [Fact]
    public async Task ReplyServiceFindsTheDaemonThroughItsAddressFile()
    {
        var file = Path.Combine(Path.GetTempPath(), "meow-daemon-" + Guid.NewGuid().ToString("N") + ".json");
        // Before the address file exists the service probes as Missing; once the stub writes its
        // address there, Load finds it and Probe reports Running.
        Assert.Equal(ReplyService.State.Missing, await ReplyService.Load(file).Probe());
        using var daemon = new ReplyDaemonStub("secret");
        daemon.WriteAddressFile(file);
        try
        {
            var service = ReplyService.Load(file);
            Assert.True(service.Found);
            Assert.Equal(ReplyService.State.Running, await service.Probe());
        }
        finally { File.Delete(file); }
    }
}
