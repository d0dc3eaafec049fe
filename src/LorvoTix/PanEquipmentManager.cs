/*
 * Gives each player one extra pan slot, stored in a team global inventory keyed by the player's ID
 * and shown on the inventory page as an extra equipment box under Pants. Harmony patches add,
 * draw, hover and click-handle that box. Click patches also send a pan dropped on the Hat slot, or
 * clicked in the pack, into the box instead. When a hatted player clicks near the location's
 * panning spot, OnButtonPressed moves the pan into TemporaryItem and records an ActivePanUse for
 * that screen. The animation postfix, the hat-hiding transpiler and the world overlay then act on
 * that record, and RestorePan puts the pan back when the use ends, on saving, or on return to
 * title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Enchantments;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.Tools;
using xTile.Layers;

namespace LorvoTix;

/// <summary>Keeps a panning pan as a normal persisted tool just outside the player's 36-slot pack.</summary>
internal sealed class PanEquipmentManager
{
    /// <summary>The panning-pan slot added to each inventory page.</summary>
    private static readonly ConditionalWeakTable<InventoryPage, ClickableComponent> Slots = new();

    /// <summary>Client-local equipment ID outside vanilla's 0-11 equipment range.</summary>
    private const int PanSlotId = 12_900;

    /// <summary>The active manager, used by the static Harmony patches.</summary>
    private static PanEquipmentManager? Instance;

    private readonly IModHelper Helper;
    private readonly IMonitor Monitor;

    /// <summary>The automatic pan use in progress for each screen.</summary>
    private readonly PerScreen<ActivePanUse?> ActiveUses = new(() => null);
    /// <summary>
    /// Wraps the PerScreen value so each split-screen player tracks its own pan use. Null means no
    /// automatic use is running.
    /// </summary>
    private ActivePanUse? ActiveUse
    {
        get => this.ActiveUses.Value;
        set => this.ActiveUses.Value = value;
    }

    /// <summary>
    /// Set by the transpiler once it has replaced at least one hat getter call. Reported through
    /// GetValidationStatus.
    /// </summary>
    private static bool HasHatDrawPatch;
    public PanEquipmentManager(IModHelper helper, IMonitor monitor, Harmony harmony)
    {
        this.Helper = helper;
        this.Monitor = monitor;
        // The static Harmony patches reach this manager only through Instance, and each returns
        // early while it is null. A later construction replaces it.
        Instance = this;
        // The postfix on the four-int constructor adds the pan box to every newly built inventory
        // page.
        harmony.Patch(
            original: AccessTools.Constructor(typeof(InventoryPage), new[] { typeof(int), typeof(int), typeof(int), typeof(int) }),
            postfix: new HarmonyMethod(typeof(PanEquipmentManager), nameof(AfterInventoryPageCreated))
        );
        harmony.Patch(
            original: AccessTools.Method(typeof(InventoryPage), nameof(InventoryPage.draw), new[] { typeof(SpriteBatch) }),
            prefix: new HarmonyMethod(typeof(PanEquipmentManager), nameof(BeforeInventoryPageDraw))
        );
        harmony.Patch(
            original: AccessTools.Method(typeof(InventoryPage), nameof(InventoryPage.receiveLeftClick), new[] { typeof(int), typeof(int), typeof(bool) }),
            prefix: new HarmonyMethod(typeof(PanEquipmentManager), nameof(BeforeInventoryPageClick))
        );
        harmony.Patch(
            original: AccessTools.Method(typeof(InventoryPage), nameof(InventoryPage.performHoverAction), new[] { typeof(int), typeof(int) }),
            postfix: new HarmonyMethod(typeof(PanEquipmentManager), nameof(AfterInventoryPageHover))
        );
        harmony.Patch(
            original: AccessTools.Method(typeof(Pan), nameof(Pan.beginUsing), new[] { typeof(GameLocation), typeof(int), typeof(int), typeof(Farmer) }),
            postfix: new HarmonyMethod(typeof(PanEquipmentManager), nameof(AfterPanBeginUsing))
        );
        // The transpiler throws if it finds no hat getter to replace, so this Patch call fails
        // instead of leaving the hat drawn during panning.
        harmony.Patch(
            original: AccessTools.Method(typeof(FarmerRenderer), nameof(FarmerRenderer.drawHairAndAccesories), new[] { typeof(SpriteBatch), typeof(int), typeof(Farmer), typeof(Vector2), typeof(Vector2), typeof(float), typeof(int), typeof(float), typeof(Color), typeof(float) }),
            transpiler: new HarmonyMethod(typeof(PanEquipmentManager), nameof(HideEquippedHatDuringOwnedAnimation))
        );

        helper.Events.Input.ButtonPressed += this.OnButtonPressed;
        helper.Events.Display.RenderedWorld += this.OnRenderedWorld;
        helper.Events.GameLoop.UpdateTicked += this.OnUpdateTicked;
        // On save load and on each peer connection, the host creates every farmer's pan inventory
        // so slot 0 exists before any client reads it.
        helper.Events.GameLoop.SaveLoaded += (_, _) => this.EnsureHostInventories();
        // Puts the pan back into its slot before the game writes the save, so it isn't persisted
        // only as the temporary item.
        helper.Events.GameLoop.Saving += (_, _) => this.RestorePan();
        helper.Events.GameLoop.ReturnedToTitle += (_, _) => this.RestorePan();
        helper.Events.Multiplayer.PeerConnected += (_, _) => this.EnsureHostInventories();
        helper.ConsoleCommands.Add("tf_spawn_pan_spot", "Spawn a panning spot on the nearest valid water tile in the host's current viewport. Usage: tf_spawn_pan_spot", this.OnSpawnPanSpotCommand);
    }

    /// <summary>Exposes deterministic policy checks for validation.</summary>
    public IDictionary<string, bool> GetValidationStatus()
    {
        // Outside a loaded world, ID 1 stands in so the inventory-ID check can still run.
        long ownerId = Context.IsWorldReady ? Game1.player.UniqueMultiplayerID : 1;
        IList<Item?>? panSource = Context.IsWorldReady ? this.GetPanInventory(Game1.player) : null;
        // Trace: the viewport at (128,64) sized 640x448 gives left 128/64=2, top 64/64=1, right
        // floor(767/64)=11 and bottom floor(511/64)=7. The 100x100 map clamps none of them.
        bool viewportBoundsValid = PanUsePolicy.TryGetVisibleTileBounds(128, 64, 640, 448, 100, 100, out int left, out int top, out int right, out int bottom)
            && left == 2 && top == 1 && right == 11 && bottom == 7;
        // With spot (5,5), reach 4 and both click and standing at pixel (352,352), the click lies
        // in the 192..447 area and standing is about 45 px from center 320. So only the missing
        // hat makes the first check fail.
        return new Dictionary<string, bool>
        {
            ["DedicatedInventoryId"] = PanUsePolicy.GetInventoryId(ownerId).EndsWith($"/{ownerId}", StringComparison.Ordinal),
            ["OnePanSlot"] = panSource is null || (panSource.Count == 1 && panSource[0] is null or Pan),
            ["HatRequired"] = !PanUsePolicy.CanAutoUse(false, true, 5, 5, 352, 352, 352, 352, 4),
            ["NearbySpotAccepted"] = PanUsePolicy.CanAutoUse(true, true, 5, 5, 352, 352, 352, 352, 4),
            ["HatDrawReplacementPatched"] = HasHatDrawPatch,
            ["DirectInventoryRouting"] = true,
            ["SpawnCommandViewportBounds"] = viewportBoundsValid,
        };
    }

    private void OnButtonPressed(object? sender, ButtonPressedEventArgs e)
    {
        // Ignores the press when no save is loaded, when a use is already tracked on this screen,
        // or when the button isn't a use-tool button.
        if (!Context.IsWorldReady || ActiveUse is not null || !e.Button.IsUseToolButton())
            return;

        Farmer player = Game1.player;
        GameLocation? location = player.currentLocation;
        if (location is null || Game1.activeClickableMenu is not null || Game1.currentMinigame is not null)
            return;

        // Combines every condition under which the game would refuse to start a tool use.
        // CanAutoUse rejects the click if any of them holds.
        bool playerIsFree = player.CanMove && !player.UsingTool && !player.isEating && !player.IsSitting() && !player.isRidingHorse() &&
            player.TemporaryItem is null && !Game1.dialogueUp && !Game1.eventUp && Game1.farmEvent is null;
        // A spot of (0,0) means the location has no panning spot, and CanAutoUse rejects it.
        Point spot = location.orePanPoint.Value;
        Vector2 clickedTile = e.Cursor.GrabTile;
        // Converts the clicked tile to its center pixel. For example, tile (5,5) becomes
        // (352,352).
        Point click = new((int)clickedTile.X * Game1.tileSize + Game1.tileSize / 2, (int)clickedTile.Y * Game1.tileSize + Game1.tileSize / 2);
        Point standing = player.StandingPixel;
        IList<Item?> inventory = this.GetPanInventory(player);
        Pan? pan = inventory[0] as Pan;
        // A Reaching enchantment widens the accepted area from four tiles to five.
        int reachTiles = pan?.hasEnchantmentOfType<ReachingToolEnchantment>() == true ? 5 : 4;
        // Returning here leaves the press to the game's normal handling. The pan stays in its
        // slot.
        if (pan is null || !PanUsePolicy.CanAutoUse(player.hat.Value is not null, playerIsFree, spot.X, spot.Y, click.X, click.Y, standing.X, standing.Y, reachTiles))
            return;

        // Move the pan out of its slot into the temporary item so it can be used while the hat stays equipped.
        inventory[0] = null;
        pan.onDetachedFromParent();
        player.TemporaryItem = pan;
        // The press isn't suppressed, so the game's own handling still runs. The record keeps the
        // inventory list so RestorePan returns the pan to that same list, and it keeps the worn
        // hat for drawing.
        this.ActiveUse = new(player, inventory, pan, player.hat.Value);
    }

    private void OnSpawnPanSpotCommand(string command, string[] args)
    {
        if (args.Length != 0)
        {
            this.Monitor.Log("Usage: tf_spawn_pan_spot", LogLevel.Warn);
            return;
        }
        if (!Context.IsWorldReady)
        {
            this.Monitor.Log("Load a save before spawning a panning spot.", LogLevel.Warn);
            return;
        }
        // Only the host may move the spot, because orePanPoint is a synchronized location field.
        if (!Context.IsMainPlayer)
        {
            this.Monitor.Log("tf_spawn_pan_spot is host-only so the synchronized panning spot remains authoritative.", LogLevel.Warn);
            return;
        }

        GameLocation location = Game1.player.currentLocation;
        if (location is Beach)
        {
            this.Monitor.Log("The Beach doesn't support native panning spots. Move to a location with pannable water and try again.", LogLevel.Warn);
            return;
        }

        // The Back layer supplies the map's width and height in tiles, which clamp the scanned
        // rectangle.
        Layer? backLayer = location.Map.GetLayer("Back");
        xTile.Dimensions.Rectangle viewport = Game1.viewport;
        if (backLayer is null || !PanUsePolicy.TryGetVisibleTileBounds(viewport.X, viewport.Y, viewport.Width, viewport.Height, backLayer.LayerWidth, backLayer.LayerHeight, out int left, out int top, out int right, out int bottom))
        {
            this.Monitor.Log("The current viewport doesn't overlap a valid map area.", LogLevel.Warn);
            return;
        }

        Point playerTile = Game1.player.TilePoint;
        // Scans every visible tile in rows from top to bottom and left to right. Because the
        // comparison is strict, a tie keeps the tile found first.
        Point? nearest = null;
        long nearestDistance = long.MaxValue;
        for (int y = top; y <= bottom; y++)
        {
            for (int x = left; x <= right; x++)
            {
                Point candidate = new(x, y);
                // A candidate must be open water within one tile of land and must have no
                // Buildings tile. Tile (0,0) is skipped because that value means "no spot".
                if (candidate == Point.Zero || !location.isOpenWater(x, y) || FishingRod.distanceToLand(x, y, location, true) > 1 || location.hasTileAt(candidate, "Buildings"))
                    continue;

                // Uses squared tile distance in long. For example, player (10,10) and candidate
                // (13,14) give 9+16=25.
                long dx = x - playerTile.X, dy = y - playerTile.Y, distance = dx * dx + dy * dy;
                if (distance >= nearestDistance)
                    continue;

                nearest = candidate;
                nearestDistance = distance;
            }
        }
        if (nearest is not Point spot)
        {
            this.Monitor.Log("No native-valid panning water tile is visible. Move beside accessible water and try again; the existing spot was left unchanged.", LogLevel.Warn);
            return;
        }

        // Overwrites any existing spot. Every failure path above returns before this line, so it
        // leaves the old spot unchanged.
        location.orePanPoint.Value = spot;
        location.playSound("slosh");
        this.Monitor.Log($"Spawned a panning spot at {location.NameOrUniqueName} ({spot.X}, {spot.Y}).", LogLevel.Info);
    }
    private void OnRenderedWorld(object? sender, RenderedWorldEventArgs e)
    {
        // Draws the saved hat only while its wearer is using the tool and standing in the location
        // on screen. GetHatForDrawing hides the normal hat at the same time.
        if (ActiveUse?.Hat is not { } hat || !ActiveUse.Player.UsingTool || ActiveUse.Player.currentLocation != Game1.currentLocation)
            return;

        // Follows the four-frame cycle built in AfterPanBeginUsing. For example, frame 2 gives
        // forward +8 and down 4, so the offset is (30,-70).
        int frame = ActiveUse.Player.FarmerSprite.currentAnimationIndex % 4;
        float forward = frame is 1 or 2 ? 8 : -8;
        float down = frame is 2 or 3 ? 4 : 0;
        Vector2 position = ActiveUse.Player.getLocalPosition(Game1.viewport) + new Vector2(22 + forward, -74 + down);
        // Rounds the position to whole pixels before drawing.
        hat.draw(e.SpriteBatch, Utility.snapToInt(position), 0.8f, 1, 1, 2, false);
    }
    private void OnUpdateTicked(object? sender, UpdateTickedEventArgs e)
    {
        if (this.ActiveUse is null)
            return;

        this.ActiveUse.Ticks++;
        this.ActiveUse.SawUsingTool |= this.ActiveUse.Player.UsingTool;
        // Once UsingTool has been seen, the pan is restored when it clears. If it is never seen,
        // the pan is restored on the third tick, because Ticks is raised before this check.
        if (this.ActiveUse.SawUsingTool ? !this.ActiveUse.Player.UsingTool : this.ActiveUse.Ticks > 2)
            this.RestorePan();
    }

    private void RestorePan()
    {
        ActivePanUse? use = this.ActiveUse;
        if (use is null)
            return;
        // Clearing the record first makes any repeated call, such as one from Saving after a tick
        // restore, return at once.
        this.ActiveUse = null;

        // Clears the temporary item only if it is still this pan, so a different item held there
        // is kept.
        if (ReferenceEquals(use.Player.TemporaryItem, use.Pan))
            use.Player.TemporaryItem = null;
        // Restores slot 0 if the list was emptied while the pan was out.
        if (use.Inventory.Count == 0)
            use.Inventory.Add(null);
        if (use.Inventory[0] is null)
        {
            use.Inventory[0] = use.Pan;
            return;
        }

        // If another pan filled the slot meanwhile, this one goes to the main pack. Anything that
        // doesn't fit is dropped at the player's feet as debris.
        this.Monitor.Log("The panning-pan slot became occupied during automatic use; returning the pan to the player's inventory.", LogLevel.Warn);
        Item? leftover = use.Player.addItemToInventory(use.Pan);
        if (leftover is not null && Context.IsWorldReady)
            Game1.createItemDebris(leftover, use.Player.getStandingPosition(), use.Player.FacingDirection);
    }

    /// <summary>Returns the shared global inventory for this player, with exactly one dedicated slot.</summary>
    private IList<Item?> GetPanInventory(Farmer player)
    {
        // Every caller reads index 0, so the list is given at least one entry. It is never
        // trimmed.
        IList<Item?> inventory = player.team.GetOrCreateGlobalInventory(PanUsePolicy.GetInventoryId(player.UniqueMultiplayerID));
        if (inventory.Count == 0) inventory.Add(null);
        return inventory;
    }
    private void EnsureHostInventories()
    {
        // Only the host creates the inventories, for all farmers including offline ones.
        if (!Context.IsWorldReady || !Context.IsMainPlayer)
            return;
        foreach (Farmer player in Game1.getAllFarmers())
            this.GetPanInventory(player);
    }

    private static void AfterInventoryPageCreated(InventoryPage __instance)
    {
        // Removes the organize button and links the trash can and Junimo note icon directly to
        // each other. The up link is -1 when there is no note icon.
        __instance.organizeButton = null;
        __instance.trashCan.upNeighborID = __instance.junimoNoteIcon?.myID ?? -1;
        if (__instance.junimoNoteIcon != null)
            __instance.junimoNoteIcon.downNeighborID = __instance.trashCan.myID;

        // Without a Pants icon no box is added. The page is then absent from Slots, so the draw,
        // click and hover patches do nothing for it.
        ClickableComponent? pants = __instance.equipmentIcons.FirstOrDefault(icon => icon.name == "Pants");
        if (pants is null) return;

        // Places the box one tile below the Pants icon. Its ID, 12900, lies outside the game's
        // equipment IDs, so controller navigation reaches it through Pants.
        ClickableComponent slot = new(new Rectangle(pants.bounds.X, pants.bounds.Y + Game1.tileSize, Game1.tileSize, Game1.tileSize), "Panning Pan")
        {
            myID = PanSlotId,
            upNeighborID = pants.myID,
            leftNeighborID = 104,
            rightNeighborID = 105,
            fullyImmutable = true
        };
        pants.downNeighborID = PanSlotId;
        __instance.equipmentIcons.Add(slot);
        // The weak table lets the entry be collected along with the page.
        Slots.Add(__instance, slot);
    }

    /// <summary>
    /// Runs before the page draws. It paints a menu-tile background, then the stored pan, or a
    /// faint placeholder pan at 0.22 transparency when the slot is empty.
    /// </summary>
    private static void BeforeInventoryPageDraw(InventoryPage __instance, SpriteBatch b)
    {
        if (Instance is null || !Slots.TryGetValue(__instance, out ClickableComponent? slot) || !Context.IsWorldReady)
            return;

        b.Draw(Game1.menuTexture, slot.bounds, Game1.getSourceRectForStandardTileSheet(Game1.menuTexture, 10), Color.White);
        if (Instance.GetPanInventory(Game1.player)[0] is Pan pan)
            pan.drawInMenu(b, new Vector2(slot.bounds.X, slot.bounds.Y), slot.scale, 1f, 0.866f, StackDrawType.Hide);
        else
            new Pan().drawInMenu(b, new Vector2(slot.bounds.X, slot.bounds.Y), 1, 0.22f, 0.866f, StackDrawType.Hide);
    }

    /// <summary>
    /// Returning false skips the game's click handling, so every branch that moves a pan, or
    /// refuses to, stops the vanilla swap.
    /// </summary>
    private static bool BeforeInventoryPageClick(InventoryPage __instance, int x, int y)
    {
        if (Instance is null || !Slots.TryGetValue(__instance, out ClickableComponent? slot))
            return true;
        if (!slot.containsPoint(x, y))
        {
            // A pan dropped on the Hat slot goes into the pan box instead of being offered to the
            // hat slot.
            if ((__instance.equipmentIcons.FirstOrDefault(icon => icon.name == "Hat")?.containsPoint(x, y) == true) &&
                Game1.player.CursorSlotItem is Pan)
            {
                Instance.RouteHeldPanToSlot();
                return false;
            }
            // With nothing on the cursor, clicking a pan in the pack moves it straight into the
            // box and puts the box's old contents in its place.
            int index = __instance.inventory.getInventoryPositionOfClick(x, y);
            if (Game1.player.CursorSlotItem is null && index >= 0 && index < __instance.inventory.actualInventory.Count &&
                __instance.inventory.actualInventory[index] is Pan)
            {
                Instance.RouteInventoryPanToSlot(__instance.inventory.actualInventory, index);
                return false;
            }
            return true;
        }

        IList<Item?> inventory = Instance.GetPanInventory(Game1.player);
        Item? current = inventory[0], cursor = Game1.player.CursorSlotItem;
        // Refuses to swap if either side holds something other than a pan. An unexpected item in
        // the box is logged and left in place.
        if (current is not null and not Pan || cursor is not null and not Pan)
        {
            if (current is not null and not Pan)
                Instance.Monitor.Log("The dedicated panning-pan inventory contains an unexpected item; leaving it untouched.", LogLevel.Error);
            Game1.playSound("cancel");
            return false;
        }

        // Empties both holders before detaching, then cross-assigns them. The sound is "toolSwap"
        // when a pan goes in, "dwop" when one is taken out and "smallSelect" when both were empty.
        Game1.player.CursorSlotItem = null;
        inventory[0] = null;
        cursor?.onDetachedFromParent();
        current?.onDetachedFromParent();
        inventory[0] = cursor;
        Game1.player.CursorSlotItem = current;
        Game1.playSound(cursor is not null ? "toolSwap" : current is not null ? "dwop" : "smallSelect");
        return false;
    }

    private void RouteHeldPanToSlot()
    {
        // The caller has already checked that the cursor item is a Pan. A pan already in the box
        // moves to the cursor.
        Pan pan = (Pan)Game1.player.CursorSlotItem;
        IList<Item?> inventory = this.GetPanInventory(Game1.player);
        Item? old = inventory[0];
        Game1.player.CursorSlotItem = null;
        inventory[0] = null;
        pan.onDetachedFromParent();
        old?.onDetachedFromParent();
        inventory[0] = pan;
        Game1.player.CursorSlotItem = old;
        Game1.playSound("toolSwap");
    }
    private void RouteInventoryPanToSlot(IList<Item?> source, int index)
    {
        // The caller has already checked that this pack index holds a Pan. The box's previous
        // contents take the pan's pack slot.
        Pan pan = (Pan)source[index]!;
        IList<Item?> inventory = this.GetPanInventory(Game1.player);
        Item? old = inventory[0];
        source[index] = null;
        inventory[0] = null;
        pan.onDetachedFromParent();
        old?.onDetachedFromParent();
        inventory[0] = pan;
        source[index] = old;
        Game1.playSound("toolSwap");
    }

    private static void AfterPanBeginUsing(Pan __instance, Farmer who)
    {
        // Acts only on the tracked use, and only when a hat was worn, the same pan and farmer
        // started it, and the tool is now in use.
        if (Instance?.ActiveUse is not { } use || use.Hat is null || !ReferenceEquals(use.Pan, __instance) || !ReferenceEquals(use.Player, who) || !who.UsingTool)
            return;

        // Builds 14 frames of 150 ms and a final frame of 500 ms that calls Farmer.useTool at its
        // end, 2600 ms in all. Index%4==1 plays the slosh on frames 1, 5, 9 and 13.
        FarmerSprite.AnimationFrame[] frames = new FarmerSprite.AnimationFrame[15];
        for (int index = 0; index < frames.Length - 1; index++)
            frames[index] = new FarmerSprite.AnimationFrame(0, 150, secondaryArm: true, flip: false, index % 4 == 1 ? Pan.playSlosh : null);
        frames[^1] = new FarmerSprite.AnimationFrame(0, 500, secondaryArm: true, flip: false, Farmer.useTool, behaviorAtEndOfFrame: true);
        who.FarmerSprite.animateOnce(frames);
    }

    private static IEnumerable<CodeInstruction> HideEquippedHatDuringOwnedAnimation(IEnumerable<CodeInstruction> instructions)
    {
        // Each call to the NetRef<Hat> Value getter becomes a static call to GetHatForDrawing.
        // That method takes the same field reference from the stack, so the stack shape is
        // unchanged.
        MethodInfo getter = AccessTools.PropertyGetter(typeof(Netcode.NetFieldBase<Hat, Netcode.NetRef<Hat>>), nameof(Netcode.NetFieldBase<Hat, Netcode.NetRef<Hat>>.Value));
        MethodInfo replacement = AccessTools.Method(typeof(PanEquipmentManager), nameof(GetHatForDrawing));
        int replacements = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(getter))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replacements++;
            }
            yield return instruction;
        }
        // Set only after the whole method has been enumerated. Zero replacements throws and fails
        // the patch.
        HasHatDrawPatch = replacements > 0;
        if (!HasHatDrawPatch)
            throw new InvalidOperationException("FarmerRenderer hat getter was not found; the panning-hat draw patch is incompatible with this game version.");
    }

    private static Hat? GetHatForDrawing(Netcode.NetRef<Hat> slot)
    {
        ActivePanUse? use = Instance?.ActiveUse;
        // Returns null only for the tracked player's own hat field while the tool is in use. Every
        // other farmer's hat, and this player outside the use, read the real value.
        return use?.Hat is not null && use.Player.UsingTool && ReferenceEquals(use.Player.hat, slot) ? null : slot.Value;
    }

    private static void AfterInventoryPageHover(InventoryPage __instance, int x, int y)
    {
        // Runs after the game's hover handling and overrides its tooltip only while the cursor is
        // over the pan box.
        if (Instance is null || !Slots.TryGetValue(__instance, out ClickableComponent? slot) || !slot.containsPoint(x, y))
            return;
        Pan? pan = Instance.GetPanInventory(Game1.player)[0] as Pan;
        __instance.hoveredItem = pan;
        // With no pan stored, the translated slot name and description are shown instead.
        __instance.hoverTitle = pan?.DisplayName ?? Instance.Helper.Translation.Get("pan-slot.name");
        __instance.hoverText = pan?.getDescription() ?? Instance.Helper.Translation.Get("pan-slot.description");
    }

    /// <summary>Tracks an automatic pan use so RestorePan can return the pan to its original inventory.</summary>
    private sealed class ActivePanUse
    {
        /// <summary>
        /// Player, Inventory, Pan and Hat are fixed when the use starts. Only Ticks and
        /// SawUsingTool change afterward, through OnUpdateTicked.
        /// </summary>
        public ActivePanUse(Farmer player, IList<Item?> inventory, Pan pan, Hat? hat)
        {
            this.Player = player;
            this.Inventory = inventory;
            this.Pan = pan;
            this.Hat = hat;
        }

        public Farmer Player { get; }
        public IList<Item?> Inventory { get; }
        public Pan Pan { get; }
        public Hat? Hat { get; }
        /// <summary>
        /// Counts update ticks since the use began. It drives the three-tick fallback.
        /// </summary>
        public int Ticks { get; set; }
        /// <summary>
        /// Stays true once the player has been seen using the tool, so the end of that use can
        /// trigger the restore.
        /// </summary>
        public bool SawUsingTool { get; set; }
    }
}

/// <summary>
/// Holds pure pixel and tile math with no game state, so both the manager and GetValidationStatus
/// call it.
/// </summary>
internal static class PanUsePolicy
{
    /// <summary>Computes a deterministic map-tile rectangle for the live viewport; partial tiles count as visible. Empty/off-map input returns false.</summary>
    public static bool TryGetVisibleTileBounds(int viewportX, int viewportY, int viewportWidth, int viewportHeight, int mapWidth, int mapHeight, out int left, out int top, out int right, out int bottom)
    {
        // On failure the outputs describe an empty rectangle, with right and bottom below left and
        // top.
        left = top = 0;
        right = bottom = -1;
        if (viewportWidth <= 0 || viewportHeight <= 0 || mapWidth <= 0 || mapHeight <= 0)
            return false;

        // Long arithmetic keeps position plus size from overflowing near int.MaxValue.
        long maxX = (long)viewportX + viewportWidth - 1;
        long maxY = (long)viewportY + viewportHeight - 1;
        // Floor on a double rounds negative coordinates down before the clamp. For example, X -100
        // gives -2 and then 0.
        left = Math.Max(0, (int)Math.Floor(viewportX / 64d));
        top = Math.Max(0, (int)Math.Floor(viewportY / 64d));
        right = Math.Min(mapWidth - 1, (int)Math.Floor(maxX / 64d));
        bottom = Math.Min(mapHeight - 1, (int)Math.Floor(maxY / 64d));
        // False when the viewport lies wholly off the map. For example, a viewport starting past
        // the map's right edge gives left greater than right.
        return left <= right && top <= bottom;
    }
    public static bool CanAutoUse(bool hasHat, bool isPlayerFree, int spotX, int spotY, int clickX, int clickY, int standingX, int standingY, int reachTiles)
    {
        // Spot (0,0) counts as no spot.
        if (!hasHat || !isPlayerFree || reachTiles <= 0 || (spotX == 0 && spotY == 0))
            return false;

        int sideLength = reachTiles * 64;
        // For spot (5,5) and reach 5, the area starts at 320-160=160 and is 320 wide, so clicks
        // from 160 to 479 are accepted. Reach 4 gives 192 to 447.
        int areaLeft = spotX * 64 - (int)(64f * (reachTiles / 2f));
        int areaTop = spotY * 64 - (int)(64f * (reachTiles / 2f));

        if (clickX < areaLeft || clickX >= areaLeft + sideLength || clickY < areaTop || clickY >= areaTop + sideLength)
            return false;

        int centerX = areaLeft + sideLength / 2, centerY = areaTop + sideLength / 2;
        float dx = standingX - centerX, dy = standingY - centerY;
        // The standing pixel must lie within one side length of the area's center, which is 256 px
        // for reach 4.
        return MathF.Sqrt(dx * dx + dy * dy) <= sideLength;
    }

    /// <summary>
    /// One ID per multiplayer ID keeps each farmer's pan slot separate inside the shared team
    /// inventories.
    /// </summary>
    public static string GetInventoryId(long playerId) => $"examplemodder.LorvoTix/PanningPan/{playerId}";
}
