/*
 * Starts the whole tray app through Ui.RunTray on a data folder prepared by TestEnv.TrayStore,
 * then drives it as a user would. The tests cover the tray menu, pasting a template into another
 * window, leaving attached files on the clipboard, the block after the trial and the options
 * dialog. After RunTray ends, a SnippetStore loaded from disk shows what the app saved.
 */
namespace WelbeVio.Tests;

public class TrayAppTests
{

    [Fact]
    public void StartsOnTheDataFolderAndBuildsTheTrayMenu()
    {
        var s = new Snippet { Name = "A", Text = "a" };
        // TrayStore writes the data folder that the app reads on start.
        TestEnv.TrayStore(s);
        Ui.RunTray(app =>
        {
            var store = Ui.Field<SnippetStore>(app, "_store");
            Assert.Equal(s.Id, Assert.Single(store.Data.Snippets).Id);
            // Separators are left out, so only the item texts are compared; the quick-insert item
            // shows its current combo.
            var items = Ui.Field<ContextMenuStrip>(app, "_trayMenu").Items.Cast<ToolStripItem>().Where(i => i is not ToolStripSeparator).Select(i => i.Text);
            Assert.Equal(new[] { "Меню шаблонів", "Керування шаблонами…", "Гарячі клавіші шаблонів…", "Швидка вставка (Ctrl + Alt + V)",
                "Перевірка помилок…", "Налаштування…", "Ліцензія…", "Вихід" }, items);
            Assert.True(Ui.Field<NotifyIcon>(app, "_tray").Visible);
        });
    }

    [Fact]
    public void InsertPastesTheTemplateAndGivesTheClipboardBack()
    {
        var s = new Snippet { Name = "Greeting", Text = "Добрий день!" };
        TestEnv.TrayStore(s);
        Ui.RunTray(app =>
        {
            using var target = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(100, 100), Size = new Size(400, 200) };
            var box = new TextBox { Dock = DockStyle.Fill, Multiline = true };
            target.Controls.Add(box);
            target.Show();
            target.Activate();
            box.Focus();
            Ui.Until(() => box.Focused);
            // With no window manager, keys go to the window under the pointer.
            Cursor.Position = box.PointToScreen(new Point(20, 20));
            Clipboard.SetText("old clipboard");
            // InsertAsync pastes through the clipboard into the target window and then puts the
            // old clipboard text back.
            var task = app.InsertAsync(Ui.Field<SnippetStore>(app, "_store").Data.Snippets[0], target.Handle);
            // The wait lasts until the task has ended and the text has arrived in the box.
            Ui.Until(() => task.IsCompleted && box.Text.Length > 0);
            Assert.Equal("Добрий день!", box.Text);
            Assert.Equal("old clipboard", Clipboard.GetText());
        });
        var saved = new SnippetStore();
        saved.Load();
        // The insert counted one use and saved this template as the last one used.
        Assert.Equal(1, saved.Data.Snippets[0].UseCount);
        Assert.Equal(s.Id, saved.Data.Settings.LastSnippetId);
    }

    [Fact]
    public void AttachedFilesAreOfferedToDragAndLeftOnTheClipboard()
    {
        var s = new Snippet { Name = "With file", Text = "see the file" };
        var store = TestEnv.TrayStore(s);
        var src = Path.Combine(TestEnv.NewDir(), "report.txt");
        File.WriteAllText(src, "report");
        Attachments.Add(s, src);
        store.Data.Settings.AttachFilesMode = "Both";
        // Saved before the app starts, so the app reads the "Both" mode.
        store.Save();
        Ui.RunTray(app =>
        {
            Clipboard.SetText("old clipboard");
            var task = app.InsertAsync(Ui.Field<SnippetStore>(app, "_store").Data.Snippets[0], nint.Zero);
            Ui.Until(() => task.IsCompleted);
            // In "Both" mode the stored file is put on the clipboard and a drag window is opened,
            // which the test closes.
            Assert.Equal(new[] { Attachments.PathOf(s, "report.txt") }, Clipboard.GetFileDropList().Cast<string>());
            Application.OpenForms.OfType<FileDragForm>().Single().Close();
        });
    }

    [Fact]
    public void AfterTheTrialNothingIsPastedAndTheLicenceWindowSaysWhy()
    {
        var s = new Snippet { Name = "Greeting", Text = "Добрий день!" };
        var store = TestEnv.TrayStore(s);
        // A start 20 days ago is past the 14 trial days.
        store.Data.Settings.TrialStart = DateTime.Now.AddDays(-20);
        store.Save();
        Ui.RunTray(app =>
        {
            Clipboard.SetText("old clipboard");
            var task = app.InsertAsync(s, nint.Zero);
            Ui.Until(() => task.IsCompleted);
            // Nothing is pasted, so the old clipboard text is untouched.
            Assert.Equal("old clipboard", Clipboard.GetText());
            var licence = Application.OpenForms.OfType<LicenseForm>().Single();
            Assert.Contains(Ui.All(licence).OfType<Label>(), l => l.Text.StartsWith("Пробний період закінчився"));
            licence.Close();
            // A blocked insert does not count as a use.
            Assert.Equal(0, s.UseCount);
        });
    }

    [Fact]
    public void OptionsFlowAppliesTheRecordedCombosAndTheTheme()
    {
        TestEnv.TrayStore();
        Ui.RunTray(app =>
        {
            using var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (_, _) =>
            {
                // Each tick waits until the options window is visible, because the menu click
                // below opens it and blocks until it closes.
                if (Application.OpenForms.OfType<OptionsForm>().FirstOrDefault() is not { Visible: true } f) return;
                t.Stop();
                // Theme card 1 is the one saved as "dark".
                Ui.Click(Ui.Field<List<Panel>>(f, "_themeCards")[1], 1);
                // Each field records a middle click (the stand-in's hook sees no keys); then a combo of its own.
                foreach (var (page, name, combo) in new[] { (2, "_lastKey", "Ctrl+Shift+L"), (3, "_grammarKey", "Ctrl+Shift+G"), (2, "_hotkey", "MouseMiddle") })
                {
                    Ui.Field<ListBox>(f, "_sections").SelectedIndex = page;
                    var box = Ui.Field<ComboCapture>(f, name);
                    var text = new Point(40, box.Height / 2);   // where the field shows its combination
                    Ui.Click(box, 1, text);
                    Ui.Click(box, 2, text);
                    if (box.Hotkey == "MouseMiddle") box.SetHotkey(combo);
                }
                Ui.All(f).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            };
            t.Start();
            var menu = Ui.Field<ContextMenuStrip>(app, "_trayMenu");
            menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Налаштування…").PerformClick();
            // Runs after the options window has closed, when the quick-insert item already shows
            // the new combo.
            Assert.Equal("Швидка вставка (Миша: середня кнопка)", Ui.Field<ToolStripMenuItem>(app, "_quickItem").Text);
            Assert.True(Theme.Current.Dark);
            // The tray menu is recoloured with the dark theme's card color.
            Assert.Equal(Theme.Card, menu.BackColor);
        });
        var saved = new SnippetStore();
        saved.Load();
        var st = saved.Data.Settings;
        Assert.Equal(("MouseMiddle", "Ctrl+Shift+L", "Ctrl+Shift+G", "dark"), (st.Hotkey, st.LastInsertionHotkey, st.GrammarHotkey, st.ThemeId));
    }
}
