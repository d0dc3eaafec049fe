/*
 * Loads a fixed list of bundled mod assemblies as hosted modules inside this one mod, after
 * setting up its own content edits and Harmony-based feature managers. Entry first registers an
 * assembly resolver and an asset handler, then builds every manager around one shared Harmony
 * instance, and only then loads each module in array order. A module that fails to load records
 * its error and rethrows, so Entry stops at that module and later ones never load. GetApi hands
 * the loaded and failed module maps and the managers to a validation object.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.GameData;
using StardewValley.GameData.Shops;
using StardewValley.GameData.Machines;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Menus;
using StardewValley.Monsters;
using StardewValley.Objects;
using DalroVel.Shared;
using xTile.Dimensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;
using System.Text.Json;

namespace LorvoTix
{
    /// <summary>The LorvoTix module host.</summary>
    public sealed class ModEntry : Mod
    {
        /// <summary>
        /// Keyed by module Key, case-insensitively; an entry is added only after that module's
        /// Entry returns without throwing.
        /// </summary>
        private readonly Dictionary<string, Mod> Loaded = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the innermost exception message per Key; because a failure aborts the loading
        /// loop, it gains at most one entry during Entry.
        /// </summary>
        private readonly Dictionary<string, string> Failures = new(StringComparer.OrdinalIgnoreCase);
        private SkullCavernElevatorManager SkullCavernElevator;
        private TrellisPassThrough TrellisPassThrough;
        private PierreStoreHours PierreStoreHours;
        private PanEquipmentManager PanEquipment;
        private WillyFishingManager WillyFishing;
        private WillyCompetitionManager WillyCompetition;
        private SolarianQuestManager SolarianQuest;
        private ChatEnhancements Chat;
        private ShopPurchaseHotkey ShopPurchaseHotkey;
        private CommandHub Commands;

        /// <summary>
        /// Each record gives the folder name under modules (also the map key), the assembly file
        /// name, and the ID used for manifest lookup and hosted-module resolution; array order is
        /// load order.
        /// </summary>
        private static readonly ModuleDefinition[] Definitions =
        {
            new("AutomaticGates", "AutomaticGates.dll", "Rakiin.AutomaticGates"), new("BetterRanching", "BetterRanching.dll", "BetterRanching"),
            new("BillboardTV", "BillboardTV.dll", "org.thetorg.billboardtv"), new("DestroyableBushes", "DestroyableBushes.dll", "Esca.DestroyableBushes"),
            new("Field_Harvest", "FieldHarvest.dll", "prism99.aedenthorn.FieldHarvest"), new("FriendsForever", "FriendsForever.dll", "IsaacS.FriendsForever"),
            new("MoreRain", "MoreRain.dll", "Omegasis.MoreRain"), new("SelfServe", "SelfServe.dll", "NeverToxic.SelfServe"),
            new("SitForStaminaMod", "SitForStamina.dll", "Entoarox.SitForStamina"), new("SkipIntro", "SkipIntro.dll", "Pathoschild.SkipIntro"),
            new("BiggerBackpack", "BiggerBackpack.dll", "spacechase0.BiggerBackpack"), new("FastAnimations", "FastAnimations.dll", "Pathoschild.FastAnimations"),
            new("GardenPotOptions", "GardenPotOptions.dll", "NCarigon.GardenPotOptions"), new("PrismaticTools", "PrismaticTools.dll", "iargue.PrismaticToolsContinued"),
            new("ZoomLevel", "ZoomLevel.dll", "thespbgamer.ZoomLevel")
        };

        public override void Entry(IModHelper helper)
        {
            // Registered before any module loads, so a module's dependency assemblies can be found
            // by file name anywhere under the modules folder.
            AssemblyLoadContext.Default.Resolving += ResolveComponentAssembly;
            helper.Events.Content.AssetRequested += OnAssetRequested;
            // One Harmony instance, identified by this mod's unique ID, is shared by every manager
            // below.
            var harmony = new Harmony(ModManifest.UniqueID);
            // The instance is not stored, so nothing in this class refers to it again.
            _ = new FjordTooltipCategoryManager(harmony);
            Commands = new CommandHub(helper, Monitor, harmony);
            SkullCavernElevator = new SkullCavernElevatorManager(helper, Monitor, ModManifest, harmony);
            TrellisPassThrough = new TrellisPassThrough(harmony);
            PierreStoreHours = new PierreStoreHours(harmony);
            PanEquipment = new PanEquipmentManager(helper, Monitor, harmony);
            WillyFishing = new WillyFishingManager(harmony);
            WillyCompetition = new WillyCompetitionManager(helper, Monitor, ModManifest, harmony);
            SolarianQuest = new SolarianQuestManager(helper, Monitor, ModManifest, harmony);
            Chat = new ChatEnhancements(harmony);
            ShopPurchaseHotkey = new ShopPurchaseHotkey(helper, ModManifest, harmony);
            // Runs after all managers exist; an exception from Load propagates out of Entry and
            // skips the remaining definitions.
            foreach (ModuleDefinition definition in Definitions)
                Load(definition);
        }

        private static void OnAssetRequested(object sender, AssetRequestedEventArgs e)
        {
            // Late priority places these edits after edits made at normal priority.
            if (e.NameWithoutLocale.IsEquivalentTo("Data/CraftingRecipes"))
                e.Edit(asset => CraftingRecipePolicy.Apply(asset.AsDictionary<string, string>().Data), AssetEditPriority.Late);
            else if (e.NameWithoutLocale.IsEquivalentTo("Data/Shops"))
                e.Edit(asset =>
                {
                    // A false result means the expected shop entries were absent, and throwing
                    // turns that into a failed edit instead of an unchanged asset.
                    if (!ChestRecipeShopPolicy.Apply(asset.AsDictionary<string, ShopData>().Data))
                        throw new InvalidOperationException("The required Carpenter or Dwarf shop data is missing.");
                }, AssetEditPriority.Late);
        }

        /// <summary>
        /// A new object is built on each call; if called before Entry, the manager fields are still
        /// null.
        /// </summary>
        public override object GetApi() => new ValidationApi(Definitions, Loaded, Failures, SkullCavernElevator, TrellisPassThrough, PierreStoreHours, PanEquipment, WillyFishing, WillyCompetition, SolarianQuest, Chat);

        private void Load(ModuleDefinition definition)
        {
            try
            {
                // Loads modules/Key/Assembly under this mod's folder; Single requires exactly one
                // concrete Mod subclass, and zero or several throws into the catch below.
                Mod module = (Mod)Activator.CreateInstance(PackageFiles.LoadAssembly(Path.Combine(Helper.DirectoryPath, "modules", definition.Key, definition.Assembly)).GetTypes().Single(type => !type.IsAbstract && typeof(Mod).IsAssignableFrom(type)));
                // The helper is a proxy scoped to this module's Key and ID, which can look up
                // sibling modules through ResolveHostedModule.
                SetModProperty(module, nameof(Helper), ModuleHelperProxy.Create(Helper, definition.Key, definition.LegacyId, ModManifest, ResolveHostedModule));
                SetModProperty(module, nameof(Monitor), Monitor);
                // Uses the registered manifest for the module's ID when one exists, otherwise this
                // mod's own manifest.
                SetModProperty(module, nameof(ModManifest), Helper.ModRegistry.Get(definition.LegacyId)?.Manifest ?? ModManifest);
                // Called only after all three properties are set, since the module receives its
                // Helper here.
                module.Entry(module.Helper);
                Loaded[definition.Key] = module;
                Monitor.Log($"Loaded {definition.Key} as a LorvoTix module.");
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps nested exceptions, so an error wrapped by reflection is
                // recorded by its innermost message.
                Failures[definition.Key] = ex.GetBaseException().Message;
                Monitor.Log($"Couldn't load LorvoTix module {definition.Key}: {ex}", LogLevel.Error);
                // Rethrown so the whole host's Entry fails instead of running without a required
                // module.
                throw new InvalidOperationException($"Required LorvoTix module {definition.Key} failed to initialize.", ex);
            }
        }

        private Mod ResolveHostedModule(string legacyId)
        {
            ModuleDefinition definition = Definitions.FirstOrDefault(item => item.LegacyId.Equals(legacyId, StringComparison.OrdinalIgnoreCase));
            // Returns null both for an unknown ID and for a module that hasn't loaded yet, such as
            // one later in the array.
            return definition is not null && Loaded.TryGetValue(definition.Key, out Mod module) ? module : null;
        }

        private Assembly ResolveComponentAssembly(AssemblyLoadContext _, AssemblyName name)
        {
            // Takes the first file with a matching name across all module subfolders, so duplicate
            // names resolve to whichever is enumerated first.
            string path = PackageFiles.EnumerateFiles(Path.Combine(Helper.DirectoryPath, "modules"), name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
            return path is null ? null : PackageFiles.LoadAssembly(path);
        }

        /// <summary>
        /// Looks the property up on the base Mod type by name, so a misspelled name makes
        /// GetProperty return null and the call throw.
        /// </summary>
        private static void SetModProperty(Mod module, string name, object value) => typeof(Mod).GetProperty(name).SetValue(module, value);
    }
}
