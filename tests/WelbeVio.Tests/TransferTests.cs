/*
 * Tests the importers in SnippetTransfer, which pick the reader by file extension: delimited text,
 * plist text substitutions and SQLite tables. Also tests Merge, which folds incoming templates and
 * bindings into a store and returns counts for each outcome, and Write followed by Read for the
 * JSON and CSV formats. The last test checks ImportIni, which creates templates and their hotkeys
 * straight in the store.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;

namespace WelbeVio.Tests;

public class TransferTests
{
    /// <summary>
    /// Writes the content with a UTF-8 byte-order mark into a new folder. The file is always named
    /// "in", so only the extension tells Read which format to use.
    /// </summary>
    static string FileWith(string ext, string content)
    {
        var path = Path.Combine(TestEnv.NewDir(), "in" + ext);
        File.WriteAllText(path, content, new UTF8Encoding(true));
        return path;
    }

    [Fact]
    public void ReadsCsvWithQuotedNewlinesAndTsv()
    {
        // The delimiter is ";". One quoted field holds a semicolon, a newline and doubled quotes,
        // and the columns are mapped by the header names.
        var csv = SnippetTransfer.Read(FileWith(".csv", "Folder;Name;Text;Abbreviation\r\nРобота/Листи;Подяка;\"Дякуємо;\nз повагою, \"\"Ми\"\"\";dy\r\n;;Без назви тут\r\n"));
        Assert.Equal(2, csv.Count);
        Assert.Equal(("Подяка", "dy", "Робота/Листи", "Дякуємо;\nз повагою, \"Ми\""), (csv[0].Name, csv[0].Abbreviation, csv[0].Group, csv[0].Text));
        // The second row has no name, so its text becomes the name.
        Assert.Equal("Без назви тут", csv[1].Name);

        // A .tsv file is split on tabs, so a comma inside the text stays part of it.
        var tsv = SnippetTransfer.Read(FileWith(".tsv", "name\ttext\nA\tone, two\n"));
        Assert.Equal(("A", "one, two"), (tsv[0].Name, tsv[0].Text));

        // A .txt file whose header reads name,folder is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SnippetTransfer.Read(FileWith(".txt", "name,folder\na,b\n")));
    }

    [Fact]
    public void ReadsPlistTextSubstitutions()
    {
        var list = SnippetTransfer.Read(FileWith(".plist", """
            <?xml version="1.0" encoding="UTF-8"?>
            <plist version="1.0"><array>
              <dict><key>phrase</key><string>Доброго дня!</string><key>shortcut</key><string>;dd</string></dict>
              <dict><key>shortcut</key><string>omw</string><key>phrase</key><string>On my way</string></dict>
            </array></plist>
            """));
        // The keys may come in either order: phrase becomes Text and shortcut becomes
        // Abbreviation.
        Assert.Equal(new[] { ("Доброго дня!", ";dd"), ("On my way", "omw") }, list.Select(s => (s.Text, s.Abbreviation)));
    }

    [Fact]
    public void ReadsSqliteTableThatLooksLikeTemplates()
    {
        var path = Path.Combine(TestEnv.NewDir(), "snips.db");
        using (var db = new SqliteConnection("Data Source=" + path))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            // The file also holds a meta table; Read ends up with the rows of the table that has
            // title, keyword and content columns.
            cmd.CommandText = "CREATE TABLE meta(k TEXT, v TEXT); CREATE TABLE phrases(id INTEGER, title TEXT, keyword TEXT, content TEXT, category TEXT);"
                + "INSERT INTO phrases VALUES (1, 'Hi', 'hi', 'Hello there', 'Mail'), (2, NULL, NULL, 'Bye now', NULL);";
            cmd.ExecuteNonQuery();
        }
        // Clearing the pools closes pooled connections, so no connection keeps the file open when
        // Read opens it.
        SqliteConnection.ClearAllPools();
        var list = SnippetTransfer.Read(path);
        // The row with a NULL title takes its content as the name, and a NULL keyword or category
        // becomes "".
        Assert.Equal(new[] { ("Hi", "hi", "Hello there", "Mail"), ("Bye now", "", "Bye now", "") },
            list.Select(s => (s.Name, s.Abbreviation, s.Text, s.Group)));
    }

    [Fact]
    public void MergeCountsAddedMovedReorderedSkippedHotkeysAndClearedAbbreviations()
    {
        var store = TestEnv.Store();
        var a = new Snippet { Name = "A", Text = "a", Group = "X", Order = 0 };
        var b = new Snippet { Name = "B", Text = "b", Group = "X", Order = 1, Abbreviation = "bb" };
        var c = new Snippet { Name = "C", Text = "c", Order = 2 };
        store.Data.Snippets.AddRange(new[] { a, b, c });
        store.Data.Settings.Hotkey = "Ctrl+Alt+V";
        store.Data.Settings.SnippetHotkeys.Add(new SnippetHotkey { Combo = "Ctrl+1", Action = "MenuAll" });

        var incoming = new List<Snippet>
        {
            new() { Id = a.Id, Name = "A", Text = "a", Group = "Y", Order = 0 },   // moved
            new() { Name = "B", Text = "b", Group = "x", Order = 5 },              // reordered (same name and text)
            new() { Name = "C", Text = "c", Order = 2 },                           // skipped: duplicate
            new() { Name = "Empty", Text = "  " },                                 // skipped: empty
            new() { Id = "n1", Name = "New", Text = "n", Abbreviation = "BB" },    // added, abbreviation cleared
        };
        var hotkeys = new List<SnippetHotkey>
        {
            new() { Combo = "Alt+N", Action = "Insert", SnippetId = "n1" },        // added
            new() { Combo = "1+ctrl", Action = "Insert", SnippetId = "n1" },       // taken
            new() { Combo = "Alt+V+Ctrl", Action = "MenuAll" },                    // the quick-insert combo
            new() { Combo = "Alt+Z", Action = "Insert", SnippetId = "missing" },   // its template did not arrive
        };
        var added = new List<(string, string)>();
        // The callback gets each added pair of incoming and stored template; here it records the
        // one added.
        var r = SnippetTransfer.Merge(store, incoming, hotkeys, (inc, local) => added.Add((inc.Id, local.Name)));

        // The counts in order: 1 added (New); 1 moved (A found by Id, group X to Y); 2 skipped (C
        // is a duplicate, Empty has blank text); 1 reordered (B matches on name and text despite
        // the group "x"); 1 hotkey (Alt+N); 1 abbreviation cleared ("BB" clashes with "bb"
        // regardless of case).
        Assert.Equal((1, 1, 2, 1, 1, 1), (r.Added, r.Moved, r.Skipped, r.Reordered, r.Hotkeys, r.AbbreviationsCleared));
        Assert.Equal(new[] { ("n1", "New") }, added);
        Assert.Equal(("Y", 5), (a.Group, b.Order));
        var n = store.Data.Snippets.Single(s => s.Name == "New");
        Assert.Equal("", n.Abbreviation);
        // The added binding points at the Id of the template that was stored.
        Assert.Equal(n.Id, store.Data.Settings.SnippetHotkeys.Single(h => h.Combo == "Alt+N").SnippetId);
        // Merge saves the store itself.
        Assert.True(File.Exists(Path.Combine(SnippetStore.Dir, "snippets.json")));
    }

    [Fact]
    public void JsonAndCsvExportsReadBack()
    {
        var store = TestEnv.Store();
        var s = new Snippet { Name = "H", Text = "<p>Hi &amp; bye</p>", Format = SnippetFormat.Html, Group = "G" };
        var hk = new SnippetHotkey { Combo = "Ctrl+H", Action = "Insert", SnippetId = s.Id };
        var dir = TestEnv.NewDir();
        string json = Path.Combine(dir, "e.json"), csv = Path.Combine(dir, "e.csv");
        SnippetTransfer.Write(json, new[] { s }, false, new[] { hk });
        SnippetTransfer.Write(csv, new[] { s }, true, new[] { hk });

        var j = Assert.Single(SnippetTransfer.Read(json));
        // JSON keeps the Id, the HTML format and the markup, and carries the bindings too.
        Assert.Equal((s.Id, SnippetFormat.Html, s.Text), (j.Id, j.Format, j.Text));
        Assert.Equal("Ctrl+H", Assert.Single(SnippetTransfer.ReadHotkeys(json)).Combo);

        var c = Assert.Single(SnippetTransfer.Read(csv));
        // CSV turns the HTML into plain text with the entity decoded and carries no bindings.
        Assert.Equal(("H", "Hi & bye", "G", SnippetFormat.Text), (c.Name, c.Text, c.Group, c.Format));
        Assert.Empty(SnippetTransfer.ReadHotkeys(csv));

        // Merging the JSON into an empty store adds one template and its one binding.
        var r = SnippetTransfer.Merge(store, SnippetTransfer.Read(json), SnippetTransfer.ReadHotkeys(json), null);
        Assert.Equal((1, 1), (r.Added, r.Hotkeys));
    }

    [Fact]
    public void IniImportCreatesTemplatesAndMouseHotkeys()
    {
        var store = TestEnv.Store();
        // The first section carries an escaped newline, a folder and a mouse hotkey. The second
        // section has empty text, and the third repeats the first.
        var path = FileWith(".ini", "; templates\n[Привітання]\ntext=Добрий день!\\nЧим допомогти?\nfolder=Чат\nhotkey=Ctrl+MouseMiddle\n\n[Порожній]\ntext=\n[Привітання]\ntext=Добрий день!\\nЧим допомогти?\n");
        var r = SnippetTransfer.ImportIni(store, path);
        // Only one template and one binding come out of the three sections, as the asserts below
        // show.
        Assert.Equal(new SnippetTransfer.IniResult(1, 1, 2), r);
        var s = Assert.Single(store.Data.Snippets);
        Assert.Equal(("Добрий день!\nЧим допомогти?", "Чат"), (s.Text, s.Group));
        var h = Assert.Single(store.Data.Settings.SnippetHotkeys);
        Assert.Equal(("Ctrl+MouseMiddle", "Insert", s.Id), (h.Combo, h.Action, h.SnippetId));
    }
}
