/*
 * Wraps a local daemon's JSON-over-HTTP interface in async calls, plus a usage-cost record that
 * formats its estimate for the current display language and two exceptions that carry refusals.
 * Each public ReplyClient method names an endpoint, optionally builds a dictionary body, and hands
 * both to SendAsync, which adds the token, applies a per-call deadline and turns that deadline's
 * expiry into a TimeoutException. Callers then treat any status other than 200 as failure and
 * parse the text with the camelCase Json options. Reply, MailNotices, CreatePairCode,
 * AckMailNotices and Usage report failure by throwing, while Check and Health turn the failures
 * they catch into a reason string or false. Every instance uses the process-wide Shared HttpClient
 * unless a handler is passed in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Localization;

namespace Meow.Core;

/// <summary>The estimated spend for one day and model.</summary>
public sealed record UsageCost
{
    /// <summary>Formats <paramref name="value"/> as money under <paramref name="symbol"/>.</summary>
    internal static string Money(double value, string symbol) =>
        value <= 0 ? symbol + StringTable.LocalizedString270()
            : value < 0.01 ? StringTable.LocalizedString267() + symbol + StringTable.LocalizedString283()
            : symbol + value.ToString(value < 10 ? StringTable.LocalizedString269() : StringTable.LocalizedString270(), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The provider, e.g. <c>claude</c>.</summary>
    public required string Provider { get; init; }
    /// <summary>The model.</summary>
    public required string Model { get; init; }
    /// <summary>The UTC day, <c>YYYY-MM-DD</c>.</summary>
    public required string Day { get; init; }
    /// <summary>Requests this day.</summary>
    public required long Requests { get; init; }
    /// <summary>Uncached input tokens.</summary>
    public long? Input { get; init; }
    /// <summary>Tokens written to cache.</summary>
    public long? CacheWrite { get; init; }
    /// <summary>Tokens read from cache.</summary>
    public long? CacheRead { get; init; }
    /// <summary>Output tokens.</summary>
    public long? Output { get; init; }
    /// <summary>The day's USD estimate, or null when the price wasn't recognized.</summary>
    [JsonPropertyName("costUSD")]
    public double? CostUsd { get; init; }
    /// <summary>The day's CNY estimate, or null when the price wasn't recognized.</summary>
    [JsonPropertyName("costCNY")]
    public double? CostCny { get; init; }

    /// <summary>The estimate under the display currency, falling back to USD, or null when unpriced.</summary>
    [JsonIgnore]
    public string? Estimate =>
        Language.Current == AppLanguage.Chinese && CostCny is { } cny
            ? Money(cny, StringTable.LocalizedString265())
            : CostUsd is { } usd ? Money(usd, StringTable.LocalizedString225()) : null;

    /// <summary>The provider's display name.</summary>
    [JsonIgnore]
    public string ProviderName =>
        Provider == StringTable.LocalizedString277() ? StringTable.LocalizedString279()
        : Provider == StringTable.LocalizedString278() ? StringTable.LocalizedString280()
        : Language.Translate(StringTable.LocalizedString281(), StringTable.LocalizedString282());
}

/// <summary>Thrown when a provider refuses a turn for spend reasons (budget caps "extra usage off" at the moment the cap lands) — the bubble says it the way it deserves.</summary>
public sealed class ReplyBudgetException : Exception
{
    /// <inheritdoc />
    public ReplyBudgetException() : base(Language.Translate(StringTable.LocalizedString291(), StringTable.LocalizedString292())) { }
}

/// <summary>Thrown when the daemon refuses a request outright; carries the HTTP status.</summary>
public sealed class ReplyClientException : Exception
{
    /// <summary>The HTTP status.</summary>
    public int? Status { get; }
    /// <summary>A request failure with the daemon's message.</summary>
    public ReplyClientException(int status, string message) : base(Language.Translate(StringTable.LocalizedString293() + message, StringTable.LocalizedString294() + message)) => Status = status;
    /// <summary>A reply the daemon didn't give.</summary>
    public ReplyClientException() : base(Language.Translate(StringTable.LocalizedString295(), StringTable.LocalizedString296())) { }
}

/// <summary>The local HTTP client; one per process — every request carries the token, and one might be a turn that runs for minutes.</summary>
public sealed class ReplyClient
{
    /// <summary>One client's worth of connections for the process — every poll and every reply shares it; a handler can't be shared, so a test's handler gets its own.</summary>
    private static readonly HttpClient Shared = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>The mail endpoint's body.</summary>
    private sealed record NoticesBody([property: JsonRequired] IReadOnlyList<MailNotice> Notices, [property: JsonRequired] MailStatus Status);
    /// <summary>The check endpoint's body; one provider's answer.</summary>
    private sealed record CheckBody([property: JsonRequired] bool Ok, string? Error);

    /// <summary>The JSON settings the wire uses: camelCase property names.</summary>
    internal static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly Uri baseUrl;
    private readonly string token;
    /// <summary>
    /// Either the static Shared client or a client owned by this instance over the given handler;
    /// both have an infinite Timeout, so SendAsync's deadline is the only one applied.
    /// </summary>
    private readonly HttpClient http;

    /// <summary>The client against <paramref name="baseUrl"/> - the address file's `http` - with <paramref name="token"/>.</summary>
    public ReplyClient(Uri baseUrl, string token) : this(baseUrl, token, null) { }

    /// <summary>The client over an explicit handler - the tests' only way to be the daemon.</summary>
    public ReplyClient(Uri baseUrl, string token, HttpMessageHandler? handler)
    {
        // Url resolves paths with Uri(Uri, string), which replaces the base's last segment unless
        // the base ends in '/'. An address already ending that way is kept; any other gets a fixed
        // suffix appended.
        this.baseUrl = baseUrl.AbsoluteUri.EndsWith('/') ? baseUrl : new Uri(baseUrl.AbsoluteUri + StringTable.LocalizedString7());
        this.token = token;
        // Passing a handler builds a separate HttpClient because the shared one is already bound
        // to its default handler.
        http = handler is null ? Shared : new(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Standard relative resolution applies, so a path starting with '/' would discard the base's
    /// path instead of extending it.
    /// </summary>
    private Uri Url(string path) => new(baseUrl, path);

    /// <summary>One reply turn: the chat, its messages, the owner's name, optional attachments (type, path) and an optional group-chat context with the room's lines, who is speaking and whether the turn was mentioned. Times out after 240 seconds.</summary>
    public async Task<Reply> Reply(string chat, IReadOnlyList<string> messages, string ownerName, Turns.GroupContext? group = null, IReadOnlyList<(string Type, string? Path)>? attachments = null, bool owner = false)
    {
        // A dictionary rather than a typed record lets optional fields be left out entirely
        // instead of being sent as null. SendAsync serializes it with default options, so the keys
        // go out exactly as given.
        var body = new Dictionary<string, object?> { [StringTable.LocalizedString722()] = chat, [StringTable.LocalizedString723()] = messages };
        // An empty owner name means the key is omitted, not sent as an empty string.
        if (ownerName.Length > 0) body[StringTable.LocalizedString361()] = ownerName;
        // The flag is sent only when true; false is expressed by its absence.
        if (owner) body[StringTable.LocalizedString709()] = true;
        // Null and empty attachment lists both omit the key. Each entry becomes its own object,
        // with the path key added only when a path exists.
        if (attachments is { Count: > 0 }) body[StringTable.LocalizedString724()] = attachments
            .Select(a =>
            {
                var item = new Dictionary<string, string> { [StringTable.LocalizedString705()] = a.Type };
                if (a.Path is not null) item[StringTable.LocalizedString706()] = a.Path;
                return item;
            }).ToList();
        if (group is not null)
        {
            // Mentioned and the line list are always present, even when there are no lines. Each
            // line's role value is picked by Own.
            var room = new Dictionary<string, object?>
            {
                [StringTable.LocalizedString725()] = group.Mentioned,
                [StringTable.LocalizedString726()] = group.Lines.Select(l => new Dictionary<string, string> { [StringTable.LocalizedString707()] = l.Own ? StringTable.LocalizedString709() : StringTable.LocalizedString708(), [StringTable.LocalizedString710()] = l.Text }).ToList(),
            };
            if (group.OwnName.Length > 0) room[StringTable.LocalizedString727()] = group.OwnName;
            // Sender is dropped when null or empty; OwnName, declared without a null check, is
            // dropped only when empty.
            if (!string.IsNullOrEmpty(group.Sender)) room[StringTable.LocalizedString728()] = group.Sender;
            body[StringTable.LocalizedString134()] = room;
        }
        // Turns can run long, hence the 240-second deadline. When it passes, SendAsync throws
        // TimeoutException, which propagates to the caller.
        using var response = await SendAsync(HttpMethod.Post, StringTable.LocalizedString729(), body, TimeSpan.FromSeconds(240)).ConfigureAwait(false);
        // The body is read once as text before the status is checked, so the error branch and the
        // success branch parse the same string.
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Only exactly 200 counts as success; any other 2xx also takes the refusal path.
        if (response.StatusCode != HttpStatusCode.OK)
        {
            // The refusal may carry a code the caller reacts to (today only one: the budget cap); otherwise the daemon's message is shown as it is.
            string? message = null, code = null;
            // Parsing is best-effort. A non-JSON body is swallowed by the catch, and a non-object
            // root or non-string fields are skipped, leaving message and code null.
            try
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (doc.RootElement.TryGetProperty(StringTable.LocalizedString205(), out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString();
                    if (doc.RootElement.TryGetProperty(StringTable.LocalizedString730(), out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString();
                }
            }
            catch (JsonException)
            {
            }
            // Both conditions are needed. A 429 with any other code, or none, becomes a
            // ReplyClientException carrying status 429.
            if (response.StatusCode == HttpStatusCode.TooManyRequests && code == StringTable.LocalizedString731()) throw new ReplyBudgetException();
            // With no usable message a fixed text is used. For example, a 503 with an HTML body
            // yields ReplyClientException(503, fallback).
            throw new ReplyClientException((int)response.StatusCode, message ?? StringTable.LocalizedString732());
        }
        try
        {
            // A JSON literal null deserializes to null and hits the throw. Malformed JSON raises
            // JsonException, which the catch below turns into the same parameterless exception,
            // whose Status stays null.
            return JsonSerializer.Deserialize<Reply>(text, Json) ?? throw new ReplyClientException();
        }
        catch (JsonException)
        {
            throw new ReplyClientException();
        }
    }

    /// <summary>The notices to surface, with the mail state.</summary>
    public async Task<(IReadOnlyList<MailNotice> Notices, MailStatus Status)> MailNotices()
    {
        // A short 10-second deadline fits this plain read, unlike the long turn deadline.
        using var response = await SendAsync(HttpMethod.Get, StringTable.LocalizedString721(), null, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        // The status is not kept here; every non-200 status gives the parameterless exception.
        if (response.StatusCode != HttpStatusCode.OK) throw new ReplyClientException();
        // Both NoticesBody members are JsonRequired, so a body missing either one raises
        // JsonException. With no catch in this method, that JsonException reaches the caller
        // unchanged.
        var body = JsonSerializer.Deserialize<NoticesBody>(await response.Content.ReadAsStringAsync().ConfigureAwait(false), Json) ?? throw new ReplyClientException();
        return (body.Notices, body.Status);
    }

    /// <summary>Open a pairing window under the setup code.</summary>
    public async Task CreatePairCode(string code)
    {
        // The code is sent as a one-field object, and the response body is never read.
        using var response = await SendAsync(HttpMethod.Post, StringTable.LocalizedString720(), new Dictionary<string, object?> { [StringTable.LocalizedString206()] = code }, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK) throw new ReplyClientException();
    }

    /// <summary>Acknowledge delivered notices by id.</summary>
    public async Task AckMailNotices(IReadOnlyList<string> ids)
    {
        // The ids go out as one list. An empty list is still sent as a request.
        using var response = await SendAsync(HttpMethod.Post, StringTable.LocalizedString711(), new Dictionary<string, object?> { [StringTable.LocalizedString712()] = ids }, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK) throw new ReplyClientException();
    }

    /// <summary>The card's numbers, daemon-read since process memory dies with a restart — one request, the daemon does the file reading and the price math.</summary>
    public async Task<Usage> Usage()
    {
        // Takes the same route as Reply's success path: 200 check, read the text, then deserialize
        // with Json.
        using var response = await SendAsync(HttpMethod.Get, StringTable.LocalizedString734(), null, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK) throw new ReplyClientException();
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        try
        {
            // Null and malformed bodies both end as the parameterless ReplyClientException, so
            // callers catch one exception type for bad data.
            return JsonSerializer.Deserialize<Usage>(text, Json) ?? throw new ReplyClientException();
        }
        catch (JsonException)
        {
            throw new ReplyClientException();
        }
    }

    /// <summary>Probe the active provider's adapter end to end; null = ok, else a reason.</summary>
    public async Task<string?> Check()
    {
        // Failures become a user-facing reason string instead of an exception. Null comes back
        // only on a 200 whose body parses and reports Ok.
        try
        {
            // Sent with no body, so SendAsync attaches no content. The 60-second deadline covers
            // the daemon's probe of the provider.
            using var response = await SendAsync(HttpMethod.Post, StringTable.LocalizedString713(), null, TimeSpan.FromSeconds(60)).ConfigureAwait(false);
            CheckBody? body = null;
            // A non-200 status leaves body null and falls through to the generic reason.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                try
                {
                    // Ok is JsonRequired, so a body without it throws JsonException. That is
                    // swallowed below, and the result is the same as unreadable JSON.
                    body = JsonSerializer.Deserialize<CheckBody>(text, Json);
                }
                catch (JsonException)
                {
                }
            }
            if (body is null) return Language.Translate(StringTable.LocalizedString714(), StringTable.LocalizedString715());
            // Ok false with no Error text falls back to a fixed reason.
            return body.Ok ? null : body.Error ?? Language.Translate(StringTable.LocalizedString716(), StringTable.LocalizedString717());
        }
        catch (Exception e) when (e is HttpRequestException or TimeoutException or OperationCanceledException or IOException)
        {
            // OperationCanceledException also covers TaskCanceledException, and TimeoutException
            // is what SendAsync throws when the deadline passes.
            return Language.Translate(StringTable.LocalizedString718(), StringTable.LocalizedString719());
        }
    }

    /// <summary>True when the daemon answers within two seconds.</summary>
    public async Task<bool> Health()
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Get, StringTable.LocalizedString315(), null, TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            // Any answer other than 200, including other 2xx codes, counts as unhealthy.
            return response.StatusCode == HttpStatusCode.OK;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or TimeoutException)
        {
            // A daemon slower than two seconds reaches here as TimeoutException from SendAsync.
            // Exceptions outside these three types propagate.
            return false;
        }
    }

    /// <summary>One request end to end - the method may be GET; the body, when there is one, is JSON. The caller disposes the response.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, TimeSpan timeout)
    {
        using var request = new HttpRequestMessage(method, Url(path));
        // The token is set on each request, not on DefaultRequestHeaders, because the Shared
        // client serves every ReplyClient instance.
        request.Headers.Authorization = new AuthenticationHeaderValue(StringTable.LocalizedString733(), token);
        // Serialized with default options, not Json; the bodies built here are dictionaries whose
        // keys are written as given. A null body sends no content.
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, StringTable.LocalizedString690());
        // An internal timeout, not the client's own - HttpClient.Timeout is fixed at construction, and per-request deadlines are the convention either way.
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            // HttpClient.SendAsync's default completion option buffers the whole response body, so
            // the deadline covers reading it too, and callers' ReadAsStringAsync reads from
            // memory.
            return await http.SendAsync(request, cts.Token).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cts.IsCancellationRequested)
        {
            // Only cancellation caused by this call's own deadline is rethrown as
            // TimeoutException; any other TaskCanceledException passes through untouched.
            throw new TimeoutException(Language.Translate(StringTable.LocalizedString693(), StringTable.LocalizedString694()));
        }
    }
}
