/*
 * Puts the app into a sample-data mode and then, on the UI dispatcher, works through a fixed list
 * of capture groups: menus, settings pages, people views, setup steps, dialogs and busy screens.
 * Each group builds a BotModel with preview state, opens a window off-screen, waits for layout to
 * settle and renders the window to a PNG in the target folder. The static written list and errors
 * builder are shared by every step. Save appends each file name it writes, and each catch appends
 * one error line instead of stopping the run. Run must come first, because it sets the folder, the
 * in-memory secret store and the sample log. At the end it writes manifest.txt and shuts the app
 * down with exit code 1 if any error line was recorded.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Meow.Core;

namespace Meow.App;

// Renders each view offline to a PNG for the README.
public static class Snapshots
{
    /// <summary>
    /// SampleKey serves both as the stored API key (through SetKey) and as the licence key in the
    /// sample licence results and the activation question.
    /// </summary>
    private const string SampleKey = "M3OWS-AMPLE-KEY00-00000-4F2QX";
    private const string OtherKey = "M3OWS-AMPLE-KEY00-00000-7H8JK";
    /// <summary>
    /// Set only by Run and never cleared here, so it stays true for the rest of the process.
    /// </summary>
    public static bool Active { get; private set; }
    /// <summary>
    /// Absolute path set by Run before any capture; every PNG and the manifest are written under
    /// it.
    /// </summary>
    private static string folder = "";
    /// <summary>
    /// File names without the folder, one per saved PNG including the "-rest" images, in capture
    /// order; joined one per line into the manifest.
    /// </summary>
    private static readonly List<string> written = [];
    /// <summary>
    /// One line per failed capture, mostly "name: ExceptionType: message"; any content here makes
    /// the exit code 1.
    /// </summary>
    private static readonly System.Text.StringBuilder errors = new();

    /// <summary>
    /// Repeating the four-character group four times gives a 16-character device id, used by every
    /// sample licence result.
    /// </summary>
    private static readonly string SampleDevice =
        string.Concat(Enumerable.Repeat("4A6D", 4));

    /// <summary>
    /// The last two flags are Automated and Ready, as the named arguments elsewhere show, so this
    /// check reports a ready, automated session for the sample owner.
    /// </summary>
    private static readonly WeChatCheck WeChatReady = new(
        true, "Ava Chen (Preview)", true, true);

    // Usage for the month: two providers, two models.
    private static readonly Usage SampleUsage = new()
    {
        Month = DateTime.Today.ToString("yyyy-MM", Ui.English),
        Requests = 1284, Input = 2_100_000, CacheWrite = 300_000,
        CacheRead = 1_900_000, Output = 210_000, Searches = 40,
        CostUsd = 3.93,
        Providers =
        [
            new() { Day = "", Model = "", Provider = Meow.Core.Providers.DeepSeek.Id, Requests = 1255, CostUsd = 3.39, CostCny = 22.6 },
            new() { Day = "", Model = "", Provider = Meow.Core.Providers.Anthropic.Id, Requests = 29, CostUsd = 0.54 },
        ],
        Models =
        [
            new() { Day = "", Provider = Meow.Core.Providers.DeepSeek.Id, Model = Meow.Core.Providers.DeepSeek.DefaultModel, Requests = 1255, Input = 2_099_910, CacheWrite = 0, CacheRead = 1_686_541, Output = 207_179, CostUsd = 3.39, CostCny = 22.6 },
            new() { Day = "", Provider = Meow.Core.Providers.Anthropic.Id, Model = Meow.Core.Providers.Anthropic.DefaultModel, Requests = 29, Input = 90, CacheWrite = 300_000, CacheRead = 213_459, Output = 2_821, CostUsd = 0.54 },
        ],
        // Spread over a couple of days.
        Days =
        [
            new() { Day = SampleDay(0), Provider = Meow.Core.Providers.DeepSeek.Id, Model = Meow.Core.Providers.DeepSeek.DefaultModel, Requests = 120, CostUsd = 0.31, CostCny = 2.1 },
            new() { Day = SampleDay(1), Provider = Meow.Core.Providers.DeepSeek.Id, Model = Meow.Core.Providers.DeepSeek.DefaultModel, Requests = 160, CostUsd = 0.42, CostCny = 2.8 },
            new() { Day = SampleDay(3), Provider = Meow.Core.Providers.DeepSeek.Id, Model = Meow.Core.Providers.DeepSeek.DefaultModel, Requests = 140, CostUsd = 0.36, CostCny = 2.4 },
            new() { Day = SampleDay(3), Provider = Meow.Core.Providers.Anthropic.Id, Model = Meow.Core.Providers.Anthropic.DefaultModel, Requests = 29, CostUsd = 0.54 },
        ],
    };

    // An update on offer, with its notes.
    private static readonly Release.Release SampleRelease = Release.Release.New(
        "2.0.5", DateTimeOffset.Now,
        new Dictionary<string, string>
        {
            [Release.Asset.Installer] = "https://downloads.example/version/Meow-setup.exe",
            [Release.Asset.Portable] = "https://downloads.example/version/Meow.exe",
        },
        ["Measured on WeChat 3.9.9.34 //preview."],
        "step by step");

    /// <summary>
    /// Every probe is true and all 9 session rows are named; captures derive a partial read from it
    /// with a `with` copy that sets Input to false.
    /// </summary>
    private static readonly Compatibility.Facts ReadableWeChat = new()
    {
        Window = true, LoggedIn = true, English = true, OnChats = true,
        SessionRows = 9, NamedSessionRows = 9,
        SearchField = true, ChatOpen = true, ChatName = true,
        MessageList = true, Input = true,
    };

    /// <summary>
    /// Queues the whole run with InvokeAsync and discards the returned operation, so Run returns at
    /// once and the work happens when the dispatcher processes it.
    /// </summary>
    public static void Run(Application app, string target)
    {
        Active = true;
        DemoMedia.StillsOnly = true; // a screenshot may not start a process or download
        var args = Environment.GetCommandLineArgs();
        // The value after --snapshot picks the language: "app --snapshot en" gives English, and
        // any other value gives Chinese. If --snapshot is the last argument, or absent,
        // Language.Current is left unchanged.
        int at = Array.IndexOf(args, "--snapshot");
        if (at >= 0 && at + 1 < args.Length)
            Language.Current = args[at + 1] == "en" ? AppLanguage.English : AppLanguage.Chinese;
        // Swapped before any capture, so the SetKey calls in Settings and Setup go to this store.
        Secrets.Store = new InMemorySecretStore();
        // The activity captures read this sample, and one of them briefly swaps it for an empty
        // list.
        ActivityLog.Sample = SampleLog();
        // Resolved once here so that every later Path.Combine uses the same absolute folder.
        folder = Path.GetFullPath(target);
        _ = app.Dispatcher.InvokeAsync(async () =>
        {
            Directory.CreateDirectory(folder);
            // All records failures of single parts itself, so this catch only sees errors outside
            // those parts, and it keeps the full exception text.
            try { await All(); }
            catch (Exception e) { errors.AppendLine("all: " + e); }
            try
            {
                // With two images and no errors the manifest is "a.png", newline, "b.png",
                // newline. With errors, an "errors:" line and the error lines follow.
                File.WriteAllText(Path.Combine(folder, "manifest.txt"),
                    string.Join(Environment.NewLine, written)
                    + Environment.NewLine + (errors.Length > 0 ? "errors:" + Environment.NewLine + errors : ""));
            }
            catch (IOException e) { errors.AppendLine("manifest: " + e); }
            // Exit code 0 only when no capture recorded an error and the manifest was written.
            app.Shutdown(errors.Length == 0 ? 0 : 1);
        });
    }

    /// <summary>
    /// Parts run strictly one after another, because they share static state such as the stored key
    /// and ActivityLog.Sample. Each label is used only in its error line; the file names come from
    /// inside each part.
    /// </summary>
    private static async Task All()
    {
        (string name, Func<Task> run)[] parts =
        [
            ("menu", Menu),
            ("settings", Settings),
            ("People", People),
            ("setup", Setup),
            ("dialog-activity", Activity),
            ("dialogs", Dialogs),
            ("busy", Busy),
        ];
        foreach (var (name, run) in parts)
        {
            try { await run(); }
            catch (Exception e) { errors.AppendLine($"{name}: {e.GetType().Name}: {e.Message}"); }
        }
    }

    /// <summary>
    /// Returns a fresh Settings on every call, so Model can change provider and model without
    /// affecting other captures.
    /// </summary>
    private static Settings SampleSettings(bool live)
    {
        var s = new Settings
        {
            Live = live,
            OwnerName = "Ava Chen (Preview)",
            OwnerWeChatIds = ["wxid_aachen"],
            FollowedGroups = ["Team", "Weekend Plans"],
            Trusted = ["Mom"],
            MailAlertChat = "Ava Chen"
        };
        return s;
    }

    /// <summary>
    /// Active yields a verified entitlement expiring now plus 365 days (held in thirdMonth),
    /// summarised as its label plus "valid until" and the date. Problem keeps the key but is
    /// unverified, with a server timeout message. Every other value, including None, has no key and
    /// no entitlement.
    /// </summary>
    private static A.LicenseClient SampleLicense(Lic kind)
    {
        var thirdMonth = DateTimeOffset.Now.AddDays(365);
        return kind switch
        {
            Lic.Active => A.LicenseClient.CreateSnapshot(SampleDevice, SampleKey, new Licensing.LicenseClient.LicenseInfo(Licensing.LicenseManager.Edition.Basic, "ava@example.com", thirdMonth.ToUnixTimeSeconds(), null, new Licensing.LicenseClient.AppVersion(1, 2), "dev-001"),
                active: true, Licensing.LicenseManager.GetEditionLabel(Licensing.LicenseManager.Edition.Basic) + ", valid until " + A.LicenseClient.FormatDate(thirdMonth), null, "Preview licence"),
            Lic.Problem => A.LicenseClient.CreateSnapshot(SampleDevice, SampleKey, null, active: false, "Not recognised", "License server: connection timed out", null),
            _ => A.LicenseClient.CreateSnapshot(SampleDevice, null, null, active: false, "Using the shared assistant", null, null)
        };
    }

    // Local days counted back from today.
    private static string SampleDay(int back) =>
        DateTime.Today.AddDays(-back).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Every capture starts from this: sample settings, licence and usage, then a
    /// stopped-but-sending preview with a ready messenger and recent mail times. Callers change the
    /// state afterwards with further ShowPreview or Preview calls.
    /// </summary>
    private static BotModel Model(bool live = false, Lic license = Lic.None, string provider = "deepseek")
    {
        var settings = SampleSettings(live);
        settings.Provider = provider;
        // The provider's default model is set first; the custom provider then overrides both base
        // URL and model.
        settings.Model = Providers.Get(provider).DefaultModel;
        if (provider == Providers.Custom.Id)
        {
            settings.CustomBaseUrl = "http://127.0.0.1:8080/v1";
            settings.Model = "local-model";
        }
        var model = new BotModel(settings, SampleLicense(license), SampleUsage);
        model.ShowPreview(BotModel.BotStatus.Stopped, ReplyService.State.Sending, WeChatReady,
            license: true, lastReply: null);
        // Three timestamps a few minutes in the past; captures that need mail off reset the tuple
        // to (false, null, null, null).
        model.PreviewMail = (true, Iso(-3), Iso(-2), Iso(-4));
        return model;
    }

    /// <summary>
    /// The "s" format is sortable local time without an offset: at 12:00:00, Iso(-3) gives a time
    /// part of 11:57:00.
    /// </summary>
    private static string Iso(int minutes) => DateTimeOffset.Now.AddMinutes(minutes).ToString("s");

    /// <summary>
    /// Stores the sample key for the DeepSeek provider, or clears it with null; Setup clears it for
    /// its not-ready shots and restores it at the end.
    /// </summary>
    private static void SetKey(bool on)
        => Secrets.SetApiKey(Providers.DeepSeek, on ? SampleKey : null);

    /// <summary>
    /// Newest entries come first. The 22:00 entry from yesterday has an empty note, and only one
    /// entry is marked as a question.
    /// </summary>
    private static List<ActivityLog.Entry> SampleLog()
    {
        var today = DateTime.Today;
        var yesterday = today.AddDays(-1);
        (DateTime at, string note, bool question)[] lines =
        [
            (today.AddHours(16).AddMinutes(42), "Reply sent.", false),
            (today.AddHours(16).AddMinutes(41), "Asked about Jacket's plans for Friday.", false),
            (today.AddHours(15).AddMinutes(5), "Question to owner about the read-me policy: Noted.", true),
            (today.AddHours(14).AddMinutes(30), "Reply sent.", false),
            (today.AddHours(12).AddMinutes(18), "Reply sent.", false),
            (today.AddHours(11).AddMinutes(2), "Skipped a group message.", false),
            (today.AddHours(10).AddMinutes(47), "Reply sent.", false),
            (today.AddHours(10).AddMinutes(46), "Asked about Executor's renewal choice.", false),
            (today.AddHours(9), "Waiting for WeChat.", false),
            (yesterday.AddHours(22), "", false),
            (yesterday.AddHours(18).AddMinutes(12), "Replaced an earlier answer.", false),
            (yesterday.AddHours(17).AddMinutes(3), "Skipped an expired invite message.", false),
            (yesterday.AddHours(9), "Stopped.", false),
        ];
        // Ids count down: with 13 lines, index 0 gets id 13 and index 12 gets id 1.
        return lines
            .Select((l, i) => new ActivityLog.Entry(lines.Length - i, l.at, l.note, l.question))
            .ToList();
    }

    /// <summary>
    /// Each menu shot gets its own model, so a preview set for one shot cannot leak into the next.
    /// </summary>
    private static async Task Menu()
    {
        static Task MenuShot(string name, BotModel model) => Capture(new MenuWindow(model), name);

        // Not live and no licence.
        await MenuShot("menu-need-licence", Model(false, Lic.None, "deepseek"));

        var ready = Model(live: true, Lic.Active, "deepseek");
        ready.ShowPreview(BotModel.BotStatus.Running, ReplyService.State.Sending, WeChatReady,
            license: true, lastReply: DateTime.Now);
        await MenuShot("menu-open", ready);

        // Running and live but with no licence, unlike the previous shot.
        var open = Model(live: true, Lic.None, "deepseek");
        open.ShowPreview(BotModel.BotStatus.Running, ReplyService.State.Sending, WeChatReady,
            license: true, lastReply: DateTime.Now);
        await MenuShot("menu-stop-key", open);

        // The messenger check is neither automated nor ready, replies are paused and the licence
        // flag is false.
        var denied = Model(live: true, Lic.None, "deepseek");
        denied.ShowPreview(BotModel.BotStatus.Stopped, ReplyService.State.Paused,
            new WeChatCheck(true, "Ava Chen (Preview)", Automated: false, Ready: false),
            license: false, lastReply: null);
        await MenuShot("menu-permission", denied);

        var failed = Model(live: true, Lic.Active, "deepseek");
        failed.ShowPreview(BotModel.BotStatus.Failing, ReplyService.State.Sending, WeChatReady, license: true, lastReply: null,
            error: "The reply model's HTTP 429: Too Many Requests.");
        await MenuShot("menu-failing", failed);

        var stale = Model(live: true, Lic.Active, "deepseek");
        // The compatibility facts lack the input probe.
        stale.PreviewCompatibility(new Compatibility(
            "Measured on WeChat 3.9.9.34 //preview.", ReadableWeChat with { Input = false }, null));
        await MenuShot("menu-stale", stale);

        var drifted = Model(live: true, Lic.Active, "deepseek");
        drifted.ShowPreview(BotModel.BotStatus.Running, ReplyService.State.Sending, WeChatReady, license: true, lastReply: DateTime.Now);
        // Same as the previous shot but with every probe present, on a running model.
        drifted.PreviewCompatibility(new Compatibility(
            "Measured on WeChat 3.9.9.34 //preview.", ReadableWeChat, null));
        await MenuShot("menu-drifted", drifted);

        var available = Model(live: true, Lic.Active, "deepseek");
        available.PreviewCompatibility(new Compatibility(
            "Measured on WeChat 3.9.9.34 //preview.", ReadableWeChat with { Input = false }, null));
        // The sample release is offered in the Idle phase.
        available.Updates.ShowPreview(SampleRelease, UpdateModel.Phase.Idle, 0);
        await MenuShot("menu-update", available);

        var account = Model(live: true, Lic.Active, "deepseek");
        account.PreviewAccount("Ava Chen (Preview)", "Ava Chen (Preview)", live: true);
        await MenuShot("menu-popover", account);

        // Hosted in a transparent borderless window, so only the card's own pixels are opaque.
        await Capture(Host(ContactCard.InPopup(null), transparent: true), "card-as-shown");
    }

    /// <summary>
    /// The first pass uses one window for every page except People, which PeopleFilm captures.
    /// Variants after that each get a fresh window through Port.
    /// </summary>
    private static async Task Settings()
    {
        // The suffix is appended without a separator: page "API" with "api-funded" saves
        // settings-APIapi-funded.png.
        static async Task PageShot(BotModel model, string page, string suffix)
        {
            var window = new SettingsWindow(model);
            await Show(window);
            window.Select(page);
            await Shot(window, "settings-" + page, suffix);
            window.Close();
        }

        // The key stays stored after this method, so later parts run with it present.
        SetKey(true);
        var funded = Model(true, Lic.None, "deepseek");
        funded.PreviewAccount("Ava Chen (Preview)", "wxid_aachen", live: false);
        var open = new SettingsWindow(funded);
        await Show(open);

        foreach (var page in open.PageNames.Where(p => p != "People"))
        {
            open.Select(page);
            // Only the Account page gets a suffix here, giving settings-Account-key.png.
            await Shot(open, "settings-" + page, page == "Account" ? "-key" : null);
        }
        open.Close();

        var balanced = Model(true, Lic.None, "deepseek");
        balanced.PreviewCompatibility(new Compatibility(
            "Measured on WeChat 3.9.9.34 //preview.", ReadableWeChat with { Input = false }, null));
        await PageShot(balanced, "API", "api-funded");

        var versioned = Model(true, Lic.None, "deepseek");
        versioned.Updates.ShowPreview(SampleRelease, UpdateModel.Phase.Idle, 0);
        await PageShot(versioned, "API", "api-update");

        // These models are not live and use the non-default providers; the custom one shows the
        // local base URL from Model.
        await PageShot(Model(false, Lic.None, Providers.Anthropic.Id), "Model", "api-claude");
        await PageShot(Model(false, Lic.None, Providers.Custom.Id), "Model", "api-custom");

        var alerts = Model(false, Lic.None, "deepseek");
        alerts.PreviewMail = (false, null, null, null);
        await PageShot(alerts, "E-mail", "api-alerts");

        await PageShot(Model(true, Lic.Active, "deepseek"), "Account", "account-on");
        await PageShot(Model(true, Lic.Problem, "deepseek"), "Account", "account-check");
    }

    /// <summary>
    /// Demo media for both report kinds is loaded before any People shot; Run already limited
    /// DemoMedia to stills.
    /// </summary>
    private static async Task People()
    {
        await DemoMedia.Load(ReportKind.Recap);
        await DemoMedia.Load(ReportKind.Timeline);

        var member = Model(live: true, Lic.Active, "deepseek");
        // Only models given PreviewContacts show contact counts; the "-nothing" and "-locked"
        // shots use models without them.
        member.PreviewContacts(835, 2011);
        await PeopleFilm(member, "", ReportKind.Recap);
        await PeopleFilm(member, "-timeline", ReportKind.Timeline);
        await PeopleFilm(member, "-broken", ReportKind.Recap, over: true);

        await PeopleFilm(Model(live: true, Lic.Active, "deepseek"), "-nothing", ReportKind.Recap);
        // Model defaults to Lic.None, so this shot has no licence.
        await PeopleFilm(Model(live: true), "-locked", ReportKind.Recap);

        var other = Model(live: true);
        other.PreviewContacts(835, 2011);
        await PeopleFilm(other, "-wechat", ReportKind.Recap);
        await PeopleFilm(other, "-wechat-broken", ReportKind.Recap, over: true);
        await PeopleFilm(other, "-wechat-timeline", ReportKind.Timeline, over: true);

        var scanning = Model(live: true, Lic.Active, "deepseek");
        scanning.ShowScan(128);
        await PeopleFilm(scanning, "-scan", ReportKind.Recap);
    }

    /// <summary>
    /// Captures the log with the sample, then an empty log, then the cost view. The last one calls
    /// Show and Shot directly, so it needs its own catch and finally.
    /// </summary>
    private static async Task Activity()
    {
        await Capture(new ActivityWindow(), "dialog-activity");

        var sample = ActivityLog.Sample;
        // Capture records its own failures, so the next lines always run and restore the sample
        // for later captures.
        ActivityLog.Sample = [];
        await Capture(new ActivityWindow(), "dialog-activity-empty");
        ActivityLog.Sample = sample;

        var window = new ActivityWindow();
        try
        {
            await Show(window);
            // ShowCost is called only after the window is shown and settled.
            window.ShowCost(SampleUsage);
            await Shot(window, "dialog-activity-cost");
        }
        catch (Exception e) { errors.AppendLine($"dialog-activity-cost: {e.GetType().Name}: {e.Message}"); }
        finally { window.Close(); }
    }

    /// <summary>
    /// Titles and texts come from the same App helpers the real activation flow uses; button
    /// captions go through Language.Tr with English and Chinese text.
    /// </summary>
    private static async Task Dialogs()
    {
        static Task Alert(string name, string title, string text, params string[] buttons) =>
            Capture(new Alert(title, text, buttons), name);

        var (ask, askText) = App.ActivationQuestion(SampleKey, "PREVIEW-PC");
        await Alert("dialog-ask", ask, askText, Language.Translate("Activate", "激活"), Language.Translate("Cancel", "取消"));

        // A null error with the Active licence summary gives the success dialog; an error message
        // with an empty summary gives the refusal.
        var (taken, takenText) = App.ActivationResult(null, SampleLicense(Lic.Active).Summary);
        await Alert("dialog-done", taken, takenText, Language.Translate("Not now", "以后再说"));

        var (refused, refusedText) = App.ActivationResult("That licence code does not belong to this computer.", "");
        await Alert("dialog-refused", refused, refusedText, Language.Translate("Not now", "以后再说"));

        await Alert("dialog-prompt", Language.Translate("Confirm reply", "确认回复"),
            Language.Translate("Authorise this message?", "允许回复这条消息？"),
            Language.Translate("Always allow Ava", "始终允许 Ava"), Language.Translate("Cancel", "取消"));
    }

    /// <summary>
    /// Two frames: "downloading" with no count at 0.0, and "opening" with 312 at 0.6.
    /// </summary>
    private static async Task Busy()
    {
        foreach (var (done, at, name) in new (int? done, double at, string name)[]
        {
            (null, 0.0, "downloading"),
            (312, 0.6, "opening"),
        })
        {
            // A fixed 1280×800 backdrop with a 760×520 rounded panel behind the busy view; the
            // host is opaque because the stage fills it.
            var stage = new Grid { Width = 1280, Height = 800 };
            stage.Background = new LinearGradientBrush(
                Color.FromRgb(41, 84, 158), Color.FromRgb(140, 82, 158), 45);
            stage.Children.Add(new Border
            {
                Width = 760, Height = 520, CornerRadius = new CornerRadius(8),
                Background = new LinearGradientBrush(
                    Color.FromRgb(230, 230, 230), Color.FromRgb(247, 247, 247), 0),
            });
            stage.Children.Add(new BusyView(at) { Count = done });
            await Capture(Host(stage, transparent: false), name);
        }
    }

    /// <summary>
    /// Opens a new settings window, selects People and previews the report kind. Suffix "-scan"
    /// saves settings-People-scan.png, and an empty suffix saves settings-People.png. The window is
    /// closed even when a step throws.
    /// </summary>
    internal static async Task PeopleFilm(BotModel model, string suffix,
        ReportKind film = ReportKind.Recap, bool over = false)
    {
        var open = new SettingsWindow(model);
        try
        {
            await Show(open);
            open.Select("People");
            open.Room.Preview(film, over);
            await Shot(open, "settings-People", suffix);
        }
        catch (Exception e) { errors.AppendLine($"settings-People{suffix}: {e.GetType().Name}: {e.Message}"); }
        finally { open.Close(); }
    }

    /// <summary>
    /// One window steps through every Step in enum declaration order, numbered from 1. The key is
    /// then cleared for three not-ready shots and restored at the end.
    /// </summary>
    private static async Task Setup()
    {
        SetKey(true);
        var writing = Model(false, Lic.None, "deepseek");
        writing.PreviewMail = (false, null, null, null);
        var window = new SetupWindow(writing);
        await Show(window);
        int number = 0;
        foreach (SetupWindow.Step step in Enum.GetValues<SetupWindow.Step>())
        {
            window.Go(step);
            // The number is incremented before use, so the first step is numbered 1, and the step
            // name is lower-cased.
            await Shot(window, $"setup-{++number}-{step.ToString().ToLowerInvariant()}");
        }
        // The You step with an owner name and id tuple, saved as setup-9-you-live.png.
        window.Go(SetupWindow.Step.You, ("Ava Chen", "wxid_aachen"));
        await Shot(window, "setup-9-you", "-live");
        window.Close();
        // Cleared before the not-ready model is built, so those steps show no stored key.
        SetKey(false);

        var notReady = Model(false, Lic.None, "deepseek");
        notReady.ShowPreview(BotModel.BotStatus.Stopped, ReplyService.State.Sending,
            new WeChatCheck(false, "", Automated: false, Ready: false), license: false, lastReply: null);
        var go = new SetupWindow(notReady);
        await Show(go);
        go.Go(SetupWindow.Step.WeChat);
        await Shot(go, "setup-9-wechat", "-not-ready");
        go.Go(SetupWindow.Step.Assistant);
        await Shot(go, "setup-9-assistant", "-not-found");
        go.Go(SetupWindow.Step.License);
        await Shot(go, "setup-9-license", "-not-ready");
        go.Close();
        SetKey(true);
    }

    /// <summary>
    /// Borderless and sized to its content; WPF accepts AllowsTransparency only with
    /// WindowStyle.None and only before the window is shown.
    /// </summary>
    private static Window Host(FrameworkElement content, bool transparent)
    {
        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Content = content,
        };
        Ui.Prepare(window);
        if (transparent) window.Background = Brushes.Transparent;
        return window;
    }

    /// <summary>
    /// Show and Shot failures are recorded under the capture name, and the window is closed in
    /// every case.
    /// </summary>
    private static async Task Capture(Window window, string name)
    {
        try
        {
            await Show(window);
            await Shot(window, name);
        }
        catch (Exception e) { errors.AppendLine($"{name}: {e.GetType().Name}: {e.Message}"); }
        finally { window.Close(); }
    }

    // Placed away from every screen and never activated.
    private static async Task Show(Window window)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.ShowInTaskbar = false;
        window.ShowActivated = false;
        window.Topmost = false;
        // Puts the window left of every monitor: with VirtualScreenLeft 0 and Width 900, Left is
        // -4900.
        window.Left = SystemParameters.VirtualScreenLeft - window.Width - 4000;
        // Width is NaN for windows sized to content, which makes Left NaN, so a fixed 5000 offset
        // is used instead.
        if (double.IsNaN(window.Left)) window.Left = SystemParameters.VirtualScreenLeft - 5000;
        window.Top = SystemParameters.VirtualScreenTop;
        window.Show();
        await Settle();
    }

    /// <summary>
    /// Three rounds of a 40 ms delay followed by a yield at ApplicationIdle, so at least 120 ms
    /// pass and the queued layout and render work runs between rounds.
    /// </summary>
    private static async Task Settle()
    {
        for (int i = 0; i < 3; i++)
        {
            await Task.Delay(40);
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        }
    }

    /// <summary>
    /// Saves the whole window once. If a pixel-scrolled viewer hides content, it grows the window
    /// by the hidden height, saves a "-rest" image and restores the height. Failures are recorded
    /// under the suffixed name.
    /// </summary>
    private static async Task Shot(Window window, string name, string? suffix = null)
    {
        name += suffix;
        try
        {
            await Settle();
            window.UpdateLayout();
            // The window's first visual child is its root element; Save needs a FrameworkElement
            // for its actual size.
            var tree = (FrameworkElement)VisualTreeHelper.GetChild(window, 0);
            Save(tree, name, new Thickness(0));

            // CanContentScroll false means pixel scrolling, where extent and viewport are measured
            // in device-independent units; with item scrolling they are item counts. The +1
            // ignores rounding.
            if (Scroller(tree) is { CanContentScroll: false } scroll
                && scroll.ExtentHeight > scroll.ViewportHeight + 1)
            {
                double height = window.Height;
                // ActualHeight 700, extent 1200 and viewport 500 give a height of 1402, so the
                // whole extent fits.
                window.Height = window.ActualHeight + scroll.ExtentHeight - scroll.ViewportHeight + 2;
                await Settle();
                window.UpdateLayout();
                Save(tree, name + "-rest", new Thickness(0));
                window.Height = height;
                await Settle();
                window.UpdateLayout();
            }
        }
        catch (Exception e) { errors.AppendLine($"{name}: {e.GetType().Name}: {e.Message}"); }
    }

    // The first visible scroll viewer that does not belong to a text box.
    private static ScrollViewer? Scroller(DependencyObject root)
    {
        var queue = new Queue<DependencyObject>([root]);
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            if (node is ScrollViewer sv && sv.IsVisible
                && sv.TemplatedParent is not System.Windows.Controls.Primitives.TextBoxBase and not PasswordBox)
                return sv;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
        return null;
    }

    /// <summary>
    /// Paints the element through a VisualBrush into a separate DrawingVisual, so the image starts
    /// at the element's own top-left. Every call here passes zero padding and no background.
    /// </summary>
    private static void Save(FrameworkElement element, string name, Thickness pad, Brush? background = null)
    {
        var dpi = VisualTreeHelper.GetDpi(element);
        double w = element.ActualWidth, h = element.ActualHeight;
        double rw = w + pad.Left + pad.Right, rh = h + pad.Top + pad.Bottom;
        // An element with less than 1 unit of width or height has not been laid out; Shot catches
        // this and records it.
        if (w < 1 || h < 1) throw new InvalidOperationException("not laid out");

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            if (background != null) dc.DrawRectangle(background, null, new Rect(0, 0, rw, rh));
            var brush = new VisualBrush(element)
            {
                Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top,
                ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, w, h)
            };
            dc.DrawRectangle(brush, null, new Rect(pad.Left, pad.Top, w, h));
        }
        // Pixel size follows the monitor scale: an 800×600 element at 150% gives 1200×900 pixels
        // at 144 dpi. Ceiling keeps fractional edges.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(rw * dpi.DpiScaleX), (int)Math.Ceiling(rh * dpi.DpiScaleY),
            96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        string file = Path.Combine(folder, name + ".png");
        using (var stream = File.Create(file)) encoder.Save(stream);
        // Recorded only after the file has been written, so the manifest lists only images that
        // exist.
        written.Add(Path.GetFileName(file));
    }

    /// <summary>
    /// Selects a SampleLicense arm; None is Model's default.
    /// </summary>
    private enum Lic
    {
        None = 0,
        Active = 1,
        Problem = 2,
    }
}
