/*
 * Starts the process in one of several modes chosen from its command-line arguments: a snapshot
 * writer, a report check, a report renderer, or the normal tray instance. On the normal path a
 * named mutex lets only the first process run the tray. A later launch forwards its deep link over
 * a per-session named pipe, or sets a named event so the running instance shows its tray menu. The
 * first instance starts background threads that wait on that event and pipe, hooks error logging,
 * builds the model and tray, and uses a one-second timer to defer setup and link handling.
 * ShutdownCleanly and OnExit shut the model down, dispose the tray and release the mutex.
 */
using System.IO;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Meow.Core;
using Secrets = Meow.Core.Secrets;

namespace Meow.App;

public partial class App : System.Windows.Application {
    private const string InstanceName = "Meow.SingleInstance";
    private const string ShowEventName = "Meow.ShowMenu";

    /// <summary>
    /// Created with initial ownership on the startup thread, which is the thread that releases it
    /// in OnExit.
    /// </summary>
    Mutex? instance;
    /// <summary>
    /// Auto-reset event that a later launch sets to ask this instance to show its tray menu.
    /// </summary>
    EventWaitHandle? showRequest;

    public static TrayIcon? Tray { get; private set; }
    /// <summary>
    /// Assigned only on the normal tray path of OnStartup; the snapshot and report modes return
    /// before it is set.
    /// </summary>
    public static BotModel Model { get; private set; } = null!;

    /// <summary>
    /// Adds the shared brushes, fonts and styles whose keys come from the hidden string table,
    /// beside those that App.xaml names; most are ones App.xaml already holds.
    /// </summary>
    void AddResources() {
        Resources[rr.aec.Mp()] = new System.Windows.Media.SolidColorBrush(Brand.AccentColor);
        Resources[rr.aec.gb()] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1D, 0x1D, 0x1F));
        Resources[rr.aec.Mu()] = Resources["Surface"];
        Resources[rr.aec.bm()] = Resources["TextSecondary"];
        Resources[rr.aec.bN()] = Resources["StatusError"];
        Resources[rr.aec.eV()] = Resources["Danger"];
        Resources[rr.aec.bn()] = Resources["Pale"];
        Resources[rr.aec.kM()] = Resources["Hairline"];
        Resources[rr.aec.MU()] = Resources["BodyFont"];
        Resources[rr.aec.HT()] = new System.Windows.Media.FontFamily("Segoe Fluent Icons");
        Resources[rr.aec.jL()] = new System.Windows.Media.FontFamily("Consolas");
        foreach (var key in new[] { rr.aec.Gw(), rr.aec.Gd(), rr.aec.GD() })
            Resources[key] = new Style(typeof(System.Windows.Controls.Button));
        Resources[rr.aec.MV()] = new Style(typeof(System.Windows.Controls.CheckBox));
    }

    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        AddResources();

        // Background-task mode: the snapshot writer.
        int snapIdx = Array.IndexOf(e.Args, rr.aec.Ci());
        // Snapshot mode uses the following argument when there is one and a default otherwise, and
        // returns before the mutex is claimed.
        if (snapIdx >= 0) {
            Snapshots.Run(this, snapIdx + 1 < e.Args.Length ? e.Args[snapIdx + 1] : rr.aec.CJ());
            return;
        }

        // Check mode ends the process with the exit code that ReportWindow.Check returns.
        if (e.Args.Contains(rr.aec.Cj())) { Shutdown(ReportWindow.Check()); return; }

        // Each option counts only when a value follows it, so an option given as the last argument
        // is ignored.
        int reportIdx = Array.IndexOf(e.Args, rr.aec.CK());
        if (reportIdx >= 0) {
            int langIdx = Array.IndexOf(e.Args, rr.aec.Ck());
            var lang = langIdx >= 0 && langIdx + 1 < e.Args.Length ? e.Args[langIdx + 1] : null;
            if (lang == rr.aec.CL()) Language.Current = AppLanguage.English;
            if (lang == rr.aec.Cl()) Language.Current = AppLanguage.Chinese;
            // Without this, the default OnLastWindowClose would end the application as soon as the
            // report window closes.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var details = new Dictionary<string, string>();
            int winIdx = Array.IndexOf(e.Args, rr.aec.CM());
            if (winIdx >= 0 && winIdx + 1 < e.Args.Length) details[rr.aec.Cm()] = e.Args[winIdx + 1];
            int fixIdx = Array.IndexOf(e.Args, rr.aec.CN());
            if (fixIdx >= 0 && fixIdx + 1 < e.Args.Length) details[rr.aec.Cn()] = e.Args[fixIdx + 1];
            int latestIdx = Array.IndexOf(e.Args, rr.aec.CO());
            if (latestIdx >= 0 && latestIdx + 1 < e.Args.Length) details[rr.aec.Co()] = e.Args[latestIdx + 1];

            ReportWindow.Render(reportIdx + 1 < e.Args.Length ? e.Args[reportIdx + 1] : rr.aec.CP(),
                details);
            return;
        }

        // A deep link, passed either to this instance or forwarded by it.
        string? link = e.Args.FirstOrDefault(Meow.Core.DeepLink.IsLink);

        // first is true only for the process that created the named mutex; every other launch
        // takes the second-instance branch.
        instance = new Mutex(true, rr.aec.Cp(), out bool first);
        if (!first) {
            // The link is handed over rather than dropped.
            if (link is null || !ForwardLink(link)) {
                // Used when there is no link or forwarding failed; errors from opening or setting
                // the event are ignored because this process exits next.
                try { EventWaitHandle.OpenExisting(rr.aec.CQ()).Set(); } catch { }
            }
            Shutdown();
            return;
        }

        showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, rr.aec.CQ());
        // The loop never ends, and BeginInvoke moves each menu request onto the UI thread, where
        // Tray is checked for null before use.
        new Thread(() => {
            while (showRequest.WaitOne()) {
                Dispatcher.BeginInvoke(() => Tray?.ShowMenu());
            }
        }) { IsBackground = true, Name = rr.aec.Cq() }.Start();

        ListenForLinks();

        // Exceptions on the UI thread are swallowed in OnUnhandled; those from other threads and
        // unobserved tasks are only logged.
        DispatcherUnhandledException += OnUnhandled;
        Licensing.LogManager.Start(null, null, rr.aec.CR());
        AppDomain.CurrentDomain.UnhandledException += (_, x) =>
            Licensing.LogManager.Write(rr.aec.cb(), rr.aec.OV() + x.ExceptionObject);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, x) =>
            Licensing.LogManager.Write(rr.aec.cb(), rr.aec.Ov() + x.Exception);

        // Set before the setup check below, which reads the API key through Secrets.
        Secrets.Store = new DpapiSecretStore();
        Model = new BotModel();
        Tray = new TrayIcon(Model);

        // This flag opens the setup window even when setup is already marked done.
        if (e.Args.Contains(rr.aec.Cr())) {
            Later(() => SetupWindow.Show(Model));
        } else if (!AppState.SetupDone) {
            // Machines that already have a working configuration - a stored
            // key plus at least one contact - are marked done instead of
            // being shown the wizard.
            bool complete = !string.IsNullOrEmpty(Secrets.ApiKey(Model.Settings.ProviderInfo))
                && Model.Settings.OwnerWeChatIds.Count > 0;
            if (complete) AppState.SetupDone = true;
            else Later(() => SetupWindow.Show(Model));
        }

        // Deferred through Later, so the activation prompt appears only once the message loop is
        // running.
        if (link is not null) Later(() => OpenLink(link));
    }

    /// <summary>
    /// Adding the session id keeps instances in different Windows sessions on separate pipes.
    /// </summary>
    static string LinkPipe => rr.aec.CS() + Process.GetCurrentProcess().SessionId;

    static bool ForwardLink(string link) {
        try {
            // Lets the receiving instance bring its prompt to the foreground; AnyProcess is -1,
            // which covers any process.
            AllowSetForegroundWindow(AnyProcess);
            using var pipe = new NamedPipeClientStream(rr.aec.Cs(), LinkPipe, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to 3000 ms; a timeout or IO failure returns false, and the caller then sets
            // the show event instead.
            pipe.Connect(3000);
            // The writer is disposed before the pipe, so the link is flushed before the connection
            // closes.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false));
            writer.Write(link);
            return true;
        } catch (Exception x) when (x is IOException or TimeoutException or UnauthorizedAccessException) {
            return false;
        }
    }

    void ListenForLinks() {
        new Thread(() => {
            // Reused for every connection; a link longer than 4096 characters is cut to that
            // length before the IsLink check.
            var buffer = new char[4096];
            while (true) {
                try {
                    // Allows one connection at a time; each connection gets a new server, which is
                    // disposed after a single read.
                    using var server = new NamedPipeServerStream(LinkPipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    string link = new string(buffer, 0, reader.ReadBlock(buffer, 0, buffer.Length)).Trim();
                    if (Meow.Core.DeepLink.IsLink(link))
                        Dispatcher.BeginInvoke(() => OpenLink(link));
                } catch (IOException) {
                    // An IO error pauses for one second before the pipe is reopened, while access
                    // denied ends the listener for good.
                    Thread.Sleep(1000);
                } catch (UnauthorizedAccessException) {
                    break;
                }
            }
        }) { IsBackground = true, Name = rr.aec.CT() }.Start();
    }

    // A non-breaking hyphen keeps the key from being broken across lines.
    static string Unbroken(string masked) { return masked.Replace('-', '‑'); }

    /// <summary>
    /// Builds both language variants through Language.Tr; the current key is mentioned only when
    /// one is set and differs from the new one.
    /// </summary>
    internal static (string title, string message) ActivationQuestion(string key, string? current) {
        var shown = Unbroken(Licensing.LicenseManager.FormatLicenseKey(key));
        var message = Language.Translate(rr.aec.Ct() + shown + rr.aec.CU(), rr.aec.Cu() + shown + rr.aec.CV());
        // Saying what it is already set to lets someone notice the difference.
        if (current is not null && current != key)
            message += Language.Translate(rr.aec.Cv() + Unbroken(Licensing.LicenseManager.FormatLicenseKey(current)) + rr.aec.CW(), rr.aec.Cw() + Unbroken(Licensing.LicenseManager.FormatLicenseKey(current)) + rr.aec.CX());
        return (Language.Translate(rr.aec.Cx(), rr.aec.CY()), message);
    }

    /// <summary>
    /// A null problem means activation succeeded; otherwise the problem text itself becomes the
    /// message.
    /// </summary>
    internal static (string title, string message) ActivationResult(string? problem, string summary) {
        return problem is null
            ? (Language.Translate(rr.aec.Cz(), rr.aec.cA()), Language.Translate(summary + rr.aec.ca(), summary + rr.aec.cB()))
            : (Language.Translate(rr.aec.Cy(), rr.aec.CZ()), problem);
    }

    /// <summary>
    /// Activate runs only when the first button (index 0) is chosen. Callers discard the returned
    /// task, so errors are logged here rather than thrown.
    /// </summary>
    static async Task OpenLink(string link) {
        try {
            if (Meow.Core.DeepLink.ActivationKey(link) is { } key) {
                var license = App.Model.License;
                var (title, message) = App.ActivationQuestion(key, license.ServerUrl);
                if (Alert.Ask(title, message, new[] { Language.Translate(rr.aec.fY(), rr.aec.fy()), Language.Translate(rr.aec.Gm(), rr.aec.GN()) }) == 0) {
                    var (atitle, amessage) = App.ActivationResult(await license.ConnectAsync(key), license.Summary);
                    Alert.Ask(atitle, amessage, new[] { Language.Translate(rr.aec.OW(), rr.aec.Ow()) });
                }
            }
        } catch (Exception e) {
            App.Model.Log(Language.Translate(rr.aec.OX() + e.Message, rr.aec.Ox() + e.Message), error: true);
        }
    }

    /// <summary>
    /// One-shot timer on the UI dispatcher: it stops on its first tick, so the action runs once,
    /// about a second later.
    /// </summary>
    void Later(Action action) {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => { timer.Stop(); action(); };
        timer.Start();
    }

    /// <summary>
    /// Marking it handled keeps the application running; the log call is guarded because Model may
    /// not be built yet.
    /// </summary>
    void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e) {
        e.Handled = true;
        Licensing.LogManager.Write(rr.aec.cb(), rr.aec.cC() + e.Exception);
        try { Model?.Log(rr.aec.cc() + e.Exception.GetType().Name + rr.aec.cD() + e.Exception.Message, error: true); } catch { }
    }

    public static void Quit() {
        if (Current is App app) app.ShutdownCleanly();
    }

    /// <summary>
    /// Clearing Tray tells OnExit, which follows Shutdown, not to shut the model down a second
    /// time.
    /// </summary>
    void ShutdownCleanly() {
        Model?.Shutdown();
        Tray?.Dispose();
        Tray = null;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e) {
        // A non-null Tray means the exit did not come through ShutdownCleanly, so the model is
        // shut down here.
        if (Tray is not null) {
            Model?.Shutdown();
            Tray.Dispose();
        }
        // Only a thread that owns it may release it.
        try { instance?.ReleaseMutex(); } catch { }
        instance?.Dispose();
        // The exit is logged and diagnostics are closed only when they are available.
        if (Licensing.LogManager.IsActive) { Licensing.LogManager.Write(rr.aec.cd(), rr.aec.cE()); Licensing.LogManager.Stop(); }
        base.OnExit(e);
    }

    /// <summary>
    /// At logoff or system shutdown, the model is shut down before the session ends.
    /// </summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e) {
        Model?.Shutdown();
        base.OnSessionEnding(e);
    }

    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(int processId);
    const int AnyProcess = -1;

}
