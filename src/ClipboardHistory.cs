namespace WelbeVio;

/// <summary>Кілька останніх скопійованих текстів (лише в пам'яті), поки ввімкнено налаштування.</summary>
public static class ClipboardHistory
{
    static readonly List<string> Items = new();

    public static void Clear() { lock (Items) Items.Clear(); }
}
