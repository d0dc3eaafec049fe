/*
 * Adds a single "tf" console command that gathers mod-registered SMAPI console commands, plus the
 * descriptors from FjordGameCommands, into one table of space-separated routes, and then lists,
 * searches, documents or dispatches them. The constructor finds SMAPI's internal command manager,
 * its completion method and its line editor's candidate display through reflection. It then
 * installs two Harmony patches that reach this hub through the static Instance. GetRoutes rebuilds
 * the route table from the live registry on every call. OnCommand, the completion postfix and the
 * display prefix all work from that table, so commands added later are picked up without
 * restarting.
 */
using System.Collections;
using System.Runtime.ExceptionServices;
using System.Reflection;
using HarmonyLib;
using StardewModdingAPI;
using StardewValley;

namespace LorvoTix
{
    /// <summary>
    /// Route is left empty while descriptors are collected and is filled with the final route key
    /// in GetRoutes. Callback is invoked through DynamicInvoke with the command name and the
    /// remaining arguments.
    /// </summary>
    internal sealed record CommandDescriptor(string Name, string Route, string Documentation, string Owner, Delegate Callback);

    internal sealed class CommandHub
    {
        /// <summary>
        /// Several strings below spell out "tf " directly rather than building it from Root, so
        /// renaming the command means changing them as well.
        /// </summary>
        private const string Root = "tf";
        /// <summary>
        /// Harmony patch methods are static, so this field is how they reach the hub; while it is
        /// null both patches leave SMAPI's behaviour untouched.
        /// </summary>
        private static CommandHub? Instance;
        private readonly IMonitor Monitor;
        private readonly FjordGameCommands GameCommands;
        /// <summary>
        /// Kept as an untyped object because its type is internal to SMAPI, and read again through
        /// CommandsField on each GetRoutes call.
        /// </summary>
        private readonly object CommandManager;
        private readonly FieldInfo CommandsField;

        internal CommandHub(IModHelper helper, IMonitor monitor, Harmony harmony)
        {
            Monitor = monitor;
            GameCommands = new FjordGameCommands(monitor);
            // The tf command is added before the reflection lookups below, so it is already
            // registered if one of them throws.
            helper.ConsoleCommands.Add(
                Root,
                "Lists and dispatches installed mod commands. Usage: tf\nUsage: tf help <command>\nUsage: tf search <words>\nUsage: tf <command> [arguments]",
                OnCommand);
            var consoleCommands = helper.ConsoleCommands;
            // Each lookup throws a specific exception that names the missing member, so a change
            // in SMAPI's internals fails at startup instead of on the first keystroke.
            var managerField = AccessTools.Field(consoleCommands.GetType(), "CommandManager")
                ?? throw new MissingFieldException(consoleCommands.GetType().FullName, "CommandManager");
            CommandManager = managerField.GetValue(consoleCommands)
                ?? throw new InvalidOperationException("SMAPI's command manager wasn't available.");
            CommandsField = AccessTools.Field(CommandManager.GetType(), "Commands")
                ?? throw new MissingFieldException(CommandManager.GetType().FullName, "Commands");
            var getCompletions = AccessTools.Method(
                    CommandManager.GetType(),
                    "GetCompletions",
                    new[] { typeof(string) })
                ?? throw new MissingMethodException(CommandManager.GetType().FullName, "GetCompletions");
            var lineEditor = AccessTools.TypeByName(
                    "StardewModdingAPI.Framework.Logging.ConsoleLineEditor")
                ?? throw new TypeLoadException("SMAPI's console line editor wasn't available.");
            var displayCandidates = AccessTools.Method(
                    lineEditor,
                    "DisplayCandidates",
                    new[] { typeof(string), typeof(IEnumerable<string>) })
                ?? throw new MissingMethodException(lineEditor.FullName, "DisplayCandidates");
            // Assigned before patching so the patches see a hub as soon as they can run.
            Instance = this;
            harmony.Patch(
                original: getCompletions,
                postfix: new HarmonyMethod(typeof(CommandHub), nameof(AfterGetCompletions)));
            harmony.Patch(
                original: displayCandidates,
                prefix: new HarmonyMethod(typeof(CommandHub), nameof(BeforeDisplayCandidates)));
        }

        /// <summary>
        /// Postfix on SMAPI's completion lookup. For "tf" or "tf …" input it replaces SMAPI's
        /// result with this hub's candidates. For a single word with no whitespace, it removes
        /// every routed command name, so those commands are offered only under tf. Input that has
        /// whitespace but does not start with tf keeps SMAPI's result.
        /// </summary>
        private static void AfterGetCompletions(string input, ref IEnumerable<string> __result)
        {
            if (Instance is not { } instance)
            {
                return;
            }

            if (input.Equals(Root, StringComparison.OrdinalIgnoreCase)
                || input.StartsWith("tf ", StringComparison.OrdinalIgnoreCase))
            {
                __result = instance.GetCompletions(input);
                return;
            }

            if (!input.Any(char.IsWhiteSpace))
            {
                // The name set includes the game descriptors as well as SMAPI entries, and it is
                // case-insensitive, so "Warp" and "warp" are both hidden.
                var modCommands = instance.GetRoutes()
                    .Values
                    .Select(command => command.Name)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                __result = __result.Where(candidate => !modCommands.Contains(candidate));
            }
        }

        private static bool BeforeDisplayCandidates(string requestPrefix, IEnumerable<string> candidates)
        {
            // && binds tighter than ||, so the original method runs when there is no hub, or when
            // the prefix is neither "tf" nor starts with "tf ".
            if (Instance is not { } instance
                || !requestPrefix.Equals(Root, StringComparison.OrdinalIgnoreCase)
                && !requestPrefix.StartsWith("tf ", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Returns the labels for the next path level along with the path already typed
            // (ParentPath), which is empty at the top level.
            var completions = CommandSyntax.GetDisplayCandidates(Root, requestPrefix, candidates);
            var labels = completions.Labels;
            if (labels.Length == 0)
            {
                // Returning false skips SMAPI's own display, so an empty label set prints nothing
                // at all.
                return false;
            }

            var routes = instance.GetRoutes();
            // The layout is a two-space indent, the label padded to the widest label, two spaces,
            // then the description. For a widest label of 8 the description starts at column 12,
            // and on a 120-column console it wraps at 120 − 12 − 1 = 107 characters, never
            // narrower than 20.
            var width = labels.Max(label => label.Length);
            var descriptionColumn = 2 + width + 2;
            var descriptionWidth = Math.Max(20, GetConsoleWidth() - descriptionColumn - 1);
            Console.WriteLine();
            WriteAccent(completions.ParentPath.Length == 0
                ? "tf commands:"
                : $"tf {completions.ParentPath} options:");
            Console.WriteLine();
            foreach (var label in labels)
            {
                var path = completions.ParentPath.Length == 0
                    ? label
                    : completions.ParentPath + " " + label;
                // The first wrapped line goes beside the label; each later line is indented to
                // descriptionColumn so it lines up under it.
                var lines = CommandSyntax.WrapText(DescribeNode(path, routes), descriptionWidth);
                Console.Write("  ");
                WriteAccent(label.PadRight(width));
                Console.WriteLine("  " + lines[0]);
                foreach (var continuation in lines.Skip(1))
                {
                    Console.WriteLine(new string(' ', descriptionColumn) + continuation);
                }
            }
            Console.WriteLine();
            return false;
        }

        /// <summary>
        /// Falls back to 120 columns when output is redirected or the width can't be read, and
        /// treats any real width below 40 as 40.
        /// </summary>
        private static int GetConsoleWidth()
        {
            if (Console.IsOutputRedirected)
            {
                return 120;
            }

            try
            {
                return Math.Max(40, Console.WindowWidth);
            }
            catch (IOException)
            {
                return 120;
            }
            catch (PlatformNotSupportedException)
            {
                return 120;
            }
        }

        /// <summary>
        /// Prints the text in Cyan on dark or strongly coloured backgrounds and in DarkCyan
        /// otherwise. It restores the previous colour only if the colour was actually changed; if
        /// reading or setting the colour throws, the text is written uncoloured.
        /// </summary>
        private static void WriteAccent(string value)
        {
            ConsoleColor? originalColor = null;
            if (!Console.IsOutputRedirected)
            {
                try
                {
                    originalColor = Console.ForegroundColor;
                    Console.ForegroundColor = Console.BackgroundColor is ConsoleColor.Black
                        or ConsoleColor.DarkBlue
                        or ConsoleColor.DarkRed
                        or ConsoleColor.DarkMagenta
                        or ConsoleColor.Blue
                        or ConsoleColor.Red
                        ? ConsoleColor.Cyan
                        : ConsoleColor.DarkCyan;
                }
                catch (IOException)
                {
                    originalColor = null;
                }
                catch (PlatformNotSupportedException)
                {
                    originalColor = null;
                }
            }

            Console.Write(value);
            if (originalColor is { } original)
            {
                try
                {
                    Console.ForegroundColor = original;
                }
                catch (IOException)
                {
                }
                catch (PlatformNotSupportedException)
                {
                }
            }
        }

        /// <summary>
        /// The first parameter is the console command name, always tf here, so it is ignored. With
        /// no arguments it prints the catalog; "help" and "search" are reserved first words;
        /// anything else is dispatched to the longest matching route.
        /// </summary>
        private void OnCommand(string _, string[] args)
        {
            var routes = this.GetRoutes();
            if (args.Length == 0)
            {
                this.PrintCatalog(routes, null);
                return;
            }

            if (args[0].Equals("help", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Length < 2)
                {
                    this.Monitor.Log("Usage: tf help <command>", LogLevel.Info);
                    return;
                }
                // The remaining words are joined with single spaces and looked up
                // case-insensitively, so "tf help World  Time" finds the route "world time".
                var requested = string.Join(' ', args.Skip(1));
                if (!routes.TryGetValue(requested, out var command))
                {
                    this.Monitor.Log($"There's no mod command at 'tf {requested}'. Run 'tf' for the catalog.", LogLevel.Error);
                    return;
                }
                var display = "tf " + command.Route;
                // Occurrences of the command's own name in its documentation are replaced with "tf
                // " plus the route. This way the usage text shows how to call it through this hub.
                var documentation = command.Documentation.Replace(
                        command.Name,
                        display,
                        StringComparison.OrdinalIgnoreCase);
                this.Monitor.Log(
                    $"{display}: {documentation}\n(Added by {command.Owner}.)",
                    LogLevel.Info);
                return;
            }

            if (args[0].Equals("search", StringComparison.OrdinalIgnoreCase))
            {
                var query = string.Join(' ', args.Skip(1));
                // "tf search" with no words behaves like plain "tf".
                this.PrintCatalog(routes, query.Length == 0 ? null : query);
                return;
            }

            // The longest route wins. With routes "farm" and "farm plots", the arguments [farm,
            // plots, clear] select "farm plots" and pass [clear]. The cast to a nullable pair
            // makes FirstOrDefault yield null on no match instead of a default pair.
            var selected = routes
                .Where(pair => StartsWithRoute(args, pair.Key))
                .OrderByDescending(pair => RouteTokens(pair.Key).Length)
                .Cast<KeyValuePair<string, CommandDescriptor>?>()
                .FirstOrDefault();
            if (selected is null)
            {
                this.Monitor.Log(
                    $"There's no mod command at 'tf {string.Join(' ', args)}'. Run 'tf' or 'tf search <words>' for help.",
                    LogLevel.Error);
                return;
            }

            var (_, target) = selected.Value;
            var routeLength = RouteTokens(selected.Value.Key).Length;
            try
            {
                // The callback receives the original SMAPI name plus only the arguments after the
                // route tokens.
                target.Callback.DynamicInvoke(target.Name, args.Skip(routeLength).ToArray());
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                // Unwraps DynamicInvoke's wrapper so the callback's own exception propagates with
                // its original stack trace.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        /// <summary>
        /// Called only for input equal to or starting with Root, so slicing off Root.Length
        /// characters leaves whatever was typed after "tf".
        /// </summary>
        private IEnumerable<string> GetCompletions(string input)
        {
            var routes = this.GetRoutes();
            var typedArguments = input.Length > Root.Length
                ? input[Root.Length..].TrimStart()
                : "";
            if (typedArguments.Equals("help", StringComparison.OrdinalIgnoreCase)
                || typedArguments.StartsWith("help ", StringComparison.OrdinalIgnoreCase))
            {
                // Help candidates are the prefixes of "tf help <route>" for every route, filtered
                // by CommandSyntax.Matches against the typed text.
                var helpInput = "tf " + typedArguments;
                return routes.Keys
                    .SelectMany(route => CommandSyntax.Prefixes("tf help " + route))
                    .Where(candidate => CommandSyntax.Matches(candidate, helpInput))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(value => value.Length)
                    .ThenBy(value => value, StringComparer.OrdinalIgnoreCase);
            }
            if (typedArguments.Equals("search", StringComparison.OrdinalIgnoreCase)
                || typedArguments.StartsWith("search ", StringComparison.OrdinalIgnoreCase))
            {
                // Search terms are free text, so nothing is offered.
                return Array.Empty<string>();
            }
            // Player names are gathered only once a world is loaded, skipping dedicated players,
            // so that argument paths with player placeholders can be expanded.
            var players = Context.IsWorldReady
                ? Game1.getOnlineFarmers()
                    .Where(player => player is not null && !player.IsDedicatedPlayer)
                    .Select(player => player.Name)
                    .ToArray()
                : Array.Empty<string>();
            // Candidates are route prefixes plus argument paths parsed from each command's
            // documentation, together with the two reserved words. After matching and
            // case-insensitive de-duplication they are sorted shortest first, then alphabetically.
            return routes.Values
                .SelectMany(command => CommandSyntax.Prefixes("tf " + command.Route)
                    .Concat(CommandSyntax.GetPaths(command.Name, command.Documentation)
                        .SelectMany(path => CommandSyntax.ExpandPlayers(path, players))
                        .SelectMany(path => CommandSyntax.Prefixes($"{Root} {command.Route} {path}"))))
                .Concat(new[] { "tf help", "tf search" })
                .Where(candidate => CommandSyntax.Matches(candidate, input))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(candidate => candidate.Length)
                .ThenBy(candidate => candidate, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each route token must equal the argument at the same index, ignoring case; extra
        /// trailing arguments are allowed. The route "world time" matches [world, time, 6pm] but
        /// not [world].
        /// </summary>
        private static bool StartsWithRoute(string[] args, string route)
        {
            var tokens = RouteTokens(route);
            return args.Length >= tokens.Length
                && tokens
                    .Select((token, index) => token.Equals(args[index], StringComparison.OrdinalIgnoreCase))
                    .All(matches => matches);
        }

        /// <summary>
        /// A null separator splits on any whitespace, and empty entries are dropped, so repeated
        /// spaces don't create empty tokens.
        /// </summary>
        private static string[] RouteTokens(string route)
            => route.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Rebuilt on every call: the game descriptors come first, followed by each SMAPI registry
        /// entry that has a non-null Mod and is not tf itself.
        /// </summary>
        private IReadOnlyDictionary<string, CommandDescriptor> GetRoutes()
        {
            if (this.CommandsField.GetValue(this.CommandManager) is not IDictionary rawCommands)
            {
                throw new InvalidOperationException("SMAPI's command registry has an unexpected shape.");
            }

            var commands = new List<CommandDescriptor>(GameCommands.GetDescriptors());
            foreach (DictionaryEntry entry in rawCommands)
            {
                var command = entry.Value!;
                var type = command.GetType();
                var mod = AccessTools.Property(type, "Mod")?.GetValue(command);
                // Falls back to the dictionary key when the entry exposes no Name property.
                var displayName = (string)(AccessTools.Property(type, "Name")?.GetValue(command)
                    ?? entry.Key.ToString())!;
                if (mod is null || displayName.Equals(Root, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Missing documentation or owner get placeholder text, but a missing callback
                // throws, because such a command could never be dispatched.
                var documentation = AccessTools.Property(type, "Documentation")?.GetValue(command) as string
                    ?? "No description supplied.";
                var callback = AccessTools.Property(type, "Callback")?.GetValue(command) as Delegate
                    ?? throw new InvalidOperationException($"SMAPI command '{displayName}' has no callback.");
                var owner = AccessTools.Property(mod.GetType(), "DisplayName")?.GetValue(mod) as string
                    ?? "Unknown mod";
                commands.Add(new CommandDescriptor(
                    displayName,
                    "",
                    documentation,
                    owner,
                    callback));
            }

            // BuildRoutes assigns the route keys from each command's name and its preferred route,
            // and each key is copied into the descriptor's Route. Lookups into the result ignore
            // case.
            return CommandSyntax.BuildRoutes(
                    commands,
                    command => command.Name,
                    command => CommandSyntax.PreferredRoute(command.Name, command.Owner))
                .ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value with { Route = pair.Key },
                    StringComparer.OrdinalIgnoreCase);
        }

        private void PrintCatalog(
            IReadOnlyDictionary<string, CommandDescriptor> routes,
            string? query)
        {
            // With no query there are no terms, so All is true for every command and the whole
            // table is listed.
            var terms = query?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                ?? Array.Empty<string>();
            // Every term must appear somewhere, ignoring case, but each term may match a different
            // field: route, name, owner or documentation.
            var matches = routes.Values.Where(command =>
                terms.All(term =>
                    command.Route.Contains(term, StringComparison.OrdinalIgnoreCase)
                    || command.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                    || command.Owner.Contains(term, StringComparison.OrdinalIgnoreCase)
                    || command.Documentation.Contains(term, StringComparison.OrdinalIgnoreCase)));
            var lines = new List<string>
            {
                query is null
                    ? "Thor's Fjord mod commands:"
                    : $"Thor's Fjord mod commands matching '{query}':",
                ""
            };
            // Commands are sorted by owner and then route before grouping, so groups appear
            // alphabetically with their routes in order.
            foreach (var group in matches.OrderBy(command => command.Owner).ThenBy(command => command.Route).GroupBy(command => command.Owner))
            {
                lines.Add(group.Key + ":");
                foreach (var command in group)
                {
                    lines.Add($"  tf {command.Route} — {Summary(command.Documentation)}");
                }
                lines.Add("");
            }
            // Only the header and its blank line are present, which means nothing matched.
            if (lines.Count == 2)
            {
                lines.Add("  No matching commands.");
            }
            lines.Add("Use 'tf help <command>' for details or 'tf search <words>' to search.");
            // Logged as one message so the catalog is not interleaved with other output.
            this.Monitor.Log(string.Join('\n', lines), LogLevel.Info);
        }

        /// <summary>
        /// Uses the first non-blank trimmed line that does not start with "Usage:", or placeholder
        /// text. A 200-character line becomes its first 177 characters plus "...", which is 180
        /// characters in total.
        /// </summary>
        private static string Summary(string documentation)
        {
            var line = documentation.Replace("\r\n", "\n")
                .Split('\n')
                .Select(value => value.Trim())
                .FirstOrDefault(value => value.Length > 0
                    && !value.StartsWith("Usage:", StringComparison.OrdinalIgnoreCase))
                ?? "No description supplied.";
            return line.Length > 180 ? line[..177] + "..." : line;
        }

        /// <summary>
        /// Descriptions for intermediate path nodes, keyed by space-separated path and matched
        /// case-insensitively. They are consulted only when the path is not itself a command route.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> NodeDescriptions =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["automation"] = "Automation status and directional hopper tools.",
                ["content"] = "Content Patcher inspection and troubleshooting.",
                ["crafting"] = "Crafting stations, themes, cache, and trash recovery.",
                ["events"] = "Owned story and event diagnostics.",
                ["farm"] = "Farm, Homestead, plots, buildings, animals, and terrain.",
                ["farmhands"] = "Farmhand workers, assignments, routes, and diagnostics.",
                ["game"] = "Low-level game data, debug, save migration, and bundle tools.",
                ["info"] = "Locations, NPCs, data layers, and filesystem information.",
                ["player"] = "Player inventory, stats, appearance, mail, and equipment.",
                ["qol"] = "Display and quality-of-life settings.",
                ["storage"] = "Chest contents and cooking-storage utilities.",
                ["test"] = "Pack validation and focused disposable-save diagnostics.",
                ["warp"] = "Recovery travel for the host or an online player.",
                ["woods"] = "Fjords Woods elevator, telemetry, and expedition tools.",
                ["world"] = "Calendar, time, mines, and world-state controls.",
                ["farm bushes"] = "Add or remove managed bushes.",
                ["farm carpentry"] = "Quantum Carpentry status and diagnostics.",
                ["farm doorway"] = "Install or reset Homestead doorways.",
                ["farm plots"] = "Inspect, clear, or move Main Farm plots.",
                ["game bundles"] = "Community Center bundle regeneration.",
                ["game items"] = "Search the game's item data.",
                ["game npc"] = "Low-level NPC schedule controls.",
                ["game save"] = "Dangerous explicit save-migration tools.",
                ["info files"] = "Open game, save, configuration, or log folders.",
                ["info npc"] = "NPC map and schedule information.",
                ["player mail"] = "Inspect or alter received-mail state.",
                ["qol display"] = "Zoom, UI scale, camera, and display presets.",
                ["storage chest"] = "Fill or clear the currently open chest.",
                ["world date"] = "Change the current day, season, or year.",
                ["world mine"] = "Change the active mine level.",
                ["world time"] = "Set, freeze, or resume game time."
            };

        /// <summary>
        /// Checks in order: the reserved words, an exact route, the fixed node table, a count of
        /// routes below the path, then the longest route the path sits under. An exact route's
        /// summary therefore takes priority over a table entry with the same path.
        /// </summary>
        private static string DescribeNode(
            string path,
            IReadOnlyDictionary<string, CommandDescriptor> routes)
        {
            if (path.Equals("help", StringComparison.OrdinalIgnoreCase))
            {
                return "Show detailed usage for a command path.";
            }
            if (path.Equals("search", StringComparison.OrdinalIgnoreCase))
            {
                return "Search every command by path, owner, or purpose.";
            }
            if (routes.TryGetValue(path, out var command))
            {
                return Summary(command.Documentation);
            }
            if (NodeDescriptions.TryGetValue(path, out var description))
            {
                return description;
            }

            // Counts routes that continue past this path with a space. With two routes "a x" and
            // "a y", the path "a" gives "Open 2 related commands."
            var descendants = routes.Keys.Count(
                route => route.StartsWith(path + " ", StringComparison.OrdinalIgnoreCase));
            if (descendants > 0)
            {
                return descendants == 1
                    ? "Open this command group."
                    : $"Open {descendants} related commands.";
            }

            // For a path like "a b opt" under the route "a b", the option is described through
            // that command's summary; the longest such route is chosen.
            var ancestor = routes.Values
                .Where(value => path.StartsWith(value.Route + " ", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(value => value.Route.Length)
                .FirstOrDefault();
            return ancestor == null
                ? "Command option."
                : "Option for: " + Summary(ancestor.Documentation);
        }
    }
}
