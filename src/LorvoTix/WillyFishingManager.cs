/*
 * Replaces how the NPC matched by WillyFishingPolicy is drawn while he performs the fishing
 * end-of-route animation, and runs a per-NPC timer that paces his bites and catches. A Harmony
 * postfix on NPC.update advances a FishingState stored per NPC instance. In natural mode it counts
 * down a random bite delay and then queues a fixed catch. In competition mode, entered through
 * SetCompetitionMode or ShowCompetitionCatch, the wait never ends and catches come only from the
 * queue those calls fill. A Harmony prefix on NPC.draw reads the same state to draw the sprite, a
 * six-color rod, line and bobber, or the shake, fish flight and treasure indicator of a catch, and
 * it suppresses the vanilla draw.
 */
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Tools;
using Object = StardewValley.Object;

namespace LorvoTix;

internal sealed class WillyFishingManager
{
    /// <summary>
    /// Owner id of the patches installed here; GetValidationStatus compares patch owners against
    /// it, so patches that other mods place on the same methods don't count.
    /// </summary>
    private readonly string harmonyId;

    /// <summary>
    /// All fishing state is static and shared; the instance keeps only the Harmony id that
    /// GetValidationStatus needs.
    /// </summary>
    public WillyFishingManager(HarmonyLib.Harmony harmony)
    {
        harmonyId = harmony.Id;
        // A postfix, so the vanilla update has already run before IsFishingWilly reads the
        // end-of-route flags.
        harmony.Patch(
            original: NpcUpdateMethod,
            postfix: new(typeof(WillyFishingManager), nameof(AfterNpcUpdate)));
        // A prefix, because returning false from it skips NPC.draw entirely; see BeforeNpcDraw.
        harmony.Patch(
            original: NpcDrawMethod,
            prefix: new(typeof(WillyFishingManager), nameof(BeforeNpcDraw)));
    }

    /// <summary>
    /// Builds a fresh map of named self-checks, each true when it passes. GetPatchInfo returns null
    /// for an unpatched method, and `?? false` or `is true` turns that into false. The policy
    /// checks pin expected outputs: levels {4, 10, 7} must give casting level 15, and a roll of 600
    /// on a later cast must give a 650 ms delay. Fish index 1 must not yet be flying at 0.05. The
    /// golden threshold must fall between 0.2499 and 0.25. Any policy change that shifts these
    /// values shows up as false.
    /// </summary>
    public IReadOnlyDictionary<string, bool> GetValidationStatus() => new Dictionary<string, bool>
    {
        ["NpcUpdatePatch"] = HarmonyLib.Harmony.GetPatchInfo(NpcUpdateMethod)?.Postfixes
            .Any(patch => patch.owner == harmonyId) ?? false,
        ["NpcDrawPatch"] = HarmonyLib.Harmony.GetPatchInfo(NpcDrawMethod)?.Prefixes
            .Any(patch => patch.owner == harmonyId) is true && PrismaticPalette.Length == 6,
        ["LevelAdvantage"] = WillyFishingPolicy.GetCastingLevel(new[] { 4, 10, 7 }) == 15
            && WillyFishingPolicy.GetAddedDistance(10) == 3
            && WillyFishingPolicy.GetAddedDistance(15) == 4,
        ["NativeCatchTiming"] = WillyFishingPolicy.GetMaximumBiteRoll(15) == 6250
            && WillyFishingPolicy.GetWillyBiteDelay(600, isFirstCast: false) == 650f
            && Math.Abs(WillyFishingPolicy.CastVisualOffsetPixels) < 0.01f
            && !WillyFishingPolicy.TryGetFishFlightProgress(0.05f, 1, out _)
            && WillyFishingPolicy.TryGetFishFlightProgress(1f, 2, out float finalFishProgress)
            && finalFishProgress == 1f
            && WillyFishingPolicy.IsGoldenTreasure(0.2499)
            && !WillyFishingPolicy.IsGoldenTreasure(0.25),
    };

    /// <summary>
    /// Switches one NPC between queue-driven competition display and natural timed fishing. When
    /// the mode is already set it returns early, so enabling it again keeps queued catches. A real
    /// switch runs Reset, which drops the queue and any catch in progress.
    /// </summary>
    internal static void SetCompetitionMode(NPC? willy, bool enabled)
    {
        if (willy is null)
        {
            return;
        }

        FishingState state = States.GetOrCreateValue(willy);
        if (state.CompetitionControlled == enabled)
        {
            return;
        }

        // Reset also clears CompetitionControlled, so the flag has to be assigned after it.
        state.Reset();
        state.CompetitionControlled = enabled;
        if (enabled)
        {
            // Active with an infinite wait keeps AfterNpcUpdate out of its first-activation branch
            // and away from any natural bite, so only queued catches play.
            state.Active = true;
            state.FirstCast = false;
            state.WaitRemaining = float.PositiveInfinity;
        }
    }

    /// <summary>
    /// Queues one catch for display and enters competition mode first if needed. The count is
    /// clamped to 1..3, so 0 becomes 1 and 5 becomes 3. A null NPC or a blank item id shows
    /// nothing.
    /// </summary>
    internal static void ShowCompetitionCatch(
        NPC? willy,
        string fishQualifiedItemId,
        int fishCount,
        bool treasureCaught,
        bool goldenTreasure)
    {
        if (willy is null || string.IsNullOrWhiteSpace(fishQualifiedItemId))
        {
            return;
        }

        SetCompetitionMode(willy, true);
        FishingState state = States.GetOrCreateValue(willy);
        state.PendingCatches.Enqueue(new(
            fishQualifiedItemId,
            Math.Clamp(fishCount, 1, 3),
            treasureCaught,
            goldenTreasure));
        // When a catch is already on screen the new one waits; FinishCatch starts it once the
        // current display timer runs out, so catches play one after another in call order.
        if (state.CatchDisplayRemaining <= 0f)
        {
            StartNextCatch(willy, state);
        }
    }

    /// <summary>
    /// Advances the state by the frame's elapsed game time, in this order: activation, then the
    /// catch display countdown, then the wait countdown. While a catch is shown the wait timer does
    /// not tick.
    /// </summary>
    private static void AfterNpcUpdate(NPC __instance, Microsoft.Xna.Framework.GameTime time, GameLocation location)
    {
        FishingState state = States.GetOrCreateValue(__instance);
        // When the NPC leaves the fishing animation, or update runs for a location other than its
        // current one, natural state is reset so the next activation begins with a fresh first
        // cast. Competition state is kept so its queue survives.
        if (!IsFishingWilly(__instance) || __instance.currentLocation != location)
        {
            if (!state.CompetitionControlled)
            {
                state.Reset();
            }

            return;
        }

        // First fishing update since the state was created or reset.
        if (!state.Active)
        {
            state.Active = true;
            state.FirstCast = true;
            if (state.CompetitionControlled)
            {
                state.WaitRemaining = float.PositiveInfinity;
            }
            else
            {
                StartWait(state);
            }
        }

        float elapsedMilliseconds = (float)time.ElapsedGameTime.TotalMilliseconds;
        if (state.CatchDisplayRemaining > 0f)
        {
            state.CatchDisplayRemaining -= elapsedMilliseconds;
            // The frame that ends a display returns after FinishCatch, so it doesn't also count
            // down the wait that FinishCatch may have just rolled.
            if (state.CatchDisplayRemaining <= 0f)
            {
                FinishCatch(__instance, state);
            }

            return;
        }

        if (state.CompetitionControlled)
        {
            return;
        }

        // Example: with WaitRemaining 650 and 16 ms frames, 40 updates leave 10, and the bite
        // fires on the 41st. The overshoot is discarded because the next StartWait assigns a fresh
        // value.
        state.WaitRemaining -= elapsedMilliseconds;
        if (state.WaitRemaining > 0f)
        {
            return;
        }

        // Natural bites always show the same fixed item id, as one fish with no treasure.
        state.PendingCatches.Enqueue(new("(O)145", 1, false, false));
        StartNextCatch(__instance, state);
    }

    /// <summary>
    /// Returning false makes Harmony skip the vanilla NPC.draw, so DrawWilly must draw the sprite
    /// itself. Any other NPC, or one with no location, returns true and draws normally.
    /// </summary>
    private static bool BeforeNpcDraw(NPC __instance, SpriteBatch b, float alpha)
    {
        if (!IsFishingWilly(__instance) || __instance.currentLocation is null)
        {
            return true;
        }

        DrawWilly(__instance, b, alpha, States.GetOrCreateValue(__instance));
        return false;
    }

    /// <summary>
    /// All three conditions must hold, and the names are compared ordinally, so case matters. A
    /// matching behavior name alone is not enough while doingEndOfRouteAnimation is off.
    /// </summary>
    private static bool IsFishingWilly(NPC npc) =>
        string.Equals(npc.Name, WillyFishingPolicy.NpcName, StringComparison.Ordinal)
        && string.Equals(npc.endOfRouteBehaviorName.Value, WillyFishingPolicy.FishingBehavior, StringComparison.Ordinal)
        && npc.doingEndOfRouteAnimation.Value;

    /// <summary>
    /// Random.Next excludes its upper bound, so the roll lies from
    /// NativeMinimumBiteRollMilliseconds up to one below the maximum; the validation expects a
    /// maximum of 6250 at casting level 15. The policy then adjusts the roll for the first cast,
    /// and clearing FirstCast means only the first wait after activation gets that case.
    /// </summary>
    private static void StartWait(FishingState state)
    {
        int maximumBiteRoll = WillyFishingPolicy.GetMaximumBiteRoll(GetCastingLevel());
        int biteRoll = Game1.random.Next(WillyFishingPolicy.NativeMinimumBiteRollMilliseconds, maximumBiteRoll);
        state.WaitRemaining = WillyFishingPolicy.GetWillyBiteDelay(biteRoll, state.FirstCast);
        state.FirstCast = false;
        state.CatchDisplayRemaining = 0f;
        state.CurrentCatch = null;
    }

    /// <summary>
    /// Runs when a display ends. The next queued catch starts at once; with an empty queue, natural
    /// mode rolls a new wait, while competition mode idles until ShowCompetitionCatch adds more.
    /// </summary>
    private static void FinishCatch(NPC willy, FishingState state)
    {
        state.CatchDisplayRemaining = 0f;
        state.CurrentCatch = null;
        if (state.PendingCatches.Count > 0)
        {
            StartNextCatch(willy, state);
        }
        else if (!state.CompetitionControlled)
        {
            StartWait(state);
        }
    }

    /// <summary>
    /// With an empty queue this does nothing. A dequeued catch becomes CurrentCatch for the full
    /// CatchAnimationMilliseconds, and Catches counts each catch started since the last Reset.
    /// </summary>
    private static void StartNextCatch(NPC willy, FishingState state)
    {
        if (state.PendingCatches.Count == 0)
        {
            return;
        }

        state.CurrentCatch = state.PendingCatches.Dequeue();
        state.CatchDisplayRemaining = WillyFishingPolicy.CatchAnimationMilliseconds;
        state.Catches++;
        GameLocation? location = willy.currentLocation;
        // The sound needs a location, and the NPC's position must be on screen or within 128
        // pixels of it.
        if (location is not null && Utility.isOnScreen(Utility.Vector2ToPoint(willy.Position), 128, location))
        {
            location.playSound("fishSlap", willy.Tile);
        }
    }

    /// <summary>
    /// Passes only real farmers' fishing levels to the policy, skipping null entries, the dedicated
    /// host player and unclaimed farmhand slots. It is recomputed on every call, so level changes
    /// apply at the next wait or frame.
    /// </summary>
    private static int GetCastingLevel() =>
        WillyFishingPolicy.GetCastingLevel(Game1.getAllFarmers()
            .Where(player => player is not null && !player.IsDedicatedPlayer && !player.isUnclaimedFarmhand)
            .Select(player => player.FishingLevel));

    private static void DrawWilly(NPC willy, SpriteBatch batch, float alpha, FishingState state)
    {
        const float renderScale = 4f;
        Microsoft.Xna.Framework.Rectangle sourceRect = willy.Sprite.SourceRect;
        // Capping the source height at 32 texels draws at most the top 32 rows of the frame, which
        // is 128 screen pixels at 4x scale.
        sourceRect.Height = Math.Min(32, sourceRect.Height);
        // GetSpriteWidthForPositioning() * 2 is half the sprite width at 4x scale, so the
        // horizontally centred origin lands on the sprite's middle.
        Microsoft.Xna.Framework.Vector2 position = Game1.GlobalToLocal(Game1.viewport, willy.Position)
            + new Microsoft.Xna.Framework.Vector2(willy.GetSpriteWidthForPositioning() * 2f, willy.GetBoundingBox().Height / 2f);
        // Depth comes from the feet's Y, so a standing pixel Y of 640 gives 0.064 and NPCs lower
        // on the map draw in front. drawOnTop forces 0.991, and Max keeps a negative Y at 0. Every
        // overlay sits slightly above this value.
        float layer = Math.Max(0f, willy.drawOnTop ? 0.991f : willy.StandingPixel.Y / 10000f);
        batch.Draw(
            willy.Sprite.Texture,
            position,
            sourceRect,
            Microsoft.Xna.Framework.Color.White * alpha,
            willy.rotation,
            new Microsoft.Xna.Framework.Vector2(sourceRect.Width / 2f, 24f),
            renderScale,
            willy.flip ? Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally : Microsoft.Xna.Framework.Graphics.SpriteEffects.None,
            layer);

        int addedDistance = WillyFishingPolicy.GetAddedDistance(GetCastingLevel());
        // The policy searches from the standing pixel and facing, adding distance for the farmers'
        // casting level, and tests tiles through the two callbacks on the current location. With
        // no target found, no rod or line is drawn at all, even during a catch.
        if (!WillyFishingPolicy.TryGetCastTarget(
                new(willy.StandingPixel.X, willy.StandingPixel.Y),
                willy.FacingDirection,
                addedDistance,
                (x, y) => willy.currentLocation.isTileFishable(x, y),
                (x, y) => FishingRod.distanceToLand(x, y, willy.currentLocation),
                out FishingPoint bobbingTarget))
        {
            return;
        }

        Microsoft.Xna.Framework.Vector2 rodTip = GetWaitingRodTip(willy);
        var lineEnd = new Microsoft.Xna.Framework.Vector2(bobbingTarget.X, bobbingTarget.Y);

        // A catch display replaces the waiting rod. A null CurrentCatch falls back to the same
        // fixed single fish that natural bites use.
        if (state.CatchDisplayRemaining > 0f)
        {
            CatchVisual visual = state.CurrentCatch ?? new("(O)145", 1, false, false);
            DrawCatchAnimation(willy, batch, alpha, layer, lineEnd, state.CatchDisplayRemaining, visual);
            if (visual.TreasureCaught)
            {
                DrawTreasureIndicator(willy, batch, alpha, layer, state.CatchDisplayRemaining, visual.GoldenTreasure);
            }

            return;
        }

        Microsoft.Xna.Framework.Vector2 localRodTip = Game1.GlobalToLocal(Game1.viewport, rodTip);
        Microsoft.Xna.Framework.Vector2 localLineEnd = Game1.GlobalToLocal(Game1.viewport, lineEnd);
        // The line at +0.0001 stays beneath the rod and bobber at +0.0002, and all three sit above
        // the sprite.
        DrawPrismaticRod(batch, Game1.GlobalToLocal(Game1.viewport, GetWaitingRodBase(willy)), localRodTip, alpha, layer + 0.0002f);
        DrawLine(batch, localRodTip, localLineEnd, new Microsoft.Xna.Framework.Color(225, 235, 241) * alpha, 2f, layer + 0.0001f);
        DrawBobber(batch, localLineEnd, alpha, layer + 0.0002f);
    }

    /// <summary>
    /// Splits the display timer into two phases. While more than CatchPullMilliseconds remain, the
    /// rod shakes and the line end jitters at the bobber. In the last CatchPullMilliseconds the
    /// fish fly from the line end to the reel base.
    /// </summary>
    private static void DrawCatchAnimation(
        NPC willy,
        SpriteBatch batch,
        float alpha,
        float layer,
        Microsoft.Xna.Framework.Vector2 lineEnd,
        float remainingMilliseconds,
        CatchVisual visual)
    {
        Microsoft.Xna.Framework.Vector2 reelBase = GetReelRodBase(willy);
        Microsoft.Xna.Framework.Vector2 reelTip = GetReelRodTip(willy);
        Microsoft.Xna.Framework.Vector2 localReelBase;
        Microsoft.Xna.Framework.Vector2 localReelTip;
        Microsoft.Xna.Framework.Vector2 localLineEnd;

        if (remainingMilliseconds > WillyFishingPolicy.CatchPullMilliseconds)
        {
            float waitRemaining = remainingMilliseconds - WillyFishingPolicy.CatchPullMilliseconds;
            // buildup stays 0 until only PerfectCatchMilliseconds of shake time remain, then rises
            // toward 1 as the pull phase nears; at half of PerfectCatchMilliseconds left, buildup
            // is 0.5.
            float buildup = 1f - Microsoft.Xna.Framework.MathHelper.Clamp(
                waitRemaining / WillyFishingPolicy.PerfectCatchMilliseconds,
                0f,
                1f);
            // Over the buildup, sin(buildup·8π) makes four full swings, moving the tip up to 3 px
            // sideways and lifting it up to 5 px. The line end's vertical jitter at 12π makes six.
            // Both are zero at buildup 0, so there is no shake before it starts.
            float shake = MathF.Sin(buildup * MathF.PI * 8f);
            reelTip += new Microsoft.Xna.Framework.Vector2(shake * 3f, -MathF.Abs(shake) * 5f);
            localLineEnd = Game1.GlobalToLocal(
                Game1.viewport,
                lineEnd + new Microsoft.Xna.Framework.Vector2(shake * 4f, MathF.Sin(buildup * MathF.PI * 12f) * 2f));
            localReelBase = Game1.GlobalToLocal(Game1.viewport, reelBase);
            localReelTip = Game1.GlobalToLocal(Game1.viewport, reelTip);
            DrawPrismaticRod(batch, localReelBase, localReelTip, alpha, layer + 0.0002f);
            // Here the line starts at the reel base, not at the shaken tip.
            DrawLine(batch, localReelBase, localLineEnd, new Microsoft.Xna.Framework.Color(225, 235, 241) * alpha, 2f, layer + 0.0001f);
            DrawBobber(batch, localLineEnd, alpha, layer + 0.0002f);
            return;
        }

        // flightProgress rises from 0 to 1 as the remaining time falls from CatchPullMilliseconds
        // to 0; with a quarter of the pull time left it is 0.75.
        float flightProgress = 1f - Microsoft.Xna.Framework.MathHelper.Clamp(
            remainingMilliseconds / WillyFishingPolicy.CatchPullMilliseconds,
            0f,
            1f);
        // The tip lifts by 12·sin(π·progress), peaking at 12 px halfway and returning to rest at
        // the end.
        Microsoft.Xna.Framework.Vector2 animatedReelTip = reelTip
            + new Microsoft.Xna.Framework.Vector2(0f, -12f * MathF.Sin(MathF.PI * flightProgress));
        // The line follows the lead fish, placed at flightProgress itself.
        Microsoft.Xna.Framework.Vector2 fishPosition = GetFlyingFishPosition(lineEnd, reelBase, flightProgress);
        localReelBase = Game1.GlobalToLocal(Game1.viewport, reelBase);
        localReelTip = Game1.GlobalToLocal(Game1.viewport, animatedReelTip);
        Microsoft.Xna.Framework.Vector2 localFishPosition = Game1.GlobalToLocal(Game1.viewport, fishPosition);
        DrawPrismaticRod(batch, localReelBase, localReelTip, alpha, layer + 0.0002f);
        DrawLine(batch, localReelBase, localFishPosition, new Microsoft.Xna.Framework.Color(225, 235, 241) * alpha, 2f, layer + 0.0001f);

        // GetDataOrErrorItem returns error-item data for an unknown id, so a bad id draws the
        // error sprite instead of throwing.
        ParsedItemData fishData = ItemRegistry.GetDataOrErrorItem(visual.FishQualifiedItemId);
        Texture2D fishTexture = fishData.GetTexture();
        Microsoft.Xna.Framework.Rectangle source = fishData.GetSourceRect(0, null);
        for (var index = 0; index < visual.FishCount; index++)
        {
            // The policy gives each fish its own progress so later fish trail behind; a fish not
            // yet launched is skipped, as fish index 1 is at 0.05.
            if (!WillyFishingPolicy.TryGetFishFlightProgress(flightProgress, index, out float progress))
            {
                continue;
            }

            Microsoft.Xna.Framework.Vector2 worldPosition = GetFlyingFishPosition(lineEnd, reelBase, progress);
            Microsoft.Xna.Framework.Vector2 localPosition = Game1.GlobalToLocal(Game1.viewport, worldPosition);
            // Each fish starts tilted by −0.35 rad plus 0.18 per index, then wobbles ±0.7 rad
            // along its flight.
            var rotation = -0.35f + index * 0.18f + 0.7f * MathF.Sin((progress * 3f + index * 0.35f) * MathF.PI);
            // The small per-index layer step draws overlapping fish in index order, above the rod
            // and line.
            batch.Draw(
                fishTexture,
                localPosition,
                source,
                Microsoft.Xna.Framework.Color.White * alpha,
                rotation,
                new Microsoft.Xna.Framework.Vector2(source.Width / 2f, source.Height / 2f),
                4f,
                Microsoft.Xna.Framework.Graphics.SpriteEffects.None,
                layer + 0.0003f + index * 0.00001f);
        }
    }

    /// <summary>
    /// SmoothStep eases travel along the straight path from line end to reel base, so it is slow at
    /// both ends. A separate arc of 48·sin(π·progress) lifts the fish. Progress 0.5 gives the
    /// midpoint raised 48 px, while progress 0 and 1 give the exact endpoints.
    /// </summary>
    private static Microsoft.Xna.Framework.Vector2 GetFlyingFishPosition(Microsoft.Xna.Framework.Vector2 lineEnd, Microsoft.Xna.Framework.Vector2 reelRodBase, float progress)
    {
        float easedProgress = Microsoft.Xna.Framework.MathHelper.SmoothStep(0f, 1f, progress);
        return Microsoft.Xna.Framework.Vector2.Lerp(lineEnd, reelRodBase, easedProgress)
            + new Microsoft.Xna.Framework.Vector2(0f, -48f * MathF.Sin(MathF.PI * progress));
    }

    /// <summary>
    /// Shown only in the last TreasureIndicatorMilliseconds of a catch display. Its progress runs
    /// from 0 to 1 over that span and drives both the bob and the fade-in.
    /// </summary>
    private static void DrawTreasureIndicator(
        NPC willy,
        SpriteBatch batch,
        float alpha,
        float layer,
        float remainingMilliseconds,
        bool goldenTreasure)
    {
        const float treasureAnimationTime = WillyFishingPolicy.TreasureIndicatorMilliseconds;
        if (remainingMilliseconds > treasureAnimationTime)
        {
            return;
        }

        float progress = 1f - Microsoft.Xna.Framework.MathHelper.Clamp(
            remainingMilliseconds / treasureAnimationTime,
            0f,
            1f);
        // Golden and normal treasure use different texture sheets and fixed 32×32 source
        // rectangles; origin (16, 16) centres either one on the position.
        Texture2D texture = goldenTreasure ? Game1.mouseCursors_1_6 : Game1.mouseCursors;
        Microsoft.Xna.Framework.Rectangle source = goldenTreasure
            ? new(256, 75, 32, 32)
            : new(64, 1920, 32, 32);
        var centerX = (float)willy.StandingPixel.X;
        var centerY = (float)willy.StandingPixel.Y;
        // The indicator sits TreasureIndicatorHeightPixels above the standing pixel and rises by
        // up to TreasureIndicatorBobPixels more at mid-progress.
        var position = new Microsoft.Xna.Framework.Vector2(
            centerX,
            centerY - WillyFishingPolicy.TreasureIndicatorHeightPixels - (MathF.Sin(progress * MathF.PI) * WillyFishingPolicy.TreasureIndicatorBobPixels));
        Microsoft.Xna.Framework.Vector2 localPosition = Game1.GlobalToLocal(Game1.viewport, position);
        // It fades in over the first quarter: progress 0.125 gives half the alpha, and from 0.25
        // on it is fully visible.
        float indicatorAlpha = Math.Min(1f, progress * 4f) * alpha;
        batch.Draw(
            texture,
            localPosition,
            source,
            Microsoft.Xna.Framework.Color.White * indicatorAlpha,
            0f,
            new Microsoft.Xna.Framework.Vector2(16f, 16f),
            4f,
            Microsoft.Xna.Framework.Graphics.SpriteEffects.None,
            layer + 0.0005f);
    }

    /// <summary>
    /// Two tinted staminaRect rectangles, each 8 px wide from x−4 to x+4. A white block 6 px tall
    /// runs from y−5, with a red block 7 px tall directly below from y+1. Positions are truncated
    /// to ints.
    /// </summary>
    private static void DrawBobber(SpriteBatch batch, Microsoft.Xna.Framework.Vector2 bobber, float alpha, float layer)
    {
        batch.Draw(
            Game1.staminaRect,
            new Microsoft.Xna.Framework.Rectangle((int)bobber.X - 4, (int)bobber.Y - 5, 8, 6),
            null,
            Microsoft.Xna.Framework.Color.White * alpha,
            0f,
            Microsoft.Xna.Framework.Vector2.Zero,
            SpriteEffects.None,
            layer);
        batch.Draw(
            Game1.staminaRect,
            new Microsoft.Xna.Framework.Rectangle((int)bobber.X - 4, (int)bobber.Y + 1, 8, 7),
            null,
            Microsoft.Xna.Framework.Color.Red * alpha,
            0f,
            Microsoft.Xna.Framework.Vector2.Zero,
            SpriteEffects.None,
            layer);
    }

    /// <summary>
    /// Like the next two wrappers, it converts the policy's FishingPoint for this standing pixel
    /// and facing into a world-pixel Vector2.
    /// </summary>
    private static Microsoft.Xna.Framework.Vector2 GetWaitingRodBase(NPC npc)
    {
        Microsoft.Xna.Framework.Point pixel = npc.StandingPixel;
        FishingPoint point = WillyFishingPolicy.GetWaitingRodBase(new(pixel.X, pixel.Y), npc.FacingDirection);
        return new Microsoft.Xna.Framework.Vector2(point.X, point.Y);
    }

    private static Microsoft.Xna.Framework.Vector2 GetWaitingRodTip(NPC npc)
    {
        Microsoft.Xna.Framework.Point pixel = npc.StandingPixel;
        FishingPoint point = WillyFishingPolicy.GetWaitingRodTip(new(pixel.X, pixel.Y), npc.FacingDirection);
        return new Microsoft.Xna.Framework.Vector2(point.X, point.Y);
    }

    private static Microsoft.Xna.Framework.Vector2 GetReelRodBase(NPC npc)
    {
        Microsoft.Xna.Framework.Point pixel = npc.StandingPixel;
        FishingPoint point = WillyFishingPolicy.GetReelRodBase(new(pixel.X, pixel.Y), npc.FacingDirection);
        return new Microsoft.Xna.Framework.Vector2(point.X, point.Y);
    }

    /// <summary>
    /// Offsets are set per facing direction right here, unlike the other rod points, and any
    /// unknown facing value falls back to the down-facing offset.
    /// </summary>
    private static Microsoft.Xna.Framework.Vector2 GetReelRodTip(NPC npc)
    {
        Microsoft.Xna.Framework.Point pixel = npc.StandingPixel;
        return npc.FacingDirection switch
        {
            Game1.up => new(pixel.X + 28, pixel.Y - 134),
            Game1.right => new(pixel.X + 28, pixel.Y - 132),
            Game1.down => new(pixel.X - 24, pixel.Y - 136),
            Game1.left => new(pixel.X - 28, pixel.Y - 132),
            _ => new(pixel.X - 24, pixel.Y - 136),
        };
    }

    /// <summary>
    /// Builds the rod in layers: a 7 px dark backing, then one 4 px colored segment per palette
    /// entry, then a 5 px brown grip over the first 18% from start.
    /// </summary>
    private static void DrawPrismaticRod(
        SpriteBatch batch,
        Microsoft.Xna.Framework.Vector2 start,
        Microsoft.Xna.Framework.Vector2 end,
        float alpha,
        float layer)
    {
        DrawLine(batch, start, end, new Microsoft.Xna.Framework.Color(38, 29, 51) * alpha, 7f, layer);
        // colorPhase goes up by one every 120 ms of total game time, shifting each color one
        // segment along the rod. With six colors the pattern repeats every 720 ms, and every rod
        // shares the same phase.
        var colorPhase = (int)(Game1.currentGameTime.TotalGameTime.TotalMilliseconds / 120d);
        for (var index = 0; index < PrismaticPalette.Length; index++)
        {
            float from = index / (float)PrismaticPalette.Length;
            float to = (index + 1f) / PrismaticPalette.Length;
            Microsoft.Xna.Framework.Vector2 segmentStart = Microsoft.Xna.Framework.Vector2.Lerp(start, end, from);
            Microsoft.Xna.Framework.Vector2 segmentEnd = Microsoft.Xna.Framework.Vector2.Lerp(start, end, to);
            Microsoft.Xna.Framework.Color color = PrismaticPalette[(index + colorPhase) % PrismaticPalette.Length] * alpha;
            DrawLine(batch, segmentStart, segmentEnd, color, 4f, layer + 0.0001f);
        }

        DrawLine(batch, start, Microsoft.Xna.Framework.Vector2.Lerp(start, end, 0.18f), new Microsoft.Xna.Framework.Color(76, 52, 38) * alpha, 5f, layer + 0.0002f);
    }

    /// <summary>
    /// Stretches staminaRect into a segment, rotated to the segment's Atan2 angle and scaled by its
    /// length and thickness. The origin is the top-left corner, so the thickness lies to one side
    /// of the start–end line rather than centred on it. A zero-length segment returns early because
    /// it has no direction.
    /// </summary>
    private static void DrawLine(
        SpriteBatch batch,
        Microsoft.Xna.Framework.Vector2 start,
        Microsoft.Xna.Framework.Vector2 end,
        Microsoft.Xna.Framework.Color color,
        float thickness,
        float layer)
    {
        Microsoft.Xna.Framework.Vector2 delta = end - start;
        if (delta.LengthSquared() <= 0f)
        {
            return;
        }

        batch.Draw(
            Game1.staminaRect,
            start,
            null,
            color,
            MathF.Atan2(delta.Y, delta.X),
            Microsoft.Xna.Framework.Vector2.Zero,
            new Microsoft.Xna.Framework.Vector2(delta.Length(), thickness),
            SpriteEffects.None,
            layer);
    }

    /// <summary>
    /// Both targets are looked up once, with exact parameter lists. A failed lookup throws
    /// MissingMethodException during type initialization, which stops the patching rather than
    /// passing null to Harmony.
    /// </summary>
    private static readonly MethodInfo NpcUpdateMethod =
        AccessTools.Method(
            typeof(NPC),
            nameof(NPC.update),
            new[] { typeof(Microsoft.Xna.Framework.GameTime), typeof(GameLocation) })
            ?? throw new MissingMethodException(typeof(NPC).FullName, nameof(NPC.update));

    private static readonly MethodInfo NpcDrawMethod =
        AccessTools.Method(typeof(NPC), nameof(NPC.draw), new[] { typeof(SpriteBatch), typeof(float) })
            ?? throw new MissingMethodException(typeof(NPC).FullName, nameof(NPC.draw));

    /// <summary>
    /// Weakly keyed by NPC instance, so a state goes away with its NPC and needs no cleanup.
    /// GetOrCreateValue builds a default-constructed state, in which FirstCast starts false rather
    /// than at Reset's value.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<NPC, FishingState> States = new();

    /// <summary>
    /// DrawPrismaticRod gives one rod segment to each entry, and the NpcDrawPatch check requires
    /// exactly six.
    /// </summary>
    private static readonly Microsoft.Xna.Framework.Color[] PrismaticPalette =
    {
        new(244, 76, 91),
        new(255, 155, 61),
        new(250, 223, 71),
        new(81, 210, 111),
        new(61, 190, 236),
        new(174, 93, 231),
    };

    /// <summary>
    /// Mutable per-NPC state shared by the update and draw patches, with times in milliseconds
    /// counted down. CatchDisplayRemaining above zero means a catch is on screen. WaitRemaining
    /// matters only when no catch is shown and competition mode is off.
    /// </summary>
    private sealed class FishingState
    {
        public readonly Queue<CatchVisual> PendingCatches = new();
        public bool Active;
        public bool FirstCast;
        public float WaitRemaining;
        public float CatchDisplayRemaining;
        public int Catches;
        public bool CompetitionControlled;
        public CatchVisual? CurrentCatch;

        /// <summary>
        /// Returns the state to inactive natural mode, with an empty queue and FirstCast set for
        /// the next activation.
        /// </summary>
        public void Reset()
        {
            Active = false;
            FirstCast = true;
            WaitRemaining = 0f;
            CatchDisplayRemaining = 0f;
            Catches = 0;
            CompetitionControlled = false;
            CurrentCatch = null;
            PendingCatches.Clear();
        }
    }

    /// <summary>
    /// ShowCompetitionCatch clamps FishCount to 1..3, and natural bites always use 1.
    /// </summary>
    private sealed record CatchVisual(string FishQualifiedItemId, int FishCount, bool TreasureCaught, bool GoldenTreasure);
}
