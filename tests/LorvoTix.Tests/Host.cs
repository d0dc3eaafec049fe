using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewModdingAPI.Framework;
using StardewValley;

namespace LorvoTix.Tests;

[CollectionDefinition(Name)]
public sealed class HostCollection : ICollectionFixture<Host>
{
    public const string Name = "host";
}

/// <summary>
/// The real program, headless and in-process: the loader loads bin/game/Mods (the mod and its
/// modules, the config-menu and test-runner stand-ins) and starts a new game once for all tests.
/// The console is captured, since the loader logs every mod's messages there.
/// </summary>
public sealed class Host : IDisposable
{
    private static readonly TimeSpan Step = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);
    private readonly StringBuilder Output = new();
    private readonly TextWriter OriginalOut = Console.Out;
    private readonly string SavePath = Path.Combine(Path.GetTempPath(), $"lorvotix-tests-{Guid.NewGuid():N}.json");
    private int Read;
    private TimeSpan Total;

    public Host()
    {
        Root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(Root, "LorvoTix.sln")))
            Root = Path.GetDirectoryName(Root.TrimEnd(Path.DirectorySeparatorChar)) ?? throw new DirectoryNotFoundException("LorvoTix.sln wasn't found above the test folder.");
        GameDir = Path.Combine(Root, "bin", "game");
        Console.SetOut(new StringWriter(Output));
        Core = new SCore(Path.Combine(GameDir, "Mods"));
        Core.LoadMods();
        Core.Launch();
        Core.StartGame(SavePath);
        // The game loop's first frame, which runs the mod's deferred day-start work.
        Tick();
        StartLog = Take();
    }

    public string Root { get; }
    public string GameDir { get; }
    public SCore Core { get; }
    public string StartLog { get; }

    /// <summary>Runs a console command and returns what it logged.</summary>
    public string Run(string line)
    {
        Take();
        Core.RunCommand(line);
        return Take();
    }

    /// <summary>Asks for Tab completion and returns what the console showed.</summary>
    public (string[] Candidates, string Shown) Complete(string input)
    {
        Take();
        string[] candidates = Core.Complete(input).ToArray();
        return (candidates, Take());
    }

    public void Tick(int count = 1)
    {
        for (int i = 0; i < count; i++)
            Core.Tick(new GameTime(Total += Step, Step));
    }

    /// <summary>Ticks until the condition holds; false if it never did.</summary>
    public bool TickUntil(Func<bool> condition, int limit)
    {
        for (int i = 0; i < limit && !condition(); i++)
            Tick();
        return condition();
    }

    /// <summary>Presses a button with the cursor on the middle of a world tile.</summary>
    public void PressOnTile(SButton button, int tileX, int tileY)
        => Core.PressButton(button, tileX * 64 + 32 - Game1.viewport.X, tileY * 64 + 32 - Game1.viewport.Y);

    public static void Warp(string location, int x, int y, int facing)
    {
        Game1.exitActiveMenu();
        Game1.warpFarmer(location, x, y, facing);
    }

    /// <summary>Holds keyboard keys as the window's input would report them.</summary>
    public static void HoldKeys(params Keys[] keys)
        => typeof(Keyboard).GetMethod("SetKeys", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { keys.ToList() });

    /// <summary>
    /// Remembers what tests change (date, time, money, backpack, clothes, place) and puts it back on
    /// dispose, so tests sharing the one world don't depend on their order.
    /// </summary>
    public IDisposable Keep()
    {
        Farmer player = Game1.player;
        var items = player.Items.ToList();
        var (maxItems, money, hat, shirt, pants, boots) = (player.MaxItems, player.Money, player.hat.Value, player.shirtItem.Value, player.pantsItem.Value, player.boots.Value);
        var (day, time, season, year, daysPlayed) = (Game1.dayOfMonth, Game1.timeOfDay, Game1.currentSeason, Game1.year, Game1.stats.DaysPlayed);
        var (location, tile, facing) = (player.currentLocation.Name, player.TilePoint, player.FacingDirection);
        return new Restore(() =>
        {
            HoldKeys();
            Game1.exitActiveMenu();
            Game1.chatBox.clickAway();
            player.completelyStopAnimatingOrDoingAction();
            (player.movementDirection, player.TemporaryItem, player.CursorSlotItem) = (-1, null, null);
            player.Items.Clear();
            player.Items.AddRange(items);
            (player.MaxItems, player.Money, player.hat.Value, player.shirtItem.Value, player.pantsItem.Value, player.boots.Value) = (maxItems, money, hat, shirt, pants, boots);
            (Game1.dayOfMonth, Game1.timeOfDay, Game1.currentSeason, Game1.year, Game1.stats.DaysPlayed) = (day, time, season, year, daysPlayed);
            Game1.warpFarmer(location, tile.X, tile.Y, facing);
            Tick();
        });
    }

    /// <summary>
    /// Runs the host's draw (world, HUD, menus, chat) and returns the visible (not fully
    /// transparent) text it drew with each text's position. With no graphics device in the
    /// tests, every SpriteBatch draw call is recorded instead of sent to a device.
    /// </summary>
    public List<(string Text, Vector2 Position)> Draw()
    {
        Drawn.Clear();
        if (!DrawPatched)
        {
            var harmony = new Harmony("tests.drawing");
            foreach (MethodInfo method in typeof(SpriteBatch).GetMethods().Where(m => m.Name is "Draw" or "DrawString"))
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(Host), nameof(Record)));
            DrawPatched = true;
        }
        Core.Draw((SpriteBatch)RuntimeHelpers.GetUninitializedObject(typeof(SpriteBatch)));
        return Drawn.ToList();
    }

    private static bool DrawPatched;
    private static readonly List<(string Text, Vector2 Position)> Drawn = new();

    private static bool Record(object[] __args)
    {
        if (__args[1] is string or StringBuilder && __args[3] is Color { A: > 0 })
            Drawn.Add((__args[1].ToString(), (Vector2)__args[2]));
        return false;
    }

    public void Dispose()
    {
        Console.SetOut(OriginalOut);
        File.Delete(SavePath);
    }

    private string Take()
    {
        string text = Output.ToString(Read, Output.Length - Read);
        Read = Output.Length;
        return text;
    }

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
