/*
 * Draws a clickable rounded chip. The constructor fixes the font, the height and a width fitted to
 * the text. Mouse enter and leave toggle a hover flag and repaint, and OnPaint picks fill, border
 * and text colours from Selected, hover and Link using Theme values.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelbeVio;

/// <summary>Заокруглений контрол-чіп з курсором-рукою та станами hover/selected.
/// Link = дія-посилання: текст кольором акценту.</summary>
public sealed class KeyCap : Control
{
    private bool _hover;

    /// <summary>Стан «увімкнено/вибрано»: відмінний від hover-стану.</summary>
    public bool Selected { get; set; }

    /// <summary>Дія-посилання — текст кольором акценту.</summary>
    public bool Link { get; set; }

    public KeyCap(string text)
    {
        Text = text;
        Cursor = Cursors.Hand;
        Height = 30;
        Margin = new Padding(0, 0, 6, 6);
        // The control paints itself fully and double-buffered, so hover repaints do not flicker.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        Font = new Font("Segoe UI", 9.5f);
        int textW = TextRenderer.MeasureText(text, Font).Width;
        // The width is the measured text width plus 22 px of side room, e.g. 50 → 72.
        Width = Math.Max(Link ? 0 : 36, textW + 22);
    }

    /// <summary>
    /// Invalidate forces OnPaint to run again, so the hover colours show at once.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A fully transparent parent colour (alpha 0) is replaced by Theme.Surface.
        if (Parent != null)
        {
            // Фон батька під заокругленими кутами, щоб AntiAlias не лишав слідів.
            using var sb = new SolidBrush(Parent.BackColor.A == 0 ? Theme.Surface : Parent.BackColor);
            g.FillRectangle(sb, ClientRectangle);
        }

        // The path is shrunk by one pixel so the 1 px border stroke stays inside the client area.
        using var rect = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), 8);
        // Selected wins over hover; hover only changes the look of an unselected chip.
        Color fill = Selected ? Theme.Accent : _hover ? Theme.Hover : Theme.Card;
        Color border = Selected ? Theme.Accent : _hover ? Theme.Accent : Theme.Border;
        using var brush = new SolidBrush(fill);
        g.FillPath(brush, rect);
        using var pen = new Pen(border);
        g.DrawPath(pen, rect);
        // Selected text uses OnAccent for contrast on the accent fill; otherwise Link picks the
        // accent colour.
        Color txt = Selected ? Theme.OnAccent : Link ? Theme.Accent : Theme.TextColor;
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, txt,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
