// Stands in for the outside mod BiggerBackpack: a console command that resizes the player's backpack.
using StardewModdingAPI;
using StardewValley;

namespace BiggerBackpack;

public class ModEntry : Mod
{
    public override void Entry(IModHelper helper) =>
        helper.ConsoleCommands.Add("player_setbackpacksize", "Sets the number of backpack slots.\n\nUsage: player_setbackpacksize <size>", command);

    private void command(string name, string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out int size) || size < 1)
        {
            Monitor.Log("Usage: player_setbackpacksize <size>", LogLevel.Error);
            return;
        }
        Game1.player.MaxItems = size;
        while (Game1.player.Items.Count < size)
            Game1.player.Items.Add(null);
        Monitor.Log($"Backpack size set to {size}.", LogLevel.Info);
    }
}
