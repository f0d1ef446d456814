namespace WelbeVio;

/// <summary>Базове вікно програми в кольорах теми.</summary>
public class SkinForm : Form
{
    public SkinForm()
    {
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Theme.Surface;
        ForeColor = Theme.TextColor;
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    /// <summary>true — рамка змінює розмір; false — фіксована.</summary>
    public bool Sizable
    {
        get => FormBorderStyle == FormBorderStyle.Sizable;
        set => FormBorderStyle = value ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle;
    }
}
