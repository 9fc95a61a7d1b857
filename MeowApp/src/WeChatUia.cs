/*
 * The chat client driven through Windows UI Automation: its main window, the session list on the
 * left, the open chat's message list and input box on the right. Every click, key and paste runs
 * inside Owner.Input.Own, so the idle clock does not take Meow's own input for the owner's. The
 * window is brought forward only when MayComeForward allows it, and HandBack returns the
 * foreground to the window that had it before.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using Meow.Core;

namespace Meow.App;

public sealed partial class WeChatUia : IWeChat
{
    private const string MainWindowClass = "WeChatMainWndForPC";
    private static readonly string[] SessionListNames = ["会话", "Chats"];
    private static readonly string[] MessageListNames = ["消息", "Messages"];
    private static readonly string[] SearchNames = ["搜索", "Search"];
    private static readonly string[] IdLabels = ["微信号：", "微信号:", "WeChat ID:", "WeChat ID："];

    private IntPtr previous;

    public Func<bool> MayComeForward { get; set; } = () => true;

    public Unreachable LastMissing { get; private set; } = Unreachable.OffScreen;

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);

    /// <summary>The running client's process, if any.</summary>
    public static Process? Process() => System.Diagnostics.Process.GetProcessesByName("WeChat").FirstOrDefault();

    private static AutomationElement? FindWindow() => AutomationElement.RootElement.FindFirst(TreeScope.Children,
        new PropertyCondition(AutomationElement.ClassNameProperty, MainWindowClass));

    private static AutomationElement Window() => FindWindow()
        ?? throw new WeChatWindowException(Language.Translate("WeChat's window was not found.", "没有找到微信窗口。"));

    private static AutomationElement? Named(AutomationElement root, ControlType type, string[] names) =>
        root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, type))
            .Cast<AutomationElement>().FirstOrDefault(e => names.Contains(e.Current.Name));

    private static AutomationElement? SessionList(AutomationElement window) => Named(window, ControlType.List, SessionListNames);
    private static AutomationElement? MessageList(AutomationElement window) => Named(window, ControlType.List, MessageListNames);
    private static AutomationElement? SearchBox(AutomationElement window) => Named(window, ControlType.Edit, SearchNames);

    /// <summary>The chat's input box: the last edit field that is not the search box.</summary>
    private static AutomationElement? InputBox(AutomationElement window) =>
        window.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit))
            .Cast<AutomationElement>().LastOrDefault(e => !SearchNames.Contains(e.Current.Name));

    private static IEnumerable<AutomationElement> Items(AutomationElement list) =>
        list.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem)).Cast<AutomationElement>();

    /// <summary>Brings the window forward for a step that needs it, when allowed.</summary>
    private AutomationElement Forward()
    {
        var window = Window();
        var handle = new IntPtr(window.Current.NativeWindowHandle);
        var front = GetForegroundWindow();
        if (front != handle)
        {
            if (!MayComeForward()) throw new WeChatNeedsForegroundException();
            previous = front;
            Owner.Input.Own(() => SetForegroundWindow(handle));
        }
        return window;
    }

    private static void Keys(string keys) => Owner.Input.Own(() => System.Windows.Forms.SendKeys.SendWait(keys));

    public Task<IReadOnlyList<SessionRow>> Sessions() => Task.Run<IReadOnlyList<SessionRow>>(() =>
    {
        var list = SessionList(Window()) ?? throw new WeChatWindowException(Language.Translate("WeChat's chat list was not found.", "没有找到微信的聊天列表。"));
        // A row's name is the chat; the texts inside it (preview, time, unread count) make its title.
        return Items(list).Select(item => new SessionRow(item.Current.Name, string.Join(" ",
            item.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text))
                .Cast<AutomationElement>().Select(t => t.Current.Name).Where(n => n.Length > 0 && n != item.Current.Name)))).ToList();
    });

    public Task<bool> ChatListReachable() => Task.Run(() => FindWindow() is { } window && SessionList(window) is not null);

    public Task Open(string chat) => Task.Run(() =>
    {
        var window = Forward();
        if (SessionList(window) is not { } list) { LastMissing = Unreachable.OtherTab; throw new WeChatWindowException(Language.Translate("WeChat is not on its chat list.", "微信不在聊天列表页。")); }
        var row = Items(list).FirstOrDefault(item => item.Current.Name == chat);
        if (row is null) { LastMissing = Unreachable.OffScreen; throw new WeChatNameException(Language.Translate(chat + " is not in the chat list.", chat + " 不在聊天列表中。"), 0); }
        Owner.Input.Own(() => ((SelectionItemPattern)row.GetCurrentPattern(SelectionItemPattern.Pattern)).Select());
        Settle(() => OpenName(window) == chat, Unreachable.ChatWindowClosed);
    });

    /// <summary>Opens a chat through the search box, for chats not on the visible list.</summary>
    public Task OpenAnywhere(string chat) => Task.Run(() =>
    {
        var window = Forward();
        var search = SearchBox(window) ?? throw new WeChatWindowException(Language.Translate("WeChat's search box was not found.", "没有找到微信的搜索框。"));
        Owner.Input.Own(() => { search.SetFocus(); ((ValuePattern)search.GetCurrentPattern(ValuePattern.Pattern)).SetValue(chat); });
        Thread.Sleep(800);
        Keys("{ENTER}");
        Settle(() => OpenName(window) == chat, Unreachable.ChatWindowClosed);
    });

    /// <summary>Waits up to two seconds for a step to show; otherwise records what was missing and fails.</summary>
    private void Settle(Func<bool> done, Unreachable missing)
    {
        for (int i = 0; i < 20; i++) { if (done()) return; Thread.Sleep(100); }
        LastMissing = missing;
        throw new WeChatWindowException(Language.Translate("WeChat did not open the chat.", "微信没有打开这个聊天。"));
    }

    /// <summary>The selected row of the session list names the open chat.</summary>
    private static string OpenName(AutomationElement window) =>
        SessionList(window) is { } list
            ? Items(list).FirstOrDefault(item => item.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var p) && ((SelectionItemPattern)p).Current.IsSelected)?.Current.Name ?? ""
            : "";

    public Task<string> OpenChatName() => Task.Run(() => OpenName(Window()));

    /// <summary>Opens the chat unless it is already the open one.</summary>
    private async Task Ensure(string chat)
    {
        if (await OpenChatName() != chat) await Open(chat);
    }

    /// <summary>The open chat's input box, brought forward; null when there is none, and a draft in it stops the send.</summary>
    private AutomationElement? EmptyInput()
    {
        if (InputBox(Forward()) is not { } input) return null;
        if (((ValuePattern)input.GetCurrentPattern(ValuePattern.Pattern)).Current.Value.Length > 0) throw WeChatException.DraftInInput();
        return input;
    }

    public async Task<IReadOnlyList<Bubble>> Read(string chat)
    {
        await Ensure(chat);
        return await Task.Run<IReadOnlyList<Bubble>>(() =>
        {
            var window = Window();
            var list = MessageList(window) ?? throw new WeChatWindowException(Language.Translate("WeChat's message list was not found.", "没有找到微信的消息列表。"));
            var middle = list.Current.BoundingRectangle.Left + list.Current.BoundingRectangle.Width / 2;
            // A bubble's side is its sender's avatar: on the right for what this account sent.
            return Items(list).Where(item => item.Current.Name.Length > 0).Select(item =>
            {
                var avatar = item.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));
                var direction = avatar is null ? Direction.Unknown
                    : avatar.Current.BoundingRectangle.Left > middle ? Direction.Outgoing : Direction.Incoming;
                return new Bubble(item.Current.Name, direction);
            }).ToList();
        });
    }

    public async Task<bool> Send(string chat, string text)
    {
        await Ensure(chat);
        return await Task.Run(() =>
        {
            if (EmptyInput() is not { } input) return false;
            Owner.Input.Own(() => { input.SetFocus(); ((ValuePattern)input.GetCurrentPattern(ValuePattern.Pattern)).SetValue(text); });
            Keys("{ENTER}");
            return true;
        });
    }

    public async Task<bool> SendFile(string chat, string path)
    {
        if (!System.IO.File.Exists(path)) return false;
        await Ensure(chat);
        if (EmptyInput() is not { } input) return false;
        // The file goes over the clipboard, which needs a single-threaded apartment.
        var done = new TaskCompletionSource<bool>();
        var thread = new Thread(() =>
        {
            try
            {
                System.Windows.Clipboard.SetFileDropList([path]);
                Owner.Input.Own(() => { input.SetFocus(); System.Windows.Forms.SendKeys.SendWait("^v"); });
                Thread.Sleep(300);
                Keys("{ENTER}");
                done.SetResult(true);
            }
            catch (Exception e) { done.SetException(e); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return await done.Task;
    }

    /// <summary>A group chat's title carries its member count, "Name (12)".</summary>
    public async Task<ChatKind> Kind(string chat)
    {
        var sessions = await Sessions();
        if (sessions.All(s => s.Name != chat)) return ChatKind.Unknown;
        return await Task.Run(() =>
        {
            var window = Window();
            var titles = window.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text))
                .Cast<AutomationElement>().Select(t => t.Current.Name);
            return titles.Any(t => t.StartsWith(chat, StringComparison.Ordinal) && MemberCount().IsMatch(t[chat.Length..])) ? ChatKind.Group : ChatKind.Single;
        });
    }

    [GeneratedRegex(@"^\s*\(\d+\)$")]
    private static partial Regex MemberCount();

    /// <summary>Opens the chat's profile card and reads the ID under its label.</summary>
    public async Task<string> WeChatId(string chat)
    {
        await Ensure(chat);
        return await Task.Run(() =>
        {
            var window = Forward();
            var info = Named(window, ControlType.Button, ["聊天信息", "Chat Info"]);
            if (info is null) return null!;
            Owner.Input.Own(() => ((InvokePattern)info.GetCurrentPattern(InvokePattern.Pattern)).Invoke());
            Thread.Sleep(500);
            var id = ReadId(AutomationElement.RootElement);
            Keys("{ESC}");
            return id!;
        });
    }

    /// <summary>The text after an ID label anywhere on screen, in the label itself or in the element after it.</summary>
    private static string? ReadId(AutomationElement root)
    {
        var texts = root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text))
            .Cast<AutomationElement>().Select(t => t.Current.Name).ToList();
        for (int i = 0; i < texts.Count; i++)
            foreach (var label in IdLabels)
                if (texts[i].StartsWith(label, StringComparison.Ordinal))
                    return texts[i].Length > label.Length ? texts[i][label.Length..].Trim() : i + 1 < texts.Count ? texts[i + 1].Trim() : null;
        return null;
    }

    public Task<bool> IsFrontmost() => Task.Run(() => FindWindow() is { } window && GetForegroundWindow() == new IntPtr(window.Current.NativeWindowHandle));

    public Task HandBack() => Task.Run(() =>
    {
        if (previous != IntPtr.Zero) Owner.Input.Own(() => SetForegroundWindow(previous));
        previous = IntPtr.Zero;
    });

    /// <summary>The signed-in account, from the profile card behind the navigation bar's avatar.</summary>
    public Task<SelfProfile> SelfProfile(bool gated) => Task.Run(() =>
    {
        if (gated && !MayComeForward()) return null!;
        var window = Forward();
        var avatar = window.FindFirst(TreeScope.Descendants, new AndCondition(
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
            new NotCondition(new PropertyCondition(AutomationElement.NameProperty, ""))));
        if (avatar is null) return null!;
        var name = avatar.Current.Name;
        Owner.Input.Own(() => ((InvokePattern)avatar.GetCurrentPattern(InvokePattern.Pattern)).Invoke());
        Thread.Sleep(500);
        var id = ReadId(AutomationElement.RootElement);
        Keys("{ESC}");
        return id is null ? null! : new SelfProfile(id, name);
    });

    public string WindowFacts() => FindWindow() is { } window
        ? $"{window.Current.Name} {window.Current.BoundingRectangle}" : "";

    /// <summary>What can be seen of the window, for the compatibility check.</summary>
    public Compatibility.Facts Facts()
    {
        var window = FindWindow();
        if (window is null) return new Compatibility.Facts();
        var sessions = SessionList(window);
        var rows = sessions is null ? [] : Items(sessions).ToList();
        var open = OpenName(window);
        var messages = MessageList(window) is not null;
        return new Compatibility.Facts
        {
            Window = true,
            LoggedIn = sessions is not null,
            English = window.Current.Name == "WeChat",
            OnChats = sessions is not null,
            SessionRows = rows.Count,
            NamedSessionRows = rows.Count(r => r.Current.Name.Length > 0),
            SearchField = SearchBox(window) is not null,
            ChatOpen = messages,
            ChatName = open.Length > 0,
            MessageList = messages,
            Input = InputBox(window) is not null,
        };
    }
}
