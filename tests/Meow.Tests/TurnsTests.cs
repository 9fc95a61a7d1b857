/*
 * Checks Turns: which incoming bubbles still await an answer, and how text is cut into pieces
 * under a length limit.
 */
using Meow.Core;

namespace Meow.Tests;

public class TurnsTests
{
    [Fact]
    public void UnansweredTakesEachIncomingTextOnce()
    {
        IReadOnlyList<Bubble> chat = [new("old", Direction.Incoming), new("sent", Direction.Outgoing), new("hi", Direction.Incoming), new("hi", Direction.Incoming)];

        // Only incoming bubbles after the last outgoing one count, duplicates included; the
        // returned set hides them later, until a new outgoing reply lets a repeated "hi" count
        // again.
        var (pending, handled) = Turns.Unanswered(chat, null);
        Assert.Equal(["hi", "hi"], pending);

        IReadOnlyList<Bubble> more = [.. chat, new("ok", Direction.Incoming)];
        (pending, _) = Turns.Unanswered(more, handled);
        Assert.Equal(["ok"], pending);

        IReadOnlyList<Bubble> answered = [.. more, new("reply", Direction.Outgoing), new("hi", Direction.Incoming)];
        (pending, _) = Turns.Unanswered(answered, handled);
        Assert.Equal(["hi"], pending);
    }

    [Fact]
    public void SplitPiecesStayWithinTheLimit()
    {
        // Twenty-five characters at a limit of 10 split into 10, 10 and 5, and empty text gives no
        // pieces.
        var parts = Turns.Split(new string('a', 25), 10);

        Assert.Equal(["aaaaaaaaaa", "aaaaaaaaaa", "aaaaa"], parts);
        Assert.Empty(Turns.Split(""));
        Assert.Single(Turns.SignedParts("short", "sig"));
        Assert.EndsWith("sig", Turns.SignedParts("short", "sig")[0]);
    }
}
