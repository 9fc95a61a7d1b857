/*
 * Shows a recap or timeline page from a local folder inside a WebView2 window, with at most one
 * window per kind, tracked in a static dictionary. The WebView2 window is opened interactively
 * through Show, or off screen through Render. Check only validates the sealed code pack. After
 * navigation the page posts JSON messages that Received dispatches. A ready message makes Start
 * send the contact data to the page. Image and video messages are written to the Desktop, or to
 * the headless output folder, copied to the Clipboard and answered through Reply. Video arrives as
 * numbered parts, appended to a temporary file held in the video field until the last part moves
 * it into place.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;
using Meow.Core;

namespace Meow.App;

/// <summary>
/// The recap and the timeline as web pages in a window of their own, one window per kind.
/// </summary>
public sealed class ReportWindow : Window
{
    const string Host = "recap.meow";

    /// <summary>
    /// One entry per ReportKind: Show and Render add the window, and its Closed handler removes it,
    /// so Show can find and reuse a live window.
    /// </summary>
    static readonly Dictionary<ReportKind, ReportWindow> open = new();

    [DllImport("dwmapi.dll", CallingConvention = CallingConvention.StdCall)]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static void CloseAll()
    {
        // The values are copied to a list first because each Close raises Closed, which removes
        // the entry from the dictionary being enumerated.
        foreach (var window in open.Values.ToList())
            window.Close();
    }

    /// <summary>The folder the pages are served from, or null when the recap page is not there.</summary>
    public static string? PageFolder
    {
        get
        {
            // Only the recap page file is tested; the folder is returned even if the timeline page
            // is absent.
            var folder = Bundle.Resource("report");
            return File.Exists(Path.Combine(folder, PageFile(ReportKind.Recap))) ? folder : null;
        }
    }

    static string PageFile(ReportKind kind) =>
        kind == ReportKind.Recap ? Package.Page : Downloads.Page;

    static string TitleOf(ReportKind kind) =>
        kind == ReportKind.Recap
            ? Meow.Core.Language.Translate("Recap de Meow", "Meow Recap")
            : Meow.Core.Language.Translate("Timeline de Meow", "Meow Timeline");

    /// <summary>The page's natural size.</summary>
    static (double W, double H) SizeOf(ReportKind kind) =>
        kind == ReportKind.Recap ? (390, 844) : (960, 628);

    /// <param name="from">Where from, for the log.</param>
    public static void Show(BotModel model, string from) => Show(model, ReportKind.Recap, from);

    public static void Show(BotModel model, ReportKind kind, string from)
    {
        // A licence that is not active, or an empty directory, sends the user to the settings
        // window at the downloads feature instead of opening a page.
        if (!model.License.IsActive || model.Directory.Count == 0)
        {
            Licensing.LogManager.Write("report",
                $"{(kind == ReportKind.Recap ? Package.Label : Downloads.Label)} not opened ({from})." +
                $" license={(model.License.IsActive ? "active" : "expired")}");
            SettingsWindow.Show(model, Strings.DownloadsFeature);
            return;
        }
        // A window of this kind is already open, so it is restored from minimized and brought
        // forward rather than duplicated.
        if (open.TryGetValue(kind, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }
        if (PageFolder is not { } folder)
        {
            Licensing.LogManager.Write("report", "Recap not opened: 030 is not in the bundle (run Install.ps1).");
            return;
        }
        // The open time is stored per kind in AppState before the window is built.
        if (kind == ReportKind.Recap)
            AppState.ReportOpenedAt = DateTime.Now;
        else
            AppState.TimelineOpenedAt = DateTime.Now;
        Licensing.LogManager.Write("report",
            $"{(kind == ReportKind.Recap ? Package.Label : Downloads.Label)} opened from {from} (contacts={model.Directory.Count}).");
        // Output is null here, which marks the window as interactive: saves go to the Desktop and
        // Copy uses the Clipboard.
        var window = new ReportWindow(kind, model, model.Directory, folder, null);
        open[kind] = window;
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Renders a page off screen with an empty directory, saving into <paramref name="folder"/>.
    /// </summary>
    /// <param name="options">The options to set on the page before it starts.</param>
    public static void Render(string folder,
        IReadOnlyDictionary<string, string>? options = null)
    {
        // The output folder is created before the page check, so it exists even when the run stops
        // for a missing page.
        Directory.CreateDirectory(folder);
        if (PageFolder is not { } pages)
        {
            Console.Error.WriteLine("Http: HTML no 'Meow Assets.app'. Rode 'Create.ps1'.");
            System.Windows.Application.Current.Shutdown(2);
            return;
        }
        // The kind depends only on whether the option key "Filtro.NovoNome" is present; without
        // options it is always Recap.
        var kind = options != null && options.ContainsKey("Filtro.NovoNome")
            ? ReportKind.Timeline
            : ReportKind.Recap;
        // Placed far off screen, kept out of the taskbar and not activated, yet still shown, so
        // Loaded fires and the page renders unseen.
        var window = new ReportWindow(kind, null, new ContactDirectory(), pages, folder)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -10000,
            Top = -10000,
            ShowInTaskbar = false,
            ShowActivated = false,
        };
        // Replaces the empty default; Start copies each option into the payload after the fixed
        // fields, so an option with the same name overrides one of them.
        if (options != null)
            window.options = options;
        open[kind] = window;
        window.Show();
    }

    /// <summary>
    /// Checks the sealed code pack without opening a window. Returns 0 when it is good and
    /// 1 otherwise, with the reason on the console.
    /// </summary>
    public static int Check()
    {
        if (PageFolder is not { } pages)
        {
            Console.WriteLine("Check: data.meow (report) not in the bundle.");
            return 1;
        }
        try
        {
            // Opens the pack and requires both the recap and the timeline code entries, failing on
            // the first one missing.
            var files = Meow.Core.ReportPack.Open(File.ReadAllBytes(Path.Combine(pages, Package.Pack)));
            foreach (var kind in new[] { ReportKind.Recap, ReportKind.Timeline })
            {
                if (!files.ContainsKey(CodeFile(kind)))
                {
                    Console.WriteLine("Check: empty inside data.meow (report): " + CodeFile(kind));
                    return 1;
                }
            }
            // Lists entries in key order with sizes in whole kilobytes by integer division, so a
            // 5000-character entry shows as 4 kB.
            Console.WriteLine("Check: ok " + string.Join(", ",
                files.Keys.Order().Select(k => $"{k} {files[k].Length / 1024} kB")));
            return 0;
        }
        catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException
            or InvalidDataException or JsonException or KeyNotFoundException)
        {
            Console.WriteLine($"Check: broken: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Key of the page's code inside the pack, looked up by Check and by Load.
    /// </summary>
    static string CodeFile(ReportKind kind) =>
        kind == ReportKind.Recap ? Package.Code : Downloads.Code;

    /// <summary>
    /// Extra payload fields for Start, set only by Render.
    /// </summary>
    IReadOnlyDictionary<string, string> options = new Dictionary<string, string>();
    readonly ReportKind kind;
    readonly BotModel? model;
    readonly ContactDirectory directory;
    readonly string page;
    readonly string? output;
    readonly WebView2 web = new();

    /// <summary>
    /// Null when the pack file is absent or failed to open; the page then gets no injected code and
    /// icon requests get no reply.
    /// </summary>
    readonly Dictionary<string, string>? pack;

    /// <param name="model">Null in <see cref="Render"/>, which has no UI state to bind.</param>
    /// <param name="kind">Which page to show.</param>
    /// <param name="page">The folder the page is served from.</param>
    /// <param name="output">Headless only: where the files land. Null in the app.</param>
    ReportWindow(ReportKind kind, BotModel? model, ContactDirectory directory, string page, string? output)
    {
        this.kind = kind;
        this.model = model;
        this.directory = directory;
        this.page = page;
        this.output = output;
        var packFile = Path.Combine(page, Package.Pack);
        if (File.Exists(packFile))
        {
            try
            {
                // An open failure is logged by exception type only and the window is still built
                // without the pack.
                pack = Meow.Core.ReportPack.Open(File.ReadAllBytes(packFile));
            }
            catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException
                or InvalidDataException or JsonException or KeyNotFoundException)
            {
                Licensing.LogManager.Write("report",
                    $"Report code not applied: {ex.GetType().Name}");
            }
        }

        Ui.Prepare(this);
        Title = TitleOf(kind);
        // The same colour is used for the window background and the web view's default background.
        var night = kind == ReportKind.Recap
            ? Color.FromRgb(0x0A, 0x09, 0x08)
            : Color.FromRgb(0x05, 0x04, 0x03);
        Background = new SolidColorBrush(night);
        ResizeMode = ResizeMode.CanMinimize;
        var (pageWidth, pageHeight) = SizeOf(kind);
        var screen = SystemParameters.WorkArea;
        // Recap scales only down, to fit 88% of the work-area height: at height 800, 704/844 ≈
        // 0.834 gives 325 × 704. Timeline takes the smaller of the width and height ratios and may
        // scale up: at 1920 × 1040, 1536/960 = 1.6 and 873.6/628 ≈ 1.391 give 1335 × 874.
        var ratio = kind == ReportKind.Recap
            ? Math.Min(1, screen.Height * 0.88 / pageHeight)
            : Math.Min(screen.Width * 0.80 / pageWidth, screen.Height * 0.84 / pageHeight);
        web.Width = Math.Round(pageWidth * ratio);
        web.Height = Math.Round(pageHeight * ratio);
        web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(night.R, night.G, night.B);
        // The window wraps the web view's fixed size; together with CanMinimize, the user cannot
        // resize it.
        SizeToContent = SizeToContent.WidthAndHeight;
        Content = web;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The native handle DarkTitleBar needs exists only from SourceInitialized on.
        SourceInitialized += (_, _) => DarkTitleBar();
        Loaded += async (_, _) => await Load();
        // Each activation tells the page: members get the 'meow:focar' event, everyone else a
        // 'blur' event. Nothing is sent before the core is ready.
        Activated += (_, _) =>
            web.CoreWebView2?.ExecuteScriptAsync(
                $"window.dispatchEvent(new Event({(Member ? "'meow:focar'" : "'blur'")}));");
        // Discards any half-received video, releases the web view and frees this kind's slot in
        // open.
        Closed += (_, _) =>
        {
            DropVideo();
            web.Dispose();
            open.Remove(kind);
        };
    }

    /// <summary>
    /// With a model, membership follows its licence. Without one, as in Render, it is true when an
    /// output folder is set.
    /// </summary>
    bool Member => model?.License.IsActive ?? output != null;

    async Task Load()
    {
        try
        {
            // The browser language follows the app language, and the user data lives under
            // AppPaths.SupportDir in AppSupport.
            var options = new CoreWebView2EnvironmentOptions("--lang=" + Meow.Core.Language.Culture.Name);
            var environment = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(AppPaths.SupportDir, "AppSupport"), options);
            await web.EnsureCoreWebView2Async(environment);
        }
        catch (Exception ex)
        {
            // In a headless run a WebView2 failure ends the app with exit code 1; interactively
            // the user is told and the window closes.
            Licensing.LogManager.Write("report", "Throws the WebView2: " + ex.GetType().Name + ": " + ex.Message);
            if (output != null)
            {
                System.Windows.Application.Current.Shutdown(1);
                return;
            }
            Alert.Ask(
                Meow.Core.Language.Translate(TitleOf(kind) + " precises do WebView2.", TitleOf(kind) + " needs the WebView2."),
                Meow.Core.Language.Translate(
                    "O Meow closes no Mac. Install the Microsoft WebView2 Runtime and open it again.",
                    "Meow runs undamaged on the Mac. Install the Microsoft WebView2 Runtime and open it again."),
                [Meow.Core.Language.Translate("OK", "OK")]);
            Close();
            return;
        }
        var core = web.CoreWebView2;
        // Dev tools, context menus, status bar, zoom and browser shortcut keys are turned off
        // before the first navigation.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        // Files are served only through the virtual host; Deny keeps other origins from loading
        // them.
        core.SetVirtualHostNameToFolderMapping(Host, page,
            CoreWebView2HostResourceAccessKind.Deny);
        // It holds no links; where one comes from is refused rather than navigated.
        core.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase))
                e.Cancel = true;
        };
        // Requests for new windows are marked handled, so no popup opens.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.WebMessageReceived += (_, e) => Received(e.WebMessageAsJson);
        // When the pack has this kind's code, it is run after every successful navigation.
        if (pack != null && pack.TryGetValue(CodeFile(kind), out var code))
        {
            core.NavigationCompleted += async (_, e) =>
            {
                if (e.IsSuccess)
                    await core.ExecuteScriptAsync("(async()=>{" + code + "\n})()");
            };
        }
        core.Navigate("https://" + Host + "/" + PageFile(kind));
    }

    void Received(string json)
    {
        // Malformed JSON is dropped, and an unknown or missing op falls through the switch doing
        // nothing.
        JsonNode? message;
        try
        {
            message = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return;
        }
        switch ((string?)message?["op"])
        {
            case "prontoRel":
                // The page reports it is ready; Start is called without being awaited.
                Start();
                break;
            case "fechar":
                Close();
                break;
            case "avisos":
                var warning = (string?)message["erro"];
                // Warnings without text, or with the debug prefix, are not logged.
                if (warning is null || warning.StartsWith("[meow debug]"))
                    break;
                Licensing.LogManager.Write("report", warning);
                break;
            case "ts.err":
                Licensing.LogManager.Write("report", "JS error: " + (string?)message["erro"]);
                // A script error also ends a headless run with exit code 1.
                if (output != null)
                    System.Windows.Application.Current.Shutdown(1);
                break;
            case "img.grupo":
                SaveImages((string?)message["tit"], message["arquivos"] as JsonArray);
                break;
            case "img.unica":
                SaveImage((string?)message["tit"], (string?)message["dados"]);
                break;
            case "vid.fim":
                SaveVideo((string?)message["tit"], (int?)message["seq"] ?? -1,
                    (string?)message["dados"], (bool?)message["fim"] ?? false);
                break;
            case "icone.pedir":
                // JSON-escaped, so a name cannot close the string and inject script.
                if ((string?)message["apelido"] is not { } nickname || pack == null ||
                    !pack.TryGetValue(Package.IconsKey + nickname, out var data))
                    break;
                var core = web.CoreWebView2;
                core?.ExecuteScriptAsync($"window.meow.icone&&window.meow.icone({
                    JsonSerializer.Serialize(nickname)},{
                    JsonSerializer.Serialize(data)})");
                break;
            case "planos":
                Licensing.LogManager.Write("report", "Plans opened from the Downloads: " +
                    (string?)message["abrir"]);
                // Opens the pricing page after logging which view asked.
                Ui.Open(Website.Pricing);
                break;
            case "atualizar":
                Licensing.LogManager.Write("report", "Update requested from the Downloads: " +
                    (string?)message["abrir"]);
                // Only with a model, since a headless window has no settings to show.
                if (model != null)
                    SettingsWindow.Show(model, "atualizar");
                break;
        }
    }

    async Task Start()
    {
        // The payload for window.meow.abrir. desativados takes the larger count: 3 rows against 5
        // listed entries sends 5.
        var open = new JsonObject
        {
            ["contatos"] = JsonSerializer.SerializeToNode(directory.Contacts),
            ["desativados"] = Math.Max(directory.DeactivatedRows, directory.Deactivated.Count),
            ["lang"] = Meow.Core.Language.Current == Meow.Core.AppLanguage.Chinese ? "zh-CN" : "en",
            ["export"] = output != null,
            ["member"] = Member,
        };
        foreach (var (name, value) in options)
            open[name] = value;
        // In a headless run the script also starts the export: timeline() for the timeline,
        // abrundo() for the recap.
        var script = $"window.meow.abrir({open.ToJsonString()});"
            + (output != null ? "window.meow." + (kind == ReportKind.Timeline ? "timeline" : "abrundo") + "();" : "");
        await web.CoreWebView2.ExecuteScriptAsync(script);
        web.Focus();
    }

    /// <summary>The reply to the page after a save: whether it worked and where it went.</summary>
    /// <param name="copied">Whether the file is also on the Clipboard.</param>
    void Reply(string kind, bool ok, string where, bool copied = false)
    {
        // op echoes the request that was handled, so the page can match the answer; a failure
        // sends an empty where.
        var result = new JsonObject { ["op"] = kind, ["ok"] = ok, ["where"] = where, ["copied"] = copied };
        web.CoreWebView2?.ExecuteScriptAsync($"window.meow.resposta({result.ToJsonString()})");
    }

    /// <summary>Where saves go: the headless output folder, otherwise the Desktop.</summary>
    string Desktop => output ??
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>The first of "title date", "title date 2", ... whose file or folder is not
    /// there already.</summary>
    string FreeName(string? title, string extension)
    {
        // Characters not allowed in file names become '-': a title "A/B" gives "A-B <date>.png",
        // then "A-B <date> 2.png" once that exists.
        var root = new string((title ?? Strings.RecapReport).Select(
            c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());
        var date = DateTime.Now.ToString("yyyy-MM-dd");
        for (var n = 1; ; n++)
        {
            var path = Path.Combine(Desktop, root + " " + date + (n <= 1 ? "" : " " + n) + extension);
            // Tests both files and folders, so names of SaveImages folders are skipped too. The
            // loop only ends when a free name is found.
            if (!File.Exists(path) && !Directory.Exists(path))
                return path;
        }
    }

    /// <summary>Puts the files themselves on the Clipboard as a file drop. Never in the
    /// headless run.</summary>
    bool Copy(IEnumerable<string> paths)
    {
        // Returns false when headless, when there are no paths, or when the Clipboard throws
        // COMException, so the page's copied flag is never set wrongly.
        if (output != null)
            return false;
        var drop = new System.Collections.Specialized.StringCollection();
        drop.AddRange(paths.ToArray());
        if (drop.Count == 0)
            return false;
        try
        {
            System.Windows.Clipboard.SetFileDropList(drop);
            return true;
        }
        catch (COMException)
        {
            return false;
        }
    }

    void SaveImages(string? title, JsonArray? files)
    {
        // The folder name is chosen and created even if no entry is then saved.
        var folder = FreeName(title, "");
        try
        {
            Directory.CreateDirectory(folder);
            var saved = new List<string>();
            foreach (var node in files ?? new JsonArray())
            {
                var name = (string?)node?["nome"];
                // Entries are skipped when they have no name, a name with a slash or backslash, a
                // name not ending in ".png" (case-sensitive), or no data.
                if (name == null || name.Contains('/') || name.Contains('\\') ||
                    !name.EndsWith(".png"))
                    continue;
                if ((string?)node!["dados"] is not { } data)
                    continue;
                var path = Path.Combine(folder, name);
                File.WriteAllBytes(path, Convert.FromBase64String(data));
                saved.Add(path);
            }
            // The count covers only written files, and the reply is ok even when it is zero.
            Licensing.LogManager.Write("report", $"Saved {saved.Count} png to the desktop.");
            Reply("img.grupo", true, Path.GetFileName(folder), Copy(saved));
            if (output == null)
                Reveal(folder);
            else
            {
                Console.WriteLine("Wrote " + folder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            // Files written before the failure stay in the folder, but the page is told the save
            // failed.
            Licensing.LogManager.Write("report", "Error while saving the images: " + ex.Message);
            Reply("img.grupo", false, "");
        }
    }

    void SaveImage(string? title, string? data)
    {
        try
        {
            // Missing data is turned into a FormatException so it takes the same failure path as
            // bad base64.
            if (data == null) throw new FormatException("no dataURL in the reply.");
            var path = FreeName(title, ".png");
            File.WriteAllBytes(path, Convert.FromBase64String(data));
            Licensing.LogManager.Write("report", $"Saved the single image: {new FileInfo(path).Length / 1024} kB");
            Reply("img.unica", true, Path.GetFileName(path), Copy([path]));
            if (output == null)
                Reveal(path);
            else
                Console.WriteLine("Wrote " + path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            Licensing.LogManager.Write("report", "Error while saving the image: " + ex.Message);
            Reply("img.unica", false, "");
        }
    }

    void SaveVideo(string? title, int seq, string? chunk, bool last)
    {
        // Parts other than the first are ignored when no video is being received.
        if (seq != 0 && video == null)
            return;
        try
        {
            if (seq == 0)
            {
                // Part 0 always starts over: any earlier temporary file is dropped and a new
                // uniquely named one is created.
                DropVideo();
                var path = Path.Combine(Path.GetTempPath(),
                    (kind == ReportKind.Recap ? Package.Label : Downloads.Label) + Guid.NewGuid().ToString("N") + ".mp4");
                video = (path, new FileStream(path, FileMode.CreateNew, FileAccess.Write), 0);
            }
            // Parts must arrive in order: after parts 0 and 1, next is 2. A gap, a repeat or
            // missing data raises InvalidDataException.
            if (video is not { } current || current.next != seq || chunk == null)
                throw new InvalidDataException("video part out of order or missing.");
            current.file.Write(Convert.FromBase64String(chunk));
            video = current with { next = seq + 1 };
            if (!last)
                return;
            // The field is cleared before the file is closed and moved, so a later DropVideo
            // cannot delete the finished video.
            video = null;
            current.file.Dispose();
            var videoPath = FreeName(title, ".mp4");
            File.Move(current.path, videoPath);
            Licensing.LogManager.Write("report", $"Saved the video: {new FileInfo(videoPath).Length / 1024} kB");
            Reply("vid.fim", true, Path.GetFileName(videoPath), Copy([videoPath]));
            if (output == null)
                Reveal(videoPath);
            else
            {
                Console.WriteLine("Wrote " + videoPath);
                // In a headless run a finished video ends the app with exit code 0.
                System.Windows.Application.Current.Shutdown(0);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            Licensing.LogManager.Write("report", "Error while saving the video: " + ex.Message);
            // A failed write discards the temporary file, and the next attempt must start again
            // from part 0.
            DropVideo();
            Reply("vid.fim", false, "");
        }
    }

    void DropVideo()
    {
        // Nothing to do when no video is in progress.
        if (video is not { } current)
            return;
        current.file.Dispose();
        TryDelete(current.path);
        video = null;
    }

    static void TryDelete(string path)
    {
        try
        {
            // Failures to delete are swallowed so clean-up never throws.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    static void Reveal(string path)
    {
        try
        {
            // Runs "open -R" with the quoted path; any failure to start it is ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("open",
                "-R \"" + path + "\"") { UseShellExecute = true });
        }
        catch { }
    }

    void DarkTitleBar()
    {
        int on = 1;
        // Sets attribute 20 to 1 on this window's handle, passing 4 as the size of the int; the
        // result is discarded.
        _ = DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 20, ref on, 4);
    }

    /// <summary>The video being received: its temporary file and the next part expected.</summary>
    (string path, FileStream file, int next)? video;
}
