using System.Drawing.Drawing2D;

namespace WelbeVio;

/// <summary>Іконки програми, намальовані в коді (без файлів ресурсів) під потрібний розмір.</summary>
public static class AppIcon
{
    static Icon? _icon;

    /// <summary>Іконка вікон і трею: синя картка з рядками тексту.</summary>
    public static Icon Get() => _icon ??= Icon.FromHandle(SmallImage(32).GetHicon());

    public static Bitmap SmallImage(int size) => Draw(size, (g, s) =>
    {
        using var card = Theme.Rounded(new Rectangle(0, 0, s - 1, s - 1), Math.Max(2, s / 5));
        using (var b = new SolidBrush(Color.FromArgb(37, 99, 235))) g.FillPath(b, card);
        using var pen = new Pen(Color.White, Math.Max(1f, s / 10f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        for (int i = 0; i < 3; i++)
        {
            float y = s * (0.3f + i * 0.2f);
            g.DrawLine(pen, s * 0.25f, y, s * (i == 2 ? 0.55f : 0.75f), y);
        }
    });

    public static Bitmap FolderImage(int size) => Draw(size, (g, s) =>
    {
        using var b = new SolidBrush(Color.FromArgb(240, 180, 50));
        g.FillRectangle(b, s * 0.08f, s * 0.2f, s * 0.4f, s * 0.2f);
        using var body = Theme.Rounded(new Rectangle((int)(s * 0.08f), (int)(s * 0.3f), (int)(s * 0.84f), (int)(s * 0.56f)), Math.Max(1, s / 10));
        g.FillPath(b, body);
    });

    public static Bitmap DocumentImage(int size) => Draw(size, (g, s) =>
    {
        var r = new Rectangle((int)(s * 0.18f), (int)(s * 0.08f), (int)(s * 0.64f), (int)(s * 0.84f));
        using (var b = new SolidBrush(Color.White)) g.FillRectangle(b, r);
        using var pen = new Pen(Color.FromArgb(110, 116, 128), Math.Max(1f, s / 16f));
        g.DrawRectangle(pen, r);
        for (int i = 0; i < 3; i++)
        {
            float y = s * (0.32f + i * 0.18f);
            g.DrawLine(pen, s * 0.3f, y, s * 0.7f, y);
        }
    });

    static Bitmap Draw(int size, Action<Graphics, int> paint)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        paint(g, size);
        return bmp;
    }
}
