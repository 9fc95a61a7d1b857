/*
 * Drives ChatSendLimiter through one fixed clock to check that its per-chat cap limits a single
 * chat without touching the others.
 */
using Licensing;

namespace Meow.Tests;

public class ChatSendLimiterTests
{
    [Fact]
    public void PerChatCapLimitsOneChatAndReportsOncePerHour()
    {
        var limiter = new ChatSendLimiter(perChatLimit: 2, totalLimit: 10);
        var now = new DateTime(2026, 1, 1, 12, 0, 0);

        Assert.Equal((ChatSendLimiter.Outcome.Sent, false), limiter.Evaluate("a", now: now));
        Assert.Equal((ChatSendLimiter.Outcome.Sent, false), limiter.Evaluate("a", now: now));
        // With a cap of 2, the third send is Limited and its true flag asks for a report; the same
        // chat half an hour later is still Limited but does not ask again.
        Assert.Equal((ChatSendLimiter.Outcome.Limited, true), limiter.Evaluate("a", now: now));
        Assert.Equal((ChatSendLimiter.Outcome.Limited, false), limiter.Evaluate("a", now: now.AddMinutes(30)));
        Assert.Equal((ChatSendLimiter.Outcome.Sent, false), limiter.Evaluate("b", now: now));
        Assert.Equal((ChatSendLimiter.Outcome.Sent, false), limiter.Evaluate("a", now: now.AddHours(1)));
    }
}
