/*
 * Registers console commands that inspect the item registry and change the loaded game: listing
 * and giving items, adding money, and setting day, season, year and time. GetDescriptors hands out
 * one descriptor per command, each carrying its handler. Every handler first checks that a save is
 * loaded, then validates its arguments through shared parsing helpers that log an error or usage
 * line on failure. The item commands search a catalog rebuilt from ItemRegistry on each call, and
 * the date commands recompute the days-played stat after each change.
 */
using StardewModdingAPI;
using StardewValley;
using StardewValley.ItemTypeDefinitions;
using DalroVel.Items;

namespace LorvoTix;

internal sealed class FjordGameCommands(IMonitor monitor)
{
    private const string Owner = "Landetor's Fjord";
    /// <summary>
    /// Accepted quality values; 3 and anything outside this set are rejected by TryOptionalQuality.
    /// </summary>
    private static readonly int[] ValidQualities = [0, 1, 2, 4];
    private readonly IMonitor monitor = monitor;

    internal IEnumerable<CommandDescriptor> GetDescriptors()
    {
        yield return Describe("list_items", "Lists or searches the item registry.\n\nUsage: list_items [search]", ListItems);
        yield return Describe("player_give_item", "Gives an item to the current player.\n\nUsage: player_give_item <item ID> [count] [quality]\nUsage: player_give_item name \"<item name>\" [count] [quality]", GiveItem);
        yield return Describe("player_give_money", "Adds money to the current player or a named online player.\n\nUsage: player_give_money <amount> [<player>]", GiveMoney);
        yield return Describe("world_setday", "Sets the current day.\n\nUsage: world_setday <1-28>", SetDay);
        yield return Describe("world_settime", "Sets the current time in military notation.\n\nUsage: world_settime <0600-2600>", SetTime);
        yield return Describe("world_setseason", "Sets the current season.\n\nUsage: world_setseason <spring|summer|fall|winter>", SetSeason);
        yield return Describe("world_setyear", "Sets the current year.\n\nUsage: world_setyear <year>", SetYear);
    }

    /// <summary>
    /// Every descriptor gets the same Owner and an empty second argument.
    /// </summary>
    private static CommandDescriptor Describe(string name, string documentation, Action<string, string[]> callback)
        => new(name, "", documentation, Owner, callback);

    private void ListItems(string _, string[] args)
    {
        if (!RequireWorld()) return;
        // Blank arguments are dropped; with no terms left, All is vacuously true and every catalog
        // item is listed.
        string[] terms = args.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        // Each term must occur somewhere in the item's combined ID, internal name and display
        // name, so two terms keep only items containing both. Ties on display name are broken by
        // qualified ID, which keeps the order stable.
        CatalogItem[] matches = GetItems()
            .Where(item => terms.All(term => item.SearchText.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.QualifiedId, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (matches.Length == 0)
        {
            monitor.Log("No matching items were found.", LogLevel.Info);
            return;
        }

        monitor.Log(string.Join('\n', matches.Select(item => $"{item.DisplayName} | {item.QualifiedId}")), LogLevel.Info);
        monitor.Log($"Found {matches.Length} item{(matches.Length == 1 ? "" : "s")}.", LogLevel.Info);
    }

    private void GiveItem(string _, string[] args)
    {
        if (!RequireWorld()) return;
        if (args.Length == 0)
        {
            Usage("player_give_item <item ID> [count] [quality] | player_give_item name \"<item name>\" [count] [quality]");
            return;
        }

        // A first argument of 'name' switches to name lookup and shifts every later argument one
        // place right.
        bool byName = args[0].Equals("name", StringComparison.OrdinalIgnoreCase);
        int cursor = byName ? 1 : 0;
        if (args.Length <= cursor)
        {
            Usage(byName ? "player_give_item name \"<item name>\" [count] [quality]" : "player_give_item <item ID> [count] [quality]");
            return;
        }
        // From here cursor points at the count and cursor - 1 at the item token. For 'name Foo 5
        // 2', cursor becomes 2, so count is args[2] and quality args[3], and a fifth argument is
        // rejected. For 'X 5', cursor is 1 and count is args[1].
        cursor++;

        // Count defaults to 1 and quality to 0 when omitted. The helpers log their own errors, so
        // the usage line is added only when too many arguments were given.
        if (!TryOptionalInt(args, cursor, 1, int.MaxValue, 1, "count", out int amount)
            || !TryOptionalQuality(args, cursor + 1, out int quality)
            || args.Length > cursor + 2)
        {
            if (args.Length > cursor + 2) Usage("player_give_item <item> [count] [quality]");
            return;
        }

        // The lookup runs after parsing, so a bad count or quality is reported without searching
        // the registry.
        string? qualifiedId = byName ? FindItemByName(args[cursor - 1]) : ResolveItemId(args[cursor - 1]);
        if (qualifiedId is null) return;

        Item? item;
        // A creation failure is logged with the innermost exception's message rather than escaping
        // the command.
        try { item = ItemRegistry.Create(qualifiedId, amount); }
        catch (Exception ex)
        {
            monitor.Log($"Couldn't create item '{qualifiedId}': {ex.GetBaseException().Message}", LogLevel.Error);
            return;
        }

        // Quality 0 is never applied, so items without quality support can still be given.
        if (quality != 0 && !TrySetQuality(item, quality))
        {
            monitor.Log($"{item.DisplayName} doesn't support item quality.", LogLevel.Error);
            return;
        }

        Game1.player.addItemByMenuIfNecessary(item);
        monitor.Log($"Gave {amount}x {item.DisplayName} ({item.QualifiedItemId}) to {Game1.player.Name}.", LogLevel.Info);
    }

    private void GiveMoney(string _, string[] args)
    {
        if (!RequireWorld()) return;
        // The amount must parse as a non-negative int; an optional second argument names the
        // target player.
        if (args.Length is < 1 or > 2 || !int.TryParse(args[0], out int amount) || amount < 0)
        {
            Usage("player_give_money <non-negative amount> [<player>]");
            return;
        }

        // Names are matched case-insensitively against online farmers. Null can only come from the
        // named branch, so args[1] exists when the error below reads it.
        Farmer? player = args.Length == 1
            ? Game1.player
            : Game1.getOnlineFarmers().FirstOrDefault(candidate => candidate.Name.Equals(args[1], StringComparison.OrdinalIgnoreCase));
        if (player is null)
        {
            monitor.Log($"No online player is named '{args[1]}'. Online players: {string.Join(", ", Game1.getOnlineFarmers().Select(candidate => candidate.Name))}.", LogLevel.Error);
            return;
        }
        // The sum is taken as long so it can't wrap. A balance of 2,147,000,000 plus 1,000,000
        // gives 2,148,000,000, which is above int.MaxValue (2,147,483,647) and is refused.
        long updatedMoney = (long)player.Money + amount;
        if (updatedMoney > int.MaxValue)
        {
            monitor.Log($"Giving {amount}g would exceed the maximum supported money value.", LogLevel.Error);
            return;
        }

        player.Money = (int)updatedMoney;
        monitor.Log($"Gave {amount}g to {player.Name}; their balance is now {player.Money}g.", LogLevel.Info);
    }

    private void SetDay(string _, string[] args)
    {
        if (!RequireWorld()) return;
        if (!TryRequiredInt(args, 1, 28, "world_setday <1-28>", out int day)) return;
        Game1.dayOfMonth = day;
        RefreshDaysPlayed();
        monitor.Log($"The date is now {Game1.currentSeason} {Game1.dayOfMonth}, year {Game1.year}.", LogLevel.Info);
    }

    private void SetSeason(string _, string[] args)
    {
        if (!RequireWorld()) return;
        if (args.Length != 1 || !new[] { "spring", "summer", "fall", "winter" }.Contains(args[0], StringComparer.OrdinalIgnoreCase))
        {
            Usage("world_setseason <spring|summer|fall|winter>");
            return;
        }

        // The season is stored in lower case whatever casing was typed, then the season graphics
        // are reloaded to match.
        Game1.currentSeason = args[0].ToLowerInvariant();
        Game1.setGraphicsForSeason();
        RefreshDaysPlayed();
        monitor.Log($"The date is now {Game1.currentSeason} {Game1.dayOfMonth}, year {Game1.year}.", LogLevel.Info);
    }

    private void SetYear(string _, string[] args)
    {
        if (!RequireWorld()) return;
        if (!TryRequiredInt(args, 1, int.MaxValue, "world_setyear <year>", out int year)) return;
        Game1.year = year;
        RefreshDaysPlayed();
        monitor.Log($"The date is now {Game1.currentSeason} {Game1.dayOfMonth}, year {Game1.year}.", LogLevel.Info);
    }

    private void SetTime(string _, string[] args)
    {
        if (!RequireWorld()) return;
        // Valid times run from 600 to 2600, with minutes a multiple of ten below 60. For example,
        // 1350 passes, 1365 fails the minute check, and 1305 fails the ten-minute check.
        if (!TryRequiredInt(args, 600, 2600, "world_settime <0600-2600>", out int time)
            || time != 2600 && (time % 100 >= 60 || time % 10 != 0))
        {
            // A range or format failure from TryRequiredInt already printed the basic usage and
            // left time at 0. Only an in-range number with bad minutes gets the ten-minute hint.
            if (time != 0) Usage("world_settime <0600-2600>, in ten-minute increments");
            return;
        }

        // Moving forward runs the game's ten-minute update once per step, so per-tick effects
        // happen along the way. From 0600 to 0900 is 180 minutes, so 18 updates run.
        if (time > Game1.timeOfDay)
        {
            int steps = Utility.CalculateMinutesBetweenTimes(Game1.timeOfDay, time) / 10;
            for (int step = 0; step < steps; step++) Game1.performTenMinuteClockUpdate();
        }
        else
        {
            // An equal or earlier time is assigned directly with no intermediate updates, then the
            // clock is refreshed.
            Game1.timeOfDay = time;
            Game1.UpdateGameClock(Game1.currentGameTime);
        }
        // Clears progress toward the next ten-minute tick, so the new time starts a full interval.
        Game1.gameTimeInterval = 0;
        monitor.Log($"The time is now {Game1.timeOfDay:0000}.", LogLevel.Info);
    }

    private string? ResolveItemId(string input)
    {
        try
        {
            // Exceptions from qualifying or checking the ID fall through to the same not-found
            // message.
            string? qualifiedId = ItemRegistry.QualifyItemId(input);
            if (qualifiedId is not null && ItemRegistry.Exists(qualifiedId)) return qualifiedId;
        }
        catch
        {
        }

        monitor.Log($"There's no registered item with ID '{input}'. Use 'tf list_items' to search.", LogLevel.Error);
        return null;
    }

    private string? FindItemByName(string name)
    {
        // Exact matches on internal or display name take priority, and substring matching runs
        // only when there are none. Several exact matches skip the substring pass and go straight
        // to the suggestion list.
        CatalogItem[] matches = GetItems()
            .Where(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                || item.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length == 1) return matches[0].QualifiedId;
        if (matches.Length == 0)
            matches = GetItems()
                .Where(item => item.Name.Contains(name, StringComparison.OrdinalIgnoreCase)
                    || item.DisplayName.Contains(name, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        if (matches.Length == 1) return matches[0].QualifiedId;
        if (matches.Length == 0)
        {
            monitor.Log($"No item name contains '{name}'. Use 'tf list_items {name}' to search.", LogLevel.Error);
            return null;
        }

        // At most 50 candidates are listed, sorted by display name.
        string suggestions = string.Join('\n', matches.OrderBy(item => item.DisplayName).Take(50)
            .Select(item => $"{item.DisplayName} | {item.QualifiedId}"));
        monitor.Log($"'{name}' matches multiple items. Give one by its qualified ID:\n{suggestions}", LogLevel.Info);
        return null;
    }

    private static IEnumerable<CatalogItem> GetItems()
    {
        // Later IDs that differ only in case from one already seen are skipped.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (IItemDataDefinition type in ItemRegistry.ItemTypes)
            foreach (string localId in type.GetAllIds())
            {
                // A qualified ID is the type's identifier followed by the local ID.
                string qualifiedId = type.Identifier + localId;
                if (!seen.Add(qualifiedId)) continue;
                ParsedItemData? data;
                // Entries whose data lookup throws, returns null or has a blank display name are
                // skipped. The method is lazy, so each enumeration walks the whole registry again,
                // and FindItemByName may do this twice.
                try { data = ItemRegistry.GetData(qualifiedId); } catch { continue; }
                if (data is not null && !string.IsNullOrWhiteSpace(data.DisplayName))
                    yield return new CatalogItem(qualifiedId, data.InternalName ?? "", data.DisplayName);
            }
    }

    private sealed record CatalogItem(string QualifiedId, string Name, string DisplayName)
    {
        /// <summary>
        /// The fields are joined with '|' so list_items terms can match the ID, internal name or
        /// display name.
        /// </summary>
        internal string SearchText => $"{QualifiedId}|{Name}|{DisplayName}";
    }

    private bool RequireWorld()
    {
        if (Context.IsWorldReady) return true;
        monitor.Log("Load a save before using this command.", LogLevel.Error);
        return false;
    }

    private bool TryRequiredInt(string[] args, int minimum, int maximum, string usage, out int value)
    {
        // Exactly one argument is required. Any other count, a parse failure or an out-of-range
        // value prints the usage and returns false.
        if (args.Length == 1 && int.TryParse(args[0], out value) && value >= minimum && value <= maximum) return true;
        value = 0;
        Usage(usage);
        return false;
    }

    private bool TryOptionalInt(string[] args, int index, int minimum, int maximum, int fallback, string label, out int value)
    {
        // An absent argument leaves value at fallback and counts as success.
        value = fallback;
        if (args.Length <= index) return true;
        if (int.TryParse(args[index], out value) && value >= minimum && value <= maximum) return true;
        monitor.Log($"{label} must be an integer from {minimum} to {maximum}.", LogLevel.Error);
        return false;
    }

    private bool TryOptionalQuality(string[] args, int index, out int quality)
    {
        quality = 0;
        if (args.Length <= index) return true;
        if (int.TryParse(args[index], out quality) && ValidQualities.Contains(quality)) return true;
        monitor.Log("quality must be 0 (normal), 1 (silver), 2 (gold), or 4 (iridium).", LogLevel.Error);
        return false;
    }

    /// <summary>
    /// Objects take the number as their quality and tools as their upgrade level. Any other item
    /// type returns false.
    /// </summary>
    private static bool TrySetQuality(Item item, int quality)
    {
        if (item is StardewValley.Object obj)
        {
            obj.Quality = quality;
            return true;
        }
        if (item is Tool tool)
        {
            tool.UpgradeLevel = quality;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Sets DaysPlayed to SMAPI's days-since-start count for the current date, so the stat follows
    /// jumps forward or backward.
    /// </summary>
    private static void RefreshDaysPlayed() => Game1.stats.DaysPlayed = (uint)StardewModdingAPI.Utilities.SDate.Now().DaysSinceStart;

    /// <summary>
    /// Every usage line is logged as an error with the 'tf' prefix.
    /// </summary>
    private void Usage(string usage) => monitor.Log($"Usage: tf {usage}", LogLevel.Error);
}
