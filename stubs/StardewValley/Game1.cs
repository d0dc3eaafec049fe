// Stands in for the game's core: the static game state (world, player, clock, date, menus), the update/draw loop entry points the host calls, input, content, utilities and saves.
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley.GameData.Locations;
using StardewValley.GameData.Shops;
using StardewValley.Inventories;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Minigames;
using StardewValley.Objects;
using StardewValley.Tools;

namespace StardewValley.Minigames
{
    /// <summary>
    /// Imitates the game's static core. Game1 keeps the world, player, clock, date, menu and HUD
    /// state in static fields. The host starts play with CreateNewGame or SaveGame.Load, then calls
    /// UpdateGame each tick and DrawWorld, DrawHud and DrawMenus each frame. Clicks, keys,
    /// scrolling and text come in through the On… methods, which go to an active chat box or the
    /// open menu before the player. Content, shop stock and condition checks come from DataTables,
    /// and a save is a small JSON record.
    /// </summary>
    public interface IMinigame { }
}

namespace StardewValley.Events
{
    public interface FarmEvent { }
}

namespace StardewValley
{
    public class WorldDate
    {
        public static readonly string[] Seasons = { "spring", "summer", "fall", "winter" };
        public WorldDate(int year, string season, int dayOfMonth) { Year = year; SeasonIndex = Math.Max(0, Array.IndexOf(Seasons, season)); DayOfMonth = dayOfMonth; }
        public int Year { get; set; }
        public int SeasonIndex { get; set; }
        public int DayOfMonth { get; set; }
        public string SeasonKey => Seasons[SeasonIndex];
        public int TotalDays => ((Year - 1) * 4 + SeasonIndex) * 28 + DayOfMonth - 1;
        public override string ToString() => $"{SeasonKey} {DayOfMonth}, year {Year}";
    }

    public class Stats
    {
        public uint DaysPlayed { get; set; } = 1;
        public uint FishCaught { get; set; }
    }

    public class Options
    {
        public bool hardwareCursor, gamepadControls;
        public float desiredBaseZoomLevel = 1f;
    }

    public class Multiplayer
    {
        private long lastId = 1_000_000;
        public long getNewID() => Interlocked.Increment(ref lastId);
    }

    public class HUDMessage
    {
        public const int newQuest_type = 2, error_type = 3;
        public string message;
        public int whatType;
        public float timeLeft = 3500f, transparency = 1f;
        public HUDMessage(string message, int whatType) { this.message = message; this.whatType = whatType; }
        public bool update(GameTime time)
        {
            timeLeft -= (float)time.ElapsedGameTime.TotalMilliseconds;
            transparency = Math.Clamp(timeLeft / 500f, 0f, 1f);
            return timeLeft <= 0;
        }
    }

    public class LocalizedContentManager
    {
        public enum LanguageCode { en }
        public static LanguageCode CurrentLanguageCode = LanguageCode.en;

        // Fresh stand-in data on every call; textures are blank placeholders (null without a graphics device).
        public virtual T Load<T>(string assetName)
        {
            // The game's content manager caches each asset and returns the same instance on later
            // loads, so edits to loaded data persist. Here every call rebuilds the data, so
            // changes made to a returned dictionary are lost on the next load.
            string name = assetName.Replace('\\', '/');
            object asset = name switch
            {
                "Data/CraftingRecipes" => DataTables.CraftingRecipes(),
                "Data/Shops" => DataTables.Shops(),
                "Data/Locations" => DataTables.LocationData(),
                "Data/Crops" => DataTables.Crops(),
                "Data/animationDescriptions" => DataTables.AnimationDescriptions(),
                _ when name.StartsWith("Characters/schedules/", StringComparison.OrdinalIgnoreCase) => DataTables.Schedule(name["Characters/schedules/".Length..]),
                _ when typeof(T) == typeof(Texture2D) => Game1.placeholderTexture,
                _ => throw new ContentLoadException($"The content asset '{assetName}' doesn't exist.")
            };
            if (asset is null && typeof(T) == typeof(Texture2D)) return default;
            return asset is T typed ? typed : throw new ContentLoadException($"The content asset '{assetName}' can't be loaded as {typeof(T).Name}.");
        }
    }

    public static class DataLoader
    {
        public static Dictionary<string, string> CraftingRecipes(LocalizedContentManager content) => content.Load<Dictionary<string, string>>("Data/CraftingRecipes");
        public static Dictionary<string, ShopData> Shops(LocalizedContentManager content) => content.Load<Dictionary<string, ShopData>>("Data/Shops");
    }

    public static class GameStateQuery
    {
        // Comma-separated conditions that must all hold; "!" negates one. Unknown queries are false.
        public static bool CheckConditions(string queryString, Farmer player = null)
        {
            if (string.IsNullOrWhiteSpace(queryString)) return true;
            player ??= Game1.player;
            foreach (string raw in queryString.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                bool negate = raw.StartsWith('!');
                string[] f = raw.TrimStart('!').Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Only TRUE and PLAYER_HAS_CRAFTING_RECIPE are known here, while the game supports
                // many more queries. The recipe query skips its player argument and checks the
                // player passed in, or the current one.
                bool result = f[0] switch
                {
                    "TRUE" => true,
                    "PLAYER_HAS_CRAFTING_RECIPE" => player.craftingRecipes.ContainsKey(string.Join(' ', f.Skip(2))),
                    _ => false
                };
                if (result == negate) return false;
            }
            return true;
        }
    }

    public static class Utility
    {
        private static readonly (string Season, int Day)[] Festivals = { ("spring", 13), ("spring", 24), ("summer", 11), ("summer", 28), ("fall", 16), ("fall", 27), ("winter", 8), ("winter", 25) };
        private static readonly (string Season, int First, int Last)[] PassiveFestivals = { ("spring", 15, 17), ("winter", 15, 17) };

        public static int ConvertTimeToMinutes(int time) => time / 100 * 60 + time % 100;
        public static int CalculateMinutesBetweenTimes(int startTime, int endTime) => ConvertTimeToMinutes(endTime) - ConvertTimeToMinutes(startTime);
        public static bool isFestivalDay() => isFestivalDay(Game1.dayOfMonth, Game1.currentSeason);
        public static bool isFestivalDay(int day, string season) => Festivals.Contains((season, day));
        public static bool IsPassiveFestivalDay() => PassiveFestivals.Any(f => f.Season == Game1.currentSeason && Game1.dayOfMonth >= f.First && Game1.dayOfMonth <= f.Last);

        public static Random CreateRandom(double seedA, double seedB = 0, double seedC = 0, double seedD = 0, double seedE = 0)
            => new((int)((long)(seedA % 2147483647 + seedB % 2147483647 * 3 + seedC % 2147483647 * 7 + seedD * 11 + seedE * 13) % int.MaxValue));
        public static Random CreateDaySaveRandom(double seedA = 0, double seedB = 0, double seedC = 0)
            => CreateRandom(Game1.stats.DaysPlayed, Game1.uniqueIDForThisGame / 2, seedA, seedB, seedC);

        /// <summary>
        /// Returns the text unchanged, whereas the game filters it on platforms with strict text
        /// rules.
        /// </summary>
        public static string FilterDirtyWordsIfStrictPlatform(string words) => words;
        public static Point Vector2ToPoint(Vector2 v) => new((int)v.X, (int)v.Y);
        public static Vector2 snapToInt(Vector2 v) => new((int)v.X, (int)v.Y);

        public static bool isOnScreen(Point positionNonTile, int acceptableDistanceFromScreen, GameLocation location = null)
        {
            if (location is not null && location != Game1.currentLocation) return false;
            xTile.Dimensions.Rectangle v = Game1.viewport;
            return positionNonTile.X > v.X - acceptableDistanceFromScreen && positionNonTile.X < v.X + v.Width + acceptableDistanceFromScreen
                && positionNonTile.Y > v.Y - acceptableDistanceFromScreen && positionNonTile.Y < v.Y + v.Height + acceptableDistanceFromScreen;
        }

        public static void drawTextWithShadow(SpriteBatch b, string text, SpriteFont font, Vector2 position, Color color, float scale = 1f, float layerDepth = -1f)
        {
            if (layerDepth < 0) layerDepth = 0.9f;
            b.DrawString(font, text, position + new Vector2(-4 * scale, 4 * scale), new Color(221, 148, 84), 0f, Vector2.Zero, scale, SpriteEffects.None, layerDepth - 0.0001f);
            b.DrawString(font, text, position, color, 0f, Vector2.Zero, scale, SpriteEffects.None, layerDepth);
        }

        public static void drawTinyDigits(int toDraw, SpriteBatch b, Vector2 position, float scale, float layerDepth, Color c)
            => b.DrawString(Game1.tinyFont, toDraw.ToString(), position, c, 0f, Vector2.Zero, scale / 3f, SpriteEffects.None, layerDepth);

        // Destroys an item from a menu's trash can; an upgraded can refunds part of its value. Returns the refund.
        public static int trashItem(Item item)
        {
            if (item is null) return 0;
            int refund = (int)(item.sellToStorePrice() * item.Stack * Game1.player.trashCanLevel * 0.15f);
            Game1.player.Money += refund;
            Game1.playSound("trashcan");
            return refund;
        }

        // Opens a shop when one of its owners stands in the owner area, otherwise says nobody is at the counter.
        public static bool TryOpenShopMenu(string shopId, GameLocation location, Rectangle? ownerArea = null)
        {
            if (!DataLoader.Shops(Game1.content).TryGetValue(shopId, out ShopData shop)) return false;
            // Owners match by NPC name alone. Owner conditions and the game's special owner
            // entries such as Any or None are not handled, so a shop whose owners are only such
            // entries reports that nobody is at the counter.
            NPC owner = location.characters.FirstOrDefault(npc => shop.Owners.Any(o => o.Name == npc.Name)
                && (ownerArea is null || ownerArea.Value.Contains(npc.TilePoint)));
            if (owner is null && shop.Owners.Count > 0)
            {
                string message = shop.ClosedMessage ?? "There's nobody at the counter.";
                Game1.drawObjectDialogue(message);
                return false;
            }
            Game1.activeClickableMenu = new ShopMenu(shopId, Internal.ShopBuilder.GetShopStock(shopId, shop), shop.Currency, owner?.Name);
            return true;
        }
    }

    public class Game1 : Game
    {
        public const int tileSize = 64, up = 0, right = 1, down = 2, left = 3, realMilliSecondsPerGameTenMinutes = 7000;
        public const int cursor_default = 0, cursor_gamepad_pointer = 44;
        public static Game1 game1;
        public static LocalizedContentManager content = new();
        public static Farmer player;
        public static Farmer MasterPlayer => player;
        public static FarmerTeam team = new();
        public static List<GameLocation> locations = new();
        public static GameLocation currentLocation;
        public static IClickableMenu activeClickableMenu;
        public static ChatBox chatBox;
        public static IMinigame currentMinigame;
        public static Events.FarmEvent farmEvent;
        public static bool eventUp, weddingToday, DayEndRequested;
        public static bool dialogueUp => activeClickableMenu is DialogueBox;
        public static int timeOfDay = 600, dayOfMonth = 1, year = 1, gameTimeInterval, mouseCursor;
        public static string currentSeason = "spring";
        public static WorldDate Date => new(year, currentSeason, dayOfMonth);
        public static Stats stats = new();
        public static Options options = new();
        public static Multiplayer Multiplayer { get; } = new();
        public static Random random = new();
        public static ulong uniqueIDForThisGame = 123456789;
        public static GameTime currentGameTime = new();
        public static xTile.Dimensions.Rectangle viewport = new(0, 0, 1280, 720);
        public static xTile.Dimensions.Rectangle uiViewport = new(0, 0, 1280, 720);
        public static readonly List<HUDMessage> hudMessages = new();
        public static Texture2D staminaRect, mouseCursors, mouseCursors_1_6, menuTexture, objectSpriteSheet, bigCraftableSpriteSheet, hatsSheet, placeholderTexture;
        public static SpriteFont smallFont = Fonts.Build(null, 14, 28), dialogueFont = Fonts.Build(null, 18, 40), tinyFont = Fonts.Build(null, 10, 20);
        public static Color textColor = new(34, 17, 34);
        private static int mouseX, mouseY;
        private static bool useToolHeld;
        private static double clockFraction;

        public Game1() { game1 = this; }

        public static string shortDayNameFromDayOfSeason(int dayOfSeason) => (dayOfSeason % 7) switch
        {
            0 => "Sun", 1 => "Mon", 2 => "Tue", 3 => "Wed", 4 => "Thu", 5 => "Fri", _ => "Sat"
        };

        public static string getTimeOfDayString(int time)
        {
            int hour = time / 100 % 24;
            return $"{(hour % 12 == 0 ? 12 : hour % 12)}:{time % 100:00} {(hour < 12 ? "am" : "pm")}";
        }

        public static IEnumerable<Farmer> getOnlineFarmers() => player is null ? Enumerable.Empty<Farmer>() : new[] { player };
        public static IEnumerable<Farmer> getAllFarmers() => getOnlineFarmers();

        public static GameLocation getLocationFromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameLocation location = locations.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
            return location ?? (name.StartsWith("UndergroundMine", StringComparison.OrdinalIgnoreCase) ? MineShaft.GetMine(name) : null);
        }

        public static IEnumerable<GameLocation> AllLocations => locations.Concat(MineShaft.activeMines);

        /// <summary>
        /// includeEventActors is ignored, so event actors are never searched, unlike the game.
        /// </summary>
        public static NPC getCharacterFromName(string name, bool mustBeVillager = true, bool includeEventActors = false)
            => AllLocations.SelectMany(l => l.characters).FirstOrDefault(npc => npc.Name == name && (!mustBeVillager || npc.IsVillager));

        /// <summary>
        /// Plays nothing and only reports whether a cue name was given. The game plays the named
        /// sound.
        /// </summary>
        public static bool playSound(string cueName) => !string.IsNullOrEmpty(cueName);

        public static void drawObjectDialogue(string dialogue) => activeClickableMenu = new DialogueBox(dialogue);
        public static void exitActiveMenu() => activeClickableMenu = null;
        public static void addHUDMessage(HUDMessage message) => hudMessages.Add(message);

        public static Vector2 GlobalToLocal(xTile.Dimensions.Rectangle viewport, Vector2 globalPosition) => new(globalPosition.X - viewport.X, globalPosition.Y - viewport.Y);
        public static Rectangle getSourceRectForStandardTileSheet(Texture2D tileSheet, int tilePosition, int width = 16, int height = 16)
        {
            // A null or one-pixel sheet is treated as 384 pixels wide, whereas the game reads the
            // sheet's own width. For example, tile 30 on such a sheet gives x = 480 % 384 = 96, y
            // = 480 / 384 * 16 = 16.
            int sheetWidth = tileSheet?.Width > 1 ? tileSheet.Width : 384;
            return new Rectangle(tilePosition * width % sheetWidth, tilePosition * width / sheetWidth * height, width, height);
        }

        public static int getMouseX() => mouseX;
        public static int getMouseY() => mouseY;
        public static void setMousePosition(int x, int y) { mouseX = x; mouseY = y; }
        public static bool isUseToolButtonHeld() => useToolHeld;

        public static void drawDialogueBox(int x, int y, int width, int height, bool speaker, bool drawOnlyBox, string message = null, bool objectDialogueWithPortrait = false, bool ignoreTitleSafe = true, int r = -1, int g = -1, int b = -1)
        {
            // Draws only while DrawMenus has supplied its sprite batch, and ignores the speaker,
            // portrait and title-safe options that the game's version honours.
            if (spriteBatchForDialogue is null) return;
            IClickableMenu.drawTextureBox(spriteBatchForDialogue, x, y, width, height, r < 0 ? Color.White : new Color(r, g, b));
            if (!drawOnlyBox && message is not null) spriteBatchForDialogue.DrawString(dialogueFont, message, new Vector2(x + 32, y + 32), textColor);
        }
        private static SpriteBatch spriteBatchForDialogue;

        /// <summary>
        /// The direction is ignored: the item appears as debris at the origin instead of being
        /// thrown the way the game throws it.
        /// </summary>
        public static void createItemDebris(Item item, Vector2 pixelOrigin, int direction, GameLocation location = null)
            => (location ?? currentLocation)?.debris.Add(new Debris(item, pixelOrigin));

        public static void warpCharacter(NPC character, string targetLocationName, Vector2 position) => warpCharacter(character, getLocationFromName(targetLocationName), position);
        public static void warpCharacter(NPC character, GameLocation targetLocation, Vector2 position)
        {
            if (targetLocation is null) return;
            character.currentLocation?.characters.Remove(character);
            if (!targetLocation.characters.Contains(character)) targetLocation.characters.Add(character);
            character.currentLocation = targetLocation;
            character.Position = position * 64f;
        }

        public static void warpFarmer(string locationName, int tileX, int tileY, int facingDirectionAfterWarp)
        {
            // Warps at once, without the game's fade-out and queued location change, so the target
            // is the current location as soon as this returns.
            GameLocation target = getLocationFromName(locationName);
            if (target is null) throw new ArgumentException($"There's no location named '{locationName}'.", nameof(locationName));
            if (player.CurrentTool is FishingRod { fishCaught: false } rod && rod.inUse()) rod.doneFishing(player);
            player.currentLocation = target;
            currentLocation = target;
            player.Position = new Vector2(tileX * 64, tileY * 64);
            player.faceDirection(facingDirectionAfterWarp);
            target.resetLocalState();
            UpdateViewport();
        }

        public static void enterMine(int whatLevel) => warpFarmer("UndergroundMine" + whatLevel, World.MineEntry.X, World.MineEntry.Y, 2);

        public static void setGraphicsForSeason()
        {
            foreach (GameLocation location in locations.Where(l => l.IsOutdoors))
                location.Map.Properties["Season"] = currentSeason;
        }

        /// <summary>
        /// Checks only the menu and the player. The game's version also stops the clock during
        /// events, pauses and other states.
        /// </summary>
        public static bool shouldTimePass() => activeClickableMenu is null or BobberBar && player is not null;

        public static void performTenMinuteClockUpdate()
        {
            if (timeOfDay >= 2600) { DayEndRequested = true; return; }
            timeOfDay += 10;
            if (timeOfDay % 100 >= 60) timeOfDay = timeOfDay - timeOfDay % 100 + 100;
            foreach (GameLocation location in AllLocations.ToList())
            {
                location.performTenMinuteUpdate(timeOfDay);
                foreach (NPC npc in location.characters.ToList()) npc.checkSchedule(timeOfDay);
            }
            if (timeOfDay >= 2600) DayEndRequested = true;
        }

        public static void UpdateGameClock(GameTime time)
        {
            if (!shouldTimePass() || timeOfDay >= 2600) return;
            double total = gameTimeInterval + clockFraction + time.ElapsedGameTime.TotalMilliseconds;
            gameTimeInterval = (int)total;
            clockFraction = total - gameTimeInterval;
            if (total < realMilliSecondsPerGameTenMinutes - 0.01) return;
            gameTimeInterval = 0;
            clockFraction = 0;
            performTenMinuteClockUpdate();
        }

        // Builds a new game's world: every location, the villagers at home on today's schedules, and the player in the farmhouse.
        public static void CreateNewGame()
        {
            timeOfDay = 600; dayOfMonth = 1; year = 1; currentSeason = "spring"; gameTimeInterval = 0; DayEndRequested = false;
            stats = new Stats(); team = new FarmerTeam(); hudMessages.Clear(); activeClickableMenu = null; MineShaft.clearActiveMines();
            player = new Farmer { Name = "Farmer", UniqueMultiplayerID = 6_502_417_133_908_114_212, Money = 500 };
            for (int i = 0; i < player.MaxItems; i++) player.Items.Add(null);
            player.Items[0] = new Axe();
            player.Items[1] = new FishingRod("BambooPole");
            player.Items[2] = new MeleeWeapon("0");
            player.Items[3] = new Hoe();
            player.Items[4] = new WateringCan();
            locations = World.BuildLocations();
            World.PlaceVillagers();
            FarmHouse house = locations.OfType<FarmHouse>().First();
            player.currentLocation = currentLocation = house;
            player.setTileLocation(new Vector2(house.getEntryLocation().X, house.getEntryLocation().Y - 2));
            chatBox = new ChatBox();
            UpdateViewport();
        }

        // The overnight transition: the next date, friendships and animals settled, the player home and villagers back on schedule.
        public static void NewDay()
        {
            if (player.CurrentTool is FishingRod { fishCaught: true } rod) rod.doneHoldingFish(player, true);
            activeClickableMenu?.emergencyShutDown();
            activeClickableMenu = null;
            player.completelyStopAnimatingOrDoingAction();
            player.TemporaryItem = null;
            if (++dayOfMonth > 28)
            {
                dayOfMonth = 1;
                int next = (Array.IndexOf(WorldDate.Seasons, currentSeason) + 1) % 4;
                currentSeason = WorldDate.Seasons[next];
                if (next == 0) year++;
            }
            stats.DaysPlayed++;
            timeOfDay = 600; gameTimeInterval = 0; DayEndRequested = false;
            foreach (Friendship friendship in player.friendshipData.Values)
            {
                if (!friendship.TalkedToToday) friendship.Points = Math.Max(0, friendship.Points - 2);
                friendship.TalkedToToday = false;
                friendship.GiftsToday = 0;
            }
            MineShaft.clearActiveMines();
            foreach (GameLocation location in locations) location.DayUpdate(dayOfMonth);
            foreach (NPC npc in locations.SelectMany(l => l.characters).ToList()) npc.dayUpdate(dayOfMonth);
            FarmHouse house = locations.OfType<FarmHouse>().First();
            warpFarmer(house.Name, house.GetPlayerBedSpot().X, house.GetPlayerBedSpot().Y, 2);
            player.Stamina = player.MaxStamina;
            hudMessages.Clear();
        }

        // One tick: clock, villagers, the player, the open menu, chat, HUD messages and item pickup.
        public static void UpdateGame(GameTime time)
        {
            currentGameTime = time;
            if (player is null) return;
            ReadDeviceInput();
            UpdateGameClock(time);
            foreach (GameLocation location in AllLocations.ToList())
                foreach (NPC npc in location.characters.ToList()) npc.update(time, location);
            player.update(time, player.currentLocation);
            currentLocation?.UpdateWhenCurrentLocation(time);
            activeClickableMenu?.performHoverAction(mouseX, mouseY);
            activeClickableMenu?.update(time);
            chatBox?.update(time);
            hudMessages.RemoveAll(message => message.update(time));
            foreach (Debris d in currentLocation?.debris.ToList() ?? new List<Debris>())
                if (Vector2.Distance(d.position, player.getStandingPosition()) < 96 && player.addItemToInventoryBool(d.item))
                    currentLocation.debris.Remove(d);
            UpdateViewport();
        }

        private static void ReadDeviceInput()
        {
            if (game1 is null) return;
            try
            {
                MouseState mouse = Mouse.GetState();
                setMousePosition(mouse.X, mouse.Y);
                useToolHeld = mouse.LeftButton == ButtonState.Pressed;
                KeyboardState keys = Keyboard.GetState();
                player.movementDirection = chatBox?.isActive() == true ? -1
                    : keys.IsKeyDown(Keys.W) || keys.IsKeyDown(Keys.Up) ? 0 : keys.IsKeyDown(Keys.D) || keys.IsKeyDown(Keys.Right) ? 1
                    : keys.IsKeyDown(Keys.S) || keys.IsKeyDown(Keys.Down) ? 2 : keys.IsKeyDown(Keys.A) || keys.IsKeyDown(Keys.Left) ? 3 : -1;
            }
            catch (Exception) { }
        }

        public static void UpdateViewport()
        {
            if (player?.currentLocation?.Map is not { } map) return;
            xTile.Layers.Layer back = map.GetLayer("Back");
            viewport.X = Math.Clamp((int)player.Position.X + 32 - viewport.Width / 2, 0, Math.Max(0, back.LayerWidth * 64 - viewport.Width));
            viewport.Y = Math.Clamp((int)player.Position.Y + 32 - viewport.Height / 2, 0, Math.Max(0, back.LayerHeight * 64 - viewport.Height));
        }

        public static void DrawWorld(SpriteBatch b)
        {
            if (currentLocation is null) return;
            currentLocation.draw(b);
            foreach (NPC npc in currentLocation.characters.ToList()) npc.draw(b, 1f);
            player.draw(b);
        }

        public static void DrawHud(SpriteBatch b)
        {
            if (player is null) return;
            string clock = $"{char.ToUpper(currentSeason[0])}{currentSeason[1..]} {dayOfMonth} ({shortDayNameFromDayOfSeason(dayOfMonth)})  {getTimeOfDayString(timeOfDay)}  {player.Money}g";
            Vector2 size = smallFont.MeasureString(clock);
            IClickableMenu.drawTextureBox(b, uiViewport.Width - (int)size.X - 48, 16, (int)size.X + 32, (int)size.Y + 24, Color.White);
            b.DrawString(smallFont, clock, new Vector2(uiViewport.Width - size.X - 32, 28), textColor);
            float y = uiViewport.Height - 120;
            foreach (HUDMessage message in Enumerable.Reverse(hudMessages))
            {
                b.DrawString(smallFont, message.message, new Vector2(16, y), (message.whatType == HUDMessage.error_type ? Color.Red : textColor) * message.transparency);
                y -= 36;
            }
        }

        public static void DrawMenus(SpriteBatch b)
        {
            spriteBatchForDialogue = b;
            activeClickableMenu?.draw(b);
            chatBox?.draw(b);
            spriteBatchForDialogue = null;
        }

        public static void LoadTextures(GraphicsDevice device)
        {
            Texture2D Blank(int size, Color color)
            {
                var texture = new Texture2D(device, size, size);
                texture.SetData(Enumerable.Repeat(color, size * size).ToArray());
                return texture;
            }
            staminaRect = Blank(1, Color.White);
            placeholderTexture = Blank(16, new Color(200, 190, 170));
            mouseCursors = mouseCursors_1_6 = menuTexture = Blank(16, new Color(240, 220, 180));
            objectSpriteSheet = bigCraftableSpriteSheet = hatsSheet = Blank(16, new Color(180, 120, 60));
            ChatBox.emojiTexture = Blank(16, Color.Yellow);
            smallFont = Fonts.Build(staminaRect, 14, 28);
            dialogueFont = Fonts.Build(staminaRect, 18, 40);
            tinyFont = Fonts.Build(staminaRect, 10, 20);
        }

        // Host input, after ButtonPressed was raised and not suppressed.
        public static void OnLeftClick(int x, int y)
        {
            setMousePosition(x, y);
            if (chatBox?.isActive() == true && (chatBox.isWithinBounds(x, y) || chatBox.choosingEmoji))
            {
                chatBox.receiveLeftClick(x, y);
                return;
            }
            chatBox?.clickAway();
            if (activeClickableMenu is not null)
            {
                activeClickableMenu.receiveLeftClick(x, y, true);
                return;
            }
            if (player is null || currentMinigame is not null) return;
            if (player.CurrentTool is FishingRod rod && rod.inUse())
                rod.DoFunction(player.currentLocation, x + viewport.X, y + viewport.Y, 1, player);
            else
                player.BeginUsingTool();
        }

        public static void OnRightClick(int x, int y)
        {
            setMousePosition(x, y);
            if (activeClickableMenu is not null)
            {
                activeClickableMenu.receiveRightClick(x, y, true);
                return;
            }
            if (player?.currentLocation is null || player.UsingTool) return;
            Point grab = new((x + viewport.X) / 64, (y + viewport.Y) / 64);
            Point standing = player.TilePoint;
            if (Math.Abs(grab.X - standing.X) > 1 || Math.Abs(grab.Y - standing.Y) > 1)
            {
                Vector2 front = player.GetToolLocation();
                grab = new Point((int)front.X / 64, (int)front.Y / 64);
            }
            player.currentLocation.checkAction(new xTile.Dimensions.Location(grab.X, grab.Y), viewport, player);
        }

        public static void OnScrollWheel(int direction)
        {
            if (chatBox?.isActive() == true) chatBox.receiveScrollWheelAction(direction);
            else if (activeClickableMenu is not null) activeClickableMenu.receiveScrollWheelAction(direction);
            else if (player is not null) player.CurrentToolIndex = ((player.CurrentToolIndex + (direction > 0 ? -1 : 1)) % 12 + 12) % 12;
        }

        public static void OnKeyPressed(Keys key)
        {
            if (chatBox?.isActive() == true)
            {
                if (key == Keys.Escape) chatBox.clickAway();
                else if (key == Keys.Enter) chatBox.chatBox.RecieveCommandInput('\r');
                else if (key == Keys.Back) chatBox.chatBox.RecieveCommandInput('\b');
                return;
            }
            if (activeClickableMenu is not null)
            {
                activeClickableMenu.receiveKeyPress(key);
                return;
            }
            if (player is null) return;
            if (key is Keys.T or Keys.OemQuestion) chatBox?.activate();
            else if (key is Keys.E or Keys.Escape) activeClickableMenu = new GameMenu();
            else if (key >= Keys.D1 && key <= Keys.D9) player.CurrentToolIndex = key - Keys.D1;
        }

        public static void OnTextInput(char c)
        {
            if (c >= ' ' && chatBox?.isActive() == true) chatBox.chatBox.RecieveTextInput(c);
        }
    }

    internal static class Fonts
    {
        // A font of blank fixed-width glyphs: printable ASCII, Latin-1 and a few symbols, so MeasureString gives real sizes.
        public static SpriteFont Build(Texture2D texture, int glyphWidth, int lineSpacing)
        {
            var characters = Enumerable.Range(32, 95).Concat(Enumerable.Range(0xA0, 0x60)).Select(c => (char)c)
                .Concat("–—‘’“”•…€™←↑→↓▲▼★♥").Distinct().OrderBy(c => c).ToList();
            var bounds = characters.Select(_ => new Rectangle(0, 0, 1, 1)).ToList();
            var cropping = characters.Select(_ => new Rectangle(0, 0, glyphWidth, lineSpacing)).ToList();
            var kerning = characters.Select(c => new Vector3(0, c == ' ' ? glyphWidth / 2 : glyphWidth, 0)).ToList();
            return new SpriteFont(texture, bounds, cropping, characters, lineSpacing, 0f, kerning, '?');
        }
    }

    public static class SaveGame
    {
        private sealed record ItemSave(string Id, int Stack, int Quality, Dictionary<string, string> ModData);
        private sealed record SaveData(int Year, string Season, int Day, int Time, uint DaysPlayed, int Money, int MaxItems, int FishingLevel,
            List<ItemSave> Items, List<ItemSave> Equipment, Dictionary<string, string> ModData, Dictionary<string, Friendship> Friendships,
            List<string> CraftingRecipes, Dictionary<string, List<ItemSave>> GlobalInventories);

        private static ItemSave Pack(Item item) => item is null ? null : new ItemSave(item.QualifiedItemId, item.Stack, item.Quality, new(item.modData));
        private static Item Unpack(ItemSave save)
        {
            if (save is null) return null;
            Item item = ItemRegistry.Create(save.Id, save.Stack, save.Quality);
            foreach (var (key, value) in save.ModData ?? new()) item.modData[key] = value;
            return item;
        }

        // Plain JSON of the date, money, backpack, equipment, mod data (the player is also the main player), friendships, recipes and global inventories.
        public static void Save(string path)
        {
            Farmer p = Game1.player;
            var data = new SaveData(Game1.year, Game1.currentSeason, Game1.dayOfMonth, Game1.timeOfDay, Game1.stats.DaysPlayed, p.Money, p.MaxItems, p.fishingLevel.Value,
                p.Items.Select(Pack).ToList(), new List<Item> { p.hat.Value, p.shirtItem.Value, p.pantsItem.Value, p.boots.Value }.Select(Pack).ToList(),
                new(p.modData), new(p.friendshipData), p.craftingRecipes.Keys.ToList(), Game1.team.globalInventories.ToDictionary(pair => pair.Key, pair => pair.Value.Select(Pack).ToList()));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }

        public static void Load(string path)
        {
            SaveData data = JsonSerializer.Deserialize<SaveData>(File.ReadAllText(path));
            // The world is rebuilt first and the saved fields are laid over it, so locations,
            // villagers and their placement always come fresh from CreateNewGame rather than from
            // the file.
            Game1.CreateNewGame();
            (Game1.year, Game1.currentSeason, Game1.dayOfMonth, Game1.timeOfDay, Game1.stats.DaysPlayed) = (data.Year, data.Season, data.Day, data.Time, data.DaysPlayed);
            Farmer p = Game1.player;
            (p.Money, p.MaxItems, p.fishingLevel.Value) = (data.Money, data.MaxItems, data.FishingLevel);
            p.Items.Clear();
            p.Items.AddRange(data.Items.Select(Unpack));
            p.hat.Value = Unpack(data.Equipment[0]) as Hat;
            p.shirtItem.Value = Unpack(data.Equipment[1]) as Clothing;
            p.pantsItem.Value = Unpack(data.Equipment[2]) as Clothing;
            p.boots.Value = Unpack(data.Equipment[3]) as Boots;
            foreach (var (key, value) in data.ModData) p.modData[key] = value;
            foreach (var (name, friendship) in data.Friendships) p.friendshipData[name] = friendship;
            foreach (string recipe in data.CraftingRecipes) p.craftingRecipes[recipe] = 0;
            foreach (var (id, items) in data.GlobalInventories) Game1.team.globalInventories[id] = new Inventory(items.Select(Unpack));
            foreach (NPC npc in Game1.locations.SelectMany(l => l.characters).ToList()) npc.dayUpdate(Game1.dayOfMonth);
        }
    }
}

namespace StardewValley.Internal
{
    public static class ShopBuilder
    {
        // Builds a shop's stock from its data: listings whose condition holds, each with its price, stock and trade cost.
        public static Dictionary<ISalable, ItemStockInformation> GetShopStock(string shopId, ShopData shop = null)
        {
            shop ??= DataLoader.Shops(Game1.content)[shopId];
            var stock = new Dictionary<ISalable, ItemStockInformation>();
            foreach (ShopItemData entry in shop.Items ?? new List<ShopItemData>())
            {
                if (!GameStateQuery.CheckConditions(entry.Condition)) continue;
                Item item = ItemRegistry.Create(entry.ItemId, Math.Max(1, entry.MinStack), entry.Quality < 0 ? 0 : entry.Quality, allowNull: true);
                if (item is null) continue;
                item.IsRecipe = entry.IsRecipe;
                if (entry.IsRecipe && Game1.player.craftingRecipes.ContainsKey(item.Name)) continue;
                int price = entry.Price >= 0 ? entry.Price : item.salePrice();
                stock[item] = new ItemStockInformation(price, entry.IsRecipe ? 1 : entry.AvailableStock < 0 ? int.MaxValue : entry.AvailableStock, entry.TradeItemId, entry.TradeItemId is null ? null : entry.TradeItemAmount);
            }
            return stock;
        }
    }
}
