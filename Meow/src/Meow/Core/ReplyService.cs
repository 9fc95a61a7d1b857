/*
 * Where the local reply daemon is: the address and token it writes to its address file
 * (AppPaths.DaemonAddressFile, JSON with `http` and `token`). Load reads the file again each time;
 * a missing or unreadable file gives Found false and an address that reaches nothing.
 */
using System.Text.Json;

namespace Meow.Core;

public sealed class ReplyService
{
    /// <summary>How the daemon stands: no address file, not answering, answering, answering while a reply runs, or held by the owner.</summary>
    public enum State { Missing, Down, Running, Sending, Paused }

    public Uri BaseUrl { get; }
    public string Token { get; }
    public bool Found { get; }

    private ReplyService(Uri baseUrl, string token, bool found)
    {
        BaseUrl = baseUrl;
        Token = token;
        Found = found;
    }

    public static ReplyService Load(string? path = null)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path ?? AppPaths.DaemonAddressFile));
            var root = document.RootElement;
            if (root.TryGetProperty("http", out var http) && Uri.TryCreate(http.GetString(), UriKind.Absolute, out var url)
                && root.TryGetProperty("token", out var token) && token.GetString() is { } text)
                return new ReplyService(url, text, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { }
        return new ReplyService(new Uri("http://127.0.0.1:9/"), "", false);
    }

    /// <summary>Asks the daemon whether it is up.</summary>
    public async Task<State> Probe()
    {
        if (!Found) return State.Missing;
        return await new ReplyClient(BaseUrl, Token).Health() ? State.Running : State.Down;
    }
}
