/*
 * Wraps a GMCM API object in a DispatchProxy that implements the requested interface and forwards
 * every call to the real API, swapping any IManifest argument for a manifest derived from the
 * parent mod and a module key. Each hosted module can then register its own settings menu under a
 * distinct UniqueID. Wrap is the non-generic entry point: it builds WrapTyped for the runtime
 * interface type, because DispatchProxy.Create needs a type parameter. WrapTyped sets Inner and
 * Manifest on the new proxy before returning it.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.ExceptionServices;
using StardewModdingAPI;

namespace DalroVel.Modules;

/// <summary>
/// GMCM treats each registered mod's UniqueID as a single settings menu. Module
/// registrations receive the Fjord mod's GMCM APIs with a manifest that derives a
/// stable UniqueID for each hosted module.
/// </summary>
public static class HostedModuleGmcmProxy
{
    public const string GenericModConfigMenuId =
        "spacechase0.GenericModConfigMenu";

    /// <summary>
    /// interfaceType must be an interface type, since DispatchProxy.Create requires one; failures
    /// inside WrapTyped reach the caller wrapped in TargetInvocationException by MethodInfo.Invoke.
    /// </summary>
    public static object Wrap(object api, Type interfaceType,
        IManifest parentManifest, string moduleKey)
    {
        return typeof(HostedModuleGmcmProxy)
            .GetMethod(nameof(WrapTyped), BindingFlags.Static | BindingFlags.NonPublic)!
            .MakeGenericMethod(interfaceType)
            .Invoke(null, new object[] { api, parentManifest, moduleKey })!;
    }

    private static object WrapTyped<TApi>(object api, IManifest parentManifest,
        string moduleKey)
        where TApi : class
    {
        var proxy = DispatchProxy.Create<TApi, GmcmApiDispatchProxy>();
        var impl = (GmcmApiDispatchProxy)(object)proxy;
        impl.Inner = api;
        impl.Manifest = new HostedModuleConfigManifest(parentManifest, moduleKey);
        return proxy;
    }

    private sealed class HostedModuleConfigManifest : IManifest
    {
        private readonly IManifest Parent;

        public HostedModuleConfigManifest(IManifest parent, string moduleKey)
        {
            Parent = parent;
            Name = parent.Name + " — " + moduleKey;
            // Example: parent UniqueID "A.B" with moduleKey "Fish" gives "A.B.Module.Fish", the
            // same value on every call for that key.
            UniqueID = parent.UniqueID + ".Module." + moduleKey;
        }

        public string Name { get; }
        public string UniqueID { get; }
        /// <summary>
        /// All other manifest members delegate to the parent manifest.
        /// </summary>
        public string Description => Parent.Description;
        public string Author => Parent.Author;
        public ISemanticVersion Version => Parent.Version;
        public ISemanticVersion MinimumApiVersion => Parent.MinimumApiVersion;
        public ISemanticVersion MinimumGameVersion => Parent.MinimumGameVersion;
        public string EntryDll => Parent.EntryDll;
        public IManifestContentPackFor ContentPackFor => Parent.ContentPackFor;
        public IManifestDependency[] Dependencies => Parent.Dependencies;
        public string[] UpdateKeys => Parent.UpdateKeys;
        public IDictionary<string, object> ExtraFields => Parent.ExtraFields;
    }

    public class GmcmApiDispatchProxy : DispatchProxy
    {
        internal object? Inner;
        internal IManifest? Manifest;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod is null) throw new MissingMethodException();

            if (args is not null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // Every IManifest argument is replaced, including the parent manifest itself,
                    // so a call cannot register under any other ID.
                    if (args[i] is IManifest)
                        args[i] = Manifest;
                }
            }

            try
            {
                return targetMethod.Invoke(Inner, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                // Rethrows the inner exception with its original stack trace, so callers see
                // GMCM's exception rather than the reflection wrapper; the bare throw after it is
                // never reached and only lets the catch block end in a throw.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
