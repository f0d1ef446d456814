/*
 * Shows a borderless, always-on-top toast in the bottom-right corner asking whether to turn a
 * phrase the user typed by hand several times into a template. ShowFor keeps at most one toast at
 * a time in the static _current, closing the previous one before showing the next. A one-second
 * timer counts down from SecondsToLive and restarts the count while the pointer is over a button
 * or the cross. A left click closes the toast and then runs the create or ignore callback.
 * OnFormClosed stops and disposes the timer and releases the _current slot.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelbeVio;

/// <summary>
/// Пропонує користувачу перетворити на шаблон фразу, яку він неодноразово
/// набирав вручну. Повідомлення не забирає фокус, з'являється внизу справа
/// й закривається само, якщо над ним немає миші.
/// </summary>
public sealed class PhraseToast : Form
{
    /// <summary>
    /// Added to the window style in CreateParams: the tool-window style keeps the toast out of the
    /// taskbar and Alt+Tab, and the no-activate style stops clicks from taking focus away from the
    /// window the user is typing in.
    /// </summary>
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int Pad = 12;
    private const int W = 380;
    private const int SecondsToLive = 30;
    private const int ButtonH = 30;

    /// <summary>
    /// Ticks once a second, so _left counts whole seconds and the toast closes about 30 seconds
    /// after the pointer last left a button.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly Action _create;
    private readonly Action _ignore;
    private readonly string _header;
    private readonly string _quote;
    private readonly int _headH;
    private readonly int _quoteH;
    private int _left = SecondsToLive;
    /// <summary>
    /// Index of the area under the pointer, as returned by HitTest: 0 create, 1 ignore, 2 close, -1
    /// none.
    /// </summary>
    private int _hot = -1;

    private static PhraseToast? _current;

    private PhraseToast(string phrase, int times, Action create, Action ignore)
    {
        _create = create;
        _ignore = ignore;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        BackColor = Theme.Card;
        Font = new("Segoe UI", 9f);
        _header = Loc.F("Цю фразу ви набрали вручну вже {0}×. Створити з неї шаблон?", times);
        // Long phrases are cut so the toast stays small. A 200-character phrase shows its first
        // 140 characters followed by "…".
        _quote = "«" + (phrase.Length > 140 ? phrase[..140] + "…" : phrase) + "»";
        // The quote wraps at 356 px and the header at 332 px, leaving room for the close cross.
        // OnPaint must draw with the same widths or the measured heights will not fit the text.
        _quoteH = TextRenderer.MeasureText(_quote, Font, new(W - 24, 1000), TextFormatFlags.WordBreak).Height;
        _headH = TextRenderer.MeasureText(_header, Font, new(W - 24 - 24, 1000), TextFormatFlags.WordBreak).Height;
        // With a 20 px header and 16 px quote: 12+20+6+16+12+30+12 = 108.
        ClientSize = new(W, Pad + _headH + 6 + _quoteH + Pad + ButtonH + Pad);
        // Fallback work area for when no primary screen is reported.
        var work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        // Унизу справа.
        Location = new(work.Right - Width - 16, work.Bottom - Height - 16);
        _timer.Tick += (_, _) =>
        {
            // Hovering a button or the cross keeps the toast open by resetting the countdown on
            // every tick.
            if (_hot >= 0)
            {
                _left = SecondsToLive;
                return;
            }
            // The pre-decrement closes the toast on the 30th tick after the last reset.
            if (--_left <= 0)
            {
                Close();
            }
        };
        _timer.Start();
    }

    public static void ShowFor(string phrase, int times, Action create, Action ignore)
    {
        // The old toast is closed before the new one is assigned, so its OnFormClosed sees itself
        // as _current and clears the slot.
        _current?.Close();
        _current = new(phrase, times, create, ignore);
        _current.Show();
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            return cp;
        }
    }

    /// <summary>Кнопки «Створити шаблон» і «Не пропонувати» внизу зліва,
    /// хрестик закриття вгорі справа.</summary>
    private Rectangle CreateRect => new(Pad, Height - Pad - ButtonH, 150, ButtonH);
    /// <summary>
    /// Starts at 170, which leaves an 8 px gap after CreateRect (12 + 150 = 162). It ends at 310.
    /// </summary>
    private Rectangle IgnoreRect => new(170, Height - Pad - ButtonH, 140, ButtonH);
    /// <summary>
    /// 24 px wide, 6 px in from the right edge as from the top.
    /// </summary>
    private Rectangle CloseRect => new(Width - 24 - 6, 6, 24, 22);

    private int HitTest(Point p) =>
        CreateRect.Contains(p) ? 0 : IgnoreRect.Contains(p) ? 1 : CloseRect.Contains(p) ? 2 : -1;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var outline = new Pen(Theme.Accent, 1.5f))
        {
            // Width - 1 and Height - 1 keep the right and bottom edges of the outline inside the
            // client area.
            g.DrawRectangle(outline, 0, 0, Width - 1, Height - 1);
        }
        TextRenderer.DrawText(g, _header, Font, new Rectangle(Pad, Pad, W - 24 - 24, _headH),
            Theme.TextColor, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, _quote, Font, new Rectangle(Pad, Pad + _headH + 6, W - 24, _quoteH),
            Theme.Dim, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, "✕", Font, CloseRect,
            _hot == 2 ? Theme.TextColor : Theme.Dim,
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        DrawButton(g, CreateRect, Loc.T("Створити шаблон"), primary: true, _hot == 0);
        DrawButton(g, IgnoreRect, Loc.T("Не пропонувати"), primary: false, _hot == 1);
    }

    private void DrawButton(Graphics g, Rectangle r, string text, bool primary, bool hot)
    {
        var bg = primary
            ? (hot ? Theme.AccentHover : Theme.Accent)
            : (hot ? Theme.Hover : Theme.Chip);
        using (var path = Theme.Rounded(r, 6))
        using (var b = new SolidBrush(bg))
        {
            g.FillPath(b, path);
        }
        TextRenderer.DrawText(g, text, Font, r, primary ? Theme.OnAccent : Theme.TextColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The form repaints only when the hovered area changes, not on every mouse move.
        var h = HitTest(e.Location);
        if (h != _hot)
        {
            _hot = h;
            Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Clearing the hover state here lets the countdown resume once the pointer leaves the
        // toast.
        if (_hot != -1)
        {
            _hot = -1;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        switch (HitTest(e.Location))
        {
            // The toast is closed before the callback runs, so the callback starts with this toast
            // already gone.
            case 0: Close(); _create(); break;
            case 1: Close(); _ignore(); break;
            case 2: Close(); break;
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _timer.Stop();
        _timer.Dispose();
        // This guard stops a closing older toast from clearing the reference to a newer one.
        if (ReferenceEquals(_current, this))
        {
            _current = null;
        }
        base.OnFormClosed(e);
    }
}
