/*
 * Throttles a lookup's retries. A failure sets a deadline five minutes ahead, and a success clears
 * it. Callers ask Holding before each attempt, and the attempt is skipped while now is before the
 * deadline.
 */
namespace Meow.Core;

/// <summary>
/// Parks retrying a lookup for a fixed span after a failure; it tries again once the span
/// has passed, so nothing is declared unavailable for good.
/// </summary>
public sealed class WindowRetry
{
    /// <summary>How long to stop retrying after a failure.</summary>
    public static readonly TimeSpan Wait = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Parks this for <see cref="Wait"/> from <paramref name="now"/>.
    /// </summary>
    public void Failed(DateTime now) => until = now + Wait;

    /// <summary>
    /// A success lifts the park at once and lets the next attempt go through.
    /// </summary>
    public void Succeeded() => until = DateTime.MinValue;

    /// <summary>
    /// Whether a retry should be skipped because a failure was seen recently.
    /// </summary>
    public bool Holding(DateTime now) => now < until;

    /// <summary>
    /// MinValue means not parked: any real time compares greater, so Holding stays false until
    /// Failed is called.
    /// </summary>
    private DateTime until = DateTime.MinValue;
}
