// Stands in for the game's locations: tile maps with warps, actions, water and passability, farms, the beach, mine floors, and terrain features.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.GameData.Locations;
using StardewValley.Locations;
using StardewValley.Tools;
using StardewValley.Menus;
using StardewValley.Mods;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using xTile;
using xTile.Layers;
using xTile.Tiles;
using Location = xTile.Dimensions.Location;

namespace StardewValley.Network
{
    /// <summary>
    /// This is a plain networked dictionary in the stub. The game's overlaid dictionary layers a
    /// local overlay of objects on top of the synced base dictionary.
    /// </summary>
    public class OverlaidDictionary : NetDictionary<Vector2, Object> { }
}

namespace StardewValley.Buildings
{
    public class Building
    {
    }
}

namespace StardewValley
{
    public class Warp
    {
        public Warp(int x, int y, string targetName, int targetX, int targetY)
        {
            X = x; Y = y; TargetName = targetName; TargetX = targetX; TargetY = targetY;
        }
        public int X { get; }
        public int Y { get; }
        public string TargetName { get; }
        public int TargetX { get; }
        public int TargetY { get; }

        // Breadth-first search over the locations' warps and doors: the list of warps to take, or null.
        public static List<Warp> FindRoute(string from, string to)
        {
            if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) return new List<Warp>();
            var previous = new Dictionary<string, (string From, Warp Warp)>(StringComparer.OrdinalIgnoreCase) { [from] = (null, null) };
            var queue = new Queue<string>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                string current = queue.Dequeue();
                GameLocation location = Game1.getLocationFromName(current);
                if (location is null) continue;
                foreach (Warp warp in location.GetNpcWarps())
                {
                    if (previous.ContainsKey(warp.TargetName)) continue;
                    previous[warp.TargetName] = (current, warp);
                    if (string.Equals(warp.TargetName, to, StringComparison.OrdinalIgnoreCase))
                    {
                        var route = new List<Warp>();
                        for (string name = warp.TargetName; previous[name].Warp is not null; name = previous[name].From) route.Insert(0, previous[name].Warp);
                        return route;
                    }
                    queue.Enqueue(warp.TargetName);
                }
            }
            return null;
        }
    }

    [Flags]
    public enum CollisionMask { None = 0, Buildings = 1, Characters = 2, Farmers = 4, Furniture = 16, Objects = 32, TerrainFeatures = 64, All = 255 }

    public class Debris
    {
        public Item item;
        public Vector2 position;
        public Debris(Item item, Vector2 position) { this.item = item; this.position = position; }
    }

    public class CharacterCollection : NetCollection<NPC>
    {
        private readonly GameLocation Owner;
        public CharacterCollection(GameLocation owner) { Owner = owner; }
        protected override void InsertItem(int index, NPC item)
        {
            base.InsertItem(index, item);
            if (item is not null) item.currentLocation = Owner;
        }
    }

    public class GameLocation
    {
        public delegate void afterQuestionBehavior(Farmer who, string whichAnswer);
        public afterQuestionBehavior afterQuestion;
        public string Name { get; set; }
        /// <summary>
        /// This always returns Name here. In the game, it returns a location's unique name when one
        /// is set, such as for building interiors, and the plain name otherwise.
        /// </summary>
        public string NameOrUniqueName => Name;
        public string DisplayName { get; set; }
        public Map Map { get; set; }
        public bool IsOutdoors { get; set; }
        public readonly NetCollection<NPC> characters;
        public readonly OverlaidDictionary objects = new();
        public OverlaidDictionary Objects => objects;
        public readonly NetDictionary<Vector2, TerrainFeature> terrainFeatures = new();
        public readonly NetCollection<LargeTerrainFeature> largeTerrainFeatures = new();
        public readonly NetCollection<Furniture> furniture = new();
        public readonly NetCollection<Warp> warps = new();
        public readonly NetPoint orePanPoint = new();
        public readonly List<Debris> debris = new();
        /// <summary>
        /// This list holds at most the local player, and only when that player is in this location.
        /// The game's farmer collection holds every farmer currently in the location, including
        /// other players in multiplayer.
        /// </summary>
        public List<Farmer> farmers => Game1.player?.currentLocation == this ? new List<Farmer> { Game1.player } : new List<Farmer>();

        public GameLocation() { characters = new CharacterCollection(this); }
        public GameLocation(string name, Map map) : this() { Name = name; DisplayName = name; Map = map; }

        public Layer Back => Map.GetLayer("Back");
        public bool isTileOnMap(Vector2 position) => isTileOnMap((int)position.X, (int)position.Y);
        public bool isTileOnMap(int x, int y) => Back?.IsValidTileLocation(x, y) == true;

        public string doesTileHaveProperty(int xTile, int yTile, string propertyName, string layerName)
        {
            Tile tile = Map.GetLayer(layerName)?.Tiles[xTile, yTile];
            if (tile is null) return null;
            if (tile.Properties.TryGetValue(propertyName, out var value)) return value;
            return tile.TileIndexProperties.TryGetValue(propertyName, out value) ? value : null;
        }

        public bool hasTileAt(Point tile, string layer) => hasTileAt(tile.X, tile.Y, layer);
        public bool hasTileAt(int x, int y, string layer) => getTileIndexAt(x, y, layer) >= 0;
        public int getTileIndexAt(Location p, string layer, string tilesheet = null) => getTileIndexAt(p.X, p.Y, layer, tilesheet);
        public int getTileIndexAt(int x, int y, string layer, string tilesheet = null)
        {
            Tile tile = Map.GetLayer(layer)?.Tiles[x, y];
            return tile is null || tilesheet is not null && tile.TileSheet.Id != tilesheet ? -1 : tile.TileIndex;
        }

        public void setMapTile(int tileX, int tileY, int index, string layer, string tileSheetId, string action = null)
        {
            Layer target = Map.GetLayer(layer);
            TileSheet sheet = Map.GetTileSheet(tileSheetId) ?? Map.TileSheets[0];
            var tile = new StaticTile(target, sheet, index);
            if (action is not null) tile.Properties["Action"] = action;
            target.Tiles[tileX, tileY] = tile;
        }


        public bool isWaterTile(int xTile, int yTile) => doesTileHaveProperty(xTile, yTile, "Water", "Back") is not null;
        public bool isOpenWater(int xTile, int yTile)
            => isWaterTile(xTile, yTile) && !hasTileAt(xTile, yTile, "Buildings") && !objects.ContainsKey(new Vector2(xTile, yTile));
        public virtual bool isTileFishable(int tileX, int tileY)
            => isWaterTile(tileX, tileY) && doesTileHaveProperty(tileX, tileY, "NoFishing", "Back") is null && !hasTileAt(tileX, tileY, "Buildings");

        // Map-only passability: a floor tile with no wall on it.
        public bool isTilePassable(Vector2 tileLocation)
        {
            int x = (int)tileLocation.X, y = (int)tileLocation.Y;
            if (!isTileOnMap(x, y) || isWaterTile(x, y) || doesTileHaveProperty(x, y, "Passable", "Back") == "F") return false;
            return !hasTileAt(x, y, "Buildings") || doesTileHaveProperty(x, y, "Passable", "Buildings") is not null;
        }

        public bool IsTileBlockedBy(Vector2 tile, CollisionMask collisionMask = CollisionMask.All, CollisionMask ignorePassables = CollisionMask.None)
        {
            if (collisionMask.HasFlag(CollisionMask.Buildings) && !isTilePassable(tile)) return true;
            if (collisionMask.HasFlag(CollisionMask.Objects) && objects.TryGetValue(tile, out Object obj) && !(ignorePassables.HasFlag(CollisionMask.Objects) && obj.isPassable())) return true;
            if (collisionMask.HasFlag(CollisionMask.TerrainFeatures))
            {
                if (terrainFeatures.TryGetValue(tile, out TerrainFeature feature) && !feature.isPassable()) return true;
                if (largeTerrainFeatures.Any(f => f.getBoundingBox().Contains((int)tile.X * 64 + 32, (int)tile.Y * 64 + 32))) return true;
            }
            if (collisionMask.HasFlag(CollisionMask.Furniture) && furniture.Any(f => f.TileLocation == tile)) return true;
            if (collisionMask.HasFlag(CollisionMask.Characters) && characters.Any(c => c.Tile == tile)) return true;
            return collisionMask.HasFlag(CollisionMask.Farmers) && farmers.Any(f => f.Tile == tile);
        }

        public bool isTileWalkableForNpc(Point tile, Character npc)
        {
            Vector2 v = new(tile.X, tile.Y);
            return isTilePassable(v) && !(objects.TryGetValue(v, out Object obj) && !obj.isPassable())
                && !(terrainFeatures.TryGetValue(v, out TerrainFeature feature) && !feature.isPassable(npc))
                && !largeTerrainFeatures.Any(f => f.getBoundingBox().Contains(tile.X * 64 + 32, tile.Y * 64 + 32));
        }

        // Whether a character's box would overlap a wall, water, an object or a blocking terrain feature.
        public virtual bool isCollidingPosition(Rectangle position, xTile.Dimensions.Rectangle viewport, bool isFarmer, int damagesFarmer, bool glider, Character character)
        {
            for (int x = position.Left / 64; x <= (position.Right - 1) / 64; x++)
                for (int y = position.Top / 64; y <= (position.Bottom - 1) / 64; y++)
                {
                    Vector2 tile = new(x, y);
                    if (!isTilePassable(tile)) return true;
                    if (objects.TryGetValue(tile, out Object obj) && !obj.isPassable()) return true;
                    if (terrainFeatures.TryGetValue(tile, out TerrainFeature feature) && !feature.isPassable(character)) return true;
                    if (furniture.Any(f => f.TileLocation == tile)) return true;
                }
            return largeTerrainFeatures.Any(f => f.getBoundingBox().Intersects(position) && !f.isPassable(character));
        }

        // Warps plus the doors (Warp / LockedDoorWarp actions) a villager may walk through.
        public IEnumerable<Warp> GetNpcWarps()
        {
            foreach (Warp warp in warps) yield return warp;
            Layer buildings = Map.GetLayer("Buildings");
            if (buildings is null) yield break;
            for (int y = 0; y < buildings.LayerHeight; y++)
                for (int x = 0; x < buildings.LayerWidth; x++)
                {
                    string action = doesTileHaveProperty(x, y, "Action", "Buildings");
                    string[] f = action?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (f is { Length: >= 4 } && f[0] is "Warp" or "LockedDoorWarp")
                        yield return new Warp(x, y, f[3], int.Parse(f[1]), int.Parse(f[2]));
                }
        }

        public Point getWarpPointTo(string location)
            => GetNpcWarps().FirstOrDefault(w => string.Equals(w.TargetName, location, StringComparison.OrdinalIgnoreCase)) is Warp warp ? new Point(warp.X, warp.Y) : Point.Zero;

        // A weapon swing: every monster whose box meets the area takes damage and is knocked back; true if any was hit.
        public bool damageMonster(Rectangle areaOfEffect, int minDamage, int maxDamage, bool isBomb, Farmer who)
        {
            bool hit = false;
            foreach (Monsters.Monster monster in characters.OfType<Monsters.Monster>().ToList())
            {
                if (!monster.GetBoundingBox().Intersects(areaOfEffect)) continue;
                Vector2 away = monster.Position - who.Position;
                monster.Position += away == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(away) * 96f;
                monster.takeDamage(Game1.random.Next(minDamage, maxDamage + 1), 0, 0, isBomb, 0, who);
                hit = true;
            }
            if (hit) playSound("hitEnemy");
            return hit;
        }

        /// <summary>
        /// The position is ignored, and the sound plays only locally through Game1.playSound. The
        /// game's version plays the sound for the players in the location, positioned at the given
        /// tile.
        /// </summary>
        public void playSound(string audioName, Vector2? position = null) => Game1.playSound(audioName);

        public virtual void resetLocalState() { }
        public virtual void UpdateWhenCurrentLocation(GameTime time) { }

        public virtual void performTenMinuteUpdate(int timeOfDay)
        {
            if (this is Beach || orePanPoint.Value != Point.Zero || Game1.currentLocation != this || Game1.random.NextDouble() > 0.05) return;
            Layer back = Back;
            for (int attempt = 0; attempt < 30; attempt++)
            {
                int x = Game1.random.Next(back.LayerWidth), y = Game1.random.Next(back.LayerHeight);
                if (isOpenWater(x, y) && FishingRod.distanceToLand(x, y, this, true) <= 1)
                {
                    orePanPoint.Value = new Point(x, y);
                    return;
                }
            }
        }

        public virtual void DayUpdate(int dayOfMonth)
        {
            debris.Clear();
            orePanPoint.Value = Point.Zero;
            foreach (TerrainFeature feature in terrainFeatures.Values.ToList()) feature.dayUpdate();
            foreach (Object obj in objects.Values.ToList()) obj.DayUpdate();
            foreach (LargeTerrainFeature feature in largeTerrainFeatures.ToList()) feature.dayUpdate();
        }

        public virtual bool checkAction(Location tileLocation, xTile.Dimensions.Rectangle viewport, Farmer who)
        {
            Vector2 tile = new(tileLocation.X, tileLocation.Y);
            foreach (NPC npc in characters.ToList())
                if ((npc.Tile == tile || npc.Tile == tile + new Vector2(0, 1)) && npc.checkAction(who, this))
                    return true;
            if (this is Farm farm)
                foreach (FarmAnimal animal in farm.Animals.Values)
                    if (animal.Tile == tile) { animal.pet(); return true; }
            if (objects.TryGetValue(tile, out Object obj) && obj.checkForAction(who)) return true;
            if (terrainFeatures.TryGetValue(tile, out TerrainFeature ground) && ground is HoeDirt { crop: { } ripe } soil && ripe.IsReadyToHarvest()
                && who.addItemToInventoryBool(ItemRegistry.Create("(O)" + ripe.indexOfHarvest.Value)))
            {
                if (ripe.regrowAfterHarvest.Value > 0) ripe.currentPhase.Value = ripe.phaseDays.Count - 1;
                else soil.crop = null;
                return true;
            }
            if (terrainFeatures.TryGetValue(tile, out TerrainFeature feature) && feature is HoeDirt dirt && who.CurrentItem is Object { Category: Object.SeedsCategory or Object.FertilizerCategory } held
                && dirt.plant(held.QualifiedItemId, held.Category == Object.FertilizerCategory))
            {
                if (--held.Stack <= 0) who.Items[who.CurrentToolIndex] = null;
                playSound("dirtyHit");
                return true;
            }
            string action = doesTileHaveProperty(tileLocation.X, tileLocation.Y, "Action", "Buildings");
            return action is not null && performAction(action.Split(' ', StringSplitOptions.RemoveEmptyEntries), who, tileLocation);
        }

        public virtual bool performAction(string[] action, Farmer who, Location tileLocation)
        {
            if (action is null || action.Length == 0 || !who.IsLocalPlayer) return false;
            switch (action[0])
            {
                case "Buy" when action.Length > 1:
                    (string shopId, Rectangle area) = action[1] switch
                    {
                        "General" => ("SeedShop", new Rectangle(3, 15, 3, 3)),
                        "Fish" => ("FishShop", new Rectangle(4, 3, 3, 2)),
                        _ => (action[1], new Rectangle(tileLocation.X - 2, tileLocation.Y - 3, 5, 4))
                    };
                    Utility.TryOpenShopMenu(shopId, this, area);
                    return true;
                case "LockedDoorWarp" when action.Length >= 6:
                    lockedDoorWarp(new Point(int.Parse(action[1]), int.Parse(action[2])), action[3], int.Parse(action[4]), int.Parse(action[5]),
                        action.Length > 6 ? action[6] : null, action.Length > 7 ? int.Parse(action[7]) : 0);
                    return true;
                case "Warp" when action.Length >= 4:
                    playSound("doorClose");
                    Game1.warpFarmer(action[3], int.Parse(action[1]), int.Parse(action[2]), who.FacingDirection);
                    return true;
                case "Mine" when action.Length >= 2:
                    Game1.enterMine(int.Parse(action[1]));
                    return true;
                case "Message" when action.Length >= 2:
                    Game1.drawObjectDialogue(string.Join(' ', action.Skip(1)).Trim('"'));
                    return true;
                default:
                    return false;
            }
        }

        // A shop door: refused outside its hours, on the general store's weekly closing day, or below the owner's friendship.
        public void lockedDoorWarp(Point tile, string locationName, int openTime, int closeTime, string npcName, int minFriendship)
        {
            string today = Game1.shortDayNameFromDayOfSeason(Game1.dayOfMonth);
            if (locationName == "SeedShop" && string.Equals(today, "Wed") && !Game1.player.HasTownKey)
            {
                Game1.drawObjectDialogue("Pierre's is closed on Wednesdays.");
                return;
            }
            if ((Game1.timeOfDay < openTime || Game1.timeOfDay >= closeTime) && !Game1.player.HasTownKey)
            {
                Game1.drawObjectDialogue($"The door is locked. Open from {Game1.getTimeOfDayString(openTime)} to {Game1.getTimeOfDayString(closeTime)}.");
                return;
            }
            if (npcName is not null && Game1.player.getFriendshipHeartLevelForNPC(npcName) < minFriendship)
            {
                Game1.drawObjectDialogue($"The door is locked. You need {minFriendship} hearts with {npcName}.");
                return;
            }
            playSound("doorClose");
            Game1.warpFarmer(locationName, tile.X, tile.Y, 0);
        }

        public Response[] createYesNoResponses() => new[] { new Response("Yes", "Yes"), new Response("No", "No") };

        public void createQuestionDialogue(string question, Response[] answerChoices, afterQuestionBehavior afterDialogueBehavior, NPC speaker = null)
        {
            afterQuestion = afterDialogueBehavior;
            Game1.activeClickableMenu = new DialogueBox(question, answerChoices) { location = this };
        }

        public virtual bool answerDialogue(Response answer)
        {
            afterQuestionBehavior callback = afterQuestion;
            afterQuestion = null;
            if (callback is null) return false;
            callback(Game1.player, answer.responseKey);
            return true;
        }

        // Picks a fish from this location's fish data for the season and time, weighted by chance (deeper water helps).
        public virtual Item getFish(float millisecondsAfterNibble, string bait, int waterDepth, Farmer who, double baitPotency, Vector2 bobberTile, string locationName = null)
        {
            var data = Game1.content.Load<Dictionary<string, LocationData>>("Data/Locations");
            if (!data.TryGetValue(locationName ?? Name, out LocationData location) && !data.TryGetValue("Default", out location))
                return ItemRegistry.Create("(O)168");
            var candidates = location.Fish.Where(f => (f.Season is null || f.Season == Game1.currentSeason)
                && Game1.timeOfDay >= f.MinTime && Game1.timeOfDay < f.MaxTime && waterDepth >= f.MinDistanceFromShore).ToList();
            foreach (SpawnFishData fish in candidates)
            {
                double chance = fish.Chance + waterDepth * 0.02 + (bait is null ? 0 : 0.05) + baitPotency * 0.01;
                if (Game1.random.NextDouble() < chance) return ItemRegistry.Create(fish.ItemId);
            }
            return ItemRegistry.Create(Game1.random.NextDouble() < 0.5 ? "(O)168" : "(O)152");
        }

        /// <summary>
        /// The stub draws no map tiles or sprites for the floor. It fills each visible tile with a
        /// flat colour: water, a Buildings tile, the ore-pan point, or plain ground. It then draws
        /// the objects, terrain features and debris over it. The game draws the map's tile layers
        /// instead.
        /// </summary>
        public virtual void draw(SpriteBatch b)
        {
            if (Game1.staminaRect is null) return;
            Layer back = Back;
            xTile.Dimensions.Rectangle v = Game1.viewport;
            for (int y = Math.Max(0, v.Y / 64); y <= Math.Min(back.LayerHeight - 1, (v.Y + v.Height) / 64); y++)
                for (int x = Math.Max(0, v.X / 64); x <= Math.Min(back.LayerWidth - 1, (v.X + v.Width) / 64); x++)
                {
                    Color color = isWaterTile(x, y) ? Color.SteelBlue : hasTileAt(x, y, "Buildings") ? Color.DimGray : Color.Tan;
                    if (orePanPoint.Value == new Point(x, y) && orePanPoint.Value != Point.Zero) color = Color.Gold;
                    b.Draw(Game1.staminaRect, new Rectangle(x * 64 - v.X, y * 64 - v.Y, 64, 64), null, color, 0f, Vector2.Zero, SpriteEffects.None, 0f);
                }
            foreach (var (tile, obj) in objects) obj.draw(b, (int)tile.X, (int)tile.Y);
            foreach (var (tile, feature) in terrainFeatures) feature.draw(b);
            foreach (LargeTerrainFeature feature in largeTerrainFeatures) feature.draw(b);
            foreach (Debris d in debris) d.item.drawInMenu(b, Game1.GlobalToLocal(Game1.viewport, d.position), 0.5f);
        }
    }

    public class Farm : GameLocation
    {
        public readonly NetDictionary<long, FarmAnimal> animals = new();
        public NetDictionary<long, FarmAnimal> Animals => animals;
        public Farm(string name, Map map) : base(name, map) { IsOutdoors = true; }
        public List<FarmAnimal> getAllFarmAnimals() => animals.Values.ToList();

        public override void DayUpdate(int dayOfMonth)
        {
            base.DayUpdate(dayOfMonth);
            foreach (FarmAnimal animal in animals.Values) animal.dayUpdate();
        }

        public override void draw(SpriteBatch b)
        {
            base.draw(b);
            foreach (FarmAnimal animal in animals.Values) animal.draw(b);
        }
    }
}

namespace StardewValley.Locations
{
    public class FarmHouse : GameLocation
    {
        public FarmHouse(string name, Map map) : base(name, map) { }
        public Point getEntryLocation() => new(5, 8);
        public Point GetPlayerBedSpot() => new(9, 3);
    }

    public class Beach : GameLocation
    {
        public Beach(string name, Map map) : base(name, map) { IsOutdoors = true; }
    }

    public class MineShaft : GameLocation
    {
        public static readonly List<MineShaft> activeMines = new();
        public static readonly Point ElevatorTile = new(6, 1);
        public int mineLevel;
        public bool elevatorLit;

        public MineShaft(int level) : base("UndergroundMine" + level, World.BuildMineMap(level))
        {
            mineLevel = level;
            DisplayName = level > 120 ? $"Skull Cavern {level - 120}" : $"Mines {level}";
        }

        public static MineShaft GetMine(string name)
        {
            MineShaft mine = activeMines.FirstOrDefault(m => m.Name == name);
            if (mine is null && int.TryParse(name["UndergroundMine".Length..], out int level))
                activeMines.Add(mine = new MineShaft(level));
            return mine;
        }

        public static void clearActiveMines() => activeMines.Clear();

        public int getMineArea(int level = -1)
        {
            if (level == -1) level = mineLevel;
            if (level > 120 && level != 77377) return 121;
            return level >= 80 ? 80 : level >= 40 ? 40 : level >= 10 ? 10 : 0;
        }

        public override void resetLocalState()
        {
            base.resetLocalState();
            Game1.addHUDMessage(new HUDMessage(DisplayName, HUDMessage.newQuest_type));
        }

        public override bool checkAction(Location tileLocation, xTile.Dimensions.Rectangle viewport, Farmer who)
        {
            // In the stub, the elevator tile only shows a line of dialogue. In the game, using the
            // mine elevator opens the elevator menu so the player can pick a floor.
            if (getTileIndexAt(tileLocation, "Buildings", "mine") == 112 && getMineArea() != 121)
            {
                Game1.drawObjectDialogue("The elevator hums quietly.");
                return true;
            }
            return base.checkAction(tileLocation, viewport, who);
        }

        // Places the elevator door in the wall beside the entry ladder.
        protected void prepareElevator() => setMapTile(ElevatorTile.X, ElevatorTile.Y, 112, "Buildings", "mine");

        // Lights the elevator: a lamp tile above the door.
        protected void setElevatorLit()
        {
            setMapTile(ElevatorTile.X, ElevatorTile.Y - 1, 48, "Front", "mine");
            elevatorLit = true;
        }
    }
}

namespace StardewValley.TerrainFeatures
{
    public abstract class TerrainFeature
    {
        public GameLocation Location { get; set; }
        public Vector2 Tile { get; set; }
        public virtual bool isPassable(Character c = null) => true;
        public virtual bool performToolAction(Tool t, int damage, Vector2 tileLocation) => false;
        public virtual void dayUpdate() { }
        public virtual Rectangle getBoundingBox() => new((int)Tile.X * 64, (int)Tile.Y * 64, 64, 64);
        public virtual void draw(SpriteBatch spriteBatch)
        {
            if (Game1.staminaRect is null) return;
            Rectangle box = getBoundingBox();
            box.Offset(-Game1.viewport.X, -Game1.viewport.Y);
            spriteBatch.Draw(Game1.staminaRect, box, null, DrawColor, 0f, Vector2.Zero, SpriteEffects.None, (box.Bottom + Game1.viewport.Y) / 10000f);
        }
        protected virtual Color DrawColor => Color.SaddleBrown;
    }

    public abstract class LargeTerrainFeature : TerrainFeature { }

    public class Bush : LargeTerrainFeature
    {
        public const int mediumBush = 1, largeBush = 2, greenTeaBush = 3, walnutBush = 4;
        public readonly NetInt size = new();
        public readonly NetInt datePlanted = new();
        public float health;

        public Bush(Vector2 tileLocation, int size, GameLocation location, int datePlantedOverride = -1)
        {
            Tile = tileLocation; Location = location; this.size.Value = size;
            datePlanted.Value = datePlantedOverride == -1 ? Game1.Date.TotalDays : datePlantedOverride;
            health = 1 + size;
        }

        // Only planted tea bushes and bushes on a farm give way to an axe.
        public bool isDestroyable() => size.Value == greenTeaBush || size.Value != walnutBush && Location is Farm;

        public override bool isPassable(Character c = null) => false;
        public override Rectangle getBoundingBox() => new((int)Tile.X * 64, (int)Tile.Y * 64, size.Value switch { mediumBush => 128, largeBush => 192, _ => 64 }, 64);

        public override bool performToolAction(Tool t, int damage, Vector2 tileLocation)
        {
            Location?.playSound("leafrustle");
            if (t is not Tools.Axe || !isDestroyable()) return false;
            health -= 1 + t.UpgradeLevel;
            if (health > 0) return false;
            Location?.playSound("treethud");
            if (Location is not null)
                Game1.createItemDebris(ItemRegistry.Create("(O)388", 1 + size.Value), Tile * 64f, 2, Location);
            return true;
        }

        protected override Color DrawColor => Color.ForestGreen;
    }

    public class Crop
    {
        public readonly NetBool raisedSeeds = new();
        public readonly NetString netSeedIndex = new();
        public readonly NetString indexOfHarvest = new();
        public readonly NetInt currentPhase = new();
        public readonly NetInt dayOfCurrentPhase = new();
        public readonly NetBool fullyGrown = new();
        public readonly NetBool dead = new();
        public readonly List<int> phaseDays = new();
        public readonly NetInt regrowAfterHarvest = new(-1);
        public GameLocation currentLocation;
        public Vector2 tilePosition;

        public Crop() { }

        // Data/Crops: seed id -> "phase days/seasons/harvest item/raised/regrow days".
        public Crop(string seedId, int tileX, int tileY, GameLocation location)
        {
            netSeedIndex.Value = seedId;
            tilePosition = new Vector2(tileX, tileY);
            currentLocation = location;
            // Crop data here is a slash-separated string per seed. The seasons field is read past
            // and never checked, so crops never die out of season. The game loads crop data models
            // for Data/Crops and kills crops that are out of season.
            var data = Game1.content.Load<Dictionary<string, string>>("Data/Crops");
            if (!data.TryGetValue(seedId, out string raw)) { dead.Value = true; return; }
            string[] f = raw.Split('/');
            phaseDays.AddRange(f[0].Split(' ').Select(int.Parse));
            indexOfHarvest.Value = f[2];
            raisedSeeds.Value = f[3] == "true";
            regrowAfterHarvest.Value = int.Parse(f[4]);
        }

        public bool IsReadyToHarvest() => !dead.Value && phaseDays.Count > 0 && currentPhase.Value >= phaseDays.Count;

        public void newDay(int state)
        {
            if (dead.Value || state != HoeDirt.watered || IsReadyToHarvest()) return;
            if (++dayOfCurrentPhase.Value < phaseDays[currentPhase.Value]) return;
            dayOfCurrentPhase.Value = 0;
            currentPhase.Value++;
            fullyGrown.Value = IsReadyToHarvest();
        }
    }

    public class HoeDirt : TerrainFeature
    {
        public const int dry = 0, watered = 1;
        public readonly NetInt state = new();
        public readonly NetString fertilizer = new();
        public readonly NetRef<Crop> netCrop = new();
        public Crop crop { get => netCrop.Value; set => netCrop.Value = value; }

        public HoeDirt(int startingState, Crop crop) { state.Value = startingState; this.crop = crop; }

        // A crop grown on raised seeds (a trellis) blocks the way.
        public override bool isPassable(Character c = null) => crop is null || !crop.raisedSeeds.Value;

        public bool plant(string itemId, bool isFertilizer)
        {
            string qualified = ItemRegistry.QualifyItemId(itemId) ?? itemId;
            if (isFertilizer)
            {
                if (fertilizer.Value is not null) return false;
                fertilizer.Value = qualified;
                return true;
            }
            if (crop is not null) return false;
            crop = new Crop(qualified.Replace("(O)", ""), (int)Tile.X, (int)Tile.Y, Location);
            return !crop.dead.Value;
        }

        public override void dayUpdate()
        {
            crop?.newDay(state.Value);
            // Soil always dries overnight here. In the game, the dirt can stay watered, for
            // example on rainy days or with water-retaining fertilizer.
            state.Value = dry;
        }

        protected override Color DrawColor => crop is null ? Color.SaddleBrown : Color.OliveDrab;
    }
}
