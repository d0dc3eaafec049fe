// Stands in for the mod loader's console commands: the command registry, its completion and the console line editor.
using System.Runtime.CompilerServices;
using System.Text;

namespace StardewModdingAPI
{
    public interface ICommandHelper
    {
        ICommandHelper Add(string name, string documentation, Action<string, string[]> callback);
    }
}

namespace StardewModdingAPI.Framework
{
    internal sealed class CommandHelper : ICommandHelper
    {
        private readonly ModMetadata mod;
        internal readonly CommandManager CommandManager;

        public CommandHelper(ModMetadata mod, CommandManager manager) => (this.mod, CommandManager) = (mod, manager);

        public ICommandHelper Add(string name, string documentation, Action<string, string[]> callback)
        {
            CommandManager.Add(mod, name, documentation, callback);
            return this;
        }
    }

    internal sealed class Command(ModMetadata mod, string name, string documentation, Action<string, string[]> callback)
    {
        public ModMetadata Mod => mod;
        public string Name => name;
        public string Documentation => documentation;
        public Action<string, string[]> Callback => callback;
    }

    public sealed class CommandManager
    {
        internal readonly Dictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);

        internal void Add(ModMetadata mod, string name, string documentation, Action<string, string[]> callback)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Any(char.IsWhiteSpace))
                throw new ArgumentException($"Invalid command name '{name}'.", nameof(name));
            if (Commands.TryGetValue(name, out Command existing))
                throw new ArgumentException($"The '{name}' command is already registered by {existing.Mod?.DisplayName ?? "the host"}.", nameof(name));
            Commands[name] = new Command(mod, name, documentation, callback);
        }

        // Tab completion: while the first word is typed, the command names it starts.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<string> GetCompletions(string input)
        {
            if (input.Any(char.IsWhiteSpace))
                return Array.Empty<string>();
            return Commands.Keys.Where(name => name.StartsWith(input, StringComparison.OrdinalIgnoreCase)).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        // Runs one console line: the first word names the command, the rest are its arguments
        // (double quotes group words into one argument).
        internal void Trigger(string line)
        {
            string[] words = Split(line);
            if (words.Length == 0)
                return;
            if (!Commands.TryGetValue(words[0], out Command command))
            {
                SCore.Log.Log($"Unknown command '{words[0]}'; type 'help' for a list of available commands.", LogLevel.Error);
                return;
            }
            try { command.Callback(command.Name, words[1..]); }
            catch (Exception ex) { SCore.Log.Log($"{command.Mod?.DisplayName ?? "The host"}'s '{command.Name}' command failed:\n{ex}", LogLevel.Error); }
        }

        internal void Help(string name, string[] args)
        {
            if (args.Length == 0)
                SCore.Log.Log("The following commands are registered:\n" + string.Join(", ", Commands.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase)) + "\n\nFor more information about a command, type 'help <command>'.", LogLevel.Info);
            else if (Commands.TryGetValue(args[0], out Command command))
                SCore.Log.Log($"{command.Name}: {command.Documentation}" + (command.Mod != null ? $"\n(Added by {command.Mod.DisplayName}.)" : ""), LogLevel.Info);
            else
                SCore.Log.Log($"There's no command named '{args[0]}'.", LogLevel.Error);
        }

        private static string[] Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"')
                    (quoted, any) = (!quoted, true);
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any)
                        words.Add(word.ToString());
                    (word, any) = (new StringBuilder(), false);
                }
                else
                    (word, any) = (word.Append(c), true);
            }
            if (any)
                words.Add(word.ToString());
            return words.ToArray();
        }
    }
}

namespace StardewModdingAPI.Framework.Logging
{
    // The interactive console line: typing, backspace, Enter, and Tab to complete.
    internal class ConsoleLineEditor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisplayCandidates(string requestPrefix, IEnumerable<string> candidates)
        {
            string[] list = candidates.ToArray();
            if (list.Length == 0)
                return;
            int width = list.Max(c => c.Length) + 2;
            int perLine = Math.Max(1, (Console.IsOutputRedirected ? 120 : Math.Max(40, Console.WindowWidth)) / width);
            Console.WriteLine();
            for (int i = 0; i < list.Length; i += perLine)
                Console.WriteLine(string.Concat(list.Skip(i).Take(perLine).Select(c => c.PadRight(width))).TrimEnd());
        }

        // Reads one line from a real console; Tab asks `complete` (which lists the candidates) and
        // extends the line by what all candidates share. Returns null at end of input (Ctrl+D).
        public string ReadLine(Func<string, string[]> complete)
        {
            var line = new StringBuilder();
            while (true)
            {
                ConsoleKeyInfo key = Console.ReadKey(intercept: true);
                if (key.Key == ConsoleKey.Enter)
                {
                    Console.WriteLine();
                    return line.ToString();
                }
                if (key.Key == ConsoleKey.D && key.Modifiers.HasFlag(ConsoleModifiers.Control) && line.Length == 0)
                    return null;
                if (key.Key == ConsoleKey.Backspace)
                {
                    if (line.Length > 0)
                    {
                        line.Length--;
                        Console.Write("\b \b");
                    }
                }
                else if (key.Key == ConsoleKey.Tab)
                {
                    string input = line.ToString();
                    string[] candidates = complete(input);
                    string shared = candidates.Length == 0 ? input : candidates.Aggregate((a, b) => a[..a.Zip(b).TakeWhile(p => char.ToLowerInvariant(p.First) == char.ToLowerInvariant(p.Second)).Count()]);
                    if (shared.Length > input.Length && shared.StartsWith(input, StringComparison.OrdinalIgnoreCase))
                        line.Clear().Append(shared).Append(candidates.Length == 1 ? " " : "");
                    Console.Write("\r" + line);
                }
                else if (!char.IsControl(key.KeyChar))
                {
                    line.Append(key.KeyChar);
                    Console.Write(key.KeyChar);
                }
            }
        }
    }
}
