/*
 * Shows a borderless, topmost window beside the cursor listing files that can be dragged out one
 * at a time as real file drops. ShowFor keeps only existing files and replaces any window already
 * open, since one instance is tracked in a static field. The form's timer, mouse handlers and
 * StartDrag share the hover row, press point and dragging flag: a press records a row, moving more
 * than 4 pixels starts the drag, and an accepted drop removes that file and shrinks the window.
 * The window closes on its close mark, on an empty list, or after 25 idle seconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WelbeVio;

/// <summary>
/// A small borderless window near the cursor that offers files for dragging, e.g. into a chat
/// or an email.
/// <para/>
/// The files are handed out with real DoDragDrop(FileDrop), so dropping copies an actual file;
/// a file that was dropped leaves the list. The window closes after SecondsToLive seconds
/// without hover or drag, on the "✕" button, or when no file is left.
/// </summary>
public sealed class FileDragForm : Form
{
    /// <summary>
    /// NOACTIVATE keeps the window from taking focus from the app the user is working in, and
    /// TOOLWINDOW keeps it off the taskbar and Alt+Tab.
    /// </summary>
    private const int WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    const int HeaderH = 30, RowH = 34, Pad = 8, SecondsToLive = 25;

    static FileDragForm? _current;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly List<string> _files;
    readonly Dictionary<string, Image?> _icons = new();
    /// <summary>
    /// _hot is the hovered row and _downIndex the row pressed with the left button; -1 means none.
    /// </summary>
    int _left = SecondsToLive, _hot = -1, _downIndex = -1;
    Point _downAt;
    bool _dragging;

    private FileDragForm(List<string> files)
    {
        _files = files;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        BackColor = Theme.Card;
        // An icon that cannot be read is stored as null, and its row is drawn without one. The
        // extracted icon is disposed once its bitmap copy is made.
        foreach (var f in files)
            try { using var icon = System.Drawing.Icon.ExtractAssociatedIcon(f); _icons[f] = icon?.ToBitmap(); }
            catch { _icons[f] = null; }
        FitSize();
        var work = Screen.FromPoint(Cursor.Position).WorkingArea;
        var at = new Point(Cursor.Position.X + 18, Cursor.Position.Y + 18);
        // Math.Max keeps the upper bound at or above the lower one, since Math.Clamp throws when
        // min exceeds max, as it would for a window wider or taller than the working area.
        at.X = Math.Clamp(at.X, work.Left, Math.Max(work.Left, work.Right - Width));
        at.Y = Math.Clamp(at.Y, work.Top, Math.Max(work.Top, work.Bottom - Height));
        Location = at;
        // Each one-second tick while hovered or dragging restarts the 25-second countdown;
        // otherwise it counts down and closes at zero.
        _timer.Tick += (_, _) => { if (_dragging || _hot >= 0) _left = SecondsToLive; else if (--_left <= 0) Close(); };
        _timer.Start();
    }

    public static void ShowFor(IEnumerable<string> files)
    {
        var ok = files.Where(File.Exists).ToList();
        if (ok.Count == 0) return;
        // Only one window exists at a time; the previous one is closed before the new one is
        // registered.
        _current?.Close();
        _current = new FileDragForm(ok);
        _current.Show();
    }

    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW; return cp; }
    }

    /// <summary>
    /// Height grows with the list: three files give 30 + 3 × 34 + 8 = 140.
    /// </summary>
    void FitSize() => ClientSize = new Size(340, HeaderH + _files.Count * RowH + Pad);
    /// <summary>
    /// Rows are 30 pixels tall in 34-pixel slots, leaving a 4-pixel gap; with width 340 each row is
    /// 324 wide.
    /// </summary>
    Rectangle RowRect(int i) => new(Pad, HeaderH + i * RowH, Width - Pad * 2, HeaderH);
    Rectangle CloseRect => new(Width - HeaderH, 4, 24, 22);
    int RowAt(Point p)
    {
        for (int i = 0; i < _files.Count; i++) if (RowRect(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var p = new Pen(Theme.Accent, 1.5f)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        TextRenderer.DrawText(g, Loc.T("📎 Перетягніть файл у чат чи лист"), Font,
            new Rectangle(10, 0, Width - 50, HeaderH), Theme.Dim, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, "✕", Font, CloseRect, Theme.Dim, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        for (int i = 0; i < _files.Count; i++)
        {
            var r = RowRect(i);
            using (var path = Theme.Rounded(r, 8))
            using (var b = new SolidBrush(i == _hot ? Theme.Accent : Theme.Chip))
                g.FillPath(b, path);
            // Files whose icon could not be read hold null and are drawn with text only.
            if (_icons.GetValueOrDefault(_files[i]) is { } ic)
                g.DrawImage(ic, new Rectangle(r.Left + 8, r.Top + (r.Height - 18) / 2, 18, 18));
            TextRenderer.DrawText(g, Path.GetFileName(_files[i]), Font,
                new Rectangle(r.Left + 32, r.Top, r.Width - 40, r.Height),
                i == _hot ? Theme.OnAccent : Theme.TextColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hot = RowAt(e.Location);
        if (hot != _hot) { _hot = hot; Cursor = hot >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
        // A drag starts only after the left button moves more than 4 pixels in either axis from a
        // press that landed on a row.
        if (e.Button == MouseButtons.Left && _downIndex >= 0 && !_dragging
            && (Math.Abs(e.X - _downAt.X) > 4 || Math.Abs(e.Y - _downAt.Y) > 4))
            StartDrag(_downIndex);
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hot != -1) { _hot = -1; Invalidate(); }
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        if (CloseRect.Contains(e.Location)) { Close(); return; }
        _downAt = e.Location;
        _downIndex = RowAt(e.Location);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _downIndex = -1;
    }

    void StartDrag(int index)
    {
        if (index < 0 || index >= _files.Count) return;
        var path = _files[index];
        _dragging = true;
        try
        {
            var data = new DataObject();
            data.SetData(DataFormats.FileDrop, new[] { path });
            // DoDragDrop blocks until the drop ends; any effect other than None means the target
            // took the file, so it leaves the list.
            if (DoDragDrop(data, DragDropEffects.Copy) != DragDropEffects.None)
            {
                _files.RemoveAt(index);
                if (_files.Count == 0) { Close(); return; }
                FitSize();
            }
        }
        catch { }
        finally { _dragging = false; _downIndex = -1; _hot = -1; Invalidate(); }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _timer.Stop(); _timer.Dispose();
        foreach (var ic in _icons.Values) ic?.Dispose();
        // Checks identity so that a window which is no longer current cannot clear the reference
        // to a newer one.
        if (_current == this) _current = null;
        base.OnFormClosed(e);
    }
}
