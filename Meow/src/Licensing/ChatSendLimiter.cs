/*
 * Decides whether a send to a chat may go ahead under two hourly caps, one per chat and one across
 * all chats, and records each allowed send when asked. Evaluate prunes and counts the shared
 * history that Record fills, and TryRegisterDailyChat keeps the set of chats for one date that
 * Evaluate consults first.
 */
namespace Licensing;

public sealed class ChatSendLimiter
{
    public ChatSendLimiter(int perChatLimit, int totalLimit)
    {
        PerChatLimit = perChatLimit;
        TotalLimit = totalLimit;
    }

    public int PerChatLimit { get; set; }

    public int TotalLimit { get; set; }

    // Send times kept per chat, pruned to the last hour.
    private readonly Dictionary<string, List<DateTime>> sentTimes = new();
    // When a chat was last reported as limited, so the report repeats at most once an hour.
    private readonly Dictionary<string, DateTime> lastLimited = new();
    private DateTime? registeredDay;
    private readonly HashSet<string> dailyChats = [];

    public (Outcome, bool) Evaluate(string chat, bool record = true, DateTime? now = null)
    {
        DateTime moment = now ?? DateTime.Now;
        if (registeredDay is DateTime day && day.Date == moment.Date)
        {
            return (Outcome.FirstOfDay, dailyChats.Add(chat));
        }
        // Entries at or before exactly one hour back are dropped from every chat, so a send 3600 s
        // old no longer counts; emptied lists stay in the dictionary.
        DateTime cutoff = moment.AddSeconds(-3600.0);
        foreach (List<DateTime> times in sentTimes.Values)
        {
            times.RemoveAll(time => time <= cutoff);
        }
        int total = sentTimes.Values.Sum(times => times.Count);
        // Example: with PerChatLimit 3 and three sends to this chat in the hour, overChat is true
        // even if the total is under TotalLimit; a chat with no history counts as zero.
        bool overChat = (sentTimes.TryGetValue(chat, out List<DateTime>? value) ? value.Count : 0) >= PerChatLimit;
        if (overChat || total >= TotalLimit)
        {
            // The second value is true on a chat's first limit and then only once an hour has
            // passed since the last report, so the caller can report without repeating itself.
            bool fresh = !lastLimited.TryGetValue(chat, out DateTime last) || (moment - last).TotalSeconds >= 3600.0;
            if (fresh)
            {
                lastLimited[chat] = moment;
            }
            return (Outcome.Limited, fresh);
        }
        if (record)
        {
            Record(chat, moment);
        }
        return (Outcome.Sent, false);
    }

    public void Record(string chat, DateTime? at = null)
    {
        if (!sentTimes.TryGetValue(chat, out List<DateTime>? times))
        {
            times = sentTimes[chat] = new List<DateTime>();
        }
        times.Add(at ?? DateTime.Now);
    }

    public bool TryRegisterDailyChat(string chat, DateTime? at = null)
    {
        DateTime moment = at ?? DateTime.Now;
        // A new date empties the set, so each chat registers at most once per date; a repeat on
        // the same date returns false.
        if (registeredDay?.Date != moment.Date)
        {
            dailyChats.Clear();
        }
        registeredDay = moment;
        return dailyChats.Add(chat);
    }

    public enum Outcome
    {
        Sent,
        Limited,
        FirstOfDay
    }
}
