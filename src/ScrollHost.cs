using System.Reflection;
using System.Runtime.InteropServices;

namespace WelbeVio;

/// <summary>
/// Внутрішня прокрутка вмісту вікна. Тонка кастомна смуга справа: нативна WS_VSCROLL
/// смуга Win32 отримує WM_MOUSELEAVE після кожного кліку по стрілці й миттєво
/// перескакує на порожній перегляд. Коліщатко миші працює навіть над дочірніми
/// елементами — перехоплюємо через IMessageFilter.
/// </summary>
public sealed class ScrollHost : Panel, IMessageFilter
{
    const int BarW = 10, Gap = 6;
    readonly Control _content;
    readonly ThinScrollBar _bar;
    int _offset;
    /// <summary>
    /// Мінімальна висота вмісту: якщо вікно нижче, з'являється прокрутка,
    /// а вміст не стискається.
    /// </summary>
    public int MinContentHeight { get; set; } = 400;

    public ScrollHost(Control content)
    {
        _content = content;
        // Інакше Dock вимушує вміст займати всю клієнтську область (скролу нема).
        _content.Dock = DockStyle.None;
        _bar = new ThinScrollBar
        {
            Visible = false,
            TrackBack = Theme.Surface,
            GetState = () => (ContentHeight, ClientSize.Height, _offset),
            SetOffset = (o, dragging) => ScrollTo(o, dragging),
        };
        _bar.DragEnded += Flush;
        Controls.Add(_content);
        Controls.Add(_bar);
        _bar.BringToFront();
        BackColor = Color.Transparent;
        // The filter is registered for the whole application and sees every wheel message. Dispose
        // removes it again.
        Application.AddMessageFilter(this);
        _coalesce.Tick += (_, _) =>
        {
            _coalesce.Stop();
            // Re-clamp at apply time, because a layout change may have lowered MaxOffset since
            // this offset was queued. A value of -1 means nothing is pending.
            if (_pending >= 0) { var p = _pending; _pending = -1; Apply(Math.Clamp(p, 0, MaxOffset)); }
        };
        // Подвійна буферизація вмісту зменшує мерехтіння під час прокрутки.
        try
        {
            // DoubleBuffered is protected on Control, so it is set through reflection. If that
            // fails, content still scrolls, only with more flicker.
            typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(_content, true);
        }
        catch { }
    }

    public int ScrollOffset => _offset;

    // Зсуви, що надходять частіше ніж раз на 16 мс, накопичуються; таймер
    // застосовує останній із них одним кроком.
    int _pending = -1;
    readonly System.Windows.Forms.Timer _coalesce = new() { Interval = 16 };

    // Коли дочірній елемент отримує фокус поза видимою частиною — прокручуємо до нього.
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Only controls that are already inside the content when the handle is created get the
        // Enter hook.
        Hook(_content);
    }

    void Hook(Control c)
    {
        foreach (Control child in c.Controls)
        {
            child.Enter += (s, _) =>
            {
                if (s is Control cc) Reveal(cc);
            };
            Hook(child);
        }
    }

    void Reveal(Control c)
    {
        try
        {
            // The control's bounds are taken in this panel's client coordinates. For example, with
            // an offset of 100 and a control at top -30, it scrolls to 100 - 30 - 8 = 62, leaving
            // an 8 px margin.
            var rc = RectangleToClient(c.RectangleToScreen(c.ClientRectangle));
            if (rc.Height >= ClientSize.Height)
            {
                // Елемент не менший за видиму область — не прокручуємо.
                return;
            }
            // Прокручуємо лише тоді, коли елемент виходить за межі видимої частини.
            if (rc.Top < 0) ScrollTo(_offset + rc.Top - 8);
            else if (rc.Bottom > ClientSize.Height) ScrollTo(_offset + rc.Bottom - ClientSize.Height + 8);
        }
        catch { }
    }

    // Фільтр повідомлень зареєстрований на рівні Application — знімаємо його.
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Application.RemoveMessageFilter(this);
            _coalesce.Dispose();
        }
        base.Dispose(disposing);
    }

    // Висота вмісту не менша за клієнтську область і за MinContentHeight.
    int ContentHeight => Math.Max(MinContentHeight, ClientSize.Height);
    int MaxOffset => Math.Max(0, ContentHeight - ClientSize.Height);

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        bool scrollable = MaxOffset > 0;
        // Resizing can lower MaxOffset, so the stored offset is pulled back into range before the
        // content is placed.
        _offset = Math.Clamp(_offset, 0, MaxOffset);
        // The content yields the bar width plus the gap only while scrolling is possible. For
        // example, a 300 px client gives 300 - 16 = 284 px of content.
        int cw = ClientSize.Width - (scrollable ? BarW + Gap : 0);
        _content.SetBounds(0, -_offset, Math.Max(0, cw), ContentHeight);
        _bar.SetBounds(ClientSize.Width - BarW, 2,
            BarW, Math.Max(0, ClientSize.Height - 4));
        if (_bar.Visible != scrollable) _bar.Visible = scrollable;
        _bar.Invalidate();
    }

    /// <summary>smooth: зліпити серію кроків в одне перемалювання.</summary>
    public void ScrollTo(int offset, bool smooth = false)
    {
        offset = Math.Clamp(offset, 0, MaxOffset);
        // Steps are coalesced only if the last applied move was under 16 ms ago. Otherwise the
        // step applies at once, so a single step never waits for the timer.
        if (smooth && Environment.TickCount64 - _lastMove < 16)
        {
            _pending = offset;
            if (!_coalesce.Enabled) _coalesce.Start();
            return;
        }
        Apply(offset);
    }

    /// <summary>Кінець перетягування — одразу застосувати відкладений зсув,
    /// не чекаючи таймера.</summary>
    void Flush()
    {
        _coalesce.Stop();
        if (_pending >= 0) { var p = _pending; _pending = -1; Apply(Math.Clamp(p, 0, MaxOffset)); }
    }

    long _lastMove;
    const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint hWnd, nint after,
        int x, int y, int cx, int cy, uint flags);

    void Apply(int offset)
    {
        // An unchanged offset skips the move and leaves _lastMove as it was.
        if (offset == _offset) return;
        _offset = offset;
        // _offset must be set before the move, because OnLayout and the bar's GetState read it.
        _lastMove = Environment.TickCount64;
        // Зсуваємо вміст напряму через SetWindowPos, без перерозкладки панелі.
        if (_content.IsHandleCreated)
            SetWindowPos(_content.Handle, nint.Zero, 0, -_offset, 0, 0,
                SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        else _content.Top = -_offset;
        _bar.Invalidate();
        // Update paints the bar right away instead of waiting for the next WM_PAINT.
        _bar.Update();
    }

    // --- Прокрутка колесом миші ------------------------------------

    public void ScrollBy(int pixels) => ScrollTo(_offset + pixels);

    /// <summary>
    /// Чи може багаторядкове поле саме прокрутитися в напрямку колеса —
    /// тоді колесо лишаємо йому.
    /// </summary>
    static bool CanScroll(TextBoxBase tb, int delta)
    {
        if (!tb.Multiline || !tb.IsHandleCreated) return false;
        if ((GetWindowLong(tb.Handle, GWL_STYLE) & WS_VSCROLL) == 0) return false;
        var si = new ScrollInfo { cbSize = Marshal.SizeOf<ScrollInfo>(), fMask = SIF_RANGE | SIF_PAGE | SIF_POS | SIF_TRACKPOS };
        if (!GetScrollInfo(tb.Handle, SB_VERT, ref si)) return false;
        int page = Math.Max(1, si.nPage);
        if (si.nMax - si.nMin + 1 <= page) return false; // увесь текст уже на екрані
        // A positive delta is wheel up. For example, with nMin 0, nMax 99, a page of 20 and a
        // position of 80, 80 + 20 <= 99 is false: the field is at its end, so the panel scrolls
        // instead.
        return delta > 0 ? si.nPos > si.nMin : si.nPos + page <= si.nMax;
    }

    // Дає змогу пропустити колесо певним елементам, щоб вони обробили його самі.
    public Func<Control, bool>? WheelPassThrough { get; set; }

    public bool PreFilterMessage(ref Message m)
    {
        const int WM_MOUSEWHEEL = 0x020A;
        const int MK_CONTROL = 0x0008;
        if (m.Msg != WM_MOUSEWHEEL || !Visible || MaxOffset == 0)
            return false;
        try
        {
            var screen = Cursor.Position;
            if (!RectangleToScreen(ClientRectangle).Contains(screen)) return false;
            var h = WindowFromPoint(screen);
            Control? c = null;
            while (h != nint.Zero && (c = FromHandle(h)) == null) h = GetParent(h);
            if (c == null || (c != this && !Contains(c))) return false;

            // The high word of WParam is the signed wheel delta, and the low word holds the key
            // flags.
            int delta = (short)((long)m.WParam >> 16);
            if ((m.WParam & MK_CONTROL) != 0) return false; // Ctrl+колесо — масштаб

            // Check every ancestor between the hit control and this panel. Any one that wants the
            // wheel keeps it.
            for (Control? p = c; p != null && p != this; p = p.Parent)
            {
                if (WheelPassThrough?.Invoke(p) == true) return false;
                if (p is TextBoxBase tb && CanScroll(tb, delta)) return false;
                if (p is ComboBox cb && cb.DroppedDown) return false;
            }
            // 60 пікселів на один крок колеса (120 одиниць).
            ScrollBy(-delta * 60 / 120);
            // Returning true swallows the message, so no child scrolls as well.
            return true;
        }
        catch { return false; }
    }

    [DllImport("user32.dll")] static extern nint WindowFromPoint(Point p);
    [DllImport("user32.dll")] static extern nint GetParent(nint hWnd);
    [DllImport("user32.dll")] static extern bool GetScrollInfo(nint hWnd, int bar, ref ScrollInfo si);
    [DllImport("user32.dll")] static extern int GetWindowLong(nint hWnd, int index);
    const int GWL_STYLE = -16, WS_VSCROLL = 0x00200000, SB_VERT = 1, SIF_POS = 4, SIF_RANGE = 1, SIF_PAGE = 2, SIF_TRACKPOS = 0x10;
    [StructLayout(LayoutKind.Sequential)]
    struct ScrollInfo
    {
        public int cbSize, fMask, nMin, nMax, nPage, nPos, nTrackPos;
    }
}
