using Licensing;
using Meow.Core;
using Meow.Stubs;

namespace Meow.Tests;

public class ChatRelayTests
{
    // One chat row whose preview changes after the first pass; its chat holds one incoming text.
    private sealed class FakeWeChat : IWeChat
    {
        public int Polls;
        public readonly List<string> Opened = new();
        public readonly List<string> Sent = new();
        public Func<bool> MayComeForward { get; set; } = () => false;

        public Task<IReadOnlyList<SessionRow>> Sessions()
        {
            Polls++;
            return Task.FromResult<IReadOnlyList<SessionRow>>(new[] { new SessionRow("Alice", Polls == 1 ? "Alice\nhello" : "Alice\nare you there") });
        }
        public Task Open(string chat) { Opened.Add(chat); return Task.CompletedTask; }
        public Task OpenAnywhere(string chat) => Open(chat);
        public Task<IReadOnlyList<Bubble>> Read(string chat) =>
            Task.FromResult<IReadOnlyList<Bubble>>(new[] { new Bubble("are you there", Direction.Incoming) });
        public Task<bool> Send(string chat, string text) { Sent.Add(text); return Task.FromResult(true); }
        public Task<bool> SendFile(string chat, string path) => Send(chat, path);
        public Task<ChatKind> Kind(string chat) => Task.FromResult(ChatKind.Single);
        public Task<string> WeChatId(string chat) => Task.FromResult("wxid_alice");
        public Task<string> OpenChatName() => Task.FromResult(Opened.Last());
        public Task<bool> IsFrontmost() => Task.FromResult(false);
        public Task HandBack() => Task.CompletedTask;
        public Task<SelfProfile> SelfProfile(bool gated) => Task.FromResult(new SelfProfile("wxid_owner", "Owner"));
    }

    private sealed class Idle : IIdleClock
    {
        public TimeSpan IdleFor => TimeSpan.FromHours(1);
    }

    [Fact]
    public async Task NewMessageAfterTheBaselineIsTakenToTheDaemonAndNothingIsSentWithoutALicence()
    {
        using var daemon = new ReplyDaemonStub("secret");
        var weChat = new FakeWeChat();
        var events = new List<BotEvent>();
        using var cancel = new CancellationTokenSource();
        var settings = new Settings { Live = true, PollSeconds = 0, IdleSeconds = 0, MaxAttempts = 1 };
        var relay = new ChatRelay(settings, weChat, new ReplyClient(daemon.BaseUrl, "secret"), new LicenseSession(null),
            e => { events.Add(e); if (weChat.Polls >= 2 && e is BotEvent.Tick) cancel.Cancel(); }, new Idle(), new KnownChats(null));

        await relay.RunAsync(cancel.Token);

        Assert.Equal(new BotEvent.Started(true, false), events[0]);
        Assert.Contains(new BotEvent.Baseline(1), events);
        Assert.Contains(new BotEvent.Incoming("Alice", 1, "are you there".Length), events);
        // The reply call fails with the string stand-in (see ReplyClientTests); the relay reports it per chat.
        Assert.Contains(events, e => e is BotEvent.Failed { Chat: "Alice" } f && f.Message.Contains("LocalizedString690"));
        Assert.Equal(new[] { "Alice" }, weChat.Opened);
        Assert.Empty(weChat.Sent);
    }
}
