/*
 * Builds a three-step setup panel and rebuilds it from scratch whenever its state changes. A
 * three-second timer runs only between Loaded and Unloaded and calls Refresh. Refresh reads the
 * extension's install state and the service's mail timestamps into fields, then calls Render.
 * Render works out each step's completion from those fields, and a timestamp counts only if it
 * parses and is under 15 minutes old. Connect starts pairing, re-renders to show progress, waits
 * four seconds, then refreshes so the new pairing can appear.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Meow.Core;

namespace Meow.App;

/// <summary>The Email tab: prove the extension is installed, then prove it reports.</summary>
public sealed class MailSetupView : UserControl
{
    private readonly BotModel model;
    private readonly DispatcherTimer ticker = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly StackPanel root = new();

    private bool installed;
    /// <summary>
    /// Timestamp strings from the service; a null pairedAt selects the "No tab reached the bridge"
    /// text in step 2.
    /// </summary>
    private string? pairedAt, gmailAt, outlookAt;
    private bool connecting;
    private string connectNote = "";
    private bool refreshing;

    public MailSetupView(BotModel model)
    {
        this.model = model;
        Content = root;
        // Poll while the tab is open — reporting after a page is opened lands
        // within seconds, and the user is sitting here waiting for exactly that.
        ticker.Tick += async (_, _) => await Refresh();
        // Refreshes at once on load rather than waiting three seconds for the first tick.
        Loaded += async (_, _) => { ticker.Start(); await Refresh(); };
        Unloaded += (_, _) => ticker.Stop();
        // The first render happens before any data arrives, so every step starts not done.
        Render();
    }

    /// <summary>
    /// A recent inbox report also counts as pairing, even when pairedAt is stale or null.
    /// </summary>
    private bool Paired => Recent(pairedAt) || Recent(gmailAt) || Recent(outlookAt);
    private bool Reporting => Recent(gmailAt) || Recent(outlookAt);
    /// <summary>
    /// Step 1 shows done whenever pairing is seen, even if the install check returned false.
    /// </summary>
    private bool Added => installed || Paired;

    /// <summary>
    /// A null or unparseable value is not recent, and the comparison is strict: a value 14 minutes
    /// old is recent, one exactly 15 minutes old is not.
    /// </summary>
    private static bool Recent(string? iso)
        => Parse(iso) is { } at && DateTime.Now - at < TimeSpan.FromMinutes(15);

    /// <summary>
    /// Any offset in the string is applied, then the value is converted to local time so it
    /// compares directly with DateTime.Now.
    /// </summary>
    private static DateTime? Parse(string? iso)
        => iso is not null && DateTimeOffset.TryParse(iso,
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t)
            ? t.LocalDateTime : null;

    private async Task Refresh()
    {
        if (model.Preview)
        {
            (installed, pairedAt, gmailAt, outlookAt) = model.PreviewMail;
            Render();
            return;
        }
        // Stops refreshes from overlapping when a slow call outlasts the tick, or when Connect's
        // refresh lands alongside a tick. Preview mode returns before this guard.
        if (refreshing) return;
        refreshing = true;
        try
        {
            // Runs the install check off the UI thread.
            installed = await Task.Run(ChromeLinks.ExtensionInstalled);
            try
            {
                // If this call fails, the previous timestamps are kept, so the view keeps showing
                // the last known state.
                MailStatus s = (await new ReplyClient(model.Service.BaseUrl, model.Service.Token).MailNotices()).Item2;
                pairedAt = s.PairedAt;
                gmailAt = s.GmailAt;
                outlookAt = s.OutlookAt;
            }
            catch { /* transient while the service starts */ }
        }
        finally
        {
            // Clears the guard and re-renders even when the install check throws.
            refreshing = false;
            Render();
        }
    }

    /// <summary>One click opens Chrome to pair the extension.</summary>
    private async Task Connect()
    {
        // While set, the Connect button is disabled and reads "Connecting…".
        connecting = true;
        Render();
        try
        {
            await ChromeLinks.Pair(model);
            connectNote = "Chrome opened — give it a few seconds, then check below.";
        }
        catch
        {
            connectNote = "Something is off. Click \"Copy link instead\" and paste it into Chrome's address bar.";
        }
        // The note stays after pairing ends, but step 2 shows it only while not Paired.
        connecting = false;
        Render();
        // The connection shows up a little later — watch for it.
        await Task.Delay(4000);
        await Refresh();
    }

    private void Render()
    {
        // Every element is recreated on each render, so no element is kept between renders.
        root.Children.Clear();

        // Without a Chromium browser, say which browsers are needed.
        if (!model.Preview && !ChromeLinks.ChromeInstalled)
        {
            var banner = Ui.Row(6,
                Ui.Icon(Glyph.Clock, 12, Ui.Res(Brand.Ink500)),
                Ui.Text("Requires a Chromium browser (Chrome, Edge, Brave, Arc, Helium).",
                    TextSize.Body, color: Ui.Res(Brand.Ink500)));
            banner.Margin = new Thickness(0, 0, 0, 10);
            root.Children.Add(banner);
        }

        root.Children.Add(Step(1, "Get the app", Added, Added
            ? "It's Chrome's own firewall against phishing — and why it opens links, not quotes. Nothing to hand-write, nothing to copy, nothing to paste."
            : "OpenMessage runs inside Chrome, the same way it does for quotes. It checks your browser, drives it from here, and never gets near your mail contents.",
            Ui.Btn("Set up", () => ChromeLinks.Open([ChromeLinks.StoreUrl]))));
        root.Children.Add(Ui.Divider(10));

        // Order of precedence: pairing wins, then the last connect note, then a null or stale
        // pairedAt.
        string connectDetail = Paired ? "In Gmail and Outlook, use the sidebar."
            : connectNote.Length > 0 ? connectNote
            : pairedAt is null
                ? "No tab reached the bridge — the extension stores the token itself."
                : "The token went to a closed tab — connect again.";
        var connect = Ui.Btn(connecting ? "Connecting…" : Paired ? "Reopen" : "Open",
            () => _ = Connect());
        // Connecting needs step 1 done and no pairing already in progress.
        connect.IsEnabled = !connecting && Added;
        root.Children.Add(Step(2, "Connect it", Paired, connectDetail, connect));
        root.Children.Add(Ui.Divider(10));

        // This extra element appears only until an inbox reports.
        var check = Reporting ? null : Ui.Secondary("Check", TextSize.Note);
        root.Children.Add(Step(3, "Let it report", Reporting, InboxText,
            Ui.Btn("Open Gmail and Outlook", () => ChromeLinks.Open(ChromeLinks.MailTabs)), check));
    }

    /// <summary>Both inboxes: says which one has reported recently and when.</summary>
    private string InboxText
    {
        get
        {
            // Example: with Gmail 5 minutes old and Outlook 2 hours old, only Gmail passes the
            // filter, giving "Live — Gmail 5 min ago".
            var live = new[] { ("Gmail", gmailAt), ("Outlook", outlookAt) }
                .Where(x => Recent(x.Item2)).Select(x => $"{x.Item1} {Relative(x.Item2)}").ToList();
            // With nothing live, the newest timestamp that parses gives the "stopped" text. Max
            // over an empty nullable sequence is null, so that branch is skipped when nothing
            // parses.
            if (live.Count > 0) return "Live — " + string.Join(" · ", live);
            // Nobody is watching any more, but the last report is still true.
            if (new[] { gmailAt, outlookAt }.Select(Parse).Where(d => d is not null).Max() is { } at)
                return $"Stopped reporting {Relative(at)} — open Gmail or Outlook to resume.";
            return "Not yet — open a Gmail or Outlook tab, then check again.";
        }
    }

    private static string Relative(string? iso)
        => Parse(iso) is { } at ? Relative(at) : "at an unreadable time";

    /// <summary>
    /// Example: 90 minutes gives "1h ago". Thirty hours before 01:00 falls two calendar days back,
    /// so it gives "1d ago", not "yesterday".
    /// </summary>
    private static string Relative(DateTime date)
    {
        var span = DateTime.Now - date;
        if (span < TimeSpan.FromMinutes(1)) return "just now";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} min ago";
        if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours}h ago";
        return date.Date == DateTime.Today.AddDays(-1) ? "yesterday" : $"{(int)span.TotalDays}d ago";
    }

    /// <summary>One numbered stage: a numeral in an empty ring until done,
    /// then a check mark.</summary>
    private static UIElement Step(int n, string title, bool done, string detail, Button action,
        UIElement? more = null)
    {
        // The ring holds its size in both states, so the rows stay aligned.
        UIElement glyph = done
            ? Ui.Icon(Glyph.Check, 16, Brand.Accent)
            : new Border
            {
                Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
                BorderBrush = Ui.Res(Brand.Ink300), BorderThickness = new Thickness(1.3),
                Child = new TextBlock
                {
                    Text = n.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.Res(Brand.Ink300),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
        // Fixes the glyph at 16 wide so the check icon takes the same room as the ring.
        if (glyph is FrameworkElement gf) gf.Width = 16;

        var column = Ui.Stack(1, Ui.Text(title, TextSize.Body, FontWeights.Medium),
            Ui.Secondary(detail, TextSize.Note));

        var head = Ui.Leading(Ui.Beside(glyph, column, 10), action, 8);
        var stack = new StackPanel();
        stack.Children.Add(head);
        if (more is not null)
        {
            // 26 is the 16-wide glyph plus the 10 passed to Beside, which lines the extra element
            // up under the title column.
            if (more is FrameworkElement f) f.Margin = new Thickness(26, 8, 0, 0);
            stack.Children.Add(more);
        }
        return stack;
    }
}
