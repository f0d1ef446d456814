/*
 * Paints ToolStrips in theme colors: dropdowns get the card background and a one-pixel border,
 * other strips the surface color with no border. The image margin is left unpainted. Selected
 * enabled menu items and selected or checked buttons get a hover fill, and disabled text and
 * arrows use the dim color. Separators are a single horizontal line across the item's middle,
 * inset 4 pixels at each end.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelbeVio;

/// <summary>
/// ToolStrip renderer that uses the card color as the dropdown background, themed borders and
/// separators, hover fill and checked-state tint.
/// </summary>
public sealed class ThemedMenuRenderer : ToolStripProfessionalRenderer
{
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        var bg = (e.ToolStrip is ToolStripDropDown) ? Theme.Card : Theme.Surface;
        using var br = new SolidBrush(bg);
        e.Graphics.FillRectangle(br, e.AffectedBounds);
    }
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is not ToolStripDropDown) return;
        using var pen = new Pen(Theme.Border);
        var b = e.AffectedBounds;
        e.Graphics.DrawRectangle(pen, b.X, b.Y, b.Width - 1, b.Height - 1);
    }
    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    { /* no image margin painted */ }
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        if (!e.Item.Selected || !e.Item.Enabled) return;
        using var br = new SolidBrush(Theme.Hover);
        // The fill is inset 2 pixels horizontally and 1 vertically, so hovered items do not touch
        // the dropdown border.
        e.Graphics.FillRectangle(br, new Rectangle(2, 1, e.Item.Width - 4, e.Item.Height - 2));
    }
    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        if (!e.Item.Selected && !(e.Item is ToolStripButton b && b.Checked)) return;
        using var br = new SolidBrush(Theme.Hover);
        e.Graphics.FillRectangle(br, new Rectangle(0, 0, e.Item.Width, e.Item.Height));
    }
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = e.Item.Enabled ? Theme.TextColor : Theme.Dim;
        base.OnRenderItemText(e);
    }
    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = Theme.Dim;
        base.OnRenderArrow(e);
    }
    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        using var pen = new Pen(Theme.Border);
        int y = e.Item.Height / 2;
        e.Graphics.DrawLine(pen, 4, y, e.Item.Width - 4, y);
    }
}
