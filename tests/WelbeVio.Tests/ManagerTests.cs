/*
 * Drives the template manager window over a store of three templates in two folder trees, an empty
 * folder and one hotkey. It checks the tree with counts and hotkey labels, search, validation on
 * Save, where new templates land, folders made through the prompt, deletion to the trash and
 * drag-and-drop. Persistence is checked by loading a fresh SnippetStore after the window closes.
 */
namespace WelbeVio.Tests;

public class ManagerTests
{

    /// <summary>
    /// Чат holds a (order 0) and b (order 1); c is HTML in a nested folder, "Порожня" exists only
    /// as an explicit folder, and Ctrl+1 inserts a.
    /// </summary>
    static (SnippetStore, Snippet, Snippet, Snippet) Store()
    {
        var store = TestEnv.Store();
        var a = new Snippet { Name = "Привітання", Abbreviation = ";hi", Group = "Чат", Order = 0, Text = "Добрий день" };
        var b = new Snippet { Name = "Прощання", Group = "Чат", Order = 1, Text = "До побачення" };
        var c = new Snippet { Name = "Підпис", Group = "Пошта/Офіційні", Text = "<b>З повагою</b>", Format = SnippetFormat.Html };
        store.Data.Snippets.AddRange(new[] { a, b, c });
        store.Data.Folders.Add("Порожня");
        store.Data.Settings.SnippetHotkeys.Add(new SnippetHotkey { Combo = "Ctrl+1", Action = "Insert", SnippetId = a.Id });
        store.Save();
        return (store, a, b, c);
    }

    /// <summary>The manager window on a store, shown, with its tree.</summary>
    static void WithManager(SnippetStore store, Action<ManagerForm, ModernTree> act) => Ui.Run(() =>
    {
        using var form = new ManagerForm(store);
        form.Show();
        act(form, Ui.Field<ModernTree>(form, "_tree"));
    });

    /// <summary>The node at a path of node texts.</summary>
    static TreeNode N(ModernTree tree, params string[] path)
    {
        var nodes = tree.Nodes;
        TreeNode node = null!;
        // Walks one level per text; Single throws when a name is missing or repeated.
        foreach (var p in path) { node = nodes.Cast<TreeNode>().Single(n => n.Text == p); nodes = node.Nodes; }
        return node;
    }

    /// <summary>
    /// Flattens the tree into lines indented two spaces per level, with a folder's template count
    /// after its name.
    /// </summary>
    static IEnumerable<string> Lines(TreeNodeCollection nodes, string indent = "") =>
        nodes.Cast<TreeNode>().SelectMany(n => new[] { indent + n.Text + (n.Tag is FolderTag f ? $" ({f.Count})" : "") }.Concat(Lines(n.Nodes, indent + "  ")));

    [Fact]
    public void TreeShowsFoldersWithCountsAndSearchListsMatches()
    {
        var (store, a, _, _) = Store();
        WithManager(store, (form, tree) =>
        {
            // Folders sort by name, counts include nested folders (Пошта shows 1 from Офіційні),
            // and templates keep their Order.
            Assert.Equal(new[] { "Порожня (0)", "Пошта (1)", "  Офіційні (1)", "    Підпис", "Чат (2)", "  Привітання", "  Прощання" }, Lines(tree.Nodes));
            Assert.Equal("Ctrl+1", tree.SnippetKeys[a.Id]);

            Ui.Field<TextBox>(form, "_search").Text = "пова";
            Assert.True(tree.FlatResults);
            // A search replaces the tree with a flat list of matches; "пова" is found inside c's
            // HTML text, not its name.
            Assert.Equal(new[] { "Підпис" }, Lines(tree.Nodes));
            Assert.False(tree.Highlight!.IsEmpty);

            Ui.Field<TextBox>(form, "_search").Text = "";
            tree.SelectedNode = N(tree, "Чат", "Привітання");
            // Selecting a template node loads its name, abbreviation, folder and text into the
            // edit fields.
            Assert.Equal(("Привітання", ";hi", "Чат", "Добрий день"), (Ui.Field<TextBox>(form, "_name").Text, Ui.Field<TextBox>(form, "_abbr").Text,
                Ui.Field<TextBox>(form, "_folder").Text, Ui.Field<TextBox>(form, "_text").Text));
        });
    }

    [Fact]
    public void SaveRefusesBadNamesAndAbbreviationsThenWritesTheStore()
    {
        var (store, a, b, _) = Store();
        WithManager(store, (form, tree) =>
        {
            tree.SelectedNode = N(tree, "Чат", "Прощання");
            var name = Ui.Field<TextBox>(form, "_name");
            var abbr = Ui.Field<TextBox>(form, "_abbr");
            bool saved = true;
            name.Text = " ";
            // Each refusal shows one dialog: a blank name, an abbreviation with a space, and
            // ";HI", which clashes with a's ";hi" when case is ignored.
            var shown = Ui.Answering(DialogResult.OK, () => saved = form.Save());
            name.Text = "Бувай";
            abbr.Text = "a b";
            shown.AddRange(Ui.Answering(DialogResult.OK, () => saved &= form.Save()));
            abbr.Text = ";HI";
            shown.AddRange(Ui.Answering(DialogResult.OK, () => saved &= form.Save()));
            Assert.False(saved);
            Assert.Equal(3, shown.Count);

            abbr.Text = ";bye";
            // The folder text is normalised, so "Чат / Нове" is saved as "Чат/Нове", as the reload
            // below shows.
            Ui.Field<TextBox>(form, "_folder").Text = "Чат / Нове";
            Assert.True(form.Save());
        });
        var again = new SnippetStore();
        again.Load();
        var s = again.Data.Snippets.Single(x => x.Id == b.Id);
        Assert.Equal(("Бувай", ";bye", "Чат/Нове"), (s.Name, s.Abbreviation, s.Group));
    }

    [Fact]
    public void NewTemplateGoesIntoTheChosenFolder()
    {
        var (store, _, _, _) = Store();
        WithManager(store, (form, tree) =>
        {
            tree.SelectedNode = N(tree, "Пошта", "Офіційні");
            form.NewTemplate("Набраний текст");
            Ui.Field<TextBox>(form, "_name").Text = "Новий";
            Assert.True(form.Save());
        });
        var s = store.Data.Snippets.Single(x => x.Name == "Новий");
        // Order 1 places the new template after c, the only one already in Пошта/Офіційні.
        Assert.Equal(("Пошта/Офіційні", "Набраний текст", 1), (s.Group, s.Text, s.Order));
    }

    [Fact]
    public void TextTypedIntoTheEmptyFieldsIsSavedAsANewTemplate()
    {
        var (store, _, _, _) = Store();
        WithManager(store, (form, _) =>
        {
            Ui.Field<TextBox>(form, "_name").Text = "Набраний";
            Ui.Field<TextBox>(form, "_folder").Text = "Чат";
            Ui.Field<TextBox>(form, "_text").Text = "Без кнопки «Новий»";
            // No New button was pressed, yet typing into the fields and saving creates a template,
            // ordered after a and b at 2.
            Assert.True(form.Save());
        });
        var s = store.Data.Snippets.Single(x => x.Name == "Набраний");
        Assert.Equal(("Чат", "Без кнопки «Новий»", 2), (s.Group, s.Text, s.Order));
    }

    [Fact]
    public void NewFolderThroughThePromptAndDeleteToTrash()
    {
        var (store, a, _, _) = Store();
        WithManager(store, (form, tree) =>
        {
            tree.SelectedNode = N(tree, "Чат");
            // The prompt is answered from a timer that polls every 100 ms while NewFolder runs,
            // filling in the name and clicking OK.
            using (var t = new System.Windows.Forms.Timer { Interval = 100 })
            {
                t.Tick += (_, _) =>
                {
                    if (Application.OpenForms.OfType<PromptDialog>().FirstOrDefault() is not { } p) return;
                    t.Stop();
                    Ui.All(p).OfType<TextBox>().Single().Text = "Клієнти";
                    Ui.All(p).OfType<Button>().First(b => b.Text == "OK").PerformClick();
                };
                t.Start();
                Ui.Call(form, "NewFolder");
            }
            // The new folder is created under the selected "Чат".
            Assert.Contains("Чат/Клієнти", store.Data.Folders);

            tree.SelectedNode = N(tree, "Чат", "Привітання");
            Ui.Answering(DialogResult.Yes, () => Ui.Call(form, "DeleteSelected"));
        });
        Assert.DoesNotContain(a, store.Data.Snippets);
        // Deletion needs a Yes answer and moves the template to Trash, stamped with DeletedAt.
        Assert.NotNull(Assert.Single(store.Data.Trash).DeletedAt);
    }

    [Fact]
    public void DropMovesIntoAFolderAndReordersBetweenTemplates()
    {
        var (store, a, b, c) = Store();
        WithManager(store, (form, tree) =>
        {
            // Dropping c onto a's node puts c in a's folder at a's place, pushing a and b down to
            // 1 and 2.
            Ui.Call(form, "Drop", c, N(tree, "Чат", "Привітання"), false);
            Assert.Equal(("Чат", 0, 1, 2), (c.Group, c.Order, a.Order, b.Order));
            Ui.Call(form, "Drop", a, N(tree, "Порожня"), false);
            Assert.Equal("Порожня", a.Group);
            // Пошта and Офіційні vanish once c leaves them, since they existed only through its
            // group, while the explicit Порожня now counts a.
            Assert.Equal(new[] { "Порожня (1)", "  Привітання", "Чат (2)", "  Підпис", "  Прощання" }, Lines(tree.Nodes));
        });
        var again = new SnippetStore();
        again.Load();
        // The drop is saved at once, as a fresh load shows.
        Assert.Equal("Порожня", again.Data.Snippets.Single(x => x.Id == a.Id).Group);
    }
}
