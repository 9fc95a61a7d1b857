/*
 * Collects the static helpers that windows use to build their controls. These are brush, font and
 * style lookups in application resources; factories for text, dots, dividers, cards, buttons,
 * switches and fields; and layout helpers that space, centre and align children. Most factories go
 * through Res, Font or StyleOf, so they need Application.Current with the named resources loaded.
 * ShortTime and LongTime pick their format depending on Core.Language.Current. When it is not its default
 * value, they use the system culture's pattern rendered with English names; otherwise they use a
 * fixed format with Core.Language.Culture. The layout helpers share two rules. Centre only fills in a
 * vertical alignment nobody set locally, and Spaced adds its gap to an existing margin rather than
 * replacing it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Core = Meow.Core.Language;
using Media = System.Windows.Media;

namespace Meow.App;

/// Small factories for WPF controls and the two application palettes.
public static class Ui
{
    /// <summary>
    /// Serves as the format provider for ShortTime and LongTime when Core.Language.Current is not its
    /// default value, so month and day names come out in English while the pattern follows the
    /// system culture.
    /// </summary>
    public static readonly CultureInfo English = CultureInfo.GetCultureInfo(rr.aec.Mv());

    /// Bare time of day – for the log, whose date groups already say which day.
    public static string ShortTime(DateTime t) => Core.Language.Current != default
        ? t.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern, English)
        : t.ToString(rr.aec.MT(), Core.Language.Culture);

    /// Time with seconds – only where a reader compares one event's exact moment.
    public static string LongTime(DateTime t) => Core.Language.Current != default
        ? t.ToString(CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern, English)
        : t.ToString(rr.aec.Mt(), Core.Language.Culture);

    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws if the resource is not a
    /// Brush. The same holds for Font and StyleOf with their types.
    /// </summary>
    public static Media.Brush Res(string key) => (Media.Brush)Application.Current.FindResource(key);

    public static Media.FontFamily Font(string key) => (Media.FontFamily)Application.Current.FindResource(key);

    public static Style StyleOf(string key) => (Style)Application.Current.FindResource(key);

    /// Gives a window the application's typeface, colours and icon.
    public static void Prepare(Window window)
    {
        // Sets the font, colours and icon on the window itself, so child controls inherit them
        // unless they set their own.
        window.FontFamily = Font(rr.aec.MU());
        window.FontSize = TextSize.Body;
        window.Foreground = Res(rr.aec.gb());
        window.Background = Res(rr.aec.Mu());
        window.Icon = Brand.AppIcon;
        window.UseLayoutRounding = true;
        // Display mode snaps glyphs to whole pixels, which keeps small text sharp.
        Media.TextOptions.SetTextFormattingMode(window, Media.TextFormattingMode.Display);
    }

    /// A text label with the app's look. `wrap` lets long text flow onto further lines.
    public static System.Windows.Controls.TextBlock Text(string text, double size = TextSize.Body,
        FontWeight? weight = null, Media.Brush? color = null, bool wrap = false)
    {
        // Wrapping and trimming are chosen together. Wrapped text never gets an ellipsis, and
        // single-line text is cut with one instead of overflowing.
        var block = new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        // Without a colour the block sets no Foreground of its own and inherits it, for example
        // from the window foreground set by Prepare.
        if (color != null) block.Foreground = color;
        return block;
    }

    /// Secondary helper text – `textSecondary` at 12px, wrapping by default.
    public static System.Windows.Controls.TextBlock Secondary(string text, double size = TextSize.Note, bool wrap = true)
        => Text(text, size, null, Res(rr.aec.bm()), wrap);

    /// A small note under the thing it describes – the styling honesty disclosures share.
    public static System.Windows.Controls.TextBlock Note(string text) => Secondary(text);

    /// An icon glyph as a label (GitHub brand mark, shield prefix).
    public static System.Windows.Controls.TextBlock Icon(string glyph, double size = 12,
        Media.Brush? color = null) => new()
    {
        Text = glyph,
        FontFamily = Font(rr.aec.HT()),
        FontSize = size,
        Foreground = color ?? Res(rr.aec.bm()),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// A small coloured dot – the live state indicator and dashboard status bullets share it.
    public static System.Windows.Shapes.Ellipse Dot(Media.Brush fill, double size = 7) => new()
    {
        Width = size,
        Height = size,
        Fill = fill,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// Whisper-weight hairline separating pane sections.
    public static System.Windows.Controls.Border Divider(double vertical = 0) => new()
    {
        Height = 1,
        Background = Res(rr.aec.kM()),
        Margin = new Thickness(0, vertical, 0, vertical),
        SnapsToDevicePixels = true,
    };

    /// A 1px, `height`-tall divider sitting on the cross axis – the chrome's pane separators.
    public static System.Windows.Controls.Border VerticalDivider(double height = 18) => new()
    {
        Width = 1,
        Height = height,
        Background = Res(rr.aec.kM()),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// Any control that owns its vertical centre restacks when its row grows.
    private static void Centre(UIElement element)
    {
        // Only a missing local value is replaced, so an alignment the caller set, such as Top from
        // OnFirstLine or Stretch from FieldWithButton, survives. A value coming only from a style
        // counts as unset and is overridden.
        if (element is FrameworkElement f && f.ReadLocalValue(FrameworkElement.VerticalAlignmentProperty) == DependencyProperty.UnsetValue)
            f.VerticalAlignment = VerticalAlignment.Center;
    }

    /// The panel container cards are built from – `layer` surface, `radius` corners,
    /// `pad` padding. Used for the status grid cards and bubbles alike.
    public static System.Windows.Controls.Border Card(UIElement content, double padding = 14, double radius = 10) => new()
    {
        Background = Res(rr.aec.bn()),
        CornerRadius = new CornerRadius(radius),
        Padding = new Thickness(padding),
        Child = content,
    };

    /// A vertical run of siblings with uniform gaps, for settings groups and log lines.
    public static System.Windows.Controls.StackPanel Stack(double spacing = 0, params UIElement[] children)
        => Spaced(new System.Windows.Controls.StackPanel(), spacing, children);

    /// A horizontal run of children with uniform gaps and cross-axis centring.
    public static System.Windows.Controls.StackPanel Row(double spacing = 0, params UIElement[] children)
    {
        // Only Row centres its children; Stack leaves their alignment alone.
        foreach (var child in children) Centre(child);
        return Spaced(new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal }, spacing, children);
    }

    public static System.Windows.Controls.StackPanel Spaced(System.Windows.Controls.StackPanel panel, double spacing,
        params UIElement[] children)
    {
        // The first child gets no gap, and neither does any child that is not a FrameworkElement.
        // With spacing 8 and three children with zero margins in a vertical panel, the top margins
        // become 0, 8 and 8. Because the gap is added to the existing margin, passing the same
        // element through twice adds it twice.
        for (var i = 0; i < children.Length; i++)
        {
            if (children[i] is FrameworkElement f && i > 0)
            {
                var m = f.Margin;
                f.Margin = panel.Orientation == System.Windows.Controls.Orientation.Vertical
                    ? new Thickness(m.Left, m.Top + spacing, m.Right, m.Bottom)
                    : new Thickness(m.Left + spacing, m.Top, m.Right, m.Bottom);
            }
            panel.Children.Add(children[i]);
        }
        return panel;
    }

    /// Text with optional trailing controls, all vertically centred on one row – preferred over
    /// DockPanel so the text block fills the space up to the button rather than overlapping it.
    public static System.Windows.Controls.Grid Leading(UIElement left, UIElement? right = null, double spacing = 10)
    {
        var grid = new System.Windows.Controls.Grid();
        // The star column takes whatever width is left over, and the auto column gets exactly what
        // right asks for. This way left never runs under the trailing control.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Centre(left);
        grid.Children.Add(left);
        if (right != null)
        {
            System.Windows.Controls.Grid.SetColumn(right, 1);
            // This replaces any margin right already had, unlike Beside, which adds to the body's
            // margin.
            if (right is FrameworkElement f) f.Margin = new Thickness(spacing, 0, 0, 0);
            Centre(right);
            grid.Children.Add(right);
        }
        return grid;
    }

    /// A symbol aligned to the start of its content rather than floating over a wrapped block.
    public static System.Windows.Controls.Grid Beside(UIElement mark, UIElement body, double spacing = 10)
    {
        var row = new System.Windows.Controls.Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Centre(mark);
        Centre(body);
        // Adds the gap to the body's existing left margin, so the body keeps any margin the caller
        // gave it.
        if (body is FrameworkElement f)
            f.Margin = new Thickness(f.Margin.Left + spacing, f.Margin.Top, f.Margin.Right, f.Margin.Bottom);
        System.Windows.Controls.Grid.SetColumn(body, 1);
        row.Children.Add(mark);
        row.Children.Add(body);
        return row;
    }

    /// An input beside its action, both filling the shared height the way flex rows behave.
    public static System.Windows.Controls.Grid FieldWithButton(Control field, System.Windows.Controls.Button button, double spacing = 8)
    {
        // Setting Stretch locally before calling Leading means Centre sees a local value and
        // leaves both controls stretched.
        field.VerticalAlignment = VerticalAlignment.Stretch;
        button.VerticalAlignment = VerticalAlignment.Stretch;
        return Leading(field, button, spacing);
    }

    /// A measured text-line height from the app font's line spacing, falling back to 1.33.
    public static double LineHeight(double size)
    {
        var spacing = Font(rr.aec.MU()).LineSpacing;
        // With a line spacing of 1.2, size 14 gives 16.8. If the font reports a value that is not
        // finite, or zero or less, size 14 gives 14 × 1.33 = 18.62.
        return size * (double.IsFinite(spacing) && spacing > 0 ? spacing : 1.33);
    }

    /// Centres a mark on a wrapped text block's first line.
    public static T OnFirstLine<T>(T mark, double height, double textSize) where T : FrameworkElement
    {
        mark.VerticalAlignment = VerticalAlignment.Top;
        // Centres the mark within the first line box. For a 7-unit dot beside 14-unit text at the
        // 1.33 fallback, (18.62 − 7) / 2 = 5.81, which rounds to 6. A mark taller than the line
        // would give a negative offset, so it is clamped to 0.
        var top = Math.Round((LineHeight(textSize) - height) / 2);
        mark.Margin = new Thickness(mark.Margin.Left, Math.Max(0, top), mark.Margin.Right, mark.Margin.Bottom);
        return mark;
    }

    /// A state mark beside a sentence that wraps instead of being clipped by its column.
    public static System.Windows.Controls.Grid DotText(System.Windows.Shapes.Ellipse dot, System.Windows.Controls.TextBlock text, double maxWidth)
    {
        // Wrapping without trimming, together with the top alignment, makes the sentence grow
        // downward while the dot stays level with its first line.
        text.TextWrapping = TextWrapping.Wrap;
        text.TextTrimming = TextTrimming.None;
        text.MaxWidth = maxWidth;
        text.VerticalAlignment = VerticalAlignment.Top;
        // Passing the dot's own Height works because Dot sets Height from its size. An ellipse
        // with an unset Height would pass NaN here.
        OnFirstLine(dot, dot.Height, text.FontSize);
        var row = Beside(dot, text, 6);
        row.VerticalAlignment = VerticalAlignment.Top;
        return row;
    }

    /// Styles a ContentControl's content as the app's text and keeps this WPF engine crisp.
    public static void PrepareContent(FrameworkElement content)
    {
        // TextElement attached properties are inherited, so every text element inside the content
        // takes this font, size and colour unless it sets its own.
        System.Windows.Documents.TextElement.SetFontFamily(content, Font(rr.aec.MU()));
        System.Windows.Documents.TextElement.SetFontSize(content, TextSize.Body);
        System.Windows.Documents.TextElement.SetForeground(content, Res(rr.aec.gb()));
        Media.TextOptions.SetTextFormattingMode(content, Media.TextFormattingMode.Display);
    }

    /// A combo box at the app's text size, vertically centred.
    public static System.Windows.Controls.ComboBox Combo(double width) => new()
    {
        Width = width,
        FontSize = TextSize.Body,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Lazy builds the template on the first Choice call rather than at type initialisation.
    /// Sealing it lets every combo item share the one instance.
    /// </summary>
    private static readonly Lazy<DataTemplate> TrimmedText = new(() =>
    {
        var text = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        // A binding with no path binds to the data context itself, which inside the item's content
        // presenter is the title string.
        text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding());
        text.SetValue(System.Windows.Controls.TextBlock.FontWeightProperty, FontWeights.Normal);
        text.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        var template = new DataTemplate { VisualTree = text };
        template.Seal();
        return template;
    });

    /// <summary>
    /// The shown title and the stored value are kept apart. The value travels in Tag, and the title
    /// is drawn with the trimming template.
    /// </summary>
    public static System.Windows.Controls.ComboBoxItem Choice(string title, string value) => new()
    {
        Content = title,
        Tag = value,
        ContentTemplate = TrimmedText.Value,
    };

    /// A button with a fixed action. `small` gives the tray panel's compactly padded variant.
    public static System.Windows.Controls.Button Btn(string title, Action action, string? style = null, bool small = false)
    {
        var button = new System.Windows.Controls.Button { Content = title };
        // Without a style name the button keeps its default or implicit style.
        if (style != null) button.Style = StyleOf(style);
        if (small)
        {
            button.Padding = new Thickness(10, 3, 10, 3);
            button.FontSize = TextSize.Note;
        }
        button.Click += (_, _) => action();
        return button;
    }

    /// The switch lozenge: `border`/`layer` track, `accent` brand thumb; disabled state by
    /// opacity alone. On = right. `CheckBox`, not `ToggleButton`: the latter adds a pressed
    /// offset and paints its own border over the track.
    public static System.Windows.Controls.CheckBox Switch(string label, bool on, Action<bool> changed)
    {
        var box = new System.Windows.Controls.CheckBox
        {
            Style = StyleOf(rr.aec.MV()),
            IsChecked = on,
            Content = Text(label, wrap: true),
        };
        // Click fires on user interaction, not when IsChecked is set in code, so code updates do
        // not call back into changed. A null (indeterminate) state is reported as false.
        box.Click += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    public static System.Windows.Controls.TextBox Field(string text, string prompt, Action<string> changed, double maxWidth = double.PositiveInfinity)
    {
        var box = new System.Windows.Controls.TextBox { Text = text, MaxWidth = maxWidth };
        Placeholder(box, prompt);
        // The handler is attached after the initializer has already set Text, so the starting
        // value does not trigger changed.
        box.TextChanged += (_, _) => changed(box.Text);
        return box;
    }

    /// A custom style does not inherit WPF's TextBox empty-cue, so explicit cue fields must
    /// reserve the same placeholder layer as the saved API key field.
    public static void Placeholder(System.Windows.Controls.TextBox box, string prompt) => box.Tag = prompt;

    /// Empty, it shows its prompt at `textTertiary`; focused, the border turns blue – both
    /// intended, from the shared field mixins.
    public static System.Windows.Controls.PasswordBox Secret(string value, string prompt, double maxWidth = double.PositiveInfinity)
        => Secret(value, () => prompt, maxWidth);

    /// Language changes happen after most fields already exist, so their reserved placeholder layer
    /// must ask for the current translation rather than copying the language active when built.
    public static System.Windows.Controls.PasswordBox Secret(string value, Func<string> prompt, double maxWidth = double.PositiveInfinity)
    {
        var box = new System.Windows.Controls.PasswordBox { MaxWidth = maxWidth };
        // The prompt delegate is called on every change, so the placeholder uses whatever
        // translation is current at that moment.
        box.PasswordChanged += (_, _) => ShowPrompt(box, prompt());
        // Runs after the handler is attached, so assigning Password also raises PasswordChanged,
        // which computes the same Tag a second time.
        SetSecret(box, value, prompt());
        return box;
    }

    public static void SetSecret(System.Windows.Controls.PasswordBox box, string value, string prompt)
    {
        box.Password = value;
        ShowPrompt(box, prompt);
    }

    /// <summary>
    /// Tag carries the prompt only while the box is empty and is cleared as soon as anything is
    /// typed.
    /// </summary>
    private static void ShowPrompt(System.Windows.Controls.PasswordBox box, string prompt)
        => box.Tag = box.Password.Length == 0 ? prompt : null;

    public static void Copy(string text)
    {
        // Clipboard.SetText throws when the clipboard cannot be opened. Any exception is swallowed
        // here, so a copy can fail without the caller being told.
        try { Clipboard.SetText(text); } catch { /* Another app holds the clipboard open – harmless. */ }
    }

    public static void Open(string target)
    {
        // UseShellExecute lets a URL or document path open in its associated program, since .NET's
        // default for this property is false. Any exception from starting it is swallowed, so the
        // caller gets no result either way.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch { /* No handler registered – silence, not a crash. */ }
    }
}
