/*
 * Turns a contact's profile page, given as a flat sequence of (id, text) elements, into a display
 * name plus a label-to-value map, then maps that onto a Contact row. It also recognises the
 * contact-list heading and reads its count. Parse classifies each element through Has and IsLabel.
 * ToContact reads the map only through field, so Parse must run first.
 */
namespace Meow.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>One contact's fields from a profile page. The page lays the fields out
/// as alternating label/value text, so <see cref="Parse"/> rebuilds the map.</summary>
public static class ContactProfile {
    /// <summary>
    /// Matching is ordinal and case-sensitive: the name must open the id or follow a fixed
    /// separator string somewhere inside it.
    /// </summary>
    private static bool Has(string id, string name)
        => id.StartsWith(name, StringComparison.Ordinal)
        || id.Contains(Localization.StringTable.LocalizedString72() + name, StringComparison.Ordinal);

    private static bool IsLabel(string id) => Has(id, Localization.StringTable.LocalizedString73()) || Has(id, Localization.StringTable.LocalizedString74());

    /// <summary>Rebuild the field map from the flat page elements. The element whose
    /// id names the nickname gives it; a label names the field whose value follows it.</summary>
    public static Profile Parse(IEnumerable<(string Id, string Text)> elements) {
        // This default display name stands when no element carries the nickname id; a later
        // nickname element overwrites an earlier one.
        string nick = Localization.StringTable.LocalizedString0();
        var fields = new Dictionary<string, string>();
        string? label = null;
        // A label waits for the next usable value element. A second label arriving first replaces
        // it, so the earlier label gets no value.
        foreach (var (id, f) in elements) {
            string v = f.Trim();
            // The nickname test runs before the label test, so an id matching both is taken as the
            // nickname.
            if (Has(id, Localization.StringTable.LocalizedString75())) nick = v;
            else if (IsLabel(id)) label = v.Trim(':', '：');
            else if (label is not null && v.Length > 0 && id.Length > 0) {
                // TryAdd keeps the first value for a repeated label but still consumes the label.
                // Label "A", value "x", label "A", value "y" gives A = "x".
                fields.TryAdd(label, v);
                label = null;
            }
        }
        return new(nick, fields);
    }

    public sealed record Profile(string DisplayName,
        IReadOnlyDictionary<string, string> Fields);

    /// <summary>Build the mirror's row for a parsed profile; null when the page
    /// names no stable id — a nickname alone can't key the roster.</summary>
    public static Meow.Core.Contact? ToContact(Profile p, DateTime? at = null) {
        // Each column tries two label names in order; the first non-empty value wins.
        string? wxid = field(p, Localization.StringTable.LocalizedString76(), Localization.StringTable.LocalizedString77());
        if (wxid is null) return null;
        // Tags are split on the ASCII comma, the full-width comma and the enumeration comma, then
        // trimmed with empties dropped: "a, b,,c" gives [a, b, c]. A missing field gives an empty
        // list.
        var tags = field(p, Localization.StringTable.LocalizedString78(), Localization.StringTable.LocalizedString79())?
            .Split(new[] { ',', '，', '、' })
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList() ?? [];
        // SeenAt falls back to the current UTC time when no time is passed.
        return new() {
            WeChatId    = wxid,
            DisplayName = p.DisplayName,
            Nickname    = field(p, Localization.StringTable.LocalizedString80(), Localization.StringTable.LocalizedString81()),
            Remark      = field(p, Localization.StringTable.LocalizedString82(), Localization.StringTable.LocalizedString83()),
            Region      = field(p, Localization.StringTable.LocalizedString84(), Localization.StringTable.LocalizedString85()),
            Tags        = tags,
            Source      = field(p, Localization.StringTable.LocalizedString86(), Localization.StringTable.LocalizedString87()),
            Added       = field(p, Localization.StringTable.LocalizedString88(), Localization.StringTable.LocalizedString89()),
            SeenAt      = at ?? DateTime.UtcNow,
        };
    }

    /// <summary>Whether a title is the contact-list heading: one of the heading
    /// prefixes followed only by digits and the count's punctuation.</summary>
    public static bool IsContactsHeader(string title) {
        // The remainder after a prefix may hold any Unicode digit or the listed punctuation. An
        // empty remainder passes, because All is true on an empty sequence.
        foreach (string h in new[] { Localization.StringTable.LocalizedString90(), Localization.StringTable.LocalizedString91() }) {
            if (!title.StartsWith(h, StringComparison.Ordinal)) continue;
            if (title[h.Length..].All(c => char.IsDigit(c) || Localization.StringTable.LocalizedString632().Contains(c)))
                return true;
        }
        return false;
    }

    /// <summary>The number a contacts heading shows, read from all its digits;
    /// null for any other heading.</summary>
    public static int? HeaderCount(string title) {
        if (!IsContactsHeader(title)) return null;
        // Only ASCII digits are gathered, across the whole title. With none, the empty string
        // fails to parse and gives null. A count above int.MaxValue also gives null.
        return int.TryParse(new string(title.Where(char.IsAsciiDigit).ToArray()), out int n) ? n : null;
    }

    // The page may or may not carry each column as a labelled entry — a missing one
    // is just absent. Empty counts as absent.
    private static string? field(Profile p, params string[] names) {
        foreach (string n in names)
            if (p.Fields.TryGetValue(n, out var v) && v.Length > 0) return v;
        return null;
    }
}
