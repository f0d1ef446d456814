namespace WelbeVio;

/// <summary>Кілька останніх скопійованих текстів (лише в пам'яті), поки ввімкнено налаштування.</summary>
public static class ClipboardHistory
{
    const int Max = 5;
    static readonly List<string> Items = new();

    /// <summary>Newest first; a text copied again moves to the front.</summary>
    public static IReadOnlyList<string> Recent { get { lock (Items) return Items.ToList(); } }

    public static void Add(string text)
    {
        if (text.Length == 0) return;
        lock (Items)
        {
            Items.Remove(text);
            Items.Insert(0, text);
            if (Items.Count > Max) Items.RemoveAt(Max);
        }
    }

    public static void Clear() { lock (Items) Items.Clear(); }
}
