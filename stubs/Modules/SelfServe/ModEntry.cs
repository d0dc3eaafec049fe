// Stands in for the outside mod SelfServe, bundled as a LorvoTix module: a minimal mod that only starts.
using StardewModdingAPI;

namespace SelfServe;

public class ModEntry : Mod
{
    public override void Entry(IModHelper helper) { }
}
