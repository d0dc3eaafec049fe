/*
 * Pure helpers for a monthly fishing competition: daily offer odds, weighted choice of a
 * competitor, porch and contest timing, scoring and prizes, spectator range, tile search orders
 * and HUD layout. No state is kept, so callers supply rolls, calendar flags, candidate lists and
 * positions, and each result depends only on those inputs. Clock values appear both as HHMM
 * integers such as 1700 and as minutes since midnight, converted by ToMinute and ToTimeOfDay. The
 * deadline, end and remaining-time helpers all take minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorvoTix;

internal readonly record struct WillyCompetitionCandidate(
    long PlayerId,
    int DaysSinceSeen,
    bool Online,
    int MissedOpportunities = 0
);

internal static class WillyCompetitionPolicy
{
    public const double DailyOfferChance = 0.15;
    public const double MidmonthOfferChance = 0.50;
    public const int FirstHalfLastDay = 14;
    public const int MonthLength = 28;
    public const int MinimumNaturalFishingLevel = 10;
    public const int MaxMissedOpportunitiesPerMonth = 2;
    public const int FirstMissWeightPercent = 50;
    public const int PorchWaitMinutes = 120;
    public const int CompetitionMinutes = 480;
    public const int LatestStartTime = 1700;
    public const int ChallengeBaitFishCount = 3;
    public const int WillyScoredFishCount = 2;
    public const int GoldTrashCanLevel = 3;
    public const int SpectatorScoreRange = 50;
    public const int SettlementPageSize = 36;
    public const string SeaJellyQualifiedItemId = "(O)SeaJelly";
    public const int ChallengeHudMargin = 24;
    public const int ChallengeHudHorizontalPadding = 28;
    public const int ChallengeHudVerticalPadding = 20;

    public static bool IsCalendarClear(bool festival, bool passiveFestival, bool wedding)
    {
        return !festival && !passiveFestival && !wedding;
    }

    /// <summary>
    /// The remaining-day count includes today, and the day is first clamped into 1..28. Days 1 to
    /// 14 give 0.15. Later days rise linearly from 0.50 on day 15 to 1.0 on day 28, since progress
    /// runs from 0/13 to 13/13.
    /// </summary>
    public static double GetDailyOfferChance(int dayOfMonth, int firstOpportunityCandidates)
    {
        var day = Math.Clamp(dayOfMonth, 1, MonthLength);
        var remaining = MonthLength - day + 1;

        // Forces an offer once the candidates still awaiting a first chance equal or outnumber the
        // days left. For example, on day 27 two days remain, so two such candidates yield 1.0.
        if (firstOpportunityCandidates > 0 && firstOpportunityCandidates >= remaining)
            return 1.0;

        if (day <= FirstHalfLastDay)
            return DailyOfferChance;

        // Keep a structurally low monthly chance whilst making the final week
        // mathematically predictable for a precisely configured small group.
        var progress = (day - FirstHalfLastDay - 1) / 13.0;
        return MidmonthOfferChance + (MidmonthOfferChance * progress);
    }

    public static bool ShouldOffer(
        double dailyRoll,
        double offerChance,
        bool calendarClear,
        bool alreadyRunning
    )
    {
        // A roll below zero never offers. The chance is clamped, so values above 1 act as 1 and a
        // roll in [0,1) always passes.
        return calendarClear
            && !alreadyRunning
            && dailyRoll >= 0.0
            && dailyRoll < Math.Clamp(offerChance, 0.0, 1.0);
    }

    public static bool IsNaturalCandidate(int permanentFishingLevel)
    {
        return permanentFishingLevel >= MinimumNaturalFishingLevel;
    }

    public static int GetCandidateWeight(WillyCompetitionCandidate candidate)
    {
        // Offline players and those already at two misses get weight zero, which SelectCandidate
        // treats as ineligible.
        if (!candidate.Online || candidate.MissedOpportunities >= MaxMissedOpportunitiesPerMonth)
            return 0;

        // DaysSinceSeen of 0, 1, 2 and 3 gives 100, 75, 50 and 25. From 4 onward the weight floors
        // at 1, and negative days count as 0.
        var daysSinceSeenWeight = Math.Max(1, (100 - (Math.Max(0, candidate.DaysSinceSeen) * 25)));
        if (candidate.MissedOpportunities != 1)
            return daysSinceSeenWeight;

        // Known repeated unavailability still has a lower restoring weight; it
        // is not treated as a hard offline exception.
        return Math.Max(1, ((daysSinceSeenWeight * FirstMissWeightPercent) / 100));
    }

    public static int IncrementMissedOpportunities(int currentMisses)
    {
        // Saturates at 2, the cap that GetCandidateWeight treats as excluded, so extra misses
        // change nothing.
        return Math.Min(MaxMissedOpportunitiesPerMonth, Math.Max(0, currentMisses) + 1);
    }

    public static bool ShouldCountMissedOpportunity(
        bool offerShown,
        bool acceptedAndWaiting
    )
    {
        return offerShown || acceptedAndWaiting;
    }

    public static long? SelectCandidate(
        IEnumerable<WillyCompetitionCandidate> candidates,
        ISet<long> selectedThisMonth,
        int weightedRoll
    )
    {
        // Sorting by PlayerId makes the same roll pick the same player whatever order the
        // candidates arrive in.
        var eligible = candidates
            .Where(candidate => !selectedThisMonth.Contains(candidate.PlayerId)
                && GetCandidateWeight(candidate) > 0)
            .OrderBy(candidate => candidate.PlayerId)
            .ToArray();
        // Players with no misses take priority. One-miss players are drawn only when no fresh
        // player is eligible.
        if (eligible.Any(candidate => candidate.MissedOpportunities == 0))
            eligible = eligible.Where(candidate => candidate.MissedOpportunities == 0).ToArray();

        var totalWeight = eligible.Sum(GetCandidateWeight);
        if (totalWeight <= 0)
            return null;

        // Masking the sign bit keeps negative rolls usable. For example, with weights 100 and 50
        // the total is 150, and a roll of 120 leaves 20 after the first player and -30 after the
        // second, so the second is chosen.
        var cursor = (weightedRoll & int.MaxValue) % totalWeight;
        foreach (var candidate in eligible)
        {
            cursor -= GetCandidateWeight(candidate);
            if (cursor < 0)
                return candidate.PlayerId;
        }

        // Arithmetic fallback only; the weight total above already rejects an
        // empty eligible set.
        return eligible[^1].PlayerId;
    }

    public static int GetDeadlineMinute(int currentMinute)
    {
        // The wait is 120 minutes but ends no later than 17:00, which is 1020 minutes. Starting at
        // 960, that is 16:00, gives min(1020, 1080) = 1020.
        return Math.Min(ToMinute(LatestStartTime), currentMinute + PorchWaitMinutes);
    }

    public static int GetEndMinute(int startMinute)
    {
        // The result is not wrapped, so it can pass midnight.
        return startMinute + CompetitionMinutes;
    }

    public static int GetRemainingMinutes(int currentMinute, int endMinute)
    {
        return Math.Max(0, endMinute - currentMinute);
    }

    public static int? GetCurrentScheduleTime(
        IEnumerable<int> scheduleTimes,
        int currentTime
    )
    {
        int? current = null;
        foreach (var time in scheduleTimes)
        {
            // Keeps the latest entry at or before currentTime regardless of input order. It
            // returns null when the list is empty or every entry is later.
            if (time <= currentTime && (!current.HasValue || time > current.Value))
                current = time;
        }

        return current;
    }

    public static bool PlayerWins(int playerValue, int willyValue)
    {
        // Ties go to Willy.
        return playerValue > willyValue;
    }

    // Willy's score: the single fish value counts twice, plus every
    // non-negative treasure stack value.
    public static int GetWillyCatchScore(
        int singleFishValue,
        IEnumerable<int> treasureStackValues
    )
    {
        return (Math.Max(0, singleFishValue) * WillyScoredFishCount)
            + treasureStackValues.Sum(value => Math.Max(0, value));
    }

    public static int GetWillyCatchQuality(string qualifiedItemId)
    {
        // An exact ordinal match gives quality 0 for the sea jelly. Every other id, null included,
        // gives 4.
        return string.Equals(
            qualifiedItemId,
            SeaJellyQualifiedItemId,
            StringComparison.Ordinal
        )
            ? 0
            : 4;
    }

    public static int GetWinnerGoldPrize(int playerValue, int willyValue)
    {
        // Negative values count as zero, and the sum is taken in long then capped at int.MaxValue.
        return (int)Math.Min(
            (long)int.MaxValue,
            (long)Math.Max(0, playerValue) + Math.Max(0, willyValue)
        );
    }

    public static long GetTotalRewardValue(long cashValue, long catchValue)
    {
        var cash = Math.Max(0L, cashValue);
        var catchValueClamped = Math.Max(0L, catchValue);
        // Adding only when the sum fits makes the total saturate at long.MaxValue instead of
        // wrapping.
        return cash <= long.MaxValue - catchValueClamped
            ? cash + catchValueClamped
            : long.MaxValue;
    }

    public static bool RecoverDiscardedCatch(int trashCanLevel)
    {
        // True for levels 0 to 2. At level 3 or above the catch is not recovered.
        return trashCanLevel < GoldTrashCanLevel;
    }

    public static bool IsSpectatorInRange(
        bool sameLocation,
        int spectatorX,
        int spectatorY,
        int competitorX,
        int competitorY
    )
    {
        if (!sameLocation)
            return false;

        // Squared Euclidean distance is computed in long so extreme coordinates cannot overflow.
        // It is compared against 2500, and the boundary is inclusive.
        var xDelta = (long)spectatorX - competitorX;
        var yDelta = (long)spectatorY - competitorY;
        return (xDelta * xDelta) + (yDelta * yDelta)
            <= (long)SpectatorScoreRange * SpectatorScoreRange;
    }

    public static IEnumerable<(int X, int Y)> GetPorchSearchOffsets(int maximumRadius)
    {
        // Manhattan-distance rings around Willy's placed porch sign: every
        // ring at or below the sign first, then every ring above it.
        for (var radius = 1; radius <= Math.Max(0, maximumRadius); radius++)
        {
            // This pass covers y from 0 to radius. Radius 1 yields (-1,0), (1,0), (0,1), and every
            // ring finishes before the second pass starts on negative y.
            for (var y = 0; y <= radius; y++)
            {
                for (var x = -radius; x <= radius; x++)
                {
                    if ((Math.Abs(x) + y) == radius)
                        yield return (x, y);
                }
            }
        }

        for (var radius = 1; radius <= Math.Max(0, maximumRadius); radius++)
        {
            for (var y = -radius; y < 0; y++)
            {
                for (var x = -radius; x <= radius; x++)
                {
                    if ((Math.Abs(x) + Math.Abs(y)) == radius)
                        yield return (x, y);
                }
            }
        }
    }

    // Deterministic free-tile fallback: host, then equally increasing Manhattan
    // distance, left before right and north before south.
    public static IEnumerable<(int X, int Y)> GetNearestTileSearchOffsets(int maximumRadius)
    {
        // The host tile comes first, before any ring.
        yield return (0, 0);

        for (var radius = 1; radius <= Math.Max(0, maximumRadius); radius++)
        {
            for (var y = -radius; y <= radius; y++)
            {
                // At radius 1 this yields (0,-1), then (-1,0) and (1,0), then (0,1).
                var xDistance = radius - Math.Abs(y);
                if (xDistance == 0)
                {
                    yield return (0, y);
                    continue;
                }

                yield return (-xDistance, y);
                yield return (xDistance, y);
            }
        }
    }

    public static float GetChallengeHudTextScale(
        float measuredWidth,
        int viewportWidth
    )
    {
        // For example, an 800-wide viewport allows 800 - 48 - 56 = 696 pixels. The floor of 1
        // keeps tiny viewports from producing zero or negative widths.
        var maximumTextWidth = Math.Max(
            1,
            viewportWidth - (ChallengeHudMargin * 2) - (ChallengeHudHorizontalPadding * 2)
        );
        // A non-positive measurement cannot be divided by, so the text is left unscaled.
        if (measuredWidth <= 0f)
            return 1f;

        // Text only shrinks, never grows. A 1000-pixel line in 696 pixels scales to 0.696.
        return Math.Min(1f, maximumTextWidth / measuredWidth);
    }

    public static (int X, int Y) GetChallengeHudPosition(
        int viewportWidth,
        int boxWidth
    )
    {
        // The box is centred but never closer than 24 pixels to the left edge, and it sits 24
        // pixels from the top.
        return (
            Math.Max(ChallengeHudMargin, (viewportWidth - boxWidth) / 2),
            ChallengeHudMargin
        );
    }

    public static bool IsValidCatchNotice(
        long senderId,
        long participantId,
        int noticeDay,
        int currentDay,
        int value
    )
    {
        // The notice is accepted only from the participant themselves, on the current day, with a
        // value from 0 to 1,000,000 inclusive.
        return senderId == participantId
            && noticeDay == currentDay
            && value >= 0
            && value <= 1000000;
    }

    public static int ToMinute(int timeOfDay)
    {
        // For example, 1730 becomes 17 × 60 + 30 = 1050.
        return ((timeOfDay / 100) * 60) + (timeOfDay % 100);
    }

    public static int ToTimeOfDay(int minute)
    {
        // This inverts ToMinute, so 1050 gives 1730. Minutes past a day are not wrapped, so 1500
        // gives 2500.
        return ((minute / 60) * 100) + (minute % 60);
    }
}
