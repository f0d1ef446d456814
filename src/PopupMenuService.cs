using System.Drawing.Drawing2D;

namespace WelbeVio;

/// <summary>
/// Shows the snippet menu at the current cursor position and inserts the
/// chosen snippet into the application that was focused before.
/// </summary>
public sealed class PopupMenuService : IDisposable
{
    /// <summary>Де показувати меню: біля покажчика миші чи біля курсора набору. Налаштування; за замовчуванням — біля покажчика.</summary>
    public static string Placement { get; set; } = "Cursor";

    /// <summary>Масштаб меню (1.0 = 100%). Змінюється Ctrl+колесом; зберігається в налаштуваннях.</summary>
    public static double Scale { get; set; } = 1.0;

    /// <summary>
    /// Falls back to the default control font when the system reports no menu font; every menu and
    /// tooltip size is this base size times the clamped scale.
    /// </summary>
    private static readonly Font BaseFont = SystemFonts.MenuFont ?? Control.DefaultFont;
    /// <summary>
    /// Static because the tooltip handlers and AddSnippets are static; set at the start of every
    /// ShowAsync so the choice applies to the menu being built.
    /// </summary>
    private static bool _fullTooltips;
    /// <summary>The font the last ApplyScale gave the menus; the next one replaces and disposes it.</summary>
    private static Font? _scaledFont;

    /// <summary>
    /// Invisible off-screen host that owns the foreground while the menu is open, so the menu gets
    /// keyboard focus without showing a visible window or taskbar entry.
    /// </summary>
    private readonly Form _host = new()
    {
        FormBorderStyle = FormBorderStyle.None,
        ShowInTaskbar = false,
        StartPosition = FormStartPosition.Manual,
        Location = new Point(-32000, -32000),
        Size = new Size(1, 1),
        Opacity = 0
    };

    public bool IsOpen { get; private set; }

    /// <summary>Безпечна позиція меню: біля покажчика (зі зсувом, щоб перше пункти не загороджували мишу)
    /// або біля курсора набору. Якщо програма не може визначити позицію курсора набору — лишається біля мишки.</summary>
    private static Point MenuLocation(ContextMenuStrip menu)
    {
        // Unknown placement values fall through to the pointer position.
        switch (Placement)
        {
            case "Caret":
                // When the caret position cannot be read, the menu opens at the bare pointer,
                // without the offset used for the default placement.
                if (Native.GetCaretScreenPosition() is { } caret) return caret;
                return Cursor.Position;
            case "Center":
                var area = Screen.FromPoint(Cursor.Position).WorkingArea;
                // Measures the menu before it is shown so it is centred on the working area of the
                // screen under the pointer.
                var size = menu.GetPreferredSize(Size.Empty);
                return new Point(area.Left + (area.Width - size.Width) / 2,
                                 area.Top + (area.Height - size.Height) / 2);
        }
        // Offset of 6 px right and up; the menu opens above-right from here, so it stays clear of
        // the pointer.
        return new Point(Cursor.Position.X + 6, Cursor.Position.Y - 6);
    }

    /// <summary>Shows the menu from a hidden host window; a watcher closes it when another window takes the foreground.</summary>
    public async Task<Snippet?> ShowAsync(IReadOnlyList<Snippet> snippets, string? group, Action openManager,
                                          bool flat = false, bool fullTooltips = false)
    {
        // Stored before the open check, so a rejected second call still replaces the tooltip mode.
        _fullTooltips = fullTooltips;
        // Re-entrant calls while a menu is open return null at once instead of opening a second
        // menu.
        if (IsOpen) return null;
        IsOpen = true;
        try
        {
            Snippet? chosen = null;
            bool managerRequested = false;
            var closed = new TaskCompletionSource();

            using var menu = Build(snippets, group, flat, s => chosen = s, () => managerRequested = true);
            menu.Closed += (_, e) =>
            {
                // Clicks and keyboard closes count as normal; every other reason is logged as a
                // close without a choice.
                if (e.CloseReason != ToolStripDropDownCloseReason.ItemClicked
                    && e.CloseReason != ToolStripDropDownCloseReason.Keyboard)
                    Log.Write($"Меню закрито без вибору ({e.CloseReason})");
                DisposeTip();
                // Completion is posted back to the host's message loop, so the awaiting code
                // resumes after the Closed event and the item Click handler have finished.
                _host.BeginInvoke(new Action(() => closed.TrySetResult()));
            };

            _host.Show();
            // The host must own the foreground first; otherwise the menu opens without keyboard
            // focus.
            Native.ForceForeground(_host.Handle);               // will make the menu focused too
            menu.Show(MenuLocation(menu), Placement is "Caret" or "Center"
                ? ToolStripDropDownDirection.BelowRight : ToolStripDropDownDirection.AboveRight);

            // Watcher: after a short grace period, close the menu once the foreground window
            // is neither the host nor the menu.
            var started = Environment.TickCount64;
            using var watch = new System.Windows.Forms.Timer { Interval = 150 };
            watch.Tick += (_, _) =>
            {
                // Grace period of 500 ms while focus moves to the host and menu, so the watcher
                // does not close the menu before it has taken the foreground.
                if (Environment.TickCount64 - started < 500) return;
                var fg = Native.GetForegroundWindow();
                // Open submenus are separate windows; foreground checks compare only against the
                // host and the root menu.
                if (fg != _host.Handle && fg != menu.Handle) menu.Close();
            };
            watch.Start();

            await closed.Task;
            watch.Stop();
            // Hidden before the manager opens so the invisible host does not stay in the
            // foreground.
            _host.Hide();
            if (managerRequested) openManager();
            return chosen;
        }
        finally
        {
            // Cleared even when showing throws, so later calls are not rejected forever.
            IsOpen = false;
        }
    }

    /// <summary>Усі контекстні меню (коріння і вкладені) – щоб зміна шрифту/масштабу працювала й у підменю.</summary>
    private static IEnumerable<ToolStripDropDown> AllDropDowns(ToolStripDropDown root)
    {
        // Depth-first: the root first, then each submenu and its own submenus.
        yield return root;
        foreach (var item in root.Items.OfType<ToolStripMenuItem>())
            if (item.HasDropDownItems)
                foreach (var dropDown in AllDropDowns(item.DropDown))
                    yield return dropDown;
    }

    /// <summary>Розмір шрифту й іконок меню = базовий шрифт × масштаб. Викликається при показі
    /// й після кожної зміни масштабу — Ctrl+колесо зміни видно одразу, без перевідкриття меню.</summary>
    private static void ApplyScale(ToolStripDropDown root)
    {
        // The clamped value is written back, so Scale stays within 0.7–2.5 and the wheel cannot
        // drift past the limits.
        double scale = Math.Clamp(Scale, 0.7, 2.5);
        Scale = scale;
        var font = new Font(BaseFont.FontFamily, (float)(BaseFont.Size * scale));
        // Icons follow the scale with a 12 px floor, e.g. scale 1.5 gives 24 px and 0.7 gives 12
        // px rather than 11.
        int icon = Math.Max(12, (int)Math.Round(16 * scale));               // фабричні іконки перемальовуємо по розміру
        foreach (var dropDown in AllDropDowns(root))
        {
            // One font object is shared by every menu level; a new one is created on each scale
            // change, and the one it replaces is disposed below.
            dropDown.Font = font;
            dropDown.ImageScalingSize = new Size(icon, icon);
            // Only items tagged folder, doc or app get redrawn icons; other items keep their
            // image.
            foreach (var item in dropDown.Items.OfType<ToolStripMenuItem>())
                item.Image = item.Tag as string switch
                {
                    "folder" => AppIcon.FolderImage(icon),
                    "doc" => AppIcon.DocumentImage(icon),
                    "app" => AppIcon.SmallImage(icon),
                    _ => item.Image
                };
        }
        // Only one menu is open at a time, so no open menu still uses the previous font.
        _scaledFont?.Dispose();
        _scaledFont = font;
    }

    /// <param name="flat">Плоский список без папок.</param>
    private static ContextMenuStrip Build(IReadOnlyList<Snippet> snippets, string? group, bool flat,
                                          Action<Snippet> pick, Action openManager)
    {
        var menu = new ContextMenuStrip { ImageScalingSize = new Size(16, 16), ShowItemToolTips = false };
        Theme.StyleMenu(menu);
        // An empty or unknown group starts the tree at the root path.
        if (flat) AddSnippets(menu.Items, snippets, pick);
        else AddTree(menu.Items, snippets, group is null ? "" : FolderPath.Normalize(group), pick);

        // Checked before the separator and manager item are added, so an empty list shows a
        // disabled placeholder instead of a bare separator.
        if (menu.Items.Count == 0)
        {
            menu.Items.Add(new ToolStripMenuItem(Loc.T("(немає шаблонів)")) { Enabled = false });
        }

        menu.Items.Add(new ToolStripSeparator());
        var manage = new ToolStripMenuItem("WelbeVio") { Image = AppIcon.SmallImage(16), Tag = "app" };
        manage.Click += (_, _) => openManager();
        menu.Items.Add(manage);

        // Масштаб меню: Ctrl+колесо над будь-яким місцем меню (включно з підменю).
        ApplyScale(menu);

        menu.MouseWheel += (_, e) =>
        {
            if (!Control.ModifierKeys.HasFlag(Keys.Control)) return;
            // Each wheel step scales by 10% up or down, rounded to two places, e.g. 1.0 → 1.1 →
            // 1.21.
            Scale = Math.Round(Scale * (e.Delta > 0 ? 1.1 : 1 / 1.1), 2);
            ApplyScale(menu);
        };
        // Submenus are subscribed once at build time; all handlers rescale the whole tree from the
        // root.
        foreach (var dropDown in AllDropDowns(menu).Skip(1))                // підменю мають свої hwnd – колесу треба підписатися теж
            dropDown.MouseWheel += (_, e) =>
            {
                if (!Control.ModifierKeys.HasFlag(Keys.Control)) return;
                Scale = Math.Round(Scale * (e.Delta > 0 ? 1.1 : 1 / 1.1), 2);
                ApplyScale(menu);
            };
        return menu;
    }

    public static bool SortByUsage { get; set; }
    public static bool ShowUseCount { get; set; }
    public static IReadOnlyList<string> FolderOrder { get; set; } = Array.Empty<string>();
    public static IReadOnlyList<string> SnippetsFirst { get; set; } = Array.Empty<string>();

    /// <summary>Порядок папки для сортування пунктів меню (менше — вище).</summary>
    private static int Rank(string path)
    {
        for (int i = 0; i < FolderOrder.Count; i++)
            if (FolderPath.Same(FolderOrder[i], path)) return i;
        // Folders not listed in FolderOrder sort after all listed ones, then by name.
        return int.MaxValue;
    }

    private static void AddTree(ToolStripItemCollection items, IReadOnlyList<Snippet> all,
                                string prefix, Action<Snippet> pick)
    {
        // All snippets at or below this folder; deeper ones are passed down to build the nested
        // submenus.
        var inFolder = all.Where(x => FolderPath.IsInside(x.Group, prefix)).ToList();
        var subFolders = inFolder
            .Select(x => NextSegment(FolderPath.Normalize(x.Group), prefix))
            .Where(n => n != null)
            .Select(n => n!)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(n => Rank(FolderPath.Combine(prefix, n)))
            .ThenBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Only snippets whose group is exactly this folder appear as items at this level.
        var direct = inFolder.Where(x => FolderPath.Same(x.Group, prefix));
        // Usage sort puts the most-used first, falling back to the manual order and then the name.
        var ordered = SortByUsage
            ? direct.OrderByDescending(x => x.UseCount).ThenBy(x => x.Order).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            : direct.OrderBy(x => x.Order).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase);

        // Настройка «Сніпети спочатку — для <папки>»: сніпети прапорцьованої папки йдуть
        // ВИЩЕ за її підпапки. Якщо папки нема серед «SnippetsFirst» — порядок лишається старий.
        bool snippetsFirst = SnippetsFirst.Any(f => FolderPath.Same(f, prefix));
        if (snippetsFirst) AddSnippets(items, ordered, pick);

        foreach (var sub in subFolders)
        {
            var folderItem = new ToolStripMenuItem(Escape(sub)) { Image = AppIcon.FolderImage(16), Tag = "folder" };
            // Recurses with only this folder's snippets, so each level filters a shrinking list.
            AddTree(folderItem.DropDownItems, inFolder, FolderPath.Combine(prefix, sub), pick);
            items.Add(folderItem);
        }

        if (!snippetsFirst) AddSnippets(items, ordered, pick);
    }

    /// <summary>The next path segment of group relative to prefix ("1" in "a/1/b" at prefix "a", null if none).</summary>
    private static string? NextSegment(string group, string prefix)
    {
        // Empty group means root level, so there is no next segment.
        if (group.Length == 0) return null;
        // Assumes the group already starts with the prefix; skips the prefix and its slash. An
        // equal-length group is the folder itself and yields "".
        var rest = prefix.Length == 0 ? group : group.Length > prefix.Length ? group[(prefix.Length + 1)..] : "";
        if (rest.Length == 0) return null;
        var slash = rest.IndexOf('/');
        return slash >= 0 ? rest[..slash] : rest;
    }

    private static void AddSnippets(ToolStripItemCollection items, IEnumerable<Snippet> snippets,
                                    Action<Snippet> pick)
    {
        foreach (var snippet in snippets)
        {
            var item = new ToolStripMenuItem(Escape(snippet.Name)) { Image = AppIcon.DocumentImage(16), Tag = "doc" };
            var hint = snippet.Abbreviation;
            // Use count is shown after the abbreviation, e.g. abbreviation "sig" and 5 uses give
            // "sig   ·5×".
            if (ShowUseCount && snippet.UseCount > 0) hint = (hint.Length > 0 ? hint + "   " : "") + "·" + snippet.UseCount + "×";
            if (hint.Length > 0) item.ShortcutKeyDisplayString = hint;
            string? tip = null;
            if (_fullTooltips)
            {
                var plain = snippet.PlainText;
                if (plain.Length > 0) tip = plain;
            }
            else if (snippet.Format == SnippetFormat.Text && snippet.Text.Length > 0)
                tip = snippet.Text.Length > 300 ? snippet.Text[..300] + "…" : snippet.Text;
            if (tip != null)
            {
                item.MouseEnter += (_, _) => ShowTip(item, tip);
                item.MouseLeave += (_, _) => HideTip();
            }

            item.Click += (_, _) => pick(snippet);
            items.Add(item);
        }
    }

    // --- Шрифт підказок: базовий × масштаб меню (Ctrl+колесо поряд — і підказка росте)
    private static Font TipFont() => new(BaseFont.FontFamily, (float)(BaseFont.Size * Math.Clamp(Scale, 0.7, 2.5)));

    private static System.Windows.Forms.ToolTip EnsureTip()
    {
        if (_tt != null) return _tt;
        // Owner drawing lets the tooltip use the menu theme and scaled font; a zero delay shows it
        // on hover, and it stays up to 30 s.
        _tt = new System.Windows.Forms.ToolTip { OwnerDraw = true, AutoPopDelay = 30000, InitialDelay = 0, ReshowDelay = 0, ShowAlways = true };
        _tt.Popup += (_, e) =>
        {
            using var f = TipFont();
            // Popup size must be measured with the same font and width that Draw uses, or the text
            // will be clipped.
            e.ToolTipSize = MeasureTip(_tipText, f, _tipTextWidth);
        };
        _tt.Draw += (_, e) =>
        {
            using var f = TipFont();
            using (var brush = new SolidBrush(Theme.Card)) e.Graphics.FillRectangle(brush, e.Bounds);
            using (var pen = new Pen(Theme.Border)) e.Graphics.DrawRectangle(pen, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);
            // 10 px side and 8 px top and bottom padding, matching the +20 and +16 added in
            // MeasureTip.
            TextRenderer.DrawText(e.Graphics, _tipText, f,
                new Rectangle(10, 8, e.Bounds.Width - 20, e.Bounds.Height - 16), Theme.TextColor,
                TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        };
        return _tt;
    }

    private static Size MeasureTip(string text, Font f, int textWidth)
    {
        var s = TextRenderer.MeasureText(text, f, new Size(textWidth, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        return new Size(s.Width + 20, s.Height + 16);
    }

    private static void ShowTip(ToolStripMenuItem item, string text)
    {
        try
        {
            var owner = item.Owner;                 // папка, де пункт лежить: почнемо показ спочатку збоку від неї
            if (owner == null) return;
            var tt = EnsureTip();
            // Any tooltip still shown from the previous item is hidden before the next one
            // appears.
            HideTip();
            _tipOwner = owner;
            _tipText = text;
            var ownerScreen = owner.RectangleToScreen(owner.ClientRectangle);
            var area = Screen.FromRectangle(ownerScreen).WorkingArea;
            int rightRoom = area.Right - ownerScreen.Right - 4;
            int leftRoom = ownerScreen.Left - area.Left - 4;
            // Right side is preferred when it has as much room as the left or enough for the full
            // 380 px width plus padding.
            bool right = rightRoom >= leftRoom || rightRoom >= (int)(380 * Scale) + 20;   // спочатку спробуємо праворуч
            int room = right ? rightRoom : leftRoom;
            if (room < 80) return;                  // нема місця збоку – краще без підказки, ніж поверх меню
            // Text width is 380 px times scale, narrowed to fit the room beside the menu after
            // padding.
            _tipTextWidth = Math.Min((int)(380 * Scale), room - 20);
            using var f = TipFont();
            var size = MeasureTip(text, f, _tipTextWidth);
            // X is relative to the owning menu: just past its right edge, or its own width to the
            // left; Y lines up with the hovered item.
            tt.Show(text, owner, right ? owner.Width + 4 : -size.Width - 4, item.Bounds.Top);
        }
        catch { }
    }

    private static void HideTip()
    {
        // Errors from hiding a tooltip for a closed or disposed menu are ignored.
        try { if (_tipOwner != null) _tt?.Hide(_tipOwner); } catch { }
    }

    private static void DisposeTip()
    {
        HideTip();
        // Recreated by the next EnsureTip, so each menu session gets a fresh tooltip.
        _tt?.Dispose();
        _tt = null;
        _tipOwner = null;
    }

    private static System.Windows.Forms.ToolTip? _tt;
    private static ToolStrip? _tipOwner;
    private static string _tipText = "";
    private static int _tipTextWidth = 380;

    /// <summary>
    /// Single ampersands in names would be taken as accelerator marks and hidden.
    /// </summary>
    private static string Escape(string text) => text.Replace("&", "&&"); // & would become an accelerator

    public void Dispose() => _host.Dispose();
}
