/*
 * Runs a polling loop that, while the owner shows no recent input in front of the chat window,
 * reads the chat list, works out which chats changed since the last pass, and hands each eligible
 * one to ProcessSessionAsync. ProcessSessionAsync reads the chat's messages, asks the reply
 * service for an answer and sends it in signed parts. Per-chat state is kept in dictionaries keyed
 * by chat name: last row signatures, the handled marker, retry counts and group follow-up
 * deadlines. The first pass only records a baseline. At the end of each later pass, a held action
 * summary is retried and mail notices are relayed. A profile gate runs before chats are handled
 * and ends the loop through a private exception when the filter rejects the signed-in account.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Meow.Core;
using static Localization.StringTable;

namespace Licensing;

/// <summary>
/// All state sits in plain dictionaries and sets that the loop changes without locking, so one
/// RunAsync drives an instance at a time.
/// </summary>
public sealed class ChatRelay
{
    internal const int RetryLimit = 5;
    internal const int FileBatchLimit = 5;
    internal const string DuplicateNameWarning = "two chats share this name; rename one in WeChat to include it";

    /// <summary>
    /// Read once when the type is first used; when the environment variable matches,
    /// ScanSessionsAsync and ProcessSessionAsync emit extra Skipped events that carry counts, line
    /// lengths and signature comparisons instead of message text.
    /// </summary>
    private static readonly bool TraceEnabled = Environment.GetEnvironmentVariable(LocalizedString19()) == LocalizedString20();

    private readonly Settings settings;
    private readonly IWeChat weChat;
    private readonly ReplyClient replies;
    private readonly LicenseSession license;
    private readonly Action<BotEvent> emit;
    private readonly IIdleClock idleClock;
    private readonly KnownChats knownChats;
    private readonly ContactDirectory directory;
    private readonly ChatSendLimiter limiter;

    /// <summary>
    /// Last-seen signature per chat name, taken from Turns.RowSignature of the row title and
    /// compared by Turns.ChangedChats. After a deferral or a failed attempt it is replaced with a
    /// fixed marker, so it no longer holds the row's real signature.
    /// </summary>
    private readonly Dictionary<string, string> rowSignatures = new Dictionary<string, string>();
    /// <summary>
    /// Per-chat marker returned by Turns.Unanswered or Turns.GroupTurn that records how far
    /// messages have been taken up; RestoreHandled puts the earlier value back when a reply could
    /// not be delivered, so the same messages come up again.
    /// </summary>
    private readonly Dictionary<string, Turns.Handled> handled = new Dictionary<string, Turns.Handled>();
    /// <summary>
    /// Failed attempts per chat, cleared on success or once the MaxAttempts limit is reached.
    /// </summary>
    private readonly Dictionary<string, int> attempts = new Dictionary<string, int>();
    /// <summary>
    /// UTC deadline until which a group that was just answered is treated like a followed group;
    /// expired entries are pruned by ActiveGroups.
    /// </summary>
    private readonly Dictionary<string, DateTime> followUntil = new Dictionary<string, DateTime>();
    /// <summary>
    /// Chats deferred because the window had to come to the front; membership makes the Deferred
    /// event fire once per chat until it is processed successfully.
    /// </summary>
    private readonly HashSet<string> deferred = new HashSet<string>();
    /// <summary>
    /// Names seen on more than one chat row; each is logged once, and chats with these names are
    /// never handled.
    /// </summary>
    private readonly HashSet<string> sharedNames = new HashSet<string>();
    /// <summary>
    /// Holds each duplicate name that has already produced a warning, so the warning is emitted
    /// once per name for the life of the instance.
    /// </summary>
    private readonly HashSet<string> duplicateWarned = new HashSet<string>();
    private readonly WindowRetry windowRetry = new WindowRetry();

    /// <summary>
    /// Notice count from the last mail skip event; an event is emitted only when the count changes,
    /// and the value is reset to 0 after a relay.
    /// </summary>
    private int lastMailSkipCount;
    /// <summary>
    /// UTC time before which mail notices are fetched but not relayed; it is set ten minutes ahead
    /// when the alert chat does not belong to the owner.
    /// </summary>
    private DateTime mailBlockedUntil = DateTime.MinValue;
    private bool windowUnreachableReported;
    private bool waitingForIdle;
    /// <summary>
    /// Action summary that could not be sent because the window was needed in front; it is retried
    /// at the end of a later scan.
    /// </summary>
    private (string Chat, string Text)? pendingSummary;
    /// <summary>
    /// False until the first successful scan, which only records signatures; it also changes the
    /// argument ActivityGate passes to SelfProfile.
    /// </summary>
    private bool baselineTaken;
    private string lastError;
    private bool profileChecked;
    private bool accountCheckReported;
    /// <summary>
    /// WindowChanges value seen at the last profile check; a different current value means the
    /// account must be checked again.
    /// </summary>
    private int windowChangesAtCheck;
    private bool stoppedByProfile;
    /// <summary>
    /// Set after a mail HttpRequestException, so later network failures are swallowed silently
    /// until one mail pass succeeds.
    /// </summary>
    private bool mailOffline;
    /// <summary>
    /// Starts at MinValue, so the first scan writes the status line at once.
    /// </summary>
    private DateTime lastStatusLog = DateTime.MinValue;
    private DateTime lastChange = DateTime.Now;

    /// <summary>
    /// The known and directory arguments are optional; when left out, empty caches are created. The
    /// limiter is built from the per-chat and global hourly reply limits.
    /// </summary>
    public ChatRelay(Settings settings, IWeChat weChat, ReplyClient replies, LicenseSession license, Action<BotEvent> emit, IIdleClock idleClock, KnownChats known = null, ContactDirectory directory = null)
    {
        this.settings = settings;
        limiter = new ChatSendLimiter(settings.MaxRepliesPerChatPerHour, settings.MaxRepliesPerHour);
        knownChats = known ?? new KnownChats();
        this.directory = directory ?? new ContactDirectory();
        this.weChat = weChat;
        this.replies = replies;
        this.license = license;
        this.emit = emit;
        this.idleClock = idleClock;
    }

    /// <summary>
    /// Account check applied to the signed-in profile. When null, no check runs; when it returns
    /// false, ActivityGate throws StopSignal and RunAsync ends.
    /// </summary>
    public Func<SelfProfile, Task<bool>> ProfileFilter { get; set; }

    /// <summary>
    /// Copied into profileChecked when RunAsync starts, so when true the first passes skip the
    /// profile check until the window change counter moves.
    /// </summary>
    public bool Suspended { get; set; }

    /// <summary>
    /// Before the first baseline, a true value makes ActivityGate pass false to SelfProfile; after
    /// the baseline the argument is always true.
    /// </summary>
    public bool Restricted { get; set; }

    /// <summary>
    /// Wait between attempts to find a received file on disk. With 15 attempts there are at most 14
    /// waits, so about 14 s at the default.
    /// </summary>
    internal TimeSpan BackoffDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// True only when the Live setting is on, the license is valid now and its snapshot evaluates
    /// true at the current UTC time. When false, replies, mail and actions are still worked out but
    /// reported instead of sent.
    /// </summary>
    internal bool IsLiveActive
    {
        get
        {
            if (!settings.Live || !license.IsValidNow)
            {
                return false;
            }
            return license.Snapshot.IsValidAt(DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Checked between chats and before mail, so a pass stops early and the next pass runs
    /// ActivityGate before any further sends.
    /// </summary>
    private bool ProfileRecheckDue => ProfileFilter != null && weChat.WindowChanges != windowChangesAtCheck;

    public async Task RunAsync(CancellationToken cancel)
    {
        // When Suspended is set, the account counts as already checked until the window change
        // counter differs from the value stored on the next line.
        profileChecked = Suspended;
        windowChangesAtCheck = weChat.WindowChanges;
        emit(new BotEvent.Started(settings.Live, license.IsValidNow));
        LogManager.Write(LocalizedString486(),
            $"{LocalizedString560()}{settings.Live}{LocalizedString561()}{license.IsValidNow}{LocalizedString562()}{(int)settings.IdleSeconds}{LocalizedString563()}{(int)settings.PollSeconds}{LocalizedString564()}{LocalizedString565()}{settings.FollowedGroups.Count}{LocalizedString566()}{settings.ReplyToGroupMentions}{LocalizedString567()}{settings.AnswerInFileTransfer}{LocalizedString264()}{LocalizedString568()}{settings.OwnerWeChatIds.Count}{LocalizedString569()}{settings.MaxRepliesPerChatPerHour}{LocalizedString7()}{settings.MaxRepliesPerHour}",
            null);
        // The chat layer asks this callback before bringing its window forward; it is allowed only
        // when CanComeForward is true.
        weChat.MayComeForward = CanComeForward;
        while (!cancel.IsCancellationRequested)
        {
            // True when input happened within IdleSeconds and the chat window is frontmost. Such a
            // pass does nothing but emit WaitingForIdle, and the log line is written only on the
            // first pass of a waiting stretch.
            if (await IsUserActiveAsync())
            {
                emit(new BotEvent.WaitingForIdle());
                if (!waitingForIdle)
                {
                    LogManager.Write(LocalizedString486(), LocalizedString570(), null);
                }
                waitingForIdle = true;
            }
            else
            {
                // After a window failure, windowRetry holds scans back for a while. Because of the
                // short-circuit, reachability of the chat list is probed only while holding, and a
                // reachable list ends the hold early.
                bool holding = windowRetry.Holding(DateTime.Now) && !await weChat.ChatListReachable();
                if (holding)
                {
                    waitingForIdle = false;
                }
                else
                {
                    if (waitingForIdle)
                    {
                        LogManager.Write(LocalizedString486(), LocalizedString571(), null);
                    }
                    waitingForIdle = false;
                    try
                    {
                        await ScanSessionsAsync(cancel);
                        emit(new BotEvent.Tick(DateTime.Now));
                        windowUnreachableReported = false;
                        windowRetry.Succeeded();
                        // A non-null lastError means an earlier pass failed, so one recovery line
                        // is logged with that message and the error is cleared.
                        if (lastError != null)
                        {
                            LogManager.Write(LocalizedString486(), LocalizedString572() + lastError, null);
                            lastError = null;
                        }
                    }
                    catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (StopSignal)
                    {
                        stoppedByProfile = true;
                        break;
                    }
                    catch (WeChatNeedsForegroundException)
                    {
                        if (!windowUnreachableReported)
                        {
                            Unreachable missing = weChat.LastMissing;
                            emit(new BotEvent.WindowUnreachable(missing));
                            LogManager.Write(LocalizedString486(), $"{LocalizedString573()}{missing}{LocalizedString574()}{WindowFacts()}", null);
                        }
                        windowUnreachableReported = true;
                    }
                    catch (Exception ex)
                    {
                        // Only window exceptions start the retry hold; other failures are retried
                        // on the next poll.
                        if (ex is WeChatWindowException)
                        {
                            windowRetry.Failed(DateTime.Now);
                        }
                        // Repeated failures with the same message are logged and emitted once, so
                        // a failure that persists does not flood the log.
                        if (ex.Message != lastError)
                        {
                            lastError = ex.Message;
                            string text = $"{LocalizedString575()}{ex}{LocalizedString576()}{WindowFacts()}";
                            string retry = windowRetry.Holding(DateTime.Now)
                                ? $"{LocalizedString577()}{(int)WindowRetry.Wait.TotalMinutes}{LocalizedString578()}"
                                : LocalizedString0();
                            LogManager.Write(LocalizedString486(), text + retry, null);
                            emit(new BotEvent.Failed(null, ex.Message));
                        }
                    }
                    // The window is handed back after every attempted pass, even a failed one;
                    // errors from HandBack are swallowed so they cannot end the loop.
                    try
                    {
                        await weChat.HandBack();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Random factor between 0.75 and 1.25 applied to PollSeconds; for example, 10 s
            // becomes a delay between 7.5 s and 12.5 s.
            double jitter = 0.75 + Random.Shared.NextDouble() * 0.5;
            try
            {
                // Cancellation during the delay is swallowed here; the while condition then ends
                // the loop.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(0d, settings.PollSeconds * jitter)), cancel);
            }
            catch (OperationCanceledException)
            {
            }
        }
        if (!stoppedByProfile)
        {
            emit(new BotEvent.Stopped());
        }
        LogManager.Write(LocalizedString486(), stoppedByProfile ? LocalizedString580() : LocalizedString579(), null);
    }

    /// <summary>
    /// Returns true without a check when there is no filter, or when the profile was already
    /// checked and the window change counter has not moved. Otherwise it stores the counter and
    /// clears profileChecked before reading, so a read that needs the foreground returns false and
    /// the check runs again on the next pass.
    /// </summary>
    internal async Task<bool> ActivityGate()
    {
        Func<SelfProfile, Task<bool>> filter = ProfileFilter;
        if (filter == null || profileChecked && weChat.WindowChanges == windowChangesAtCheck)
        {
            return true;
        }
        windowChangesAtCheck = weChat.WindowChanges;
        profileChecked = false;
        SelfProfile profile;
        try
        {
            profile = await weChat.SelfProfile(baselineTaken || !Restricted);
        }
        catch (WeChatNeedsForegroundException)
        {
            // The CheckingAccount event and log line fire once per run of failed reads; a
            // successful read clears the flag.
            if (!accountCheckReported)
            {
                accountCheckReported = true;
                emit(new BotEvent.CheckingAccount());
                LogManager.Write(LocalizedString486(), LocalizedString507(), null);
            }
            return false;
        }
        accountCheckReported = false;
        profileChecked = true;
        if (!await filter(profile))
        {
            throw new StopSignal();
        }
        return true;
    }

    /// <summary>
    /// True only when recent input was seen (see IsIdle) and the chat window is also frontmost.
    /// </summary>
    internal async Task<bool> IsUserActiveAsync()
    {
        return IsIdle() && await weChat.IsFrontmost();
    }

    /// <summary>
    /// Returns true when the last input is more recent than IdleSeconds, for example 30 s against a
    /// setting of 120. A setting of zero or below always gives false.
    /// </summary>
    internal bool IsIdle()
    {
        if (settings.IdleSeconds > 0d)
        {
            return idleClock.IdleFor.TotalSeconds < settings.IdleSeconds;
        }
        return false;
    }

    /// <summary>
    /// The window may be brought forward only when IsIdle is false, that is, when no input arrived
    /// within IdleSeconds or the check is turned off.
    /// </summary>
    private bool CanComeForward()
    {
        return !IsIdle();
    }

    /// <summary>
    /// Diagnostic text for log lines; a failure is replaced with fixed text so that logging an
    /// error cannot itself throw.
    /// </summary>
    private string WindowFacts()
    {
        try
        {
            return weChat.WindowFacts();
        }
        catch (Exception)
        {
            return LocalizedString6();
        }
    }

    /// <summary>
    /// Reads the chat list first, then passes the profile gate. It finds changed chats, updates
    /// signatures, and on later passes handles each candidate, then sends any held summary and
    /// relays mail. Exceptions from individual chats are handled inside, and cancellation is
    /// rethrown.
    /// </summary>
    internal async Task ScanSessionsAsync(CancellationToken cancel)
    {
        IReadOnlyList<SessionRow> rows = await weChat.Sessions();
        if (!await ActivityGate())
        {
            return;
        }
        // Compares the new rows with signatures from the previous pass, so it must run before the
        // signatures are overwritten below.
        var (changed, moved) = Turns.ChangedChats(rowSignatures, rows);
        var byName = new Dictionary<string, SessionRow>();
        foreach (SessionRow row in rows)
        {
            // TryAdd keeps the first row for a name; the duplicate handling below keeps rows with
            // shared names from being processed.
            byName.TryAdd(row.Name, row);
        }
        foreach (string name in Turns.SharedNames(rows))
        {
            if (sharedNames.Add(name))
            {
                LogManager.Write(LocalizedString486(), LogManager.Pseudonymize(name) + LocalizedString581(), null);
            }
        }
        if (changed.Count > 0 || moved.Count > 0)
        {
            lastChange = DateTime.Now;
        }
        // Writes a status line at most once every five minutes, with the row count, whether the
        // file transfer chat is listed, window facts and minutes since the last change.
        if (DateTime.Now - lastStatusLog >= TimeSpan.FromMinutes(5d))
        {
            lastStatusLog = DateTime.Now;
            bool hasFileTransfer = rows.Any(row => Turns.FileTransfer.Contains(row.Name));
            LogManager.Write(LocalizedString486(),
                $"{LocalizedString582()}{rows.Count}{LocalizedString583()}{(hasFileTransfer ? LocalizedString585() : LocalizedString584())}{LocalizedString576()}{WindowFacts()}{LocalizedString586()}{(int)(DateTime.Now - lastChange).TotalMinutes}{LocalizedString587()}",
                null);
        }
        // Copy of the old signatures, taken only when tracing so CompareSignatures can show which
        // fields changed.
        Dictionary<string, string> previous = TraceEnabled ? new Dictionary<string, string>(rowSignatures) : null;
        // All rows get their new signature before any chat is handled, so a chat is looked at
        // again only when its row changes or its signature is overwritten with a marker.
        foreach (SessionRow row in rows)
        {
            rowSignatures[row.Name] = Turns.RowSignature(row.Title);
        }
        // The first pass only records signatures and returns, so chats that already had unread
        // messages at start are not counted as changed.
        bool first = !baselineTaken;
        baselineTaken = true;
        if (first)
        {
            emit(new BotEvent.Baseline(rows.Count));
            LogManager.Write(LocalizedString486(), $"{LocalizedString588()}{rows.Count}{LocalizedString589()}", null);
            return;
        }
        // A chat that only moved position is handled only when it sits in the first five rows.
        HashSet<string> top = rows.Take(5).Select(row => row.Name).ToHashSet();
        if (TraceEnabled)
        {
            string counts = $"{rows.Count}{LocalizedString590()}{changed.Count}{LocalizedString591()}{moved.Count}{LocalizedString592()}";
            string details = string.Join(LocalizedString593(), changed.Select(name =>
                $"{name.Length}{LocalizedString492()}{DescribeTitle(byName.GetValueOrDefault(name)?.Title)}{LocalizedString11()}{CompareSignatures(previous.GetValueOrDefault(name), rowSignatures.GetValueOrDefault(name))}"));
            string shared = $"{LocalizedString594()}{rows.Count - rows.Select(row => row.Name).Distinct().Count()}";
            emit(new BotEvent.Skipped(LocalizedString527(), counts + details + shared));
        }
        List<string> candidates = changed.Concat(moved.Where(top.Contains)).ToList();
        // Where applies duplicateWarned.Add lazily, so each duplicate candidate is warned about
        // once per instance.
        foreach (string name in candidates.Where(HasDuplicateName).Where(name => duplicateWarned.Add(name)))
        {
            emit(new BotEvent.Skipped(name, LocalizedString595()));
            LogManager.Write(LocalizedString486(), LogManager.Pseudonymize(name) + LocalizedString596(), null);
        }
        List<string> toHandle = candidates.Where(name => !HasDuplicateName(name)).ToList();
        if (toHandle.Count > 0)
        {
            LogManager.Write(LocalizedString486(),
                $"{LocalizedString597()}{string.Join(LocalizedString23(), toHandle.Select(LogManager.Pseudonymize))}{LocalizedString264()}{rows.Count}{LocalizedString589()}",
                null);
        }
        foreach (string name in toHandle)
        {
            cancel.ThrowIfCancellationRequested();
            // A window change in the middle of a pass stops the loop before more chats are opened.
            if (ProfileRecheckDue)
            {
                return;
            }
            if (!byName.TryGetValue(name, out SessionRow row))
            {
                continue;
            }
            string skip = Turns.SkipReason(row, settings.ReplyToGroupMentions, ActiveGroups(), settings.AnswerInFileTransfer);
            if (skip != null)
            {
                emit(new BotEvent.Skipped(name, skip));
                LogManager.Write(LocalizedString486(), LogManager.Pseudonymize(name) + LocalizedString598() + skip, null);
                continue;
            }
            // A known group that is not followed is passed over silently unless it carries a
            // mention and mention replies are on.
            if (knownChats.Kind(name, null) == ChatKind.Group && !ActiveGroups().Contains(name)
                && (!Turns.ParseSessionTitle(row.Title).Mentioned || !settings.ReplyToGroupMentions))
            {
                continue;
            }
            try
            {
                // Success clears both the retry count and the deferral mark.
                await ProcessSessionAsync(row, cancel);
                attempts.Remove(name);
                deferred.Remove(name);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                throw;
            }
            catch (WeChatNeedsForegroundException)
            {
                rowSignatures[name] = LocalizedString599();
                if (deferred.Add(name))
                {
                    emit(new BotEvent.Deferred(name));
                    LogManager.Write(LocalizedString486(), LogManager.Pseudonymize(name) + LocalizedString600(), null);
                }
            }
            catch (Exception ex)
            {
                // With MaxAttempts 3, failures one and two store the count and overwrite the
                // signature. The third failure clears the count and leaves the real signature, so
                // the chat is not retried until its row changes. A MaxAttempts of zero or less
                // acts as 1, so a failure is never retried.
                int attempt = attempts.GetValueOrDefault(name) + 1;
                int max = Math.Max(1, settings.MaxAttempts);
                if (attempt < max)
                {
                    attempts[name] = attempt;
                    rowSignatures[name] = LocalizedString601();
                }
                else
                {
                    attempts.Remove(name);
                }
                LogManager.Write(LocalizedString486(),
                    $"{LogManager.Pseudonymize(name)}{LocalizedString602()}{attempt}{LocalizedString7()}{max}{LocalizedString603()}{ex}",
                    null);
                emit(new BotEvent.Failed(name, $"{ex.Message}{LocalizedString123()}{attempt}{LocalizedString7()}{max}{LocalizedString124()}"));
            }
        }
        if (ProfileRecheckDue)
        {
            return;
        }
        // The held summary is sent only when the window may come forward; it is cleared before
        // sending, so a failed send is logged and emitted but not held again.
        if (pendingSummary is { } summary && weChat.MayComeForward())
        {
            pendingSummary = null;
            try
            {
                await weChat.OpenAnywhere(summary.Chat);
                await weChat.Send(summary.Chat, summary.Text);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogManager.Write(LocalizedString486(), $"{LocalizedString604()}{LogManager.Pseudonymize(summary.Chat)}{LocalizedString504()}{ex}", null);
                emit(new BotEvent.Failed(summary.Chat, Language.Translate(LocalizedString605() + ex.Message, LocalizedString606() + ex.Message)));
            }
        }
        // The first HttpRequestException is logged and marks mail as offline. Later network
        // failures stay silent until a pass succeeds, while other exceptions are always logged.
        try
        {
            await ProcessMailAsync();
            mailOffline = false;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            throw;
        }
        catch (HttpRequestException) when (mailOffline)
        {
        }
        catch (HttpRequestException ex)
        {
            mailOffline = true;
            LogManager.Write(LocalizedString511(), $"{LocalizedString607()}{ex}", null);
            emit(new BotEvent.Failed(null, Language.Translate(LocalizedString608() + ex.Message, LocalizedString609() + ex.Message)));
        }
        catch (Exception ex)
        {
            LogManager.Write(LocalizedString511(), $"{LocalizedString607()}{ex}", null);
            emit(new BotEvent.Failed(null, Language.Translate(LocalizedString608() + ex.Message, LocalizedString609() + ex.Message)));
        }
    }

    /// <summary>
    /// A name counts as duplicate when it appeared on several rows or the contact directory knows
    /// more than one contact by it.
    /// </summary>
    private bool HasDuplicateName(string chat)
    {
        return sharedNames.Contains(chat) || directory.CountNamed(chat) > 1;
    }

    /// <summary>
    /// Describes a title only by the lengths of its non-blank trimmed lines, for example "ab\n cd e
    /// " gives 2 and 4 joined; a null title gives fixed text.
    /// </summary>
    private static string DescribeTitle(string title)
    {
        if (title != null)
        {
            return string.Join(LocalizedString7(), title.Split('\n').Where(line => line.Trim().Length > 0).Select(line => line.Trim().Length));
        }
        return LocalizedString8();
    }

    /// <summary>
    /// Splits both signatures on the U+001F unit separator and marks whether each of the first
    /// three fields is equal; a missing field reads as null on that side.
    /// </summary>
    private static string CompareSignatures(string before, string after)
    {
        string[] old = (before ?? LocalizedString0()).Split('\u001F');
        string[] now = (after ?? LocalizedString0()).Split('\u001F');
        return $"{LocalizedString9()}{Mark(0, LocalizedString10())}{LocalizedString11()}{Mark(1, LocalizedString12())}{LocalizedString11()}{Mark(2, LocalizedString13())}{LocalizedString14()}";

        string Mark(int index, string label)
        {
            return label + (old.ElementAtOrDefault(index) == now.ElementAtOrDefault(index) ? LocalizedString22() : LocalizedString21());
        }
    }

    /// <summary>
    /// Relays mail notices only when the window may come forward and no profile recheck is due.
    /// Notices are fetched even during the ten-minute block, but then nothing is done with them.
    /// </summary>
    internal async Task ProcessMailAsync()
    {
        if (!weChat.MayComeForward() || ProfileRecheckDue)
        {
            return;
        }
        var (notices, _) = await replies.MailNotices();
        if (notices.Count == 0 || DateTime.UtcNow < mailBlockedUntil)
        {
            return;
        }
        string chat = Turns.TrimSpaces(settings.MailAlertChat);
        bool inFileTransfer = settings.AnswerInFileTransfer && Turns.FileTransfer.Contains(chat);
        // With no alert chat, or no owner ids and no file transfer target, notices are left
        // unacknowledged and a skip event is emitted only when their count changes.
        if (chat.Length == 0 || settings.OwnerWeChatIds.Count == 0 && !inFileTransfer)
        {
            if (notices.Count != lastMailSkipCount)
            {
                lastMailSkipCount = notices.Count;
                emit(new BotEvent.Skipped(LocalizedString508(), $"{notices.Count}{LocalizedString509()}"));
            }
            return;
        }
        List<string> ids = notices.Select(notice => notice.Id).ToList();
        // When not live, notices are reported and acknowledged without anything being sent.
        if (!IsLiveActive)
        {
            emit(new BotEvent.Relayed(LocalizedString508(), $"{notices.Count}{LocalizedString510()}", chat, true, LocalizedString495(), false));
            await replies.AckMailNotices(ids);
            return;
        }
        await weChat.OpenAnywhere(chat);
        bool notOwner = !inFileTransfer;
        // The file transfer chat is taken as the owner's; any other alert chat must resolve to an
        // owner id, and a failed lookup yields null.
        if (notOwner)
        {
            notOwner = !settings.IsOwner(await ResolveWeChatIdAsync(chat));
        }
        if (notOwner)
        {
            // Notices are not acknowledged here, so they are offered again once the ten-minute
            // block ends.
            mailBlockedUntil = DateTime.UtcNow.AddSeconds(600d);
            LogManager.Write(LocalizedString511(), $"{notices.Count}{LocalizedString512()}{LogManager.Pseudonymize(chat)}{LocalizedString513()}", null);
            emit(new BotEvent.Failed(chat, Language.Translate(LocalizedString514(), LocalizedString515())));
            return;
        }
        string text = string.Join(LocalizedString111(), notices.Select(notice => notice.Text));
        // In the file transfer chat the reply signature is appended to the joined notices. The
        // notices are acknowledged even when Send returns false.
        bool sent = await weChat.Send(chat, inFileTransfer ? text + LocalizedString506() + settings.ReplySignature : text);
        await replies.AckMailNotices(ids);
        LogManager.Write(LocalizedString511(),
            $"{notices.Count}{LocalizedString516()}{LogManager.Pseudonymize(chat)}{LocalizedString264()}{(sent ? LocalizedString498() : LocalizedString497())}",
            null);
        lastMailSkipCount = 0;
        emit(new BotEvent.Relayed(LocalizedString508(), $"{notices.Count}{LocalizedString510()}", chat, true, sent ? LocalizedString498() : LocalizedString497(), true));
    }

    /// <summary>
    /// Returns null for lookup errors; cancellation and foreground exceptions pass through to the
    /// caller.
    /// </summary>
    private async Task<string> ResolveWeChatIdAsync(string chat)
    {
        try
        {
            return await weChat.WeChatId(chat);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && ex is not WeChatNeedsForegroundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Opens one chat, checks that its kind matches the expected role, takes the unanswered lines,
    /// asks the reply service and sends the answer in parts. It also records limits and group
    /// follow-ups and runs owner actions. Where a send could not happen, the handled marker is
    /// rolled back so the same messages are seen again.
    /// </summary>
    internal async Task ProcessSessionAsync(SessionRow row, CancellationToken cancel)
    {
        string chat = row.Name;
        var title = Turns.ParseSessionTitle(row.Title);
        bool mentioned = title.Mentioned && settings.ReplyToGroupMentions;
        bool fileTransfer = settings.AnswerInFileTransfer && Turns.FileTransfer.Contains(chat);
        // The file transfer chat is never treated as a group; otherwise a mention or an active
        // follow makes the chat a group turn.
        bool group = !fileTransfer && (mentioned || ActiveGroups().Contains(chat));
        // Disposal at the end of the method writes one log line, whatever the path, including
        // early returns and exceptions.
        using var trace = new TurnTrace(LogManager.Pseudonymize(chat),
            fileTransfer ? LocalizedString463() : group ? mentioned ? LocalizedString518() : LocalizedString134() : LocalizedString517());

        await weChat.Open(chat);
        trace.Step(LocalizedString519());
        ChatKind expected = group ? ChatKind.Group : ChatKind.Single;
        ChatKind? kind = knownChats.Kind(chat, null);
        // A single directory match for the name is taken as proof of a one-to-one chat and cached.
        if (!kind.HasValue && directory.Only(chat) != null)
        {
            kind = ChatKind.Single;
            knownChats.Remember(ChatKind.Single, chat);
        }
        if (fileTransfer)
        {
            kind = ChatKind.Single;
        }
        // The kind is read from the open chat when it is unknown, or when the cached kind
        // disagrees with the expected one and knownChats.Kind with a one-hour argument returns
        // nothing.
        if (!kind.HasValue || kind != expected && !knownChats.Kind(chat, TimeSpan.FromHours(1d)).HasValue)
        {
            kind = await weChat.Kind(chat);
            knownChats.Remember(kind.Value, chat);
            trace.Step($"{LocalizedString520()}{kind}");
        }
        // A mismatch, including an Unknown reading, skips the chat with a reason that
        // distinguishes unknown from the wrong kind.
        if (kind != expected)
        {
            string reason = kind.GetValueOrDefault() == ChatKind.Unknown
                ? LocalizedString523() + (group ? LocalizedString134() : LocalizedString517())
                : group ? LocalizedString522() : LocalizedString521();
            trace.Summary = LocalizedString524() + reason;
            emit(new BotEvent.Skipped(chat, reason));
            return;
        }

        IReadOnlyList<Bubble> bubbles = await weChat.Read(chat);
        trace.Step($"{LocalizedString525()}{bubbles.Count}{LocalizedString526()}");
        // In the file transfer chat, bubbles are marked with OwnerNotes; elsewhere MarkSigned uses
        // the owner's signatures to set message direction.
        IReadOnlyList<Bubble> marked = fileTransfer
            ? Turns.OwnerNotes(bubbles, settings.OwnSignatures)
            : Turns.MarkSigned(bubbles, settings.OwnSignatures);
        if (TraceEnabled)
        {
            string directions = string.Concat(marked.Select(bubble =>
                bubble.Dir == Direction.Incoming ? 'i' : bubble.Dir == Direction.Outgoing ? 'o' : '?'));
            emit(new BotEvent.Skipped(LocalizedString527(),
                $"{LocalizedString525()}{chat.Length}{LocalizedString528()}{marked.Count}{LocalizedString529()}{marked.Count(bubble => bubble.Dir == Direction.Outgoing)}{LocalizedString530()}{marked.Count(bubble => bubble.Dir == Direction.Incoming)}{LocalizedString531()}{marked.Count(bubble => bubble.Dir == Direction.Unknown)}{LocalizedString532()}{directions}"));
        }

        // Marker from before this turn, used by RestoreHandled when a reply cannot be delivered.
        Turns.Handled before = handled.GetValueOrDefault(chat);
        Turns.GroupContext groupContext = null;
        List<string> pending;
        if (group)
        {
            // Context lines are clamped to 0–30, so a setting of 50 becomes 30 and -4 becomes 0.
            var (unseen, contextLines, nextHandled) = Turns.GroupTurn(marked, handled.GetValueOrDefault(chat), title.Unread,
                Math.Min(Math.Max(0, settings.GroupContextLines), 30));
            handled[chat] = nextHandled;
            pending = unseen.ToList();
            string mentionName = settings.MentionName;
            bool quoted = pending.Any(line => QuotesOwner(line, mentionName));
            // The group counts as addressed when the title carried an enabled mention, a pending
            // line quotes the owner, or a line mentions MentionName.
            bool addressed = mentioned | quoted
                || mentionName.Length > 0 && pending.Any(line => Turns.MentionOf(line, mentionName) != null);
            string sender = pending.Count > 0 ? Turns.GroupSender(row, pending[pending.Count - 1]) : null;
            // File cards in the context are replaced by a short text with the file name.
            List<Turns.GroupLine> lines = contextLines
                .Select(line => ReceivedFiles.ParseCard(line.Text) is { } card
                    ? new Turns.GroupLine(line.Own, LocalizedString491() + card.Name + LocalizedString14())
                    : line)
                .ToList();
            groupContext = new Turns.GroupContext(mentionName, lines, sender, addressed);
        }
        else
        {
            var (unanswered, nextHandled) = Turns.Unanswered(marked, handled.GetValueOrDefault(chat));
            handled[chat] = nextHandled;
            pending = unanswered.ToList();
            // On the first visit to the file transfer chat, only the last Unread lines are kept
            // (one when the count is missing). For example, 6 unanswered lines with Unread 2 keep
            // the last 2.
            if (fileTransfer && before == null)
            {
                pending = pending.Skip(Math.Max(0, pending.Count - Math.Max(1, title.Unread.GetValueOrDefault(1)))).ToList();
            }
            // When every pending file transfer line is a file card, the marker is rolled back and
            // nothing is sent.
            if (fileTransfer && pending.Count > 0 && pending.All(line => ReceivedFiles.ParseCard(line) != null))
            {
                RestoreHandled(chat, before);
                return;
            }
        }
        if (pending.Count == 0)
        {
            trace.Summary = LocalizedString533();
            return;
        }

        // Keeps only the last MaxPendingMessages lines, for example the last 4 of 10; a setting of
        // zero or less keeps one line.
        pending = pending.Skip(Math.Max(0, pending.Count - Math.Max(1, settings.MaxPendingMessages))).ToList();
        string[] names = { settings.OwnerName, settings.MentionName };
        pending = pending.Select(line => Turns.DescribeQuote(line, names)).ToList();
        emit(new BotEvent.Incoming(chat, pending.Count, Turns.Length(string.Join(LocalizedString111(), pending))));
        trace.Note($"{pending.Count}{LocalizedString534()}{Turns.Length(string.Join(LocalizedString111(), pending))}{LocalizedString535()}");

        var files = new List<(string Name, string Path)>();
        // Each file card is looked up on disk (the path may be null) and its line is replaced by a
        // short text with the file name.
        for (int i = 0; i < pending.Count; i++)
        {
            ReceivedFiles.Card card = ReceivedFiles.ParseCard(pending[i]);
            if (card == null)
            {
                continue;
            }
            files.Add((card.Name, await LocateCardAsync(card, cancel)));
            pending[i] = LocalizedString491() + card.Name + LocalizedString14();
        }
        // Only the last FileBatchLimit files, five, go to the reply service.
        files = files.Skip(Math.Max(0, files.Count - FileBatchLimit)).ToList();
        if (files.Count > 0)
        {
            trace.Step($"{LocalizedString536()}{files.Count}{LocalizedString23()}{files.Count(file => file.Path != null)}{LocalizedString537()}");
        }

        // The file transfer chat always counts as the owner's. A one-to-one chat is checked only
        // when owner ids are configured, and a group never is.
        bool ownerChat = fileTransfer;
        if (!fileTransfer && !group && settings.OwnerWeChatIds.Count > 0)
        {
            try
            {
                ownerChat = await IsOwnerChatAsync(chat);
            }
            catch (WeChatNeedsForegroundException)
            {
                // When the owner check needs the foreground, the marker is rolled back before
                // rethrowing, so ScanSessionsAsync can defer the chat without losing the messages.
                RestoreHandled(chat, before);
                trace.Summary = LocalizedString538();
                throw;
            }
            trace.Step($"{LocalizedString539()}{ownerChat}");
        }
        // The window is handed back before the reply call, which may take a while.
        try
        {
            await weChat.HandBack();
        }
        catch (Exception)
        {
        }

        if (!ownerChat)
        {
            // Chats that are not the owner's go through the per-chat and hourly limits; the second
            // argument is true for one-to-one chats, and announce controls whether the limit is
            // reported.
            var (outcome, announce) = limiter.Evaluate(chat, !group, null);
            if (outcome != ChatSendLimiter.Outcome.Sent)
            {
                trace.Summary = outcome == ChatSendLimiter.Outcome.Limited ? LocalizedString541() : LocalizedString540();
                if (announce)
                {
                    emit(new BotEvent.Silent(chat, outcome == ChatSendLimiter.Outcome.Limited ? LocalizedString543() : LocalizedString542(), null));
                }
                return;
            }
        }

        Reply reply;
        try
        {
            reply = await replies.Reply(chat, pending, settings.OwnerName, groupContext, files, ownerChat);
        }
        catch (ReplyBudgetException)
        {
            trace.Step(LocalizedString366());
            trace.Summary = LocalizedString544();
            if (limiter.TryRegisterDailyChat(chat, null))
            {
                emit(new BotEvent.Silent(chat, LocalizedString542(), null));
            }
            return;
        }
        catch (Exception ex)
        {
            trace.Step(LocalizedString366());
            trace.Summary = LocalizedString545() + ex.GetType().Name + LocalizedString125() + ex.Message;
            throw;
        }
        string model = reply.Spend != null ? LocalizedString11() + reply.Spend.Model : LocalizedString0();
        string actionCount = reply.Actions is { Count: > 0 } listed
            ? $"{LocalizedString11()}{listed.Count}{LocalizedString547()}"
            : LocalizedString0();
        trace.Step(LocalizedString546() + reply.As + model + actionCount);
        if (reply.Skipped.GetValueOrDefault())
        {
            trace.Summary = LocalizedString548();
            emit(new BotEvent.Silent(chat, LocalizedString549(), reply.Spend));
            return;
        }
        if (reply.Refused || reply.Text.Trim().Length == 0)
        {
            trace.Summary = LocalizedString550() + (reply.Refused ? LocalizedString552() : LocalizedString551());
            emit(new BotEvent.Silent(chat, LocalizedString553(), reply.Spend));
            return;
        }

        // Splits the answer into parts and adds the signature; the file transfer flag is passed on
        // to SignedParts.
        IReadOnlyList<string> parts = Turns.SignedParts(reply.Text, settings.ReplySignature, fileTransfer);
        bool live = IsLiveActive;
        bool allSent = true;
        // Parts are sent only when live. Each waits a random time between the delay bounds, for
        // example 2–5 s, and an upper bound below the lower one is raised to it.
        for (int i = 0; live && i < parts.Count; i++)
        {
            double min = Math.Max(0d, settings.ReplyDelayMin);
            double max = Math.Max(min, settings.ReplyDelayMax);
            await Task.Delay(TimeSpan.FromSeconds(min + Random.Shared.NextDouble() * (max - min)), cancel);
            try
            {
                await weChat.Open(chat);
                allSent &= await weChat.Send(chat, parts[i]);
            }
            catch (WeChatException ex) when (i == 0 && (WeChatException.IsDraftInInput(ex) || ex is WeChatNeedsForegroundException))
            {
                RestoreHandled(chat, before);
                trace.Summary = LocalizedString554() + ex.GetType().Name + LocalizedString125() + ex.Message;
                throw;
            }
        }
        if (live)
        {
            try
            {
                await weChat.HandBack();
            }
            catch (Exception)
            {
            }
        }
        trace.Step(live
            ? $"{LocalizedString557()}{parts.Count}{LocalizedString556()}"
            : $"{LocalizedString555()}{parts.Count}{LocalizedString556()}");
        trace.Summary = live ? allSent ? LocalizedString559() : LocalizedString558() : LocalizedString495();
        // Only group replies are recorded with the limiter here.
        if (group)
        {
            limiter.Record(chat, null);
        }
        // After a group reply the group counts as followed for GroupFollowUpMinutes, so later
        // messages are answered without a new mention.
        if (group && settings.GroupFollowUpMinutes > 0d)
        {
            followUntil[chat] = DateTime.UtcNow.AddMinutes(settings.GroupFollowUpMinutes);
        }
        emit(new BotEvent.Replied(chat, parts.Count, reply.As, allSent, live, reply.Spend));
        // Actions returned by the reply service run only in chats that count as the owner's.
        if (ownerChat && reply.Actions is { Count: > 0 } actions)
        {
            await SendActionsWithForegroundAsync(actions, chat, cancel);
        }

        // True when the line quotes an author whose name matches MentionName or OwnerName,
        // ignoring case; empty names never match.
        bool QuotesOwner(string line, string mentionName)
        {
            var quote = Turns.SplitQuote(line).Item2;
            return quote != null && new[] { mentionName, settings.OwnerName }
                .Any(name => name.Length > 0 && string.Equals(name, quote.Author, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Puts back the marker saved before the turn, or removes it when none existed, so the messages
    /// count as unanswered again.
    /// </summary>
    private void RestoreHandled(string chat, Turns.Handled before)
    {
        if (before == null)
        {
            handled.Remove(chat);
        }
        else
        {
            handled[chat] = before;
        }
    }

    /// <summary>
    /// Maps a failure to a short description: a name lookup with no match, any other name lookup
    /// failure, a missing file, or a general message.
    /// </summary>
    internal static string DescribeFailure(Exception error)
    {
        return error switch
        {
            WeChatNameException { Found: 0 } => LocalizedString15(),
            WeChatNameException => LocalizedString16(),
            FileNotFoundException => LocalizedString17(),
            _ => LocalizedString18(),
        };
    }

    /// <summary>
    /// Lets the window come forward while actions run and puts the earlier callback back in
    /// finally, even when an action throws.
    /// </summary>
    internal async Task SendActionsWithForegroundAsync(IReadOnlyList<Reply.Action> actions, string chat, CancellationToken cancel)
    {
        Func<bool> previous = weChat.MayComeForward;
        weChat.MayComeForward = () => true;
        try
        {
            await SendActionsAsync(actions, chat, previous, cancel);
        }
        finally
        {
            weChat.MayComeForward = previous;
        }
    }

    /// <summary>
    /// Runs each file or text action against its target chat and collects one result line per
    /// attempted action, then sends the summary back to the chat that asked. Other action types and
    /// blank texts produce no line. When not live, actions are only reported.
    /// </summary>
    private async Task SendActionsAsync(IReadOnlyList<Reply.Action> actions, string chat, Func<bool> restore, CancellationToken cancel)
    {
        var lines = new List<string>();
        bool live = IsLiveActive;
        foreach (Reply.Action action in actions)
        {
            string label;
            if (action.Type == LocalizedString493())
            {
                label = action.Name ?? LocalizedString227();
            }
            else if (action.Type == LocalizedString494())
            {
                label = LocalizedString207();
            }
            else
            {
                continue;
            }
            string kind = action.Type == LocalizedString493() ? LocalizedString227() : LocalizedString207();
            if (!live)
            {
                emit(new BotEvent.Relayed(chat, kind, action.To, true, LocalizedString495(), false));
                continue;
            }
            try
            {
                bool sent;
                if (action.Type == LocalizedString493())
                {
                    string path = action.Path;
                    // The file is opened for reading before the target chat is opened; a missing
                    // or unreadable path becomes a FileNotFoundException, which the handler below
                    // turns into a failure line.
                    if (path == null || !CanRead(path))
                    {
                        throw new FileNotFoundException(LocalizedString496());
                    }
                    await weChat.OpenAnywhere(action.To);
                    sent = await weChat.SendFile(action.To, path);
                }
                else
                {
                    string text = action.Text?.Trim();
                    if (string.IsNullOrEmpty(text))
                    {
                        continue;
                    }
                    await weChat.OpenAnywhere(action.To);
                    sent = true;
                    // Text is split and signed like a reply, and sent stays true only if every
                    // part was accepted.
                    foreach (string part in Turns.SignedParts(text, settings.ReplySignature, false))
                    {
                        sent &= await weChat.Send(action.To, part);
                    }
                }
                emit(new BotEvent.Relayed(chat, kind, action.To, true, sent ? LocalizedString498() : LocalizedString497(), true));
                LogManager.Write(LocalizedString486(),
                    $"{LocalizedString499()}{action.Type}{LocalizedString500()}{LogManager.Pseudonymize(action.To)}{LocalizedString264()}{(sent ? LocalizedString498() : LocalizedString497())}",
                    null);
                lines.Add(sent
                    ? string.Concat(LocalizedString503(), label, LocalizedString500(), action.To)
                    : $"{LocalizedString501()}{label}{LocalizedString500()}{action.To}{LocalizedString502()}");
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogManager.Write(LocalizedString486(),
                    $"{LocalizedString499()}{action.Type}{LocalizedString500()}{LogManager.Pseudonymize(action.To)}{LocalizedString504()}{ex}",
                    null);
                emit(new BotEvent.Relayed(chat, kind, action.To, false, ex.Message, true));
                lines.Add($"{LocalizedString505()}{label}{LocalizedString500()}{action.To}{LocalizedString123()}{DescribeFailure(ex)}{LocalizedString124()}");
            }
        }
        // No lines means nothing was attempted, so no summary is sent.
        if (lines.Count == 0)
        {
            return;
        }
        string summary = string.Join(LocalizedString111(), lines);
        string message = Turns.FileTransfer.Contains(chat) ? string.Concat(summary, LocalizedString506(), settings.ReplySignature) : summary;
        // The original callback is restored before the summary is sent, so the summary obeys the
        // normal rule for coming forward.
        weChat.MayComeForward = restore;
        try
        {
            await weChat.OpenAnywhere(chat);
            await weChat.Send(chat, message);
        }
        catch (WeChatNeedsForegroundException)
        {
            // A summary that needs the foreground is held and retried at the end of a later scan.
            pendingSummary = (chat, message);
        }
    }

    /// <summary>
    /// Uses the id cached for the chat or from a single directory match. When MustReadId says no
    /// read is needed, the chat counts as not the owner's. Otherwise the id is read from the chat,
    /// cached and checked against the owner ids.
    /// </summary>
    internal async Task<bool> IsOwnerChatAsync(string chat)
    {
        string id = knownChats.WeChatId(chat) ?? directory.Only(chat)?.WeChatId;
        if (!KnownChats.MustReadId(id, settings.IsOwner))
        {
            return false;
        }
        string read = await ResolveWeChatIdAsync(chat);
        knownChats.RememberWeChatId(read, chat);
        return settings.IsOwner(read);
    }

    /// <summary>
    /// Opens and closes the file at once; any exception counts as unreadable.
    /// </summary>
    private static bool CanRead(string path)
    {
        try
        {
            using (File.OpenRead(path))
            {
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Prunes expired follow-ups, then returns the configured groups followed by unexpired
    /// follow-ups that are not configured. A new list is built on each call.
    /// </summary>
    internal List<string> ActiveGroups()
    {
        DateTime now = DateTime.UtcNow;
        foreach (string chat in followUntil.Where(entry => entry.Value <= now).Select(entry => entry.Key).ToList())
        {
            followUntil.Remove(chat);
        }
        return settings.FollowedGroups.Concat(followUntil.Keys.Where(chat => !settings.FollowedGroups.Contains(chat))).ToList();
    }

    /// <summary>
    /// Tries up to 15 times with a BackoffDelay wait after each miss but the last, then returns
    /// null; cancellation during a wait throws.
    /// </summary>
    private async Task<string> LocateCardAsync(ReceivedFiles.Card card, CancellationToken cancel)
    {
        for (int attempt = 0; attempt < 15; attempt++)
        {
            string path = ReceivedFiles.Locate(card, null, null, null);
            if (path != null)
            {
                return path;
            }
            if (attempt < 14)
            {
                await Task.Delay(BackoffDelay, cancel);
            }
        }
        return null;
    }

    /// <summary>
    /// Private signal thrown by ActivityGate and caught in RunAsync to end the loop.
    /// </summary>
    private sealed class StopSignal : Exception
    {
    }

    /// <summary>
    /// Collects the steps of one chat turn, each with the time since the previous step, and on
    /// Dispose writes them, the summary and the total time as one log line.
    /// </summary>
    private sealed class TurnTrace : IDisposable
    {
        private readonly Stopwatch total;
        private readonly Stopwatch step;
        private readonly List<string> lines;
        public string Summary;

        public TurnTrace(string chat, string role)
        {
            total = Stopwatch.StartNew();
            step = Stopwatch.StartNew();
            lines = new List<string> { chat, role };
            Summary = LocalizedString485();
        }

        public void Step(string text)
        {
            lines.Add(text + LocalizedString11() + FormatElapsed(step.Elapsed));
            step.Restart();
        }

        public void Note(string text)
        {
            lines.Add(text);
        }

        public void Dispose()
        {
            LogManager.Write(LocalizedString486(),
                string.Join(LocalizedString264(), lines.Append(Summary).Append(LocalizedString487() + FormatElapsed(total.Elapsed))),
                null);
        }

        /// <summary>
        /// Times from one second up are written in seconds using the format string; shorter ones as
        /// whole milliseconds, for example 850.7 ms gives 850.
        /// </summary>
        private static string FormatElapsed(TimeSpan elapsed)
        {
            if (elapsed.TotalMilliseconds >= 1000d)
            {
                return elapsed.TotalSeconds.ToString(LocalizedString488()) + LocalizedString489();
            }
            return $"{(int)elapsed.TotalMilliseconds}{LocalizedString490()}";
        }
    }
}
