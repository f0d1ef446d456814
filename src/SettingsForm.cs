/*
 * Builds a fixed modal settings dialog whose hotkey capture field and three checkboxes are seeded
 * from the constructor arguments and stacked top-down with explanatory labels. The caller reads
 * the final values back through the read-only properties. The Save button closes the dialog with
 * OK only when a hotkey has been captured, while Cancel and Escape close it without any check.
 */
namespace WelbeVio;

/// <summary>Вікно налаштувань: гаряча клавіша та перемикачі.</summary>
public sealed class SettingsForm : Form
{
    readonly ComboCapture _hotkey = new() { Width = 260, Margin = new Padding(0, 4, 0, 4) };
    readonly CheckBox _expand = new() { Text = Loc.T("Розкривати скорочення під час набору"), AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 10, 0, 2) };
    readonly CheckBox _physical = new() { Text = Loc.T("Скорочення працюють і в українській розкладці (за тими самими фізичними клавішами)"), AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 2, 0, 2) };
    readonly CheckBox _autostart = new() { Text = Loc.T("Запускати разом з Windows"), AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 2, 0, 2) };

    /// <summary>
    /// These properties read the controls directly, so they return whatever the user left in them,
    /// even after Cancel; the caller should check the dialog result first.
    /// </summary>
    public string Hotkey => _hotkey.Hotkey;
    public bool ExpansionEnabled => _expand.Checked;
    public bool MatchPhysicalKeys => _physical.Checked;
    public bool Autostart => _autostart.Checked;

    public SettingsForm(string hotkey, bool expansion, bool physical, bool autostart)
    {
        Text = Loc.T("WelbeVio — налаштування");
        Icon = AppIcon.Get();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        // Вікно росте разом зі вмістом: переклад може бути довшим за український оригінал,
        // і фіксований розмір тоді обрізає текст на кінці.
        AutoSize = true;
        // The form's size follows the auto-sized stack, so longer translated texts widen or
        // heighten the window instead of being cut off.
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _hotkey.SetHotkey(hotkey);
        _expand.Checked = expansion;
        _physical.Checked = physical;
        _autostart.Checked = autostart;

        var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16), Dock = DockStyle.Fill };
        stack.Controls.Add(new Label { Text = Loc.T("Гаряча клавіша швидкої вставки"), AutoSize = true, Margin = new Padding(0, 0, 0, 2) });
        stack.Controls.Add(_hotkey);
        stack.Controls.Add(new Label
        {
            Text = Loc.T("Клацніть у поле й натисніть потрібну комбінацію (з Ctrl, Alt, Shift або Win). Деякі комбінації з Win зарезервовані Windows і можуть не спрацювати."),
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 0, 0, 4)
        });
        stack.Controls.Add(_expand);
        stack.Controls.Add(_physical);
        stack.Controls.Add(_autostart);

        var ok = new Button { Text = Loc.T("Зберегти"), AutoSize = true, Padding = new Padding(10, 2, 10, 2), Tag = "primary" };
        var cancel = new Button { Text = Loc.T("Скасувати"), AutoSize = true, DialogResult = DialogResult.Cancel, Padding = new Padding(10, 2, 10, 2) };
        // With right-to-left flow, cancel, added first, sits at the right edge and ok sits to its
        // left, across a 460-pixel row matching the labels' maximum width.
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = 460, Margin = new Padding(0, 16, 0, 0) };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        stack.Controls.Add(buttons);

        Controls.Add(stack);
        // Pressing Enter runs the same Click handler as the button, so the empty-hotkey check
        // applies there too.
        AcceptButton = ok;
        CancelButton = cancel;
        Theme.Apply(this);

        ok.Click += (_, _) =>
        {
            // The ok button has no DialogResult of its own, so returning here keeps the dialog
            // open for another try.
            if (_hotkey.Hotkey.Length == 0)
            {
                MessageBox.Show(this, Loc.T("Задайте гарячу клавішу: клацніть у поле й натисніть комбінацію."), "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Setting DialogResult on a modal form closes it and returns OK from ShowDialog.
            DialogResult = DialogResult.OK;
        };
    }
}
