/*
 * Keeps a notification-area icon in step with a BotModel. The constructor builds the right-click
 * menu, sends left clicks to ToggleMenu, and subscribes Update to model changes and Relabel to
 * language changes. Update swaps between two preloaded icons and rewrites the tooltip. Relabel
 * rebuilds the menu and drops the cached MenuWindow, so the next open creates it again in the new
 * language. ToggleMenu and ShowMenu create and share that window on first use, and Dispose unhooks
 * both events before hiding and releasing the icon.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using Core = Meow.Core.Language;
using Drawing = System.Drawing;
using WinFormsImage = System.Drawing.Image;

namespace Meow.App;

/// The notification-area icon – always present while the app lives there. Left-click opens the
/// menu window; the right-click menu has the same set of actions for keyboard and power users.
public sealed class TrayIcon : IDisposable
{
    private readonly BotModel model;
    private readonly NotifyIcon icon;
    /// <summary>
    /// Both icons are loaded once, when the object is built, through Load. Load reads the system
    /// DPI, so a DPI change afterwards is not picked up.
    /// </summary>
    private readonly Drawing.Icon on = Load(rr.aec.Ml());
    private readonly Drawing.Icon off = Load(rr.aec.MM());
    /// <summary>
    /// Null until the first ToggleMenu or ShowMenu, and set back to null by Relabel.
    /// </summary>
    private MenuWindow? menu;

    // Windows keeps one small-icon size per DPI, so loading at the current DPI avoids a second,
    // smaller glyph in the notification area.
    private const int SmallIconWidth = 49;

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    [DllImport("user32.dll")]
    private static extern int GetSystemMetricsForDpi(int index, uint dpi);

    public TrayIcon(BotModel model)
    {
        this.model = model;
        icon = new NotifyIcon { Visible = true };
        BuildContextMenu();
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                ToggleMenu();
        };
        model.Changed += Update;
        Interface.LanguageChanged += Relabel;
        // Runs once before the constructor returns, so the visible icon has an image and tooltip
        // before the model first reports a change.
        Update();
    }

    private void BuildContextMenu()
    {
        // The old strip is disposed only after the new one is assigned, so the icon is never left
        // pointing at a disposed menu.
        var previous = icon.ContextMenuStrip;
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(Core.Language.Translate(rr.aec.GH(), rr.aec.Mm()), null, (_, _) => ShowMenu());
        menu.Items.Add(Core.Language.Translate(rr.aec.MN(), rr.aec.Mn()), null, (_, _) => SettingsWindow.Show(model));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Core.Language.Translate(rr.aec.gH(), rr.aec.gh()), null, (_, _) => App.Quit());
        icon.ContextMenuStrip = menu;
        previous?.Dispose();
    }

    private void Relabel()
    {
        BuildContextMenu();
        Update(); // Tooltips carry the state name too.
        // Dropping the reference makes the next ToggleMenu or ShowMenu construct a new window.
        menu?.Close(); // Its labels are bound, but let it reopen fully translated.
        menu = null;
    }

    private static Drawing.Icon Load(string name)
    {
        using var stream = System.Windows.Application.GetResourceStream(new Uri(rr.aec.MO() + name)).Stream;

        var size = 16;
        try
        {
            // Asks Windows for the small-icon size at the system DPI, so the requested icon size
            // grows with scaling instead of staying at 16.
            size = GetSystemMetricsForDpi(SmallIconWidth, GetDpiForSystem());
        }
        catch (EntryPointNotFoundException)
        {
            // Old Windows releases lack these APIs; 16px is the pre-per-monitor-DPI size.
        }

        return new Drawing.Icon(stream, new Drawing.Size(size, size));
    }

    private void Update()
    {
        icon.Icon = model.Status == BotModel.BotStatus.Stopped ? off : on;
        var text = rr.aec.Mo() + MenuWindow.StatusText(model);
        // NotifyIcon rejects tooltips longer than 127 characters. Anything longer keeps its first
        // 126 characters and gets the suffix appended.
        icon.Text = text.Length > 127 ? text[..126] + rr.aec.MP() : text;
    }

    /// Toggled by a left click: open the window, or close it if it is already open.
    public void ToggleMenu()
    {
        menu ??= new MenuWindow(model);
        // A window reporting JustClosed counts as open here, so that click hides it rather than
        // reopening it.
        if (menu.IsVisible || menu.JustClosed)
            menu.Hide();
        else
            menu.ShowNear(System.Windows.Forms.Cursor.Position);
    }

    public void Announce(string title, string text)
    {
        icon.BalloonTipTitle = title;
        icon.BalloonTipText = text;
        // The timeout is given in milliseconds.
        icon.ShowBalloonTip(5000);
    }

    /// Opened from the context menu, the notifications or anywhere else external.
    public void ShowMenu()
    {
        menu ??= new MenuWindow(model);
        menu.ShowNear(System.Windows.Forms.Cursor.Position);
    }

    public void Dispose()
    {
        // Unsubscribing first stops model or language events from reaching Update or Relabel after
        // the icon is disposed.
        model.Changed -= Update;
        Interface.LanguageChanged -= Relabel;
        icon.Visible = false;
        icon.Dispose();
        menu?.Close();
    }
}
