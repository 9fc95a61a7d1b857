/*
 * Holds the shared interface-language switch: the picker's selection is mapped to a language,
 * applied through Set on a later dispatcher pass, saved, and broadcast through LanguageChanged to
 * every subscribed window.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using Meow.Core;

namespace Meow.App;

/// <summary>
/// The interface language — there is one switch, and it sits here because every window has to react to it in the same session.
/// The defaults come from <see cref="Meow.Core.Language"/>; the picker only overrides them, and the choice persists.
/// </summary>
public static class Interface
{
    /// <summary>The picker's label, in both languages.</summary>
    public const string PickerLabel = "Language · 语言";

    /// <summary>Fired after a switch so every window listening can re-localise itself.</summary>
    public static event Action? LanguageChanged;

    public static void Set(AppLanguage language)
    {
        // Reselecting the current language saves nothing and raises no event.
        if (language == Language.Current) return;
        // Saved before the event fires, so listeners run after the choice has persisted.
        Language.Save(language);
        LanguageChanged?.Invoke();
    }

    /// <summary>The picker every window puts on its header row. English first.</summary>
    public static ComboBox Picker(double width = 140)
    {
        var combo = Ui.Combo(width);
        // Each entry says its name in its own language.
        foreach (var language in new[] { AppLanguage.English, AppLanguage.Chinese })
            combo.Items.Add(Ui.Choice(Language.Label(language), language == AppLanguage.English ? Strings.EnglishTag : Strings.ChineseTag));
        // Any language other than English selects the second entry. Set before the handler is
        // attached, so this initial selection triggers no switch.
        combo.SelectedIndex = Language.Current != AppLanguage.English ? 1 : 0;
        AutomationProperties.SetName(combo, Strings.PickerAutomationName);
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is not System.Windows.Controls.ComboBoxItem { Tag: string tag }) return;
            // Deferred: the switch rebuilds the windows this handler runs in, so it lands once the current pass returns.
            combo.Dispatcher.BeginInvoke(() => Set(tag == Strings.ChineseTag ? AppLanguage.Chinese : AppLanguage.English));
        };
        return combo;
    }
}
