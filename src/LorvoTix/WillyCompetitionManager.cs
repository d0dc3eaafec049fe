/*
 * Runs a once-a-day fishing challenge between one chosen player and the NPC Willy, with the host
 * as the only authority and every other machine holding a mirrored copy of the state. At day start
 * the host may pick a candidate. It offers the challenge when that player leaves a farmhouse,
 * waits for them to confirm, then moves both to a beach spot where Willy banks a scored catch
 * every ten game minutes until the end time. Harmony prefixes divert the participant's catches
 * into a shared global-inventory escrow, and that escrow's sell value is the player's score. A
 * loss drops both escrows, while a win pays gold and lets the winner page through a claim menu
 * before the host clears everything. The phase runs Selected, Waiting, Active, Ending, WonPending
 * and back to empty, is saved as JSON in the host's mod data and is rebroadcast after most
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Network;
using StardewValley.Pathfinding;
using StardewValley.Tools;

namespace LorvoTix;

/// <summary>
/// The constructor stores itself in the static Instance so the static Harmony prefixes can reach
/// it. Until that happens, every prefix sees a null Instance and lets the game's own method run
/// unchanged.
/// </summary>
internal sealed class WillyCompetitionManager {
    /// <summary>
    /// Key in the host's MasterPlayer modData holding the serialized CompetitionState. SaveState
    /// removes the key whenever the phase is empty, so a missing key means no competition.
    /// </summary>
    private const string StateKey = "garnovex.LorvoTix/WillyCompetition";
    /// <summary>
    /// Per-farmer modData key storing the last day number that farmer was seen online.
    /// GetDaysSinceSeen reads it to weight candidates.
    /// </summary>
    private const string LastSeenKey = "garnovex.LorvoTix/WillyCompetitionLastSeenDay";
    /// <summary>
    /// Prefix for the per-season JSON map of player ID to missed-offer count.
    /// GetMissedOpportunityKey appends the year and season, so counts start fresh each season.
    /// </summary>
    private const string MissedOpportunityKeyPrefix = "garnovex.LorvoTix/WillyCompetitionMisses";
    /// <summary>
    /// Marker key. Once it is present, RepairLegacyMissedOpportunities does nothing, so that
    /// one-time wipe of miss counters runs once per save.
    /// </summary>
    private const string MissedOpportunityRepairKey = "garnovex.LorvoTix/WillyCompetitionVisibleOfferRepairV1";
    private const string MessageType = "WillyCompetition";
    /// <summary>
    /// Escrow inventory IDs are this prefix plus day and player ID. Each day and participant pair
    /// therefore gets its own team-wide global inventory, and a stale escrow from another day is
    /// never read as today's.
    /// </summary>
    private const string PlayerInventoryPrefix = "garnovex.LorvoTix/WillyCompetition/Player";
    private const string WillyInventoryPrefix = "garnovex.LorvoTix/WillyCompetition/Willy";
    /// <summary>
    /// Schedule key used when pushing Willy's custom route back to the Fish Shop, and when loading
    /// the queued final-stop route after the competition.
    /// </summary>
    private const string WillyReturnScheduleKey = "garnovex.LorvoTix_WillyCompetitionReturn";
    private const string WillyShopLocationName = "FishShop";
    /// <summary>
    /// Facing direction 2 is used both for Willy standing at his counter and for the participant
    /// when warped to the competition spot.
    /// </summary>
    private const int WillyCounterFacingDirection = 2;
    /// <summary>
    /// Tile inside FishShop that Willy walks to when he returns before his last scheduled stop has
    /// begun.
    /// </summary>
    private static readonly Point WillyCounterTile = new(5, 4);
    /// <summary>
    /// Reflection handles for NPC methods that are not public. Each resolves when the type first
    /// initializes and throws MissingMethodException if the game lacks it, so a mismatch fails at
    /// initialization rather than partway through a competition.
    /// </summary>
    private static readonly MethodInfo StartRouteBehavior = AccessTools.Method(typeof(NPC), "startRouteBehavior", new[] { typeof(string) })
        ?? throw new MissingMethodException(typeof(NPC).FullName, "startRouteBehavior");
    private static readonly MethodInfo FinishRouteBehavior = AccessTools.Method(typeof(NPC), "finishEndOfRouteAnimation")
        ?? throw new MissingMethodException(typeof(NPC).FullName, "finishEndOfRouteAnimation");
    private static readonly MethodInfo GetRouteEndBehavior = AccessTools.Method(typeof(NPC), "getRouteEndBehaviorFunction", new[] { typeof(string), typeof(string) })
        ?? throw new MissingMethodException(typeof(NPC).FullName, "getRouteEndBehaviorFunction");
    /// <summary>
    /// Phase names are persisted inside the saved JSON. Renaming one stops an existing save's state
    /// from matching any phase; the empty string means no competition.
    /// </summary>
    private const string PhaseSelected = "Selected";
    private const string PhaseWaiting = "Waiting";
    private const string PhaseActive = "Active";
    private const string PhaseEnding = "Ending";
    private const string PhaseWonPending = "WonPending";
    private static WillyCompetitionManager? Instance;
    /// <summary>
    /// Items refused from a full backpack while the participant handles a catch. Reference equality
    /// keeps two identical stacks apart, so trashing or banking one doesn't affect the other. The
    /// set is static and is cleared whenever a competition starts, ends or is cleared.
    /// </summary>
    private static readonly HashSet<Item> PendingDiscardItems = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Nesting depth of doneHoldingFish calls for the active participant, plus that participant's
    /// ID. While the depth is above zero, an inventory add for that farmer is treated as a
    /// competition catch and sent to escrow.
    /// </summary>
    private static int CaptureDepth;
    private static long CaptureFarmerId;
    private readonly IModHelper Helper;
    private readonly IMonitor Monitor;
    private readonly IManifest Manifest;
    /// <summary>
    /// Set when the participant reports ReadyToSettle. The next one-second tick sees it in Ending
    /// and settles, and settling resets it.
    /// </summary>
    private bool SettlementReady;
    /// <summary>
    /// Guards TryDispatchPendingWin so SettleWin is sent once per dispatch rather than every
    /// second. Callers reset it to false to force a resend after a reload or reconnect.
    /// </summary>
    private bool SettlementDispatched;
    /// <summary>
    /// This field and the next two exist only on the winner's own machine while their settlement
    /// pages are open. ResetLocalWinSettlement clears all three together.
    /// </summary>
    private ItemGrabMenu? ActiveWinSettlementMenu;
    private CompetitionState? ActiveWinSettlementState;
    private string? ActiveWinSettlementResultText;
    /// <summary>
    /// Lets the host delay ProcessDayStarted until the first update tick with the world ready, so
    /// announcements reach a loaded map and HUD.
    /// </summary>
    private bool DayStartPending;
    /// <summary>
    /// Sentinel passed as the settlement menu's context. IsWinSettlementMenu matches it by
    /// reference to tell that menu apart from a real fishing chest.
    /// </summary>
    private readonly object WinSettlementContext = new();
    /// <summary>
    /// Items shown on, or grabbed from, a settlement page. Only items in this set can be trashed as
    /// an intentional settlement discard.
    /// </summary>
    private readonly HashSet<Item> WinSettlementCatchItems = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// State is authoritative and only the host mutates it. LocalState is the copy read by the HUD,
    /// the patches and the win flow on every machine; the host refreshes it in SaveState and
    /// BroadcastState, while clients replace it from each host message that carries a state.
    /// </summary>
    private CompetitionState State = new();
    private CompetitionState LocalState = new();

    public WillyCompetitionManager(IModHelper helper, IMonitor monitor, IManifest manifest, Harmony harmony) {
        this.Helper = helper;
        this.Monitor = monitor;
        this.Manifest = manifest;
        Instance = this;
        // Lets a conversation with Willy in the Waiting phase open the "ready?" question instead
        // of his normal dialogue.
        harmony.Patch(
            original: AccessTools.Method(typeof(NPC), nameof(NPC.checkAction), new[] { typeof(Farmer), typeof(GameLocation) }),
            prefix: new HarmonyMethod(typeof(WillyCompetitionManager), nameof(BeforeNpcAction))
        );
        // The prefix and finalizer bracket the moment a caught fish is handed over. The finalizer
        // runs even if the method throws, so CaptureDepth is always unwound, and it returns the
        // exception so it still propagates.
        harmony.Patch(
            original: AccessTools.Method(typeof(FishingRod), nameof(FishingRod.doneHoldingFish), new[] { typeof(Farmer), typeof(bool) }),
            prefix: new HarmonyMethod(typeof(WillyCompetitionManager), nameof(BeforeDoneHoldingFish)),
            finalizer: new HarmonyMethod(typeof(WillyCompetitionManager), nameof(FinalizeDoneHoldingFish))
        );
        // Both inventory-add overloads are patched because a catch may arrive through either one.
        // Only the bool overload can also refuse an item for the discard flow.
        harmony.Patch(
            original: AccessTools.Method(typeof(Farmer), nameof(Farmer.addItemToInventoryBool), new[] { typeof(Item), typeof(bool) }),
            prefix: new HarmonyMethod(typeof(WillyCompetitionManager), nameof(BeforeAddItemToInventory))
        );
        harmony.Patch(
            original: AccessTools.Method(typeof(Farmer), nameof(Farmer.addItemToInventory), new[] { typeof(Item) }),
            prefix: new HarmonyMethod(typeof(WillyCompetitionManager), nameof(BeforeAddItemToInventoryItem))
        );
        // Both click handlers on ItemGrabMenu are intercepted so a held pending-discard item can
        // be trashed or banked before the menu applies its own logic.
        harmony.Patch(
            original: AccessTools.Method(typeof(ItemGrabMenu), nameof(ItemGrabMenu.receiveLeftClick), new[] { typeof(int), typeof(int), typeof(bool) }),
            prefix: new HarmonyMethod(typeof(WillyCompetitionManager), nameof(BeforeItemGrabLeftClick))
        );
        harmony.Patch(
            original: AccessTools.Method(typeof(ItemGrabMenu), nameof(ItemGrabMenu.receiveRightClick), new[] { typeof(int), typeof(int), typeof(bool) }),
            prefix: new HarmonyMethod(typeof(WillyCompetitionManager), nameof(BeforeItemGrabRightClick))
        );
        // Trashing is intercepted both for intentional settlement discards and for pending catch
        // discards, which may be recovered into escrow.
        harmony.Patch(
            original: AccessTools.Method(typeof(Utility), nameof(Utility.trashItem), new[] { typeof(Item) }),
            prefix: new HarmonyMethod(typeof(WillyCompetitionManager), nameof(BeforeTrashItem))
        );

        helper.Events.GameLoop.SaveLoaded += this.OnSaveLoaded;
        helper.Events.GameLoop.DayStarted += this.OnDayStarted;
        helper.Events.GameLoop.UpdateTicked += this.OnUpdateTicked;
        helper.Events.GameLoop.DayEnding += this.OnDayEnding;
        helper.Events.GameLoop.TimeChanged += this.OnTimeChanged;
        helper.Events.GameLoop.OneSecondUpdateTicked += this.OnOneSecondUpdateTicked;
        helper.Events.Player.Warped += this.OnWarped;
        helper.Events.Display.RenderedHud += this.OnRenderedHud;
        helper.Events.Multiplayer.ModMessageReceived += this.OnModMessageReceived;
        helper.Events.Multiplayer.PeerConnected += this.OnPeerConnected;
        // Host-only console command for inspecting state, setting miss counters, forcing an invite
        // or immediate start, and cancelling.
        helper.ConsoleCommands.Add("tf_willy_competition", "Host-only Willy fishing competition diagnostic. Usage: tf_willy_competition status | misses <player ID> <0-2> | invite [player ID] | start [player ID] | cancel", this.OnCommand);
    }

    /// <summary>
    /// Returns named pass or fail flags. Each flag is true only if every spot-check inside it
    /// holds. The policy checks pin expected results; for example, with four first-time candidates
    /// the offer chance must be 0.15 on day 14, 0.50 on day 15 and 1 on day 25. The last flag
    /// confirms this mod owns the prefixes on four of the patched methods.
    /// </summary>
    public IReadOnlyDictionary<string, bool> GetValidationStatus() {
        return new Dictionary<string, bool> {
            ["CalendarAndMonthlyPolicy"] = WillyCompetitionPolicy.IsCalendarClear(false, false, false)
                && !WillyCompetitionPolicy.IsCalendarClear(true, false, false)
                && !WillyCompetitionPolicy.IsCalendarClear(false, true, false)
                && !WillyCompetitionPolicy.IsCalendarClear(false, false, true)
                && WillyCompetitionPolicy.GetDailyOfferChance(14, 4) == 0.15d
                && WillyCompetitionPolicy.GetDailyOfferChance(15, 4) == 0.50d
                && WillyCompetitionPolicy.GetDailyOfferChance(25, 4) == 1d
                && !WillyCompetitionPolicy.IsNaturalCandidate(9)
                && WillyCompetitionPolicy.IsNaturalCandidate(10)
                && WillyCompetitionPolicy.GetCandidateWeight(new(1, 0, true, 1)) == 50
                && WillyCompetitionPolicy.GetCandidateWeight(new(1, 0, true, 2)) == 0
                && WillyCompetitionPolicy.IncrementMissedOpportunities(2) == 2,
            ["EightHourChallengeBaitPolicy"] = WillyCompetitionPolicy.GetWillyCatchScore(100, new[] { 25, 75 }) == 300
                && WillyCompetitionPolicy.GetWillyCatchQuality("(O)128") == 4
                && WillyCompetitionPolicy.GetWillyCatchQuality("(O)SeaJelly") == 0
                && WillyCompetitionPolicy.GetWinnerGoldPrize(22037, 19402) == 41439
                && WillyCompetitionPolicy.GetTotalRewardValue(41439L, 72500L) == 113939L
                && WillyCompetitionPolicy.GetCurrentScheduleTime(new[] { 1700, 600, 900 }, 1650) == 900
                && WillyCompetitionPolicy.RecoverDiscardedCatch(2)
                && !WillyCompetitionPolicy.RecoverDiscardedCatch(3)
                && WillyCompetitionPolicy.IsSpectatorInRange(true, 0, 0, 30, 40)
                && !WillyCompetitionPolicy.IsSpectatorInRange(true, 0, 0, 51, 0),
            ["OfflineAndAuthorityPolicy"] = WillyCompetitionPolicy.GetCandidateWeight(new(1, 0, false, 0)) == 0
                && WillyCompetitionPolicy.IsValidCatchNotice(1, 1, 50, 50, 100)
                && !WillyCompetitionPolicy.IsValidCatchNotice(2, 1, 50, 50, 100),
            ["RuntimePatches"] = HarmonyLib.Harmony.GetPatchInfo(AccessTools.Method(typeof(Farmer), nameof(Farmer.addItemToInventoryBool), new[] { typeof(Item), typeof(bool) }))?.Prefixes.Any(patch => patch.owner == this.Manifest.UniqueID) == true
                && HarmonyLib.Harmony.GetPatchInfo(AccessTools.Method(typeof(Farmer), nameof(Farmer.addItemToInventory), new[] { typeof(Item) }))?.Prefixes.Any(patch => patch.owner == this.Manifest.UniqueID) == true
                && HarmonyLib.Harmony.GetPatchInfo(AccessTools.Method(typeof(Utility), nameof(Utility.trashItem), new[] { typeof(Item) }))?.Prefixes.Any(patch => patch.owner == this.Manifest.UniqueID) == true
                && HarmonyLib.Harmony.GetPatchInfo(AccessTools.Method(typeof(NPC), nameof(NPC.checkAction), new[] { typeof(Farmer), typeof(GameLocation) }))?.Prefixes.Any(patch => patch.owner == this.Manifest.UniqueID) == true
        };
    }

    /// <summary>
    /// Runs on every machine after a save loads. Any settlement left from the previous session is
    /// dropped first so no grab menu outlives its state.
    /// </summary>
    private void OnSaveLoaded(object? sender, SaveLoadedEventArgs e) {
        ResetLocalWinSettlement();
        this.SettlementDispatched = false;
        this.State = ReadSavedState();
        this.LocalState = this.State.Clone();
        if (Context.IsMainPlayer) {
            // On the host, legacy miss counters are wiped once, state left from another day is
            // settled or cleared, and the result is sent to all peers.
            RepairLegacyMissedOpportunities();
            this.ReconcileLoadedState();
            this.BroadcastState();
            // A load mid-Ending asks the participant, if online, to sweep their fishing menu into
            // escrow again, because the earlier request may have been lost.
            if (this.State.Phase == PhaseEnding) {
                this.RequestSettlementCleanup();
            }
        }
        else {
            // A client asks the host for the authoritative state. If this client is the WonPending
            // winner, the reply also restarts the win dispatch.
            this.SendHost("SyncRequest");
        }
    }

    private void OnDayStarted(object? sender, DayStartedEventArgs e) {
        if (!Context.IsMainPlayer) {
            return;
        }
        // Defer announcements until the farm map and HUD are ready.
        this.DayStartPending = true;
    }

    /// <summary>
    /// Runs ProcessDayStarted once, on the first tick after DayStarted where the world is ready on
    /// the host. The pending flag is cleared before processing so it can't run twice.
    /// </summary>
    private void OnUpdateTicked(object? sender, UpdateTickedEventArgs e) {
        if (!this.DayStartPending || !Context.IsWorldReady || !Context.IsMainPlayer) {
            return;
        }

        this.DayStartPending = false;
        this.ProcessDayStarted();
    }

    private void ProcessDayStarted() {
        // Re-reads the saved state so the decision uses what was persisted, not an in-memory copy
        // from the previous day.
        this.State = ReadSavedState();
        if (this.State.Phase == PhaseWonPending) {
            // A prize already exists in a durable backpack; never overwrite it
            // while resuming the winner dialogue.
            this.SettlementDispatched = false;
            this.TryDispatchPendingWin();
            return;
        }
        // A competition left in Selected or Waiting from a previous day counts as a miss, but only
        // under ShouldRecordMissedOpportunity. Any non-empty phase is then cleared along with its
        // escrow.
        if (ShouldRecordMissedOpportunity(this.State)) {
            RecordMissedOpportunity(this.State.PlayerId);
        }
        if (!string.IsNullOrEmpty(this.State.Phase)) {
            this.ClearCompetition(clearEscrow: true, restoreWilly: true);
        }

        // Festivals, passive festivals and weddings all block the offer. The validation check
        // requires each of the three flags alone to make the calendar not clear.
        bool calendarClear = WillyCompetitionPolicy.IsCalendarClear(Utility.isFestivalDay(), Utility.IsPassiveFestivalDay(), Game1.weddingToday);
        HashSet<long> selected = this.ReadSelectedThisMonth();
        Dictionary<long, int> missedOpportunities = ReadMissedOpportunitiesThisMonth();
        // Only online, claimed, non-dedicated farmers whose fishing level passes
        // IsNaturalCandidate qualify; validation expects level 9 to fail and level 10 to pass.
        // Each candidate carries their days since last seen and this season's miss count.
        WillyCompetitionCandidate[] candidates = Game1.getOnlineFarmers()
            .Where(IsEligiblePlayer)
            .Where(player => WillyCompetitionPolicy.IsNaturalCandidate(player.fishingLevel.Value))
            .Select(player => new WillyCompetitionCandidate(
                player.UniqueMultiplayerID,
                GetDaysSinceSeen(player),
                true,
                missedOpportunities.GetValueOrDefault(player.UniqueMultiplayerID)))
            .ToArray();
        // Counts candidates who haven't missed this season, weren't already selected this month
        // and have a positive weight. That count and the day of the month set the offer chance.
        int firstOpportunityCandidates = candidates.Count(candidate => candidate.MissedOpportunities == 0 && !selected.Contains(candidate.PlayerId) && WillyCompetitionPolicy.GetCandidateWeight(candidate) > 0);
        double chance = WillyCompetitionPolicy.GetDailyOfferChance(Game1.dayOfMonth, firstOpportunityCandidates);
        // The seed comes from the day count, so reloading the same day replays the same roll and
        // the same pick instead of giving a second chance.
        Random random = Utility.CreateDaySaveRandom(9137d, Game1.Date.TotalDays);
        if (!WillyCompetitionPolicy.ShouldOffer(random.NextDouble(), chance, calendarClear, false)) {
            // Seen days are recorded only after the weights were built, so today's candidates are
            // weighted by their previous last-seen day.
            RecordOnlinePlayersSeen();
            return;
        }

        // SelectCandidate gets the remaining random value and the set already selected this month.
        // It returns null when no candidate can be picked, and then nothing is offered.
        long? playerId = WillyCompetitionPolicy.SelectCandidate(candidates, selected, random.Next());
        if (playerId is null) {
            RecordOnlinePlayersSeen();
            return;
        }

        // A new Selected state carries only the day and player. Its location and Willy's tile are
        // filled in when the player leaves a farmhouse.
        this.State = new CompetitionState {
            Phase = PhaseSelected,
            Day = Game1.Date.TotalDays,
            PlayerId = playerId.Value
        };
        this.SaveState();
        this.BroadcastState();
        RecordOnlinePlayersSeen();
    }

    /// <summary>
    /// At day end the host settles a running competition so its escrow is resolved today. An offer
    /// that was never started is cleared, counting a miss only when the policy says so.
    /// </summary>
    private void OnDayEnding(object? sender, DayEndingEventArgs e) {
        if (!Context.IsMainPlayer) {
            return;
        }

        if (this.State.Phase is PhaseActive or PhaseEnding) {
            this.SettleCompetition();
        }
        else if (this.State.Phase is PhaseSelected or PhaseWaiting) {
            if (ShouldRecordMissedOpportunity(this.State)) {
                RecordMissedOpportunity(this.State.PlayerId);
            }
            this.ClearCompetition(clearEscrow: true, restoreWilly: true);
        }
    }

    /// <summary>
    /// Every machine advances its local win settlement each second. Only the host then updates seen
    /// days, keeps a waiting Willy pinned in place, rescores and settles.
    /// </summary>
    private void OnOneSecondUpdateTicked(object? sender, OneSecondUpdateTickedEventArgs e) {
        if (!Context.IsWorldReady) {
            return;
        }

        this.UpdateLocalWinSettlement();
        if (!Context.IsMainPlayer) {
            return;
        }

        RecordOnlinePlayersSeen();

        if (this.State.Phase == PhaseWaiting) {
            this.EnsureWaitingWillyPlacement();
        }

        // The player's score is re-summed from escrow. Save and broadcast happen only when the
        // total actually changed, which avoids sending a sync every second.
        if (this.State.Phase is PhaseActive or PhaseEnding && this.RefreshPlayerScore()) {
            this.SaveState();
            this.BroadcastState();
        }

        // Ending settles either after the participant reports ready or as soon as they are no
        // longer online.
        if (this.State.Phase == PhaseEnding && (this.SettlementReady || !Game1.getOnlineFarmers().Any(player => player.UniqueMultiplayerID == this.State.PlayerId))) {
            // A disconnected participant still settles once so their escrow is
            // counted exactly once. The reward waits inside that player's
            // game-managed inventory until they connect; never drop it here.
            this.SettleCompetition();
        }
        else if (this.State.Phase == PhaseWonPending) {
            this.TryDispatchPendingWin();
        }
    }

    /// <summary>
    /// Only the selected local player, on their selected day and no later than the latest start
    /// time, triggers the offer. It fires on a warp from inside a FarmHouse to a location that is
    /// not one.
    /// </summary>
    private void OnWarped(object? sender, WarpedEventArgs e) {
        if (!e.Player.IsLocalPlayer
            || e.Player.UniqueMultiplayerID != this.LocalState.PlayerId
            || this.LocalState.Phase != PhaseSelected
            || this.LocalState.Day != Game1.Date.TotalDays
            || e.OldLocation is not FarmHouse
            || e.NewLocation is FarmHouse
            || Game1.timeOfDay > WillyCompetitionPolicy.LatestStartTime) {
            return;
        }

        // The arrival tile is sent so the host can place Willy on an open tile near where the
        // player stepped out.
        CompetitionMessage intent = new() {
            Action = "PorchExited",
            Day = Game1.Date.TotalDays,
            PlayerId = e.Player.UniqueMultiplayerID,
            LocationName = e.NewLocation.NameOrUniqueName,
            X = (int)e.Player.Tile.X,
            Y = (int)e.Player.Tile.Y
        };
        if (Context.IsMainPlayer) {
            this.HandleHostMessage(intent, e.Player.UniqueMultiplayerID);
        } else {
            this.SendHost(intent);
        }
    }

    /// <summary>
    /// Host only. A state from any other day is ignored, so an old state can't run catches against
    /// today's clock.
    /// </summary>
    private void OnTimeChanged(object? sender, TimeChangedEventArgs e) {
        if (!Context.IsMainPlayer || this.State.Day != Game1.Date.TotalDays) {
            return;
        }

        int minute = WillyCompetitionPolicy.ToMinute(e.NewTime);
        // Passing the waiting deadline counts a miss, tells the participant and clears the
        // competition with its escrow.
        if (this.State.Phase == PhaseWaiting && minute > this.State.DeadlineMinute) {
            RecordMissedOpportunity(this.State.PlayerId);
            this.SendToParticipant("Result", "Willy couldn't wait any longer, so today's fishing challenge is canceled.");
            this.ClearCompetition(clearEscrow: true, restoreWilly: true);
            return;
        }

        if (this.State.Phase != PhaseActive) {
            return;
        }

        // Catches up one Willy catch per whole ten minutes, never past EndMinute. For example,
        // LastCatchMinute 360, new minute 390 and EndMinute 840 add catches at 370, 380 and 390,
        // leaving LastCatchMinute at 390.
        while (this.State.LastCatchMinute + 10 <= minute && this.State.LastCatchMinute + 10 <= this.State.EndMinute) {
            this.State.LastCatchMinute += 10;
            this.AddWillyCatch();
        }

        // Reaching the end time moves to Ending, which saves and broadcasts itself. Otherwise the
        // new catches are saved and broadcast here.
        if (minute >= this.State.EndMinute) {
            this.BeginSettlement();
        }
        else {
            this.SaveState();
            this.BroadcastState();
        }
    }

    /// <summary>
    /// Draws the challenge panel. During Waiting only the participant sees it; while running, the
    /// participant and spectators close enough to them see it.
    /// </summary>
    private void OnRenderedHud(object? sender, RenderedHudEventArgs e) {
        if (!Context.IsWorldReady) {
            return;
        }

        string? text = null;
        if (this.LocalState.Phase == PhaseWaiting) {
            if (Game1.player.UniqueMultiplayerID != this.LocalState.PlayerId) {
                return;
            }

            int remaining = WillyCompetitionPolicy.GetRemainingMinutes(WillyCompetitionPolicy.ToMinute(Game1.timeOfDay), this.LocalState.DeadlineMinute);
            text = $"Willy is waiting\n{FormatDuration(remaining)} remaining";
        }
        else if (this.LocalState.Phase is PhaseActive or PhaseEnding) {
            if (!this.TryGetScoreViewerLabel(out string viewerLabel)) {
                return;
            }

            int remaining = WillyCompetitionPolicy.GetRemainingMinutes(WillyCompetitionPolicy.ToMinute(Game1.timeOfDay), this.LocalState.EndMinute);
            // In Ending the clock is replaced by "Finalizing..." because time may run past
            // EndMinute while escrow is being swept.
            string remainingText = this.LocalState.Phase == PhaseEnding ? "Finalizing..." : $"{FormatDuration(remaining)} remaining";
            text = $"Willy's Fishing Challenge\n{remainingText}\n{viewerLabel}: {this.LocalState.PlayerScore:N0}g    Willy: {this.LocalState.WillyScore:N0}g";
        }

        if (text is null) {
            return;
        }

        // The text is measured, scaled to fit the viewport, and padded by 56 pixels across and 40
        // down to size the box. The policy then places the box from the viewport width.
        Vector2 size = Game1.dialogueFont.MeasureString(text);
        float textScale = WillyCompetitionPolicy.GetChallengeHudTextScale(size.X, Game1.uiViewport.Width);
        int panelWidth = (int)Math.Ceiling(size.X * textScale) + 56;
        int panelHeight = (int)Math.Ceiling(size.Y * textScale) + 40;
        (int panelX, int panelY) = WillyCompetitionPolicy.GetChallengeHudPosition(Game1.uiViewport.Width, panelWidth);
        IClickableMenu.drawTextureBox(e.SpriteBatch, Game1.menuTexture, new Rectangle(0, 256, 60, 60), panelX, panelY, panelWidth, panelHeight, Color.White);
        Utility.drawTextWithShadow(e.SpriteBatch, text, Game1.dialogueFont, new Vector2(panelX + WillyCompetitionPolicy.ChallengeHudHorizontalPadding, panelY + WillyCompetitionPolicy.ChallengeHudVerticalPadding), Game1.textColor, textScale);
    }

    /// <summary>
    /// Returns "You" for the participant. Another player gets the participant's name only when both
    /// share a location and the policy says they are in range. Validation expects an offset of (30,
    /// 40) to be in range and (51, 0) to be out.
    /// </summary>
    private bool TryGetScoreViewerLabel(out string label) {
        if (Game1.player.UniqueMultiplayerID == this.LocalState.PlayerId) {
            label = "You";
            return true;
        }

        Farmer? competitor = Game1.getOnlineFarmers()
            .FirstOrDefault(player => player.UniqueMultiplayerID == this.LocalState.PlayerId);
        string? viewerLocation = Game1.player.currentLocation?.NameOrUniqueName;
        string? competitorLocation = competitor?.currentLocation?.NameOrUniqueName;
        // An empty viewer location never counts as a match, even if the competitor's location is
        // also empty.
        bool sameLocation = !string.IsNullOrEmpty(viewerLocation) && string.Equals(viewerLocation, competitorLocation, StringComparison.Ordinal);
        if (competitor is null || !WillyCompetitionPolicy.IsSpectatorInRange(
                sameLocation,
                Game1.player.TilePoint.X,
                Game1.player.TilePoint.Y,
                competitor.TilePoint.X,
                competitor.TilePoint.Y)) {
            label = "";
            return false;
        }

        // A competitor with a blank name is shown as "Competitor".
        label = string.IsNullOrWhiteSpace(competitor.Name) ? "Competitor" : competitor.Name;
        return true;
    }

    /// <summary>
    /// Brings a newly connected peer up to date with a targeted sync. It also replays whichever
    /// step that peer would otherwise have missed.
    /// </summary>
    private void OnPeerConnected(object? sender, PeerConnectedEventArgs e) {
        if (!Context.IsMainPlayer) {
            return;
        }

        this.SendState(e.Peer.PlayerID);
        // Spectators who join mid-competition get the announcement; the participant is left out.
        if (this.State.Phase is PhaseActive or PhaseEnding && e.Peer.PlayerID != this.State.PlayerId) {
            this.AnnounceCompetition(e.Peer.PlayerID);
        }
        else if (this.State.Phase == PhaseWonPending && e.Peer.PlayerID == this.State.PlayerId) {
            // Re-send the durable win after a crash or reconnect. Clearing first
            // allows the normal pending-win dispatch path to resume.
            this.SettlementDispatched = false;
            this.TryDispatchPendingWin();
        }
        else if (this.State.Phase == PhaseEnding && e.Peer.PlayerID == this.State.PlayerId) {
            this.SendToParticipant("PrepareSettlement");
        }
    }

    /// <summary>
    /// Accepts only this mod's message type. Clients act only on messages from the host, so another
    /// client can't drive their state.
    /// </summary>
    private void OnModMessageReceived(object? sender, ModMessageReceivedEventArgs e) {
        if (e.FromModID != this.Manifest.UniqueID || e.Type != MessageType) {
            return;
        }

        CompetitionMessage message = e.ReadAs<CompetitionMessage>();
        if (Context.IsMainPlayer) {
            this.HandleHostMessage(message, e.FromPlayerID);
        }
        else if (e.FromPlayerID == Game1.MasterPlayer.UniqueMultiplayerID) {
            this.HandleClientMessage(message);
        }
    }

    /// <summary>
    /// Host-side handling. A SyncRequest is accepted from anyone. Every other action must come from
    /// the current participant and name that same player ID.
    /// </summary>
    private void HandleHostMessage(CompetitionMessage message, long senderId) {
        if (message.Action == "SyncRequest") {
            this.SendState(senderId);
            if (this.State.Phase == PhaseWonPending && senderId == this.State.PlayerId) {
                this.SettlementDispatched = false;
                this.TryDispatchPendingWin();
            }
            return;
        }

        if (message.PlayerId != senderId || this.State.PlayerId != senderId) {
            return;
        }

        // A Settled message ends the win only for the matching day in WonPending. If gold can't be
        // paid, for example because the farmer isn't found, the state stays WonPending for a later
        // retry. Otherwise GoldAwarded is saved before the escrow is cleared; Willy isn't restored
        // again because settling already moved him.
        if (message.Action == "Settled") {
            if (message.Day == this.State.Day && this.State.Phase == PhaseWonPending) {
                if (!this.TryAwardWinnerGold()) {
                    return;
                }
                this.SaveState();
                this.ClearCompetition(clearEscrow: true, restoreWilly: false);
            }
            return;
        }

        // All remaining actions need both the message and the state to be today's, so a late reply
        // to yesterday's offer is ignored.
        if (message.Day != Game1.Date.TotalDays || this.State.Day != Game1.Date.TotalDays) {
            return;
        }

        switch (message.Action) {
            case "PorchExited":
                // Each porch exit while still Selected places Willy again and shows the offer
                // again.
                if (this.State.Phase == PhaseSelected) {
                    this.ShowPorchOffer(message);
                }
                break;
            // Only once the participant has actually seen the offer can a later lapse count as a
            // miss.
            case "OfferShown":
                if (this.State.Phase == PhaseSelected) {
                    this.State.OfferShown = true;
                    this.SaveState();
                    this.BroadcastState();
                }
                break;
            // A decline counts as a miss at once and clears the competition, which sends Willy
            // back to his schedule.
            case "OfferResponse":
                if (this.State.Phase != PhaseSelected) {
                    break;
                }
                if (message.Accepted) {
                    this.BeginWaiting();
                }
                else {
                    RecordMissedOpportunity(this.State.PlayerId);
                    this.ClearCompetition(clearEscrow: true, restoreWilly: true);
                }
                break;
            case "ReadyResponse":
                // A ready answer after the deadline is ignored. The next time change then cancels
                // the competition.
                if (this.State.Phase != PhaseWaiting || !message.Accepted || WillyCompetitionPolicy.ToMinute(Game1.timeOfDay) > this.State.DeadlineMinute) {
                    break;
                }
                this.StartCompetition();
                break;
            // The value the client claims is only checked for plausibility. The score itself is
            // always recomputed from escrow contents.
            case "CatchNotice":
                if (this.State.Phase is PhaseActive or PhaseEnding
                    && WillyCompetitionPolicy.IsValidCatchNotice(senderId, this.State.PlayerId, message.Day, Game1.Date.TotalDays, message.Value)) {
                    this.RefreshPlayerScore();
                    this.SaveState();
                    this.BroadcastState();
                }
                break;
            // A last rescore captures anything the sweep just banked. The flag then lets the
            // one-second tick settle.
            case "ReadyToSettle":
                if (this.State.Phase == PhaseEnding) {
                    this.RefreshPlayerScore();
                    this.SettlementReady = true;
                }
                break;
        }
    }

    /// <summary>
    /// Runs on clients for host messages, and on the host when the host is the participant. Any
    /// attached state replaces LocalState first, and Willy's fishing pose is synced to match.
    /// </summary>
    private void HandleClientMessage(CompetitionMessage message) {
        if (message.State is not null) {
            this.LocalState = message.State;
            this.SyncLocalWillyFishingPresentation();
        }

        switch (message.Action) {
            case "Sync":
                // Keep an answered local win dialogue protected until its
                // settlement inventory has been opened or explicitly
                // acknowledged. Do not leave an orphaned empty grab menu.
                if (string.IsNullOrEmpty(this.LocalState.Phase)) {
                    ResetLocalWinSettlement();
                }
                break;
            case "ShowOffer":
                this.ShowOfferDialogue();
                // Reports that the dialogue was opened so the host can mark the offer as seen.
                this.SendResponse("OfferShown", false);
                break;
            case "Start":
                // Moves the participant to the spot the host chose, facing direction 2, before
                // Willy explains the rules.
                Game1.warpFarmer(this.LocalState.LocationName, this.LocalState.PlayerX, this.LocalState.PlayerY, WillyCounterFacingDirection);
                Game1.drawObjectDialogue("Willy: Eight hours. Highest total catch value wins. Let's fish!");
                break;
            case "Announce":
                // The participant already received "Start", so only other players show the
                // announcement.
                if (Game1.player.UniqueMultiplayerID != message.PlayerId && !string.IsNullOrWhiteSpace(message.Text)) {
                    ShowCompetitionAnnouncement(message.Text);
                }
                break;
            case "CompetitionResult":
                if (!string.IsNullOrWhiteSpace(message.Text)) {
                    ShowCompetitionAnnouncement(message.Text);
                }
                break;
            case "WillyCatch":
                this.ShowLocalWillyCatch(message);
                break;
            case "PrepareSettlement":
                this.PrepareLocalSettlement();
                // The fishing chest is swept into escrow before reporting ready, so the host's
                // final score includes it.
                this.SendSettlementReady();
                break;
            case "Result":
                Game1.drawObjectDialogue(message.Text ?? "The fishing challenge is over.");
                break;
            case "Lose":
                // Fishing is stopped before the result dialogue so an active cast or bobber
                // minigame doesn't keep running behind it.
                StopLocalFishing();
                Game1.drawObjectDialogue(message.Text ?? GetResultText(this.LocalState, false));
                break;
            case "SettleWin":
                StopLocalFishing();
                this.BeginLocalWinSettlement(message.Text ?? GetResultText(this.LocalState, true));
                break;
        }
    }

    /// <summary>
    /// The host checks that the participant is still in the location they reported. It then puts
    /// Willy on an open tile near the reported arrival point, standing rather than fishing, saves,
    /// and tells the participant to show the offer.
    /// </summary>
    private void ShowPorchOffer(CompetitionMessage message) {
        Farmer? player = GetFarmer(this.State.PlayerId);
        GameLocation? porch = player?.currentLocation;
        if (player is null || porch is null || porch.NameOrUniqueName != message.LocationName) {
            return;
        }

        Point willyTile = FindNearbyOpenTile(porch, new Point(message.X, message.Y));
        this.State.LocationName = porch.NameOrUniqueName;
        this.State.WillyX = willyTile.X;
        this.State.WillyY = willyTile.Y;
        this.PlaceWilly(porch, willyTile, facingDirection: 2, startFishing: false);
        this.SaveState();
        this.SendToParticipant("ShowOffer");
    }

    /// <summary>
    /// Runs on the participant's machine. Answering "Yes" sends OfferResponse accepted and any
    /// other answer sends it declined.
    /// </summary>
    private void ShowOfferDialogue() {
        NPC willy = Game1.getCharacterFromName("Willy")!;
        Game1.currentLocation.createQuestionDialogue(
            "Willy: It's a great day for fishing! Want to compete with me today?",
            Game1.currentLocation.createYesNoResponses(),
            (_, answer) => this.SendResponse("OfferResponse", answer == "Yes"),
            willy
        );
    }

    /// <summary>
    /// Moves to Waiting with a deadline taken from the current time, pins Willy at the porch tile,
    /// and sends the participant the waiting message.
    /// </summary>
    private void BeginWaiting() {
        this.State.Phase = PhaseWaiting;
        this.State.DeadlineMinute = WillyCompetitionPolicy.GetDeadlineMinute(WillyCompetitionPolicy.ToMinute(Game1.timeOfDay));
        this.EnsureWaitingWillyPlacement();
        this.SaveState();
        this.BroadcastState();
        this.SendToParticipant("Result", "Willy: I'll wait here for up to two hours. Get your gear, then talk to me when you're ready.");
    }

    /// <summary>
    /// Returns true, which cancels Willy's normal interaction, only when the local participant
    /// talks to him during Waiting in the location where he was placed. The host reads State;
    /// clients read LocalState.
    /// </summary>
    private bool TryHandleWillyAction(NPC willy, Farmer who) {
        CompetitionState state = Context.IsMainPlayer ? this.State : this.LocalState;
        if (willy.Name != "Willy"
            || state.Phase != PhaseWaiting
            || who.UniqueMultiplayerID != state.PlayerId
            || !who.IsLocalPlayer
            || willy.currentLocation?.NameOrUniqueName != state.LocationName) {
            return false;
        }

        Game1.currentLocation.createQuestionDialogue(
            "Willy: Are you ready?",
            Game1.currentLocation.createYesNoResponses(),
            (_, answer) => this.SendResponse("ReadyResponse", answer == "Yes"),
            willy
        );
        return true;
    }

    /// <summary>
    /// Needs the participant and a fishing spot on the Beach; otherwise it cancels. Escrow under
    /// today's key is emptied so leftovers from an earlier attempt that day aren't scored.
    /// LastCatchMinute starts at the start minute, so Willy's first catch comes ten minutes later.
    /// </summary>
    private void StartCompetition() {
        Farmer? player = GetFarmer(this.State.PlayerId);
        GameLocation? beach = Game1.getLocationFromName("Beach");
        if (player is null || beach is null || !TryFindFishingSpot(beach, out CompetitionSpot spot)) {
            this.SendToParticipant("Result", "Willy couldn't find a safe fishing spot, so today's challenge is canceled.");
            this.ClearCompetition(clearEscrow: true, restoreWilly: true);
            return;
        }

        this.GetPlayerEscrow(this.State).Clear();
        this.GetWillyEscrow(this.State).Clear();
        // Marking the month here, not on acceptance, is what blocks further offers this month. It
        // also clears this player's miss counter.
        MarkCompetitionStartedThisMonth(this.State.PlayerId);
        PendingDiscardItems.Clear();
        int startMinute = WillyCompetitionPolicy.ToMinute(Game1.timeOfDay);
        this.State.Phase = PhaseActive;
        this.State.StartMinute = startMinute;
        this.State.EndMinute = WillyCompetitionPolicy.GetEndMinute(startMinute);
        this.State.LastCatchMinute = startMinute;
        this.State.PlayerScore = 0;
        this.State.WillyScore = 0;
        this.State.LocationName = beach.NameOrUniqueName;
        this.State.PlayerX = spot.PlayerTile.X;
        this.State.PlayerY = spot.PlayerTile.Y;
        this.State.WillyX = spot.WillyTile.X;
        this.State.WillyY = spot.WillyTile.Y;
        this.State.BobberX = spot.BobberTile.X;
        this.State.BobberY = spot.BobberTile.Y;
        this.PlaceWilly(beach, spot.WillyTile, facingDirection: 2, startFishing: true);
        this.SaveState();
        this.BroadcastState();
        this.SendToParticipant("Start");
        this.AnnounceCompetition();
    }

    /// <summary>
    /// With a target, sends the announcement to that peer only. Without one, it broadcasts and also
    /// shows the text on the host unless the host is the participant. It does nothing outside
    /// Active or Ending, or when the target is the participant.
    /// </summary>
    private void AnnounceCompetition(long? targetPlayerId = null) {
        if ((this.State.Phase is not PhaseActive and not PhaseEnding)
            || (targetPlayerId.HasValue && targetPlayerId.Value == this.State.PlayerId)) {
            return;
        }

        Farmer? player = GetFarmer(this.State.PlayerId);
        GameLocation? location = Game1.getLocationFromName(this.State.LocationName);
        // Blank names fall back to "the competitor", and a missing display name falls back to the
        // stored location name.
        string playerName = string.IsNullOrWhiteSpace(player?.Name) ? "the competitor" : player.Name;
        string locationName = string.IsNullOrWhiteSpace(location?.DisplayName) ? this.State.LocationName : location.DisplayName;
        string text = $"Willy is challenging {playerName} at {locationName}! Come watch and root for {playerName}!";
        CompetitionMessage message = new() {
            Action = "Announce",
            Day = this.State.Day,
            PlayerId = this.State.PlayerId,
            State = this.State.Clone(),
            Text = text
        };
        if (targetPlayerId is not null) {
            this.Helper.Multiplayer.SendMessage(message, MessageType, modIDs: new[] { this.Manifest.UniqueID }, playerIDs: new[] { targetPlayerId.Value });
        }
        else {
            // The host runs the event. Only a remote host needs its own HUD message.
            if (Game1.player.UniqueMultiplayerID != this.State.PlayerId) {
                ShowCompetitionAnnouncement(text);
            }
            this.Helper.Multiplayer.SendMessage(message, MessageType, modIDs: new[] { this.Manifest.UniqueID });
        }
    }

    private static void ShowCompetitionAnnouncement(string text) {
        Game1.addHUDMessage(new HUDMessage(text, HUDMessage.newQuest_type));
        Game1.chatBox?.addMessage(text, Color.Gold);
    }

    /// <summary>
    /// Only Active can enter Ending. SettlementReady is reset so a flag left from an earlier
    /// competition can't settle this one early.
    /// </summary>
    private void BeginSettlement() {
        if (this.State.Phase != PhaseActive) {
            return;
        }

        this.State.Phase = PhaseEnding;
        this.SettlementReady = false;
        this.SaveState();
        this.BroadcastState();
        this.RequestSettlementCleanup();
    }

    /// <summary>
    /// Only an online participant is asked to sweep. For an offline one, the one-second tick
    /// settles directly.
    /// </summary>
    private void RequestSettlementCleanup() {
        if (this.State.Phase != PhaseEnding) {
            return;
        }

        if (Game1.getOnlineFarmers().Any(player => player.UniqueMultiplayerID == this.State.PlayerId)) {
            this.SendToParticipant("PrepareSettlement");
        }
    }

    /// <summary>
    /// Draws a catch from the Beach at the stored bobber tile, as if the participant had fished
    /// with challenge bait. It tries up to six times for an item in the fish category or tagged
    /// counts_as_fish_catch, and falls back to a fixed item if none qualify.
    /// </summary>
    private void AddWillyCatch() {
        Farmer? player = GetFarmer(this.State.PlayerId);
        GameLocation? beach = Game1.getLocationFromName(this.State.LocationName);
        if (player is null || beach is null) {
            return;
        }

        Item? fish = null;
        Vector2 bobberTile = new(this.State.BobberX, this.State.BobberY);
        for (int attempt = 0; attempt < 6; attempt++) {
            Item candidate = beach.getFish(500f, "(O)ChallengeBait", 5, player, 1.0, bobberTile);
            if (candidate.Category == StardewValley.Object.FishCategory || candidate.HasContextTag("counts_as_fish_catch")) {
                fish = candidate;
                break;
            }
        }

        fish ??= ItemRegistry.Create("(O)131");
        // Stack size and quality are set by policy rather than taken from the roll, so every Willy
        // catch has the same count.
        fish.Stack = WillyCompetitionPolicy.ChallengeBaitFishCount;

        fish.Quality = WillyCompetitionPolicy.GetWillyCatchQuality(fish.QualifiedItemId);
        this.GetWillyEscrow(this.State).Add(fish);
        // The fish's store price for the participant, floored at 0, becomes the market value.
        // GetWillyCatchScore combines it with any treasure values; validation expects 100 with
        // treasures 25 and 75 to give 300.
        int marketValue = Math.Max(0, fish.sellToStorePrice(player.UniqueMultiplayerID));

        List<int> treasureValues = new();
        bool treasureCaught = false;
        bool goldenTreasure = false;
        // Ordinary fishing-skill treasure does not apply to Willy's two-player
        // challenge.
        if (Game1.random.NextDouble() < 0.15d) {
            treasureCaught = true;
            goldenTreasure = WillyFishingPolicy.IsGoldenTreasure(Game1.random.NextDouble());
            Item treasure = CreateWillyTreasure();
            this.GetWillyEscrow(this.State).Add(treasure);
            // The treasure's value is its price times its stack. It goes into Willy's escrow next
            // to the fish, so a winning player can claim both.
            treasureValues.Add(Math.Max(0, treasure.sellToStorePrice(player.UniqueMultiplayerID) * treasure.Stack));
        }

        this.State.WillyScore += WillyCompetitionPolicy.GetWillyCatchScore(marketValue, treasureValues);
        this.BroadcastWillyCatch(fish, treasureCaught, goldenTreasure);
    }

    /// <summary>
    /// The host shows the catch on its own Willy, then broadcasts it so clients play the same
    /// presentation.
    /// </summary>
    private void BroadcastWillyCatch(Item fish, bool treasureCaught, bool goldenTreasure) {
        WillyFishingManager.ShowCompetitionCatch(Game1.getCharacterFromName("Willy")!, fish.QualifiedItemId, WillyCompetitionPolicy.ChallengeBaitFishCount, treasureCaught, goldenTreasure);
        this.Helper.Multiplayer.SendMessage(
            new CompetitionMessage { Action = "WillyCatch", Day = this.State.Day, PlayerId = this.State.PlayerId, FishQualifiedItemId = fish.QualifiedItemId, FishCount = WillyCompetitionPolicy.ChallengeBaitFishCount, TreasureCaught = treasureCaught, GoldenTreasure = goldenTreasure },
            MessageType, modIDs: new[] { this.Manifest.UniqueID }
        );
    }

    /// <summary>
    /// Shows the catch only when the message, LocalState and today all agree on the day, the
    /// competition is running and an item ID is present.
    /// </summary>
    private void ShowLocalWillyCatch(CompetitionMessage message) {
        if (message.Day != Game1.Date.TotalDays
            || this.LocalState.Day != message.Day
            || this.LocalState.Phase is not PhaseActive and not PhaseEnding
            || string.IsNullOrWhiteSpace(message.FishQualifiedItemId)) {
            return;
        }

        WillyFishingManager.ShowCompetitionCatch(
            Game1.getCharacterFromName("Willy")!,
            message.FishQualifiedItemId,
            message.FishCount,
            message.TreasureCaught,
            message.GoldenTreasure
        );
    }

    /// <summary>
    /// Switches Willy's presentation into competition mode while LocalState is Active or Ending,
    /// and out of it otherwise.
    /// </summary>
    private void SyncLocalWillyFishingPresentation() {
        NPC willy = Game1.getCharacterFromName("Willy")!;
        WillyFishingManager.SetCompetitionMode(willy, this.LocalState.Phase is PhaseActive or PhaseEnding);
    }

    /// <summary>
    /// Picks one of six treasure stacks with equal odds. Random.Next has an exclusive upper bound,
    /// so Next(2, 7) yields 2 to 6.
    /// </summary>
    private static Item CreateWillyTreasure() {
        return Game1.random.Next(6) switch {
            0 => ItemRegistry.Create("(O)382", Game1.random.Next(2, 7)),
            1 => ItemRegistry.Create("(O)378", Game1.random.Next(2, 7)),
            2 => ItemRegistry.Create("(O)535", Game1.random.Next(1, 4)),
            3 => ItemRegistry.Create("(O)60", Game1.random.Next(1, 3)),
            4 => ItemRegistry.Create("(O)62", Game1.random.Next(1, 3)),
            _ => ItemRegistry.Create("(O)ChallengeBait", Game1.random.Next(2, 5))
        };
    }

    /// <summary>
    /// Rescores, decides the winner, and values both escrows before anything is cleared. Willy is
    /// sent back toward the shop in either outcome.
    /// </summary>
    private void SettleCompetition() {
        this.RefreshPlayerScore();
        bool playerWon = WillyCompetitionPolicy.PlayerWins(this.State.PlayerScore, this.State.WillyScore);
        long catchValue = this.GetCompetitionCatchValue(this.State);
        this.SettlementReady = false;
        this.RestoreWilly(returnToShopAfterCompetition: true);
        // On a loss, TotalRewardValue is the whole escrow value, reported as Willy's take. The
        // text is built before the escrows are removed, then the state is reset to empty and
        // saved.
        if (!playerWon) {
            this.State.TotalRewardValue = catchValue;
            this.BroadcastCompetitionResult(false);
            string loseText = GetResultText(this.State, false);
            this.ClearEscrows(this.State, removeInventories: true);
            PendingDiscardItems.Clear();
            this.SettlementDispatched = false;
            this.SendToParticipant("Lose", loseText);
            this.State = new CompetitionState();
            this.SaveState();
            this.BroadcastState();
            return;
        }

        // Never clear escrow when a prize exists. A disconnected player's
        // backpack may be full; the prize and catch both wait safely.
        this.State.Phase = PhaseWonPending;
        // Prize and total are stored so that a restart in WonPending resumes with the same
        // figures. In the validated case, scores 22037 and 19402 give a 41439 prize, and with
        // 72500 of catch the total is 113939.
        this.State.GoldPrize = WillyCompetitionPolicy.GetWinnerGoldPrize(this.State.PlayerScore, this.State.WillyScore);
        this.State.TotalRewardValue = WillyCompetitionPolicy.GetTotalRewardValue(this.State.GoldPrize, catchValue);
        this.State.GoldAwarded = false;
        this.SettlementDispatched = false;
        this.SaveState();
        this.BroadcastState();
        this.BroadcastCompetitionResult(true);
        this.TryDispatchPendingWin();
    }

    /// <summary>
    /// Each item's price times its stack is computed in long, floored at 0, and accumulated through
    /// the policy's total function. Null entries are skipped.
    /// </summary>
    private long GetCompetitionCatchValue(CompetitionState state) {
        long value = 0;
        foreach (Item item in this.GetPlayerEscrow(state).Concat(this.GetWillyEscrow(state)).Where(item => item is not null)) {
            long itemValue = (long)Math.Max(0, item.sellToStorePrice(state.PlayerId)) * Math.Max(0, item.Stack);
            value = WillyCompetitionPolicy.GetTotalRewardValue(value, itemValue);
        }
        return value;
    }

    /// <summary>
    /// The result text is shown on the host and broadcast so every player sees who won.
    /// </summary>
    private void BroadcastCompetitionResult(bool playerWon) {
        string text = GetResultText(this.State, playerWon);
        ShowCompetitionAnnouncement(text);
        this.Helper.Multiplayer.SendMessage(
            new CompetitionMessage { Action = "CompetitionResult", Day = this.State.Day, PlayerId = this.State.PlayerId, Text = text },
            MessageType, modIDs: new[] { this.Manifest.UniqueID }
        );
    }

    /// <summary>
    /// Sends SettleWin only while WonPending, once per dispatch flag, and only while the winner is
    /// online. A zero prize or total is recomputed and persisted first.
    /// </summary>
    private void TryDispatchPendingWin() {
        if (this.State.Phase != PhaseWonPending
            || this.SettlementDispatched
            || !Game1.getOnlineFarmers().Any(player => player.UniqueMultiplayerID == this.State.PlayerId)) {
            return;
        }

        bool migrated = false;
        if (this.State.GoldPrize <= 0) {
            this.State.GoldPrize = WillyCompetitionPolicy.GetWinnerGoldPrize(this.State.PlayerScore, this.State.WillyScore);
            migrated = true;
        }
        if (this.State.TotalRewardValue <= 0) {
            this.State.TotalRewardValue = WillyCompetitionPolicy.GetTotalRewardValue(this.State.GoldPrize, this.GetCompetitionCatchValue(this.State));
            migrated = true;
        }
        if (migrated) {
            this.SaveState();
            this.BroadcastState();
        }

        // The flag is set before sending, so the next one-second tick doesn't send again.
        this.SettlementDispatched = true;
        this.SendToParticipant("SettleWin", GetResultText(this.State, true));
    }

    /// <summary>
    /// A loss reports Willy with the total value. A win names the player, with a pronoun from
    /// IsMale, or "Their" when the farmer can't be found.
    /// </summary>
    private static string GetResultText(CompetitionState state, bool playerWon) {
        if (!playerWon) {
            return $"Willy won Willy's Fishing Challenge. His total cash and prize value is: {state.TotalRewardValue:N0}g.";
        }

        Farmer? player = GetFarmer(state.PlayerId);
        string playerName = string.IsNullOrWhiteSpace(player?.Name) ? "The competitor" : player.Name;
        string pronoun = player is null ? "Their" : player.IsMale ? "His" : "Her";
        return $"{playerName} won Willy's Fishing Challenge. {pronoun} total cash and prize value is: {state.TotalRewardValue:N0}g.";
    }

    /// <summary>
    /// Host only, in WonPending. GoldAwarded makes repeat calls return true without paying twice.
    /// Money goes to the winner's individual wallet.
    /// </summary>
    private bool TryAwardWinnerGold() {
        if (!Context.IsMainPlayer || this.State.Phase != PhaseWonPending) {
            return false;
        }
        if (this.State.GoldAwarded) {
            return true;
        }

        Farmer? player = GetFarmer(this.State.PlayerId);
        if (player is null) {
            return false;
        }

        if (this.State.GoldPrize <= 0) {
            this.State.GoldPrize = WillyCompetitionPolicy.GetWinnerGoldPrize(this.State.PlayerScore, this.State.WillyScore);
        }

        Game1.player.team.AddIndividualMoney(player, this.State.GoldPrize);
        this.State.GoldAwarded = true;
        return true;
    }

    /// <summary>
    /// Runs once, on the winner's machine. The state is cloned so later Sync messages can't change
    /// the escrow keys mid-claim. The player's own catch goes back to the backpack before the first
    /// page opens.
    /// </summary>
    private void BeginLocalWinSettlement(string resultText) {
        if (this.ActiveWinSettlementState is not null
            || Game1.player.UniqueMultiplayerID != this.LocalState.PlayerId
            || this.LocalState.Phase != PhaseWonPending) {
            return;
        }

        this.ActiveWinSettlementState = this.LocalState.Clone();
        this.ActiveWinSettlementResultText = resultText;
        this.RestorePlayerCatchToBackpack(this.ActiveWinSettlementState);
        this.OpenWinSettlementMenu();
    }

    /// <summary>
    /// Pulls items off the front of the player's escrow into the backpack. Whatever doesn't fit
    /// goes into Willy's escrow to be claimed on a page. The addItemToInventory prefix doesn't
    /// divert these because the phase is WonPending.
    /// </summary>
    private void RestorePlayerCatchToBackpack(CompetitionState state) {
        IList<Item> playerEscrow = this.GetPlayerEscrow(state);
        IList<Item> willyEscrow = this.GetWillyEscrow(state);
        while (playerEscrow.Count > 0) {
            Item item = playerEscrow[0];
            playerEscrow.RemoveAt(0);
            if (item is null) {
                continue;
            }
            Item? overflow = Game1.player.addItemToInventory(item);
            if (overflow is not null) {
                willyEscrow.Add(overflow);
            }
        }
    }

    /// <summary>
    /// Sorts Willy's escrow and removes null or empty entries. If nothing is left the settlement
    /// completes; otherwise the first page of up to SettlementPageSize items opens as an essential
    /// menu.
    /// </summary>
    private void OpenWinSettlementMenu() {
        if (this.ActiveWinSettlementState is not { } state) {
            return;
        }

        IList<Item> inventory = this.GetWillyEscrow(state);
        ItemGrabMenu.organizeItemsInList(inventory);
        for (int i = inventory.Count - 1; i >= 0; i--) {
            if (inventory[i] is null || inventory[i].Stack <= 0) {
                inventory.RemoveAt(i);
            }
        }

        if (inventory.Count == 0) {
            this.CompleteLocalWinSettlement();
            return;
        }

        // The page holds the same item instances as the escrow, so grabbing one and the
        // escrow-removal callback refer to the same object.
        List<Item> pageItems = inventory.Take(WillyCompetitionPolicy.SettlementPageSize).ToList();
        this.WinSettlementCatchItems.UnionWith(pageItems);
        ItemGrabMenu menu = new WinSettlementItemGrabMenu(
            pageItems,
            this.GrabWinSettlementItem,
            this.WinSettlementContext,
            item => this.GetWillyEscrow(state).Any(candidate => candidate == item)
        );
        menu.setEssential(true);
        this.ActiveWinSettlementMenu = menu;
        Game1.activeClickableMenu = menu;
        Game1.addHUDMessage(new HUDMessage("Your catch is back in your inventory. Move Willy's catch and any overflow into it, or trash what you don't want.", HUDMessage.newQuest_type));
        Game1.playSound("bigSelect");
    }

    /// <summary>
    /// Records the item as a settlement item. It is removed from escrow only if the backpack could
    /// accept it, so a refused grab stays claimable.
    /// </summary>
    private void GrabWinSettlementItem(Item? item, Farmer player) {
        if (this.ActiveWinSettlementState is not { } state || player.UniqueMultiplayerID != state.PlayerId) {
            return;
        }

        this.WinSettlementCatchItems.Add(item!);
        if (!player.couldInventoryAcceptThisItem(item)) {
            return;
        }

        this.GetWillyEscrow(state).Remove(item!);
    }

    /// <summary>
    /// Called each second. When escrow is empty and nothing is held, it closes the page and
    /// completes. When the page is emptied but escrow remains, it opens the next page. When the
    /// page was closed some other way, it reopens once no menu or dialogue is up.
    /// </summary>
    private void UpdateLocalWinSettlement() {
        if (this.ActiveWinSettlementMenu is not { } menu || this.ActiveWinSettlementState is not { } state) {
            return;
        }

        bool hasEscrowedItems = this.GetWillyEscrow(state).Any(item => item is not null && item.Stack > 0);
        if (!hasEscrowedItems && menu.heldItem is null) {
            menu.setEssential(false);
            if (Game1.activeClickableMenu == menu) {
                menu.exitThisMenu(playSound: true);
            }
            this.CompleteLocalWinSettlement();
            return;
        }

        if (hasEscrowedItems && menu.areAllItemsTaken() && menu.heldItem is null) {
            // A full backpack leaves some prize/catch items deliberately in
            // Willy's escrow. Replace the page and let the player clear room
            // for the next items.
            menu.setEssential(false);
            if (Game1.activeClickableMenu == menu) {
                // Close the previous page silently.
                menu.exitThisMenu(playSound: false);
            }
            this.ActiveWinSettlementMenu = null;
            this.OpenWinSettlementMenu();
        }
        else if (Game1.activeClickableMenu != menu && Game1.activeClickableMenu is null && !Game1.dialogueUp) {
            // The settlement page was closed. Reopen it as soon as nothing
            // else is on screen.
            this.ActiveWinSettlementMenu = null;
            this.OpenWinSettlementMenu();
        }
    }

    /// <summary>
    /// Local settlement is reset before sending Settled. On the host, sending runs the clear
    /// synchronously, and that clear calls this reset again.
    /// </summary>
    private void CompleteLocalWinSettlement() {
        if (this.ActiveWinSettlementState is not { } state) {
            return;
        }

        string resultText = this.ActiveWinSettlementResultText ?? GetResultText(state, true);
        this.ResetLocalWinSettlement();
        this.SendSettled(state);
        Game1.drawObjectDialogue(resultText);
    }

    /// <summary>
    /// Reports the finished claim. The host handles it in place; a client sends it.
    /// </summary>
    private void SendSettled(CompetitionState state) {
        CompetitionMessage message = new() {
            Action = "Settled",
            Day = state.Day,
            PlayerId = state.PlayerId
        };
        if (Context.IsMainPlayer) {
            this.HandleHostMessage(message, state.PlayerId);
        }
        else {
            this.SendHost(message);
        }
    }

    /// <summary>
    /// The menu is made non-essential before the reference is dropped so it can be closed normally.
    /// </summary>
    private void ResetLocalWinSettlement() {
        if (this.ActiveWinSettlementMenu is not null) {
            this.ActiveWinSettlementMenu.setEssential(false);
        }
        this.ActiveWinSettlementMenu = null;
        this.ActiveWinSettlementState = null;
        this.ActiveWinSettlementResultText = null;
        this.WinSettlementCatchItems.Clear();
    }

    /// <summary>
    /// Diverts a local participant's item to escrow during a running competition today. That
    /// happens only inside the catch-capture window or while the fishing chest menu is open.
    /// Returning true tells the prefix the item was taken.
    /// </summary>
    private bool TryEscrowItem(Farmer farmer, Item? item) {
        CompetitionState state = Context.IsMainPlayer ? this.State : this.LocalState;
        if (item is null || state.Phase is not PhaseActive and not PhaseEnding || state.Day != Game1.Date.TotalDays || farmer.UniqueMultiplayerID != state.PlayerId || !farmer.IsLocalPlayer) {
            return false;
        }

        // Only a capture started for this same farmer counts, so another farmer's catch in the
        // same window isn't taken.
        bool duringCatchCapture = CaptureDepth > 0 && CaptureFarmerId == farmer.UniqueMultiplayerID;
        ItemGrabMenu? menu = Game1.activeClickableMenu as ItemGrabMenu;
        bool fishMenu = menu is not null && menu.source == ItemGrabMenu.source_fishingChest && menu.context is FishingRod;
        if (!duringCatchCapture && !fishMenu) {
            return false;
        }

        this.AddPlayerEscrowItem(farmer, state, item);
        return true;
    }

    /// <summary>
    /// When the backpack can't accept a captured catch, the add is refused and the item is parked
    /// as pending.
    /// </summary>
    private bool ShouldOfferDiscard(Farmer farmer, Item? item) {
        CompetitionState state = Context.IsMainPlayer ? this.State : this.LocalState;
        if (item is null || state.Phase is not PhaseActive and not PhaseEnding || state.Day != Game1.Date.TotalDays || farmer.UniqueMultiplayerID != state.PlayerId || !farmer.IsLocalPlayer) {
            return false;
        }

        bool duringCatchCapture = CaptureDepth > 0 && CaptureFarmerId == farmer.UniqueMultiplayerID;
        if ((!duringCatchCapture && !IsCompetitionFishingMenu(Game1.activeClickableMenu as ItemGrabMenu)) || farmer.couldInventoryAcceptThisItem(item)) {
            return false;
        }

        // A full backpack is the intended trash path. Refuse the backpack add
        // and let the player keep or trash the item from the fishing menu.
        PendingDiscardItems.Add(item);
        return true;
    }

    /// <summary>
    /// The item leaves the pending set and enters escrow. The host rescores and syncs at once; a
    /// client sends a CatchNotice with the value for the host to check.
    /// </summary>
    private void AddPlayerEscrowItem(Farmer farmer, CompetitionState state, Item item) {
        PendingDiscardItems.Remove(item);
        this.GetPlayerEscrow(state).Add(item);
        int value = Math.Max(0, item.sellToStorePrice(farmer.UniqueMultiplayerID) * item.Stack);
        if (Context.IsMainPlayer) {
            this.RefreshPlayerScore();
            this.SaveState();
            this.BroadcastState();
        } else {
            // Never make an unvalidated client mutation authoritative.
            this.SendHost(new CompetitionMessage {
                Action = "CatchNotice",
                Day = state.Day,
                PlayerId = farmer.UniqueMultiplayerID,
                Value = value
            });
        }
    }

    /// <summary>
    /// Acts only when the held item is pending in the competition fishing menu. A left click on the
    /// trash can trashes it; a click on a backpack slot, or a left click outside the menu, banks it
    /// to escrow. Returning true skips the menu's own click logic.
    /// </summary>
    private bool HandlePendingMenuItem(ItemGrabMenu menu, int x, int y, bool rightClick) {
        Item? held = menu.heldItem;
        if (held is null || !PendingDiscardItems.Contains(held) || !IsCompetitionFishingMenu(menu)) {
            return false;
        }

        if (!rightClick && menu.trashCan?.containsPoint(x, y) == true) {
            this.HandleCompetitionTrash(held);
            menu.heldItem = null;
            return true;
        }

        bool inBackpack = menu.inventory.getInventoryPositionOfClick(x, y) >= 0;
        if (inBackpack || (!rightClick && !menu.isWithinBounds(x, y))) {
            CompetitionState state = Context.IsMainPlayer ? this.State : this.LocalState;
            this.AddPlayerEscrowItem(Game1.player, state, held);
            menu.heldItem = null;
            Game1.playSound("coin");
            return true;
        }
        return false;
    }

    /// <summary>
    /// First handles discards from the win settlement menu, which leave Willy's escrow for good.
    /// Otherwise it trashes a pending catch, and RecoverDiscardedCatch may bank it anyway;
    /// validation expects trash level 2 to recover and level 3 not to. Returning true skips the
    /// game's trash handling.
    /// </summary>
    private bool HandleCompetitionTrash(Item? item) {
        if (item is not null && this.IsWinSettlementMenu(Game1.activeClickableMenu as ItemGrabMenu) && this.WinSettlementCatchItems.Remove(item)) {
            // Trashing a settlement item is an intentional discard.
            if (this.ActiveWinSettlementState is { } state) {
                this.GetWillyEscrow(state).Remove(item);
            }
            Game1.playSound("trashcan");
            return true;
        }

        if (item is null || !this.IsCompetitionFishingMenu(Game1.activeClickableMenu as ItemGrabMenu) || !PendingDiscardItems.Remove(item)) {
            return false;
        }

        if (WillyCompetitionPolicy.RecoverDiscardedCatch(Game1.player.trashCanLevel)) {
            CompetitionState state = Context.IsMainPlayer ? this.State : this.LocalState;
            this.AddPlayerEscrowItem(Game1.player, state, item);
        }
        Game1.playSound("trashcan");
        return true;
    }

    /// <summary>
    /// Identifies the settlement menu by its sentinel context, and only for the local winner.
    /// </summary>
    private bool IsWinSettlementMenu(ItemGrabMenu? menu) {
        return menu is not null
            && ReferenceEquals(menu.context, this.WinSettlementContext)
            && this.ActiveWinSettlementState is not null
            && Game1.player.UniqueMultiplayerID == this.ActiveWinSettlementState.PlayerId;
    }

    /// <summary>
    /// A fishing chest opened by a FishingRod, belonging to the local participant during today's
    /// running competition.
    /// </summary>
    private bool IsCompetitionFishingMenu(ItemGrabMenu? menu) {
        CompetitionState state = Context.IsMainPlayer ? this.State : this.LocalState;
        bool fishMenu = menu is not null && menu.source == ItemGrabMenu.source_fishingChest && menu.context is FishingRod;
        return fishMenu
            && state.Phase is PhaseActive or PhaseEnding
            && state.Day == Game1.Date.TotalDays
            && Game1.player.UniqueMultiplayerID == state.PlayerId;
    }

    /// <summary>
    /// Runs on the participant's machine. It banks the held item and every item in an open fishing
    /// chest, which are accepted because that menu is still open, then empties and closes the menu.
    /// </summary>
    private void PrepareLocalSettlement() {
        if (Game1.player.UniqueMultiplayerID != this.LocalState.PlayerId) {
            return;
        }

        if (Game1.activeClickableMenu is ItemGrabMenu menu && menu.source == ItemGrabMenu.source_fishingChest && menu.context is FishingRod) {
            if (menu.heldItem is { } heldItem) {
                this.TryEscrowItem(Game1.player, heldItem);
                menu.heldItem = null;
            }

            foreach (Item item in menu.ItemsToGrabMenu.actualInventory.Where(item => item is not null).ToArray()) {
                this.TryEscrowItem(Game1.player, item);
            }
            menu.ItemsToGrabMenu.actualInventory.Clear();
            menu.setEssential(false);
            Game1.activeClickableMenu = null;
        }
        StopLocalFishing();
    }

    /// <summary>
    /// Ends an active cast without using up bait or tackle and closes a bobber minigame, so no
    /// catch lands after the sweep.
    /// </summary>
    private static void StopLocalFishing() {
        if (Game1.player.CurrentTool is FishingRod rod) {
            if (rod.inUse()) {
                rod.doneFishing(Game1.player, consumeBaitAndTackle: false);
            }
        }
        if (Game1.activeClickableMenu is BobberBar) {
            Game1.activeClickableMenu = null;
        }
        Game1.player.completelyStopAnimatingOrDoingAction();
    }

    /// <summary>
    /// Reports that the sweep is done. The host handles it in place; a client sends it.
    /// </summary>
    private void SendSettlementReady() {
        CompetitionMessage message = new() {
            Action = "ReadyToSettle",
            Day = this.LocalState.Day,
            PlayerId = Game1.player.UniqueMultiplayerID
        };
        if (Context.IsMainPlayer) {
            this.HandleHostMessage(message, Game1.player.UniqueMultiplayerID);
        }
        else {
            this.SendHost(message);
        }
    }

    /// <summary>
    /// Works only on the host with a world loaded. With no argument it reports status.
    /// </summary>
    private void OnCommand(string command, string[] args) {
        if (!Context.IsWorldReady || !Context.IsMainPlayer) {
            this.Monitor.Log("Load a save as the host before using tf_willy_competition.", LogLevel.Warn);
            return;
        }

        string action = args.FirstOrDefault()?.ToLowerInvariant() ?? "status";
        if (action == "status") {
            this.Monitor.Log(
                string.IsNullOrEmpty(this.State.Phase)
                    ? "No Willy fishing competition is scheduled."
                    : $"Willy competition: phase={this.State.Phase}, player={GetPlayerStatusLabel(this.State.PlayerId)}, day={this.State.Day}, player={this.State.PlayerScore}g, Willy={this.State.WillyScore}g, prize={this.State.GoldPrize}g, prize-awarded={this.State.GoldAwarded}.",
                LogLevel.Info
            );
            this.Monitor.Log(GetMissedOpportunityStatus(), LogLevel.Info);
            return;
        }

        if (action == "misses") {
            this.SetMissedOpportunityCount(args);
            return;
        }

        if (action == "cancel") {
            if (string.IsNullOrEmpty(this.State.Phase)) {
                this.Monitor.Log("No Willy fishing competition is scheduled.", LogLevel.Info);
            } else {
                this.ClearCompetition(clearEscrow: true, restoreWilly: true);
                this.Monitor.Log("Canceled the Willy fishing competition and cleared its escrow.", LogLevel.Info);
            }
            return;
        }

        if (action is not ("invite" or "start")) {
            this.Monitor.Log("Usage: tf_willy_competition status | misses <player ID> <0-2> | invite [player ID] | start [player ID] | cancel", LogLevel.Info);
            return;
        }

        // With no ID the host targets itself. An ID that doesn't parse or isn't online gives null
        // and the warning.
        Farmer? player = args.Length < 2
            ? Game1.player
            : long.TryParse(args[1], out long id)
                ? Game1.getOnlineFarmers().FirstOrDefault(candidate => candidate.UniqueMultiplayerID == id)
                : null;
        if (player is null || !IsEligiblePlayer(player)) {
            this.Monitor.Log("That player is not currently online and eligible.", LogLevel.Warn);
            return;
        }

        // Any current competition is cleared with its escrow before being replaced.
        if (!string.IsNullOrEmpty(this.State.Phase)) {
            this.ClearCompetition(clearEscrow: true, restoreWilly: true);
        }
        this.State = new CompetitionState {
            Phase = PhaseSelected,
            Day = Game1.Date.TotalDays,
            PlayerId = player.UniqueMultiplayerID
        };
        // "start" skips the offer and waiting. StartCompetition can cancel when no spot is found,
        // so the phase is checked before logging.
        if (action == "start") {
            this.StartCompetition();
            if (this.State.Phase == PhaseActive) {
                this.Monitor.Log($"Started Willy's fishing challenge against {player.Name} immediately.", LogLevel.Info);
            }
        }
        else {
            this.SaveState();
            this.BroadcastState();
            this.Monitor.Log($"Willy will invite {player.Name} when that player next exits their farmhouse or cabin today.", LogLevel.Info);
        }
    }

    /// <summary>
    /// Needs exactly an ID and a count from 0 to the maximum. A count of 0 removes the entry
    /// instead of storing zero.
    /// </summary>
    private void SetMissedOpportunityCount(string[] args) {
        if (args.Length != 3 || !long.TryParse(args[1], out long playerId) || !int.TryParse(args[2], out int count) || count is < 0 or > WillyCompetitionPolicy.MaxMissedOpportunitiesPerMonth) {
            this.Monitor.Log("Usage: tf_willy_competition misses <player ID> <0-2>", LogLevel.Info);
            return;
        }

        Farmer? player = GetFarmer(playerId);
        if (player is null || !IsEligiblePlayer(player) || string.IsNullOrWhiteSpace(player.Name)) {
            this.Monitor.Log("That player ID does not belong to a claimed farmer in this save.", LogLevel.Warn);
            return;
        }

        Dictionary<long, int> counts = ReadMissedOpportunitiesThisMonth();
        if (count == 0) {
            counts.Remove(playerId);
        } else {
            counts[playerId] = count;
        }
        WriteMissedOpportunitiesThisMonth(counts);
        this.Monitor.Log($"Set {player.Name}'s Willy competition misses to {count}/{WillyCompetitionPolicy.MaxMissedOpportunitiesPerMonth} for {Game1.currentSeason} Year {Game1.year}.", LogLevel.Info);
    }

    /// <summary>
    /// Sums store price times stack over the player's escrow, each term floored at 0. It returns
    /// true only when the total changed, and a player ID of 0 means no competition.
    /// </summary>
    private bool RefreshPlayerScore() {
        if (this.State.PlayerId == 0) {
            return false;
        }

        int playerScore = this.GetPlayerEscrow(this.State)
            .Where(item => item is not null)
            .Sum(item => Math.Max(0, item.sellToStorePrice(this.State.PlayerId) * item.Stack));
        if (playerScore == this.State.PlayerScore) {
            return false;
        }

        this.State.PlayerScore = playerScore;
        return true;
    }

    /// <summary>
    /// Sends a yes or no answer. The host participant skips the network and handles it directly.
    /// </summary>
    private void SendResponse(string action, bool accepted) {
        CompetitionState state = Context.IsMainPlayer ? this.State : this.LocalState;
        CompetitionMessage message = new() {
            Action = action,
            Day = state.Day,
            PlayerId = Game1.player.UniqueMultiplayerID,
            Accepted = accepted
        };
        if (Context.IsMainPlayer) {
            this.HandleHostMessage(message, Game1.player.UniqueMultiplayerID);
        }
        else {
            this.SendHost(message);
        }
    }

    /// <summary>
    /// Sends LocalState along with the action; the host uses only the action and IDs.
    /// </summary>
    private void SendHost(string action) {
        this.SendHost(new CompetitionMessage {
            Action = action,
            Day = Game1.Date.TotalDays,
            PlayerId = Game1.player.UniqueMultiplayerID,
            State = this.LocalState
        });
    }

    private void SendHost(CompetitionMessage message) {
        this.Helper.Multiplayer.SendMessage(message, MessageType, modIDs: new[] { this.Manifest.UniqueID }, playerIDs: new[] { Game1.MasterPlayer.UniqueMultiplayerID });
    }

    /// <summary>
    /// When the host is the participant, the message goes straight to the client handler, since the
    /// host can't message itself.
    /// </summary>
    private void SendToParticipant(string action, string? text = null) {
        CompetitionMessage message = new() {
            Action = action,
            Day = this.State.Day,
            PlayerId = this.State.PlayerId,
            State = this.State.Clone(),
            Text = text
        };

        if (Game1.player.UniqueMultiplayerID == this.State.PlayerId) {
            this.HandleClientMessage(message);
        }
        else {
            this.Helper.Multiplayer.SendMessage(message, MessageType, modIDs: new[] { this.Manifest.UniqueID }, playerIDs: new[] { this.State.PlayerId });
        }
    }

    /// <summary>
    /// Also refreshes LocalState, so the host's HUD and patches read the same copy the peers
    /// receive.
    /// </summary>
    private void BroadcastState() {
        this.LocalState = this.State.Clone();
        this.Helper.Multiplayer.SendMessage(new CompetitionMessage { Action = "Sync", Day = this.State.Day, PlayerId = this.State.PlayerId, State = this.State.Clone() }, MessageType, modIDs: new[] { this.Manifest.UniqueID });
    }

    private void SendState(long playerId) {
        this.Helper.Multiplayer.SendMessage(new CompetitionMessage { Action = "Sync", Day = this.State.Day, PlayerId = this.State.PlayerId, State = this.State.Clone() }, MessageType, modIDs: new[] { this.Manifest.UniqueID }, playerIDs: new[] { playerId });
    }

    /// <summary>
    /// Does nothing without a loaded world. LocalState is updated even when the key is removed.
    /// </summary>
    private void SaveState() {
        if (!Context.IsWorldReady) {
            return;
        }

        if (string.IsNullOrEmpty(this.State.Phase)) {
            Game1.MasterPlayer.modData.Remove(StateKey);
        }
        else {
            Game1.MasterPlayer.modData[StateKey] = JsonSerializer.Serialize(this.State);
        }
        this.LocalState = this.State.Clone();
    }

    /// <summary>
    /// A missing key or unreadable JSON gives an empty state, so a bad save entry behaves as no
    /// competition.
    /// </summary>
    private static CompetitionState ReadSavedState() {
        if (!Context.IsWorldReady || !Game1.MasterPlayer.modData.TryGetValue(StateKey, out string? json)) {
            return new CompetitionState();
        }

        try {
            return JsonSerializer.Deserialize<CompetitionState>(json) ?? new CompetitionState();
        }
        catch {
            return new CompetitionState();
        }
    }

    /// <summary>
    /// Today's state is kept as is, except that a WonPending win puts Willy back. An older
    /// WonPending is left for the win flow. An older running competition is settled, and any other
    /// older state is cleared, counting a miss if the policy says so.
    /// </summary>
    private void ReconcileLoadedState() {
        if (this.State.Day == Game1.Date.TotalDays) {
            // A won prize survives restart. Restore Willy without canceling it.
            if (this.State.Phase == PhaseWonPending) {
                this.RestoreWilly(returnToShopAfterCompetition: true);
            }
            return;
        }

        if (this.State.Phase == PhaseWonPending) {
            return;
        }

        if (this.State.Phase is PhaseActive or PhaseEnding) {
            this.SettleCompetition();
        }
        else {
            if (ShouldRecordMissedOpportunity(this.State)) {
                RecordMissedOpportunity(this.State.PlayerId);
            }
            this.ClearCompetition(clearEscrow: true, restoreWilly: true);
        }
    }

    /// <summary>
    /// Missing an offer counts only when it was seen in Selected, or when the player had reached
    /// Waiting.
    /// </summary>
    private static bool ShouldRecordMissedOpportunity(CompetitionState state) {
        return WillyCompetitionPolicy.ShouldCountMissedOpportunity(
            state.Phase == PhaseSelected && state.OfferShown,
            state.Phase == PhaseWaiting
        );
    }

    /// <summary>
    /// The previous state is captured before being replaced. Willy is restored only if he was
    /// moved, and escrow is removed only if a player was set. Local settlement resets only when the
    /// host itself was the participant.
    /// </summary>
    private void ClearCompetition(bool clearEscrow, bool restoreWilly) {
        CompetitionState previous = this.State;
        if (restoreWilly && !string.IsNullOrEmpty(previous.LocationName)) {
            this.RestoreWilly(returnToShopAfterCompetition: false);
        }
        if (clearEscrow && previous.PlayerId != 0) {
            this.ClearEscrows(previous, removeInventories: true);
        }

        this.State = new CompetitionState();
        this.SettlementDispatched = false;
        PendingDiscardItems.Clear();
        if (previous.PlayerId == Game1.player.UniqueMultiplayerID) {
            this.ResetLocalWinSettlement();
        }
        this.SaveState();
        this.BroadcastState();
    }

    /// <summary>
    /// Any end-of-route animation is finished first, ignoring errors, and his schedule is switched
    /// off so he stays put. He is then warped and turned. With startFishing he plays the
    /// "dick_fish" route behaviour in competition mode.
    /// </summary>
    private void PlaceWilly(GameLocation location, Point tile, int facingDirection, bool startFishing) {
        NPC? willy = Game1.getCharacterFromName("Willy");
        if (willy is null) {
            return;
        }

        try {
            FinishRouteBehavior.Invoke(willy, Array.Empty<object>());
        }
        catch {
            // Willy may not be in an end-of-route animation.
        }
        willy.ignoreScheduleToday = true;
        willy.followSchedule = false;
        StopWillyMovement(willy);
        Game1.warpCharacter(willy, location, new Vector2(tile.X, tile.Y));
        willy.faceDirection(facingDirection);
        if (startFishing) {
            // The behaviour name and animating flag are set before startRouteBehavior is invoked
            // so the invoked method sees them.
            willy.endOfRouteBehaviorName.Value = "dick_fish";
            willy.doingEndOfRouteAnimation.Value = true;
            StartRouteBehavior.Invoke(willy, new object[] { "dick_fish" });
            WillyFishingManager.SetCompetitionMode(willy, enabled: true);
        }
        else {
            WillyFishingManager.SetCompetitionMode(willy, enabled: false);
        }
    }

    /// <summary>
    /// Host only, while Waiting. If Willy has drifted, left the location's character list or
    /// changed location, he is placed again; otherwise he is just held still and turned.
    /// </summary>
    private void EnsureWaitingWillyPlacement() {
        if (!Context.IsMainPlayer || this.State.Phase != PhaseWaiting || string.IsNullOrEmpty(this.State.LocationName)) {
            return;
        }

        // Falls back to any farmer's current location with that unique name when a name lookup
        // finds nothing.
        GameLocation? location = Game1.getLocationFromName(this.State.LocationName)
            ?? Game1.getAllFarmers().Select(player => player.currentLocation).FirstOrDefault(candidate => candidate?.NameOrUniqueName == this.State.LocationName);
        NPC? willy = Game1.getCharacterFromName("Willy");
        if (location is null || willy is null) {
            return;
        }

        Point expectedTile = new(this.State.WillyX, this.State.WillyY);
        if (willy.currentLocation != location || willy.TilePoint != expectedTile || !location.characters.Contains(willy)) {
            this.PlaceWilly(location, expectedTile, 2, false);
            return;
        }

        willy.ignoreScheduleToday = true;
        willy.followSchedule = false;
        StopWillyMovement(willy);
        willy.faceDirection(WillyCounterFacingDirection);
    }

    /// <summary>
    /// Clears both controllers and queued paths and halts him, so no pending route moves him
    /// afterwards.
    /// </summary>
    private static void StopWillyMovement(NPC willy) {
        willy.controller = null;
        willy.temporaryController = null;
        willy.queuedSchedulePaths.Clear();
        willy.Halt();
    }

    /// <summary>
    /// Leaves competition mode, releases the pose and reloads today's schedule. After a competition
    /// it first tries a walked route back to the shop, falling back to warping him to his current
    /// schedule stop.
    /// </summary>
    private void RestoreWilly(bool returnToShopAfterCompetition = false) {
        NPC? willy = Game1.getCharacterFromName("Willy");
        if (willy is null) {
            return;
        }

        WillyFishingManager.SetCompetitionMode(willy, enabled: false);
        try {
            // Release the competition fishing pose before handing Willy back
            // to his schedule.
            FinishRouteBehavior.Invoke(willy, Array.Empty<object>());
        }
        catch (Exception exception) {
            this.Monitor.Log($"Couldn't finish Willy's competition fishing pose: {exception.GetBaseException().Message}", LogLevel.Warn);
        }

        willy.ignoreScheduleToday = false;
        willy.followSchedule = true;
        willy.TryLoadSchedule();

        if (returnToShopAfterCompetition && this.TrySendWillyBackToShop(willy)) {
            return;
        }

        this.RestoreWillyToCurrentSchedule(willy);
    }

    /// <summary>
    /// Needs the Beach, the Fish Shop and dry ground near the competition tile from which the shop
    /// door is reachable; otherwise it returns false so the caller warps him.
    /// </summary>
    private bool TrySendWillyBackToShop(NPC willy) {
        GameLocation? beach = Game1.getLocationFromName("Beach");
        GameLocation? fishShop = Game1.getLocationFromName(WillyShopLocationName);
        if (beach is null || fishShop is null || !TryFindWillyReturnGround(beach, new Point(this.State.WillyX, this.State.WillyY), willy, out Point ground)) {
            this.Monitor.Log("Couldn't find Willy a dry route back to the Fish Shop after the competition.", LogLevel.Warn);
            return false;
        }

        int finalStopTime = 0;
        SchedulePathDescription? originalSchedule = null;
        if (willy.Schedule is not null && willy.Schedule.Count > 0) {
            // The final stop is the schedule entry with the highest time.
            KeyValuePair<int, SchedulePathDescription> finalStop = willy.Schedule.OrderByDescending(pair => pair.Key).First();
            finalStopTime = finalStop.Key;
            originalSchedule = finalStop.Value;
        }

        // Once his last scheduled stop has begun, route straight there.
        // Otherwise return him to the shop counter and queue that stop.
        bool routeToFinalStop = originalSchedule is not null && finalStopTime <= Game1.timeOfDay;
        string routeTargetName = routeToFinalStop ? originalSchedule!.targetLocationName : WillyShopLocationName;
        Point routeTargetTile = routeToFinalStop ? originalSchedule!.targetTile : WillyCounterTile;
        int finalFacingDirection = routeToFinalStop ? originalSchedule!.facingDirection : WillyCounterFacingDirection;

        SchedulePathDescription returnRoute;
        try {
            returnRoute = willy.pathfindToNextScheduleLocation(
                WillyReturnScheduleKey,
                beach.Name,
                ground.X,
                ground.Y,
                routeTargetName,
                routeTargetTile.X,
                routeTargetTile.Y,
                finalFacingDirection,
                routeToFinalStop ? originalSchedule!.endOfRouteBehavior : null,
                routeToFinalStop ? originalSchedule!.endOfRouteMessage : null
            );
        }
        catch (Exception exception) {
            this.Monitor.Log($"Couldn't build Willy's route back to the Fish Shop: {exception.GetBaseException().Message}", LogLevel.Warn);
            return false;
        }

        // Put him on clear ground first, then push the route.
        StopWillyMovement(willy);
        Game1.warpCharacter(willy, beach, new Vector2(ground.X, ground.Y));
        willy.faceDirection(WillyCounterFacingDirection);
        // Before the final stop begins, a second route from the counter to that stop is loaded
        // under the return key at its original time. If building it fails, his schedule stays off.
        if (!routeToFinalStop && originalSchedule is not null) {
            try {
                SchedulePathDescription upcomingReturnRoute = willy.pathfindToNextScheduleLocation(
                    WillyReturnScheduleKey,
                    WillyShopLocationName,
                    WillyCounterTile.X,
                    WillyCounterTile.Y,
                    originalSchedule.targetLocationName,
                    originalSchedule.targetTile.X,
                    originalSchedule.targetTile.Y,
                    originalSchedule.facingDirection,
                    originalSchedule.endOfRouteBehavior,
                    originalSchedule.endOfRouteMessage
                );
                upcomingReturnRoute.time = finalStopTime;
                willy.TryLoadSchedule(WillyReturnScheduleKey, new Dictionary<int, SchedulePathDescription> {
                    [finalStopTime] = upcomingReturnRoute
                });
                willy.ignoreScheduleToday = false;
                willy.followSchedule = true;
                willy.lastAttemptedSchedule = Game1.timeOfDay;
            }
            catch (Exception exception) {
                this.Monitor.Log($"Couldn't build Willy's bedtime route after the competition: {exception.GetBaseException().Message}", LogLevel.Warn);
                willy.ignoreScheduleToday = true;
                willy.followSchedule = false;
            }
        }
        else {
            // When routing straight to the final stop, or with no schedule, the schedule is
            // switched off so it doesn't override the pushed controller.
            willy.ignoreScheduleToday = true;
            willy.followSchedule = false;
        }

        // Without a walkable route, warp him straight to the destination.
        if (returnRoute.route is null || returnRoute.route.Count == 0) {
            GameLocation? destination = Game1.getLocationFromName(routeTargetName);
            if (destination is null) {
                return false;
            }

            Game1.warpCharacter(willy, destination, new Vector2(routeTargetTile.X, routeTargetTile.Y));
            willy.Halt();
            willy.faceDirection(finalFacingDirection);
            return true;
        }

        // Walks the route from the Beach. The final stop's end-of-route behaviour is attached only
        // when routing there directly.
        PathFindController controller = new(returnRoute.route, willy, beach) {
            finalFacingDirection = finalFacingDirection,
            endBehaviorFunction = routeToFinalStop ? GetRouteEndBehavior.Invoke(willy, new object?[] { returnRoute.endOfRouteBehavior, returnRoute.endOfRouteMessage }) as PathFindController.endBehavior : null
        };
        willy.controller = controller;
        return true;
    }

    /// <summary>
    /// Searches outward up to 16 tiles from the competition tile, then six tiles just south of the
    /// shop door, for dry open ground that can reach the door. A door point of zero means no warp
    /// to the shop was found.
    /// </summary>
    private static bool TryFindWillyReturnGround(GameLocation beach, Point competitionTile, NPC willy, out Point ground) {
        Point shopDoor = beach.getWarpPointTo(WillyShopLocationName);
        if (shopDoor == Point.Zero) {
            ground = Point.Zero;
            return false;
        }

        foreach ((int x, int y) in WillyCompetitionPolicy.GetNearestTileSearchOffsets(16)) {
            Point candidate = new(competitionTile.X + x, competitionTile.Y + y);
            if (IsDryOpenTile(beach, candidate) && CanWillyReachShopDoor(beach, candidate, shopDoor, willy)) {
                ground = candidate;
                return true;
            }
        }

        Point[] doorFallbacks = { new(shopDoor.X, shopDoor.Y + 2), new(shopDoor.X, shopDoor.Y + 1), new(shopDoor.X - 1, shopDoor.Y + 1), new(shopDoor.X + 1, shopDoor.Y + 1), new(shopDoor.X - 1, shopDoor.Y + 2), new(shopDoor.X + 1, shopDoor.Y + 2) };
        foreach (Point candidate in doorFallbacks) {
            if (IsDryOpenTile(beach, candidate) && CanWillyReachShopDoor(beach, candidate, shopDoor, willy)) {
                ground = candidate;
                return true;
            }
        }

        ground = Point.Zero;
        return false;
    }

    /// <summary>
    /// Path search limited to 30000 steps. Standing on the door tile counts as reachable.
    /// </summary>
    private static bool CanWillyReachShopDoor(GameLocation beach, Point start, Point shopDoor, NPC willy) {
        Stack<Point>? stack = PathFindController.findPathForNPCSchedules(start, shopDoor, beach, 30000, willy);
        return start == shopDoor || (stack is not null && stack.Count > 0);
    }

    /// <summary>
    /// On the map, not water, passable and not blocked.
    /// </summary>
    private static bool IsDryOpenTile(GameLocation location, Point tile) {
        Vector2 tileVector = new(tile.X, tile.Y);
        return location.isTileOnMap(tileVector)
            && !location.isWaterTile(tile.X, tile.Y)
            && location.isTilePassable(tileVector)
            && !location.IsTileBlockedBy(tileVector);
    }

    /// <summary>
    /// Targets the schedule stop returned by GetCurrentScheduleTime, falling back to his default
    /// map, tile and facing. Validation expects keys 1700, 600 and 900 at time 1650 to pick 900,
    /// the latest that has already started.
    /// </summary>
    private void RestoreWillyToCurrentSchedule(NPC willy) {
        string targetMap = willy.DefaultMap;
        // The default position is in pixels, so it is divided by tileSize to get a tile.
        Point targetTile = new((int)willy.DefaultPosition.X / Game1.tileSize, (int)willy.DefaultPosition.Y / Game1.tileSize);
        int facingDirection = willy.DefaultFacingDirection;
        if (willy.Schedule is not null) {
            int? scheduleTime = WillyCompetitionPolicy.GetCurrentScheduleTime(willy.Schedule.Keys, Game1.timeOfDay);
            if (scheduleTime.HasValue && willy.Schedule.TryGetValue(scheduleTime.Value, out SchedulePathDescription? schedule)) {
                targetMap = schedule.targetLocationName;
                targetTile = schedule.targetTile;
                facingDirection = schedule.facingDirection;
            }
        }

        GameLocation? targetLocation = Game1.getLocationFromName(targetMap);
        if (targetLocation is null) {
            this.Monitor.Log($"Couldn't restore Willy after the fishing competition because location '{targetMap}' wasn't found.", LogLevel.Warn);
            return;
        }

        willy.controller = null;
        willy.temporaryController = null;
        willy.queuedSchedulePaths.Clear();
        willy.lastAttemptedSchedule = Game1.timeOfDay;
        Game1.warpCharacter(willy, targetLocation, new Vector2(targetTile.X, targetTile.Y));
        willy.Halt();
        willy.faceDirection(facingDirection);
    }

    /// <summary>
    /// Returns the first on-map, unblocked tile from the porch offsets within 8. Failing that, it
    /// returns the tile just south of the origin, unchecked.
    /// </summary>
    private static Point FindNearbyOpenTile(GameLocation location, Point origin) {
        foreach ((int x, int y) in WillyCompetitionPolicy.GetPorchSearchOffsets(8)) {
            int tileX = origin.X + x;
            int tileY = origin.Y + y;
            Vector2 tile = new(tileX, tileY);
            if (location.isTileOnMap(tile) && !location.IsTileBlockedBy(tile)) {
                return new Point(tileX, tileY);
            }
        }

        return new Point(origin.X, origin.Y + 1);
    }

    /// <summary>
    /// Scans the map for dry tiles two apart, each with fishable water seven tiles south, and picks
    /// the one nearest the map centre. The bounds keep tileY plus 7 and tileX plus 2 inside the
    /// map.
    /// </summary>
    private static bool TryFindFishingSpot(GameLocation location, out CompetitionSpot spot) {
        xTile.Layers.Layer? back = location.Map.GetLayer("Back");
        if (back is null) {
            spot = default;
            return false;
        }

        int width = back.LayerWidth;
        int height = back.LayerHeight;
        List<CompetitionSpot> candidates = new();

        // Both standing tiles must be passable dry ground, with fishable water
        // seven tiles south of each.
        for (int tileY = 1; tileY < height - 9; tileY++) {
            for (int tileX = 1; tileX < width - 3; tileX++) {
                Point willyTile = new(tileX, tileY);
                Point playerTile = new(tileX + 2, tileY);
                Vector2 willyVector = new(willyTile.X, willyTile.Y);
                Vector2 playerVector = new(playerTile.X, playerTile.Y);
                if (!location.isTilePassable(willyVector) || !location.isTilePassable(playerVector)
                    || location.isTileFishable(willyTile.X, willyTile.Y) || location.isTileFishable(playerTile.X, playerTile.Y)) {
                    continue;
                }

                Point bobberTile = new(tileX, tileY + 7);
                Point playerBobberTile = new(tileX + 2, tileY + 7);
                if (!location.isTileFishable(bobberTile.X, bobberTile.Y) || !location.isTileFishable(playerBobberTile.X, playerBobberTile.Y)) {
                    continue;
                }

                candidates.Add(new CompetitionSpot(playerTile, willyTile, bobberTile));
            }
        }

        if (candidates.Count == 0) {
            spot = default;
            return false;
        }

        // Distance is Manhattan distance from the player tile to the map centre. OrderBy is
        // stable, so ties keep scan order, top row first then left to right.
        Point center = new(width / 2, height / 2);
        spot = candidates
            .OrderBy(candidate => Math.Abs(candidate.PlayerTile.X - center.X) + Math.Abs(candidate.PlayerTile.Y - center.Y))
            .First();
        return true;
    }

    /// <summary>
    /// Escrows live in team-wide global inventories keyed by day and player. Every machine reads
    /// the same list, and the list is created on first access.
    /// </summary>
    private IList<Item> GetPlayerEscrow(CompetitionState state) {
        return Game1.player.team.GetOrCreateGlobalInventory(GetPlayerEscrowId(state));
    }

    private IList<Item> GetWillyEscrow(CompetitionState state) {
        return Game1.player.team.GetOrCreateGlobalInventory(GetWillyEscrowId(state));
    }

    private static string GetPlayerEscrowId(CompetitionState state) {
        return $"{PlayerInventoryPrefix}/{state.Day}/{state.PlayerId}";
    }

    private static string GetWillyEscrowId(CompetitionState state) {
        return $"{WillyInventoryPrefix}/{state.Day}/{state.PlayerId}";
    }

    /// <summary>
    /// Contents are emptied on any machine, but the inventory entries are removed only by the host.
    /// </summary>
    private void ClearEscrows(CompetitionState state, bool removeInventories) {
        this.GetPlayerEscrow(state).Clear();
        this.GetWillyEscrow(state).Clear();
        if (removeInventories && Context.IsMainPlayer) {
            Game1.player.team.globalInventories.Remove(GetPlayerEscrowId(state));
            Game1.player.team.globalInventories.Remove(GetWillyEscrowId(state));
        }
    }

    /// <summary>
    /// Comma-separated player IDs for this season. Entries that don't parse become 0 and are
    /// dropped.
    /// </summary>
    private HashSet<long> ReadSelectedThisMonth() {
        string key = GetMonthlyKey();
        if (!Game1.MasterPlayer.modData.TryGetValue(key, out string? value)) {
            return new HashSet<long>();
        }
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(entry => long.TryParse(entry, out long id) ? id : 0)
            .Where(id => id != 0)
            .ToHashSet();
    }

    /// <summary>
    /// IDs are written sorted, so the stored string doesn't depend on set order.
    /// </summary>
    private void WriteSelectedThisMonth(IEnumerable<long> selected) {
        Game1.MasterPlayer.modData[GetMonthlyKey()] = string.Join(',', selected.OrderBy(id => id));
    }

    /// <summary>
    /// Keyed by year and season, so selection blocks last one season.
    /// </summary>
    private static string GetMonthlyKey() {
        return $"garnovex.LorvoTix/WillyCompetitionSelected/{Game1.year}/{Game1.currentSeason}";
    }

    /// <summary>
    /// Counts are clamped to the monthly maximum and ID 0 is dropped. Unreadable JSON gives an
    /// empty map.
    /// </summary>
    private static Dictionary<long, int> ReadMissedOpportunitiesThisMonth() {
        string key = GetMissedOpportunityKey();
        if (!Game1.MasterPlayer.modData.TryGetValue(key, out string? value)) {
            return new();
        }

        try {
            Dictionary<long, int>? missed = JsonSerializer.Deserialize<Dictionary<long, int>>(value);
            return missed?
                .Where(pair => pair.Key != 0)
                .ToDictionary(pair => pair.Key, pair => Math.Clamp(pair.Value, 0, WillyCompetitionPolicy.MaxMissedOpportunitiesPerMonth))
                ?? new();
        }
        catch {
            return new();
        }
    }

    /// <summary>
    /// An empty map removes the key instead of storing "{}".
    /// </summary>
    private static void WriteMissedOpportunitiesThisMonth(Dictionary<long, int> values) {
        string key = GetMissedOpportunityKey();
        if (values.Count == 0) {
            Game1.MasterPlayer.modData.Remove(key);
            return;
        }
        Game1.MasterPlayer.modData[key] = JsonSerializer.Serialize(values);
    }

    private static string GetMissedOpportunityKey() {
        return $"{MissedOpportunityKeyPrefix}/{Game1.year}/{Game1.currentSeason}";
    }

    /// <summary>
    /// Wipes this season's counters once and then sets the marker, logging only when some were
    /// cleared.
    /// </summary>
    private static void RepairLegacyMissedOpportunities() {
        if (Game1.MasterPlayer.modData.ContainsKey(MissedOpportunityRepairKey)) {
            return;
        }

        Dictionary<long, int> missed = ReadMissedOpportunitiesThisMonth();
        WriteMissedOpportunitiesThisMonth(new());
        Game1.MasterPlayer.modData[MissedOpportunityRepairKey] = "true";
        if (missed.Count > 0) {
            Instance?.Monitor.Log($"Cleared {missed.Count} legacy Willy competition miss counter(s) which may have been recorded before an invitation was visible.", LogLevel.Info);
        }
    }

    /// <summary>
    /// Lists claimed, named farmers by name with their count out of the maximum; farmers without an
    /// entry show 0.
    /// </summary>
    private static string GetMissedOpportunityStatus() {
        var missed = ReadMissedOpportunitiesThisMonth();
        string[] entries = Game1.getAllFarmers()
            .Where(IsEligiblePlayer)
            .Where(player => !string.IsNullOrWhiteSpace(player.Name))
            .OrderBy(player => player.Name, StringComparer.OrdinalIgnoreCase)
            .Select(player => $"{player.Name}={missed.GetValueOrDefault(player.UniqueMultiplayerID)}/{WillyCompetitionPolicy.MaxMissedOpportunitiesPerMonth}")
            .ToArray();
        return entries.Length == 0
            ? "No claimed farmers have Willy competition miss counters this month."
            : "Willy competition misses this month: " + string.Join(", ", entries) + ".";
    }

    private static string GetPlayerStatusLabel(long playerId) {
        Farmer? player = GetFarmer(playerId);
        return string.IsNullOrWhiteSpace(player?.Name) ? $"unknown ({playerId})" : $"{player.Name} ({playerId})";
    }

    /// <summary>
    /// Validation expects a count already at 2 to stay at 2, so repeated misses stop at the cap.
    /// </summary>
    private static void RecordMissedOpportunity(long playerId) {
        if (playerId == 0) {
            return;
        }

        Dictionary<long, int> missed = ReadMissedOpportunitiesThisMonth();
        missed[playerId] = WillyCompetitionPolicy.IncrementMissedOpportunities(missed.GetValueOrDefault(playerId));
        WriteMissedOpportunitiesThisMonth(missed);
    }

    private void MarkCompetitionStartedThisMonth(long playerId) {
        if (playerId == 0) {
            return;
        }

        HashSet<long> selected = this.ReadSelectedThisMonth();
        selected.Add(playerId);
        this.WriteSelectedThisMonth(selected);

        // Starting the competition is what prevents future same-month offers.
        // Clear the separate miss counter once that occurs.
        Dictionary<long, int> missed = ReadMissedOpportunitiesThisMonth();
        if (missed.Remove(playerId)) {
            WriteMissedOpportunitiesThisMonth(missed);
        }
    }

    private static bool IsEligiblePlayer(Farmer player) {
        return player is not null && !player.IsDedicatedPlayer && !player.isUnclaimedFarmhand;
    }

    /// <summary>
    /// A missing or unparsable record gives 0. A future day also gives 0 because of the floor.
    /// </summary>
    private static int GetDaysSinceSeen(Farmer player) {
        if (!player.modData.TryGetValue(LastSeenKey, out string? value) || !int.TryParse(value, out int day)) {
            return 0;
        }
        return Math.Max(0, Game1.Date.TotalDays - day);
    }

    private static void RecordOnlinePlayersSeen() {
        foreach (Farmer player in Game1.getOnlineFarmers().Where(IsEligiblePlayer)) {
            player.modData[LastSeenKey] = Game1.Date.TotalDays.ToString();
        }
    }

    private static Farmer? GetFarmer(long id) {
        return Game1.getAllFarmers().FirstOrDefault(player => player.UniqueMultiplayerID == id);
    }

    /// <summary>
    /// For example, 135 minutes gives "2h 15m".
    /// </summary>
    private static string FormatDuration(int minutes) {
        return $"{minutes / 60}h {minutes % 60:00}m";
    }

    /// <summary>
    /// Returning false skips the game's checkAction and reports the action as handled.
    /// </summary>
    private static bool BeforeNpcAction(NPC __instance, Farmer who, GameLocation l, ref bool __result) {
        if (Instance?.TryHandleWillyAction(__instance, who) == true) {
            __result = true;
            return false;
        }
        return true;
    }

    /// <summary>
    /// The flag passed to the finalizer records whether this call raised the depth, so only those
    /// calls lower it.
    /// </summary>
    private static void BeforeDoneHoldingFish(Farmer who, out bool __state) {
        __state = Instance?.IsActiveParticipant(who) == true;
        if (!__state) {
            return;
        }

        CaptureDepth++;
        CaptureFarmerId = who.UniqueMultiplayerID;
    }

    private static Exception? FinalizeDoneHoldingFish(Exception? __exception, bool __state) {
        if (__state) {
            CaptureDepth = Math.Max(0, CaptureDepth - 1);
            if (CaptureDepth == 0) {
                CaptureFarmerId = 0;
            }
        }
        return __exception;
    }

    /// <summary>
    /// The discard check runs first, so a full backpack refuses the item rather than escrowing it.
    /// An escrowed add reports success without touching the backpack.
    /// </summary>
    private static bool BeforeAddItemToInventory(Farmer __instance, Item? item, ref bool __result) {
        if (Instance?.ShouldOfferDiscard(__instance, item) == true) {
            __result = false;
            return false;
        }
        if (Instance?.TryEscrowItem(__instance, item) == true) {
            __result = true;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns false, skipping the menu's own click, when the pending item was handled.
    /// </summary>
    private static bool BeforeItemGrabLeftClick(ItemGrabMenu __instance, int x, int y) {
        return Instance?.HandlePendingMenuItem(__instance, x, y, false) != true;
    }

    private static bool BeforeItemGrabRightClick(ItemGrabMenu __instance, int x, int y) {
        return Instance?.HandlePendingMenuItem(__instance, x, y, true) != true;
    }

    private static bool BeforeTrashItem(Item? item) {
        return Instance?.HandleCompetitionTrash(item) != true;
    }

    /// <summary>
    /// A null result tells the caller nothing was left over after escrowing.
    /// </summary>
    private static bool BeforeAddItemToInventoryItem(Farmer __instance, Item? item, ref Item? __result) {
        if (Instance?.TryEscrowItem(__instance, item) == true) {
            __result = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Used by the capture prefix to decide whether to open a catch window for this farmer.
    /// </summary>
    private bool IsActiveParticipant(Farmer farmer) {
        CompetitionState state = Context.IsMainPlayer ? this.State : this.LocalState;
        return state.Phase is PhaseActive or PhaseEnding
            && state.Day == Game1.Date.TotalDays && state.PlayerId == farmer.UniqueMultiplayerID;
    }

    /// <summary>
    /// A fishing-chest style grab menu built over the settlement page items, with the sentinel
    /// context and the grab callback.
    /// </summary>
    private sealed class WinSettlementItemGrabMenu : ItemGrabMenu {
        private readonly Func<Item, bool> IsEscrowBacked;

        public WinSettlementItemGrabMenu(
            IList<Item> inventory,
            behaviorOnItemSelect onItemGrab,
            object context,
            Func<Item, bool> isEscrowBacked)
            : base(
                inventory,
                false,
                true,
                InventoryMenu.highlightAllItems,
                null,
                null,
                onItemGrab,
                false,
                false,
                true,
                true,
                false,
                source_fishingChest,
                null,
                -1,
                context) {
            this.IsEscrowBacked = isEscrowBacked;
        }

        public override void emergencyShutDown() {
            // Drop a held item that is still backed by escrow so the shutdown
            // doesn't hand back a duplicate.
            if (this.heldItem is { } item && this.IsEscrowBacked(item)) {
                this.heldItem = null;
            }
            this.setEssential(false);
            base.emergencyShutDown();
        }
    }

    /// <summary>
    /// Tiles where the player stands and where Willy stands, two apart on the same row, and the
    /// water tile below Willy used for his catches.
    /// </summary>
    private readonly record struct CompetitionSpot(Point PlayerTile, Point WillyTile, Point BobberTile);

    /// <summary>
    /// One envelope for every action. Fields an action doesn't use keep their defaults, and it is
    /// serialized by SMAPI's multiplayer messaging.
    /// </summary>
    private sealed class CompetitionMessage {
        public string Action { get; set; } = "";
        public int Day { get; set; }
        public long PlayerId { get; set; }
        public bool Accepted { get; set; }
        public int Value { get; set; }
        public string? Text { get; set; }
        public string LocationName { get; set; } = "";
        public int X { get; set; }
        public int Y { get; set; }
        public string FishQualifiedItemId { get; set; } = "";
        public int FishCount { get; set; }
        public bool TreasureCaught { get; set; }
        public bool GoldenTreasure { get; set; }
        public CompetitionState? State { get; set; }
    }

    /// <summary>
    /// Serialized to JSON for the save and sent inside messages. Clone copies all twenty
    /// properties, so a new property must be added to Clone too, or clones, LocalState included,
    /// will lose it.
    /// </summary>
    private sealed class CompetitionState {
        public string Phase { get; set; } = "";
        public string LocationName { get; set; } = "";
        public int Day { get; set; }
        public long PlayerId { get; set; }
        public int DeadlineMinute { get; set; }
        public int StartMinute { get; set; }
        public int EndMinute { get; set; }
        public int LastCatchMinute { get; set; }
        public int PlayerScore { get; set; }
        public int WillyScore { get; set; }
        public int GoldPrize { get; set; }
        public long TotalRewardValue { get; set; }
        public bool GoldAwarded { get; set; }
        public bool OfferShown { get; set; }
        public int PlayerX { get; set; }
        public int PlayerY { get; set; }
        public int WillyX { get; set; }
        public int WillyY { get; set; }
        public int BobberX { get; set; }
        public int BobberY { get; set; }

        public CompetitionState Clone() {
            return new CompetitionState {
                Phase = this.Phase,
                Day = this.Day,
                PlayerId = this.PlayerId,
                DeadlineMinute = this.DeadlineMinute,
                StartMinute = this.StartMinute,
                EndMinute = this.EndMinute,
                LastCatchMinute = this.LastCatchMinute,
                PlayerScore = this.PlayerScore,
                WillyScore = this.WillyScore,
                GoldPrize = this.GoldPrize,
                TotalRewardValue = this.TotalRewardValue,
                GoldAwarded = this.GoldAwarded,
                OfferShown = this.OfferShown,
                LocationName = this.LocationName,
                PlayerX = this.PlayerX,
                PlayerY = this.PlayerY,
                WillyX = this.WillyX,
                WillyY = this.WillyY,
                BobberX = this.BobberX,
                BobberY = this.BobberY
            };
        }
    }
}
