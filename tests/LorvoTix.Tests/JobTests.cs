/*
 * Drives the shared headless host as a user would, through console commands, Tab completion, key
 * and mouse presses, ticks and recorded draw calls, and checks the game state or text that
 * results. Every test that changes the world opens host.Keep() first, so date, money, backpack,
 * clothes and place return on dispose. Tests that also add terrain features, quest state, global
 * inventory or config values undo those in a finally block, because Keep doesn't cover them. One
 * test instead runs the loader as a separate process on a copied game folder. The private helpers
 * at the end hover the mouse and collect drawn text, and read the fishing manager's private state
 * by reflection.
 */
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.GameData.Shops;
using StardewValley.Internal;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Monsters;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;

namespace LorvoTix.Tests;

/// <summary>One test a job, each from the host's own entry points to what a user sees.</summary>
[Collection(HostCollection.Name)]
public sealed class JobTests(Host host)
{
    [Fact]
    public void StartLoadsTheFifteenModulesFromTheModsFolder()
    {
        // With Multiline, ^ and $ anchor to each log line, so each match is one whole "Loaded … as
        // a LorvoTix module." line, and the count must be exactly 15.
        Assert.Equal(15, Regex.Matches(host.StartLog, @"^\[Fjord QoL\] Loaded \w+ as a LorvoTix module\.$", RegexOptions.Multiline).Count);
        // Any "failed" anywhere in the start log fails the test, whichever mod logged it.
        Assert.DoesNotContain("failed", host.StartLog);
        // Assert.Single fails on zero or on several matches, so the LorvoTix assembly must be
        // loaded exactly once even though the modules also reference it.
        Assert.Single(AppDomain.CurrentDomain.GetAssemblies(), assembly => assembly.GetName().Name == "LorvoTix");
    }

    [Fact]
    public async Task StartWithAModuleMissingNamesIt()
    {
        // A GUID-named folder, so concurrent runs don't share a copy.
        string game = Path.Combine(Path.GetTempPath(), $"lorvotix-game-{Guid.NewGuid():N}");
        try
        {
            // This process already loaded every module, so the copy is started as a fresh process
            // without the ZoomLevel module folder to see the start-up error.
            foreach (string file in Directory.GetFiles(host.GameDir, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(host.GameDir, file);
                // Relative paths keep the folder layout; the runtimes folder is skipped here and
                // linked below.
                if (relative.StartsWith("runtimes") || relative.StartsWith(Path.Combine("Mods", "LorvoTix", "modules", "ZoomLevel")))
                    continue;
                // File.Copy doesn't create missing parent folders, so each file's folder is made
                // first.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, relative))!);
                File.Copy(file, Path.Combine(game, relative));
            }
            // The native runtimes are linked, not copied, so the child resolves the same files.
            Directory.CreateSymbolicLink(Path.Combine(game, "runtimes"), Path.Combine(host.GameDir, "runtimes"));
            // All three streams are redirected: input so it can be closed, output and error so the
            // message can be found in either.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string argument in new[] { Path.Combine(game, "StardewModdingAPI.dll"), "--headless", "--save", Path.Combine(game, "save.json") })
                start.ArgumentList.Add(argument);
            using Process process = Process.Start(start)!;
            // Closing input means a child that reads the console gets end of stream rather than
            // waiting forever.
            process.StandardInput.Close();
            // Both streams are read while the process runs; waiting first could block if the child
            // fills one pipe's buffer.
            Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
            // On timeout WaitForExitAsync throws OperationCanceledException, which fails the test
            // after the finally kills the process.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            finally
            {
                // Kill(true) ends the whole process tree, so no child of the loader is left
                // running.
                if (!process.HasExited)
                    process.Kill(true);
            }
            // The error may be written to either stream, so both are searched together.
            Assert.Contains("Required LorvoTix module ZoomLevel failed to initialize.", await output + await error);
        }
        finally
        {
            // Runs whether or not the assertion passed, removing the copied game.
            Directory.Delete(game, true);
        }
    }

    [Fact]
    public void ContentEditsReplaceRecipeIngredientsAndListChestRecipes()
    {
        // DataLoader reads through the game's content manager, so the mod's content edits are
        // already applied to what comes back.
        Dictionary<string, string> recipes = DataLoader.CraftingRecipes(Game1.content);
        // The whole slash-separated recipe string is compared, so a change to any field, not only
        // the ingredients, fails.
        Assert.Equal("(BC)130 1 388 70 334 2/Home/BigChest/true/none", recipes["Big Chest"]);
        Assert.Equal("388 15 336 1 335 1 771 50/Home/154/true/s Fishing 4", recipes["Worm Bin"]);
        Dictionary<string, ShopData> shops = DataLoader.Shops(Game1.content);
        // Exactly one recipe listing must exist in the Carpenter shop; a duplicate from a second
        // edit would fail Assert.Single.
        ShopItemData stone = Assert.Single(shops["Carpenter"].Items, item => item.IsRecipe);
        // The negated condition hides the listing once the player already knows the Stone Chest
        // recipe.
        Assert.Equal(("(BC)232", 500_000, "!PLAYER_HAS_CRAFTING_RECIPE Current Stone Chest"), (stone.ItemId, stone.Price, stone.Condition));
        ShopItemData bigStone = Assert.Single(shops["Dwarf"].Items, item => item.IsRecipe);
        Assert.Equal(("(BC)BigStoneChest", 1_000_000), (bigStone.ItemId, bigStone.Price));
    }

    [Fact]
    public void HubListsHelpsSearchesAndRefusesUnknownRoutes()
    {
        // Bare "tf" prints the command list grouped under each owning mod's name, one command per
        // line with an em-dash description.
        Assert.Contains("Landetor's Fjord:\n  tf list_items — Lists or searches the item registry.\n", host.Run("tf"));
        // Help shows the description, a blank line, the usage and the owning mod.
        Assert.Contains("tf world_settime: Sets the current time in military notation.\n\nUsage: tf world_settime <0600-2600>\n(Added by Landetor's Fjord.)", host.Run("tf help world_settime"));
        // Search matches against descriptions: "money" finds the money command and leaves out
        // world_settime.
        string search = host.Run("tf search money");
        Assert.Contains("  tf player_give_money — Adds money", search);
        Assert.DoesNotContain("world_settime", search);
        // A route that resolves to no command is refused with this message instead of being run.
        Assert.Contains("There's no mod command at 'tf warp nowhere'.", host.Run("tf warp nowhere"));
    }

    [Fact]
    public void TabUnderTfShowsGroupedDescribedCandidatesAndHidesBareModCommands()
    {
        // The trailing space asks for candidates for the next word under "tf", not for completions
        // of "tf" itself.
        var (top, shown) = host.Complete("tf ");
        Assert.Contains("tf player", top);
        // [\s\S]* crosses newlines to skip other groups; " +" allows any column padding before the
        // description.
        Assert.Matches(@"tf commands:\n[\s\S]*\n  player +Player inventory, stats, appearance, mail, and equipment\.\n", shown);
        // Inside a group, child groups are offered with the generic "Open this command group."
        // text.
        Assert.Matches(@"tf player options:\n  backpack +Open this command group\.\n", host.Complete("tf player ").Shown);
        // Typing the underscore form of a mod command gets no candidates, so Tab only offers the
        // spaced routes under tf.
        Assert.Empty(host.Complete("tf_w").Candidates);
    }

    [Fact]
    public void GameCommandsGiveMoneyAndItemsAndSetTheDate()
    {
        using var keep = host.Keep();
        int money = Game1.player.Money;
        host.Run("tf player_give_money 500");
        // Arguments are item ID, count 5 and quality 2; the next assertion checks all three on one
        // stack.
        host.Run("tf player_give_item (O)72 5 2");
        Assert.Equal(money + 500, Game1.player.Money);
        Assert.Contains(Game1.player.Items, item => item is { QualifiedItemId: "(O)72", Stack: 5, Quality: 2 });
        // Year and season are set first so that the day command's message reports the full new
        // date.
        host.Run("tf world_setyear 2");
        host.Run("tf world_setseason summer");
        Assert.Contains("The date is now summer 3, year 2.", host.Run("tf world_setday 3"));
        // Year 1 is four 28-day seasons (112), spring of year 2 adds 28, and summer 3 adds 3,
        // giving 143 days played.
        Assert.Equal(112u + 28 + 3, Game1.stats.DaysPlayed);
    }

    [Fact]
    public void TooltipsShowTheCatalogueCategoryName()
    {
        using var keep = host.Keep();
        host.Run("tf player_give_item (O)72");
        host.Run("tf player_give_item (O)60");
        // E opens the game menu; the cast assumes its current page is the inventory.
        host.Core.PressButton(SButton.E, 0, 0);
        var page = (InventoryPage)((GameMenu)Game1.activeClickableMenu).GetCurrentPage();
        foreach (var (name, category) in new[] { ("Diamond", "Fjord Gems"), ("Emerald", "Mineral") })
        {
            // Items are found by display name, so the lookup doesn't depend on which slot each
            // item landed in.
            int index = Game1.player.Items.ToList().FindIndex(item => item?.DisplayName == name);
            List<string> texts = HoverAndDraw(page.inventory.inventory[index].bounds.Center);
            // The category is expected as the next text drawn after the item's name in the
            // tooltip.
            Assert.Equal(category, texts.ElementAtOrDefault(texts.IndexOf(name) + 1));
        }
    }

    [Fact]
    public void SkullCavernCheckpointLightsTheElevatorWhoseMenuWarps()
    {
        using var keep = host.Keep();
        // Level 125 is what the test calls floor 5; entering it must record today's total day and
        // floor 5 in the master player's modData and light its elevator.
        Game1.enterMine(125);
        var floor5 = (MineShaft)Game1.currentLocation;
        Assert.Equal($"{Game1.Date.TotalDays}:5", Game1.MasterPlayer.modData["garnovex.LorvoTix/SkullCavernElevator"]);
        Assert.True(floor5.elevatorLit);
        // Floor 10 (level 130) is entered next, and the player stands directly below tile (6, 1)
        // before right-clicking it.
        Game1.enterMine(130);
        Game1.player.setTileLocation(new Vector2(6, 2));
        host.PressOnTile(SButton.MouseRight, 6, 1);
        var menu = Assert.IsType<SkullCavernElevatorMenu>(Game1.activeClickableMenu);
        // The click lands at a fixed offset inside the menu, expected to be the floor 5 button;
        // Assert.Same then checks the warp reused the floor 5 instance rather than building a new
        // one.
        int offset = IClickableMenu.borderWidth + 32;
        host.Core.PressButton(SButton.MouseLeft, menu.xPositionOnScreen + offset, menu.yPositionOnScreen + offset + 80);
        Assert.Same(floor5, Game1.currentLocation);
    }

    [Fact]
    public void RaisedCropLetsFarmersThroughButNotVillagers()
    {
        using var keep = host.Keep();
        var farm = (Farm)Game1.getLocationFromName("Farm");
        var tile = new Vector2(20, 10);
        // A watered crop at (20, 10); Location and Tile are set so the dirt knows where it is
        // before any update runs.
        farm.terrainFeatures[tile] = new HoeDirt(HoeDirt.watered, new Crop("473", 20, 10, farm)) { Location = farm, Tile = tile };
        try
        {
            // Starting at (18, 10) and walking right for 50 ticks carries the farmer across the
            // crop tile.
            Host.Warp("Farm", 18, 10, 1);
            Game1.player.movementDirection = 1;
            host.Tick(50);
            Assert.True(Game1.player.TilePoint.X > 20);
            // A 48×32 box inside tile (20, 10) (x from 1288, y from 656), tested with Robin as the
            // moving character, must still collide.
            var box = new Rectangle(20 * 64 + 8, 10 * 64 + 16, 48, 32);
            Assert.True(farm.isCollidingPosition(box, Game1.viewport, false, 0, false, Game1.getCharacterFromName("Robin")));
        }
        finally
        {
            // Keep doesn't restore terrain features, so the crop is removed even when an assertion
            // failed.
            farm.terrainFeatures.Remove(tile);
        }
    }

    [Fact]
    public void PierresDoorOpensOnWednesdayOnlyDuringItsHours()
    {
        // Day 3 at 12:00 is the case the test name calls Wednesday within opening hours.
        using var keep = host.Keep();
        (Game1.dayOfMonth, Game1.timeOfDay) = (3, 1200);
        Host.Warp("Town", 8, 9, 0);
        // The door is the tile just north of where the warp left the player.
        host.PressOnTile(SButton.MouseRight, 8, 8);
        Assert.Equal("SeedShop", Game1.currentLocation.Name);
        // At 8:00 the same click must leave the player in Town with the locked-door dialogue.
        Game1.timeOfDay = 800;
        Host.Warp("Town", 8, 9, 0);
        host.PressOnTile(SButton.MouseRight, 8, 8);
        Assert.Equal("Town", Game1.currentLocation.Name);
        Assert.StartsWith("The door is locked.", Assert.IsType<DialogueBox>(Game1.activeClickableMenu).getCurrentString());
    }

    [Fact]
    public void HatWearerClickingNearTheSpawnedSpotPansWithTheSlottedPan()
    {
        using var keep = host.Keep();
        Host.Warp("Farm", 24, 22, 1);
        // The pan slot is a team global inventory whose ID comes from the player's unique
        // multiplayer ID.
        var slot = Game1.player.team.GetOrCreateGlobalInventory(PanUsePolicy.GetInventoryId(Game1.player.UniqueMultiplayerID));
        host.Run("tf player_give_item (T)Pan");
        var pan = Game1.player.Items.OfType<Pan>().Single();
        try
        {
            host.Core.PressButton(SButton.E, 0, 0);
            var page = (InventoryPage)((GameMenu)Game1.activeClickableMenu).GetCurrentPage();
            Point panSlot = page.equipmentIcons.Single(icon => icon.name == "Panning Pan").bounds.Center;
            // An empty pan slot shows the hint text in its hover tooltip.
            Assert.Contains("Put a pan here to pan while wearing a hat.", HoverAndDraw(panSlot));
            Point backpack = page.inventory.inventory[Game1.player.Items.IndexOf(pan)].bounds.Center;
            // After this click on the pan's backpack slot, hovering the pan slot must show the
            // pan's name.
            host.Core.PressButton(SButton.MouseLeft, backpack.X, backpack.Y);
            Assert.Contains("Copper Pan", HoverAndDraw(panSlot));
            // E closes the menu before the hat is put on.
            host.Core.PressButton(SButton.E, 0, 0);
            Game1.player.hat.Value = ItemRegistry.Create<Hat>("(H)9");
            // The spot is spawned one tile east of where the player stands.
            Assert.Contains("Spawned a panning spot at Farm (25, 22).", host.Run("tf_spawn_pan_spot"));
            host.PressOnTile(SButton.MouseLeft, 25, 22);
            // The click lends the slotted pan as TemporaryItem instead of needing it in hand.
            Assert.Same(pan, Game1.player.TemporaryItem);
            // Up to 600 ticks, ten seconds at 60 per second, for the panning animation to end.
            Assert.True(host.TickUntil(() => !Game1.player.UsingTool, 600));
            // The result must be loot in the backpack, a cleared spot (Point.Zero), the pan back
            // in slot 0 and the hat still worn.
            Assert.True(Game1.player.Items.CountId("(O)378") > 0);
            Assert.Equal(Point.Zero, Game1.currentLocation.orePanPoint.Value);
            Assert.Same(pan, slot[0]);
            Assert.NotNull(Game1.player.hat.Value);
        }
        finally
        {
            // Keep doesn't restore the global inventory, so the pan is removed from it here.
            slot.Clear();
        }
    }

    [Fact]
    public void WillyGetsBitesAtHisFishingStop()
    {
        using var keep = host.Keep();
        NPC willy = Game1.getCharacterFromName("Willy");
        // Willy's schedule is rebuilt for day 1 before the clock is moved.
        Game1.dayOfMonth = 1;
        willy.dayUpdate(1);
        // The clock starts at 8:50 so the command moves time forward to 9:00.
        Game1.timeOfDay = 850;
        host.Run("tf world_settime 0900");
        try
        {
            // Up to 2000 ticks for Willy to walk his route and begin his end-of-route animation.
            Assert.True(host.TickUntil(() => willy.doingEndOfRouteAnimation.Value, 2000));
            Assert.Equal(("Beach", "dick_fish"), (willy.currentLocation.Name, willy.endOfRouteBehaviorName.Value));
            // WillyCatches reads the mod's private state, so this waits until at least one bite
            // was recorded.
            Assert.True(host.TickUntil(() => WillyCatches(willy) > 0, 1200));
        }
        finally
        {
            // Rebuilding the schedule again stops Willy from staying mid-animation for later
            // tests.
            willy.dayUpdate(1);
        }
    }

    [Fact]
    public void WillyCompetitionStartsGivesWillyCatchesAsTimePassesAndCancels()
    {
        using var keep = host.Keep();
        Game1.timeOfDay = 1000;
        // Starting immediately also moves the player to the Beach, which the next assertion
        // checks.
        Assert.Contains("Started Willy's fishing challenge against Farmer immediately.", host.Run("tf_willy_competition start"));
        string status;
        try
        {
            Assert.Equal("Beach", Game1.currentLocation.Name);
            Game1.exitActiveMenu();
            // 430 ticks of game time pass before Willy's score is read.
            host.Tick(430);
            status = host.Run("tf_willy_competition status");
        }
        finally
        {
            // Cancelled in finally, so a running competition never leaks into other tests.
            host.Run("tf_willy_competition cancel");
        }
        // The status is also the assertion message, so a failure shows the full status line.
        Match scores = Regex.Match(status, @"phase=Active, .*, Willy=(\d+)g");
        Assert.True(scores.Success && int.Parse(scores.Groups[1].Value) > 0, status);
        // After the cancel the competition is gone, not merely paused.
        Assert.StartsWith("[Fjord QoL] No Willy fishing competition is scheduled.", host.Run("tf_willy_competition status"));
    }

    [Fact]
    public void SolarianQuestRefusesAnUnreadyFightThenSummonsTheBossWhoseDefeatGivesTheBoots()
    {
        using var keep = host.Keep();
        Farmer player = Game1.player;
        var farm = (Farm)Game1.getLocationFromName("Farm");
        // The quest is started on day 1, the first gerbil day.
        Game1.dayOfMonth = 1;
        Assert.Contains("Started the Solarian quest.", host.Run("tf_solarian_quest start"));
        // The ritual centre is parsed from status; the ring tiles are the centre plus each ritual
        // offset.
        Match centre = Regex.Match(host.Run("tf_solarian_quest status"), @"centre=\((\d+), (\d+)\)");
        var ring = SolarianQuestPolicy.GetRitualOffsets().Select(offset => new Vector2(int.Parse(centre.Groups[1].Value) + offset.X, int.Parse(centre.Groups[2].Value) + offset.Y)).ToList();
        try
        {
            // Days 1 to 7 each have a hideout; the player stands one tile south of it and
            // right-clicks the gerbil's tile.
            for (int day = 1; day <= 7; day++)
            {
                Game1.dayOfMonth = day;
                SolarianGerbilHideout hideout = SolarianQuestPolicy.GetHideout(day);
                Host.Warp(hideout.LocationName, hideout.X, hideout.Y + 1, 0);
                host.PressOnTile(SButton.MouseRight, hideout.X, hideout.Y);
                Assert.StartsWith($"You found the Solarian gerbil hiding in {hideout.DisplayName}", Assert.IsType<DialogueBox>(Game1.activeClickableMenu).getCurrentString());
            }
            // Day 8 is the fight day; arriving on the farm with nothing ready lists every missing
            // part.
            Game1.dayOfMonth = 8;
            Host.Warp("Farm", 20, 20, 2);
            host.Tick();
            Assert.Equal("The Solarian won't answer yet. Missing: 0/20 ring crops with quality fertilizer, a shirt, pants, boots.", Assert.IsType<DialogueBox>(Game1.activeClickableMenu).getCurrentString());

            // Each ring tile gets a watered crop with fertilizer, and shirt, pants and boots are
            // equipped.
            foreach (Vector2 tile in ring)
                farm.terrainFeatures[tile] = new HoeDirt(HoeDirt.watered, new Crop("472", (int)tile.X, (int)tile.Y, farm)) { Location = farm, Tile = tile, fertilizer = { Value = "(O)368" } };
            (player.shirtItem.Value, player.pantsItem.Value, player.boots.Value) = (ItemRegistry.Create<Clothing>("(S)1000"), ItemRegistry.Create<Clothing>("(P)0"), ItemRegistry.Create<Boots>("(B)506"));
            // Leaving and re-entering the farm makes the arrival check run again, now with
            // everything ready.
            Host.Warp("FarmHouse", 9, 3, 2);
            host.Tick();
            Host.Warp("Farm", 20, 20, 2);
            host.Tick();
            Assert.Single(farm.characters.OfType<Monster>());
            // An unbeaten boss leaves at day end; the next fight-day visit summons one again.
            host.Core.EndDay();
            // Ending the day removes the unbeaten boss, and the next visit on a fight day summons
            // one again.
            Assert.Empty(farm.characters.OfType<Monster>());
            Host.Warp("Farm", 20, 20, 2);
            host.Tick();
            Monster boss = Assert.Single(farm.characters.OfType<Monster>());
            // Damage of health plus defense kills in one hit even after defense is subtracted.
            boss.takeDamage(SolarianQuestPolicy.BossHealth + SolarianQuestPolicy.BossDefense, 0, 0, false, 0, player);
            host.Tick();
            Assert.Contains("phase=Finished", host.Run("tf_solarian_quest status"));
            Boots reward = Assert.Single(player.Items.OfType<Boots>());
            Assert.Equal(SolarianQuestPolicy.BootsSalePrice, reward.sellToStorePrice());
            // The speed is read with the old boots on, so the difference is exactly the reward's
            // bonus.
            float speed = player.getMovementSpeed();
            player.boots.Value = reward;
            Assert.Equal(speed + SolarianQuestPolicy.BootsSpeedBonus, player.getMovementSpeed());
        }
        finally
        {
            // The quest is cancelled and the ring crops removed, since Keep covers neither.
            host.Run("tf_solarian_quest cancel");
            ring.ForEach(tile => farm.terrainFeatures.Remove(tile));
        }
    }

    [Fact]
    public void ChatCapsTheDraftAndClampsLongMessagesToFourLines()
    {
        using var keep = host.Keep();
        // T opens chat; 60 repeats of "word " type 300 characters, and the draft must stop at 256.
        host.Core.PressButton(SButton.T, 0, 0);
        foreach (char c in string.Concat(Enumerable.Repeat("word ", 60)))
            Game1.OnTextInput(c);
        Assert.Equal(256, ChatMessage.makeMessagePlaintext(Game1.chatBox.chatBox.finalText, false).Length);
        Game1.chatBox.chatBox.reset();
        var language = LocalizedContentManager.LanguageCode.en;
        // A 780-character message from the local player, long enough to need more than four lines.
        Game1.chatBox.receiveChatMessage(Game1.player.UniqueMultiplayerID, ChatBox.chatMessage, language, string.Concat(Enumerable.Repeat("longer words ", 60)));
        ChatMessage message = Game1.chatBox.messages[^1];
        // The last segment is an ellipsis, marking where the message was cut.
        Assert.Equal("…", message.message[^1].message);
        // The height is four lines of the message font plus 4 pixels.
        Assert.Equal((int)(ChatBox.messageFont(language).MeasureString("(").Y * 4) + 4, message.verticalSize);
        // Drawn as its 4 lines inside the pane, and still there when the chat is reopened after it faded.
        Game1.chatBox.clickAway();
        host.Tick(ChatBox.timeToDisplayMessages);
        host.Core.PressButton(SButton.T, 0, 0);
        host.Tick();
        // Only drawn texts that are segments of this message are kept; four distinct Y positions
        // mean four lines, each ending inside the chat box width.
        var drawn = host.Draw().Where(d => message.message.Any(s => s.message == d.Text)).ToList();
        Assert.Equal(4, drawn.Select(d => d.Position.Y).Distinct().Count());
        Assert.All(drawn, d => Assert.InRange(d.Position.X + Game1.smallFont.MeasureString(d.Text).X, 0, Game1.chatBox.chatBox.Width));
    }

    [Fact]
    public void RightClickWithTheBuyKeybindBuysOnlyWhatTheBackpackHolds()
    {
        using var keep = host.Keep();
        Farmer player = Game1.player;
        player.Money = 100_000;
        player.Items.Clear();
        // Slot 0 holds 990 of one item and every other slot 999 of another, so only 9 more of the
        // first item fit.
        player.Items.AddRange(Enumerable.Range(0, player.MaxItems).Select(i => ItemRegistry.Create(i == 0 ? "(O)472" : "(O)390", i == 0 ? 990 : 999)));
        var shop = new ShopMenu("SeedShop", ShopBuilder.GetShopStock("SeedShop"));
        Game1.activeClickableMenu = shop;
        // All three modifiers are held, as the window's keyboard would report them.
        Host.HoldKeys(Keys.LeftShift, Keys.LeftControl, Keys.LeftAlt);
        Point row = shop.forSaleButtons[0].bounds.Center;
        host.Core.PressButton(SButton.MouseRight, row.X, row.Y);
        // Nine bought at the first row's expected price of 20 cost 180.
        Assert.Equal((999, 100_000 - 9 * 20), (player.Items[0].Stack, player.Money));
        // Nothing is left on the cursor; everything bought went into the backpack.
        Assert.Null(shop.heldItem);
    }

    [Fact]
    public void ValidationSuitePassesWithSixtyFiveGameplayFlags()
    {
        using var keep = host.Keep();
        string log = host.Run("tf_test");
        // The suite must pass overall and report exactly 65 flags as True on their own lines.
        Assert.Contains("[qol] Verify: State = PASSED\n", log);
        Assert.Equal(65, Regex.Matches(log, @"\[qol\] Verify: [\w.]+ = True$", RegexOptions.Multiline).Count);
    }

    [Fact]
    public void HostedModulesGetTheirOwnFolderRegistryAndConfigMenuEntry()
    {
        using var keep = host.Keep();
        string modFolder = Path.Combine(host.GameDir, "Mods", "LorvoTix");
        // SCore's private Mods field holds wrappers whose Mod property is the loaded instance;
        // exactly one must be the LorvoTix ModEntry.
        var mods = (IEnumerable)typeof(SCore).GetField("Mods", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host.Core)!;
        ModEntry lorvoTix = mods.Cast<object>().Select(mod => mod.GetType().GetProperty("Mod")!.GetValue(mod)).OfType<ModEntry>().Single();
        // The private Loaded field maps each module name to its own Mod instance.
        var modules = (Dictionary<string, Mod>)typeof(ModEntry).GetField("Loaded", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(lorvoTix)!;
        IModHelper zoom = modules["ZoomLevel"].Helper;
        // Each module gets its own folder under modules, with its own config.json.
        Assert.Equal(Path.Combine(modFolder, "modules", "ZoomLevel"), zoom.DirectoryPath);
        Assert.True(File.Exists(Path.Combine(modFolder, "modules", "ZoomLevel", "config.json")));
        // The gate mod is visible through the module's registry but not the main mod's, so each
        // registry belongs to its own owner.
        Assert.False(lorvoTix.Helper.ModRegistry.IsLoaded("Rakiin.AutomaticGates"));
        Assert.True(zoom.ModRegistry.IsLoaded("Rakiin.AutomaticGates"));
        // GetApi maps the interface below onto the module's API object.
        Assert.True(zoom.ModRegistry.GetApi<IGateValidation>("Rakiin.AutomaticGates").ValidateOpenAndClose());
        // The config menu lists the module under its own ID and name.
        Assert.Contains("  garnovex.LorvoTix.Module.ZoomLevel (Fjord QoL — ZoomLevel)", host.Run("gmcm"));

        // The config text and the old keybind are kept so the finally block can restore both.
        string configPath = Path.Combine(modFolder, "config.json"), config = File.ReadAllText(configPath);
        string keybind = JsonDocument.Parse(config).RootElement.GetProperty("BuyUpTo100").GetString();
        try
        {
            // Setting the keybind through the menu command must write it to config.json.
            host.Run("gmcm garnovex.LorvoTix Buy up to 100 LeftControl + B");
            Assert.Contains("\"BuyUpTo100\": \"LeftControl + B\"", File.ReadAllText(configPath));
            Item seeds = ItemRegistry.Create("(O)472");
            // Stock 1000 at price 1 with 1000 money, so the only limit is the 100 cap.
            var shop = new ShopMenu("Test", new Dictionary<ISalable, ItemStockInformation> { [seeds] = new(1, 1000) });
            Game1.player.Money = 1000;
            Host.HoldKeys(Keys.LeftControl, Keys.B);
            shop.tryToPurchaseItem(seeds, null, 1, 0, 0);
            Assert.Equal(100, shop.heldItem.Stack);
        }
        finally
        {
            // Set back through the command so the running mod reloads it, then the file text is
            // rewritten byte for byte.
            host.Run("gmcm garnovex.LorvoTix Buy up to 100 " + keybind);
            File.WriteAllText(configPath, config);
        }
    }

    /// <summary>The part of a module's API a typed lookup asks for.</summary>
    public interface IGateValidation
    {
        /// <summary>
        /// Matched by name to the API object's method when GetApi builds its proxy.
        /// </summary>
        bool ValidateOpenAndClose();
    }

    /// <summary>Moves the mouse as the window's input would, runs a tick and returns the texts the host then draws.</summary>
    private List<string> HoverAndDraw(Point mouse)
    {
        // Moves the mouse, ticks so hover state updates, then records what the next draw shows.
        Game1.setMousePosition(mouse.X, mouse.Y);
        host.Tick();
        return host.Draw().Select(drawn => drawn.Text).ToList();
    }

    /// <summary>The bites Willy's fishing visuals have shown, read from the mod's per-NPC state.</summary>
    private static int WillyCatches(NPC willy)
    {
        // States is a private static dictionary keyed by NPC; TryGetValue through reflection
        // writes its out value into arguments[1].
        object states = typeof(WillyFishingManager).GetField("States", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        object[] arguments = { willy, null };
        return (bool)states.GetType().GetMethod("TryGetValue")!.Invoke(states, arguments)!
            ? (int)arguments[1].GetType().GetField("Catches")!.GetValue(arguments[1])!
            : 0;
    }
}
