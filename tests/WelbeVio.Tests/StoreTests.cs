/*
 * Tests that the store round-trips through snippets.json with its text, folders, hotkeys and
 * language intact. Also checks that Load purges old trash only when a keep-days value is set, and
 * that the data folder falls back to the local one when the custom folder no longer exists.
 */
namespace WelbeVio.Tests;

public class StoreTests
{
    [Fact]
    public void SaveThenLoadKeepsDataAndLanguage()
    {
        var store = TestEnv.Store();
        store.Data.Snippets.Add(new Snippet { Name = "Привіт", Abbreviation = ";hi", Group = "Робота/Листи", Text = "<b>Добрий день</b>", Format = SnippetFormat.Html, Attachments = { "a.pdf" } });
        store.Data.Folders.Add("Робота");
        store.Data.Settings.Language = "en";
        store.Data.Settings.SnippetHotkeys.Add(new SnippetHotkey { Combo = "Ctrl+Alt+1", Action = "Insert", SnippetId = store.Data.Snippets[0].Id });
        store.Save();

        // The raw file holds the Cyrillic name as written, so the text is not escaped when saved.
        Assert.Contains("Привіт", File.ReadAllText(Path.Combine(SnippetStore.Dir, "snippets.json")));
        var again = new SnippetStore();
        again.Load();
        var s = Assert.Single(again.Data.Snippets);
        // PlainText of the HTML template is its text without tags.
        Assert.Equal(("Привіт", ";hi", "Робота/Листи", SnippetFormat.Html, "Добрий день"), (s.Name, s.Abbreviation, s.Group, s.Format, s.PlainText));
        Assert.Equal(new[] { "a.pdf" }, s.Attachments);
        Assert.Equal(new[] { "Робота" }, again.Data.Folders);
        Assert.Equal("Ctrl+Alt+1", again.Data.Settings.SnippetHotkeys[0].Combo);

        try
        {
            // InitFromFile reads the language from the saved file; the finally block sets "uk"
            // again so that later tests see Ukrainian strings.
            Loc.InitFromFile();
            Assert.True(Loc.IsEnglish);
        }
        finally { Loc.Set("uk"); }
    }

    [Fact]
    public void LoadPurgesOldTrashOnlyWhenKeepDaysIsSet()
    {
        var store = TestEnv.Store();
        store.Data.Trash.Add(new Snippet { Name = "old", DeletedAt = DateTime.Now.AddDays(-40) });
        store.Data.Trash.Add(new Snippet { Name = "new", DeletedAt = DateTime.Now.AddDays(-2) });
        store.Data.Settings.TrashKeepDays = 30;
        store.Save();
        // With a keep-days value of 30, Load drops the item deleted 40 days ago and keeps the one
        // deleted 2 days ago.
        store.Load();
        Assert.Equal(new[] { "new" }, store.Data.Trash.Select(x => x.Name));

        store.Data.Trash.Add(new Snippet { Name = "ancient", DeletedAt = DateTime.Now.AddYears(-5) });
        store.Data.Settings.TrashKeepDays = 0;
        store.Save();
        // A keep-days value of 0 turns purging off, so even the five-year-old item survives and
        // two items remain.
        store.Load();
        Assert.Equal(2, store.Data.Trash.Count);
    }

    [Fact]
    public void CustomDirIsUsedWhileItExistsElseLocalDir()
    {
        // DirOverride is cleared so that Dir follows the custom-or-local rule instead of a test
        // folder.
        SnippetStore.DirOverride = null;
        var custom = TestEnv.NewDir();
        try
        {
            SnippetStore.SetCustomDir(custom);
            Assert.Equal(custom, SnippetStore.Dir);
            Assert.False(SnippetStore.CustomDirMissing);

            Directory.Delete(custom);
            // The cache is reset so that Dir is worked out again. With the folder gone it falls
            // back to LocalDir, while CustomDir still remembers the path.
            SnippetStore.ResetDirCache();
            Assert.Equal(SnippetStore.LocalDir, SnippetStore.Dir);
            Assert.True(SnippetStore.CustomDirMissing);
            Assert.Equal(custom, SnippetStore.CustomDir);

            // Passing null clears the custom folder, and the missing flag goes with it.
            SnippetStore.SetCustomDir(null);
            Assert.Equal("", SnippetStore.CustomDir);
            Assert.False(SnippetStore.CustomDirMissing);
        }
        finally { SnippetStore.SetCustomDir(null); }
    }
}
