/*
 * Records describe the JSON bodies of the mail status and usage endpoints; System.Text.Json fails
 * deserialization when a JsonRequired member is absent. Usage adds derived totals that are not
 * serialized. Spend writes a model's estimate as a " | model $x ¥y" clause onto a log line, Parse
 * reads the last such clause back, and Shown picks the display currency from Language.Current.
 */
namespace Meow.Core;

// Wire shapes for the service endpoints, plus the spend clause carried on log lines.

/// <summary>Mail inbox state (<c>/status</c>).</summary>
public sealed record MailStatus
{
    /// <summary>Timestamp of the last post; null if none.</summary>
    public string? LastPostAt { get; init; }
    /// <summary>
    /// Because of JsonRequired, a body missing either count fails to deserialize instead of reading
    /// as zero.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired] public int Stored { get; init; }
    [System.Text.Json.Serialization.JsonRequired] public int Pending { get; init; }
    /// <summary>Null if never paired.</summary>
    public string? PairedAt { get; init; }
    public string? GmailAt { get; init; }
    public string? OutlookAt { get; init; }
}

/// <summary>Usage ledger (<c>/usage</c>). <see cref="CostUsd"/> serializes as <c>costUSD</c>.</summary>
public sealed record Usage
{
    [System.Text.Json.Serialization.JsonRequired] public string Month { get; init; } = "";
    [System.Text.Json.Serialization.JsonRequired] public long Requests { get; init; }
    [System.Text.Json.Serialization.JsonRequired] public long Input { get; init; }
    [System.Text.Json.Serialization.JsonRequired] public long CacheWrite { get; init; }
    [System.Text.Json.Serialization.JsonRequired] public long CacheRead { get; init; }
    [System.Text.Json.Serialization.JsonRequired] public long Output { get; init; }
    [System.Text.Json.Serialization.JsonRequired] public long Searches { get; init; }
    /// <summary>Cost estimate in USD; may be null.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("costUSD")] public double? CostUsd { get; init; }
    public IReadOnlyList<UsageCost>? Providers { get; init; }
    public IReadOnlyList<UsageCost>? Models { get; init; }
    /// <summary>
    /// BeforeDays treats a null Days as empty, so every request then counts as before the
    /// breakdown; with Requests 10 and day rows summing to 7 it gives 3.
    /// </summary>
    public IReadOnlyList<UsageCost>? Days { get; init; }

    /// <summary>Every input token: fresh, cache-written and cache-read.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public long InputTotal => Input + CacheWrite + CacheRead;

    /// <summary>Requests not covered by the <see cref="Days"/> breakdown.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public long BeforeDays => Requests - (Days ?? []).Sum(d => d.Requests);
}

/// <summary>A model's spend estimate in USD and CNY, as carried on a log line.</summary>
public sealed record Spend(string Model, double? Usd, double? Cny)
{
    /// <summary>The clause appended to a log line. USD and CNY ride apart so one clause can carry one currency's estimate.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public string LogSuffix
    {
        get
        {
            // Invariant formatting keeps a dot as the decimal mark so Parse can read the amount
            // back; Model "m", Usd 0.5 and no Cny give " | m $0.5".
            return " | " + Model +
                (Usd is double u ? " $" + u.ToString(Inv) : "") +
                (Cny is double y ? " ¥" + y.ToString(Inv) : "");
        }
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary><c>LogSuffix</c>'s parse: the line before the clause and the spend it carries.</summary>
    public static (string Line, Spend Spend)? Parse(string line)
    {
        // Only the last separator counts, so any earlier " | " stays inside the returned line.
        var p = line.LastIndexOf(" | ", System.StringComparison.Ordinal);
        if (p < 0) return null;
        var clause = line[(p + " | ".Length)..].Split(' ');
        // A line ending in " | " leaves an empty first token and is rejected.
        if (clause[0] is not { Length: > 0 } model || model.Contains(' ')) return null; // model ids never contain a space
        double? usd = null, cny = null;
        // Every later token must be a $ or ¥ amount, or the whole line is rejected; an empty token
        // from a doubled space counts as such a token, and a repeated currency keeps its last
        // value.
        foreach (var t in clause.Skip(1))
        {
            if (t.StartsWith('$') && double.TryParse(t[1..], System.Globalization.NumberStyles.Float, Inv, out var u)) usd = u;
            else if (t.StartsWith('¥') && double.TryParse(t[1..], System.Globalization.NumberStyles.Float, Inv, out var c)) cny = c;
            else return null;
        }
        return (line[..p], new Spend(model, usd, cny));
    }

    /// <summary>How a spend row reads: CNY for Chinese when known, otherwise USD.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Shown
    {
        get
        {
            // When Chinese has no yuan figure it falls back to dollars, and with neither amount
            // only the model name is shown.
            var money = (Language.Current == AppLanguage.Chinese && Cny is double c ? Money(c, "¥") : null)
                ?? (Usd is double u ? Money(u, "$") : null);
            return money != null ? Model + " " + money : Model;
        }
    }

    /// <summary>
    /// Zero or less shows "$0", 1.234 shows "$1.23", 0.00123 shows "$0.0012", and anything below
    /// 0.0001 shows "&lt;$0.0001".
    /// </summary>
    internal static string Money(double value, string symbol) =>
            value <= 0 ? symbol + "0" :
            value >= 0.01 ? symbol + value.ToString("0.00", Inv) :
            value < 0.0001 ? "<" + symbol + "0.0001" :
            symbol + value.ToString("0.0000", Inv);
}
