using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace WelbeVio;

/// <summary>
/// Мова інтерфейсу. Написи в коді українською, а переклади лежать у LocEn (англійська) і LocRu (російська).
/// Рядок без перекладу лишається українським. Використання в коді: <c>Loc.T("Зберегти")</c>,
/// <c>Loc.F("Додано: {0}", n)</c> (перекладений шаблон іде через string.Format).
/// </summary>
public static class Loc
{
    public const string Ukrainian = "uk";
    public const string Russian = "ru";
    public const string English = "en";

    public static string Lang { get; private set; } = "uk";
    public static bool IsRussian => Lang == "ru";
    public static bool IsEnglish => Lang == "en";

    /// <summary>
    /// Any unknown code falls back to Ukrainian, so Lang is always one of the three constants.
    /// </summary>
    public static void Set(string lang) => Lang = lang == Russian ? Russian : lang == English ? English : Ukrainian;

    /// <summary>Читає мову прямо з файла даних, без завантаження сховища.</summary>
    public static void InitFromFile()
    {
        try
        {
            string file = Path.Combine(SnippetStore.Dir, "snippets.json");
            if (!File.Exists(file)) return;
            // The language is read with a regex so it can be set before the store loads; only word
            // characters are captured.
            var m = Regex.Match(File.ReadAllText(file), "\"Language\"\\s*:\\s*\"(\\w+)\"");
            if (m.Success) Set(m.Groups[1].Value);
        }
        catch { }
    }

    /// <summary>
    /// The Ukrainian text is the lookup key and the fallback, so a missing translation shows the
    /// original string.
    /// </summary>
    public static string T(string uk) =>
        Lang == Russian && LocRu.Map.TryGetValue(uk, out var ru) ? ru :
        Lang == English && LocEn.Map.TryGetValue(uk, out var en) ? en : uk;

    /// <summary>
    /// The translated template must keep the same {n} placeholders, or string.Format throws.
    /// </summary>
    public static string F(string ukTemplate, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(ukTemplate), args);

    /// <summary>Замінює українські рядки на сторінці рядками мови програми.</summary>
    public static string Html(string page)
    {
        if (Lang == Russian)
            foreach (var (uk, ru) in LocRu.Html)
                page = page.Replace(uk, ru, StringComparison.Ordinal);
        else if (Lang == English)
            foreach (var (uk, en) in LocEn.Html)
                page = page.Replace(uk, en, StringComparison.Ordinal);
        return page;
    }
}
