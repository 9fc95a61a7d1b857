/*
 * Holds the assistant's settings as one mutable object whose property initialisers are the
 * defaults. FromJson parses with the shared camel-case options, then fills every null writable
 * property from a fresh default instance, picks a provider from the model name when the file names
 * none or an unknown one, and clears a signature that equals a default. ToJson feeds Save,
 * ContentEquals and Flatten, so the file, equality checks and the diagnostics log all see the same
 * key names and values. ProviderProblem reads keys through Secrets, and both file writers go
 * through AtomicWrite, which writes a temporary file beside the target and renames it over the
 * target.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Localization;

namespace Meow.Core;

/// <summary>The app's settings, saved as JSON.</summary>
public sealed class Settings
{
    // ── Service wiring ──
    public string OwnerName { get; set; } = StringTable.LocalizedString0();
    /// <summary>
    /// The file key is fixed here rather than derived by the camel-case policy. IsOwner trims and
    /// lowercases each entry, so " Bob " and "bob" name the same owner.
    /// </summary>
    [JsonPropertyName("ownerWeChatIDs")] public List<string> OwnerWeChatIds { get; set; } = new();
    public List<string> FollowedGroups { get; set; } = new();
    public bool ReplyToGroupMentions { get; set; } = true;
    public bool Live { get; set; }
    public bool AnswerInFileTransfer { get; set; }
    /// <summary>
    /// Because Json allows reading numbers from strings, a quoted value such as "15" also loads
    /// here and in every other numeric setting.
    /// </summary>
    public double PollSeconds { get; set; } = 10;
    public double IdleSeconds { get; set; } = 60;
    public int MaxRepliesPerChatPerHour { get; set; } = 20;
    public int MaxRepliesPerHour { get; set; } = 60;
    /// <summary>
    /// Kept in dollars; with the YuanPerDollar constant below, the default budget of 3 comes to 3 ×
    /// 6.8 = 20.4.
    /// </summary>
    [JsonPropertyName("dailyBudgetUSD")] public double DailyBudgetUsd { get; set; } = 3;
    /// <summary>
    /// A const is not serialised, so this rate never appears in the settings file or the
    /// diagnostics.
    /// </summary>
    public const double YuanPerDollar = 6.8;
    public int MaxPendingMessages { get; set; } = 5;
    public double ReplyDelayMin { get; set; } = 2;
    public double ReplyDelayMax { get; set; } = 6;

    public int MaxAttempts { get; set; } = 3;

    public int GroupContextLines { get; set; } = 20;

    public double GroupFollowUpMinutes { get; set; } = 30;

    // ── Brain — the service's call to the chat API ──
    public string Provider { get; set; } = StringTable.LocalizedString278();

    /// <summary>Where a Custom provider sends requests.</summary>
    [JsonPropertyName("customBaseURL")] public string CustomBaseUrl { get; set; } = StringTable.LocalizedString0();
    /// <summary>What to type here depends on <see cref="Provider"/>; see DefaultModel for the default.</summary>
    public string Model { get; set; } = DefaultModel;
    /// <summary>
    /// Starts as the first entry of Efforts, since both read the same string-table entry.
    /// </summary>
    public string Effort { get; set; } = StringTable.LocalizedString380();
    public int MaxReplyTokens { get; set; } = 4000;
    public int MaxToolRounds { get; set; } = 8;
    public int WebSearchesPerReply { get; set; } = 3;
    public bool RefusalFallback { get; set; } = true;

    public int MemoryMinutes { get; set; } = 30;
    public int MemoryMaxEntries { get; set; } = 30;
    public string MailAlerts { get; set; } = StringTable.LocalizedString381();
    public string MailAlertChat { get; set; } = StringTable.LocalizedString0();

    // ── Website ──
    public bool Web { get; set; } = true;
    /// <summary>
    /// Both folders are resolved under AppPaths.HomeDir when the object is built, and
    /// WriteServiceConfig passes them on unchanged.
    /// </summary>
    public string PublicDir { get; set; } = Path.Combine(AppPaths.HomeDir, StringTable.LocalizedString382());
    public string PrivateDir { get; set; } = Path.Combine(AppPaths.HomeDir, StringTable.LocalizedString383());

    /// <summary>
    /// Static, so it is set before any instance initialiser reads it for Model.
    /// </summary>
    public static readonly string DefaultModel = StringTable.LocalizedString341();
    public static readonly string[] Efforts = [StringTable.LocalizedString380(), StringTable.LocalizedString384(), StringTable.LocalizedString385(), StringTable.LocalizedString386(), StringTable.LocalizedString387()];
    public List<string> Trusted { get; set; } = new();

    // ── Communicating ──
    public string GroupName { get; set; } = StringTable.LocalizedString0();

    /// <summary>The signature the user chose; <see cref="OwnSignatures"/> also covers the
    /// two defaults.</summary>
    public string Signature { get; set; } = StringTable.LocalizedString0();
    /// <summary>
    /// The two entries are passed to Language.Translate in index order by DefaultSignature, so
    /// their order matters.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultSignatures = new FixedList<string>(new string[] { StringTable.LocalizedString388(), StringTable.LocalizedString389() });

    /// <summary>
    /// Shared by ToJson, FromJson and Flatten, so the camel-case names it produces are also the
    /// keys that PersonalKeys and the diagnostics lines must match.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    // ── Other ──
    public string NodePath { get; set; } = StringTable.LocalizedString0();

    public int ServicePort { get; set; } = 5210;

    /// <summary>Whether the id is one of the owner's. Both sides are trimmed and lowercased.</summary>
    public bool IsOwner(string wechatId)
    {
        // Trimming with Turns.TrimSpaces and lowercasing with the invariant culture gives both
        // sides the same form before they are compared.
        string id = wechatId == null ? StringTable.LocalizedString0() : Turns.TrimSpaces(wechatId).ToLowerInvariant();
        // An id that is empty after trimming is never an owner; otherwise each listed id is
        // normalised again on every call, so entries saved with stray case or spaces still match.
        return id.Length != 0 && OwnerWeChatIds.Any(o => Turns.TrimSpaces(o).ToLowerInvariant() == id);
    }

    /// <summary>Keys whose values the diagnostics log hides.</summary>
    private static readonly HashSet<string> PersonalKeys =
        [StringTable.LocalizedString361(), StringTable.LocalizedString390(), StringTable.LocalizedString391(), StringTable.LocalizedString392(), StringTable.LocalizedString363(), StringTable.LocalizedString364(), StringTable.LocalizedString393(), StringTable.LocalizedString394()];

    /// <summary>What you are to the assistant: the group's name comes first, your own name second.</summary>
    [JsonIgnore]
    public string MentionName => GroupName.Trim() is { Length: > 0 } name ? name : OwnerName.Trim();

    /// <summary>The provider the rest of the app reads everything else from.</summary>
    [JsonIgnore]
    public ProviderInfo ProviderInfo => Providers.Get(Provider);

    /// <summary>
    /// Each read calls Providers.Get through ProviderInfo; this is true only for the Anthropic
    /// provider and only when the model does not begin with the given prefix.
    /// </summary>
    [JsonIgnore]
    public bool ModelTakesEffort => ProviderInfo == Providers.Anthropic && !Model.StartsWith(StringTable.LocalizedString345(), StringComparison.Ordinal);

    /// <summary>
    /// Every provider except Custom is treated as able to search.
    /// </summary>
    [JsonIgnore]
    public bool ProviderSearches => ProviderInfo != Providers.Custom;

    /// <summary>
    /// Only Anthropic is treated as able to fetch pages.
    /// </summary>
    [JsonIgnore]
    public bool ProviderFetches => ProviderInfo == Providers.Anthropic;

    /// <summary>Where to send requests, or null when a Custom provider has no address.</summary>
    [JsonIgnore]
    public string? BaseUrl =>
        ProviderInfo == Providers.Custom ?
            CustomBaseUrl.Trim() is { Length: > 0 } u ? u : null
        : ProviderInfo.BaseUrl;

    /// <summary>What is wrong with the brain settings, or null when a reply could be sent.</summary>
    [JsonIgnore]
    public string? ProviderProblem
    {
        // Checks run in a fixed order and only the first problem is reported: the key, then the
        // Custom address, then the model.
        get
        {
            // Null and empty keys both count as missing.
            if (string.IsNullOrEmpty(Secrets.ApiKey(ProviderInfo)))
            {
                string name = ProviderInfo.Label;
                // Missing and never saved gives the first message; a store that reports the
                // account as saved yet returns an empty key gives the second.
                if (!Secrets.IsSaved(ProviderInfo))
                    return Language.Translate(name + StringTable.LocalizedString346(), StringTable.LocalizedString347() + name + StringTable.LocalizedString348());
                return Language.Translate(name + StringTable.LocalizedString349(), name + StringTable.LocalizedString350());
            }

            // BaseUrl is null only for a Custom provider whose address is blank after trimming.
            if (ProviderInfo == Providers.Custom && BaseUrl == null)
                return Language.Translate(StringTable.LocalizedString351(), StringTable.LocalizedString352());
            // An all-space model counts as no model.
            if (Model.Trim().Length == 0)
                return Language.Translate(StringTable.LocalizedString353(), StringTable.LocalizedString354());
            return null;
        }
    }

    /// <summary>
    /// Translate receives both defaults and chooses between them.
    /// </summary>
    public static string DefaultSignature => Language.Translate(DefaultSignatures[0], DefaultSignatures[1]);

    /// <summary>The signature to write into a reply. A blank or default one becomes <see cref="DefaultSignature"/>.</summary>
    [JsonIgnore]
    public string ReplySignature => Signature.Trim() is { Length: > 0 } s && !DefaultSignatures.Contains(s) ? s : DefaultSignature;

    /// <summary>Every signature of yours: the reply signature first, then each default not already listed.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> OwnSignatures
    {
        get
        {
            // ReplySignature goes first, and a default is added only if it is not already present,
            // so no signature is listed twice; a custom "Ann" gives Ann followed by both defaults.
            var all = new List<string> { ReplySignature };
            foreach (string d in DefaultSignatures)
                if (!all.Contains(d))
                    all.Add(d);
            return all;
        }
    }

    /// <summary>
    /// Reads from AppPaths.SettingsFile.
    /// </summary>
    public static Settings Load() => Load(AppPaths.SettingsFile);

    public static Settings Load(string path)
    {
        try
        {
            // A missing file gives defaults without an error; parse failures are handled inside
            // FromJson.
            return File.Exists(path) ? FromJson(File.ReadAllText(path)) : new Settings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission errors are turned into defaults; any other exception reaches
            // the caller.
            return new Settings();
        }
    }

    /// <summary>Reads a settings file; a field that is null takes its default,
    /// and a file that does not parse gives all the defaults.</summary>
    public static Settings FromJson(string json)
    {
        Settings loaded;
        // A document that is the JSON literal null deserialises to null, which the next check
        // turns into defaults.
        try { loaded = JsonSerializer.Deserialize<Settings>(json, Json)!; }
        catch (JsonException) { return new Settings(); }
        if (loaded == null)
            return new Settings();

        // Each property left null takes the default's value.
        var defaults = new Settings();
        // Only writable properties are considered, which leaves out the computed ones; value types
        // are never null, so in practice this restores strings and lists written as null, each
        // taking its own fresh value from defaults.
        foreach (var prop in typeof(Settings).GetProperties())
            if (prop.CanWrite && prop.GetValue(loaded) == null)
                prop.SetValue(loaded, prop.GetValue(defaults));

        // A file without a known provider takes one from the model name.
        using var doc = JsonDocument.Parse(json);
        // The provider is replaced when the root has no provider key or its value matches no id in
        // Providers.All; a model starting with the given prefix then selects Anthropic, and any
        // other model selects DeepSeek.
        if (!(doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(StringTable.LocalizedString355(), out _)) ||
            Providers.All.All(p => p.Id != loaded.Provider))
            loaded.Provider = loaded.Model.StartsWith(StringTable.LocalizedString356(), StringComparison.Ordinal) ?
                Providers.Anthropic.Id : Providers.DeepSeek.Id;

        // For DeepSeek, this one specific model value is swapped for the provider's default model.
        if (loaded.Provider == Providers.DeepSeek.Id && loaded.Model == StringTable.LocalizedString357())
            loaded.Model = Providers.DeepSeek.DefaultModel;

        // A default signature counts as none.
        if (DefaultSignatures.Contains(loaded.Signature.Trim()))
            loaded.Signature = StringTable.LocalizedString0();

        return loaded;
    }

    /// <summary>
    /// Properties marked JsonIgnore, static members and constants are left out.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Every key and value, in key order, for the diagnostics log; personal values are hidden.</summary>
    [JsonIgnore]
    public string DiagnosticSummary
    {
        get
        {
            // Lines are sorted by key with ordinal comparison, and any value carrying the hash
            // prefix from Flatten is replaced by fixed text, so the summary shows not even the
            // hashes.
            return string.Join(StringTable.LocalizedString11(), Flatten(this)
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + StringTable.LocalizedString22() + (p.Value.StartsWith(StringTable.LocalizedString358(), StringComparison.Ordinal) ?
                    StringTable.LocalizedString750() : p.Value)));
        }
    }

    /// <summary>The keys whose values differ between the two settings, in key order, phrased for the
    /// diagnostics log. Personal keys are named without their values.</summary>
    public List<string> DiagnosticChanges(Settings old)
    {
        // Both sides are flattened the same way, so a personal value that changed shows up as
        // differing hashes.
        var before = Flatten(old);
        var after = Flatten(this);
        // A key present on only one side is read as a placeholder on the other, so added or
        // removed keys are reported too. Lists are compared only by count, so replacing one of two
        // followed groups reports nothing.
        return before.Keys.Union(after.Keys)
            .OrderBy(k => k, StringComparer.Ordinal)
            .Where(k => before.GetValueOrDefault(k, StringTable.LocalizedString175()) != after.GetValueOrDefault(k, StringTable.LocalizedString175()))
            .Select(k => !PersonalKeys.Contains(k) ? k + StringTable.LocalizedString125() + before.GetValueOrDefault(k, StringTable.LocalizedString175()) + StringTable.LocalizedString500() + after.GetValueOrDefault(k, StringTable.LocalizedString175()) : k + StringTable.LocalizedString751())
            .ToList();
    }

    /// <summary>
    /// Turns a serialised settings object into one display string per top-level key.
    /// </summary>
    private static Dictionary<string, string> Flatten(Settings s)
    {
        var dict = new Dictionary<string, string>();
        using var doc = JsonDocument.Parse(s.ToJson());
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            // The array test runs before the personal-key test, so a personal key that holds a
            // list shows only its count.
            if (prop.Value.ValueKind == JsonValueKind.Array)
                dict[prop.Name] = prop.Value.GetArrayLength() + StringTable.LocalizedString360();
            else if (PersonalKeys.Contains(prop.Name))
                dict[prop.Name] = prop.Value.ValueKind == JsonValueKind.String && prop.Value.GetString() == StringTable.LocalizedString0() ?
                    StringTable.LocalizedString359() : StringTable.LocalizedString358() + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(prop.Value.ToString())), 0, 6);
            else
                dict[prop.Name] = prop.Value.ToString();
        }
        return dict;
    }

    /// <summary>
    /// Writes to AppPaths.SettingsFile.
    /// </summary>
    public void Save() => Save(AppPaths.SettingsFile);

    /// <summary>Saves to <paramref name="path"/>, atomically.</summary>
    public void Save(string path) => AtomicWrite(path, ToJson());

    /// <summary>An independently editable copy for a settings form.</summary>
    public Settings Clone()
    {
        // MemberwiseClone copies only references; strings are immutable, but the three lists are
        // copied so edits made in a form do not reach the original, and any new list property
        // needs the same copy.
        var copy = (Settings)MemberwiseClone();
        copy.OwnerWeChatIds = new List<string>(OwnerWeChatIds);
        copy.FollowedGroups = new List<string>(FollowedGroups);
        copy.Trusted = new List<string>(Trusted);
        return copy;
    }

    /// <summary>Whether both settings serialise to the same JSON.</summary>
    public bool ContentEquals(Settings other) => ToJson() == other.ToJson();

    /// <summary>Writes the config file the service reads, with its keys sorted.</summary>
    public void WriteServiceConfig(string path, string? accountDir = null)
    {
        // An ordinal SortedDictionary makes the keys come out sorted. Model is trimmed and the
        // provider is written as the resolved ProviderInfo's id rather than the raw Provider text.
        var config = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            [StringTable.LocalizedString361()] = OwnerName,
            [StringTable.LocalizedString362()] = Web,
            [StringTable.LocalizedString363()] = PublicDir,
            [StringTable.LocalizedString364()] = PrivateDir,
            [StringTable.LocalizedString365()] = Trusted,
            [StringTable.LocalizedString355()] = ProviderInfo.Id,
            [StringTable.LocalizedString366()] = Turns.TrimSpaces(Model),
            [StringTable.LocalizedString367()] = Effort,
            [StringTable.LocalizedString368()] = MaxReplyTokens,
            [StringTable.LocalizedString369()] = MaxToolRounds,
            [StringTable.LocalizedString370()] = WebSearchesPerReply,
            [StringTable.LocalizedString371()] = RefusalFallback,
            [StringTable.LocalizedString372()] = MemoryMinutes,
            [StringTable.LocalizedString373()] = MemoryMaxEntries,
            [StringTable.LocalizedString374()] = MailAlerts,
            [StringTable.LocalizedString375()] = DailyBudgetUsd,
            [StringTable.LocalizedString376()] = ReceivedFiles.Root,
        };

        // The account folder key appears only when a folder is given.
        if (accountDir != null)
            config[StringTable.LocalizedString377()] = accountDir;

        // Separate options from Json: dictionary keys are written exactly as the string-table
        // entries give them, with indentation as the only formatting option set.
        AtomicWrite(path, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Replace a file without leaving it half-written: a reader sees the old or the new, never
    /// neither. The temporary file is inside the same folder, so the move is one rename.</summary>
    internal static void AtomicWrite(string path, string content)
    {
        // Resolving to a full path first gives a relative file name a folder, and that folder is
        // created before writing.
        string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        // A new GUID in each temporary name keeps two saves to the same path from sharing a
        // temporary file.
        string temp = path + StringTable.LocalizedString72() + Guid.NewGuid().ToString(StringTable.LocalizedString378()) + StringTable.LocalizedString379();
        File.WriteAllText(temp, content);
        // The target is replaced only after the temporary file has been written in full.
        File.Move(temp, path, overwrite: true);
    }
}
