// Stands in for the outside mod ZoomLevel: PageUp/PageDown change the game's zoom in steps within limits; the zoom is a config-menu setting.
using StardewModdingAPI;
using StardewValley;

namespace ZoomLevel;

public class ModConfig
{
    public float ZoomLevel { get; set; } = 1f;
    public float Step { get; set; } = 0.05f;
    public float MinZoom { get; set; } = 0.35f;
    public float MaxZoom { get; set; } = 2f;
}

public interface IConfigMenuApi
{
    void Register(IManifest mod, Action reset, Action save, bool titleScreenOnly = false);
    void AddNumberOption(IManifest mod, Func<float> getValue, Action<float> setValue, Func<string> name, Func<string> tooltip = null, float? min = null, float? max = null, float? interval = null);
}

public class ModEntry : Mod
{
    internal ModConfig Config;

    public override void Entry(IModHelper helper)
    {
        Config = helper.ReadConfig<ModConfig>();
        helper.Events.GameLoop.GameLaunched += (_, _) =>
        {
            var menu = helper.ModRegistry.GetApi<IConfigMenuApi>("spacechase0.GenericModConfigMenu");
            if (menu is null)
                return;
            menu.Register(ModManifest, () => Config = new ModConfig(), () =>
            {
                helper.WriteConfig(Config);
                if (Context.IsWorldReady)
                    SetZoom(Config.ZoomLevel);
            });
            menu.AddNumberOption(ModManifest, () => Config.ZoomLevel, value => Config.ZoomLevel = value, () => "Zoom level",
                () => "The zoom applied when a save loads.", Config.MinZoom, Config.MaxZoom, Config.Step);
        };
        helper.Events.GameLoop.SaveLoaded += (_, _) => SetZoom(Config.ZoomLevel);
        helper.Events.Input.ButtonPressed += (_, e) =>
        {
            if (Context.IsPlayerFree && e.Button is SButton.PageUp or SButton.PageDown)
                SetZoom(Game1.options.desiredBaseZoomLevel + (e.Button == SButton.PageUp ? Config.Step : -Config.Step));
        };
    }

    public override object GetApi() => new ZoomLevelApi(this);

    internal float SetZoom(float zoom) =>
        Game1.options.desiredBaseZoomLevel = Math.Clamp(MathF.Round(zoom, 2), Config.MinZoom, Config.MaxZoom);
}

public class ZoomLevelApi
{
    private readonly ModEntry Mod;
    internal ZoomLevelApi(ModEntry mod) => Mod = mod;

    public IDictionary<string, string> GetValidationStatus()
    {
        var config = Mod.Config;
        float original = Game1.options.desiredBaseZoomLevel;
        float stepped, clamped;
        try
        {
            Mod.SetZoom(1f);
            stepped = Mod.SetZoom(Game1.options.desiredBaseZoomLevel + config.Step);
            Mod.SetZoom(config.MaxZoom);
            clamped = Mod.SetZoom(Game1.options.desiredBaseZoomLevel + config.Step);
        }
        finally
        {
            Game1.options.desiredBaseZoomLevel = original;
        }
        bool passed = Math.Abs(stepped - (1f + config.Step)) < 0.001f && Math.Abs(clamped - config.MaxZoom) < 0.001f;
        return new Dictionary<string, string>
        {
            ["State"] = passed ? "PASSED" : "FAILED",
            ["Message"] = $"Zooming in one step from 1 gave {stepped}; one step past the limit gave {clamped} (max {config.MaxZoom})."
        };
    }
}
