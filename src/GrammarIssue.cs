namespace WelbeVio;

/// <summary>Одна знайдена помилка: місце в тексті, пояснення й варіанти виправлення.</summary>
public sealed class GrammarIssue
{
    public int Offset { get; set; }
    public int Length { get; set; }
    public string Message { get; set; } = "";
    public List<string> Replacements { get; set; } = new();
    /// <summary>"misspelling", "grammar", "ai" або інший тип.</summary>
    public string Kind { get; set; } = "";
}

/// <summary>Результат перевірки: помилки, виправлений текст (від ШІ) і мова тексту.</summary>
public sealed record GrammarResult(List<GrammarIssue> Issues, string? Corrected, string Language);

/// <summary>Сервіс відмовив: забагато перевірок за хвилину.</summary>
public sealed class GrammarLimitException : Exception
{
    public GrammarLimitException(string message) : base(message) { }
}
