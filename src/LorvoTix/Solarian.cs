using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Netcode;
using StardewModdingAPI;
using StardewModdingAPI.Enums;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;

namespace LorvoTix;

internal readonly record struct SolarianGerbilHideout(
    string LocationName,
    string DisplayName,
    int X,
    int Y);

internal static class SolarianQuestPolicy
{
    internal const int NaturalStartDay = 14;
    internal const int PreparationDays = 7;
    internal const int FightDay = 21;
    internal const int RequiredCropCount = 20;
    internal const int GerbilDaysMask = 0b111_1111;
    internal const int BossHealth = 2000;
    internal const int BossDamage = 25;
    internal const int BossDefense = 5;
    internal const int BootsSalePrice = 250000;
    internal const float BootsSpeedBonus = 0.5f;

    /// <summary>
    /// Twenty tiles, which matches RequiredCropCount.
    /// </summary>
    private static readonly (int X, int Y)[] RitualOffsets =
    [
        (-2, -5), (-1, -5), (1, -5), (2, -5),
        (-3, -4), (3, -4),
        (-4, -3), (4, -3),
        (-5, -1), (5, -1),
        (-5, 1), (5, 1),
        (-4, 3), (4, 3),
        (-3, 4), (3, 4),
        (-2, 5), (-1, 5), (1, 5), (2, 5)
    ];

    private static readonly SolarianGerbilHideout[] Hideouts =
    [
        new("Saloon", "the Stardrop Saloon", 11, 19),
        new("Blacksmith", "the Blacksmith", 4, 13),
        new("ArchaeologyHouse", "the Museum", 10, 9),
        new("AnimalShop", "Marnie's Ranch", 11, 13),
        new("FishShop", "Willy's Fish Shop", 5, 6),
        new("Hospital", "Harvey's Clinic", 5, 11),
        new("SeedShop", "Pierre's General Store", 4, 17)
    ];

    internal static IReadOnlyList<(int X, int Y)> GetRitualOffsets() => RitualOffsets;

    internal static bool IsRitualOffset(int x, int y) => RitualOffsets.Contains((x, y));

    internal static SolarianGerbilHideout GetHideout(int preparationDay)
    {
        // Array index follows preparation day order, so the hideout list must keep exactly
        // PreparationDays entries.
        return Hideouts[Math.Clamp(preparationDay, 1, PreparationDays) - 1];
    }

    internal static int GetPreparationDay(int currentTotalDays, int startTotalDays)
    {
        // Counts the start day itself as day 1, so a start of 100 and a current day of 103 gives
        // day 4; earlier days read as 1 and later ones as 7.
        return Math.Clamp(currentTotalDays - startTotalDays + 1, 1, PreparationDays);
    }

    internal static bool IsFightDay(int currentTotalDays, int startTotalDays)
    {
        // True from the eighth day after the start onward, so a start of 100 makes 107 and every
        // later day the fight day.
        return currentTotalDays - startTotalDays >= PreparationDays;
    }

    internal static int MarkGerbilFound(int mask, int preparationDay)
    {
        // Preparation day 1 maps to bit 0 and day 7 to bit 6; out-of-range days are clamped, so
        // day 0 shares day 1's bit and day 9 shares day 7's.
        return mask | 1 << (Math.Clamp(preparationDay, 1, PreparationDays) - 1);
    }

    internal static bool WasGerbilFound(int mask, int preparationDay)
    {
        return (mask & 1 << (Math.Clamp(preparationDay, 1, PreparationDays) - 1)) != 0;
    }

    /// <summary>
    /// Only the low seven bits count, so stray higher bits neither help nor block; for example
    /// 0b111_1111 passes and 0b011_1111 fails.
    /// </summary>
    internal static bool FoundEveryGerbil(int mask) => (mask & GerbilDaysMask) == GerbilDaysMask;

    internal static bool IsQualityFertilizer(string qualifiedItemId)
    {
        return qualifiedItemId is "(O)368" or "(O)369" or "(O)919";
    }

    internal static bool HasFightRequirements(
        int crops,
        bool hasShirt,
        bool hasPants,
        bool hasBoots,
        int gerbilMask)
    {
        return crops >= RequiredCropCount &&
               hasShirt &&
               hasPants &&
               hasBoots &&
               FoundEveryGerbil(gerbilMask);
    }
}

internal sealed class TrellisPassThrough
{
    private readonly Harmony Harmony;

    public TrellisPassThrough(Harmony harmony)
    {
        Harmony = harmony;
        harmony.Patch(
            AccessTools.Method(typeof(HoeDirt), nameof(HoeDirt.isPassable)),
            postfix: new HarmonyMethod(typeof(TrellisPassThrough), nameof(AfterIsPassable)));
    }

    private static void AfterIsPassable(
        HoeDirt __instance,
        Character c,
        ref bool __result)
    {
        // This only ever widens passability, and only for farmers on crops grown on raised seeds;
        // null or non-farmer characters keep the game's own answer.
        if (c is Farmer && __instance.crop?.raisedSeeds.Value == true)
            __result = true;
    }

    public IDictionary<string, bool> GetValidationStatus()
    {
        // Builds a throwaway raised crop so the patched method can be probed without touching a
        // real location.
        var crop = new Crop { raisedSeeds = { Value = true } };
        var dirt = new HoeDirt(0, crop);
        return new Dictionary<string, bool>
        {
            ["PatchInstalled"] = Harmony.GetPatchInfo(
                AccessTools.Method(
                    typeof(HoeDirt),
                    nameof(HoeDirt.isPassable)))
                ?.Postfixes.Any(patch => patch.owner == Harmony.Id) == true,
            ["RaisedCropPassableToPlayer"] =
                dirt.isPassable(Game1.player),
            ["RaisedCropStillBlocksNonPlayer"] =
                !dirt.isPassable(null)
        };
    }
}
