using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelbeVio;

/// <summary>
/// Field helpers: a field can live on a theme card with an inner padding. The card is a Panel
/// the size of the field plus Padding — the field is Docked Fill and is a plain child of the
/// card, and spacing sits on the padding.
/// </summary>
public static class Fields
{
    /// <summary>A plain text box for a card (the card draws its border).</summary>
    public static TextBox Box(string text) => new() { Text = text };

    /// <summary>Card enclosing a control, padded; a single-line field gets no bottom padding.</summary>
    public static CardPanel Wrap(Control c, bool singleLine = true)
    {
        // The field fills the card inside Padding, so a single-line field ends flush with the
        // card's bottom edge.
        var card = new CardPanel { Dock = DockStyle.Fill, Padding = singleLine ? new Padding(10, 10, 10, 0) : new Padding(10) };
        if (c is TextBoxBase tb) tb.BorderStyle = BorderStyle.None; // the card around it is the border
        c.Dock = DockStyle.Fill;
        c.Margin = Padding.Empty;
        card.Controls.Add(c);
        return card;
    }

    /// <summary>A field with its UPPERCASE label on a row above: the label + optional "?" button at
    /// the top, the field filling the rest. margin goes onto the outer panel. The "?" button opens
    /// the hint via ShowHelp.</summary>
    public static Panel Labeled(string caption, Control field, Padding margin, string? help = null)
    {
        var row = new Panel { Dock = DockStyle.Top, Height = 20, BackColor = Color.Transparent };
        row.Controls.Add(new Label { Text = caption.ToUpperInvariant(), Dock = DockStyle.Fill, ForeColor = Theme.Dim, Font = new Font("Consolas", 8f, FontStyle.Bold) });
        if (help is not null)
        {
            var helpLabel = new Label
            {
                Text = "?",
                Dock = DockStyle.Right,
                Width = 22,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.Accent,
                Cursor = Cursors.Hand,
                Font = new Font("Consolas", 9f, FontStyle.Bold)
            };
            helpLabel.Click += (_, _) => ShowHelp(helpLabel, caption, help);
            // Added after the Fill caption, so it docks to the right first and the caption fills
            // what is left, 22 pixels short.
            row.Controls.Add(helpLabel);
        }
        var panel = new Panel { Dock = DockStyle.Fill, Margin = margin, BackColor = Color.Transparent };
        field.Dock = DockStyle.Fill;
        panel.Controls.Add(field);
        // Added after the field, so it is docked first and takes the top 20 pixels, and the Fill
        // field takes the rest. Reversing the two adds lets the field cover the row.
        panel.Controls.Add(row);
        return panel;
    }

    /// <summary>Hint bubble under the "?" button: title + hint text, shown on a themed dropdown.</summary>
    public static void ShowHelp(Control anchor, string title, string text)
    {
        Font titleFont = new Font("Consolas", 9f, FontStyle.Bold);
        Font textFont = SystemFonts.MessageBoxFont ?? Control.DefaultFont;
        TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        // Width is capped at 380 with height 0, so the text wraps and only the height grows.
        Size size = TextRenderer.MeasureText(text, textFont, new Size(380, 0), flags);
        // top is the title height plus an 8-pixel gap, and the text label starts 14 + top down.
        int top = TextRenderer.MeasureText(title, titleFont, new Size(380, 0), flags).Height + 8;
        // 408 is the 380 text width plus 14 on each side. The height adds 14 above and below plus
        // the text label's 2 extra pixels. A title 14 high (top 22) and text 45 high give 22 + 45
        // + 30 = 97.
        var bubble = new Panel { BackColor = Theme.Card, Size = new Size(408, top + size.Height + 28 + 2) };
        bubble.Controls.Add(new Label { Text = text, AutoSize = false, ForeColor = Theme.TextColor, UseCompatibleTextRendering = false, Font = textFont, Bounds = new Rectangle(14, 14 + top, 380, size.Height + 2) });
        bubble.Controls.Add(new Label { Text = title, AutoSize = false, ForeColor = Theme.Accent, Font = titleFont, Bounds = new Rectangle(14, 14, 380, top) });
        // AutoSize is off and the size is copied from the bubble, so the host keeps the measured
        // size.
        var host = new ToolStripControlHost(bubble) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = bubble.Size };
        var dropDown = new ToolStripDropDown { AutoClose = true, BackColor = Theme.Card, Padding = Padding.Empty, DropShadowEnabled = true, Renderer = new ThemedMenuRenderer(), Items = { host } };
        // Once closed, the dropdown (with the bubble and its labels) and the title font are
        // disposed, after the close has run its course.
        dropDown.Closed += (_, _) => dropDown.BeginInvoke(new Action(() => { dropDown.Dispose(); titleFont.Dispose(); }));
        // Opens below the anchor and grows leftward from 6 pixels inside its right edge. AutoClose
        // shuts it on a click elsewhere.
        dropDown.Show(anchor, new Point(anchor.Width - 6, anchor.Height), ToolStripDropDownDirection.BelowLeft);
    }
}
