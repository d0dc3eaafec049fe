// Stands in for the outside mod PrismaticTools: prismatic tools (upgrade level 5) cost no stamina.
using StardewModdingAPI;
using StardewValley;
using StardewValley.Tools;

namespace PrismaticTools;

public class ModEntry : Mod
{
    internal const int PrismaticLevel = 5;
    private float LastStamina = -1;

    public override void Entry(IModHelper helper) => helper.Events.GameLoop.UpdateTicked += (_, _) =>
    {
        if (Context.IsWorldReady)
            Keep(Game1.player);
    };

    public override object GetApi() => new PrismaticToolsApi(this);

    // Stamina lost during a swing of a prismatic tool is given back.
    internal void Keep(Farmer who)
    {
        if (who.UsingTool && who.CurrentTool is { UpgradeLevel: >= PrismaticLevel } && who.Stamina < LastStamina)
            who.Stamina = LastStamina;
        LastStamina = who.Stamina;
    }

    internal (bool prismaticFree, bool iridiumCosts) Validate()
    {
        var who = Game1.player;
        int slot = who.CurrentToolIndex;
        var held = who.Items[slot];
        float stamina = who.Stamina;
        var axe = new Axe { UpgradeLevel = PrismaticLevel };
        try
        {
            who.Items[slot] = axe;
            who.UsingTool = true;
            Keep(who);
            who.Stamina -= 4;
            Keep(who);
            bool free = who.Stamina == stamina;
            axe.UpgradeLevel = PrismaticLevel - 1;
            who.Stamina -= 4;
            Keep(who);
            return (free, who.Stamina == stamina - 4);
        }
        finally
        {
            who.Items[slot] = held;
            who.UsingTool = false;
            who.Stamina = LastStamina = stamina;
        }
    }
}

public class PrismaticToolsApi
{
    private readonly ModEntry Mod;
    internal PrismaticToolsApi(ModEntry mod) => Mod = mod;

    public IDictionary<string, string> GetValidationStatus()
    {
        var (free, costs) = Mod.Validate();
        return new Dictionary<string, string>
        {
            ["State"] = free && costs ? "PASSED" : "FAILED",
            ["Message"] = $"A prismatic swing kept its stamina: {free}; an iridium swing still cost stamina: {costs}."
        };
    }
}
