/*
 * Holds fixed ingredient fields for seven named recipes. Apply writes them into a recipe table,
 * and HasExpectedRecipes checks whether a table already carries them.
 */
#nullable disable
namespace LorvoTix;

/// <summary>Replaces the ingredient lists of selected crafting recipes, keeping each recipe's remaining fields.</summary>
internal static class CraftingRecipePolicy {
	/// <summary>
	/// Keys match exactly by case, and each value is the whole field placed before the first '/'.
	/// </summary>
	static readonly IReadOnlyDictionary<string, string> IngredientPrefixes = new Dictionary<string, string>(StringComparer.Ordinal) {
		["Big Chest"] = "(BC)130 1 388 70 334 2",
		["Big Stone Chest"] = "(BC)232 1 390 200",
		["Heavy Furnace"] = "(BC)13 2 335 3",
		["Deluxe Scarecrow"] = "(BC)8 1 771 20 386 1",
		["Heavy Tapper"] = "(BC)105 1 709 30 910 1",
		["Worm Bin"] = "388 15 336 1 335 1 771 50",
		["Deluxe Worm Bin"] = "(BC)154 1 Moss 10 709 20"
	};
	public static IReadOnlyDictionary<string, string> ExpectedIngredientPrefixes => IngredientPrefixes;

	/// <summary>
	/// Throws on a missing recipe or a value without '/'. Entries already replaced in the loop stay
	/// replaced when it throws.
	/// </summary>
	public static void Apply (IDictionary<string, string> recipes) {
		foreach (var (name, ingredients) in IngredientPrefixes) {
			if (!recipes.TryGetValue(name, out string value))
				throw new InvalidOperationException($"The required crafting recipe '{name}' is missing.");
			int suffix = value.IndexOf('/');
			if (suffix < 0)
				throw new InvalidOperationException($"The crafting recipe '{name}' has no recipe suffix.");
			recipes[name] = ingredients + value[suffix..];
		}
	}

	/// <summary>
	/// True only when every name is present and its value starts with the expected ingredients
	/// followed by '/', which holds after Apply.
	/// </summary>
	public static bool HasExpectedRecipes (IReadOnlyDictionary<string, string> recipes) =>
		IngredientPrefixes.All(pair => recipes.TryGetValue(pair.Key, out string value) && value.StartsWith(pair.Value + "/", StringComparison.Ordinal));
}
