/*
 * Edits the game's shop data so Robin's carpenter shop sells the Stone Chest recipe and the Dwarf
 * shop sells a Big Stone Chest recipe. Both are sold at fixed prices that ignore profit margins
 * and shop price modifiers. Apply rewrites the listings; it returns false and changes nothing when
 * either shop is missing. HasExpectedListings checks that the data still matches what Apply
 * writes. The Stone listing always carries this mod's id, while the Big Stone listing may be one
 * already present that is kept and repriced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StardewValley.GameData.Shops;

namespace LorvoTix;

/// <summary>Owns only LorvoTix's stable chest-recipe shop listings.</summary>
internal static class ChestRecipeShopPolicy
{
    internal const string RobinShopId = "Carpenter";
    internal const string DwarfShopId = "Dwarf";
    internal const string StoneListingId = "garnovex.LorvoTix_StoneChestRecipe";
    internal const string BigStoneListingId = "garnovex.LorvoTix_BigStoneChestRecipe";
    internal const string StoneItemId = "(BC)232";
    internal const string BigStoneItemId = "(BC)BigStoneChest";
    internal const int StonePrice = 500_000;
    internal const int BigStonePrice = 1_000_000;
    /// <summary>
    /// The Stone Chest recipe is offered only until the player knows it.
    /// </summary>
    internal const string StoneCondition = "!PLAYER_HAS_CRAFTING_RECIPE Current Stone Chest";
    private const string StoneRequirement = "PLAYER_HAS_CRAFTING_RECIPE Current Stone Chest";
    /// <summary>
    /// The fallback needs the Stone Chest recipe and is hidden once Big Stone Chest is known.
    /// </summary>
    internal const string BigStoneFallbackCondition =
        "PLAYER_HAS_CRAFTING_RECIPE Current Stone Chest, !PLAYER_HAS_CRAFTING_RECIPE Current Big Stone Chest";

    internal static bool Apply(IDictionary<string, ShopData> shops)
    {
        // Both shops must exist before listings are added.
        if (!shops.TryGetValue(RobinShopId, out ShopData? robin) ||
            !shops.TryGetValue(DwarfShopId, out ShopData? dwarf))
            return false;

        (robin.Items ??= []).RemoveAll(item => item.Id == StoneListingId);
        // Removing by id just before adding means repeated runs leave a single Stone listing.
        robin.Items.Add(CreateRecipe(StoneListingId, StoneItemId, StonePrice, StoneCondition));

        // Keep one existing Big Stone Chest recipe listing; otherwise, add this mod's fallback.
        dwarf.Items ??= [];
        // An existing Big Stone Chest recipe from the game or another mod is kept and repriced
        // instead of added again; its condition gains the Stone Chest recipe requirement if it lacks it.
        ShopItemData? bigStoneRecipe = dwarf.Items.FirstOrDefault(item => IsBigStoneRecipe(item));
        // Every Big Stone recipe listing after the first is removed, so exactly one remains.
        dwarf.Items.RemoveAll(item => IsBigStoneRecipe(item) && !ReferenceEquals(item, bigStoneRecipe));
        if (bigStoneRecipe is not null)
        {
            bigStoneRecipe.ItemId = BigStoneItemId;
            bigStoneRecipe.Price = BigStonePrice;
            bigStoneRecipe.ApplyProfitMargins = false;
            bigStoneRecipe.IgnoreShopPriceModifiers = true;
            // The requirement is put in front unless the condition already contains it; e.g. "X"
            // becomes "PLAYER_HAS_CRAFTING_RECIPE Current Stone Chest, X", and a blank condition
            // becomes just the requirement.
            if (!(bigStoneRecipe.Condition?.Contains(StoneRequirement, StringComparison.Ordinal) ?? false))
                bigStoneRecipe.Condition = string.IsNullOrWhiteSpace(bigStoneRecipe.Condition)
                    ? StoneRequirement
                    : $"{StoneRequirement}, {bigStoneRecipe.Condition}";
        }
        else
        {
            bigStoneRecipe = CreateRecipe(BigStoneListingId, BigStoneItemId, BigStonePrice,
                BigStoneFallbackCondition);
            dwarf.Items.Add(bigStoneRecipe);
        }
        return true;
    }

    internal static bool HasExpectedListings(IDictionary<string, ShopData> shops)
    {
        // A missing shop or a null item list counts as not matching.
        if (!shops.TryGetValue(RobinShopId, out ShopData robin) || robin.Items is null ||
            !shops.TryGetValue(DwarfShopId, out ShopData dwarf) || dwarf.Items is null)
            return false;

        // Expect exactly one Stone listing and exactly one Big Stone listing that depends on the Stone recipe.
        ShopItemData[] stoneListings = robin.Items.Where(item => item.Id == StoneListingId).ToArray();
        ShopItemData[] bigStoneListings = dwarf.Items.Where(IsBigStoneRecipe).ToArray();
        // The Big Stone condition only has to contain the Stone requirement, because a kept
        // listing may carry extra clauses.
        if (stoneListings.Length == 1 &&
            HasExactRecipePolicy(stoneListings[0], StoneItemId, StonePrice) &&
            stoneListings[0].Condition == StoneCondition &&
            bigStoneListings.Length == 1 &&
            HasExactRecipePolicy(bigStoneListings[0], BigStoneItemId, BigStonePrice))
            return bigStoneListings[0].Condition?.Contains(StoneRequirement, StringComparison.Ordinal) ?? false;

        return false;
    }

    private static ShopItemData CreateRecipe(string listingId, string itemId, int price, string condition) => new()
    {
        Id = listingId,
        ItemId = itemId,
        Price = price,
        ApplyProfitMargins = false,
        IgnoreShopPriceModifiers = true,
        IsRecipe = true,
        Condition = condition
    };

    /// <summary>
    /// Matches recipe listings by either the qualified or the unqualified Big Stone Chest item id.
    /// </summary>
    private static bool IsBigStoneRecipe(ShopItemData item) =>
        item.IsRecipe && (item.ItemId == BigStoneItemId || item.ItemId == "BigStoneChest");

    private static bool HasExactRecipePolicy(ShopItemData item, string itemId, int price) =>
        item.ItemId == itemId &&
        item.Price == price &&
        item.ApplyProfitMargins == false &&
        item.IgnoreShopPriceModifiers &&
        item.IsRecipe;
}
