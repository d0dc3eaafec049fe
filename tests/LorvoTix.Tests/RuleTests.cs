/*
 * Pins down the rules behind the jobs by calling the mod's static policy and syntax helpers with
 * hand-built inputs, each case chosen at an edge: the first or last value in range, one past it,
 * empty input, duplicates, overflow. A few cases go through the shared host instead, for command
 * errors, Harmony patch removal and shop purchases, and those open Keep() and undo any patch or
 * config change in finally. Inline data rows are read left to right as the method parameters, with
 * the expected result last.
 */
using System.Reflection;
using DalroVel.Items;
using HarmonyLib;
using Microsoft.Xna.Framework.Input;
using StardewValley;
using StardewValley.GameData.Shops;
using StardewValley.Menus;

namespace LorvoTix.Tests;

/// <summary>The rules, branches and error paths the jobs rest on, grouped by the part that owns them.</summary>
[Collection(HostCollection.Name)]
public sealed class RuleTests(Host host)
{
    /// <summary>
    /// A valid category used as the default in every catalogue below; BlankName differs only in its
    /// whitespace name.
    /// </summary>
    private const string Goods = "{ \"Key\": \"goods\", \"Name\": \"Goods\", \"Description\": \"All.\", \"IconItemId\": \"(O)388\" }";
    private const string BlankName = "{ \"Key\": \"goods\", \"Name\": \" \", \"Description\": \"All.\", \"IconItemId\": \"(O)388\" }";

    [Fact]
    public void BuildRoutesGivesTheTfNamespaceTheBareRouteAndRefusesClashes()
    {
        // tf_scan gets the bare "scan" route and fw_scan the qualified "scan fw"; keys are sorted
        // before comparing.
        var routes = CommandSyntax.BuildRoutes(new[] { "fw_scan", "tf_scan", "fw_test" }, name => name);
        Assert.Equal(new[] { "scan", "scan fw", "test" }, routes.Keys.Order());
        Assert.Equal(("tf_scan", "fw_scan"), (routes["scan"], routes["scan fw"]));
        // The third delegate sends "same b" to itself and everything else to "same"; the error
        // must name the two commands that meet on one route.
        var clash = Assert.Throws<InvalidOperationException>(() => CommandSyntax.BuildRoutes(new[] { "a", "b", "same b" }, name => name, name => name == "same b" ? name : "same"));
        Assert.Equal("Commands 'b' and 'same b' both resolve to 'tf same b'.", clash.Message);
    }

    /// <summary>
    /// The owner picks the family word (test, qol, farm, automation); an unknown owner only splits
    /// the name at its underscore.
    /// </summary>
    [Theory]
    [InlineData("tf_test", "Pack Test Runner", "test")]
    [InlineData("player_setmoney", "Console Commands", "player setmoney")]
    [InlineData("hs_reset", "Fjord QoL", "qol reset")]
    [InlineData("farm_grow", "Farm Type Manager", "farm grow")]
    [InlineData("sort", "Automation Crafting Storage", "automation sort")]
    [InlineData("x_y", "Someone", "x y")]
    public void PreferredRoutePutsCommandsUnderFamilyWords(string name, string owner, string route)
        => Assert.Equal(route, CommandSyntax.PreferredRoute(name, owner));

    [Fact]
    public void GetPathsExpandsUsageLinesIntoArgumentPaths()
    {
        // Alternatives and the optional [1-3] expand into each path with and without the number,
        // "<0-99>" stays a placeholder, and the line naming tf_xy is ignored.
        string documentation = "Does things to tf_x.\nUsage: tf_x <on|off> [1-3]\ntf_xy is another command.\n- tf_x <0-99>";
        Assert.Equal(new[] { "on", "on 1", "on 2", "on 3", "off", "off 1", "off 2", "off 3", "<0-99>" }, CommandSyntax.GetPaths("tf_x", documentation));
        // An optional [player ID] yields both the bare subcommand and the "<player ID>" form;
        // results are sorted.
        string willy = "Host-only Willy fishing competition diagnostic. Usage: tf_willy_competition status | misses <player ID> <0-2> | invite [player ID] | start [player ID] | cancel";
        Assert.Equal(
            new[] { "cancel", "invite", "invite <player ID>", "misses <player ID> 0", "misses <player ID> 1", "misses <player ID> 2", "start", "start <player ID>", "status" },
            CommandSyntax.GetPaths("tf_willy_competition", willy).Order());
    }

    [Fact]
    public void PrefixesKeepQuotedNamesWholeAndMatchesAcceptAMissingOpeningQuote()
    {
        // The quoted "Iron Bar" stays one token, so no prefix splits it.
        Assert.Equal(new[] { "tf give", "tf give name", "tf give name \"Iron Bar\"", "tf give name \"Iron Bar\" 5" }, CommandSyntax.Prefixes("tf give name \"Iron Bar\" 5"));
        // Matching ignores case, accepts a partial last word and a missing opening quote, but must
        // start at the name's beginning, so "Bar" fails.
        Assert.True(CommandSyntax.Matches("tf give name \"Iron Bar\"", "TF GIVE name Iron"));
        Assert.False(CommandSyntax.Matches("tf give name \"Iron Bar\"", "tf give name Bar"));
    }

    [Fact]
    public void WrapTextBreaksAtSpacesAndCutsWordsLongerThanTheWidth()
    {
        // Runs of spaces collapse; "one two" is 7 characters and adding " three" would make 13,
        // past 8.
        Assert.Equal(new[] { "one two", "three" }, CommandSyntax.WrapText("one  two three", 8));
        // A word longer than the width is cut into width-sized pieces; width 0 throws.
        Assert.Equal(new[] { "abcd", "efgh", "ij" }, CommandSyntax.WrapText("abcdefghij", 4));
        Assert.Throws<ArgumentOutOfRangeException>(() => CommandSyntax.WrapText("x", 0));
    }

    [Theory]
    [InlineData("2", null, null, null, "Unsupported Fjord category schema 2; expected 1.")]
    [InlineData(null, null, "", null, "Fjord category keys must be present and unique.")]
    [InlineData(null, null, Goods + "," + Goods, null, "same key")]
    [InlineData(null, "gems", null, null, "The default Fjord category 'gems' is not defined.")]
    [InlineData(null, null, BlankName, null, "Every Fjord category needs a key, display name, description, and icon item ID.")]
    [InlineData(null, null, null, "\"(O)72\": \"gems\"", "Fjord item '(O)72' refers to unknown category 'gems'.")]
    public void CatalogueRefusesEachMalformedCatalogue(string schema, string defaultKey, string categories, string items, string error)
    {
        // Null parameters keep the valid defaults, so each row breaks exactly one part; "" gives
        // an empty category array.
        string json = $"{{ \"SchemaVersion\": {schema ?? "1"}, \"DefaultCategory\": \"{defaultKey ?? "goods"}\", \"Categories\": [ {categories ?? Goods} ], \"Items\": {{ {items ?? "\"(O)72\": \"goods\""} }} }}";
        // ThrowsAny because the exception type varies by row; only the message text is checked.
        Assert.Contains(error, Assert.ThrowsAny<Exception>(() => FjordCategoryCatalog.Parse(json)).Message);
    }

    [Fact]
    public void ChatPolicyCountsTextElementsAndSelectsTheVisibleMessages()
    {
        // "e" plus a combining acute is one text element and the surrogate-pair emoji another, so
        // 2.
        Assert.Equal(2, ChatEnhancementPolicy.CountCharacters("e\u0301\U0001F44D"));
        Assert.Equal("a\U0001F44D", ChatEnhancementPolicy.TakeCharacters("a\U0001F44Db", 2));
        // CRLF and LF both become single spaces.
        Assert.Equal("a b c", ChatEnhancementPolicy.NormalizeInput("a\r\nb\nc"));
        // Each list holds message heights; with room 50 only one 30-high message fits.
        Assert.Equal(new[] { 0 }, ChatEnhancementPolicy.SelectVisibleMessageIndexes(new[] { 30, 30, 30 }, 0, 50));
        // From index 1, heights 20 and 30 fill 50 exactly; adding 40 would overflow.
        Assert.Equal(new[] { 1, 2 }, ChatEnhancementPolicy.SelectVisibleMessageIndexes(new[] { 10, 20, 30, 40 }, 1, 50));
        // A middle argument of 9, past the last index, still yields only index 1.
        Assert.Equal(new[] { 1 }, ChatEnhancementPolicy.SelectVisibleMessageIndexes(new[] { 10, 20 }, 9, 100));
        Assert.Empty(ChatEnhancementPolicy.SelectVisibleMessageIndexes(new[] { 10 }, 0, 0));
    }

    [Fact]
    public void PanAutoUseNeedsAHatAFreePlayerAndAClickAndStandNearTheSpot()
    {
        // Spot (5,5) with reach 4: clicks from 192 to 447 px, standing at most 256 px from (320,320).
        Assert.True(PanUsePolicy.CanAutoUse(true, true, 5, 5, 447, 192, 320, 576, 4));
        // Click x 448 is one pixel past the 447 edge.
        Assert.False(PanUsePolicy.CanAutoUse(true, true, 5, 5, 448, 320, 320, 320, 4));
        // Standing y 577 is 257 px from 320, one past the limit.
        Assert.False(PanUsePolicy.CanAutoUse(true, true, 5, 5, 320, 320, 320, 577, 4));
        Assert.False(PanUsePolicy.CanAutoUse(false, true, 5, 5, 320, 320, 320, 320, 4));
        Assert.False(PanUsePolicy.CanAutoUse(true, false, 5, 5, 320, 320, 320, 320, 4));
        // Spot (0, 0) is refused even with the click and player on it, matching Point.Zero meaning
        // no spot.
        Assert.False(PanUsePolicy.CanAutoUse(true, true, 0, 0, 0, 0, 0, 0, 4));
        // A 300-pixel view starting at -100 on a 3×3 map clamps to tiles 0 to 2.
        Assert.True(PanUsePolicy.TryGetVisibleTileBounds(-100, -100, 300, 300, 3, 3, out int left, out int top, out int right, out int bottom));
        Assert.Equal((0, 0, 2, 2), (left, top, right, bottom));
        // A view starting at x 1000 lies right of the 192-pixel map, so there is nothing visible.
        Assert.False(PanUsePolicy.TryGetVisibleTileBounds(1000, 0, 64, 64, 3, 3, out _, out _, out _, out _));
    }

    [Fact]
    public void WillyCastsAtTheDefaultPointOrTheFarthestOfTheDeepestFishableTiles()
    {
        var standing = new FishingPoint(100, 100);
        // Facing right with nothing deeper than depth 0, the cast goes to a default point 248 px
        // ahead.
        Assert.True(WillyFishingPolicy.TryGetCastTarget(standing, 1, 0, (x, y) => true, (x, y) => 0, out FishingPoint target));
        Assert.Equal(new FishingPoint(348, 100), target);
        // Only tiles 3 and 4 are fishable; tile 3 is deeper, so x 255 (in tile 3) wins over the
        // farther tile.
        Assert.True(WillyFishingPolicy.TryGetCastTarget(standing, 1, 0, (x, y) => x is 3 or 4, (x, y) => x == 3 ? 2 : 1, out target));
        Assert.Equal(new FishingPoint(255, 100), target);
        // With equal depths the farther tile 4 wins, at x 319.
        Assert.True(WillyFishingPolicy.TryGetCastTarget(standing, 1, 0, (x, y) => x is 3 or 4, (x, y) => 1, out target));
        Assert.Equal(new FishingPoint(319, 100), target);
        Assert.False(WillyFishingPolicy.TryGetCastTarget(standing, 0, 0, (x, y) => false, (x, y) => 0, out target));
        // Direction 4 is refused and the target falls back to the standing point.
        Assert.False(WillyFishingPolicy.TryGetCastTarget(standing, 4, 0, (x, y) => true, (x, y) => 0, out target));
        Assert.Equal(standing, target);
    }

    [Fact]
    public void CompetitionOfferChanceIsForcedWhenWaitingPlayersNeedEveryRemainingDay()
    {
        // 0.5 + 0.5 × 5/13 ≈ 0.6923 at (20, 8); at (20, 9) the offer is forced to 1.0; (0, 0)
        // gives the base 0.15.
        Assert.Equal(0.5 + 0.5 * 5 / 13, WillyCompetitionPolicy.GetDailyOfferChance(20, 8), 6);
        Assert.Equal(1.0, WillyCompetitionPolicy.GetDailyOfferChance(20, 9));
        Assert.Equal(0.15, WillyCompetitionPolicy.GetDailyOfferChance(0, 0));
        // A roll must be strictly below the chance and not negative; a false third or true fourth
        // flag refuses regardless.
        Assert.True(WillyCompetitionPolicy.ShouldOffer(0.149, 0.15, true, false));
        Assert.False(WillyCompetitionPolicy.ShouldOffer(0.15, 0.15, true, false));
        Assert.False(WillyCompetitionPolicy.ShouldOffer(-0.1, 0.15, true, false));
        Assert.False(WillyCompetitionPolicy.ShouldOffer(0, 1, false, false));
        Assert.False(WillyCompetitionPolicy.ShouldOffer(0, 1, true, true));
    }

    [Fact]
    public void CompetitionPicksByWeightPreferringPlayersWhoNeverMissed()
    {
        var stale = new WillyCompetitionCandidate(1, 2, true);
        var fresh = new WillyCompetitionCandidate(2, 0, true);
        var missed = new WillyCompetitionCandidate(3, 0, true, 1);
        var none = new HashSet<long>();
        // Roll 49 picks the stale candidate and 50 the fresh one, and a negative roll also picks
        // fresh.
        Assert.Equal(1L, WillyCompetitionPolicy.SelectCandidate(new[] { fresh, stale }, none, 49));
        Assert.Equal(2L, WillyCompetitionPolicy.SelectCandidate(new[] { fresh, stale }, none, 50));
        Assert.Equal(2L, WillyCompetitionPolicy.SelectCandidate(new[] { fresh, stale }, none, -1));
        // A candidate who missed once loses to the stale one at roll 0 unless the stale one is in
        // the excluded set.
        Assert.Equal(1L, WillyCompetitionPolicy.SelectCandidate(new[] { missed, stale }, none, 0));
        Assert.Equal(3L, WillyCompetitionPolicy.SelectCandidate(new[] { missed, stale }, new HashSet<long> { 1 }, 0));
        // An offline candidate and one with two misses leave no one, so the result is null.
        Assert.Null(WillyCompetitionPolicy.SelectCandidate(new[] { fresh with { Online = false }, missed with { MissedOpportunities = 2 } }, none, 0));
    }

    [Fact]
    public void CompetitionPrizeSumsBothScoresWithoutOverflowAndATieGoesToWilly()
    {
        // The sum saturates at int.MaxValue, and a negative score adds nothing: -100 and 50 give
        // 50.
        Assert.Equal(int.MaxValue, WillyCompetitionPolicy.GetWinnerGoldPrize(int.MaxValue, int.MaxValue));
        Assert.Equal(50, WillyCompetitionPolicy.GetWinnerGoldPrize(-100, 50));
        // Equal scores don't count as a player win.
        Assert.False(WillyCompetitionPolicy.PlayerWins(300, 300));
        Assert.Equal(230, WillyCompetitionPolicy.GetWillyCatchScore(100, new[] { 30, -5 }));
    }

    [Fact]
    public void SolarianQuestClampsPreparationDaysAndGerbilDays()
    {
        // 99 against 100 clamps to day 1, 103 gives 4, and 120 clamps to 7.
        Assert.Equal((1, 4, 7), (SolarianQuestPolicy.GetPreparationDay(99, 100), SolarianQuestPolicy.GetPreparationDay(103, 100), SolarianQuestPolicy.GetPreparationDay(120, 100)));
        // Day 9 clamps to 7, setting bit 6.
        Assert.Equal(0b100_0000, SolarianQuestPolicy.MarkGerbilFound(0, 9));
    }

    [Theory]
    [InlineData(typeof(SolarianQuestManager), "SolarianQuest.GerbilActionPatch", "SkullCavernElevator.LocationActionPatch")]
    [InlineData(typeof(SkullCavernElevatorManager), "SkullCavernElevator.LocationActionPatch", "SolarianQuest.GerbilActionPatch")]
    public void EachCheckActionFlagNeedsItsOwnManagersPrefix(Type manager, string lost, string kept)
    {
        using var keep = host.Keep();
        MethodInfo checkAction = AccessTools.Method(typeof(GameLocation), nameof(GameLocation.checkAction));
        MethodInfo prefix = AccessTools.Method(manager, "BeforeLocationAction");
        var harmony = new Harmony("garnovex.LorvoTix");
        // Unpatch with a MethodInfo removes only that prefix, leaving the other manager's patch on
        // checkAction.
        harmony.Unpatch(checkAction, prefix);
        try
        {
            // The suite must report the unpatched manager's flag False while the other manager's
            // stays True.
            string log = host.Run("tf_test");
            Assert.Contains($"[qol] Verify: {lost} = False\n", log);
            Assert.Contains($"[qol] Verify: {kept} = True\n", log);
        }
        finally
        {
            // Re-applied in finally, since later tests share the patched game.
            harmony.Patch(checkAction, prefix: new HarmonyMethod(prefix));
        }
    }

    /// <summary>
    /// Rows read found, inside, reached floor 23, day, today 10, requested floor; only 20 passes,
    /// while 0, 25 (not reached) and 12 (reached but not accepted) fail, as do yesterday and either
    /// false flag.
    /// </summary>
    [Theory]
    [InlineData(true, true, 23, 10, 20, true)]
    [InlineData(true, true, 23, 10, 0, false)]
    [InlineData(true, true, 23, 10, 25, false)]
    [InlineData(true, true, 23, 10, 12, false)]
    [InlineData(true, true, 23, 9, 20, false)]
    [InlineData(false, true, 23, 10, 20, false)]
    [InlineData(true, false, 23, 10, 20, false)]
    public void SkullCavernProgressRequestsMustBeTodaysReachedCheckpoint(bool found, bool inside, int floor, int day, int requested, bool valid)
        => Assert.Equal(valid, SkullCavernProgressRequestPolicy.IsValid(found, inside, floor, day, 10, requested));

    /// <summary>
    /// EndsWith with the newline makes the error the last logged line of the command.
    /// </summary>
    [Theory]
    [InlineData("tf world_setday 29", "Usage: tf world_setday <1-28>")]
    [InlineData("tf world_settime 0905", "Usage: tf world_settime <0600-2600>, in ten-minute increments")]
    [InlineData("tf world_settime 2700", "Usage: tf world_settime <0600-2600>")]
    [InlineData("tf player_give_item (O)72 0", "count must be an integer from 1 to 2147483647.")]
    [InlineData("tf player_give_item (O)72 1 3", "quality must be 0 (normal), 1 (silver), 2 (gold), or 4 (iridium).")]
    [InlineData("tf player_give_item (O)nope", "There's no registered item with ID '(O)nope'. Use 'tf list_items' to search.")]
    [InlineData("tf player_give_money -5", "Usage: tf player_give_money <non-negative amount> [<player>]")]
    public void GameCommandsRefuseBadArgumentsWithTheirUsage(string command, string error)
        => Assert.EndsWith(error + "\n", host.Run(command));

    [Fact]
    public void RecipePolicyRefusesAMissingRecipeOrOneWithoutFields()
    {
        // A minimal set holding every recipe the policy expects, each with a valid suffix.
        Dictionary<string, string> Recipes() => CraftingRecipePolicy.ExpectedIngredientPrefixes.Keys.ToDictionary(name => name, _ => "1 1/Home/1/true/none");
        var missing = Recipes();
        missing.Remove("Worm Bin");
        Assert.Equal("The required crafting recipe 'Worm Bin' is missing.", Assert.Throws<InvalidOperationException>(() => CraftingRecipePolicy.Apply(missing)).Message);
        var bare = Recipes();
        // "13 2" has no '/', so the recipe suffix is missing.
        bare["Heavy Furnace"] = "13 2";
        Assert.Equal("The crafting recipe 'Heavy Furnace' has no recipe suffix.", Assert.Throws<InvalidOperationException>(() => CraftingRecipePolicy.Apply(bare)).Message);
    }

    [Fact]
    public void ChestShopPolicyNeedsBothShopsAndRepricesOneExistingBigStoneListing()
    {
        var carpenterOnly = new Dictionary<string, ShopData> { ["Carpenter"] = new() };
        // Without the Dwarf shop nothing is added and Apply returns false.
        Assert.False(ChestRecipeShopPolicy.Apply(carpenterOnly));
        Assert.Empty(carpenterOnly["Carpenter"].Items);

        var existing = new ShopItemData { Id = "Other.BigStone", ItemId = "BigStoneChest", IsRecipe = true, Price = 5, Condition = "TRUE" };
        var shops = new Dictionary<string, ShopData>
        {
            ["Carpenter"] = new(),
            ["Dwarf"] = new() { Items = { existing, new() { Id = "Other.Copy", ItemId = "(BC)BigStoneChest", IsRecipe = true } } }
        };
        Assert.True(ChestRecipeShopPolicy.Apply(shops));
        // Applied twice: the duplicate is removed and the existing listing is kept and edited in
        // place, with qualified ID, new price and the recipe condition joined to its own.
        Assert.True(ChestRecipeShopPolicy.Apply(shops));
        Assert.Same(existing, Assert.Single(shops["Dwarf"].Items));
        Assert.Equal(("(BC)BigStoneChest", 1_000_000, "PLAYER_HAS_CRAFTING_RECIPE Current Stone Chest, TRUE"), (existing.ItemId, existing.Price, existing.Condition));
        // The Carpenter shop gets exactly one listing under the mod's own ID.
        Assert.Equal("garnovex.LorvoTix_StoneChestRecipe", Assert.Single(shops["Carpenter"].Items).Id);
    }

    [Theory]
    [InlineData(30, 1000, 0, 33)]
    [InlineData(1, 7, 0, 7)]
    [InlineData(1, 1000, 0, 100)]
    [InlineData(1, 1000, 23, 4)]
    [InlineData(2000, 1000, 0, 0)]
    public void BuyKeybindBuysWhatMoneyStockAndTradeItemsAllowUpTo100(int price, int stock, int stone, int bought)
    {
        using var keep = host.Keep();
        Game1.player.Money = 1000;
        // Slot 5 holds the trade items or is emptied, so leftovers from earlier rows can't count.
        Game1.player.Items[5] = stone > 0 ? ItemRegistry.Create("(O)390", stone) : null;
        Item seeds = ItemRegistry.Create("(O)472");
        var shop = new ShopMenu("Test", new Dictionary<ISalable, ItemStockInformation> { [seeds] = new(price, stock, stone > 0 ? "(O)390" : null, stone > 0 ? 5 : null) });
        Host.HoldKeys(Keys.LeftShift, Keys.LeftControl, Keys.LeftAlt);
        Assert.Equal(bought > 0, shop.tryToPurchaseItem(seeds, null, 1, 0, 0));
        Assert.Equal(bought, shop.heldItem?.Stack ?? 0);
    }
}
