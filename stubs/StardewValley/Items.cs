// Stands in for the game's items: the item base types, objects, clothing, furniture, the item registry and inventories.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.Enchantments;
using StardewValley.Inventories;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Mods;
using StardewValley.Objects;
using StardewValley.Tools;

namespace StardewValley.Mods
{
    public class ModDataDictionary : Dictionary<string, string> { }
}

namespace StardewValley.Inventories
{
    public class Inventory : List<Item>
    {
        public Inventory() { }
        public Inventory(IEnumerable<Item> items) : base(items) { }
        public int CountId(string qualifiedItemId) => this.Where(i => i?.QualifiedItemId == qualifiedItemId).Sum(i => i.Stack);
        public bool HasEmptySlots(int max) => Count < max || this.Take(max).Any(i => i is null);
    }
}

namespace StardewValley.Enchantments
{
    public abstract class BaseEnchantment { }
    public class ReachingToolEnchantment : BaseEnchantment { }
}

namespace StardewValley.ItemTypeDefinitions
{
    public interface IItemDataDefinition
    {
        string Identifier { get; }
        IEnumerable<string> GetAllIds();
        bool Exists(string itemId);
        ParsedItemData GetData(string itemId);
        Item CreateItem(ParsedItemData data);
    }

    public class ParsedItemData
    {
        public ParsedItemData(IItemDataDefinition itemType, string itemId, int spriteIndex, string internalName, string displayName, string description, int category, int price, string[] tags, object rawData)
        {
            ItemType = itemType; ItemId = itemId; SpriteIndex = spriteIndex; InternalName = internalName; DisplayName = displayName;
            Description = description; Category = category; Price = price; ContextTags = tags ?? Array.Empty<string>(); RawData = rawData;
        }
        public IItemDataDefinition ItemType { get; }
        public string ItemId { get; }
        public string QualifiedItemId => ItemType.Identifier + ItemId;
        public int SpriteIndex { get; }
        public string InternalName { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public int Category { get; }
        public int Price { get; }
        public string[] ContextTags { get; }
        public object RawData { get; }
        /// <summary>
        /// Only two sprite sheets are used here: big craftables draw from the big craftable sheet
        /// and every other type draws from the object sheet. In the game, each item's data names
        /// its own texture.
        /// </summary>
        public Texture2D GetTexture() => ItemType.Identifier == "(BC)" ? Game1.bigCraftableSpriteSheet : Game1.objectSpriteSheet;
        public Rectangle GetSourceRect(int offset = 0, int? spriteIndex = null)
            => Game1.getSourceRectForStandardTileSheet(GetTexture(), (spriteIndex ?? SpriteIndex) + offset, 16, ItemType.Identifier == "(BC)" ? 32 : 16);
    }

    // One item type: its "(X)" prefix, its data table (id -> "Name/Price/Category/Description[/tags]") and how to build an item.
    public sealed class ItemTypeDefinition : IItemDataDefinition
    {
        private readonly Func<Dictionary<string, string>> Table;
        private readonly Func<ParsedItemData, Item> Factory;
        private Dictionary<string, string> Cache;
        public ItemTypeDefinition(string identifier, Func<Dictionary<string, string>> table, Func<ParsedItemData, Item> factory)
        {
            Identifier = identifier; Table = table; Factory = factory;
        }
        public string Identifier { get; }
        private Dictionary<string, string> Data => Cache ??= Table();
        public IEnumerable<string> GetAllIds() => Data.Keys;
        public bool Exists(string itemId) => itemId is not null && Data.ContainsKey(itemId);
        public ParsedItemData GetData(string itemId)
        {
            if (itemId is null || !Data.TryGetValue(itemId, out string raw)) return null;
            string[] f = raw.Split('/');
            // The sprite index comes from the id itself. A numeric id is used as is. Any other id
            // gets its string hash modulo 512, made non-negative, which can differ from one run to
            // the next. The game instead reads the sprite index from the item's data.
            int index = int.TryParse(itemId, out int n) ? n : Math.Abs(itemId.GetHashCode() % 512);
            return new ParsedItemData(this, itemId, index, f[0], f[0], f.Length > 3 ? f[3] : "", int.Parse(f[2]), int.Parse(f[1]),
                f.Length > 4 ? f[4].Split(' ', StringSplitOptions.RemoveEmptyEntries) : null, raw);
        }
        public Item CreateItem(ParsedItemData data) => Factory(data);
    }
}

namespace StardewValley
{
    public enum StackDrawType { Hide, Draw }

    public interface ISalable
    {
        string Name { get; }
        string DisplayName { get; }
        int Stack { get; set; }
        bool IsRecipe { get; set; }
        int maximumStackSize();
        bool canStackWith(ISalable other);
        string getDescription();
        ISalable GetSalableInstance();
        void drawInMenu(SpriteBatch spriteBatch, Vector2 location, float scaleSize, float transparency, float layerDepth, StackDrawType drawStackNumber, Color color, bool drawShadow);
    }

    public abstract class Item : ISalable
    {
        private int stack = 1;
        public abstract string TypeDefinitionId { get; }
        public string ItemId { get; set; }
        public string QualifiedItemId => TypeDefinitionId + ItemId;
        public int ParentSheetIndex { get; set; }
        public string Name { get; set; }
        public virtual string DisplayName { get; set; }
        public int Stack { get => stack; set => stack = Math.Max(0, value); }
        public virtual int Quality { get; set; }
        public int Category { get; set; }
        public bool IsRecipe { get; set; }
        public int Price { get; set; }
        public string Description { get; set; }
        public string[] Tags { get; set; } = Array.Empty<string>();
        public ModDataDictionary modData { get; } = new();

        protected void Init(ParsedItemData data)
        {
            ItemId = data.ItemId; Name = data.InternalName; DisplayName = data.DisplayName; Description = data.Description;
            Category = data.Category; Price = data.Price; Tags = data.ContextTags; ParentSheetIndex = data.SpriteIndex;
        }

        public ParsedItemData GetItemData() => ItemRegistry.GetDataOrErrorItem(QualifiedItemId);
        public virtual int maximumStackSize() => 999;
        public virtual bool canStackWith(ISalable other)
            => other is Item item && item != this && item.QualifiedItemId == QualifiedItemId && item.Quality == Quality
               && item.IsRecipe == IsRecipe && maximumStackSize() > 1 && item.maximumStackSize() > 1;

        // Moves as much of the other stack onto this one as fits; returns what is left over.
        public int addToStack(Item other)
        {
            int room = Math.Max(0, maximumStackSize() - Stack);
            int moved = Math.Min(room, other.Stack);
            Stack += moved;
            return other.Stack - moved;
        }

        public virtual Item getOne()
        {
            Item one = ItemRegistry.Create(QualifiedItemId, 1, Quality);
            one.IsRecipe = IsRecipe;
            foreach (var (key, value) in modData) one.modData[key] = value;
            return one;
        }

        public ISalable GetSalableInstance() => getOne();
        public virtual int salePrice(bool ignoreProfitMargins = false) => Price * 2;
        /// <summary>
        /// The player id is ignored here, so the price is only the base price times the quality
        /// multiplier. The game's version also applies the seller's profession bonuses.
        /// </summary>
        public virtual int sellToStorePrice(long specificPlayerID = -1)
            => (int)(Price * (Quality switch { 1 => 1.25f, 2 => 1.5f, 4 => 2f, _ => 1f }));
        public virtual string getDescription() => Description ?? "";

        public virtual string getCategoryName() => Category switch
        {
            -2 => "Mineral", -4 => "Fish", -8 => "Crafting", -12 => "Mineral", -15 => "Resource", -16 => "Resource",
            -19 => "Fertilizer", -20 => "Trash", -21 => "Bait", -22 => "Fishing Tackle", -24 => "Decor", -74 => "Seed",
            -75 => "Vegetable", -79 => "Fruit", -81 => "Forage", -95 => "Hat", -97 => "Footwear", -99 => "Tool",
            -100 => "Clothing", _ => ""
        };

        public Color getCategoryColor() => Category switch { -4 => Color.DarkBlue, -75 => Color.Green, -2 => Color.Purple, _ => Color.Black };

        public virtual IEnumerable<string> GetContextTags()
        {
            yield return "id_" + QualifiedItemId.ToLowerInvariant().Replace("(", "").Replace(")", "_");
            if (Category == Object.FishCategory) yield return "category_fish";
            foreach (string tag in Tags) yield return tag;
        }

        public bool HasContextTag(string tag) => GetContextTags().Contains(tag);
        public virtual void onDetachedFromParent() { }

        public virtual void drawInMenu(SpriteBatch spriteBatch, Vector2 location, float scaleSize, float transparency, float layerDepth, StackDrawType drawStackNumber, Color color, bool drawShadow)
        {
            ParsedItemData data = GetItemData();
            Texture2D texture = data.GetTexture();
            if (texture is null) return;
            spriteBatch.Draw(texture, location + new Vector2(32f, 32f), data.GetSourceRect(), color * transparency, 0f, new Vector2(8f, 8f), 4f * scaleSize, SpriteEffects.None, layerDepth);
            if (drawStackNumber != StackDrawType.Hide && Stack > 1 && Game1.tinyFont is not null)
                Utility.drawTinyDigits(Stack, spriteBatch, location + new Vector2(64 - Game1.tinyFont.MeasureString(Stack.ToString()).X, 44), 3f * scaleSize, layerDepth + 0.0001f, color);
        }

        public void drawInMenu(SpriteBatch spriteBatch, Vector2 location, float scaleSize, float transparency, float layerDepth, StackDrawType drawStackNumber)
            => drawInMenu(spriteBatch, location, scaleSize, transparency, layerDepth, drawStackNumber, Color.White, true);
        public void drawInMenu(SpriteBatch spriteBatch, Vector2 location, float scaleSize)
            => drawInMenu(spriteBatch, location, scaleSize, 1f, 0.9f, StackDrawType.Draw, Color.White, true);

        public override string ToString() => $"{DisplayName} ({QualifiedItemId}) x{Stack}";
    }

    public class Object : Item
    {
        public const int FishCategory = -4,
            FertilizerCategory = -19,
            furnitureCategory = -24, SeedsCategory = -74;

        public readonly NetBool bigCraftable = new();
        public readonly NetVector2 tileLocation = new();
        public Vector2 TileLocation { get => tileLocation.Value; set => tileLocation.Value = value; }
        public override string TypeDefinitionId => bigCraftable.Value ? "(BC)" : "(O)";

        public Object() { }

        public Object(string itemId, int initialStack)
        {
            ParsedItemData data = ItemRegistry.GetDataOrErrorItem(itemId.StartsWith('(') ? itemId : "(O)" + itemId);
            bigCraftable.Value = data.ItemType.Identifier == "(BC)";
            Init(data);
            Stack = initialStack;
        }

        public Object(Vector2 tileLocation, string itemId) : this("(BC)" + itemId, 1)
        {
            TileLocation = tileLocation;
        }

        public override int maximumStackSize() => bigCraftable.Value || IsRecipe ? (IsRecipe ? 1 : 999) : 999;
        public virtual bool isPassable() => false;
        /// <summary>
        /// This does nothing in the stub. The game's version runs each placed object's overnight
        /// logic, such as machine output.
        /// </summary>
        public virtual void DayUpdate() { }
        public virtual bool checkForAction(Farmer who, bool justCheckingForActivity = false) => false;

        public virtual void draw(SpriteBatch spriteBatch, int x, int y, float alpha = 1f)
        {
            Texture2D texture = GetItemData().GetTexture();
            if (texture is null) return;
            Vector2 local = Game1.GlobalToLocal(Game1.viewport, new Vector2(x * 64, y * 64 - (bigCraftable.Value ? 64 : 0)));
            spriteBatch.Draw(texture, local, GetItemData().GetSourceRect(), Color.White * alpha, 0f, Vector2.Zero, 4f, SpriteEffects.None, (y * 64 + 63) / 10000f);
        }
    }

    public class Fence : Object
    {
        public const int gateClosedPosition = 0, gateOpenedPosition = 88;
        public readonly NetBool isGate = new();
        public readonly NetInt gatePosition = new();

        public Fence(Vector2 tileLocation, string itemId, bool isGate) : base(itemId, 1)
        {
            TileLocation = tileLocation;
            this.isGate.Value = isGate;
        }

        public override bool isPassable() => isGate.Value && gatePosition.Value == gateOpenedPosition;

        public override bool checkForAction(Farmer who, bool justCheckingForActivity = false)
        {
            if (!isGate.Value) return false;
            if (!justCheckingForActivity)
                toggleGate(gatePosition.Value == gateClosedPosition);
            return true;
        }

        public void toggleGate(bool open)
        {
            gatePosition.Value = open ? gateOpenedPosition : gateClosedPosition;
            Game1.playSound("doorClose");
        }
    }

    public static class ItemRegistry
    {
        public const string type_object = "(O)", type_bigCraftable = "(BC)", type_tool = "(T)", type_hat = "(H)",
            type_shirt = "(S)", type_pants = "(P)", type_boots = "(B)", type_furniture = "(F)", type_weapon = "(W)";

        public static readonly List<IItemDataDefinition> ItemTypes = new()
        {
            new ItemTypeDefinition(type_object, () => DataTables.Objects, data => new Object(data.QualifiedItemId, 1)),
            new ItemTypeDefinition(type_bigCraftable, () => DataTables.BigCraftables, data => new Object(data.QualifiedItemId, 1)),
            new ItemTypeDefinition(type_tool, () => DataTables.Tools, Tool.Create),
            new ItemTypeDefinition(type_hat, () => DataTables.Hats, data => new Hat(data.ItemId)),
            new ItemTypeDefinition(type_shirt, () => DataTables.Shirts, data => new Clothing(data.QualifiedItemId)),
            new ItemTypeDefinition(type_pants, () => DataTables.Pants, data => new Clothing(data.QualifiedItemId)),
            new ItemTypeDefinition(type_boots, () => DataTables.Boots, data => new Boots(data.ItemId)),
            new ItemTypeDefinition(type_weapon, () => DataTables.Weapons, Tool.Create),
            new ItemTypeDefinition(type_furniture, () => DataTables.Furniture, data => Furniture.GetFurnitureInstance(data.ItemId, Vector2.Zero)),
        };

        private static readonly ItemTypeDefinition ErrorType = new("(O)", () => new() { ["Error"] = "Error Item/0/0/An item that doesn't exist." }, data => new Object("(O)Error", 1));
        private static readonly ParsedItemData ErrorData = new(ErrorType, "Error", 0, "Error Item", "Error Item", "An item that doesn't exist.", 0, 0, null, null);

        public static bool IsQualifiedItemId(string itemId) => itemId is not null && ItemTypes.Any(type => itemId.StartsWith(type.Identifier, StringComparison.Ordinal));

        public static string QualifyItemId(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return null;
            if (IsQualifiedItemId(itemId)) return itemId;
            IItemDataDefinition type = ItemTypes.FirstOrDefault(candidate => candidate.Exists(itemId));
            return type is null ? null : type.Identifier + itemId;
        }

        private static (IItemDataDefinition Type, string LocalId) Resolve(string itemId)
        {
            string qualified = QualifyItemId(itemId);
            if (qualified is null) return (null, null);
            IItemDataDefinition type = ItemTypes.Where(candidate => qualified.StartsWith(candidate.Identifier, StringComparison.Ordinal))
                .OrderByDescending(candidate => candidate.Identifier.Length).First();
            return (type, qualified[type.Identifier.Length..]);
        }

        public static bool Exists(string itemId)
        {
            var (type, id) = Resolve(itemId);
            return type?.Exists(id) == true;
        }

        public static ParsedItemData GetData(string itemId)
        {
            var (type, id) = Resolve(itemId);
            return type?.GetData(id);
        }

        public static ParsedItemData GetDataOrErrorItem(string itemId)
            => GetData(itemId) ?? ErrorData;

        public static Item Create(string itemId, int amount = 1, int quality = 0, bool allowNull = false)
        {
            ParsedItemData data = GetData(itemId);
            if (data is null)
            {
                if (allowNull) return null;
                data = GetDataOrErrorItem(itemId);
            }
            Item item = data.ItemType.CreateItem(data);
            item.Stack = amount;
            item.Quality = quality;
            return item;
        }

        public static T Create<T>(string itemId) where T : Item
            => (T)Create(itemId);
    }
}

namespace StardewValley.Objects
{
    public class Hat : Item
    {
        public Hat(string itemId)
        {
            Init(ItemRegistry.GetDataOrErrorItem("(H)" + itemId));
            Category = -95;
        }
        public override string TypeDefinitionId => "(H)";
        public override int maximumStackSize() => 1;

        public void draw(SpriteBatch spriteBatch, Vector2 location, float scaleSize, float transparency, float layerDepth, int direction, bool useAnimalTexture = false)
        {
            if (Game1.hatsSheet is null) return;
            Rectangle source = new(ParentSheetIndex * 20 % 240, ParentSheetIndex * 20 / 240 * 80 + direction * 20, 20, 20);
            spriteBatch.Draw(Game1.hatsSheet, location + new Vector2(10f, 10f), source, Color.White * transparency, 0f, new Vector2(10f, 10f), 4f * scaleSize, SpriteEffects.None, layerDepth);
        }
    }

    public class Clothing : Item
    {
        public const int SHIRT = 0, PANTS = 1;
        public readonly NetInt clothesType = new();
        public Clothing(string itemId)
        {
            string qualified = itemId.StartsWith('(') ? itemId : ItemRegistry.QualifyItemId(itemId) ?? "(S)" + itemId;
            ParsedItemData data = ItemRegistry.GetDataOrErrorItem(qualified);
            Init(data);
            clothesType.Value = data.ItemType.Identifier == "(P)" ? PANTS : SHIRT;
            Category = -100;
        }
        public override string TypeDefinitionId => clothesType.Value == PANTS ? "(P)" : "(S)";
        public override int maximumStackSize() => 1;
    }

    public class Boots : Item
    {
        public readonly NetInt defenseBonus = new();
        public readonly NetInt immunityBonus = new();
        public Boots(string itemId)
        {
            ParsedItemData data = ItemRegistry.GetDataOrErrorItem("(B)" + itemId);
            Init(data);
            Category = -97;
            string[] tags = data.ContextTags;
            // Defense and immunity are read from the first two context tags, with defaults of 1
            // and 0. The game reads these bonuses from the boots' data fields instead.
            defenseBonus.Value = tags.Length > 0 && int.TryParse(tags[0], out int d) ? d : 1;
            immunityBonus.Value = tags.Length > 1 && int.TryParse(tags[1], out int i) ? i : 0;
        }
        public override string TypeDefinitionId => "(B)";
        public override int maximumStackSize() => 1;
    }

    public class IndoorPot : Object
    {
        public readonly NetRef<TerrainFeatures.HoeDirt> hoeDirt = new();
        public IndoorPot(Vector2 tileLocation) : base(tileLocation, "62")
        {
            hoeDirt.Value = new TerrainFeatures.HoeDirt(TerrainFeatures.HoeDirt.dry, (TerrainFeatures.Crop)null) { Tile = tileLocation };
        }
        public override void DayUpdate() => hoeDirt.Value.dayUpdate();
        public override bool isPassable() => false;
    }

    public class Furniture : Object
    {
        public Furniture(string itemId, Vector2 tile)
        {
            Init(ItemRegistry.GetDataOrErrorItem("(F)" + itemId));
            TileLocation = tile;
            Category = furnitureCategory;
        }
        public override string TypeDefinitionId => "(F)";
        public override int maximumStackSize() => 1;
        /// <summary>
        /// Only a TV is chosen here, marked by a "tv" tag, and everything else becomes plain
        /// furniture. The game picks among several furniture subclasses, such as beds and fish
        /// tanks, based on the furniture data.
        /// </summary>
        public static Furniture GetFurnitureInstance(string itemId, Vector2? position = null)
            => ItemRegistry.GetDataOrErrorItem("(F)" + itemId).ContextTags.Contains("tv") ? new TV(itemId, position ?? Vector2.Zero) : new Furniture(itemId, position ?? Vector2.Zero);
    }

    public class TV : Furniture
    {
        public TV(string itemId, Vector2 tile) : base(itemId, tile) { }
    }
}
