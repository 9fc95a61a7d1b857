/*
 * Stand-in for the licence server that Licensing.LicenseClient calls; the real server is an
 * outside service. It listens on 127.0.0.1 only and refuses every request, on every route, in the
 * error shape the client parses. It never grants or renews a lease.
 */
using System.Net;
using System.Text.Json;
using Licensing;

namespace Meow.Stubs;

public sealed class LicenseServerStub(int port = 0) : StubServer(port)
{
    public const string RefusalCode = "stand_in_refuses";

    protected override Task Handle(HttpListenerContext context, string path, JsonElement? body) =>
        Write(context, 403, new Dictionary<string, object>
        {
            [LicenseIds.Fields.Error] = new Dictionary<string, string>
            {
                [LicenseIds.Fields.ErrorCode] = RefusalCode,
                [LicenseIds.Fields.ErrorMessage] = "The stand-in licence server refuses every request (" + path + ").",
            },
        });
}
