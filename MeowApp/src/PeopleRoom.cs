/*
 * Lays out a page of five grid rows: a tab picker, a stage that plays a demo film or shows its
 * still, a brand bar with upgrade and licence buttons, a spacer, and the contacts controls. Each
 * state-dependent part registers a closure in one shared refresher list. Refresh runs them all
 * when the nested Theater raises Changed, when a film is picked or previewed, or when a still
 * finishes loading. Theater owns the media elements and plays only the shown film. The page calls
 * it through Roll on load, on a pick and on restore from minimized, and stops it on unload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Meow.Core;
using L = Meow.Core.Language;

namespace Meow.App;

/// <summary>The page that shows the demo films of the contact reports.</summary>
public sealed class PeopleRoom : Border
{
    /// <summary>
    /// Design size of the page; the resize handler gives the stage any height the page has beyond
    /// Natural.Height.
    /// </summary>
    public static readonly Size Natural = new(780, 672);
    public static readonly Size Smallest = new(620, 460);

    /// <summary>
    /// Design height of the film area, and the floor it never shrinks below however short the page
    /// gets.
    /// </summary>
    private const double FilmHeight = 407;
    private const double MinFilm = 180;
    /// <summary>
    /// Tab order in the picker, and the fallback order for loading stills.
    /// </summary>
    private static readonly ReportKind[] Films = [ReportKind.Recap, ReportKind.Timeline];

    private readonly BotModel model;
    private readonly Action enterLicense;
    /// <summary>
    /// State-dependent painters added by Picker, Stage, EndCard, Bar, each Cta and Contacts;
    /// Refresh runs them in the order they were added.
    /// </summary>
    private readonly List<Action> refreshers = [];
    private readonly Theater theater = new();
    /// <summary>
    /// The report on screen. shownOver forces the end card; Preview sets it and Pick clears it.
    /// </summary>
    private ReportKind film;
    private bool shownOver;
    /// <summary>
    /// The window whose StateChanged is hooked, kept so a second Loaded event does not subscribe
    /// again.
    /// </summary>
    private Window? host;

    private readonly Grid stage = new();
    /// <summary>
    /// Scaled 2.1 times about its centre, so a blurred copy of the still spreads well past the
    /// screen it sits behind.
    /// </summary>
    private readonly Image glow = new()
    {
        Stretch = Stretch.Fill,
        Opacity = 0.75,
        IsHitTestVisible = false,
        RenderTransformOrigin = new Point(0.5, 0.5),
        RenderTransform = new ScaleTransform(2.1, 2.1),
    };
    private readonly Border shadow = new() { IsHitTestVisible = false };
    /// <summary>
    /// Casts the drop shadow under the screen; Fit keeps its corner radius matched to the screen's
    /// clip.
    /// </summary>
    private readonly Border shadowShape = new()
    {
        Background = Brushes.Black,
        Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.55, BlurRadius = 48, ShadowDepth = 14, Direction = 270 },
    };
    /// <summary>
    /// Holds the poster, the films and the overlays, in that drawing order.
    /// </summary>
    private readonly Grid screen = new() { Background = Brushes.Black };
    private readonly Image poster = new() { Stretch = Stretch.Uniform };
    private readonly Border frame = new() { BorderBrush = White(0.09), BorderThickness = new Thickness(1), IsHitTestVisible = false };
    private readonly Grid endCard = new() { Visibility = Visibility.Collapsed };
    private readonly StackPanel endWords = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Builds the layout once; everything that changes later is painted by the refreshers.
    /// </summary>
    public PeopleRoom(BotModel model, Action enterLicense)
    {
        this.model = model;
        this.enterLicense = enterLicense;
        Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x0B, 0x0D));
        Padding = new Thickness(28, 18, 28, 14);
        ClipToBounds = true;
        System.Windows.Documents.TextElement.SetForeground(this, Brushes.White);

        var grid = new Grid();
        var stageRow = new RowDefinition();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Picker
        grid.RowDefinitions.Add(stageRow);
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Brand
        // The star spacer takes leftover height between the bar and the contacts, keeping at least
        // 10.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 10 });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Contacts

        // The stage is added first so the picker and bar draw over its enlarged glow.
        Place(grid, Stage(), 1, 14);
        Place(grid, Picker(), 0, 0);
        Place(grid, Bar(), 2, 18);
        Place(grid, Contacts(), 4, 0);

        // The stage gets the film's design height plus whatever the window has beyond its
        // design size, but never less than the smallest film.
        SizeChanged += (_, _) =>
        {
            // ActualHeight includes this border's padding. Example: at 800 tall, extra is 128 and
            // the row gets 14 + 535. At 400, 407 - 272 = 135 falls under MinFilm, so the row gets
            // 14 + 180.
            var extra = ActualHeight - Natural.Height;

            stageRow.Height = new GridLength(14 + Math.Max(MinFilm, FilmHeight + extra));
        };
        Child = grid;

        theater.Changed += Refresh;
        // Watch needs the hosting window, which only exists once the page is in a loaded tree;
        // Roll then starts the current film.
        Loaded += (_, _) => { Watch(); Roll(); };
        // Unloading only pauses; the media elements stay open until Release.
        Unloaded += (_, _) => theater.Stop();

        // Stills load in the background; each one triggers a Refresh when ready.
        _ = LoadStills();
    }

    /// <summary>
    /// Repaints every dependent part from current state, so it is safe to call after any change.
    /// </summary>
    public void Refresh()
    {
        foreach (var refresh in refreshers)
            refresh();
    }

    /// <summary>The film is the heaviest thing on the page. Whoever isn't showing it lets go of it.</summary>
    public void Release()
        => theater.Release();

    /// <summary>
    /// Switches to a report without calling Roll, so nothing starts playing. Unlike Pick, it
    /// repaints even when the kind is unchanged.
    /// </summary>
    internal void Preview(ReportKind kind, bool over)
    {
        film = kind;
        shownOver = over;
        Fit();
        Refresh();
    }

    /// <summary>
    /// Re-evaluated on every read, so each refresh reflects the current licence state.
    /// </summary>
    private bool Member => model.License.IsActive;

    /// <summary>
    /// Any kind other than Recap gets the timeline title.
    /// </summary>
    private static string Title(ReportKind kind)
        => kind == ReportKind.Recap ? L.Translate(Strings.RecapTitle, "年度回忆") : L.Translate(Strings.TimelineTitle, "时间");

    /// <summary>
    /// Replaces the part's whole margin with a top gap; parts that are not FrameworkElements get no
    /// gap.
    /// </summary>
    private static void Place(Grid grid, UIElement part, int row, double above)
    {
        Grid.SetRow(part, row);
        if (part is FrameworkElement element)
            element.Margin = new Thickness(0, above, 0, 0);
        grid.Children.Add(part);
    }

    /// <summary>
    /// One tab per film; each tab keeps its own hover flag, captured by its handlers and painter.
    /// </summary>
    private UIElement Picker()
    {
        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var kind in Films)
        {
            var name = Ui.Text(Title(kind), TextSize.Title, FontWeights.SemiBold, Brushes.White, false);
            name.FontFamily = Ui.Font(WindowsFonts.Heading);
            var mark = new Border
            {
                Width = 24, Height = 3, CornerRadius = new CornerRadius(1.5), Background = Brand.Accent,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 7, 0, 0),
            };
            var view = new Button
            {
                Style = Ui.StyleOf(WindowsTemplates.Tab),
                Content = Ui.Stack(0, name, mark),
            };
            // Only tabs after the first get a left gap.
            if (bar.Children.Count > 0)
                view.Margin = new Thickness(26, 0, 0, 0);
            AutomationProperties.SetName(view, Title(kind));
            view.Click += (_, _) => Pick(kind);

            var hover = false;
            void PaintTab()
            {
                // The selected tab is fully opaque, a hovered one 0.6 and the rest 0.36.
                name.Opacity = film == kind ? 1 : hover ? 0.6 : 0.36;
                // Hidden rather than Collapsed, so the accent bar keeps its space and tabs do not
                // jump in height.
                mark.Visibility = film == kind ? Visibility.Visible : Visibility.Hidden;
            }
            view.MouseEnter += (_, _) => { hover = true; PaintTab(); };
            view.MouseLeave += (_, _) => { hover = false; PaintTab(); };
            refreshers.Add(PaintTab);

            bar.Children.Add(view);
        }
        return bar;
    }

    /// <summary>
    /// Clicking the active tab does nothing, so it does not restart the film.
    /// </summary>
    private void Pick(ReportKind kind)
    {
        if (kind == film)
            return;
        film = kind;
        shownOver = false;
        // Fit runs before Refresh and Roll, so the screen already has the new film's shape when it
        // appears.
        Fit();
        Refresh();
        Roll();

        // The page settles on the next one instead of stopping dead.
        if (!SystemParameters.ClientAreaAnimation)
            return;
        // Fades screen and shadow from 0 to full and the glow back to its designed 0.75 over 0.35
        // seconds; the animations hold their end value.
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        (UIElement, double)[] settling = [(screen, 1), (shadow, 1), (glow, 0.75)];
        foreach (var (view, rest) in settling)
            view.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, rest, TimeSpan.FromSeconds(0.35)) { EasingFunction = ease });
    }

    /// <summary>Spare machines see the stills instead.</summary>
    private void Roll()
    {
        // In stills-only mode no media elements were added to the screen, so only the poster
        // shows.
        if (!DemoMedia.StillsOnly)
            theater.Show(film);
    }

    /// <summary>The reel stops while the window is minimized and starts again when it comes back.</summary>
    private void Watch()
    {
        // Returns if already hooked or not yet inside a window.
        if (host is not null || Window.GetWindow(this) is not { } window)
            return;
        host = window;

        var away = false;
        window.StateChanged += (_, _) =>
        {
            // Minimizing pauses the films and notes that the page went away.
            if (window.WindowState == WindowState.Minimized)
            {
                away = true;
                theater.Stop();
                return;
            }
            // StateChanged also fires between normal and maximized, and only a restore from
            // minimized should restart the film.
            if (!away)
                return;
            away = false;
            // The page may have been unloaded while the window was minimized.
            if (IsLoaded)
                Roll();
        };
    }

    // --- the stage -------------------------------------------------------------------------

    private UIElement Stage()
    {
        shadow.Child = shadowShape;
        // Fant scaling smooths the enlarged glow image.
        RenderOptions.SetBitmapScalingMode(glow, BitmapScalingMode.Fant);

        // The poster goes in first, so it shows through while a film is collapsed, still fetching
        // or failed.
        screen.Children.Add(poster);
        if (!DemoMedia.StillsOnly)
            foreach (var kind in Films)
                screen.Children.Add(theater.Film(kind));

        // Not hit-testable, so clicks pass through to the screen's click handler.
        var play = new Border
        {
            Width = 58, Height = 58, CornerRadius = new CornerRadius(29), Background = Black(0.55),
            IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = Icon(Glyph.PlaySolid, 22, Brushes.White),
        };
        // Always visible; no refresher changes it.
        var soon = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(9),
            Background = Black(0.5), IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Child = Ui.Text(L.Translate(Strings.ComingSoon, "即将推出"), TextSize.Note, FontWeights.SemiBold, Brushes.White, false),
        };

        var sound = Icon(Glyph.Mute, 12);
        var speaker = new Button
        {
            Style = Ui.StyleOf(WindowsTemplates.IconButton),
            Width = 30, Height = 30, Margin = new Thickness(9), Content = sound,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
        };
        speaker.Click += (_, _) => theater.ToggleSound();

        EndCard();

        // Later children draw on top: the end card covers the play mark, and the speaker and frame
        // sit above the end card.
        foreach (UIElement part in new UIElement[] { play, endCard, soon, speaker, frame })
            screen.Children.Add(part);

        // A click starts the film only while the theater is waiting; otherwise it does nothing.
        screen.MouseLeftButtonUp += (_, _) =>
        {
            if (theater.Waiting)
                theater.Start();
        };

        refreshers.Add(() =>
        {
            poster.Source = DemoMedia.Poster(film);
            glow.Source = DemoMedia.Glow(film);

            // The end card shows after a film ends or when a preview forces it.
            var over = theater.Ended || shownOver;
            // In stills-only mode the reel counts as playable, so the speaker still shows.
            var playing = DemoMedia.StillsOnly || !theater.Failed(film);

            endCard.Visibility = Shown(over);
            // The play mark appears only while the film waits for a click, is playable and has not
            // ended.
            play.Visibility = Shown(theater.Waiting && playing && !over);
            speaker.Visibility = Shown(playing && !over);
            sound.Text = theater.Muted ? Glyph.Mute : Glyph.Volume;
            // The label names the action: while muted the button offers sound, otherwise silence.
            var named = theater.Muted ? L.Translate(Strings.SoundOn, "播放声音") : L.Translate(Strings.SoundOff, "静音");
            speaker.ToolTip = named;
            AutomationProperties.SetName(speaker, named);
            screen.Cursor = theater.Waiting ? Cursors.Hand : null;
        });

        // Glow, shadow and screen are stacked centred in that order, so the screen sits on its
        // shadow above the glow; Fit gives all three the same size.
        foreach (FrameworkElement part in new FrameworkElement[] { glow, shadow, screen })
        {
            part.HorizontalAlignment = HorizontalAlignment.Center;
            part.VerticalAlignment = VerticalAlignment.Center;
            stage.Children.Add(part);
        }

        stage.SizeChanged += (_, _) => Fit();
        return stage;
    }

    /// <summary>As big as 16:9 allows. The recap is taller than it is wide, so its width is
    /// whatever the height leaves; the page above chooses the height.</summary>
    private void Fit()
    {
        // Before layout the actual sizes are zero; Fit then returns and the previous sizes stay.
        var width = stage.ActualWidth;
        var available = stage.ActualHeight;
        if (width < 1 || available < 1)
            return;

        var tall = film == ReportKind.Recap;
        double height, span;
        // The recap is 9:16 and limited by height; the timeline is 16:9 and limited by width.
        if (tall)
        {
            // Example: stage 700 by 549. Recap: height = min(549, 1244.4) = 549, span = 308.8,
            // floored to 308. Timeline: span = min(700, 976) = 700, height = 393.75, floored to
            // 393.
            height = Math.Min(available, width * 16 / 9);
            span = height * 9 / 16;
        }
        else
        {
            span = Math.Min(width, available * 16 / 9);
            height = span * 9 / 16;
        }
        // Sizes are floored to whole units; flooring each side separately can shift the ratio by
        // under a unit.
        span = Math.Floor(span);
        height = Math.Floor(height);

        // The corners grow with the picture; the recap's are rounder.
        var radius = height * (tall ? 16.0 / 270.0 : 14.0 / 407.0);

        foreach (FrameworkElement part in new FrameworkElement[] { glow, shadow, screen })
        {
            part.Width = span;
            part.Height = height;
        }
        screen.Clip = new RectangleGeometry(new Rect(0, 0, span, height), radius, radius);
        shadowShape.CornerRadius = frame.CornerRadius = new CornerRadius(radius);
        // Keeps 14 on each side of the end card's text, never going below zero.
        endWords.MaxWidth = Math.Max(0, span - 28);
    }

    /// <summary>
    /// One end card serves both films; its refresher re-spaces it per film.
    /// </summary>
    private void EndCard()
    {
        var greeting = Ui.Text(L.Translate(Strings.FilmEnd, "结束"), TextSize.Body, FontWeights.SemiBold, White(0.9), true);
        greeting.TextAlignment = TextAlignment.Center;
        var ask = Ui.Text(L.Translate(Strings.FilmAsk, "让时光照亮现在"), TextSize.Display, FontWeights.SemiBold, Brand.Accent, false);
        ask.FontFamily = Ui.Font(WindowsFonts.Heading);
        ask.HorizontalAlignment = HorizontalAlignment.Center;
        var cta = Cta();
        cta.HorizontalAlignment = HorizontalAlignment.Center;
        var replay = new Button
        {
            Style = Ui.StyleOf(WindowsTemplates.ChromeButton),
            HorizontalAlignment = HorizontalAlignment.Center,
            Content = Ui.Row(5, Icon(Glyph.Replay, 12), Ui.Text(L.Translate(Strings.FilmReplay, "重播"), TextSize.Note, null, null, false)),
        };
        // Replay rewinds and clears the waiting state, so it plays even when system animations are
        // off.
        replay.Click += (_, _) => theater.Replay();

        foreach (FrameworkElement part in new FrameworkElement[] { greeting, ask, cta, replay })
            endWords.Children.Add(part);
        endCard.Children.Add(endWords);

        refreshers.Add(() =>
        {
            var tall = film == ReportKind.Recap;
            // Recap gaps: ask 8, button 14, replay 10. Timeline gaps: 10, 20 and 12, on a lighter
            // backdrop.
            var size = tall ? 8 : 10;
            endCard.Background = Black(tall ? 0.8 : 0.7);
            ask.Margin = new Thickness(0, size, 0, 0);
            cta.Margin = new Thickness(0, size + (tall ? 6 : 10), 0, 0);
            replay.Margin = new Thickness(0, size + 2, 0, 0);
        });
    }

    // --- brand, action, contacts -------------------------------------------------------------

    private UIElement Bar()
    {
        var about = Ui.Text("", TextSize.Body, null, White(0.85), true);
        var mine = Ui.Text("", TextSize.Body, FontWeights.SemiBold, Brand.Accent, true);
        var tagline = Ui.Text(L.Translate(Strings.BrandTagline, "银河助手"), TextSize.Note, null, White(0.4), true);
        var brand = Ui.Stack(5, about, mine, tagline);
        Grid.SetColumn(brand, 0);
        brand.VerticalAlignment = VerticalAlignment.Center;

        var license = new Button
        {
            Style = Ui.StyleOf(WindowsTemplates.ChromeButton),
            Content = L.Translate(Strings.EnterLicense, Strings.EnterLicenseEn),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        license.Click += (_, _) => enterLicense();

        var cta = Cta();
        cta.HorizontalAlignment = HorizontalAlignment.Right;

        var pair = Ui.Stack(7, cta, license);
        Grid.SetColumn(pair, 1);
        pair.VerticalAlignment = VerticalAlignment.Center;
        pair.Margin = new Thickness(18, 0, 0, 0);

        var bar = new Grid();
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(brand);
        bar.Children.Add(pair);

        refreshers.Add(() =>
        {
            // The first line depends on the selected report.
            about.Text = film == ReportKind.Timeline ? L.Translate(Strings.SortMe, "银河助手") : L.Translate(Strings.SortMeTitle, "给记忆分分类");
            mine.Text = Mine ?? "";
            // The report line is collapsed while no contacts are stored.
            mine.Visibility = Shown(Mine is not null);
            // The licence button is hidden once a licence is active.
            license.Visibility = Shown(!Member);
        });

        return bar;
    }

    /// <summary>The report's own opening line.</summary>
    private string? Mine
    {
        // Returns null when no contacts are stored. Otherwise it quotes the count, for example
        // 240, and adds the year when ContactsFirstYear has one.
        get
        {
            var people = model.ContactCount;
            if (people == 0)
                return null;
            var since = model.ContactsFirstYear;
            return since is { } year
                ? L.Translate($"我为你找到了 {people} 位来自不同年代的联系人，最新添加于 {year} 年",
                    $"I found {people} contacts in your phone from across the years, the latest added in {year}. Tag them and the reports get warmer.")
                : L.Translate($"我为你找到了 {people} 位来自不同年代的联系人",
                    $"I found {people} contacts in your phone from across the years. Tag them and the reports get warmer.");
        }
    }

    /// <summary>
    /// Called twice, for the end card and the bar; each copy registers its own refresher, so both
    /// stay in step.
    /// </summary>
    private Button Cta()
    {
        var label = Ui.Text("", TextSize.Body, FontWeights.SemiBold, null, true);
        label.TextAlignment = TextAlignment.Center;
        var button = new Button
        {
            Style = Ui.StyleOf(WindowsTemplates.Primary),
            Content = label,
            Padding = new Thickness(16, 6, 16, 7),
        };
        button.Click += (_, _) =>
        {
            // Without a licence the button calls LogManager.Write and opens the pricing page instead of
            // a report.
            if (!Member)
            {
                Licensing.LogManager.Write("film", Strings.FilmUpgrade + (film == ReportKind.Recap ? Strings.RecapTitle : Strings.TimelineTitle));
                Ui.Open(Website.Pricing);
                return;
            }
            // A member with contacts goes straight to the report; without contacts, the chosen
            // report is stored so AskAndScan can describe it.
            if (model.ContactCount > 0)
                ReportWindow.Show(model, film, "people");
            else
            {
                model.ReportAfterScan = film;
                AskAndScan();
            }
        };
        refreshers.Add(() =>
        {
            // Three labels: upgrade without a licence, the report's own label with contacts,
            // otherwise the discover label.
            label.Text = !Member ? L.Translate(Strings.FilmUpgrade, "银河助手")
                : model.ContactCount > 0 ? (film == ReportKind.Recap ? L.Translate(Strings.FilmRecapCta, "银河助手") : L.Translate(Strings.FilmTimelineCta, "银河助手"))
                : L.Translate(Strings.Discover, "银河助手");
            // Disabled only for a member with no contacts while a scan runs, since another click
            // would start a second scan.
            button.IsEnabled = !Member || model.ContactCount > 0 || !model.ScanProgress.HasValue;
        });
        return button;
    }

    /// <summary>
    /// Heading, count and actions sit in three columns, and the count takes the middle space.
    /// </summary>
    private UIElement Contacts()
    {
        var rule = new Border { Height = 1, Background = White(0.08), SnapsToDevicePixels = true };

        var heading = Ui.Text(L.Translate(Strings.FilmContacts, "通讯录"), TextSize.Note, FontWeights.SemiBold, White(0.85), false);
        var count = Ui.Text("", TextSize.Note, null, White(0.55), false);
        count.Margin = new Thickness(10, 0, 10, 0);

        var scan = Small("", AskAndScan);
        var stop = Small(L.Translate(Strings.StopScan, "银河助手"), model.StopScan);
        var delete = Small(L.Translate(Strings.DeleteContactData, "银河助手"), () =>
        {
            // Deletes only when the first choice, index 0, is picked.
            if (Alert.Ask(L.Translate(Strings.DeleteContactDataTitle, "联系人数据已删除"), L.Translate(Strings.DeleteContactDataDetail, "联系人数据已删除"),
                [L.Translate(Strings.DeleteContactData, "银河助手"), L.Translate(Strings.Cancel, "结束")]) == 0)
                model.DeleteContacts();
        });

        var group = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        group.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        group.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        group.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var actions = Ui.Row(8, stop, scan, delete);
        Grid.SetColumn(count, 1);
        Grid.SetColumn(actions, 2);
        foreach (FrameworkElement part in new FrameworkElement[] { heading, count, actions })
        {
            part.VerticalAlignment = VerticalAlignment.Center;
            group.Children.Add(part);
        }

        var privacy = Ui.Text(L.Translate(Strings.FilmPrivacy, "银河助手"), TextSize.Note, null, White(0.4), true);
        privacy.Margin = new Thickness(0, 6, 0, 0);

        refreshers.Add(() =>
        {
            // A running scan shows its progress; otherwise the stored count shows.
            if (model.ScanProgress is { } reading)
                count.Text = L.Translate($"正在读取 {reading}", $"Reading {reading}");
            else if (model.ContactCount == 0)
                count.Text = L.Translate(Strings.NotScanned, "银河助手");
            else
            {
                // The scan time uses the "g" pattern, short date and short time, in local time.
                var when = model.ContactsScannedAt is { } taken ? Strings.ScannedAt + taken.ToLocalTime().ToString("g", L.Culture) : "";
                // The suffix is appended only when the stored contacts are incomplete.
                count.Text = $"{model.ContactCount}" + (model.ContactsComplete ? "" : L.Translate(Strings.CountComplete, "已删除全部联系人数据")) + when;
            }

            var scanning = model.ScanProgress is not null;
            // The scan button says allow with no contacts, rescan when complete and finish when
            // partial.
            scan.Content = model.ContactCount == 0 ? L.Translate(Strings.AllowContacts, "银河助手")
                : model.ContactsComplete ? L.Translate(Strings.RescanText, "银河助手") : L.Translate(Strings.FinishScan, "银河助手");
            // Scan and stop swap places during a scan; delete appears only when idle with contacts
            // stored.
            scan.Visibility = Shown(!scanning);
            stop.Visibility = Shown(scanning);
            delete.Visibility = Shown(!scanning && model.ContactCount > 0);
        });

        return Ui.Stack(0, rule, group, privacy);
    }

    /// <summary>
    /// The extra text naming a report is added only when the call-to-action button stored a pending
    /// report.
    /// </summary>
    private void AskAndScan()
    {
        var story = model.ReportAfterScan is { } kind
            ? L.Translate("接下来会读取电脑里已有的通讯录，生成「" + (kind == ReportKind.Recap ? Strings.RecapTitle : Strings.TimelineTitle) + Strings.FilmPermissionNote,
                "Next, your contacts already on this computer are read and \"" + (kind == ReportKind.Recap ? "年度回忆" : "时间") + "\" is made from them. Windows may ask once for your permission to look at contacts, and this time's connection is the choice for all of them.")
            : "";
        // Choosing the first button starts the scan. Cancelling clears the pending report kind set
        // by the call-to-action button.
        if (Alert.Ask(L.Translate(Strings.AllowContactsTitle, "银河助手"), L.Translate(Strings.AllowContactsDetail, "银河助手") + story,
            [L.Translate(Strings.GalaxyTour, "银河启动小助手"), L.Translate(Strings.Cancel, "结束")]) == 0)
            model.ScanContacts();
        else
            model.ReportAfterScan = null;
    }

    private async Task LoadStills()
    {
        // OrderBy is stable, so the current film's stills load first and the rest follow Films
        // order.
        foreach (var kind in Films.OrderBy(other => other == film ? 0 : 1))
        {
            await DemoMedia.Load(kind);
            Refresh();
        }
    }

    // --- shared bits --------------------------------------------------------------------

    private static Button Small(string title, Action action)
    {
        var button = new Button
        {
            Style = Ui.StyleOf(WindowsTemplates.Menu),
            Content = title,
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Collapsed, not Hidden, so hidden parts give their space back.
    /// </summary>
    private static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Opacity becomes alpha: 0.55 × 255 = 140.25, rounded to 140.
    /// </summary>
    private static SolidColorBrush White(double opacity)
        => Frozen(Color.FromArgb((byte)Math.Round(opacity * 255), 255, 255, 255));

    private static SolidColorBrush Black(double opacity)
        => Frozen(Color.FromArgb((byte)Math.Round(opacity * 255), 0, 0, 0));

    /// <summary>
    /// Frozen brushes cannot change, so one can be shared freely.
    /// </summary>
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// With no colour given, the glyph keeps the white foreground inherited from the page.
    /// </summary>
    private static TextBlock Icon(string glyph, double size, Brush? color = null)
    {
        var label = new TextBlock
        {
            Text = glyph,
            FontFamily = Ui.Font(WindowsFonts.Body),
            FontSize = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (color is not null)
            label.Foreground = color;
        return label;
    }

    /// <summary>Plays one film at a time and remembers which ones failed.</summary>
    private sealed class Theater
    {
        private readonly Dictionary<ReportKind, MediaElement> films = [];
        private readonly HashSet<ReportKind> started = [];
        private readonly HashSet<ReportKind> failed = [];
        /// <summary>
        /// The kind being shown; null after Stop or Release, so late MediaEnded or Fetch callbacks
        /// for it do nothing.
        /// </summary>
        private ReportKind? showing;
        private bool released;

        /// <summary>
        /// Starts muted, so each film begins silent until the speaker is clicked.
        /// </summary>
        public bool Muted { get; private set; } = true;
        public bool Ended { get; private set; }
        /// <summary>
        /// True when system animations are off: the film holds its first frame until Start.
        /// </summary>
        public bool Waiting { get; private set; }
        public event Action? Changed;

        public bool Failed(ReportKind kind) => failed.Contains(kind);

        /// <summary>The reel behind one film, built empty the first time someone looks at it.</summary>
        public MediaElement Film(ReportKind kind)
        {
            if (films.TryGetValue(kind, out var film))
                return film;

            // Manual behaviours leave play, pause and close to this class. The element starts
            // collapsed and without a source; Fetch sets the source.
            film = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Manual,
                Stretch = Stretch.Uniform,
                Volume = 1,
                IsMuted = Muted,
                Visibility = Visibility.Collapsed,
            };
            film.MediaOpened += (_, _) => Licensing.LogManager.Write("film",
                Strings.FilmLogPrefix + Name(kind) + Strings.FilmOpened + (film.NaturalDuration.HasTimeSpan ? Strings.FilmDurationSeparator + film.NaturalDuration.TimeSpan.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + Strings.FilmSecondsUnit : ""));
            // Ignored if another film is showing. Pause holds the last frame under the end card.
            film.MediaEnded += (_, _) =>
            {
                if (showing != kind)
                    return;
                film.Pause();
                Ended = true;
                Changed?.Invoke();
            };
            // Marks the kind failed and hides its element, so the poster shows and the play mark
            // and speaker go away.
            film.MediaFailed += (_, e) =>
            {
                Licensing.LogManager.Write("film", Strings.FilmLogPrefix + Name(kind) + Strings.FilmFailed + e.ErrorException?.GetType().Name + ", 0x" + e.ErrorException?.HResult.ToString("X8"));
                failed.Add(kind);
                film.Visibility = Visibility.Collapsed;
                Changed?.Invoke();
            };
            films[kind] = film;
            return film;
        }

        /// <summary>Shows one film from the start and pauses and hides the others.</summary>
        public void Show(ReportKind kind)
        {
            // Pause is called only on films that have been played.
            foreach (var (other, reel) in films)
                if (other != kind)
                {
                    if (started.Contains(other))
                        reel.Pause();
                    reel.Visibility = Visibility.Collapsed;
                }
            showing = kind;
            Ended = false;

            var film = Film(kind);
            film.IsMuted = Muted;
            // Waiting is recomputed on every Show, so each switch honours the current animation
            // setting.
            Waiting = !SystemParameters.ClientAreaAnimation;
            // A film without a source is fetched first. Changed fires now and again when the fetch
            // finishes.
            if (film.Source is null)
                _ = Fetch(kind);
            else
                Roll(kind);
            Changed?.Invoke();
        }

        private async Task Fetch(ReportKind kind)
        {
            // Release may happen during the await; its flag stops anything from being set
            // afterwards.
            var uri = await DemoMedia.Film(kind);
            if (released)
                return;
            if (uri is null)
                failed.Add(kind);
            else if (films[kind].Source is null)
                films[kind].Source = uri;

            // If another film was picked meanwhile, the source is kept but nothing plays. Example:
            // pick Timeline, then switch to Recap before its file arrives; Timeline gets its
            // source and waits, and picking it later goes straight to Roll.
            if (showing != kind)
                return;
            if (uri is not null)
                Roll(kind);
            Changed?.Invoke();
        }

        private void Roll(ReportKind kind)
        {
            var film = films[kind];
            // Rewinds and shows the film; it plays now unless waiting for a click.
            film.Visibility = failed.Contains(kind) ? Visibility.Collapsed : Visibility.Visible;
            film.Position = TimeSpan.Zero;
            if (!Waiting)
                Play(kind);
        }

        public void Start()
        {
            // Clears waiting, then plays the shown film if there is one.
            Waiting = false;
            if (showing is { } kind)
                Play(kind);
            Changed?.Invoke();
        }

        public void Replay()
        {
            // Show rewinds and resets Ended; Start then clears Waiting, so a replay always plays.
            if (showing is not { } kind)
                return;
            Show(kind);
            Start();
        }

        public void ToggleSound()
        {
            Muted = !Muted;
            // The setting applies to every film, so switching keeps the choice.
            foreach (var film in films.Values)
                film.IsMuted = Muted;

            // Sound is the whole point of the loop, so asking for it again plays it again.
            if (!Muted && Ended)
            {
                // Replay already raises Changed, so this returns early.
                Replay();
                return;
            }
            Changed?.Invoke();
        }

        public void Stop()
        {
            // Only pauses; Waiting and Ended stay as they were.
            foreach (var (kind, film) in films)
                if (started.Contains(kind))
                    film.Pause();
            showing = null;
        }

        /// <summary>Closes every film; nothing fetched after this is shown.</summary>
        public void Release()
        {
            // Closes the elements but keeps them cached. started is cleared because closed films
            // need no pause.
            foreach (var film in films.Values)
                film.Close();
            started.Clear();
            showing = null;
            released = true;
        }

        private void Play(ReportKind kind)
        {
            // Films that failed or have no source yet are skipped and not marked started.
            if (failed.Contains(kind) || films[kind].Source is null)
                return;
            started.Add(kind);
            films[kind].Play();
        }

        private static string Name(ReportKind kind) => kind == ReportKind.Recap ? Strings.RecapTitle : Strings.TimelineTitle;
    }
}
