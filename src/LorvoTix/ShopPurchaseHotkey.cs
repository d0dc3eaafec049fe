/*
 * Changes how many units a shop purchase takes. While the configured key combination is held, it
 * raises the quantity to as many as the player can afford, up to 100. A right-click purchase of a
 * stackable item is capped by free inventory room. The constructor migrates old configs, patches
 * ShopMenu.tryToPurchaseItem and receiveRightClick, and stores itself in Current so the static
 * Harmony methods can read the keybind. BeforeRightClick flags the shop in RightClickShop,
 * BeforePurchase reads that flag, and AfterRightClick and FinishRightClick clear it once the click
 * ends.
 */
using HarmonyLib;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Menus;

namespace LorvoTix;

internal sealed class ShopPurchaseHotkey {
	private const int MaximumQuantity = 100;
	private const string DefaultHundredKey = "LeftShift + LeftControl + LeftAlt";
	private readonly IModHelper Helper;
	private readonly IManifest Manifest;
	private ShopPurchaseConfig Config;
	/// <summary>
	/// Set only between BeforeRightClick and the end of that same receiveRightClick call; it is
	/// static because Harmony patch methods are static.
	/// </summary>
	private static ShopMenu? RightClickShop;

	internal ShopPurchaseHotkey(IModHelper helper, IManifest manifest, Harmony harmony) {
		Helper = helper;
		Manifest = manifest;
		Config = helper.ReadConfig<ShopPurchaseConfig>();
		// A zero BindingVersion marks an old config. A binding of LeftAlt alone is replaced by the
		// three-key default, and any other binding is kept. The version is then saved so this runs
		// once.
		if (Config.BindingVersion < 1) {
			if (Config.BuyUpTo100.ToString() == "LeftAlt") {
				Config.BuyUpTo100 = KeybindList.Parse(DefaultHundredKey);
			}
			Config.BindingVersion = 1;
			helper.WriteConfig(Config);
		}
		harmony.Patch(
			AccessTools.Method(typeof(ShopMenu), nameof(ShopMenu.tryToPurchaseItem)),
			prefix: new HarmonyMethod(typeof(ShopPurchaseHotkey), nameof(BeforePurchase))
		);
		harmony.Patch(
			AccessTools.Method(typeof(ShopMenu), nameof(ShopMenu.receiveRightClick), new[] { typeof(int), typeof(int), typeof(bool) }),
			prefix: new HarmonyMethod(typeof(ShopPurchaseHotkey), nameof(BeforeRightClick)),
			postfix: new HarmonyMethod(typeof(ShopPurchaseHotkey), nameof(AfterRightClick)),
			finalizer: new HarmonyMethod(typeof(ShopPurchaseHotkey), nameof(FinishRightClick))
		);
		// BeforePurchase reads the keybind through this static property; until it is set, the
		// hotkey counts as not pressed.
		Current = this;
		helper.Events.GameLoop.GameLaunched += OnGameLaunched;
	}

	private static ShopPurchaseHotkey? Current { get; set; }

	private void OnGameLaunched(object? sender, GameLaunchedEventArgs e) {
		IShopPurchaseConfigMenuApi? menu = Helper.ModRegistry.GetApi<IShopPurchaseConfigMenuApi>(
			"spacechase0.GenericModConfigMenu"
		);
		if (menu == null) {
			return;
		}
		// The reset callback sets BindingVersion 1 so the next launch doesn't treat the reset
		// config as an old one.
		menu.Register(Manifest, () => Config = new ShopPurchaseConfig { BindingVersion = 1 }, () => Helper.WriteConfig(Config));
		menu.AddKeybindList(
			Manifest,
			() => Config.BuyUpTo100,
			value => Config.BuyUpTo100 = value,
			() => "Buy up to 100",
			() => "Hold this key while clicking a shop item. On Mac, Option is Alt. Stock, money, and trade costs still apply."
		);
	}

	private static bool BeforeRightClick(ShopMenu __instance, int x, int y) {
		bool clickedItem = false;
		// Only a visible row that maps to an existing item counts: row r shows
		// forSale[currentItemIndex + r].
		for (int row = 0; row < __instance.forSaleButtons.Count; row++) {
			if (__instance.currentItemIndex + row < __instance.forSale.Count
				&& __instance.forSaleButtons[row].containsPoint(x, y)) {
				clickedItem = true;
				break;
			}
		}
		if (!clickedItem) {
			return true;
		}

		// A held item is first moved into the inventory. If any of it doesn't fit, the click is
		// consumed and the original doesn't run.
		if (__instance.heldItem is Item heldItem) {
			__instance.heldItem = Game1.player.addItemToInventory(heldItem);
			if (__instance.heldItem != null) {
				return false;
			}
		}

		RightClickShop = __instance;
		return true;
	}

	private static void AfterRightClick(ShopMenu __instance) {
		if (!ReferenceEquals(RightClickShop, __instance)) {
			return;
		}

		// Only while the shop is still the open menu, the item the original left in heldItem is
		// moved into the inventory, and whatever doesn't fit stays held.
		if (ReferenceEquals(Game1.activeClickableMenu, __instance)) {
			if (__instance.heldItem is Item heldItem) {
				__instance.heldItem = Game1.player.addItemToInventory(heldItem);
			}
		}
		RightClickShop = null;
	}

	/// <summary>
	/// Runs even if the original throws, so a failed click can't leave the flag set for later
	/// purchases; the exception is passed on unchanged.
	/// </summary>
	private static Exception? FinishRightClick(Exception? __exception) {
		RightClickShop = null;
		return __exception;
	}

	private static bool BeforePurchase(ShopMenu __instance, ISalable item, ref int stockToBuy, ref bool __result) {
		bool hotkeyQuantity = Current?.Config.BuyUpTo100.IsDown() ?? false;
		bool rightClickQuantity = ReferenceEquals(RightClickShop, __instance);
		if (
			(!hotkeyQuantity && !rightClickQuantity)
			|| !__instance.itemPriceAndStock.TryGetValue(item, out ItemStockInformation stock)
		) {
			// Items missing from itemPriceAndStock are bought with the game's own quantity.
			return true;
		}

		int quantity = stockToBuy;
		// A price of 0 skips this block, so a free item keeps the requested quantity. Example:
		// 1,000 currency at price 30 affords 33, and with 50 in stock the quantity becomes 33.
		if (hotkeyQuantity && stock.Price > 0) {
			int currency = ShopMenu.getPlayerCurrencyAmount(Game1.player, __instance.currency);
			int affordable = currency / stock.Price;
			quantity = Math.Min(MaximumQuantity, Math.Min(stock.Stock, affordable));
			if (!string.IsNullOrEmpty(stock.TradeItem)) {
				// A missing trade count is taken as 5 per unit.
				int tradeUnit = stock.TradeItemCount ?? 5;
				if (tradeUnit > 0) {
					int low = 0, high = quantity;
					// Binary search for the largest count whose trade cost the player holds,
					// rounding middle up so low = middle always makes progress. Example: quantity
					// 33, unit 5, 42 held: 17 fails, 8 passes, then 12, 10 and 9 fail, giving 8.
					while (low < high) {
						int middle = (low + high + 1) / 2;
						long tradeCost = (long)middle * tradeUnit;
						// Costs over int.MaxValue count as unaffordable instead of overflowing the
						// cast.
						if (
							tradeCost <= int.MaxValue
							&& __instance.HasTradeItem(stock.TradeItem, (int)tradeCost)
						) {
							low = middle;
						} else {
							high = middle - 1;
						}
					}
					quantity = low;
				}
			}
		}

		if (rightClickQuantity && item is Item inventoryItem) {
			if (!inventoryItem.IsRecipe && inventoryItem.maximumStackSize() > 1) {
				int capacity = GetInventoryPurchaseCapacity(inventoryItem);
				// Recipes and single-stack items aren't capped. A capacity of 0 caps only when the
				// inventory can't accept the item at all.
				if (capacity > 0 || !Game1.player.couldInventoryAcceptThisItem(inventoryItem)) {
					quantity = Math.Min(quantity, capacity);
				}
			}
		}

		// A quantity of 0 or less cancels the purchase: __result is false and the original is
		// skipped.
		if (quantity <= 0) {
			__result = false;
			return false;
		}
		stockToBuy = quantity;
		return true;
	}

	/// <summary>
	/// Counts how many purchases fit in the player's first MaxItems slots. Each empty slot holds a
	/// full stack, each matching slot its remaining room, and the total is divided by the units one
	/// purchase gives. Example: max stack 999, one empty slot and one at 990 give 1,008, or 201
	/// purchases when item.Stack is 5. The long sum is clamped to int.MaxValue.
	/// </summary>
	private static int GetInventoryPurchaseCapacity(Item item) {
		long capacity = 0;
		Farmer player = Game1.player;
		int fullStack = Math.Max(1, item.maximumStackSize());
		for (int index = 0; index < Math.Min(player.MaxItems, player.Items.Count); index++) {
			Item? current = player.Items[index];
			if (current == null) {
				capacity += fullStack;
			} else if (current.canStackWith(item)) {
				capacity += Math.Max(0, current.maximumStackSize() - current.Stack);
			}
		}

		return (int)Math.Min(int.MaxValue, capacity / Math.Max(1, item.Stack));
	}
}

/// <summary>
/// Read from and written to the mod's config file; a file without BindingVersion reads as 0, which
/// the constructor migrates.
/// </summary>
internal sealed class ShopPurchaseConfig {
	public int BindingVersion { get; set; }
	/// <summary>
	/// Same key combination as DefaultHundredKey.
	/// </summary>
	public KeybindList BuyUpTo100 { get; set; } = KeybindList.Parse("LeftShift + LeftControl + LeftAlt");
}

/// <summary>The config-menu API members this mod calls, as the config-menu mod declares them.</summary>
public interface IShopPurchaseConfigMenuApi {
	void Register(IManifest mod, Action reset, Action save, bool titleScreenOnly = false);
	void AddKeybindList(IManifest mod, Func<KeybindList> getValue, Action<KeybindList> setValue, Func<string> name, Func<string>? tooltip = null, string? fieldId = null);
}
