namespace WelbeVio;

/// <summary>Розміри в пікселях для поточного DPI екрана (96 — 100%).</summary>
public static class DpiScale
{
    static readonly float Factor = ReadFactor();

    static float ReadFactor()
    {
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); return g.DpiX / 96f; }
        catch { return 1f; }
    }

    public static int Px(int value) => (int)Math.Round(value * Factor);

    public static Size Size(int width, int height) => new(Px(width), Px(height));
}
