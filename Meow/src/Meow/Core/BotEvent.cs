/*
 * Declares each event kind as a sealed record nested inside the abstract BotEvent, so a subscriber
 * can pattern-match on the concrete type; positional records give value equality and init-only
 * properties.
 */
using Meow.Core;

namespace Meow.Core;

/// <summary>Immutable past-tense record of something that happened in the core.</summary>
public abstract record BotEvent
{
    public sealed record Started(bool Live, bool Licensed) : BotEvent;
    public sealed record Baseline(int Rows) : BotEvent;
    /// <summary>
    /// Having no fields, any two instances of this record compare equal, as do those of
    /// CheckingAccount and Stopped.
    /// </summary>
    public sealed record WaitingForIdle : BotEvent;
    public sealed record Deferred(string Chat) : BotEvent;
    public sealed record WindowUnreachable(Unreachable Why) : BotEvent;
    public sealed record Tick(DateTime At) : BotEvent;
    public sealed record Skipped(string Chat, string Reason) : BotEvent;
    public sealed record Incoming(string Chat, int Messages, int Chars) : BotEvent;
    /// <summary>
    /// Spend defaults to null, so a reply can be reported without cost data; Verified and Live are
    /// separate flags.
    /// </summary>
    public sealed record Replied(string Chat, int Parts, string As,
                                 bool Verified, bool Live, Spend? Spend = null) : BotEvent;
    public sealed record Silent(string Chat, string Reason, Spend? Spend = null) : BotEvent;
    public sealed record Relayed(string Chat, string What, string To,
                                 bool Ok, string Detail, bool Live) : BotEvent;
    public sealed record Failed(string Chat, string Message) : BotEvent;
    public sealed record CheckingAccount : BotEvent;
    public sealed record Stopped : BotEvent;
}
