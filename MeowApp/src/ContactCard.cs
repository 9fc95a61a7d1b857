/*
 * Builds a fixed-width feedback card and, optionally, a shadowed popup frame around it. The copy
 * button puts the address on the clipboard and briefly swaps its label as confirmation. Either
 * mail button first runs ReportForMail, which saves and reveals a diagnostics report only while
 * the checkbox is ticked, and then opens a draft built from the returned path or null. A failed
 * save shows an inline error under the buttons instead of stopping the draft.
 */
using System;
using Meow.Core;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Meow.App;

// Shows the feedback address with a one-click copy, and opens a mail draft in Gmail or the
// default mail app. When the checkbox is on, a diagnostics report is saved first and revealed
// in Explorer so it can be attached to the mail by hand.
public sealed class ContactCard : Border
{
    /// <summary>
    /// Wraps a new card in a rounded, bordered frame; with Direction 270 and ShadowDepth 2, WPF
    /// draws the shadow offset 2 units straight down.
    /// </summary>
    public static Border InPopup(BotModel? model = null)
    {
        var border = new Border
        {
            Margin = new Thickness(12),
            Background = Ui.Res("Surface"),
            BorderBrush = Ui.Res("Hairline"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 14,
                ShadowDepth = 2,
                Direction = 270,
                Opacity = 0.18,
            },
        };
        border.Child = new ContactCard(model);
        Ui.PrepareContent(border);
        return border;
    }

    public ContactCard(BotModel? model = null)
    {
        Width = 280;
        Padding = new Thickness(14);

        // The button is given an empty action, and the real work is attached as an async Click
        // handler so it can await the label reset.
        var copy = Ui.Btn(
            Meow.Core.Language.Translate(StringCatalog.UiCopy, StringCatalog.UiCopyZh),
            () => { },
            WindowsTemplates.Primary);
        // The label shows confirmation for 1500 ms and then reverts; a second click inside that
        // window starts another delay, and whichever delay ends first restores the label.
        copy.Click += async (_, _) =>
        {
            Contact.Copy();
            copy.Content = Meow.Core.Language.Translate(StringCatalog.UiCopied, StringCatalog.UiCopiedZh);
            await Task.Delay(1500);
            copy.Content = Meow.Core.Language.Translate(StringCatalog.UiCopy, StringCatalog.UiCopyZh);
        };

        // Being read-only, the box still lets the user select and copy the address by hand; no
        // border and a transparent background make it read as plain text inside addressBox.
        var address = new TextBox
        {
            Text = Contact.Email,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            FontSize = TextSize.Body,
            Padding = new Thickness(0),
        };

        var addressBox = new Border
        {
            Background = Ui.Res("HoverFill"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 8, 6),
            Child = Ui.Leading(address, copy, 10),
        };

        var attach = new CheckBox
        {
            Content = Meow.Core.Language.Translate(StringCatalog.MsgDiagnosticReport, StringCatalog.MsgDiagnosticReportZh),
            IsChecked = true,
            FontSize = TextSize.Body,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Whatever its variable name, this button only opens the diagnostics help page; the report
        // itself is written by ReportForMail.
        var saveReport = Ui.Btn(
            Meow.Core.Language.Translate(StringCatalog.UiSave, StringCatalog.UiSaveZh),
            () => Ui.Open(Website.DiagnosticsHelp),
            "Panel",
            false);
        saveReport.Foreground = Brand.Accent;
        saveReport.FontSize = TextSize.Note;
        saveReport.Cursor = System.Windows.Input.Cursors.Hand;

        var problem = Ui.Text(
            UiStrings.Landing.Text("diagnostics_save_failed_detail"),
            TextSize.Note,
            color: System.Windows.Media.Brushes.IndianRed,
            wrap: true);
        // Stays hidden until a save attempt fails.
        problem.Visibility = Visibility.Collapsed;

        // Runs on every click of either mail button, so each click writes a fresh report while the
        // box is ticked; it returns the path, or null when unticked or when saving throws, and the
        // draft opens in every case.
        string? ReportForMail()
        {
            if (attach.IsChecked != true)
            {
                return null;
            }

            try
            {
                // Clears the message from an earlier failed attempt before retrying.
                problem.Visibility = Visibility.Collapsed;
                var path = DiagnosticsBundle.Make(model);
                DiagnosticsBundle.Reveal(path);
                return path;
            }
            catch (Exception ex)
            {
                // The exception message is appended to both language variants, so the detail
                // appears whichever one Tr returns.
                problem.Text = Meow.Core.Language.Translate(
                    StringCatalog.SaveReportFailed + ex.Message,
                    StringCatalog.SaveReportFailedZh + ex.Message);
                problem.Visibility = Visibility.Visible;
                return null;
            }
        }

        var send = Ui.Btn(
            Meow.Core.Language.Translate(StringCatalog.MsgWriteGmail, StringCatalog.MsgWriteGmailZh),
            () => Ui.Open(Contact.GmailWith(ReportForMail())),
            Brand.ToggleOn);
        var write = Ui.Btn(
            Meow.Core.Language.Translate(StringCatalog.MsgDefaultMailApp, StringCatalog.MsgDefaultMailAppZh),
            () => Ui.Open(Contact.MailToWith(ReportForMail())));
        // Two equal columns; the 4-unit inner margins on each button add up to an 8-unit gap
        // between them.
        var actions = new UniformGrid { Columns = 2 };
        send.Margin = new Thickness(0, 0, 4, 0);
        write.Margin = new Thickness(4, 0, 0, 0);
        actions.Children.Add(send);
        actions.Children.Add(write);

        // The error text sits directly under the mail buttons, where it appears after a failed
        // click.
        Child = Ui.Stack(12,
            Ui.Stack(2,
                Ui.Text(Meow.Core.Language.Translate(StringCatalog.MsgContact, StringCatalog.MsgContactZh), TextSize.Body, FontWeights.SemiBold),
                Ui.Secondary(Meow.Core.Language.Translate(StringCatalog.MsgFeedbackAddress, StringCatalog.MsgFeedbackAddressZh), TextSize.Note, wrap: true)),
            addressBox,
            Ui.Leading(attach, saveReport, 10),
            actions,
            problem,
            Ui.Text(Meow.Core.Language.Translate(StringCatalog.MsgFeedbackPrivacy, StringCatalog.MsgFeedbackPrivacyZh), TextSize.Note, color: Ui.Res("TextSecondary"), wrap: true));
    }
}
