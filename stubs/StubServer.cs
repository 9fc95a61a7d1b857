/*
 * Stand-in plumbing shared by the two stub servers: an HttpListener on 127.0.0.1 only, on a given
 * port or a free one, handing each request to the server's Handle.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Meow.Stubs;

public abstract class StubServer : IDisposable
{
    private readonly HttpListener listener = new();

    public Uri BaseUrl { get; }

    protected StubServer(int port)
    {
        if (port == 0)
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        BaseUrl = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(BaseUrl.AbsoluteUri);
        listener.Start();
        _ = Task.Run(Loop);
    }

    protected abstract Task Handle(HttpListenerContext context, string path, JsonElement? body);

    private async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            try
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var text = await reader.ReadToEndAsync();
                JsonElement? body = text.Length > 0 ? JsonDocument.Parse(text).RootElement.Clone() : null;
                await Handle(context, context.Request.Url!.AbsolutePath.TrimStart('/'), body);
            }
            catch (JsonException e)
            {
                await Write(context, 400, new Dictionary<string, string> { ["error"] = e.Message });
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    protected static async Task Write(HttpListenerContext context, int status, object value, JsonSerializerOptions? options = null)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), options);
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() => listener.Close();
}
