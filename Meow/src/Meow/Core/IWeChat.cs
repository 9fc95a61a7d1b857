/*
 * Declares the operations a messaging-client driver offers: listing sessions, opening chats,
 * reading and sending messages, finding the signed-in account, and checking or handing back focus.
 * Several members have default bodies, so an implementation can leave them alone and get fixed
 * answers: no window-change evidence, an unreachable chat list, and off-screen as the missing
 * reason.
 */
namespace Meow.Core;

public interface IWeChat
{
    Task<IReadOnlyList<SessionRow>> Sessions();
    Task Open(string chat);
    Task OpenAnywhere(string chat);
    Task<IReadOnlyList<Bubble>> Read(string chat);
    Task<bool> Send(string chat, string text);
    Task<bool> SendFile(string chat, string path);
    Task<ChatKind> Kind(string chat);
    Task<string> WeChatId(string chat);
    Task<string> OpenChatName();
    /// <summary>
    /// A settable predicate, so callers can swap in their own check while the object stays in use.
    /// </summary>
    Func<bool> MayComeForward { get; set; }
    Task<bool> IsFrontmost();

    /// <summary>
    /// Put WeChat back where the person is looking.
    /// </summary>
    Task HandBack();

    /// <summary>
    /// The person on this account, when one is already signed in.
    /// </summary>
    Task<SelfProfile> SelfProfile(bool gated);

    /// <summary>
    /// What we know about the window we can see.
    /// </summary>
    string WindowFacts() => Localization.StringTable.LocalizedString0();

    /// <summary>
    /// How many windows the frontmost app has behind the one meow
    /// can see. Zero is read as no evidence.
    /// </summary>
    int WindowChanges => 0;

    /// <summary>
    /// Defaults to false, so an implementation that does not override it always reports the chat
    /// list as unreachable.
    /// </summary>
    Task<bool> ChatListReachable() => Task.FromResult(false);

    /// <summary>
    /// What an unreachable open saw missing.
    /// </summary>
    Unreachable LastMissing => Unreachable.OffScreen;
}
