/*
 * Holds the small records passed around by the driver: messages with their direction, session rows
 * and the signed-in profile. It also holds the exception family. A draft failure is recognised
 * either by its subclass or by any WeChatException whose message equals the shared draft text.
 * UnreachableLine turns each Unreachable reason into a fixed lowercase word.
 */
using System.Text.Json.Serialization;

namespace Meow.Core;

public sealed record Bubble(string Text, Direction Dir);

public sealed record SessionRow(string Name, string Title);

public class WeChatException : Exception
{
    public WeChatException(string message) : base(message) { }

    /// <summary>
    /// Computed on every read through Language.Translate, so the equality test in IsDraftInInput matches
    /// only while Language.Translate returns the same text it gave when the exception was built.
    /// </summary>
    public static string DraftInInputMessage => Language.Translate(
        "Clear the draft in their input row first, so sending photos doesn't overwrite it.",
        "先把弹出框里未发送的草稿清掉，发图才不会覆盖它。");
    public static WeChatException DraftInInput() => new WeChatDraftException();

    /// <summary>
    /// The marker is the message the draft exception carries, the same
    /// words over both its ways of finding a draft.
    /// </summary>
    public static bool IsDraftInInput(Exception e) =>
        e is WeChatDraftException
        || e is WeChatException && e.Message == DraftInInputMessage;
}

public sealed class WeChatNameException : WeChatException
{
    public WeChatNameException(string message, int found) : base(message) { Found = found; }

    public int Found { get; }
}

public sealed class WeChatDraftException : WeChatException
{
    /// <summary>
    /// Passes the shared draft text so Message equals the marker that IsDraftInInput compares
    /// against.
    /// </summary>
    public WeChatDraftException() : base(WeChatException.DraftInInputMessage) { }
}

public sealed class WeChatNeedsForegroundException : WeChatException
{
    public WeChatNeedsForegroundException() : base(Language.Translate(
        "WeChat wasn't in front. Meow asked it to come forward and found it wouldn't, for what this step needed. Nothing here was lost before anyone asked, and there's nothing in front of the runner that puts that here.",
        "WeChat 不在前置状态。Meow 问它要前置，它没有给这一步要的东西。这儿不是在要求任何人，也没有东西摆在跑步器面前。")) { }
}

public sealed class WeChatWindowException : WeChatException
{
    public WeChatWindowException(string message) : base(message) { }
}

public static class UnreachableLine
{
    /// <summary>
    /// The logs and what other tools read back by these.
    /// </summary>
    public static string Line(this Unreachable why) => why switch
    {
        Unreachable.ChatWindowClosed => "chat-window-closed",
        Unreachable.OtherTab => "other-tab",
        _ => "off-screen",
    };
}

/// <summary>
/// Who's logged in on an account.
/// </summary>
public sealed record SelfProfile(string Id, string Name);
