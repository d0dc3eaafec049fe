// Stands in for the outside mod DestroyableBushes: every bush can be destroyed with an axe.
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.TerrainFeatures;

namespace DestroyableBushes;

public class ModEntry : Mod
{
    private string HarmonyId;

    public override void Entry(IModHelper helper)
    {
        HarmonyId = ModManifest.UniqueID + "/DestroyableBushes";
        new Harmony(HarmonyId).Patch(AccessTools.Method(typeof(Bush), nameof(Bush.isDestroyable)),
            postfix: new HarmonyMethod(typeof(ModEntry), nameof(AfterIsDestroyable)));
    }

    public override object GetApi() => new DestroyableBushesApi(HarmonyId);

    private static void AfterIsDestroyable(ref bool __result) => __result = true;
}

public class DestroyableBushesApi
{
    private readonly string HarmonyId;
    internal DestroyableBushesApi(string harmonyId) => HarmonyId = harmonyId;

    // The rule lives in the game code every player runs (the patch), so it holds for the host and
    // each farmhand alike: the patch must be this module's and bushes of every size must give way.
    public bool ValidateMultiplayerPolicy()
    {
        var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Bush), nameof(Bush.isDestroyable)));
        bool owned = info is not null && info.Postfixes.Any(patch => patch.owner == HarmonyId);
        return owned && Enumerable.Range(0, 4).All(size => new Bush(Vector2.Zero, size, Game1.currentLocation, -1).isDestroyable());
    }
}
