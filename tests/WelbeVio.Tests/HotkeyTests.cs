/*
 * Covers hotkey handling: parsing combos into modifier flags and keys, turning mouse messages into
 * combos, registration and matching in HotkeyWindow, resolving template hotkeys to actions and the
 * program scope rules. In a running tray app it also drives repeated-sentence suggestions and
 * clipboard history through private members by reflection.
 */
using System.Reflection;

namespace WelbeVio.Tests;

public class HotkeyTests
{

    [Fact]
    public void CombosParseIntoWhatRegisterHotKeyAndTheHooksNeed()
    {
        var k = HotkeySpec.Parse("Ctrl+Alt+K")!;
        // A combo of keyboard parts only is KeyboardOnly; RWin maps to plain MOD_WIN, so the side
        // is not kept in the flags.
        Assert.Equal((HotkeySpec.MOD_CONTROL | HotkeySpec.MOD_ALT, Keys.K, true), (k.Mods, k.Key, k.KeyboardOnly));
        Assert.Equal((HotkeySpec.MOD_WIN | HotkeySpec.MOD_SHIFT, Keys.F5), (HotkeySpec.Parse("RWin+Shift+F5")!.Mods, HotkeySpec.Parse("RWin+Shift+F5")!.Key));
        var held = HotkeySpec.Parse("Ctrl+MouseL+V")!;
        Assert.Equal((Keys.V, true, false, false), (held.Key, held.HeldLeft, held.HeldRight, held.KeyboardOnly));
        Assert.Equal(("MouseMiddle", 0u), (HotkeySpec.Parse("MouseMiddle")!.Mouse, HotkeySpec.Parse("MouseMiddle")!.Mods));
        // A combo needs one main key or mouse button: modifiers alone, two keys or an unknown name
        // give null.
        Assert.Null(HotkeySpec.Parse("Ctrl+Alt"));
        Assert.Null(HotkeySpec.Parse("A+B"));
        Assert.Null(HotkeySpec.Parse("Ctrl+Banana"));
    }

    [Fact]
    public void MouseButtonsMakeTheCombosComboCaptureRecords()
    {
        // Inputs are the message number, its extra data word, the held modifiers as text and two
        // flags; with both flags set the result is MouseLR and the modifier text is dropped.
        Assert.Equal("MouseMiddle", HotkeyWindow.MouseCombo(0x0207, 0, "", false, false));
        Assert.Equal("Alt+MouseX2", HotkeyWindow.MouseCombo(0x020B, 0x20000, "Alt", false, false));
        Assert.Equal("Ctrl+MouseLeft", HotkeyWindow.MouseCombo(0x0201, 0, "Ctrl", true, false));
        Assert.Null(HotkeyWindow.MouseCombo(0x0201, 0, "", true, false));            // a plain click stays a click
        Assert.Equal("MouseLR", HotkeyWindow.MouseCombo(0x0204, 0, "Ctrl", true, true));
        Ui.Run(() =>
        {
            using var window = new HotkeyWindow();
            Assert.True(window.Register("Ctrl+MouseLeft"));
            Assert.True(window.Register("Ctrl+Shift+K"));
            Assert.False(window.Register("Ctrl"));
            // MouseMatch compares without order or case and returns the spelling that was
            // registered; Clear forgets every registration.
            Assert.Equal("Ctrl+MouseLeft", window.MouseMatch("MouseLeft+ctrl"));
            Assert.Null(window.MouseMatch("Alt+MouseLeft"));
            window.Clear();
            Assert.Null(window.MouseMatch("Ctrl+MouseLeft"));
        });
    }

    [Fact]
    public void TemplateCombosChooseAMenuOneTemplateOrAFlatMenu()
    {
        var data = new StoreData();
        var a = new Snippet { Name = "A" };
        var b = new Snippet { Name = "B" };
        data.Snippets.AddRange(new[] { a, b });
        data.Settings.SnippetHotkeys.AddRange(new[]
        {
            new SnippetHotkey { Combo = "Ctrl+1", Action = "MenuAll" },
            new SnippetHotkey { Combo = "Ctrl+2", Action = "MenuGroup", Group = "Чат" },
            new SnippetHotkey { Combo = "Ctrl+3", Action = "Insert", SnippetId = a.Id },
            new SnippetHotkey { Combo = "Ctrl+4", Action = "Insert", SnippetId = a.Id },
            new SnippetHotkey { Combo = "4+Ctrl", Action = "Insert", SnippetId = b.Id },
            new SnippetHotkey { Combo = "Ctrl+5", Action = "Insert", SnippetId = "deleted" },
        });
        // Lookup ignores case; Insert bindings whose combos are equal in any order ("Ctrl+4" and
        // "4+Ctrl") merge into one list of templates in binding order.
        Assert.Equal("MenuAll", TrayApp.ActionFor(data, "ctrl+1")!.Value.Action);
        Assert.Equal(("MenuGroup", "Чат"), (TrayApp.ActionFor(data, "Ctrl+2")!.Value.Action, TrayApp.ActionFor(data, "Ctrl+2")!.Value.Group));
        Assert.Equal(new[] { a }, TrayApp.ActionFor(data, "Ctrl+3")!.Value.Snippets);
        Assert.Equal(new[] { a, b }, TrayApp.ActionFor(data, "Ctrl+4")!.Value.Snippets);
        // A binding to a template that no longer exists resolves to nothing, like a combo with no
        // binding.
        Assert.Null(TrayApp.ActionFor(data, "Ctrl+5"));
        Assert.Null(TrayApp.ActionFor(data, "Ctrl+9"));
    }

    [Fact]
    public void ScopeKeepsToAllowedOrOutOfExcludedPrograms()
    {
        var s = new AppSettings { ExcludedApps = { "KeePass" } };
        // Excluded programs match by process name without case or the ".exe" suffix.
        Assert.False(KeyboardHook.InScope(s, "keepass.exe", "Vault"));
        Assert.True(KeyboardHook.InScope(s, "chrome", "Gmail"));
        s.OnlyInAllowedApps = true;
        s.AllowedApps.Add(new AppRule { Process = "chrome", Title = "Gmail" });
        s.AllowedApps.Add(new AppRule { Process = "telegram" });
        // With OnlyInAllowedApps a rule must match the process and find its title inside the
        // window title, both without case; a rule with no title accepts any window, a full path
        // matches by file name, and unlisted programs are out.
        Assert.True(KeyboardHook.InScope(s, "Chrome", "Inbox - gmail"));
        Assert.False(KeyboardHook.InScope(s, "chrome", "YouTube"));
        Assert.True(KeyboardHook.InScope(s, @"C:\Apps\Telegram.exe", "Any chat"));
        Assert.False(KeyboardHook.InScope(s, "keepass", ""));
    }

    [Fact]
    public void RepeatedSentencesLeadToThePhraseToastAndItsRefusalIsKept()
    {
        var store = TestEnv.TrayStore();
        store.Data.Settings.SuggestNewAfter = 3;
        store.Data.Settings.IgnoredPhrases.Add("Не пропонуйте це речення.");
        store.Save();
        Ui.RunTray(app =>
        {
            var hook = Ui.Field<KeyboardHook>(app, "_keyboard");
            var feed = typeof(KeyboardHook).GetMethod("Feed", BindingFlags.NonPublic | BindingFlags.Instance)!;
            // Feed is private, so typing is simulated by passing it one character at a time.
            void Type(string text) { foreach (var c in text) feed.Invoke(hook, new object[] { c }); }
            PhraseToast? Toast() => Application.OpenForms.OfType<PhraseToast>().SingleOrDefault();

            Type("Два слова. Два слова. Два слова. Два слова.");
            // This sentence repeats three times but is in IgnoredPhrases, so it raises no toast.
            Type("Не пропонуйте  це речення. Не пропонуйте це речення. Не пропонуйте це речення.");
            Type("Дякуємо за ваше   звернення! Дякуємо за ваше звернення!");
            Assert.Null(Toast());
            // The spaced-out first copy counts too, so this third occurrence reaches
            // SuggestNewAfter and the toast appears.
            Type("Дякуємо за ваше звернення!");
            var toast = Toast();
            Assert.NotNull(toast);

            // «Не пропонувати»: the second button at the bottom of the toast.
            typeof(PhraseToast).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(toast, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 200, toast!.ClientSize.Height - 20, 0) });
            Assert.Null(Toast());
        });
        var saved = new SnippetStore();
        saved.Load();
        // A fresh store reads the file back, showing that the refusal was added to IgnoredPhrases
        // and saved.
        Assert.Contains("Дякуємо за ваше звернення!", saved.Data.Settings.IgnoredPhrases);
    }

    [Fact]
    public void ClipboardHistoryRecordsWhileItsSettingIsOn()
    {
        TestEnv.TrayStore();
        ClipboardHistory.Clear();
        Ui.RunTray(app =>
        {
            var window = Ui.Field<HotkeyWindow>(app, "_hotkeys");
            var wndProc = typeof(HotkeyWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!;
            void Copied(string text)
            {
                Clipboard.SetText(text);
                // WndProc is invoked directly with a fixed message, so the window handles each
                // copy synchronously.
                wndProc.Invoke(window, new object[] { Message.Create(window.Handle, 0x031D, IntPtr.Zero, IntPtr.Zero) });
            }
            Copied("off");
            Ui.Field<SnippetStore>(app, "_store").Data.Settings.ClipboardHistory = true;
            Copied("one");
            Copied("two");
            Copied("one");
            // "off" was copied before the setting was on and is missing; copying "one" again moves
            // it to the front instead of adding a duplicate.
            Assert.Equal(new[] { "one", "two" }, ClipboardHistory.Recent);
        });
    }
}
