/*
 * Decodes JSON from the model under strict typing rules, tracks when the owner last gave real
 * input, declares the reply, action and notice records, and finds a received file on disk from its
 * posted card. StrictJson parses bytes into a document and flattens an object into a field map.
 * Its accessors then each read one field and throw FormatException when the value has the wrong
 * kind. OwnerInput guards its bracketing calls and its input samples with one lock, and a sample
 * counts only against stretches that have not yet been pruned. ReceivedFiles turns card text into
 * a Card, then Locate walks the folder tree and uses SizeMatches to filter candidates.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Meow.Core;

/// <summary>
/// One strict decoding discipline for the JSON the model produces. Every required field must be
/// present and typed exactly — no coercion.
/// </summary>
internal static class StrictJson
{
    /// <summary>
    /// Raises the nesting limit above the library default of 64. Other options keep their defaults,
    /// so comments and trailing commas are rejected.
    /// </summary>
    static readonly JsonDocumentOptions Options = new() { MaxDepth = 512 };

    public static JsonDocument Parse(byte[] utf8)
    {
        // Skips a leading UTF-8 byte order mark so parsing starts at the first JSON byte.
        var offset = utf8.Length >= 3 && utf8[0] == 0xEF && utf8[1] == 0xBB && utf8[2] == 0xBF ? 3 : 0;
        return JsonDocument.Parse(utf8.AsMemory(offset), Options);
    }

    public static Dictionary<string, JsonElement> Fields(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new FormatException("object");
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Names compare ordinally, and TryAdd keeps the first occurrence of a duplicated name, so
        // {"a":1,"a":2} yields a = 1.
        foreach (var property in element.EnumerateObject()) fields.TryAdd(property.Name, property.Value);
        return fields;
    }

    /// <summary>
    /// Groups the exception types that parsing and these accessors raise on bad input, so callers
    /// can catch them as one failure.
    /// </summary>
    public static bool IsBad(Exception e) => e is JsonException or FormatException or InvalidOperationException;

    /// <summary>
    /// A missing field and an explicit JSON null both count as absent: optional readers return null
    /// for either, and required readers throw.
    /// </summary>
    static JsonElement? Present(Dictionary<string, JsonElement> fields, string name)
        => fields.TryGetValue(name, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;

    public static string String(Dictionary<string, JsonElement> fields, string name)
        => OptionalString(fields, name) ?? throw new FormatException(name + " string");

    public static string OptionalString(Dictionary<string, JsonElement> fields, string name)
    {
        if (Present(fields, name) is not { } v) return null;
        if (v.ValueKind != JsonValueKind.String) throw new FormatException(name + " string?");
        return v.GetString();
    }

    public static double Number(Dictionary<string, JsonElement> fields, string name)
        => OptionalNumber(fields, name) ?? throw new FormatException(name + " string");

    public static double? OptionalNumber(Dictionary<string, JsonElement> fields, string name)
    {
        if (Present(fields, name) is not { } v) return null;
        // Rejects non-numbers and any value that cannot be read as a finite double, such as 1e400.
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var d) || !double.IsFinite(d))
            throw new FormatException(name + " number?");
        return d;
    }

    public static int Integer(Dictionary<string, JsonElement> fields, string name)
    {
        // Requires a whole value within int range. 42 and 42.0 pass, 42.5 fails the Math.Floor
        // test, and 3000000000 exceeds int.MaxValue. Missing or null also fails, since there is no
        // optional form.
        if (Present(fields, name) is not { } v || v.ValueKind != JsonValueKind.Number
            || !v.TryGetDouble(out var d) || d != Math.Floor(d) || d < int.MinValue || d > int.MaxValue)
            throw new FormatException(name + " integer");
        return (int)d;
    }

    public static IReadOnlyList<string> OptionalStrings(Dictionary<string, JsonElement> fields, string name)
    {
        if (Present(fields, name) is not { } v) return null;
        if (v.ValueKind != JsonValueKind.Array) throw new FormatException(name + " string[]?");
        // ToList runs the projection immediately, so a non-string item, including null, throws
        // here and not later when the caller enumerates.
        return v.EnumerateArray().Select(item =>
        {
            if (item.ValueKind != JsonValueKind.String) throw new FormatException(name + " item");
            return item.GetString();
        }).ToList();
    }

    public static JsonElement? OptionalObject(Dictionary<string, JsonElement> fields, string name)
    {
        if (Present(fields, name) is not { } v) return null;
        if (v.ValueKind != JsonValueKind.Object) throw new FormatException(name + " object?");
        return v;
    }
}

/// <summary>
/// Whether the owner is sitting at the machine: when their last genuine input landed. Input samples
/// count only when they fall inside a stretch bracketed by Own.
/// </summary>
public sealed class OwnerInput
{
    /// <summary>
    /// Both the last genuine input and the newest sample seen start at the given time, so samples
    /// at or before it are ignored.
    /// </summary>
    public OwnerInput(DateTime since) => last = seen = since;

    DateTime last, seen;
    /// <summary>
    /// Counts how many Own brackets are open. Only the outermost bracket opens and closes a
    /// stretch.
    /// </summary>
    int depth;
    readonly object gate = new();
    readonly List<(DateTime Started, DateTime? Ended)> stretches = [];

    /// <summary>Slack after a stretch closes: a sample this soon after still belongs to it.</summary>
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(0.25);

    /// <summary>Slack before a stretch opens: a sample this soon before still belongs to it.</summary>
    public static readonly TimeSpan Early = TimeSpan.FromMilliseconds(50);

    /// <summary>When the owner's last genuine input landed.</summary>
    public DateTime LastAt { get { lock (gate) return last; } }

    /// <summary>
    /// The finally closes the bracket even when input throws, so a failing action cannot leave a
    /// stretch open that would claim every later sample.
    /// </summary>
    public void Own(Action input)
    {
        BeginOwn(DateTime.UtcNow);
        try { input(); }
        finally { EndOwn(DateTime.UtcNow); }
    }

    public void BeginOwn(DateTime now)
    {
        lock (gate)
        {
            // Only the step from zero to one records a stretch. For example, Begin, Begin, End,
            // End yields one stretch, closed at the second End.
            if (depth++ == 0) stretches.Add((now, null));
        }
    }

    public void EndOwn(DateTime now)
    {
        lock (gate)
        {
            // An unmatched close at depth zero is ignored, and inner closes only lower depth.
            if (depth == 0 || --depth > 0) return;
            // The last entry is the open stretch, because nothing is added while depth stays above
            // zero and pruning removes only ended stretches.
            var (start, _) = stretches[^1];
            stretches[^1] = (start, now);
            // Drop stretches that settled more than five seconds ago.
            stretches.RemoveAll(s => s.Ended is { } ended && now - ended > TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// A tap sample is owner input only if it lies inside a bracketed stretch, widened by Early before
    /// it opens and by Settle after it closes; a stretch still open claims any later sample.
    /// </summary>
    public void Sample(DateTime latestInput)
    {
        lock (gate)
        {
            // A sample not newer than the newest one seen is dropped, even if a stretch would
            // claim it, so each input time is judged once.
            if (latestInput <= seen) return;
            seen = latestInput;

            // Suppose a stretch runs from 10:00:00.000 to 10:00:01.000. Then 09:59:59.960 and
            // 10:00:01.200 are claimed, while 10:00:01.300 is not.
            var claimed = stretches.Any(s => latestInput >= s.Started - Early
                && (s.Ended is not { } ended || latestInput <= ended + Settle));
            // An unclaimed sample still advances seen but leaves the last genuine input unchanged.
            if (claimed && latestInput > last) last = latestInput;
        }
    }

    /// <summary>Whether the owner's last input is inside the given window.</summary>
    public bool Active(TimeSpan within, DateTime now)
        => within > TimeSpan.Zero && now - LastAt < within;
}

/// <summary>The model's reply to a turn: its text, whether it refused, and any actions it asks for.</summary>
public sealed record Reply
{
    /// <summary>
    /// JsonRequired makes System.Text.Json deserialization throw JsonException when the property is
    /// missing. The initializer applies only when the record is built in code.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired] public string Text { get; init; } = "";
    [System.Text.Json.Serialization.JsonRequired] public bool Refused { get; init; }
    [System.Text.Json.Serialization.JsonRequired, System.Text.Json.Serialization.JsonPropertyName("as")] public string As { get; init; } = "";
    /// <summary>True when the model kept quiet.</summary>
    public bool? Skipped { get; init; }
    /// <summary>
    /// Actions and Spend are optional and stay null when absent from the JSON.
    /// </summary>
    public IReadOnlyList<Action> Actions { get; init; }
    public Spend Spend { get; init; }

    public sealed record Action
    {
        [System.Text.Json.Serialization.JsonRequired] public string Type { get; init; } = "";
        [System.Text.Json.Serialization.JsonRequired] public string To { get; init; } = "";
        /// <summary>
        /// Path, Name and Text are optional per action. Type and To are required.
        /// </summary>
        public string Path { get; init; }
        public string Name { get; init; }
        public string Text { get; init; }
    }
}

/// <summary>A notice for the owner: an id and its text.</summary>
public sealed record MailNotice
{
    [System.Text.Json.Serialization.JsonRequired] public string Id { get; init; } = "";
    [System.Text.Json.Serialization.JsonRequired] public string Text { get; init; } = "";
}

/// <summary>Finds a received file on disk from the card posted about it. The card text is handled as data — never a command.</summary>
public static class ReceivedFiles
{
    public static string Root
    {
        get
        {
            // Prefers the app folder under Downloads, then the one under Documents, and falls back
            // to the Downloads path even when neither exists.
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Meow Studio");
            if (Directory.Exists(downloads)) return downloads;
            var documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Meow Studio");
            return Directory.Exists(documents) ? documents : downloads;
        }
    }

    public static bool CanRead
    {
        get
        {
            var root = Root;
            // A root that does not exist yet counts as readable. Only an I/O or access failure
            // while listing it yields false.
            if (!Directory.Exists(root)) return true;
            try { _ = Directory.EnumerateFileSystemEntries(root).Any(); return true; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    public sealed record Card(string Name, string Size);

    /// <summary>Parses a received-file card: a header line, the file name, and an optional size label.</summary>
    public static Card ParseCard(string text)
    {
        var lines = text.Split('\n').Select(Turns.TrimSpaces).ToList();
        // Returns null for fewer than two lines, an unknown header, or an empty name. Lines after
        // the third are ignored, and a missing size becomes an empty label.
        if (lines.Count < 2 || lines[0] is not ("[Meow received this file]" or "[Received file]") || lines[1].Length == 0) return null;
        return new Card(lines[1], lines.Count > 2 ? lines[2] : "");
    }

    /// <summary>
    /// Matches only at the start of the label, so "1.5 MB (approx)" reads as 1.5 MB, while "about 2
    /// MB" does not match.
    /// </summary>
    static readonly Regex SizeLabel = new(@"^([0-9]*\.?[0-9]+)(?:\s*)(b|kb|mb|gb)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool SizeMatches(string label, long bytes)
    {
        var m = SizeLabel.Match(label);
        if (!m.Success) return true; // unparseable label: match on name + recency alone
        if (!double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var n)) return true;
        // Any unit starting with B scales by one. Units use powers of 1024.
        var scale = char.ToUpperInvariant(m.Groups[2].Value[0]) switch { 'K' => 1024.0, 'M' => 1024.0 * 1024, 'G' => 1024.0 * 1024 * 1024, _ => 1.0 };
        var expected = n * scale;
        // For "1.5 MB", expected is 1572864 bytes with a tolerance of 157286.4, so 1600000
        // matches. For "3 KB", the 1024-byte floor admits 2048 through 4096.
        return Math.Abs(bytes - expected) <= Math.Max(expected * 0.10, 1024);
    }

    /// <summary>Newest match wins: the card's name (optionally with a -N suffix), size within 10% of the label, written within the recent window (24h by default), in a directory under Root's &lt;dir&gt;/inbox/received/.</summary>
    public static string Locate(Card card, string root = null, TimeSpan? recent = null, DateTime? now = null)
    {
        root ??= Root;
        var window = recent ?? TimeSpan.FromHours(24);
        // A time of unspecified kind is treated as local before conversion.
        var utc = (now ?? DateTime.UtcNow).ToUniversalTime();
        var dot = card.Name.LastIndexOf('.');
        // A leading dot, as in ".env", or a trailing dot leaves the whole name as the stem with no
        // extension.
        var (stem, ext) = dot > 0 && dot < card.Name.Length - 1
            ? (card.Name[..dot], card.Name[(dot + 1)..])
            : (card.Name, "");
        // For report.pdf this accepts report.pdf and report-2.pdf, but not report (2).pdf or
        // Report.pdf, since matching is case-sensitive.
        var regex = new Regex("^" + Regex.Escape(stem) + "(?:-\\d+)?" + (ext.Length == 0 ? "" : @"\." + Regex.Escape(ext)) + "$");

        string best = null;
        var bestWrite = DateTime.MinValue;
        // Files are searched one directory below root/<dir>/inbox/received, not in received
        // itself.
        foreach (var level1 in SafeDirs(root))
            foreach (var level2 in SafeDirs(Path.Combine(level1, "inbox", "received")))
            {
                IEnumerable<string> files;
                // ToList forces the listing inside the try, so enumeration errors skip just this
                // directory.
                try { files = Directory.EnumerateFiles(level2).ToList(); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                foreach (var file in files)
                {
                    if (!regex.IsMatch(Path.GetFileName(file))) continue;
                    FileInfo info;
                    // The Exists check skips a file removed between listing and inspection.
                    try { info = new FileInfo(file); if (!info.Exists) continue; }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                    var write = info.LastWriteTimeUtc;
                    // A write time in the future gives a negative age and passes the window.
                    if (utc - write > window) continue;
                    if (!SizeMatches(card.Size, info.Length)) continue;
                    // A strictly newer write is required to replace the current pick, so among
                    // equal times the first file found is kept.
                    if (best == null || write > bestWrite) { best = file; bestWrite = write; }
                }
            }
        return best;
    }

    static IEnumerable<string> SafeDirs(string path)
    {
        // A missing or unreadable directory yields no children, which lets Locate keep scanning
        // its siblings.
        try { return !Directory.Exists(path) ? [] : Directory.EnumerateDirectories(path).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }
}
