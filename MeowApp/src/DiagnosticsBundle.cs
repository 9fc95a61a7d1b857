/*
 * Builds a diagnostics zip: recent crash reports and a seven-day activity summary are copied into
 * a unique temp staging folder, zipped to the chosen or desktop location, and the staging folder
 * is removed whether or not that succeeds. The crash list is a lazy sequence, read only as
 * LogManager.ExportSupportBundle enumerates it.
 */
using System.IO;
using System.Diagnostics;
using System.IO.Compression;
using Meow.Core;

namespace Meow.App;

/// <summary>
/// One zip to hand someone when something stops working.
/// </summary>
public static class DiagnosticsBundle
{
    /// <summary>
    /// Write the zip — to <paramref name="destination"/>, or the desktop when none is given — and hand back its path.
    /// </summary>
    public static string Make(BotModel model, string? destination = null)
    {
        // A null model is tolerated; the bundle is still built.
        model?.LogState();
        var stamp = DateTime.Now.ToString(Strings.StampFormat, System.Globalization.CultureInfo.InvariantCulture);
        var folder = Path.Combine(Path.GetTempPath(), Strings.StagingFolderPrefix + Guid.NewGuid().ToString(Strings.GuidFormat));
        // Spaces in the stamp become dashes in the folder name only; the zip name keeps the stamp
        // unchanged.
        var bundle = Path.Combine(folder, Strings.BundleFolderPrefix + stamp.Replace(' ', '-'));
        try
        {
            Licensing.LogManager.ExportSupportBundle(bundle, CrashReports(), Summary());
            var zip = Path.Combine(destination ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Language.Translate(Strings.ZipNameEnglish, Strings.ZipNameChinese) + Strings.NameSeparator + stamp + Strings.ZipExtension);
            // CreateFromDirectory fails when the target exists, so an earlier zip with the same
            // name is removed first; deleting a missing file does nothing.
            File.Delete(zip);
            ZipFile.CreateFromDirectory(bundle, zip, CompressionLevel.Optimal, includeBaseDirectory: true);
            // Recorded only after the zip exists, so a failed build is not marked as sent.
            Licensing.LogManager.Write(Strings.DiagnosticsSentKey, Strings.DiagnosticsSentValue, null);
            return zip;
        }
        finally
        {
            // The bundle is staging, not an artefact — the zip is what left the machine.
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private static Licensing.LogManager.LogSummary Summary()
    {
        var week = DateTime.Now.AddDays(-7);
        var entries = ActivityLog.Read().Where(e => e.Time > week).ToList();
        // Since and Until are null when the window holds no entries. Dropped is counted by
        // raw-text prefix, independent of the kinds, so one entry can add to both; a reply, a
        // reply and an error give Replied 2, Failed 1, Asked 0.
        return new(
            StartTime: entries.Count == 0 ? null : entries.Min(e => e.Time), EndTime: entries.Count == 0 ? null : entries.Max(e => e.Time),
            Replied: entries.Count(e => e.Kind == ActivityLog.Kind.Reply), Asked: entries.Count(e => e.Kind == ActivityLog.Kind.Quiet),
            Failed: entries.Count(e => e.Kind == ActivityLog.Kind.Error), Dropped: entries.Count(e => e.Raw.StartsWith(Strings.DroppedPrefix, StringComparison.Ordinal)));
    }

    private static IEnumerable<(string Name, string Text)> CrashReports()
    {
        // One folder per version, each holding the newest fault. A week bounds it to this support session.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Strings.CrashVendorFolder, Strings.CrashAppFolder, Strings.CrashServiceFolder, Strings.CrashFolder);
        if (!Directory.Exists(root)) yield break;
        var week = DateTime.Now.AddDays(-7);
        foreach (var dir in Directory.GetDirectories(root, Strings.CrashVersionPattern))
        {
            var file = Path.Combine(dir, Strings.CrashFile);
            // A folder without the report, or one last written more than seven days ago, is
            // skipped.
            if (!File.Exists(file) || File.GetLastWriteTime(file) < week) continue;
            string text;
            // An unreadable report is skipped rather than failing the whole bundle.
            try { text = File.ReadAllText(file); } catch (IOException) { continue; } catch (UnauthorizedAccessException) { continue; }
            yield return (Strings.CrashReportPrefix + Path.GetFileName(dir), text);
        }
    }

    /// <summary>Open Explorer with the zip selected. A missing Explorer is the only failure.</summary>
    public static void Reveal(string zip)
    {
        // Only a failed launch is swallowed; whether the zip exists is not checked.
        try { Process.Start(Strings.ExplorerExecutable, Strings.SelectArgumentStart + zip + Strings.SelectArgumentEnd); } catch (System.ComponentModel.Win32Exception) { }
    }
}
