/*
 * Adds an elevator to the Skull Cavern that returns players to any checkpoint floor, every fifth
 * one, reached that day. Progress is a "day:floor" string in the host's modData, so it reads as 0
 * once the day changes. The host writes progress directly. Farmhands send a ProgressUpdate
 * message, which the host checks with SkullCavernProgressRequestPolicy. Harmony patches prepare
 * and light the elevator on checkpoint floors, open SkullCavernElevatorMenu from Buildings tile
 * 112 on Skull floors or from a panel tile found near the lobby exit, and draw that panel in the
 * lobby. The static Instance field links the static patch methods to the last manager constructed.
 */
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Menus;

namespace LorvoTix;

internal sealed class SkullCavernElevatorManager {
	private const string ProgressKey = "garnovex.LorvoTix/SkullCavernElevator";
	private const string ProgressMessage = "SkullCavernElevatorProgress";
	private static SkullCavernElevatorManager? Instance;

	private readonly IModHelper Helper;
	private readonly IMonitor Monitor;
	private readonly IManifest Manifest;
	private readonly Harmony Harmony;
	/// <summary>
	/// Cached lobby panel tile. It is cleared each morning and filled lazily by the warp, action
	/// and draw hooks.
	/// </summary>
	private Point? LobbyPanelTile;
	/// <summary>
	/// Loaded on the first lobby draw and reused after that.
	/// </summary>
	private Texture2D? LobbyElevatorTexture;

	public SkullCavernElevatorManager(IModHelper helper, IMonitor monitor, IManifest manifest, Harmony harmony) {
		Helper = helper;
		Monitor = monitor;
		Manifest = manifest;
		Harmony = harmony;
		// Harmony patch methods are static, so they reach this manager's state through Instance.
		Instance = this;

		harmony.Patch(
			AccessTools.Method(typeof(MineShaft), nameof(MineShaft.resetLocalState)),
			postfix: new HarmonyMethod(typeof(SkullCavernElevatorManager), nameof(AfterMineReset))
		);
		harmony.Patch(
			AccessTools.Method(typeof(MineShaft), nameof(MineShaft.checkAction)),
			prefix: new HarmonyMethod(typeof(SkullCavernElevatorManager), nameof(BeforeMineAction))
		);
		harmony.Patch(
			AccessTools.Method(typeof(GameLocation), nameof(GameLocation.checkAction)),
			prefix: new HarmonyMethod(typeof(SkullCavernElevatorManager), nameof(BeforeLocationAction))
		);
		harmony.Patch(
			AccessTools.Method(typeof(GameLocation), nameof(GameLocation.draw), new[] { typeof(SpriteBatch) }),
			postfix: new HarmonyMethod(typeof(SkullCavernElevatorManager), nameof(AfterLocationDraw))
		);
		helper.Events.GameLoop.DayStarted += OnDayStarted;
		helper.Events.Player.Warped += OnWarped;
		helper.Events.Multiplayer.ModMessageReceived += OnModMessageReceived;
	}

	/// <summary>
	/// Rounds down to a multiple of 5 and never below 0: 23 gives 20, 25 stays 25, 4 gives 0 and -7
	/// gives 0.
	/// </summary>
	internal static int CheckpointForDisplayedFloor(int floor) {
		return Math.Max(0, floor / 5 * 5);
	}

	internal static int ToMineLevel(int displayedFloor) {
		return 120 + displayedFloor;
	}

	private static bool IsSkullFloor(MineShaft mine) {
		return mine.mineLevel > 120 && mine.mineLevel != 77377 && mine.getMineArea() == 121;
	}

	/// <summary>
	/// Each morning the host writes 0 for the new day; on farmhands only the cached panel tile is
	/// dropped.
	/// </summary>
	private void OnDayStarted(object? sender, DayStartedEventArgs e) {
		LobbyPanelTile = null;
		if (Context.IsMainPlayer) {
			WriteProgress(0);
		}
	}

	private void OnWarped(object? sender, WarpedEventArgs e) {
		if (e.NewLocation.NameOrUniqueName == "SkullCave") {
			LobbyPanelTile = FindLobbyPanel(e.NewLocation);
		}
		// Arriving on a floor records its rounded-down checkpoint, so floor 23 reports 20. Floors
		// 1 to 4 give 0, which RecordCheckpoint ignores.
		if (e.NewLocation is MineShaft mine && IsSkullFloor(mine)) {
			RecordCheckpoint(CheckpointForDisplayedFloor(mine.mineLevel - 120));
		}
	}

	private void OnModMessageReceived(object? sender, ModMessageReceivedEventArgs e) {
		// Only the host acts on reports, and only on this mod's ProgressMessage.
		if (!Context.IsMainPlayer || e.FromModID != Manifest.UniqueID || e.Type != ProgressMessage) {
			return;
		}

		ProgressUpdate update = e.ReadAs<ProgressUpdate>();
		// The floor is taken from where the sender stands now, not from the message, so a report
		// above that floor's checkpoint is refused.
		Farmer? player = Game1.getOnlineFarmers().FirstOrDefault(candidate => candidate.UniqueMultiplayerID == e.FromPlayerID);
		MineShaft? mine = player?.currentLocation as MineShaft;
		bool insideSkullFloor = mine != null && IsSkullFloor(mine);
		int displayedFloor = insideSkullFloor ? mine!.mineLevel - 120 : -1;
		if (!SkullCavernProgressRequestPolicy.IsValid(
			player != null,
			insideSkullFloor,
			displayedFloor,
			update.Day,
			Game1.Date.TotalDays,
			update.Floor
		)) {
			Monitor.Log($"Ignored an invalid Skull Cavern elevator progress request from player {e.FromPlayerID}.", LogLevel.Warn);
			return;
		}
		// Max keeps progress from going down when a smaller valid report arrives after a larger
		// one.
		WriteProgress(Math.Max(ReadProgress(), update.Floor));
	}

	private void RecordCheckpoint(int checkpoint) {
		// Checkpoints not above today's progress are dropped, 0 included, so no message is sent
		// for them.
		if (checkpoint <= ReadProgress()) {
			return;
		}

		if (Context.IsMainPlayer) {
			WriteProgress(checkpoint);
		} else {
			// The farmhand sends today's day number and the checkpoint to this mod on the other
			// players; only the host acts on it.
			Helper.Multiplayer.SendMessage(
				new ProgressUpdate(Game1.Date.TotalDays, checkpoint),
				ProgressMessage,
				new[] { Manifest.UniqueID }
			);
		}
	}

	private int ReadProgress() {
		// Returns 0 before the world is ready, when nothing is stored, when the value isn't two
		// colon-separated integers, or when it is for another day. That means a past day's floor
		// never shows, even before OnDayStarted runs.
		if (
			!Context.IsWorldReady
			|| !Game1.MasterPlayer.modData.TryGetValue(ProgressKey, out string? value)
		) {
			return 0;
		}
		string[] parts = value.Split(':');
		if (
			parts.Length != 2
			|| !int.TryParse(parts[0], out int day)
			|| day != Game1.Date.TotalDays
			|| !int.TryParse(parts[1], out int floor)
		) {
			return 0;
		}
		return Math.Max(0, floor);
	}

	private void WriteProgress(int floor) {
		// Stores the checkpoint, not the raw floor, stamped with today: floor 23 on day 10 becomes
		// "10:20".
		Game1.MasterPlayer.modData[ProgressKey] =
			$"{Game1.Date.TotalDays}:{CheckpointForDisplayedFloor(floor)}";
	}

	/// <summary>
	/// Private MineShaft methods, resolved once and called by reflection in AfterMineReset.
	/// </summary>
	private static readonly MethodInfo PrepareElevator = AccessTools.Method(typeof(MineShaft), "prepareElevator");
	private static readonly MethodInfo SetElevatorLit = AccessTools.Method(typeof(MineShaft), "setElevatorLit");

	/// <summary>
	/// Runs after each local reset of a mine floor. On Skull floors whose displayed number is a
	/// multiple of 5 (mine level 125 is floor 5), it prepares and lights the elevator and records
	/// that checkpoint.
	/// </summary>
	private static void AfterMineReset(MineShaft __instance) {
		if (
			Instance == null
			|| !IsSkullFloor(__instance)
			|| (__instance.mineLevel - 120) % 5 != 0
		) {
			return;
		}
		// Failures in the reflective calls are logged with the inner exception's message instead
		// of escaping the reset.
		try {
			PrepareElevator.Invoke(__instance, null);
			SetElevatorLit.Invoke(__instance, null);
			Instance.RecordCheckpoint(__instance.mineLevel - 120);
		} catch (Exception ex) {
			Instance.Monitor.Log($"Couldn't prepare the Skull Cavern elevator on floor {__instance.mineLevel - 120}: {ex.GetBaseException().Message}", LogLevel.Error);
		}
	}

	private static bool BeforeMineAction(MineShaft __instance, xTile.Dimensions.Location tileLocation, Farmer who, ref bool __result) {
		// Only the local player's action on Buildings tile index 112 of a Skull floor is taken
		// over; anything else reaches the original.
		if (
			Instance == null
			|| !who.IsLocalPlayer
			|| !IsSkullFloor(__instance)
			|| __instance.getTileIndexAt(tileLocation, "Buildings", "mine") != 112
		) {
			return true;
		}

		Instance.OpenMenu();
		// Setting __result to true reports the action as handled, and returning false skips the
		// original.
		__result = true;
		return false;
	}

	private static bool BeforeLocationAction(GameLocation __instance, xTile.Dimensions.Location tileLocation, Farmer who, ref bool __result) {
		if (
			Instance == null
			|| !who.IsLocalPlayer
			|| __instance.NameOrUniqueName != "SkullCave"
		) {
			return true;
		}

		// The panel tile is searched for on demand when the cache is empty.
		Instance.LobbyPanelTile ??= Instance.FindLobbyPanel(__instance);
		// Only the exact panel tile opens the menu; other tiles in the lobby act as usual.
		if (
			Instance.LobbyPanelTile is not Point point
			|| point.X != tileLocation.X
			|| point.Y != tileLocation.Y
		) {
			return true;
		}

		Instance.OpenMenu();
		__result = true;
		return false;
	}

	private void OpenMenu() {
		int checkpoint = ReadProgress();
		// With no checkpoint today, a translated message is shown instead of an empty menu.
		if (checkpoint == 0) {
			Game1.drawObjectDialogue(Helper.Translation.Get("elevator.none"));
			return;
		}
		Game1.activeClickableMenu = new SkullCavernElevatorMenu(checkpoint, Helper.Translation);
	}

	private Point? FindLobbyPanel(GameLocation location) {
		// The warp whose target is the desert, matched case-insensitively, counts as the lobby
		// exit; failing that, the first warp is used. Without warps or a Buildings layer, no panel
		// is placed.
		Warp? exit = location.warps.FirstOrDefault(warp => warp.TargetName.Equals("Desert", StringComparison.OrdinalIgnoreCase))
			?? location.warps.FirstOrDefault();
		xTile.Layers.Layer? buildings = exit == null ? null : location.Map.GetLayer("Buildings");
		if (exit == null || buildings == null) {
			return null;
		}

		Point origin = new(exit.X, exit.Y);
		// Scans rings of growing Manhattan distance, 1 to 8 tiles, around the exit, each ring top
		// to bottom and left to right within the map. The first Buildings tile with no Action or
		// TouchAction and a passable tile below it wins, so a nearer tile always beats a farther
		// one.
		for (int distance = 1; distance <= 8; distance++) {
			for (int y = Math.Max(0, origin.Y - distance); y <= Math.Min(buildings.LayerHeight - 1, origin.Y + distance); y++) {
				for (int x = Math.Max(0, origin.X - distance); x <= Math.Min(buildings.LayerWidth - 1, origin.X + distance); x++) {
					if (
						Math.Abs(x - origin.X) + Math.Abs(y - origin.Y) == distance
						&& buildings.Tiles[x, y] != null
						&& location.doesTileHaveProperty(x, y, "Action", "Buildings") == null
						&& location.doesTileHaveProperty(x, y, "TouchAction", "Back") == null
						&& y + 1 < buildings.LayerHeight
						&& location.isTilePassable(new Vector2(x, y + 1))
					) {
						return new Point(x, y);
					}
				}
			}
		}
		return null;
	}

	private static void AfterLocationDraw(GameLocation __instance, SpriteBatch b) {
		if (Instance == null || __instance.NameOrUniqueName != "SkullCave") {
			return;
		}
		Instance.LobbyPanelTile ??= Instance.FindLobbyPanel(__instance);
		if (Instance.LobbyPanelTile is not Point point) {
			return;
		}

		// Tile coordinates are scaled by 64 pixels and raised half a tile, then converted to
		// screen space; the texture is drawn at 4x scale.
		Instance.LobbyElevatorTexture ??= Instance.Helper.ModContent.Load<Texture2D>("assets/skull-cavern-elevator.png");
		Vector2 position = Game1.GlobalToLocal(
			Game1.viewport,
			new Vector2(point.X * 64, point.Y * 64 - 32)
		);
		// Depth follows the bottom pixel row of the panel tile divided by 10000 and clamped below
		// 1: tile row 5 gives 383 / 10000 = 0.0383.
		float layerDepth = Math.Clamp(((point.Y + 1) * 64 - 1f) / 10000f, 0f, 0.999f);
		b.Draw(Instance.LobbyElevatorTexture, position, null, Color.White, 0f, Vector2.Zero, 4f, SpriteEffects.None, layerDepth);
	}
	/// <summary>
	/// A farmhand's report: the day number it was made on and the checkpoint floor.
	/// </summary>
	private sealed record ProgressUpdate(int Day, int Floor);

	/// <summary>
	/// Each flag is a real check: the four patches are installed under this mod's Harmony id, the
	/// floor arithmetic holds on samples, and the request policy accepts and refuses samples.
	/// </summary>
	internal IDictionary<string, bool> GetValidationStatus() {
		// LocationActionPatch also requires the prefix to be declared in this class, since any
		// other prefix under the same Harmony id on GameLocation.checkAction would otherwise
		// satisfy it.
		return new Dictionary<string, bool> {
			["MineResetPatch"] = Harmony.GetPatchInfo(AccessTools.Method(typeof(MineShaft), nameof(MineShaft.resetLocalState)))?.Postfixes.Any(patch => patch.owner == Harmony.Id) == true,
			["MineActionPatch"] = Harmony.GetPatchInfo(AccessTools.Method(typeof(MineShaft), nameof(MineShaft.checkAction)))?.Prefixes.Any(patch => patch.owner == Harmony.Id) == true,
			["LocationActionPatch"] = Harmony.GetPatchInfo(AccessTools.Method(typeof(GameLocation), nameof(GameLocation.checkAction)))?.Prefixes.Any(patch => patch.owner == Harmony.Id && patch.PatchMethod.DeclaringType == typeof(SkullCavernElevatorManager)) == true,
			["LocationDrawPatch"] = Harmony.GetPatchInfo(AccessTools.Method(typeof(GameLocation), nameof(GameLocation.draw), new[] { typeof(SpriteBatch) }))?.Postfixes.Any(patch => patch.owner == Harmony.Id) == true,
			["CheckpointRounding"] = CheckpointForDisplayedFloor(23) == 20 && CheckpointForDisplayedFloor(25) == 25 && CheckpointForDisplayedFloor(4) == 0,
			["FloorToMineLevel"] = ToMineLevel(1) == 121 && ToMineLevel(25) == 145,
			["RequestAcceptsReachedCheckpoint"] = SkullCavernProgressRequestPolicy.IsValid(true, true, 23, 10, 10, 20),
			["RequestRefusesOtherDay"] = !SkullCavernProgressRequestPolicy.IsValid(true, true, 23, 9, 10, 20),
			["RequestRefusesUnreachedFloor"] = !SkullCavernProgressRequestPolicy.IsValid(true, true, 23, 10, 10, 25)
				&& !SkullCavernProgressRequestPolicy.IsValid(true, true, 23, 10, 10, 12),
			["RequestRefusesOutsideCavern"] = !SkullCavernProgressRequestPolicy.IsValid(true, false, -1, 10, 10, 5)
				&& !SkullCavernProgressRequestPolicy.IsValid(false, false, -1, 10, 10, 5)
		};
	}
}

/// <summary>The host's check of a farmhand's Skull Cavern progress report.</summary>
internal static class SkullCavernProgressRequestPolicy {
	/// <summary>
	/// The sender must be online on a Skull Cavern floor, the report must be for today, and the
	/// floor must be a positive checkpoint no higher than the checkpoint of the floor they stand on.
	/// </summary>
	internal static bool IsValid(bool playerFound, bool insideSkullFloor, int displayedFloor, int requestDay, int currentDay, int requestedFloor) {
		// A sender on floor 23 has checkpoint 20, so 5, 10, 15 or 20 pass while 25 and 12 fail. A
		// sender off the floors is passed displayedFloor -1 but already fails on insideSkullFloor.
		return playerFound
			&& insideSkullFloor
			&& requestDay == currentDay
			&& requestedFloor > 0
			&& requestedFloor % 5 == 0
			&& requestedFloor <= SkullCavernElevatorManager.CheckpointForDisplayedFloor(displayedFloor);
	}
}

/// <summary>Offers every checkpoint floor reached today and takes the player to the chosen Skull Cavern floor.</summary>
internal sealed class SkullCavernElevatorMenu : IClickableMenu {
	private const int ButtonSize = 64;
	/// <summary>
	/// Each button takes 80 pixels for a 64-pixel box, leaving a 16-pixel gap.
	/// </summary>
	private const int ButtonSpacing = 80;
	private const int Columns = 5;
	private readonly List<ClickableComponent> FloorButtons = new();
	private readonly string Title;

	public SkullCavernElevatorMenu(int checkpoint, ITranslationHelper translation)
		: base(0, 0, 0, 0, true) {
		Title = translation.Get("elevator.title");
		// One button per checkpoint: checkpoint 35 gives 7 buttons labelled 5 to 35.
		int floors = checkpoint / 5;
		// Width is three to five columns, or the title's width if wider, plus both borders; 7
		// floors give 5 columns, 400 pixels before borders.
		width = Math.Max(Math.Max(3, Math.Min(floors, Columns)) * ButtonSpacing, (int)Game1.dialogueFont.MeasureString(Title).X) + borderWidth * 2;
		// Rows are floors / 5 rounded up, plus one row for the title: 7 floors give 2 rows, so 240
		// pixels before borders.
		height = (floors + Columns - 1) / Columns * ButtonSpacing + ButtonSpacing + borderWidth * 2;
		xPositionOnScreen = Game1.uiViewport.Width / 2 - width / 2;
		yPositionOnScreen = Game1.uiViewport.Height / 2 - height / 2;
		// Button index i goes to column i % 5 and row i / 5, one row below the title. Its name is
		// the floor number that receiveLeftClick parses back.
		for (int index = 0; index < floors; index++) {
			FloorButtons.Add(new ClickableComponent(
				new Rectangle(
					xPositionOnScreen + borderWidth + index % Columns * ButtonSpacing,
					yPositionOnScreen + borderWidth + ButtonSpacing + index / Columns * ButtonSpacing,
					ButtonSize,
					ButtonSize
				),
				((index + 1) * 5).ToString()
			));
		}
		// Called after the size and position are final, since the close button is placed against
		// them.
		initializeUpperRightCloseButton();
	}

	public override void receiveLeftClick(int x, int y, bool playSound = true) {
		// Clicks off the floor buttons go to the base class, which handles the close button.
		ClickableComponent? button = FloorButtons.FirstOrDefault(candidate => candidate.containsPoint(x, y));
		if (button == null) {
			base.receiveLeftClick(x, y, playSound);
			return;
		}
		// The menu closes before the warp; button "15" enters mine level 135.
		exitThisMenu();
		Game1.enterMine(SkullCavernElevatorManager.ToMineLevel(int.Parse(button.name)));
	}

	public override void draw(SpriteBatch b) {
		drawTextureBox(b, xPositionOnScreen, yPositionOnScreen, width, height, Color.White);
		b.DrawString(Game1.dialogueFont, Title, new Vector2(xPositionOnScreen + borderWidth, yPositionOnScreen + borderWidth), Game1.textColor);
		foreach (ClickableComponent button in FloorButtons) {
			drawTextureBox(b, button.bounds.X, button.bounds.Y, button.bounds.Width, button.bounds.Height, button.containsPoint(Game1.getMouseX(), Game1.getMouseY()) ? Color.Wheat : Color.White);
			Vector2 size = Game1.smallFont.MeasureString(button.name);
			// Each label is centred in its box from the measured text size.
			b.DrawString(Game1.smallFont, button.name, new Vector2(button.bounds.Center.X - size.X / 2, button.bounds.Center.Y - size.Y / 2), Game1.textColor);
		}
		// The base draws the close button, and the cursor comes last so it stays on top.
		base.draw(b);
		drawMouse(b);
	}
}
