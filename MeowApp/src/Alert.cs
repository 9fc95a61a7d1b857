/*
 * A small modal question: a title, a message and a row of buttons. Ask shows it and returns the
 * index of the button chosen, or -1 when the window is closed without one.
 */
using System.Windows;
using System.Windows.Controls;

namespace Meow.App;

public sealed class Alert : Window
{
    /// <summary>The index of the button that closed the window; -1 until one does.</summary>
    public int Choice { get; private set; } = -1;

    public Alert(string title, string message, params string[] buttons)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        MaxWidth = 460;
        Ui.Prepare(this);
        var row = Ui.Row(8);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        for (int i = 0; i < buttons.Length; i++)
        {
            int index = i;
            // The first button is the default one, as in the callers' lists.
            row.Children.Add(Ui.Btn(buttons[i], () => { Choice = index; Close(); }, i == 0 ? WindowsTemplates.Primary : null));
        }
        Content = new Border
        {
            Padding = new Thickness(20),
            Child = Ui.Stack(12, Ui.Text(title, TextSize.Body, FontWeights.SemiBold, wrap: true), Ui.Text(message, TextSize.Note, wrap: true), row),
        };
    }

    public static int Ask(string title, string message, params string[] buttons)
    {
        var alert = new Alert(title, message, buttons);
        alert.ShowDialog();
        return alert.Choice;
    }
}
