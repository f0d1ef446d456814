/*
 * A WinForms control that edits snippet text as HTML, using an embedded WebView2 page with a
 * contenteditable area and a formatting toolbar, or a plain TextBox if WebView2 fails to start.
 * Text set through Html is kept in _html and sent to the page by Push, but only after the page has
 * posted "ready"; until then the send is deferred with _pushPending. The page talks back through
 * string messages that OnMessage decodes: "ready", "save", "w:" with a wheel delta and "h:" with
 * the current HTML, which updates _html and raises Changed. Setup starts when the window handle is
 * created, and any exception there switches the control into fallback mode for good, after which
 * Html reads and writes the TextBox directly.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WelbeVio;

/// <summary>Редактор тексту сніпета з панеллю інструментів форматування.
/// Усередині — Microsoft Edge (WebView2) із редагованим блоком, тож форматування це самі команди document.execCommand; вміст зберігається як HTML.</summary>
public sealed class HtmlEditor : UserControl
{
    /// <summary>
    /// Hosts the editor page; it stays in Controls even in fallback mode and is only hidden.
    /// </summary>
    private readonly WebView2 _web;
    private readonly TextBox _fallback;   // запасний редактор, якщо WebView2 не завівся
    /// <summary>
    /// Set only when the page posts "ready"; until then no script is sent to the page.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set by EnterFallback and never cleared in this class, so the Html getter, the Html setter
    /// and InsertText all branch on it.
    /// </summary>
    private bool _fallbackMode;
    /// <summary>
    /// Records that Html was assigned before the page was ready; OnMessage checks it on "ready" and
    /// Push clears it.
    /// </summary>
    private bool _pushPending;
    /// <summary>
    /// While true, the TextBox TextChanged handler still copies the text into _html but does not
    /// raise Changed, so programmatic loads are not reported as user edits.
    /// </summary>
    private bool _suspend;
    /// <summary>
    /// The last known HTML, written both by the Html setter and by "h:" messages from the page; the
    /// setter turns null into "", so this is never null.
    /// </summary>
    private string _html = "";

    /// <summary>
    /// In WebView2 mode this fires once per "h:" message; the page delays that message by 120 ms
    /// and restarts the delay on each new edit, so a burst of typing usually yields one event.
    /// </summary>
    public event Action? Changed;          // вміст змінився, користувач редагує
    /// <summary>
    /// On Ctrl+S the page cancels its pending delayed message and posts an "h:" with the current
    /// HTML right before "save", so _html already holds the latest edit when this fires.
    /// </summary>
    public event Action? SaveRequested;    // Ctrl+S зсередини редактора
    /// <summary>
    /// The value is in pixels, with the sign of the wheel's deltaY (negative means up); the page
    /// multiplies line-mode deltas by 33 and page-mode deltas by 600, so one line notch of 3
    /// arrives as 99.
    /// </summary>
    public event Action<int>? WheelOverflow; // колесо дійшло до краю прокрутки редактора — пропускаємо далі (скрол списку сніпетів)

    public HtmlEditor()
    {
        _web = new WebView2 { Dock = DockStyle.Fill };
        // Stays hidden until EnterFallback shows it in place of the WebView2.
        _fallback = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, AcceptsTab = true,
            ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10.5f), Visible = false,
        };
        Dock = DockStyle.Fill;
        Controls.Add(_web);
        Controls.Add(_fallback);
        // Keeps _html equal to the TextBox text, so the two agree if the mode is read either way.
        _fallback.TextChanged += (_, _) => { _html = _fallback.Text; if (!_suspend) Changed?.Invoke(); };
        // Setup waits for the window handle; InitAsync catches its own exceptions, so this async
        // lambda does not let setup errors escape.
        HandleCreated += async (_, _) => await InitAsync();
    }

    /// <summary>HTML поточного стану редактора.</summary>
    public string Html
    {
        // In fallback mode the TextBox is the live copy, because the user edits it directly.
        get => _fallbackMode ? _fallback.Text : _html;
        set
        {
            _html = value ?? "";
            // In fallback mode the text goes straight into the TextBox, with Changed muted by
            // _suspend; the finally block clears the flag even if the assignment throws.
            if (_fallbackMode)
            {
                _suspend = true;
                try { _fallback.Text = _html; } finally { _suspend = false; }
                return;
            }
            // Push always sends the current _html, so several assignments made before "ready"
            // collapse into one send of the last value.
            if (_ready) Push(); else _pushPending = true;
        }
    }

    /// <summary>Вставити простий текст у позицію курсора.</summary>
    public void InsertText(string text)
    {
        // Replaces the current selection, or inserts at the caret when nothing is selected.
        if (_fallbackMode) { _fallback.SelectedText = text; return; }
        // Before the page is ready, this call does nothing. JsonSerializer.Serialize turns the
        // text into a quoted, escaped JavaScript string literal. The page's cmd restores the saved
        // selection, runs execCommand insertText and schedules an "h:" message; in source mode cmd
        // returns without inserting anything.
        if (_ready)
            _ = _web.CoreWebView2.ExecuteScriptAsync(
                "document.getElementById('ed')?.focus();cmd('insertText'," + JsonSerializer.Serialize(text) + ")");
    }

    /// <summary>
    /// Creates the WebView2 environment, sets up the browser, hooks its events and loads the page;
    /// the page's script ends by posting "ready", which OnMessage handles.
    /// </summary>
    private async Task InitAsync()
    {
        try
        {
            // The WebView2 user data folder goes in a "WebView2" subfolder of
            // SnippetStore.LocalDir.
            string data = Path.Combine(SnippetStore.LocalDir, "WebView2");
            // Passing null as the browser folder makes WebView2 use the installed runtime; if no
            // runtime is found this throws and the catch block switches to fallback.
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            await _web.EnsureCoreWebView2Async(env);
            var c = _web.CoreWebView2;
            c.Settings.AreDevToolsEnabled = false;
            // Turns off the browser's own shortcuts (such as reload or print); the page handles
            // Ctrl+S itself through its keydown listener.
            c.Settings.AreBrowserAcceleratorKeysEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.IsZoomControlEnabled = false;
            c.Settings.AreDefaultContextMenusEnabled = true;  // стандартне контекстне меню: орфографія, буфер обміну
            c.WebMessageReceived += OnMessage;
            // Marking the request handled without supplying a window stops any new window from
            // opening.
            c.NewWindowRequested += (_, e) => e.Handled = true;          // посилання в тексті не відкриваються
            c.NavigationStarting += (_, e) =>
            {
                // Only data: and about: addresses are allowed to load. Any other navigation is
                // cancelled, such as following a link or dropping a non-image file, which the
                // page's drop handler does not intercept, so the editor page is never replaced.
                if (!e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && !e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };
            // The page constant is passed through Loc.Html before loading, and the result is shown
            // via NavigateToString.
            _web.NavigateToString(Loc.Html(Page));
        }
        catch (Exception ex)
        {
            // Any exception from the steps above lands here, for example when the runtime is
            // missing or creating the environment fails.
            Log.Write($"WebView2 недоступний, використовується текстовий режим: {ex.Message}");
            EnterFallback();
        }
    }

    /// <summary>
    /// Switches the control to the TextBox for good and copies the text held so far into it; from
    /// then on Html reads and writes the TextBox.
    /// </summary>
    private void EnterFallback()
    {
        _fallbackMode = true;
        _web.Visible = false;
        _fallback.Visible = true;
        _suspend = true;
        // Changed is muted during this copy because the text comes from the program, not from the
        // user.
        try { _fallback.Text = _html; } finally { _suspend = false; }
    }

    /// <summary>
    /// Sends _html to the page's setHtml, which sets both the editable area and the source textarea
    /// and clears the saved selection. Setting innerHTML does not fire the page's input event, so
    /// no "h:" message comes back and Changed is not raised for this load.
    /// </summary>
    private void Push()
    {
        _pushPending = false;
        // The script task is not awaited, so only exceptions thrown when the call starts reach
        // this catch; errors during the script itself are not seen here.
        try { _ = _web.CoreWebView2.ExecuteScriptAsync("setHtml(" + JsonSerializer.Serialize(_html) + ")"); }
        catch (Exception ex) { Log.Write($"Не вдалося передати текст у редактор: {ex.Message}"); }
    }

    /// <summary>
    /// Decodes the page's message format: the exact strings "ready" and "save", or a two-character
    /// prefix "w:" or "h:" followed by data.
    /// </summary>
    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string msg;
        // A message that is not a string makes TryGetWebMessageAsString throw, so such a message
        // is dropped.
        try { msg = e.TryGetWebMessageAsString(); } catch { return; }
        // Push runs if an assignment was deferred or if there is text to show; with empty _html
        // and nothing pending, nothing is sent, because the page already starts empty.
        if (msg == "ready") { _ready = true; if (_pushPending || _html.Length > 0) Push(); return; }
        if (msg == "save") { SaveRequested?.Invoke(); return; }
        if (msg.StartsWith("w:", StringComparison.Ordinal))
        {
            // For example, "w:-99" raises WheelOverflow(-99); a payload that is not an integer is
            // ignored.
            if (int.TryParse(msg.AsSpan(2), out int d)) WheelOverflow?.Invoke(d);
            return;
        }
        if (msg.StartsWith("h:", StringComparison.Ordinal))
        {
            // The payload is the editable area's innerHTML or, in source mode, the raw textarea
            // text, so _html can hold hand-typed markup as it is; "h:<p>Hi</p>" stores
            // "<p>Hi</p>".
            _html = msg[2..];
            // This path does not check _suspend, so every "h:" message raises Changed, including
            // the one posted just before "save".
            Changed?.Invoke();
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The WebView2 is disposed only on explicit disposal; base.Dispose then runs the standard
        // control cleanup.
        if (disposing) _web.Dispose();
        base.Dispose(disposing);
    }

    // =========================== Сторінка редактора (повна стрічка форматування) ===========================
    private const string Page = """
    <!doctype html>
    <html lang="uk">
    <head>
    <meta charset="utf-8">
    <style>
      * { box-sizing: border-box; }
      html, body { margin: 0; height: 100%; font-family: "Segoe UI", Arial, sans-serif; font-size: 13px; color: #222; background: #fff; }
      body { display: flex; flex-direction: column; border: 1px solid #b6b6b6; }
      #bar { background: #f8f8f8; border-bottom: 1px solid #b6b6b6; padding: 3px 4px 1px; user-select: none; }
      .row { display: flex; flex-wrap: wrap; align-items: center; margin-bottom: 3px; }
      .grp { display: flex; align-items: center; margin-right: 6px; padding-right: 6px; border-right: 1px solid #ddd; }
      .grp:last-child { border-right: 0; }
      button, label.btn { min-width: 26px; height: 26px; padding: 0 6px; margin: 0 1px; border: 1px solid transparent; background: transparent;
        border-radius: 3px; font: inherit; color: #333; cursor: pointer; display: inline-flex; align-items: center; justify-content: center; }
      button:hover, label.btn:hover { background: #e4e4e4; border-color: #bcbcbc; }
      button.on { background: #d6e6fb; border-color: #8db2e3; }
      select { height: 26px; margin: 0 2px; border: 1px solid #bcbcbc; background: #fff; border-radius: 3px; font: inherit; }
      input[type=color] { position: absolute; width: 0; height: 0; opacity: 0; pointer-events: none; }
      .swatch { display: inline-block; width: 14px; height: 4px; margin-top: 1px; background: #000; }
      .col { display: flex; flex-direction: column; align-items: center; line-height: 1; }
      #ask { display: none; background: #fffbe6; border-bottom: 1px solid #e0d48a; padding: 4px 6px; align-items: center; gap: 6px; }
      #ask input { flex: 1; height: 24px; border: 1px solid #bcbcbc; border-radius: 3px; padding: 0 6px; font: inherit; }
      #ask button { border-color: #bcbcbc; background: #fff; }
      #ed { flex: 1; overflow: auto; padding: 8px 10px; outline: none; font-family: Calibri, "Segoe UI", sans-serif; font-size: 15px; line-height: 1.35; }
      #ed:empty:before { content: "Введіть текст…"; color: #999; }
      #ed table { border-collapse: collapse; } #ed td, #ed th { border: 1px solid #999; padding: 3px 6px; min-width: 40px; }
      #ed blockquote { margin: 6px 0 6px 12px; padding-left: 10px; border-left: 3px solid #ccc; color: #555; }
      #ed img { max-width: 100%; } #ed p { margin: 0 0 6px; }
      #src { flex: 1; display: none; width: 100%; border: 0; outline: none; resize: none; padding: 8px 10px; font: 13px Consolas, monospace; }
    </style>
    </head>
    <body>
    <div id="bar">
      <div class="row">
        <div class="grp">
          <button id="bSrc" title="Показати HTML-код" onclick="toggleSource()">&lt;/&gt; Source</button>
        </div>
        <div class="grp">
          <button title="Вирізати" onclick="cmd('cut')">✂</button>
          <button title="Копіювати" onclick="cmd('copy')">⧉</button>
        </div>
        <div class="grp">
          <button title="Скасувати (Ctrl+Z)" onclick="cmd('undo')">↶</button>
          <button title="Повторити (Ctrl+Y)" onclick="cmd('redo')">↷</button>
        </div>
        <div class="grp">
          <button title="Посилання" onclick="askLink()">🔗</button>
          <button title="Прибрати посилання" onclick="cmd('unlink')">⛓</button>
          <button title="Зображення за адресою (URL)" onclick="askImage()">🖼</button>
          <label class="btn" title="Зображення з файлу (скриншот також можна вставити Ctrl+V чи перетягнути в текст)">📷
            <input type="file" accept="image/*" id="imgFile" style="display:none" onchange="pickImage(this)"></label>
          <button title="Таблиця" onclick="askTable()">▦</button>
          <button title="Горизонтальна лінія" onclick="cmd('insertHorizontalRule')">―</button>
        </div>
        <div class="grp">
          <select id="vars" title="Вставити змінну" onchange="insertVar(this)">
            <option value="">Змінні…</option>
            <option>{date}</option><option>{time}</option><option>{datetime}</option>
            <option>{clipboard}</option><option>{cursor}</option><option>{input:Назва}</option>
          </select>
        </div>
      </div>
      <div class="row">
        <div class="grp">
          <select id="font" title="Шрифт" onchange="setFont(this)" style="width:100px">
            <option value="">Шрифт</option>
            <option>Calibri</option><option>Arial</option><option>Segoe UI</option><option>Times New Roman</option>
            <option>Verdana</option><option>Tahoma</option><option>Georgia</option><option>Courier New</option>
          </select>
          <select id="size" title="Розмір" onchange="setSize(this)" style="width:64px">
            <option value="">Розмір</option>
            <option>10</option><option>11</option><option>12</option><option>14</option><option>16</option>
            <option>18</option><option>20</option><option>24</option><option>28</option><option>36</option>
          </select>
        </div>
        <div class="grp">
          <button title="Жирний (Ctrl+B)" onclick="cmd('bold')"><b>B</b></button>
          <button title="Курсив (Ctrl+I)" onclick="cmd('italic')"><i>I</i></button>
          <button title="Підкреслений (Ctrl+U)" onclick="cmd('underline')"><u>U</u></button>
          <button title="Закреслений" onclick="cmd('strikeThrough')"><s>abc</s></button>
          <button title="Нижній індекс" onclick="cmd('subscript')">x<sub>2</sub></button>
          <button title="Верхній індекс" onclick="cmd('superscript')">x<sup>2</sup></button>
        </div>
        <div class="grp">
          <label class="btn" title="Колір тексту"><span class="col"><b>A</b><span class="swatch" id="swFore"></span></span>
            <input type="color" id="cFore" value="#000000" oninput="setColor('foreColor', this.value, 'swFore')"></label>
          <label class="btn" title="Колір виділення"><span class="col"><b style="background:#ffff66">ab</b><span class="swatch" id="swBack" style="background:#ffff66"></span></span>
            <input type="color" id="cBack" value="#ffff66" oninput="setColor('hiliteColor', this.value, 'swBack')"></label>
          <button title="Прибрати форматування" onclick="clearFmt()">Tₓ</button>
        </div>
        <div class="grp">
          <button title="Нумерований список" onclick="cmd('insertOrderedList')">1.</button>
          <button title="Маркований список" onclick="cmd('insertUnorderedList')">•</button>
          <button title="Зменшити відступ" onclick="cmd('outdent')">⇤</button>
          <button title="Збільшити відступ" onclick="cmd('indent')">⇥</button>
          <button title="Цитата" onclick="cmd('formatBlock','blockquote')">❞</button>
        </div>
        <div class="grp">
          <button title="По лівому краю" onclick="cmd('justifyLeft')">≡</button>
          <button title="По центру" onclick="cmd('justifyCenter')">☰</button>
          <button title="По правому краю" onclick="cmd('justifyRight')">≣</button>
          <button title="По ширині" onclick="cmd('justifyFull')">▤</button>
        </div>
      </div>
    </div>
    <div id="ask"><span id="askLabel"></span><input id="askInput"><button id="askOk">OK</button><button id="askCancel">Скасувати</button></div>
    <div id="ed" contenteditable="true" spellcheck="true"></div>
    <textarea id="src" spellcheck="false"></textarea>
    <script>
    const ed = document.getElementById('ed'), src = document.getElementById('src'), bar = document.getElementById('bar');
    let timer = 0, savedRange = null, inSource = false, askCb = null;

    try { document.execCommand('styleWithCSS', false, true); document.execCommand('defaultParagraphSeparator', false, 'p'); } catch (e) {}

    // Кнопки не забирають фокус, тож виділення в тексті зберігається.
    bar.addEventListener('mousedown', e => { if (!/^(SELECT|OPTION|INPUT)$/.test(e.target.tagName)) e.preventDefault(); });

    document.addEventListener('selectionchange', () => {
      const s = getSelection();
      if (s.rangeCount && ed.contains(s.anchorNode)) savedRange = s.getRangeAt(0).cloneRange();
    });
    function restore() {
      ed.focus();
      if (savedRange) { const s = getSelection(); s.removeAllRanges(); s.addRange(savedRange); }
    }
    function notify() {
      clearTimeout(timer);
      timer = setTimeout(() => chrome.webview.postMessage('h:' + (inSource ? src.value : ed.innerHTML)), 120);
    }
    function cmd(c, v) { if (inSource) return; restore(); document.execCommand(c, false, v || null); notify(); }
    function setFont(sel) { if (sel.value) cmd('fontName', sel.value); sel.selectedIndex = 0; }
    function setSize(sel) {
      if (!sel.value || inSource) return;
      const px = Math.round(parseFloat(sel.value) * 96 / 72);
      restore();
      document.execCommand('fontSize', false, '7');
      ed.querySelectorAll('font[size="7"]').forEach(f => { f.removeAttribute('size'); f.style.fontSize = px + 'px'; });
      ed.querySelectorAll('span[style*="xxx-large"]').forEach(f => { f.style.fontSize = px + 'px'; });
      sel.selectedIndex = 0; notify();
    }
    function setColor(c, value, swatch) { document.getElementById(swatch).style.background = value; cmd(c, value); }
    function clearFmt() { cmd('removeFormat'); cmd('unlink'); }
    function insertVar(sel) { if (sel.value) cmd('insertText', sel.value); sel.selectedIndex = 0; }

    function ask(label, def, cb) {
      const box = document.getElementById('ask'), input = document.getElementById('askInput');
      document.getElementById('askLabel').textContent = label;
      input.value = def; box.style.display = 'flex'; askCb = cb; input.focus(); input.select();
    }
    function closeAsk() { document.getElementById('ask').style.display = 'none'; askCb = null; }
    document.getElementById('askOk').onclick = () => { const v = document.getElementById('askInput').value, cb = askCb; closeAsk(); if (cb && v) { restore(); cb(v); } };
    document.getElementById('askCancel').onclick = () => { closeAsk(); restore(); };
    document.getElementById('askInput').addEventListener('keydown', e => {
      if (e.key === 'Enter') { e.preventDefault(); document.getElementById('askOk').click(); }
      if (e.key === 'Escape') document.getElementById('askCancel').click();
    });
    function askLink() { if (!inSource) ask('Адреса посилання:', 'https://', v => cmd('createLink', v)); }
    function askImage() { if (!inSource) ask('Адреса зображення (URL):', 'https://', v => cmd('insertImage', v)); }
    // Зображення: стискаємо до розумного розміру й вставляємо як data-URI (зберігається всередині шаблона).
    function shrinkImage(dataUrl, cb) {
      const im = new Image();
      im.onload = () => {
        const max = 1100; let w = im.naturalWidth, h = im.naturalHeight;
        if (w > max) { h = Math.round(h * max / w); w = max; }
        const c = document.createElement('canvas'); c.width = w; c.height = h;
        const x = c.getContext('2d'); x.fillStyle = '#fff'; x.fillRect(0, 0, w, h); x.drawImage(im, 0, 0, w, h);
        let out = c.toDataURL('image/png');
        if (out.length > 500000) out = c.toDataURL('image/jpeg', 0.82);
        cb(out);
      };
      im.src = dataUrl;
    }
    function addImageFile(file) {
      if (inSource) return;
      const r = new FileReader();
      r.onload = () => shrinkImage(r.result, url => cmd('insertImage', url));
      r.readAsDataURL(file);
    }
    function pickImage(inp) { if (inp.files && inp.files[0]) addImageFile(inp.files[0]); inp.value = ''; }
    function imageFilesOf(dt) { return [...((dt && dt.files) || [])].filter(f => f.type.startsWith('image/')); }
    ed.addEventListener('dragover', e => { if (imageFilesOf(e.dataTransfer).length) e.preventDefault(); });
    ed.addEventListener('drop', e => {
      const files = imageFilesOf(e.dataTransfer);
      if (files.length) { e.preventDefault(); files.forEach(addImageFile); }
    });
    function askTable() {
      if (inSource) return;
      ask('Таблиця: рядків × стовпців', '3x2', v => {
        const m = /^(\d+)\s*[x×х*]\s*(\d+)$/i.exec(v.trim()); if (!m) return;
        const r = Math.min(+m[1], 30), c = Math.min(+m[2], 12); let h = '<table>';
        for (let i = 0; i < r; i++) { h += '<tr>'; for (let j = 0; j < c; j++) h += '<td><br></td>'; h += '</tr>'; }
        cmd('insertHTML', h + '</table><p><br></p>');
      });
    }
    function toggleSource() {
      inSource = !inSource;
      document.getElementById('bSrc').classList.toggle('on', inSource);
      if (inSource) { src.value = ed.innerHTML; ed.style.display = 'none'; src.style.display = 'block'; src.focus(); }
      else { ed.innerHTML = src.value; src.style.display = 'none'; ed.style.display = 'block'; ed.focus(); }
      notify();
    }
    function setHtml(h) { ed.innerHTML = h || ''; src.value = h || ''; savedRange = null; }

    ed.addEventListener('input', notify);
    src.addEventListener('input', notify);
    // Вставка з буфера — лише текст і найпростіше оформлення, без чужих стилів сторінок.
    ed.addEventListener('paste', e => {
      const imgs = imageFilesOf(e.clipboardData);
      if (imgs.length) { e.preventDefault(); imgs.forEach(addImageFile); return; } // скриншот із буфера (Win+Shift+S)
      const t = e.clipboardData.getData('text/plain'), h = e.clipboardData.getData('text/html');
      if (!h && t) { e.preventDefault(); document.execCommand('insertText', false, t); }
    });
    document.addEventListener('keydown', e => {
      if (e.ctrlKey && (e.key === 's' || e.key === 'S' || e.key === 'ы' || e.key === 'і')) {
        e.preventDefault(); clearTimeout(timer);
        chrome.webview.postMessage('h:' + (inSource ? src.value : ed.innerHTML));
        chrome.webview.postMessage('save');
      }
    });
    // Колесо: якщо під курсором нема чого прокручувати в цьому напрямку — віддаємо його вікну програми.
    document.addEventListener('wheel', e => {
      if (e.ctrlKey || !e.deltaY) return;
      for (let el = e.target; el && el.nodeType === 1; el = el.parentElement) {
        const o = getComputedStyle(el).overflowY;
        if ((o === 'auto' || o === 'scroll') && el.scrollHeight > el.clientHeight + 1
            && (e.deltaY < 0 ? el.scrollTop > 0 : el.scrollTop + el.clientHeight < el.scrollHeight - 1)) return;
      }
      e.preventDefault();
      const px = e.deltaMode === 1 ? e.deltaY * 33 : e.deltaMode === 2 ? e.deltaY * 600 : e.deltaY;
      chrome.webview.postMessage('w:' + Math.round(px));
    }, { passive: false });
    chrome.webview.postMessage('ready');
    </script>
    </body>
    </html>
    """;
}
