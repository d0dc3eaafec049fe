using System.Reflection;
using System.Runtime.ExceptionServices;
using DalroVel.Modules;
using StardewModdingAPI;

namespace DalroVel.Shared;

/// <summary>
/// The helper a hosted module receives. Every call passes through to the host mod's helper,
/// except that the module's folder, config and data files live under modules/&lt;key&gt;, its
/// registry answers the legacy ids of hosted modules, and its config-menu API registers the
/// module under its own derived manifest.
/// </summary>
internal static class ModuleHelperProxy
{
    public static IModHelper Create(IModHelper helper, string moduleKey, string legacyId,
        IManifest manifest, Func<string, Mod?> resolveHostedModule)
    {
        string folder = Path.Combine("modules", moduleKey);
        IDataHelper data = Forward<IDataHelper>((method, args) =>
        {
            // Data file paths are relative to the module's own folder.
            if (method.Name is nameof(IDataHelper.ReadJsonFile) or nameof(IDataHelper.WriteJsonFile))
                args[0] = Path.Combine(folder, (string)args[0]!);
            return method.Invoke(helper.Data, args);
        });
        IModRegistry registry = Forward<IModRegistry>((method, args) =>
        {
            string id = args.Length > 0 ? args[0] as string ?? "" : "";
            Mod? hosted = resolveHostedModule(id);
            // A module counts itself as loaded, even while its own Entry runs.
            if (method.Name == nameof(IModRegistry.IsLoaded))
                return hosted is not null || id.Equals(legacyId, StringComparison.OrdinalIgnoreCase) || helper.ModRegistry.IsLoaded(id);
            if (method.Name != nameof(IModRegistry.GetApi))
                return method.Invoke(helper.ModRegistry, args);
            if (hosted is not null)
                return MapApi(hosted.GetApi(), method);
            object? result = method.Invoke(helper.ModRegistry, args);
            return result is not null && method.IsGenericMethod && id.Equals(HostedModuleGmcmProxy.GenericModConfigMenuId, StringComparison.OrdinalIgnoreCase)
                ? HostedModuleGmcmProxy.Wrap(result, method.GetGenericArguments()[0], manifest, moduleKey)
                : result;
        });
        return Forward<IModHelper>((method, args) => method.Name switch
        {
            "get_DirectoryPath" => Path.Combine(helper.DirectoryPath, folder),
            "get_Data" => data,
            "get_ModRegistry" => registry,
            // A missing config is created from the model's defaults and written, as for a mod.
            nameof(IModHelper.ReadConfig) => ReadConfig(data, method.GetGenericArguments()[0]),
            nameof(IModHelper.WriteConfig) => JsonMethod(nameof(IDataHelper.WriteJsonFile), method.GetGenericArguments()[0]).Invoke(data, new[] { "config.json", args[0] }),
            _ => method.Invoke(helper, args)
        });
    }

    /// <summary>
    /// A typed lookup maps the API onto the caller's interface by method name and parameter types,
    /// as the loader does; null when the API lacks one of the interface's methods.
    /// </summary>
    private static object? MapApi(object? api, MethodInfo lookup)
    {
        if (api is null || !lookup.IsGenericMethod || lookup.ReturnType.IsInstanceOfType(api))
            return api;
        Dictionary<MethodInfo, MethodInfo?> targets = lookup.ReturnType.GetMethods()
            .ToDictionary(method => method, method => api.GetType().GetMethod(method.Name, method.GetParameters().Select(parameter => parameter.ParameterType).ToArray()));
        if (targets.ContainsValue(null))
            return null;
        Func<MethodInfo, object?[], object?> handler = (method, args) => targets[method]!.Invoke(api, args);
        return typeof(ModuleHelperProxy).GetMethod(nameof(Forward), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(lookup.ReturnType).Invoke(null, new object[] { handler });
    }

    private static object ReadConfig(IDataHelper data, Type model)
    {
        object config = JsonMethod(nameof(IDataHelper.ReadJsonFile), model).Invoke(data, new object[] { "config.json" })
            ?? Activator.CreateInstance(model)!;
        JsonMethod(nameof(IDataHelper.WriteJsonFile), model).Invoke(data, new[] { "config.json", config });
        return config;
    }

    private static MethodInfo JsonMethod(string name, Type model) => typeof(IDataHelper).GetMethod(name)!.MakeGenericMethod(model);

    private static T Forward<T>(Func<MethodInfo, object?[], object?> handler) where T : class
    {
        T proxy = DispatchProxy.Create<T, ForwardingProxy>();
        ((ForwardingProxy)(object)proxy).Handler = handler;
        return proxy;
    }

    public class ForwardingProxy : DispatchProxy
    {
        internal Func<MethodInfo, object?[], object?> Handler = null!;

        /// <summary>Unwraps reflection errors so callers see the inner helper's own exception.</summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            try
            {
                return Handler(targetMethod!, args ?? Array.Empty<object?>());
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
