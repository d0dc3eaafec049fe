using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewValley;

namespace LorvoTix
{
    public sealed partial class ValidationApi
    {
        /// <summary>
        /// Records the Wednesday/Sunday shop contract: the Wednesday patch is this mod's, a
        /// Wednesday inside the door's hours lets the player into the shop, the Town door opens at
        /// 900, Pierre's Sunday schedule keeps him away from the shop, and placed as it has him his
        /// counter is closed. Each check puts back the date, time and places it changed.
        /// </summary>
        private void ValidatePierresGeneralStore()
        {
            GameLocation town = Game1.getLocationFromName("Town");
            GameLocation seedShop = Game1.getLocationFromName("SeedShop");
            Game1.content.Load<Dictionary<string, string>>("Characters/schedules/Pierre").TryGetValue("Sun", out string? sunday);
            Gameplay["PierreWednesdayPatch"] = PierreStoreHours.HasOwnedPatch;
            Gameplay["PierreTownDoorOpensAtNine"] = HasNineAmSeedShopDoor(town);
            Gameplay["PierreSundayAwayFromShop"] = sunday is not null && !HasSeedShopStopDuringSundayAwayHours(sunday);
            // Spring 3 is a Wednesday and spring 7 a Sunday; noon is inside the door's hours.
            Gameplay["PierreWednesdayDoorOpen"] = AtDate(3, 1200, () => EntersSeedShop(town, seedShop));
            Gameplay["PierreSundayCounterClosed"] = sunday is not null && AtDate(7, 1200, () => IsCounterClosedWherePierreIs(sunday, seedShop));
        }

        private static bool AtDate(int dayOfMonth, int time, Func<bool> check)
        {
            int day = Game1.dayOfMonth, timeOfDay = Game1.timeOfDay;
            GameLocation location = Game1.player.currentLocation;
            Point tile = Game1.player.TilePoint;
            int facing = Game1.player.FacingDirection;
            try
            {
                Game1.dayOfMonth = dayOfMonth;
                Game1.timeOfDay = time;
                return check();
            }
            finally
            {
                Game1.exitActiveMenu();
                Game1.dayOfMonth = day;
                Game1.timeOfDay = timeOfDay;
                if (Game1.player.currentLocation != location)
                    Game1.warpFarmer(location.NameOrUniqueName, tile.X, tile.Y, facing);
            }
        }

        private static bool EntersSeedShop(GameLocation town, GameLocation seedShop)
        {
            if (Game1.player.currentLocation != town)
                Game1.warpFarmer(town.NameOrUniqueName, 0, 0, 2);
            int width = town.Map.Layers[0].LayerWidth, height = town.Map.Layers[0].LayerHeight;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    string action = town.doesTileHaveProperty(x, y, "Action", "Buildings");
                    if (action?.StartsWith("LockedDoorWarp", StringComparison.Ordinal) == true && action.Contains(" SeedShop ", StringComparison.Ordinal))
                    {
                        town.performAction(action.Split(' ', StringSplitOptions.RemoveEmptyEntries), Game1.player, new xTile.Dimensions.Location(x, y));
                        return Game1.player.currentLocation == seedShop;
                    }
                }
            return false;
        }

        /// <summary>
        /// Places Pierre at the last stop his schedule has started by now, then tries the counter,
        /// and puts him back where he was.
        /// </summary>
        private static bool IsCounterClosedWherePierreIs(string schedule, GameLocation seedShop)
        {
            NPC pierre = Game1.getCharacterFromName("Pierre") ?? throw new InvalidOperationException("Pierre wasn't available for the shop validation.");
            string[]? stop = schedule.Split('/')
                .Select(entry => entry.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .LastOrDefault(parts => parts.Length >= 4 && int.TryParse(parts[0], out int start) && start <= Game1.timeOfDay);
            if (stop is null)
                return false;
            GameLocation home = pierre.currentLocation;
            Vector2 tile = pierre.Tile;
            Game1.warpCharacter(pierre, stop[1], new Vector2(int.Parse(stop[2]), int.Parse(stop[3])));
            try
            {
                return IsPierresCounterClosed(seedShop);
            }
            finally
            {
                Game1.warpCharacter(pierre, home.NameOrUniqueName, tile);
            }
        }
    }
}
