// Stands in for the mod loader's core: mod loading, the game loop events, day end and saving, input, console commands and content edits.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI.Events;
using StardewModdingAPI.Framework.Logging;
using StardewValley;

namespace StardewModdingAPI.Framework
{
    // The headless core: the window (SGame) and the tests both drive the game through it.
    public class SCore
    {
        internal static readonly IMonitor Log = new Monitor("SMAPI");
        internal static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true, IncludeFields = true, PropertyNameCaseInsensitive = true, AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Converters = { new JsonStringEnumConverter() }
        };
        internal static GraphicsDevice Device;

        internal readonly ModEvents Events = new();
        internal readonly CommandManager Commands = new();
        internal readonly ConsoleLineEditor LineEditor = new();
        internal readonly List<ModMetadata> Mods = new();
        internal readonly HashSet<SButton> Suppressed = new();
        private readonly string modsPath;
        private string savePath;
        private uint ticks;
        private int lastTime;
        private GameLocation lastLocation;

        public SCore(string modsPath)
        {
            this.modsPath = modsPath;
            Commands.Add(null, "help", "Lists the console commands, or shows one command's documentation.\n\nUsage: help\nUsage: help <command>", Commands.Help);
            Game1.content = new SContentManager(this);
        }

        internal ModMetadata FindMod(string uniqueID) => Mods.FirstOrDefault(mod => mod.Manifest.UniqueID.Equals(uniqueID, StringComparison.OrdinalIgnoreCase));

        // Every folder of the Mods folder with a manifest.json: its EntryDll holds the one Mod
        // subclass. All mods are registered before any Entry runs, so Entry can look others up.
        public void LoadMods()
        {
            foreach (string folder in Directory.GetDirectories(modsPath).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                string manifestPath = Path.Combine(folder, "manifest.json");
                if (!File.Exists(manifestPath))
                    continue;
                try
                {
                    var mod = new ModMetadata(folder, Manifest.Parse(File.ReadAllText(manifestPath)));
                    Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, mod.Manifest.EntryDll));
                    Type type = assembly.GetTypes().Single(t => !t.IsAbstract && t.IsSubclassOf(typeof(Mod)));
                    Mod instance = (Mod)Activator.CreateInstance(type);
                    instance.ModManifest = mod.Manifest;
                    instance.Monitor = new Monitor(mod.DisplayName);
                    instance.Helper = new ModHelper(mod, this);
                    mod.Mod = instance;
                    Mods.Add(mod);
                }
                catch (Exception ex)
                {
                    Log.Log($"Couldn't load the mod in {folder}: {ex.GetBaseException().Message}", LogLevel.Error);
                }
            }
            Log.Log($"Loaded {Mods.Count} mods:\n" + string.Join("\n", Mods.Select(m => $"   {m.DisplayName} {m.Manifest.Version} by {m.Manifest.Author} | {m.Manifest.Description}")), LogLevel.Info);
            foreach (ModMetadata mod in Mods)
            {
                try { mod.Mod.Entry(mod.Mod.Helper); }
                catch (Exception ex) { Log.Log($"{mod.DisplayName} failed on entry and might not work correctly:\n{ex}", LogLevel.Error); }
            }
        }

        public void Launch() => Events.Raise(nameof(Events.GameLaunched), new GameLaunchedEventArgs());

        // Loads the save when it exists, else builds a new game; a save path given here is also
        // where each day end writes the save.
        public void StartGame(string savePath)
        {
            this.savePath = savePath;
            if (savePath != null && File.Exists(savePath))
            {
                SaveGame.Load(savePath);
                // Each save is written at the end of its day, so the game resumes the next morning.
                if (Game1.timeOfDay >= 2600)
                    Game1.NewDay();
                Log.Log($"Loaded the save from {savePath} ({Game1.currentSeason} {Game1.dayOfMonth}, year {Game1.year}).", LogLevel.Info);
            }
            else
                Game1.CreateNewGame();
            Context.IsWorldReady = true;
            SyncWorld();
            Events.Raise(nameof(Events.SaveLoaded), new SaveLoadedEventArgs());
            Events.Raise(nameof(Events.DayStarted), new DayStartedEventArgs());
        }

        public void Tick(GameTime time)
        {
            if (Context.IsWorldReady)
            {
                Game1.UpdateGame(time);
                if (Game1.currentLocation != lastLocation)
                {
                    GameLocation old = lastLocation;
                    lastLocation = Game1.currentLocation;
                    Events.Raise(nameof(Events.Warped), new WarpedEventArgs(Game1.player, old, lastLocation));
                }
                if (Game1.timeOfDay != lastTime)
                {
                    lastTime = Game1.timeOfDay;
                    Events.Raise(nameof(Events.TimeChanged), new TimeChangedEventArgs(lastTime));
                }
                if (Game1.DayEndRequested)
                    EndDay();
            }
            ticks++;
            Events.Raise(nameof(Events.UpdateTicked), new UpdateTickedEventArgs());
            if (ticks % 60 == 0)
                Events.Raise(nameof(Events.OneSecondUpdateTicked), new OneSecondUpdateTickedEventArgs());
        }

        public void EndDay()
        {
            Events.Raise(nameof(Events.DayEnding), new DayEndingEventArgs());
            Events.Raise(nameof(Events.Saving), new SavingEventArgs());
            if (savePath != null)
            {
                SaveGame.Save(savePath);
                Log.Log($"Saved the game to {savePath}.", LogLevel.Info);
            }
            Game1.NewDay();
            Game1.DayEndRequested = false;
            SyncWorld();
            Events.Raise(nameof(Events.DayStarted), new DayStartedEventArgs());
        }

        // A fresh world or a new morning is the starting point, not a warp or a clock change.
        private void SyncWorld() => (lastLocation, lastTime) = (Game1.currentLocation, Game1.timeOfDay);

        public void RunCommand(string line) => Commands.Trigger(line);

        public IEnumerable<string> Complete(string input)
        {
            string[] candidates = Commands.GetCompletions(input).ToArray();
            LineEditor.DisplayCandidates(input, candidates);
            return candidates;
        }

        // A button at screen pixel (x, y): mods see it first, then the game handles it unless a mod suppressed it.
        public void PressButton(SButton button, int x, int y)
        {
            Suppressed.Clear();
            Events.Raise(nameof(Events.ButtonPressed), new ButtonPressedEventArgs(button, new CursorPosition(x, y)));
            if (Suppressed.Contains(button))
                return;
            if (button == SButton.MouseLeft)
                Game1.OnLeftClick(x, y);
            else if (button == SButton.MouseRight)
                Game1.OnRightClick(x, y);
            else if (button < SButton.MouseLeft)
                Game1.OnKeyPressed((Keys)button);
        }

        public void Draw(SpriteBatch b)
        {
            Game1.DrawWorld(b);
            Events.Raise(nameof(Events.RenderedWorld), new RenderedWorldEventArgs(b));
            Game1.DrawHud(b);
            Events.Raise(nameof(Events.RenderedHud), new RenderedHudEventArgs(b));
            Game1.DrawMenus(b);
        }
    }

    // The cursor in screen pixels, the world tile under it, and the tile the player would act on:
    // the cursor's tile when it touches the player's tile, else the tile the player faces.
    internal sealed class CursorPosition : ICursorPosition
    {
        public CursorPosition(int x, int y)
        {
            Tile = new Vector2((x + Game1.viewport.X) / Game1.tileSize, (y + Game1.viewport.Y) / Game1.tileSize);
            Vector2 player = Game1.player?.Tile ?? Tile;
            GrabTile = Math.Abs(Tile.X - player.X) <= 1 && Math.Abs(Tile.Y - player.Y) <= 1 ? Tile
                : player + Game1.player.FacingDirection switch { 0 => new Vector2(0, -1), 1 => new Vector2(1, 0), 2 => new Vector2(0, 1), _ => new Vector2(-1, 0) };
        }

        public Vector2 Tile { get; }
        public Vector2 GrabTile { get; }
    }

    // The game's content manager with mod edits: each load raises AssetRequested, then applies
    // the requested edits to the game's data in priority order (earliest first, ties in request order).
    internal sealed class SContentManager(SCore core) : LocalizedContentManager
    {
        public override T Load<T>(string assetName)
        {
            var request = new AssetRequestedEventArgs(new AssetName(assetName));
            core.Events.Raise(nameof(core.Events.AssetRequested), request);
            T data = base.Load<T>(assetName);
            var asset = new AssetData(data);
            foreach (var edit in request.Edits.OrderBy(e => e.Priority))
                edit.Edit(asset);
            return (T)asset.Data;
        }
    }

    internal sealed class AssetName(string name) : IAssetName
    {
        private static string Normalize(string value) => value.Replace('\\', '/').Trim('/', ' ');
        public string BaseName { get; } = Normalize(name);
        public bool IsEquivalentTo(string assetName) => BaseName.Equals(Normalize(assetName), StringComparison.OrdinalIgnoreCase);
        public override string ToString() => BaseName;
    }

    internal sealed class AssetData(object data) : IAssetData
    {
        public object Data => data;
        public IAssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>() => new DictionaryData<TKey, TValue>((IDictionary<TKey, TValue>)data);

        private sealed class DictionaryData<TKey, TValue>(IDictionary<TKey, TValue> data) : IAssetDataForDictionary<TKey, TValue>
        {
            public IDictionary<TKey, TValue> Data => data;
        }
    }
}
