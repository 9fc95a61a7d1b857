/*
 * Recognises links of the app's scheme and derives the key under which concurrent activations are
 * coalesced. IsLink is only a case-insensitive prefix test. ActivationKey parses the URI fully,
 * checks its scheme and host, then looks for a single query parameter.
 */
namespace Meow.Core;

using System;

/// <summary>meow://… URLs — the scheme that brings the user to their terminal.</summary>
public static class DeepLink {
    public const string Scheme = "meow";

    /// <summary>
    /// A null argument gives false, and leading whitespace is ignored.
    /// </summary>
    public static bool IsLink(string argument) =>
        argument is not null && argument.TrimStart().StartsWith(Localization.StringTable.LocalizedString93(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Identity of a link for single-instance coalescing: two links that
    /// focus the same window collapse, whatever else differs about them. The
    /// query parameter decides it — a link lacking one runs alone.</summary>
    public static string? ActivationKey(string link) {
        // Uri reports the scheme in lower case, while the host is compared ignoring case.
        if (link is null || !Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri)
                         || uri.Scheme != Localization.StringTable.LocalizedString94()
                         || !string.Equals(uri.Host, Localization.StringTable.LocalizedString95(), StringComparison.OrdinalIgnoreCase))
            return null;
        // The query is split by hand on '&', and each pair is split at its first '='. The name is
        // unescaped before it is compared. The first pair with the wanted name decides: with
        // "?k=A&k=B" the key comes from A.
        foreach (string pair in uri.Query.TrimStart('?').Split('&')) {
            int eq = pair.IndexOf('=');
            if (Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]) != Localization.StringTable.LocalizedString96()) continue;
            // A bare name with no '=' returns null without looking at later pairs. A value is
            // unescaped and then passed to NormalizeLicenseKey.
            return eq < 0 ? null : Licensing.LicenseManager.NormalizeLicenseKey(Uri.UnescapeDataString(pair[(eq + 1)..]));
        }
        return null;
    }
}
