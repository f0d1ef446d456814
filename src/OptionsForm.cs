/*
 * Builds the modal settings dialog: an owner-drawn list of section names on the left and a host
 * panel on the right that shows one page at a time. The constructor builds all seven pages up
 * front, then loads every control from the AppSettings object and the store, so values survive
 * switching between pages. Only Save copies control values back into _s, after checking the
 * hotkeys and the AI key, and only then sets DialogResult to OK. Some buttons act at once instead
 * (import, restore, backups, per-snippet hotkeys) and report through DataChanged. Others close the
 * form with Cancel after setting SettingsRestored, DataLocationChanged or UpdateStarted, which
 * tells the caller what happened.
 */
using System.Diagnostics;

namespace WelbeVio;

/// <summary>Настройки: слева список разделов, справа — выбранный.</summary>
public sealed class OptionsForm : SkinForm
{
    /// <summary>
    /// Settings object handed to the constructor; it is read there and by the backup label, and
    /// written field by field only in Save.
    /// </summary>
    private readonly AppSettings _s;
    /// <summary>
    /// Snippet store passed to the import, export, backup, restore and per-snippet hotkey tools,
    /// which act on it immediately rather than on OK.
    /// </summary>
    private readonly SnippetStore _store;

    /// <summary>
    /// Fixed 36-pixel items give DrawSection uniform bounds; IntegralHeight is off so the docked
    /// list fills its panel instead of snapping to whole rows.
    /// </summary>
    private readonly ListBox _sections = new()
    {
        ItemHeight = 36, Font = new Font("Segoe UI Semibold", 10F),
        IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed, Dock = DockStyle.Fill,
    };
    /// <summary>
    /// Holds exactly one page at a time; ShowPage empties it and adds the chosen page.
    /// </summary>
    private readonly Panel _host = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Index i here matches item i of _sections, because the constructor adds the names in this
    /// list's order; StartPage is looked up by Name.
    /// </summary>
    private readonly List<(string Name, Control Page)> _pages = new();

    /// <summary>
    /// Set when the store may have changed (successful import, restore, closing the per-snippet
    /// hotkeys dialog), even if the form later ends with Cancel.
    /// </summary>
    public bool DataChanged { get; private set; }
    /// <summary>
    /// Set just before the form closes itself with Cancel after a restore that also brought back
    /// settings.
    /// </summary>
    public bool SettingsRestored { get; private set; }
    /// <summary>
    /// Set just before the form closes with Cancel after DataLocation.Change succeeded.
    /// </summary>
    public bool DataLocationChanged { get; private set; }
    /// <summary>
    /// Set just before the form closes with Cancel when the update check reports that an update was
    /// started.
    /// </summary>
    public bool UpdateStarted { get; private set; }
    /// <summary>
    /// These read the capture controls live, so they show the current edit whether or not Save ran.
    /// </summary>
    public string Hotkey => _hotkey.Hotkey;
    public string LastHotkey => _lastKey.Hotkey;
    public string GrammarHotkey => _grammarKey.Hotkey;
    /// <summary>
    /// Section name to open when the form loads; it must equal a localized name in _pages exactly,
    /// otherwise the first section stays selected.
    /// </summary>
    public string StartPage { get; set; } = "";
    /// <summary>
    /// Save does not store this in _s; the checkbox state is only exposed here.
    /// </summary>
    public bool Autostart => _autostart.Checked;

    private readonly CheckBox _showFull = Check(Loc.T("Показувати повний текст шаблонів"));
    private readonly CheckBox _clipHistory = Check(Loc.T("Пам'ятати кілька скопійованих фрагментів (Windows + V)"));
    private readonly CheckBox _remember = Check(Loc.T("Позначати останній вставлений шаблон"));
    private readonly CheckBox _autoHide = Check(Loc.T("Ховати вікно після вставки"));
    private readonly CheckBox _autostart = Check(Loc.T("Запускати програму при вході в Windows"));
    private readonly RadioButton _center = new() { Text = Loc.T("по центру екрана"), AutoSize = true };
    private readonly RadioButton _caret = new() { Text = Loc.T("біля курсора"), AutoSize = true };
    private readonly RadioButton _previous = new() { Text = Loc.T("там, де було востаннє"), AutoSize = true };
    private readonly ComboBox _language = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly CheckBox _checkUpdates = Check(Loc.T("Перевіряти наявність оновлень при запуску"));
    private readonly CheckBox _autoBackup = Check(Loc.T("Створювати резервні копії автоматично"));
    /// <summary>
    /// The ranges of both backup boxes match the Math.Clamp calls in the constructor.
    /// </summary>
    private readonly NumericUpDown _bkDays = new() { Minimum = 1, Maximum = 365, Width = 55 };
    private readonly NumericUpDown _bkKeep = new() { Minimum = 1, Maximum = 100, Width = 55 };
    /// <summary>
    /// Read-only, so the folder changes only through the folder dialog or the default-folder
    /// button.
    /// </summary>
    private readonly TextBox _bkFolder = new() { ReadOnly = true, Width = 250 };
    private readonly Label _bkInfo = new() { AutoSize = true, ForeColor = Theme.Dim, MaximumSize = new Size(470, 0), Margin = new Padding(0, 4, 0, 8) };
    /// <summary>
    /// Id of the theme card last clicked; PaintThemeCard compares against it to draw the highlight,
    /// and Save stores it.
    /// </summary>
    private string _themeId;
    /// <summary>
    /// Kept so a click can invalidate every card, which repaints both the old and the new
    /// selection.
    /// </summary>
    private readonly List<Panel> _themeCards = new();
    private readonly ComboCapture _hotkey = new() { Width = 250 };
    /// <summary>
    /// AllowEmpty lets this capture hold "", which means disabled; Save checks it for clashes only
    /// when it is non-empty.
    /// </summary>
    private readonly ComboCapture _lastKey = new() { AllowEmpty = true, Width = 250 };
    private readonly ComboCapture _grammarKey = new() { AllowEmpty = true, Width = 250 };
    /// <summary>
    /// Wrap width shared by the grammar page's hints and engine radio buttons.
    /// </summary>
    private const int GrammarWidth = 430;
    /// <summary>
    /// Order must match the items the constructor adds to _grammarLang (automatic detection first),
    /// since an index maps to a code in both directions.
    /// </summary>
    private static readonly string[] GrammarLangs = { "auto", "uk-UA", "ru-RU", "en-US" };
    private readonly PickField _grammarLang = new() { Width = 200 };
    private readonly RadioButton _engLt = new() { Text = Loc.T("LanguageTool (онлайн, безкоштовно, без реєстрації)"), AutoSize = true, MaximumSize = new Size(GrammarWidth, 0) };
    private readonly RadioButton _engAi = new() { Text = Loc.T("Штучний інтелект (глибша перевірка, зазвичай платна)"), AutoSize = true, MaximumSize = new Size(GrammarWidth, 0) };
    private readonly PickField _aiProvider = new() { Width = 200 };
    private readonly TextBox _aiKey = Fields.Box("");
    private readonly TextBox _aiModel = Fields.Box("");
    /// <summary>
    /// Key being edited for each provider id, filled from settings in the constructor; the single
    /// _aiKey box shows only one of them, and ShowAiProvider swaps entries in and out.
    /// </summary>
    private readonly Dictionary<string, string> _aiKeys = new();
    /// <summary>
    /// Provider id whose key currently sits in _aiKey; it stays empty until the first
    /// ShowAiProvider call, so that call saves nothing.
    /// </summary>
    private string _aiShown = "";
    /// <summary>
    /// Math.Max turns a SelectedIndex of -1 into 0, so with no selection the first provider is
    /// used.
    /// </summary>
    private string SelectedProvider => GrammarAi.Providers[Math.Max(0, _aiProvider.SelectedIndex)].Id;
    private readonly CheckBox _expand = Check(Loc.T("Автоматично розкривати скорочення після пробілу або розділового знака"));
    private readonly CheckBox _physical = Check(Loc.T("Шукати скорочення й у кириличному наборі"));
    private readonly CheckBox _suggest = Check(Loc.T("Показувати пропозиції під час набору"));
    /// <summary>
    /// Ranges 2–10 and 2–20 match the clamps applied when the constructor loads these boxes.
    /// </summary>
    private readonly NumericUpDown _suggestMin = new() { Minimum = 2, Maximum = 10, Width = 50 };
    private readonly CheckBox _suggestNew = Check(Loc.T("Пропонувати створювати шаблони з фраз, які набираються вручну"));
    private readonly NumericUpDown _suggestAfter = new() { Minimum = 2, Maximum = 20, Width = 50 };
    /// <summary>
    /// Deferred request: the ignored-phrase list is cleared only in Save, so Cancel keeps it.
    /// </summary>
    private bool _clearIgnored;
    private readonly CheckBox _sortUsage = Check(Loc.T("Сортувати за частотою використання"));
    private readonly RadioButton _attachDrag = new() { Text = Loc.T("Показувати панель для перетягування файлів"), AutoSize = true };
    private readonly RadioButton _attachPaste = new() { Text = Loc.T("Вставляти файли другим вставлянням"), AutoSize = true };
    private readonly RadioButton _attachBoth = new() { Text = Loc.T("Панель і вставлення — байдуже, як вставлю"), AutoSize = true };

    private readonly RadioButton _menuCursor = new() { Text = Loc.T("у позиції курсора"), AutoSize = true };
    private readonly RadioButton _menuCaret = new() { Text = Loc.T("у позиції текстового курсора"), AutoSize = true };
    private readonly RadioButton _menuCenter = new() { Text = Loc.T("по центру активного вікна"), AutoSize = true };
    private readonly CheckBox _showCount = Check(Loc.T("Показувати кількість використань"));

    /// <summary>
    /// Zero is allowed here; the hint beside it says 0 turns automatic emptying off.
    /// </summary>
    private readonly NumericUpDown _trashDays = new() { Minimum = 0, Maximum = 3650, Width = 65 };
    private readonly RadioButton _scopeAll = new() { Text = Loc.T("у всіх програмах і вікнах"), AutoSize = true };
    private readonly CheckBox _scopeHotkeys = Check(Loc.T("єдино ці обмеження поширюються і на гарячі клавіші, і на вікно швидкого вибору"));
    private readonly RadioButton _scopeOnly = new() { Text = Loc.T("лише в указаних програмах/вікнах (список дозволених)"), AutoSize = true };
    private readonly ListBox _allowed = new() { Height = 110, IntegralHeight = false, HorizontalScrollbar = true };
    private readonly TextBox _allowProc = Fields.Box("");
    private readonly TextBox _allowTitle = Fields.Box("");
    /// <summary>
    /// Every control of the allow-list block and of the exclusion block, collected so UpdateScope
    /// can enable one block and disable the other.
    /// </summary>
    private readonly List<Control> _allowControls = new();
    private readonly List<Control> _exclControls = new();

    // список «Програми-винятки»
    private readonly ListBox _excluded = new() { Height = 150, IntegralHeight = false, HorizontalScrollbar = true };
    private readonly TextBox _exclInput = Fields.Box("");


    /// <summary>
    /// MaximumSize 470×0 makes the auto-sized text wrap at 470 pixels and grow in height rather
    /// than width.
    /// </summary>
    private static CheckBox Check(string text) =>
        new() { Text = text, AutoSize = true, MaximumSize = new Size(470, 0), Margin = new Padding(0, 4, 0, 4) };

    public bool ExpansionEnabled => _expand.Checked;
    public bool MatchPhysicalKeys => _physical.Checked;

    /// <summary>
    /// Paints one section row: a Card or Surface background, and for the selected row a 3-pixel
    /// accent bar inset 4 pixels top and bottom (36-pixel rows give a 28-pixel bar) plus
    /// accent-coloured text indented 14 pixels.
    /// </summary>
    private void DrawSection(object? sender, DrawItemEventArgs e)
    {
        // DrawItem can arrive with index -1 when there is no item, and Items[-1] would throw.
        if (e.Index < 0) return;
        bool sel = (e.State & DrawItemState.Selected) != 0;
        using var b = new SolidBrush(sel ? Theme.Card : Theme.Surface);
        e.Graphics.FillRectangle(b, e.Bounds);
        if (sel)
        {
            using var a = new SolidBrush(Theme.Accent);
            e.Graphics.FillRectangle(a, e.Bounds.Left, e.Bounds.Top + 4, 3, e.Bounds.Height - 8);
        }
        TextRenderer.DrawText(e.Graphics, _sections.Items[e.Index].ToString(), Font,
            new Rectangle(e.Bounds.Left + 14, e.Bounds.Top, e.Bounds.Width - 14, e.Bounds.Height),
            sel ? Theme.Accent : Theme.TextColor, TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Swaps the visible page; Controls.Clear only removes the previous page without disposing it,
    /// so its controls and their values remain for later use.
    /// </summary>
    private void ShowPage(int i)
    {
        // A selection change can report -1 when nothing is selected.
        if (i < 0) return;
        _host.Controls.Clear();
        _pages[i].Page.Dock = DockStyle.Fill;
        _host.Controls.Add(_pages[i].Page);
        // The theme is applied each time a page is shown, not only once when it is built.
        Theme.ApplyTo(_pages[i].Page);
    }

    /// <summary>
    /// Top-down, non-wrapping flow with AutoScroll, so a long page scrolls vertically instead of
    /// spilling into a second column.
    /// </summary>
    private static FlowLayoutPanel NewPage() => new()
    {
        FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
    };

    private static Label Heading(string text) => new()
    {
        Text = text, AutoSize = true, Font = new Font("Segoe UI Semibold", 10F),
        Margin = new Padding(0, 0, 0, 6),
    };

    private static Label Hint(string text) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(470, 0), ForeColor = Theme.Dim,
        Margin = new Padding(0, 2, 0, 6),
    };

    /// <summary>
    /// WinForms radio buttons are mutually exclusive only within one container, so each group gets
    /// its own panel and choosing a picker position does not clear the menu position.
    /// </summary>
    private static Control RadioGroup(params RadioButton[] radios)
    {
        var p = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 4),
            BackColor = Color.Transparent,
        };
        // Each radio gets the same 3-pixel vertical spacing, replacing whatever margin it had.
        foreach (var r in radios) { r.Margin = new Padding(0, 3, 0, 3); p.Controls.Add(r); }
        return p;
    }

    private Control GeneralPage()
    {
        var p = NewPage();
        p.Controls.Add(Heading(Loc.T("Загальне")));
        p.Controls.Add(_autostart);
        p.Controls.Add(new Label { Text = Loc.T("Мова:"), AutoSize = true, Margin = new Padding(0, 10, 0, 2) });
        p.Controls.Add(_language);
        p.Controls.Add(Hint(Loc.T("Мова змінюється після перезапуску програми.")));
        AddThemeSection(p);
        return p;
    }

    /// <summary>
    /// The three RadioGroup calls make three independent choices: picker position, menu position
    /// and attachment mode.
    /// </summary>
    private Control InsertionPage()
    {
        var p = NewPage();
        p.Controls.Add(Heading(Loc.T("Вставка та вікна")));
        p.Controls.Add(Sub(Loc.T("Вікно швидкого вибору")));
        p.Controls.AddRange(new Control[] { _showFull, _remember, _autoHide });
        p.Controls.Add(Sub(Loc.T("Вікно вибору повинно з'являтися")));
        p.Controls.Add(RadioGroup(_center, _caret, _previous));
        p.Controls.Add(Sub(Loc.T("Меню швидких відповідей (гаряча клавіша) повинно з'являтися")));
        p.Controls.Add(RadioGroup(_menuCursor, _menuCaret, _menuCenter));
        p.Controls.Add(Sub(Loc.T("Частота використання")));
        p.Controls.Add(_sortUsage);
        p.Controls.Add(Hint(Loc.T("У менеджері порядок шаблонів завжди лишається таким, як ви його задали вручну.")));
        p.Controls.Add(_showCount);
        p.Controls.Add(Sub(Loc.T("Прикріплені файли")));
        p.Controls.Add(RadioGroup(_attachDrag, _attachPaste, _attachBoth));
        p.Controls.Add(Hint(Loc.T("Після тексту шаблона файли можна або перетягнути з невеликого вікна біля курсора, або вставити другим Ctrl+V. Деякі сайти (наприклад, чати підтримки) не приймають файли з буфера, але приймають перетягування.")));
        p.Controls.Add(Sub(Loc.T("Буфер обміну")));
        p.Controls.Add(_clipHistory);
        return p;
    }

    private Control HotkeyPage()
    {
        var p = NewPage();
        p.Controls.Add(Heading(Loc.T("Гарячі клавіші")));
        p.Controls.Add(new Label { Text = Loc.T("Відкриття вікна вибору шаблонів"), AutoSize = true });
        p.Controls.Add(_hotkey);
        p.Controls.Add(Hint(Loc.T("Клацніть у поле й натисніть потрібну комбінацію (з Ctrl, Alt, Shift або Win). Деякі комбінації з Win зарезервовані Windows.")));
        p.Controls.Add(new Label { Text = Loc.T("Вставка останнього вставленого рядка"), AutoSize = true, Margin = new Padding(0, 12, 0, 0) });
        var off = new Button { Text = Loc.T("Вимкнути"), AutoSize = true, Padding = new Padding(8, 2, 8, 2), MinimumSize = new Size(0, 28), Margin = new Padding(8, 0, 0, 0) };
        // An empty hotkey means the "insert last" shortcut is disabled.
        off.Click += (_, _) => _lastKey.SetHotkey("");
        var rowLast = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        rowLast.Controls.AddRange(new Control[] { _lastKey, off });
        p.Controls.Add(rowLast);
        p.Controls.Add(Hint(Loc.T("Одразу вставляє шаблон, який ви вставляли востаннє (з вікна вибору, меню чи скорочення). Порожньо — вимкнено.")));
        p.Controls.Add(Hint(Loc.T("Гарячі клавіші для окремих шаблонів, меню та комбінації з мишею налаштовуються у вікні керування кнопкою «⌨ Гарячі клавіші».")));
        // Opens the per-snippet hotkeys editor on the same store; changes there take effect at
        // once, independent of OK or Cancel.
        p.Controls.Add(Row(Btn(Loc.T("Гарячі клавіші шаблонів…"), () =>
        {
            using var f = new HotkeysForm(_store);
            f.ShowDialog(this);
            DataChanged = true; // окрема клавиша могла быть удалена прямо в списке
        }, 230)));
        return p;
    }

    /// <summary>
    /// Starts the browser at the current folder only if it exists; a cancelled dialog leaves the
    /// field unchanged.
    /// </summary>
    private void PickBackupFolder()
    {
        using var d = new FolderBrowserDialog
        {
            Description = Loc.T("Папка для автоматичних резервних копій"),
            SelectedPath = Directory.Exists(_bkFolder.Text) ? _bkFolder.Text : "",
            UseDescriptionForTitle = true,
        };
        if (d.ShowDialog(this) == DialogResult.OK) _bkFolder.Text = d.SelectedPath;
    }

    /// <summary>
    /// Runs a backup right away with the folder and keep count shown in the dialog, even if they
    /// are not saved yet; a null path means failure.
    /// </summary>
    private void MakeBackupNow()
    {
        var path = AutoBackup.Run(_store, _bkFolder.Text, (int)_bkKeep.Value, "auto");
        // Refreshed so the label shows _s.LastAutoBackup as it stands after the run.
        UpdateBackupInfo();
        MessageBox.Show(this,
            path != null ? Loc.T("Копію створено:\n") + path : Loc.T("Не вдалося створити копію. Подробиці — у журналі."),
            "WelbeVio", MessageBoxButtons.OK,
            path != null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// The "is { } t" pattern matches only a non-null last-backup time and binds it to t.
    /// </summary>
    private void UpdateBackupInfo()
    {
        _bkInfo.Text = _s.LastAutoBackup is { } t
            ? Loc.F("Остання автоматична копія: {0:dd.MM.yyyy HH:mm}", t)
            : Loc.T("Автоматична копія ще не створювалась.");
    }

    /// <summary>
    /// Opens a folder or file through the shell; with create set, the directory is made first, and
    /// any failure is only written to the log.
    /// </summary>
    private static void OpenPath(string path, bool create)
    {
        try
        {
            if (create) Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Write("Не вдалося відкрити " + path + ": " + ex.Message);
        }
    }

    private readonly Label _dataFolderInfo = new() { AutoSize = true, Margin = new Padding(0, 6, 0, 6) };

    /// <summary>
    /// Import, export, backup and restore buttons act on the store immediately; only the
    /// automatic-backup and trash values wait for Save.
    /// </summary>
    private Control DataPage()
    {
        var p = NewPage();
        p.Controls.Add(Heading(Loc.T("Дані та резервні копії")));
        p.Controls.Add(Sub(Loc.T("Імпорт та експорт")));
        p.Controls.Add(Row(Btn(Loc.T("Імпорт…"), () =>
        {
            // DataChanged is set only when the import reports success.
            if (DataTools.Import(this, _store)) DataChanged = true;
        }, 110), Btn(Loc.T("Експорт…"), () => DataTools.Export(this, _store), 110)));
        p.Controls.Add(Hint(Loc.T("Імпорт: WelbeVio (JSON або ZIP), CSV/TSV, списки замін тексту (.plist), файли INI (.ini), бази SQLite (.db). Експорт: JSON (з форматуванням і клавішами), ZIP (те саме + прикріплені файли) або CSV (лише текст).")));

        p.Controls.Add(Sub(Loc.T("Резервні копії вручну")));
        p.Controls.Add(Row(
            Btn(Loc.T("Зберегти копію…"), () => DataTools.SaveBackupAs(this, _store), 150),
            Btn(Loc.T("Відновити з копії…"), () =>
            {
                // False means the restore was cancelled or failed, and the form stays as it is.
                if (!DataTools.Restore(this, _store, out var restoredSettings)) return;
                DataChanged = true;
                if (restoredSettings)
                {
                    // настройки лежали в архиве: перезапускаем программу с ними,
                    // иначе они затерлись бы при выходе
                    SettingsRestored = true;
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            }, 150)));

        p.Controls.Add(Sub(Loc.T("Автоматичні резервні копії")));
        p.Controls.Add(_autoBackup);
        p.Controls.Add(Row(Inline(Loc.T("Створювати кожні")), _bkDays, Inline(Loc.T("дн.   Зберігати останніх")), _bkKeep, Inline(Loc.T("копій"))));
        p.Controls.Add(new Label { Text = Loc.T("Папка для копій:"), AutoSize = true, Margin = new Padding(0, 6, 0, 2) });
        // "Default" fills in AutoBackup.DefaultDir; Save later stores that exact path as an empty
        // string.
        p.Controls.Add(Row(_bkFolder, Btn(Loc.T("Змінити…"), PickBackupFolder), Btn(Loc.T("Стандартна"), () => _bkFolder.Text = AutoBackup.DefaultDir)));
        // The backup folder is created if missing before it is opened.
        p.Controls.Add(Row(Btn(Loc.T("Створити копію зараз"), MakeBackupNow, 170), Btn(Loc.T("Відкрити папку копій"), () => OpenPath(_bkFolder.Text, true))));
        p.Controls.Add(_bkInfo);

        p.Controls.Add(Sub(Loc.T("Кошик")));
        p.Controls.Add(Row(Inline(Loc.T("Зберігати видалені шаблони")), _trashDays, Inline(Loc.T("дн. (0 — не очищати автоматично)"))));

        p.Controls.Add(Sub(Loc.T("Службове")));
        p.Controls.Add(Row(
            Btn(Loc.T("Відкрити папку з даними"), () => OpenPath(SnippetStore.Dir, true)),
            Btn(Loc.T("Звіти про помилки"), () => OpenPath(CrashReporter.Dir, true)),
            Btn(Loc.T("Відкрити журнал"), () =>
            {
                // Writes a first entry when the log file does not exist, so there is a file to
                // open; create is false because this path is a file, not a folder.
                if (!File.Exists(Log.FilePath)) Log.Write("Журнал створено вручну");
                OpenPath(Log.FilePath, false);
            })));
        return p;
    }

    /// <summary>
    /// RefreshDataFolderInfo runs while the page is built, so the label is ready before the form is
    /// shown.
    /// </summary>
    private Control SyncPage()
    {
        var p = NewPage();
        RefreshDataFolderInfo();
        p.Controls.Add(Heading(Loc.T("Синхронізація та оновлення")));
        p.Controls.Add(Sub(Loc.T("Синхронізація між комп'ютерами")));
        p.Controls.Add(Hint(Loc.T("Щоб мати однакові шаблони на кількох комп'ютерах, збережіть дані в папці OneDrive, Dropbox або Google Drive — вона синхронізується сама. На кожному комп'ютері вкажіть ту саму папку. Не запускайте програму одночасно на двох комп'ютерах: зміни іншого комп'ютера програма підхопить після перезапуску.")));
        p.Controls.Add(_dataFolderInfo);
        p.Controls.Add(Row(
            Btn(Loc.T("Папка даних…"), PickDataFolder, 150),
            Btn(Loc.T("Стандартна"), () => ChangeDataFolder(null), 110)));

        p.Controls.Add(Sub(Loc.T("Оновлення програми")));
        p.Controls.Add(new Label { Text = Loc.F("Поточна версія: {0}", Updater.Current), AutoSize = true, Margin = new Padding(0, 2, 0, 4) });
        p.Controls.Add(_checkUpdates);
        p.Controls.Add(Row(Btn(Loc.T("Перевірити зараз"), CheckUpdatesNow, 170)));
        return p;
    }

    /// <summary>
    /// Shows SnippetStore.Dir, adds "(standard)" when CustomDir is empty, and when CustomDirMissing
    /// is set adds a second line naming the custom path that could not be used.
    /// </summary>
    private void RefreshDataFolderInfo()
    {
        var custom = SnippetStore.CustomDir;
        _dataFolderInfo.Text = Loc.T("Папка даних: ") + SnippetStore.Dir
            + (custom.Length == 0 ? Loc.T("  (стандартна)") : "")
            + (SnippetStore.CustomDirMissing
                ? "\n" + Loc.F("⚠ Вказана папка недоступна ({0}) — використовується стандартна.", custom)
                : "");
    }

    /// <summary>
    /// async void because Btn takes a plain Action; a true result means an update was started, so
    /// the form flags it and closes with Cancel.
    /// </summary>
    private async void CheckUpdatesNow()
    {
        if (await Updater.CheckAndPromptAsync(this, _s, false))
        {
            UpdateStarted = true;
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    private void PickDataFolder()
    {
        using var d = new FolderBrowserDialog
        {
            Description = Loc.T("Оберіть папку для даних (наприклад, у OneDrive або Dropbox)"),
            UseDescriptionForTitle = true,
            InitialDirectory = DataLocation.SuggestedStart(),
        };
        // A cancelled dialog leaves the data folder unchanged.
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // выбранную пользователем папку берём как есть, если это СТАРАЯ папка
        // с именем WelbeVio/QuickTextSnip или в ней уже лежат данные;
        // новую — кладём в подпапку, чтобы файлы не смешались с чужими
        var path = d.SelectedPath;
        // TrimEnd strips a trailing separator first; otherwise GetFileName of "D:\Data\" would
        // return an empty name instead of "Data".
        var folderName = Path.GetFileName(path.TrimEnd('\\', '/'));
        // A fresh folder gets a WelbeVio subfolder. For example, choosing D:\\OneDrive gives
        // D:\\OneDrive\\WelbeVio, while D:\\OneDrive\\WelbeVio, or a folder that already holds
        // snippets.json, is used as it is.
        if (!string.Equals(folderName, "WelbeVio", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(folderName, "QuickTextSnip", StringComparison.OrdinalIgnoreCase)
            && !File.Exists(Path.Combine(path, "snippets.json")))
            path = Path.Combine(path, "WelbeVio");
        ChangeDataFolder(path);
    }

    /// <summary>
    /// DataLocation.Change decides whether the move happens; on false the form stays open, and on
    /// true it flags the change and closes with Cancel, so Save does not run.
    /// </summary>
    private void ChangeDataFolder(string? path)
    {
        if (!DataLocation.Change(this, _store, path)) return;
        DataLocationChanged = true;
        DialogResult = DialogResult.Cancel;
        Close();
    }


    /// <summary>
    /// One card per palette in Theme.All, with the palette id kept in Tag. Each handler captures
    /// its own card and palette, because the foreach variable is fresh on every pass.
    /// </summary>
    private void AddThemeSection(FlowLayoutPanel p)
    {
        p.Controls.Add(Sub(Loc.T("Тема оформлення")));
        p.Controls.Add(Hint(Loc.T("Тема застосовується до вікон керування, вибору та опцій після натискання OK.")));
        var grid = new FlowLayoutPanel { Width = 480, Height = 300, WrapContents = true, Margin = new Padding(0, 6, 0, 0) };
        foreach (var pal in Theme.All)
        {
            var card = new Panel { Width = 224, Height = 138, Margin = new Padding(0, 0, 12, 12), Cursor = Cursors.Hand, Tag = pal.Id };
            card.Paint += (_, e) => PaintThemeCard(e.Graphics, card, pal);
            // A click only changes _themeId; the theme is stored by Save, as the hint says.
            card.Click += (_, _) => { _themeId = pal.Id; foreach (var c in _themeCards) c.Invalidate(); };
            _themeCards.Add(card);
            grid.Controls.Add(card);
        }
        p.Controls.Add(grid);
    }

    /// <summary>
    /// Draws a theme preview in the palette's own colours, while the space around the card and its
    /// border use the current theme; the border is accent-coloured and 2.5 pixels wide when
    /// selected.
    /// </summary>
    private void PaintThemeCard(Graphics g, Panel card, Theme.Palette pal)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        bool sel = _themeId == pal.Id;
        // Inset by 1 and shrunk by 3 so the thicker selection pen stays inside the panel: a
        // 224×138 card gives a 221×135 rectangle at (1,1).
        var rc = new Rectangle(1, 1, card.Width - 3, card.Height - 3);
        g.Clear(Theme.Surface);
        using (var path = Theme.Rounded(rc, 8))
        using (var fill = new SolidBrush(pal.Surface))
        using (var pen = new Pen(sel ? Theme.Accent : Theme.Border, sel ? 2.5f : 1f))
        {
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
        }
        // мини-макет окна темы
        using (var head = Theme.Rounded(new Rectangle(rc.Left + 10, rc.Top + 10, rc.Width - 20, 16), 4))
        using (var card2 = new SolidBrush(pal.Card))
            g.FillPath(card2, head);
        using (var pick = Theme.Rounded(new Rectangle(rc.Left + 10, rc.Top + 34, rc.Width - 20, 18), 4))
        using (var accent = new SolidBrush(pal.Accent))
            g.FillPath(accent, pick);
        // Two sample rows at 62 and 78 pixels down, with dots in Folders[1] and Folders[2] and
        // bars 60 and 84 pixels long, so each palette needs at least three folder colours.
        for (int i = 0; i < 2; i++)
        {
            using var line = new SolidBrush(pal.Text);
            using var dot = new SolidBrush(pal.Folders[i + 1]);
            g.FillEllipse(dot, rc.Left + 14, rc.Top + 62 + i * 16, 6, 6);
            g.FillRectangle(line, rc.Left + 28, rc.Top + 63 + i * 16, 60 + i * 24, 4);
        }
        // The palette title sits in a 22-pixel strip that starts 26 pixels above the bottom of the
        // rectangle.
        TextRenderer.DrawText(g, pal.Title, Font, new Rectangle(rc.Left + 8, rc.Bottom - 26, rc.Width - 16, 22),
            pal.Text, TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Gives a list box the card colours and a single border, then switches its scrollbars to the
    /// dark style.
    /// </summary>
    private static void StyleList(ListBox l)
    {
        l.BackColor = Theme.Card; l.ForeColor = Theme.TextColor; l.BorderStyle = BorderStyle.FixedSingle;
        // без белых линеек прокрутки на тёмном фоне
        Theme.EnableDarkScrollbars(l);
    }

    /// <summary>
    /// Expansion switches first, then the suggestion settings, then where expansion works.
    /// </summary>
    private Control AbbrPage()
    {
        var p = NewPage();
        p.Controls.Add(Heading(Loc.T("Скорочення")));
        p.Controls.Add(_expand);
        p.Controls.Add(_physical);
        AddAssistSection(p);
        AddAppsSection(p);
        return p;
    }

    /// <summary>
    /// The reset button is enabled only when ignored phrases exist; clicking it sets _clearIgnored
    /// and disables itself, and the list is cleared later by Save.
    /// </summary>
    private void AddAssistSection(FlowLayoutPanel p)
    {
        p.Controls.Add(Sub(Loc.T("Підказки та пропозиції")));
        p.Controls.Add(_suggest);
        p.Controls.Add(Row(Inline(Loc.T("Показувати після")), _suggestMin, Inline(Loc.T("набраних символів"))));
        p.Controls.Add(Hint(Loc.T("Почніть набирати текст шаблона або його назву — біля курсора з'явиться підказка. Tab вставляє шаблон замість набраного початку, будь-яка інша клавіша — продовжує набір. Скорочення пам'ятати не потрібно.")));
        p.Controls.Add(_suggestNew);
        p.Controls.Add(Row(Inline(Loc.T("Пропонувати після")), _suggestAfter, Inline(Loc.T("повторів однієї фрази"))));
        // Created with an empty action and wired on the next line, because a lambda inside the
        // button's own initializer cannot use the variable yet; the same applies to the detect and
        // running-programs buttons below.
        var reset = Btn(Loc.T("Знову пропонувати відхилені фрази"), () => { }, 270);
        reset.Enabled = _s.IgnoredPhrases.Count > 0;
        reset.Click += (_, _) => { _clearIgnored = true; reset.Enabled = false; };
        p.Controls.Add(Row(reset));
        p.Controls.Add(Hint(Loc.T("Програма помічає речення, які ви набираєте вручну знову й знову, і пропонує зробити з них шаблон. Фрази рахуються лише в пам'яті й не записуються на диск; враховуються тільки речення від трьох слів. Працює там само, де й скорочення.")));
    }

    private void AddAppsSection(FlowLayoutPanel p)
    {
        p.Controls.Add(Sub(Loc.T("Де працюють скорочення")));
        p.Controls.Add(_scopeAll);
        p.Controls.Add(_scopeOnly);
        p.Controls.Add(Hint(Loc.T("За замовчуванням це стосується лише автоматичного розкриття скорочень під час набору. Гарячі клавіші та вікно швидкого вибору працюють у всіх програмах.")));
        p.Controls.Add(_scopeHotkeys);
        p.Controls.Add(Hint(Loc.T("Якщо галочку ввімкнено, у «чужих» програмах і вікнах гарячі клавіші шаблонів (клавіатура й миша) не спрацьовують, а комбінація передається програмі як звичайна. Клавіша «Швидка вставка» відкривається всюди. Виняток: «Вставити останній» у такій програмі просто нічого не робить.")));
        // The constructor sets these radios only after the pages are built, which fires
        // CheckedChanged and runs UpdateScope again with the stored choice.
        _scopeAll.CheckedChanged += (_, _) => UpdateScope();
        _scopeOnly.CheckedChanged += (_, _) => UpdateScope();

        var allowHint = Sub(Loc.T("Дозволені програми й вікна"));
        var allowText = Hint(Loc.T("Скорочення розкриваються лише у вікнах зі списку. Вкажіть програму (наприклад chrome) і, за потреби, частину заголовка вікна. Браузер показує в заголовку назву сторінки, а не адресу: натисніть «Визначити», потім за 3 секунди перемкніться на потрібну сторінку — поля заповняться самі. Правило з порожнім заголовком діє на всі вікна програми."));
        StyleList(_allowed);
        var detect = Btn(Loc.T("Визначити активне вікно"), () => { });
        detect.Click += (_, _) => DetectWindow(detect);
        // щоб не вводити назви сервісов вручную: берём из списка запущенных программ
        var runAllow = Btn(Loc.T("Запущені програми ▾"), () => { });
        // Choosing a program from the menu only fills the process box; Add still has to be
        // pressed.
        runAllow.Click += (_, _) => ShowRunningApps(runAllow, n => _allowProc.Text = n);
        var rowAllowFields = Row(_allowProc, _allowTitle);
        var rowAllowAdd = Row(Btn(Loc.T("Додати"), AddAllowed, 0), runAllow, detect);
        var rowAllowRemove = Row(Btn(Loc.T("Видалити"), () =>
        {
            // Removes the selected rule, if one is selected.
            if (_allowed.SelectedIndex >= 0) _allowed.Items.RemoveAt(_allowed.SelectedIndex);
        }));
        p.Controls.AddRange(new Control[] { allowHint, allowText, _allowed, rowAllowFields, rowAllowAdd, rowAllowRemove });
        _allowControls.AddRange(new Control[] { allowHint, allowText, _allowed, _allowProc, _allowTitle, runAllow, detect });
        // The buttons inside each row join the group as well, so Add, Remove and the others are
        // disabled along with the fields.
        _allowControls.AddRange(rowAllowAdd.Controls.Cast<Control>());
        _allowControls.AddRange(rowAllowRemove.Controls.Cast<Control>());

        var exclHint = Sub(Loc.T("Програми-винятки"));
        var exclText = Hint(Loc.T("У цих програмах скорочення не розкриваються (гарячі клавіші та швидкий вибір — залежно від галочки вище). Вкажіть назву процесу, наприклад KeePass або WindowsTerminal, або виберіть із запущених програм."));
        StyleList(_excluded);
        var running = Btn(Loc.T("Запущені програми ▾"), () => { });
        running.Click += (_, _) => ShowRunningApps(running, AddExcluded);
        var rowExclAdd = Row(_exclInput, Btn(Loc.T("Додати"), () => AddExcluded(_exclInput.Text)), running);
        var rowExclRemove = Row(Btn(Loc.T("Видалити"), RemoveExcluded));
        p.Controls.AddRange(new Control[] { exclHint, exclText, _excluded, rowExclAdd, rowExclRemove });
        _exclControls.AddRange(new Control[] { exclHint, exclText, _excluded, _exclInput, running });
        _exclControls.AddRange(rowExclAdd.Controls.Cast<Control>());
        _exclControls.AddRange(rowExclRemove.Controls.Cast<Control>());
        // Enter is an input key of this box, so it reaches KeyDown and not the form's
        // AcceptButton, which would otherwise run Save().
        _exclInput.PreviewKeyDown += (_, e) => e.IsInputKey |= e.KeyCode == Keys.Enter;
        // Enter adds the typed name and is marked handled, and SuppressKeyPress stops the key from
        // going any further.
        _exclInput.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            AddExcluded(_exclInput.Text);
            e.SuppressKeyPress = e.Handled = true;
        };
        // Sets the initial enabled state of the two blocks from the radios' current values.
        UpdateScope();
    }

    /// <summary>
    /// In allow-list mode only the allowed-program block is editable; otherwise only the exclusion
    /// block is.
    /// </summary>
    private void UpdateScope()
    {
        bool only = _scopeOnly.Checked;
        foreach (var c in _allowControls) c.Enabled = only;
        foreach (var c in _exclControls) c.Enabled = !only;
    }

    /// <summary>
    /// Normalizes the process name; an empty result adds nothing and leaves both fields as they
    /// are.
    /// </summary>
    private void AddAllowed()
    {
        var proc = KeyboardHook.NormalizeApp(_allowProc.Text);
        if (proc.Length == 0) return;
        var title = _allowTitle.Text.Trim();
        // A rule is added only when no existing rule has the same process and the same title
        // ignoring case. With "chrome" and an empty title already listed, adding "chrome" again
        // with an empty title changes nothing, but the fields are still cleared.
        if (!_allowed.Items.Cast<AppRule>().Any(r =>
                string.Equals(r.Process, proc, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.Title, title, StringComparison.OrdinalIgnoreCase)))
            _allowed.Items.Add(new AppRule { Process = proc, Title = title });
        _allowProc.Clear();
        _allowTitle.Clear();
    }

    /// <summary>
    /// Counts down 3 seconds with a UI-thread timer, showing 3, 2 and 1, then reads the foreground
    /// window. The button stays disabled meanwhile, so a second countdown cannot start.
    /// </summary>
    private void DetectWindow(Button button)
    {
        var caption = button.Text;
        int left = 3;
        button.Enabled = false;
        button.Text = Loc.F("Перемкніться на потрібне вікно… {0}", left);
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += (_, _) =>
        {
            // Ticks after 1 and 2 seconds only update the number; the third tick, when left
            // reaches 0, stops and disposes the timer and does the detection.
            if (--left > 0)
            {
                button.Text = Loc.F("Перемкніться на потрібне вікно… {0}", left);
                return;
            }
            timer.Stop();
            timer.Dispose();
            button.Text = caption;
            button.Enabled = true;
            var fg = Native.GetForegroundWindow();
            Native.GetWindowThreadProcessId(fg, out uint pid);
            // If the countdown ends with this dialog still in front, it would only find WelbeVio
            // itself; so nothing is filled in.
            if ((int)pid == Environment.ProcessId)
            {
                MessageBox.Show(this,
                    Loc.T("Не вдалося: потрібно за 3 секунди перемкнутися на інше вікно (наприклад, браузер із потрібним сайтом)."),
                    "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // If the process has exited or cannot be opened, the method returns without changing
            // either field.
            try { using var proc = Process.GetProcessById((int)pid); _allowProc.Text = proc.ProcessName; }
            catch { return; }
            var title = Native.WindowTitle(fg);
            // убираем суффикс браузера («… - Google Chrome»): сам по себе он
            // сопоставляется с любой вкладкой, а это почти наверняка ошибка
            title = System.Text.RegularExpressions.Regex.Replace(title,
                "\\s[-–—]\\s(Google Chrome|Microsoft.{0,3}Edge|Mozilla Firefox|Opera|Brave|Vivaldi).*$", "");
            // The cleaned title can still be empty, which gives a rule for every window of that
            // program.
            _allowTitle.Text = title;
            // Brings the options window back to the front after the user switched away.
            Activate();
        };
        timer.Start();
    }

    /// <summary>
    /// Normalizes the name and adds it unless it is already listed ignoring case; an empty result
    /// does nothing and keeps the input, and otherwise the input is cleared even for a duplicate.
    /// </summary>
    private void AddExcluded(string raw)
    {
        var name = KeyboardHook.NormalizeApp(raw);
        if (name.Length == 0) return;
        if (!_excluded.Items.Cast<string>().Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
            _excluded.Items.Add(name);
        _exclInput.Clear();
    }

    private void RemoveExcluded()
    {
        if (_excluded.SelectedIndex >= 0) _excluded.Items.RemoveAt(_excluded.SelectedIndex);
    }

    /// <summary>выпадающий список процессов, у которых есть окно; по выбору передаёт имя</summary>
    private void ShowRunningApps(Control anchor, Action<string> pick)
    {
        var menu = new ContextMenuStrip();
        Theme.StyleMenu(menu);
        try
        {
            // A case-insensitive sorted set collapses several instances of one program into a
            // single menu entry, in alphabetical order.
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pr in Process.GetProcesses())
            {
                try
                {
                    // Only processes with a main window and a non-empty title are listed, and this
                    // program itself is skipped.
                    if (pr.MainWindowHandle != IntPtr.Zero && pr.MainWindowTitle.Length > 0 && pr.Id != Environment.ProcessId)
                        names.Add(pr.ProcessName);
                }
                catch { /* нет доступа к процессу */ }
                finally { pr.Dispose(); }
            }
            foreach (var name in names)
                menu.Items.Add(name, null, (_, _) => pick(name));
        }
        catch { /* список процессов недоступен */ }
        // Disposed once closed, posted so that a clicked item's handler runs first.
        menu.Closed += (_, _) => menu.BeginInvoke(new Action(menu.Dispose));
        // Opens just below the button that was clicked.
        menu.Show(anchor, new Point(0, anchor.Height));
    }

    private static Label Sub(string text) => new()
    {
        Text = text, AutoSize = true, Font = new Font("Segoe UI Semibold", 9.5F),
        Margin = new Padding(0, 12, 0, 4),
    };

    /// <summary>
    /// Lays controls out in one non-wrapping left-to-right line that sizes itself to its contents.
    /// </summary>
    private static FlowLayoutPanel Row(params Control[] items)
    {
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 2) };
        p.Controls.AddRange(items);
        return p;
    }

    /// <summary>
    /// width sets only the minimum width, so the default of 0 lets the button size itself to its
    /// text.
    /// </summary>
    private static Button Btn(string text, Action click, int width = 0)
    {
        var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8, 2, 8, 2), MinimumSize = new Size(width, 30), Margin = new Padding(0, 2, 8, 2) };
        b.Click += (_, _) => click();
        return b;
    }

    private static Label Inline(string text) => new()
    {
        Text = text, AutoSize = true, Margin = new Padding(0, 7, 8, 0),
    };

    /// <summary>
    /// Order matters: all pages are built first, then values are loaded into controls that already
    /// sit on those pages, and the handlers that must not fire during loading are attached after
    /// the values.
    /// </summary>
    public OptionsForm(AppSettings settings, SnippetStore store)
    {
        _s = settings;
        _store = store;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Loc.T("Налаштування WelbeVio");
        // Client size and minimum size go through DpiScale.
        ClientSize = DpiScale.Size(780, 500);
        MinimumSize = DpiScale.Size(660, 440);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        // --- список слева ---
        _sections.DrawItem += DrawSection;
        Theme.FixScrollbar(_sections);

        _pages.Add((Loc.T("Загальне"), GeneralPage()));
        _pages.Add((Loc.T("Вставка і вікна"), InsertionPage()));
        _pages.Add((Loc.T("Гарячі клавіші"), HotkeyPage()));
        _pages.Add((Loc.T("Перевірка помилок"), GrammarPage()));
        _pages.Add((Loc.T("Скорочення"), AbbrPage()));
        _pages.Add((Loc.T("Дані"), DataPage()));
        _pages.Add((Loc.T("Синхронізація"), SyncPage()));
        // Names are added in the order of _pages, which ShowPage relies on to map the list index
        // to a page.
        foreach (var pg in _pages) _sections.Items.Add(pg.Name);
        var list = new Panel { Dock = DockStyle.Left, Width = DpiScale.Px(210), Padding = new Padding(0, 8, 0, 8) };
        list.Controls.Add(_sections);

        var topSep = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border };
        // WinForms docks controls from the last one added back to the first: the left list takes
        // the full height, the button bar and top line take the right side, and the Fill host,
        // added first, gets what remains.
        Controls.Add(_host);
        Controls.Add(topSep);
        Controls.Add(ButtonBar());
        Controls.Add(list);

        // The autostart box shows the state reported by AutostartHelper, not a value from the
        // settings.
        _autostart.Checked = AutostartHelper.IsEnabled();
        _showFull.Checked = settings.ShowFullText;
        _remember.Checked = settings.RememberLastSnippet;
        _clipHistory.Checked = settings.ClipboardHistory;
        _expand.Checked = settings.ExpansionEnabled;
        _physical.Checked = settings.MatchPhysicalKeys;
        _suggest.Checked = settings.SuggestWhileTyping;
        // Clamped to the box's range, since assigning a NumericUpDown value outside
        // Minimum..Maximum throws.
        _suggestMin.Value = Math.Clamp(settings.SuggestMinChars, 2, 10);
        _suggestNew.Checked = settings.SuggestNewSnippets;
        _suggestAfter.Value = Math.Clamp(settings.SuggestNewAfter, 2, 20);
        _themeId = settings.ThemeId;
        _sortUsage.Checked = settings.SortByUsage;
        _autoHide.Checked = settings.AutoHidePicker;
        // An unknown stored value leaves none of the three radios checked; Save then falls back to
        // "Center", just as the menu falls back to "Cursor" and attachments to "Drag".
        _center.Checked = settings.PickerPlacement == "Center";
        _caret.Checked = settings.PickerPlacement == "Caret";
        _previous.Checked = settings.PickerPlacement == "Previous";
        _menuCursor.Checked = settings.MenuPlacement == "Cursor";
        _menuCaret.Checked = settings.MenuPlacement == "Caret";
        _menuCenter.Checked = settings.MenuPlacement == "Center";
        _showCount.Checked = settings.ShowUseCount;
        _attachDrag.Checked = settings.AttachFilesMode == "Drag";
        _attachPaste.Checked = settings.AttachFilesMode == "Paste";
        _attachBoth.Checked = settings.AttachFilesMode == "Both";
        _trashDays.Value = Math.Clamp(settings.TrashKeepDays, 0, 3650);
        _scopeAll.Checked = !settings.OnlyInAllowedApps;
        _scopeOnly.Checked = settings.OnlyInAllowedApps;
        _scopeHotkeys.Checked = settings.ScopeAppliesToHotkeys;
        _language.Items.AddRange(new object[] { "Українська", "Русский", "English" });
        // Index 0 is Ukrainian, 1 Russian and 2 English; Save maps the index back to "uk", "ru" or
        // "en" in the same order.
        _language.SelectedIndex = Loc.IsRussian ? 1 : Loc.IsEnglish ? 2 : 0;
        _checkUpdates.Checked = settings.CheckUpdates;
        _autoBackup.Checked = settings.AutoBackupEnabled;
        _bkDays.Value = Math.Clamp(settings.AutoBackupEveryDays, 1, 365);
        _bkKeep.Value = Math.Clamp(settings.AutoBackupKeep, 1, 100);
        // A blank stored folder is shown as the default path, and Save turns the default path back
        // into "".
        _bkFolder.Text = settings.AutoBackupFolder.Trim().Length == 0 ? AutoBackup.DefaultDir : settings.AutoBackupFolder;
        UpdateBackupInfo();
        _hotkey.SetHotkey(settings.Hotkey);
        _lastKey.SetHotkey(settings.LastInsertionHotkey);
        _grammarKey.SetHotkey(settings.GrammarHotkey);
        _grammarLang.Items.AddRange(new object[] { Loc.T("Автовизначення мови"), "Українська", "Русский", "English" });
        // A stored language code not found in GrammarLangs selects index 0, automatic detection.
        var gi = Array.IndexOf(GrammarLangs, settings.GrammarLanguage);
        _grammarLang.SelectedIndex = gi < 0 ? 0 : gi;
        // Any engine value other than "AI" selects LanguageTool.
        _engLt.Checked = settings.GrammarEngine != "AI";
        _engAi.Checked = settings.GrammarEngine == "AI";
        // Names and keys come from GrammarAi.Providers in array order, so a list index also
        // indexes that array.
        foreach (var (_, name, _, _) in GrammarAi.Providers) _aiProvider.Items.Add(name);
        foreach (var (id, _, _, _) in GrammarAi.Providers) _aiKeys[id] = GrammarAi.GetKey(settings, id);
        // If the stored provider id is not found, FindIndex gives -1 and Math.Max picks the first
        // provider.
        _aiProvider.SelectedIndex = Math.Max(0, Array.FindIndex(GrammarAi.Providers, pr => pr.Id == settings.GrammarAiProvider));
        _aiModel.Text = settings.GrammarAiModel;
        // Attached only after the stored provider and model are set, so loading does not blank the
        // saved model.
        _aiProvider.SelectedIndexChanged += (_, _) =>
        {
            _aiModel.Text = ""; // модель у сервисов разная: подсказка подставит свою
            ShowAiProvider();
        };
        // First call: _aiShown is still empty, so nothing is saved, and the selected provider's
        // key is loaded into the box.
        ShowAiProvider();

        foreach (var r in settings.AllowedApps) _allowed.Items.Add(r);
        foreach (var app in settings.ExcludedApps) _excluded.Items.Add(app);
        // Setting the index to 0 fires the handler and shows the first page.
        _sections.SelectedIndexChanged += (_, _) => ShowPage(_sections.SelectedIndex);
        _sections.SelectedIndex = 0;
        // StartPage is applied on Load, so it can still be set after construction; 0 is already
        // showing, and -1 means the name was not found.
        Load += (_, _) =>
        {
            var i = _pages.FindIndex(pg => pg.Name == StartPage);
            if (i > 0) _sections.SelectedIndex = i;
        };

        Theme.ApplyTo(this);
        Theme.ApplyTitleBar(this);
        Theme.SetDefaultButton(this);
    }

    /// <summary>
    /// With right-to-left flow, Cancel, added first, ends up rightmost and OK to its left. OK has
    /// no DialogResult of its own, so the form closes only when Save sets one.
    /// </summary>
    private Control ButtonBar()
    {
        var ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new Size(90, 30), Margin = new Padding(8, 0, 0, 0) };
        ok.Click += (_, _) => Save();
        var cancel = new Button { Text = Loc.T("Скасувати"), AutoSize = true, MinimumSize = new Size(90, 30), Margin = new Padding(8, 0, 0, 0), DialogResult = DialogResult.Cancel };
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
            AutoSize = true, Padding = new Padding(12, 10, 12, 10),
        };
        bar.Controls.Add(cancel);
        bar.Controls.Add(ok);
        // The default and cancel buttons are the ones used for Enter and Esc anywhere in the form.
        AcceptButton = ok;
        CancelButton = cancel;
        return bar;
    }

    /// <summary>
    /// Each failed check shows a message and returns before anything is written, so the form stays
    /// open and _s is left untouched.
    /// </summary>
    private void Save()
    {
        // The picker hotkey is the only one that must be set; the other two may stay empty.
        if (_hotkey.Hotkey.Length == 0)
        {
            MessageBox.Show(this, Loc.T("Задайте гарячу клавішу вікна вибору: клацніть у поле й натисніть комбінацію."),
                "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_lastKey.Hotkey.Length > 0 && HotkeySpec.SameCombo(_lastKey.Hotkey, _hotkey.Hotkey))
        {
            MessageBox.Show(this, Loc.T("Гарячі клавіші вікна вибору та вставки останнього рядка мають бути різними."),
                "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The error-check hotkey, when set, must differ from both the picker hotkey and the
        // "insert last" hotkey.
        if (_grammarKey.Hotkey.Length > 0
            && (HotkeySpec.SameCombo(_grammarKey.Hotkey, _hotkey.Hotkey) || HotkeySpec.SameCombo(_grammarKey.Hotkey, _lastKey.Hotkey)))
        {
            MessageBox.Show(this, Loc.T("Гаряча клавіша перевірки помилок має відрізнятися від інших гарячих клавіш."),
                "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The box holds the current provider's key, so it is stored in _aiKeys before being
        // checked.
        _aiKeys[SelectedProvider] = _aiKey.Text.Trim();
        // A key is required only when the AI engine is chosen.
        if (_engAi.Checked && _aiKeys[SelectedProvider].Length == 0)
        {
            MessageBox.Show(this, Loc.T("Для перевірки через ШІ впишіть ключ API у розділі «Перевірка помилок» або виберіть LanguageTool."),
                "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _s.GrammarLanguage = GrammarLangs[Math.Max(0, _grammarLang.SelectedIndex)];
        _s.GrammarEngine = _engAi.Checked ? "AI" : "LanguageTool";
        _s.GrammarAiProvider = SelectedProvider;
        _s.GrammarAiModel = _aiModel.Text.Trim();
        // Only keys that differ from the stored ones are written, including keys of other
        // providers edited earlier by switching the selection.
        foreach (var (id, key) in _aiKeys)
            if (key != GrammarAi.GetKey(_s, id)) GrammarAi.SetKey(_s, id, key);

        _s.Language = _language.SelectedIndex == 1 ? "ru" : _language.SelectedIndex == 2 ? "en" : "uk";
        _s.ShowFullText = _showFull.Checked;
        _s.RememberLastSnippet = _remember.Checked;
        _s.ClipboardHistory = _clipHistory.Checked;
        // Turning history off also clears the history that has already been kept.
        if (!_clipHistory.Checked) ClipboardHistory.Clear();
        _s.AutoHidePicker = _autoHide.Checked;
        _s.PickerPlacement = _caret.Checked ? "Caret" : _previous.Checked ? "Previous" : "Center";
        _s.ThemeId = _themeId;
        _s.ExpansionEnabled = _expand.Checked;
        _s.MatchPhysicalKeys = _physical.Checked;
        _s.SortByUsage = _sortUsage.Checked;
        _s.SuggestWhileTyping = _suggest.Checked;
        _s.SuggestMinChars = (int)_suggestMin.Value;
        _s.SuggestNewSnippets = _suggestNew.Checked;
        _s.SuggestNewAfter = (int)_suggestAfter.Value;
        if (_clearIgnored) _s.IgnoredPhrases.Clear();
        _s.ShowUseCount = _showCount.Checked;
        _s.MenuPlacement = _menuCaret.Checked ? "Caret" : _menuCenter.Checked ? "Center" : "Cursor";
        _s.AttachFilesMode = _attachPaste.Checked ? "Paste" : _attachBoth.Checked ? "Both" : "Drag";
        _s.TrashKeepDays = (int)_trashDays.Value;
        // Both app lists are copied from the list boxes into new List objects.
        _s.ExcludedApps = _excluded.Items.Cast<string>().ToList();
        _s.OnlyInAllowedApps = _scopeOnly.Checked;
        _s.ScopeAppliesToHotkeys = _scopeHotkeys.Checked;
        _s.AllowedApps = _allowed.Items.Cast<AppRule>().ToList();
        _s.CheckUpdates = _checkUpdates.Checked;
        _s.AutoBackupEnabled = _autoBackup.Checked;
        _s.AutoBackupEveryDays = (int)_bkDays.Value;
        _s.AutoBackupKeep = (int)_bkKeep.Value;
        // The default folder is stored as "" (compared ignoring case), which the constructor turns
        // back into the default path.
        _s.AutoBackupFolder = string.Equals(_bkFolder.Text, AutoBackup.DefaultDir, StringComparison.OrdinalIgnoreCase) ? "" : _bkFolder.Text;
        // OK closes the form only through this line.
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Saves the box under the provider shown until now, then loads the newly selected provider's
    /// key and shows its default model as the placeholder. Switching from provider A to provider B
    /// stores the typed text under A and shows B's stored key, or an empty box.
    /// </summary>
    private void ShowAiProvider()
    {
        if (_aiShown.Length > 0) _aiKeys[_aiShown] = _aiKey.Text.Trim();
        _aiShown = SelectedProvider;
        _aiKey.Text = _aiKeys.TryGetValue(_aiShown, out var k) ? k : "";
        _aiModel.PlaceholderText = GrammarAi.DefaultModel(_aiShown);
    }

    // --- вкладка «Перевірка помилок» ---

    private static Label GrammarHint(string text) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(GrammarWidth, 0),
        ForeColor = Theme.Dim, Margin = new Padding(0, 2, 0, 6),
    };

    private static Label Caption(string text) => new()
    {
        Text = text, AutoSize = true, Margin = new Padding(0, 10, 0, 2),
    };

    /// <summary>поле, заключённое в карточку: плоским textbox'ам дорисовываем рамку</summary>
    private static CardPanel FieldCard(TextBox box, int width)
    {
        var card = Fields.Wrap(box, true);
        card.Dock = DockStyle.None;
        card.Size = new Size(width, 36);
        card.Margin = new Padding(0, 2, 8, 2);
        return card;
    }

    /// <summary>
    /// Opens a link with the shell; any failure is ignored.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { /* браузер недоступен */ }
    }

    /// <summary>
    /// Hotkey, language, engine choice, then the AI provider, key and model with a live key test.
    /// </summary>
    private Control GrammarPage()
    {
        var p = NewPage();
        p.Controls.Add(Heading(Loc.T("Перевірка помилок")));
        p.Controls.Add(GrammarHint(Loc.T("Напишіть повідомлення в чаті й натисніть гарячу клавішу: програма перевірить текст у полі (або лише виділений фрагмент), покаже помилки з варіантами виправлення й вставить виправлений текст на місце.")));
        p.Controls.Add(GrammarHint(Loc.T("Текст шаблона можна перевірити в редакторі кнопкою «✓ Перевірити помилки» біля «Зберегти».")));
        p.Controls.Add(Caption(Loc.T("Гаряча клавіша перевірки")));
        var off = new Button { Text = Loc.T("Вимкнути"), AutoSize = true, Padding = new Padding(8, 2, 8, 2), MinimumSize = new Size(0, 28), Margin = new Padding(8, 0, 0, 0) };
        off.Click += (_, _) => _grammarKey.SetHotkey("");
        p.Controls.Add(Row(_grammarKey, off));
        p.Controls.Add(Caption(Loc.T("Мова тексту")));
        p.Controls.Add(_grammarLang);
        p.Controls.Add(GrammarHint(Loc.T("Автоматично: українська, російська чи англійська визначається за літерами в тексті.")));

        p.Controls.Add(Sub(Loc.T("Чим перевіряти")));
        p.Controls.Add(RadioGroup(_engLt, _engAi));
        var ltLink = new LinkLabel { Text = "languagetool.org", AutoSize = true, Margin = new Padding(0, 0, 0, 0) };
        ltLink.LinkColor = ltLink.ActiveLinkColor = ltLink.VisitedLinkColor = Theme.Accent;
        ltLink.LinkClicked += (_, _) => OpenUrl("https://languagetool.org");
        var ltRow = Row(GrammarHint(Loc.T("Безкоштовну перевірку надає LanguageTool:")), ltLink);
        // The first control in the row is the hint label; its margin is narrowed so the link sits
        // right next to it.
        ltRow.Controls[0].Margin = new Padding(0, 0, 4, 0);
        ltRow.Margin = new Padding(0, 0, 0, 4);
        p.Controls.Add(ltRow);
        p.Controls.Add(GrammarHint(Loc.T("ШІ помічає ще й невдалі слова, кальки та стиль. Gemini має безкоштовний ліміт; Claude і ChatGPT беруть оплату за кожну перевірку (зазвичай менше цента за повідомлення).")));

        p.Controls.Add(Sub(Loc.T("ШІ")));
        p.Controls.Add(Caption(Loc.T("Сервіс")));
        p.Controls.Add(_aiProvider);
        p.Controls.Add(Caption(Loc.T("Ключ API")));
        // The key page is looked up from the provider selected at the moment of the click.
        var keyLink = Btn(Loc.T("Де взяти ключ"), () => OpenUrl(GrammarAi.Providers[Math.Max(0, _aiProvider.SelectedIndex)].KeyUrl));
        p.Controls.Add(Row(FieldCard(_aiKey, 260), keyLink));
        p.Controls.Add(Caption(Loc.T("Модель (необов'язково)")));
        // Declared first and assigned afterwards so the async handler can refer to its own button.
        Button? test = null;
        test = Btn(Loc.T("Перевірити ключ"), async () =>
        {
            test!.Enabled = false;
            try
            {
                // An empty model box falls back to the provider's default model.
                var m = _aiModel.Text.Trim().Length > 0 ? _aiModel.Text.Trim() : GrammarAi.DefaultModel(SelectedProvider);
                // Tests the key currently in the box, not the stored one, by sending a fixed
                // sample sentence; the number of issues found is shown, and any exception's
                // message is shown as a warning.
                var r = await GrammarAi.CheckAsync("Привіт, як в тебе справі?", SelectedProvider, _aiKey.Text.Trim(), m);
                MessageBox.Show(this, Loc.F("Ключ працює. Знайдено помилок у тестовому реченні: {0}", r.Issues.Count),
                    "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Loc.T("Не вдалося перевірити: ") + ex.Message, "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { test!.Enabled = true; }
        });
        p.Controls.Add(Row(FieldCard(_aiModel, 260), test));
        p.Controls.Add(GrammarHint(Loc.T("Ключ зберігається на цьому комп'ютері в зашифрованому вигляді. Текст для перевірки надсилається у вибраний сервіс — не перевіряйте так паролі чи інші секретні дані.")));
        return p;
    }
}
