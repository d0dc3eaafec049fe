// Stands in for the outside mod SkipIntro, bundled as a LorvoTix module: a minimal mod that only starts.
using StardewModdingAPI;

namespace SkipIntro;

public class ModEntry : Mod
{
    public override void Entry(IModHelper helper) { }
}
