// Stands in for the outside mod FastAnimations: the player's tool animations run several frames' worth per tick.
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;

namespace FastAnimations;

public class ModConfig
{
    public int ToolSwingSpeed { get; set; } = 4;
}

public class ModEntry : Mod
{
    internal ModConfig Config;

    public override void Entry(IModHelper helper)
    {
        Config = helper.ReadConfig<ModConfig>();
        helper.Events.GameLoop.UpdateTicked += (_, _) =>
        {
            if (Context.IsWorldReady)
                SpeedUp(Game1.player, Game1.currentGameTime);
        };
    }

    public override object GetApi() => new FastAnimationsApi(this);

    // The game advances the animation once per tick; this adds the remaining speed-1 steps.
    internal void SpeedUp(Farmer who, GameTime time)
    {
        for (int step = 1; step < Config.ToolSwingSpeed && who.UsingTool; step++)
            who.FarmerSprite.animateOnce(time);
    }
}

public class FastAnimationsApi
{
    private readonly ModEntry Mod;
    internal FastAnimationsApi(ModEntry mod) => Mod = mod;

    public IDictionary<string, string> GetValidationStatus()
    {
        var who = Game1.player;
        var frames = Enumerable.Range(0, 8).Select(_ => new FarmerSprite.AnimationFrame(0, 100, false, false, null)).ToArray();
        int index;
        try
        {
            who.UsingTool = true;
            who.FarmerSprite.animateOnce(frames);
            Mod.SpeedUp(who, new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(100)));
            index = who.FarmerSprite.currentAnimationIndex;
        }
        finally
        {
            who.completelyStopAnimatingOrDoingAction();
            who.UsingTool = false;
        }
        int expected = Mod.Config.ToolSwingSpeed - 1;
        return new Dictionary<string, string>
        {
            ["State"] = expected > 0 && index >= expected ? "PASSED" : "FAILED",
            ["Message"] = $"One sped-up tick of a 100 ms tool animation reached frame {index}; expected at least {expected}."
        };
    }
}
