// Stands in for the outside mod BillboardTV: checking a TV opens the town billboard (calendar).
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Objects;

namespace BillboardTV;

public class ModEntry : Mod
{
    public override void Entry(IModHelper helper) => helper.Events.Input.ButtonPressed += (_, e) =>
    {
        if (Context.IsPlayerFree && e.Button.IsActionButton() && TryOpen(Game1.currentLocation, e.Cursor.GrabTile))
            helper.Input.Suppress(e.Button);
    };

    public override object GetApi() => new BillboardTVApi();

    internal static bool TryOpen(GameLocation location, Vector2 tile)
    {
        if (!location.furniture.Any(furniture => furniture is TV && furniture.TileLocation == tile))
            return false;
        Game1.activeClickableMenu = new Billboard(false);
        return true;
    }
}

public class BillboardTVApi
{
    public IDictionary<string, string> GetValidationStatus()
    {
        var location = Game1.currentLocation;
        var tile = new Vector2(Game1.player.TilePoint.X, Game1.player.TilePoint.Y);
        var tv = new TV("1466", tile);
        location.furniture.Add(tv);
        bool opened, ignored;
        try
        {
            Game1.exitActiveMenu();
            opened = ModEntry.TryOpen(location, tile) && Game1.activeClickableMenu is Billboard;
            Game1.exitActiveMenu();
            ignored = !ModEntry.TryOpen(location, tile + new Vector2(0, 1)) && Game1.activeClickableMenu is null;
        }
        finally
        {
            Game1.exitActiveMenu();
            location.furniture.Remove(tv);
        }
        return new Dictionary<string, string>
        {
            ["State"] = opened && ignored ? "PASSED" : "FAILED",
            ["Message"] = $"A TV at {tile} opened the billboard: {opened}; the tile beside it did not: {ignored}."
        };
    }
}
