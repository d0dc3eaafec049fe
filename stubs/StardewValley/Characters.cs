// Stands in for the game's characters: the player (inventory, tools, friendships), villagers on schedules, farm animals, sprites and the tile pathfinder.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.Inventories;
using StardewValley.Menus;
using StardewValley.Mods;
using StardewValley.Objects;
using StardewValley.Pathfinding;
using StardewValley.Tools;

namespace StardewValley
{
    public class AnimatedSprite
    {
        public delegate void endOfAnimationBehavior(Farmer who);
        private Texture2D texture;
        private float timer;
        public string textureName;
        public int SpriteWidth = 16, SpriteHeight = 32, CurrentFrame;
        public List<FarmerSprite.AnimationFrame> CurrentAnimation;
        public AnimatedSprite(string textureName, int currentFrame, int spriteWidth, int spriteHeight)
        {
            this.textureName = textureName; CurrentFrame = currentFrame; SpriteWidth = spriteWidth; SpriteHeight = spriteHeight;
        }
        public Texture2D Texture => texture ??= textureName is null ? Game1.staminaRect : Game1.content.Load<Texture2D>(textureName);
        /// <summary>
        /// The sheet width is fixed at 64 pixels here, whereas the game wraps frames at the
        /// texture's real width; with 16-pixel frames, frame 5 starts at x = 80 % 64 = 16 and y =
        /// 80 / 64 * 32 = 32.
        /// </summary>
        public Rectangle SourceRect => new(CurrentFrame * SpriteWidth % 64, CurrentFrame * SpriteWidth / 64 * SpriteHeight, SpriteWidth, SpriteHeight);
        public virtual void faceDirection(int direction) => CurrentFrame = direction switch { 0 => 8, 1 => 4, 3 => 12, _ => 0 };
        public void StopAnimation() { CurrentAnimation = null; timer = 0; }
        public void setCurrentAnimation(List<FarmerSprite.AnimationFrame> frames) { CurrentAnimation = frames; timer = 0; if (frames.Count > 0) CurrentFrame = frames[0].frame; }

        // Loops the current animation; returns true when a loop completed.
        public virtual bool animateOnce(GameTime time)
        {
            if (CurrentAnimation is null || CurrentAnimation.Count == 0) return false;
            timer += (float)time.ElapsedGameTime.TotalMilliseconds;
            int index = Math.Max(0, CurrentAnimation.FindIndex(frame => frame.frame == CurrentFrame));
            if (timer < CurrentAnimation[index].milliseconds) return false;
            timer = 0;
            index = (index + 1) % CurrentAnimation.Count;
            CurrentFrame = CurrentAnimation[index].frame;
            return index == 0;
        }

        public void Animate(GameTime time, int startFrame, int numberOfFrames, float interval)
        {
            if (CurrentFrame < startFrame || CurrentFrame >= startFrame + numberOfFrames) CurrentFrame = startFrame;
            timer += (float)time.ElapsedGameTime.TotalMilliseconds;
            if (timer < interval) return;
            timer = 0;
            CurrentFrame = startFrame + (CurrentFrame - startFrame + 1) % numberOfFrames;
        }
    }

    public class FarmerSprite : AnimatedSprite
    {
        public struct AnimationFrame
        {
            public int frame, milliseconds;
            public bool secondaryArm, flip, behaviorAtEndOfFrame;
            public endOfAnimationBehavior frameBehavior;
            public AnimationFrame(int frame, int milliseconds, bool secondaryArm, bool flip, endOfAnimationBehavior frameBehavior = null, bool behaviorAtEndOfFrame = false)
            {
                this.frame = frame; this.milliseconds = milliseconds; this.secondaryArm = secondaryArm; this.flip = flip;
                this.frameBehavior = frameBehavior; this.behaviorAtEndOfFrame = behaviorAtEndOfFrame;
            }
            public AnimationFrame(int frame, int milliseconds) : this(frame, milliseconds, false, false) { }
        }

        private AnimationFrame[] singleAnimation;
        private float frameTimer;
        public int currentAnimationIndex;
        public Farmer Owner;

        public FarmerSprite() : base(null, 0, 16, 32) { }

        // Plays the frames once; each frame's behaviour runs at its start or end, then the farmer is released.
        public void animateOnce(AnimationFrame[] animation)
        {
            singleAnimation = animation;
            currentAnimationIndex = 0;
            frameTimer = 0;
            if (animation.Length == 0) return;
            CurrentFrame = animation[0].frame;
            if (!animation[0].behaviorAtEndOfFrame) animation[0].frameBehavior?.Invoke(Owner);
        }

        // Advances the single (tool) animation by the elapsed time; true once it has finished.
        public override bool animateOnce(GameTime time)
        {
            update(time);
            return singleAnimation is null;
        }

        public void update(GameTime time)
        {
            if (singleAnimation is null) return;
            AnimationFrame[] animation = singleAnimation;
            frameTimer += (float)time.ElapsedGameTime.TotalMilliseconds;
            while (singleAnimation == animation && frameTimer >= animation[currentAnimationIndex].milliseconds)
            {
                frameTimer -= animation[currentAnimationIndex].milliseconds;
                AnimationFrame done = animation[currentAnimationIndex];
                if (done.behaviorAtEndOfFrame) done.frameBehavior?.Invoke(Owner);
                if (singleAnimation != animation) return;
                currentAnimationIndex++;
                if (currentAnimationIndex >= animation.Length)
                {
                    singleAnimation = null;
                    currentAnimationIndex = 0;
                    Owner?.OnAnimationFinished();
                    return;
                }
                CurrentFrame = animation[currentAnimationIndex].frame;
                if (!animation[currentAnimationIndex].behaviorAtEndOfFrame) animation[currentAnimationIndex].frameBehavior?.Invoke(Owner);
            }
        }

        public void StopSingleAnimation() { singleAnimation = null; currentAnimationIndex = 0; }
    }

    public class FarmerRenderer
    {
        /// <summary>
        /// Draws placeholder rectangles (a brown body, and a blue block when a shirt is worn)
        /// instead of the game's layered farmer sprite sheets, and draws nothing while staminaRect
        /// is not loaded.
        /// </summary>
        public void draw(SpriteBatch b, Farmer who, Vector2 position, float layerDepth)
        {
            if (Game1.staminaRect is null) return;
            Vector2 local = Game1.GlobalToLocal(Game1.viewport, position);
            b.Draw(Game1.staminaRect, new Rectangle((int)local.X + 12, (int)local.Y - 48, 40, 96), null, Color.SaddleBrown, 0f, Vector2.Zero, SpriteEffects.None, layerDepth);
            drawHairAndAccesories(b, who.FacingDirection, who, local, Vector2.Zero, 4f, who.FarmerSprite.CurrentFrame, 0f, Color.White, layerDepth + 0.0001f);
        }

        public void drawHairAndAccesories(SpriteBatch b, int facingDirection, Farmer who, Vector2 position, Vector2 origin, float scale, int currentFrame, float rotation, Color overrideColor, float layerDepth)
        {
            Hat hat = who.hat.Value;
            if (hat is not null)
                hat.draw(b, position + origin + new Vector2(-8f, -96f), scale / 4f, overrideColor.A / 255f, layerDepth + 0.0002f, facingDirection, false);
            if (who.shirtItem.Value is not null && Game1.staminaRect is not null)
                b.Draw(Game1.staminaRect, new Rectangle((int)position.X + 16, (int)position.Y - 24, 32, 24), null, Color.SteelBlue, rotation, Vector2.Zero, SpriteEffects.None, layerDepth);
        }
    }

    public class Character
    {
        public string Name { get; set; }
        public virtual string displayName => Name;
        public Vector2 Position { get; set; }
        public int FacingDirection { get; set; } = 2;
        public GameLocation currentLocation;
        public AnimatedSprite Sprite { get; set; }
        public ModDataDictionary modData { get; } = new();
        public PathFindController controller;
        public int speed = 2;
        public bool drawOnTop, flip;
        public float rotation, scale = 1f;
        public virtual Rectangle GetBoundingBox() => new((int)Position.X + 8, (int)Position.Y + 16, 48, 32);
        public Point StandingPixel => GetBoundingBox().Center;
        public Point TilePoint => new((int)Math.Floor(StandingPixel.X / 64f), (int)Math.Floor(StandingPixel.Y / 64f));
        public Vector2 Tile => new(TilePoint.X, TilePoint.Y);
        public Vector2 getStandingPosition() => StandingPixel.ToVector2();
        public Vector2 getLocalPosition(xTile.Dimensions.Rectangle viewport) => new(Position.X - viewport.X, Position.Y - viewport.Y);
        public void setTileLocation(Vector2 tile) => Position = tile * 64f;
        public virtual int GetSpriteWidthForPositioning() => Sprite?.SpriteWidth ?? 16;
        public virtual void faceDirection(int direction) { FacingDirection = direction; Sprite?.faceDirection(direction); }
        public virtual void Halt() => Sprite?.StopAnimation();
        public virtual void update(GameTime time, GameLocation location) { }
        public virtual void draw(SpriteBatch b) => draw(b, 1f);
        public virtual void draw(SpriteBatch b, float alpha)
        {
            Texture2D texture = Sprite?.Texture;
            if (texture is null) return;
            b.Draw(texture, Game1.GlobalToLocal(Game1.viewport, Position + new Vector2(32, 64)), Sprite.SourceRect, Color.White * alpha, rotation,
                new Vector2(Sprite.SpriteWidth / 2f, Sprite.SpriteHeight), 4f * scale, flip ? SpriteEffects.FlipHorizontally : SpriteEffects.None,
                drawOnTop ? 0.991f : Math.Max(0f, StandingPixel.Y / 10000f));
        }

        public int getGeneralDirectionTowards(Vector2 target)
        {
            Vector2 d = target - Position;
            return Math.Abs(d.X) > Math.Abs(d.Y) ? (d.X > 0 ? 1 : 3) : (d.Y > 0 ? 2 : 0);
        }
    }

    public class Friendship
    {
        public int Points { get; set; }
        public int GiftsToday { get; set; }
        public bool TalkedToToday { get; set; }
    }

    public class Farmer : Character
    {
        private int money;
        private Item cursorSlotItem;
        public Inventory Items { get; } = new();
        /// <summary>
        /// Starts at 36 slots, whereas a new player in the game has 12 until the backpack is
        /// upgraded.
        /// </summary>
        public int MaxItems { get; set; } = 36;
        public long UniqueMultiplayerID { get; set; }
        public bool IsMale = true;
        public bool IsLocalPlayer => this == Game1.player;
        public bool IsDedicatedPlayer => false;
        public bool isUnclaimedFarmhand => false;
        public int Money { get => money; set => money = Math.Max(0, value); }
        public readonly NetRef<Hat> hat = new();
        public readonly NetRef<Clothing> shirtItem = new();
        public readonly NetRef<Clothing> pantsItem = new();
        public readonly NetRef<Boots> boots = new();
        public readonly NetInt fishingLevel = new();
        public readonly NetDictionary<string, Friendship> friendshipData = new();
        public readonly NetDictionary<string, int> craftingRecipes = new();
        public readonly FarmerRenderer FarmerRenderer = new();
        public int FishingLevel => fishingLevel.Value;
        public FarmerTeam team => Game1.team;
        public FarmerSprite FarmerSprite => (FarmerSprite)Sprite;
        public int CurrentToolIndex;
        public Item TemporaryItem;
        public Item CursorSlotItem { get => cursorSlotItem; set => cursorSlotItem = value; }
        public Item CurrentItem => TemporaryItem ?? (CurrentToolIndex >= 0 && CurrentToolIndex < Items.Count ? Items[CurrentToolIndex] : null);
        public Tool CurrentTool => CurrentItem as Tool;
        public bool CanMove = true, UsingTool, isEating;
        public int trashCanLevel;
        public string defaultChatColor = "white";
        public float Stamina = 270f;
        public int MaxStamina = 270;
        public int movementDirection = -1;
        public bool HasTownKey;

        public Farmer()
        {
            Sprite = new FarmerSprite { Owner = this };
            speed = 5;
        }

        public int health = 100, maxHealth = 100;

        /// <summary>
        /// Returns the raw speed; the game's version also applies buffs and other modifiers.
        /// </summary>
        public float getMovementSpeed() => speed;

        // Monster hits are softened by boots; a farmer knocked out wakes up at home.
        public void takeDamage(int damage)
        {
            health -= Math.Max(1, damage - (boots.Value?.defenseBonus.Value ?? 0));
            Game1.playSound("ow");
            if (health > 0) return;
            health = maxHealth / 2;
            Game1.addHUDMessage(new HUDMessage("You were knocked out.", HUDMessage.error_type));
            Game1.warpFarmer("FarmHouse", 9, 3, 2);
        }

        /// <summary>
        /// Both are fixed to false here, whereas in the game sitting on furniture or riding a horse
        /// makes them true.
        /// </summary>
        public bool IsSitting() => false;
        public bool isRidingHorse() => false;

        public static void useTool(Farmer who)
        {
            Tool tool = who.CurrentTool;
            if (tool is null) return;
            Vector2 at = who.GetToolLocation();
            tool.DoFunction(who.currentLocation, (int)at.X, (int)at.Y, 1, who);
        }

        // The pixel centre of the tile in front of the farmer.
        public Vector2 GetToolLocation()
        {
            Point tile = TilePoint;
            Point front = FacingDirection switch { 0 => new(tile.X, tile.Y - 1), 1 => new(tile.X + 1, tile.Y), 3 => new(tile.X - 1, tile.Y), _ => new(tile.X, tile.Y + 1) };
            return new Vector2(front.X * 64 + 32, front.Y * 64 + 32);
        }

        public void BeginUsingTool()
        {
            Tool tool = CurrentTool;
            if (tool is null || UsingTool || !CanMove) return;
            tool.beginUsing(currentLocation, (int)GetToolLocation().X, (int)GetToolLocation().Y, this);
        }

        internal void OnAnimationFinished()
        {
            if (CurrentTool is FishingRod rod && rod.inUse()) return;
            UsingTool = false;
            CanMove = true;
        }

        public void completelyStopAnimatingOrDoingAction()
        {
            FarmerSprite.StopSingleAnimation();
            UsingTool = false;
            CanMove = true;
            isEating = false;
        }

        public void changeFriendship(int amount, NPC n)
        {
            if (n is null) return;
            if (!friendshipData.TryGetValue(n.Name, out Friendship friendship))
                friendshipData[n.Name] = friendship = new Friendship();
            friendship.Points = Math.Clamp(friendship.Points + amount, 0, 2500);
        }

        public int getFriendshipHeartLevelForNPC(string name) => friendshipData.TryGetValue(name, out Friendship f) ? f.Points / 250 : 0;

        // Stacks onto matching stacks first, then fills empty slots; returns what did not fit.
        public Item addItemToInventory(Item item)
        {
            if (item is null) return null;
            int slots = Math.Min(MaxItems, Items.Count);
            for (int i = 0; i < slots && item.Stack > 0; i++)
                if (Items[i] is not null && Items[i].canStackWith(item))
                    item.Stack = Items[i].addToStack(item);
            if (item.Stack <= 0) return null;
            for (int i = 0; i < MaxItems; i++)
            {
                if (i >= Items.Count) Items.Add(null);
                if (Items[i] is null)
                {
                    Items[i] = item;
                    item.onDetachedFromParent();
                    return null;
                }
            }
            return item;
        }

        public bool addItemToInventoryBool(Item item, bool makeActiveObject = false)
        {
            if (item is null || !couldInventoryAcceptThisItem(item)) return false;
            if (item.IsRecipe)
            {
                craftingRecipes.TryAdd(item.Name, 0);
                return true;
            }
            int before = item.Stack;
            Item left = addItemToInventory(item);
            if (left is null && makeActiveObject) CurrentToolIndex = Items.IndexOf(item) is int i and >= 0 ? i : CurrentToolIndex;
            if (left is null || left.Stack < before)
                Game1.addHUDMessage(new HUDMessage($"{item.DisplayName} x{before - (left?.Stack ?? 0)}", HUDMessage.newQuest_type));
            return left is null;
        }

        public bool couldInventoryAcceptThisItem(Item item)
        {
            if (item is null || item.IsRecipe) return true;
            int slots = Math.Min(MaxItems, Items.Count);
            if (Items.HasEmptySlots(MaxItems)) return true;
            for (int i = 0; i < slots; i++)
                if (Items[i] is not null && Items[i].canStackWith(item) && Items[i].Stack + item.Stack <= Items[i].maximumStackSize())
                    return true;
            return false;
        }

        public void addItemByMenuIfNecessary(Item item)
        {
            if (item is null) return;
            if (!addItemToInventoryBool(item))
                Game1.activeClickableMenu = new ItemGrabMenu(new List<Item> { item });
        }

        public void addItemsByMenuIfNecessary(List<Item> items)
        {
            List<Item> left = items.Where(item => item is not null && !addItemToInventoryBool(item)).ToList();
            if (left.Count > 0) Game1.activeClickableMenu = new ItemGrabMenu(left);
        }

        public bool removeFirstOfThisItemFromInventory(string itemId, int count = 1)
        {
            string qualified = ItemRegistry.QualifyItemId(itemId) ?? itemId;
            for (int i = 0; i < Items.Count && count > 0; i++)
            {
                if (Items[i]?.QualifiedItemId != qualified) continue;
                int take = Math.Min(count, Items[i].Stack);
                Items[i].Stack -= take;
                count -= take;
                if (Items[i].Stack <= 0) Items[i] = null;
            }
            return count == 0;
        }

        public override void update(GameTime time, GameLocation location)
        {
            FarmerSprite.update(time);
            CurrentTool?.tickUpdate(time, this);
            if (movementDirection < 0 || !CanMove || UsingTool || Game1.activeClickableMenu is not null) return;
            faceDirection(movementDirection);
            float pace = getMovementSpeed();
            Vector2 step = movementDirection switch { 0 => new(0, -pace), 1 => new(pace, 0), 3 => new(-pace, 0), _ => new(0, pace) };
            Rectangle next = GetBoundingBox();
            next.Offset((int)step.X, (int)step.Y);
            if (!location.isCollidingPosition(next, Game1.viewport, true, 0, false, this))
                Position += step;
            Warp warp = location.warps.FirstOrDefault(w => w.X == TilePoint.X && w.Y == TilePoint.Y);
            if (warp is not null)
                Game1.warpFarmer(warp.TargetName, warp.TargetX, warp.TargetY, FacingDirection);
        }

        public override void draw(SpriteBatch b)
        {
            FarmerRenderer.draw(b, this, Position, Math.Max(0f, StandingPixel.Y / 10000f + 0.0001f));
            (CurrentTool as FishingRod)?.draw(b, this);
        }
    }

    public class FarmerTeam
    {
        public readonly Dictionary<string, Inventory> globalInventories = new();
        public Inventory GetOrCreateGlobalInventory(string id)
        {
            if (!globalInventories.TryGetValue(id, out Inventory inventory))
                globalInventories[id] = inventory = new Inventory();
            return inventory;
        }
        public void AddIndividualMoney(Farmer who, int amount) => who.Money += amount;
    }

    public class NPC : Character
    {
        private Dictionary<int, SchedulePathDescription> schedule;
        public string DefaultMap;
        public Vector2 DefaultPosition;
        public int DefaultFacingDirection = 2;
        public bool followSchedule = true, ignoreScheduleToday;
        public int lastAttemptedSchedule = -1;
        public string ScheduleKey;
        public PathFindController temporaryController;
        public readonly List<SchedulePathDescription> queuedSchedulePaths = new();
        public readonly NetString endOfRouteBehaviorName = new();
        public readonly NetBool doingEndOfRouteAnimation = new();
        public List<FarmerSprite.AnimationFrame> routeAnimationFrames;
        public string endOfRouteMessage;
        public Dictionary<int, SchedulePathDescription> Schedule => schedule;
        public virtual bool IsVillager => true;

        public NPC() { }

        public NPC(AnimatedSprite sprite, Vector2 position, string defaultMap, int facingDir, string name)
        {
            Sprite = sprite; Position = position; DefaultPosition = position; DefaultMap = defaultMap;
            DefaultFacingDirection = facingDir; FacingDirection = facingDir; Name = name;
        }

        public override void faceDirection(int direction)
        {
            FacingDirection = direction;
            if (!doingEndOfRouteAnimation.Value) Sprite?.faceDirection(direction);
        }


        public virtual bool checkAction(Farmer who, GameLocation l)
        {
            if (!IsVillager || !who.IsLocalPlayer) return false;
            faceDirection(getGeneralDirectionTowards(who.Position));
            bool first = !who.friendshipData.TryGetValue(Name, out Friendship friendship) || !friendship.TalkedToToday;
            if (first) who.changeFriendship(20, this);
            who.friendshipData[Name].TalkedToToday = true;
            // Shows one of two fixed lines instead of the game's dialogue from content data; the
            // first talk of the day adds 20 friendship points.
            Game1.drawObjectDialogue($"{displayName}: {(first ? "Hi there! Nice to see you." : "Talk to you later.")}");
            return true;
        }

        public override void update(GameTime time, GameLocation location)
        {
            if (currentLocation != location) return;
            if (temporaryController is not null && temporaryController.update(time)) temporaryController = null;
            else if (controller is not null && controller.update(time)) controller = null;
            if (doingEndOfRouteAnimation.Value && routeAnimationFrames is { Count: > 0 })
            {
                Sprite.CurrentAnimation ??= routeAnimationFrames;
                Sprite.animateOnce(time);
            }
        }

        public override void draw(SpriteBatch b, float alpha) => base.draw(b, alpha);

        public override void Halt()
        {
            base.Halt();
            if (doingEndOfRouteAnimation.Value && routeAnimationFrames is not null) Sprite.setCurrentAnimation(routeAnimationFrames);
        }

        public bool TryLoadSchedule()
        {
            Dictionary<string, string> master;
            try { master = Game1.content.Load<Dictionary<string, string>>("Characters/schedules/" + Name); }
            catch (Exception) { schedule = null; return false; }
            // Only these four keys are tried, most specific first: "{season}_{day}", then the
            // short day name, then the season, then "default"; the game's lookup also tries other
            // keys, such as rainy-day ones.
            string[] keys = { $"{Game1.currentSeason}_{Game1.dayOfMonth}", Game1.shortDayNameFromDayOfSeason(Game1.dayOfMonth), Game1.currentSeason, "default" };
            string key = keys.FirstOrDefault(master.ContainsKey);
            if (key is null) { schedule = null; return false; }
            return TryLoadSchedule(key, parseMasterSchedule(key, master[key]));
        }

        public bool TryLoadSchedule(string key, Dictionary<int, SchedulePathDescription> schedule)
        {
            ScheduleKey = key;
            this.schedule = schedule;
            return schedule is not null;
        }

        // "time location x y facing [behaviour] [\"message\"]" entries separated by '/'.
        public Dictionary<int, SchedulePathDescription> parseMasterSchedule(string scheduleKey, string rawData)
        {
            // Only plain entries are read: the game's schedule commands such as GOTO and NOT
            // friendship are not understood, and an entry with fewer than four fields or a
            // non-numeric field throws. For "900 Town 10 20 2" the stop at 900 walks from the
            // previous stop (at first the default tile) to tile (10, 20) in Town, facing 2.
            var result = new Dictionary<int, SchedulePathDescription>();
            string location = DefaultMap;
            Point tile = new((int)(DefaultPosition.X / 64), (int)(DefaultPosition.Y / 64));
            foreach (string entry in rawData.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string message = entry.Contains('"') ? entry[(entry.IndexOf('"') + 1)..].TrimEnd('"') : null;
                string[] f = (message is null ? entry : entry[..entry.IndexOf('"')]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int time = int.Parse(f[0]);
                string target = f[1];
                int x = int.Parse(f[2]), y = int.Parse(f[3]), facing = f.Length > 4 ? int.Parse(f[4]) : 2;
                string behavior = f.Length > 5 ? f[5] : null;
                SchedulePathDescription path = pathfindToNextScheduleLocation(scheduleKey, location, tile.X, tile.Y, target, x, y, facing, behavior, message);
                path.time = time;
                result[time] = path;
                location = target;
                tile = new Point(x, y);
            }
            return result;
        }

        // Walks the warp graph from one location to another and joins the tile paths of each leg.
        public SchedulePathDescription pathfindToNextScheduleLocation(string scheduleKey, string startingLocation, int startingX, int startingY, string endingLocation, int endingX, int endingY, int finalFacingDirection, string endBehavior, string endMessage)
        {
            var points = new List<Point>();
            List<Warp> legs = Warp.FindRoute(startingLocation, endingLocation);
            string location = startingLocation;
            Point from = new(startingX, startingY);
            foreach (Warp leg in legs ?? new List<Warp>())
            {
                AddLeg(points, location, from, new Point(leg.X, leg.Y));
                points.Add(new Point(leg.TargetX, leg.TargetY));
                location = leg.TargetName;
                from = new Point(leg.TargetX, leg.TargetY);
            }
            AddLeg(points, location, from, new Point(endingX, endingY));
            var route = new Stack<Point>();
            for (int i = points.Count - 1; i >= 0; i--) route.Push(points[i]);
            return new SchedulePathDescription(route, finalFacingDirection, endBehavior, endMessage, endingLocation, new Point(endingX, endingY));
        }

        private void AddLeg(List<Point> points, string locationName, Point from, Point to)
        {
            GameLocation location = Game1.getLocationFromName(locationName);
            Stack<Point> path = location is null ? null : PathFindController.findPathForNPCSchedules(from, to, location, 30000, this);
            if (path is null) { if (from != to) points.Add(to); return; }
            points.AddRange(path);
        }

        // Runs the schedule stop that starts at this time, walking there (or warping when no walk is possible).
        public void checkSchedule(int timeOfDay)
        {
            if (!followSchedule || ignoreScheduleToday || schedule is null || !schedule.TryGetValue(timeOfDay, out SchedulePathDescription stop)) return;
            lastAttemptedSchedule = timeOfDay;
            if (doingEndOfRouteAnimation.Value) finishEndOfRouteAnimation();
            SchedulePathDescription route = currentLocation is null ? null
                : pathfindToNextScheduleLocation(ScheduleKey, currentLocation.Name, TilePoint.X, TilePoint.Y, stop.targetLocationName, stop.targetTile.X, stop.targetTile.Y, stop.facingDirection, stop.endOfRouteBehavior, stop.endOfRouteMessage);
            if (route is null || route.route.Count == 0)
            {
                GameLocation target = Game1.getLocationFromName(stop.targetLocationName);
                if (target is null) return;
                Game1.warpCharacter(this, target, new Vector2(stop.targetTile.X, stop.targetTile.Y));
                faceDirection(stop.facingDirection);
                getRouteEndBehaviorFunction(stop.endOfRouteBehavior, stop.endOfRouteMessage)?.Invoke(this, target);
                return;
            }
            controller = new PathFindController(route.route, this, currentLocation)
            {
                finalFacingDirection = stop.facingDirection,
                endBehaviorFunction = getRouteEndBehaviorFunction(stop.endOfRouteBehavior, stop.endOfRouteMessage)
            };
        }

        protected PathFindController.endBehavior getRouteEndBehaviorFunction(string behaviorName, string endMessage)
        {
            if (behaviorName is null && endMessage is null) return null;
            return (c, location) =>
            {
                if (endMessage is not null) endOfRouteMessage = endMessage;
                if (behaviorName is not null) startRouteBehavior(behaviorName);
            };
        }

        protected void startRouteBehavior(string behaviorName)
        {
            endOfRouteBehaviorName.Value = behaviorName;
            doingEndOfRouteAnimation.Value = true;
            Dictionary<string, string> animations = Game1.content.Load<Dictionary<string, string>>("Data/animationDescriptions");
            routeAnimationFrames = animations.TryGetValue(behaviorName, out string raw)
                ? raw.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(frame => new FarmerSprite.AnimationFrame(int.Parse(frame), 200)).ToList()
                : new List<FarmerSprite.AnimationFrame> { new(Sprite?.CurrentFrame ?? 0, 200) };
            Sprite?.setCurrentAnimation(routeAnimationFrames);
        }

        protected void finishEndOfRouteAnimation()
        {
            doingEndOfRouteAnimation.Value = false;
            endOfRouteBehaviorName.Value = null;
            routeAnimationFrames = null;
            Sprite?.StopAnimation();
            Sprite?.faceDirection(FacingDirection);
        }

        // Overnight: back home, route animation released, the new day's schedule loaded.
        public virtual void dayUpdate(int dayOfMonth)
        {
            if (doingEndOfRouteAnimation.Value) finishEndOfRouteAnimation();
            controller = null;
            temporaryController = null;
            queuedSchedulePaths.Clear();
            ignoreScheduleToday = false;
            followSchedule = true;
            lastAttemptedSchedule = -1;
            GameLocation home = Game1.getLocationFromName(DefaultMap);
            if (home is not null) Game1.warpCharacter(this, home, DefaultPosition / 64f);
            faceDirection(DefaultFacingDirection);
            TryLoadSchedule();
        }
    }

    public class FarmAnimal : Character
    {
        public readonly NetLong myID = new();
        public readonly NetLong ownerID = new();
        public readonly NetString type = new();
        public readonly NetBool wasPet = new();
        public readonly NetString currentProduce = new();
        public readonly NetInt friendshipTowardFarmer = new();
        public readonly NetInt age = new();

        public FarmAnimal(string type, long id, long ownerID)
        {
            this.type.Value = type; myID.Value = id; this.ownerID.Value = ownerID; Name = type;
            Sprite = new AnimatedSprite("Animals/" + type, 0, type.Contains("Chicken") ? 16 : 32, type.Contains("Chicken") ? 16 : 32);
            age.Value = 7;
        }

        /// <summary>
        /// Adulthood here is a fixed three days for every type, whereas the game reads the days to
        /// mature from each animal type's data.
        /// </summary>
        public bool isAdult() => age.Value >= 3;

        public void pet()
        {
            if (wasPet.Value) return;
            wasPet.Value = true;
            friendshipTowardFarmer.Value = Math.Min(1000, friendshipTowardFarmer.Value + 15);
            Game1.playSound("dwop");
        }

        // Unpetted animals lose friendship overnight; adults lay produce.
        public void dayUpdate()
        {
            if (!wasPet.Value) friendshipTowardFarmer.Value = Math.Max(0, friendshipTowardFarmer.Value - 10);
            wasPet.Value = false;
            age.Value++;
            currentProduce.Value = isAdult() && type.Value.Contains("Chicken") ? "176" : null;
        }
    }
}

namespace StardewValley.Characters
{
    public class Horse : NPC
    {
        public override bool IsVillager => false;
    }
}

namespace StardewValley.Monsters
{
    public class Monster : NPC
    {
        public readonly NetInt health = new(), maxHealth = new(), damageToFarmer = new(), resilience = new();
        public int Health { get => health.Value; set => health.Value = value; }
        public int MaxHealth { get => maxHealth.Value; set => maxHealth.Value = value; }
        public int DamageToFarmer { get => damageToFarmer.Value; set => damageToFarmer.Value = value; }
        public override bool IsVillager => false;
        public Monster(string name, Vector2 position)
        {
            Name = name; Position = position; Sprite = new AnimatedSprite("Characters/Monsters/" + name, 0, 16, 24);
            // Stats are fixed at 100 health and 5 damage instead of being read from the game's
            // monster data.
            Health = MaxHealth = 100; DamageToFarmer = 5;
        }

        private float attackCooldown;

        // Walks towards a farmer in the same location and hurts them on contact.
        public override void update(GameTime time, GameLocation location)
        {
            // Every monster here walks straight at the local player, whereas the game gives each
            // monster type its own movement.
            Farmer target = Game1.player;
            if (currentLocation != location || target?.currentLocation != location || Health <= 0) return;
            Vector2 delta = target.Position - Position;
            if (delta.Length() > 4f)
            {
                Position += Vector2.Normalize(delta) * speed;
                faceDirection(getGeneralDirectionTowards(target.Position));
            }
            attackCooldown -= (float)time.ElapsedGameTime.TotalMilliseconds;
            if (attackCooldown <= 0 && GetBoundingBox().Intersects(target.GetBoundingBox()))
            {
                target.takeDamage(DamageToFarmer);
                attackCooldown = 1000f;
            }
        }

        public override bool checkAction(Farmer who, GameLocation l) => false;

        public virtual int takeDamage(int damage, int xTrajectory, int yTrajectory, bool isBomb, double addedPrecision, Farmer who)
        {
            int dealt = Math.Max(1, damage - resilience.Value);
            Health -= dealt;
            if (Health <= 0) currentLocation?.characters.Remove(this);
            return dealt;
        }
    }
}

namespace StardewValley.Pathfinding
{
    public class SchedulePathDescription
    {
        public Stack<Point> route;
        public int time, facingDirection;
        public string endOfRouteBehavior, endOfRouteMessage, targetLocationName;
        public Point targetTile;
        public SchedulePathDescription(Stack<Point> route, int facingDirection, string endBehavior, string endMessage, string targetLocationName, Point targetTile)
        {
            this.route = route; this.facingDirection = facingDirection; endOfRouteBehavior = endBehavior; endOfRouteMessage = endMessage;
            this.targetLocationName = targetLocationName; this.targetTile = targetTile;
        }
    }

    public class PathFindController
    {
        public delegate void endBehavior(Character c, GameLocation location);
        public Stack<Point> pathToEndPoint;
        public Character character;
        public GameLocation location;
        public int finalFacingDirection = -1;
        public endBehavior endBehaviorFunction;

        public PathFindController(Stack<Point> pathToEndPoint, Character c, GameLocation l)
        {
            this.pathToEndPoint = pathToEndPoint; character = c; location = l;
        }

        // Moves the character along the path; stepping onto a warp leg carries it into the next location. True once arrived.
        public bool update(GameTime time)
        {
            if (pathToEndPoint is null || pathToEndPoint.Count == 0) return Arrive();
            Point next = pathToEndPoint.Peek();
            Vector2 target = new(next.X * 64, next.Y * 64);
            Vector2 delta = target - character.Position;
            float step = Math.Max(1, character.speed) * 2f;
            if (delta.Length() > step)
            {
                character.faceDirection(Math.Abs(delta.X) > Math.Abs(delta.Y) ? (delta.X > 0 ? 1 : 3) : (delta.Y > 0 ? 2 : 0));
                character.Position += Vector2.Normalize(delta) * step;
                character.Sprite?.Animate(time, character.FacingDirection * 4, 4, 150f);
                return false;
            }
            character.Position = target;
            pathToEndPoint.Pop();
            Warp warp = location.GetNpcWarps().FirstOrDefault(w => w.X == next.X && w.Y == next.Y);
            if (warp is not null && pathToEndPoint.Count > 0 && character is NPC npc)
            {
                GameLocation destination = Game1.getLocationFromName(warp.TargetName);
                if (destination is not null)
                {
                    Game1.warpCharacter(npc, destination, new Vector2(warp.TargetX, warp.TargetY));
                    location = destination;
                    if (pathToEndPoint.Peek() == new Point(warp.TargetX, warp.TargetY)) pathToEndPoint.Pop();
                }
            }
            return pathToEndPoint.Count == 0 && Arrive();
        }

        private bool Arrive()
        {
            character.Halt();
            if (finalFacingDirection >= 0) character.faceDirection(finalFacingDirection);
            endBehaviorFunction?.Invoke(character, location);
            return true;
        }

        // Breadth-first search over passable tiles; the end tile may be a door. Returns the steps after the start, or null.
        public static Stack<Point> findPathForNPCSchedules(Point startPoint, Point endPoint, GameLocation location, int limit, Character npc)
        {
            if (startPoint == endPoint) return new Stack<Point>();
            var previous = new Dictionary<Point, Point> { [startPoint] = startPoint };
            var queue = new Queue<Point>();
            queue.Enqueue(startPoint);
            Point[] directions = { new(0, -1), new(1, 0), new(0, 1), new(-1, 0) };
            while (queue.Count > 0 && previous.Count < limit)
            {
                Point current = queue.Dequeue();
                foreach (Point d in directions)
                {
                    Point next = new(current.X + d.X, current.Y + d.Y);
                    if (previous.ContainsKey(next) || !location.isTileOnMap(next.X, next.Y)) continue;
                    if (next != endPoint && !location.isTileWalkableForNpc(next, npc)) continue;
                    previous[next] = current;
                    if (next == endPoint)
                    {
                        var path = new Stack<Point>();
                        for (Point p = next; p != startPoint; p = previous[p]) path.Push(p);
                        return path;
                    }
                    queue.Enqueue(next);
                }
            }
            return null;
        }
    }
}
