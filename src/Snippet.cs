using System.Net;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace WelbeVio;

/// <summary>Формат тексту шаблона: простий текст або HTML з оформленням.</summary>
public enum SnippetFormat { Text, Html }

/// <summary>Шаблон: назва, скорочення, папка й текст, що вставляється.</summary>
public sealed class Snippet
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Abbreviation { get; set; } = "";
    /// <summary>Шлях папки ("Робота/Рахунки"); "" — корінь.</summary>
    public string Group { get; set; } = "";
    /// <summary>Для формату Html — сам HTML.</summary>
    public string Text { get; set; } = "";
    public SnippetFormat Format { get; set; } = SnippetFormat.Text;
    public int Order { get; set; }
    public int UseCount { get; set; }
    /// <summary>Імена файлів, збережених у files/&lt;Id&gt;/.</summary>
    public List<string> Attachments { get; set; } = new();
    /// <summary>Коли шаблон потрапив у кошик; null — не видалений.</summary>
    public DateTime? DeletedAt { get; set; }

    /// <summary>Text, or for HTML the text without tags and entities.</summary>
    [JsonIgnore]
    public string PlainText => Format == SnippetFormat.Html ? HtmlToText(Text) : Text;

    static string HtmlToText(string html)
    {
        // Block ends become line breaks before the tags are dropped.
        var s = Regex.Replace(html, @"<\s*(br|/p|/div|/li|/tr|/h\d)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"<(script|style)\b.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        s = Regex.Replace(s, "<[^>]*>", "");
        return WebUtility.HtmlDecode(s).Trim();
    }
}
