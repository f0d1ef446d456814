using System.Reflection;

namespace WelbeVio.Tests;

public class OptionsTests
{
    static void Invoke(object target, string method) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, null);

    static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    [Fact]
    public void OptionsFormWritesEachControlBackOnOk()
    {
        var store = TestEnv.Store();
        var s = store.Data.Settings;
        s.ExcludedApps.Add("keepass");
        Ui.Run(() =>
        {
            using var form = new OptionsForm(s, store);
            form.Show();
            Application.DoEvents();
            Field<CheckBox>(form, "_showFull").Checked = true;
            Field<CheckBox>(form, "_sortUsage").Checked = true;
            Field<RadioButton>(form, "_menuCenter").Checked = true;
            Field<RadioButton>(form, "_attachBoth").Checked = true;
            Field<NumericUpDown>(form, "_trashDays").Value = 0;
            Field<ComboBox>(form, "_language").SelectedIndex = 2;
            Field<PickField>(form, "_grammarLang").SelectedIndex = 1;
            Field<ComboCapture>(form, "_lastKey").SetHotkey("Ctrl+Alt+L");
            Field<TextBox>(form, "_exclInput").Text = @"C:\Tools\Slack.EXE";
            Invoke(form, "RemoveExcluded");
            Field<ListBox>(form, "_excluded").SelectedIndex = 0;
            Invoke(form, "RemoveExcluded");
            Field<TextBox>(form, "_allowProc").Text = "chrome.exe";
            Field<TextBox>(form, "_allowTitle").Text = "Gmail";
            Invoke(form, "AddAllowed");
            Invoke(form, "Save");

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
    public void OptionsFormRefusesMissingAndClashingHotkeys()
    {
        var store = TestEnv.Store();
        var s = store.Data.Settings;
        Ui.Run(() =>
        {
            using var form = new OptionsForm(s, store);
            form.Show();
            var quick = Field<ComboCapture>(form, "_hotkey");
            quick.SetHotkey("");
            var shown = Ui.Answering(DialogResult.OK, () => Invoke(form, "Save"));
            quick.SetHotkey("Ctrl+Alt+V");
            Field<ComboCapture>(form, "_grammarKey").SetHotkey("Alt+Ctrl+V");
            shown.AddRange(Ui.Answering(DialogResult.OK, () => Invoke(form, "Save")));
            Field<ComboCapture>(form, "_grammarKey").SetHotkey("");
            Field<RadioButton>(form, "_engAi").Checked = true;
            shown.AddRange(Ui.Answering(DialogResult.OK, () => Invoke(form, "Save")));
            Assert.Equal(3, shown.Count);
            Assert.NotEqual(DialogResult.OK, form.DialogResult);
        });
        Assert.Equal("LanguageTool", s.GrammarEngine);
    }

    [Fact]
    public void HotkeysFormAddsChecksAndRemovesBindings()
    {
        var store = TestEnv.Store();
        var a = new Snippet { Name = "A", Text = "a", Group = "Work" };
        store.Data.Snippets.Add(a);
        store.Data.Settings.Hotkey = "Ctrl+Alt+V";
        Ui.Run(() =>
        {
            using var form = new HotkeysForm(store);
            form.Show();
            var combo = Field<ComboCapture>(form, "_combo");
            var action = Field<ComboBox>(form, "_action");
            var tree = Field<ModernTree>(form, "_tree");
            var list = Field<ListBox>(form, "_list");

            combo.SetHotkey("Alt+V+Ctrl");
            Assert.Single(Ui.Answering(DialogResult.OK, () => Invoke(form, "AddBinding")));   // the quick-insert combo
            combo.SetHotkey("Ctrl+MouseMiddle");
            action.SelectedIndex = 2;
            tree.SelectedNode = tree.Nodes[0].Nodes[0];
            Invoke(form, "AddBinding");
            Assert.Single(Ui.Answering(DialogResult.OK, () => Invoke(form, "AddBinding")));   // the same template again
            Assert.Equal(new[] { "Ctrl + Миша: середня кнопка   Вставити: «A» (Work)" }, list.Items.Cast<string>());

            action.SelectedIndex = 1;
            tree.SelectedNode = tree.Nodes[0];
            Ui.Answering(DialogResult.Yes, () => Invoke(form, "AddBinding"));                 // replaces the taken combo
            Assert.Equal(new[] { "Ctrl + Миша: середня кнопка   Меню: група «Work»" }, list.Items.Cast<string>());

            list.SelectedIndex = 0;
            Invoke(form, "RemoveSelected");
            Assert.Empty(list.Items);
        });
        var saved = new SnippetStore();
        saved.Load();
        Assert.Empty(saved.Data.Settings.SnippetHotkeys);
    }

    [Fact]
    public void UpdaterTellsNewerSameAndSkippedVersions()
    {
        var version = "0.9.0";
        using var server = new FakeServer((p, b) => (200, "{\"version\":\"" + version + "\",\"url\":\"http://127.0.0.1:1/x.exe\"}"));
        Environment.SetEnvironmentVariable("WELBEVIO_UPDATE_URL", server.Url + "/version.json");
        var s = new AppSettings();
        Ui.Run(() =>
        {
            bool Check(bool silent, DialogResult answer, out List<string> shown)
            {
                Task<bool>? task = null;
                shown = Ui.Answering(answer, () => { task = Updater.CheckAndPromptAsync(null, s, silent); Ui.Until(() => task.IsCompleted); });
                return task!.Result;
            }
            Assert.False(Check(false, DialogResult.OK, out var same));
            Assert.Single(same);                          // «У вас остання версія»
            Assert.False(Check(true, DialogResult.OK, out var quiet));
            Assert.Empty(quiet);

            version = "99.1.0";
            Assert.False(Check(true, DialogResult.Cancel, out var offered));
            Assert.Single(offered);
            Assert.Equal("99.1.0", s.SkippedVersion);
            Assert.False(Check(true, DialogResult.Cancel, out var skipped));
            Assert.Empty(skipped);                        // a skipped version is not offered at start-up again
            Assert.False(Check(false, DialogResult.No, out var manual));
            Assert.Single(manual);                        // but a check by hand offers it
        });
    }

    [Fact]
    public void TrialCountsFromTheEarliestStartAndBlocksAfterIt()
    {
        Assert.Equal(14, License.DaysLeft(new DateTime(2026, 3, 1, 23, 0, 0), new DateTime(2026, 3, 1, 1, 0, 0)));
        Assert.Equal(13, License.DaysLeft(new DateTime(2026, 3, 1, 23, 0, 0), new DateTime(2026, 3, 2, 1, 0, 0)));
        Assert.Equal(0, License.DaysLeft(new DateTime(2026, 3, 1), new DateTime(2026, 4, 1)));

        // Mono keeps its registry in ~/.mono, which outlives a test run: the trial starts afresh.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\WelbeVio", false);
        var store = TestEnv.Store();
        store.Data.Settings.TrialStart = DateTime.Now.AddDays(-3);
        License.Init(store);
        Assert.Equal(11, License.TrialDaysLeft);
        Assert.False(License.Blocked);

        // A fresh settings file does not restart the trial: the registry keeps the earlier start.
        var fresh = TestEnv.Store();
        License.Init(fresh);
        Assert.Equal(11, License.TrialDaysLeft);
        Assert.NotNull(fresh.Data.Settings.TrialStart);

        var old = TestEnv.Store();
        old.Data.Settings.TrialStart = DateTime.Now.AddDays(-30);
        License.Init(old);
        Assert.True(License.Blocked);
        Assert.Equal("Пробний період закінчився. Щоб і далі вставляти шаблони, введіть ключ ліцензії.", License.StatusText);
    }

    [Fact]
    public void MalformedKeysAreRefused()
    {
        Assert.Null(License.Parse(null));
        Assert.Null(License.Parse("SNPY-not*base64"));
        Assert.Null(License.Parse("SNPY-" + Convert.ToBase64String(new byte[40])));
        var body = new byte[12 + 3 + 64];
        body[0] = 1; body[11] = 9;                        // the e-mail length does not fit the key
        Assert.Null(License.Parse(Convert.ToBase64String(body)));
        Ui.Run(() =>
        {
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
        Assert.Equal("Slack", KeyboardHook.NormalizeApp(@"  C:\Apps\Slack.EXE "));
        Assert.Equal("code", KeyboardHook.NormalizeApp("/usr/bin/code"));
        Assert.Equal("", KeyboardHook.NormalizeApp("  "));

        AutostartHelper.Set(true);
        Assert.True(AutostartHelper.IsEnabled());
        AutostartHelper.Set(false);
        Assert.False(AutostartHelper.IsEnabled());
    }
}
