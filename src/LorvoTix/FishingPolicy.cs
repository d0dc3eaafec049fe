using System;
using System.Collections.Generic;
using System.Linq;

namespace LorvoTix;

internal readonly record struct FishingPoint(int X, int Y);

// These calculations mirror Stardew's native rules while isolating Willy's
// advantage. Keep them free of SMAPI types so they can be tested on their own.
internal static class WillyFishingPolicy
{
    public const string NpcName = "Willy";
    public const string FishingBehavior = "dick_fish";
    public const int LevelAdvantage = 5;

    public const int NativeMinimumBiteRollMilliseconds = 600;
    public const int NativeMaximumBiteRollMilliseconds = 30000;
    public const int DressedSpinnerReductionMilliseconds = 10000;
    public const float DeluxeBaitMultiplier = 0.33f;
    public const float FirstCastMultiplier = 0.75f;
    public const float NativeMinimumFinalBiteDelayMilliseconds = 500f;

    // The perfect catch completes at 5833.333 ms; the additional 1000 ms of the
    // pull gives the full 6833.333 ms catch animation.
    public const float CatchPaceMultiplier = 1.3f;
    public const float PerfectCatchMilliseconds = 5833.3335f;
    public const float CatchPullMilliseconds = 1000f;
    public const float CatchAnimationMilliseconds = PerfectCatchMilliseconds + CatchPullMilliseconds;
    public const float MultiFishLaunchDelayMilliseconds = 100f;

    public const float TreasureIndicatorMilliseconds = 2000f;
    public const float TreasureIndicatorHeightPixels = 14 * 16f;
    public const float TreasureIndicatorBobPixels = 8f;

    public const double GoldenTreasureChance = 0.25;

    // Casting uses Willy's standing pixel without any extra visual offset.
    public const int CastVisualOffsetPixels = 0;

    /// <summary>
    /// Rolls outside [0, 1) other than the lower quarter, including negative values, never count as
    /// golden.
    /// </summary>
    public static bool IsGoldenTreasure(double roll) => roll >= 0 && roll < GoldenTreasureChance;

    public static int GetCastingLevel(IEnumerable<int> playerLevels)
        => Math.Max(0, playerLevels.DefaultIfEmpty().Max()) + LevelAdvantage;

    public static int GetAddedDistance(int castingLevel)
        => castingLevel >= 15 ? 4 : castingLevel >= 8 ? 3 : castingLevel >= 4 ? 2 : castingLevel >= 1 ? 1 : 0;

    // The native roll is irreducibly random.  Willy's advantage is therefore a
    // deterministic lower shift of the upper bound, clamped to the native lower bound.
    public static int GetMaximumBiteRoll(int castingLevel)
        => Math.Max(NativeMinimumBiteRollMilliseconds, NativeMaximumBiteRollMilliseconds - 250 * Math.Max(0, castingLevel) - 20000);

    // Replace the native bobber multipliers without removing native's random roll
    // or the minimum-delay clamp.
    public static float GetBiteDelay(int nativeRandomRollMilliseconds, bool isFirstCast)
    {
        // First-cast and bait multipliers compound before the clamp; e.g. 10000 ms on a first cast
        // becomes 10000*0.75*0.33 = 2475 ms.
        float delay = nativeRandomRollMilliseconds;
        if (isFirstCast) delay *= FirstCastMultiplier;
        delay *= DeluxeBaitMultiplier;
        return Math.Max(NativeMinimumFinalBiteDelayMilliseconds, delay);
    }

    public static float GetWillyBiteDelay(int nativeRandomRollMilliseconds, bool isFirstCast)
        => GetBiteDelay(nativeRandomRollMilliseconds, isFirstCast) * CatchPaceMultiplier;

    // Each further fish launches a fixed delay later in the pull; its progress is
    // then rescaled over the remaining part of the pull.
    public static bool TryGetFishFlightProgress(float pullProgress, int fishIndex, out float fishProgress)
    {
        float clampedProgress = Math.Clamp(pullProgress, 0f, 1f);
        // Launch point is capped at 0.95 so high fish indices still get a flight; e.g. index 3
        // starts at 3*100/1000 = 0.3 of the pull.
        float launchProgress = Math.Min(
            0.95f,
            Math.Max(0, fishIndex) * MultiFishLaunchDelayMilliseconds / CatchPullMilliseconds);
        // A fish not yet launched reports progress 0 and false, so callers can skip drawing it.
        if (clampedProgress < launchProgress)
        {
            fishProgress = 0f;
            return false;
        }

        fishProgress = Math.Clamp(
            (clampedProgress - launchProgress) / Math.Max(0.01f, 1f - launchProgress),
            0f,
            1f);
        return true;
    }

    // Rod base offsets while waiting for a bite, by facing direction.
    public static FishingPoint GetWaitingRodBase(FishingPoint standingPixel, int facingDirection) => facingDirection switch
    {
        0 => new FishingPoint(standingPixel.X, standingPixel.Y - 70),
        1 => new FishingPoint(standingPixel.X + 12, standingPixel.Y - 54),
        2 => new FishingPoint(standingPixel.X, standingPixel.Y - 54),
        3 => new FishingPoint(standingPixel.X - 12, standingPixel.Y - 54),
        _ => new FishingPoint(standingPixel.X, standingPixel.Y - 54),
    };

    // Rod tip offsets while waiting for a bite, by facing direction.
    public static FishingPoint GetWaitingRodTip(FishingPoint standingPixel, int facingDirection) => facingDirection switch
    {
        0 => new FishingPoint(standingPixel.X, standingPixel.Y - 128),
        1 => new FishingPoint(standingPixel.X + 64, standingPixel.Y),
        2 => new FishingPoint(standingPixel.X, standingPixel.Y + 8),
        3 => new FishingPoint(standingPixel.X - 64, standingPixel.Y),
        _ => new FishingPoint(standingPixel.X, standingPixel.Y + 8),
    };

    // Rod base offsets while reeling, by facing direction.
    public static FishingPoint GetReelRodBase(FishingPoint standingPixel, int facingDirection) => facingDirection switch
    {
        0 => new FishingPoint(standingPixel.X + 18, standingPixel.Y - 70),
        1 => new FishingPoint(standingPixel.X + 12, standingPixel.Y - 54),
        2 => new FishingPoint(standingPixel.X - 18, standingPixel.Y - 54),
        3 => new FishingPoint(standingPixel.X - 12, standingPixel.Y - 54),
        _ => new FishingPoint(standingPixel.X - 18, standingPixel.Y - 54),
    };

    // Search the cardinal line in the facing direction. If the default cast point
    // is not water, scan pixel by pixel from the minimum distance out to it for a
    // fishing spot. Prefer the deepest landing; when equal, prefer the farthest.
    public static bool TryGetCastTarget(
        FishingPoint standingPixel,
        int facingDirection,
        int addedDistance,
        Func<int, int, bool> isFishable,
        Func<int, int, int> getWaterDepth,
        out FishingPoint targetPixel)
    {
        targetPixel = standingPixel;
        // Only the four cardinal facings 0 to 3 are searched; any other value fails without
        // calling the callbacks.
        if (facingDirection is < 0 or > 3) return false;

        bool horizontal = facingDirection is 1 or 3;
        // Horizontal casts reach one tile farther; e.g. addedDistance 2 gives (2+4)*64 = 384 px
        // sideways but (2+3)*64 = 320 px up or down.
        int nativeDefaultDistance = (addedDistance + (horizontal ? 4 : 3)) * 64;
        int minimumDistance = horizontal ? 120 : 128;
        // Horizontal default lands 8 px short of the native distance; the fallback scan still runs
        // from the minimum distance up to this value inclusive.
        int defaultDistance = horizontal ? nativeDefaultDistance - 8 : nativeDefaultDistance;

        FishingPoint defaultPixel = GetPixel(standingPixel, facingDirection, defaultDistance);
        FishingPoint defaultTile = ToTile(defaultPixel);
        // A fishable default point is taken directly, bypassing the depth comparison.
        if (isFishable(defaultTile.X, defaultTile.Y))
        {
            targetPixel = defaultPixel;
            return true;
        }

        int bestDepth = -1;
        int bestDistance = -1;
        for (int distance = minimumDistance; distance <= defaultDistance; distance++)
        {
            FishingPoint pixel = GetPixel(standingPixel, facingDirection, distance);
            FishingPoint tile = ToTile(pixel);
            if (!isFishable(tile.X, tile.Y)) continue;

            int depth = getWaterDepth(tile.X, tile.Y);
            // Strictly greater depth wins first; among equal depths the later, larger distance
            // replaces the earlier, so the farthest of the deepest tiles is kept.
            if (depth > bestDepth || (depth == bestDepth && distance > bestDistance))
            {
                bestDepth = depth;
                bestDistance = distance;
            }
        }

        // No fishable pixel on the line leaves targetPixel at the standing pixel and reports
        // failure.
        if (bestDistance < 0) return false;
        targetPixel = GetPixel(standingPixel, facingDirection, bestDistance);
        return true;
    }

    private static FishingPoint GetPixel(FishingPoint origin, int facingDirection, int distance)
    {
        (int dx, int dy) = facingDirection switch
        {
            0 => (0, -1),
            1 => (1, 0),
            2 => (0, 1),
            3 => (-1, 0),
            _ => (0, 0)
        };
        return new FishingPoint(origin.X + dx * distance, origin.Y + dy * distance);
    }

    private static FishingPoint ToTile(FishingPoint pixel)
        => new((int)Math.Floor(pixel.X / 64.0), (int)Math.Floor(pixel.Y / 64.0));
}
