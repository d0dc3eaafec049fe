// Stands in for the xTile map library: maps made of named layers of tiles with string properties.
namespace xTile.Dimensions
{
    public struct Location
    {
        public int X, Y;
        public Location(int x, int y) { X = x; Y = y; }
        public override string ToString() => $"{{X:{X} Y:{Y}}}";
    }

    public struct Rectangle
    {
        public int X, Y, Width, Height;
        public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
    }
}

namespace xTile.ObjectModel
{
    public sealed class PropertyValue
    {
        private readonly string Value;
        public PropertyValue(string value) { Value = value; }
        public static implicit operator string(PropertyValue value) => value?.Value;
        public static implicit operator PropertyValue(string value) => value is null ? null : new PropertyValue(value);
        public override string ToString() => Value;
    }

    public interface IPropertyCollection : IDictionary<string, PropertyValue> { }
    public sealed class PropertyCollection : Dictionary<string, PropertyValue>, IPropertyCollection { }
}

namespace xTile.Tiles
{
    using xTile.Layers;
    using xTile.ObjectModel;

    public sealed class TileSheet
    {
        public string Id { get; }
        public TileSheet(string id) { Id = id; }
        public IPropertyCollection Properties { get; } = new PropertyCollection();
    }

    public abstract class Tile
    {
        protected Tile(Layer layer, TileSheet tileSheet) { Layer = layer; TileSheet = tileSheet; }
        public Layer Layer { get; }
        public TileSheet TileSheet { get; }
        public abstract int TileIndex { get; set; }
        public IPropertyCollection Properties { get; } = new PropertyCollection();
        /// <summary>
        /// Here every tile index of a sheet shares the sheet's one property collection; in xTile
        /// each tile index on a sheet has its own properties.
        /// </summary>
        public IPropertyCollection TileIndexProperties => TileSheet.Properties;
    }

    public sealed class StaticTile : Tile
    {
        public StaticTile(Layer layer, TileSheet tileSheet, int tileIndex) : base(layer, tileSheet) { TileIndex = tileIndex; }
        public override int TileIndex { get; set; }
    }

    public sealed class TileArray
    {
        private readonly Tile[,] Tiles;
        public TileArray(int width, int height) { Tiles = new Tile[width, height]; }
        public Tile this[int x, int y]
        {
            get => x >= 0 && y >= 0 && x < Tiles.GetLength(0) && y < Tiles.GetLength(1) ? Tiles[x, y] : null;
            set => Tiles[x, y] = value;
        }
    }
}

namespace xTile.Layers
{
    using xTile.Tiles;
    using xTile.ObjectModel;

    public sealed class Layer
    {
        public Layer(string id, Map map, int width, int height)
        {
            Id = id; Map = map; LayerWidth = width; LayerHeight = height; Tiles = new TileArray(width, height);
        }
        public string Id { get; }
        public Map Map { get; }
        public int LayerWidth { get; }
        public int LayerHeight { get; }
        public TileArray Tiles { get; }
        public bool IsValidTileLocation(int x, int y) => x >= 0 && y >= 0 && x < LayerWidth && y < LayerHeight;
    }
}

namespace xTile
{
    using xTile.Layers;
    using xTile.Tiles;
    using xTile.ObjectModel;

    public sealed class Map
    {
        public Map(string id) { Id = id; }
        public string Id { get; set; }
        public List<Layer> Layers { get; } = new();
        public List<TileSheet> TileSheets { get; } = new();
        public IPropertyCollection Properties { get; } = new PropertyCollection();
        public Layer GetLayer(string id) => Layers.FirstOrDefault(layer => layer.Id == id);
        public TileSheet GetTileSheet(string id) => TileSheets.FirstOrDefault(sheet => sheet.Id == id);
        /// <summary>
        /// Duplicate layer IDs are accepted here, and GetLayer then finds the first; xTile's
        /// AddLayer throws when the map already has a layer with that ID.
        /// </summary>
        public void AddLayer(Layer layer) => Layers.Add(layer);
        public void AddTileSheet(TileSheet sheet) => TileSheets.Add(sheet);
    }
}
