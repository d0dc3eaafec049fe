/*
 * Removes the game's Wednesday closure check from GameLocation.lockedDoorWarp by rewriting its IL
 * with a Harmony transpiler. The constructor resolves the six-parameter overload and installs the
 * transpiler at once. The transpiler swaps the one string comparison against "Wed" for a call to
 * ShouldApplyVanillaWeeklyClosure. HasOwnedPatch later reports whether a transpiler under this
 * Harmony id is on that method.
 */
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using StardewValley;

namespace LorvoTix;

internal sealed class PierreStoreHours {
	private readonly Harmony Harmony;
	private readonly MethodInfo Target;

	internal bool HasOwnedPatch {
		get {
			Patches info = Harmony.GetPatchInfo(Target);
			return info != null
				&& info.Transpilers.Any(patch => patch.owner == Harmony.Id);
		}
	}

	internal PierreStoreHours(Harmony harmony) {
		Harmony = harmony;
		Target = AccessTools.Method(
			typeof(GameLocation),
			"lockedDoorWarp",
			new[] { typeof(Microsoft.Xna.Framework.Point), typeof(string), typeof(int), typeof(int), typeof(string), typeof(int) }
		);
		harmony.Patch(
			Target,
			transpiler: new HarmonyMethod(typeof(PierreStoreHours), nameof(RemoveVanillaWednesdayClosure))
		);
	}

	private static IEnumerable<CodeInstruction> RemoveVanillaWednesdayClosure(IEnumerable<CodeInstruction> instructions) {
		List<CodeInstruction> code = instructions.ToList();
		MethodInfo replacement = AccessTools.Method(
			typeof(PierreStoreHours),
			nameof(ShouldApplyVanillaWeeklyClosure)
		);
		int replaced = 0;
		// Stops one short of the end so code[i + 1] is always in range. A match is the "Wed"
		// literal followed directly by a string Equals call, and the replacement takes the same
		// two strings already on the stack.
		for (int i = 0; i < code.Count - 1; i++) {
			if (
				code[i].opcode == OpCodes.Ldstr
				&& string.Equals(code[i].operand as string, "Wed", StringComparison.Ordinal)
				&& code[i + 1].operand is MethodInfo { DeclaringType: Type type, Name: "Equals" }
				&& type == typeof(string)
			) {
				CodeInstruction replacementCall = new(OpCodes.Call, replacement);
				// Labels and exception blocks move to the new instruction so branches that
				// targeted the old call still land on it.
				replacementCall.labels.AddRange(code[i + 1].labels);
				replacementCall.blocks.AddRange(code[i + 1].blocks);
				code[i + 1] = replacementCall;
				replaced++;
			}
		}
		// Any count other than exactly one throws, so the patch fails instead of rewriting an
		// unexpected method body.
		if (replaced != 1) {
			throw new InvalidOperationException(
				$"Expected one vanilla Pierre Wednesday-door check, found {replaced}."
			);
		}
		return code;
	}

	/// <summary>
	/// Compares the two days ordinally, except that a closure day of "Wed" always yields false.
	/// From the patched method it is only passed "Wed", so the Wednesday branch never fires.
	/// </summary>
	internal static bool ShouldApplyVanillaWeeklyClosure(string actualDay, string vanillaClosureDay) {
		return !string.Equals(vanillaClosureDay, "Wed", StringComparison.Ordinal)
			&& string.Equals(actualDay, vanillaClosureDay, StringComparison.Ordinal);
	}
}
