/*
 * Caches two separately timed facts per chat key, the chat's kind and its account ID, in a
 * dictionary loaded from a JSON file when the object is built. Each fact is stamped in seconds
 * from a fixed UTC instant, using an injectable clock. Reads run under one lock, and writes go
 * through Update. A fact older than its limit reads as absent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meow.Core;

/// What we know about one chat: its kind and its WeChat ID, each with the
/// time it was learned.
public sealed partial class KnownChats
{
    /// How long a cached value stays good.
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// Stamps count seconds from this instant, so a clock reading of 2001-01-02 00:00 UTC stamps as
    /// 86400.
    /// </summary>
    private static readonly DateTime Reference = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly JsonSerializerOptions Json = new() {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Each fact has its own nullable stamp, so a kind can be known without an ID and the other way
    /// round.
    /// </summary>
    internal sealed class Entry
    {
        [JsonPropertyName("kind")]
        public string? Kind { get; set; }

        [JsonPropertyName("kindAt")]
        public double? KindAt { get; set; }

        [JsonPropertyName("wechatID")]
        public string? WeChatId { get; set; }

        [JsonPropertyName("idAt")]
        public double? IdAt { get; set; }
    }

    private readonly string? path;
    private readonly Func<DateTime> now;
    // Sparse: a key exists only while holding at least one fact.
    private Dictionary<string, Entry> entries;

    public static string? DefaultPath => Path.Combine(AppPaths.SupportDir, "known-chats.json");

    private readonly object gate = new();

    public KnownChats(string? path, Func<DateTime>? now = null)
    {
        this.path = path;
        this.now = now ?? (() => DateTime.UtcNow);
        entries = Load(path);
    }

    public KnownChats() : this(DefaultPath, null)
    {
    }

    /// <summary>
    /// A null path, an unreadable or malformed file, or a JSON null all give an empty cache instead
    /// of an error.
    /// </summary>
    private static Dictionary<string, Entry> Load(string? path)
    {
        if (path is null)
        {
            return [];
        }
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path), Json) ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    private double Stamp() => (now() - Reference).TotalSeconds;

    private double Age(double at) => Stamp() - at;

    public ChatKind? Kind(string chat, TimeSpan? maxAge = null)
    {
        lock (gate)
        {
            // A missing entry, kind or stamp, or an age at or past the limit, reads as unknown.
            // With the default week, a fact stamped 604800 seconds ago has already expired.
            if (!entries.TryGetValue(chat, out var e)
                || e.Kind is not { } kind
                || e.KindAt is not { } at
                || Age(at) >= (maxAge ?? Lifetime).TotalSeconds)
            {
                return null;
            }
            return kind switch
            {
                "single" => ChatKind.Single,
                "group" => ChatKind.Group,
                _ => null,
            };
        }
    }

    public void Remember(ChatKind kind, string chat)
    {
        // Unknown is never stored, so it cannot overwrite a kind already learned.
        if (kind == ChatKind.Unknown)
        {
            return;
        }
        Update(chat, e => { e.Kind = kind == ChatKind.Group ? "group" : "single"; e.KindAt = Stamp(); });
    }

    /// Only within its own lifetime.
    public string? WeChatId(string chat)
    {
        lock (gate)
        {
            if (!entries.TryGetValue(chat, out var e)
                || e.WeChatId is not { } id
                || e.IdAt is not { } at)
            {
                return null;
            }
            // Unlike Kind, this takes no caller-given age.
            return Age(at) < Lifetime.TotalSeconds ? id : null;
        }
    }

    public void RememberWeChatId(string wechatId, string chat)
    {
        // Surrounding whitespace is dropped, and a null or blank ID leaves any stored ID in place.
        var id = wechatId?.Trim();
        if (string.IsNullOrEmpty(id))
        {
            return;
        }
        Update(chat, e => { e.WeChatId = id; e.IdAt = Stamp(); });
    }

    /// Applies one change to the chat's entry under the lock and writes the cache back.
    private void Update(string chat, Action<Entry> change)
    {
        lock (gate)
        {
            if (!entries.TryGetValue(chat, out var e))
            {
                entries[chat] = e = new Entry();
            }
            change(e);
            if (path is null)
            {
                return;
            }
            try
            {
                Settings.AtomicWrite(path, JsonSerializer.Serialize(entries, Json));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The value stays known for this process.
            }
        }
    }

    /// <summary>
    /// True when nothing is remembered or isOwner accepts the remembered ID.
    /// </summary>
    public static bool MustReadId(string? remembered, Func<string, bool> isOwner) =>
        remembered is null || isOwner(remembered);
}
