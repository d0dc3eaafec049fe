// Stands in for the outside mod GardenPotOptions: garden pots water their soil every morning.
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;

namespace GardenPotOptions;

public class ModEntry : Mod
{
    public override void Entry(IModHelper helper) => helper.Events.GameLoop.DayStarted += (_, _) => WaterPots();
    public override object GetApi() => new GardenPotOptionsApi();

    internal static int WaterPots()
    {
        var pots = Game1.locations.SelectMany(location => location.Objects.Values.OfType<IndoorPot>()).ToList();
        foreach (var pot in pots)
            pot.hoeDirt.Value.state.Value = HoeDirt.watered;
        return pots.Count;
    }
}

public class GardenPotOptionsApi
{
    public IDictionary<string, string> GetValidationStatus()
    {
        var location = Game1.currentLocation;
        var p = Game1.player.TilePoint;
        var tile = Enumerable.Range(1, 20).Select(d => new Vector2(p.X, p.Y + d)).First(candidate => !location.Objects.ContainsKey(candidate));
        var pot = new IndoorPot(tile);
        pot.hoeDirt.Value.state.Value = HoeDirt.dry;
        location.Objects[tile] = pot;
        int watered;
        bool wet;
        try
        {
            watered = ModEntry.WaterPots();
            wet = pot.hoeDirt.Value.state.Value == HoeDirt.watered;
        }
        finally
        {
            location.Objects.Remove(tile);
        }
        return new Dictionary<string, string>
        {
            ["State"] = wet ? "PASSED" : "FAILED",
            ["Message"] = $"A dry pot at {tile} in {location.NameOrUniqueName} was watered by the morning rule: {wet} ({watered} pots watered)."
        };
    }
}
