/*
 * Where the program keeps its files. Everything lives under one folder in the user's local
 * application data; the MEOW_HOME environment variable moves that folder (tests use it).
 */
namespace Meow.Core;

public static class AppPaths
{
    public static string HomeDir => Environment.GetEnvironmentVariable("MEOW_HOME") is { Length: > 0 } home
        ? home
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Meow");

    public static string SupportDir => Path.Combine(HomeDir, "support");
    public static string LogsDir => Path.Combine(HomeDir, "logs");
    public static string SecretsDir => Path.Combine(HomeDir, "secrets");
    public static string ExamplesDir => Path.Combine(HomeDir, "examples");
    public static string ConfigFile => Path.Combine(HomeDir, "config.json");
    public static string SettingsFile => Path.Combine(SupportDir, "settings.json");
    public static string LanguageFile => Path.Combine(SupportDir, "language");
    /// The reply daemon writes its address (`http`) and token here; the app reads them to find it.
    public static string DaemonAddressFile => Path.Combine(SupportDir, "daemon.json");
}

/// A read-only list over a fixed set of items.
internal sealed class FixedList<T>(IList<T> items) : System.Collections.ObjectModel.ReadOnlyCollection<T>(items);
