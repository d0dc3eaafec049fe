// Stands in for the outside mod MoreRain, bundled as a LorvoTix module: a minimal mod that only starts.
using StardewModdingAPI;

namespace MoreRain;

public class ModEntry : Mod
{
    public override void Entry(IModHelper helper) { }
}
