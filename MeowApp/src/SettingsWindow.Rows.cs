/*
 * Supplies the row builders the settings pages are assembled from. Sections put rows in a card
 * with dividers between them, and Labeled pins a control to a 280-wide right-hand column. Each
 * editing control registers a refresher that re-reads its getter, so the getter alone decides what
 * it shows. Edits go through Change, which updates the model and then runs every refresher. Picker
 * and Field guard against their own refresh writing a value back, and Stepper clamps each step
 * between a floor that can follow another setting and a fixed ceiling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using Meow.Core;
using Microsoft.Win32;
using static Meow.Core.Language;
using static System.Windows.Visibility;

namespace Meow.App;

/// <summary>Building blocks for SettingsWindow. Grouped cards holding rows, with controls pinned to a
/// fixed width so the group reads as one column, and every value it edits re-read on Changed.</summary>
public sealed partial class SettingsWindow
{
    /// <summary>
    /// Sections are stacked with 22 units between them.
    /// </summary>
    private static UIElement Page(params UIElement[] sections) => Ui.Stack(22, sections);

    /// <summary>
    /// A string footer becomes a note; a null footer means no footer at all.
    /// </summary>
    private static UIElement Section(string? header, UIElement[] rows, string? footer) =>
        Section(header, rows, footer is null ? null : Ui.Note(footer));

    private static UIElement Section(string? header, UIElement[] rows, UIElement? footer)
    {
        var stack = new StackPanel();
        if (header is not null)
        {
            // A null header adds no title, so the card sits at the top of the section.
            var title = Ui.Text(header, TextSize.Body, FontWeights.SemiBold, null, true);
            title.Margin = new(2, 0, 0, 8);
            stack.Children.Add(title);
        }
        var card = new StackPanel();
        for (int i = 0; i < rows.Length; i++)
        {
            if (i > 0)
            {
                // A divider follows its row's visibility, so a hidden row leaves no double line.
                var divider = Ui.Divider(10);
                // Only framework elements can be bound; any other row gets a divider that stays
                // visible regardless.
                if (rows[i] is FrameworkElement row)
                    divider.SetBinding(UIElement.VisibilityProperty, new Binding(rr.aec.KT()) { Source = row });
                card.Children.Add(divider);
            }
            card.Children.Add(rows[i]);
        }
        stack.Children.Add(Ui.Card(card, 14, 8));
        if (footer is not null)
        {
            // Only a framework element footer gets the margin; any other element is added as is.
            if (footer is FrameworkElement note) note.Margin = new(2, 8, 2, 0);
            stack.Children.Add(footer);
        }
        return stack;
    }

    /// <summary>
    /// The save action goes straight to the button; nothing here goes through Change.
    /// </summary>
    private static UIElement FooterWithSave(string text, Action save) =>
        Ui.Leading(Ui.Note(text), Ui.Btn(Translate(rr.aec.Kt(), rr.aec.KU()), save));

    private static Grid Labeled(string label, UIElement control) => Labeled(Ui.Text(label), control);

    private static Grid Labeled(TextBlock label, UIElement control)
    {
        if (control is FrameworkElement element)
        {
            // Changes the control passed in, fixing its width at 280 and aligning it right, so
            // every labelled row's control lines up in one column.
            element.Width = 280;
            element.HorizontalAlignment = HorizontalAlignment.Right;
        }
        // Wrapping with no trimming keeps a long label whole instead of cutting it short.
        label.TextWrapping = TextWrapping.Wrap;
        label.TextTrimming = TextTrimming.None;
        return Ui.Leading(label, control, 16);
    }

    /// <summary>
    /// Collapsed rather than hidden, so a hidden row takes no space, and a divider bound to it
    /// collapses too.
    /// </summary>
    private static Visibility Shown(bool on) => on ? Visible : Collapsed;

    /// <summary>Direct rows set the value themselves rather than through Change.</summary>
    private UIElement Toggle(string label, Func<bool> get, Action<bool> set, Func<bool>? enabled = null, bool direct = false)
    {
        // The switch starts from the current value; a direct toggle calls its setter without
        // Change, so no refresh follows from here.
        var box = Ui.Switch(label, get(), v =>
        {
            if (direct) set(v); else Change(s => set(v));
        });
        refreshers.Add(() =>
        {
            // Re-reading the value also undoes a toggle the setter did not apply.
            box.IsChecked = get();
            if (enabled is not null) box.IsEnabled = enabled();
        });
        return box;
    }

    private FrameworkElement Field(string label, Func<string> get, Action<string> set, string prompt, Action<Action<string>>? dynamicPrompt = null)
    {
        // Commits only when the text differs from the stored value, so leaving a field unchanged
        // does not trigger Change and a refresh.
        var box = Ui.Field(get(), prompt, v => { if (v != get()) Change(s => set(v)); }, double.PositiveInfinity);
        box.HorizontalContentAlignment = HorizontalAlignment.Left;
        // Runs on every refresh with a setter for the placeholder, so the hint can follow other
        // settings, as the group name's does with the owner name.
        if (dynamicPrompt is not null) refreshers.Add(() => dynamicPrompt(p => Ui.Placeholder(box, p)));
        // Not while focused: repainting underneath a caret moves it to the end mid-word.
        refreshers.Add(() => { if (!box.IsKeyboardFocused && box.Text != get()) box.Text = get(); });
        return Labeled(label, box);
    }

    /// <summary>A number adjusted one step at a time. A mouse wheel would change it by accident while
    /// scrolling the page, and a wide box invites typing text that then has to be validated anyway.</summary>
    private UIElement Stepper(Func<string> label, Func<double> get, Action<double> set, double low,
        double high, double step = 1, Func<bool>? enabled = null, Func<double>? min = null)
    {
        // The floor is the larger of the fixed low and the dependent minimum: with low 0 and min
        // returning 10, the floor is 10.
        double Low() => Math.Max(low, min?.Invoke() ?? low);
        void Step(double by)
        {
            // Clamped into range. At 595 with a step of 15 and a ceiling of 600, plus stores 600.
            // A step that clamps to the current value stores nothing.
            var value = Math.Clamp(get() + by, Low(), high);
            if (value != get()) Change(_ => set(value));
        }
        var text = Ui.Text(rr.aec.B(), TextSize.Body, null, null, true);
        var minus = Ui.Btn(rr.aec.Ku(), () => Step(-step));
        var plus = Ui.Btn(rr.aec.KV(), () => Step(step));
        minus.Width = plus.Width = 30;
        minus.Padding = plus.Padding = new(0, 2, 0, 3);
        var row = Ui.Leading(text, Ui.Row(4, minus, plus));
        refreshers.Add(() =>
        {
            text.Text = label();
            var on = enabled?.Invoke() ?? true;
            // Disabled steppers are dimmed as a whole, and both buttons are disabled.
            row.Opacity = on ? 1 : .45;
            // At the floor the minus button does nothing, and a dead button still looks like one.
            minus.IsEnabled = on && get() > Low();
            // Plus is disabled at the ceiling, just as minus is at the floor.
            plus.IsEnabled = on && get() < high;
        });
        return row;
    }

    /// <summary>A picker of a few meaningful states. The list is rebuilt only when it changes,
    /// because rebuilding it on every refresh would read as a UI bug.</summary>
    private UIElement Picker(string label, (string Value, string Label)[] options, Func<string> get,
        Action<string> set, Func<bool>? enabled = null) => Picker(label, () => options, get, set, enabled);

    private UIElement Picker(string label, Func<(string Value, string Label)[]> options, Func<string> get,
        Action<string> set, Func<bool>? enabled = null)
    {
        var combo = Ui.Combo(280);
        var listed = Array.Empty<(string Value, string Label)>();
        // Set while the refresher rebuilds the list or assigns the selection, so the
        // SelectionChanged those cause is not treated as a user choice.
        var updating = false;
        combo.SelectionChanged += (_, _) =>
        {
            if (updating || combo.SelectedItem is not ComboBoxItem {Tag: string chosen}) return;
            // Re-selecting the stored value does nothing; only a different value reaches the
            // setter.
            if (chosen != get()) set(chosen);
        };
        refreshers.Add(() =>
        {
            updating = true;
            // Rebuilding unconditionally would drop the selection on every refresh.
            var current = options();
            // Tuples compare by value, so an unchanged list of ids and labels is left in place.
            if (!current.SequenceEqual(listed))
            {
                listed = current;
                combo.Items.Clear();
                foreach (var (value, text) in current) combo.Items.Add(Ui.Choice(text, value));
            }
            // When the stored value matches no item, nothing is selected.
            combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == get());
            // The closed control carries the selected text as a tooltip, in case it is truncated.
            combo.ToolTip = (combo.SelectedItem as ComboBoxItem)?.Content;
            updating = false;
            // Enablement is applied after updating is reset; a picker without an enabled callback
            // never changes it.
            if (enabled is not null) combo.IsEnabled = enabled();
        });
        return Labeled(label, combo);
    }

    private FrameworkElement Status(Func<string> text, Func<bool> ok)
    {
        var dot = Ui.Dot(Brand.Accent, 7);
        var label = Ui.Text(rr.aec.B(), TextSize.Body, null, null, true);
        refreshers.Add(() =>
        {
            var good = ok();
            // A failing status swaps both the dot and the text to a different colour resource.
            dot.Fill = good ? Brand.Accent : Ui.Res(rr.aec.bN());
            label.Text = text();
            label.Foreground = good ? Ui.Res(rr.aec.gb()) : Ui.Res(rr.aec.bN());
        });
        return StatusRow(dot, label, 260);
    }

    private static Grid StatusRow(Ellipse dot, TextBlock text, double maxWidth)
    {
        var name = Ui.Text(Translate(rr.aec.Kv(), rr.aec.KW()));
        name.VerticalAlignment = VerticalAlignment.Top;
        var value = Ui.DotText(dot, text, maxWidth);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        return Ui.Leading(name, value);
    }

    /// <summary>One of the app's working directories: its location plus the two things worth
    /// doing to it, choosing another and opening it.</summary>
    private UIElement FolderRow(string label, Func<string> get, Action<string> set)
    {
        var path = Ui.Secondary(rr.aec.B(), TextSize.Note, false);
        path.TextTrimming = TextTrimming.CharacterEllipsis;
        // The abbreviated path is also the tooltip, and the text trims with an ellipsis when it is
        // too wide.
        refreshers.Add(() => path.ToolTip = path.Text = Abbreviate(get()));
        var choose = Ui.Btn(Translate(rr.aec.Kw(), rr.aec.KX()), () =>
        {
            var dialog = new OpenFolderDialog {Title = label};
            // Starts the dialog in the current folder only if it exists; a cancelled dialog
            // changes nothing.
            if (Directory.Exists(get())) dialog.InitialDirectory = get();
            if (dialog.ShowDialog(this) == true) Change(s => set(dialog.FolderName));
        });
        var open = Ui.Btn(Translate(rr.aec.jl(), rr.aec.jM()), () =>
        {
            // Creates the folder first, so a folder that was configured but never created can
            // still be opened.
            Directory.CreateDirectory(get());
            Process.Start(new ProcessStartInfo(rr.aec.ea(), rr.aec.eb() + get() + rr.aec.eb()) {UseShellExecute = false});
        });
        return Ui.Leading(Ui.Stack(1, Ui.Text(label), path), Ui.Row(6, choose, open));
    }

    private static string Abbreviate(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A path under the home folder, matched case-insensitively, has that prefix replaced. With
        // home C:\Users\me, C:\Users\me\Shared becomes the replacement text followed by \Shared.
        // Other paths are shown unchanged.
        return (path + System.IO.Path.DirectorySeparatorChar).StartsWith(home + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? rr.aec.Kx() + path[home.Length..]
            : path;
    }

    private UIElement NameList(string title, string empty, Func<List<string>> names)
    {
        var stack = new StackPanel();
        refreshers.Add(() =>
        {
            // The whole list is rebuilt on each refresh, including the title and the empty
            // message.
            stack.Children.Clear();
            stack.Children.Add(Ui.Text(title, TextSize.Body, null, null, true));
            var list = names();
            if (list.Count == 0)
            {
                var none = Ui.Secondary(empty, TextSize.Note, true);
                none.Margin = new(0, 6, 0, 0);
                stack.Children.Add(none);
            }
            // Loops over a copy, so this loop never reads the live list while it could change.
            foreach (var name in list.ToList())
            {
                var remove = new Button
                {
                    Style = Ui.StyleOf(rr.aec.Gw()),
                    Content = Ui.Icon(rr.aec.Qa(), 11),
                    ToolTip = Translate(rr.aec.QB(), rr.aec.Qb()),
                };
                // Removes the first equal entry from the live list when clicked; the refresh after
                // Change rebuilds the rows.
                remove.Click += (_, _) => Change(_ => names().Remove(name));
                var row = Ui.Leading(Ui.Text(name), remove);
                row.Margin = new(0, 6, 0, 0);
                stack.Children.Add(row);
            }
        });
        return stack;
    }

    private UIElement AddRow(string hint, Func<List<string>> names)
    {
        var box = new TextBox();
        Ui.Placeholder(box, hint);
        var add = Ui.Btn(Translate(rr.aec.KY(), rr.aec.Ky()), () => { });
        void Add()
        {
            var name = box.Text.Trim();
            // Blank names and exact duplicates are ignored. List.Contains is case-sensitive, so a
            // name differing only in case is added.
            if (name.Length == 0 || names().Contains(name)) return;
            Change(_ => names().Add(name));
            // The box is cleared only after a successful add, so a rejected duplicate stays for
            // editing.
            box.Text = rr.aec.B();
        }
        add.Click += (_, _) => Add();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Add(); };
        void RefreshEnabled() => add.IsEnabled = box.Text.Trim().Length > 0;
        box.TextChanged += (_, _) => RefreshEnabled();
        // Called once so the button starts disabled for the empty box.
        RefreshEnabled();
        return Ui.FieldWithButton(box, add);
    }
}
