namespace WelbeVio;

/// <summary>Файли, прикріплені до шаблонів: зберігаються в папці даних, files/&lt;id шаблона&gt;/.</summary>
public static class Attachments
{
    public static string DirOf(Snippet snippet) => Path.Combine(SnippetStore.Dir, "files", snippet.Id);

    /// <summary>Шлях збереженого файлу для вставки.</summary>
    public static string PathOf(Snippet snippet, string stored) => Path.Combine(DirOf(snippet), stored);

    /// <summary>Копіює файл до шаблона; однакові імена отримують номер: «звіт (2).pdf».</summary>
    public static string Add(Snippet snippet, string sourcePath)
    {
        Directory.CreateDirectory(DirOf(snippet));
        string name = Path.GetFileName(sourcePath);
        for (int n = 2; snippet.Attachments.Contains(name, StringComparer.OrdinalIgnoreCase) || File.Exists(PathOf(snippet, name)); n++)
            name = Path.GetFileNameWithoutExtension(sourcePath) + $" ({n})" + Path.GetExtension(sourcePath);
        File.Copy(sourcePath, PathOf(snippet, name));
        snippet.Attachments.Add(name);
        return name;
    }
}
