// Stands in for the outside mod SitForStaminaMod, bundled as a LorvoTix module: a minimal mod that only starts.
using StardewModdingAPI;

namespace SitForStaminaMod;

public class ModEntry : Mod
{
    public override void Entry(IModHelper helper) { }
}
