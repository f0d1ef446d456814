/*
 * Owner-draws a TreeView whose rows are either folder headers (tagged with FolderTag) or snippets
 * (tagged with Snippet), painting hover, selection, drop-target and insertion-line states itself
 * in OnDrawNode. The native scrollbars are stripped from the window style, and a ThinScrollBar
 * child is driven through two delegates: one reports the visible-row count, rows per page and top
 * index, and the other scrolls by setting TopNode. Those figures come from walking NextVisibleNode
 * from the first root node, so collapsed children never count. Hover, drop target and insertion
 * line are each set through a member that repaints only when the value actually changes.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WelbeVio;

/// <summary>TreeView rendered entirely with GDI+ for a modern look.</summary>
public sealed class ModernTree : TreeView
{
    /// <summary>
    /// Node under the mouse; it gets the hover pill only when it is not also selected, and it is
    /// changed only through SetHot.
    /// </summary>
    TreeNode? _hot;
    /// <summary>
    /// Keyed by snippet Id; only key presence is read here, to decide whether a row shows the
    /// keyboard icon.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string> SnippetKeys { get; set; } = new();
    /// <summary>
    /// Case-insensitive comparer, so a folder path matches its hotkey entry regardless of letter
    /// case.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string> FolderKeys { get; set; } = new(StringComparer.CurrentCultureIgnoreCase);
    readonly Font _nameFont = new("Segoe UI", 10.5f);
    readonly Font _folderFont = new("Segoe UI Semibold", 10.5f);
    readonly Font _smallFont = new("Segoe UI", 8.5f);
    /// <summary>Thin custom scrollbar that replaces the native one.</summary>
    readonly ThinScrollBar _bar;
    const int WS_VSCROLL = 0x00200000, WS_HSCROLL = 0x00100000, TVS_NOHSCROLL = 0x00008000, GWL_STYLE = -16;
    const int WM_NCCALCSIZE = 0x0083;
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    static extern int SetWindowLong(IntPtr h, int i, int v);
    /// <summary>
    /// When non-empty, its ranges wash matching parts of snippet names and give matching
    /// abbreviation chips a stronger fill.
    /// </summary>
    public SearchQuery? Highlight { get; set; }
    /// <summary>
    /// In flat mode, root-level snippets start at x=16 with no chevron gap and show their group
    /// path after the name.
    /// </summary>
    public bool FlatResults { get; set; }
    TreeNode? _dropTarget;
    /// <summary>
    /// The matching row gets an accent outline; setting the same reference again causes no repaint.
    /// </summary>
    public TreeNode? DropTarget { get => _dropTarget; set { if (ReferenceEquals(_dropTarget, value)) return; _dropTarget = value; Invalidate(); } }
    public TreeNode? LineNode { get; private set; }
    public bool LineAfter { get; private set; }
    /// <summary>
    /// The line is drawn at the top of the node's row, or at its bottom when after is true; the
    /// control repaints only if either value changed.
    /// </summary>
    public void SetLine(TreeNode? node, bool after)
    {
        if (ReferenceEquals(LineNode, node) && LineAfter == after) return;
        LineNode = node; LineAfter = after; Invalidate();
    }

    public ModernTree()
    {
        DoubleBuffered = true;
        DrawMode = TreeViewDrawMode.OwnerDrawAll;
        BorderStyle = BorderStyle.None;
        BackColor = Theme.Card;
        ShowLines = false;
        ShowPlusMinus = false;
        ShowRootLines = false;
        FullRowSelect = true;
        HideSelection = false;
        // ItemHeight 30 is the row height OnDrawNode paints, and Indent 20 matches its per-level
        // step.
        ItemHeight = 30;
        Indent = 20;
        _bar = new ThinScrollBar { Visible = false, TrackBack = Theme.Card };
        // The tuple is (total visible rows, rows per page, top row index); a 300px-tall client
        // gives 300/30 = 10 rows per page, and the Max(1, …) guards keep a zero height or zero
        // ItemHeight from yielding 0 or dividing by zero.
        _bar.GetState = () => (CountVisible(), Math.Max(1, ClientSize.Height / Math.Max(1, ItemHeight)), TopIndex());
        // Only the first argument, the target top row, is used.
        _bar.SetOffset = (o, _) => ScrollToIndex(o);
        Controls.Add(_bar);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // Asks the native control not to show a horizontal scrollbar at all.
            cp.Style |= TVS_NOHSCROLL;
            return cp;
        }
    }

    protected override void WndProc(ref Message m)
    {
        // The tree keeps the scroll pipeline for programmatic positioning but its non-client
        // paint draws the native scrollbar — strip WS_*SCROLL once the handle exists.
        if (m.Msg == WM_NCCALCSIZE && IsHandleCreated)
        {
            int style = GetWindowLong(Handle, GWL_STYLE);
            if ((style & (WS_VSCROLL | WS_HSCROLL)) != 0) SetWindowLong(Handle, GWL_STYLE, style & ~(WS_VSCROLL | WS_HSCROLL));
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Counts every row that can be scrolled to; this is a full walk, repeated on each call.
    /// </summary>
    int CountVisible()
    {
        int c = 0;
        for (var n = Nodes.Count > 0 ? Nodes[0] : null; n != null; n = n.NextVisibleNode) c++;
        return c;
    }
    /// <summary>
    /// Position of TopNode in the visible-row sequence; returns 0 when the tree is empty or TopNode
    /// is not found.
    /// </summary>
    int TopIndex()
    {
        var top = TopNode; int i = 0;
        var n = Nodes.Count > 0 ? Nodes[0] : null;
        while (n != null) { if (ReferenceEquals(n, top)) return i; n = n.NextVisibleNode; i++; }
        return 0;
    }
    /// <summary>
    /// An index past the end stops at the last visible node, and a negative index leaves the first
    /// node; TopNode is assigned only when it would change.
    /// </summary>
    void ScrollToIndex(int index)
    {
        var n = Nodes.Count > 0 ? Nodes[0] : null;
        int i = 0;
        while (i < index && n?.NextVisibleNode != null) { n = n.NextVisibleNode; i++; }
        if (n != null && !ReferenceEquals(n, TopNode)) TopNode = n;
    }
    /// <summary>
    /// The bar is 10px wide with a 2px inset top and bottom; showing or hiding it repaints the
    /// whole tree because rows shrink by 12px while it is visible.
    /// </summary>
    void SyncBar()
    {
        bool need = _bar.Needed;
        int w = 10;
        _bar.SetBounds(ClientSize.Width - w, 2, w, Math.Max(0, ClientSize.Height - 4));
        if (_bar.Visible != need) { _bar.Visible = need; Invalidate(); }
        _bar.Invalidate();
    }
    protected override void OnResize(EventArgs e) { base.OnResize(e); SyncBar(); }
    protected override void OnAfterSelect(TreeViewEventArgs e) { base.OnAfterSelect(e); SyncBar(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Re-syncs the bar only when the top node or the visible count differs from the previous
        // paint, which picks up scrolling and node changes made outside the overridden handlers.
        if (!ReferenceEquals(_lastTop, TopNode) || _lastCount != CountVisible())
        { _lastTop = TopNode; _lastCount = CountVisible(); SyncBar(); }
    }

    TreeNode? _lastTop;
    int _lastCount;

    /// <summary>Fires when the hovered node changes.</summary>
    public event Action<TreeNode?>? HotChanged;

    /// <summary>
    /// Same-node calls return early, so mouse moves within one row neither repaint nor raise
    /// HotChanged.
    /// </summary>
    void SetHot(TreeNode? node)
    {
        if (ReferenceEquals(node, _hot)) return;
        _hot = node; Invalidate(); HotChanged?.Invoke(node);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        SetHot(GetNodeAt(e.Location));
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Faster than the OS step, clamped, and we finalise hover ourselves.
        ScrollByWheel(e.Delta);
        // Base is not called, so the control's own wheel scrolling does not run; marking the event
        // handled keeps it from propagating further.
        if (e is HandledMouseEventArgs h) h.Handled = true;
    }

    public void ScrollByWheel(int delta)
    {
        // Three rows per 120-unit notch, and at least three for smaller deltas: delta 120 gives 3,
        // delta -360 gives 9 rows down.
        int step = Math.Max(1, Math.Abs(delta) / 120) * 3;
        int target = TopIndex() + (delta > 0 ? -step : step);
        // Last valid top index: 50 visible rows with a 10-row page gives maxTop 40, so the final
        // page stays full.
        int maxTop = Math.Max(0, CountVisible() - Math.Max(1, ClientSize.Height / Math.Max(1, ItemHeight)));
        ScrollToIndex(Math.Clamp(target, 0, maxTop));
        SyncBar();
        // Rows moved under a stationary pointer, so hover is recomputed from the cursor position.
        SetHot(GetNodeAt(PointToClient(Cursor.Position)));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        SetHot(null);
    }

    protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
    {
        base.OnNodeMouseClick(e);
        // Make clicking anywhere on a folder row toggle it (TreeView default only toggles
        // on the +/- glyph).
        if (e.Button == MouseButtons.Left && e.Node.Tag is FolderTag) e.Node.Toggle();
    }

    /// <summary>
    /// Expanding or collapsing changes the visible count, so the bar's range and visibility are
    /// refreshed.
    /// </summary>
    protected override void OnAfterExpand(TreeViewEventArgs e) { base.OnAfterExpand(e); SyncBar(); Invalidate(); }
    protected override void OnAfterCollapse(TreeViewEventArgs e) { base.OnAfterCollapse(e); SyncBar(); Invalidate(); }

    protected override void OnDrawNode(DrawTreeNodeEventArgs e)
    {
        var node = e.Node;
        // Rows with no node or with zero height are skipped entirely.
        if (node == null || e.Bounds.Height <= 0) return;   // collapsed child being re-measured at height 0
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int rh = ItemHeight;
        // The row stops 12px short of the right edge when the bar is visible (10px bar plus a
        // gap), so nothing paints under it.
        var row = new Rectangle(0, e.Bounds.Top, ClientSize.Width - (_bar.Visible ? 12 : 0), rh);
        // Clear the whole row (including indent area) so no stale pixels remain.
        using (var bg = new SolidBrush(Theme.Card)) g.FillRectangle(bg, row);
        // Selection takes precedence: a selected row never also gets the hover colour.
        bool selected = node == SelectedNode;
        bool hot = node == _hot && !selected;

        if (selected || hot)
        {
            var pillRect = new Rectangle(row.Left + 6, row.Top + 1, row.Width - 12, row.Height - 2);
            using var pill = Theme.Rounded(pillRect, 6);
            using var b = new SolidBrush(selected ? Theme.Accent : Theme.Hover);
            g.FillPath(b, pill);
        }

        if (node == LineNode)
        {
            // The 3px line sits one pixel inside the row, at Top+1 or Bottom-1.
            int y = LineAfter ? row.Bottom - 2 : row.Top;
            using var pen = new Pen(Theme.Accent, 3f);
            g.DrawLine(pen, row.Left + 8, y + 1, row.Right - 8, y + 1);
        }

        if (node == _dropTarget)
        {
            // The ring rectangle is one pixel narrower and shorter than the pill, which keeps the
            // 2px pen inside the row.
            using var ring = Theme.Rounded(new Rectangle(row.Left + 6, row.Top + 1, row.Width - 13, row.Height - 3), 6);
            using var pen = new Pen(Theme.Accent, 2f);
            g.DrawPath(pen, ring);
        }

        Color textColor = selected ? Theme.OnAccent : Theme.TextColor;
        Color dim = selected ? Theme.Blend(Theme.OnAccent, Theme.Accent, 0.3f) : Theme.Dim;
        // Content x-origin: a level-2 node gives 16 + 40 = 56.
        int indent = 16 + node.Level * 20;
        int mid = row.Top + rh / 2;

        // Folder rows lay out right to left: the item count ends at Right-18, an optional keyboard
        // icon takes 22px before it, and the name gets whatever width remains.
        if (node.Tag is FolderTag folder)
        {
            // Expand/collapse chevron
            using var chev = new Pen(dim, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            if (node.IsExpanded)
                g.DrawLines(chev, new[] { new Point(indent, mid - 2), new Point(indent + 4, mid + 2), new Point(indent + 8, mid - 2) });
            else
                g.DrawLines(chev, new[] { new Point(indent + 2, mid - 4), new Point(indent + 6, mid), new Point(indent + 2, mid + 4) });

            // The colour dot sits 18px right of the chevron, centred vertically at 8x8.
            int dotX = indent + 18;
            using (var dotB = new SolidBrush(selected ? Theme.OnAccent : Theme.FolderColor(folder.Path)))
                g.FillEllipse(dotB, dotX, mid - 4, 8, 8);

            string count = folder.Count.ToString();
            var countSize = TextRenderer.MeasureText(count, _smallFont, Size.Empty, TextFormatFlags.NoPadding);
            int countX = row.Right - 18;
            TextRenderer.DrawText(g, count, _smallFont, new Rectangle(countX - countSize.Width, row.Top, countSize.Width, rh), dim,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            int textRight = countX - countSize.Width;
            if (FolderKeys.ContainsKey(folder.Path))
            {
                textRight -= 22;
                DrawKeyboardIcon(g, new Rectangle(textRight + 4, mid - 6, 16, 11), selected ? Theme.OnAccent : Theme.Accent);
            }
            // The name starts at indent+34 and ends 10px before textRight; Max(0, …) yields an
            // empty rectangle on very narrow rows.
            var fr = new Rectangle(indent + 34, row.Top, Math.Max(0, textRight - indent - 44), rh);
            TextRenderer.DrawText(g, node.Text, _folderFont, fr, textColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            return;
        }

        // Snippet rows also consume width from the right: the keyboard icon, then the abbreviation
        // chip, then the format chip, each moving right further left with a 6px gap.
        if (node.Tag is Snippet snippet)
        {
            bool flat = FlatResults && node.Level == 0;
            int nameLeft = flat ? 16 : indent + 34;
            int right = row.Right - 18;

            if (SnippetKeys.ContainsKey(snippet.Id))
            {
                DrawKeyboardIcon(g, new Rectangle(right - 16, mid - 6, 16, 11), selected ? Theme.OnAccent : Theme.Accent);
                right -= 22;
            }
            if (snippet.Abbreviation.Length > 0)
            {
                var abbrSize = TextRenderer.MeasureText(snippet.Abbreviation, _smallFont, Size.Empty, TextFormatFlags.NoPadding);
                var chip = new Rectangle(right - abbrSize.Width - 10, mid - 10, abbrSize.Width + 10, 20);
                DrawChip(g, chip, snippet.Abbreviation, selected, dim,
                    highlight: Highlight is { IsEmpty: false } q && q.Ranges(snippet.Abbreviation).Count > 0);
                right = chip.Left - 6;
            }
            if (snippet.Format != SnippetFormat.Text)
            {
                // Format tags are the upper-cased enum name, shown for every format except Text.
                string tag = snippet.Format.ToString().ToUpperInvariant();
                var tagSize = TextRenderer.MeasureText(tag, _smallFont, Size.Empty, TextFormatFlags.NoPadding);
                var chip = new Rectangle(right - tagSize.Width - 10, mid - 10, tagSize.Width + 10, 20);
                DrawChip(g, chip, tag, selected, dim);
                right = chip.Left - 6;
            }

            var nameRect = new Rectangle(nameLeft, row.Top, Math.Max(0, right - nameLeft - 4), rh);
            // The measured name width, bounded by the name rectangle, positions the group path
            // that follows.
            var sz = TextRenderer.MeasureText(snippet.Name, _nameFont, nameRect.Size, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            // Highlights are filled before the text so the name draws on top of the wash. NoPrefix
            // draws an ampersand as itself, as DrawHighlights measures it.
            DrawHighlights(g, snippet.Name, _nameFont, nameRect, selected);
            TextRenderer.DrawText(g, snippet.Name, _nameFont, nameRect, textColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

            if (flat && snippet.Group.Length > 0)
            {
                // The group path starts 10px after the name and is drawn only if at least 40px
                // remain; "/" separators are shown as " › ".
                int gx = nameLeft + sz.Width + 10;
                if (gx < right - 40)
                    TextRenderer.DrawText(g, snippet.Group.Replace("/", " › "), _smallFont, new Rectangle(gx, row.Top, right - gx, rh),
                        dim, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }
        }
    }

    /// <summary>Small keyboard glyph marking a snippet/folder with a hotkey.</summary>
    static void DrawKeyboardIcon(Graphics g, Rectangle r, Color color)
    {
        // Rounded outline plus two rows of three 2x2 squares, spaced 4px apart.
        using (var body = Theme.Rounded(r, 3))
        using (var pen = new Pen(color, 1.4f)) g.DrawPath(pen, body);
        using var key = new SolidBrush(color);
        for (int i = 0; i < 3; i++)
        {
            g.FillRectangle(key, r.Left + 3 + i * 4, r.Top + 3, 2, 2);
            g.FillRectangle(key, r.Left + 3 + i * 4, r.Top + 6, 2, 2);
        }
    }

    /// <summary>
    /// Ranges yields (start, length) pairs; each match's x position comes from the measured width
    /// of the text before it.
    /// </summary>
    void DrawHighlights(Graphics g, string text, Font font, Rectangle bounds, bool selected)
    {
        var q = Highlight;
        if (q == null || q.IsEmpty || text.Length == 0) return;
        var ranges = q.Ranges(text);
        if (ranges.Count == 0) return;
        // GDI ignores trailing spaces; measure with a sentinel so spaces get real width.
        int bar = TextRenderer.MeasureText(g, "|", font, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
        // Example: the width of "ab " is measured as "ab |" minus "|", so the trailing space keeps
        // its width.
        int Width(string s) => s.Length == 0 ? 0 : TextRenderer.MeasureText(g, s + "|", font, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width - bar;
        using var wash = new SolidBrush(selected ? Color.FromArgb(80, Theme.OnAccent) : Color.FromArgb(110, Theme.Accent));
        using var prev = g.Clip;
        g.SetClip(bounds, CombineMode.Intersect);   // can't spill over the abbreviation chip
        foreach (var (i, len) in ranges)
        {
            int left = bounds.Left + Width(text[..i]);
            // Matches are at least 3px wide so a narrow character stays visible; the pill extends
            // 1px to each side and is inset 4px vertically.
            int w = Math.Max(3, Width(text.Substring(i, len)));
            using var pill = Theme.Rounded(new Rectangle(left - 1, bounds.Top + 4, w + 2, bounds.Height - 8), 3);
            g.FillPath(wash, pill);
        }
        // The previous clip is restored so later drawing for this row is not limited to the name
        // area; the setter copies it, so the copy the getter made is disposed on return.
        g.Clip = prev;
    }

    /// <summary>
    /// Fill depends on highlight and selection: 110 or 120 alpha washes for matches, a faint
    /// OnAccent wash or the plain chip colour otherwise.
    /// </summary>
    void DrawChip(Graphics g, Rectangle chip, string text, bool selected, Color textColor, bool highlight = false)
    {
        // Chips matching the search query get a stronger wash in the query colour.
        using (var path = Theme.Rounded(chip, 5))
        using (var b = new SolidBrush(highlight ? (selected ? Color.FromArgb(110, Theme.OnAccent) : Color.FromArgb(120, Theme.Accent))
            : (selected ? Color.FromArgb(50, Theme.OnAccent) : Theme.Chip))) g.FillPath(b, path);
        TextRenderer.DrawText(g, text, _smallFont, chip, textColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    protected override void Dispose(bool disposing)
    {
        // Only the three fonts created in field initialisers are disposed here.
        if (disposing) { _nameFont.Dispose(); _folderFont.Dispose(); _smallFont.Dispose(); }
        base.Dispose(disposing);
    }
}
