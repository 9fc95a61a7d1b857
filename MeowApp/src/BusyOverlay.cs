/*
 * Shows a busy screen over every monitor, and supplies support-mail links and build metadata.
 * BusyOverlay.Show reads each monitor's rectangle and opens one click-through, non-activating,
 * topmost window per monitor with a BusyView inside. It then subscribes to the model so every
 * view's file count follows ScanProgress. Esc is caught as a system hot key on the first window
 * and routed to the caller's callback, and Hide undoes the subscription, the hot key and the
 * windows. BusyView moves the mascot's eyes from CatMotion each rendered frame, Contact builds
 * Gmail and mailto links whose body ends with a version footer, and BuildInfo reads values stamped
 * into assembly metadata.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Meow.Core;

namespace Meow.App;

/// <summary>A borderless, click-through window covering each screen, in the app's dark style.</summary>
public sealed class BusyOverlay
{
    /// <summary>
    /// Win32 style bits and message numbers for the user32 calls below; EscapeId only has to agree
    /// between RegisterHotKey, UnregisterHotKey and the WM_HOTKEY check in EscapeHook.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExLayered = 0x80000;
    private const int WsExNoActivate = 0x08000000;
    private const uint SwpNoActivate = 0x10;
    private const int WmHotKey = 0x0312;
    private const int EscapeId = 0x4D45;
    private const int VkEscape = 0x1B;
    private const uint ModNoRepeat = 0x4000;

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorProc proc, nint data);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// HWND_TOPMOST, so each call to Place also puts the window back at the top of the z-order as
    /// it moves it.
    /// </summary>
    private static readonly nint HwndTopmost = new(-1);

    /// <summary>
    /// Parallel lists filled together in Show, one entry per monitor; a non-empty windows list is
    /// what marks the overlay as open.
    /// </summary>
    private readonly List<Window> windows = [];
    private readonly List<BusyView> views = [];
    /// <summary>
    /// Kept so Hide can unsubscribe Refresh and Refresh can read ScanProgress; null while the
    /// overlay is hidden.
    /// </summary>
    private BotModel? model;
    private Action? escape;
    /// <summary>
    /// Window the Esc hot key was registered on, or 0 when registration did not happen or failed,
    /// so Hide only unregisters a key that exists.
    /// </summary>
    private nint hotKeyWindow;

    /// <summary>
    /// Does nothing when the overlay is already open, so a second call's model and callback are
    /// ignored until Hide runs. Esc handling is set up only when onEscape is non-null.
    /// </summary>
    public void Show(BotModel model, Action? onEscape = null)
    {
        if (windows.Count > 0) return;
        this.model = model;
        escape = onEscape;
        foreach (var screen in Monitors())
        {
            var view = new BusyView();
            // Only the first monitor's window registers the Esc hot key and hook, so one press
            // reaches the callback once.
            var first = windows.Count == 0;
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Focusable = false,
                Topmost = true,
                WindowStartupLocation = WindowStartupLocation.Manual,
                // Off-screen only until Place sets the real geometry.
                Left = -32000, Top = -32000, Width = 10, Height = 10,
                Opacity = 0,
                Content = view
            };
            Ui.Prepare(window);
            // Set after Ui.Prepare so the transparent background is what the window ends up with,
            // letting the view's own dim gradient show.
            window.Background = System.Windows.Media.Brushes.Transparent;
            // The native handle exists only from SourceInitialized on, so style bits, placement
            // and the hot key all wait for this event.
            window.SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(window).Handle;
                // Transparent to clicks, off the Alt+Tab list.
                SetWindowLong(hwnd, GwlExStyle,
                    GetWindowLong(hwnd, GwlExStyle) | WsExTransparent | WsExLayered | WsExNoActivate | WsExToolWindow);
                // Applies the monitor rectangle in physical pixels, replacing the off-screen
                // placeholder geometry set above.
                Place(hwnd, screen);
                // Escape must reach us; everything else stays the target's.
                if (first && escape != null)
                {
                    HwndSource.FromHwnd(hwnd)?.AddHook(EscapeHook);
                    // When registration fails, hotKeyWindow stays 0 and Hide skips unregistering;
                    // the hook stays attached but gets no Esc hot-key messages, and EscapeHeld can
                    // still read the key.
                    if (RegisterHotKey(hwnd, EscapeId, ModNoRepeat, VkEscape)) hotKeyWindow = hwnd;
                }
            };
            // After a DPI change, the monitor rectangle is applied again. The call is queued on
            // the dispatcher, so it runs after the event handler returns rather than inside it.
            window.DpiChanged += (_, _) =>
                window.Dispatcher.BeginInvoke(new Action(() => Place(new WindowInteropHelper(window).Handle, screen)));
            // The window starts at opacity 0, so it fades in over 350 ms instead of appearing at
            // once.
            window.Show();
            window.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(350)));
            windows.Add(window);
            views.Add(view);
        }
        // Subscribed only after every window exists; the immediate Refresh fills each view with
        // the current count before any Changed event arrives.
        model.Changed += Refresh;
        Refresh();
    }

    /// <summary>
    /// Can be called while hidden, since each step then finds nothing to undo. The lists are
    /// cleared at once, so a new Show can open fresh windows while the old ones are still fading.
    /// Each old window closes only when its own 250 ms fade completes.
    /// </summary>
    public void Hide()
    {
        if (model != null) model.Changed -= Refresh;
        model = null;
        if (hotKeyWindow != 0) UnregisterHotKey(hotKeyWindow, EscapeId);
        hotKeyWindow = 0;
        escape = null;
        foreach (var window in windows)
        {
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
            // Each lambda captures its own window, because a C# foreach variable is fresh on every
            // iteration.
            fade.Completed += (_, _) => window.Close();
            window.BeginAnimation(UIElement.OpacityProperty, fade);
        }
        windows.Clear();
        views.Clear();
    }

    /// <summary>
    /// Claims only WM_HOTKEY with EscapeId; every other message passes through with handled left
    /// false and a result of 0.
    /// </summary>
    private nint EscapeHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WmHotKey || wParam.ToInt32() != EscapeId) return 0;
        handled = true;
        escape?.Invoke();
        return 0;
    }

    /// <summary>True while Esc is physically held, even when another window holds the hot key.</summary>
    public static bool EscapeHeld() => (GetAsyncKeyState(VkEscape) & 0x8000) != 0;

    /// <summary>
    /// Runs on every model Changed event and pushes ScanProgress into each view; a null, zero or
    /// negative value makes the view show its preparing text.
    /// </summary>
    private void Refresh()
    {
        foreach (var view in views) view.Count = model?.ScanProgress;
    }

    /// <summary>
    /// Turns the Win32 left/top/right/bottom rectangle into the x, y, width and height that
    /// SetWindowPos takes. For example, a monitor at 1920,0,3840,1080 gives width 1920 and height
    /// 1080. SWP_NOACTIVATE leaves keyboard focus where it was.
    /// </summary>
    private static void Place(nint hwnd, Rect32 r)
    {
        SetWindowPos(hwnd, HwndTopmost, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, SwpNoActivate);
    }

    /// <summary>
    /// Must keep the Win32 RECT field order (left, top, right, bottom), because the native callback
    /// fills it by reference in that layout.
    /// </summary>
    private struct Rect32
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// Callback shape for EnumDisplayMonitors; returning true asks for the next monitor.
    /// </summary>
    private delegate bool MonitorProc(nint monitor, nint hdc, ref Rect32 rect, nint data);

    /// <summary>
    /// With a null device context and no clip, every monitor is listed, with its rectangle in
    /// virtual-screen coordinates. The callback runs synchronously inside EnumDisplayMonitors, so
    /// the list is complete when the call returns.
    /// </summary>
    private static List<Rect32> Monitors()
    {
        var list = new List<Rect32>();
        EnumDisplayMonitors(0, 0, (nint _, nint _, ref Rect32 r, nint _) =>
        {
            list.Add(r);
            return true;
        }, 0);
        return list;
    }
}

/// <summary>The busy screen's content.</summary>
public sealed class BusyView : System.Windows.Controls.Grid
{
    /// <summary>
    /// LeftHalf is parsed as the white shape and RightHalf as the accent-coloured one; both are
    /// drawn around (0,0) and moved by the same OriginX/OriginY offset.
    /// </summary>
    private const string LeftHalf = "M0.00 -310.00 C-19.64 -310.00 -39.28 -308.81 -58.71 -306.43 C-78.14 -304.06 -97.35 -300.50 -116.14 -295.80 L-193.59 -418.43 C-202.43 -432.43 -218.68 -439.93 -235.07 -437.57 C-251.46 -435.22 -264.94 -423.45 -269.49 -407.53 L-346.10 -139.11 C-355.98 -123.27 -364.22 -106.65 -370.64 -89.49 C-377.06 -72.33 -381.65 -54.63 -384.30 -36.69 C-386.95 -18.76 -387.65 -0.60 -386.39 17.46 C-385.13 35.51 -381.90 53.46 -376.80 70.96 C-371.69 88.47 -364.71 105.54 -356.02 121.90 C-347.33 138.26 -336.93 153.92 -325.04 168.67 C-313.14 183.42 -299.74 197.27 -285.07 210.04 C-270.40 222.82 -254.45 234.54 -237.47 245.08 C-220.49 255.62 -202.47 264.98 -183.66 273.06 C-164.85 281.15 -145.25 287.97 -125.11 293.45 C-104.97 298.93 -84.30 303.07 -63.36 305.84 C-42.42 308.61 -21.21 310.00 -0.00 310.00 L0.00 306.00 L6.00 306.00 L6.00 -306.00 L0.00 -306.00 Z";
    private const string RightHalf = "M0.00 310.00 C21.21 310.00 42.42 308.61 63.36 305.84 C84.30 303.07 104.97 298.93 125.11 293.45 C145.25 287.97 164.85 281.15 183.66 273.06 C202.47 264.98 220.49 255.62 237.47 245.08 C254.45 234.54 270.40 222.82 285.07 210.04 C299.74 197.27 313.14 183.42 325.04 168.67 C336.93 153.92 347.33 138.26 356.02 121.90 C364.71 105.54 371.69 88.47 376.80 70.96 C381.90 53.46 385.13 35.51 386.39 17.46 C387.65 -0.60 386.95 -18.76 384.30 -36.69 C381.65 -54.63 377.06 -72.33 370.64 -89.49 C364.22 -106.65 355.98 -123.27 346.10 -139.11 L269.49 -407.53 C264.94 -423.45 251.46 -435.22 235.07 -437.57 C218.68 -439.93 202.43 -432.43 193.59 -418.43 L116.14 -295.80 C97.35 -300.50 78.14 -304.06 58.71 -306.43 C39.28 -308.81 19.64 -310.00 -0.00 -310.00 Z";
    /// <summary>
    /// Eyes use path units: each is 72 wide (2 × EyeRadius), and EyeCentres are offsets from the
    /// path origin.
    /// </summary>
    private const double EyeRadius = 36;
    /// <summary>
    /// Shifts path coordinates into the 776 × 750 canvas; for example, the left eye centre (-128,
    /// 28) lands at canvas point (260, 468).
    /// </summary>
    private const double OriginX = 388;
    private const double OriginY = 440;

    private static readonly System.Windows.Point[] EyeCentres =
    [
        new(-128, 28),
        new(128, 28)
    ];

    private readonly Ellipse[] eyes = [new(), new()];
    private readonly System.Windows.Controls.TextBlock countText;
    private readonly System.Diagnostics.Stopwatch clock = new();
    /// <summary>
    /// Read once per view: when Windows has client-area animation turned off, CatMotion receives
    /// still = true on every frame.
    /// </summary>
    private readonly bool still = !SystemParameters.ClientAreaAnimation;
    /// <summary>
    /// Guards Start and Stop so the Rendering handler is never added or removed twice.
    /// </summary>
    private bool running;
    private int? count;

    /// <param name="time">Seconds into the eye motion to show, fixed; null runs the animation.</param>
    public BusyView(double? time = null)
    {
        // Dims the screen more at the centre (alpha 204) than at the edges (alpha 148), because
        // the first colour is the gradient's centre.
        Background = new RadialGradientBrush(System.Windows.Media.Color.FromArgb(204, 0, 0, 0), System.Windows.Media.Color.FromArgb(148, 0, 0, 0))
        {
            RadiusX = 0.7,
            RadiusY = 0.7
        };

        // Canvas sized to the mascot's path extent; the Viewbox below scales it uniformly to 168
        // wide, so every position inside stays in path units.
        var mark = new System.Windows.Controls.Canvas { Width = 776, Height = 750, ClipToBounds = false };
        var offset = new TranslateTransform(OriginX, OriginY);
        // Children draw in the order added: the white shape first, the accent shape over it, then
        // the eyes on top.
        mark.Children.Add(new Path { Data = Geometry.Parse(LeftHalf), Fill = System.Windows.Media.Brushes.White, RenderTransform = offset });
        mark.Children.Add(new Path { Data = Geometry.Parse(RightHalf), Fill = new SolidColorBrush(Brand.AccentColor), RenderTransform = offset });

        foreach (var eye in eyes)
        {
            // Only the width is fixed; Place sets the height on every pose so the eye can narrow
            // vertically.
            eye.Width = 72;
            eye.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 17, 17));
            mark.Children.Add(eye);
        }

        var face = new System.Windows.Controls.Viewbox { Width = 168, Stretch = System.Windows.Media.Stretch.Uniform, Child = mark };

        var title = new System.Windows.Controls.TextBlock
        {
            Text = Meow.Core.Language.Translate(Strs.Checking, Strs.PreparingScan),
            FontSize = TextSize.Display,
            FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 34, 0, 0)
        };

        // Its text is never set here; the Count setter fills it.
        countText = new System.Windows.Controls.TextBlock
        {
            FontSize = TextSize.Body,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(184, 255, 255, 255)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        };

        var note = new System.Windows.Controls.TextBlock
        {
            Text = Meow.Core.Language.Translate(Strs.ScanNote, Strs.ScanNoteZh),
            FontSize = TextSize.Body,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(153, 255, 255, 255)),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = System.Windows.TextAlignment.Center,
            MaxWidth = 440,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 22, 0, 0)
        };

        // Keycap-style box around the word Esc, placed between the two halves of the cancel hint.
        var escTo = new System.Windows.Controls.Border
        {
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(140, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(7, 1, 7, 2),
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new System.Windows.Controls.TextBlock
            {
                Text = "Esc",
                FontSize = TextSize.Note,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(153, 255, 255, 255))
            }
        };
        var escLine = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                new System.Windows.Controls.TextBlock { Text = Meow.Core.Language.Translate(Strs.PressToCancel, Strs.PressToCancelZh), FontSize = TextSize.Body, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(153, 255, 255, 255)), VerticalAlignment = VerticalAlignment.Center },
                escTo,
                new System.Windows.Controls.TextBlock { Text = Meow.Core.Language.Translate(Strs.Restart, Strs.RestartZh), FontSize = TextSize.Body, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(153, 255, 255, 255)), VerticalAlignment = VerticalAlignment.Center }
            }
        };

        Children.Add(new System.Windows.Controls.StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { face, title, countText, note, escLine }
        });

        // Running the setter once puts the preparing text into countText before the view is first
        // shown.
        Count = null;
        // Sets an initial pose, so a view with a fixed time shows that moment and an animated view
        // has its eyes placed before the first frame.
        Place(CatMotion.At(time ?? 0, still));

        // A fixed time stops here and never hooks Loaded or Unloaded, so that view stays still.
        if (time != null) return;
        // The frame handler lives only while the view is in a loaded tree; Unloaded detaches it
        // from the static Rendering event, so closed windows stop being updated.
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
    }

    /// <summary>
    /// Null, zero or negative shows the preparing text; for example, 42 shows "42 files so far" in
    /// English.
    /// </summary>
    public int? Count
    {
        get => count;
        set
        {
            count = value;
            countText.Text = value is > 0 ? Meow.Core.Language.Translate($"{value} files so far", $"已处理 {value} 个文件") : Meow.Core.Language.Translate(Strs.Preparing, Strs.PreparingZh);
        }
    }

    /// <summary>
    /// Moves both eyes by the same Dx/Dy and scales their height by Open, re-centring vertically so
    /// each eye narrows about its own centre. For example, with Open 0.5 the height is 36, and the
    /// left eye sits at left 224 + Dx and top 450 + Dy.
    /// </summary>
    private void Place(CatMotion.Eyes e)
    {
        for (var i = 0; i < eyes.Length; i++)
        {
            var open = EyeRadius * 2 * e.Open;
            eyes[i].Height = open;
            System.Windows.Controls.Canvas.SetLeft(eyes[i], OriginX + EyeCentres[i].X + e.Dx - EyeRadius);
            System.Windows.Controls.Canvas.SetTop(eyes[i], OriginY + EyeCentres[i].Y + e.Dy - open / 2);
        }
    }

    /// <summary>
    /// Restarting the stopwatch makes the motion begin at 0 seconds each time the view is loaded.
    /// </summary>
    private void Start()
    {
        if (running) return;
        running = true;
        clock.Restart();
        CompositionTarget.Rendering += Tick;
    }

    private void Stop()
    {
        if (!running) return;
        running = false;
        CompositionTarget.Rendering -= Tick;
    }

    /// <summary>
    /// Runs once per WPF frame; the pose comes from elapsed seconds rather than a frame count, so
    /// the motion's speed does not depend on frame rate.
    /// </summary>
    private void Tick(object? sender, EventArgs e) => Place(CatMotion.At(clock.Elapsed.TotalSeconds, still));
}

/// <summary>What actually gets sent when someone reports a problem.</summary>
public static class Contact
{
    /// <summary>
    /// Recipient and subject shared by both the Gmail and the mailto link.
    /// </summary>
    public const string Email = "support@meow.example";
    public const string Subject = "Meow feedback";

    /// <summary>Just the version (no commit, no arch), for telling updates apart.</summary>
    public static string AppVersion
    {
        // Keeps the informational version up to the first '+'; for example, "1.4.2+abc123" becomes
        // "1.4.2", and a value with no '+' is kept whole. Without the attribute the result is
        // "dev".
        get
        {
            var info = System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion;
            return info?.Split('+')[0] ?? "dev";
        }
    }

    public static string Footer
    {
        get
        {
            // Build number is the assembly version's fourth part (Revision), or 0 when the
            // assembly has no version.
            int build = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.Revision ?? 0;
            var os = Environment.OSVersion.Version;
            // Windows 11 still reports major version 10, so build 22000 and up is what tells it
            // apart; for example, 10.0.22631 gives "Windows 11 10.0.22631".
            string family = os.Build >= 22000 ? "Windows 11" : "Windows";
            return $"— Meow {AppVersion} (build {build}) on {family} {os.Major}.{os.Minor}.{os.Build}";
        }
    }

    /// <summary>
    /// Only values are percent-encoded, with EscapeDataString, so line breaks in a body become %0A;
    /// keys go in as they are and must not need encoding.
    /// </summary>
    private static string Query(params (string Key, string Value)[] items) =>
        string.Join("&", items.Select(i => i.Key + "=" + Uri.EscapeDataString(i.Value)));

    /// <summary>The message, as opened in mail: to, subject and body, with the version footer, pre-filled.</summary>
    public static string Gmail => GmailWith(null);

    public static string MailTo => MailToWith(null);

    /// <summary>
    /// Adds only the diagnostics file's name, not its folder, after a blank line; with no zip the
    /// body is just the footer.
    /// </summary>
    private static string Hint(string? zip) =>
        zip == null
            ? ""
            : "\n\n" + Language.Translate(
                "I saved a diagnostics file to my computer: " + System.IO.Path.GetFileName(zip) + ". Please attach it if you can. If my antivirus stopped that file, rename it to something.txt first and attach that.",
                "我已在电脑上保存了一个诊断文件：" + System.IO.Path.GetFileName(zip) + "。如果可以，请把它作为附件发送。如果杀毒软件拦下了这个文件，请先把它改名为 something.txt 再附上。");

    /// <summary>
    /// Opens Gmail's web compose form, where to, su and body are the recipient, subject and body
    /// fields.
    /// </summary>
    public static string GmailWith(string? zip) => "https://mail.google.com/mail/?view=cm&fs=1&" + Query(
        ("to", Email),
        ("su", Subject),
        ("body", Hint(zip) + Footer));

    /// <summary>A mailto link with the same subject and body.</summary>
    public static string MailToWith(string? zip) => $"mailto:{Email}?" + Query(
        ("subject", Subject),
        ("body", Hint(zip) + Footer));

    /// <summary>Copies the address, for pasting into a message by hand.</summary>
    public static void Copy() => Ui.Copy(Email);
}

/// <summary>Where the build and the website come from, as compiled into the assembly's metadata.</summary>
public static class BuildInfo
{
    /// <summary>
    /// Returns the first metadata entry with the key, trimmed. An absent entry or an empty value
    /// gives null, so the defaults below apply. A value of only spaces passes the length test and
    /// trims to an empty string.
    /// </summary>
    private static string? Metadata(string key) => typeof(BuildInfo).Assembly
        .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } v ? v.Trim() : null;

    /// <summary>When the build was made, as recorded by the build.</summary>
    public static string? Date => Metadata("MeowBuildDate");

    /// <summary>
    /// Comma-separated fallback list, used when the build sets no value.
    /// </summary>
    public static string LicenseServers => Metadata("MeowLicenseServers") ?? "https://license.meow.example, https://license-2.meow.example";

    public static string Website => Metadata("MeowWebsite") ?? "https://app.meow.example";

    /// <summary>
    /// Null when the build recorded no hash, which makes CoreIntegrity skip its comparison.
    /// </summary>
    public static string? CoreHash => Metadata("MeowCoreHash");
}
