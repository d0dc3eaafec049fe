// Stands in for the outside mod Field_Harvest, bundled as a LorvoTix module: a minimal mod that only starts.
using StardewModdingAPI;

namespace Field_Harvest;

public class ModEntry : Mod
{
    public override void Entry(IModHelper helper) { }
}
