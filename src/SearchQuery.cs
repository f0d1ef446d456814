namespace WelbeVio;

/// <summary>Пошуковий запит менеджера: слова через пробіл, регістр не важить.</summary>
public sealed class SearchQuery
{
    readonly string[] _words;

    public SearchQuery(string text) =>
        _words = (text ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

    public bool IsEmpty => _words.Length == 0;

    /// <summary>(start, length) of each match of each word in text, in order of start.</summary>
    public List<(int Start, int Length)> Ranges(string text)
    {
        var list = new List<(int, int)>();
        foreach (var w in _words)
            for (int i = text.IndexOf(w, StringComparison.CurrentCultureIgnoreCase); i >= 0;
                 i = text.IndexOf(w, i + w.Length, StringComparison.CurrentCultureIgnoreCase))
                list.Add((i, w.Length));
        return list.OrderBy(r => r.Item1).ToList();
    }

    /// <summary>Each word is found in the name, abbreviation, folder or text.</summary>
    public bool Matches(Snippet s) =>
        _words.All(w => new[] { s.Name, s.Abbreviation, s.Group, s.PlainText }
            .Any(f => f.IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0));
}
