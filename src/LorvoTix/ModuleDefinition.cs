namespace LorvoTix
{
    /// <summary>A bundled module: its folder under modules/, its assembly file, and the id it had as a standalone mod.</summary>
    internal sealed record ModuleDefinition(string Key, string Assembly, string LegacyId);
}
