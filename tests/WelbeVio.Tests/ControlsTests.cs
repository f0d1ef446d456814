/*
 * Exercises the custom controls and dialogs on live forms: hotkey naming and comparison,
 * multi-word search, the tree with its thin scroll bar, the scroll host, combo capture, the HTML
 * editor's text fallback, the popup template menu and the settings dialogs. Protected handlers and
 * private lists are reached through reflection.
 */
namespace WelbeVio.Tests;

public class ControlsTests
{
    [Fact]
    public void HotkeySpecNamesDisplaysAndComparesCombos()
    {
        // Keys without a short name, such as LaunchMail, give null rather than the enum's own
        // text.
        Assert.Equal(("K", "7", "F5", "Num3", "Space", null), (HotkeySpec.NameFor(Keys.K), HotkeySpec.NameFor(Keys.D7),
            HotkeySpec.NameFor(Keys.F5), HotkeySpec.NameFor(Keys.NumPad3), HotkeySpec.NameFor(Keys.Space), HotkeySpec.NameFor(Keys.LaunchMail)));
        Assert.Equal(Keys.OemMinus, HotkeySpec.KeyFor("-"));
        // The display form swaps each token for its Ukrainian label and joins them with " + ",
        // keeping the written order.
        Assert.Equal("Ctrl + Миша: ліва кнопка + V", HotkeySpec.ToDisplay("Ctrl+MouseL+V"));
        Assert.Equal("Win (ліва) + A", HotkeySpec.ToDisplay("LWin+A"));
        Assert.Equal("Миша: ліва + права", HotkeySpec.ToDisplay("MouseLR"));
        Assert.True(HotkeySpec.SameCombo("Ctrl+Alt+K", "alt+K+ctrl"));
        Assert.False(HotkeySpec.SameCombo("Ctrl+Alt+K", "Ctrl+K"));
        // Order and case do not matter, but two empty combos are not treated as the same combo.
        Assert.False(HotkeySpec.SameCombo("", ""));
    }

    [Fact]
    public void SearchQueryFindsEachWordAnywhere()
    {
        var q = new SearchQuery("  при ДЕНЬ ");
        // Each word is found anywhere and without case: "при" at 0 inside "Привіт" and again at
        // 13, "день" at 8, and the ranges come back sorted by start.
        Assert.Equal(new[] { (0, 3), (8, 4), (13, 3) }, q.Ranges("Привіт, день при"));
        // A snippet matches only when every word occurs somewhere across name and text; here "при"
        // is in the name and "день" in the text.
        Assert.True(q.Matches(new Snippet { Name = "Привітання", Text = "Добрий день" }));
        Assert.False(q.Matches(new Snippet { Name = "Привітання", Text = "Добрий вечір" }));
        Assert.True(new SearchQuery(" ").IsEmpty);
    }

    /// <summary>
    /// Docks the control to fill a form at the screen origin, shows it and pumps messages so
    /// handles and layout exist before anything is asserted.
    /// </summary>
    static Form Show(Control c, int w = 400, int h = 300)
    {
        var f = new Form { ClientSize = new Size(w, h), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
        c.Dock = DockStyle.Fill;
        f.Controls.Add(c);
        f.Show();
        Application.DoEvents();
        return f;
    }

    [Fact]
    public void ModernTreeShowsFoldersScrollsAndHighlights()
    {
        Ui.Run(() =>
        {
            var tree = new ModernTree();
            using var form = Show(tree, 300, 200);
            var folder = tree.Nodes.Add("Робота");
            folder.Tag = new FolderTag("Робота", 30);
            for (int i = 0; i < 30; i++)
                folder.Nodes.Add(new TreeNode("Шаблон " + i) { Tag = new Snippet { Name = "Шаблон " + i, Abbreviation = "s" + i } });
            folder.Expand();
            tree.Highlight = new SearchQuery("блон");
            tree.SelectedNode = folder.Nodes[0];
            tree.Refresh();
            Application.DoEvents();

            var bar = tree.Controls.OfType<ThinScrollBar>().Single();
            Assert.True(bar.Needed && bar.Visible);
            // The folder row is on top at first; one wheel notch of -120 moves three rows, past
            // the folder and the first two templates, to the third.
            tree.ScrollByWheel(-120);
            Assert.Equal(folder.Nodes[2], tree.TopNode);
        });
    }

    [Fact]
    public void ScrollHostScrollsItsContent()
    {
        Ui.Run(() =>
        {
            var content = new Panel();
            var host = new ScrollHost(content) { MinContentHeight = 1000 };
            using var form = Show(host, 300, 200);
            host.ScrollBy(300);
            Assert.Equal(300, host.ScrollOffset);
            // Overscrolling clamps to the content height minus the visible height, the largest
            // offset that still fills the view.
            host.ScrollTo(5000);
            Assert.Equal(1000 - host.ClientSize.Height, host.ScrollOffset);
            Assert.True(host.Controls.OfType<ThinScrollBar>().Single().Visible);
        });
    }

    [Fact]
    public void ComboCaptureKeepsSetComboAndRecordsMouse()
    {
        Ui.Run(() =>
        {
            var box = new ComboCapture { AllowEmpty = true };
            using var form = Show(box);
            int changed = 0;
            box.Changed += () => changed++;
            box.SetHotkey("Ctrl+Alt+K");
            Assert.Equal(("Ctrl+Alt+K", 1), (box.Hotkey, changed));

            box.Focus();
            // OnMouseDown is protected, so it is called through reflection to simulate a click on
            // the focused box.
            var down = typeof(Control).GetMethod("OnMouseDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            down.Invoke(box, new object[] { new MouseEventArgs(MouseButtons.Middle, 1, 5, 5, 0) });
            Assert.Equal("MouseMiddle", box.Hotkey);
            // A plain left click without a modifier records nothing.
            down.Invoke(box, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
            Assert.Equal("MouseMiddle", box.Hotkey);
        });
    }

    [Fact]
    public void HtmlEditorFallsBackToTextAndReportsChanges()
    {
        Ui.Run(() =>
        {
            var editor = new HtmlEditor();
            using var form = Show(editor);
            Ui.Until(() => editor.Controls.OfType<TextBox>().Single().Visible);
            var box = editor.Controls.OfType<TextBox>().Single();
            Assert.True(box.Visible);
            int changed = 0;
            editor.Changed += () => changed++;
            editor.Html = "<b>set from code</b>";
            // Setting Html from code fills the box without raising Changed; only the edit that
            // follows counts.
            Assert.Equal(("<b>set from code</b>", 0), (box.Text, changed));
            box.Text = "typed";
            Assert.Equal(("typed", 1), (editor.Html, changed));
        });
    }

    [Fact]
    public void PopupMenuReturnsTheClickedTemplate()
    {
        Ui.Run(() =>
        {
            var snippets = new[] { new Snippet { Name = "Root one" }, new Snippet { Name = "Deep", Group = "A/B" } };
            using var menu = new PopupMenuService();
            var task = menu.ShowAsync(snippets, null, () => { });
            Application.DoEvents();
            var strip = OpenStrips().OfType<ContextMenuStrip>().LastOrDefault(s => s.Visible);
            Assert.NotNull(strip);
            var names = strip!.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList();
            // Folders come first as submenus, then root templates, then a separator with empty
            // text and the program's own item.
            Assert.Equal(new[] { "A", "Root one", "", "WelbeVio" }, names);
            var deep = ((ToolStripMenuItem)((ToolStripMenuItem)strip.Items[0]).DropDownItems[0]).DropDownItems[0];
            Assert.Equal("Deep", deep.Text);
            // After the click and the ItemClicked close, the task completes with the very Snippet
            // instance that was passed in.
            deep.PerformClick();
            strip.Close(ToolStripDropDownCloseReason.ItemClicked);
            Ui.Until(() => task.IsCompleted);
            Assert.Same(snippets[1], task.Result);
        });
    }

    static IEnumerable<ToolStrip> OpenStrips()
    {
        // Mono keeps the live strips in a private list of weak references.
        var list = typeof(ToolStripManager).GetField("toolstrips", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) as System.Collections.IEnumerable;
        // Entries may be weak references or strips themselves; dead references drop out through
        // OfType, and a missing field gives an empty sequence.
        return list?.Cast<object>().Select(o => o is WeakReference w ? w.Target : o).OfType<ToolStrip>() ?? Enumerable.Empty<ToolStrip>();
    }

    [Fact]
    public void PickerHotkeyAndSettingsFormsOpenOnTheirValues()
    {
        Ui.Run(() =>
        {
            using var picker = new PickerHotkeyForm("Ctrl+Alt+V");
            picker.Show();
            Assert.Equal("Ctrl+Alt+V", picker.Hotkey);
            using var settings = new SettingsForm("Ctrl+Q", true, false, true);
            settings.Show();
            Application.DoEvents();
            // Both dialogs take their starting values in the constructor and report them unchanged
            // through their properties after showing.
            Assert.Equal(("Ctrl+Q", true, false, true), (settings.Hotkey, settings.ExpansionEnabled, settings.MatchPhysicalKeys, settings.Autostart));
        });
    }
}
