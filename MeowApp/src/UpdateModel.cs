/*
 * The app's updater. Check reads the newest release from the update server (AppState.UpdateServers,
 * else the website) as JSON at releases/latest.json; a version newer than this build becomes
 * Available. ConfirmAndInstall asks first, downloads the installer to the temp folder, starts it
 * and closes the app so the installer can replace it.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Meow.Core;

namespace Meow.App.Release
{
    /// <summary>The names of a release's downloads.</summary>
    public static class Asset
    {
        public const string Installer = "installer", Portable = "portable";
    }

    /// <summary>One published version: its downloads by asset name, the WeChat versions it was measured on, and its notes.</summary>
    public sealed record Release(string Version, DateTimeOffset Date, IReadOnlyDictionary<string, string> Assets,
        IReadOnlyList<string> Measured, string Details)
    {
        public static Release New(string version, DateTimeOffset date, IReadOnlyDictionary<string, string> assets,
            IReadOnlyList<string> measured, string details) => new(version, date, assets, measured, details);
    }
}

namespace Meow.App
{
    public sealed class UpdateModel
    {
        public enum Phase { Idle, Checking, UpToDate, Downloading, Failed }

        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

        public static string Version => Contact.AppVersion;

        public Release.Release? Available { get; private set; }
        public Phase State { get; private set; }
        private int progress;
        private string? error;

        public event Action? Changed;

        public bool Busy => State is Phase.Checking or Phase.Downloading;

        public bool AutoCheck { get => AppState.UpdateAutoCheck; set { AppState.UpdateAutoCheck = value; Changed?.Invoke(); } }

        public string StatusText => State switch
        {
            Phase.Checking => Language.Translate("Checking for updates…", "正在检查更新…"),
            Phase.Downloading => Language.Translate($"Downloading {progress}%", $"正在下载 {progress}%"),
            Phase.Failed => error ?? Language.Translate("The update failed.", "更新失败。"),
            _ when Available is { } release => Language.Translate("Version " + release.Version + " is available", "可以更新到 " + release.Version),
            Phase.UpToDate => Language.Translate("Meow is up to date.", "Meow 已是最新版本。"),
            _ => "",
        };

        /// <summary>Whether the available release was measured on this WeChat version.</summary>
        public bool Supports(string weChatVersion) =>
            Available?.Measured.Any(line => line.Contains(weChatVersion, StringComparison.Ordinal)) == true;

        private static Uri Feed => new(new Uri((AppState.UpdateServers ?? BuildInfo.Website).TrimEnd('/') + "/"), "releases/latest.json");

        /// <summary>Reads the newest release; a scheduled check (<paramref name="manual"/> false) runs only when auto-check is on.</summary>
        public async void Check(bool manual)
        {
            if (Busy || (!manual && !AutoCheck)) return;
            Set(Phase.Checking);
            try
            {
                using var document = JsonDocument.Parse(await Http.GetStringAsync(Feed));
                var root = document.RootElement;
                var release = new Release.Release(
                    root.GetProperty("version").GetString() ?? "",
                    root.TryGetProperty("date", out var date) && date.TryGetDateTimeOffset(out var at) ? at : DateTimeOffset.Now,
                    root.GetProperty("assets").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? ""),
                    root.TryGetProperty("measured", out var measured) ? measured.EnumerateArray().Select(m => m.GetString() ?? "").ToList() : [],
                    root.TryGetProperty("details", out var details) ? details.GetString() ?? "" : "");
                Available = Newer(release.Version, Version) ? release : null;
                Set(Available is null ? Phase.UpToDate : Phase.Idle);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
            {
                error = Language.Translate("Could not check for updates: ", "无法检查更新：") + e.Message;
                Set(Phase.Failed);
            }
        }

        /// <summary>True when <paramref name="offered"/> is a higher dotted version than <paramref name="current"/>.</summary>
        private static bool Newer(string offered, string current) =>
            System.Version.TryParse(offered, out var a) && (!System.Version.TryParse(current, out var b) || a > b);

        public async void ConfirmAndInstall()
        {
            if (Available is not { } release || Busy) return;
            if (Alert.Ask(Language.Translate("Install version " + release.Version + "?", "安装 " + release.Version + " 版本？"),
                    release.Details, Language.Translate("Install", "安装"), Language.Translate("Cancel", "取消")) != 0)
                return;
            if (!release.Assets.TryGetValue(Release.Asset.Installer, out var url)) return;
            progress = 0;
            Set(Phase.Downloading);
            try
            {
                var file = Path.Combine(Path.GetTempPath(), "Meow-setup-" + release.Version + ".exe");
                using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    var total = response.Content.Headers.ContentLength ?? 0;
                    await using var source = await response.Content.ReadAsStreamAsync();
                    await using var target = File.Create(file);
                    var buffer = new byte[81920];
                    long done = 0;
                    for (int read; (read = await source.ReadAsync(buffer)) > 0;)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read));
                        done += read;
                        if (total > 0 && (int)(done * 100 / total) != progress) { progress = (int)(done * 100 / total); Changed?.Invoke(); }
                    }
                }
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                error = Language.Translate("The update failed: ", "更新失败：") + e.Message;
                Set(Phase.Failed);
            }
        }

        /// <summary>Snapshots only: shows a release and phase without any network.</summary>
        public void ShowPreview(Release.Release? release, Phase phase, int percent)
        {
            Available = release;
            progress = percent;
            Set(phase);
        }

        private void Set(Phase phase)
        {
            State = phase;
            Changed?.Invoke();
        }
    }
}
