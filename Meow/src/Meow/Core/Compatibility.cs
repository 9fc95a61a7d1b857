/*
 * Turns what the cat observed in the chat app into a list of checks and a go/no-go answer. The
 * constructor hands a Facts record to Judge, which builds six Items once. Passed, Failures and
 * ProblemSummary all read that list, and Title and Problem map each item's id to translated text.
 * The ids are strings from StringTable and are compared by value.
 */
using Localization;

namespace Meow.Core;

/// <summary>
/// Judges whether the window the cat found has the shape it was written for. A reshuffled window
/// would make the cat act on the wrong rows, so this is the check that stops it acting at all.
/// </summary>
public sealed class Compatibility
{
    /// <summary>The app versions this cat has been driven against, as short versions.</summary>
    public static readonly IReadOnlySet<string> VerifiedVersions = new HashSet<string> { "1.0.1" };

    private static string ItemWindow => StringTable.LocalizedString25();

    private static string ItemSignedIn => StringTable.LocalizedString26();

    private static string ItemLanguage => StringTable.LocalizedString27();

    private static string ItemChats => StringTable.LocalizedString28();

    private static string ItemSearch => StringTable.LocalizedString29();

    private static string ItemChat => StringTable.LocalizedString30();

    /// <summary>One check: what it is, how it came out, and whether a miss stops the cat from acting.</summary>
    public sealed record Item(string Id, State State, bool Critical)
    {
        /// <summary>
        /// Title and Problem are recomputed through Language.Translate on every read rather than
        /// stored with the item.
        /// </summary>
        public string Title => Compatibility.Title(Id);

        public string Problem => ProblemText(Id);
    }

    public enum State { Ok, Failed, Skipped }

    /// <summary>
    /// What the cat learned about the app. Judged by <see cref="Judge"/>, which is the only place a threshold lives.
    /// </summary>
    public sealed record Facts
    {
        public bool Window { get; init; }

        public bool LoggedIn { get; init; }

        /// <summary>
        /// Null means the language could not be told; Judge fails the ItemLanguage check only then,
        /// and passes it for true or false.
        /// </summary>
        public bool? English { get; init; }

        public bool OnChats { get; init; }

        public int SessionRows { get; init; }

        public int NamedSessionRows { get; init; }

        public bool SearchField { get; init; }

        public bool ChatOpen { get; init; }

        public bool ChatName { get; init; }

        public bool MessageList { get; init; }

        public bool Input { get; init; }
    }

    public string Version { get; }

    public DateTime CheckedAt { get; }

    public IReadOnlyList<Item> Items { get; }

    public Compatibility(string version, Facts facts, DateTime? checkedAt = null)
    {
        Version = version;
        // Items is judged once here, and CheckedAt falls back to the local clock.
        CheckedAt = checkedAt ?? DateTime.Now;
        Items = Judge(facts);
    }

    /// <summary>True unless a critical check failed. A skipped check is not a problem: it means the cat could not look.</summary>
    public bool Passed => !Items.Any(i => i.Critical && i.State == State.Failed);

    /// <summary>
    /// Failures also holds non-critical misses such as a missing search field, so it can be
    /// non-empty while Passed is true.
    /// </summary>
    public IReadOnlyList<Item> Failures => Items.Where(i => i.State == State.Failed).ToList();

    /// <summary>
    /// Example: failed ItemChats and ItemChat checks both map to the default problem text, so
    /// Distinct leaves one entry. The separator is a plain or a full-width semicolon, picked by
    /// Language.Translate.
    /// </summary>
    public string ProblemSummary => string.Join(Language.Translate("; ", "；"),
        Failures.Where(i => i.Critical).Select(i => i.Problem).Distinct());

    public bool Verified => VerifiedVersions.Contains(ShortVersion(Version));

    /// <summary>
    /// First three components of a version.
    /// </summary>
    public static string ShortVersion(string version) =>
        string.Join('.', version.Trim().Split('.').Take(3));

    private static IReadOnlyList<Item> Judge(Facts f)
    {
        // Maps the tri-state answer: null to Skipped, true to Ok and false to Failed.
        Item Of(string id, bool? ok, bool critical) =>
            new(id, ok is null ? State.Skipped : ok.Value ? State.Ok : State.Failed, critical);

        // The parts of the chat window are only judged once the window is found and nobody
        // has to sign in; otherwise they are reported as skipped rather than as failures.
        var reached = f.Window && f.LoggedIn;
        // Three of the six items are critical. A missing window or sign-in is non-critical, so it
        // never fails Passed by itself; the checks that depend on it turn Skipped instead.
        return
        [
            Of(ItemWindow, f.Window, critical: false),

            Of(ItemSignedIn, f.Window ? f.LoggedIn : null, critical: false),

            Of(ItemLanguage, reached ? f.English is not null : null, critical: true),

            // There must be chat rows, and every one of them must carry a name.
            Of(ItemChats, reached && f.OnChats ? f.SessionRows > 0 && f.NamedSessionRows == f.SessionRows : null, critical: true),

            // The search field; its absence is not fatal.
            Of(ItemSearch, reached && f.OnChats ? f.SearchField : null, critical: false),

            // The open chat's name, message list and input, all of which are needed.
            Of(ItemChat, reached && f.OnChats && f.ChatOpen ? f.ChatName && f.MessageList && f.Input : null, critical: true),
        ];
    }

    /// <summary>
    /// Only the first three ids get their own text; ItemChats, ItemSearch and ItemChat all fall to
    /// the default arm.
    /// </summary>
    private static string ProblemText(string id) => id switch
    {
        _ when id == ItemWindow => Language.Translate(StringTable.LocalizedString31(), StringTable.LocalizedString32()),
        _ when id == ItemSignedIn => Language.Translate(StringTable.LocalizedString33(), StringTable.LocalizedString34()),
        _ when id == ItemLanguage => Language.Translate(StringTable.LocalizedString35(), StringTable.LocalizedString36()),
        _ => Language.Translate(StringTable.LocalizedString37(), StringTable.LocalizedString38()),
    };

    /// <summary>
    /// Titles follow the same arms, so those three ids share one title as well.
    /// </summary>
    private static string Title(string id) => id switch
    {
        _ when id == ItemWindow => Language.Translate(StringTable.LocalizedString39(), StringTable.LocalizedString40()),
        _ when id == ItemSignedIn => Language.Translate(StringTable.LocalizedString41(), StringTable.LocalizedString42()),
        _ when id == ItemLanguage => Language.Translate(StringTable.LocalizedString43(), StringTable.LocalizedString44()),
        _ => Language.Translate(StringTable.LocalizedString45(), StringTable.LocalizedString46()),
    };
}
