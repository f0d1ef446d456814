using System.Diagnostics;
using System.Text;

namespace WelbeVio;

/// <summary>
/// Програма в треї: завантажує дані й налаштування, показує меню шаблонів і вставляє вибраний
/// шаблон у програму, що мала фокус.
/// </summary>
public sealed class TrayApp : ApplicationContext
{
    readonly SnippetStore _store = new();
    readonly NotifyIcon _tray;
    readonly ContextMenuStrip _trayMenu = new();
    readonly ToolStripMenuItem _quickItem;
    readonly PopupMenuService _menu = new();
    readonly HotkeyWindow _hotkeys = new();
    readonly KeyboardHook _keyboard;
    ManagerForm? _manager;

    /// <summary>The longest text the error check of a field sends.</summary>
    const int MaxCheckLength = 20000;

    AppSettings Settings => _store.Data.Settings;

    public TrayApp()
    {
        _store.Load();
        ApplySettings();
        License.Init(_store);
        License.BlockedNotice = LicenseForm.ShowWindow;
        AutoBackup.RunIfDue(_store);

        _trayMenu.Items.Add(Loc.T("Меню шаблонів"), AppIcon.SmallImage(16), async (_, _) => await ShowMenuAsync(null));
        _trayMenu.Items.Add(Loc.T("Керування шаблонами…"), null, (_, _) => ShowManager());
        _trayMenu.Items.Add(Loc.T("Гарячі клавіші шаблонів…"), null, (_, _) => ShowHotkeys());
        _quickItem = new ToolStripMenuItem("", null, (_, _) => ChangeQuickHotkey());
        _trayMenu.Items.Add(_quickItem);
        _trayMenu.Items.Add(Loc.T("Перевірка помилок…"), null, (_, _) => CheckClipboard());
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(Loc.T("Налаштування…"), null, (_, _) => ShowOptions());
        _trayMenu.Items.Add(Loc.T("Ліцензія…"), null, (_, _) => LicenseForm.ShowWindow());
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(Loc.T("Вихід"), null, (_, _) => ExitThread());
        UpdateQuickItem();

        _tray = new NotifyIcon { Icon = AppIcon.Get(), Text = "WelbeVio", ContextMenuStrip = _trayMenu, Visible = true };
        _tray.DoubleClick += (_, _) => ShowManager();

        _hotkeys.Pressed += OnHotkey;
        _hotkeys.ClipboardChanged += () =>
        {
            try { if (Settings.ClipboardHistory && Clipboard.ContainsText()) ClipboardHistory.Add(Clipboard.GetText()); }
            catch (Exception ex) { Log.Write("Історія буфера обміну: " + ex.Message); }
        };
        _keyboard = new KeyboardHook(_store, _hotkeys);
        _keyboard.PhraseRepeated += SuggestTemplate;
        RegisterHotkeys();

        SingleInstance.Listen(ShowManager);
        if (SnippetStore.CustomDirMissing)
            _tray.ShowBalloonTip(10000, Loc.T("Папка даних недоступна"),
                Loc.F("Папка {0} не знайдена (диск чи хмара не підключені). Працюю зі стандартною папкою; зміни не потраплять у хмару.", SnippetStore.CustomDir),
                ToolTipIcon.Warning);
        if (Settings.CheckUpdates) _ = CheckUpdatesAsync();
    }

    /// <summary>Тема й вигляд меню з налаштувань.</summary>
    void ApplySettings()
    {
        Theme.Set(Settings.ThemeId);
        Theme.StyleMenu(_trayMenu);
        PopupMenuService.Placement = Settings.MenuPlacement;
        PopupMenuService.Scale = Settings.MenuScale;
        PopupMenuService.SortByUsage = Settings.SortByUsage;
        PopupMenuService.ShowUseCount = Settings.ShowUseCount;
        PopupMenuService.FolderOrder = _store.Data.Folders;
    }

    void UpdateQuickItem() => _quickItem.Text = Loc.F("Швидка вставка ({0})", HotkeySpec.ToDisplay(Settings.Hotkey));

    async Task CheckUpdatesAsync()
    {
        bool started = await Updater.CheckAndPromptAsync(null, Settings, silent: true);
        Save();
        if (started) ExitThread();
    }

    void Save()
    {
        try { _store.Save(); }
        catch (Exception ex) { Log.Write("Не вдалося зберегти дані: " + ex.Message); }
    }

    // ------------------------------------------------------------------ вікна

    public void ShowManager()
    {
        if (_manager is not { IsDisposed: false })
        {
            _manager = new ManagerForm(_store);
            _manager.FormClosed += (_, _) => _manager = null;
        }
        _manager.Show();
        if (_manager.WindowState == FormWindowState.Minimized) _manager.WindowState = FormWindowState.Normal;
        Native.ForceForeground(_manager.Handle);
        _manager.Activate();
    }

    void ShowHotkeys()
    {
        using var f = new HotkeysForm(_store);
        f.ShowDialog();
        RegisterHotkeys();
    }

    void ChangeQuickHotkey()
    {
        using var f = new PickerHotkeyForm(Settings.Hotkey);
        if (f.ShowDialog() != DialogResult.OK) return;
        Settings.Hotkey = f.Hotkey;
        Save();
        UpdateQuickItem();
        RegisterHotkeys();
    }

    void ShowOptions()
    {
        bool autostart = AutostartHelper.IsEnabled();
        using var f = new OptionsForm(Settings, _store);
        var result = f.ShowDialog();
        if (result == DialogResult.OK)
        {
            // OptionsForm leaves these to its caller.
            Settings.Hotkey = f.Hotkey;
            Settings.LastInsertionHotkey = f.LastHotkey;
            Settings.GrammarHotkey = f.GrammarHotkey;
            if (f.Autostart != autostart) AutostartHelper.Set(f.Autostart);
        }
        if (result == DialogResult.OK || f.DataChanged) Save();
        ApplySettings();
        UpdateQuickItem();
        RegisterHotkeys();
        if (f.UpdateStarted) ExitThread();
        else if (f.SettingsRestored || f.DataLocationChanged) Restart();
    }

    void Restart()
    {
        try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--restart") { UseShellExecute = false }); }
        catch (Exception ex) { Log.Write("Не вдалося перезапустити програму: " + ex.Message); }
        ExitThread();
    }

    /// <summary>Перевірка тексту з буфера обміну; виправлений текст повертається в буфер.</summary>
    void CheckClipboard()
    {
        string text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        if (text.Trim().Length == 0)
        {
            MessageBox.Show(Loc.T("У буфері обміну немає тексту. Скопіюйте текст (Ctrl+C) і натисніть кнопку ще раз."), "WelbeVio",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!GrammarForm.EnsureConsent(Settings, Save)) return;
        using var f = new GrammarForm(text, Settings) { OkText = Loc.T("Скопіювати") };
        if (f.ShowDialog() != DialogResult.OK) return;
        Clipboard.SetText(f.Result.Replace("\n", Environment.NewLine));
        _tray.ShowBalloonTip(5000, "WelbeVio", Loc.T("Виправлений текст скопійовано в буфер обміну — вставте його (Ctrl+V), куди потрібно."), ToolTipIcon.Info);
    }

    // ------------------------------------------------------------------ меню й вставка

    /// <summary>Меню шаблонів (усіх або групи) біля курсора; вибраний вставляється у вікно, що мало фокус.</summary>
    public async Task ShowMenuAsync(string? group, IReadOnlyList<Snippet>? snippets = null)
    {
        var target = Native.GetForegroundWindow();
        var chosen = await _menu.ShowAsync(snippets ?? _store.Data.Snippets, group, ShowManager,
            flat: snippets != null, fullTooltips: Settings.ShowFullText);
        // The menu's scale changes with Ctrl+wheel and is kept in the settings.
        if (Settings.MenuScale != PopupMenuService.Scale) { Settings.MenuScale = PopupMenuService.Scale; Save(); }
        if (chosen != null) await InsertAsync(chosen, target);
    }

    /// <summary>
    /// Кладе шаблон у буфер обміну, натискає Ctrl+V у вікні target і повертає попередній вміст
    /// буфера; прикріплені файли — як задано в AttachFilesMode.
    /// </summary>
    public async Task InsertAsync(Snippet snippet, nint target)
    {
        if (License.Blocked) { License.BlockedNotice?.Invoke(); return; }
        var files = snippet.Attachments.Select(n => Attachments.PathOf(snippet, n)).Where(File.Exists).ToList();
        var mode = Settings.AttachFilesMode;
        var data = new DataObject();
        data.SetText(snippet.PlainText.Replace("\n", Environment.NewLine), TextDataFormat.UnicodeText);
        if (snippet.Format == SnippetFormat.Html) data.SetData(DataFormats.Html, ClipboardHtml(snippet.Text));
        var previous = await PasteAsync(data, target);

        if (files.Count > 0 && mode is "Paste" or "Both")
        {
            // The files stay on the clipboard for a second Ctrl+V.
            var drop = new System.Collections.Specialized.StringCollection();
            drop.AddRange(files.ToArray());
            Clipboard.SetFileDropList(drop);
        }
        else if (previous != null) Clipboard.SetDataObject(previous, true);
        if (files.Count > 0 && mode is "Drag" or "Both") FileDragForm.ShowFor(files);

        snippet.UseCount++;
        Settings.LastSnippetId = snippet.Id;
        Save();
    }

    /// <summary>Ctrl+V of data in the target window; returns what the clipboard held before.</summary>
    static async Task<DataObject?> PasteAsync(DataObject data, nint target)
    {
        var previous = CopyOf(Clipboard.GetDataObject());
        Clipboard.SetDataObject(data, true);
        if (target != nint.Zero) Native.ForceForeground(target);
        Native.SendKeys(Keys.ControlKey, Keys.V);
        await Task.Delay(PasteTiming.WaitAfterPasteMs(Native.ProcessName(target)));
        return previous;
    }

    /// <summary>A detached copy of what the clipboard holds, to give back after the paste.</summary>
    static DataObject? CopyOf(IDataObject? source)
    {
        if (source == null) return null;
        var copy = new DataObject();
        foreach (var format in source.GetFormats(false))
            try { if (source.GetData(format, false) is { } value) copy.SetData(format, value); }
            catch { }
        return copy;
    }

    /// <summary>CF_HTML: a header with byte offsets of the HTML and of the fragment in it.</summary>
    static string ClipboardHtml(string fragment)
    {
        const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        string pre = "<html><body><!--StartFragment-->", post = "<!--EndFragment--></body></html>";
        int headerLen = string.Format(header, 0, 0, 0, 0).Length;
        int start = headerLen, fragStart = start + Encoding.UTF8.GetByteCount(pre);
        int fragEnd = fragStart + Encoding.UTF8.GetByteCount(fragment), end = fragEnd + Encoding.UTF8.GetByteCount(post);
        return string.Format(header, start, end, fragStart, fragEnd) + pre + fragment + post;
    }

    // ------------------------------------------------------------------ гарячі клавіші

    /// <summary>
    /// Registers the quick-insert combination, «insert the last», the error check and each template
    /// combination once; one that cannot be taken is told, the others still work.
    /// </summary>
    void RegisterHotkeys()
    {
        _hotkeys.Clear();
        var taken = new List<string>();
        void Take(string combo, string failText)
        {
            if (combo.Length == 0 || taken.Any(t => HotkeySpec.SameCombo(t, combo))) return;
            if (_hotkeys.Register(combo)) taken.Add(combo);
            else _tray.ShowBalloonTip(10000, "WelbeVio", Loc.F(failText, HotkeySpec.ToDisplay(combo)), ToolTipIcon.Warning);
        }
        Take(Settings.Hotkey, Loc.T("Не вдалося зайняти гарячу клавішу {0} (можливо, її вже використовує інша програма). ") + Loc.T("Змініть її в меню іконки: Налаштування."));
        const string busy = "Не вдалося зайняти гарячу клавішу {0}: її, імовірно, вже використовує інша програма або Windows.";
        Take(Settings.LastInsertionHotkey, Loc.T(busy));
        Take(Settings.GrammarHotkey, Loc.T(busy));
        foreach (var h in Settings.SnippetHotkeys) Take(h.Combo, Loc.T(busy));
    }

    /// <summary>What a template combination does: one of its bindings' menus, or its templates.</summary>
    internal static (string Action, string Group, List<Snippet> Snippets)? ActionFor(StoreData data, string combo)
    {
        var bindings = data.Settings.SnippetHotkeys.Where(h => HotkeySpec.SameCombo(h.Combo, combo)).ToList();
        if (bindings.FirstOrDefault(h => h.Action != "Insert") is { } menu) return (menu.Action, menu.Group, new());
        var snippets = bindings.Select(h => data.Snippets.FirstOrDefault(s => s.Id == h.SnippetId)).OfType<Snippet>().ToList();
        return snippets.Count == 0 ? null : ("Insert", "", snippets);
    }

    /// <summary>Template hotkeys and «insert the last» keep to the allowed programs when the scope says so.</summary>
    bool InScope(nint window) =>
        !Settings.ScopeAppliesToHotkeys || KeyboardHook.InScope(Settings, Native.ProcessName(window), Native.WindowTitle(window));

    async void OnHotkey(string combo)
    {
        try
        {
            var fg = Native.GetForegroundWindow();
            // The quick-insert combination works everywhere.
            if (HotkeySpec.SameCombo(combo, Settings.Hotkey)) await ShowMenuAsync(null);
            else if (HotkeySpec.SameCombo(combo, Settings.GrammarHotkey)) await CheckFieldAsync(fg);
            else if (!InScope(fg)) return;
            else if (HotkeySpec.SameCombo(combo, Settings.LastInsertionHotkey))
            {
                if (_store.Data.Snippets.FirstOrDefault(s => s.Id == Settings.LastSnippetId) is { } last) await InsertAsync(last, fg);
            }
            else switch (ActionFor(_store.Data, combo))
            {
                case ("MenuAll", _, _): await ShowMenuAsync(null); break;
                case ("MenuGroup", var group, _): await ShowMenuAsync(group); break;
                case (_, _, [var one]): await InsertAsync(one, fg); break;
                case (_, _, var several): await ShowMenuAsync(null, several); break;
            }
        }
        catch (Exception ex) { CrashReporter.Report(ex, "Гаряча клавіша " + combo, false, true); }
    }

    /// <summary>
    /// Перевірка поля, де пишуть: виділений текст (або все поле) копіюється, перевіряється у
    /// GrammarForm, і виправлений текст вставляється на його місце.
    /// </summary>
    async Task CheckFieldAsync(nint target)
    {
        if (!GrammarForm.EnsureConsent(Settings, Save)) return;
        var previous = CopyOf(Clipboard.GetDataObject());
        async Task<string> Copy(bool all)
        {
            Clipboard.Clear();
            if (target != nint.Zero) Native.ForceForeground(target);
            if (all) Native.SendKeys(Keys.ControlKey, Keys.A);
            Native.SendKeys(Keys.ControlKey, Keys.C);
            await Task.Delay(200);
            return Clipboard.ContainsText() ? Clipboard.GetText() : "";
        }
        string text = await Copy(false);
        if (text.Trim().Length == 0) text = await Copy(true);
        if (previous != null) Clipboard.SetDataObject(previous, true);

        string? problem = text.Trim().Length == 0
            ? Loc.F("Не знайшов тексту для перевірки. Клацніть у поле, де пишете повідомлення (або виділіть текст), і натисніть {0} ще раз.", HotkeySpec.ToDisplay(Settings.GrammarHotkey))
            : text.Length > MaxCheckLength
                ? Loc.F("Текст задовгий для перевірки ({0} символів, можна до {1}). Виділіть частину тексту й натисніть клавішу ще раз.", text.Length, MaxCheckLength)
                : null;
        if (problem != null)
        {
            MessageBox.Show(problem, Loc.T("Перевірка помилок"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var f = new GrammarForm(text, Settings);
        if (f.ShowDialog() != DialogResult.OK) return;
        var data = new DataObject();
        data.SetText(f.Result.Replace("\n", Environment.NewLine), TextDataFormat.UnicodeText);
        if (await PasteAsync(data, target) is { } before) Clipboard.SetDataObject(before, true);
    }

    /// <summary>PhraseToast for a sentence typed by hand again and again.</summary>
    void SuggestTemplate(string phrase, int times) => PhraseToast.ShowFor(phrase, times,
        create: () => { ShowManager(); _manager!.NewTemplate(phrase); },
        ignore: () => { Settings.IgnoredPhrases.Add(phrase); Save(); });

    protected override void ExitThreadCore()
    {
        Save();
        _keyboard.Dispose();
        _hotkeys.Dispose();
        // Mono's finalizer crashes the process on a NotifyIcon still alive at exit.
        _tray.Visible = false;
        _tray.Dispose();
        _menu.Dispose();
        base.ExitThreadCore();
    }
}
