/*
 * Provides file and assembly access that prefers public static methods of SMAPI's
 * StardewModdingAPI.ModFiles type when that type is found among loaded assemblies, and falls back
 * to System.IO and Assembly.LoadFrom otherwise. Each operation is bound once, during type
 * initialization, to a delegate that the public methods call. ReadAllLines, GetFiles and
 * GetDirectories are built on OpenRead and the enumeration delegates, so they read from the same
 * source as the rest.
 */
using System.Linq;
using System.Reflection;

namespace DalroVel.Shared;

internal static class PackageFiles
{
    /// <summary>
    /// Resolved once, when the type initializes; if the SMAPI assembly is not loaded by then, Api
    /// stays null and every operation uses its fallback for the life of the process. This
    /// initializer precedes the Bind fields, so Api is set before they read it.
    /// </summary>
    static readonly Type? Api = AppDomain.CurrentDomain.GetAssemblies()
        .FirstOrDefault(assembly => assembly.GetName().Name == "StardewModdingAPI")
        ?.GetType("StardewModdingAPI.ModFiles");

    /// <summary>
    /// Without ModFiles, no path is ever reported as an archive.
    /// </summary>
    static readonly Func<string, bool> ArchiveImpl = Bind<Func<string, bool>>("IsArchivePath", static _ => false);
    static readonly Func<string, bool> ExistsImpl = Bind<Func<string, bool>>("FileExists", File.Exists);
    static readonly Func<string, bool> DirectoryImpl = Bind<Func<string, bool>>("DirectoryExists", Directory.Exists);
    static readonly Func<string, string> TextImpl = Bind<Func<string, string>>("ReadAllText", File.ReadAllText);
    static readonly Func<string, byte[]> BytesImpl = Bind<Func<string, byte[]>>("ReadAllBytes", File.ReadAllBytes);
    static readonly Func<string, Stream> StreamImpl = Bind<Func<string, Stream>>("OpenRead", static path => File.OpenRead(path));
    static readonly Func<string, string, SearchOption, IEnumerable<string>> FilesImpl = Bind<Func<string, string, SearchOption, IEnumerable<string>>>("EnumerateFiles", Directory.EnumerateFiles);
    static readonly Func<string, string, SearchOption, IEnumerable<string>> DirectoriesImpl = Bind<Func<string, string, SearchOption, IEnumerable<string>>>("EnumerateDirectories", Directory.EnumerateDirectories);
    static readonly Func<string, Assembly> AssemblyImpl = Bind<Func<string, Assembly>>("LoadAssembly", Assembly.LoadFrom);

    public static bool FileExists(string path) => ExistsImpl(path);
    public static bool IsArchivePath(string path) => ArchiveImpl(path);
    public static bool DirectoryExists(string path) => DirectoryImpl(path);
    public static string ReadAllText(string path) => TextImpl(path);

    /// <summary>
    /// Reads through OpenRead rather than File APIs so it follows the bound source; ReadLine splits
    /// on \n, \r and \r\n, and a trailing line break adds no empty final line.
    /// </summary>
    public static string[] ReadAllLines(string path)
    {
        var lines = new List<string>();
        using var reader = new StreamReader(OpenRead(path));
        while (reader.ReadLine() is { } line)
            lines.Add(line);
        return lines.ToArray();
    }

    public static byte[] ReadAllBytes(string path) => BytesImpl(path);
    public static Stream OpenRead(string path) => StreamImpl(path);
    public static Assembly LoadAssembly(string path) => AssemblyImpl(path);
    public static IEnumerable<string> EnumerateFiles(string path, string pattern = "*", SearchOption search = SearchOption.TopDirectoryOnly)
        => FilesImpl(path, pattern, search);
    public static IEnumerable<string> EnumerateDirectories(string path, string pattern = "*", SearchOption search = SearchOption.TopDirectoryOnly)
        => DirectoriesImpl(path, pattern, search);
    public static string[] GetFiles(string path, string pattern = "*", SearchOption search = SearchOption.TopDirectoryOnly)
        => EnumerateFiles(path, pattern, search).ToArray();
    public static string[] GetDirectories(string path, string pattern = "*", SearchOption search = SearchOption.TopDirectoryOnly)
        => EnumerateDirectories(path, pattern, search).ToArray();

    /// <summary>
    /// Looks up a public static method by name alone; CreateDelegate throws if its signature does
    /// not match T, which would surface as a TypeInitializationException on first use of the class.
    /// </summary>
    static T Bind<T>(string name, T fallback) where T : class
        => Api?.GetMethod(name, BindingFlags.Public | BindingFlags.Static) is { } method
            ? (T)(object)method.CreateDelegate(typeof(T))
            : fallback;
}
