/*
 * Runs a host-driven seasonal farm quest in Stardew Valley and adds a Harmony patch that lets
 * farmers walk through raised crops. SolarianQuestPolicy holds the pure rules: ring offsets, a
 * hideout per day, day arithmetic and a bitmask of gerbil finds. SolarianQuestManager drives the
 * quest from SMAPI events, keeping its state as one colon-separated string in MasterPlayer
 * modData. On day 14 the host picks a ring centre. On each preparation day a checkAction prefix
 * records a click on that day's hideout tile, and farmhands report theirs to the host. On the
 * fight day the host's warp onto the Farm summons a monster, and its disappearance on a later tick
 * finishes the quest and grants boots whose speed and sale price are patched.
 */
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
using StardewValley.Monsters;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;

namespace LorvoTix;

/// <summary>
/// Names a hideout: the location whose NameOrUniqueName must match, the text shown to players, and
/// the exact tile a player must act on.
/// </summary>
internal readonly record struct SolarianGerbilHideout(
    string LocationName,
    string DisplayName,
    int X,
    int Y);

/// <summary>
/// Stateless rules and numbers for the quest, kept apart from game calls so GetValidationStatus can
/// check them with plain integers.
/// </summary>
internal static class SolarianQuestPolicy
{
    internal const int NaturalStartDay = 14;
    internal const int PreparationDays = 7;
    internal const int FightDay = 21;
    internal const int RequiredCropCount = 20;
    /// <summary>
    /// Seven low bits, bit day-1 for each preparation day; higher bits are ignored when checking
    /// completion.
    /// </summary>
    internal const int GerbilDaysMask = 0b111_1111;
    internal const int BossHealth = 2000;
    internal const int BossDamage = 25;
    internal const int BossDefense = 5;
    internal const int BootsSalePrice = 250000;
    internal const float BootsSpeedBonus = 0.5f;

    /// <summary>
    /// Twenty tiles around the centre, reaching at most five tiles on each axis and never the
    /// centre itself; the count must equal RequiredCropCount.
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

    /// <summary>
    /// Index i holds the hideout for preparation day i+1, so the array length must match
    /// PreparationDays.
    /// </summary>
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
        // Clamping makes day 0 or below give the Saloon and day 8 or above give the General Store,
        // so the index never leaves the array.
        return Hideouts[Math.Clamp(preparationDay, 1, PreparationDays) - 1];
    }

    internal static int GetPreparationDay(int currentTotalDays, int startTotalDays)
    {
        // Counts the start day as day 1: a start of 100 gives 103 → 4, 99 → 1, and 110 → 7 through
        // the clamp, so fight days also report 7.
        return Math.Clamp(currentTotalDays - startTotalDays + 1, 1, PreparationDays);
    }

    internal static bool IsFightDay(int currentTotalDays, int startTotalDays)
    {
        // True from the seventh day after the start onward, so a start of 100 makes 107 and every
        // later day the fight day.
        return currentTotalDays - startTotalDays >= PreparationDays;
    }

    internal static int MarkGerbilFound(int mask, int preparationDay)
    {
        // Shift binds tighter than OR, so day 3 sets 0b100; day 0 clamps to 1 and sets bit 0,
        // giving 1 from an empty mask.
        return mask | 1 << (Math.Clamp(preparationDay, 1, PreparationDays) - 1);
    }

    internal static bool WasGerbilFound(int mask, int preparationDay)
    {
        // Uses the same clamped bit as MarkGerbilFound, so a find marked on one day never reads as
        // found on another.
        return (mask & 1 << (Math.Clamp(preparationDay, 1, PreparationDays) - 1)) != 0;
    }

    /// <summary>
    /// Masking first means extra high bits still pass: 0b1111_1111 counts as complete, while
    /// 0b011_1111 lacks day 7.
    /// </summary>
    internal static bool FoundEveryGerbil(int mask) => (mask & GerbilDaysMask) == GerbilDaysMask;

    internal static bool IsQualityFertilizer(string qualifiedItemId)
    {
        // Only these three qualified object IDs count; any other fertilizer, such as "(O)370",
        // does not.
        return qualifiedItemId is "(O)368" or "(O)369" or "(O)919";
    }

    internal static bool HasFightRequirements(
        int crops,
        bool hasShirt,
        bool hasPants,
        bool hasBoots,
        int gerbilMask)
    {
        // All five conditions must hold; 19 crops, a missing piece of clothing or one unfound
        // gerbil each block the fight.
        return crops >= RequiredCropCount &&
               hasShirt &&
               hasPants &&
               hasBoots &&
               FoundEveryGerbil(gerbilMask);
    }
}

/// <summary>
/// Makes tiles with a raised crop walkable for farmers while leaving them blocked for every other
/// character.
/// </summary>
internal sealed class TrellisPassThrough
{
    private readonly Harmony Harmony;

    public TrellisPassThrough(Harmony harmony)
    {
        Harmony = harmony;
        // Postfix, so the original isPassable still runs and this only overrides its answer.
        harmony.Patch(
            AccessTools.Method(typeof(HoeDirt), nameof(HoeDirt.isPassable)),
            postfix: new HarmonyMethod(typeof(TrellisPassThrough), nameof(AfterIsPassable)));
    }

    private static void AfterIsPassable(
        HoeDirt __instance,
        Character c,
        ref bool __result)
    {
        // The null-conditional turns dirt without a crop into false; a null or non-Farmer
        // character keeps the original result.
        if (c is Farmer && __instance.crop?.raisedSeeds.Value == true)
            __result = true;
    }

    public IDictionary<string, bool> GetValidationStatus()
    {
        // Builds detached dirt with a raised crop, so the checks need no loaded location; passing
        // null tests the non-player branch.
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

/// <summary>
/// Runs the Solarian quest of SolarianQuestPolicy. The host owns the state in MasterPlayer
/// modData as "phase:startDay:centreX:centreY:gerbilMask"; farmhands report a found gerbil to the
/// host by mod message.
/// </summary>
internal sealed class SolarianQuestManager
{
    private const string StateKey = "garnovex.LorvoTix/SolarianQuest";
    private const string BootsKey = "garnovex.LorvoTix/SolarianBoots";
    private const string BootsItemId = "(B)504";
    private const string GerbilMessage = "SolarianGerbilFound";
    private const string PhaseActive = "Active";
    private const string PhaseFinished = "Finished";
    /// <summary>
    /// Harmony patch methods are static, so they reach the manager through this field; the
    /// constructor assigns it, so the latest instance wins.
    /// </summary>
    private static SolarianQuestManager? Instance;

    private readonly IModHelper Helper;
    private readonly IMonitor Monitor;
    private readonly IManifest Manifest;
    private readonly Harmony Harmony;
    /// <summary>
    /// Set only by the host in OnWarped and never saved, so after a reload the quest shows no
    /// summoned boss.
    /// </summary>
    private Monster? Boss;

    public SolarianQuestManager(IModHelper helper, IMonitor monitor, IManifest manifest, Harmony harmony)
    {
        Helper = helper;
        Monitor = monitor;
        Manifest = manifest;
        Harmony = harmony;
        Instance = this;
        // Prefix that can swallow a click on the day's hideout tile before the location handles
        // it.
        harmony.Patch(
            AccessTools.Method(typeof(GameLocation), nameof(GameLocation.checkAction)),
            prefix: new HarmonyMethod(typeof(SolarianQuestManager), nameof(BeforeLocationAction)));
        harmony.Patch(
            AccessTools.Method(typeof(Farmer), nameof(Farmer.getMovementSpeed)),
            postfix: new HarmonyMethod(typeof(SolarianQuestManager), nameof(AfterMovementSpeed)));
        harmony.Patch(
            AccessTools.Method(typeof(Item), nameof(Item.sellToStorePrice)),
            postfix: new HarmonyMethod(typeof(SolarianQuestManager), nameof(AfterSellToStorePrice)));
        // DayStarted advances the quest, Warped summons the boss, UpdateTicked detects its end,
        // and mod messages carry farmhand finds.
        helper.Events.GameLoop.DayStarted += OnDayStarted;
        helper.Events.GameLoop.UpdateTicked += OnUpdateTicked;
        helper.Events.Player.Warped += OnWarped;
        helper.Events.Multiplayer.ModMessageReceived += OnModMessageReceived;
        helper.ConsoleCommands.Add("tf_solarian_quest", "Host-only Solarian quest diagnostic. Usage: tf_solarian_quest status | start | cancel", OnCommand);
    }

    public IDictionary<string, bool> GetValidationStatus()
    {
        // Most entries replay the policy examples traced in its comments; RitualCentreSearch needs
        // a loaded Farm, and BootsSalePrice holds only while the sale patch is installed.
        IReadOnlyList<(int X, int Y)> offsets = SolarianQuestPolicy.GetRitualOffsets();
        Boots boots = CreateBoots();
        return new Dictionary<string, bool>
        {
            ["RitualOffsets"] = offsets.Count == SolarianQuestPolicy.RequiredCropCount
                && offsets.Distinct().Count() == offsets.Count
                && offsets.All(offset => SolarianQuestPolicy.IsRitualOffset(offset.X, offset.Y))
                && !SolarianQuestPolicy.IsRitualOffset(0, 0),
            ["HideoutsByDay"] = SolarianQuestPolicy.GetHideout(1).LocationName == "Saloon"
                && SolarianQuestPolicy.GetHideout(7).LocationName == "SeedShop"
                && SolarianQuestPolicy.GetHideout(0) == SolarianQuestPolicy.GetHideout(1)
                && SolarianQuestPolicy.GetHideout(9) == SolarianQuestPolicy.GetHideout(7),
            ["PreparationDays"] = SolarianQuestPolicy.GetPreparationDay(103, 100) == 4
                && SolarianQuestPolicy.GetPreparationDay(99, 100) == 1
                && SolarianQuestPolicy.GetPreparationDay(110, 100) == 7,
            ["FightDayBoundary"] = !SolarianQuestPolicy.IsFightDay(106, 100) && SolarianQuestPolicy.IsFightDay(107, 100),
            ["GerbilDayMask"] = SolarianQuestPolicy.WasGerbilFound(SolarianQuestPolicy.MarkGerbilFound(0, 3), 3)
                && !SolarianQuestPolicy.WasGerbilFound(SolarianQuestPolicy.MarkGerbilFound(0, 3), 4)
                && SolarianQuestPolicy.MarkGerbilFound(0, 0) == 1,
            ["EveryGerbilFound"] = SolarianQuestPolicy.FoundEveryGerbil(0b111_1111)
                && SolarianQuestPolicy.FoundEveryGerbil(0b1111_1111)
                && !SolarianQuestPolicy.FoundEveryGerbil(0b011_1111),
            ["QualityFertilizer"] = new[] { "(O)368", "(O)369", "(O)919" }.All(SolarianQuestPolicy.IsQualityFertilizer)
                && !SolarianQuestPolicy.IsQualityFertilizer("(O)370"),
            ["FightRequirements"] = SolarianQuestPolicy.HasFightRequirements(20, true, true, true, 0b111_1111)
                && !SolarianQuestPolicy.HasFightRequirements(19, true, true, true, 0b111_1111)
                && !SolarianQuestPolicy.HasFightRequirements(20, true, false, true, 0b111_1111)
                && !SolarianQuestPolicy.HasFightRequirements(20, true, true, true, 0b011_1111),
            ["RitualCentreSearch"] = Game1.getLocationFromName("Farm") is Farm farm && FindRitualCentre(farm) is not null,
            ["GerbilActionPatch"] = Harmony.GetPatchInfo(AccessTools.Method(typeof(GameLocation), nameof(GameLocation.checkAction)))?.Prefixes.Any(patch => patch.owner == Harmony.Id && patch.PatchMethod.DeclaringType == typeof(SolarianQuestManager)) == true,
            ["BootsSpeedPatch"] = Harmony.GetPatchInfo(AccessTools.Method(typeof(Farmer), nameof(Farmer.getMovementSpeed)))?.Postfixes.Any(patch => patch.owner == Harmony.Id) == true,
            ["BootsSalePrice"] = boots.sellToStorePrice() == SolarianQuestPolicy.BootsSalePrice
        };
    }

    private void OnDayStarted(object? sender, DayStartedEventArgs e)
    {
        // An unbeaten boss leaves with the day, so the next fight-day visit summons only one.
        Boss?.currentLocation?.characters.Remove(Boss);
        // Clearing Boss in the same step keeps OnUpdateTicked from treating this removal as a
        // defeat.
        Boss = null;
        // Only the host starts quests and announces hideouts; a farmhand stops here.
        if (!Context.IsMainPlayer)
            return;
        QuestState? state = ReadState();
        // A quest runs once a season: a running one, or one finished this season, blocks the start.
        if (Game1.dayOfMonth == SolarianQuestPolicy.NaturalStartDay
            && state is not { Phase: PhaseActive }
            && (state is null || state.StartDay / 28 != Game1.Date.TotalDays / 28))
            Start();
        else if (state is { Phase: PhaseActive } && !SolarianQuestPolicy.IsFightDay(Game1.Date.TotalDays, state.StartDay))
            AnnounceHideout(SolarianQuestPolicy.GetPreparationDay(Game1.Date.TotalDays, state.StartDay));
    }

    /// <summary>
    /// Shared by day 14 and the start command; the command path skips the date and season checks.
    /// </summary>
    private bool Start()
    {
        if (Game1.getLocationFromName("Farm") is not Farm farm || FindRitualCentre(farm) is not Point centre)
        {
            Monitor.Log("No open ground on the farm fits the Solarian ritual circle.", LogLevel.Warn);
            return false;
        }
        // Overwrites any existing state, so the gerbil mask restarts at 0 and the start day
        // becomes today.
        WriteState(new QuestState(PhaseActive, Game1.Date.TotalDays, centre.X, centre.Y, 0));
        Announce($"The Solarian ritual circle is at tile ({centre.X}, {centre.Y}) on the farm. Ring it with {SolarianQuestPolicy.RequiredCropCount} fertilized crops and find the gerbil each day.");
        AnnounceHideout(1);
        return true;
    }

    /// <summary>Takes the first Farm tile, in reading order, whose twenty ring tiles are all open ground.</summary>
    private static Point? FindRitualCentre(Farm farm)
    {
        // The five-tile margin matches the largest ring offset, so every ring tile stays inside
        // the map; the centre must only be passable.
        int width = farm.Map.Layers[0].LayerWidth, height = farm.Map.Layers[0].LayerHeight;
        for (int y = 5; y < height - 5; y++)
            for (int x = 5; x < width - 5; x++)
                if (farm.isTilePassable(new Vector2(x, y))
                    && SolarianQuestPolicy.GetRitualOffsets().All(offset => IsOpenGround(farm, x + offset.X, y + offset.Y)))
                    return new Point(x, y);
        return null;
    }

    private static bool IsOpenGround(Farm farm, int x, int y)
    {
        Vector2 tile = new(x, y);
        // A tile qualifies when it is diggable on the Back layer, passable and free of objects; it
        // may hold tilled dirt but no other terrain feature.
        return farm.doesTileHaveProperty(x, y, "Diggable", "Back") != null
            && farm.isTilePassable(tile)
            && !farm.Objects.ContainsKey(tile)
            && (!farm.terrainFeatures.TryGetValue(tile, out TerrainFeature? feature) || feature is HoeDirt);
    }

    /// <summary>
    /// Returning false skips the original checkAction, and setting __result true reports the click
    /// as handled; otherwise the game proceeds normally.
    /// </summary>
    private static bool BeforeLocationAction(GameLocation __instance, xTile.Dimensions.Location tileLocation, Farmer who, ref bool __result)
    {
        if (Instance?.TryFindGerbil(__instance, tileLocation, who) != true)
            return true;
        __result = true;
        return false;
    }

    private bool TryFindGerbil(GameLocation location, xTile.Dimensions.Location tile, Farmer who)
    {
        // Each game instance handles only its own player's clicks, reading the host's state from
        // MasterPlayer modData.
        if (!who.IsLocalPlayer || ReadState() is not { Phase: PhaseActive } state || SolarianQuestPolicy.IsFightDay(Game1.Date.TotalDays, state.StartDay))
            return false;
        int day = SolarianQuestPolicy.GetPreparationDay(Game1.Date.TotalDays, state.StartDay);
        SolarianGerbilHideout hideout = SolarianQuestPolicy.GetHideout(day);
        // A miss or an already-found day returns false so the normal tile action still happens.
        if (location.NameOrUniqueName != hideout.LocationName || tile.X != hideout.X || tile.Y != hideout.Y || SolarianQuestPolicy.WasGerbilFound(state.GerbilMask, day))
            return false;
        // The host writes the bit directly; a farmhand sends a report to this same mod on other
        // players and lets the host decide.
        if (Context.IsMainPlayer)
            WriteState(state with { GerbilMask = SolarianQuestPolicy.MarkGerbilFound(state.GerbilMask, day) });
        else
            Helper.Multiplayer.SendMessage(new GerbilReport(Game1.Date.TotalDays, hideout.LocationName, hideout.X, hideout.Y), GerbilMessage, new[] { Manifest.UniqueID });
        // The dialogue shows on the finder's screen immediately, whether or not the host later
        // accepts the report.
        Game1.drawObjectDialogue($"You found the Solarian gerbil hiding in {hideout.DisplayName}! (Day {day} of {SolarianQuestPolicy.PreparationDays})");
        return true;
    }

    /// <summary>
    /// The host accepts a farmhand's find only for today's hideout, while the sender stands there.
    /// </summary>
    private void OnModMessageReceived(object? sender, ModMessageReceivedEventArgs e)
    {
        if (!Context.IsMainPlayer || e.FromModID != Manifest.UniqueID || e.Type != GerbilMessage || ReadState() is not { Phase: PhaseActive } state)
            return;
        GerbilReport report = e.ReadAs<GerbilReport>();
        int day = SolarianQuestPolicy.GetPreparationDay(Game1.Date.TotalDays, state.StartDay);
        SolarianGerbilHideout hideout = SolarianQuestPolicy.GetHideout(day);
        // A sender no longer online gives null, whose location never matches the hideout, so its
        // report is rejected.
        Farmer? player = Game1.getOnlineFarmers().FirstOrDefault(candidate => candidate.UniqueMultiplayerID == e.FromPlayerID);
        // Report.Day rejects reports sent on an earlier day; the location and tile must equal
        // today's hideout exactly.
        if (report.Day != Game1.Date.TotalDays || SolarianQuestPolicy.IsFightDay(report.Day, state.StartDay)
            || report.LocationName != hideout.LocationName || report.X != hideout.X || report.Y != hideout.Y
            || player?.currentLocation?.NameOrUniqueName != hideout.LocationName)
        {
            Monitor.Log($"Ignored an invalid Solarian gerbil report from player {e.FromPlayerID}.", LogLevel.Warn);
            return;
        }
        WriteState(state with { GerbilMask = SolarianQuestPolicy.MarkGerbilFound(state.GerbilMask, day) });
    }

    private void OnWarped(object? sender, WarpedEventArgs e)
    {
        // Only the host's own warp onto the main Farm on a fight day can summon, and never while
        // the current boss is still there.
        if (!Context.IsMainPlayer || !e.IsLocalPlayer || e.NewLocation is not Farm { NameOrUniqueName: "Farm" } farm
            || ReadState() is not { Phase: PhaseActive } state || !SolarianQuestPolicy.IsFightDay(Game1.Date.TotalDays, state.StartDay)
            || Boss is not null && farm.characters.Contains(Boss))
            return;

        Farmer player = Game1.player;
        int crops = CountRitualCrops(farm, state);
        // Clothing is checked on the host's own player, since only the host reaches this point.
        bool shirt = player.shirtItem.Value != null, pants = player.pantsItem.Value != null, boots = player.boots.Value != null;
        if (!SolarianQuestPolicy.HasFightRequirements(crops, shirt, pants, boots, state.GerbilMask))
        {
            // Lists each unmet condition so the dialogue says what is still needed, for example
            // "12/20 ring crops with quality fertilizer, pants".
            List<string> missing = new();
            if (crops < SolarianQuestPolicy.RequiredCropCount)
                missing.Add($"{crops}/{SolarianQuestPolicy.RequiredCropCount} ring crops with quality fertilizer");
            if (!shirt)
                missing.Add("a shirt");
            if (!pants)
                missing.Add("pants");
            if (!boots)
                missing.Add("boots");
            if (!SolarianQuestPolicy.FoundEveryGerbil(state.GerbilMask))
                missing.Add($"{FoundDays(state.GerbilMask).Count()}/{SolarianQuestPolicy.PreparationDays} gerbils found");
            Game1.drawObjectDialogue("The Solarian won't answer yet. Missing: " + string.Join(", ", missing) + ".");
            return;
        }

        // The position is in pixels, so the tile centre is scaled by Game1.tileSize.
        Boss = new Monster("Solarian", new Vector2(state.CenterX * Game1.tileSize, state.CenterY * Game1.tileSize))
        {
            MaxHealth = SolarianQuestPolicy.BossHealth,
            Health = SolarianQuestPolicy.BossHealth,
            DamageToFarmer = SolarianQuestPolicy.BossDamage
        };
        // Defense is set through the resilience net field because the initializer does not cover
        // it.
        Boss.resilience.Value = SolarianQuestPolicy.BossDefense;
        farm.characters.Add(Boss);
        Announce("The Solarian descends on the ritual circle!");
    }

    private static int CountRitualCrops(Farm farm, QuestState state)
    {
        // Counts only ring tiles holding tilled dirt with a crop and one of the three fertilizers;
        // crops elsewhere on the farm never count.
        return SolarianQuestPolicy.GetRitualOffsets().Count(offset =>
            farm.terrainFeatures.TryGetValue(new Vector2(state.CenterX + offset.X, state.CenterY + offset.Y), out TerrainFeature? feature)
            && feature is HoeDirt { crop: not null } dirt
            && dirt.fertilizer.Value is string fertilizer
            && SolarianQuestPolicy.IsQualityFertilizer(fertilizer));
    }

    private void OnUpdateTicked(object? sender, UpdateTickedEventArgs e)
    {
        // Runs every tick; the boss is done when its health reaches 0 or it is no longer among its
        // location's characters.
        if (Boss is null || Boss.Health > 0 && Boss.currentLocation?.characters.Contains(Boss) == true)
            return;
        Boss = null;
        if (ReadState() is not { Phase: PhaseActive } state)
            return;
        // Keeping the state as Finished, not removing it, lets OnDayStarted block a second start
        // in the same season.
        WriteState(state with { Phase = PhaseFinished });
        // The reward goes to this instance's player, which is the host, because only the host sets
        // Boss.
        Game1.player.addItemByMenuIfNecessary(CreateBoots());
        Announce("The Solarian is defeated! You receive the Solarian boots.");
    }

    private static Boots CreateBoots()
    {
        // The modData tag is what the speed and price patches look for, so any boots carrying
        // BootsKey get both effects.
        Boots boots = (Boots)ItemRegistry.Create(BootsItemId);
        boots.modData[BootsKey] = "true";
        return boots;
    }

    private static void AfterMovementSpeed(Farmer __instance, ref float __result)
    {
        // Adds a flat 0.5 to whatever speed the game computed, only while the tagged boots are
        // worn.
        if (__instance.boots.Value?.modData.ContainsKey(BootsKey) == true)
            __result += SolarianQuestPolicy.BootsSpeedBonus;
    }

    private static void AfterSellToStorePrice(Item __instance, ref int __result)
    {
        // Replaces the computed price outright, so quality or other modifiers have no effect on
        // these boots.
        if (__instance is Boots && __instance.modData.ContainsKey(BootsKey))
            __result = SolarianQuestPolicy.BootsSalePrice;
    }

    private void OnCommand(string command, string[] args)
    {
        // Reading and writing MasterPlayer modData needs a loaded world, and only the host's
        // writes count.
        if (!Context.IsWorldReady || !Context.IsMainPlayer)
        {
            Monitor.Log("Load a save as the host before using tf_solarian_quest.", LogLevel.Warn);
            return;
        }

        // No argument means status, and the action is matched case-insensitively.
        string action = args.FirstOrDefault()?.ToLowerInvariant() ?? "status";
        QuestState? state = ReadState();
        if (action == "status")
        {
            if (state is null)
            {
                Monitor.Log("No Solarian quest is running or finished.", LogLevel.Info);
                return;
            }
            int day = SolarianQuestPolicy.GetPreparationDay(Game1.Date.TotalDays, state.StartDay);
            string found = string.Join(",", FoundDays(state.GerbilMask));
            // Finished wins over the day checks; otherwise the fight-day text counts ring crops
            // live and shows the boss's health if summoned.
            string step = state.Phase == PhaseFinished
                ? "finished"
                : SolarianQuestPolicy.IsFightDay(Game1.Date.TotalDays, state.StartDay)
                    ? $"fight day, ring crops={CountRitualCrops((Farm)Game1.getLocationFromName("Farm"), state)}/{SolarianQuestPolicy.RequiredCropCount}, boss={(Boss is null ? "not summoned" : $"{Boss.Health}/{Boss.MaxHealth} HP")}"
                    : $"preparation day {day}/{SolarianQuestPolicy.PreparationDays}, hideout={SolarianQuestPolicy.GetHideout(day).DisplayName}";
            Monitor.Log($"Solarian quest: phase={state.Phase}, started day {state.StartDay}, centre=({state.CenterX}, {state.CenterY}), gerbils found on days [{found}], {step}.", LogLevel.Info);
            return;
        }
        if (action == "start")
        {
            if (Start())
                Monitor.Log("Started the Solarian quest.", LogLevel.Info);
            return;
        }
        if (action == "cancel")
        {
            if (state is null)
            {
                Monitor.Log("No Solarian quest is running or finished.", LogLevel.Info);
                return;
            }
            // Removing the state, rather than marking it Finished, also lifts the once-a-season
            // block.
            Boss?.currentLocation?.characters.Remove(Boss);
            Boss = null;
            Game1.MasterPlayer.modData.Remove(StateKey);
            Monitor.Log("Canceled the Solarian quest.", LogLevel.Info);
            return;
        }
        Monitor.Log("Usage: tf_solarian_quest status | start | cancel", LogLevel.Info);
    }

    /// <summary>
    /// Lists the days whose bit is set, so a mask of 0b101 gives 1 and 3.
    /// </summary>
    private static IEnumerable<int> FoundDays(int gerbilMask)
        => Enumerable.Range(1, SolarianQuestPolicy.PreparationDays).Where(day => SolarianQuestPolicy.WasGerbilFound(gerbilMask, day));

    private static void AnnounceHideout(int preparationDay)
        => Announce($"The Solarian gerbil is hiding somewhere in {SolarianQuestPolicy.GetHideout(preparationDay).DisplayName} today.");

    /// <summary>
    /// Shows the text as a quest-style HUD message and a gold chat line on this game instance.
    /// </summary>
    private static void Announce(string text)
    {
        Game1.addHUDMessage(new HUDMessage(text, HUDMessage.newQuest_type));
        Game1.chatBox?.addMessage(text, Color.Gold);
    }

    /// <summary>A missing or unreadable value reads as no quest.</summary>
    private static QuestState? ReadState()
    {
        // Splits "phase:start:x:y:mask", for example "Active:100:40:30:5"; a wrong part count or a
        // non-numeric field makes the whole value read as no quest.
        if (!Context.IsWorldReady || !Game1.MasterPlayer.modData.TryGetValue(StateKey, out string? value))
            return null;
        string[] parts = value.Split(':');
        return parts.Length == 5 && int.TryParse(parts[1], out int start) && int.TryParse(parts[2], out int x)
            && int.TryParse(parts[3], out int y) && int.TryParse(parts[4], out int mask)
            ? new QuestState(parts[0], start, x, y, mask)
            : null;
    }

    private static void WriteState(QuestState state)
    {
        // Written as one string so a single modData entry carries the whole state; the phase names
        // contain no colon, which keeps the split in ReadState aligned.
        Game1.MasterPlayer.modData[StateKey] = $"{state.Phase}:{state.StartDay}:{state.CenterX}:{state.CenterY}:{state.GerbilMask}";
    }

    /// <summary>
    /// Immutable, so updates use with-expressions and always go back through WriteState.
    /// </summary>
    private sealed record QuestState(string Phase, int StartDay, int CenterX, int CenterY, int GerbilMask);

    /// <summary>
    /// Payload a farmhand sends; Day lets the host reject reports from an earlier day.
    /// </summary>
    private sealed record GerbilReport(int Day, string LocationName, int X, int Y);
}
