/*
 * Locates the Chrome executable, opens links in it with the OS handler as fallback, reserves a
 * pair code with the local service before opening the pairing page, and scans Chrome profile
 * preference files for an extension entry. Chrome's location is probed again from registry and
 * disk on every read of ChromePath, which Open and ChromeInstalled both rely on.
 */
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Meow.App;

/// <summary>
/// Everything about the Chrome sidekick in one place: where Chrome is, what gets opened, how a phone is paired, and whether the sidekick took.
///
/// Chrome only, on purpose: a sidekick is one supported target, not a browser matrix. Without Chrome the links still open through the OS link handler.
/// </summary>
public static class ChromeLinks
{
    public const string StoreId = "jfjgfdgkpmhflhelhjgkdfcmdblmfdnm";
    /// <summary>
    /// Embeds the same id as StoreId, so changing one means changing the other.
    /// </summary>
    public const string StoreUrl = "https://chromewebstore.google.com/detail/jfjgfdgkpmhflhelhjgkdfcmdblmfdnm";

    public static string? ChromePath
    {
        get
        {
            // Per-user registration is tried before machine-wide; a registered path only counts if
            // the file still exists, so a stale entry falls through to the next hive.
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using var key = hive.OpenSubKey(Strings.ChromeAppPathKey);
                    if (key?.GetValue(null) is string path && File.Exists(path)) return path;
                }
                catch { /* unreadable hive — the next, then the fixed candidates */ }
            }
            // The fallback probes the same vendor and application path under three roots in order,
            // returning the first existing file or null.
            return new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.LocalApplicationData }
                .Select(root => Path.Combine(Environment.GetFolderPath(root), Strings.ChromeVendorFolder, Strings.ChromeFolder, Strings.ChromeApplicationFolder, Strings.ChromeExecutable))
                .FirstOrDefault(File.Exists);
        }
    }

    public static bool ChromeInstalled => ChromePath is not null;

    /// <summary>
    /// All of <paramref name="links"/> in one Chrome launch where Chrome is there; when Chrome is absent or refuses, the OS link handler opens them one by one.
    /// </summary>
    public static void Open(IEnumerable<string> links)
    {
        // Materialised once so the same links feed both the Chrome arguments and the fallback,
        // even when the source is a lazy sequence.
        var batch = links.ToList();
        if (ChromePath is { } chrome)
        {
            try
            {
                var psi = new ProcessStartInfo(chrome) { UseShellExecute = false };
                // ArgumentList passes each link as its own argument, so spaces or quotes inside a
                // link need no manual quoting.
                foreach (var link in batch) psi.ArgumentList.Add(link);
                Process.Start(psi);
                return;
            }
            catch { /* Chrome refused the launch — the OS handler below still opens the same links, one by one */ }
        }
        batch.ForEach(Ui.Open);
    }

    /// <summary>Reserve a pair code with the running service, then open the pairing page.</summary>
    public static async Task Pair(BotModel model)
    {
        // 16 random bytes become 32 lowercase hex characters, a code the page can carry in its
        // query string.
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // Awaited first: if the reservation throws, no pairing page opens with a code the service
        // does not know.
        await new Core.ReplyClient(model.Service.BaseUrl, model.Service.Token).CreatePairCode(code);
        // The address is the fixed start, the configured service port, the query prefix, then the
        // code.
        Open([Strings.PairPageStart + model.Settings.ServicePort + Strings.PairCodeQuery + code]);
    }

    /// <summary>The sidekick sites, with the mail site right behind the first.</summary>
    public static readonly string[] MailTabs = [Strings.SidekickSite, Strings.MailSite];

    /// <summary>
    /// Did the sidekick take? It reads the Chrome profiles on disk. A missing copy is exactly the "not there yet" the light wants, so any read
    /// failure (locked file, missing folder) answers "no" too.
    /// </summary>
    public static bool ExtensionInstalled()
    {
        var profilesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Strings.ChromeVendorFolder, Strings.ChromeFolder, Strings.ChromeUserDataFolder);
        string[] profiles;
        try { profiles = Directory.GetDirectories(profilesDir); }
        catch { return false; }
        foreach (var profile in profiles)
        {
            foreach (var name in new[] { Strings.PreferencesFile, Strings.SecurePreferencesFile })
            {
                try
                {
                    var path = Path.Combine(profile, name);
                    if (!File.Exists(path)) continue;
                    // Shared read, write and delete access lets Chrome keep writing or replacing
                    // the file while it is read here.
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var doc = System.Text.Json.JsonDocument.Parse(stream);
                    // Only the presence of the entry under the two nested sections matters; its
                    // content is not inspected, and the first profile file that has it ends the
                    // search.
                    if (doc.RootElement.TryGetProperty(Strings.ExtensionsSection, out var settings)
                        && settings.TryGetProperty(Strings.ExtensionSettings, out var entry)
                        && entry.TryGetProperty(Strings.ExtensionEntry, out _)) return true;
                }
                catch { /* locked or half-written right now — the next profile, the next reason */ }
            }
        }
        return false;
    }
}
