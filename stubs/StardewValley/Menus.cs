// Stands in for the game's menus: clickable menus, inventory grids, the game menu's inventory page, the shop, the item grab menu, dialogue boxes and the fishing bar.
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley.Objects;
using StardewValley.Tools;

namespace StardewValley
{
    public class Response
    {
        public string responseKey, responseText;
        public Response(string responseKey, string responseText) { this.responseKey = responseKey; this.responseText = responseText; }
    }
}

namespace StardewValley.Menus
{
    public class ClickableComponent
    {
        public Rectangle bounds;
        public string name, label;
        public int myID = -500, upNeighborID = -1, downNeighborID = -1, leftNeighborID = -1, rightNeighborID = -1;
        public bool fullyImmutable, visible = true;
        public float scale = 1f;
        public ClickableComponent(Rectangle bounds, string name) { this.bounds = bounds; this.name = name; }
        public ClickableComponent(Rectangle bounds, string name, string label) : this(bounds, name) { this.label = label; }
        public virtual bool containsPoint(int x, int y) => visible && bounds.Contains(x, y);
    }

    public class ClickableTextureComponent : ClickableComponent
    {
        public Texture2D texture;
        public Rectangle sourceRect;
        public string hoverText;
        public ClickableTextureComponent(Rectangle bounds, Texture2D texture, Rectangle sourceRect, float scale)
            : this(null, bounds, null, null, texture, sourceRect, scale) { }
        public ClickableTextureComponent(string name, Rectangle bounds, string label, string hoverText, Texture2D texture, Rectangle sourceRect, float scale)
            : base(bounds, name, label)
        {
            this.texture = texture; this.sourceRect = sourceRect; this.scale = scale; this.hoverText = hoverText;
        }
        public void draw(SpriteBatch b) => draw(b, Color.White, 0.86f + bounds.Y / 20000f);
        public void draw(SpriteBatch b, Color c, float layerDepth)
        {
            if (!visible || texture is null) return;
            b.Draw(texture, new Vector2(bounds.X, bounds.Y), sourceRect, c, 0f, Vector2.Zero, scale, SpriteEffects.None, layerDepth);
        }
    }

    public abstract class IClickableMenu
    {
        public delegate void onExit();
        public const int borderWidth = 40;
        public int xPositionOnScreen, yPositionOnScreen, width, height;
        public onExit exitFunction;
        public ClickableTextureComponent upperRightCloseButton;

        protected IClickableMenu() { }
        protected IClickableMenu(int x, int y, int width, int height, bool showUpperRightCloseButton = false)
        {
            xPositionOnScreen = x; yPositionOnScreen = y; this.width = width; this.height = height;
            if (showUpperRightCloseButton) initializeUpperRightCloseButton();
        }

        public void initializeUpperRightCloseButton()
            => upperRightCloseButton = new ClickableTextureComponent("close", new Rectangle(xPositionOnScreen + width - 48, yPositionOnScreen - 8, 48, 48), null, null, Game1.mouseCursors, new Rectangle(337, 494, 12, 12), 4f) { myID = 500 };

        public virtual void receiveLeftClick(int x, int y, bool playSound = true)
        {
            if (upperRightCloseButton?.containsPoint(x, y) == true && readyToClose()) exitThisMenu(playSound);
        }
        public virtual void receiveRightClick(int x, int y, bool playSound = true) { }
        public virtual void performHoverAction(int x, int y) { }
        public virtual void receiveScrollWheelAction(int direction) { }
        public virtual void receiveKeyPress(Keys key)
        {
            // The exit keys are fixed to Escape and E in this stub, while the game checks the key
            // against the menu-button binding in the player's options.
            if ((key == Keys.Escape || key == Keys.E) && readyToClose()) exitThisMenu();
        }
        public virtual void update(GameTime time) { }
        public virtual void draw(SpriteBatch b) => upperRightCloseButton?.draw(b);
        public virtual bool readyToClose() => true;
        public virtual void emergencyShutDown() { }
        protected virtual void cleanupBeforeExit() { }

        public void exitThisMenu(bool playSound = true)
        {
            cleanupBeforeExit();
            if (Game1.activeClickableMenu == this) Game1.activeClickableMenu = null;
            if (playSound) Game1.playSound("bigDeSelect");
            exitFunction?.Invoke();
        }

        public bool isWithinBounds(int x, int y) => x - xPositionOnScreen < width && x - xPositionOnScreen >= 0 && y - yPositionOnScreen < height && y - yPositionOnScreen >= 0;

        public static void drawTextureBox(SpriteBatch b, int x, int y, int width, int height, Color color)
            => drawTextureBox(b, Game1.menuTexture, new Rectangle(0, 256, 60, 60), x, y, width, height, color);

        /// <summary>
        /// This stub stretches the whole source rectangle over the box and ignores the scale
        /// argument, while the game builds the box from the source's corners, edges and centre so
        /// the border keeps its size.
        /// </summary>
        public static void drawTextureBox(SpriteBatch b, Texture2D texture, Rectangle sourceRect, int x, int y, int width, int height, Color color, float scale = 1f, bool drawShadow = true, float draw_layer = -1f)
        {
            if (texture is null) return;
            float layer = draw_layer < 0 ? 0.8f - y * 1E-06f : draw_layer;
            if (drawShadow) b.Draw(texture, new Rectangle(x - 8, y + 8, width, height), sourceRect, Color.Black * 0.4f, 0f, Vector2.Zero, SpriteEffects.None, layer - 0.0001f);
            b.Draw(texture, new Rectangle(x, y, width, height), sourceRect, color, 0f, Vector2.Zero, SpriteEffects.None, layer);
        }

        public static void drawHoverText(SpriteBatch b, string text, SpriteFont font, int xOffset = 0, int yOffset = 0, int moneyAmountToDisplayAtBottom = -1, string boldTitleText = null, int healAmountToDisplay = -1, string[] buffIconsToDisplay = null, Item hoveredItem = null)
            => drawHoverText(b, new StringBuilder(text ?? ""), font, xOffset, yOffset, moneyAmountToDisplayAtBottom, boldTitleText, healAmountToDisplay, buffIconsToDisplay, hoveredItem);

        // The tooltip box: bold title, the hovered item's category line, the text and an optional price.
        public static void drawHoverText(SpriteBatch b, StringBuilder text, SpriteFont font, int xOffset = 0, int yOffset = 0, int moneyAmountToDisplayAtBottom = -1, string boldTitleText = null, int healAmountToDisplay = -1, string[] buffIconsToDisplay = null, Item hoveredItem = null, int currencySymbol = 0, string extraItemToShowIndex = null, int extraItemToShowAmount = -1, int overrideX = -1, int overrideY = -1, float alpha = 1f)
        {
            // The heal amount, buff icons, currency symbol and extra trade-item arguments are
            // ignored here, and the text is never wrapped, while the game draws energy and health
            // gains, buff lines and trade costs from these arguments.
            if (text is null || text.Length == 0) return;
            var lines = new List<(string Text, SpriteFont Font, Color Color)>();
            if (!string.IsNullOrEmpty(boldTitleText)) lines.Add((boldTitleText, Game1.dialogueFont, Game1.textColor));
            if (hoveredItem is not null)
            {
                string category = hoveredItem.getCategoryName();
                if (!string.IsNullOrEmpty(category)) lines.Add((category, font, hoveredItem.getCategoryColor()));
            }
            lines.Add((text.ToString(), font, Game1.textColor));
            if (moneyAmountToDisplayAtBottom > -1) lines.Add((moneyAmountToDisplayAtBottom + "g", font, Game1.textColor));
            int width = (int)lines.Max(line => line.Font.MeasureString(line.Text).X) + 32;
            int height = (int)lines.Sum(line => line.Font.MeasureString(line.Text).Y) + 32;
            int x = overrideX != -1 ? overrideX : Game1.getMouseX() + 32 + xOffset;
            int y = overrideY != -1 ? overrideY : Game1.getMouseY() + 32 + yOffset;
            x = Math.Max(0, Math.Min(x, Game1.uiViewport.Width - width));
            y = Math.Max(0, Math.Min(y, Game1.uiViewport.Height - height));
            drawTextureBox(b, Game1.menuTexture, new Rectangle(0, 256, 60, 60), x, y, width, height, Color.White * alpha);
            float lineY = y + 16;
            foreach (var line in lines)
            {
                b.DrawString(line.Font, line.Text, new Vector2(x + 16, lineY), line.Color * alpha, 0f, Vector2.Zero, 1f, SpriteEffects.None, 0.88f);
                lineY += line.Font.MeasureString(line.Text).Y;
            }
        }

        public static void drawToolTip(SpriteBatch b, string hoverText, string hoverTitle, Item hoveredItem, bool heldItem = false, int healAmountToDisplay = -1, int moneyAmountToShowAtBottom = -1)
            => drawHoverText(b, new StringBuilder(hoverText ?? ""), Game1.smallFont, heldItem ? 40 : 0, heldItem ? 40 : 0, moneyAmountToShowAtBottom, hoverTitle, healAmountToDisplay, null, hoveredItem);

        public void drawMouse(SpriteBatch b)
        {
            if (Game1.mouseCursors is not null)
                b.Draw(Game1.mouseCursors, new Vector2(Game1.getMouseX(), Game1.getMouseY()), Game1.getSourceRectForStandardTileSheet(Game1.mouseCursors, Game1.mouseCursor, 16, 16), Color.White, 0f, Vector2.Zero, 4f, SpriteEffects.None, 1f);
        }

        protected static Rectangle Centered(int width, int height)
            => new(Game1.uiViewport.Width / 2 - width / 2, Game1.uiViewport.Height / 2 - height / 2, width, height);
    }

    public class InventoryMenu : IClickableMenu
    {
        public delegate bool highlightThisItem(Item i);
        public readonly List<ClickableComponent> inventory = new();
        public IList<Item> actualInventory;
        public highlightThisItem highlightMethod;
        public int capacity, rows;

        public InventoryMenu(int xPosition, int yPosition, bool playerInventory, IList<Item> actualInventory = null, highlightThisItem highlightMethod = null, int capacity = -1, int rows = 3, int horizontalGap = 0, int verticalGap = 0)
        {
            this.actualInventory = actualInventory ?? Game1.player.Items;
            this.highlightMethod = highlightMethod ?? highlightAllItems;
            this.capacity = capacity == -1 ? (playerInventory ? Game1.player.MaxItems : 36) : capacity;
            this.rows = Math.Max(rows, (this.capacity + 11) / 12);
            int columns = Math.Max(1, this.capacity / this.rows);
            xPositionOnScreen = xPosition; yPositionOnScreen = yPosition;
            width = columns * 64; height = this.rows * 68;
            for (int i = 0; i < this.capacity; i++)
                inventory.Add(new ClickableComponent(new Rectangle(xPosition + i % columns * (64 + horizontalGap), yPosition + i / columns * (68 + verticalGap), 64, 64), i.ToString()) { myID = i });
        }

        public static bool highlightAllItems(Item i) => true;

        public int getInventoryPositionOfClick(int x, int y)
        {
            for (int i = 0; i < inventory.Count; i++)
                if (inventory[i].containsPoint(x, y)) return i;
            return -1;
        }

        private Item SlotItem(int index) => index < actualInventory.Count ? actualInventory[index] : null;
        private void SetSlot(int index, Item item)
        {
            while (actualInventory.Count <= index) actualInventory.Add(null);
            actualInventory[index] = item;
        }

        // Places, stacks or swaps the held item with the clicked slot; returns what is now held.
        public Item leftClick(int x, int y, Item toPlace, bool playSound = true)
        {
            int index = getInventoryPositionOfClick(x, y);
            if (index < 0) return toPlace;
            Item current = SlotItem(index);
            if (toPlace is null)
            {
                if (current is null || !highlightMethod(current)) return null;
                SetSlot(index, null);
                if (playSound) Game1.playSound("pickUpItem");
                return current;
            }
            if (current is not null && current.canStackWith(toPlace))
            {
                toPlace.Stack = current.addToStack(toPlace);
                return toPlace.Stack > 0 ? toPlace : null;
            }
            SetSlot(index, toPlace);
            if (playSound) Game1.playSound("stoneStep");
            return current;
        }

        // Takes one from the clicked stack onto the held item.
        public Item rightClick(int x, int y, Item toAddTo)
        {
            int index = getInventoryPositionOfClick(x, y);
            Item current = index < 0 ? null : SlotItem(index);
            if (current is null) return toAddTo;
            if (toAddTo is not null && (!toAddTo.canStackWith(current) || toAddTo.Stack >= toAddTo.maximumStackSize())) return toAddTo;
            Item one = current.getOne();
            current.Stack--;
            if (current.Stack <= 0) SetSlot(index, null);
            if (toAddTo is null) return one;
            toAddTo.Stack++;
            return toAddTo;
        }

        public Item hover(int x, int y)
        {
            int index = getInventoryPositionOfClick(x, y);
            return index < 0 ? null : SlotItem(index);
        }

        public override void draw(SpriteBatch b)
        {
            for (int i = 0; i < inventory.Count; i++)
            {
                Rectangle slot = inventory[i].bounds;
                if (Game1.menuTexture is not null)
                    b.Draw(Game1.menuTexture, slot, Game1.getSourceRectForStandardTileSheet(Game1.menuTexture, 10), Color.White, 0f, Vector2.Zero, SpriteEffects.None, 0.5f);
                Item item = SlotItem(i);
                item?.drawInMenu(b, new Vector2(slot.X, slot.Y), 1f, highlightMethod(item) ? 1f : 0.25f, 0.865f, StackDrawType.Draw);
            }
        }
    }

    public abstract class MenuWithInventory : IClickableMenu
    {
        public Item heldItem, hoveredItem;
        public string hoverText = "", hoverTitle = "";
        public InventoryMenu inventory;
        public ClickableTextureComponent trashCan, okButton;

        protected MenuWithInventory(int width = 832, int height = 600)
        {
            Rectangle r = Centered(width, height);
            xPositionOnScreen = r.X; yPositionOnScreen = r.Y; this.width = width; this.height = height;
            inventory = new InventoryMenu(r.X + 32, r.Y + height - 300, true);
            trashCan = new ClickableTextureComponent("trash", new Rectangle(r.Right - 96, r.Y + height - 300, 64, 104), null, null, Game1.mouseCursors, new Rectangle(564, 102, 18, 26), 4f) { myID = 5948 };
            okButton = new ClickableTextureComponent("OK", new Rectangle(r.Right - 96, r.Bottom - 96, 64, 64), null, null, Game1.mouseCursors, new Rectangle(128, 256, 64, 64), 1f) { myID = 4857 };
        }

        protected override void cleanupBeforeExit()
        {
            if (heldItem is null) return;
            Item left = Game1.player.addItemToInventory(heldItem);
            if (left is not null) Game1.createItemDebris(left, Game1.player.getStandingPosition(), Game1.player.FacingDirection);
            heldItem = null;
        }

        public override void emergencyShutDown() => cleanupBeforeExit();

        public override void performHoverAction(int x, int y)
        {
            hoveredItem = inventory.hover(x, y);
            hoverText = hoveredItem?.getDescription() ?? "";
            hoverTitle = hoveredItem?.DisplayName ?? "";
        }

        public override void draw(SpriteBatch b)
        {
            drawTextureBox(b, xPositionOnScreen, yPositionOnScreen, width, height, Color.White);
            inventory.draw(b);
            trashCan.draw(b);
            okButton.draw(b);
            heldItem?.drawInMenu(b, new Vector2(Game1.getMouseX() + 8, Game1.getMouseY() + 8), 1f);
            if (hoveredItem is not null && heldItem is null) drawToolTip(b, hoverText, hoverTitle, hoveredItem);
        }
    }

    public class ItemGrabMenu : MenuWithInventory
    {
        public delegate void behaviorOnItemSelect(Item item, Farmer who);
        public const int source_none = 0, source_chest = 1, source_fishingChest = 3;
        public InventoryMenu ItemsToGrabMenu;
        public int source;
        public object context;
        public bool essential;
        public behaviorOnItemSelect behaviorFunction, behaviorOnItemGrab;

        public ItemGrabMenu(IList<Item> inventory, object context = null)
            : this(inventory, false, true, null, null, null, null, false, true, true, true, false, context is FishingRod ? source_fishingChest : source_none, null, -1, context) { }

        /// <summary>
        /// Only the highlight function, the two behaviour callbacks, source and context are kept in
        /// this stub, and the reverseGrab, showReceivingMenu, message, snapToBottom,
        /// canBeExitedWithKey, playRightClickSound, allowRightClick, showOrganizeButton, sourceItem
        /// and whichSpecialButton arguments are ignored, while the game's menu uses them to change
        /// its layout, buttons and click handling.
        /// </summary>
        public ItemGrabMenu(IList<Item> inventory, bool reverseGrab, bool showReceivingMenu, InventoryMenu.highlightThisItem highlightFunction, behaviorOnItemSelect behaviorOnItemSelectFunction, string message, behaviorOnItemSelect behaviorOnItemGrab = null, bool snapToBottom = false, bool canBeExitedWithKey = false, bool playRightClickSound = true, bool allowRightClick = true, bool showOrganizeButton = false, int source = 0, Item sourceItem = null, int whichSpecialButton = -1, object context = null)
        {
            behaviorFunction = behaviorOnItemSelectFunction;
            this.behaviorOnItemGrab = behaviorOnItemGrab;
            this.source = source;
            this.context = context;
            ItemsToGrabMenu = new InventoryMenu(xPositionOnScreen + 32, yPositionOnScreen + 32, false, inventory, highlightFunction, Math.Max(36, inventory.Count));
        }

        public ItemGrabMenu setEssential(bool essential)
        {
            this.essential = essential;
            return this;
        }

        public override bool readyToClose() => !essential || areAllItemsTaken() && heldItem is null;

        public bool areAllItemsTaken() => ItemsToGrabMenu.actualInventory.All(item => item is null || item.Stack <= 0);

        public static void organizeItemsInList(IList<Item> items)
        {
            List<Item> sorted = items.Where(i => i is not null).OrderBy(i => i.Category).ThenBy(i => i.Name).ThenByDescending(i => i.Quality).ToList();
            int count = items.Count;
            for (int i = 0; i < count; i++) items[i] = i < sorted.Count ? sorted[i] : null;
        }

        // Grab-area clicks take the item and move it straight into the backpack when it fits; backpack clicks place or swap; the trash can and outside-the-menu drop it.
        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            if (okButton.containsPoint(x, y) && readyToClose()) { exitThisMenu(playSound); return; }
            if (heldItem is not null && trashCan.containsPoint(x, y))
            {
                Utility.trashItem(heldItem);
                heldItem = null;
                return;
            }
            int grab = ItemsToGrabMenu.getInventoryPositionOfClick(x, y);
            if (grab >= 0 && heldItem is null)
            {
                Item taken = ItemsToGrabMenu.leftClick(x, y, null, playSound);
                if (taken is null) return;
                behaviorOnItemGrab?.Invoke(taken, Game1.player);
                heldItem = Game1.player.addItemToInventoryBool(taken) ? null : taken;
                return;
            }
            if (inventory.getInventoryPositionOfClick(x, y) >= 0)
            {
                Item before = heldItem;
                heldItem = inventory.leftClick(x, y, heldItem, playSound);
                if (before is null && heldItem is not null && source == source_chest)
                {
                    ItemsToGrabMenu.actualInventory.Add(heldItem);
                    behaviorFunction?.Invoke(heldItem, Game1.player);
                    heldItem = null;
                }
                return;
            }
            if (heldItem is not null && !isWithinBounds(x, y))
            {
                Game1.createItemDebris(heldItem, Game1.player.getStandingPosition(), Game1.player.FacingDirection);
                heldItem = null;
            }
        }

        public override void receiveRightClick(int x, int y, bool playSound = true)
        {
            int grab = ItemsToGrabMenu.getInventoryPositionOfClick(x, y);
            if (grab >= 0)
            {
                heldItem = ItemsToGrabMenu.rightClick(x, y, heldItem);
                if (heldItem is not null) behaviorOnItemGrab?.Invoke(heldItem, Game1.player);
                return;
            }
            if (inventory.getInventoryPositionOfClick(x, y) >= 0)
                heldItem = inventory.rightClick(x, y, heldItem);
        }

        public override void receiveKeyPress(Keys key)
        {
            if (key == Keys.Escape && readyToClose()) exitThisMenu();
        }

        public override void performHoverAction(int x, int y)
        {
            base.performHoverAction(x, y);
            Item grabHover = ItemsToGrabMenu.hover(x, y);
            if (grabHover is null) return;
            hoveredItem = grabHover;
            hoverText = grabHover.getDescription();
            hoverTitle = grabHover.DisplayName;
        }

        public override void draw(SpriteBatch b)
        {
            base.draw(b);
            ItemsToGrabMenu.draw(b);
        }
    }

    public class InventoryPage : IClickableMenu
    {
        public InventoryMenu inventory;
        public string hoverText = "", hoverTitle = "";
        public Item hoveredItem;
        public readonly List<ClickableComponent> equipmentIcons = new();
        public ClickableTextureComponent organizeButton, trashCan, junimoNoteIcon;

        public InventoryPage(int x, int y, int width, int height) : base(x, y, width, height)
        {
            inventory = new InventoryMenu(x + 32, y + 32, true);
            int top = y + inventory.height + 64;
            string[] slots = { "Hat", "Shirt", "Pants", "Boots", "Left Ring", "Right Ring" };
            for (int i = 0; i < slots.Length; i++)
                equipmentIcons.Add(new ClickableComponent(new Rectangle(x + 32 + i / 3 * 64, top + i % 3 * 64, 64, 64), slots[i]) { myID = 101 + i });
            organizeButton = new ClickableTextureComponent("organize", new Rectangle(x + width - 96, y + 32, 64, 64), null, "Organize", Game1.mouseCursors, new Rectangle(162, 440, 16, 16), 4f) { myID = 106 };
            trashCan = new ClickableTextureComponent("trash", new Rectangle(x + width - 96, top, 64, 104), null, null, Game1.mouseCursors, new Rectangle(564, 102, 18, 26), 4f) { myID = 105 };
        }

        private static Item Equipped(string slot) => slot switch
        {
            "Hat" => Game1.player.hat.Value, "Shirt" => Game1.player.shirtItem.Value,
            "Pants" => Game1.player.pantsItem.Value, "Boots" => Game1.player.boots.Value, _ => null
        };

        private static bool TryEquip(string slot, Item item)
        {
            Farmer p = Game1.player;
            switch (slot)
            {
                case "Hat" when item is null or Hat: p.hat.Value = (Hat)item; return true;
                case "Shirt" when item is null or Clothing { clothesType.Value: Clothing.SHIRT }: p.shirtItem.Value = (Clothing)item; return true;
                case "Pants" when item is null or Clothing { clothesType.Value: Clothing.PANTS }: p.pantsItem.Value = (Clothing)item; return true;
                case "Boots" when item is null or Boots: p.boots.Value = (Boots)item; return true;
                default: return false;
            }
        }

        // Backpack clicks move the cursor item; equipment slots swap with it when it fits; the trash can destroys it.
        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            Farmer player = Game1.player;
            foreach (ClickableComponent icon in equipmentIcons)
            {
                if (!icon.containsPoint(x, y)) continue;
                Item old = Equipped(icon.name);
                if (TryEquip(icon.name, player.CursorSlotItem))
                {
                    player.CursorSlotItem = old;
                    if (playSound) Game1.playSound("grassyStep");
                }
                return;
            }
            if (inventory.getInventoryPositionOfClick(x, y) >= 0)
            {
                player.CursorSlotItem = inventory.leftClick(x, y, player.CursorSlotItem, playSound);
                return;
            }
            if (trashCan?.containsPoint(x, y) == true && player.CursorSlotItem is not null)
            {
                Utility.trashItem(player.CursorSlotItem);
                player.CursorSlotItem = null;
                return;
            }
            if (organizeButton?.containsPoint(x, y) == true) ItemGrabMenu.organizeItemsInList(player.Items);
        }

        public override void receiveRightClick(int x, int y, bool playSound = true)
            => Game1.player.CursorSlotItem = inventory.rightClick(x, y, Game1.player.CursorSlotItem);

        public override void performHoverAction(int x, int y)
        {
            hoveredItem = inventory.hover(x, y)
                ?? equipmentIcons.Where(icon => icon.containsPoint(x, y)).Select(icon => Equipped(icon.name)).FirstOrDefault();
            hoverText = hoveredItem?.getDescription() ?? "";
            hoverTitle = hoveredItem?.DisplayName ?? "";
        }

        public override void draw(SpriteBatch b)
        {
            inventory.draw(b);
            foreach (ClickableComponent icon in equipmentIcons)
            {
                if (Game1.menuTexture is not null && icon.name is "Hat" or "Shirt" or "Pants" or "Boots" or "Left Ring" or "Right Ring")
                    b.Draw(Game1.menuTexture, icon.bounds, Game1.getSourceRectForStandardTileSheet(Game1.menuTexture, 10), Color.White);
                Equipped(icon.name)?.drawInMenu(b, new Vector2(icon.bounds.X, icon.bounds.Y), icon.scale, 1f, 0.866f, StackDrawType.Hide);
            }
            organizeButton?.draw(b);
            trashCan?.draw(b);
            Game1.player.CursorSlotItem?.drawInMenu(b, new Vector2(Game1.getMouseX() + 16, Game1.getMouseY() + 16), 1f);
            if (!string.IsNullOrEmpty(hoverText)) drawToolTip(b, hoverText, hoverTitle, hoveredItem);
        }
    }

    public class GameMenu : IClickableMenu
    {
        public readonly List<IClickableMenu> pages = new();
        public int currentTab;

        public GameMenu() : base(Game1.uiViewport.Width / 2 - 416, Game1.uiViewport.Height / 2 - 320, 832, 640, true)
        {
            // Only the inventory page is added in this stub, while the game's menu also builds its
            // other tabs, such as skills, social, map, crafting, collections and options.
            pages.Add(new InventoryPage(xPositionOnScreen, yPositionOnScreen, width, height));
            Game1.playSound("bigSelect");
        }

        public IClickableMenu GetCurrentPage() => pages[currentTab];
        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            base.receiveLeftClick(x, y, playSound);
            if (Game1.activeClickableMenu == this) GetCurrentPage().receiveLeftClick(x, y, playSound);
        }
        public override void receiveRightClick(int x, int y, bool playSound = true) => GetCurrentPage().receiveRightClick(x, y, playSound);
        public override void performHoverAction(int x, int y) => GetCurrentPage().performHoverAction(x, y);
        public override void receiveScrollWheelAction(int direction) => GetCurrentPage().receiveScrollWheelAction(direction);
        public override bool readyToClose() => Game1.player.CursorSlotItem is null;
        public override void emergencyShutDown()
        {
            if (Game1.player.CursorSlotItem is null) return;
            Game1.player.addItemToInventory(Game1.player.CursorSlotItem);
            Game1.player.CursorSlotItem = null;
        }
        public override void draw(SpriteBatch b)
        {
            drawTextureBox(b, xPositionOnScreen, yPositionOnScreen, width, height, Color.White);
            GetCurrentPage().draw(b);
            upperRightCloseButton?.draw(b);
        }
    }

    public class ItemStockInformation
    {
        public int Price, Stock;
        public string TradeItem;
        public int? TradeItemCount;
        public ItemStockInformation(int price, int stock, string tradeItem = null, int? tradeItemCount = null)
        {
            Price = price; Stock = stock; TradeItem = tradeItem; TradeItemCount = tradeItemCount;
        }
    }

    public class ShopMenu : IClickableMenu
    {
        public const int itemsPerPage = 4;
        public string ShopId;
        public int currency, currentItemIndex;
        public readonly List<ISalable> forSale = new();
        public readonly List<ClickableComponent> forSaleButtons = new();
        public Dictionary<ISalable, ItemStockInformation> itemPriceAndStock;
        public ISalable heldItem, hoveredItem;
        public InventoryMenu inventory;
        public string hoverText = "";

        public ShopMenu(string shopId, Dictionary<ISalable, ItemStockInformation> itemPriceAndStock, int currency = 0, string who = null)
            : base(Game1.uiViewport.Width / 2 - 500, Game1.uiViewport.Height / 2 - 340, 1000, 680, true)
        {
            ShopId = shopId;
            this.itemPriceAndStock = itemPriceAndStock;
            this.currency = currency;
            forSale.AddRange(itemPriceAndStock.Keys);
            for (int i = 0; i < itemsPerPage; i++)
                forSaleButtons.Add(new ClickableComponent(new Rectangle(xPositionOnScreen + 16, yPositionOnScreen + 16 + i * 84, width - 32, 80), i.ToString()) { myID = 3546 + i });
            inventory = new InventoryMenu(xPositionOnScreen + 32, yPositionOnScreen + 16 + itemsPerPage * 84 + 16, true, highlightMethod: item => item.Price > 0);
            Game1.playSound("dwop");
        }

        /// <summary>
        /// Any currency other than money reads as 0 in this stub and is never charged, while the
        /// game's shop also tracks festival tokens, casino coins and Qi gems.
        /// </summary>
        public static int getPlayerCurrencyAmount(Farmer who, int currencyType) => currencyType == 0 ? who.Money : 0;

        public static void chargePlayer(Farmer who, int currencyType, int amount)
        {
            if (currencyType == 0) who.Money -= amount;
        }

        public bool HasTradeItem(string itemId, int count)
            => Game1.player.Items.CountId(ItemRegistry.QualifyItemId(itemId) ?? itemId) >= count;

        // Buys stockToBuy of the item into the held stack, paying money and any trade items; false when it can't be bought.
        public bool tryToPurchaseItem(ISalable item, ISalable held_item, int stockToBuy, int x, int y)
        {
            if (!itemPriceAndStock.TryGetValue(item, out ItemStockInformation stock)) return false;
            if (held_item is not null && (!held_item.canStackWith(item) || held_item.Stack + stockToBuy > held_item.maximumStackSize())) return false;
            stockToBuy = Math.Min(stockToBuy, stock.Stock);
            if (stockToBuy <= 0) return false;
            int price = stock.Price * stockToBuy;
            int tradeCount = stock.TradeItem is null ? 0 : stockToBuy * (stock.TradeItemCount ?? 5);
            if (getPlayerCurrencyAmount(Game1.player, currency) < price || stock.TradeItem is not null && !HasTradeItem(stock.TradeItem, tradeCount))
            {
                Game1.playSound("cancel");
                return false;
            }
            chargePlayer(Game1.player, currency, price);
            if (stock.TradeItem is not null) Game1.player.removeFirstOfThisItemFromInventory(stock.TradeItem, tradeCount);
            if (item.IsRecipe)
            {
                Game1.player.craftingRecipes.TryAdd(item.Name, 0);
                stock.Stock = 0;
                Game1.playSound("newRecipe");
            }
            else
            {
                if (held_item is not null) held_item.Stack += stockToBuy;
                else
                {
                    ISalable bought = item.GetSalableInstance();
                    bought.Stack = stockToBuy;
                    heldItem = bought;
                }
                if (stock.Stock != int.MaxValue) stock.Stock -= stockToBuy;
                Game1.playSound("purchaseClick");
            }
            if (stock.Stock <= 0)
            {
                forSale.Remove(item);
                itemPriceAndStock.Remove(item);
            }
            return true;
        }

        private int ClickedRow(int x, int y)
        {
            for (int row = 0; row < forSaleButtons.Count; row++)
                if (currentItemIndex + row < forSale.Count && forSaleButtons[row].containsPoint(x, y)) return currentItemIndex + row;
            return -1;
        }

        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            base.receiveLeftClick(x, y, playSound);
            if (Game1.activeClickableMenu != this) return;
            int index = ClickedRow(x, y);
            if (index >= 0)
            {
                if (tryToPurchaseItem(forSale[index], heldItem, 1, x, y) && heldItem is Item held)
                    heldItem = Game1.player.addItemToInventory(held);
                return;
            }
            if (inventory.getInventoryPositionOfClick(x, y) < 0) return;
            if (heldItem is Item carried)
            {
                heldItem = inventory.leftClick(x, y, carried, playSound);
                return;
            }
            Item sold = inventory.leftClick(x, y, null, false);
            if (sold is null) return;
            Game1.player.Money += sold.sellToStorePrice(Game1.player.UniqueMultiplayerID) * sold.Stack;
            Game1.playSound("sell");
        }

        public override void receiveRightClick(int x, int y, bool playSound = true)
        {
            int index = ClickedRow(x, y);
            if (index >= 0)
            {
                tryToPurchaseItem(forSale[index], heldItem, 1, x, y);
                return;
            }
            if (heldItem is Item carried && inventory.getInventoryPositionOfClick(x, y) >= 0)
                heldItem = inventory.leftClick(x, y, carried, playSound);
        }

        public override void receiveScrollWheelAction(int direction)
            => currentItemIndex = Math.Clamp(currentItemIndex + (direction > 0 ? -1 : 1), 0, Math.Max(0, forSale.Count - itemsPerPage));

        public override void performHoverAction(int x, int y)
        {
            int index = ClickedRow(x, y);
            hoveredItem = index >= 0 ? forSale[index] : inventory.hover(x, y);
            hoverText = hoveredItem?.getDescription() ?? "";
        }

        public override bool readyToClose() => heldItem is null;

        protected override void cleanupBeforeExit()
        {
            if (heldItem is Item held) heldItem = Game1.player.addItemToInventory(held);
        }

        public override void draw(SpriteBatch b)
        {
            drawTextureBox(b, xPositionOnScreen, yPositionOnScreen, width, height, Color.White);
            for (int row = 0; row < forSaleButtons.Count && currentItemIndex + row < forSale.Count; row++)
            {
                ISalable item = forSale[currentItemIndex + row];
                Rectangle r = forSaleButtons[row].bounds;
                drawTextureBox(b, Game1.mouseCursors, new Rectangle(384, 396, 15, 15), r.X, r.Y, r.Width, r.Height, Color.White, 4f, false);
                item.drawInMenu(b, new Vector2(r.X + 8, r.Y + 8), 1f, 1f, 0.9f, StackDrawType.Draw, Color.White, true);
                b.DrawString(Game1.dialogueFont, item.DisplayName, new Vector2(r.X + 96, r.Y + 20), Game1.textColor);
                b.DrawString(Game1.dialogueFont, itemPriceAndStock[item].Price + "g", new Vector2(r.Right - 160, r.Y + 20), Game1.textColor);
            }
            inventory.draw(b);
            upperRightCloseButton?.draw(b);
            if (hoveredItem is Item hovered) drawToolTip(b, hoverText, hovered.DisplayName, hovered);
            heldItem?.drawInMenu(b, new Vector2(Game1.getMouseX() + 8, Game1.getMouseY() + 8), 1f, 1f, 1f, StackDrawType.Draw, Color.White, true);
        }
    }

    public class DialogueBox : IClickableMenu
    {
        public readonly List<string> dialogues = new();
        public readonly List<Response> responses = new();
        public readonly List<ClickableComponent> responseCC = new();
        public int currentPage, selectedResponse = -1;
        public bool isQuestion;
        public GameLocation location;

        public DialogueBox(string dialogue) : this(new List<string>(dialogue.Split('#', StringSplitOptions.RemoveEmptyEntries))) { }

        public DialogueBox(List<string> dialogues) : base(Game1.uiViewport.Width / 2 - 600, Game1.uiViewport.Height - 320, 1200, 256)
        {
            this.dialogues.AddRange(dialogues.Count > 0 ? dialogues : new List<string> { "" });
        }

        public DialogueBox(string dialogue, Response[] responses) : this(dialogue)
        {
            isQuestion = true;
            this.responses.AddRange(responses);
            int top = 48 + Math.Max(2, wrapLines(getCurrentString()).Count) * Game1.dialogueFont.LineSpacing;
            height = top + 32 + responses.Length * 64;
            yPositionOnScreen = Game1.uiViewport.Height - height - 64;
            for (int i = 0; i < responses.Length; i++)
                responseCC.Add(new ClickableComponent(new Rectangle(xPositionOnScreen + 32, yPositionOnScreen + top + i * 64, width - 64, 64), responses[i].responseKey) { myID = i });
        }

        public string getCurrentString() => dialogues[currentPage];

        // The text broken at spaces into lines that fit between the box's 32 px margins.
        private List<string> wrapLines(string text)
        {
            var lines = new List<string>();
            foreach (string word in text.Split(' '))
                if (lines.Count > 0 && Game1.dialogueFont.MeasureString(lines[^1] + " " + word).X <= width - 64) lines[^1] += " " + word;
                else lines.Add(word);
            return lines;
        }

        // A question answers the clicked response; plain text turns the page, then closes.
        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            if (isQuestion)
            {
                int choice = responseCC.FindIndex(cc => cc.containsPoint(x, y));
                if (choice >= 0) answer(choice);
                return;
            }
            if (++currentPage < dialogues.Count) return;
            closeDialogue();
        }

        public void answer(int choice)
        {
            selectedResponse = choice;
            closeDialogue();
            (location ?? Game1.currentLocation)?.answerDialogue(responses[choice]);
        }

        public void closeDialogue()
        {
            if (Game1.activeClickableMenu == this) Game1.activeClickableMenu = null;
            exitFunction?.Invoke();
        }

        public override void receiveKeyPress(Keys key)
        {
            if (isQuestion)
            {
                int number = key - Keys.D1;
                if (number >= 0 && number < responses.Count) answer(number);
                return;
            }
            if (key is Keys.Escape or Keys.Enter or Keys.Space) receiveLeftClick(0, 0);
        }

        public override void performHoverAction(int x, int y) => selectedResponse = responseCC.FindIndex(cc => cc.containsPoint(x, y));

        public override void draw(SpriteBatch b)
        {
            drawTextureBox(b, xPositionOnScreen, yPositionOnScreen, width, height, Color.White);
            List<string> lines = wrapLines(getCurrentString());
            for (int i = 0; i < lines.Count; i++)
                b.DrawString(Game1.dialogueFont, lines[i], new Vector2(xPositionOnScreen + 32, yPositionOnScreen + 32 + i * Game1.dialogueFont.LineSpacing), Game1.textColor);
            for (int i = 0; i < responseCC.Count; i++)
                b.DrawString(Game1.dialogueFont, responses[i].responseText, new Vector2(responseCC[i].bounds.X + 16, responseCC[i].bounds.Y + 8), i == selectedResponse ? Color.DarkRed : Game1.textColor);
        }
    }

    public class Billboard : IClickableMenu
    {
        public bool dailyQuestBoard;
        public Billboard(bool dailyQuest = false) : base(Game1.uiViewport.Width / 2 - 400, Game1.uiViewport.Height / 2 - 300, 800, 600, true) { dailyQuestBoard = dailyQuest; }
        /// <summary>
        /// This stub draws only the numbers 1 to 28 and ignores dailyQuestBoard, while the game's
        /// billboard shows birthdays and festivals on the calendar, or the daily quest when that
        /// flag is set.
        /// </summary>
        public override void draw(SpriteBatch b)
        {
            drawTextureBox(b, xPositionOnScreen, yPositionOnScreen, width, height, Color.White);
            for (int day = 1; day <= 28; day++)
                b.DrawString(Game1.smallFont, day.ToString(), new Vector2(xPositionOnScreen + 32 + (day - 1) % 7 * 104, yPositionOnScreen + 96 + (day - 1) / 7 * 112), day == Game1.dayOfMonth ? Color.Red : Game1.textColor);
            upperRightCloseButton?.draw(b);
        }
    }

    public class BobberBar : IClickableMenu
    {
        public const int bobberTrackHeight = 548, bobberHeight = 28;
        public string whichFish;
        public float fishSize, difficulty, bobberPosition = 500f, bobberTargetPosition = 500f, bobberBarPos, bobberBarSpeed, distanceFromCatching = 0.3f,
            treasurePosition, treasureCatchLevel;
        public int bobberBarHeight, pressTicks;
        public bool treasure, treasureCaught, perfect = true, handledFishResult;

        public BobberBar(string whichFish, float fishSize, bool treasure)
            : base(Game1.uiViewport.Width / 2 - 48, Game1.uiViewport.Height / 2 - 300, 96, 636)
        {
            this.whichFish = whichFish;
            this.fishSize = fishSize;
            this.treasure = treasure;
            // Difficulty comes from the item's price clamped to 15–90 in this stub, while the game
            // reads the fish's difficulty and its way of moving from its fish data.
            difficulty = Math.Clamp(ItemRegistry.GetDataOrErrorItem(whichFish).Price / 4f, 15f, 90f);
            bobberBarHeight = 96 + Game1.player.FishingLevel * 8;
            bobberBarPos = bobberTrackHeight - bobberBarHeight;
            treasurePosition = Game1.random.Next(32, bobberTrackHeight - 32);
        }

        // One tick of the minigame: the fish darts between targets, the bar falls unless lifted, and progress follows the overlap.
        public override void update(GameTime time)
        {
            if (handledFishResult) return;
            if (Game1.random.NextDouble() < difficulty / 4000f * 10f || Math.Abs(bobberPosition - bobberTargetPosition) < 3f)
                bobberTargetPosition = Game1.random.Next(0, bobberTrackHeight - bobberHeight);
            bobberPosition += Math.Clamp((bobberTargetPosition - bobberPosition) * 0.02f * difficulty / 50f, -difficulty / 10f, difficulty / 10f);
            bool lifting = Game1.isUseToolButtonHeld() || pressTicks > 0;
            if (pressTicks > 0) pressTicks--;
            bobberBarSpeed += lifting ? -0.25f : 0.25f;
            bobberBarPos += bobberBarSpeed;
            if (bobberBarPos < 0 || bobberBarPos > bobberTrackHeight - bobberBarHeight)
            {
                bobberBarPos = Math.Clamp(bobberBarPos, 0, bobberTrackHeight - bobberBarHeight);
                bobberBarSpeed = 0;
            }
            bool inBar = bobberPosition + bobberHeight / 2f >= bobberBarPos && bobberPosition + bobberHeight / 2f <= bobberBarPos + bobberBarHeight;
            distanceFromCatching = Math.Clamp(distanceFromCatching + (inBar ? 0.002f : -0.003f), 0f, 1f);
            if (!inBar) perfect = false;
            if (treasure && !treasureCaught && treasurePosition >= bobberBarPos && treasurePosition <= bobberBarPos + bobberBarHeight)
                treasureCaught = (treasureCatchLevel += 0.0135f) >= 1f;
            if (distanceFromCatching >= 1f) Finish(true);
            else if (distanceFromCatching <= 0f) Finish(false);
        }

        private void Finish(bool caught)
        {
            handledFishResult = true;
            if (Game1.activeClickableMenu == this) Game1.activeClickableMenu = null;
            if (Game1.player.CurrentTool is not FishingRod rod) return;
            if (caught)
                rod.pullFishFromWater(whichFish, (int)fishSize, perfect ? 1 : 0, treasureCaught, 1);
            else
            {
                Game1.playSound("fishEscape");
                rod.doneFishing(Game1.player, true);
            }
        }

        // A click lifts the bar as if the button were held for a moment.
        public override void receiveLeftClick(int x, int y, bool playSound = true) => pressTicks = 8;
        public override bool readyToClose() => false;
        public override void emergencyShutDown() => Finish(false);

        public override void draw(SpriteBatch b)
        {
            if (Game1.staminaRect is null) return;
            int x = xPositionOnScreen, y = yPositionOnScreen;
            b.Draw(Game1.staminaRect, new Rectangle(x, y, 96, bobberTrackHeight + 16), Color.SaddleBrown);
            b.Draw(Game1.staminaRect, new Rectangle(x + 16, y + 8 + (int)bobberBarPos, 40, bobberBarHeight), Color.LimeGreen * 0.8f);
            b.Draw(Game1.staminaRect, new Rectangle(x + 24, y + 8 + (int)bobberPosition, 24, bobberHeight), Color.CornflowerBlue);
            if (treasure && !treasureCaught) b.Draw(Game1.staminaRect, new Rectangle(x + 28, y + 8 + (int)treasurePosition, 16, 16), Color.Gold);
            b.Draw(Game1.staminaRect, new Rectangle(x + 68, y + 8 + (int)(bobberTrackHeight * (1 - distanceFromCatching)), 12, (int)(bobberTrackHeight * distanceFromCatching)), Color.Orange);
        }
    }
}
