/*
 * Sends licence requests as JSON POSTs to a list of server base URLs and turns the replies into
 * activation results. ActivateAsync and RenewAsync pass a field dictionary through ExecuteAsync
 * into SendAsync, while ReleaseAsync calls SendAsync directly and discards the reply. SendAsync
 * tries each base URL in order, each with its own 20-second limit, and parses each body with
 * ParseLease. It returns the first OK reply that parses, throws at the first meaningful 4xx
 * refusal, or throws the last failure once every URL is spent. The nested LicenseInfo record
 * writes and reads licence details as JSON through the same key calls in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using Meow.Core;

namespace Licensing
{
    // An explicit server refusal travels as a typed LicenseServerException.
    public sealed class LicenseClient
    {
        public const string PlatformName = "win";

        /// <summary>
        /// Shared by every instance built without a handler. Its own timeout is switched off
        /// because SendAsync enforces a per-attempt limit through a linked token, which lets it
        /// tell a timeout apart from caller cancellation.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// Applies to each base URL separately, so with three URLs a call can run for about 60
        /// seconds before failing.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

        private readonly HttpClient _http;
        public IReadOnlyList<Uri> Endpoints { get; }

        public LicenseClient(IEnumerable<Uri> baseUrls, HttpMessageHandler handler = null)
        {
            // Every base gets a trailing slash so relative endpoints append to its path instead of
            // replacing its last segment.
            Endpoints = baseUrls.Select(NormaliseBase).ToList();
            if (handler != null)
            {
                // A supplied handler gets a private client; otherwise the shared static one is
                // reused.
                _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            }
            else
            {
                _http = HttpClient;
            }
        }

        // Comma- or space-separated base URLs; non-HTTP(S) entries are discarded.
        public static IReadOnlyList<Uri> ParseEndpoints(string text)
        {
            var parsed = (text ?? LicenseIds.ServerUrlSetting)
                .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => Uri.TryCreate(part, UriKind.Absolute, out var u)
                    && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) ? u : null)
                .OfType<Uri>();
            return parsed.ToList();
        }

        public Task<ActivationResult> ActivateAsync(
            string key, string machine, string attestationKey, string integrityToken,
            CancellationToken cancellation = default)
        {
            // Activation is the only request here that also sends the attestation key and the
            // platform name.
            return ExecuteAsync(LicenseIds.Endpoints.Lease, new Dictionary<string, string>
            {
                [LicenseIds.Fields.Key] = key,
                [LicenseIds.Fields.Machine] = machine,
                [LicenseIds.Fields.AttestationKey] = attestationKey,
                [LicenseIds.Fields.Platform] = LicenseIds.Platform,
                [LicenseIds.Fields.IntegrityToken] = integrityToken
            }, cancellation);
        }

        public Task<ActivationResult> RenewAsync(
            string key, string machine, string integrityToken,
            CancellationToken cancellation = default)
        {
            return ExecuteAsync(LicenseIds.Endpoints.Renew, new Dictionary<string, string>
            {
                [LicenseIds.Fields.Key] = key,
                [LicenseIds.Fields.Machine] = machine,
                [LicenseIds.Fields.IntegrityToken] = integrityToken
            }, cancellation);
        }

        public async Task ReleaseAsync(string key, string machine, CancellationToken cancellation = default)
        {
            // The reply content is ignored, but a refusal or a failure on every URL still surfaces
            // as a LicenseServerException.
            await SendAsync(LicenseIds.Endpoints.Release, new Dictionary<string, string>
            {
                [LicenseIds.Fields.Key] = key,
                [LicenseIds.Fields.Machine] = machine
            }, cancellation).ConfigureAwait(false);
        }

        // A reply without a lease counts as unreachable.
        private async Task<ActivationResult> ExecuteAsync(
            string endpoint, Dictionary<string, string> payload, CancellationToken cancellation)
        {
            var response = await SendAsync(endpoint, payload, cancellation).ConfigureAwait(false);
            var lease = response.Lease;
            if (lease == null)
            {
                // A 200 reply that parses but has no lease field lands here, after SendAsync has
                // already stopped trying further URLs.
                throw LicenseServerException.Unreachable(StringTable.LocalizedString687());
            }
            // Token is filled from the reply's server public key field.
            return new ActivationResult(lease, response.License, response.Token);
        }

        // Transport failures walk the mirrors in order; a 4xx carrying an error is a meaningful
        // refusal and stops the walk immediately.
        private async Task<LicenseResponse> SendAsync(
            string endpoint, Dictionary<string, string> payload, CancellationToken cancellation)
        {
            if (Endpoints.Count == 0)
            {
                throw LicenseServerException.NotConfigured();
            }

            var lastBad = LicenseServerException.Unreachable("mirror.unreachable");
            // Serialised once and reused for every attempt; each attempt still builds a new
            // request message, since one message can be sent only once.
            var body = JsonSerializer.Serialize(payload);

            foreach (var baseUrl in Endpoints)
            {
                // A fresh linked source per URL combines the caller's token with this attempt's
                // 20-second limit, so reading the body shares the send's deadline.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                linked.CancelAfter(RequestTimeout);
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl, endpoint))
                    {
                        Content = new StringContent(body, Encoding.UTF8, "application/json")
                    })
                    using (var response = await _http.SendAsync(request, linked.Token).ConfigureAwait(false))
                    {
                        var raw = await response.Content.ReadAsByteArrayAsync(linked.Token).ConfigureAwait(false);
                        var status = (int)response.StatusCode;
                        // Parsed whatever the status, since 4xx bodies carry the error detail; a
                        // null result means the body could not be read as a reply.
                        var lease = ParseLease(raw);

                        // Only a 200 with a parseable body counts as success; other 2xx codes or
                        // an unparseable 200 fall through and the next URL is tried.
                        if (response.StatusCode == HttpStatusCode.OK && lease != null)
                        {
                            return lease;
                        }
                        if (status >= 400 && status < 500)
                        {
                            var error = lease?.Error;
                            // A 4xx with an error code other than the replay rejection ends the
                            // walk; a replay rejection or a 4xx without a parseable error is
                            // treated like a transport failure.
                            if (error != null && error.Code != LicenseIds.RefusalCodes.ReplayRejected)
                            {
                                throw LicenseServerException.Refused(error.Code, error.Message);
                            }
                        }
                        // Kept so that, when every URL fails, the caller sees the last attempt's
                        // message, such as "HTTP 503" when the body held no error.
                        lastBad = LicenseServerException.Unreachable(
                            lease?.Error?.Message ?? $"HTTP {status}");
                    }
                }
                catch (LicenseServerException)
                {
                    // Rethrown ahead of the general catch below, which would otherwise swallow a
                    // refusal and carry on to the next URL.
                    throw;
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    // Cancellation by the caller stops the whole walk instead of moving to the
                    // next URL.
                    throw;
                }
                catch (OperationCanceledException)
                {
                    // Only the per-attempt timeout reaches here, so it is recorded and the next
                    // URL is tried.
                    lastBad = LicenseServerException.Unreachable(Language.Translate("mirror.unreachable", "mirror.timedOut"));
                }
                catch (Exception e)
                {
                    // Network and other errors are recorded the same way and the walk continues.
                    lastBad = LicenseServerException.Unreachable(e.Message);
                }
            }

            throw lastBad;
        }

        // Unparseable bytes mean absent, never a refusal.
        private static LicenseResponse ParseLease(byte[] raw)
        {
            try
            {
                // Every step inside the try, LicenseInfo parsing included, is covered by the same
                // filter, so a qualifying failure anywhere discards the whole reply, not only the
                // faulty part.
                using var document = StrictJson.Parse(raw);
                var root = StrictJson.Fields(document.RootElement);
                ErrorDetail errorBody = null;
                // An error object must yield both a code and a message through StrictJson.String.
                if (StrictJson.OptionalObject(root, LicenseIds.Fields.Error) is { } errorElement)
                {
                    var errorFields = StrictJson.Fields(errorElement);
                    errorBody = new ErrorDetail(StrictJson.String(errorFields, LicenseIds.Fields.ErrorCode),
                        StrictJson.String(errorFields, LicenseIds.Fields.ErrorMessage));
                }
                var lease = StrictJson.OptionalString(root, LicenseIds.Fields.Lease);
                LicenseInfo claim = null;
                if (StrictJson.OptionalObject(root, StringTable.LocalizedString209()) is { } licenseElement)
                {
                    claim = LicenseInfo.FromJsonElement(licenseElement);
                }
                // The fields are independent: a reply may carry an error and a lease together, and
                // the status check in SendAsync decides which one matters.
                return new LicenseResponse(lease, claim,
                    StrictJson.OptionalString(root, LicenseIds.Fields.ServerPubkey), errorBody);
            }
            catch (Exception e) when (StrictJson.IsBad(e))
            {
                return null;
            }
        }

        private static Uri NormaliseBase(Uri u)
        {
            // Without the slash, relative resolution replaces the last segment: a base path /api
            // plus relative x resolves to /x, while /api/ gives /api/x.
            return u.AbsoluteUri.EndsWith('/') ? u : new Uri(u.AbsoluteUri + "/");
        }

        public sealed record AppVersion(int Major, int Minor);

        /// <summary>
        /// Edition and status are always written; the amounts, version and note are left out of the
        /// JSON when null.
        /// </summary>
        public sealed record LicenseInfo(
            LicenseManager.Edition State, string Status, double? AmountUsed, double? AmountLimit,
            AppVersion Version, string Note)
        {
            public string ToJson()
            {
                using var stream = new MemoryStream();
                // The writer is disposed before ToArray so its buffered output is flushed into the
                // stream.
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    // The edition goes out as the code from GetEditionCode, which FromJsonElement
                    // turns back through ParseEdition.
                    writer.WriteString(StringTable.LocalizedString148(), LicenseManager.GetEditionCode(State));
                    writer.WriteString(StringTable.LocalizedString662(), Status);
                    if (AmountUsed is double used)
                    {
                        writer.WriteNumber(StringTable.LocalizedString663(), used);
                    }
                    if (AmountLimit is double limit)
                    {
                        writer.WriteNumber(StringTable.LocalizedString664(), limit);
                    }
                    if (Version is { } version)
                    {
                        writer.WriteStartObject(StringTable.LocalizedString665());
                        writer.WriteNumber(StringTable.LocalizedString666(), version.Major);
                        writer.WriteNumber(StringTable.LocalizedString387(), version.Minor);
                        writer.WriteEndObject();
                    }
                    if (Note != null)
                    {
                        writer.WriteString(StringTable.LocalizedString667(), Note);
                    }
                    writer.WriteEndObject();
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }

            public static LicenseInfo FromJson(string json)
            {
                // Null input returns null, as do parse failures accepted by StrictJson.IsBad; any
                // other exception propagates to the caller.
                if (json == null)
                {
                    return null;
                }
                try
                {
                    using var document = StrictJson.Parse(Encoding.UTF8.GetBytes(json));
                    return FromJsonElement(document.RootElement);
                }
                catch (Exception e) when (StrictJson.IsBad(e))
                {
                    return null;
                }
            }

            internal static LicenseInfo FromJsonElement(JsonElement element)
            {
                var fields = StrictJson.Fields(element);
                var edition = LicenseManager.ParseEdition(StrictJson.String(fields, StringTable.LocalizedString148()));
                // An unrecognised edition code fails the whole record instead of defaulting to
                // some edition.
                if (edition == null)
                {
                    throw new FormatException(StringTable.LocalizedString668());
                }
                AppVersion version = null;
                // A version object, when present, must supply both integer parts.
                if (StrictJson.OptionalObject(fields, StringTable.LocalizedString665()) is { } versionElement)
                {
                    var versionFields = StrictJson.Fields(versionElement);
                    version = new AppVersion(StrictJson.Integer(versionFields, StringTable.LocalizedString666()),
                        StrictJson.Integer(versionFields, StringTable.LocalizedString387()));
                }
                return new LicenseInfo(edition.Value,
                    StrictJson.String(fields, StringTable.LocalizedString662()),
                    StrictJson.OptionalNumber(fields, StringTable.LocalizedString663()),
                    StrictJson.OptionalNumber(fields, StringTable.LocalizedString664()),
                    version,
                    StrictJson.OptionalString(fields, StringTable.LocalizedString667()));
            }
        }

        public sealed record ActivationResult(string Lease, LicenseInfo License, string Token);

        // A wire error.
        private sealed record ErrorDetail(string Code, string Message);

        /// <summary>
        /// Token holds the server public key field and Error the parsed error object; Lease is null
        /// when the reply carries none.
        /// </summary>
        private sealed record LicenseResponse(string Lease, LicenseInfo License, string Token, ErrorDetail Error);
    }
}
