using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelbeVio.Tests;

/// <summary>Every test runs on its own temporary data folder; the user's folders stay untouched.</summary>
static class TestEnv
{
    [ModuleInitializer]
    internal static void Init()
    {
        // ApplicationData (LocalDir) of this test process: a temporary folder.
        var home = NewDir();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable("HOME", home);
    }

    public static string NewDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "welbevio-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// A saved store for a TrayApp: no update check at start and a fresh trial (Mono keeps its
    /// registry in ~/.mono, which outlives a test run).
    /// </summary>
    public static SnippetStore TrayStore(params Snippet[] snippets)
    {
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\WelbeVio", false);
        var store = Store();
        store.Data.Settings.CheckUpdates = false;
        store.Data.Settings.TrialStart = DateTime.Now;
        store.Data.Snippets.AddRange(snippets);
        store.Save();
        return store;
    }

    /// <summary>A store in a fresh DirOverride folder.</summary>
    public static SnippetStore Store()
    {
        SnippetStore.DirOverride = NewDir();
        SnippetStore.ResetDirCache();
        var store = new SnippetStore();
        store.Load();
        return store;
    }
}
