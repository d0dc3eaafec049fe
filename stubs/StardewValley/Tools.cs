// Stands in for the game's tools: axe, hoe, watering can, sword, panning pan and fishing rod with their use animations, bites, catches and treasure.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Enchantments;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Menus;
using StardewValley.TerrainFeatures;

namespace StardewValley
{
    public abstract class Tool : Item
    {
        public readonly List<BaseEnchantment> enchantments = new();
        public int UpgradeLevel { get; set; }
        public override string TypeDefinitionId => "(T)";
        public override int maximumStackSize() => 1;
        public override int sellToStorePrice(long specificPlayerID = -1) => Price / 2;
        public bool hasEnchantmentOfType<T>() where T : BaseEnchantment => enchantments.Any(e => e is T);

        protected Tool(string itemId)
        {
            Init(ItemRegistry.GetDataOrErrorItem("(T)" + itemId));
            Category = -99;
            string[] tags = GetItemData().ContextTags;
            UpgradeLevel = tags.Length > 1 && int.TryParse(tags[1], out int level) ? level : 0;
        }

        public static Item Create(ParsedItemData data)
        {
            string kind = data.ContextTags.FirstOrDefault() ?? "";
            return kind switch
            {
                "axe" => new Tools.Axe(data.ItemId),
                "pan" => new Tools.Pan(data.ItemId),
                "rod" => new Tools.FishingRod(data.ItemId),
                "weapon" => new Tools.MeleeWeapon(data.ItemId),
                "hoe" => new Tools.Hoe(data.ItemId),
                "can" => new Tools.WateringCan(data.ItemId),
                _ => new Tools.GenericTool(data.ItemId)
            };
        }

        // A swing: the farmer is busy for the animation and the tool acts on the tile in front at its end.
        public virtual bool beginUsing(GameLocation location, int x, int y, Farmer who)
        {
            who.UsingTool = true;
            who.CanMove = false;
            who.FarmerSprite.animateOnce(new[]
            {
                new FarmerSprite.AnimationFrame(who.FacingDirection * 8, 100, false, false),
                new FarmerSprite.AnimationFrame(who.FacingDirection * 8 + 1, 100, false, false),
                new FarmerSprite.AnimationFrame(who.FacingDirection * 8 + 2, 150, false, false, Farmer.useTool, behaviorAtEndOfFrame: true)
            });
            return true;
        }

        /// <summary>
        /// Every use costs a flat 2 stamina, floored at zero, whatever the power or skill; in the
        /// game each tool sets its own cost, which rises with power and falls with the matching
        /// skill level.
        /// </summary>
        public virtual void DoFunction(GameLocation location, int x, int y, int power, Farmer who) => who.Stamina = Math.Max(0, who.Stamina - 2);
        public virtual void tickUpdate(GameTime time, Farmer who) { }
    }
}

namespace StardewValley.Tools
{
    public class GenericTool : Tool
    {
        public GenericTool(string itemId) : base(itemId) { }
    }

    public class MeleeWeapon : Tool
    {
        public int minDamage, maxDamage;
        public MeleeWeapon(string itemId) : base(itemId)
        {
            Init(ItemRegistry.GetDataOrErrorItem("(W)" + itemId));
            Category = -98;
            string[] tags = GetItemData().ContextTags;
            minDamage = tags.Length > 2 ? int.Parse(tags[1]) : 2;
            maxDamage = tags.Length > 2 ? int.Parse(tags[2]) : 5;
        }
        public override string TypeDefinitionId => "(W)";
        public override string getCategoryName() => "Weapon";

        // Hits every monster in the tile in front of the farmer.
        public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
            => location.damageMonster(new Rectangle(x - 48, y - 48, 96, 96), minDamage, maxDamage, false, who);
    }

    public class Hoe : Tool
    {
        public Hoe() : this("Hoe") { }
        public Hoe(string itemId) : base(itemId) { }

        // Tills diggable open ground into soil.
        public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
        {
            base.DoFunction(location, x, y, power, who);
            // Only the one tile in front is tilled, whatever the power; the game's hoe tills a
            // larger area when charged.
            Vector2 tile = new(x / 64, y / 64);
            if (location.doesTileHaveProperty((int)tile.X, (int)tile.Y, "Diggable", "Back") is null || location.IsTileBlockedBy(tile)) return;
            location.terrainFeatures[tile] = new HoeDirt(HoeDirt.dry, (Crop)null) { Location = location, Tile = tile };
            location.playSound("hoeHit");
        }
    }

    public class WateringCan : Tool
    {
        public WateringCan() : this("WateringCan") { }
        public WateringCan(string itemId) : base(itemId) { }

        public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
        {
            base.DoFunction(location, x, y, power, who);
            // No water supply is tracked or spent and power is ignored, so one tile is watered on
            // every use; the game's can holds limited water, must be refilled, and waters more
            // tiles when charged.
            if (location.terrainFeatures.TryGetValue(new Vector2(x / 64, y / 64), out TerrainFeature feature) && feature is HoeDirt dirt)
                dirt.state.Value = HoeDirt.watered;
            location.playSound("wateringCan");
        }
    }

    public class Axe : Tool
    {
        public Axe() : this("Axe") { }
        public Axe(string itemId) : base(itemId) { }

        public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
        {
            base.DoFunction(location, x, y, power, who);
            Vector2 tile = new(x / 64, y / 64);
            if (location.terrainFeatures.TryGetValue(tile, out TerrainFeature feature) && feature.performToolAction(this, 0, tile))
                location.terrainFeatures.Remove(tile);
            LargeTerrainFeature large = location.largeTerrainFeatures.FirstOrDefault(f => f.getBoundingBox().Contains(x, y));
            if (large is not null && large.performToolAction(this, 0, tile))
                location.largeTerrainFeatures.Remove(large);
        }
    }

    public class Pan : Tool
    {
        public Pan() : this("Pan") { }
        public Pan(string itemId) : base(itemId) { }

        public static void playSlosh(Farmer who) => who.currentLocation?.playSound("slosh");

        public override bool beginUsing(GameLocation location, int x, int y, Farmer who)
        {
            who.UsingTool = true;
            who.CanMove = false;
            who.faceDirection(2);
            var frames = new FarmerSprite.AnimationFrame[5];
            for (int index = 0; index < 4; index++)
                frames[index] = new FarmerSprite.AnimationFrame(123 + index % 2, 150, secondaryArm: false, flip: false, index % 2 == 0 ? playSlosh : null);
            frames[4] = new FarmerSprite.AnimationFrame(123, 500, secondaryArm: false, flip: false, Farmer.useTool, behaviorAtEndOfFrame: true);
            who.FarmerSprite.animateOnce(frames);
            return true;
        }

        // Pans the location's ore spot when the farmer is close enough, then clears it.
        public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
        {
            base.DoFunction(location, x, y, power, who);
            Point spot = location.orePanPoint.Value;
            int reach = hasEnchantmentOfType<ReachingToolEnchantment>() ? 5 : 4;
            if (spot == Point.Zero || Vector2.Distance(who.Tile, new Vector2(spot.X, spot.Y)) > reach)
                return;
            location.orePanPoint.Value = Point.Zero;
            location.playSound("coin");
            who.addItemsByMenuIfNecessary(getPanItems(location, who));
        }

        public List<Item> getPanItems(GameLocation location, Farmer who)
        {
            Random r = Utility.CreateDaySaveRandom(location.Name.Length, Game1.timeOfDay, who.UniqueMultiplayerID % 1000);
            var items = new List<Item> { ItemRegistry.Create("(O)378", r.Next(3, 8) + UpgradeLevel) };
            double roll = r.NextDouble() - UpgradeLevel * 0.05;
            if (roll < 0.05) items.Add(ItemRegistry.Create("(O)386", r.Next(1, 3)));
            else if (roll < 0.25) items.Add(ItemRegistry.Create("(O)384", r.Next(2, 5)));
            else if (roll < 0.55) items.Add(ItemRegistry.Create("(O)380", r.Next(2, 6)));
            if (r.NextDouble() < 0.5) items.Add(ItemRegistry.Create("(O)382", r.Next(1, 4)));
            return items;
        }
    }

    public class FishingRod : Tool
    {
        public bool isFishing, isNibbling, isReeling, fishCaught, treasureCaught, showingTreasure;
        public string whichFish;
        public int fishSize, fishQuality, numberOfFishCaught = 1, clearWaterDistance;
        public float timeUntilFishingBite = -1f, timeUntilFishingNibbleDone = -1f, fishingBiteAccumulator, fishingNibbleAccumulator;
        public Vector2 bobber;
        public bool isFirstCast = true;

        public FishingRod(string itemId) : base(itemId) { }

        public bool inUse() => isFishing || isNibbling || isReeling || fishCaught || showingTreasure;

        public static int distanceToLand(int tileX, int tileY, GameLocation location, bool landMustBeAdjacentToWalkableTile = false)
        {
            for (int radius = 1; radius <= 6; radius++)
                for (int y = tileY - radius; y <= tileY + radius; y++)
                    for (int x = tileX - radius; x <= tileX + radius; x++)
                    {
                        if (Math.Max(Math.Abs(x - tileX), Math.Abs(y - tileY)) != radius || !location.isTileOnMap(x, y) || location.isWaterTile(x, y)) continue;
                        if (!landMustBeAdjacentToWalkableTile || location.isTilePassable(new Vector2(x, y))) return radius - 1;
                    }
            return 5;
        }

        // Casts straight ahead as far as the fishing level allows, falling back to the nearest fishable tile on that line.
        public override bool beginUsing(GameLocation location, int x, int y, Farmer who)
        {
            if (inUse()) return true;
            int level = who.FishingLevel;
            int reach = (level >= 15 ? 4 : level >= 8 ? 3 : level >= 4 ? 2 : level >= 1 ? 1 : 0) + (who.FacingDirection is 1 or 3 ? 4 : 3);
            Point d = who.FacingDirection switch { 0 => new(0, -1), 1 => new(1, 0), 3 => new(-1, 0), _ => new(0, 1) };
            Point tile = Point.Zero;
            bool found = false;
            // The cast goes out at once at the longest fishable distance; in the game the farmer
            // holds the button to fill a power bar, and the cast distance follows it.
            for (int distance = reach; distance >= 1 && !found; distance--)
            {
                tile = new Point(who.TilePoint.X + d.X * distance, who.TilePoint.Y + d.Y * distance);
                found = location.isTileFishable(tile.X, tile.Y);
            }
            if (!found)
            {
                Game1.addHUDMessage(new HUDMessage("You can't fish here.", HUDMessage.error_type));
                return false;
            }
            who.UsingTool = true;
            who.CanMove = false;
            isFishing = true;
            bobber = new Vector2(tile.X * 64 + 32, tile.Y * 64 + 32);
            clearWaterDistance = distanceToLand(tile.X, tile.Y, location);
            int maxRoll = Math.Max(700, 30000 - 250 * level);
            timeUntilFishingBite = Game1.random.Next(600, maxRoll) * (isFirstCast ? 0.75f : 1f);
            isFirstCast = false;
            fishingBiteAccumulator = 0;
            location.playSound("cast");
            return true;
        }

        public override void tickUpdate(GameTime time, Farmer who)
        {
            float ms = (float)time.ElapsedGameTime.TotalMilliseconds;
            if (!isFishing || isReeling || fishCaught) return;
            if (isNibbling)
            {
                fishingNibbleAccumulator += ms;
                if (fishingNibbleAccumulator >= timeUntilFishingNibbleDone)
                {
                    isNibbling = false;
                    fishingBiteAccumulator = 0;
                    timeUntilFishingBite = Game1.random.Next(600, 8000);
                }
                return;
            }
            fishingBiteAccumulator += ms;
            if (fishingBiteAccumulator < timeUntilFishingBite) return;
            isNibbling = true;
            fishingNibbleAccumulator = 0;
            timeUntilFishingNibbleDone = 2000f;
            who.currentLocation?.playSound("fishBite");
        }

        // A click while the line is out: hook a nibbling fish, take a caught fish, or reel in an empty line.
        public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
        {
            if (fishCaught)
            {
                doneHoldingFish(who, false);
                return;
            }
            if (isNibbling && !isReeling)
            {
                isNibbling = false;
                isReeling = true;
                Vector2 bobberTile = new((int)(bobber.X / 64), (int)(bobber.Y / 64));
                Item fish = location.getFish(fishingNibbleAccumulator, null, clearWaterDistance, who, 0.0, bobberTile);
                if (fish.Category == Object.FishCategory)
                {
                    bool treasure = Game1.random.NextDouble() < 0.15 + who.FishingLevel * 0.005;
                    Game1.activeClickableMenu = new BobberBar(fish.QualifiedItemId, Game1.random.Next(5, 30), treasure);
                }
                else
                    pullFishFromWater(fish.QualifiedItemId, -1, 0, false, fish.Stack);
                return;
            }
            if (isFishing && !isReeling) doneFishing(who);
        }

        public void pullFishFromWater(string fishId, int fishSize, int fishQuality, bool treasureCaught, int numCaught)
        {
            whichFish = fishId;
            this.fishSize = fishSize;
            this.fishQuality = fishQuality;
            this.treasureCaught = treasureCaught;
            numberOfFishCaught = Math.Max(1, numCaught);
            isReeling = false;
            isNibbling = false;
            fishCaught = true;
            Game1.playSound("coin");
        }

        // The held fish goes to the backpack; treasure (and a fish that didn't fit) opens the fishing chest with this rod as context.
        public void doneHoldingFish(Farmer who, bool endOfNight = false)
        {
            if (!fishCaught) return;
            Item fish = ItemRegistry.Create(whichFish, numberOfFishCaught, fishQuality);
            fishCaught = false;
            if (fish.Category == Object.FishCategory) Game1.stats.FishCaught++;
            bool added = who.addItemToInventoryBool(fish);
            var chest = new List<Item>();
            if (!added) chest.Add(fish);
            if (treasureCaught) chest.AddRange(GetTreasure());
            treasureCaught = false;
            if (chest.Count > 0 && !endOfNight)
            {
                showingTreasure = true;
                var menu = new ItemGrabMenu(chest, this);
                menu.setEssential(true);
                Game1.activeClickableMenu = menu;
                menu.exitFunction = () => { showingTreasure = false; doneFishing(who); };
                return;
            }
            foreach (Item item in chest) Game1.createItemDebris(item, who.getStandingPosition(), who.FacingDirection, who.currentLocation);
            doneFishing(who);
        }

        private static List<Item> GetTreasure()
        {
            Random r = Game1.random;
            var items = new List<Item>();
            string[] pool = { "(O)382", "(O)378", "(O)380", "(O)535", "(O)60", "(O)62", "(O)685" };
            int count = 1 + (r.NextDouble() < 0.4 ? 1 : 0);
            for (int i = 0; i < count; i++)
            {
                string id = pool[r.Next(pool.Length)];
                items.Add(ItemRegistry.Create(id, id is "(O)60" or "(O)62" ? 1 : r.Next(2, 6)));
            }
            return items;
        }

        // While the line is out: the line from the farmer's hands to the bobber, and a marker over the farmer while a fish bites.
        public void draw(SpriteBatch b, Farmer who)
        {
            // Plain rectangles stand in for the game's bobber sprite and fishing line.
            if (!isFishing || fishCaught || Game1.staminaRect is null) return;
            Vector2 hands = Game1.GlobalToLocal(Game1.viewport, who.Position + new Vector2(32f, -16f)), end = Game1.GlobalToLocal(Game1.viewport, bobber), line = end - hands;
            b.Draw(Game1.staminaRect, hands, null, Color.White, MathF.Atan2(line.Y, line.X), Vector2.Zero, new Vector2(line.Length(), 2f), SpriteEffects.None, 0.99f);
            b.Draw(Game1.staminaRect, new Rectangle((int)end.X - 8, (int)end.Y - 8, 16, 16), null, Color.Red, 0f, Vector2.Zero, SpriteEffects.None, 0.99f);
            if (isNibbling) b.Draw(Game1.staminaRect, new Rectangle((int)hands.X - 8, (int)hands.Y - 136, 16, 40), null, Color.Yellow, 0f, Vector2.Zero, SpriteEffects.None, 1f);
        }

        /// <summary>
        /// consumeBaitAndTackle is ignored here, since this rod has no bait or tackle; in the game,
        /// true uses up bait and wears down tackle.
        /// </summary>
        public void doneFishing(Farmer who, bool consumeBaitAndTackle = false)
        {
            isFishing = isNibbling = isReeling = fishCaught = showingTreasure = treasureCaught = false;
            timeUntilFishingBite = -1;
            who.UsingTool = false;
            who.CanMove = true;
            who.FarmerSprite.StopSingleAnimation();
        }
    }
}
