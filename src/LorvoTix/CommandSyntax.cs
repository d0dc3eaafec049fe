/*
 * Turns command names and their help text into space-separated routes and argument paths for a
 * command prompt, then supports completing and displaying those paths. BuildRoutes groups commands
 * by the route PreferredRoute derives, using the curated table first, then a legacy underscore
 * prefix, then an owner-based family word. GetPaths pulls usage forms out of documentation lines,
 * and Expand recursively unfolds optional, choice and numeric-range groups into concrete paths.
 * ExpandPlayers, Prefixes, Matches and GetDisplayCandidates then fill in player names, list
 * partial paths, match typed input and pick the next token to show. WrapText breaks text for
 * display.
 */
#nullable disable
namespace LorvoTix;

using System.Text.RegularExpressions;

internal static class CommandSyntax {
	/// <summary>
	/// Commands whose preferred route is the same, ignoring case, form one group. Within a group,
	/// members are ordered by namespace rank and then by name. The first member gets the bare
	/// route; each later member gets the route plus its legacy namespace, or its full name when it
	/// has none. Example: "tf_grow" and "hs_grow" both reduce to "grow". "tf_grow" ranks 0, so it
	/// gets "grow", and "hs_grow" gets "grow hs".
	/// </summary>
	internal static IReadOnlyDictionary<string, T> BuildRoutes<T> (IEnumerable<T> commands, Func<T, string> getName, Func<T, string> getPreferredRoute = null) {
		var values = commands.ToArray();
		var routes = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
		// Ordering groups by key makes insertion order, and so which pair a collision error names,
		// independent of input order.
		foreach (var group in values.GroupBy(value => getPreferredRoute?.Invoke(value) ?? PreferredRoute(getName(value)), StringComparer.OrdinalIgnoreCase).OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)) {
			var members = group.OrderBy(value => NamespaceRank(getName(value))).ThenBy(getName, StringComparer.OrdinalIgnoreCase).ToArray();
			for (int index = 0; index < members.Length; index++) {
				var value = members[index];
				var name = getName(value);
				var route = index == 0 ? group.Key : group.Key + " " + (GetLegacyNamespace(name) ?? name);
				// This fails when a suffixed route equals another group's key or another suffixed
				// route. In that case it throws instead of silently dropping a command.
				if (!routes.TryAdd(route, value))
					throw new InvalidOperationException($"Commands '{getName(routes[route])}' and '{name}' both resolve to 'tf {route}'.");
			}
		}
		return routes;
	}

	/// <summary>
	/// A curated entry always wins. Otherwise a recognised legacy prefix is dropped and underscores
	/// become spaces. Examples: "ts_list_points" gives "list points", and "spawn_item" gives "spawn
	/// item".
	/// </summary>
	internal static string PreferredRoute (string name) {
		if (CuratedRoutes.TryGetValue(name, out var route))
			return route;
		var @namespace = GetLegacyNamespace(name);
		return @namespace == null ? name.Replace('_', ' ') : name[(@namespace.Length + 1)..].Replace('_', ' ');
	}

	/// <summary>
	/// Curated names keep their table route, and names starting with "player_" become "player …"
	/// routes. Everything else gets a family word in front, chosen from the owner. Example:
	/// "add_gift" with an owner containing "Mail" gives "player mail add gift".
	/// </summary>
	internal static string PreferredRoute (string name, string owner) {
		if (CuratedRoutes.TryGetValue(name, out var route))
			return route;
		// The length check keeps the bare name "player_" from becoming "player " with nothing
		// after it.
		if (name.StartsWith("player_", StringComparison.OrdinalIgnoreCase) && name.Length > "player_".Length)
			return "player " + name["player_".Length..].Replace('_', ' ');
		var bare = PreferredRoute(name);
		// The first substring that matches in this chain decides the family. An owner containing
		// both "Automation" and "Storage" gets "automation".
		var family = owner.Contains("Automation", StringComparison.OrdinalIgnoreCase) ? "automation"
			: owner.Contains("Crafting", StringComparison.OrdinalIgnoreCase) ? "crafting"
				: owner.Contains("Storage", StringComparison.OrdinalIgnoreCase) ? "storage"
					: owner.Contains("Woods", StringComparison.OrdinalIgnoreCase) ? "woods"
						: owner.Contains("Info", StringComparison.OrdinalIgnoreCase) ? "info"
							: owner.Contains("Mail", StringComparison.OrdinalIgnoreCase) ? "player mail"
								: owner.Contains("QuantumFarm", StringComparison.OrdinalIgnoreCase) ? "farm"
									: owner.Contains("Farm Type Manager", StringComparison.OrdinalIgnoreCase) ? "farm"
										: owner.Contains("Console Commands", StringComparison.OrdinalIgnoreCase) ? "game"
											: owner.Contains("Content Patcher", StringComparison.OrdinalIgnoreCase) ? "content"
												: owner.Contains("Fjord QoL", StringComparison.OrdinalIgnoreCase) ? "qol"
													: null;
		// The family is not repeated when the bare route already starts with it, so "farm reset"
		// under a farm owner stays "farm reset".
		return family != null && !bare.StartsWith(family + " ", StringComparison.OrdinalIgnoreCase)
			? family + " " + bare
			: bare;
	}

	/// <summary>
	/// These are the prefixes GetLegacyNamespace accepts, matched ignoring case. They affect both
	/// route stripping and ranking.
	/// </summary>
	static readonly HashSet<string> LegacyNamespaces = new(StringComparer.OrdinalIgnoreCase) {
		"bc", "farmhands", "fjord", "fw", "hs", "mfm", "qc", "qf", "tf", "ts"
	};

	/// <summary>
	/// These overrides are consulted before any derivation in both PreferredRoute overloads.
	/// Entries that map a name to itself keep that underscore name as a single route token instead
	/// of splitting it into words.
	/// </summary>
	static readonly IReadOnlyDictionary<string, string> CuratedRoutes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
		["apply_save_fix"] = "game save apply fix",
		["debug"] = "game debug",
		["hurry_all"] = "game npc hurry all",
		["list_items"] = "list_items",
		["log_context"] = "game log context",
		["regenerate_bundles"] = "game bundles regenerate",
		["set_farm_type"] = "farm type set",
		["show_data_files"] = "info files data",
		["show_game_files"] = "info files game",
		["world_clear"] = "world clear",
		["world_downminelevel"] = "world mine down",
		["world_freezetime"] = "world time freeze",

		["player_give_item"] = "player_give_item",
		["player_give_money"] = "player_give_money",
		["world_setday"] = "world_setday",
		["world_setminelevel"] = "world mine set",
		["world_setseason"] = "world_setseason",
		["world_settime"] = "world_settime",
		["world_setyear"] = "world_setyear",
		["patch"] = "content patch",
		["list_monsters"] = "farm monsters list",
		["remove_items"] = "farm items remove",
		["whereami"] = "info location",
		["fjord_automation_test"] = "automation test",
		["left_hopper"] = "automation hopper left",
		["right_hopper"] = "automation hopper right",
		["up_hopper"] = "automation hopper up",
		["bc_retheme"] = "crafting themes reload",
		["bc_stations"] = "crafting stations",
		["bc_theme"] = "crafting themes select",
		["bc_trash"] = "crafting trash",
		["bc_update"] = "crafting cache update",
		["reset_horses"] = "farm horses reset",
		["data-layers"] = "info data layers",
		["npc_map_locations_summary"] = "info npc map summary",
		["player_addreceivedmail"] = "player mail add",
		["player_debug_updatemailbox"] = "player mail update",
		["player_removereceivedmail"] = "player mail remove",
		["mfm_reloadcontentpacks"] = "player mail reload",
		["add_bush"] = "farm bushes add",
		["remove_bush"] = "farm bushes remove",
		["player_setbackpacksize"] = "player backpack size",
		["ptools"] = "player tools prismatic",
		["reset_ui"] = "qol display reset ui",
		["reset_ui_and_zoom"] = "qol display reset all",
		["reset_zoom"] = "qol display reset zoom",
		["toggle_auto_zoom_map"] = "qol display toggle map zoom",
		["toggle_hide_with_ui_with_certain_zoom"] = "qol display toggle ui hiding",
		["toggle_preset_on_load_save_file"] = "qol display toggle load preset",
		["toggle_press_any_key_to_reset_camera"] = "qol display toggle camera reset",
		["tf_solarian_quest"] = "events solarian",
		["tf_spawn_pan_spot"] = "test pan spawn",
		["tf_treasure_tokens"] = "test treasure tokens",
		["tf_willy_competition"] = "test willy competition",
		["clear_chest"] = "storage chest clear",
		["fill_chest"] = "storage chest fill",
		["dump_cooking_ingredients"] = "storage cooking dump",
		["fw_elevator"] = "woods elevator",
		["fw_metrics"] = "woods metrics",
		["fw_test_kit"] = "test woods kit",
		["hs_audit"] = "farm audit",
		["qf_clearplot"] = "farm plots clear",
		["qf_moveplot"] = "farm plots move",
		["hs_doorway_install"] = "farm doorway install",
		["hs_doorway_reset"] = "farm doorway reset",
		["petspawnlocation"] = "farm pets spawn",
		["qc_status"] = "farm carpentry status",
		["farmhands_speed"] = "farmhands speed",
		["farmhands_status"] = "farmhands status",
		["farmhands_trace"] = "farmhands trace",
		["farmhands_work"] = "farmhands work",
		["farmhands_test"] = "test farmhands",
		["qc_test"] = "test carpentry",
		["qf_test"] = "test quantum",
		["tf_test"] = "test",
		["hs_home"] = "warp home",
		["hs_warp"] = "warp homestead",
		["ts_warp"] = "warp player",
	};

	/// <summary>
	/// Each documentation line either contains "Usage:", and the text after it is taken, or must
	/// contain the command name at the start of a word. After cleanup, the line must begin with the
	/// command name followed by whitespace or the end of the line. A line holding only the command
	/// name adds nothing, because Expand yields nothing for empty text.
	/// </summary>
	internal static IReadOnlyList<string> GetPaths (string commandName, string documentation) {
		var paths = new List<string>();
		foreach (string raw in documentation.Replace("\r\n", "\n").Split('\n')) {
			string line = raw.Trim();
			int usage = line.IndexOf("Usage:", StringComparison.OrdinalIgnoreCase);
			if (usage >= 0)
				line = line[(usage + "Usage:".Length)..].Trim();
			else {
				int start = line.IndexOf(commandName, StringComparison.OrdinalIgnoreCase);
				// An occurrence preceded by a letter, digit or underscore is skipped, so command
				// "items" is not found inside "list_items".
				if (start < 0 || (start > 0 && (char.IsLetterOrDigit(line[start - 1]) || line[start - 1] == '_')))
					continue;
				line = line[start..];
			}
			// Strips leading quote and list markers, then backticks and quotes at both ends,
			// before re-checking the command name.
			line = line.TrimStart('>', '-', '*', ' ').Trim('`', '\'', '"');
			if (!line.StartsWith(commandName, StringComparison.OrdinalIgnoreCase)
				|| (line.Length > commandName.Length && !char.IsWhiteSpace(line[commandName.Length])))
				continue;
			foreach (string expanded in Expand(line[commandName.Length..].Trim(), commandName)) {
				// Collapses runs of whitespace to single spaces, so paths compare token by token.
				string path = string.Join(' ', expanded.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
				if (path.Length > 0)
					paths.Add(path);
			}
		}
		// Distinct keeps the first spelling of each path, ignoring case, in discovery order.
		return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
	}

	/// <summary>
	/// Names in the "tf" namespace rank 0 and all others, including names without a namespace, rank
	/// 1. The rank-0 member therefore takes the bare route of its group.
	/// </summary>
	static int NamespaceRank (string name) => GetLegacyNamespace(name)?.Equals("tf", StringComparison.OrdinalIgnoreCase) != true ? 1 : 0;
	/// <summary>
	/// Returns the text before the first underscore only if that text is non-empty and listed. "_x"
	/// and "debug" both give null.
	/// </summary>
	static string GetLegacyNamespace (string name) {
		int separator = name.IndexOf('_');
		string candidate = separator > 0 ? name[..separator] : "";
		return separator > 0 && LegacyNamespaces.Contains(candidate) ? candidate : null;
	}

	/// <summary>
	/// Only the first bracket group is handled here; recursion handles the rest. A '[' group is
	/// optional, so the text without it is yielded first. Top-level '|' choices are substituted one
	/// by one, and numeric ranges become each number. Any other single content becomes a
	/// placeholder, which comes out in angle brackets whatever the original bracket kind. Example:
	/// "[a|b] x" yields "x", "a x", "b x", and "&lt;1-3&gt;" yields "1", "2", "3".
	/// </summary>
	static IEnumerable<string> Expand (string expression, string commandName) {
		expression = TrimExplanation(expression);
		if (expression.Length == 0)
			yield break;
		int groupStart = FindGroupStart(expression);
		if (groupStart >= 0) {
			char open = expression[groupStart];
			char close = open == '[' ? ']' : open == '<' ? '>' : '}';
			int groupEnd = FindMatching(expression, groupStart, open, close);
			// With no matching closer, the bracket is left as plain text and handled by the '|'
			// splitting below.
			if (groupEnd >= 0) {
				string before = expression[..groupStart], content = expression[(groupStart + 1)..groupEnd];
				string after = expression[(groupEnd + 1)..];
				var choices = SplitTopLevel(content, '|');
				if (open == '[')
					foreach (string expanded in Expand(before + after, commandName))
						yield return expanded;
				if (choices.Length > 1)
					foreach (string choice in choices) {
						var choiceRange = NumericRange.Match(choice.Trim());
						if (choiceRange.Success && TryRange(choiceRange, out int choiceMinimum, out int choiceMaximum))
							for (int value = choiceMinimum; value <= choiceMaximum; value++)
								foreach (string expanded in Expand(before + value + after, commandName))
									yield return expanded;
						else
							foreach (string expanded in Expand(before + choice.Trim() + after, commandName))
								yield return expanded;
					}
				else {
					var numeric = NumericRange.Match(content.Trim());
					if (numeric.Success && TryRange(numeric, out int minimum, out int maximum)) {
						for (int value = minimum; value <= maximum; value++)
							foreach (string expanded in Expand(before + value + after, commandName))
								yield return expanded;
					} else
						foreach (string expanded in Expand(before + "\u0001" + content.Trim() + "\u0002" + after, commandName))
							yield return expanded.Replace('\u0001', '<').Replace('\u0002', '>');
				}
				yield break;
			}
		}
		var branches = SplitTopLevel(expression, '|');
		if (branches.Length > 1) {
			// Placeholders that lead the first branch are carried into later branches that don't
			// start with one. Example: "<player> add | remove" yields "<player> add" and "<player>
			// remove".
			var inherited = string.Join(' ', Tokens(branches[0]).TakeWhile(IsPlaceholder));
			for (int index = 0; index < branches.Length; index++) {
				string branch = branches[index].Trim();
				// A branch that repeats the command name has the name stripped, so it is not
				// doubled in the path.
				if (branch.StartsWith(commandName, StringComparison.OrdinalIgnoreCase) && branch.Length > commandName.Length && char.IsWhiteSpace(branch[commandName.Length]))
					branch = branch[commandName.Length..].Trim();
				else if (index > 0 && inherited.Length > 0 && !IsPlaceholder(Tokens(branch).FirstOrDefault() ?? ""))
					branch = inherited + " " + branch;
				foreach (string expanded in Expand(branch, commandName))
					yield return expanded;
			}
		} else
			yield return expression.Trim().Trim('`', '\'', '"', ',', ';', '.', ':');
	}

	/// <summary>
	/// A range is accepted only when max ≥ min and it spans at most 51 values. "1-3" gives 1 to 3,
	/// while "5-2" or "0-100" fail, and the caller then keeps the text literally.
	/// </summary>
	static bool TryRange (Match match, out int minimum, out int maximum) {
		minimum = 0; maximum = -1;
		return int.TryParse(match.Groups["min"].Value, out minimum) && int.TryParse(match.Groups["max"].Value, out maximum) && maximum >= minimum && maximum - minimum <= 50;
	}
	static int FindGroupStart (string value) {
		for (int index = 0; index < value.Length; index++)
			if (value[index] is '[' or '<' or '{') return index;
		return -1;
	}
	/// <summary>
	/// Only the same bracket kind is counted, so "[&lt;]" still matches at its ']'. Returns -1 when
	/// unbalanced.
	/// </summary>
	static int FindMatching (string value, int start, char open, char close) {
		int depth = 0;
		for (int index = start; index < value.Length; index++) {
			if (value[index] == open) depth++;
			else if (value[index] == close && --depth == 0) return index;
		}
		return -1;
	}
	/// <summary>
	/// All bracket kinds share one depth counter, so separators inside any group are ignored. The
	/// result always holds at least one element.
	/// </summary>
	static string[] SplitTopLevel (string value, char separator) {
		var result = new List<string>();
		int depth = 0, start = 0;
		for (int index = 0; index < value.Length; index++) {
			depth += value[index] is '[' or '<' or '{' ? 1 : value[index] is ']' or '>' or '}' ? -1 : 0;
			if (value[index] == separator && depth == 0) { result.Add(value[start..index]); start = index + 1; }
		}
		result.Add(value[start..]);
		return result.ToArray();
	}
	/// <summary>
	/// Markers are tried in array order, not by earliest position. The first marker found cuts off
	/// the prose that follows the usage form.
	/// </summary>
	static string TrimExplanation (string value) {
		foreach (string marker in new[] { " | to ", " | list of ", " | set ", " | shows ", " | outputs " }) {
			int index = value.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
			if (index >= 0) return value[..index].Trim();
		}
		return value;
	}
	static readonly Regex NumericRange = new("^(?<min>[0-9]+)-(?<max>[0-9]+)$", RegexOptions.CultureInvariant);
	static string[] Tokens (string value) => value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
	static bool IsPlaceholder (string token) => token.Length >= 2 && ((token[0] == '<' && token[^1] == '>') || (token[0] == '\u0001' && token[^1] == '\u0002'));

/// <summary>
/// Replaces the first &lt;…&gt; whose text starts with "player" with each distinct non-blank name,
/// quoting names that contain whitespace. It then recurses for later placeholders. If the first
/// placeholder is something else, only the text before it is yielded, and nothing if that text is
/// empty. Example: "warp &lt;player&gt;" with names Ann and "Bo Li" gives "warp Ann" and "warp \"Bo
/// Li\"". An empty name list yields nothing.
/// </summary>
internal static IEnumerable<string> ExpandPlayers (string path, IEnumerable<string> playerNames) {
	int start = path.IndexOf('<');
	if (start < 0) { yield return path; yield break; }
	int end = path.IndexOf('>', start + 1);
	if (end < 0) { yield return path; yield break; }
	if (!path[(start + 1)..end].StartsWith("player", StringComparison.OrdinalIgnoreCase)) {
		string prefix = path[..start].TrimEnd();
		if (prefix.Length > 0) yield return prefix;
		yield break;
	}
	foreach (string name in playerNames.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase)) {
		string argument = name.Any(char.IsWhiteSpace) ? "\"" + name.Replace("\"", "\\\"") + "\"" : name;
		foreach (string expanded in ExpandPlayers(path[..start] + argument + path[(end + 1)..], playerNames))
			yield return expanded;
	}
}

	/// <summary>
	/// Yields each prefix that ends at a token boundary, starting from the second token. Whitespace
	/// inside unescaped double quotes does not split tokens. Example: "a b \"c d\"" yields "a b"
	/// and the whole path; a one-token path yields nothing.
	/// </summary>
	internal static IEnumerable<string> Prefixes (string path) {
		bool quoted = false; int tokens = 1;
		for (int index = 0; index < path.Length; index++) {
			if (path[index] == '"' && (index == 0 || path[index - 1] != '\\')) quoted = !quoted;
			if (!quoted && char.IsWhiteSpace(path[index])) {
				while (index + 1 < path.Length && char.IsWhiteSpace(path[index + 1])) index++;
				if (index + 1 < path.Length) tokens++;
			} else if (!quoted && tokens >= 2 && (index + 1 == path.Length || char.IsWhiteSpace(path[index + 1])))
				yield return path[..(index + 1)];
		}
	}

	/// <summary>
	/// Besides a plain prefix match, the last typed token may match the inside of a quoted
	/// completion token. "warp Bo" therefore matches "warp \"Bo Li\"".
	/// </summary>
	internal static bool Matches (string completion, string input) {
		if (completion.StartsWith(input, StringComparison.OrdinalIgnoreCase)) return true;
		int tokenStart = input.LastIndexOfAny(new[] { ' ', '\t' }) + 1;
		return tokenStart < input.Length && completion.Length > tokenStart && completion[tokenStart] == '"'
			&& completion[..tokenStart].Equals(input[..tokenStart], StringComparison.OrdinalIgnoreCase)
			&& completion[(tokenStart + 1)..].StartsWith(input[tokenStart..], StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// tokenStart is where the token being typed begins; it falls just after root when only root
	/// was typed. The returned parent is the finished part with root removed. Labels are the next
	/// word of each candidate. Example: root "tf", request "tf farm pl" and candidate "tf farm
	/// plots clear" give tokenStart 8, parent "farm" and label "plots".
	/// </summary>
	internal static (string ParentPath, string[] Labels) GetDisplayCandidates (string root, string requestPrefix, IEnumerable<string> candidates) {
		int tokenStart = requestPrefix.Equals(root, StringComparison.OrdinalIgnoreCase) ? root.Length + 1 : requestPrefix.LastIndexOfAny(new[] { ' ', '\t' }) + 1;
		string prefix = requestPrefix[..Math.Min(tokenStart, requestPrefix.Length)].Trim();
		if (prefix.Equals(root, StringComparison.OrdinalIgnoreCase)) prefix = "";
		else if (prefix.StartsWith(root + " ", StringComparison.OrdinalIgnoreCase)) prefix = prefix[(root.Length + 1)..].Trim();
		// Candidates shorter than tokenStart are dropped. OfType removes the null that
		// FirstOrDefault returns for an all-whitespace remainder.
		var labels = candidates.Where(candidate => candidate.Length >= tokenStart)
			.Select(candidate => candidate[tokenStart..].Split((char[])null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault())
			.OfType<string>().Where(label => label.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(label => label, StringComparer.OrdinalIgnoreCase).ToArray();
		return (prefix, labels);
	}

	/// <summary>
	/// Collapses whitespace, then breaks each line at the last space at or before width. A word
	/// longer than width is split at width. Example: "alpha beta gamma" at width 10 gives "alpha
	/// beta" and "gamma". Blank input gives one empty line.
	/// </summary>
	internal static string[] WrapText (string value, int width) {
		if (width < 1) throw new ArgumentOutOfRangeException(nameof(width));
		value = string.Join(' ', value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
		if (value.Length == 0) return new[] { "" };
		var lines = new List<string>();
		while (value.Length > width) {
			int split = width;
			while (split > 0 && !char.IsWhiteSpace(value[split])) split--;
			if (split == 0) split = width;
			lines.Add(value[..split].TrimEnd());
			value = value[split..].TrimStart();
		}
		lines.Add(value);
		return lines.ToArray();
	}
}
