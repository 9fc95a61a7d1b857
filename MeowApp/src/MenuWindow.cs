/*
 * Builds and drives the tray card: a borderless, topmost, transparent window whose layout is
 * created once in the constructor and whose contents are redrawn by Render each time the model
 * raises Changed or the card is shown. Render rereads the activity log only when its stamp moves,
 * then rebuilds the status line, the problem list, the recap nudge, today's summary, the timeline
 * and the left toolbar cell from the model. ShowNear lays the card out while invisible, places it
 * beside the taskbar in logical units, then activates it and starts a four-second recheck timer.
 * HideMenu stops that timer and records the close time, so a tray tap can tell closing from
 * reopening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Meow.Core;
using Point = System.Drawing.Point;
using Screen = System.Windows.Forms.Screen;

namespace Meow.App;

/// <summary>The tray pop-up: status, what needs attention, the recap, today's activity, then the toolbox.
/// It changes height with its content but not its width.</summary>
public sealed class MenuWindow : Window
{
    /// <summary>
    /// The card's inner width. The window adds the shadow margin on both sides, so it is 340 + 2 ×
    /// 12 = 364 units wide, and only the height follows the content.
    /// </summary>
    private const double ContentWidth = 340;

    // The outer edge of the card from its frame, used for every padding and every full-width divider.
    private const double Shadow = 12;

    private readonly BotModel model;
    /// <summary>
    /// The log's (size, last write) pair as of the last read. Render compares it with
    /// ActivityLog.Stamp and rereads only when the two differ.
    /// </summary>
    private (long, DateTime) stamp;
    /// <summary>
    /// Set only by HideMenu and read only by JustClosed.
    /// </summary>
    private DateTime hiddenAt;
    private readonly Image logo = new() { Width = 30, Height = 30 };
    private readonly TextBlock status = Ui.Text(Meow.rr.aec.B(), TextSize.Note, wrap: true);
    /// <summary>
    /// These controls start with placeholder instances and are replaced in Build, which the
    /// constructor calls before Render, so the fields are never null when used.
    /// </summary>
    private CheckBox toggle = new();
    private StackPanel attention = new();
    private StackPanel recap = new();
    private TextBlock summary = new();
    private StackPanel timeline = new();
    private Button liveCell = new();
    private Button more = new();
    /// <summary>
    /// StaysOpen is false, so a click outside closes it. Its Closed handler in the constructor then
    /// decides whether the whole card closes too.
    /// </summary>
    private readonly Popup contact = new() { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Top };
    /// <summary>
    /// Runs only while the card is on screen: ShowNear starts it, and HideMenu and the Closed
    /// handler stop it.
    /// </summary>
    private readonly DispatcherTimer recheck = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// The cached log entries, replaced whenever the stamp changes. RenderSummary counts them and
    /// RenderTimeline lists them.
    /// </summary>
    private List<ActivityLog.Entry> entries = new();

    public MenuWindow(BotModel model)
    {
        this.model = model;
        Ui.Prepare(this);
        Title = Meow.rr.aec.Fw();
        // No chrome at all:  the card is the window, and Deactivated closes it when the click lands elsewhere.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.Height;
        Width = ContentWidth + (Shadow * 2);
        ShowActivated = true;

        // Build has to come first, because the handlers below and the first Render all touch the
        // controls it creates.
        Build();
        contact.Closed += (_, _) =>
        {
            if (!IsActive) { HideMenu(); }
        };    // a click into the card, not off it
        contact.HorizontalOffset = -228;
        // The model holds this handler, and with it the window, until the Closed handler removes
        // it.
        model.Changed += Render;
        recheck.Tick += async (_, _) => await model.RefreshChecks();
        // While the contact popup is open, focus leaving the card must not close it. The popup's
        // own Closed handler takes over that decision.
        Deactivated += (_, _) => { if (!contact.IsOpen) { HideMenu(); } };

        KeyDown += (_, e) => { if (e.Key == Key.Escape) { HideMenu(); } };
        Closed += (_, _) =>
        {
            model.Changed -= Render;
            recheck.Stop();
        };
        // Fills the card once so it has content before it is first shown.
        Render();
    }

    private void Build()
    {
        toggle = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        attention = new StackPanel { Margin = new Thickness(Shadow, Shadow, Shadow, 0) };
        recap = new StackPanel { Margin = new Thickness(Shadow, Shadow, Shadow, 0) };
        summary = new TextBlock { FontSize = TextSize.Body, TextWrapping = TextWrapping.Wrap, LineHeight = 20, Margin = new Thickness(16, Shadow, 16, 6) };
        timeline = new StackPanel { Margin = new Thickness(8, 0, 8, 8) };
        liveCell = new Button { Style = Ui.StyleOf("IconCell") };
        more = new Button { Style = Ui.StyleOf("IconCell") };

        // The header and the toolbar are docked to the top and bottom, each with its own
        // full-width divider toward the middle.
        var top = Ui.Stack(0, Header(), Ui.Divider());
        DockPanel.SetDock(top, Dock.Top);
        var bottom = Ui.Stack(0, Ui.Divider(), Bar());
        DockPanel.SetDock(bottom, Dock.Bottom);

        // A DockPanel gives the remaining space to its last, undocked child, so the middle stack
        // sits between the header and the toolbar.
        var stack = new DockPanel
        {
            Children =
            {
                top,
                bottom,
                Ui.Stack(0, attention, recap, summary, TimelineHeader(), timeline),
            },
        };

        // The margin of one Shadow inside the transparent window leaves room for the drop shadow
        // to be painted around the rounded card.
        Content = new Border
        {
            Margin = new Thickness(Shadow),
            Background = Ui.Res("SurfaceElevated"), BorderBrush = Ui.Res("Separator"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Direction = 270, Opacity = 0.18 },
            Child = stack,
        };
    }

    /// <summary>The click that closed the card was on the tray icon:  that tap means close, not close and reopen.</summary>
    public bool JustClosed => DateTime.Now - hiddenAt < TimeSpan.FromMilliseconds(350);

    /// <summary>Hide and remember the time, so the tap that closed us is not also judged to be the one that reopens us.</summary>
    private void HideMenu()
    {
        // HideMenu can be reached twice for one close, from Deactivated and from the popup's
        // Closed. Once hidden, this return keeps hiddenAt from moving again.
        if (!IsVisible) { return; }
        hiddenAt = DateTime.Now;
        // Closes the contact popup so it does not stay up after the card is gone.
        contact.IsOpen = false;
        recheck.Stop();
        Hide();
    }

    /// <summary>Show the card above the cursor, clamped into a work area. The window is per-monitor DPI-aware, so its
    /// logical size and the screens' physical bounds are different coordinate systems and are converted between.</summary>
    public void ShowNear(Point cursor)
    {
        // Resetting the stamp makes the Render below reread the log whenever the current stamp is
        // anything but the default pair.
        stamp = default;
        Render();
        // Render() above is what gives the card its real height, so it is placed after the first layout, not
        // before.  Shown at zero opacity so no frame is painted until ActualHeight is correct.
        Opacity = 0;
        Show();
        UpdateLayout();

        // Screen bounds come in physical pixels and Left/Top take device-independent units, so
        // every screen edge is divided by this monitor's scale.
        var dpi = VisualTreeHelper.GetDpi(this);
        var monitor = Screen.FromPoint(cursor);
        var work = monitor.WorkingArea;
        var bounds = monitor.Bounds;
        var scaleX = dpi.DpiScaleX;
        var scaleY = dpi.DpiScaleY;
        double width = ActualWidth;
        double height = ActualHeight;
        // For example, at 150% scaling a work-area bottom of 1040 px becomes 693.3 units.
        double workLeft = work.Left / scaleX;
        double workTop = work.Top / scaleY;
        double workRight = work.Right / scaleX;
        double workBottom = work.Bottom / scaleY;

        // By default the card is centred horizontally on the cursor.
        var left = cursor.X / scaleX - width / 2;
        // Work area is by default above the taskbar
        double top = workBottom - height;

        // The side where the work area is smaller than the screen is where the taskbar sits.
        if (work.Top > bounds.Top) { top = workTop; }
        else if (work.Left > bounds.Left)
        {
            // With the taskbar on the left, the card sits against its edge and is centred
            // vertically on the cursor instead.
            left = workLeft;
            top = cursor.Y / scaleY - height / 2;
        }
        else if (work.Right < bounds.Right)
        {
            // With the taskbar on the right, the card's right edge meets the work area.
            left = workRight - width;
            top = cursor.Y / scaleY - height / 2;
        }

        // Clamping keeps the whole card inside the work area. With a work area from 0 to 1280 and
        // a width of 364, a cursor at x 1250 gives 1250 − 182 = 1068, which is limited to 1280 −
        // 364 = 916.
        Left = Math.Max(workLeft, Math.Min(left, workRight - width));
        Top = Math.Max(workTop, Math.Min(top, workBottom - height));

        // Position and size are now final, so the card becomes visible.
        Opacity = 1;
        Activate();    // this is what gives it the keyboard and Deactivated
        // Rechecks start only after the card is on screen, with one refresh requested right away.
        recheck.Start();
        model.RefreshChecks();
    }

    /// <summary>The checkbox and the line beside it.  The checkbox reflects whether the service runs, not a preference you set here.</summary>
    private UIElement Header()
    {
        toggle.Style = Ui.StyleOf("Check");
        AutomationProperties.SetName(toggle, Meow.Core.Language.Translate(Meow.rr.aec.cI(), Meow.rr.aec.ci()));
        // By the time Click fires, WPF has already flipped IsChecked, so checked means a request
        // to start. Render then sets IsChecked back from model.IsRunning, so the box follows the
        // service rather than the click.
        toggle.Click += (_, _) =>
        {
            if (toggle.IsChecked == true) { model.Start(true); }
            else { model.Stop(); }
        };

        // The wordmark sits above the status line, and the logo sits beside both.
        var text = Ui.Stack(1, Brand.WordmarkImage(), status);
        var row = Ui.Leading(Ui.Beside(logo, text), toggle);
        row.Margin = new Thickness(16, Shadow, 16, Shadow);
        return row;
    }

    /// <summary>What the line under the Meow says.  As in the 3.8 tray this is one sentence that can wrap to two:
    /// the time it was last checked is appended rather than set on a second line.</summary>
    public static string StatusText(BotModel model)
    {
        // Each status has its own phrase. WaitingForWindow and Failing prefer the model's own text
        // when it is not null. Any other status says whether Meow is sending or watching, and the
        // last tick time is added when LastTick has a value.
        return model.Status switch
        {
            BotModel.BotStatus.Stopped => Meow.Core.Language.Translate(Meow.rr.aec.FZ(), Meow.rr.aec.Fz()),
            BotModel.BotStatus.Starting => Meow.Core.Language.Translate(Meow.rr.aec.cJ(), Meow.rr.aec.cj()),
            BotModel.BotStatus.WaitingForIdle => Meow.Core.Language.Translate(Meow.rr.aec.fA(), Meow.rr.aec.fa()),
            BotModel.BotStatus.WaitingForWindow => model.WaitingText ?? Meow.Core.Language.Translate(Meow.rr.aec.fB(), Meow.rr.aec.ab()),
            BotModel.BotStatus.Failing => model.LastError ?? Meow.Core.Language.Translate(Meow.rr.aec.fb(), Meow.rr.aec.fC()),
            _ => (Sending(model) ? Meow.Core.Language.Translate(Meow.rr.aec.fe(), Meow.rr.aec.fF()) : model.Settings.Live ? Meow.Core.Language.Translate(Meow.rr.aec.fd(), Meow.rr.aec.fE()) : Meow.Core.Language.Translate(Meow.rr.aec.fc(), Meow.rr.aec.fD()))
                + (model.LastTick is { } at ? Meow.Core.Language.Translate(Meow.rr.aec.ff(), Meow.rr.aec.fG()) + Ui.ShortTime(at) : Meow.rr.aec.B()),
        };
    }

    /// <summary>The switch on the toolbox is confirmed once per session:  the first time we still ask,
    /// in case they just played with the button.</summary>
    private static bool sendConfirmed;

    /// <summary>
    /// Live alone is not enough. When the license refuses, the card shows watching, and Problems
    /// adds a license row instead.
    /// </summary>
    private static bool Sending(BotModel model) => model.Settings.Live && model.License.IsActive;

    /// <summary>
    /// Rows are added in a fixed order, and that order matters: when something is required, the
    /// switch's tooltip tells the user to fix the first one listed.
    /// </summary>
    private List<Problem> Problems()
    {
        var items = new List<Problem>();
        if (model.NewAccount)
        {
            // This row is not required, so it never disables the start switch. Its button hides
            // the card and opens setup.
            items.Add(new Problem(Meow.Core.Language.Translate(Meow.rr.aec.fg(), Meow.rr.aec.fH()), Meow.Core.Language.Translate(Meow.rr.aec.fh(), Meow.rr.aec.fI()), Meow.Core.Language.Translate(Meow.rr.aec.fi(), Meow.rr.aec.fJ()), Required: false,
                () => { HideMenu(); SetupWindow.Show(model); }));
        }
        // A reported WeChat problem is required, so it blocks starting until it is cleared. The
        // model's own text is used as the explanation.
        if (model.WeChatProblem is { } problem) { items.Add(new Problem(Meow.Core.Language.Translate(Meow.rr.aec.Dn(), Meow.rr.aec.fj()), problem, Meow.Core.Language.Translate(Meow.rr.aec.fi(), Meow.rr.aec.fK()), Required: true, () => { HideMenu(); SetupWindow.Show(model); })); }
        if (!model.HasWeChatFiles)
        {
            // This row's button only asks the model to recheck. The returned task is discarded,
            // and the next Changed redraws the card.
            items.Add(new Problem(Meow.Core.Language.Translate(Meow.rr.aec.fk(), Meow.rr.aec.fL()), Meow.Core.Language.Translate(Meow.rr.aec.fl(), Meow.rr.aec.fM()), Meow.Core.Language.Translate(Meow.rr.aec.fm(), Meow.rr.aec.fN()), Required: false,
                () => _ = model.RefreshChecks()));
        }
        // Any service state other than Running is required, with the model's ServiceText as the
        // reason, and its fix opens Settings.
        if (model.ServiceState != Meow.Core.ReplyService.State.Running)
        {
            items.Add(new Problem(Meow.Core.Language.Translate(Meow.rr.aec.j(), Meow.rr.aec.J()), model.ServiceText,
                Meow.Core.Language.Translate(Meow.rr.aec.fn(), Meow.rr.aec.fJ()), Required: true, ShowSettings));
        }
        // The fix label shows whether a compatibility check is already running.
        string fixText = model.CompatibilityChecking ? Meow.Core.Language.Translate(Meow.rr.aec.fP(), Meow.rr.aec.fp()) : Meow.Core.Language.Translate(Meow.rr.aec.fO(), Meow.rr.aec.fo());
        // Only a check that exists and failed adds a row. A null Compatibility adds nothing here.
        if (model.Compatibility is { Passed: false } check)
        {
            // The true passed by position is Required, so an unsupported WeChat version also
            // blocks the switch. The button reruns the compatibility check.
            items.Add(new Problem(Meow.Core.Language.Translate(Meow.rr.aec.fQ(), Meow.rr.aec.fq()), Meow.Core.Language.Translate("WeChat " + check.Version + " is not supported", "WeChat " + check.Version + Meow.rr.aec.Dp()) + check.ProblemSummary, fixText, true,
                () => model.CheckCompatibility(false)));
        }

        if (model.Updates.Available is { } update)
        {
            var updates = model.Updates;
            var compatVersion = model.Compatibility?.Version ?? Meow.rr.aec.B();
            // The reason line is chosen in this order. While the updater is busy, it shows the
            // updater's own status. Otherwise, if a WeChat version is known, the update supports
            // it, and compatibility is not verified, it says the update is needed for that
            // version. Failing both, it shows the first line of the release details, so "Faster
            // replies\nFixes" becomes "Faster replies".
            string why = updates.Busy ? updates.StatusText
                : compatVersion.Length > 0 && updates.Supports(compatVersion) && model.Compatibility?.Verified != true
                    ? Meow.Core.Language.Translate("To work with WeChat " + compatVersion, Meow.rr.aec.fS() + compatVersion)
                    : update.Details.Split('\n')[0];
            // The button hides the card before the updater asks for confirmation.
            items.Add(new Problem(Meow.Core.Language.Translate("Version " + update.Version + " is available", Meow.rr.aec.ft() + update.Version), why,
                updates.Busy ? Meow.Core.Language.Translate("Installing", Meow.rr.aec.fv()) : Meow.Core.Language.Translate("Review and install", Meow.rr.aec.fu()), Required: false,
                () => { HideMenu(); updates.ConfirmAndInstall(); }));
        }

        // Sending is switched on but the license refuses. The fix label depends on whether a
        // license is still pending, and the button opens the license settings.
        if (model.Settings.Live && !model.License.IsActive)
        {
            items.Add(new Problem(Meow.Core.Language.Translate(Meow.rr.aec.fW(), Meow.rr.aec.fw()), model.License.Summary, model.License.ServerUrl is null ? Meow.Core.Language.Translate(Meow.rr.aec.fY(), Meow.rr.aec.fy()) : Meow.Core.Language.Translate(Meow.rr.aec.fX(), Meow.rr.aec.fx()),
                Required: false, ShowLicense));
        }
        return items;
    }

    /// <summary>
    /// Id is the title text the row shows. Required is what decides the blocked heading, the red
    /// icon, and whether the start switch is disabled.
    /// </summary>
    private sealed record Problem(string Id, string Why, string Fix, bool Required, Action Action);

    /// <summary>Everything that needs attention, in one vertical list under a heading that says whether something
    /// has to be done before the switch works at all.</summary>
    private void RenderAttention(List<Problem> problems, bool blocked)
    {
        // Cleared and collapsed when there are no problems, so the section's top margin leaves no
        // gap.
        attention.Children.Clear();
        attention.Visibility = problems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (problems.Count == 0) { return; }

        var rows = new StackPanel();
        // The heading has three forms: blocked while running, blocked while stopped, and nothing
        // blocking.
        rows.Children.Add(Ui.Text(blocked
            ? (model.IsRunning ? Meow.Core.Language.Translate(Meow.rr.aec.GB(), Meow.rr.aec.Gb()) : Meow.Core.Language.Translate(Meow.rr.aec.GA(), Meow.rr.aec.Ga()))
            : Meow.Core.Language.Translate(Meow.rr.aec.fZ(), Meow.rr.aec.fz()), Shadow, weight: FontWeights.SemiBold, color: Ui.Res("TextSecondary"), wrap: false));

        foreach (var item in problems)
        {
            // Required rows get a different glyph and the coloured brush, and the others use the
            // secondary text colour. The fixed width keeps both kinds of row aligned.
            var icon = Ui.Icon(item.Required ? "" : "", Shadow, item.Required ? Ui.Res(Meow.rr.aec.eV()) : Ui.Res("TextSecondary"));
            icon.Width = 14;
            var text = Ui.Stack(1, Ui.Text(item.Id, TextSize.Body, FontWeights.Medium, wrap: true), Ui.Secondary(item.Why, Shadow, true));
            // The button's style follows Required as well, so the blocking fixes stand out from
            // the optional ones.
            var fix = Ui.Btn(item.Fix, item.Action, item.Required ? Meow.rr.aec.Gd() : Meow.rr.aec.GD(), true);
            var row = Ui.Leading(Ui.Beside(icon, text), fix);
            row.Margin = new Thickness(0, 10, 0, 0);
            rows.Children.Add(row);
        }

        // A card of its own, edge-to-edge to the menu's own padding, so it reads as one thing rather than as
        // a run of lines that just happen to sit above the toolbox.
        attention.Children.Add(new Border { Padding = new Thickness(Shadow), CornerRadius = new CornerRadius(10), Background = Ui.Res(blocked ? "ControlBackground" : "Separator"), Child = rows });
    }

    private void RenderRecap()
    {
        recap.Children.Clear();
        // A year is shown only when there are contacts and ShouldNudge agrees for the current time
        // and the last time a report was opened. Otherwise the section collapses.
        int? year = model.ContactCount > 0 && Meow.Core.ReportSeason.ShouldNudge(DateTime.Now, Meow.App.AppState.ReportOpenedAt) ? Meow.Core.ReportSeason.Year(DateTime.Now) : null;
        recap.Visibility = year is null ? Visibility.Collapsed : Visibility.Visible;
        if (year is null) { return; }

        var icon = new Image { Width = 22, Height = 22, Source = Brand.LogoAt(22) };
        var text = Ui.Text(Meow.Core.Language.Translate($"Your {year} recap is ready", $"{Meow.rr.aec.GG()}{year}{Meow.rr.aec.Gg()}"), TextSize.Body, FontWeights.Medium, wrap: true);
        var view = Ui.Btn(Meow.Core.Language.Translate("Take a look", Meow.rr.aec.Gh()), OpenSeasonRecap, Meow.rr.aec.Gd(), true);

        var row = Ui.Leading(Ui.Beside(icon, text), view);
        // Built like the attention card, so the two read as a set.
        recap.Children.Add(new Border { Padding = new Thickness(Shadow), CornerRadius = new CornerRadius(10), Background = Ui.Res("Separator"), Child = row });
    }

    /// <summary>Open the recap; it needs a fresh scan of contacts, so when the last scan is stale
    /// ask whether to open it as it is or scan again first.</summary>
    private void OpenSeasonRecap()
    {
        // The card hides before any alert or window, so the topmost card does not stay up
        // alongside them.
        HideMenu();
        // Staleness is only asked about when the license allows. Without it, or with a fresh scan,
        // the recap opens directly.
        if (model.License.IsActive && Meow.Core.ReportSeason.IsStale(model.ContactsScannedAt?.ToLocalTime(), DateTime.Now))
        {
            int choice = Alert.Ask(Meow.Core.Language.Translate("Want the last 12 months too?", Meow.rr.aec.GJ()),
                Meow.Core.Language.Translate(Meow.rr.aec.Gj(), Meow.rr.aec.GK()),
                Meow.Core.Language.Translate("Scan and recount", Meow.rr.aec.GL()), Meow.Core.Language.Translate("Open it", Meow.rr.aec.GM()), Meow.Core.Language.Translate("Cancel", Meow.rr.aec.GN()));
            // 0 scans first and opens the recap once the scan finishes, through ReportAfterScan. 1
            // opens it as it is. Any other answer, such as Cancel, does nothing.
            if (choice == 0) { model.ReportAfterScan = ReportKind.Recap; model.ScanContacts(); }
            else if (choice == 1) { ReportWindow.Show(model, Meow.rr.aec.GI()); }
        }
        else { ReportWindow.Show(model, Meow.rr.aec.GI()); }
    }

    private void RenderSummary()
    {
        static Inline B(string text) => new Bold(new Run(text));

        // Builds one bold run: the count, then the word for one or for many. A count of 1 picks
        // the first word, and 0 or 3 pick the second.
        Inline N(int count, string one, string many) => B($"{count}" + Meow.rr.aec.a() + (count == 1 ? one : many));

        // Counts today's replies, quiet messages and alerts from the cached entries.
        var t = ActivityLog.Today.Of(entries);
        summary.Inlines.Clear();
        // With nothing at all today, one line says whether Meow is running or stopped instead of a
        // row of zeros.
        if (t.Replies + t.Quiet + t.Alerts == 0)
        {
            summary.Inlines.Add(model.IsRunning ? Meow.Core.Language.Translate(Meow.rr.aec.Go(), Meow.rr.aec.GP()) : Meow.Core.Language.Translate(Meow.rr.aec.Gn(), Meow.rr.aec.GO()));
            return;
        }

        // English has its own wording; the other languages pick the word for one or for many by the count.
        if (Meow.Core.Language.Current == Meow.Core.AppLanguage.English)
        {
            // English puts each count inside fixed bold phrases and does not choose between one
            // and many.
            summary.Inlines.Add(Meow.rr.aec.Gp());
            summary.Inlines.Add(B($"{t.Replies}" + Meow.rr.aec.GQ()));
            summary.Inlines.Add(Meow.rr.aec.FN());
            summary.Inlines.Add(B($"{t.Quiet}" + Meow.rr.aec.CI()));
            summary.Inlines.Add(Meow.rr.aec.Gq());
            summary.Inlines.Add(B($"{t.Alerts}" + Meow.rr.aec.GR()));
            summary.Inlines.Add(Meow.rr.aec.Gr());
            return;
        }

        // The other languages use N, so each count gets its singular or plural word.
        summary.Inlines.Add(Meow.rr.aec.GS());
        summary.Inlines.Add(N(t.Replies, Meow.rr.aec.Gs(), Meow.rr.aec.GT()));
        summary.Inlines.Add(Meow.rr.aec.Gt());
        summary.Inlines.Add(N(t.Quiet, Meow.rr.aec.GU(), Meow.rr.aec.Gu()));
        summary.Inlines.Add(Meow.rr.aec.GV());
        summary.Inlines.Add(N(t.Alerts, Meow.rr.aec.Gv(), Meow.rr.aec.GW()));
        summary.Inlines.Add(Meow.rr.aec.Cs());
    }

    /// <summary>The "Today" heading, with a small link to the activity window.</summary>
    private UIElement TimelineHeader()
    {
        // Both this link and each timeline row hide the card and open the activity window.
        var heading = new Button { Style = Ui.StyleOf("Link"), Content = Ui.Text(Meow.Core.Language.Translate("Developer details", Meow.rr.aec.Gx()), Shadow, color: Ui.Res("TextSecondary"), wrap: false), ToolTip = Meow.Core.Language.Translate("For help solving a problem posted online", Meow.rr.aec.Gy()), Padding = new Thickness(0) };
        heading.Click += (_, _) => { HideMenu(); ActivityWindow.Show(); };

        var row = Ui.Leading(Ui.Text(Meow.Core.Language.Translate("Today", Meow.rr.aec.FR()), Shadow, weight: FontWeights.SemiBold, color: Ui.Res("TextSecondary"), wrap: false), heading);
        row.Margin = new Thickness(16, 0, 16, 4);
        return row;
    }

    /// <summary>
    /// The timeline shows at most this many notable entries, in the order the log returned them.
    /// </summary>
    private const int TimelineLimit = 6;

    private void RenderTimeline()
    {
        timeline.Children.Clear();
        // Only notable entries are listed, so routine lines never push out the ones that matter.
        foreach (var entry in entries.Where(e => e.IsNotable).Take(TimelineLimit))
        {
            // The raw log line becomes the tooltip, so the full text can be read without leaving
            // the card.
            var row = new Button { Style = Ui.StyleOf("Plain"), Content = TimelineRow(entry), ToolTip = entry.Raw };
            row.Click += (_, _) => { HideMenu(); ActivityWindow.Show(); };
            timeline.Children.Add(row);
        }
    }

    /// <summary>The orange mark comes after the time rather than before it, so a hit sits in its own column where the
    /// eye can pick it out going down: before the time it was tucked against the left edge of a ragged column.</summary>
    private static UIElement TimelineRow(ActivityLog.Entry entry)
    {
        var kind = entry.Kind;
        // Replies, mail and commands count as hits and get the accent colour. Errors get the error
        // colour, and everything else is tertiary.
        var hit = kind is ActivityLog.Kind.Reply or ActivityLog.Kind.Mail or ActivityLog.Kind.Command;
        var mark = kind == ActivityLog.Kind.Error ? Ui.Res("StatusError") : hit ? Brand.Accent : Ui.Res("TextTertiary");

        // Fixed first columns, so the times line up and every title starts at the same place.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(54) },
                new ColumnDefinition { Width = new GridLength(17) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            },
        };
        var time = Ui.Text(Ui.ShortTime(entry.Time), Shadow, color: Ui.Res("TextSecondary"), wrap: false);
        // Tabular digits give every digit the same width, so times of the same length line up.
        time.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
        time.VerticalAlignment = VerticalAlignment.Top;           // anchored beside the title's first line
        time.Margin = new Thickness(0, 1, 0, 0);

        var dot = Ui.OnFirstLine(Ui.Dot(mark, 7), 7, 7 * 2);
        dot.HorizontalAlignment = HorizontalAlignment.Left;

        Grid.SetColumn(dot, 1);
        // The title never wraps. The detail below it wraps only for errors.
        var text = Ui.Stack(1, Ui.Text(entry.Title, TextSize.Body, FontWeights.Medium, wrap: false), Detail(entry));
        Grid.SetColumn(text, 2);

        row.Children.Add(time);
        row.Children.Add(dot);
        row.Children.Add(text);
        return row;
    }

    /// <summary>The 3.8 toolbox, left to right: Send or Stop, Settings, and the rest behind "more".</summary>
    private UIElement Bar()
    {
        // Only the click handler is attached here. RenderBar replaces the cell's content and
        // tooltip on every render.
        liveCell.Click += (_, _) => ToggleSending();

        // The Settings cell is built once. Its label does not change with state.
        var settings = Cell(Ui.Row(5, Ui.Icon("", Shadow, null), new TextBlock { Text = Meow.Core.Language.Translate("Settings", Meow.rr.aec.fJ()), FontSize = TextSize.Body, VerticalAlignment = VerticalAlignment.Center }), Meow.Core.Language.Translate("Settings", Meow.rr.aec.fJ()), ShowSettings);
        more.Content = Ui.Icon("", Shadow, Ui.Res("TextTertiary"));
        more.Width = 52;
        // A fresh context menu is built on every click, anchored above the button.
        more.Click += (_, _) => MoreMenu().IsOpen = true;

        // The contact popup is anchored to the same button, so it opens where the menu was.
        contact.PlacementTarget = more;
        contact.Child = ContactCard.InPopup(model);

        var grid = new Grid { Height = 36 };
        // The columns are star, auto, star, auto, plus the final auto added below. The live and
        // Settings cells share the spare width equally, and the two dividers and the 52-wide
        // "more" button take only their own size.
        double[] columns = [1, 0, 1, 0];
        foreach (var stretch in columns)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = stretch == 0 ? GridLength.Auto : new GridLength(stretch, GridUnitType.Star) });
        }
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The five cells match the five columns by index.
        UIElement[] cells = [liveCell, Ui.VerticalDivider(18), settings, Ui.VerticalDivider(18), more];
        for (int i = 0; i < cells.Length; i++)
        {
            Grid.SetColumn(cells[i], i);
            grid.Children.Add(cells[i]);
        }
        return grid;
    }

    private void ToggleSending()
    {
        // Switching sending off never asks for confirmation.
        if (model.Settings.Live)
        {
            model.Update(s => s.Live = false);
            return;
        }
        // Without a license the click does not switch anything on. It opens the license settings
        // instead.
        if (!model.License.IsActive)
        {
            ShowLicense();
            return;
        }
        // One alert per session, the first time the switch is thrown.
        if (!sendConfirmed)
        {
            HideMenu();
            // Any answer other than the first button leaves sending off and leaves sendConfirmed
            // unset, so the next attempt asks again.
            if (Alert.Ask(Meow.Core.Language.Translate("Turn on sending?", Meow.rr.aec.gc()), Meow.Core.Language.Translate("Meow will read new messages and reply to them. Prefer to try it out first? Turn on Test run in Settings.", Meow.rr.aec.gd()), Meow.Core.Language.Translate("Turn on sending", Meow.rr.aec.ge()), Meow.Core.Language.Translate("Keep Test run", Meow.rr.aec.GN())) != 0) { return; }
            // The flag is static, so every MenuWindow in the process shares it.
            sendConfirmed = true;
        }
        // Turning sending on goes through the model, and the model's Changed then redraws the bar.
        model.Update(s => s.Live = true);
    }

    /// <summary>A cell of the toolbox: a flat button with a tooltip.</summary>
    private static Button Cell(object content, string help, Action action)
    {
        var button = new Button { Style = Ui.StyleOf("IconCell"), Content = content, ToolTip = help };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>The menu behind "more", opening above it.</summary>
    private ContextMenu MoreMenu()
    {
        var menu = new ContextMenu { PlacementTarget = more, Placement = PlacementMode.Top };
        menu.Items.Add(Item(Meow.Core.Language.Translate("Set up", Meow.rr.aec.gf()), () => { HideMenu(); SetupWindow.Show(model); }));
        menu.Items.Add(Item(Meow.Core.Language.Translate("Contact the developer", Meow.rr.aec.gg()), () => contact.IsOpen = true));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Meow.Core.Language.Translate("Quit", Meow.rr.aec.gh()), App.Quit));
        return menu;
    }

    internal static MenuItem Item(string header, Action action, string? gesture = null)
    {
        // The gesture text is only displayed. The shortcut itself is not bound here.
        var item = new MenuItem { Header = header, InputGestureText = gesture ?? Meow.rr.aec.B() };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>The line under an entry's title; an error wraps, to at most three lines.</summary>
    private static TextBlock Detail(ActivityLog.Entry entry)
    {
        // Errors wrap and are coloured, and every other detail stays on one line.
        var text = Ui.Text(entry.Detail, Shadow, color: Ui.Res(entry.IsError ? "StatusError" : "TextSecondary"), wrap: entry.IsError);
        if (entry.IsError)
        {
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            // Caps an error at three lines. With a font size of 12 and a line spacing of 1.2, the
            // limit is ceil(12 × 1.2 × 3) = ceil(43.2) = 44 units, and the rest is cut with an
            // ellipsis.
            text.MaxHeight = Math.Ceiling(text.FontSize * text.FontFamily.LineSpacing * 3);
        }
        return text;
    }

    /// <summary>The left cell: whether Meow only watches or also sends, in the accent colour while it only watches.</summary>
    private void RenderBar()
    {
        // Uses the same test as the status line, so the bar and the status never disagree about
        // sending.
        bool live = Sending(model);
        var accent = live ? null : Brand.Accent;
        var icon = Ui.Icon(live ? "\uECC1" : "", 12, accent);
        // When sending, the icon's explicit foreground is cleared so it inherits the button's
        // normal text colour.
        if (accent is null)
        {
            icon.ClearValue(TextBlock.ForegroundProperty);
        }

        var label = new TextBlock { Text = live ? Meow.Core.Language.Translate("Handling everything", Meow.rr.aec.gj()) : Meow.Core.Language.Translate("Only watching", Meow.rr.aec.Bb()), FontSize = TextSize.Body, VerticalAlignment = VerticalAlignment.Center };
        if (accent is not null)
        {
            label.Foreground = accent;
        }

        liveCell.Content = Ui.Row(5, icon, label);
        // There are three tooltips: one while sending, one when sending could be turned on, and
        // one when the license is missing.
        liveCell.ToolTip = live ? Meow.Core.Language.Translate("Meow is reading and sending: click to go back to only watching", Meow.rr.aec.gm()) : model.License.IsActive ? Meow.Core.Language.Translate("Meow only reads your chats: click to turn on sending", Meow.rr.aec.gl()) : Meow.Core.Language.Translate("Meow only reads your chats: sending needs Meow App Key", Meow.rr.aec.gk());
    }

    private void ShowSettings() { HideMenu(); SettingsWindow.Show(model); }

    /// <summary>
    /// License problems and a refused switch both come here, which passes an extra argument to
    /// SettingsWindow.Show.
    /// </summary>
    private void ShowLicense() { HideMenu(); SettingsWindow.Show(model, Meow.rr.aec.dF()); }

    /// <summary>Redraw the card for the current state, reloading the log only when it has changed.</summary>
    private void Render()
    {
        // Reading the stamp is cheaper than reading the log, so a redraw triggered only by the
        // model reuses the cached entries.
        var (size, written) = ActivityLog.Stamp();
        if (stamp != (size, written))
        {
            stamp = (size, written);
            entries = ActivityLog.Read();
        }

        // The logo is drawn differently when the bot is stopped.
        logo.Source = Brand.LogoAt(logo.Width, model.Status == BotModel.BotStatus.Stopped);

        status.Text = StatusText(model);
        status.Foreground = model.Status == BotModel.BotStatus.Failing ? Ui.Res("StatusError") : Ui.Res("TextSecondary");

        var problems = Problems();
        // One required problem is enough to block starting.
        bool blocked = problems.Any(p => p.Required);
        toggle.IsChecked = model.IsRunning;
        toggle.IsEnabled = !blocked || model.IsRunning;   // never trap anyone in a running service
        // The tooltip explains the switch in each of its three states: blocked, running and
        // stopped.
        toggle.ToolTip = blocked && !model.IsRunning ? Meow.Core.Language.Translate("Fix the first problem listed first", Meow.rr.aec.gp()) : model.IsRunning ? Meow.Core.Language.Translate("Click to Stop, everything will go back to the way it was", Meow.rr.aec.go()) : Meow.Core.Language.Translate("Click to Start", Meow.rr.aec.gn());

        // The problem list is computed once per render and shared, so the heading, the switch
        // state and the rows always agree.
        RenderAttention(problems, blocked);
        RenderRecap();
        RenderSummary();
        RenderTimeline();
        RenderBar();
    }
}
