/*
 * Shows a fixed-size modal dialog for changing the hotkey of the quick-paste picker. A capture box
 * is preloaded with the current combination, and the caller reads the Hotkey property after the
 * dialog returns OK. Save keeps the dialog open while the box holds no combination.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelbeVio;

public sealed class PickerHotkeyForm : SkinForm
{
    private readonly ComboCapture _box = new() { Width = 340 };
    /// <summary>
    /// Reads the capture box directly, so it reflects whatever combination was last pressed.
    /// </summary>
    public string Hotkey => _box.Hotkey;

    public PickerHotkeyForm(string current)
    {
        Text = Loc.T("Гаряча клавіша швидкої вставки");
        Icon = AppIcon.Get();
        Sizable = false;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new(380, 170);
        _box.SetHotkey(current);
        _box.SetBounds(20, 40, 340, 26);
        var title = new Label
        {
            Text = Loc.T("Поточна комбінація (клацніть у поле й натисніть нову):"),
            Left = 20,
            Top = 16,
            Width = 340,
            Height = 20
        };
        var hint = new Label
        {
            Text = Loc.T("Потрібен Ctrl, Alt, Shift або Win. Деякі комбінації з Win зарезервовані Windows. Меню біля курсора й вставка конкретних шаблонів налаштовуються в «Гарячих клавішах»."),
            Left = 20,
            Top = 74,
            Width = 340,
            Height = 44,
            ForeColor = Theme.Dim
        };
        // Save has no DialogResult of its own, so the dialog closes only when its Click handler
        // sets one after the check.
        var ok = new Button { Text = Loc.T("Зберегти"), Left = 190, Top = 126, Width = 80, Height = 30, Tag = "primary" };
        // Cancel returns Cancel without checking, so Hotkey must be ignored in that case.
        var cancel = new Button { Text = Loc.T("Скасувати"), Left = 276, Top = 126, Width = 84, Height = 30, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) =>
        {
            // An empty string means no combination was captured; the dialog shows a hint and stays
            // open.
            if (_box.Hotkey.Length == 0)
            {
                MessageBox.Show(this, Loc.T("Клацніть у поле й натисніть комбінацію."), "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult = DialogResult.OK;
        };
        Controls.AddRange([title, _box, hint, ok, cancel]);
        AcceptButton = ok;
        CancelButton = cancel;
        // Focusing the box once the dialog is shown sends the next key presses straight to the
        // capture box.
        Shown += (_, _) => _box.Focus();
        Theme.Apply(this);
    }
}
