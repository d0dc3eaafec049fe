// Stands in for the outside config-menu mod: keeps what each mod registers and lists or sets its options through one console command.
using System.Globalization;
using StardewModdingAPI;
using StardewModdingAPI.Utilities;

namespace GenericModConfigMenu;

public class ModEntry : Mod
{
    private readonly ConfigMenuApi Api = new();

    public override void Entry(IModHelper helper) => helper.ConsoleCommands.Add("gmcm",
        "Lists or changes the options mods registered with the config menu.\n\nUsage: gmcm [modId] [option name] [value]\n- gmcm: lists the registered mods.\n- gmcm <modId>: lists that mod's options and their values.\n- gmcm <modId> <option name> <value>: sets the option and saves the mod's config.",
        Command);

    public override object GetApi() => Api;

    private void Command(string name, string[] args)
    {
        if (args.Length == 0)
        {
            Monitor.Log(Api.Mods.Count == 0 ? "No mods registered with the config menu." : "Registered mods:\n" + string.Join("\n", Api.Mods.Values.Select(mod => $"  {mod.Manifest.UniqueID} ({mod.Manifest.Name})")), LogLevel.Info);
            return;
        }
        if (!Api.Mods.TryGetValue(args[0], out var entry))
        {
            Monitor.Log($"No mod '{args[0]}' registered with the config menu; type 'gmcm' for the list.", LogLevel.Error);
            return;
        }
        if (args.Length == 1)
        {
            Monitor.Log($"{entry.Manifest.Name} ({entry.Manifest.UniqueID}):\n" + string.Join("\n", entry.Options.Select(option =>
                $"  {option.Name()} = {option.Get()}" + (option.Tooltip is null ? "" : $"  ({option.Tooltip()})"))), LogLevel.Info);
            return;
        }
        // The option name may contain spaces: the longest option name the arguments start with wins, the rest is the value.
        string rest = string.Join(' ', args.Skip(1));
        var match = entry.Options.Where(option => rest.StartsWith(option.Name() + " ", StringComparison.OrdinalIgnoreCase)).MaxBy(option => option.Name().Length);
        if (match is null)
        {
            Monitor.Log($"{entry.Manifest.UniqueID} has no option matching '{rest}' followed by a value; type 'gmcm {entry.Manifest.UniqueID}' for its options.", LogLevel.Error);
            return;
        }
        string value = rest[(match.Name().Length + 1)..].Trim();
        try
        {
            match.Set(value);
            entry.Save();
            Monitor.Log($"{entry.Manifest.UniqueID}: {match.Name()} = {match.Get()} (saved).", LogLevel.Info);
        }
        catch (Exception ex)
        {
            Monitor.Log($"Couldn't set {match.Name()} to '{value}': {ex.GetBaseException().Message}", LogLevel.Error);
        }
    }
}

public class ConfigMenuApi
{
    internal sealed record Option(Func<string> Name, Func<string> Tooltip, Func<string> Get, Action<string> Set);
    internal sealed record ModOptions(IManifest Manifest, Action Save, List<Option> Options);

    internal readonly Dictionary<string, ModOptions> Mods = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only the manifest and the save callback are kept; reset and titleScreenOnly are ignored in
    /// this stub, while the real config menu calls reset from its reset-to-defaults button and uses
    /// titleScreenOnly to allow edits only from the title screen. A second Register for the same id
    /// here silently replaces the earlier entry and its options.
    /// </summary>
    public void Register(IManifest mod, Action reset, Action save, bool titleScreenOnly = false) =>
        Mods[mod.UniqueID] = new ModOptions(mod, save, new List<Option>());

    public void AddKeybindList(IManifest mod, Func<KeybindList> getValue, Action<KeybindList> setValue, Func<string> name, Func<string> tooltip = null, string fieldId = null) =>
        Add(mod, new Option(name, tooltip, () => getValue().ToString(), value => setValue(KeybindList.Parse(value))));

    public void AddNumberOption(IManifest mod, Func<float> getValue, Action<float> setValue, Func<string> name, Func<string> tooltip = null, float? min = null, float? max = null, float? interval = null) =>
        Add(mod, new Option(name, tooltip, () => getValue().ToString(CultureInfo.InvariantCulture), value =>
        {
            float number = float.Parse(value, CultureInfo.InvariantCulture);
            if (number < (min ?? float.MinValue) || number > (max ?? float.MaxValue))
                throw new ArgumentOutOfRangeException(nameof(value), $"must be from {min} to {max}");
            setValue(number);
        }));

    private void Add(IManifest mod, Option option)
    {
        if (!Mods.TryGetValue(mod.UniqueID, out var entry))
            throw new InvalidOperationException($"{mod.UniqueID} must call Register before adding options.");
        entry.Options.Add(option);
    }
}
