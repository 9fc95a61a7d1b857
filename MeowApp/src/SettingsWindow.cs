/*
 * Builds one settings window whose pages are constructed once in code, each registering refresher
 * closures that copy current values into its controls. Refresh runs all of them. It runs after
 * every edit made through Change, on model.Changed, and when asynchronous checks finish. Most
 * edits go through model.Update via Change; direct toggles and some buttons call the model or
 * Secrets themselves. The static Show reuses one instance until it closes. Relocalize closes and
 * reopens it on the same page, because strings are resolved when the window is built. Sizing swaps
 * between a remembered size for the people room and one for every other page, clamped to the
 * current display's work area.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Meow.Core;
using CoreLanguage = Meow.Core.Language;
using static Meow.Core.Language;

namespace Meow.App;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// The one open instance. Show creates it on demand and the Closed handler clears it, so a
    /// closed window is never reused and the next Show builds a fresh one.
    /// </summary>
    private static SettingsWindow? window;

    public const string LicenseTab = "license";
    public const string GeneralTab = "general";
    public const string PeopleTab = "people";
    private const string Custom = "custom";

    /// <summary>
    /// Brings the single window forward, creating it on first use. A tab name goes through Select,
    /// so an unknown name lands on General, and a null name leaves the current page as it is. A
    /// minimised window is put back to normal before it is activated.
    /// </summary>
    public static void Show(BotModel model, string? tab = null)
    {
        window ??= new SettingsWindow(model);
        if (tab is not null) window.Select(tab);
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private readonly BotModel model;
    /// <summary>
    /// Read through the model on every access rather than held in a field.
    /// </summary>
    private Settings S => model.Settings;
    internal PeopleRoom Room { get; }
    /// <summary>
    /// Every page builder appends closures here that push current values into its controls. Refresh
    /// runs them in registration order, so the room's refresher runs first and the licence page's
    /// last.
    /// </summary>
    private readonly List<Action> refreshers = new();
    private readonly TabControl tabs = new();
    /// <summary>
    /// Maps a logical page name to its tab; Select, PageNames, Relocalize and Follow all use it. A
    /// repeated name would replace the earlier mapping while both tabs stay in the tab control.
    /// </summary>
    private readonly Dictionary<string, TabItem> pages = new();
    /// <summary>
    /// Size used for every page except the people room. It starts at 700 by 640 and Follow
    /// overwrites it with the actual size when the user leaves an ordinary page for the room.
    /// </summary>
    private Size pagesSize = new(700, 640);
    /// <summary>
    /// Window size minus page size. It starts as an estimate of 16 by 84 and is replaced by
    /// MeasureChrome once the window has loaded and a page has a real size.
    /// </summary>
    private Size chrome = new(16, 84);
    /// <summary>
    /// Rebuilt from scratch on each ShowUsage call; the assistant page holds this panel inside its
    /// usage section.
    /// </summary>
    private readonly StackPanel usageRows = new();
    /// <summary>
    /// Set only when the user picks the custom-model entry, so the model id field stays visible
    /// even if the typed id later matches a stock model. Switching provider clears it.
    /// </summary>
    private bool customModel;

    internal SettingsWindow(BotModel model)
    {
        this.model = model;
        Ui.Prepare(this);
        Title = Translate(rr.aec.IH(), rr.aec.Ih());
        Width = pagesSize.Width;
        Height = pagesSize.Height;
        MinWidth = 660;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The room is handed a callback that jumps to the page registered under the same name as
        // the licence page.
        Room = new PeopleRoom(model, () => Select(rr.aec.dF()));
        refreshers.Add(Room.Refresh);
        // Added first and without the padded scroll card, so it is the page selected at index 0
        // below and fills the tab edge to edge.
        Add(rr.aec.hC(), Translate(rr.aec.II(), rr.aec.Ii()), Room, false);
        Add(rr.aec.IJ(), Translate(rr.aec.Ij(), rr.aec.IK()), General());
        Add(rr.aec.Ik(), Translate(rr.aec.IL(), rr.aec.Be()), You());
        Add(rr.aec.GT(), Translate(rr.aec.ba(), rr.aec.bB()), Replies());
        Add(rr.aec.Il(), Translate(rr.aec.IM(), rr.aec.Bd()), Groups());
        // The tab is kept so the selection handler can recognise the assistant page and fetch
        // usage each time it is opened.
        var assistant = Add(rr.aec.Im(), Translate(rr.aec.j(), rr.aec.J()), Assistant());
        Add(rr.aec.hQ(), Translate(rr.aec.IN(), rr.aec.av()), Files());
        Add(rr.aec.In(), Translate(rr.aec.bc(), rr.aec.bD()), Mail());
        Add(rr.aec.dF(), Translate(rr.aec.fW(), rr.aec.fw()), LicensePage());

        tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged is a routed event that also bubbles up from combo boxes inside the
            // pages. Only the tab control's own change should load usage or resize the window.
            if (!ReferenceEquals(e.OriginalSource, tabs)) return;
            // Fetched on every visit and not awaited. Until the result arrives, the rows show what
            // the earlier ShowUsage(null) call put there.
            if (ReferenceEquals(tabs.SelectedItem, assistant)) _ = LoadUsage();
            Follow();
        };
        Content = tabs;
        tabs.SelectedIndex = 0;
        // roomShown is still null here, so this first Follow saves no size and sizes the window
        // for the room from the estimated chrome.
        Follow();
        // Insets aren't known until the first layout, and People mounts before that.
        Loaded += (_, _) => MeasureChrome();
        model.Changed += Refresh;
        Interface.LanguageChanged += Relocalize;
        // Unsubscribing and releasing the room here means a closed window no longer reacts to
        // model or language events. window is cleared only if it still refers to this instance, so
        // a newer instance already opened by Relocalize is not lost.
        Closed += (_, _) => { model.Changed -= Refresh; Interface.LanguageChanged -= Relocalize; Room.Release(); if (ReferenceEquals(window, this)) window = null; };
        Activated += (_, _) => model.RefreshChecks();
        // Fills every control once, before the window is first shown.
        Refresh();
    }

    private void Refresh()
    {
        foreach (var refresh in refreshers) refresh();
    }

    /// <summary>Language is resolved once when a window is built, because its controls would
    /// otherwise each need a binding. That leaves a window open in the old language when it
    /// receives the change, so it is rebuilt in place on the same page.</summary>
    private void Relocalize()
    {
        // Only the live instance rebuilds itself; any other instance that is still subscribed
        // ignores the event.
        if (!ReferenceEquals(window, this)) return;
        // A null key, when no registered tab is selected, makes Show skip Select, so the rebuilt
        // window opens on its first page.
        var page = pages.FirstOrDefault(p => ReferenceEquals(p.Value, tabs.SelectedItem)).Key;
        // Captured before Close, because Close clears window and the new instance would otherwise
        // centre itself on screen.
        var left = Left;
        var top = Top;
        // The Closed handler runs here and nulls window, so the Show call below constructs a new
        // instance with strings in the new language.
        Close();
        Show(model, page);
        // Show has just assigned window; the null check only guards the assignment.
        if (window is not null) { window.Left = left; window.Top = top; }
    }

    private void Change(Action<Settings> change)
    {
        // The single path for settings edits. The model applies the change, then every refresher
        // re-reads, so dependent states such as a row's visibility or a button's enabled state
        // follow at once.
        model.Update(change);
        Refresh();
    }

    /// <summary>The logical page names, in tab order; a parameter's argument must name one of them.</summary>
    internal IReadOnlyList<string> PageNames => pages.Keys.ToList();

    /// <summary>Pages differ in density, so some opt out of the padded card.</summary>
    private TabItem Add(string name, string title, UIElement page, bool padded = true)
    {
        // Padded pages are wrapped by Tab in a scroll viewer with margins; an unpadded page
        // becomes the tab content directly.
        var tab = padded ? Tab(title, page) : new TabItem { Header = title, Content = page };
        pages[name] = tab;
        tabs.Items.Add(tab);
        return tab;
    }

    /// <summary>Jumps to a page by logical name. An unknown name falls back to General rather than
    /// throwing, because the window itself is the most useful thing to produce in that case.</summary>
    internal void Select(string name) => tabs.SelectedItem = pages.GetValueOrDefault(name) ?? pages[rr.aec.IJ()];

    // ── Sizing ────────────────────────────────────────────────────────

    /// <summary>Sized to the tab about to be shown, because the people room and the other pages
    /// suit different sizes.</summary>
    private void Follow()
    {
        // True when the tab about to show is the people room. GetValueOrDefault keeps this false
        // if no room page was registered.
        var room = ReferenceEquals(tabs.SelectedItem, pages.GetValueOrDefault(rr.aec.hC()));
        // Moving between two ordinary pages changes nothing; only crossing between the room and
        // the rest resizes the window.
        if (room == roomShown) return;
        var normal = WindowState == WindowState.Normal;
        // Remembers the size just shown so coming back reopens it, but only a mounted, normal
        // window's, because a maximised or minimised one would poison the saved size.
        if (roomShown is bool shown && normal && IsLoaded)
        {
            if (shown) roomSize = new Size(ActualWidth, ActualHeight); else pagesSize = new Size(ActualWidth, ActualHeight);
        }
        roomShown = room;
        // The room's minimum is its smallest layout plus chrome. Every other page uses a fixed 660
        // by 420.
        MinWidth = room ? PeopleRoom.Smallest.Width + chrome.Width : 660;
        MinHeight = room ? PeopleRoom.Smallest.Height + chrome.Height : 420;
        // A maximised or minimised window keeps its state and only gets the new minimums. On the
        // first visit to the room, roomSize is null, so the room's natural size plus chrome is
        // requested.
        if (normal) Resize(room ? roomSize ?? RoomWindow : pagesSize);
    }

    /// <summary>
    /// Null until the first Follow, which is why that call has no previous size to save.
    /// </summary>
    private bool? roomShown;
    /// <summary>
    /// The room size the user last left behind. It stays null until the room is left while the
    /// window is loaded and normal.
    /// </summary>
    private Size? roomSize;

    /// <summary>
    /// The room's natural size plus chrome, recomputed on every access, so it changes when
    /// MeasureChrome updates chrome.
    /// </summary>
    private Size RoomWindow => new(PeopleRoom.Natural.Width + chrome.Width, PeopleRoom.Natural.Height + chrome.Height);

    private void MeasureChrome()
    {
        // Nothing can be measured unless the selected tab holds a framework element.
        if (tabs.SelectedItem is not TabItem { Content: FrameworkElement page }) return;
        // Needs a mounted page, so the first visit is sized before this has run.
        if (page.ActualWidth < 1) return;
        var before = RoomWindow;
        // For example, a 900 by 700 window holding an 884 by 616 page gives chrome of 16 by 84.
        chrome = new Size(ActualWidth - page.ActualWidth, ActualHeight - page.ActualHeight);
        // The room is re-fitted only while it is showing in a normal window and the user has not
        // left a size of their own; otherwise the new chrome takes effect on the next Follow.
        if (roomShown != true || roomSize is not null || WindowState != WindowState.Normal) return;
        MinWidth = PeopleRoom.Smallest.Width + chrome.Width;
        MinHeight = PeopleRoom.Smallest.Height + chrome.Height;
        // Differences of half a DIP or less in both dimensions are ignored, so a correct estimate
        // causes no resize.
        if (Math.Abs(before.Width - RoomWindow.Width) > .5 || Math.Abs(before.Height - RoomWindow.Height) > .5)
            Resize(RoomWindow);
    }

    private void Resize(Size size)
    {
        var area = WorkArea();
        // Each dimension is capped at the work area and then raised to the minimum, so the minimum
        // wins on a small display. A 640 request on a 600-high work area becomes 600. With a
        // 400-high area and MinHeight 420, the height becomes 420.
        Width = Math.Max(MinWidth, Math.Min(size.Width, area.Width));
        Height = Math.Max(MinHeight, Math.Min(size.Height, area.Height));
        // The window grows from its top-left, which could push it off a small display.
        if (!IsVisible || Snapshots.Active) return;
        // Slides the window back inside the work area. Clamping against the right and bottom edges
        // is done first, and the left and top edges take priority when the window is larger than
        // the area.
        Left = Math.Max(area.Left, Math.Min(Left, area.Right - Width));
        Top = Math.Max(area.Top, Math.Min(Top, area.Bottom - Height));
    }

    /// <summary>Window APIs speak device pixels; WPF speaks DIPs. Under mixed scaling the DPI of the
    /// display at the window's location is what governs it, which is what this returns.</summary>
    private Rect WorkArea()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Before the window has a native handle there is no screen to ask, so the primary
        // display's work area from SystemParameters is used instead.
        if (hwnd == IntPtr.Zero) return SystemParameters.WorkArea;
        var area = System.Windows.Forms.Screen.FromHandle(hwnd).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Screen reports device pixels. Dividing by the window's DPI scale gives DIPs, so a
        // 1920-pixel-wide working area at 150% scaling becomes 1280.
        return new Rect(area.Left / dpi.DpiScaleX, area.Top / dpi.DpiScaleY,
            area.Width / dpi.DpiScaleX, area.Height / dpi.DpiScaleY);
    }

    // ── Layout ────────────────────────────────────────────────────────

    private static TabItem Tab(string title, UIElement page) => new()
    {
        Header = title,
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel { Margin = new(24, 16, 24, 24), Children = { page } },
        }
    };

    /// <summary>Section headers sit above the card and footnotes below it.</summary>
    private UIElement General() => Page(
        Section(null, new UIElement[]
        {
            Labeled(rr.aec.eC(), Interface.Picker(280)),
            Toggle(Translate(rr.aec.K(), rr.aec.k()), () => model.LaunchAtLogin, model.SetLaunchAtLogin, direct: true),
            // A stepper, because this is a one-dimensional choice.
            Stepper(
                () => S.IdleSeconds == 0
                    ? Translate(rr.aec.kB(), rr.aec.kb())
                    : Translate($"{rr.aec.KZ()}{(int)S.IdleSeconds}{rr.aec.Kz()}", $"{rr.aec.kA()}{(int)S.IdleSeconds}{rr.aec.ka()}"),
                () => S.IdleSeconds, v => S.IdleSeconds = v, low: 0, high: 600, step: 15),
        }, Translate(rr.aec.IO(), rr.aec.Io())),
        Section(null, new UIElement[]
        {
            Toggle(Translate(rr.aec.IP(), rr.aec.Ip()), () => model.KeepAwake, model.SetKeepAwake, direct: true),
        }, Translate(rr.aec.IQ(), rr.aec.Iq())),
        CompatibilitySection(),
        UpdatesSection());

    /// <summary>
    /// The status text, button label, button state and release notes are all derived from the
    /// updater on every refresh, so they follow its state changes without their own events.
    /// </summary>
    private UIElement UpdatesSection()
    {
        // The updater belongs to the app rather than to this window.
        var updates = model.Updates;
        var text = Ui.Text(rr.aec.B(), TextSize.Body, null, null, true);
        text.HorizontalAlignment = HorizontalAlignment.Right;
        text.TextAlignment = TextAlignment.Right;
        // One button does two jobs: with nothing available it starts a check, passing true; once
        // an update is available it asks to confirm and install.
        var button = Ui.Btn(rr.aec.B(), () => { if (updates.Available is null) updates.Check(true); else updates.ConfirmAndInstall(); });
        var notes = Ui.Note(rr.aec.B());
        refreshers.Add(() =>
        {
            text.Text = updates.StatusText;
            text.Foreground = Ui.Res(updates.State == UpdateModel.Phase.Failed ? rr.aec.bN() : rr.aec.bm());
            // Label precedence: an available update first, then a check in progress, then the idle
            // label.
            button.Content = updates.Available is not null ? Translate(rr.aec.pi(), rr.aec.pJ())
                           : updates.State == UpdateModel.Phase.Checking ? Translate(rr.aec.fP(), rr.aec.fp())
                           : Translate(rr.aec.ph(), rr.aec.pI());
            // Disabled while the updater reports itself busy, so a second check or install cannot
            // start from here.
            button.IsEnabled = !updates.Busy;
            notes.Text = updates.Available?.Details ?? rr.aec.B();
            // The notes row is collapsed whenever there is no note text.
            notes.Visibility = Shown(notes.Text.Length > 0);
        });
        // The footer embeds UpdateModel.Version, with an extra segment chosen by Licensing.LicenseManager.HasDefaultKey between
        // fixed texts in both languages.
        return Section(Translate(rr.aec.IR(), rr.aec.fu()), new UIElement[]
        {
            Ui.Leading(Ui.Beside(Ui.Text(Translate(rr.aec.Ir(), rr.aec.IS())), text), button),
            notes,
            Toggle(Translate(rr.aec.Is(), rr.aec.IT()), () => updates.AutoCheck, v => updates.AutoCheck = v, direct: true),
        }, Translate(rr.aec.It() + UpdateModel.Version + (Licensing.LicenseManager.HasDefaultKey ? rr.aec.IU() : rr.aec.B()) + rr.aec.Iu(),
              rr.aec.IV() + UpdateModel.Version + (Licensing.LicenseManager.HasDefaultKey ? rr.aec.Iv() : rr.aec.B()) + rr.aec.IW()));
    }

    /// <summary>Everything a configured target needs from this user's configuration, with the one
    /// that is currently wrong said in words.</summary>
    private UIElement CompatibilitySection()
    {
        var text = Ui.Text(rr.aec.B(), TextSize.Body, null, null, true);
        text.HorizontalAlignment = HorizontalAlignment.Right;
        text.TextAlignment = TextAlignment.Right;
        // The check runs with false and stays disabled while model.CompatibilityChecking is true;
        // the result appears through the refresher once the model reports it.
        var check = Ui.Btn(rr.aec.B(), () => model.CheckCompatibility(false));
        refreshers.Add(() =>
        {
            text.Text = CompatibilityText;
            // The status text switches to a different colour resource when the result blocks.
            text.Foreground = Ui.Res(model.CompatibilityBlocks ? rr.aec.bN() : rr.aec.bm());
            check.Content = model.CompatibilityChecking ? Translate(rr.aec.fP(), rr.aec.fp()) : Translate(rr.aec.Ki(), rr.aec.KJ());
            check.IsEnabled = !model.CompatibilityChecking;
        });
        return Section(Translate(rr.aec.Dn(), rr.aec.fj()), new UIElement[]
        {
            Ui.Leading(Ui.Beside(Ui.Text(Translate(rr.aec.Iw(), rr.aec.IX())), text), check),
        }, Translate(rr.aec.Ix(), rr.aec.IY()));
    }

    private string CompatibilityText
    {
        get
        {
            var c = model.Compatibility;
            // No result yet gives a fixed message in place of a version and a time.
            if (c is null) return Translate(rr.aec.Iy(), rr.aec.IZ());
            // An empty version contributes nothing; otherwise the version is followed by a
            // separator.
            var version = c.Version.Length == 0 ? rr.aec.B() : c.Version + rr.aec.cp();
            // The check time is converted to local time and formatted with the interface culture,
            // so it matches the language the window was built in.
            var when = Translate(rr.aec.ff(), rr.aec.fG()) + c.CheckedAt.ToLocalTime().ToString(rr.aec.Iz(), CoreLanguage.Culture);
            // A pass puts a fixed phrase between version and time; a failure puts the model's
            // problem summary there.
            return c.Passed
                ? version + Translate(rr.aec.iA(), rr.aec.ia()) + when
                : version + c.ProblemSummary + when;
        }
    }

    /// <summary>
    /// The identity page. The signed-in account comes first, then the owner name, the owner id list
    /// with its add row, and the file-transfer reply toggle. The list and the add row share the
    /// same settings list through the same getter.
    /// </summary>
    private UIElement You() => Page(
        AccountSection(),
        Section(Translate(rr.aec.iB(), rr.aec.ib()), new UIElement[]
        {
            Field(Translate(rr.aec.iC(), rr.aec.ic()), () => S.OwnerName, v => S.OwnerName = v, Translate(rr.aec.iD(), rr.aec.id())),
            NameList(Translate(rr.aec.iE(), rr.aec.ie()), Translate(rr.aec.iF(), rr.aec.@if()), () => S.OwnerWeChatIds),
            AddRow(Translate(rr.aec.iG(), rr.aec.ig()), () => S.OwnerWeChatIds),
            Toggle(Translate(rr.aec.iH(), rr.aec.ih()), () => S.AnswerInFileTransfer, v => S.AnswerInFileTransfer = v),
        }, Translate(rr.aec.iI(), rr.aec.ii())));

    /// <summary>Who is signed in sits above the rest of identity because every setting below it is
    /// wrong if the account behind them turns out not to be the one WeChat is logged into.</summary>
    private UIElement AccountSection()
    {
        var text = Ui.Text(rr.aec.B(), TextSize.Body, null, Ui.Res(rr.aec.bm()));
        text.HorizontalAlignment = HorizontalAlignment.Right;
        // Shows the account's name and id joined by a separator, or a fixed message when the model
        // has no account.
        refreshers.Add(() => text.Text = model.Account is { } account ? account.Name + rr.aec.cp() + account.Id : Translate(rr.aec.pj(), rr.aec.pK()));
        return Section(null, new UIElement[]
        {
            Ui.Leading(Ui.Text(Translate(rr.aec.Q(), rr.aec.q())), text),
        }, Translate(rr.aec.iJ(), rr.aec.ij()));
    }

    /// <summary>
    /// Reply pacing and limits. The minimum-delay stepper also raises the maximum whenever it would
    /// fall below, and the maximum stepper's floor follows the minimum, so minimum never exceeds
    /// maximum. With both at 9, pressing plus on the minimum stores 10 for both. The rate limits
    /// are stored as ints, so the steppers' doubles are cast back.
    /// </summary>
    private UIElement Replies() => Page(
        Section(null, new UIElement[]
        {
            Field(Translate(rr.aec.iK(), rr.aec.ik()), () => S.Signature, v => S.Signature = v, rr.aec.B(),
                prompt => prompt(Core.Settings.DefaultSignature)),
        }, Translate(rr.aec.iL(), rr.aec.il())),
        Section(Translate(rr.aec.iM(), rr.aec.im()), new UIElement[]
        {
            Stepper(() => Translate($"{rr.aec.kC()}{(int)S.ReplyDelayMin}{rr.aec.kc()}", $"{rr.aec.kD()}{(int)S.ReplyDelayMin}{rr.aec.kd()}"), () => S.ReplyDelayMin, v => { S.ReplyDelayMin = v; if (S.ReplyDelayMax < v) S.ReplyDelayMax = v; }, low: 0, high: 60),
            Stepper(() => Translate($"{rr.aec.kE()}{(int)S.ReplyDelayMax}{rr.aec.Kz()}", $"{rr.aec.ke()}{(int)S.ReplyDelayMax}{rr.aec.kd()}"), () => S.ReplyDelayMax, v => S.ReplyDelayMax = v, low: 0, high: 120, min: () => S.ReplyDelayMin),
        }, Translate(rr.aec.iN(), rr.aec.@in())),
        Section(Translate(rr.aec.iO(), rr.aec.io()), new UIElement[]
        {
            Stepper(() => Translate($"{rr.aec.kF()}{S.MaxRepliesPerChatPerHour}{rr.aec.kf()}", $"{rr.aec.kG()}{S.MaxRepliesPerChatPerHour}{rr.aec.CI()}"), () => S.MaxRepliesPerChatPerHour, v => S.MaxRepliesPerChatPerHour = (int)v, low: 1, high: 100),
            Stepper(() => Translate($"{rr.aec.kg()}{S.MaxRepliesPerHour}{rr.aec.kH()}", $"{rr.aec.kh()}{S.MaxRepliesPerHour}{rr.aec.CI()}"), () => S.MaxRepliesPerHour, v => S.MaxRepliesPerHour = (int)v, low: 1, high: 500, step: 10),
        }, Translate(rr.aec.iP(), rr.aec.ip()))
    );

    /// <summary>
    /// Groups page: the followed-group list and its add row share one settings list. The group-name
    /// field's placeholder is recomputed on every refresh, so it follows edits to the owner name.
    /// The follow-up stepper runs 0 to 240 in steps of 5, with its own label at zero.
    /// </summary>
    private UIElement Groups() => Page(
        Section(Translate(rr.aec.iQ(), rr.aec.iq()), new UIElement[]
        {
            NameList(Translate(rr.aec.iR(), rr.aec.iq()), Translate(rr.aec.ir(), rr.aec.iS()), () => S.FollowedGroups),
            AddRow(Translate(rr.aec.@is(), rr.aec.iT()), () => S.FollowedGroups),
        }, Translate(rr.aec.it(), rr.aec.iU())),
        Section(null, new UIElement[]
        {
            Toggle(Translate(rr.aec.iu(), rr.aec.iV()), () => S.ReplyToGroupMentions, v => S.ReplyToGroupMentions = v),
            Field(Translate(rr.aec.iv(), rr.aec.iW()), () => S.GroupName, v => S.GroupName = v, GroupNamePrompt(),
                prompt => prompt(GroupNamePrompt())),
        }, Translate(rr.aec.iw(), rr.aec.iX())),
        Section(Translate(rr.aec.ix(), rr.aec.iY()), new UIElement[]
        {
            Stepper(() => S.GroupFollowUpMinutes == 0 ? Translate(rr.aec.kK(), rr.aec.kk())
                : Translate($"{rr.aec.kI()}{(int)S.GroupFollowUpMinutes}{rr.aec.ki()}", $"{rr.aec.kJ()}{(int)S.GroupFollowUpMinutes}{rr.aec.kj()}"),
                () => S.GroupFollowUpMinutes, v => S.GroupFollowUpMinutes = v, low: 0, high: 240, step: 5),
        }, Translate(rr.aec.iy(), rr.aec.iZ()))
    );

    private string GroupNamePrompt()
    {
        // Trimmed first, so an owner name of only spaces counts as blank.
        var owner = S.OwnerName.Trim();
        // A non-blank owner name is appended to a translated prefix. A blank one falls back to the
        // same text the group-name field uses as its label.
        return owner.Length > 0
            ? Translate(rr.aec.iz() + owner, rr.aec.JA() + owner)
            : Translate(rr.aec.iv(), rr.aec.iW());
    }

    /// <summary>The models offered per provider.</summary>
    private static (string Id, string Label)[] Models(ProviderInfo provider)
    {
        // Anthropic offers four entries and DeepSeek two. Any other provider gets an empty list,
        // which hides the model picker and makes IsCustom true for every model id.
        if (provider == Providers.Anthropic) return new[]
        {
            (rr.aec.Ja(), Translate(rr.aec.JB(), rr.aec.Jb())),
            (rr.aec.JC(), Translate(rr.aec.Jc(), rr.aec.JD())),
            (rr.aec.Jd(), Translate(rr.aec.JE(), rr.aec.Je())),
            (rr.aec.JF(), Translate(rr.aec.Jf(), rr.aec.JG())),
        };
        if (provider == Providers.DeepSeek) return new[]
        {
            (rr.aec.Jg(), Translate(rr.aec.JH(), rr.aec.Jh())),
            (rr.aec.JI(), Translate(rr.aec.Ji(), rr.aec.JJ())),
        };
        return Array.Empty<(string, string)>();
    }

    /// <summary>
    /// Re-evaluated on every access, so it follows whichever provider the settings currently hold.
    /// </summary>
    private (string Id, string Label)[] ProviderModels => Models(S.ProviderInfo);

    private UIElement Assistant()
    {
        // The provider list comes from Providers.All and is fixed when the page is built.
        var provider = Picker(Translate(rr.aec.Jj(), rr.aec.JK()), Providers.All.Select(p => (p.Id, p.Label)).ToArray(),
            () => S.ProviderInfo.Id,
            v =>
            {
                var chosen = Providers.Get(v);
                // Switching provider clears the custom flag and sets the new provider's default
                // model in the same update, so a model id from the previous provider is never
                // kept.
                customModel = false;
                Change(s => { s.Provider = chosen.Id; s.Model = chosen.DefaultModel; });
            });
        // The base URL row is only made visible when the custom provider is selected.
        var url = Field(Translate(rr.aec.Jk(), rr.aec.JL()), () => S.CustomBaseUrl, v => S.CustomBaseUrl = v, rr.aec.Jl());
        refreshers.Add(() => url.Visibility = Shown(S.ProviderInfo == Providers.Custom));
        // The options are recomputed on every refresh: the provider's stock models plus one custom
        // entry. Picker rebuilds its list only when that sequence actually changes.
        var modelPicker = Picker(Translate(rr.aec.JM(), rr.aec.Jm()), () => ProviderModels.Append((rr.aec.pk(), Translate(rr.aec.pL(), rr.aec.pl()))).ToArray(),
            () => IsCustom ? rr.aec.pk() : S.Model,
            v =>
            {
                // Choosing the custom entry leaves the stored model alone. It only sets the flag
                // and refreshes, so the id field appears prefilled with the current model for
                // editing.
                customModel = v == rr.aec.pk();
                if (!customModel) Change(s => s.Model = v); else Refresh();
            });
        // A provider without stock models shows no picker, only the id field.
        refreshers.Add(() => modelPicker.Visibility = Shown(ProviderModels.Length > 0));
        // For the custom provider the placeholder is a fixed hint; for the others it is that
        // provider's default model.
        var modelId = Field(Translate(rr.aec.JN(), rr.aec.Jn()), () => S.Model, v => S.Model = v, rr.aec.B(),
            prompt => prompt(S.ProviderInfo == Providers.Custom ? Translate(rr.aec.pM(), rr.aec.pm()) : S.ProviderInfo.DefaultModel));
        refreshers.Add(() => modelId.Visibility = Shown(IsCustom));
        var modelNote = Ui.Note(rr.aec.B());
        refreshers.Add(() => modelNote.Text = ModelNote);
        var webNote = Ui.Note(rr.aec.B());
        // The note appears only when the provider cannot search; the web toggle below is disabled
        // in that case through its enabled callback.
        refreshers.Add(() => { webNote.Text = S.ProviderSearches ? rr.aec.B() : Translate(rr.aec.pN(), rr.aec.pn()); webNote.Visibility = Shown(webNote.Text.Length > 0); });
        var capNote = Ui.Note(rr.aec.B());
        refreshers.Add(() => capNote.Text = S.ProviderInfo == Providers.Custom ? Translate(rr.aec.pP(), rr.aec.pp()) : Translate(rr.aec.pO(), rr.aec.po()));
        // Puts the no-usage message in place so the section isn't empty before the first LoadUsage
        // completes.
        ShowUsage(null);

        return Page(
            Section(Translate(rr.aec.JM(), rr.aec.Jm()), new UIElement[]
            {
                provider,
                url,
                modelPicker,
                modelId,
                Picker(Translate(rr.aec.JO(), rr.aec.Jo()), Core.Settings.Efforts.Select(e => (e, e)).ToArray(),
                    () => S.Effort, v => Change(s => s.Effort = v), () => S.ModelTakesEffort),
            }, modelNote),
            KeySection(),
            Section(Translate(rr.aec.bx(), rr.aec.bY()), new UIElement[] { usageRows }, Translate(rr.aec.JP(), rr.aec.Jp())),
            Section(Translate(rr.aec.JQ(), rr.aec.Jq()), new UIElement[]
            {
                // In dollars everywhere except Chinese on DeepSeek, which is billed in yuan; the
                // setting itself is still stored in dollars.
                Stepper(() => S.DailyBudgetUsd == 0 ? Translate(rr.aec.pr(), rr.aec.pS())
                    : Translate(rr.aec.pQ() + CapText + rr.aec.pq(), rr.aec.pR() + CapText),
                    () => CapSteps,
                    v => S.DailyBudgetUsd = v * CapUnit / CapRate, low: 0, high: 1000, step: 1),
            }, capNote),
            Section(Translate(rr.aec.JR(), rr.aec.Jr()), new UIElement[]
            {
                Toggle(Translate(rr.aec.JS(), rr.aec.Js()), () => S.Web, v => S.Web = v, () => S.ProviderSearches),
            }, webNote),
            // A stepper rather than a slider; a range slider looks precise about something that does not need to be.
            Section(Translate(rr.aec.JT(), rr.aec.Jt()), new UIElement[]
            {
                Stepper(() => S.MemoryMinutes == 0 ? Translate(rr.aec.pt(), rr.aec.pU())
                    : Translate($"{rr.aec.ps()}{S.MemoryMinutes}{rr.aec.ki()}", $"{rr.aec.pT()}{S.MemoryMinutes}{rr.aec.kj()}"),
                    () => S.MemoryMinutes, v => S.MemoryMinutes = (int)v, low: 0, high: 240, step: 5),
            }, Translate(rr.aec.JU(), rr.aec.Ju())));
    }

    // A model is custom when it was chosen by hand or when the stock list does not know it.
    private bool IsCustom => customModel || ProviderModels.All(m => m.Id != S.Model);
    /// <summary>
    /// Yuan is used only when the interface is Chinese and DeepSeek is the selected provider.
    /// </summary>
    private bool CapInYuan => CoreLanguage.Current == Meow.Core.AppLanguage.Chinese && S.Provider == Providers.DeepSeek.Id;
    private double CapUnit => CapInYuan ? 5 : 0.5;
    private double CapRate => CapInYuan ? 6.8 : 1;
    /// <summary>
    /// The cap stepper edits this step count, not dollars. In dollars a step is 0.5, so 10 USD is
    /// 20 steps. In yuan, dollars are first multiplied by CapRate 6.8 and a step is 5, so 10 USD
    /// gives round(13.6) = 14 steps, shown as 70. Writing 15 steps back stores 15 × 5 / 6.8, about
    /// 11.03 USD.
    /// </summary>
    private double CapSteps => Math.Round(S.DailyBudgetUsd * CapRate / CapUnit);
    private string CapText
    {
        get
        {
            // Whole amounts use one format and fractional ones another: 20 steps of 0.5 show as
            // 10, and 21 steps show as 10.5. Invariant culture keeps the decimal point the same in
            // every interface language.
            var amount = CapSteps * CapUnit;
            return (CapInYuan ? rr.aec.JV() : rr.aec.H())
                + amount.ToString(amount % 1 == 0 ? rr.aec.JW() : rr.aec.Jv(), CultureInfo.InvariantCulture);
        }
    }
    /// <summary>
    /// Anthropic's note depends on whether the chosen model takes an effort level. DeepSeek has its
    /// own note, and every other provider shares a third.
    /// </summary>
    private string ModelNote => S.ProviderInfo == Providers.Anthropic
        ? (S.ModelTakesEffort ? Translate(rr.aec.Jz(), rr.aec.jA()) : Translate(rr.aec.Jy(), rr.aec.JZ()))
        : S.ProviderInfo == Providers.DeepSeek
            ? Translate(rr.aec.Jx(), rr.aec.JY())
            : Translate(rr.aec.Jw(), rr.aec.JX());

    /// <summary>
    /// Callers do not await this. Each result replaces the rows whenever it arrives.
    /// </summary>
    private async Task LoadUsage() => ShowUsage(await model.Usage());

    private void ShowUsage(Usage? usage)
    {
        // Cleared first, so each call shows exactly one snapshot.
        usageRows.Children.Clear();
        // A null usage, or one with zero or negative requests, shows a single message and no rows.
        if (usage is null || usage.Requests <= 0)
        {
            usageRows.Children.Add(Ui.Text(Translate(rr.aec.bu(), rr.aec.bV()), TextSize.Body, null, Ui.Res(rr.aec.bm())));
            return;
        }
        // Per provider rather than one total, the current one first; a provider with no rate card
        // is said to be unpriced rather than quietly left out.
        var rows = new List<(string Metric, string Value)>();
        // Per-provider rows take precedence. A total cost row is used only when no provider
        // breakdown exists, and nothing is added when neither is present.
        if (usage.Providers is {Count: > 0} providers)
        {
            var current = S.Provider;
            // OrderBy is stable, so after the current provider moves to the front the others keep
            // the order the usage gave them.
            foreach (var p in providers.OrderBy(p => p.Provider == current ? 0 : 1))
                rows.Add((Translate(rr.aec.ja() + p.ProviderName, rr.aec.jB() + p.ProviderName),
                    p.Estimate is { } amount ? Translate(rr.aec.Cg() + amount, rr.aec.CH() + amount) : Translate(rr.aec.jb(), rr.aec.jC())));
        }
        else if (usage.CostUsd is { } total)
            rows.Add((Translate(rr.aec.jc(), rr.aec.jD()), Translate(rr.aec.jd(), rr.aec.jE()) + total.ToString(total < 10 ? rr.aec.Jv() : rr.aec.JW(), CultureInfo.InvariantCulture)));
        // Each row after the first gets a divider before it. Cleared children make the first row
        // divider-free.
        foreach (var row in rows)
        {
            if (usageRows.Children.Count > 0) usageRows.Children.Add(Ui.Divider(10));
            usageRows.Children.Add(Ui.Leading(Ui.Text(row.Metric), Ui.Text(row.Value, TextSize.Body, null, Ui.Res(rr.aec.bm()))));
        }
    }

    /// <summary>
    /// Two folder rows and the trusted-name list with its add row, which share one settings list.
    /// </summary>
    private UIElement Files() => Page(
        Section(null, new UIElement[]
        {
            FolderRow(Translate(rr.aec.je(), rr.aec.jF()), () => S.PublicDir, v => S.PublicDir = v),
            FolderRow(Translate(rr.aec.jf(), rr.aec.jG()), () => S.PrivateDir, v => S.PrivateDir = v),
        }, Translate(rr.aec.jg(), rr.aec.jH())),
        Section(null, new UIElement[]
        {
            NameList(Translate(rr.aec.jh(), rr.aec.jI()), Translate(rr.aec.ji(), rr.aec.iS()), () => S.Trusted),
            AddRow(Translate(rr.aec.jJ(), rr.aec.jj()), () => S.Trusted),
        }, Translate(rr.aec.jK(), rr.aec.jk()))
    );

    // ── Mail alerts ───────────────────────────────────────────────────

    private UIElement Mail()
    {
        // Read-only but still a text box, so the revealed key can be selected as well as copied
        // with the button.
        var key = new TextBox
        {
            IsReadOnly = true,
            FontFamily = Ui.Font(rr.aec.jL()),
            FontSize = TextSize.Note,
            BorderThickness = new(0),
            Background = Brushes.Transparent,
            Padding = new(0),
            TextWrapping = TextWrapping.Wrap,
        };
        // Hidden by default. Secrets.MailKeyCreatingIfNeeded is only called when the key is
        // revealed or copied; while hidden, the box shows twelve bullets.
        var showKey = false;
        // Created with an empty action; the real toggle is attached to Click below, once
        // RefreshKey exists.
        var show = Ui.Btn(Translate(rr.aec.jl(), rr.aec.jM()), () => { });
        void RefreshKey()
        {
            key.Text = showKey ? Secrets.MailKeyCreatingIfNeeded() : new string('•', 12);
            show.Content = showKey ? Translate(rr.aec.pu(), rr.aec.pV()) : Translate(rr.aec.jl(), rr.aec.jM());
        }
        // Each click flips between revealed and hidden, and relabels the button to match.
        show.Click += (_, _) => { showKey = !showKey; RefreshKey(); };
        RefreshKey();

        var copy = Ui.Btn(Translate(rr.aec.gQ(), rr.aec.gq()), () => Ui.Copy(Secrets.MailKeyCreatingIfNeeded()));
        var keyRow = Ui.Stack(6,
            Ui.Leading(Ui.Text(Translate(rr.aec.jm(), rr.aec.jN())), Ui.Row(6, show, copy)),
            key);

        // Collapsed inside an expander, so the key stays out of view until the user opens it.
        var destination = new Expander
        {
            Header = Ui.Text(Translate(rr.aec.jo(), rr.aec.jP())),
            Content = Ui.Stack(8,
                keyRow,
                Ui.Note(Translate(rr.aec.jn(), rr.aec.jO()))),
            Margin = new(0),
        };
        ((FrameworkElement)destination.Content).Margin = new Thickness(0, 8, 0, 0);

        // The alert mode goes through Change from a fixed list of three values. The chat field
        // commits through Field, which also goes through Change.
        return Page(
            Section(Translate(rr.aec.jp(), rr.aec.jQ()), new UIElement[]
            {
                Picker(Translate(rr.aec.jq(), rr.aec.jR()),
                    new (string, string)[]
                    {
                        (rr.aec.jr(), Translate(rr.aec.jS(), rr.aec.js())),
                        (rr.aec.jT(), Translate(rr.aec.jt(), rr.aec.jU())),
                        (rr.aec.ju(), Translate(rr.aec.jV(), rr.aec.jv())),
                    },
                    () => S.MailAlerts,
                    v => Change(s => s.MailAlerts = v)),
                Field(Translate(rr.aec.jW(), rr.aec.jw()), () => S.MailAlertChat, v => S.MailAlertChat = v, Translate(rr.aec.jX(), rr.aec.jx())),
            }, Translate(rr.aec.jY(), rr.aec.jy())),
            Section(Translate(rr.aec.jZ(), rr.aec.jz()), new UIElement[] { new MailSetupView(model) }, Translate(rr.aec.KA(), rr.aec.Ka())),
            Section(null, new UIElement[] { destination }, (string?)null)
        );
    }

    /// <summary>The key a Provider is authenticated with, entered here because this is where the
    /// choice of Provider is made and a key has nowhere else to belong.</summary>
    private UIElement KeySection()
    {
        // The label names the current provider and is refreshed when the provider changes.
        TextBlock keyLabel = Ui.Text(rr.aec.B(), TextSize.Body, null, null, true);
        var key = Ui.Secret(rr.aec.B(), () => S.ProviderInfo.KeyPrompt, 280);
        // The provider the password box was last filled for. The box is reloaded only when the
        // provider differs, so ordinary refreshes don't wipe a key being typed.
        ProviderInfo? keyOf = null;
        bool checking = false;
        // Null hides the result line. It is cleared on save and on a provider change, so a shown
        // result never describes a different key.
        string? checkResult = null;
        // Enter saves, because for a one-field row the whole intent is "store this".
        key.KeyDown += (_, e) => { if (e.Key == Key.Enter) SaveKey(); };
        var guide = Ui.Btn(Translate(rr.aec.KB(), rr.aec.Kb()), () => Ui.Open(Website.KeyGuide(S.ProviderInfo)));
        guide.VerticalAlignment = VerticalAlignment.Center;
        var result = Ui.Secondary(rr.aec.B(), TextSize.Note, true);
        var test = Ui.Btn(Translate(rr.aec.KC(), rr.aec.Kc()), () => _ = RunCheck());
        test.VerticalAlignment = VerticalAlignment.Center;
        void SaveKey()
        {
            // Saves the trimmed password under the current provider and tells the model its
            // secrets changed; an empty box is passed through as an empty string.
            Secrets.SetApiKey(S.ProviderInfo, key.Password.Trim());
            model.SecretsChanged();
            checkResult = null;
            Refresh();
        }
        refreshers.Add(() =>
        {
            var provider = S.ProviderInfo;
            // Reference comparison; the first refresh always reloads, because keyOf starts null.
            if (provider != keyOf)
            {
                keyOf = provider;
                Ui.SetSecret(key, Secrets.ApiKey(provider) ?? rr.aec.B(), provider.KeyPrompt);
                checkResult = null;
            }
            keyLabel.Text = Translate(provider.Label + rr.aec.pv(), provider.Label + rr.aec.pW());
            test.Content = checking ? Translate(rr.aec.pw(), rr.aec.pX()) : Translate(rr.aec.KC(), rr.aec.Kc());
            // Testing needs the reply service running and no test already in flight.
            test.IsEnabled = !checking && model.ServiceState == ReplyService.State.Running;
            result.Text = checkResult ?? rr.aec.B();
            result.Visibility = Shown(checkResult is not null);
        });

        // The section header is a single string rather than a translated pair.
        return Section(rr.aec.KD(), new UIElement[]
        {
            Labeled(keyLabel, key),
            Ui.Leading(Ui.Text(Translate(rr.aec.Kd(), rr.aec.KE())), guide),
            Status(() => model.ServiceText, () => model.ServiceState == ReplyService.State.Running),
            // Save stores; this proves the stored key reaches the configured Provider, and says
            // why not when it cannot.
            Ui.Leading(Ui.Stack(1, Ui.Text(Translate(rr.aec.Ke(), rr.aec.KF())), result), test),
        }, FooterWithSave(Translate(rr.aec.Kf(), rr.aec.KG()), SaveKey));

        // Refreshes before and after the await, so the button shows its in-progress label and
        // state during the check. A null result from CheckAssistant is replaced by a fixed
        // translated message.
        async Task RunCheck()
        {
            checking = true; Refresh();
            var checkedFor = S.ProviderInfo;
            var answer = await model.CheckAssistant() ?? Translate(rr.aec.rO(), rr.aec.ro());
            // A result for a provider switched away from meanwhile is dropped.
            if (S.ProviderInfo == checkedFor) checkResult = answer;
            checking = false; Refresh();
        }
    }

    // ── Subscription ─────────────────────────────────────────────────

    /// <summary>A license the user paid for, and its state. That is the first thing anyone
    /// wants to see here, so it is the first thing shown rather than something to scroll past.</summary>
    private UIElement LicensePage()
    {
        // The licence object is read once; every refresher below queries it again.
        var license = model.License;
        string? message = null;
        var dot = Ui.Dot(Brand.Accent, 7);
        var summary = Ui.Text(rr.aec.B(), TextSize.Body, null, null, true);
        var line = StatusRow(dot, summary, 320);
        var masked = Ui.Text(rr.aec.B(), TextSize.Body, null, Ui.Res(rr.aec.bm()));
        var keyRow = Ui.Leading(Ui.Text(Translate(rr.aec.Kg(), rr.aec.KH())), masked);
        var devices = Ui.Text(rr.aec.B(), TextSize.Body, null, Ui.Res(rr.aec.bm()));
        var devicesRow = Ui.Leading(Ui.Text(Translate(rr.aec.Kh(), rr.aec.KI())), devices);
        // The check and deactivate buttons call the licence directly, and their labels and enabled
        // state come from the refresher.
        var check = Ui.Btn(Translate(rr.aec.Ki(), rr.aec.KJ()), () => license.RefreshAsync());
        var deactivate = Ui.Btn(Translate(rr.aec.Kj(), rr.aec.KK()), () => license.ReleaseAsync());
        var actions = Ui.Row(8, check, deactivate);
        var input = new TextBox();
        Ui.Placeholder(input, rr.aec.Kk());
        // Created with an empty action; clicks are routed through Activate, which repeats the
        // enabled check.
        var activate = Ui.Btn(Translate(rr.aec.fY(), rr.aec.fy()), () => { });
        activate.Click += (_, _) => _ = Activate();
        var entry = Ui.FieldWithButton(input, activate);
        // Activation needs non-blank input and license.InFlight returning false.
        void RefreshEnabled() => activate.IsEnabled = !license.InFlight && input.Text.Trim().Length > 0;
        // Enter submits rather than inserting a line, which a single-line form would discard anyway.
        input.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = Activate(); };
        input.TextChanged += (_, _) => RefreshEnabled();
        var note = Ui.Note(rr.aec.B());

        // A licence issued for offline use: a request this machine copies out, and the lease
        // that comes back for it.
        var request = new TextBox
        {
            Text = license.DeviceId,
            IsReadOnly = true,
            FontFamily = Ui.Font(rr.aec.jL()),
            FontSize = TextSize.Note,
            BorderThickness = new(0),
            Background = Brushes.Transparent,
            Padding = new(0),
            TextWrapping = TextWrapping.Wrap,
        };
        var copy = Ui.Btn(Translate(rr.aec.KL(), rr.aec.Kl()), () => { });
        // After copying, the label changes and stays changed for the life of the window.
        copy.Click += (_, _) => { Ui.Copy(license.DeviceId); copy.Content = Translate(rr.aec.px(), rr.aec.pY()); };
        var offlineKey = new TextBox();
        Ui.Placeholder(offlineKey, Translate(rr.aec.Kg(), rr.aec.KH()));
        var lease = new TextBox { TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinLines = 2, MaxLines = 4, VerticalContentAlignment = VerticalAlignment.Top };
        Ui.Placeholder(lease, Translate(rr.aec.KM(), rr.aec.Km()));
        // A null message from license.ApplyKey(lease, key) counts as success and clears both boxes. Any
        // other message is kept and shown in the note on the next refresh.
        var use = Ui.Btn(Translate(rr.aec.KN(), rr.aec.Kn()), () => { message = license.ApplyKey(lease.Text, offlineKey.Text); if (message is null) { lease.Text = rr.aec.B(); offlineKey.Text = rr.aec.B(); } Refresh(); });
        // Only the lease is required to enable the button; the offline key box may be blank.
        void RefreshUse() => use.IsEnabled = lease.Text.Trim().Length > 0;
        lease.TextChanged += (_, _) => RefreshUse();
        RefreshUse();

        var offline = new Expander
        {
            Header = Ui.Text(Translate(rr.aec.KO(), rr.aec.Ko())),
            Content = Ui.Stack(8, Ui.Note(Translate(rr.aec.KP(), rr.aec.Kp())), Ui.Leading(request, copy), offlineKey, lease, use.WithAlignment(HorizontalAlignment.Left)),
            Margin = new(0),
        };
        ((FrameworkElement)offline.Content).Margin = new Thickness(0, 8, 0, 0);

        refreshers.Add(() =>
        {
            // The dot takes the accent colour when license.IsActive is true and another resource
            // otherwise.
            dot.Fill = license.IsActive ? Brand.Accent : Ui.Res(rr.aec.eV());
            summary.Text = license.Summary;
            var key = license.ServerUrl;
            masked.Text = key is null ? rr.aec.B() : Licensing.LicenseManager.MaskLicenseKey(key);
            // With a key, its masked form and the check and deactivate buttons show. Without one,
            // the activation field and the offline key box show instead.
            keyRow.Visibility = actions.Visibility = Shown(key is not null);
            entry.Visibility = offlineKey.Visibility = Shown(key is null);
            // The device count appears only when there is a key and license.LicenseDetails?.AmountUsed has a
            // value.
            devicesRow.Visibility = Shown(key is not null && license.LicenseDetails?.AmountUsed is not null);
            if (license.LicenseDetails is { AmountUsed: not null } used)
                devices.Text = Translate($"{used.AmountUsed}{rr.aec.py()}{used.AmountLimit}", $"{used.AmountUsed}{rr.aec.pZ()}{used.AmountLimit}");
            check.Content = license.InFlight ? Translate(rr.aec.fP(), rr.aec.fp()) : Translate(rr.aec.Ki(), rr.aec.KJ());
            check.IsEnabled = deactivate.IsEnabled = !license.InFlight;
            activate.Content = license.InFlight ? Translate(rr.aec.pz(), rr.aec.QA()) : Translate(rr.aec.fY(), rr.aec.fy());
            RefreshEnabled();
            // The message from the last activation or lease takes precedence over license.Error, then
            // license.Notice. The note is hidden only when all three are null.
            var text = message ?? license.Error ?? license.Notice;
            note.Text = text ?? rr.aec.B();
            note.Visibility = Shown(text is not null);
        });
        return Page(
            Section(Translate(rr.aec.fW(), rr.aec.fw()), new UIElement[] { line, keyRow, devicesRow, actions, entry, note }, Translate(rr.aec.KQ(), rr.aec.Kq())),
            Section(null, new UIElement[] { offline }, (string?)null),
            Section(null, new UIElement[] { Ui.Row(8, Ui.Btn(Translate(rr.aec.KR(), rr.aec.Kr()), () => Ui.Open(Website.Pricing)),
                Ui.Btn(Translate(rr.aec.KS(), rr.aec.Ks()), () => Ui.Open(Website.Account))) }, (string?)null)
        );

        async Task Activate()
        {
            // Enter reaches here even when the button is disabled, so the same enablement rule
            // guards both paths.
            if (!activate.IsEnabled) return;
            message = await license.ConnectAsync(input.Text);
            // On success the field would otherwise still show the key just consumed.
            if (message is null) input.Text = rr.aec.B();
            Refresh();
        }
    }
}
