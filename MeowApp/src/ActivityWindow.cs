/*
 * Shows the activity log as a list, narrowed by a kind filter and a search string, with day
 * headings, plus a separate cost view built from a Usage report. A static field holds the one open
 * window: Show creates or reuses it, and closing clears the field so the next Show builds a new
 * one. While the window is visible, a three-second timer calls Reload, which re-reads the log only
 * when its stamp has changed. Render then picks the log list or the cost panel from the current
 * filter. In the cost view each tick also refetches usage through LoadCost, and RenderCost draws
 * it.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Meow.Core;

namespace Meow.App;

// What happened recently
//
// A window rather than a menu, because the reason you open this is to read.
// It shows the whole activity record, with filters and a search to narrow it
// down, and a separate view of provider spend estimates.
//
// While it's open it checks the log file every few seconds and reloads it
// when it has changed.
public partial class ActivityWindow : Window
{
    /// <summary>
    /// Set from outside and awaited by LoadCost. While it is null, every load yields no usage, so
    /// the cost view says usage is unavailable.
    /// </summary>
    public static Func<Task<Usage?>>? UsageSource { get; set; }

    // The open window, so we can refresh it when the language changes,
    // same as the tray menu and the inspector do.
    static ActivityWindow? window;
    /// <summary>
    /// Only a visible window is rebuilt. Labels are set in the constructor, so closing and showing
    /// a new instance is what brings in the new language. Close runs the Closed handler, which
    /// nulls window, so the Show that follows constructs a fresh window rather than reusing the old
    /// one.
    /// </summary>
    static ActivityWindow() => Interface.LanguageChanged += () =>
    {
        var old = window;
        if (old is null || !old.IsVisible) return;

        // Taken before Close, because the old window is gone once the new one exists.
        var (x, y, w, h) = (old.Left, old.Top, old.Width, old.Height);
        old.Close();
        Show();
        if (window is not null)
        {
            // Applied after Show so the new window, which would otherwise open centred on screen,
            // lands where the old one was.
            window.Left = x; window.Top = y;
            window.Width = w; window.Height = h;
        }
    };

    /// <summary>
    /// Started only while the window is visible, and stopped when it is hidden or closed.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Declaration order is the button order, since the constructor walks Enum.GetValues. Cost is
    /// not an entry kind: Matches lets nothing through for it, and Render swaps in the cost panel
    /// instead.
    /// </summary>
    enum Filter { All, Replies, Quiet, Mail, Commands, Errors, Cost }
    Filter filter = Filter.All;
    /// <summary>
    /// The last usage fetched or handed in. costRead tells "not fetched yet" apart from "fetched
    /// and got null".
    /// </summary>
    Usage? cost;
    bool costRead;

    /// <summary>
    /// Replaced as a whole by Reload, never edited in place.
    /// </summary>
    List<ActivityLog.Entry> entries = new();
    (long size, DateTime modified) stamp = (-1, DateTime.MinValue);

    /// <summary>
    /// Errors has no arm of its own and falls to the default, labelled Problems. ShowCost finds the
    /// Cost button by comparing against this text.
    /// </summary>
    static string Label(Filter filter) => filter switch
    {
        Filter.All => Meow.Core.Language.Translate("All", "すべて"),
        Filter.Replies => Meow.Core.Language.Translate("Replies", "返答"),
        Filter.Quiet => Meow.Core.Language.Translate("Quiet", "静かな通知"),
        Filter.Mail => Meow.Core.Language.Translate("Mail", "メール"),
        Filter.Commands => Meow.Core.Language.Translate("Commands", "コマンド"),
        Filter.Cost => Meow.Core.Language.Translate("Cost", "費用"),
        _ => Meow.Core.Language.Translate("Problems", "問題"),
    };

    /// <summary>
    /// Replies covers both Sent and Read entries.
    /// </summary>
    static bool Matches(Filter filter, ActivityLog.Kind kind) => filter switch
    {
        Filter.All => true,
        Filter.Replies => kind is ActivityLog.Kind.Sent or ActivityLog.Kind.Read,
        Filter.Quiet => kind == ActivityLog.Kind.Quiet,
        Filter.Mail => kind == ActivityLog.Kind.Mail,
        Filter.Commands => kind == ActivityLog.Kind.Command,
        Filter.Errors => kind == ActivityLog.Kind.Error,
        Filter.Cost => false,
        _ => true,
    };

    public static void Show()
    {
        // Reuses the open window if there is one. The cast reaches Window's instance Show, which
        // this static Show hides.
        window ??= new ActivityWindow();
        ((Window)window).Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    internal ActivityWindow()
    {
        InitializeComponent();
        Ui.Prepare(this);

        // IsChecked is set before the Checked handler is attached, so checking All at start fires
        // nothing.
        foreach (var filter in Enum.GetValues<Filter>())
        {
            var button = new RadioButton
            {
                Content = Label(filter),
                GroupName = "Filter",
                Style = Ui.StyleOf("SegButton"),
                IsChecked = filter == Filter.All,
            };
            // Render runs first, so the cost panel appears at once with whatever it has. LoadCost
            // is not awaited and fills the panel in when the fetch ends.
            button.Checked += (_, _) => { this.filter = filter; Render(); if (filter == Filter.Cost) LoadCost(); };
            Filters.Children.Add(button);
        }

        Title = Meow.Core.Language.Translate("Recent activity", "最近の動作");
        ShowLog.Content = Meow.Core.Language.Translate("Open log file", "ログファイルを開く");
        ClearSearch.ToolTip = Meow.Core.Language.Translate("Clear search", "検索をクリア");
        Ui.Placeholder(Search, Meow.Core.Language.Translate("Search recent activity", "最近の動作を検索"));

        Search.TextChanged += (_, _) =>
        {
            // The clear button shows only while there is text, and every keystroke re-renders the
            // list.
            ClearSearch.Visibility = Search.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            Render();
        };
        // Emptying the text raises TextChanged, which hides the button and re-renders.
        ClearSearch.Click += (_, _) => Search.Text = string.Empty;

        ShowLog.Click += (_, _) =>
        {
            // Which app opens .log files is often not set, and then the
            // system asks instead. That reads as unfinished, so the file
            // opens in Notepad. Without a file it goes to the folder
            // rather than showing a dialog.
            if (File.Exists(ActivityLog.File))
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + ActivityLog.File + "\"") { UseShellExecute = false });
            else
                Ui.Open(ActivityLog.Folder);
        };

        // In the cost view usage is refetched on every tick, whether or not the log changed.
        timer.Tick += (_, _) => { Reload(); if (filter == Filter.Cost) LoadCost(); };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                // The timer was stopped while hidden, so activity may have gone by with nothing reading
                // the file. Catching up first means it is never stale.
                Reload();
                timer.Start();
            }
            else timer.Stop();
        };
        // Nulling the static field lets Show and the language handler build a fresh window next
        // time.
        Closed += (_, _) => { timer.Stop(); window = null; };
    }

    void Reload()
    {
        // If the stamp matches the last one seen, the log is neither re-read nor re-rendered. A
        // change in size or modified time re-reads the whole file.
        var now = ActivityLog.Stamp();
        if (now == stamp) return;

        stamp = now;
        entries = ActivityLog.Read();
        Render();
    }

    void Render()
    {
        // In the cost view, search and the log button are hidden, since neither applies to spend.
        var showingCost = filter == Filter.Cost;
        CostPanel.Visibility = showingCost ? Visibility.Visible : Visibility.Collapsed;
        SearchBox.Visibility = ShowLog.Visibility = showingCost ? Visibility.Collapsed : Visibility.Visible;

        if (showingCost)
        {
            List.Visibility = Empty.Visibility = Visibility.Collapsed;
            Count.Text = Meow.Core.Language.Translate("Provider spend estimates", "プロバイダーの使用量見積もり");
            RenderCost();
            return;
        }

        // The search is trimmed and matched against each entry's raw text, ignoring case under the
        // current culture. An empty query keeps everything the filter allows.
        var query = Search.Text.Trim();
        var shown = entries
            .Where(e => Matches(filter, e.Kind)
                && (query.Length == 0 || e.Raw.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
            .ToList();

        // A heading before each new day, so scrolling back to find when
        // something happened doesn't mean reading every timestamp.
        var rows = new List<object>(shown.Count + 16);
        // A heading goes in whenever an entry's date differs from the previous entry's. For
        // example, two entries on one day and one on the next give a heading, two items, another
        // heading and one item.
        DateTime? today = null;
        // Brushes are looked up once per render, not per row. Error entries take the danger
        // versions for the tint, icon background and detail text.
        var action = Ui.Res("Faint"); var actionErr = Ui.Res("Danger");
        var note = Ui.Res("Pale"); var noteErr = Ui.Res("SoftDanger");
        foreach (var e in shown)
        {
            if (today != e.Time.Date)
            {
                today = e.Time.Date;
                rows.Add(new ActivityDay(DayTitle(e.Time.Date)));
            }
            rows.Add(new ActivityItem(
                e.Symbol, e.Title, e.DetailWithSpend, Ui.LongTime(e.Time), e.Raw,
                e.IsError ? actionErr : action, e.IsError ? noteErr : note, e.IsError ? actionErr : action));
        }
        List.ItemsSource = rows;

        var empty = shown.Count == 0;
        Empty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        List.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        // The empty state tells an empty log apart from a log where nothing matched the filter or
        // search.
        EmptyIcon.Text = entries.Count == 0 ? "○" : "⌕";
        EmptyTitle.Text = entries.Count == 0 ? Meow.Core.Language.Translate("No activity recorded", "動作はまだ記録されていません") : Meow.Core.Language.Translate("No matches", "一致する項目がありません");
        EmptyText.Text = entries.Count == 0 ? Meow.Core.Language.Translate("Events will appear here after the agent runs.", "エージェントが動くと、ここに記録された操作が表示されます。") : Meow.Core.Language.Translate("Clear the search or switch the filter.", "検索条件を消すか、フィルターを変更してください。");
        // Counts entries only; day headings are not included.
        Count.Text = Meow.Core.Language.Translate($"{shown.Count} shown", $"{shown.Count} 件表示");
    }

    async Task LoadCost()
    {
        // No source or a failed read is just no usage to show, not something
        // worth an error message over.
        Usage? usage = null;
        try { if (UsageSource is not null) usage = await UsageSource(); }
        catch { }
        cost = usage;
        costRead = true;
        // When the user has left the cost view, the result is kept in cost but not drawn until
        // that view is shown again.
        if (filter == Filter.Cost) RenderCost();
    }

    // Switches to the cost view with usage the caller already has, so the
    // numbers are on screen at once rather than "Reading usage" while it
    // fetches them.
    internal void ShowCost(Usage? usage)
    {
        // Checking the Cost button fires its Checked handler, which sets the filter and starts
        // LoadCost. A fetch that finishes after these lines replaces the usage set here.
        foreach (var button in Filters.Children.OfType<RadioButton>())
            button.IsChecked = Equals(button.Content, Label(Filter.Cost));

        cost = usage;
        costRead = true;
        filter = Filter.Cost;
        Render();
    }

    void RenderCost()
    {
        CostRows.Children.Clear();
        // Three cases lead here. Nothing fetched yet shows "Reading usage", a null report shows
        // "unavailable", and zero requests shows "no successful requests".
        if (cost is not { Requests: > 0 })
        {
            CostRows.Children.Add(Ui.Text(
                !costRead ? Meow.Core.Language.Translate("Reading usage", "使用量を取得しています") : cost is null ? Meow.Core.Language.Translate("Usage is unavailable", "使用量を取得できません") : Meow.Core.Language.Translate("No successful requests yet", "成功したリクエストはまだありません"),
                TextSize.Body, color: Ui.Res("Faint")));
            return;
        }

        // The first heading gets a 12-point top margin and later ones 20.
        var first = true;
        void Head(string text)
        {
            var title = Ui.Text(text, TextSize.Body, FontWeights.SemiBold);
            title.Margin = new Thickness(0, first ? 12 : 20, 0, 6);
            CostRows.Children.Add(title);
            first = false;
        }
        void Row(string title, string detail, string? estimate)
        {
            var text = new StackPanel();
            text.Children.Add(Ui.Text(title, TextSize.Body));
            text.Children.Add(Ui.Text(detail, TextSize.Note, color: Ui.Res("Faint")));

            // A row with no estimate shows "No price" in the faint brush instead of an amount.
            var value = Ui.Text(estimate is null ? Meow.Core.Language.Translate("No price", "価格なし") : Meow.Core.Language.Translate("About " + estimate, "約 " + estimate),
                TextSize.Body, color: estimate is null ? Ui.Res("Faint") : null);
            value.VerticalAlignment = VerticalAlignment.Center;

            CostRows.Children.Add(Ui.Leading(text, value, 10));
            CostRows.Children.Add(Ui.Divider(8));
        }

        Head(Meow.Core.Language.Translate("Today", "今日"));
        // A missing provider list counts as empty here.
        foreach (var provider in cost.Providers ?? [])
            Row(provider.ProviderName, Requests(provider.Requests), provider.Estimate);

        // Only when the report had no per-provider breakdown at all. Summing
        // the rows above instead would show the same amount twice in the
        // common single-provider case.
        if (cost.Providers is null && cost.CostUsd is { } amount)
            Row(Meow.Core.Language.Translate("Estimated total", "見積もり合計"), Requests(cost.Requests),
                new UsageCost { Provider = "", Model = "", Day = "", Requests = cost.Requests, CostUsd = amount }.Estimate);

        if (cost.Models is { Count: > 0 })
        {
            Head(Meow.Core.Language.Translate("By model", "モデル別"));
            foreach (var model in cost.Models)
                Row(model.Model ?? model.ProviderName, Requests(model.Requests), model.Estimate);
        }

        Head(Meow.Core.Language.Translate("Recent usage", "最近の使用量"));
        // Groups by the provider's own date, which is what the report is in,
        // not re-dated against this machine's clock.
        foreach (var group in (cost.Days ?? [])
            .Where(d => d.Day is not null)
            .GroupBy(d => d.Day!))
        {
            // A key in yyyy-MM-dd form becomes Today, Yesterday or a formatted date. Any other key
            // is shown as it stands. Days with no date were dropped above, and groups keep the
            // order of their first appearance.
            var title = DateTime.TryParseExact(group.Key, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var day)
                ? DayTitle(day) : group.Key;
            Head(title);
            foreach (var row in group)
                Row(row.Model ?? row.ProviderName, Requests(row.Requests), row.Estimate);
        }
    }

    /// <summary>
    /// Compared against this machine's local date. English titles use Ui.English with a
    /// weekday-day-month pattern, and other languages use the current language's culture.
    /// </summary>
    static string DayTitle(DateTime day) =>
        day == DateTime.Today ? Meow.Core.Language.Translate("Today", "今日")
        : day == DateTime.Today.AddDays(-1) ? Meow.Core.Language.Translate("Yesterday", "昨日")
        : Meow.Core.Language.Current == Meow.Core.AppLanguage.English
        ? day.ToString("ddd d MMM", Ui.English)
        : day.ToString("M月d日（ddd）", Meow.Core.Language.Culture);

    /// <summary>
    /// Shared by every cost row to phrase a request count in the current language.
    /// </summary>
    internal static string Requests(long n) => Meow.Core.Language.Translate(
        $"{n} requests",
        $"{n} 件のリクエスト");
}

// One row in the activity list. Colors are picked when the item is built
// rather than left to a converter.
public sealed record ActivityItem(
    string Symbol, string Title, string Detail, string Time, string Raw,
    System.Windows.Media.Brush Tint, System.Windows.Media.Brush IconBackground,
    System.Windows.Media.Brush DetailBrush);
public sealed record ActivityDay(string Title);
