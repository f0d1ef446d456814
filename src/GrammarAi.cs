using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelbeVio;

/// <summary>
/// Перевірка помилок через сервіс ШІ (Gemini, Claude, ChatGPT) з ключем користувача. Сервіс
/// повертає виправлений текст і список змін у JSON; зміни зіставляються з місцями в тексті.
/// Адреса сервісів для перевірки — WELBEVIO_AI_URL, інакше справжні адреси кожного сервісу.
/// </summary>
public static class GrammarAi
{
    public static readonly (string Id, string Name, string KeyUrl, string DefaultModel)[] Providers =
    {
        ("gemini", "Gemini", "https://aistudio.google.com/apikey", "gemini-2.0-flash"),
        ("claude", "Claude", "https://console.anthropic.com/settings/keys", "claude-3-5-haiku-latest"),
        ("openai", "ChatGPT", "https://platform.openai.com/api-keys", "gpt-4o-mini"),
    };

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WelbeVio.GrammarAi");

    static (string Id, string Name, string KeyUrl, string DefaultModel) Provider(string id) =>
        Providers.FirstOrDefault(p => p.Id == id) is { Id: not null } p ? p : Providers[0];

    public static string ProviderName(string id) => Provider(id).Name;
    public static string DefaultModel(string id) => Provider(id).DefaultModel;

    /// <summary>Ключ сервісу, розшифрований для цього користувача; "" — немає.</summary>
    public static string GetKey(AppSettings settings, string id)
    {
        if (!settings.GrammarAiKeys.TryGetValue(id, out var stored) || stored.Length == 0) return "";
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) { Log.Write("Ключ ШІ не розшифровано: " + ex.Message); return ""; }
    }

    public static void SetKey(AppSettings settings, string id, string key)
    {
        if (string.IsNullOrWhiteSpace(key)) { settings.GrammarAiKeys.Remove(id); return; }
        settings.GrammarAiKeys[id] = Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Trim()), Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>Є ключ вибраного сервісу.</summary>
    public static bool HasKey(AppSettings settings) => GetKey(settings, Provider(settings.GrammarAiProvider).Id).Length > 0;

    public static Task<GrammarResult> CheckAsync(string text, AppSettings settings, CancellationToken ct)
    {
        var id = Provider(settings.GrammarAiProvider).Id;
        var key = GetKey(settings, id);
        if (key.Length == 0) throw new InvalidOperationException(Loc.T("Не вписано ключ ШІ (Опції → Перевірка помилок)."));
        var model = settings.GrammarAiModel.Trim().Length > 0 ? settings.GrammarAiModel.Trim() : DefaultModel(id);
        return CheckAsync(text, id, key, model, ct);
    }

    const string Instructions =
        "You are a proofreader. Find spelling, grammar and punctuation errors in the user's text (Ukrainian, Russian or English). " +
        "Answer with JSON only: {\"language\": \"<ISO code>\", \"corrected\": \"<the whole corrected text>\", " +
        "\"changes\": [{\"original\": \"<exact wrong fragment>\", \"replacement\": \"<fix>\", \"explanation\": \"<short reason, in the text's language>\"}]}. " +
        "Keep everything that is correct unchanged.";

    public static async Task<GrammarResult> CheckAsync(string text, string provider, string key, string model, CancellationToken ct = default)
    {
        var id = Provider(provider).Id;
        string? env = Environment.GetEnvironmentVariable("WELBEVIO_AI_URL") is { Length: > 0 } u ? u.TrimEnd('/') : null;
        using var req = new HttpRequestMessage(HttpMethod.Post, "");
        JsonObject body;
        switch (id)
        {
            case "gemini":
                req.RequestUri = new Uri((env ?? "https://generativelanguage.googleapis.com") + "/v1beta/models/" + Uri.EscapeDataString(model) + ":generateContent");
                req.Headers.Add("x-goog-api-key", key);
                body = new JsonObject
                {
                    ["systemInstruction"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = Instructions }) },
                    ["contents"] = new JsonArray(new JsonObject { ["role"] = "user", ["parts"] = new JsonArray(new JsonObject { ["text"] = text }) }),
                    ["generationConfig"] = new JsonObject { ["responseMimeType"] = "application/json" },
                };
                break;
            case "claude":
                req.RequestUri = new Uri((env ?? "https://api.anthropic.com") + "/v1/messages");
                req.Headers.Add("x-api-key", key);
                req.Headers.Add("anthropic-version", "2023-06-01");
                body = new JsonObject
                {
                    ["model"] = model, ["max_tokens"] = 4096, ["system"] = Instructions,
                    ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = text }),
                };
                break;
            default:
                req.RequestUri = new Uri((env ?? "https://api.openai.com") + "/v1/chat/completions");
                req.Headers.Add("Authorization", "Bearer " + key);
                body = new JsonObject
                {
                    ["model"] = model,
                    ["response_format"] = new JsonObject { ["type"] = "json_object" },
                    ["messages"] = new JsonArray(
                        new JsonObject { ["role"] = "system", ["content"] = Instructions },
                        new JsonObject { ["role"] = "user", ["content"] = text }),
                };
                break;
        }
        req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(req, ct);
        var json = await resp.Content.ReadAsStringAsync();
        GrammarChecker.EnsureSuccess(resp, json);
        return Parse(text, AnswerText(id, json));
    }

    /// <summary>The model's answer in each API's own reply; a refusal is told as such.</summary>
    static string AnswerText(string id, string json)
    {
        var root = JsonNode.Parse(json)!;
        string? answer = id switch
        {
            "gemini" => root["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.GetValue<string>(),
            "claude" => root["stop_reason"]?.GetValue<string>() == "refusal" ? null : root["content"]?[0]?["text"]?.GetValue<string>(),
            _ => root["choices"]?[0]?["message"]?["refusal"] is { } r && r.GetValue<string>() is { Length: > 0 }
                ? null : root["choices"]?[0]?["message"]?["content"]?.GetValue<string>(),
        };
        return answer ?? throw new InvalidOperationException(Loc.T("ШІ відмовився перевіряти цей текст."));
    }

    /// <summary>Changes are found in the text in order, each after the one before.</summary>
    internal static GrammarResult Parse(string text, string answer)
    {
        // Models sometimes wrap JSON in a ```json fence.
        int start = answer.IndexOf('{'), end = answer.LastIndexOf('}');
        var root = JsonNode.Parse(answer.Substring(start, end - start + 1))!;
        var issues = new List<GrammarIssue>();
        int from = 0;
        foreach (var c in root["changes"]?.AsArray() ?? new JsonArray())
        {
            var original = c?["original"]?.GetValue<string>() ?? "";
            if (original.Length == 0) continue;
            int at = text.IndexOf(original, from, StringComparison.Ordinal);
            if (at < 0) at = text.IndexOf(original, StringComparison.Ordinal);
            if (at < 0) continue;
            issues.Add(new GrammarIssue
            {
                Offset = at, Length = original.Length, Kind = "ai",
                Message = c?["explanation"]?.GetValue<string>() ?? "",
                Replacements = { c?["replacement"]?.GetValue<string>() ?? "" },
            });
            from = at + original.Length;
        }
        return new GrammarResult(issues, root["corrected"]?.GetValue<string>(), root["language"]?.GetValue<string>() ?? "");
    }
}
