/*
 * Verifies Ed25519-signed licence tokens against a fixed table of trusted public keys and scores
 * the result against the device and the clock. ParseLicense splits the token, decodes its
 * base64url parts, and reads the JSON payload strictly. It then picks the key named in the payload
 * and checks the signature before building a License. EvaluateLease turns that License into a
 * LeaseDecision. ShouldRefresh uses the decision and a refresh throttle to decide whether to fetch
 * a new lease. The rest of the class normalises, groups and masks typed 25-character keys and
 * derives an HMAC device hash.
 */
using System.Globalization;
using System.Security.Cryptography;
using Localization;
using Meow.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Licensing;

/// <summary>Ed25519-signed license tokens.</summary>
public static class LicenseManager
{
    /// <summary>The verification key, base64.</summary>
    internal const string EncodedKeyText =
        "uL33f/DZGieb9eiYo/iC54dU1AeJCXdBtiT0YDU2iEc=";

    /// <summary>
    /// Static field initialisers run in textual order, so this must stay above trustedKeys;
    /// otherwise GetTrustedKeyStrings would still be null when trustedKeys is parsed.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> trustedKeyStrings = CreateDefaultKeyStrings();
    /// <summary>
    /// Parsed once at type load; entries that fail to decode or validate are dropped, so this table
    /// can hold fewer ids than the string table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, byte[]> trustedKeys = ParseTrustedKeys(GetTrustedKeyStrings);

    /// <summary>
    /// EvaluateLease adds this to the current time before its issue-date check, so a clock up to
    /// one day slow is tolerated.
    /// </summary>
    internal static readonly TimeSpan MaxClockSkew = TimeSpan.FromDays(1);
    /// <summary>
    /// Age since IssuedAt after which a still-valid lease is refreshed anyway.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(3);
    /// <summary>
    /// Throttle: ShouldRefresh returns false for any status while the last refresh is younger than
    /// this.
    /// </summary>
    public static readonly TimeSpan MinRefreshInterval = TimeSpan.FromHours(6);

    /// <summary>The trusted key ids → base64 public keys.</summary>
    internal static IReadOnlyDictionary<string, string> GetTrustedKeyStrings => trustedKeyStrings;

    private static Dictionary<string, string> CreateDefaultKeyStrings() => new Dictionary<string, string>
    {
        [StringTable.LocalizedString142()] = StringTable.LocalizedString143(),
    };

    /// <summary>Whether the default verification key is trusted.</summary>
    public static bool HasDefaultKey => GetTrustedKeyStrings.ContainsKey(StringTable.LocalizedString144());

    /// <summary>The trusted key ids → raw 32-byte public keys.</summary>
    internal static IReadOnlyDictionary<string, byte[]> GetTrustedKeys => trustedKeys;

    /// <summary>
    /// Any entry that is not base64, not exactly 32 bytes, or rejected by BouncyCastle is skipped
    /// silently; an empty result makes every ParseLicense call return null.
    /// </summary>
    internal static Dictionary<string, byte[]> ParseTrustedKeys(IReadOnlyDictionary<string, string> keyStrings)
    {
        var result = new Dictionary<string, byte[]>();
        foreach (var (keyId, encoded) in keyStrings)
        {
            try
            {
                var raw = Convert.FromBase64String(encoded);
                if (raw.Length == 32 && IsValidPublicKey(raw)) result[keyId] = raw;
            }
            catch (FormatException) { }
        }
        return result;
    }

    private static bool IsValidPublicKey(byte[] raw)
    {
        try
        {
            // The constructor is used only as a validity probe; the parameters object is
            // discarded.
            _ = new Ed25519PublicKeyParameters(raw);
            return true;
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>The wire code of an edition.</summary>
    public static string GetEditionCode(Edition edition) => edition switch
    {
        Edition.Basic => StringTable.LocalizedString145(),
        Edition.Pro => StringTable.LocalizedString146(),
        Edition.Team => StringTable.LocalizedString147(),
        _ => throw new ArgumentOutOfRangeException(StringTable.LocalizedString148()),
    };

    /// <summary>The human label of an edition.</summary>
    public static string GetEditionLabel(Edition edition) => edition switch
    {
        Edition.Basic => Language.Translate(StringTable.LocalizedString149(), StringTable.LocalizedString150()),
        Edition.Pro => Language.Translate(StringTable.LocalizedString151(), StringTable.LocalizedString152()),
        Edition.Team => Language.Translate(StringTable.LocalizedString153(), StringTable.LocalizedString154()),
        _ => throw new ArgumentOutOfRangeException(StringTable.LocalizedString148()),
    };

    /// <summary>
    /// Exact, case-sensitive match against the same codes GetEditionCode emits, so the two
    /// round-trip for the three editions; any other code yields null rather than throwing.
    /// </summary>
    internal static Edition? ParseEdition(string code)
    {
        if (code == StringTable.LocalizedString145()) return Edition.Basic;
        if (code == StringTable.LocalizedString146()) return Edition.Pro;
        if (code == StringTable.LocalizedString147()) return Edition.Team;
        return null;
    }

    /// <summary>Decode a license token, or <c>null</c> when malformed / unverifiable.</summary>
    public static License? ParseLicense(string? token, IReadOnlyDictionary<string, byte[]>? keys = null)
    {
        // Null or malformed input yields null, never an exception; callers pass a custom key table
        // only to override the trusted one.
        if (token is null) return null;
        keys ??= GetTrustedKeys;
        token = token.Trim();
        var parts = token.Split('.');
        // Exactly three dot-separated parts are required, and the first must match a fixed marker;
        // "a.b" or "a.b.c.d" is rejected here.
        if (parts.Length != 3 || parts[0] != StringTable.LocalizedString155()) return null;
        var payload = DecodeBase64Url(parts[1]);
        var signature = DecodeBase64Url(parts[2]);
        if (payload is null || signature is null) return null;
        // The payload is parsed before verification only to learn which key id to look up; nothing
        // from it is returned unless the signature checks out.
        var pl = ParsePayload(payload);
        if (pl is null) return null;
        if (!keys.TryGetValue(pl.Key, out var key)) return null;
        // The signed bytes are a fixed prefix plus the still-encoded second segment, not the
        // decoded JSON, so re-encoding the payload would break verification.
        var signingInput = System.Text.Encoding.UTF8.GetBytes(StringTable.LocalizedString156() + parts[1]);
        if (!VerifySignature(key, signature, signingInput)) return null;
        // A payload with a good signature but an unknown edition code is still rejected.
        if (ParseEdition(pl.CustomerId) is not { } edition) return null;
        return new License(
            token, pl.Key, pl.ProductCode, edition, pl.Edition,
            FromUnixSeconds(pl.IssuedUnix), FromUnixSeconds(pl.ValidUntilUnix),
            pl.ExpiresUnix.HasValue ? FromUnixSeconds(pl.ExpiresUnix.Value) : null,
            pl.LastSeenUnix.HasValue ? FromUnixSeconds(pl.LastSeenUnix.Value) : null,
            pl.Features ?? Array.Empty<string>());
    }

    private static LicensePayload? ParsePayload(byte[] bytes)
    {
        try
        {
            // Missing or mistyped required fields throw inside StrictJson; the filter below turns
            // only the errors IsBad accepts into null, and any other exception propagates.
            using var doc = StrictJson.Parse(bytes);
            var o = StrictJson.Fields(doc.RootElement);
            return new LicensePayload(
                StrictJson.String(o, StringTable.LocalizedString157()),
                StrictJson.String(o, StringTable.LocalizedString158()),
                StrictJson.String(o, StringTable.LocalizedString148()),
                StrictJson.String(o, StringTable.LocalizedString159()),
                StrictJson.Number(o, StringTable.LocalizedString160()),
                StrictJson.Number(o, StringTable.LocalizedString161()),
                StrictJson.OptionalNumber(o, StringTable.LocalizedString162()),
                StrictJson.OptionalNumber(o, StringTable.LocalizedString163()),
                StrictJson.OptionalStrings(o, StringTable.LocalizedString164()));
        }
        catch (Exception e) when (StrictJson.IsBad(e)) { return null; }
    }

    // Raw Ed25519 verification (RFC 8032). Throws ArgumentException when
    // the key bytes are the wrong length, hence the total wrapper.
    internal static bool VerifySignature(byte[] publicKeyRaw32, byte[] signatureRaw64, byte[] message)
    {
        // Length checks come first because the BouncyCastle types throw on wrong-sized input; a
        // 63-byte signature simply returns false.
        if (publicKeyRaw32.Length != 32 || signatureRaw64.Length != 64) return false;
        try
        {
            var verifier = new Ed25519Signer();
            // false puts the signer in verify mode.
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKeyRaw32));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signatureRaw64);
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>Score a decoded lease against the current device and time.</summary>
    public static LeaseDecision EvaluateLease(License? lease, string deviceId, DateTimeOffset now,
        DateTimeOffset? buildDate, DateTimeOffset? lastSeen)
    {
        // Checks run in a fixed order and the first failure wins, so a lease for another device
        // reports WrongDevice even if it has also expired.
        if (lease is null) return LeaseDecision.Empty;
        if (lease.DeviceId != deviceId)
            return new LeaseDecision(LeaseStatus.WrongDevice, lease);
        // The floor is the later of the build date and the issue time. No build date means
        // IssuedAt alone is the floor.
        var floor = buildDate is { } bd && bd > lease.IssuedAt ? bd : lease.IssuedAt;
        // Example: issued at noon on day 10. At 13:00 on day 9, now plus one day is 13:00 on day
        // 10, which passes. At 11:00 on day 9 it becomes 11:00 on day 10, which is below the
        // floor, giving Revoked.
        if (ClampedNow(now, MaxClockSkew) < floor)
            return new LeaseDecision(LeaseStatus.Revoked, lease);
        if (lease.ExpiresAt is { } exp && now >= exp)
            return new LeaseDecision(LeaseStatus.Expired, lease);
        // Two failures share this status: the ValidUntil instant has passed, or the required
        // feature string is absent from Features (exact, case-sensitive match).
        if (now >= lease.ValidUntil || !lease.Features.Contains(StringTable.LocalizedString165()))
            return new LeaseDecision(LeaseStatus.NotEntitled, lease);
        // Compares the stored last-seen time with the one recorded in the lease. If the stored
        // time is later, the lease is older than the clock already observed, so the result is
        // ClockSkew.
        if (lease.LastSeenAt is { } seen && lastSeen is { } ls && ls > seen)
            return new LeaseDecision(LeaseStatus.ClockSkew, lease);
        return new LeaseDecision(LeaseStatus.Valid, lease);
    }

    /// <summary>Whether the lease should be refreshed now.</summary>
    public static bool ShouldRefresh(LeaseDecision d, DateTimeOffset now, DateTimeOffset? lastRefresh)
    {
        // Checked before status, so even an invalid decision waits out the six-hour throttle; a
        // null lastRefresh skips the throttle.
        if (lastRefresh is { } lr && now - lr < MinRefreshInterval) return false;
        switch (d.Status)
        {
            // Valid decisions always carry a lease, because EvaluateLease returns a lease-less
            // decision only as None. Example: issued four days ago returns true, two days ago
            // returns false.
            case LeaseStatus.Valid: return now - d.Lease!.IssuedAt > StaleAfter;
            case LeaseStatus.Revoked: return false;
            // None, Expired, NotEntitled, ClockSkew and WrongDevice all ask for a refresh.
            default: return true;
        }
    }

    /// <summary>Whether a lease decision is for another device or has no lease.</summary>
    public static bool IsInvalidLease(LeaseDecision d) => d.Status == LeaseStatus.WrongDevice || d.Lease is null;

    /// <summary>Parse a timestamp to a UTC instant, or null on parse failure.</summary>
    public static DateTimeOffset? ParseTimestamp(string s) => DateTimeOffset.TryParseExact(
            s, StringTable.LocalizedString112(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var v)
        ? v : null;

    // ---- Base32 fixed-width license key -------------------------------------

    /// <summary>Normalise a typed 25-char key to its canonical form, or null.</summary>
    public static string? NormalizeLicenseKey(string input)
    {
        // Works on the uppercased text from Up, so lowercase input and ligatures are folded before
        // the alphabet check.
        var raw = new System.Text.StringBuilder(25);
        var up = Up(input);
        foreach (var ch in up)
        {
            switch (ch)
            {
                // Separators are dropped wherever they appear, so "ABCDE-FGHIJ" and "ABCDEFGHIJ"
                // normalise alike.
                case '-' or ' ' or '\t' or '\n' or '\r': break; // ignored separators
                case 'O': raw.Append('0'); break;               // O → 0
                case 'I' or 'L': raw.Append('1'); break;        // I, L → 1
                default:
                    // Any character outside the allowed alphabet rejects the whole input rather
                    // than being skipped.
                    if (!StringTable.LocalizedString166().Contains(ch)) return null;
                    raw.Append(ch);
                    break;
            }
        }
        // Counted after separators are removed: 25 characters plus four hyphens normalises, while
        // 24 or 26 real characters returns null.
        if (raw.Length != 25) return null;
        return raw.ToString();
    }

    // Applies the per-character special-case fold (ß, ı, ligatures)
    // and falls back to invariant uppercase.
    private static string Up(string input)
    {
        // Some replacements are multi-character, so the result can be longer than the input.
        var sb = new System.Text.StringBuilder(input.Length);
        foreach (var ch in input)
            sb.Append(ch switch
            {
                'ß' => StringTable.LocalizedString167(), 'ı' => StringTable.LocalizedString168(),
                'ﬀ' => StringTable.LocalizedString169(), 'ﬁ' => StringTable.LocalizedString170(),
                'ﬂ' => StringTable.LocalizedString171(), 'ﬃ' => StringTable.LocalizedString172(),
                'ﬄ' => StringTable.LocalizedString173(), 'ﬅ' or 'ﬆ' => StringTable.LocalizedString174(),
                _ => char.ToUpperInvariant(ch).ToString(),
            });
        return sb.ToString();
    }

    /// <summary>Format a key in groups of five.</summary>
    public static string FormatLicenseKey(string input)
    {
        // Input that does not normalise is grouped as typed, so invalid keys still display.
        var canonical = NormalizeLicenseKey(input) ?? input;
        var elements = new List<string>();
        // Grouping by text elements keeps surrogate pairs and combining sequences whole when the
        // raw input is used.
        var enumerator = StringInfo.GetTextElementEnumerator(canonical);
        while (enumerator.MoveNext()) elements.Add(enumerator.GetTextElement());
        // A canonical 25-character key becomes five groups of five; a 7-character fallback becomes
        // groups of 5 and 2.
        return string.Join(StringTable.LocalizedString175(), elements.Chunk(5).Select(chunk => string.Concat(chunk)));
    }

    /// <summary>Masked grouped form: every group but the last is blanked out.</summary>
    public static string MaskLicenseKey(string input)
    {
        // Splits on '-' in the formatted text, with empty pieces removed, so the group count
        // follows the hyphens actually present.
        var groups = FormatLicenseKey(input).Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (groups.Length == 0) return StringTable.LocalizedString0();
        // Every group but the last becomes the same fixed placeholder; a five-group key gives four
        // placeholders followed by its final group.
        return string.Join(StringTable.LocalizedString175(), Enumerable.Repeat(StringTable.LocalizedString176(), groups.Length - 1))
             + StringTable.LocalizedString175() + groups[groups.Length - 1];
    }

    // ---- Device hash --------------------------------------------------------------

    /// <summary>HMAC-SHA256 of the hardware id (or the install id) used to bind a license to this machine.</summary>
    public static string ComputeDeviceHash(string hardwareId, LicenseStorage storage)
    {
        // An empty hardware id falls back to the stored install id, which ties the hash to that
        // install rather than the hardware.
        var message = string.IsNullOrEmpty(hardwareId) ? storage.GetOrCreateInstallId() : hardwareId;
        var key = System.Text.Encoding.UTF8.GetBytes(StringTable.LocalizedString177());
        // The output is lowercase hex, 64 characters for the 32-byte HMAC.
        return Convert.ToHexString(HMACSHA256.HashData(key, System.Text.Encoding.UTF8.GetBytes(message)))
            .ToLowerInvariant();
    }

    // ---- Base64url plumbing --------------------------------------------------------

    internal static byte[]? DecodeBase64Url(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length + 3);
        // Maps the URL-safe alphabet back to standard base64 before padding.
        foreach (var ch in s) sb.Append(ch == '-' ? '+' : ch == '_' ? '/' : ch);
        while (sb.Length % 4 != 0) sb.Append('=');
        var pad = 0;
        foreach (var ch in sb.ToString())
        {
            if (ch == '=') { pad++; continue; }
            // Rejects any data character after padding has started and any character outside the
            // standard alphabet, so an embedded '=' or whitespace yields null.
            if (pad > 0 || (!char.IsAsciiLetterOrDigit(ch) && ch != '+' && ch != '/')) return null;
        }
        if (pad > 2) return null;
        try { return Convert.FromBase64String(sb.ToString()); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Inverse of DecodeBase64Url: URL-safe alphabet with trailing padding stripped.
    /// </summary>
    internal static string EncodeBase64Url(byte[] d) =>
        Convert.ToBase64String(d).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    internal static DateTimeOffset FromUnixSeconds(double seconds)
    {
        // Out-of-range seconds saturate instead of letting AddSeconds throw.
        if (seconds >= DateTimeOffset.MaxValue.ToUnixTimeSeconds()) return DateTimeOffset.MaxValue;
        if (seconds <= DateTimeOffset.MinValue.ToUnixTimeSeconds()) return DateTimeOffset.MinValue;
        return DateTimeOffset.UnixEpoch.AddSeconds(seconds);
    }

    private static DateTimeOffset ClampedNow(DateTimeOffset now, TimeSpan skew)
        => now > DateTimeOffset.MaxValue - skew ? DateTimeOffset.MaxValue : now + skew;

    /// <summary>A verified license.</summary>
    public sealed class License : IEquatable<License>
    {
        /// <summary>
        /// Instances are created only by ParseLicense after a signature check; the constructor is
        /// internal.
        /// </summary>
        internal License(string key, string productCode, string customerId, Edition edition, string deviceId,
            DateTimeOffset issuedAt, DateTimeOffset validUntil, DateTimeOffset? expiresAt, DateTimeOffset? lastSeenAt,
            IReadOnlyList<string> features)
        {
            Key = key;
            ProductCode = productCode;
            CustomerId = customerId;
            Edition = edition;
            DeviceId = deviceId;
            IssuedAt = issuedAt;
            ValidUntil = validUntil;
            ExpiresAt = expiresAt;
            LastSeenAt = lastSeenAt;
            Features = features;
        }

        public string Key { get; }
        public string ProductCode { get; }
        public string CustomerId { get; }
        public Edition Edition { get; }
        public string DeviceId { get; }
        public DateTimeOffset IssuedAt { get; }
        public DateTimeOffset ValidUntil { get; }
        public DateTimeOffset? ExpiresAt { get; }
        public DateTimeOffset? LastSeenAt { get; }
        public IReadOnlyList<string> Features { get; }

        /// <summary>
        /// Features are compared in order, so the same features in another order are unequal.
        /// </summary>
        public bool Equals(License? other) =>
            other is not null && Key == other.Key && ProductCode == other.ProductCode && CustomerId == other.CustomerId
            && Edition == other.Edition && DeviceId == other.DeviceId && IssuedAt == other.IssuedAt
            && ValidUntil == other.ValidUntil && ExpiresAt == other.ExpiresAt && LastSeenAt == other.LastSeenAt
            && Features.SequenceEqual(other.Features);

        public override bool Equals(object? obj) => Equals(obj as License);

        /// <summary>
        /// Hashing Key alone stays consistent with Equals, since equal licences share a Key.
        /// </summary>
        public override int GetHashCode() => Key.GetHashCode();

        public override string ToString() =>
            GetEditionCode(Edition) + StringTable.LocalizedString642() + CustomerId
            + StringTable.LocalizedString643() + ValidUntil.ToString(StringTable.LocalizedString644());
    }

    /// <summary>
    /// Field order matches the positional reads in ParsePayload; the three nullable or optional
    /// fields may be absent from the JSON.
    /// </summary>
    private sealed record LicensePayload(
        string Key, string ProductCode, string CustomerId, string Edition,
        double IssuedUnix, double ValidUntilUnix, double? ExpiresUnix, double? LastSeenUnix,
        IReadOnlyList<string> Features);

    /// <summary>The outcome of scoring a lease.</summary>
    public sealed record LeaseDecision
    {
        internal LeaseDecision(LeaseStatus status, License? lease)
        {
            Status = status;
            Lease = lease;
        }

        public LeaseStatus Status { get; }
        public License? Lease { get; }
        public bool IsValid => Status == LeaseStatus.Valid;

        /// <summary>
        /// Shared instance returned for a null lease, with status None and no lease.
        /// </summary>
        internal static readonly LeaseDecision Empty = new(LeaseStatus.None, null);
    }

    public enum Edition
    {
        Basic,
        Pro,
        Team,
    }

    /// <summary>
    /// EvaluateLease produces every status but None only for a non-null lease; ShouldRefresh treats
    /// only Valid and Revoked specially.
    /// </summary>
    public enum LeaseStatus
    {
        None,
        Valid,
        Expired,
        NotEntitled,
        ClockSkew,
        Revoked,
        WrongDevice,
    }
}
