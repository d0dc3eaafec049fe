// Stands in for the outside mod AutomaticGates: opens fence gates beside a player and closes them once the player leaves.
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;

namespace AutomaticGates;

public class ModEntry : Mod
{
    private readonly Dictionary<Fence, GameLocation> Opened = new();

    public override void Entry(IModHelper helper) => helper.Events.GameLoop.UpdateTicked += (_, _) =>
    {
        if (!Context.IsWorldReady)
            return;
        var farmers = Game1.getOnlineFarmers().ToList();
        foreach (var location in farmers.Select(farmer => farmer.currentLocation).Concat(Opened.Values).Where(location => location is not null).Distinct().ToList())
            Apply(location, farmers.Where(farmer => farmer.currentLocation == location).Select(farmer => farmer.TilePoint).ToList());
    };

    public override object GetApi() => new AutomaticGatesApi(this);

    // A gate within one tile of a player opens; a gate this mod opened closes when no player is beside it.
    internal void Apply(GameLocation location, List<Point> players)
    {
        var gates = location.Objects.Values.OfType<Fence>().Where(fence => fence.isGate.Value).ToList();
        foreach (var gone in Opened.Where(pair => pair.Value == location && !gates.Contains(pair.Key)).Select(pair => pair.Key).ToList())
            Opened.Remove(gone);
        foreach (var gate in gates)
        {
            var tile = gate.TileLocation;
            bool near = players.Any(p => Math.Abs(p.X - tile.X) <= 1 && Math.Abs(p.Y - tile.Y) <= 1);
            if (near && gate.gatePosition.Value == Fence.gateClosedPosition)
            {
                gate.gatePosition.Value = Fence.gateOpenedPosition;
                Opened[gate] = location;
            }
            else if (!near && Opened.Remove(gate))
                gate.gatePosition.Value = Fence.gateClosedPosition;
        }
    }

    internal bool Validate()
    {
        var location = Game1.player.currentLocation;
        var p = Game1.player.TilePoint;
        var tile = new[] { new Vector2(p.X + 1, p.Y), new Vector2(p.X - 1, p.Y), new Vector2(p.X, p.Y + 1), new Vector2(p.X, p.Y - 1) }
            .First(candidate => !location.Objects.ContainsKey(candidate));
        var gate = new Fence(tile, "325", true);
        location.Objects[tile] = gate;
        try
        {
            Apply(location, new List<Point> { p });
            bool opened = gate.gatePosition.Value == Fence.gateOpenedPosition;
            Apply(location, new List<Point> { new(p.X + 10, p.Y + 10) });
            return opened && gate.gatePosition.Value == Fence.gateClosedPosition;
        }
        finally
        {
            location.Objects.Remove(tile);
            Opened.Remove(gate);
        }
    }
}

public class AutomaticGatesApi
{
    private readonly ModEntry Mod;
    internal AutomaticGatesApi(ModEntry mod) => Mod = mod;
    public bool ValidateOpenAndClose() => Mod.Validate();
}
