/*
 * The activity log the windows show: one line per event, written by BotModel as
 * "time<TAB>flag<TAB>text", where the flag is "?" for a question to the owner and empty otherwise.
 * An entry's kind comes from the first word of its text, which BotModel picks for each event.
 * Read returns the newest entries first; Sample, when set, stands in for the file.
 */
using System.Globalization;
using System.IO;
using Meow.Core;

namespace Meow.App;

public static class ActivityLog
{
    public enum Kind { Reply, Quiet, Error, Mail, Command, Sent, Read }

    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
    private static readonly object Gate = new();

    public static string Folder => AppPaths.LogsDir;

    public static string File => Path.Combine(Folder, "activity.log");

    /// <summary>Used instead of the file when set (the snapshot run).</summary>
    public static List<Entry>? Sample { get; set; }

    public sealed record Entry(int Id, DateTime Time, string Raw, bool Question)
    {
        public Kind Kind => Question ? Kind.Quiet
            : Raw.StartsWith("Error", StringComparison.Ordinal) ? Kind.Error
            : Raw.StartsWith("Repl", StringComparison.Ordinal) ? Kind.Reply
            : Raw.StartsWith("Mail", StringComparison.Ordinal) ? Kind.Mail
            : Raw.StartsWith("Command", StringComparison.Ordinal) ? Kind.Command
            : Raw.StartsWith("Sent", StringComparison.Ordinal) || Raw.StartsWith("Relayed", StringComparison.Ordinal) ? Kind.Sent
            : Kind.Read;

        public bool IsError => Kind == Kind.Error;

        /// <summary>Everything but plain reads belongs on the menu's timeline.</summary>
        public bool IsNotable => Kind != Kind.Read;

        public string Symbol => Kind switch
        {
            Kind.Reply => "↩", Kind.Quiet => "?", Kind.Error => "!", Kind.Mail => "✉",
            Kind.Command => "⌘", Kind.Sent => "↑", _ => "·",
        };

        /// <summary>The text without its spend clause.</summary>
        private string Text => Spend.Parse(Raw)?.Line ?? Raw;

        /// <summary>The text before the first ": ", or all of it.</summary>
        public string Title => Text.IndexOf(": ", StringComparison.Ordinal) is var at and >= 0 ? Text[..at] : Text;

        public string Detail => Text.IndexOf(": ", StringComparison.Ordinal) is var at and >= 0 ? Text[(at + 2)..] : "";

        public string DetailWithSpend => Spend.Parse(Raw) is { } parsed
            ? (Detail.Length > 0 ? Detail + " · " : "") + parsed.Spend.Shown
            : Detail;
    }

    /// <summary>Today's counts for the menu's summary line.</summary>
    public sealed record Today(int Replies, int Quiet, int Alerts)
    {
        public static Today Of(IEnumerable<Entry> entries)
        {
            var today = entries.Where(e => e.Time.Date == DateTime.Today).ToList();
            return new(today.Count(e => e.Kind == Kind.Reply), today.Count(e => e.Kind == Kind.Quiet), today.Count(e => e.Kind == Kind.Error));
        }
    }

    public static void Append(string text, bool question = false)
    {
        var line = DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture) + "\t" + (question ? "?" : "") + "\t"
            + text.Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                System.IO.File.AppendAllText(File, line);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Size and last write of the file, so a reader can tell when to read it again.</summary>
    public static (long Size, DateTime Written) Stamp()
    {
        if (Sample is { } sample) return (sample.Count, DateTime.MinValue);
        var info = new FileInfo(File);
        return info.Exists ? (info.Length, info.LastWriteTimeUtc) : (0, DateTime.MinValue);
    }

    /// <summary>Every readable line, newest first; ids count lines from the top of the file.</summary>
    public static List<Entry> Read()
    {
        if (Sample is { } sample) return sample;
        string[] lines;
        lock (Gate)
        {
            try { lines = System.IO.File.ReadAllLines(File); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new(); }
        }
        var entries = new List<Entry>(lines.Length);
        for (int i = 0; i < lines.Length; i++)
        {
            var parts = lines[i].Split('\t', 3);
            if (parts.Length == 3 && DateTime.TryParseExact(parts[0], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
                entries.Add(new Entry(i + 1, at, parts[2], parts[1] == "?"));
        }
        entries.Reverse();
        return entries;
    }
}
