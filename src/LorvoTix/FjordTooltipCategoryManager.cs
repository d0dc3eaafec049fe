/*
 * Replaces the category text in item hover tooltips with names from an embedded catalog. The
 * constructor patches one drawHoverText overload with a transpiler that redirects its
 * category-name call to GetDisplayedCategoryName. The catalog and both method handles are resolved
 * once, at type initialization.
 */
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using StardewValley;
using StardewValley.Menus;
using DalroVel.Items;

namespace LorvoTix;

internal sealed class FjordTooltipCategoryManager
{
    private static readonly FjordCategoryCatalog Catalog = FjordCategoryCatalog.LoadEmbedded(typeof(FjordTooltipCategoryManager).Assembly);
    private static readonly MethodInfo NativeCategoryName = AccessTools.Method(typeof(Item), nameof(Item.getCategoryName))!;
    private static readonly MethodInfo DisplayCategoryName = AccessTools.Method(typeof(FjordTooltipCategoryManager), nameof(GetDisplayedCategoryName))!;

    internal FjordTooltipCategoryManager(HarmonyLib.Harmony harmony)
    {
        // Single throws unless exactly one public static overload has this name and a
        // StringBuilder second parameter.
        MethodInfo target = typeof(IClickableMenu).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(method => method.Name == nameof(IClickableMenu.drawHoverText)
                && method.GetParameters() is { Length: > 1 } parameters
                && parameters[1].ParameterType == typeof(System.Text.StringBuilder));
        harmony.Patch(target,
            transpiler: new(typeof(FjordTooltipCategoryManager), nameof(ReplaceTooltipCategoryName)));
    }

    /// <summary>
    /// When the catalog has no key for the item, the game's own category name is used; a null item
    /// gives an empty string.
    /// </summary>
    internal static string GetDisplayedCategoryName(Item? item)
        => item is not null && Catalog.TryGetCategoryKey(item.QualifiedItemId, out string categoryKey)
            ? Catalog.GetCategory(categoryKey).Name
            : item?.getCategoryName() ?? "";

    private static IEnumerable<CodeInstruction> ReplaceTooltipCategoryName(IEnumerable<CodeInstruction> instructions)
    {
        int replacements = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(NativeCategoryName))
            {
                // A static call whose only parameter is the Item consumes the same instance the
                // original virtual call used, so the stack stays balanced.
                instruction.opcode = OpCodes.Call;
                instruction.operand = DisplayCategoryName;
                replacements++;
            }
            yield return instruction;
        }

        // Any count other than one throws, so the patch fails at load rather than silently drawing
        // unchanged or doubled text.
        if (replacements != 1)
            throw new InvalidOperationException($"Expected one item-tooltip category call, found {replacements}.");
    }
}
