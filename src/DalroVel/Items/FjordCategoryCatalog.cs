// JSON-backed, provider-neutral Fjord QoL category classifier.
// Depends only on .NET.
//
// Example:
//     var catalog = FjordCategoryCatalog.LoadEmbedded();
//     string key = catalog.TryGetCategoryKey("(O)72", out var k) ? k : catalog.DefaultCategory;

using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalroVel.Items;

/// <summary>Display and persistence metadata for one Fjord item category.</summary>
public sealed record FjordCategoryDefinition(
    string Key,
    string Name,
    string Description,
    string IconItemId,
    bool FridgeEligible,
    IReadOnlyList<int> RawCategories);

/// <summary>Immutable, collision-checked catalog parsed from fjord-categories.json.</summary>
public sealed class FjordCategoryCatalog
{
    /// <summary>
    /// Manifest resource name that LoadEmbedded looks up; it must match the embedded JSON
    /// resource's name exactly, or loading throws InvalidOperationException.
    /// </summary>
    public const string EmbeddedResourceName = "DalroVel.Items.fjord-categories.json";

    public int SchemaVersion { get; }
    public string DefaultCategory { get; }
    public IReadOnlyList<FjordCategoryDefinition> Categories { get; }

    /// <summary>Qualified item IDs, such as "(O)72", mapped to category keys.</summary>
    public IReadOnlyDictionary<string, string> Items { get; }

    /// <summary>
    /// Ordinal, case-sensitive index over Categories used by GetCategory, IsFridgeEligibleCategory
    /// and Validate; ToDictionary throws ArgumentException when two categories share a key, before
    /// Validate runs.
    /// </summary>
    readonly IReadOnlyDictionary<string, FjordCategoryDefinition> CategoriesByKey;

    FjordCategoryCatalog(CatalogFile file)
    {
        SchemaVersion = file.SchemaVersion;
        DefaultCategory = file.DefaultCategory;
        Categories = file.Categories.Select(category => new FjordCategoryDefinition(
            category.Key,
            category.Name,
            category.Description,
            category.IconItemId,
            category.FridgeEligible,
            category.RawCategories)).ToArray();
        CategoriesByKey = Categories.ToDictionary(category => category.Key, StringComparer.Ordinal);
        // Items are re-keyed with an ordinal comparer, so lookups are case-sensitive: "(o)72" does
        // not match an entry for "(O)72".
        Items = new Dictionary<string, string>(file.Items, StringComparer.Ordinal);
        // Validate runs after every field is set and throws on failure, so a catalog instance only
        // exists once all of its checks have passed.
        Validate();
    }

    public static FjordCategoryCatalog LoadEmbedded(Assembly? assembly = null)
    {
        // Without an explicit assembly, the resource is searched in the assembly that called
        // LoadEmbedded.
        assembly ??= Assembly.GetCallingAssembly();
        using Stream stream = assembly.GetManifestResourceStream(EmbeddedResourceName)
            ?? throw new InvalidOperationException(
                $"Missing embedded Fjord category catalog '{EmbeddedResourceName}' in {assembly.GetName().Name}.");
        using StreamReader reader = new(stream);
        return Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// Deserialize returns null for the JSON literal null, which is turned into an exception here;
    /// malformed JSON throws JsonException from the serializer.
    /// </summary>
    public static FjordCategoryCatalog Parse(string json)
        => new(JsonSerializer.Deserialize<CatalogFile>(json) ?? throw new InvalidOperationException(
            "The Fjord category catalog is empty."));

    /// <summary>
    /// Unmapped or null IDs yield DefaultCategory and false, so categoryKey always names a defined
    /// category: for an ID absent from Items, the caller gets DefaultCategory and can pass it
    /// straight to GetCategory.
    /// </summary>
    public bool TryGetCategoryKey(string? qualifiedItemId, out string categoryKey)
    {
        if (qualifiedItemId is not null && Items.TryGetValue(qualifiedItemId, out string? mapped))
        {
            categoryKey = mapped;
            return true;
        }

        categoryKey = DefaultCategory;
        return false;
    }

    /// <summary>
    /// Throws for unknown keys; keys returned by TryGetCategoryKey never throw here because
    /// Validate checks both Items targets and DefaultCategory.
    /// </summary>
    public FjordCategoryDefinition GetCategory(string categoryKey)
        => CategoriesByKey.TryGetValue(categoryKey, out FjordCategoryDefinition? category)
            ? category
            : throw new ArgumentException($"Unknown Fjord category '{categoryKey}'.", nameof(categoryKey));

    /// <summary>
    /// Unlike GetCategory, an unknown key returns false instead of throwing.
    /// </summary>
    public bool IsFridgeEligibleCategory(string categoryKey)
        => CategoriesByKey.TryGetValue(categoryKey, out FjordCategoryDefinition? category) && category.FridgeEligible;

    void Validate()
    {
        // Only schema 1 is accepted; JSON without SchemaVersion deserializes it as 0 and is
        // rejected.
        if (SchemaVersion != 1)
            throw new InvalidOperationException($"Unsupported Fjord category schema {SchemaVersion}; expected 1.");
        if (Categories.Count == 0 || CategoriesByKey.Count != Categories.Count)
            throw new InvalidOperationException("Fjord category keys must be present and unique.");
        if (!CategoriesByKey.ContainsKey(DefaultCategory))
            throw new InvalidOperationException($"The default Fjord category '{DefaultCategory}' is not defined.");
        foreach (FjordCategoryDefinition category in Categories)
        {
            // FridgeEligible and RawCategories are not checked, so an empty RawCategories list is
            // allowed.
            if (string.IsNullOrWhiteSpace(category.Key) || string.IsNullOrWhiteSpace(category.Name)
                || string.IsNullOrWhiteSpace(category.Description) || string.IsNullOrWhiteSpace(category.IconItemId))
                throw new InvalidOperationException("Every Fjord category needs a key, display name, description, and icon item ID.");
        }
        foreach ((string itemId, string categoryKey) in Items)
        {
            // A blank item ID also lands here, with the same unknown-category message.
            if (string.IsNullOrWhiteSpace(itemId) || !CategoriesByKey.ContainsKey(categoryKey))
                throw new InvalidOperationException($"Fjord item '{itemId}' refers to unknown category '{categoryKey}'.");
        }
    }

    /// <summary>
    /// Deserialization target; with default JsonSerializer options, JSON property names must match
    /// these PascalCase names exactly.
    /// </summary>
    private sealed class CatalogFile
    {
        public int SchemaVersion { get; set; }
        public string DefaultCategory { get; set; } = "";
        public List<CategoryFile> Categories { get; set; } = new();
        public Dictionary<string, string> Items { get; set; } = new(StringComparer.Ordinal);
    }

    private sealed class CategoryFile
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string IconItemId { get; set; } = "";
        public bool FridgeEligible { get; set; }
        public List<int> RawCategories { get; set; } = new();
    }
}
