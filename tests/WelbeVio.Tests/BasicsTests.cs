/*
 * Checks the small static helpers: folder path arithmetic, the wait after a paste chosen per
 * program, and lookup of interface strings by their Ukrainian text.
 */
namespace WelbeVio.Tests;

public class BasicsTests
{
    [Fact]
    public void FolderPathRules()
    {
        // Each segment is trimmed, backslashes become slashes and empty segments are dropped, so "
        // a\ b//c/ " reduces to three parts.
        Assert.Equal("a/b/c", FolderPath.Normalize(" a\\ b//c/ "));
        Assert.Equal("", FolderPath.Normalize(null!));
        Assert.Equal("a/b", FolderPath.Combine("a", "b"));
        Assert.Equal("b", FolderPath.Combine("", "b"));
        Assert.Equal(("a", ""), (FolderPath.Parent("a/b"), FolderPath.Parent("a")));
        Assert.Equal("b", FolderPath.LeafName("a/b"));
        // Containment ignores case but respects segment boundaries, so "ab" is not inside "a",
        // while every path is inside the root "".
        Assert.True(FolderPath.IsInside("A/b", "a"));
        Assert.False(FolderPath.IsInside("ab", "a"));
        Assert.True(FolderPath.IsInside("x", ""));
        Assert.Equal(new[] { "a", "a/b", "a/b/c" }, FolderPath.WithAncestors("a/b/c"));

        var data = new StoreData { Folders = { "Empty", "Work" } };
        data.Snippets.Add(new Snippet { Group = "work/Mail" });
        // The group's parent "work" is not listed again beside "Work", so folder names are matched
        // without regard to case.
        Assert.Equal(new[] { "Empty", "Work", "work/Mail" }, FolderPath.AllFolders(data));
        Assert.Equal(new[] { "Work", "work/Mail" }, FolderPath.FoldersWithSnippets(data));
    }

    [Fact]
    public void PasteTimingWaitsLongerForSlowApps()
    {
        Assert.Equal(PasteTiming.SlowAppMs, PasteTiming.WaitAfterPasteMs(" Slack.EXE"));
        Assert.Equal(PasteTiming.DefaultMs, PasteTiming.WaitAfterPasteMs("notepad.exe"));
        Assert.Equal(PasteTiming.DefaultMs, PasteTiming.WaitAfterPasteMs("  "));
    }

    [Fact]
    public void LocTranslatesKnownKeysAndKeepsOthers()
    {
        // Loc keeps the language in static state, so finally restores "uk" for the other tests; an
        // unknown code such as "xx" also falls back to "uk".
        try
        {
            Loc.Set("en");
            Assert.Equal("Export templates", Loc.T("Експорт шаблонів"));
            Assert.Equal("Templates exported: 5", Loc.F("Експортовано шаблонів: {0}", 5));
            Assert.Equal("Немає такого ключа", Loc.T("Немає такого ключа"));
            Loc.Set("xx");
            Assert.Equal("uk", Loc.Lang);
            Assert.Equal("Експорт шаблонів", Loc.T("Експорт шаблонів"));
        }
        finally { Loc.Set("uk"); }
    }
}
