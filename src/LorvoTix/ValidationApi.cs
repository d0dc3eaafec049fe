/*
 * Runs the "qol" validation suite against a live save and reports string-keyed results to a caller
 * that drives Preflight, Setup, Update, Verify and Cleanup. Setup must run first: it resets and
 * fills two private tables, Gameplay with pass/fail checks and ModuleDiagnostics with detail
 * strings, by changing game state directly, calling module methods through reflection, and copying
 * the status tables that injected managers report. Verify then merges both tables with the
 * module-load status from Status, so its verdict depends on what the last Setup recorded. The
 * remaining public methods forward BetterRanching drawing calls to that module's API through
 * dynamic dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.Menus;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;

namespace LorvoTix
{
    public sealed partial class ValidationApi
    {
        /// <summary>
        /// modData key that tags the chicken Setup creates when no homestead animal exists.
        /// </summary>
        private const string ValidationAnimalKey = "garnovex.LorvoTix/ValidationAnimal";
        /// <summary>
        /// Expected modules; Status compares their keys with Loaded and lists them under
        /// "Expected".
        /// </summary>
        private readonly ModuleDefinition[] Definitions;
        private readonly IDictionary<string, Mod> Loaded;
        /// <summary>
        /// Module key to failure message; a single entry makes Status report FAILED.
        /// </summary>
        private readonly IDictionary<string, string> Failures;
        private readonly SkullCavernElevatorManager SkullCavernElevator;
        private readonly TrellisPassThrough TrellisPassThrough;
        private readonly PierreStoreHours PierreStoreHours;
        private readonly PanEquipmentManager PanEquipment;
        private readonly WillyFishingManager WillyFishing;
        private readonly WillyCompetitionManager WillyCompetition;
        private readonly SolarianQuestManager SolarianQuest;
        private readonly ChatEnhancements Chat;
        /// <summary>
        /// Check name to result. Verify requires exactly 65 entries, all true.
        /// </summary>
        private readonly Dictionary<string, bool> Gameplay = new(StringComparer.Ordinal);
        /// <summary>
        /// Detail strings copied verbatim into Verify's output; they never affect the verdict.
        /// </summary>
        private readonly Dictionary<string, string> ModuleDiagnostics = new(StringComparer.Ordinal);
        /// <summary>
        /// Stays "not-run" until Setup records the location it used.
        /// </summary>
        private string FixtureLocation = "not-run";

        internal ValidationApi(ModuleDefinition[] definitions, IDictionary<string, Mod> loaded,
            IDictionary<string, string> failures, SkullCavernElevatorManager skullCavernElevator,
            TrellisPassThrough trellisPassThrough, PierreStoreHours pierreStoreHours,
            PanEquipmentManager panEquipment, WillyFishingManager willyFishing,
            WillyCompetitionManager willyCompetition, SolarianQuestManager solarianQuest, ChatEnhancements chat)
        {
            Definitions = definitions;
            Loaded = loaded;
            Failures = failures;
            SkullCavernElevator = skullCavernElevator;
            this.TrellisPassThrough = trellisPassThrough;
            PierreStoreHours = pierreStoreHours;
            PanEquipment = panEquipment;
            WillyFishing = willyFishing;
            WillyCompetition = willyCompetition;
            SolarianQuest = solarianQuest;
            Chat = chat;
        }

        public IReadOnlyList<string> GetTestSuiteIds() => new[] { "qol" };
        public IReadOnlyList<string> GetTestDependencies(string suiteId) => Array.Empty<string>();
        /// <summary>
        /// Preflight does not touch the game; it only reports module load state, renamed to READY
        /// on success.
        /// </summary>
        public IDictionary<string, string> Preflight(string suiteId) => Ready();

        public IDictionary<string, string> Setup(string suiteId)
        {
            // Returns FAILED without running or clearing anything when no world is loaded or this
            // instance is not the host.
            if (!Context.IsWorldReady || !Context.IsMainPlayer)
                return new Dictionary<string, string> { ["State"] = "FAILED", ["Message"] = "QoL validation requires the host to load a disposable save." };
            // Cleared so a repeated Setup cannot carry stale entries into the 65-entry count.
            Gameplay.Clear();
            ModuleDiagnostics.Clear();
            var location = Game1.currentLocation; FixtureLocation = location.NameOrUniqueName;
            // Invoke can reach only a non-public instance method; here it is "command", given the
            // command name and a one-element argument array.
            Invoke("BiggerBackpack", "command", "player_setbackpacksize", new[] { "48" });
            // Passes only when MaxItems is exactly 48 and the Items list already holds at least 48
            // slots.
            Gameplay["BiggerBackpack48Slots"] = Game1.player.MaxItems == 48 && Game1.player.Items.Count >= 48;
            Gameplay["BiggerBackpackCapacity"] = Game1.player.MaxItems == 48 && Game1.player.Items.Count >= 48;
            // False if the API method is missing or returns anything other than true; a missing
            // module or API throws instead.
            Gameplay["AutomaticGateOpenClose"] = InvokeApiBool("AutomaticGates", "ValidateOpenAndClose");
            // A missing Robin throws out of Setup, so Verify would report whatever an earlier run
            // left behind.
            var robin = Game1.getCharacterFromName("Robin", mustBeVillager: true, includeEventActors: false) ?? throw new InvalidOperationException("Robin wasn't available for Friends Forever validation.");
            // The indexer below relies on changeFriendship having created Robin's entry; otherwise
            // it throws KeyNotFoundException.
            if (!Game1.player.friendshipData.TryGetValue(robin.Name, out var friendship))
            {
                Game1.player.changeFriendship(1, robin);
                friendship = Game1.player.friendshipData[robin.Name];
            }
            // Reset so that a true value after EndDay can only come from the FriendsForever
            // handler.
            friendship.TalkedToToday = false;
            // Homestead animals are those on any Farm location whose name is not "Farm".
            var animals = Game1.locations.OfType<Farm>()
                .Where(farm => farm.NameOrUniqueName != "Farm")
                .SelectMany(farm => farm.getAllFarmAnimals())
                .ToArray();
            // When no such farm exists, animals stays empty and the homestead check below fails
            // because of its Length > 0 test.
            if (animals.Length == 0 && Game1.locations.OfType<Farm>().FirstOrDefault(farm => farm.NameOrUniqueName != "Farm") is { } homestead)
            {
                var animal = new FarmAnimal("White Chicken", Game1.Multiplayer.getNewID(), Game1.player.UniqueMultiplayerID) { Name = "Fjord Validation Animal" };
                animal.modData[ValidationAnimalKey] = "true";
                homestead.Animals.Add(animal.myID.Value, animal);
                animals = new[] { animal };
            }
            // Cleared so that wasPet being true afterwards shows the module petted each animal.
            foreach (var animal in animals)
                animal.wasPet.Value = false;
            // EndDay is the module's non-public DayEnding handler, reached by reflection with a null
            // sender and null event args; renaming it throws MissingMethodException here.
            Invoke("FriendsForever", "EndDay", null, null);
            Gameplay["FriendsForeverNpc"] = friendship.TalkedToToday;
            Gameplay["FriendsForeverHomesteadAnimals"] = animals.Length > 0 && animals.All(animal => animal.wasPet.Value);
            // Throws if the location has no free tile inside its two-tile margin.
            var tile = FindOpenTile(location);
            var bush = new Bush(tile, 0, location, -1);
            location.largeTerrainFeatures.Add(bush);
            bool destroyable = bush.isDestroyable();
            // The highest-upgrade axe in the inventory is used; without one, destroyed stays false
            // and the bush check fails.
            var axe = Game1.player.Items.OfType<Axe>().OrderByDescending(tool => tool.UpgradeLevel).FirstOrDefault();
            bool destroyed = false;
            if (axe is not null)
                for (int attempt = 0; attempt < 20 && !destroyed; attempt++)
                    destroyed = bush.performToolAction(axe, 0, tile);
            // The bush is removed only after a successful destroy; otherwise it stays in the
            // location.
            if (destroyed) location.largeTerrainFeatures.Remove(bush);
            Gameplay["DestroyableBush"] = destroyable && destroyed;
            Gameplay["DestroyableBushAuthority"] = InvokeApiBool("DestroyableBushes", "ValidateMultiplayerPolicy");
            ValidatePierresGeneralStore();
            // Both policies check the game's loaded data assets, not the player's state.
            Gameplay["UpgradeRecipePolicy"] = CraftingRecipePolicy.HasExpectedRecipes(DataLoader.CraftingRecipes(Game1.content));
            Gameplay["ChestRecipeShops"] = ChestRecipeShopPolicy.HasExpectedListings(DataLoader.Shops(Game1.content));
            // Each expected ingredient prefix is recorded as a diagnostic under
            // "UpgradeRecipes.<recipe>".
            foreach (var (recipe, prefix) in CraftingRecipePolicy.ExpectedIngredientPrefixes)
            {
                ModuleDiagnostics["UpgradeRecipes." + recipe] = prefix;
            }
            // A module that is not loaded, lacks GetValidationStatus or returns no "State" of
            // "PASSED" gets false; any status it does return is copied with the module name as
            // prefix.
            foreach (var module in new[] { "BillboardTV", "FastAnimations", "GardenPotOptions", "PrismaticTools", "ZoomLevel" })
            {
                var status = InvokeApi(module, "GetValidationStatus") as IDictionary<string, string>;
                bool gameplay = status is not null && status.TryGetValue("State", out var state) && state == "PASSED";
                Gameplay[module + "Gameplay"] = gameplay;
                if (status is not null)
                    foreach (var (key, value) in status)
                        ModuleDiagnostics[module + "." + key] = value;
            }
            // Each manager's keys are added under its own prefix, so the number of keys they
            // report counts toward Verify's 65.
            foreach (var (key, value) in SkullCavernElevator.GetValidationStatus())
                Gameplay["SkullCavernElevator." + key] = value;
            foreach (var (key, value) in TrellisPassThrough.GetValidationStatus())
                Gameplay["TrellisPassThrough." + key] = value;
            foreach (var (key, value) in PanEquipment.GetValidationStatus())
                Gameplay["PanningPan." + key] = value;
            foreach (var (key, value) in WillyFishing.GetValidationStatus())
                Gameplay["WillyFishing." + key] = value;
            foreach (var (key, value) in WillyCompetition.GetValidationStatus())
                Gameplay["WillyCompetition." + key] = value;
            foreach (var (key, value) in SolarianQuest.GetValidationStatus())
                Gameplay["SolarianQuest." + key] = value;
            foreach (var (key, value) in Chat.GetValidationStatus())
                Gameplay["Chat." + key] = value;
            return new Dictionary<string, string>
            {
                ["State"] = "READY",
                ["Message"] = "Exercised 48-slot backpack, NPC and Homestead-animal friendship protection, axe destruction of a real bush, and Pierre's Wednesday/Sunday shop contract."
            };
        }

        /// <summary>
        /// Setup does all the work, so Update reports COMPLETE at once.
        /// </summary>
        public IDictionary<string, string> Update(string suiteId) => new Dictionary<string, string> { ["State"] = "COMPLETE" };

        public IDictionary<string, string> Verify(string suiteId)
        {
            var status = Status();
            // Results are stored as bool.ToString(), that is "True" or "False".
            foreach (var (key, value) in Gameplay)
                status[key] = value.ToString();
            foreach (var (key, value) in ModuleDiagnostics)
                status[key] = value;
            status["FixtureLocation"] = FixtureLocation;
            // Setup writes 14 keys directly; the manager statuses and other checks must bring the
            // total to exactly 65. Adding or removing a check without changing this number fails
            // the suite, and Verify without Setup sees 0 entries and fails.
            bool gameplayPass = Gameplay.Count == 65 && Gameplay.Values.All(value => value);
            // PASSED needs both a clean module load and every gameplay check passing.
            status["State"] = status["State"] == "PASSED" && gameplayPass ? "PASSED" : "FAILED";
            status["PlayerChecklist"] = "Use the supplied prismatic axe/pickaxe, Farm Mover, Iridium Rod, Horse Flute, and Return Scepter for optional visual/input checks.";
            return status;
        }

        public void Cleanup(string suiteId) { }

        /// <summary>
        /// Dynamic dispatch binds at runtime, so a signature mismatch with the BetterRanching API
        /// throws RuntimeBinderException when called.
        /// </summary>
        public void DrawHeartBubble(SpriteBatch spriteBatch, Character character, Func<bool> displayHeart)
        {
            dynamic api = BetterRanchingApi();
            api.DrawHeartBubble(spriteBatch, character, displayHeart);
        }

        public void DrawHeartBubble(SpriteBatch spriteBatch, float xPosition, float yPosition, int spriteWidth, Func<bool> displayHeart)
        {
            dynamic api = BetterRanchingApi();
            api.DrawHeartBubble(spriteBatch, xPosition, yPosition, spriteWidth, displayHeart);
        }

        public void DrawItemBubble(SpriteBatch spriteBatch, FarmAnimal animal, bool ranchingInProgress)
        {
            dynamic api = BetterRanchingApi();
            api.DrawItemBubble(spriteBatch, animal, ranchingInProgress);
        }

        public void DrawItemBubble(SpriteBatch spriteBatch, float xPosition, float yPosition, int spriteWidth, bool isShortTarget, int produceIcon, Func<bool> displayItem, Func<bool> displayHeart)
        {
            dynamic api = BetterRanchingApi();
            api.DrawItemBubble(spriteBatch, xPosition, yPosition, spriteWidth, isShortTarget, produceIcon, displayItem, displayHeart);
        }

        /// <summary>
        /// Throws rather than returning null, so every drawing call fails loudly when the module or
        /// its API is absent.
        /// </summary>
        private object BetterRanchingApi()
        {
            if (!Loaded.TryGetValue("BetterRanching", out var module))
                throw new InvalidOperationException("BetterRanching module isn't loaded.");
            return module.GetApi() ?? throw new InvalidOperationException("BetterRanching API isn't available.");
        }

        /// <summary>
        /// GetMethod throws AmbiguousMatchException for overloaded names, and exceptions raised by
        /// the target arrive wrapped in TargetInvocationException.
        /// </summary>
        private void Invoke(string moduleKey, string method, params object[] arguments)
        {
            if (!Loaded.TryGetValue(moduleKey, out var module))
                throw new InvalidOperationException(moduleKey + " isn't loaded.");
            var bindingMethod = module.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new MissingMethodException(module.GetType().FullName, method);
            bindingMethod.Invoke(module, arguments);
        }

        /// <summary>
        /// Looks up a public static method on the module type and unboxes its result, so a null or
        /// non-int return throws.
        /// </summary>
        private int InvokeStaticInt(string moduleKey, string method, params object[] arguments)
        {
            if (!Loaded.TryGetValue(moduleKey, out var module))
                throw new InvalidOperationException(moduleKey + " isn't loaded.");
            var bindingMethod = module.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Static)
                ?? throw new MissingMethodException(module.GetType().FullName, method);
            return (int)bindingMethod.Invoke(null, arguments)!;
        }

        /// <summary>
        /// Unlike InvokeApi, throws when the module or API is missing but returns false when the
        /// method is missing.
        /// </summary>
        private bool InvokeApiBool(string moduleKey, string method)
        {
            if (!Loaded.TryGetValue(moduleKey, out var module))
                throw new InvalidOperationException(moduleKey + " isn't loaded.");
            var api = module.GetApi() ?? throw new InvalidOperationException(moduleKey + " validation API isn't available.");
            var result = api.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance)?.Invoke(api, null);
            return result is bool value && value;
        }

        /// <summary>
        /// Returns null in every missing case: module, API or method.
        /// </summary>
        private object? InvokeApi(string moduleKey, string method)
        {
            if (!Loaded.TryGetValue(moduleKey, out var module))
                return null;
            var api = module.GetApi();
            return api?.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance)?.Invoke(api, null);
        }

        /// <summary>
        /// Uses the "Buy General" action at tile (0,0); a DialogueBox opening in response, rather
        /// than another kind of menu, counts as the counter being closed.
        /// </summary>
        private static bool IsPierresCounterClosed(GameLocation seedShop)
        {
            Game1.exitActiveMenu();
            bool handled = seedShop.performAction(new[] { "Buy", "General" }, Game1.player, new xTile.Dimensions.Location(0, 0));
            bool closingDialogue = handled && Game1.activeClickableMenu is DialogueBox;
            // Closed again so the check leaves no menu open for later steps.
            Game1.exitActiveMenu();
            return closingDialogue;
        }

        /// <summary>
        /// Entries are split on '/', each read as "time location ...". For example "900 SeedShop 5
        /// 5 0" matches since 830 &lt;= 900 &lt; 2100, while "2100 SeedShop" does not.
        /// </summary>
        private static bool HasSeedShopStopDuringSundayAwayHours(string schedule)
        {
            foreach (var entry in schedule.Split('/'))
            {
                var parts = entry.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && int.TryParse(parts[0], out int time) && time >= 830 && time < 2100
                    && parts[1].Equals("SeedShop", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Scans every tile's Buildings Action property, using layer 0 for the size.
        /// "LockedDoorWarp 6 29 SeedShop 900 2100" matches: the fourth token is SeedShop and the
        /// fifth is 900.
        /// </summary>
        private static bool HasNineAmSeedShopDoor(GameLocation town)
        {
            int width = town.Map.Layers[0].LayerWidth;
            int height = town.Map.Layers[0].LayerHeight;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    string action = town.doesTileHaveProperty(x, y, "Action", "Buildings");
                    if (string.IsNullOrWhiteSpace(action))
                        continue;
                    var parts = action.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 5 && parts[0] == "LockedDoorWarp"
                        && parts[3] == "SeedShop" && parts[4] == "900")
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Scans row by row from (2,2) and returns the first tile with no object, no large terrain
        /// feature covering its pixel (x*64+1, y*64+1), and a Back-layer tile. Tile (3,2) tests
        /// pixel (193,129).
        /// </summary>
        private static Vector2 FindOpenTile(GameLocation location)
        {
            int width = location.Map.Layers[0].LayerWidth, height = location.Map.Layers[0].LayerHeight;
            for (int y = 2; y < height - 2; y++)
                for (int x = 2; x < width - 2; x++)
                {
                    var tile = new Vector2(x, y);
                    if (!location.Objects.ContainsKey(tile)
                        && location.largeTerrainFeatures.All(feature => !feature.getBoundingBox().Contains(x * 64 + 1, y * 64 + 1))
                        && location.Map.GetLayer("Back")?.Tiles[x, y] is not null)
                        return tile;
                }
            throw new InvalidOperationException("No open tile was available for the QoL bush fixture.");
        }

        /// <summary>
        /// PASSED requires no failures and every expected key present in Loaded; extra loaded
        /// modules do not matter.
        /// </summary>
        private Dictionary<string, string> Status()
        {
            bool passed = Failures.Count == 0 && Definitions.All(p => Loaded.ContainsKey(p.Key));
            return new Dictionary<string, string>
            {
                ["State"] = passed ? "PASSED" : "FAILED",
                ["Expected"] = string.Join(",", Definitions.Select(p => p.Key)),
                ["Loaded"] = string.Join(",", Loaded.Keys),
                ["Failures"] = string.Join("; ", Failures.Select(p => p.Key + ": " + p.Value))
            };
        }

        /// <summary>
        /// Only PASSED becomes READY; FAILED is returned unchanged.
        /// </summary>
        private Dictionary<string, string> Ready()
        {
            var status = Status();
            if (status["State"] == "PASSED")
                status["State"] = "READY";
            return status;
        }
    }
}
