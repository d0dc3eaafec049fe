// Stands in for the mod loader's launcher: the game window, the game loop and the console, or a headless loop with --headless.
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI.Framework;
using StardewValley;

namespace StardewModdingAPI
{
    public static class Program
    {
        // Usage: StardewModdingAPI [--headless] [--save <path>]
        public static void Main(string[] args)
        {
            int save = Array.IndexOf(args, "--save");
            string savePath = save >= 0 && save + 1 < args.Length ? Path.GetFullPath(args[save + 1]) : Path.Combine(AppContext.BaseDirectory, "save.json");
            var core = new SCore(Path.Combine(AppContext.BaseDirectory, "Mods"));
            core.LoadMods();
            var console = new ConsoleInput(core);
            if (args.Contains("--headless"))
            {
                core.Launch();
                core.StartGame(savePath);
                console.Start();
                TimeSpan step = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60), total = TimeSpan.Zero;
                var clock = Stopwatch.StartNew();
                // Queued commands run after each tick, so the day's first tick has run before them.
                do
                {
                    ConsoleInput.Guard("update", () => core.Tick(new GameTime(total += step, step)));
                    TimeSpan wait = total - clock.Elapsed;
                    if (wait > TimeSpan.Zero)
                        Thread.Sleep(wait);
                }
                while (console.RunQueued());
            }
            else
            {
                using var game = new SGame(core, console, savePath);
                game.Run();
            }
        }
    }

    // Standard input, read on its own thread; lines run on the game thread. A piped line ending in
    // a tab, or Tab in an interactive console, asks for completions instead of running.
    internal sealed class ConsoleInput(SCore core)
    {
        private readonly ConcurrentQueue<(string Line, TaskCompletionSource<string[]> Completion)> queue = new();
        private volatile bool ended;

        public void Start() => new Thread(Read) { IsBackground = true, Name = "console" }.Start();

        private void Read()
        {
            while ((Console.IsInputRedirected ? Console.ReadLine() : core.LineEditor.ReadLine(Complete)) is { } line)
            {
                if (line.EndsWith('\t'))
                    Complete(line.TrimEnd('\t'));
                else
                    queue.Enqueue((line, null));
            }
            ended = true;
        }

        private string[] Complete(string input)
        {
            var completion = new TaskCompletionSource<string[]>();
            queue.Enqueue((input, completion));
            return completion.Task.Result;
        }

        // Runs what was queued; false once input has ended and everything queued has run.
        public bool RunQueued()
        {
            bool done = ended;
            while (queue.TryDequeue(out var item))
            {
                if (item.Completion == null)
                    core.RunCommand(item.Line);
                else
                    Guard("Tab completion", () => item.Completion.SetResult(core.Complete(item.Line).ToArray()));
                item.Completion?.TrySetResult(Array.Empty<string>());
            }
            return !done;
        }

        // A failure in the game loop is logged and the game keeps running, as the real loader does.
        public static void Guard(string what, Action action)
        {
            try { action(); }
            catch (Exception ex) { SCore.Log.Log($"An error occurred during {what}:\n{ex}", LogLevel.Error); }
        }
    }

    // The game window: the game loop at 60 ticks a second, drawing, and window input.
    internal sealed class SGame : Game1
    {
        private readonly SCore core;
        private readonly ConsoleInput console;
        private readonly string savePath;
        private SpriteBatch batch;
        private KeyboardState keys;
        private MouseState mouse;

        public SGame(SCore core, ConsoleInput console, string savePath)
        {
            (this.core, this.console, this.savePath) = (core, console, savePath);
            new GraphicsDeviceManager(this) { PreferredBackBufferWidth = 1280, PreferredBackBufferHeight = 720 };
            IsMouseVisible = true;
            Window.Title = "Game (mod host)";
            Window.TextInput += (_, e) => Game1.OnTextInput(e.Character);
        }

        protected override void LoadContent()
        {
            SCore.Device = GraphicsDevice;
            batch = new SpriteBatch(GraphicsDevice);
            Game1.LoadTextures(GraphicsDevice);
            core.Launch();
            core.StartGame(savePath);
            console.Start();
        }

        protected override void Update(GameTime time)
        {
            ConsoleInput.Guard("update", () =>
            {
                if (IsActive)
                    ReadInput();
                core.Tick(time);
            });
            if (!console.RunQueued())
                Exit();
        }

        private void ReadInput()
        {
            KeyboardState newKeys = Keyboard.GetState();
            MouseState newMouse = Mouse.GetState();
            foreach (Keys key in newKeys.GetPressedKeys().Where(keys.IsKeyUp))
                core.PressButton((SButton)key, newMouse.X, newMouse.Y);
            if (newMouse.LeftButton == ButtonState.Pressed && mouse.LeftButton == ButtonState.Released)
                core.PressButton(SButton.MouseLeft, newMouse.X, newMouse.Y);
            if (newMouse.RightButton == ButtonState.Pressed && mouse.RightButton == ButtonState.Released)
                core.PressButton(SButton.MouseRight, newMouse.X, newMouse.Y);
            if (newMouse.ScrollWheelValue != mouse.ScrollWheelValue)
                Game1.OnScrollWheel(newMouse.ScrollWheelValue - mouse.ScrollWheelValue);
            (keys, mouse) = (newKeys, newMouse);
        }

        protected override void Draw(GameTime time)
        {
            GraphicsDevice.Clear(Color.Black);
            batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
            ConsoleInput.Guard("draw", () => core.Draw(batch));
            batch.End();
        }
    }
}
