using System.Net;
using System.Text.Json;

namespace WelbeVio;

/// <summary>
/// Перевірка через HTTP API LanguageTool (POST /v2/check) і внесення виправлень у текст.
/// Адреса сервісу — WELBEVIO_LANGUAGETOOL_URL, інакше публічний api.languagetool.org.
/// </summary>
public static class GrammarChecker
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    static string BaseUrl => (Environment.GetEnvironmentVariable("WELBEVIO_LANGUAGETOOL_URL") is { Length: > 0 } url
        ? url : "https://api.languagetool.org").TrimEnd('/');

    /// <param name="language">"auto" або код мови ("uk-UA").</param>
    public static async Task<GrammarResult> CheckAsync(string text, string language, CancellationToken ct)
    {
        using var body = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["text"] = text,
            ["language"] = string.IsNullOrEmpty(language) ? "auto" : language,
        });
        using var resp = await Http.PostAsync(BaseUrl + "/v2/check", body, ct);
        var json = await resp.Content.ReadAsStringAsync();
        EnsureSuccess(resp, json);

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var issues = new List<GrammarIssue>();
        foreach (var m in root.GetProperty("matches").EnumerateArray())
        {
            issues.Add(new GrammarIssue
            {
                Offset = m.GetProperty("offset").GetInt32(),
                Length = m.GetProperty("length").GetInt32(),
                Message = m.GetProperty("message").GetString() ?? "",
                Replacements = m.TryGetProperty("replacements", out var reps)
                    ? reps.EnumerateArray().Select(r => r.GetProperty("value").GetString() ?? "").ToList() : new(),
                Kind = m.TryGetProperty("rule", out var rule) && rule.TryGetProperty("issueType", out var type) ? type.GetString() ?? "" : "",
            });
        }
        string lang = root.TryGetProperty("language", out var l)
            ? (l.TryGetProperty("detectedLanguage", out var d) && language == "auto" ? d : l).GetProperty("code").GetString() ?? "" : "";
        return new GrammarResult(issues, null, lang);
    }

    /// <summary>
    /// 429 is the service's limit; any other failure is an HttpRequestException that keeps its
    /// status in Data["StatusCode"] (read back as its StatusCode).
    /// </summary>
    internal static void EnsureSuccess(HttpResponseMessage resp, string body)
    {
        if (resp.IsSuccessStatusCode) return;
        if ((int)resp.StatusCode == 429) throw new GrammarLimitException(body);
        var ex = new HttpRequestException($"{(int)resp.StatusCode} {resp.ReasonPhrase}: {body}");
        ex.Data["StatusCode"] = resp.StatusCode;
        throw ex;
    }

    /// <summary>
    /// The text with one fix; the fixed issue leaves the list and the issues after it move by
    /// the change in length.
    /// </summary>
    public static string Apply(string text, List<GrammarIssue> issues, int index, string replacement)
    {
        var fixedIssue = issues[index];
        issues.RemoveAt(index);
        int end = fixedIssue.Offset + fixedIssue.Length, shift = replacement.Length - fixedIssue.Length;
        foreach (var i in issues)
            if (i.Offset >= end) i.Offset += shift;
        return text[..fixedIssue.Offset] + replacement + text[end..];
    }

    /// <summary>Each issue's first replacement; the fixed ones leave the list, the rest move.</summary>
    public static string ApplyAll(string text, List<GrammarIssue> issues)
    {
        // From the end backwards, so each fix leaves the offsets before it as they are.
        foreach (var issue in issues.Where(i => i.Replacements.Count > 0).OrderByDescending(i => i.Offset).ToList())
            if (issue.Offset + issue.Length <= text.Length)
                text = Apply(text, issues, issues.IndexOf(issue), issue.Replacements[0]);
        return text;
    }
}
