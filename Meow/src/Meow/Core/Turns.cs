/*
 * Decides from a chat list and its message bubbles whether the assistant owes a reply, then
 * prepares that reply for sending. Chat-list row titles are parsed into a name, preview, time,
 * unread count and state flags. Row signatures compared across polls pick out changed chats, and
 * skip rules drop system, muted or mention-only chats. For an open chat, incoming bubbles after
 * the newest outgoing one are checked against a remembered Handled record; passing the returned
 * record back on the next call keeps texts already answered from being answered again. Replies are
 * cut into grapheme-safe pieces under the message limit and signed, and the same signatures later
 * mark those bubbles as outgoing when the chat is read back.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Localization;

namespace Meow.Core;

/// <summary>
/// Turning a WeChat chat into one reply to one event, kept free of UI access so it can be tested
/// alone. Three steps: decide whether a turn is due (<see cref="Unanswered"/>,
/// <see cref="ParseSessionTitle"/>, <see cref="RowSignature"/>, <see cref="SkipReason"/>,
/// <see cref="SharedNames"/>, <see cref="ChangedChats"/>, <see cref="MentionOf"/>,
/// <see cref="GroupTurn"/>); read what was said, including the quote WeChat drags into text it
/// already holds (<see cref="GroupSender"/>, <see cref="SplitQuote"/>, <see cref="DescribeQuote"/>);
/// and say it back, split to fit (<see cref="Split"/>) and signed so it reads back in as yours
/// (<see cref="SignedParts"/>, <see cref="MarkSigned"/>, <see cref="OwnerNotes"/>).
/// </summary>
public static class Turns
{
    /// <summary>A group chat's preview line: optional bracketed labels, then "sender: ".</summary>
    public const string GroupPreview = "^(\\[[^\\]]*\\]\\s*)*[^:：\\s][^:：]{0,40}[:：]\\s";

    /// <summary>The longest message sent in one piece, in text elements.</summary>
    public const int MaxMessageLength = 4000;

    /// <summary>Pinned, muted and mention labels the chat-list title carries, across the UI's languages.</summary>
    public static readonly IReadOnlySet<string> PinnedLabels = new HashSet<string> { "置顶", "已置顶", "Pinned" };
    /// <summary>
    /// Matched exactly against whole trimmed title lines; a matching line sets the Muted flag and
    /// is kept out of the preview and time.
    /// </summary>
    public static readonly IReadOnlySet<string> MutedLabels = new HashSet<string> { "静音", "消息免打扰" };
    /// <summary>
    /// Same exact-line rule; a match sets Mentioned, which SkipReason checks before the muted flag.
    /// </summary>
    public static readonly IReadOnlySet<string> MentionLabels = new HashSet<string> { "有人@我", "有人@你" };
    /// <summary>
    /// Chats no one is on the other end of: the user's own file transfer and WeChat's own
    /// service accounts.
    /// </summary>
    public static readonly IReadOnlySet<string> SystemChats = new HashSet<string>
    {
        "文件传输助手", "File Transfer",
        "订阅号", "Subscription Accounts",
        "服务号", "Service Accounts",
        "朋友圈", "Moments",
        "微信", "WeChat",
        "团队消息", "Team Messages",
        "微信支付", "WeChat Moments",
        "微信团队", "微信和微信安全",
        "微信和微信", "微信和微信",
    };
    /// <summary>
    /// The file-transfer chat, which a caller may opt back in to although it is one of the
    /// <see cref="SystemChats"/>.
    /// </summary>
    public static readonly IReadOnlySet<string> FileTransfer = new HashSet<string> { "文件传输助手", "File Transfer" };
    /// <summary>A reply WeChat puts into the message text as its last line; tried in order.</summary>
    public static readonly IReadOnlyList<string> QuotePatterns =
    [
        "^(.*?)[:：]\\s*「(.*)」$",
        "^「([^「」:：\\n]+)[:：]\\s*(.*)」$",
    ];


    /// <summary>Texts already handled, valid while the newest outgoing bubble is still <see cref="Anchor"/>.</summary>
    public sealed record Handled(string? Anchor, IReadOnlyList<string> Texts)
    {
        /// <summary>
        /// Compares Texts element by element; a record's generated equality would compare the list
        /// by reference, so two records holding the same texts would differ.
        /// </summary>
        public bool Equals(Handled? other) =>
            other is not null && Anchor == other.Anchor && Texts.SequenceEqual(other.Texts);

        /// <summary>
        /// Hashes only the count of Texts, which stays consistent with the sequence equality above
        /// because equal records always have equal counts.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Anchor, Texts.Count);
    }

    /// <summary>
    /// Collects the trimmed, non-empty incoming texts that follow the last outgoing bubble; bubbles
    /// of unknown direction leave the list as it is. Example: in, out, in "a", unknown, in "b"
    /// gives ["a", "b"].
    /// </summary>
    public static IReadOnlyList<string> PendingIncoming(IEnumerable<Bubble> bubbles)
    {
        var pending = new List<string>();
        foreach (var b in bubbles)
            switch (b.Dir)
            {
                case Direction.Incoming:
                    if (b.Text.Trim() is { Length: > 0 } text) pending.Add(text);
                    break;
                case Direction.Outgoing:
                    // An outgoing bubble means everything before it was answered, so the collected
                    // texts start over.
                    pending.Clear();
                    break;
            }
        return pending;
    }

    /// <summary>
    /// The incoming messages no turn has been taken on yet. The remembered texts count only while
    /// the newest outgoing bubble is the one they were remembered at; a different one resets them.
    /// </summary>
    public static (IReadOnlyList<string> Pending, Handled Handled) Unanswered(
        IReadOnlyList<Bubble> bubbles, Handled? handled)
    {
        // Null when the chat has no outgoing bubble yet; a record remembered under a null anchor
        // then still matches.
        var anchor = bubbles.LastOrDefault(b => b.Dir == Direction.Outgoing)?.Text;
        // Remembered texts are dropped as soon as the newest outgoing text differs from the one
        // they were stored under.
        IReadOnlyList<string> remembered = handled is { Anchor: var a } && a == anchor
            ? handled.Texts : [];
        var unhandled = remembered.ToList();
        var pending = new List<string>();
        foreach (var text in PendingIncoming(bubbles))
        {
            // Each remembered text cancels one equal pending text, so duplicates are counted:
            // remembered ["hi"] against pending ["hi", "hi", "ok"] leaves ["hi", "ok"].
            var i = unhandled.IndexOf(text);
            if (i >= 0) unhandled.RemoveAt(i);
            else pending.Add(text);
        }
        // The new record keeps every remembered text, including ones no longer on screen, plus the
        // newly pending ones, all under the current anchor.
        return (pending, new Handled(anchor, [.. remembered, .. pending]));
    }

    /// <summary>
    /// A chat-list row's title, read line by line: the chat name first, then the preview and the
    /// time among the lines that are not state labels (pinned, muted, mentioned) or an unread
    /// count in brackets.
    /// </summary>
    public sealed record ParsedTitle(string Name, string Preview, string? Time, int? Unread,
        bool Pinned, bool Muted, bool Mentioned);

    public static ParsedTitle ParseSessionTitle(string title)
    {
        // Lines are split on '\n' only and trimmed of tabs and Unicode spaces; empty lines are
        // dropped before the name is taken.
        var lines = title.Split('\n').Select(TrimSpaces).Where(l => l.Length > 0).ToList();
        // An empty title falls back to a string-table value for the name.
        var name = lines.FirstOrDefault() ?? StringTable.LocalizedString0();
        var rest = lines.Skip(1).ToList();
        // The first line that reads as a bracketed count becomes the unread count; any further
        // count lines are only kept out of the body.
        var tail = rest.FirstOrDefault(l => UnreadCount(l) is not null);
        // What remains after removing labels and counts is the body: its first line is the
        // preview, its second the time. Example: "Alice\n[3]\nhello\n12:05" gives name Alice,
        // unread 3, preview hello, time 12:05.
        var body = rest.Where(l => l.Length > 0 && l != tail
            && !PinnedLabels.Contains(l) && !MutedLabels.Contains(l) && !MentionLabels.Contains(l)
                && UnreadCount(l) is null).ToList();
        // State flags are read from the whole remainder, so a label anywhere after the name line
        // counts.
        return new ParsedTitle(
            name,
            body.FirstOrDefault() ?? StringTable.LocalizedString0(),
            body.Count > 1 ? body[1] : StringTable.LocalizedString0(),
            tail is null ? null : UnreadCount(tail),
            rest.Any(PinnedLabels.Contains),
            rest.Any(MutedLabels.Contains),
            rest.Any(MentionLabels.Contains));
    }

    // "[12]" or "[12条]".
    static int? UnreadCount(string line)
    {
        // Only lines starting with '[' and ending with ']' are candidates; "[]" passes here but
        // fails the parse below.
        if (line is not ['[', .., ']']) return null;
        var inner = line[1..^1];
        // One trailing counter character is removed, so "[12条]" and "[12]" both give 12.
        if (inner.EndsWith('条')) inner = inner[..^1];
        // Invariant culture with an optional sign: "[-3]" parses as -3, while "[1,000]" or "[abc]"
        // give null.
        return int.TryParse(inner, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>
    /// What a chat-list row shows that changes with new activity: its preview, unread count and time.
    /// </summary>
    public static string RowSignature(string title)
    {
        // Only the preview, the unread count and the part of the time matched by a string-table
        // pattern enter the signature, so pinned or muted labels do not change it.
        var parsed = ParseSessionTitle(title);
        var time = FirstMatch(StringTable.LocalizedString396(), parsed.Time);
        // A missing unread count or time match is replaced by the same string-table placeholder,
        // keeping the number of joined fields constant.
        return string.Join(StringTable.LocalizedString397(), parsed.Preview, parsed.Unread?.ToString(CultureInfo.InvariantCulture) ?? StringTable.LocalizedString175(),
            time ?? StringTable.LocalizedString175());
    }

    /// <summary>
    /// Why no turn is taken on a chat, or null when there is one to take. System chats are skipped
    /// (the file-transfer chat only unless opted in), followed chats are always taken, a mention is
    /// taken only when <paramref name="allowMentions"/> is set, and muted chats or a preview matching
    /// the skip pattern are skipped.
    /// </summary>
    public static string? SkipReason(SessionRow row, bool allowMentions = false, IReadOnlyCollection<string>? followed = null, bool fileTransfer = false)
    {
        var parsed = ParseSessionTitle(row.Title);
        // The opt-in is tested before the system list, so the file-transfer chat is taken even
        // though that list holds it.
        if (fileTransfer && FileTransfer.Contains(row.Name)) return null;
        // Checked against the row's Name, not the name parsed from its title.
        if (SystemChats.Contains(row.Name)) return StringTable.LocalizedString398();
        // Followed chats are decided before the mention and mute checks, so even a muted followed
        // chat gets a turn.
        if (followed is not null && followed.Contains(row.Name)) return null;
        // A mention decides the outcome on its own: a muted chat with a mention is taken when
        // allowMentions is set.
        if (parsed.Mentioned)
            return allowMentions ? null : StringTable.LocalizedString399();
        if (parsed.Muted) return StringTable.LocalizedString400();
        // Last, the preview is matched against a string-table pattern; a match returns the same
        // reason as a refused mention.
        if (FirstMatch(StringTable.LocalizedString401(), parsed.Preview) is not null) return StringTable.LocalizedString399();
        return null;
    }

    /// <summary>Names shown on more than one chat-list row — ambiguous to talk back to this cycle.</summary>
    public static IReadOnlySet<string> SharedNames(IEnumerable<SessionRow> sessions) =>
        sessions.GroupBy(r => r.Name).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();

    /// <summary>Chat names whose row differs from the last poll, and chat names not seen before.</summary>
    public static (IReadOnlyList<string> Changed, IReadOnlyList<string> New) ChangedChats(
        IReadOnlyDictionary<string, string> previous, IEnumerable<SessionRow> sessions)
    {
        var changed = new List<string>();
        var @new = new List<string>();
        // The stored value for each name must be a RowSignature, since the current title is
        // reduced the same way before comparing; names missing from this poll are not reported,
        // and a name on two rows can be listed twice.
        foreach (var r in sessions)
            if (!previous.TryGetValue(r.Name, out var old)) @new.Add(r.Name);
            else if (old != RowSignature(r.Title)) changed.Add(r.Name);
        return (changed, @new);
    }

    /// <summary>
    /// The text with its mention of <paramref name="name"/> taken out, the whole text when nothing
    /// else remains, or null when the name is empty or not mentioned.
    /// </summary>
    public static string? MentionOf(string text, string name)
    {
        // The name is trimmed first, and a blank name never matches.
        name = name.Trim();
        if (name.Length == 0) return null;
        // Escaping keeps characters such as '.' or '(' in the name from acting as pattern syntax;
        // matching ignores case.
        var mention = new Regex(StringTable.LocalizedString402() + Regex.Escape(name) + StringTable.LocalizedString403(),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!mention.IsMatch(text)) return null;
        // Every occurrence is removed, then surrounding whitespace and U+2005 spaces are trimmed.
        var meaning = mention.Replace(text, StringTable.LocalizedString0()).Trim().Trim('\u2005');
        // A message that was only the mention still yields its text, so callers can tell a bare
        // mention from no mention.
        return meaning.Length == 0 ? text.Trim() : meaning;
    }

    /// <summary>A line of a group chat: whether it was sent by this side, and its text.</summary>
    public sealed record GroupLine(bool Own, string Text);
    /// <summary>
    /// A turn in a group chat: the own name there, the recent exchange, who sent the message being
    /// answered, and whether he mentioned the own name.
    /// </summary>
    public sealed record GroupContext(string OwnName, IReadOnlyList<GroupLine> Lines, string Sender,
        bool Mentioned)
    {
        /// <summary>
        /// Lines are compared element by element, as in Handled, rather than by list reference.
        /// </summary>
        public bool Equals(GroupContext? other) =>
            other is not null && OwnName == other.OwnName && Sender == other.Sender && Mentioned == other.Mentioned
            && Lines.SequenceEqual(other.Lines);

        /// <summary>
        /// Hashes the line count instead of the lines, which stays consistent with the sequence
        /// equality above.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(OwnName, Sender, Mentioned, Lines.Count);
    }

    /// <summary>
    /// A group chat's turn: the messages to answer, the exchange before them (at most
    /// <paramref name="contextSize"/> lines) and the updated record. With no record yet, only the
    /// incoming lines among the last <paramref name="unread"/> bubbles are answered.
    /// </summary>
    public static (IReadOnlyList<string> Pending, IReadOnlyList<GroupLine> Lines, Handled? Handled) GroupTurn(
        IReadOnlyList<Bubble> bubbles, Handled? handled, int? unread, int contextSize = 20)
    {
        // Pending texts and the new record come from Unanswered exactly as for a one-to-one chat.
        var (pending, newHandled) = Unanswered(bubbles, handled);
        // Every bubble with a known direction becomes a line, trimmed but kept even when empty, so
        // lines follow the bubbles one to one.
        var lines = bubbles.Where(b => b.Dir != Direction.Unknown)
            .Select(b => new GroupLine(b.Dir == Direction.Outgoing, b.Text.Trim()))
            .ToList();
        var incoming = pending.ToList();
        if (handled is null)
        {
            // Counts incoming lines among the last max(unread, 1) lines, with unread defaulting to
            // 1. Example: unread 3 and last lines own, in, in gives 2, so only the last two
            // pending texts are answered.
            var beingSaid = Suffix(lines, Math.Max(unread ?? 1, 1)).Count(l => !l.Own);
            // newHandled still holds every pending text, so older ones left out here are not
            // answered on the next call either.
            incoming = Suffix(pending, beingSaid).ToList();
        }
        // Context is taken from the lines before the answered ones, counted from the end, which
        // treats the answered messages as the final lines; at most contextSize lines are kept.
        var context = Suffix(lines.Take(lines.Count - incoming.Count).ToList(), contextSize).ToList();
        return (incoming, context, newHandled);
    }

    /// <summary>
    /// The sender of a group message, read off the row's preview "sender: message", when the
    /// preview shows this message (whole, or cut short behind a <c>…</c>); otherwise null.
    /// </summary>
    public static string? GroupSender(SessionRow row, string text)
    {
        var line = ParseSessionTitle(row.Title).Preview;
        // Separators are tried in order, but the first one found in the preview decides: a
        // mismatch returns null without trying the next.
        foreach (var sep in new[] { StringTable.LocalizedString125(), StringTable.LocalizedString404() })
        {
            var at = line.IndexOf(sep, StringComparison.Ordinal);
            if (at < 0) continue;
            var sender = TrimSpaces(line[..at]);
            var rest = TrimSpaces(line[(at + sep.Length)..]);
            // The part after the separator must equal the trimmed message or, when it ends in '…',
            // be a prefix of it; a preview body "see you tomor…" matches the text "see you
            // tomorrow".
            if (sender.Length > 0 && (rest == text.Trim() || (rest.EndsWith('…') && text.StartsWith(rest[..^1], StringComparison.Ordinal))))
                return sender;
            return null;
        }
        return null;
    }

    /// <summary>A message quoted in a reply: its author and its text.</summary>
    public sealed record Quote(string Author, string Text);

    /// <summary>
    /// A reply's own text and the quote WeChat appended to it as the last line, or the text
    /// unchanged and null when its last line matches none of the <see cref="QuotePatterns"/>.
    /// </summary>
    public static (string Text, Quote? Quote) SplitQuote(string text)
    {
        var lines = text.Split('\n').ToList();
        // Only the last line can be a quote, so a single-line text is returned unchanged.
        if (lines.Count < 2) return (text, null);
        var line = lines[^1];
        foreach (var pattern in QuotePatterns)
        {
            // Patterns run in the order QuotePatterns lists them, and the first match wins.
            var match = Regex.Match(line, pattern);
            if (!match.Success) continue;
            lines.RemoveAt(lines.Count - 1);
            // The remaining lines are rejoined with a string-table separator and trimmed; group 1
            // becomes the author and group 2 the quoted text.
            return (string.Join(StringTable.LocalizedString111(), lines).Trim(), new Quote(match.Groups[1].Value, match.Groups[2].Value));
        }
        return (text, null);
    }

    /// <summary>
    /// The text with its quote restated after it, naming the quote's author, or saying it was
    /// one's own words when the author is one of <paramref name="ownNames"/>.
    /// </summary>
    public static string DescribeQuote(string text, IEnumerable<string> ownNames)
    {
        var (body, quote) = SplitQuote(text);
        if (quote is null) return text;
        // Blank owner names are skipped so they cannot match an empty author; the comparison is
        // ordinal and ignores case.
        var address = ownNames.Any(n => n.Length > 0
            && string.Equals(n, quote.Author, StringComparison.OrdinalIgnoreCase))
            ? StringTable.LocalizedString406() : quote.Author + StringTable.LocalizedString405();
        // The body comes first, then string-table text around the address and the quoted text.
        return $"{body}{StringTable.LocalizedString407()}{address}{StringTable.LocalizedString408()}{quote.Text}{StringTable.LocalizedString409()}";
    }

    /// <summary>
    /// The text in pieces of at most <paramref name="limit"/> text elements, cut at a line break
    /// in a piece's second half where there is one. Grapheme-aware, so an emoji is never
    /// broken down into two halves.
    /// </summary>
    public static IReadOnlyList<string> Split(string text, int limit = MaxMessageLength)
    {
        // A zero or negative limit is raised to 1, so each loop round removes at least one
        // element.
        limit = Math.Max(1, limit);
        var pieces = new List<string>();
        // Working on text elements makes the limit and cut positions count graphemes, not UTF-16
        // chars.
        var rest = Graphemes(text);
        while (rest.Count > limit)
        {
            var at = -1;
            // Searches backward from the last position that fits for either of two break elements
            // from the string table.
            for (var i = limit - 1; i >= 0; i--)
                if (rest[i] == StringTable.LocalizedString111() || rest[i] == StringTable.LocalizedString410()) { at = i; break; }
            // A break is used only past the middle; otherwise the piece is cut hard at the limit.
            // With limit 10, a break at index 7 gives a 7-element piece, and one at index 3 gives
            // a 10-element piece.
            var take = at > limit / 2 ? at : limit;
            // The break element starts the remainder and is removed by the trim below, as is
            // whitespace at either end of the piece.
            pieces.Add(string.Concat(rest.Take(take)).Trim());
            // Re-splitting after the trim keeps rest aligned with text elements for the next
            // round.
            rest = Graphemes(string.Concat(rest.Skip(take)).Trim());
        }
        // The final piece is not trimmed, and an empty text yields no pieces at all.
        if (rest.Count > 0) pieces.Add(string.Concat(rest));
        return pieces;
    }

    /// <summary>
    /// A turn's reply in pieces, the signature appended to the last piece, or to every piece
    /// when <paramref name="everyPart"/> is set.
    /// </summary>
    public static IReadOnlyList<string> SignedParts(string text, string signature, bool everyPart = false)
    {
        // Reserves the signature's text elements plus two more, so a signed piece stays within
        // MaxMessageLength; a 5-element signature gives pieces of at most 3993. A very long
        // signature drives the limit below 1, which Split raises to 1.
        var limit = signature.Length == 0 ? MaxMessageLength : MaxMessageLength - Length(signature) - 2;
        var parts = Split(text, limit).ToList();
        if (signature.Length == 0) return parts;
        // The signature is joined with a string-table separator; with everyPart false only the
        // last piece is signed.
        return parts.Select((part, i) => everyPart || i == parts.Count - 1 ? part + StringTable.LocalizedString506() + signature : part).ToList();
    }

    /// <summary>
    /// Bubbles of a chat where everything is the owner's own: those ending in one of the
    /// signatures are marked <see cref="Direction.Outgoing"/>, all others
    /// <see cref="Direction.Incoming"/>.
    /// </summary>
    public static IReadOnlyList<Bubble> OwnerNotes(IReadOnlyList<Bubble> bubbles, IEnumerable<string> signatures)
    {
        // Signatures are trimmed and blanks removed, matching how Signed compares against trimmed
        // message ends.
        var sigs = signatures.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        return bubbles.Select(b =>
        {
            // A with-expression copies the bubble, so setting Dir on the copy leaves the caller's
            // bubbles unchanged.
            // Every bubble gets a direction here; with no usable signature all of them become
            // incoming.
            return b with { Dir = sigs.Count > 0 && Signed(b.Text, sigs) ? Direction.Outgoing : Direction.Incoming };
        }).ToList();
    }

    /// <summary>
    /// The bubbles with those ending in one of the signatures marked
    /// <see cref="Direction.Outgoing"/>; the rest unchanged.
    /// </summary>
    public static IReadOnlyList<Bubble> MarkSigned(IReadOnlyList<Bubble> bubbles, IEnumerable<string> signatures)
    {
        var sigs = signatures.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        // With no usable signature the input list itself is returned, not a copy.
        if (sigs.Count == 0) return bubbles;
        // Unsigned bubbles pass through as the same instances with their original direction.
        return bubbles.Select(b => Signed(b.Text, sigs) ? b with { Dir = Direction.Outgoing } : b).ToList();
    }

    static bool Signed(string text, List<string> signatures)
    {
        // Trailing whitespace on the message is ignored, so a signature followed by spaces or a
        // newline still matches; the comparison is ordinal and case-sensitive.
        var end = text.TrimEnd();
        return signatures.Any(sig => end.EndsWith(sig, StringComparison.Ordinal));
    }

    /// <summary>The text's length in text elements.</summary>
    public static int Length(string text) => new StringInfo(text).LengthInTextElements;

    // Text elements, not code points: emoji are joined sequences (👍🏽, 👩‍👩‍👧) that must never be left half-committed.
    static List<string> Graphemes(string text)
    {
        // text.Length is an upper bound on the element count, used as the starting capacity.
        var graphemes = new List<string>(text.Length);
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext()) graphemes.Add(enumerator.GetTextElement());
        return graphemes;
    }

    /// <summary>
    /// Returns the last n items; an n at or below zero yields nothing, and an n beyond the count
    /// yields the whole list.
    /// </summary>
    static IEnumerable<T> Suffix<T>(IReadOnlyList<T> list, int n) => list.Skip(Math.Max(0, list.Count - Math.Max(0, n)));

    // Spaces the UI strips around lines and names — a Unicode space (WeChat's separators are
    // U+2005) plus tab, never the line terminators the lines themselves are split on.
    internal static string TrimSpaces(string s)
    {
        static bool Space(char c) => c == '\t' || char.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;
        var start = 0;
        while (start < s.Length && Space(s[start])) start++;
        var end = s.Length;
        while (end > start && Space(s[end - 1])) end--;
        // Returns the inner slice; an input made only of spaces gives an empty string.
        return s[start..end];
    }

    static string? FirstMatch(string pattern, string text)
    {
        // Uses default regex options; only the whole matched substring is returned, never its
        // groups.
        var match = Regex.Match(text, pattern);
        return match.Success ? match.Value : null;
    }
}
