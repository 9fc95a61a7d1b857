/*
 * Holds the process-wide interface language, English or Chinese, read from a file the first time
 * the class is used and written back by Save. Translate and Culture both follow whatever Current
 * holds at the moment of the call.
 */
using System.Globalization;

namespace Meow.Core;

/// Process-lifetime interface language, read once from the language file.
public static class Language
{
    public static AppLanguage Current
    {
        // Kept as an int so that Volatile can publish changes across threads.
        get => (AppLanguage)Volatile.Read(in current);
        set => Volatile.Write(ref current, (int)value);
    }

    private static int current = (int)Load(AppPaths.LanguageFile);

    public static AppLanguage Load(string path)
    {
        try
        {
            // Only the text en, ignoring surrounding whitespace, selects English. Anything else,
            // including an empty file or a failed read, gives Chinese.
            return File.ReadAllText(path).Trim() == "en" ? AppLanguage.English : AppLanguage.Chinese;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return AppLanguage.Chinese;
        }
    }

    public static void Save(AppLanguage language, string? path = null)
    {
        Current = language;
        path ??= AppPaths.LanguageFile;
        try
        {
            // Creates the directory first, so a save succeeds even when its folder does not exist
            // yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, language == AppLanguage.English ? "en" : "zh");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The choice still takes effect for this process.
        }
    }

    public static string Translate(string english, string chinese) =>
        Current == AppLanguage.English ? english : chinese;

    public static string Label(AppLanguage language) =>
        language == AppLanguage.English ? "English" : "中文";

    public static CultureInfo Culture
    {
        get
        {
            if (Current == AppLanguage.Chinese)
            {
                return CultureInfo.GetCultureInfo("zh-CN");
            }
            var culture = CultureInfo.CurrentCulture;
            if (culture.TwoLetterISOLanguageName == "en")
            {
                return culture;
            }
            try
            {
                // Pairs English with the user's region, so region DE gives en-DE. A pairing .NET
                // does not know falls back to en-US.
                return CultureInfo.GetCultureInfo("en-" + RegionInfo.CurrentRegion.Name);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.GetCultureInfo("en-US");
            }
        }
    }
}
