/*
 * The app's model: it loads the settings, holds the licence client, finds the reply daemon through
 * its address file, and runs ChatRelay over the WeChat driver (WeChatUia) and the idle clock. The
 * relay's BotEvents come back on the UI dispatcher, where they set the status and are written to
 * the activity log. The checks (WeChat, its files, the daemon, compatibility), the contact scan
 * and the switches in Settings all live here, and every change raises Changed. The second
 * constructor builds a preview model for the snapshot run: nothing is started or saved.
 */
using System.Globalization;
using System.IO;
using System.Windows.Threading;
using Meow.Core;

namespace Meow.App;

/// <summary>
/// Holds everything the windows show and drives one ChatRelay at a time on a thread-pool task.
/// Relay events are posted back to the dispatcher captured at construction, where OnEvent updates
/// the status fields and writes log lines whose first word decides the entry's kind in ActivityLog.
/// Every change ends in Notify, which raises Changed; listeners get no data from it and read the
/// properties again. Start and Stop are paired through the run token source: a finished run whose
/// source is no longer current leaves the status alone.
/// </summary>
public sealed class BotModel
{
    public enum BotStatus { Stopped, Starting, Running, WaitingForIdle, WaitingForWindow, Failing }

    /// <summary>
    /// Captured from the constructing thread, so the model must be built on the UI thread; relay
    /// events and account checks are posted here.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly WeChatUia wechat = new();
    private readonly StayAwake awake = new("Meow is answering chats");
    private readonly Usage? previewUsage;
    /// <summary>
    /// When set, this overrides ContactCount and ContactsFirstYear so the preview can show counts
    /// without a stored directory.
    /// </summary>
    private (int Count, int? FirstYear)? previewContacts;
    /// <summary>
    /// The current relay run's token source, or null when stopped. Its identity is what the
    /// completion callback in Start compares against.
    /// </summary>
    private CancellationTokenSource? run;
    /// <summary>
    /// The token source of the contact scan in progress; Shutdown and StopScan cancel through it.
    /// </summary>
    private CancellationTokenSource? scan;
    /// <summary>
    /// The id of the first profile seen while this model lives; each later profile is compared to
    /// it.
    /// </summary>
    private string? firstAccount;

    public Settings Settings { get; }
    public A.LicenseClient License { get; }
    public UpdateModel Updates { get; } = new();
    public ReplyService Service { get; private set; } = ReplyService.Load();
    public ContactDirectory Directory { get; private set; }
    public bool Preview { get; }

    public BotStatus Status { get; private set; }
    public DateTime? LastTick { get; private set; }
    public string? LastError { get; private set; }
    public string? WaitingText { get; private set; }
    public ReplyService.State ServiceState { get; private set; } = ReplyService.State.Missing;
    public WeChatCheck? WeChat { get; private set; }
    public bool HasWeChatFiles { get; private set; }
    public Compatibility? Compatibility { get; private set; }
    public bool CompatibilityChecking { get; private set; }
    public SelfProfile? Account { get; private set; }
    public bool NewAccount { get; private set; }
    public int? ScanProgress { get; private set; }
    public ReportKind? ReportAfterScan { get; set; }
    public (bool Installed, string? PairedAt, string? GmailAt, string? OutlookAt) PreviewMail { get; set; }

    public event Action? Changed;

    /// <summary>
    /// Handlers are subscribed before the first checks run. RefreshChecks is not awaited, so its
    /// results arrive later through Changed.
    /// </summary>
    public BotModel()
    {
        Settings = Settings.Load();
        License = new A.LicenseClient();
        Directory = new ContactDirectory();
        License.Changed += Notify;
        Updates.Changed += Notify;
        Owner.StartSampling();
        _ = RefreshChecks();
        Updates.Check(false);
        // A bot that was running when the app last closed starts again.
        if (AppState.WasRunning) Start(false);
    }

    public BotModel(Settings settings, A.LicenseClient license, Usage usage)
    {
        Preview = true;
        Settings = settings;
        License = license;
        previewUsage = usage;
        Directory = new ContactDirectory(null);
    }

    /// <summary>
    /// Failing counts as not running, so Start can be called again after a failed run.
    /// </summary>
    public bool IsRunning => Status is BotStatus.Starting or BotStatus.Running or BotStatus.WaitingForIdle or BotStatus.WaitingForWindow;

    public bool WeChatReady => WeChat is { Running: true, LoggedIn: true, WindowFound: true };

    /// <summary>
    /// Checks run in this order and the first failure wins: WeChat closed and signed out shows only
    /// the "not open" text. With no check yet the result is null.
    /// </summary>
    public string? WeChatProblem => WeChat switch
    {
        null => null,
        { Running: false } => Language.Translate("WeChat is not open.", "微信没有打开。"),
        { LoggedIn: false } => Language.Translate("Sign in to WeChat.", "请登录微信。"),
        { WindowFound: false } => Language.Translate("Open WeChat's chat list so it can be read.", "请打开微信的聊天列表以便读取。"),
        _ => null,
    };

    public string ServiceText => ServiceState switch
    {
        ReplyService.State.Missing => Language.Translate("The reply service has not started: its address file is missing.", "回复服务没有启动：找不到它的地址文件。"),
        ReplyService.State.Down => Language.Translate("The reply service does not answer.", "回复服务没有响应。"),
        ReplyService.State.Paused => Language.Translate("Replies are paused.", "回复已暂停。"),
        _ => Language.Translate("The reply service is running.", "回复服务正在运行。"),
    };

    public bool CompatibilityBlocks => Compatibility is { Passed: false };

    public int ContactCount => previewContacts?.Count ?? Directory.Count;
    public DateTime? ContactsScannedAt => Directory.ScannedAt;
    public bool ContactsComplete => Directory.Complete;

    /// <summary>The earliest year a stored contact was added in.</summary>
    public int? ContactsFirstYear => previewContacts is { } preview ? preview.FirstYear
        : Directory.Contacts.Select(c => DateTime.TryParse(c.Added, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at.Year : (int?)null).Min();

    public bool LaunchAtLogin => LoginItem.Enabled;
    public bool KeepAwake => AppState.KeepAwake;

    private void Notify() => Changed?.Invoke();

    /// <summary>
    /// The clone taken before the change is what DiagnosticChanges compares against. In a preview
    /// the change stays in memory, but listeners are still notified.
    /// </summary>
    public void Update(Action<Settings> change)
    {
        var old = Settings.Clone();
        change(Settings);
        if (!Preview)
        {
            Settings.Save();
            Settings.WriteServiceConfig(AppPaths.ConfigFile);
            if (Settings.DiagnosticChanges(old) is { Count: > 0 } changes) Licensing.LogManager.Write("settings", string.Join("; ", changes));
        }
        Notify();
    }

    /// <summary>Starts the relay; <paramref name="asked"/> marks a start the user asked for, which is resumed at the next launch.</summary>
    public void Start(bool asked)
    {
        // A second Start while a run is active does nothing.
        if (IsRunning || Preview) return;
        // A resume at launch passes false and leaves WasRunning as it was, which is already true.
        if (asked) AppState.WasRunning = true;
        Status = BotStatus.Starting;
        LastError = null;
        Service = ReplyService.Load();
        // The same source goes into the field and a local; the continuation keeps the local to
        // tell whether its run is still the current one.
        var cancel = run = new CancellationTokenSource();
        // Events are posted with BeginInvoke and the relay does not wait for them. ProfileFilter
        // uses InvokeAsync and returns its task, so the relay waits for OnAccount's answer.
        var relay = new Licensing.ChatRelay(Settings, wechat, new ReplyClient(Service.BaseUrl, Service.Token), License.Tracker,
            e => dispatcher.BeginInvoke(() => OnEvent(e)), new IdleClock(), new KnownChats(), Directory)
        {
            ProfileFilter = profile => dispatcher.InvokeAsync(() => OnAccount(profile)).Task,
        };
        // The system is kept awake only when the KeepAwake option is on.
        awake.Hold(KeepAwake);
        Log(Language.Translate("Started.", "已启动。"));
        Task.Run(() => relay.RunAsync(cancel.Token)).ContinueWith(done => dispatcher.BeginInvoke(() =>
        {
            // After Stop clears run, or a newer Start replaces it, the old run's end changes
            // nothing.
            if (run != cancel) return;
            awake.Hold(false);
            // GetBaseException unwraps the task's AggregateException. A cancelled run ends as
            // Stopped, and any other error as Failing with its message.
            if (done.Exception?.GetBaseException() is { } error and not OperationCanceledException)
            {
                Status = BotStatus.Failing;
                LastError = error.Message;
                Log(error.Message, error: true);
            }
            else Status = BotStatus.Stopped;
            Notify();
        }));
        // Listeners see Starting at once; Running comes only with the relay's Started or Tick
        // event.
        Notify();
    }

    public void Stop()
    {
        // Clearing WasRunning keeps the next launch from resuming. The status becomes Stopped
        // without waiting for the relay; its later completion then finds run changed and returns.
        AppState.WasRunning = false;
        run?.Cancel();
        run = null;
        awake.Hold(false);
        Status = BotStatus.Stopped;
        Notify();
        Log(Language.Translate("Stopped.", "已停止。"));
    }

    /// <summary>Stops everything at exit; a bot that was running is resumed at the next launch.</summary>
    public void Shutdown()
    {
        // WasRunning is left as it is, so a bot running at exit is resumed at the next launch. No
        // status change or Notify happens here.
        scan?.Cancel();
        run?.Cancel();
        run = null;
        awake.Dispose();
    }

    /// <summary>The account check the relay runs on the signed-in profile: a switch to another account is reported.</summary>
    private bool OnAccount(SelfProfile profile)
    {
        Account = profile;
        // NewAccount becomes true when a later profile's id differs from the first one. The method
        // returns true for every profile.
        firstAccount ??= profile.Id;
        NewAccount = profile.Id != firstAccount;
        Notify();
        return true;
    }

    private void OnEvent(BotEvent e)
    {
        switch (e)
        {
            case BotEvent.Started started:
                Status = BotStatus.Running;
                Log(started.Live ? Language.Translate("Reading and replying.", "正在读取和回复。") : Language.Translate("Reading; replies are only drafted.", "正在读取；回复只起草不发送。"));
                break;
            case BotEvent.Baseline baseline:
                Log(Language.Translate($"Read the chat list: {baseline.Rows} chats.", $"已读取聊天列表：{baseline.Rows} 个聊天。"));
                break;
            case BotEvent.WaitingForIdle:
                Status = BotStatus.WaitingForIdle;
                break;
            case BotEvent.WindowUnreachable unreachable:
                Status = BotStatus.WaitingForWindow;
                WaitingText = unreachable.Why switch
                {
                    Unreachable.ChatWindowClosed => Language.Translate("Waiting for WeChat's chat window.", "正在等待微信的聊天窗口。"),
                    Unreachable.OtherTab => Language.Translate("Waiting for WeChat's chat list.", "正在等待微信的聊天列表。"),
                    _ => Language.Translate("Waiting for WeChat to be on screen.", "正在等待微信出现在屏幕上。"),
                };
                break;
            case BotEvent.Tick tick:
                LastTick = tick.At;
                // A tick brings the waiting states and Starting back to Running; Stopped and
                // Failing are left alone.
                if (Status is BotStatus.WaitingForIdle or BotStatus.WaitingForWindow or BotStatus.Starting) Status = BotStatus.Running;
                break;
            case BotEvent.Deferred deferred:
                Log(Language.Translate("Deferred: ", "已推迟：") + deferred.Chat);
                break;
            case BotEvent.Incoming incoming:
                // The text begins with the English "Read" in both languages, so the entry is kept
                // as a plain read.
                Log(Language.Translate($"Read {incoming.Chat}: {incoming.Messages} new messages", $"Read {incoming.Chat}: {incoming.Messages} 条新消息"));
                break;
            case BotEvent.Skipped skipped:
                Log(Language.Translate("Skipped ", "已跳过 ") + skipped.Chat + ": " + skipped.Reason);
                break;
            case BotEvent.Replied replied:
                // The English "Replied"/"Reply drafted" is not translated, so the text starts with
                // "Repl" and ActivityLog counts it as a reply.
                Log((replied.Live ? "Replied to " : "Reply drafted for ") + replied.Chat + ": " + replied.Parts + " " + Language.Translate("parts", "段") + (replied.Spend?.LogSuffix ?? ""));
                break;
            case BotEvent.Silent silent:
                // Written directly with the question flag, which gives the entry the Quiet kind
                // whatever its words.
                ActivityLog.Append(Language.Translate("Stayed quiet in ", "没有回复 ") + silent.Chat + ": " + silent.Reason + (silent.Spend?.LogSuffix ?? ""), question: true);
                break;
            case BotEvent.Relayed relayed:
                // A successful relay starts with "Sent" and counts as Sent. A failed one goes
                // through the error prefix and becomes an Error entry.
                Log((relayed.Ok ? "Sent " : "") + relayed.What + " → " + relayed.To + ": " + relayed.Detail, error: !relayed.Ok);
                break;
            case BotEvent.Failed failed:
                LastError = failed.Message;
                Log(failed.Chat + ": " + failed.Message, error: true);
                break;
            case BotEvent.Stopped:
                Status = BotStatus.Stopped;
                break;
        }
        // Every event notifies, ticks included.
        Notify();
    }

    /// <summary>Writes one line to the activity log; an error line starts with "Error".</summary>
    public void Log(string text, bool error = false)
    {
        // A preview writes no line and raises no Changed.
        if (Preview) return;
        ActivityLog.Append(error ? "Error: " + text : text);
        Notify();
    }

    /// <summary>The state, for the diagnostics log.</summary>
    public void LogState() => Licensing.LogManager.Write("state",
        $"status={Status} service={ServiceState} wechat={WeChat} files={HasWeChatFiles} contacts={ContactCount} licensed={License.IsActive}; {Settings.DiagnosticSummary}");

    /// <summary>Looks at WeChat, its files and the reply daemon again.</summary>
    public async Task RefreshChecks()
    {
        if (Preview) return;
        HasWeChatFiles = WeChatFiles.Exist;
        // The process and UI Automation read runs on the thread pool.
        WeChat = await Task.Run(CheckWeChat);
        // Reloaded so a new address file, for example after the daemon restarts, is picked up
        // before probing.
        Service = ReplyService.Load();
        try { ServiceState = await Service.Probe(); }
        catch (Exception e) when (e is HttpRequestException or TimeoutException or TaskCanceledException) { ServiceState = ReplyService.State.Down; }
        Notify();
    }

    private WeChatCheck CheckWeChat()
    {
        using var process = WeChatUia.Process();
        // No process means not running, with an empty version.
        if (process is null) return new WeChatCheck(false, "", Automated: false, Ready: false);
        string version;
        // Reading another process's main module can throw; the version becomes empty rather than
        // failing the whole check.
        try { version = process.MainModule?.FileVersionInfo.FileVersion ?? ""; }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { version = ""; }
        var facts = wechat.Facts();
        return new WeChatCheck(true, version, Automated: facts.LoggedIn, Ready: facts.OnChats);
    }

    /// <summary>Measures what can be read of WeChat against what the relay needs.</summary>
    public async void CheckCompatibility(bool quiet)
    {
        // CompatibilityChecking stops a second check while one is in progress and lets the windows
        // show that one is running.
        if (CompatibilityChecking || Preview) return;
        CompatibilityChecking = true;
        Notify();
        var facts = await Task.Run(wechat.Facts);
        // The version comes from the last RefreshChecks; it is empty before the first one
        // finishes.
        Compatibility = new Compatibility(WeChat?.Version ?? "", facts);
        // A quiet check updates Compatibility but writes no log line.
        if (!quiet && !Compatibility.Passed) Log(Compatibility.ProblemSummary, error: true);
        CompatibilityChecking = false;
        Notify();
    }

    /// <summary>Asks the daemon to try the assistant; null when it answered.</summary>
    public async Task<string?> CheckAssistant()
    {
        // Failures of these three types come back as their message; other exceptions propagate to
        // the caller.
        try { return await new ReplyClient(Service.BaseUrl, Service.Token).Check(); }
        catch (Exception e) when (e is HttpRequestException or TimeoutException or ReplyClientException) { return e.Message; }
    }

    public async Task<Usage?> Usage()
    {
        // A preview returns the usage passed to its constructor and never calls the daemon.
        if (Preview) return previewUsage;
        try { return await new ReplyClient(Service.BaseUrl, Service.Token).Usage(); }
        catch (Exception e) when (e is HttpRequestException or TimeoutException or ReplyClientException or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>An API key was saved or removed: the daemon reads keys when asked, so the checks run again.</summary>
    public void SecretsChanged() => _ = RefreshChecks();

    public void SetLaunchAtLogin(bool on)
    {
        LoginItem.Set(on);
        Notify();
    }

    public void SetKeepAwake(bool on)
    {
        AppState.KeepAwake = on;
        // The hold is taken only while running; turned on while stopped, the option is just
        // recorded, and Start uses it later.
        awake.Hold(on && IsRunning);
        Notify();
    }

    /// <summary>Reads the contacts of the single chats on WeChat's list, counting them in ScanProgress.</summary>
    public async void ScanContacts()
    {
        // A non-null ScanProgress marks a scan in progress and blocks a second one.
        if (ScanProgress.HasValue || Preview) return;
        var cancel = scan = new CancellationTokenSource();
        ScanProgress = 0;
        Notify();
        var found = new List<Meow.Core.Contact>();
        var complete = false;
        try
        {
            foreach (var row in await wechat.Sessions())
            {
                if (cancel.IsCancellationRequested) break;
                // Group and other chats are skipped, and so is a single chat with no id read.
                // Progress counts stored contacts, not rows visited.
                if (await wechat.Kind(row.Name) != ChatKind.Single) continue;
                if (await wechat.WeChatId(row.Name) is { Length: > 0 } id)
                    found.Add(new Meow.Core.Contact { DisplayName = row.Name, WeChatId = id, Source = "sessions" });
                ScanProgress = found.Count;
                Notify();
            }
            // Complete only when the loop reached the end uncancelled; a WeChatException skips
            // this line and leaves it false.
            complete = !cancel.IsCancellationRequested;
        }
        catch (WeChatException e) { Log(e.Message, error: true); }
        finally { await wechat.HandBack(); }
        // Partial results are merged too, with the complete flag telling the directory whether the
        // list was read to the end.
        Directory.Merge(found, complete: complete, at: DateTime.UtcNow);
        ScanProgress = null;
        scan = null;
        Notify();
        // The queued report is consumed only by a complete scan; after a cancelled one it stays
        // set for the next scan.
        if (complete && ReportAfterScan is { } kind)
        {
            ReportAfterScan = null;
            ReportWindow.Show(this, kind, "scan");
        }
    }

    /// <summary>
    /// Only requests a stop; the loop sees it before its next row and then hands WeChat back.
    /// </summary>
    public void StopScan() => scan?.Cancel();

    public void DeleteContacts()
    {
        try { File.Delete(ContactDirectory.DefaultPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log(e.Message, error: true); }
        // The directory is replaced with a fresh one even when the delete failed.
        Directory = new ContactDirectory();
        Notify();
    }

    // The snapshot run's preview state; nothing here reaches WeChat, the daemon or the disk.

    public void ShowPreview(BotStatus status, ReplyService.State service, WeChatCheck check, bool license, DateTime? lastReply, string? error = null)
    {
        Status = status;
        ServiceState = service;
        WeChat = check;
        HasWeChatFiles = true;
        LastTick = lastReply;
        LastError = error;
        // A null override clears the preview's licence text, so the real licence status shows.
        License.SetStatusOverride(license ? null : Language.Translate("No licence", "没有授权"));
        Notify();
    }

    public void PreviewCompatibility(Compatibility compatibility) { Compatibility = compatibility; Notify(); }

    public void PreviewAccount(string name, string id, bool live)
    {
        Account = new SelfProfile(id, name);
        // Changes Live in memory only; nothing is saved.
        Settings.Live = live;
        Notify();
    }

    public void PreviewContacts(int count, int firstYear) { previewContacts = (count, firstYear); Notify(); }

    /// <summary>
    /// Sets the count the windows show for a scan in progress; in a preview ScanContacts returns
    /// before starting one.
    /// </summary>
    public void ShowScan(int count) { ScanProgress = count; Notify(); }
}
