// Stands in for the pack's outside test-runner mod: runs the pack mod's test suites through its API and logs every result.
using StardewModdingAPI;

namespace TestRunner;

public interface ITestSuiteApi
{
    IReadOnlyList<string> GetTestSuiteIds();
    IReadOnlyList<string> GetTestDependencies(string suiteId);
    IDictionary<string, string> Preflight(string suiteId);
    IDictionary<string, string> Setup(string suiteId);
    IDictionary<string, string> Update(string suiteId);
    IDictionary<string, string> Verify(string suiteId);
    void Cleanup(string suiteId);
}

public class ModEntry : Mod
{
    private const string PackModId = "garnovex.LorvoTix";
    private const int MaxUpdates = 600;

    public override void Entry(IModHelper helper) =>
        helper.ConsoleCommands.Add("tf_test", "Runs the pack's test suites. Usage: tf_test [suite]", Run);

    private void Run(string name, string[] args)
    {
        var api = Helper.ModRegistry.GetApi<ITestSuiteApi>(PackModId);
        if (api is null)
        {
            Monitor.Log($"{PackModId} isn't loaded or offers no test-suite API.", LogLevel.Error);
            return;
        }
        var known = api.GetTestSuiteIds();
        var unknown = args.Where(id => !known.Contains(id)).ToList();
        if (unknown.Count > 0)
        {
            Monitor.Log($"Unknown suite {string.Join(", ", unknown)}; suites: {string.Join(", ", known)}.", LogLevel.Error);
            return;
        }
        var done = new HashSet<string>();
        var results = new List<string>();
        foreach (string suite in args.Length > 0 ? args : known)
            RunWithDependencies(api, suite, done, results);
        Monitor.Log("Test suites: " + string.Join(", ", results), LogLevel.Info);
    }

    private void RunWithDependencies(ITestSuiteApi api, string suite, HashSet<string> done, List<string> results)
    {
        if (!done.Add(suite))
            return;
        foreach (string dependency in api.GetTestDependencies(suite))
            RunWithDependencies(api, dependency, done, results);
        results.Add($"{suite} {RunSuite(api, suite)}");
    }

    private string RunSuite(ITestSuiteApi api, string suite)
    {
        try
        {
            if (Log(suite, "Preflight", api.Preflight(suite)) != "READY" || Log(suite, "Setup", api.Setup(suite)) != "READY")
                return "FAILED";
            string state = null;
            for (int update = 0; update < MaxUpdates && state != "COMPLETE"; update++)
                state = Log(suite, "Update", api.Update(suite));
            if (state != "COMPLETE")
                Monitor.Log($"[{suite}] Update didn't reach COMPLETE within {MaxUpdates} calls.", LogLevel.Error);
            string verdict = Log(suite, "Verify", api.Verify(suite));
            return state == "COMPLETE" ? verdict : "FAILED";
        }
        catch (Exception ex)
        {
            Monitor.Log($"[{suite}] failed: {ex.GetBaseException()}", LogLevel.Error);
            return "FAILED";
        }
        finally
        {
            try
            {
                api.Cleanup(suite);
                Monitor.Log($"[{suite}] Cleanup done.", LogLevel.Info);
            }
            catch (Exception ex)
            {
                Monitor.Log($"[{suite}] Cleanup failed: {ex.GetBaseException()}", LogLevel.Error);
            }
        }
    }

    private string Log(string suite, string phase, IDictionary<string, string> result)
    {
        foreach (var (key, value) in result)
            Monitor.Log($"[{suite}] {phase}: {key} = {value}", LogLevel.Info);
        return result.TryGetValue("State", out string state) ? state : null;
    }
}
