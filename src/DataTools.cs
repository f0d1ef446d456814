/*
 * Runs the import, export, backup and restore commands through file dialogs and message boxes, and
 * makes scheduled ZIP copies of the data. DataTools picks a route from the chosen file's extension
 * and hands the parsing and packing to SnippetTransfer and BackupPackage. Both restore paths call
 * AutoBackup.Run to save the current data before they clear the store's lists and refill them.
 * AutoBackup names its files by prefix and time, and it records the schedule and prunes old files
 * only for the "auto" prefix. CardPanel draws the rounded, focus-aware frame, and PickField builds
 * a themed drop-down on top of it.
 */
using System.Text.Json;
using System.Windows.Forms;

namespace WelbeVio;

/// <summary>
/// Імпорт і експорт шаблонів у зовнішніх форматах: JSON, CSV, TSV, зі словника macOS (.plist),
/// з .ini і SQLite-баз інших програм.
/// </summary>
public static class DataTools
{
    /// <summary>
    /// Caption for the plain success and error boxes. The INI and merge summaries pass their own
    /// titles.
    /// </summary>
    private const string Title = "WelbeVio";

    /// <summary>Імпорт шаблонів з вибраного файлу. Повертає <c>true</c>, якщо щось додано.</summary>
    public static bool Import(IWin32Window owner, SnippetStore store)
    {
        // The filter only narrows what the dialog lists. The code below chooses the route from the
        // picked file's extension, not from the filter index.
        using var dlg = new OpenFileDialog
        {
            Title = Loc.T("Імпорт шаблонів"),
            Filter = Loc.T("Усі підтримувані|*.json;*.csv;*.tsv;*.txt;*.plist;*.ini;*.zip;*.db|WelbeVio (JSON)|*.json|WelbeVio з файлами або резервна копія (ZIP)|*.zip|Таблиця (CSV, TSV)|*.csv;*.tsv;*.txt|Список замін тексту (.plist)|*.plist|Файл шаблонів INI (.ini)|*.ini|База шаблонів SQLite (.db)|*.db"),
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return false;

        try
        {
            // INI files skip Merge and report their own counts. This branch returns true on
            // success even when nothing was added.
            if (Path.GetExtension(dlg.FileName).Equals(".ini", StringComparison.OrdinalIgnoreCase))
            {
                var res = SnippetTransfer.ImportIni(store, dlg.FileName);
                MessageBox.Show(owner,
                    Loc.F("Додано шаблонів: {0}\nСтворено гарячих клавіш: {1}\nПропущено (порожні або дублікати): {2}\n\n", res.Snippets, res.Hotkeys, res.Skipped)
                    + Loc.T("Гарячі клавіші з миші працюватимуть, коли закриті вікна налаштувань. Їх видно у «⌨ Гарячі клавіші»."),
                    Loc.T("Імпорт з файлу INI завершено"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }

            // tmp stays null for every non-ZIP file, so the finally block below deletes nothing
            // for them.
            string? tmp = null;
            int filesAdded = 0;
            SnippetTransfer.ImportResult result;
            try
            {
                if (Path.GetExtension(dlg.FileName).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // The ZIP is unpacked into a fresh temp folder, and its snippets and hotkeys
                    // are read from there. The discarded first element is not used by an import.
                    tmp = BackupPackage.NewTempDir();
                    BackupPackage.ExtractTo(dlg.FileName, tmp);
                    var (_, backupSnippets, backupHotkeys) = BackupPackage.ReadData(tmp);
                    // The callback copies attachments for an incoming item from the extracted
                    // folder onto its local item. It skips files that are missing. A failed copy
                    // is logged and not counted, and the import goes on. tmp! is needed because
                    // the lambda captures the nullable variable that was set just above.
                    result = SnippetTransfer.Merge(store, backupSnippets, backupHotkeys, (incoming, local) =>
                    {
                        foreach (var stored in incoming.Attachments)
                        {
                            var src = BackupPackage.FilesPath(tmp!, incoming, stored);
                            if (!File.Exists(src)) continue;
                            try { Attachments.Add(local, src); filesAdded++; }
                            catch (Exception ex) { Log.Write("Не вдалося додати файл: " + ex.Message); }
                        }
                    });
                }
                else
                {
                    // Snippets and hotkeys are read from the same file in two calls. The null
                    // callback means no attachment files are copied.
                    var read = SnippetTransfer.Read(dlg.FileName);
                    var hotkeys = SnippetTransfer.ReadHotkeys(dlg.FileName);
                    result = SnippetTransfer.Merge(store, read, hotkeys, null);
                }
            }
            finally { if (tmp != null) BackupPackage.DeleteQuietly(tmp); }

            string msg = Loc.F("Додано шаблонів: {0}\nПереміщено в іншу папку: {1}\nПропущено (порожні або дублікати): {2}",
                result.Added, result.Moved, result.Skipped);
            if (result.Reordered > 0) msg += Loc.F("\nОновлено порядок шаблонів: {0}", result.Reordered);
            if (result.Hotkeys > 0) msg += Loc.F("\nДодано гарячих клавіш: {0}", result.Hotkeys);
            if (filesAdded > 0) msg += Loc.F("\nДодано прикріплених файлів: {0}", filesAdded);
            if (result.AbbreviationsCleared > 0) msg += Loc.F("\nСкорочень прибрано через конфлікт: {0}", result.AbbreviationsCleared);
            MessageBox.Show(owner, msg,
                Loc.T("Імпорт завершено"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Only added, moved, reordered or hotkey counts make the result true. For example, a
            // file made only of duplicates shows its summary and still returns false. Attached
            // files or cleared abbreviations on their own do not count either.
            return result.Added > 0 || result.Moved > 0 || result.Reordered > 0 || result.Hotkeys > 0;
        }
        catch (Exception ex)
        {
            // By this point the inner finally has already removed any temp folder, whichever step
            // failed.
            MessageBox.Show(owner, Loc.T("Не вдалося імпортувати файл:\n") + ex.Message,
                Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>Експорт шаблонів у обраний файл (JSON або CSV).</summary>
    public static void Export(IWin32Window owner, SnippetStore store)
    {
        // With AddExtension and DefaultExt, a name typed without an extension is saved as .json.
        using var dlg = new SaveFileDialog
        {
            Title = Loc.T("Експорт шаблонів"),
            Filter = Loc.T("WelbeVio (JSON, зберігає форматування)|*.json|Таблиця (CSV, лише текст)|*.csv|WelbeVio з прикріпленими файлами (ZIP)|*.zip"),
            FileName = "WelbeVio-export",
            AddExtension = true,
            DefaultExt = "json",
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;
        try
        {
            var ext = Path.GetExtension(dlg.FileName);
            // Any extension other than .zip or .csv goes to the JSON writer with csv set to false.
            bool csv = ext.Equals(".csv", StringComparison.OrdinalIgnoreCase);
            if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                BackupPackage.CreateExport(dlg.FileName, store.Data.Snippets, store.Data.Settings.SnippetHotkeys);
            else
                SnippetTransfer.Write(dlg.FileName, store.Data.Snippets, csv, store.Data.Settings.SnippetHotkeys);
            // The count is the whole store, whatever format was chosen.
            MessageBox.Show(owner, Loc.F("Експортовано шаблонів: {0}", store.Data.Snippets.Count),
                Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, Loc.T("Не вдалося зберегти файл:\n") + ex.Message,
                Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Зберегти повну копію даних: ZIP із файлами й налаштуваннями чи просто JSON.</summary>
    public static void SaveBackupAs(IWin32Window owner, SnippetStore store)
    {
        // The suggested name carries today's date, so copies made on different days do not
        // collide.
        using var dlg = new SaveFileDialog
        {
            Title = Loc.T("Резервна копія"),
            Filter = Loc.T("Повна копія з файлами, налаштуваннями й клавішами (ZIP)|*.zip|Лише дані (JSON, без файлів)|*.json"),
            FileName = $"WelbeVio-backup-{DateTime.Now:yyyy-MM-dd}",
            AddExtension = true,
            DefaultExt = "zip",
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;
        try
        {
            // Only .json gives the plain serialized store data. Any other extension builds the
            // full ZIP.
            if (Path.GetExtension(dlg.FileName).Equals(".json", StringComparison.OrdinalIgnoreCase))
                File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(store.Data, SnippetStore.JsonOptions));
            else
                BackupPackage.CreateBackup(dlg.FileName, store.Data);
            MessageBox.Show(owner, Loc.T("Копію збережено."),
                Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, Loc.T("Не вдалося зберегти копію:\n") + ex.Message,
                Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Відновити дані з резервної копії: ZIP (повністю — з файлами й налаштуваннями) або старий JSON (лише шаблони).</summary>
    public static bool Restore(IWin32Window owner, SnippetStore store, out bool settingsRestored)
    {
        // The out flag stays false on every path except a ZIP restore that reached the settings
        // copy.
        settingsRestored = false;
        using var dlg = new OpenFileDialog
        {
            Title = Loc.T("Відновити з резервної копії"),
            Filter = Loc.T("Резервна копія WelbeVio (ZIP або JSON)|*.zip;*.json"),
            InitialDirectory = Directory.Exists(AutoBackup.FolderOf(store.Data.Settings))
                ? AutoBackup.FolderOf(store.Data.Settings) : "",
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return false;

        bool zip = Path.GetExtension(dlg.FileName).Equals(".zip", StringComparison.OrdinalIgnoreCase);
        return zip ? RestoreZip(owner, store, dlg.FileName, out settingsRestored)
                   : RestoreJson(owner, store, dlg.FileName);
    }

    private static bool RestoreZip(IWin32Window owner, SnippetStore store, string path, out bool settingsRestored)
    {
        settingsRestored = false;
        // The temp folder is made up front, and the outer finally removes it on every return path,
        // including the early ones.
        string tmp = BackupPackage.NewTempDir();
        try
        {
            StoreData? loaded;
            try
            {
                BackupPackage.ExtractTo(path, tmp);
                // Full is null when the package carries no settings. That case is turned away
                // below and sent to Import.
                loaded = BackupPackage.ReadData(tmp).Full;
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, Loc.T("Не вдалося прочитати копію:\n") + ex.Message,
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            if (loaded == null)
            {
                MessageBox.Show(owner, Loc.T("Це не повна резервна копія (немає налаштувань). Скористайтеся кнопкою «Імпорт…»."),
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // Nothing in the store has changed until the user answers Yes.
            if (MessageBox.Show(owner,
                    Loc.F("Усі поточні шаблони ({0}), прикріплені файли, налаштування та гарячі клавіші буде замінено даними з копії (шаблонів: {1}).\n",
                        store.Data.Snippets.Count, loaded.Snippets.Count)
                    + Loc.T("Перед заміною програма збереже копію поточних даних.\n\nПродовжити?"),
                    Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return false;

            // The current data is copied first, under the "before-restore" prefix, so the user can
            // undo the restore. Prune only matches the "auto" prefix, so these copies are never
            // rotated away. Without that copy nothing is replaced.
            if (AutoBackup.Run(store, null, null, "before-restore") == null)
            {
                MessageBox.Show(owner, Loc.T("Не вдалося створити копію. Подробиці — у журналі."),
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // The lists are emptied and refilled in place, so the same list objects in store.Data
            // now hold the loaded items.
            store.Data.Snippets.Clear(); store.Data.Snippets.AddRange(loaded.Snippets);
            store.Data.Folders.Clear(); store.Data.Folders.AddRange(loaded.Folders);
            store.Data.Trash.Clear(); store.Data.Trash.AddRange(loaded.Trash);
            // The copy's backup folder and last-run time are not applied, so this machine keeps
            // its own backup target and schedule.
            CopySettings(loaded.Settings, store.Data.Settings, nameof(AppSettings.AutoBackupFolder), nameof(AppSettings.LastAutoBackup));
            // The flag is set before the files are replaced, so the caller sees the settings as
            // changed even if ReplaceFiles throws.
            settingsRestored = true;
            // Attachment files come from the extracted temp folder, so this must run before the
            // finally deletes it.
            BackupPackage.ReplaceFiles(tmp);
            // A failed save is only reported. The method still returns true because the in-memory
            // data has already been replaced.
            try { store.Save(); }
            catch (Exception ex)
            {
                MessageBox.Show(owner, Loc.T("Не вдалося зберегти файл:\n") + ex.Message,
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return true;
        }
        finally { BackupPackage.DeleteQuietly(tmp); }
    }

    private static bool RestoreJson(IWin32Window owner, SnippetStore store, string path)
    {
        StoreData? loaded;
        // The whole file is read into memory and deserialized. Any read or parse error shows a
        // message and changes nothing.
        try { loaded = JsonSerializer.Deserialize<StoreData>(File.ReadAllText(path), SnippetStore.JsonOptions); }
        catch (Exception ex)
        {
            MessageBox.Show(owner, Loc.T("Не вдалося прочитати копію:\n") + ex.Message,
                Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // A missing root object or a file with zero snippets is rejected before the confirmation
        // prompt.
        if (loaded == null || loaded.Snippets.Count == 0)
        {
            MessageBox.Show(owner, Loc.T("У цьому файлі немає шаблонів."),
                Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        if (MessageBox.Show(owner,
                Loc.F("Усі поточні шаблони ({0}) буде замінено шаблонами з копії ({1}).\n",
                    store.Data.Snippets.Count, loaded.Snippets.Count)
                + Loc.T("Налаштування й гарячі клавіші не змінюються. Перед заміною програма збереже копію поточних даних.\n\nПродовжити?"),
                Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return false;

        // The JSON path replaces only snippets and folders. Trash, settings and attachment files
        // stay as they are, as the confirmation text says. Without the safety copy nothing is
        // replaced.
        if (AutoBackup.Run(store, null, null, "before-restore") == null)
        {
            MessageBox.Show(owner, Loc.T("Не вдалося створити копію. Подробиці — у журналі."),
                Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        store.Data.Snippets.Clear(); store.Data.Snippets.AddRange(loaded.Snippets);
        store.Data.Folders.Clear(); store.Data.Folders.AddRange(loaded.Folders);
        try { store.Save(); }
        catch (Exception ex)
        {
            MessageBox.Show(owner, Loc.T("Не вдалося зберегти файл:\n") + ex.Message,
                Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Returns true even when the save failed, because the snippets and folders were already
        // replaced in memory.
        return true;
    }

    private static void CopySettings(AppSettings from, AppSettings to, params string[] skip)
    {
        // Copies, by reflection, each public property of AppSettings that has both a getter and a
        // setter and whose name is not in skip. The value is assigned straight from the source
        // object.
        foreach (var prop in typeof(AppSettings).GetProperties())
        {
            if (!prop.CanRead || !prop.CanWrite || skip.Contains(prop.Name)) continue;
            prop.SetValue(to, prop.GetValue(from));
        }
    }
}

/// <summary>
/// Автоматичні резервні копії повних даних: окрема тека (зручно покласти на хмарний диск), розклад і
/// ротація. Файли — такі самі ZIP-копії, що й ті, які створюються кнопкою «Резервна копія».
/// </summary>
public static class AutoBackup
{
    /// <summary>Тека за замовчуванням: поруч із даними WelbeVio.</summary>
    public static string DefaultDir => Path.Combine(SnippetStore.LocalDir, "Backups");

    /// <summary>Куди зберігати копії з поточних налаштувань.</summary>
    public static string FolderOf(AppSettings s) =>
        string.IsNullOrWhiteSpace(s.AutoBackupFolder) ? DefaultDir : s.AutoBackupFolder;

    /// <summary>Чи пора робити копію за розкладом.</summary>
    public static bool IsDue(AppSettings s)
    {
        // With automatic copies turned off, nothing is ever due, whatever the dates are.
        if (!s.AutoBackupEnabled) return false;
        // If no copy was ever made, one is due at once.
        if (s.LastAutoBackup is not { } last) return true;
        // An interval below 1 counts as one day. For example, with a last copy two days ago and an
        // interval of 3, 2 >= 3 is false, so no copy is due.
        return DateTime.Now - last >= TimeSpan.FromDays(Math.Max(1, s.AutoBackupEveryDays));
    }

    /// <summary>Зробити копію, якщо пора (безшумно; збої лише в журнал).</summary>
    public static void RunIfDue(SnippetStore store)
    {
        // A failure here is only logged, so a scheduled check never shows a message to the user.
        try { if (IsDue(store.Data.Settings)) Run(store); }
        catch (Exception ex) { Log.Write("Автокопія не вдалася: " + ex.Message); }
    }

    /// <summary>Зробити копію негайно. <paramref name="keep"/> — скільки копій зберегти.</summary>
    public static string? Run(SnippetStore store, string? folder = null, int? keep = null, string prefix = "auto")
    {
        var s = store.Data.Settings;
        try
        {
            // A null or blank folder falls back to the folder in the settings.
            folder = string.IsNullOrWhiteSpace(folder) ? FolderOf(s) : folder;
            Directory.CreateDirectory(folder);
            // The time stamp goes down to the second and uses local time.
            string path = Path.Combine(folder, $"WelbeVio-{prefix}-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip");
            // Only "auto" copies move the schedule forward, so "before-restore" copies never delay
            // the next automatic one.
            if (prefix == "auto") s.LastAutoBackup = DateTime.Now;
            BackupPackage.CreateBackup(path, store.Data);
            if (prefix == "auto")
            {
                // An explicit keep argument overrides the setting. Other prefixes are never pruned
                // or saved here.
                Prune(folder, keep ?? s.AutoBackupKeep);
                // Saving persists the new LastAutoBackup. A failure to save is ignored, and the
                // copy's path is still returned.
                try { store.Save(); } catch { }
            }
            return path;
        }
        catch (Exception ex)
        {
            Log.Write("Не вдалося створити резервну копію: " + ex.Message);
            // Callers get null on any failure. RestoreZip and RestoreJson then stop before they
            // replace anything.
            return null;
        }
    }

    /// <summary>Прибрати найстаріші автокопії, залишивши рівно <paramref name="keep"/> новіших.</summary>
    private static void Prune(string folder, int keep)
    {
        // At least one copy is always kept, even if the setting is 0 or negative.
        keep = Math.Max(1, keep);
        try
        {
            // Matching .zip and .json files under both name patterns are sorted newest first by
            // last write time, and the first keep of them are skipped. For example, with keep = 3
            // and 5 files, the 2 oldest are deleted.
            var old = new DirectoryInfo(folder)
                .GetFiles("WelbeVio-auto-*").Concat(new DirectoryInfo(folder).GetFiles("QuickTextSnip-auto-*"))
                .Where(f => f.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)
                         || f.Extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Skip(keep);
            foreach (var f in old)
            {
                // A file that cannot be deleted is left in place, and the remaining files are
                // still tried.
                try { f.Delete(); } catch { }
            }
        }
        catch { }
    }
}

/// <summary>Панель-картка зі скругленими кутами, повітрям і рамкою: спільний вигляд усіх блоків вікон.</summary>
public class CardPanel : Panel
{
    public CardPanel()
    {
        // ResizeRedraw repaints the whole card on resize, so the rounded outline follows the new
        // size.
        DoubleBuffered = true;
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
        // The transparent back color lets the parent show through outside the rounded path.
        BackColor = Color.Transparent;
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        if (e.Control == null) return;
        // Live focus cue: the border lights up while editing inside.
        e.Control.GotFocus += (_, _) => Invalidate();
        e.Control.LostFocus += (_, _) => Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Width - 1 and Height - 1 keep the one-pixel stroke inside the client area. The corner
        // radius is 8.
        using var path = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), 8);
        using (var b = new SolidBrush(Theme.Card)) g.FillPath(b, path);
        // ContainsFocus is true when the card or any control inside it has focus. The accent pen
        // is then drawn thicker.
        bool focused = ContainsFocus;
        using var pen = new Pen(focused ? Theme.Accent : Theme.Border, focused ? 1.6f : 1f);
        g.DrawPath(pen, path);
    }
}

/// <summary>
/// Theme-styled drop-down with the same public shape as ComboBox: no ComboBoxStyle enum to map
/// everywhere, and a dropdown we can dress in our own colors.
/// </summary>
public sealed class PickField : CardPanel
{
    /// <summary>Receives <c>Clear()</c>, <c>Add(...)</c> and <c>AddRange(...)</c> calls on <c>Items</c>.</summary>
    public sealed class ItemList
    {
        /// <summary>
        /// Every item is kept as a string. SelectedIndex and ShowList both read this list.
        /// </summary>
        internal readonly List<string> Values = new();
        public void Clear() => Values.Clear();
        /// <summary>
        /// When ToString returns null, the item is stored as an empty string.
        /// </summary>
        public void Add(object item) => Values.Add(item.ToString() ?? "");
        public void AddRange(object[] items) { foreach (var i in items) Add(i); }
    }

    public ItemList Items { get; } = new();
    public override string Text
    {
        // The constructor creates exactly one of _edit or _label, so Text always goes to the one
        // that exists.
        get => _edit?.Text ?? _label!.Text;
        [param: System.Diagnostics.CodeAnalysis.AllowNull] set { if (_edit != null) _edit.Text = value; else _label!.Text = value; }
    }

    private int _index = -1;
    public int SelectedIndex
    {
        get => _index;
        set
        {
            // Setting the current index again does nothing, and the event does not fire.
            if (value == _index) return;
            _index = value;
            // An index out of range blanks the label. For example, with 3 items, setting 5 shows
            // "", while _index still becomes 5. In editable mode there is no label to update.
            if (_label != null) _label.Text = value is >= 0 and var i && i < Items.Values.Count ? Items.Values[i] : "";
            // The event fires for every changed value, including -1 and out-of-range values.
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? SelectedIndexChanged;
    private readonly TextBox? _edit;
    private readonly Label? _label, _arrow;

    public PickField(bool editable = false)
    {
        // The top padding of 10 is used only in editable mode, where it moves the filled text box
        // down from the top edge.
        Padding = new Padding(10, editable ? 10 : 0, 2, 0);
        if (editable)
        {
            _edit = new TextBox { BorderStyle = BorderStyle.None, Dock = DockStyle.Fill};
            // Typing is passed on as this control's own TextChanged, so handlers attached to the
            // PickField see the edits.
            _edit.TextChanged += (_, _) => OnTextChanged(EventArgs.Empty);
            Controls.Add(_edit);
        }
        else
        {
            _label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand };
            _label.Click += (_, _) => ShowList();
            Controls.Add(_label);
        }
        // The arrow is created in both modes, and clicking it opens the same list.
        _arrow = new Label { Text = "▾", Dock = DockStyle.Right, Width = 26, TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
        _arrow.Click += (_, _) => ShowList();
        _arrow.ForeColor = Theme.Dim;
        Controls.Add(_arrow);
        // BringToFront puts the arrow at the top of the z-order, so it is drawn above the fill
        // control.
        _arrow.BringToFront();
    }

    private void ShowList()
    {
        // An empty item list opens no menu.
        if (Items.Values.Count == 0) return;
        // The minimum width makes the menu at least as wide as the field.
        var menu = new ContextMenuStrip { ShowImageMargin = false, MinimumSize = new Size(Width, 0) };
        Theme.StyleMenu(menu);
        for (int i = 0; i < Items.Values.Count; i++)
        {
            // These per-iteration copies are needed because a for-loop variable is shared by all
            // the closures made in that loop.
            int idx = i; string text = Items.Values[i];
            // In editable mode a click only replaces the text and leaves SelectedIndex as it was.
            menu.Items.Add(text, null, (_, _) => { if (_edit != null) _edit.Text = text; else SelectedIndex = idx; });
        }
        // Disposed once closed, posted so that a clicked item's handler runs first.
        menu.Closed += (_, _) => menu.BeginInvoke(new Action(menu.Dispose));
        // The menu opens at the field's lower-left corner, just below it.
        menu.Show(this, new Point(0, Height));
    }
}
