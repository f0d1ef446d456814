/*
 * A modal dialog that sends text to LanguageTool or an AI provider, highlights the reported issues
 * and lets the user fix them one by one, skip them, fix all at once or edit freely. `_text` holds
 * the current text. Issue offsets, the AI-corrected copy and `Result` all refer to it, and the
 * `RichTextBox` is always redrawn from it. `RunCheckAsync` fills `_issues` and `_aiCorrected`;
 * `ShowText` and `BuildCards` render them; fixes, skips and manual edits change `_text` or
 * `_issues` and then re-render. The `_busy` flag keeps checks from overlapping, and `_updating`
 * keeps the form's own redraws from being treated as user edits.
 */
using System.Net;

namespace WelbeVio;

/// <summary>
/// Вікно «Перевірка помилок»: висвітлює помилки в тексті й дає швидко їх виправити.
/// Результат — уже виправлений текст (Result); порожній рядок означає, що його
/// вставляти не потрібно.
/// </summary>
public sealed class GrammarForm : SkinForm
{
    /// <summary>Ввімкнути перевірку й запам'ятати згоду. False — переривання.</summary>
    public static bool EnsureConsent(AppSettings settings, Action save, IWin32Window? owner = null)
    {
        // Once consent is stored, no prompt is shown; the flag is persisted only through the
        // caller's save callback.
        if (settings.GrammarConsent) return true;
        var answer = MessageBox.Show(owner,
            Loc.T("Для перевірки текст із поля буде надіслано в онлайн-сервіс (LanguageTool або вибраний у налаштуваннях сервіс ШІ). Програма його не зберігає.\n\nПродовжити?"),
            Loc.T("Перевірка помилок"), MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        // Any answer other than Yes leaves the setting false, so the next call asks again.
        if (answer != DialogResult.Yes) return false;
        settings.GrammarConsent = true;
        save();
        return true;
    }

    /// <summary>Текст кнопки OK (наприклад, «Перевірити й вставити»).</summary>
    public string OkText { set => _paste.Text = value; }

    /// <summary>Виправлений текст; порожній рядок — вставляти нічого.</summary>
    public string Result => _text;

    readonly AppSettings _s;
    readonly RichTextBox _box = new()
    {
        Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
        Font = new Font("Segoe UI", 10.5f), DetectUrls = false,
    };
    readonly Label _status = new()
    {
        AutoSize = true, Margin = new Padding(0, 8, 0, 4),
    };
    readonly FlowLayoutPanel _cards = new()
    {
        Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
        WrapContents = false, AutoScroll = true,
    };
    readonly Button _fixAll = new()
    {
        Text = Loc.T("Виправити все"), AutoSize = true, Padding = new Padding(8, 2, 8, 2),
    }, _recheck = new()
    {
        Text = Loc.T("Перевірити ще раз"), AutoSize = true, Padding = new Padding(8, 2, 8, 2),
    }, _other = new()
    {
        AutoSize = true, Padding = new Padding(8, 2, 8, 2),
    };
    readonly LinkLabel _credit;
    readonly Button _paste;
    /// <summary>
    /// The authoritative text, with line breaks as `\n`; `Result` returns it as it stands when the
    /// dialog closes.
    /// </summary>
    string _text;
    /// <summary>
    /// Each issue's `Offset` and `Length` index into `_text`, so the list is cleared or rebuilt
    /// whenever `_text` changes in ways the offsets cannot follow.
    /// </summary>
    List<GrammarIssue> _issues = [];
    // Вихідний текст, на який розраховано виправлення ШІ.
    string? _aiCorrected, _aiCorrectedFor;
    bool _useAi;
    /// <summary>
    /// Set while a check is awaiting its response; a second `RunCheckAsync` call returns at once.
    /// </summary>
    bool _busy;
    /// <summary>
    /// True while the form rewrites the box itself, so `OnUserEdit` ignores the resulting
    /// `TextChanged` events.
    /// </summary>
    bool _updating;
    private CancellationTokenSource? _cts;

    public GrammarForm(string text, AppSettings settings)
    {
        _s = settings;
        // `RichTextBox` reports line breaks as `\n`, so normalizing here keeps `_text`, the box
        // contents and the checker's offsets aligned.
        _text = text.Replace("\r\n", "\n");
        // AI mode is used only when the AI engine is selected and a key is present; otherwise
        // LanguageTool is used.
        _useAi = settings.GrammarEngine == "AI" && GrammarAi.HasKey(settings);

        Text = Loc.T("Перевірка помилок");
        Icon = AppIcon.Get();
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        TopMost = true;
        // With `KeyPreview` on, the form's `KeyDown` sees Ctrl+Enter even while the text box has
        // focus.
        KeyPreview = true;
        MinimumSize = new Size(560, 440);
        ClientSize = new Size(680, 580);

        var boxHost = new Panel
        {
            Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 8),
            Margin = Padding.Empty,
        };
        boxHost.Controls.Add(_box);

        _credit = new LinkLabel
        {
            Text = "languagetool.org", AutoSize = true, Margin = new Padding(0, 10, 12, 0),
        };
        var recheckPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, WrapContents = true,
            Margin = new Padding(0, 6, 0, 0),
        };
        recheckPanel.Controls.AddRange([_recheck, _other, _credit]);
        var rightPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
            Margin = new Padding(0, 4, 0, 0),
        };

        var cancel = new Button
        {
            Text = Loc.T("Скасувати"), AutoSize = true, DialogResult = DialogResult.Cancel,
            Padding = new Padding(8, 2, 8, 2),
        };
        _paste = new Button
        {
            Text = Loc.T("Вставити"), AutoSize = true, DialogResult = DialogResult.OK,
            Padding = new Padding(10, 2, 10, 2), Tag = "primary",
        };
        rightPanel.Controls.AddRange([cancel, _paste, _fixAll]);
        foreach (var b in new[] { _recheck, _other })
            b.Margin = new Padding(0, 0, 8, 4);
        foreach (var b in new[] { cancel, _paste, _fixAll })
            b.Margin = new Padding(8, 0, 0, 0);
        foreach (var b in new[] { _recheck, _other, cancel, _paste, _fixAll })
            b.MinimumSize = new Size(0, 32);
        _credit.Margin = new Padding(4, 8, 0, 0);
        var buttons = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 2,
            Margin = Padding.Empty,
        };
        buttons.Controls.Add(recheckPanel, 0, 0);
        buttons.Controls.Add(rightPanel, 0, 1);

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
            Padding = new Padding(14, 10, 14, 12),
        };
        // The text box gets 42% of the free height and the cards 58%; the status and button rows
        // size to their content.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(boxHost, 0, 0);
        layout.Controls.Add(_status, 0, 1);
        layout.Controls.Add(_cards, 0, 2);
        layout.Controls.Add(buttons, 0, 3);
        Controls.Add(layout);
        layout.BringToFront();
        CancelButton = cancel;

        Theme.Apply(this);
        boxHost.BackColor = _box.BackColor = Theme.Card;
        _status.ForeColor = Theme.Dim;
        Theme.EnableDarkScrollbars(_cards);
        _credit.LinkColor = _credit.ActiveLinkColor = Theme.Accent;
        _credit.LinkClicked += (_, _) =>
        {
            // A failure to open the browser is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://languagetool.org") { UseShellExecute = true }); }
            catch { }
        };

        _box.TextChanged += (_, _) => OnUserEdit();
        _fixAll.Click += (_, _) => FixAll();
        _recheck.Click += async (_, _) => await RunCheckAsync();
        _other.Click += async (_, _) =>
        {
            // Повторна перевірка іншим способом (ШІ або LanguageTool)
            _useAi = !_useAi;
            await RunCheckAsync();
        };
        // Ctrl+Enter — вставити
        KeyDown += (_, e) =>
        {
            // Suppressing the key stops Enter from adding a line break; `PerformClick` then closes
            // the dialog with OK through the button's `DialogResult`.
            if (e.Control && e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _paste.PerformClick(); }
        };
        _cards.Resize += (_, _) =>
        {
            // Cards are sized once when built, so they are resized here to follow the scroll
            // area's width.
            foreach (Control c in _cards.Controls) c.Width = CardWidth;
        };
        // A card taken out of the list (rebuilt, rechecked or edited away) is disposed with its
        // buttons and font.
        _cards.ControlRemoved += (_, e) => e.Control.Dispose();
        // Рядок стану не ширший за вікно (довгі повідомлення помилок)
        layout.Resize += (_, _) =>
            _status.MaximumSize = new Size(Math.Max(200, layout.ClientSize.Width - 30), 0);
        // The first check starts only after the window is visible, so the status line can show
        // progress.
        Shown += async (_, _) =>
        {
            Native.SetForegroundWindow(Handle);
            Activate();
            await RunCheckAsync();
        };
        // Cancelling on close makes a pending check hit the cancellation test after its await and
        // return without touching the disposed form.
        FormClosed += (_, _) => _cts?.Cancel();
        // The text is shown unhighlighted before any result arrives.
        ShowText();
        UpdateButtons();
    }

    /// <summary>Ширина карток підігнана під ширину області прокрутки.</summary>
    int CardWidth => Math.Max(200, _cards.ClientSize.Width
                                 - SystemInformation.VerticalScrollBarWidth - 4);

    async Task RunCheckAsync()
    {
        // This guard also covers the "check again" and "other engine" buttons, which are disabled
        // while busy anyway.
        if (_busy) return;
        _busy = true;
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Old results are dropped first, so no stale cards or highlights stay on screen while the
        // request runs; clearing the cards disposes them through `ControlRemoved`.
        _issues = [];
        _aiCorrected = null;
        _cards.Controls.Clear();
        var engine = _useAi ? GrammarAi.ProviderName(_s.GrammarAiProvider) : "LanguageTool";
        _status.Text = Loc.F("Перевіряю ({0})…", engine);
        UpdateButtons();
        ShowText();

        try
        {
            // Перевірений знімок: відповідь зіставляється рівно з ним, а не з живим
            // _text (який під час очікування мережі користувач і завдання вставки
            // можуть змінити)
            var checkedText = _text;
            var result = _useAi
                ? await GrammarAi.CheckAsync(checkedText, _s, ct)
                : await GrammarChecker.CheckAsync(checkedText, _s.GrammarLanguage, ct);
            // A cancelled check or a closed form discards the response without any status change.
            if (ct.IsCancellationRequested || IsDisposed) return;
            // Текст змінили, поки йшла перевірка — зіставляти відповідь не з чим
            if (checkedText != _text)
            {
                _status.Text = Loc.T("Текст змінено під час перевірки — натисніть «Перевірити ще раз».");
                return;
            }
            _issues = result.Issues;
            // An AI correction is kept only when it differs from the text, and it is tagged with
            // the exact text it was computed for.
            if (result.Corrected is not null && result.Corrected != _text)
            {
                _aiCorrected = result.Corrected; _aiCorrectedFor = _text; // для «Виправити все»
            }
            Log.Write($"Перевірка помилок ({engine}): символів {_text.Length}, помилок {_issues.Count}");
            ShowResult(result.Language);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (GrammarLimitException)
        {
            _status.Text = Loc.T("Забагато перевірок за хвилину (ліміт безкоштовного сервісу). Зачекайте трохи й натисніть «Перевірити ще раз».");
        }
        catch (Exception ex)
        {
            Log.Write("Перевірка помилок не вдалася: " + ex.Message);
            // HTTP 429 or 503 is treated as an overloaded service and suggests the other engine;
            // other HTTP errors are shown as connection problems.
            var overloaded = ex is HttpRequestException { StatusCode: (HttpStatusCode)429 or HttpStatusCode.ServiceUnavailable };
            _status.Text = overloaded
                ? Loc.T("Сервіс зараз перевантажений. Натисніть «Перевірити ще раз» трохи згодом або перевірте іншим способом кнопкою нижче.") + "\n" + Short(ex.Message)
                : (ex is HttpRequestException or TaskCanceledException)
                    ? Loc.T("Не вдалося зв'язатися із сервісом перевірки. Перевірте інтернет або ключ і спробуйте ще раз.") + "\n" + Short(ex.Message)
                    : Loc.T("Помилка перевірки: ") + Short(ex.Message);
        }
        finally
        {
            // Reached on every path, including the early returns, so the buttons are always
            // re-enabled.
            _busy = false;
            if (!IsDisposed) UpdateButtons();
        }
    }

    static string Short(string message)
    {
        // Only the first line is kept, capped at 80 characters: a 100-character line becomes its
        // first 80 characters plus "…".
        var first = message.Split('\n')[0].Trim();
        return first.Length <= 80 ? first : first[..80] + "…";
    }

    void ShowResult(string language)
    {
        // A non-empty language name becomes a prefix such as "Ukrainian · "; an empty one adds
        // nothing.
        var lang = language.Length > 0 ? language + " · " : "";
        // A pending AI correction counts as a finding even with no issues, so the message can read
        // "found: 0" while Fix All stays enabled.
        _status.Text = _issues.Count == 0 && _aiCorrected is null
            ? lang + Loc.T("Помилок не знайдено ✓")
            : lang + Loc.F("Знайдено помилок: {0}", _issues.Count);
        ShowText();
        BuildCards();
        UpdateButtons();
    }

    /// <summary>Показує текст у полі з підфарбованими помилками.</summary>
    void ShowText()
    {
        _updating = true;
        try
        {
            // Assigning `Text` resets the caret, so its position is saved and restored afterwards,
            // clamped to the new length.
            var pos = _box.SelectionStart;
            _box.Text = _text;
            _box.SelectAll();
            _box.SelectionBackColor = Theme.Card;
            _box.SelectionColor = Theme.TextColor;
            foreach (var issue in _issues)
            {
                // Issues that reach past the end of the text are skipped rather than selected out
                // of range.
                if (issue.Offset + issue.Length > _text.Length) continue;
                // A zero-length issue is still tinted over one character so it stays visible.
                _box.Select(issue.Offset, Math.Max(1, issue.Length));
                // The tint is mixed with the card color, more strongly on a dark theme (0.45) than
                // a light one (0.3).
                _box.SelectionBackColor = Theme.Blend(Theme.Card, KindColor(issue.Kind),
                    Theme.Current.Dark ? 0.45f : 0.3f);
            }
            _box.Select(Math.Min(pos, _text.Length), 0);
        }
        finally { _updating = false; }
    }

    /// <summary>
    /// The same color drives both the text highlight and the stripe on the card's left edge.
    /// </summary>
    static Color KindColor(string kind) => kind switch
    {
        "misspelling" => Color.FromArgb(230, 70, 70),   // орфографія — червоне
        "grammar" or "ai" => Color.FromArgb(240, 150, 30), // граматика й виправлення ШІ — помаранчеве
        _ => Color.FromArgb(60, 130, 230),               // інше — синє
    };

    /// <summary>Будує картки помилок (одна під одною) згідно з поточним _issues.</summary>
    void BuildCards()
    {
        _cards.SuspendLayout();
        // Clearing fires `ControlRemoved` for each old card, which disposes it.
        _cards.Controls.Clear();
        for (var idx = 0; idx < _issues.Count; idx++)
            _cards.Controls.Add(Card(idx));
        _cards.ResumeLayout();
    }

    Control Card(int index)
    {
        var issue = _issues[index];
        // An issue outside the text gets an empty snippet; like a whitespace-only snippet, it is
        // labelled as a space.
        var snippet = issue.Offset + issue.Length <= _text.Length
            ? _text.Substring(issue.Offset, issue.Length) : "";
        FlowLayoutPanel card = new()
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Width = CardWidth, Padding = new Padding(10, 8, 10, 8),
            Margin = new Padding(0, 0, 0, 8), BackColor = Theme.Card,
            Cursor = Cursors.Hand,
        };

        var source = new Label
        {
            Text = snippet.Trim().Length > 0 ? "«" + (snippet.Length > 60 ? snippet[..60] + "…" : snippet) + "»" : Loc.T("(пробіл)"),
            AutoSize = true, Font = new Font(Font, FontStyle.Bold),
            ForeColor = Theme.TextColor, Margin = new Padding(0, 0, 0, 2),
        };
        var message = new Label
        {
            Text = issue.Message, AutoSize = true,
            MaximumSize = new Size(CardWidth - 30, 0), ForeColor = Theme.Dim,
            Margin = new Padding(0, 0, 0, 6),
        };
        var fixes = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = true, MaximumSize = new Size(CardWidth - 24, 0),
            Margin = Padding.Empty,
        };
        // At most four suggestions are offered per card.
        foreach (var rep in issue.Replacements.Take(4))
        {
            var fix = new Button
            {
                Text = rep.Length == 0 ? Loc.T("(видалити)") : rep.Replace("&", "&&"), // інакше & стає підкресленням клавіші
                AutoSize = true, Padding = new Padding(6, 0, 6, 0),
                Margin = new Padding(0, 0, 6, 4), Tag = "primary",
            };
            // The handler captures the issue object, not its index, because earlier skips and
            // fixes can shift its position in `_issues`.
            fix.Click += (_, _) => ApplyFix(issue, rep);
            fixes.Controls.Add(fix);
        }
        var skip = new Button
        {
            Text = Loc.T("Пропустити"), AutoSize = true, Padding = new Padding(6, 0, 6, 0),
            Margin = new Padding(0, 0, 6, 4),
        };
        // Skipping removes the issue from the list only; the text is unchanged, and the cards are
        // rebuilt.
        skip.Click += (_, _) => { _issues.Remove(issue); AfterChange(); };
        fixes.Controls.Add(skip);

        card.Controls.AddRange([source, message, fixes]);
        // The bold font is created for each card and released when its label is disposed.
        source.Disposed += (_, _) => source.Font.Dispose();
        card.Paint += (_, e) =>
        {
            // Draws a 4-pixel stripe in the issue's color down the left edge of the card.
            using var band = new SolidBrush(KindColor(issue.Kind));
            e.Graphics.FillRectangle(band, 0, 0, 4, card.Height);
        };
        Theme.ApplyTo(card);
        card.BackColor = Theme.Card;
        card.Click += OnClick;
        source.Click += OnClick;       // і по тексту: він накриває панель
        message.Click += OnClick;
        return card;

        void OnClick(object? s, EventArgs e)
        {
            // Курсор у поле та виділення помилки
            if (issue.Offset + issue.Length > _text.Length) return;
            // The box takes focus first so the selection is visible, then scrolls to it.
            _box.Focus();
            _box.Select(issue.Offset, issue.Length);
            _box.ScrollToCaret();
        }
    }

    void ApplyFix(GrammarIssue issue, string replacement)
    {
        // The issue is found by reference; if it has already been removed (index -1), the click
        // does nothing.
        var idx = _issues.IndexOf(issue);
        if (idx < 0) return;
        // `GrammarChecker.Apply` receives the whole list and the index and returns the new text;
        // the cards are then rebuilt from whatever `_issues` holds afterwards.
        _text = GrammarChecker.Apply(_text, _issues, idx, replacement);
        AfterChange();
    }

    void FixAll()
    {
        // Якщо ШІ навів уже виправлений текст для цього ж змісту — беремо його
        if (_aiCorrected is not null && _aiCorrectedFor == _text)
        {
            // The AI text replaces everything, so all issues are dropped because their offsets no
            // longer apply.
            _text = _aiCorrected.Replace("\r\n", "\n");
            _issues.Clear();
        }
        else
        {
            // Without a matching AI correction, the suggested replacements are applied through
            // `GrammarChecker.ApplyAll`.
            _text = GrammarChecker.ApplyAll(_text, _issues);
        }
        AfterChange();
    }

    /// <summary>Після будь-якої зміни тексту: прибрати застарілі помилки, оновити поле й кнопки.</summary>
    void AfterChange()
    {
        // After a single fix the text differs from the text the AI corrected, so the correction is
        // dropped and Fix All falls back to `ApplyAll`.
        if (_aiCorrectedFor != _text) _aiCorrected = null;
        ShowText();
        BuildCards();
        _status.Text = _issues.Count == 0 ? Loc.T("Усі помилки опрацьовано ✓") : Loc.F("Лишилося помилок: {0}", _issues.Count);
        UpdateButtons();
    }

    /// <summary>Текст у полі змінено вручну: застарілі помилки скинути.</summary>
    void OnUserEdit()
    {
        // Changes made by `ShowText` or by the block below are not user edits.
        if (_updating) return;
        _text = _box.Text;
        // With nothing stale to drop, only `_text` needs syncing; the status and the cards stay as
        // they are.
        if (_issues.Count == 0 && _aiCorrected is null) return;
        _issues.Clear();
        _aiCorrected = null;
        _cards.Controls.Clear();
        _updating = true;
        try
        {
            // The highlights are removed without reassigning `Text`, which keeps the user's edit
            // and caret position intact.
            var pos = _box.SelectionStart;
            _box.SelectAll();
            _box.SelectionBackColor = Theme.Card;
            _box.Select(pos, 0);
        }
        finally { _updating = false; }
        _status.Text = Loc.T("Текст змінено вручну — натисніть «Перевірити ще раз», щоб перевірити знову.");
        UpdateButtons();
    }

    void UpdateButtons()
    {
        var hasKey = GrammarAi.HasKey(_s);
        // Fix All is enabled when no check is running and either some issue has a replacement or a
        // valid AI correction exists.
        _fixAll.Enabled = !_busy && (_issues.Any(x => x.Replacements.Count > 0)
                         || (_aiCorrected is not null && _aiCorrectedFor == _text));
        _recheck.Enabled = !_busy;
        // The other-engine button is shown only when an AI key exists, since the toggle could
        // otherwise switch to AI without one.
        _other.Visible = hasKey;
        _credit.Visible = !_useAi; // інформація про LanguageTool — для перевірки через нього
        _other.Enabled = !_busy;
        _other.Text = _useAi ? Loc.T("Перевірити через LanguageTool")
            : Loc.F("Перевірити через ШІ ({0})", GrammarAi.ProviderName(_s.GrammarAiProvider));
    }
}
