// Stands in for the mod loader's per-mod helper API: content, data/config, translations, mod registry, multiplayer, logging.
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI.Events;
using StardewModdingAPI.Framework;
using StardewValley;

namespace StardewModdingAPI
{
    public interface IModHelper
    {
        string DirectoryPath { get; }
        IModEvents Events { get; }
        ICommandHelper ConsoleCommands { get; }
        IModContentHelper ModContent { get; }
        IDataHelper Data { get; }
        ITranslationHelper Translation { get; }
        IModRegistry ModRegistry { get; }
        IMultiplayerHelper Multiplayer { get; }
        IInputHelper Input { get; }
        TConfig ReadConfig<TConfig>() where TConfig : class, new();
        void WriteConfig<TConfig>(TConfig config) where TConfig : class, new();
    }

    public interface IModContentHelper { T Load<T>(string relativePath); }

    /// <summary>
    /// Only JSON files; SMAPI's version also reads and writes save and global data.
    /// </summary>
    public interface IDataHelper
    {
        TModel ReadJsonFile<TModel>(string path) where TModel : class;
        void WriteJsonFile<TModel>(string path, TModel data) where TModel : class;
    }

    public interface IInputHelper
    {
        // Keeps the game from handling a button this press (mods still see it).
        void Suppress(SButton button);
    }

    public interface ITranslationHelper { Translation Get(string key); }

    public interface IModRegistry
    {
        IModInfo Get(string uniqueID);
        bool IsLoaded(string uniqueID);
        object GetApi(string uniqueID);
        TInterface GetApi<TInterface>(string uniqueID) where TInterface : class;
    }

    public interface IMultiplayerHelper
    {
        void SendMessage<TMessage>(TMessage message, string messageType, string[] modIDs = null, long[] playerIDs = null);
    }

    public class Translation(string key, string text)
    {
        public override string ToString() => text ?? $"(no translation:{key})";
        public static implicit operator string(Translation translation) => translation?.ToString();
    }
}

namespace StardewModdingAPI.Framework
{
    // A loaded mod folder: what the registry and the command list know about a mod.
    internal sealed class ModMetadata(string directoryPath, IManifest manifest) : IModInfo
    {
        public string DirectoryPath => directoryPath;
        public IManifest Manifest => manifest;
        public string DisplayName => manifest.Name ?? manifest.UniqueID;
        public Mod Mod { get; internal set; }
    }

    internal sealed class Monitor(string source) : IMonitor
    {
        private static readonly object Sync = new();

        /// <summary>
        /// Prints every level, Trace included, to the console and keeps no log file; SMAPI by
        /// default sends Trace only to its log file.
        /// </summary>
        public void Log(string message, LogLevel level = LogLevel.Trace)
        {
            lock (Sync)
            {
                bool colour = !Console.IsOutputRedirected && level >= LogLevel.Warn;
                if (colour)
                    Console.ForegroundColor = level switch { LogLevel.Warn => ConsoleColor.Yellow, LogLevel.Error => ConsoleColor.Red, _ => ConsoleColor.Magenta };
                Console.WriteLine($"[{source}] {message}");
                if (colour)
                    Console.ResetColor();
            }
        }
    }

    internal sealed class ModHelper(ModMetadata mod, SCore core) : IModHelper, IModContentHelper, IDataHelper, ITranslationHelper, IModRegistry, IMultiplayerHelper, IInputHelper
    {
        private Dictionary<string, string> translations;

        public string DirectoryPath => mod.DirectoryPath;
        public IModEvents Events => core.Events;
        public ICommandHelper ConsoleCommands { get; } = new CommandHelper(mod, core.Commands);
        public IModContentHelper ModContent => this;
        public IDataHelper Data => this;
        public ITranslationHelper Translation => this;
        public IModRegistry ModRegistry => this;
        public IMultiplayerHelper Multiplayer => this;
        public IInputHelper Input => this;

        // A missing or partial config.json is filled from the defaults and written back.
        public TConfig ReadConfig<TConfig>() where TConfig : class, new()
        {
            TConfig config = ReadJsonFile<TConfig>("config.json") ?? new TConfig();
            WriteConfig(config);
            return config;
        }

        public void WriteConfig<TConfig>(TConfig config) where TConfig : class, new() => WriteJsonFile("config.json", config);

        public TModel ReadJsonFile<TModel>(string path) where TModel : class
        {
            path = Path.Combine(DirectoryPath, path);
            return File.Exists(path) ? JsonSerializer.Deserialize<TModel>(File.ReadAllText(path), SCore.Json) : null;
        }

        /// <summary>
        /// A null model is written as JSON null; SMAPI deletes the file instead.
        /// </summary>
        public void WriteJsonFile<TModel>(string path, TModel data) where TModel : class
        {
            path = Path.Combine(DirectoryPath, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(data, SCore.Json));
        }

        // The mod's own files: a PNG becomes a texture (none without a graphics device), anything else is read as JSON.
        T IModContentHelper.Load<T>(string relativePath)
        {
            // Picks the loader by the requested type, not the extension, and gives null for a
            // texture without a graphics device; SMAPI picks by extension and also loads maps and
            // .xnb files.
            string path = Path.Combine(DirectoryPath, relativePath);
            if (!File.Exists(path))
                throw new FileNotFoundException($"{mod.DisplayName} has no file '{relativePath}'.", path);
            if (typeof(T) == typeof(Texture2D))
            {
                if (SCore.Device == null)
                    return default;
                using FileStream stream = File.OpenRead(path);
                return (T)(object)Texture2D.FromStream(SCore.Device, stream);
            }
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), SCore.Json);
        }

        public Translation Get(string key)
        {
            // Reads only i18n/default.json; SMAPI also loads the current locale's file, falling
            // back to default.json.
            if (translations == null)
            {
                string path = Path.Combine(DirectoryPath, "i18n", "default.json");
                translations = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), SCore.Json) : new();
            }
            return new Translation(key, translations.GetValueOrDefault(key));
        }

        public void Suppress(SButton button) => core.Suppressed.Add(button);

        IModInfo IModRegistry.Get(string uniqueID) => core.FindMod(uniqueID);

        public bool IsLoaded(string uniqueID) => core.FindMod(uniqueID) != null;

        /// <summary>
        /// Calls the mod's GetApi on each request, even during Entry; SMAPI fetches each API once
        /// after every Entry and returns null to earlier requests.
        /// </summary>
        public object GetApi(string uniqueID) => core.FindMod(uniqueID)?.Mod?.GetApi();

        // Another mod's API seen through the caller's own interface: every interface method is
        // mapped onto the API's public method with the same name and parameter types.
        public TInterface GetApi<TInterface>(string uniqueID) where TInterface : class
        {
            object api = GetApi(uniqueID);
            if (api is null or TInterface)
                return api as TInterface;
            var map = new Dictionary<MethodInfo, MethodInfo>();
            foreach (MethodInfo method in typeof(TInterface).GetMethods().Concat(typeof(TInterface).GetInterfaces().SelectMany(i => i.GetMethods())))
            {
                Type[] types = method.GetParameters().Select(p => p.ParameterType).ToArray();
                // Parameter types must match exactly; SMAPI's proxies can also bridge compatible
                // types such as another mod's enums and interfaces.
                MethodInfo target = api.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name == method.Name
                    && m.IsGenericMethodDefinition == method.IsGenericMethodDefinition && m.GetParameters().Select(p => p.ParameterType.IsGenericParameter ? null : p.ParameterType)
                        .SequenceEqual(types.Select(t => t.IsGenericParameter ? null : t)));
                if (target == null)
                {
                    SCore.Log.Log($"{mod.DisplayName} asked for {uniqueID}'s API as {typeof(TInterface).FullName}, but the API has no method {method}.", LogLevel.Error);
                    return null;
                }
                map[method] = target;
            }
            TInterface proxy = DispatchProxy.Create<TInterface, ApiProxy>();
            ((ApiProxy)(object)proxy).Bind(api, map);
            return proxy;
        }

        // Messages go to other players' mods only; a one-player run has no other players and a
        // sender never receives its own message, so the serialized message reaches nobody.
        public void SendMessage<TMessage>(TMessage message, string messageType, string[] modIDs = null, long[] playerIDs = null)
            => JsonSerializer.Serialize(message, SCore.Json);
    }

    public class ApiProxy : DispatchProxy
    {
        private object target;
        private Dictionary<MethodInfo, MethodInfo> map;

        internal void Bind(object api, Dictionary<MethodInfo, MethodInfo> methods) => (target, map) = (api, methods);

        protected override object Invoke(MethodInfo method, object[] args)
        {
            MethodInfo real = map[method.IsGenericMethod ? method.GetGenericMethodDefinition() : method];
            if (method.IsGenericMethod)
                real = real.MakeGenericMethod(method.GetGenericArguments());
            try { return real.Invoke(target, args); }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
