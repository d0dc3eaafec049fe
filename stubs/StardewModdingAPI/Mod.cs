// Stands in for the mod loader's public mod API: the Mod base class, manifest, monitor, context and log levels.
using System.Text.Json.Nodes;

namespace StardewModdingAPI
{
    public abstract class Mod
    {
        public IModHelper Helper { get; internal set; }
        public IMonitor Monitor { get; internal set; }
        public IManifest ModManifest { get; internal set; }

        public abstract void Entry(IModHelper helper);

        public virtual object GetApi() => null;
    }

    public enum LogLevel { Trace, Info, Warn, Error }

    public interface IMonitor
    {
        void Log(string message, LogLevel level = LogLevel.Trace);
    }

    /// <summary>
    /// Empty in this stub, whereas SMAPI's ISemanticVersion exposes the major, minor and patch
    /// numbers and comparison methods; read those through the concrete SemanticVersion here.
    /// </summary>
    public interface ISemanticVersion
    {
    }

    /// <summary>
    /// This and IManifestDependency below are empty here, while SMAPI's versions expose the
    /// referenced mod's unique ID and minimum version.
    /// </summary>
    public interface IManifestContentPackFor
    {
    }

    public interface IManifestDependency
    {
    }

    public interface IManifest
    {
        string Name { get; }
        string Description { get; }
        string Author { get; }
        ISemanticVersion Version { get; }
        ISemanticVersion MinimumApiVersion { get; }
        ISemanticVersion MinimumGameVersion { get; }
        string UniqueID { get; }
        string EntryDll { get; }
        IManifestContentPackFor ContentPackFor { get; }
        IManifestDependency[] Dependencies { get; }
        string[] UpdateKeys { get; }
        IDictionary<string, object> ExtraFields { get; }
    }

    public interface IModInfo
    {
        IManifest Manifest { get; }
    }

    public static class Context
    {
        public static bool IsWorldReady { get; internal set; }
        // One-player host: the local player is always the main player once a world exists.
        public static bool IsMainPlayer => IsWorldReady;
        /// <summary>
        /// Checks only for an open menu, whereas SMAPI's check also requires, among other things,
        /// that the player can move.
        /// </summary>
        public static bool IsPlayerFree => IsWorldReady && StardewValley.Game1.activeClickableMenu == null;
    }

    public sealed class SemanticVersion : ISemanticVersion
    {
        public SemanticVersion(string text)
        {
            // Unlike SMAPI, which rejects malformed versions and keeps prerelease tags, anything
            // after '-' is dropped and unreadable or missing parts become 0: "1.2-beta" gives
            // 1.2.0.
            int[] parts = (text ?? "0").Split('-')[0].Split('.').Select(p => int.TryParse(p, out int n) ? n : 0).Concat(new[] { 0, 0, 0 }).ToArray();
            (MajorVersion, MinorVersion, PatchVersion) = (parts[0], parts[1], parts[2]);
        }

        public int MajorVersion { get; }
        public int MinorVersion { get; }
        public int PatchVersion { get; }
        public override string ToString() => $"{MajorVersion}.{MinorVersion}.{PatchVersion}";
    }

    // manifest.json as the loader reads it.
    internal sealed class Manifest : IManifest, IManifestContentPackFor, IManifestDependency
    {
        public string Name { get; init; }
        public string Description { get; init; }
        public string Author { get; init; }
        public ISemanticVersion Version { get; init; }
        public ISemanticVersion MinimumApiVersion { get; init; }
        public ISemanticVersion MinimumGameVersion { get; init; }
        public string UniqueID { get; init; }
        public string EntryDll { get; init; }
        public IManifestContentPackFor ContentPackFor { get; init; }
        public IManifestDependency[] Dependencies { get; init; } = Array.Empty<IManifestDependency>();
        public string[] UpdateKeys { get; init; } = Array.Empty<string>();
        public IDictionary<string, object> ExtraFields { get; } = new Dictionary<string, object>();

        private static readonly string[] Known = { "Name", "Description", "Author", "Version", "MinimumApiVersion", "MinimumGameVersion", "UniqueID", "EntryDll", "ContentPackFor", "Dependencies", "UpdateKeys" };

        public static Manifest Parse(string json)
        {
            JsonObject o = JsonNode.Parse(json, null, new System.Text.Json.JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = System.Text.Json.JsonCommentHandling.Skip }).AsObject();
            var m = Read(o);
            foreach (var pair in o.Where(p => !Known.Contains(p.Key, StringComparer.OrdinalIgnoreCase)))
                m.ExtraFields[pair.Key] = pair.Value?.ToString();
            return m;
        }

        private static Manifest Read(JsonObject o)
        {
            string S(string key) => o.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value?.ToString();
            ISemanticVersion V(string key) => S(key) is { } v ? new SemanticVersion(v) : null;
            JsonNode N(string key) => o.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
            return new Manifest
            {
                Name = S("Name"), Description = S("Description"), Author = S("Author"), Version = V("Version"),
                MinimumApiVersion = V("MinimumApiVersion"), MinimumGameVersion = V("MinimumGameVersion"), UniqueID = S("UniqueID"),
                EntryDll = S("EntryDll"),
                ContentPackFor = N("ContentPackFor") is JsonObject pack ? Read(pack) : null,
                Dependencies = (N("Dependencies") as JsonArray)?.OfType<JsonObject>().Select(d => (IManifestDependency)Read(d)).ToArray() ?? Array.Empty<IManifestDependency>(),
                UpdateKeys = (N("UpdateKeys") as JsonArray)?.Select(k => k?.ToString()).ToArray() ?? Array.Empty<string>()
            };
        }
    }
}
