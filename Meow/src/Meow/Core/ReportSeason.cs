/*
 * The yearly recap's season: December and January. In January the recap is still of the year
 * before. The menu nudges once per season, and a contact scan from before the season is stale.
 */
namespace Meow.Core;

public static class ReportSeason
{
    /// <summary>The year the recap covers at <paramref name="now"/>.</summary>
    public static int Year(DateTime now) => now.Month == 1 ? now.Year - 1 : now.Year;

    public static bool InSeason(DateTime now) => now.Month is 12 or 1;

    /// <summary>December 1st of the recap's year.</summary>
    public static DateTime Start(DateTime now) => new(Year(now), 12, 1);

    /// <summary>In season, and no report opened since the season began.</summary>
    public static bool ShouldNudge(DateTime now, DateTime? openedAt) =>
        InSeason(now) && (openedAt is not { } opened || opened < Start(now));

    /// <summary>No scan yet, or the last one is from before this season (or, out of season, over a year old).</summary>
    public static bool IsStale(DateTime? scannedAt, DateTime now) =>
        scannedAt is not { } scanned || scanned < (InSeason(now) ? Start(now) : now.AddYears(-1));
}
