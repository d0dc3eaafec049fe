// Stands in for the game's content data and world: made-up item, recipe, shop, fish, crop and villager data in the game's formats, and the maps of a new game.
using Microsoft.Xna.Framework;
using StardewValley.GameData.Locations;
using StardewValley.GameData.Shops;
using StardewValley.Locations;
using xTile;
using xTile.Layers;
using xTile.Tiles;

namespace StardewValley.GameData
{
    /// <summary>
    /// Holds only a few of the fields that the game's GenericSpawnItemData has. The game's class
    /// also has MaxStack and RandomItemId, which are absent here.
    /// </summary>
    public class GenericSpawnItemData
    {
        public string Id { get; set; }
        public string ItemId { get; set; }
        public string Condition { get; set; }
        public int MinStack { get; set; } = -1;
        public int Quality { get; set; } = -1;
    }
}

namespace StardewValley.GameData.Machines
{
    /// <summary>
    /// Has no members in this stub, unlike the game's MachineData, which describes a machine's
    /// output rules and other behaviour.
    /// </summary>
    public class MachineData
    {
    }
}

namespace StardewValley.GameData.Shops
{
    public class ShopOwnerData
    {
        public string Name { get; set; }
    }

    public class ShopItemData : GenericSpawnItemData
    {
        public int Price { get; set; } = -1;
        public string TradeItemId { get; set; }
        public int TradeItemAmount { get; set; } = 1;
        public int AvailableStock { get; set; } = -1;
        public bool IsRecipe { get; set; }
        public bool? ApplyProfitMargins { get; set; }
        public bool IgnoreShopPriceModifiers { get; set; }
    }

    public class ShopData
    {
        public int Currency { get; set; }
        public string ClosedMessage { get; set; }
        public List<ShopOwnerData> Owners { get; set; } = new();
        public List<ShopItemData> Items { get; set; } = new();
    }
}

namespace StardewValley.GameData.Locations
{
    public class SpawnFishData : GenericSpawnItemData
    {
        public float Chance { get; set; } = 1f;
        public string Season { get; set; }
        public int MinTime { get; set; } = 600;
        public int MaxTime { get; set; } = 2600;
        public int MinDistanceFromShore { get; set; }
    }

    /// <summary>
    /// Holds only the fish list. The game's LocationData also has other spawn and display data,
    /// such as forage, that is absent here.
    /// </summary>
    public class LocationData
    {
        public List<SpawnFishData> Fish { get; set; } = new();
    }
}

namespace StardewValley
{
    internal static class DataTables
    {
        // Item data: id -> "Name/Price/Category/Description[/tags]".
        public static readonly Dictionary<string, string> Objects = new()
        {
            ["24"] = "Parsnip/35/-75/A spring tuber.", ["60"] = "Emerald/250/-2/A precious green stone.", ["62"] = "Aquamarine/180/-2/A shimmery blue-green gem.",
            ["72"] = "Diamond/750/-2/A rare and valuable gem.", ["128"] = "Pufferfish/200/-4/Inflates when threatened.", ["129"] = "Anchovy/30/-4/A small silver fish.",
            ["130"] = "Tuna/100/-4/A large fish of the open sea.", ["131"] = "Sardine/40/-4/A common ocean fish.", ["145"] = "Sunfish/30/-4/A common river fish.",
            ["147"] = "Herring/30/-4/A common ocean fish.", ["150"] = "Red Snapper/50/-4/A popular fish with a nice red color.", ["152"] = "Seaweed/20/-20/It can be used in cooking.",
            ["168"] = "Trash/0/-20/It's junk.", ["176"] = "Egg/50/-5/A regular white chicken egg.", ["188"] = "Green Bean/40/-75/A juicy little bean.",
            ["286"] = "Cherry Bomb/50/-8/Generates a small explosion.", ["287"] = "Bomb/50/-8/Generates an explosion.", ["288"] = "Mega Bomb/100/-8/Generates a large explosion.",
            ["325"] = "Gate/4/-8/Allows you to pass through your fence.", ["334"] = "Copper Bar/60/-15/A bar of pure copper.", ["335"] = "Iron Bar/120/-15/A bar of pure iron.",
            ["336"] = "Gold Bar/250/-15/A bar of pure gold.", ["337"] = "Iridium Bar/1000/-15/A bar of pure iridium.", ["368"] = "Basic Fertilizer/2/-19/Improves soil quality a little.",
            ["369"] = "Quality Fertilizer/10/-19/Improves soil quality.", ["378"] = "Copper Ore/5/-15/A common ore.", ["380"] = "Iron Ore/10/-15/A fairly common ore.",
            ["382"] = "Coal/15/-15/A combustible rock.", ["384"] = "Gold Ore/25/-15/A precious ore.", ["386"] = "Iridium Ore/100/-15/An exotic ore.",
            ["388"] = "Wood/2/-16/A sturdy material.", ["390"] = "Stone/2/-16/A common material.", ["472"] = "Parsnip Seeds/10/-74/Plant these in the spring.",
            ["473"] = "Bean Starter/30/-74/Plant in the spring. Grows on a trellis.", ["535"] = "Geode/50/-2/Crack it open to see what's inside.", ["685"] = "Bait/1/-21/Makes fish bite faster.",
            ["701"] = "Tilapia/75/-4/A fish of warm waters.", ["709"] = "Hardwood/15/-16/A hard wood.", ["771"] = "Fiber/1/-16/Raw material from plants.",
            ["910"] = "Radioactive Bar/3000/-15/A bar of glowing metal.", ["919"] = "Deluxe Fertilizer/70/-19/Improves soil quality a lot.",
            ["Moss"] = "Moss/5/-16/A soft green growth.", ["ChallengeBait"] = "Challenge Bait/30/-21/A bait for catching several fish at once.",
            ["SeaJelly"] = "Sea Jelly/1/0/A jelly from the sea./counts_as_fish_catch",
        };

        public static readonly Dictionary<string, string> BigCraftables = new()
        {
            ["8"] = "Scarecrow/50/-9/Keeps crows away.", ["13"] = "Furnace/50/-9/Turns ore into bars.", ["62"] = "Garden Pot/50/-9/Plant crops indoors.", ["105"] = "Tapper/50/-9/Collects tree sap.",
            ["130"] = "Chest/50/-9/A place to store items.", ["154"] = "Worm Bin/50/-9/Makes bait.", ["167"] = "Deluxe Scarecrow/50/-9/Keeps crows away further.",
            ["232"] = "Stone Chest/50/-9/A place to store items.", ["264"] = "Heavy Tapper/50/-9/Collects sap twice as fast.",
            ["BigChest"] = "Big Chest/50/-9/A bigger place to store items.", ["BigStoneChest"] = "Big Stone Chest/50/-9/A bigger stone place to store items.",
            ["HeavyFurnace"] = "Heavy Furnace/50/-9/Smelts more ore at once.", ["DeluxeWormBin"] = "Deluxe Worm Bin/50/-9/Makes deluxe bait.",
        };

        // Tools: the tags are "kind upgradeLevel".
        public static readonly Dictionary<string, string> Tools = new()
        {
            ["Axe"] = "Axe/100/-99/Chops wood and bushes./axe 0", ["CopperAxe"] = "Copper Axe/2000/-99/A sharper axe./axe 1",
            ["Pan"] = "Copper Pan/500/-99/Pans ore from shimmering water./pan 0", ["SteelPan"] = "Steel Pan/5000/-99/A better pan./pan 1",
            ["BambooPole"] = "Bamboo Pole/500/-99/A simple fishing rod./rod 0", ["FiberglassRod"] = "Fiberglass Rod/1800/-99/Accepts bait./rod 2",
            ["IridiumRod"] = "Iridium Rod/7500/-99/Accepts bait and tackle./rod 3", ["Hoe"] = "Hoe/100/-99/Tills the soil./hoe 0", ["WateringCan"] = "Watering Can/100/-99/Waters the soil./can 0",
        };

        // Weapons: the tags are "weapon minDamage maxDamage".
        public static readonly Dictionary<string, string> Weapons = new()
        {
            ["0"] = "Rusty Sword/100/-98/A rusty, dull old sword./weapon 2 5", ["4"] = "Galaxy Sword/5000/-98/It's unlike anything you've ever seen./weapon 60 80",
        };

        public static readonly Dictionary<string, string> Hats = new()
        {
            ["0"] = "Cowboy Hat/500/-95/A wide-brimmed hat.", ["2"] = "Straw Hat/500/-95/Keeps the sun off.", ["4"] = "Fedora/500/-95/A stylish hat.",
            ["9"] = "Sailor's Cap/500/-95/A cap for the sea.", ["28"] = "Miner's Hat/500/-95/A hat with a lamp.",
        };

        public static readonly Dictionary<string, string> Shirts = new()
        {
            ["1000"] = "Plain Shirt/50/-100/A simple shirt.",
        };

        public static readonly Dictionary<string, string> Pants = new()
        {
            ["0"] = "Farmer Pants/50/-100/Sturdy work pants.",
        };

        // Boots: the tags are "defense immunity".
        public static readonly Dictionary<string, string> Boots = new()
        {
            ["504"] = "Sneakers/100/-97/A little flimsy./1 0", ["505"] = "Rubber Boots/200/-97/Protection from the elements./0 1",
            ["506"] = "Leather Boots/250/-97/The leather is very supple./1 1", ["513"] = "Space Boots/800/-97/An iridium sole./4 4",
        };

        public static readonly Dictionary<string, string> Furniture = new()
        {
            ["0"] = "Oak Chair/350/-24/A sturdy chair.", ["1466"] = "Budget TV/750/-24/It shows the town billboard./tv", ["1468"] = "Plasma TV/4500/-24/A big screen./tv",
        };

        // "ingredients/Home/output/big craftable?/unlock"
        public static Dictionary<string, string> CraftingRecipes() => new()
        {
            ["Chest"] = "388 50/Home/130/true/default", ["Stone Chest"] = "390 250/Home/232/true/none",
            ["Big Chest"] = "388 120 334 2/Home/BigChest/true/none", ["Big Stone Chest"] = "390 250 335 1/Home/BigStoneChest/true/none",
            ["Furnace"] = "378 20 390 25/Home/13/true/default", ["Heavy Furnace"] = "13 1 335 5/Home/HeavyFurnace/true/none",
            ["Scarecrow"] = "388 50 382 1 771 20/Home/8/true/s Farming 1", ["Deluxe Scarecrow"] = "388 50 771 40 386 1/Home/167/true/none",
            ["Tapper"] = "388 40 334 2/Home/105/true/s Foraging 3", ["Heavy Tapper"] = "709 30 337 1/Home/264/true/none",
            ["Worm Bin"] = "709 25 336 1 335 1 771 50/Home/154/true/s Fishing 4", ["Deluxe Worm Bin"] = "154 1 Moss 30/Home/DeluxeWormBin/true/none",
            ["Gate"] = "388 10/Home/325/false/default", ["Basic Fertilizer"] = "771 2 390 2/Home/368/false/s Farming 1",
        };

        private static ShopItemData Sell(string itemId, int price = -1, int stock = -1) => new() { Id = itemId, ItemId = itemId, Price = price, AvailableStock = stock };

        public static Dictionary<string, ShopData> Shops() => new()
        {
            ["SeedShop"] = new() { Owners = { new() { Name = "Pierre" } }, ClosedMessage = "There's nobody at the counter.", Items = { Sell("(O)472", 20), Sell("(O)473", 60), Sell("(O)368", 100), Sell("(O)369", 150), Sell("(O)919", 300, 20) } },
            ["Carpenter"] = new() { Owners = { new() { Name = "Robin" } }, Items = { Sell("(O)388", 10), Sell("(O)390", 20), Sell("(O)709", 100, 10) } },
            ["Dwarf"] = new() { Owners = { new() { Name = "Dwarf" } }, Items = { Sell("(O)286", 300), Sell("(O)287", 600), Sell("(O)288", 1000) } },
            ["FishShop"] = new() { Owners = { new() { Name = "Willy" } }, Items = { Sell("(O)685", 5), Sell("(T)BambooPole", 500, 1), Sell("(T)FiberglassRod", 1800, 1), Sell("(T)Pan", 2500, 1) } },
        };

        private static SpawnFishData Fish(string id, float chance, string season = null, int min = 600, int max = 2600, int depth = 0)
            => new() { Id = id, ItemId = id, Chance = chance, Season = season, MinTime = min, MaxTime = max, MinDistanceFromShore = depth };

        public static Dictionary<string, LocationData> LocationData() => new()
        {
            ["Beach"] = new() { Fish = { Fish("(O)128", 0.15f, "summer", 1200, 1600, 2), Fish("(O)130", 0.2f, null, 600, 1900, 3), Fish("(O)150", 0.3f, null, 600, 1900),
                Fish("(O)129", 0.35f), Fish("(O)131", 0.45f), Fish("(O)147", 0.45f), Fish("(O)701", 0.25f, "summer"), Fish("(O)SeaJelly", 0.05f) } },
            ["Town"] = new() { Fish = { Fish("(O)145", 0.6f) } },
            ["Farm"] = new() { Fish = { Fish("(O)145", 0.5f) } },
            ["Default"] = new() { Fish = { Fish("(O)145", 0.4f) } },
        };

        // Seed id -> "phase days/seasons/harvest item/raised/regrow days".
        public static Dictionary<string, string> Crops() => new()
        {
            ["472"] = "1 1 1 1/spring/24/false/-1", ["473"] = "1 1 1 3 4/spring/188/true/3",
        };

        public static Dictionary<string, string> AnimationDescriptions() => new()
        {
            ["dick_fish"] = "16 17 18 19",
        };

        // Name -> "home location/x/y/facing/villager".
        public static Dictionary<string, string> Characters() => new()
        {
            ["Pierre"] = "SeedShop/4/17/2", ["Willy"] = "FishShop/5/4/2", ["Robin"] = "Town/30/10/2", ["Gus"] = "Saloon/8/10/2",
            ["Clint"] = "Blacksmith/4/8/2", ["Gunther"] = "ArchaeologyHouse/4/4/2", ["Marnie"] = "AnimalShop/6/8/2", ["Harvey"] = "Hospital/3/6/2",
        };

        public static Dictionary<string, string> Schedule(string npc) => npc switch
        {
            "Pierre" => new() { ["Sun"] = "900 Town 20 20 2/2100 SeedShop 4 17 2" },
            "Willy" => new() { ["default"] = "900 Beach 8 10 2 dick_fish/1700 FishShop 5 4 2", ["Sat"] = "700 FishShop 5 4 2" },
            "Robin" => new() { ["default"] = "1000 Town 30 14 2/1600 Town 30 10 2" },
            _ => throw new Microsoft.Xna.Framework.Content.ContentLoadException($"No schedule for '{npc}'.")
        };
    }

    /// <summary>
    /// Builds the world in code from text rows, whereas the game loads its location maps from map
    /// assets through the content manager.
    /// </summary>
    internal static class World
    {
        public static readonly Point MineEntry = new(10, 3);

        // Builds a map from text rows: '.' floor, ',' sand, '#' wall, '~' water, ' ' nothing.
        public static Map BuildMap(string id, params string[] rows) => BuildMap(id, false, rows);

        public static Map BuildMap(string id, bool diggable, params string[] rows)
        {
            int width = rows.Max(r => r.Length), height = rows.Length;
            var map = new Map(id);
            var sheet = new TileSheet(id.StartsWith("UndergroundMine") ? "mine" : "outdoors");
            map.AddTileSheet(sheet);
            foreach (string layerId in new[] { "Back", "Buildings", "Front" }) map.AddLayer(new Layer(layerId, map, width, height));
            Layer back = map.GetLayer("Back"), buildings = map.GetLayer("Buildings");
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    char c = x < rows[y].Length ? rows[y][x] : ' ';
                    if (c == ' ') continue;
                    var tile = new StaticTile(back, sheet, c == '~' ? 76 : c == ',' ? 1 : 0);
                    if (c == '~') tile.Properties["Water"] = "T";
                    if (c == '.' && diggable) tile.Properties["Diggable"] = "T";
                    back.Tiles[x, y] = tile;
                    if (c == '#') buildings.Tiles[x, y] = new StaticTile(buildings, sheet, 77);
                }
            return map;
        }

        private static string[] Room(int width, int height, int doorX)
        {
            var rows = new string[height];
            rows[0] = new string('#', width);
            for (int y = 1; y < height - 1; y++) rows[y] = "#" + new string('.', width - 2) + "#";
            rows[height - 1] = new string('#', doorX) + "." + new string('#', width - doorX - 1);
            return rows;
        }

        private static string[] Outdoors(int width, int height, Func<int, int, char> at)
        {
            var rows = new string[height];
            for (int y = 0; y < height; y++)
                rows[y] = new string(Enumerable.Range(0, width).Select(x => at(x, y)).ToArray());
            return rows;
        }

        private static T With<T>(T location, params Warp[] warps) where T : GameLocation
        {
            foreach (Warp warp in warps) location.warps.Add(warp);
            return location;
        }

        private static GameLocation Interior(string name, int width, int height, int doorX, int townDoorX, int townDoorY)
            => With(new GameLocation(name, BuildMap(name, Room(width, height, doorX))), new Warp(doorX, height - 1, "Town", townDoorX, townDoorY + 1));

        public static List<GameLocation> BuildLocations()
        {
            var farmHouse = With(new FarmHouse("FarmHouse", BuildMap("FarmHouse", Room(12, 10, 5))), new Warp(5, 9, "Farm", 10, 8));
            var farm = With(new Farm("Farm", BuildMap("Farm", true, Outdoors(40, 30, (x, y) =>
                    x is >= 7 and <= 13 && y is >= 3 and <= 6 ? '#' : x is >= 25 and <= 31 && y is >= 20 and <= 25 ? '~' : (x == 0 || x == 39 || y == 0 || y == 29) && y != 15 ? '#' : '.'))),
                new Warp(10, 7, "FarmHouse", 5, 8), new Warp(39, 15, "Town", 1, 15), new Warp(0, 15, "Homestead", 28, 10));
            var homestead = With(new Farm("Homestead", BuildMap("Homestead", true, Outdoors(30, 20, (x, y) =>
                    (x == 0 || x == 29 || y == 0 || y == 19) && !(x == 29 && y == 10) ? '#' : x is >= 4 and <= 7 && y is >= 12 and <= 15 ? '~' : '.'))) { DisplayName = "Homestead" },
                new Warp(29, 10, "Farm", 1, 15));
            var town = With(new GameLocation("Town", BuildMap("Town", Outdoors(50, 40, (x, y) =>
                    (x is >= 4 and <= 12 && y is >= 4 and <= 8) || (x is >= 16 and <= 22 && y is >= 4 and <= 8) || (x is >= 26 and <= 30 && y is >= 22 and <= 25)
                    || (x is >= 34 and <= 40 && y is >= 4 and <= 8) || (x is >= 16 and <= 22 && y is >= 28 and <= 30) || (x is >= 4 and <= 10 && y is >= 28 and <= 30) ? '#'
                    : y is >= 33 and <= 35 && x >= 30 ? '~' : (x == 0 || x == 49 || y == 0 || y == 39) && !(x == 0 && y == 15) && !(x == 49 && y == 20) && !(y == 39 && x == 25) ? '#' : '.')))
                { IsOutdoors = true },
                new Warp(0, 15, "Farm", 38, 15), new Warp(25, 39, "Beach", 15, 1), new Warp(49, 20, "Desert", 1, 7));
            town.setMapTile(8, 8, 120, "Buildings", "outdoors", "LockedDoorWarp 6 24 SeedShop 900 2100");
            town.setMapTile(19, 8, 120, "Buildings", "outdoors", "LockedDoorWarp 8 20 Saloon 1200 2400");
            town.setMapTile(28, 25, 120, "Buildings", "outdoors", "LockedDoorWarp 4 14 Blacksmith 900 1600");
            town.setMapTile(37, 8, 120, "Buildings", "outdoors", "LockedDoorWarp 6 10 ArchaeologyHouse 800 1800");
            town.setMapTile(19, 30, 120, "Buildings", "outdoors", "LockedDoorWarp 6 14 AnimalShop 900 1800");
            town.setMapTile(7, 30, 120, "Buildings", "outdoors", "LockedDoorWarp 5 12 Hospital 900 1500");
            var seedShop = Interior("SeedShop", 14, 26, 6, 8, 8);
            for (int x = 1; x <= 6; x++) seedShop.setMapTile(x, 18, 77, "Buildings", "outdoors", x == 4 ? "Buy General" : null);
            var beach = With(new Beach("Beach", BuildMap("Beach", Outdoors(30, 24, (x, y) =>
                    y == 0 && x != 15 ? '#' : x is >= 18 and <= 23 && y is >= 1 and <= 3 ? '#' : y >= 12 ? '~' : ','))),
                new Warp(15, 0, "Town", 25, 38), new Warp(20, 4, "FishShop", 5, 8));
            var fishShop = With(new GameLocation("FishShop", BuildMap("FishShop", Room(12, 10, 5))), new Warp(5, 9, "Beach", 20, 5));
            fishShop.setMapTile(2, 5, 77, "Buildings", "outdoors", "Buy Fish");
            var desert = With(new GameLocation("Desert", BuildMap("Desert", Outdoors(20, 15, (x, y) => (x == 19 || y == 0 || y == 14) && !(x == 5 && y == 0) ? '#' : ','))) { IsOutdoors = true },
                new Warp(5, 0, "SkullCave", 7, 12), new Warp(0, 7, "Town", 48, 20));
            var skullCave = With(new GameLocation("SkullCave", BuildMap("SkullCave", Outdoors(16, 14, (x, y) =>
                    x == 0 || x == 15 || y <= 1 || y == 13 && x != 7 || (x, y) is (4, 10) or (10, 10) ? '#' : '.'))),
                new Warp(7, 13, "Desert", 5, 1));
            skullCave.setMapTile(7, 1, 77, "Buildings", "outdoors", "Mine 121");
            return new List<GameLocation>
            {
                farmHouse, farm, homestead, town, seedShop, beach, fishShop, desert, skullCave,
                Interior("Saloon", 16, 22, 8, 19, 8), Interior("Blacksmith", 10, 16, 4, 28, 25), Interior("ArchaeologyHouse", 14, 12, 6, 37, 8),
                Interior("AnimalShop", 14, 16, 6, 19, 30), Interior("Hospital", 10, 14, 5, 7, 30),
            };
        }

        public static void PlaceVillagers()
        {
            foreach (var (name, raw) in DataTables.Characters())
            {
                string[] f = raw.Split('/');
                GameLocation home = Game1.getLocationFromName(f[0]);
                var npc = new NPC(new AnimatedSprite("Characters/" + name, 0, 16, 32), new Vector2(int.Parse(f[1]) * 64, int.Parse(f[2]) * 64), f[0], int.Parse(f[3]), name);
                npc.currentLocation = home;
                home.characters.Add(npc);
                npc.TryLoadSchedule();
            }
        }

        // A Skull Cavern or mine floor: walls around, the ladder up beside the elevator spot, a ladder down in the far corner.
        public static Map BuildMineMap(int level)
        {
            Map map = BuildMap("UndergroundMine" + level, Room(20, 20, 10));
            Layer buildings = map.GetLayer("Buildings");
            buildings.Tiles[10, 19] = new StaticTile(buildings, map.TileSheets[0], 77);
            var up = new StaticTile(buildings, map.TileSheets[0], 115);
            up.Properties["Action"] = level > 120 ? "Warp 7 2 SkullCave" : "Warp 25 38 Town";
            buildings.Tiles[MineEntry.X, MineEntry.Y - 2] = up;
            var down = new StaticTile(buildings, map.TileSheets[0], 173);
            down.Properties["Action"] = "Mine " + (level + 1);
            buildings.Tiles[16, 16] = down;
            return map;
        }
    }
}
