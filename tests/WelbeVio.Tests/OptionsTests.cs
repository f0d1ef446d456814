/*
 * Tests that drive the options, hotkey and licence windows by setting their private controls
 * through Ui.Field and calling their handlers by name through Ui.Call. Each test then checks the
 * settings object or the file the store writes. Every form is created and touched inside Ui.Run.
 * Message boxes are answered by Ui.Answering, which returns a list of what was shown, so the
 * number of messages is itself asserted. The last tests call the updater against a local
 * FakeServer, check trial-day arithmetic and key parsing on License, and check app-name
 * normalisation and autostart without any form.
 */
namespace WelbeVio.Tests;

public class OptionsTests
{
    [Fact]
    public void OptionsFormWritesEachControlBackOnOk()
    {
        // TestEnv.Store gives each test its own store; the form edits this settings object in
        // place, so the asserts after Ui.Run read s directly.
        var store = TestEnv.Store();
        var s = store.Data.Settings;
        // Seeds one excluded entry so that the second RemoveExcluded call has an item to select
        // and remove.
        s.ExcludedApps.Add("keepass");
        Ui.Run(() =>
        {
            using var form = new OptionsForm(s, store);
            form.Show();
            // The form is shown and events are pumped before any field is set, so its controls
            // exist when the test writes to them.
            Application.DoEvents();
            Ui.Field<CheckBox>(form, "_showFull").Checked = true;
            Ui.Field<CheckBox>(form, "_sortUsage").Checked = true;
            Ui.Field<RadioButton>(form, "_menuCenter").Checked = true;
            Ui.Field<RadioButton>(form, "_attachBoth").Checked = true;
            Ui.Field<NumericUpDown>(form, "_trashDays").Value = 0;
            Ui.Field<ComboBox>(form, "_language").SelectedIndex = 2;
            Ui.Field<PickField>(form, "_grammarLang").SelectedIndex = 1;
            Ui.Field<ComboCapture>(form, "_lastKey").SetHotkey("Ctrl+Alt+L");
            Ui.Field<TextBox>(form, "_exclInput").Text = @"C:\Tools\Slack.EXE";
            Ui.Call(form, "RemoveExcluded");
            Ui.Field<ListBox>(form, "_excluded").SelectedIndex = 0;
            Ui.Call(form, "RemoveExcluded");
            Ui.Field<TextBox>(form, "_allowProc").Text = "chrome.exe";
            Ui.Field<TextBox>(form, "_allowTitle").Text = "Gmail";
            Ui.Call(form, "AddAllowed");
            Ui.Call(form, "Save");

            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal("Ctrl+Alt+L", form.LastHotkey);
        });
        Assert.True(s.ShowFullText && s.SortByUsage);
        Assert.Equal(("Center", "Both", 0, "en", "uk-UA"), (s.MenuPlacement, s.AttachFilesMode, s.TrashKeepDays, s.Language, s.GrammarLanguage));
        Assert.Empty(s.ExcludedApps);
        var rule = Assert.Single(s.AllowedApps);
        Assert.Equal("chrome — заголовок містить «Gmail»", rule.ToString());
    }

    [Fact]
    public void EnterInTheExclusionsBoxAddsTheProgramAndTheWindowStays()
    {
        var store = TestEnv.Store();
        Ui.Run(() =>
        {
            using var form = new OptionsForm(store.Data.Settings, store);
            var excluded = Ui.Field<ListBox>(form, "_excluded");
            // The timer acts from inside ShowDialog's modal loop, because ShowDialog blocks the
            // test until the form closes.
            using var t = new System.Windows.Forms.Timer { Interval = 100 };
            int ticks = 0;
            t.Tick += (_, _) =>
            {
                if (!form.Visible) return;
                // The first visible tick does the setup. Later ticks close the form once the list
                // has an item, or after about 30 ticks of 100 ms, so a failing run ends instead of
                // hanging.
                if (ticks++ > 0) { if (excluded.Items.Count > 0 || ticks > 30) form.Close(); return; }
                // Section 4 is the page that holds the exclusions box.
                Ui.Field<ListBox>(form, "_sections").SelectedIndex = 4;
                var box = Ui.Field<TextBox>(form, "_exclInput");
                ((ScrollableControl)box.Parent!.Parent!).AutoScrollPosition = new Point(0, 10000);   // the box is at the page's end
                // The click gives the box focus, so the Enter that follows is typed into it.
                Ui.Click(box, 1);
                box.Text = "KeePass";
                Native.SendKeys(Keys.Enter);   // the dialog's own message loop takes it, as a typed key
            };
            t.Start();
            // Enter taken by the form's OK button would save and close it with OK.
            Assert.Equal(DialogResult.Cancel, form.ShowDialog());
            Assert.Equal(new[] { "KeePass" }, excluded.Items.Cast<string>());
        });
    }

    [Fact]
    public void OptionsFormRefusesMissingAndClashingHotkeys()
    {
        var store = TestEnv.Store();
        var s = store.Data.Settings;
        Ui.Run(() =>
        {
            using var form = new OptionsForm(s, store);
            form.Show();
            var quick = Ui.Field<ComboCapture>(form, "_hotkey");
            // With the quick-insert combo empty, Save must refuse and show a message.
            quick.SetHotkey("");
            var shown = Ui.Answering(DialogResult.OK, () => Ui.Call(form, "Save"));
            quick.SetHotkey("Ctrl+Alt+V");
            // These are the same keys as the quick combo in another order, so the clash is found
            // whatever order the keys are written in.
            Ui.Field<ComboCapture>(form, "_grammarKey").SetHotkey("Alt+Ctrl+V");
            shown.AddRange(Ui.Answering(DialogResult.OK, () => Ui.Call(form, "Save")));
            Ui.Field<ComboCapture>(form, "_grammarKey").SetHotkey("");
            Ui.Field<RadioButton>(form, "_engAi").Checked = true;
            // The three Saves together show three messages.
            shown.AddRange(Ui.Answering(DialogResult.OK, () => Ui.Call(form, "Save")));
            Assert.Equal(3, shown.Count);
            // No Save succeeded, so the form never closed with OK.
            Assert.NotEqual(DialogResult.OK, form.DialogResult);
        });
        // The AI engine choice was never saved, so the engine stays "LanguageTool".
        Assert.Equal("LanguageTool", s.GrammarEngine);
    }

    [Fact]
    public void HotkeysFormAddsChecksAndRemovesBindings()
    {
        var store = TestEnv.Store();
        var a = new Snippet { Name = "A", Text = "a", Group = "Work" };
        store.Data.Snippets.Add(a);
        // The quick-insert hotkey is set so that a binding on the same keys can clash with it.
        store.Data.Settings.Hotkey = "Ctrl+Alt+V";
        Ui.Run(() =>
        {
            using var form = new HotkeysForm(store);
            form.Show();
            var combo = Ui.Field<ComboCapture>(form, "_combo");
            var action = Ui.Field<ComboBox>(form, "_action");
            var tree = Ui.Field<ModernTree>(form, "_tree");
            var list = Ui.Field<ListBox>(form, "_list");

            // The keys are the quick-insert combo in another order, and AddBinding refuses them
            // with one message.
            combo.SetHotkey("Alt+V+Ctrl");
            Assert.Single(Ui.Answering(DialogResult.OK, () => Ui.Call(form, "AddBinding")));   // the quick-insert combo
            combo.SetHotkey("Ctrl+MouseMiddle");
            action.SelectedIndex = 2;
            tree.SelectedNode = tree.Nodes[0].Nodes[0];
            Ui.Call(form, "AddBinding");
            // A second binding for the same template and combo is refused with one message, and
            // the list keeps a single entry.
            Assert.Single(Ui.Answering(DialogResult.OK, () => Ui.Call(form, "AddBinding")));   // the same template again
            Assert.Equal(new[] { "Ctrl + Миша: середня кнопка   Вставити: «A» (Work)" }, list.Items.Cast<string>());

            action.SelectedIndex = 1;
            tree.SelectedNode = tree.Nodes[0];
            // Action index 1 on a group node uses a combo that is already taken; answering Yes
            // replaces the old binding, so the list still has one line.
            Ui.Answering(DialogResult.Yes, () => Ui.Call(form, "AddBinding"));                 // replaces the taken combo
            Assert.Equal(new[] { "Ctrl + Миша: середня кнопка   Меню: група «Work»" }, list.Items.Cast<string>());

            list.SelectedIndex = 0;
            Ui.Call(form, "RemoveSelected");
            Assert.Empty(list.Items);
        });
        var saved = new SnippetStore();
        saved.Load();
        // A store freshly loaded from disk has no bindings, so the form's changes reached the file
        // without a Save call.
        Assert.Empty(saved.Data.Settings.SnippetHotkeys);
    }

    [Fact]
    public void UpdaterTellsNewerSameAndSkippedVersions()
    {
        var version = "0.9.0";
        using var server = new FakeServer((p, b) => (200, "{\"version\":\"" + version + "\",\"url\":\"http://127.0.0.1:1/x.exe\"}"));
        // The environment variable points Updater at the fake server instead of its usual address.
        Environment.SetEnvironmentVariable("WELBEVIO_UPDATE_URL", server.Url + "/version.json");
        var s = new AppSettings();
        Ui.Run(() =>
        {
            // Check starts the async check, pumps events until the task ends while every message
            // gets answer, and returns the task's result together with the messages shown.
            bool Check(bool silent, DialogResult answer, out List<string> shown)
            {
                Task<bool>? task = null;
                shown = Ui.Answering(answer, () => { task = Updater.CheckAndPromptAsync(null, s, silent); Ui.Until(() => task.IsCompleted); });
                return task!.Result;
            }
            Assert.False(Check(false, DialogResult.OK, out var same));
            Assert.Single(same);                          // «У вас остання версія»
            // A silent check of a version that is not newer shows nothing.
            Assert.False(Check(true, DialogResult.OK, out var quiet));
            Assert.Empty(quiet);

            version = "99.1.0";
            // A newer version is offered once even in a silent check; answering Cancel records it
            // as SkippedVersion.
            Assert.False(Check(true, DialogResult.Cancel, out var offered));
            Assert.Single(offered);
            Assert.Equal("99.1.0", s.SkippedVersion);
            Assert.False(Check(true, DialogResult.Cancel, out var skipped));
            Assert.Empty(skipped);                        // a skipped version is not offered at start-up again
            // Answering No to a check by hand still returns false.
            Assert.False(Check(false, DialogResult.No, out var manual));
            Assert.Single(manual);                        // but a check by hand offers it
        });
    }

    [Fact]
    public void TrialCountsFromTheEarliestStartAndBlocksAfterIt()
    {
        // The first argument is the start and the second is now. With a start at 23:00, a now two
        // hours earlier on the same date gives the full 14 days. A now two hours later on the next
        // date gives 13, so days count by date, not by elapsed hours.
        Assert.Equal(14, License.DaysLeft(new DateTime(2026, 3, 1, 23, 0, 0), new DateTime(2026, 3, 1, 1, 0, 0)));
        Assert.Equal(13, License.DaysLeft(new DateTime(2026, 3, 1, 23, 0, 0), new DateTime(2026, 3, 2, 1, 0, 0)));
        // A now a month after the start gives 0, not a negative number.
        Assert.Equal(0, License.DaysLeft(new DateTime(2026, 3, 1), new DateTime(2026, 4, 1)));

        // Mono keeps its registry in ~/.mono, which outlives a test run: the trial starts afresh.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\WelbeVio", false);
        var store = TestEnv.Store();
        store.Data.Settings.TrialStart = DateTime.Now.AddDays(-3);
        License.Init(store);
        // A start three days ago leaves 14 − 3 = 11 days.
        Assert.Equal(11, License.TrialDaysLeft);
        Assert.False(License.Blocked);

        // A fresh settings file does not restart the trial: the registry keeps the earlier start.
        var fresh = TestEnv.Store();
        // The new store has no TrialStart, yet the count stays 11, and Init writes the start back
        // into the settings.
        License.Init(fresh);
        Assert.Equal(11, License.TrialDaysLeft);
        Assert.NotNull(fresh.Data.Settings.TrialStart);

        var old = TestEnv.Store();
        old.Data.Settings.TrialStart = DateTime.Now.AddDays(-30);
        // This store's start is 30 days ago, earlier than the one in the registry; the earliest
        // start wins, so the trial is over and inserting is blocked.
        License.Init(old);
        Assert.True(License.Blocked);
        Assert.Equal("Пробний період закінчився. Щоб і далі вставляти шаблони, введіть ключ ліцензії.", License.StatusText);
    }

    [Fact]
    public void MalformedKeysAreRefused()
    {
        // A null key, a key that is not valid base64 and a decodable body of the wrong size are
        // all refused with null.
        Assert.Null(License.Parse(null));
        Assert.Null(License.Parse("SNPY-not*base64"));
        Assert.Null(License.Parse("SNPY-" + Convert.ToBase64String(new byte[40])));
        var body = new byte[12 + 3 + 64];
        body[0] = 1; body[11] = 9;                        // the e-mail length does not fit the key
        Assert.Null(License.Parse(Convert.ToBase64String(body)));
        Ui.Run(() =>
        {
            // A key that is too short, typed into the form and activated, leaves a refusal label
            // instead of closing the window.
            LicenseForm.ShowWindow();
            var form = Application.OpenForms.OfType<LicenseForm>().Single();
            Ui.All(form).OfType<TextBox>().Single().Text = "SNPY-AAAA";
            Ui.All(form).OfType<Button>().Single(b => b.Text == "Активувати").PerformClick();
            Assert.Contains(Ui.All(form).OfType<Label>(), l => l.Text.StartsWith("Ключ не підходить"));
            form.Close();
        });
    }

    [Fact]
    public void AppNamesAndAutostart()
    {
        // NormalizeApp trims the text, drops the folder and the extension, and keeps the letter
        // case; blank input gives "".
        Assert.Equal("Slack", KeyboardHook.NormalizeApp(@"  C:\Apps\Slack.EXE "));
        Assert.Equal("code", KeyboardHook.NormalizeApp("/usr/bin/code"));
        Assert.Equal("", KeyboardHook.NormalizeApp("  "));

        // Turning autostart on and then off must show in IsEnabled each time.
        AutostartHelper.Set(true);
        Assert.True(AutostartHelper.IsEnabled());
        AutostartHelper.Set(false);
        Assert.False(AutostartHelper.IsEnabled());
    }
}
