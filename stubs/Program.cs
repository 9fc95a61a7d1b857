/*
 * Starts one stand-in server on 127.0.0.1: `reply [port]` (writes the daemon address file) or
 * `license [port]`. Runs until Enter or Ctrl+C.
 */
using System.Security.Cryptography;
using Meow.Core;
using Meow.Stubs;

var port = args.Length > 1 ? int.Parse(args[1]) : 0;
StubServer server;
if (args.FirstOrDefault() == "license")
{
    server = new LicenseServerStub(port);
    Console.WriteLine($"licence server stand-in on {server.BaseUrl}; set MEOW_LICENSE_SERVER={server.BaseUrl}");
}
else
{
    var daemon = new ReplyDaemonStub(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), port);
    daemon.WriteAddressFile(AppPaths.DaemonAddressFile);
    server = daemon;
    Console.WriteLine($"reply daemon stand-in on {server.BaseUrl}; address file {AppPaths.DaemonAddressFile}");
}
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
_ = Task.Run(() => { Console.ReadLine(); done.TrySetResult(); });
await done.Task;
server.Dispose();
