/*
 * Shows a modal prompt with one text box and returns the trimmed text, or null on cancel or empty
 * input. The constructor lays out a label, the wrapped text box and OK/cancel buttons at fixed
 * coordinates in a 400×138 client area. Ask creates the dialog, shows it against the owner and
 * reads the box only after OK.
 */
namespace WelbeVio;

/// <summary>Single-field dialog: caption, text box, OK/Скасувати.</summary>
public sealed class PromptDialog : SkinForm
{
    private readonly TextBox _box = new();

    private PromptDialog(string title, string label, string value)
    {
        this.Text = title;
        Icon = AppIcon.Get();
        StartPosition = FormStartPosition.CenterParent;
        Sizable = false;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        this.ClientSize = new System.Drawing.Size(400, 138);

        var panel = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.Transparent };
        var caption = new Label { Text = label, Left = 18, Top = 10, Width = 364, Height = 20,
            AutoSize = false, BackColor = System.Drawing.Color.Transparent, ForeColor = Theme.TextColor };
        _box.Text = value;
        var field = Fields.Wrap(_box, singleLine: false);
        field.Dock = DockStyle.None;
        field.SetBounds(18, 34, 364, 40);

        // OK spans 202–288 and cancel spans 296–382, leaving an 8-pixel gap; cancel's right edge
        // lines up with the field's (18 + 364 = 382).
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 202, Top = 90, Width = 86,
            Height = 34, Tag = "primary" };
        var cancel = new Button { Text = Loc.T("Скасувати"), DialogResult = DialogResult.Cancel, Left = 296,
            Top = 90, Width = 86, Height = 34 };

        panel.Controls.AddRange(new Control[] { caption, field, ok, cancel });
        Controls.Add(panel);
        // Enter and Esc close the dialog with OK and Cancel through these buttons.
        AcceptButton = ok;
        CancelButton = cancel;
        // Focusing and selecting all once the form is shown means typing replaces the initial
        // value.
        Shown += (_, _) =>
        {
            _box.Focus();
            _box.SelectAll();
        };
        Theme.Apply(this);
    }

    public static string? Ask(IWin32Window owner, string title, string label, string value = "")
    {
        using var dialog = new PromptDialog(title, label, value);
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
        // Whitespace-only input trims to empty and returns null, the same as cancelling.
        var result = dialog._box.Text.Trim();
        return result.Length == 0 ? null : result;
    }
}
