namespace WelbeVio;

/// <summary>
/// Гарячі клавіші шаблонів: меню всіх груп, меню однієї групи або вставка шаблона (кілька
/// шаблонів на одній комбінації відкривають меню з них).
/// </summary>
public sealed class HotkeysForm : SkinForm
{
    static readonly string[] Actions = { "MenuAll", "MenuGroup", "Insert" };

    readonly SnippetStore _store;
    readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
    readonly ComboCapture _combo = new() { Dock = DockStyle.Top };
    readonly ComboBox _action = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ModernTree _tree = new() { Dock = DockStyle.Fill };

    List<SnippetHotkey> Hotkeys => _store.Data.Settings.SnippetHotkeys;

    public HotkeysForm(SnippetStore store)
    {
        _store = store;
        Text = Loc.T("WelbeVio — гарячі клавіші шаблонів");
        Icon = AppIcon.Get();
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        ClientSize = DpiScale.Size(760, 480);

        _action.Items.AddRange(new object[] { Loc.T("Спливаюче меню — усі групи"), Loc.T("Спливаюче меню — окрема група"),
            Loc.T("Вставити шаблон (кілька на одну комбінацію — меню)") });
        _action.SelectedIndex = 0;
        ManagerForm.AddTree(_tree.Nodes, store.Data);

        var remove = new Button { Text = Loc.T("Видалити"), AutoSize = true, Dock = DockStyle.Bottom };
        remove.Click += (_, _) => RemoveSelected();
        var left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        left.Controls.AddRange(new Control[] { _list, remove, Caption(Loc.T("Усі комбінації")) });

        var add = new Button { Text = Loc.T("Додати"), AutoSize = true, Dock = DockStyle.Bottom, Tag = "primary" };
        add.Click += (_, _) => AddBinding();
        var close = new Button { Text = Loc.T("Закрити"), AutoSize = true, Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
        var right = new Panel { Dock = DockStyle.Right, Width = DpiScale.Px(360), Padding = new Padding(12) };
        right.Controls.AddRange(new Control[] { _tree, add, close, _action, Caption(Loc.T("Що робить")), _combo, Caption(Loc.T("Комбінація")) });

        Controls.Add(left);
        Controls.Add(right);
        CancelButton = close;
        FillList();
        Theme.Apply(this);
    }

    static Label Caption(string text) => new() { Text = text, Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.BottomLeft };

    string Describe(SnippetHotkey h) => h.Action switch
    {
        "MenuAll" => Loc.T("Меню: усі групи"),
        "MenuGroup" => Loc.F("Меню: група «{0}»", h.Group),
        _ => _store.Data.Snippets.FirstOrDefault(s => s.Id == h.SnippetId) is { } s
            ? Loc.F("Вставити: «{0}» ({1})", s.Name, s.Group.Length > 0 ? s.Group : "—")
            : Loc.T("Вставити шаблон (шаблон видалено)"),
    };

    void FillList()
    {
        _list.Items.Clear();
        foreach (var h in Hotkeys) _list.Items.Add(HotkeySpec.ToDisplay(h.Combo) + "   " + Describe(h));
    }

    void Tell(string text) => MessageBox.Show(this, text, "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Information);

    void AddBinding()
    {
        var combo = _combo.Hotkey;
        if (combo.Length == 0) { Tell(Loc.T("Оберіть модифікатор і клавішу.")); return; }
        if (HotkeySpec.SameCombo(combo, _store.Data.Settings.Hotkey))
        {
            Tell(Loc.T("Ця комбінація вже використовується для швидкої вставки (меню іконки в треї → Налаштування)."));
            return;
        }
        var h = new SnippetHotkey { Combo = combo, Action = Actions[_action.SelectedIndex] };
        switch (h.Action, _tree.SelectedNode?.Tag)
        {
            case ("MenuGroup", FolderTag f): h.Group = f.Path; break;
            case ("MenuGroup", _): Tell(Loc.T("Оберіть групу в дереві.")); return;
            case ("Insert", Snippet s): h.SnippetId = s.Id; h.Group = s.Group; break;
            case ("Insert", _): Tell(Loc.T("Оберіть шаблон у дереві (не папку).")); return;
        }
        var taken = Hotkeys.Where(x => HotkeySpec.SameCombo(x.Combo, combo)).ToList();
        if (h.Action == "Insert" && taken.Any(x => x.Action == "Insert" && x.SnippetId == h.SnippetId))
        {
            Tell(Loc.T("Цей шаблон уже є на цій комбінації."));
            return;
        }
        // Several templates may share a combination (it opens a menu of them); anything else is replaced.
        if (!(h.Action == "Insert" && taken.All(x => x.Action == "Insert")) && taken.Count > 0)
        {
            if (MessageBox.Show(this, Loc.T("Ця комбінація вже призначена: ") + string.Join(", ", taken.Select(Describe)) + Loc.T(".\nЗамінити?"),
                    "WelbeVio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Hotkeys.RemoveAll(taken.Contains);
        }
        Hotkeys.Add(h);
        Save();
    }

    void RemoveSelected()
    {
        if (_list.SelectedIndex < 0) { Tell(Loc.T("Спершу виберіть комбінацію у списку.")); return; }
        Hotkeys.RemoveAt(_list.SelectedIndex);
        Save();
    }

    void Save()
    {
        try { _store.Save(); }
        catch (Exception ex) { MessageBox.Show(this, Loc.T("Не вдалося зберегти:") + " " + ex.Message, "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        FillList();
    }
}
