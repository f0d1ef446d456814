/*
 * Covers the grammar tools: applying fixes with offset bookkeeping, the LanguageTool client and
 * the three AI providers against FakeServer, found through the WELBEVIO_LANGUAGETOOL_URL and
 * WELBEVIO_AI_URL variables, encrypted key storage, and the grammar window's limit, retry and fix
 * flow.
 */
using System.Text.Json;

namespace WelbeVio.Tests;

public class GrammarTests
{
    /// <summary>
    /// Builds an issue over a span with its suggested replacements; passing none gives an issue
    /// with no fix to apply.
    /// </summary>
    static GrammarIssue Issue(int offset, int length, params string[] reps) => new() { Offset = offset, Length = length, Replacements = reps.ToList() };

    [Fact]
    public void ApplyFixesOneIssueAndShiftsTheLaterOnes()
    {
        var issues = new List<GrammarIssue> { Issue(0, 3, "The"), Issue(4, 4, "cat"), Issue(9, 2, "is") };
        // Fixing issue 1 turns "caat" (4 chars) into "cat" (3), removes that issue and moves the
        // later one from 9 to 8; the earlier issue is untouched.
        var text = GrammarChecker.Apply("Teh caat si here", issues, 1, "cat");
        Assert.Equal("Teh cat si here", text);
        Assert.Equal(new[] { 0, 8 }, issues.Select(i => i.Offset));

        var rest = new List<GrammarIssue> { Issue(0, 3, "The"), Issue(4, 4, "cat"), Issue(9, 2), Issue(12, 4, "there") };
        // Every issue with a replacement takes its first one; "si" has none, so it stays, shifted
        // by -1 from the shortened "caat", while the longer "there" after it leaves it alone.
        Assert.Equal("The cat si there", GrammarChecker.ApplyAll("Teh caat si here", rest));
        var left = Assert.Single(rest);
        Assert.Equal((8, 2), (left.Offset, left.Length));
    }

    [Fact]
    public async Task LanguageToolAnswerIsParsedAndLimitIsTold()
    {
        string reply = """
            {"language":{"code":"uk-UA","detectedLanguage":{"code":"uk-UA"}},"matches":[
             {"message":"Можлива помилка","offset":7,"length":5,"replacements":[{"value":"тебе"},{"value":"себе"}],"rule":{"issueType":"misspelling"}}]}
            """;
        int status = 200;
        using var server = new FakeServer((path, body) => path == "/v2/check" ? (status, reply) : (404, ""));
        Environment.SetEnvironmentVariable("WELBEVIO_LANGUAGETOOL_URL", server.Url);

        // Offset, length, issueType and the replacement values come straight from the match, the
        // detected language is reported, and the request body carries the language code.
        var r = await GrammarChecker.CheckAsync("Привіт тбебе", "auto", CancellationToken.None);
        var i = Assert.Single(r.Issues);
        Assert.Equal((7, 5, "misspelling", "тебе"), (i.Offset, i.Length, i.Kind, i.Replacements[0]));
        Assert.Equal("uk-UA", r.Language);
        Assert.Contains("language=auto", server.Requests[0].Body);

        // A 429 reply becomes GrammarLimitException, while 503 surfaces as HttpRequestException
        // carrying that status.
        status = 429;
        await Assert.ThrowsAsync<GrammarLimitException>(() => GrammarChecker.CheckAsync("x", "uk-UA", CancellationToken.None));
        status = 503;
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => GrammarChecker.CheckAsync("x", "uk-UA", CancellationToken.None));
        Assert.Equal(System.Net.HttpStatusCode.ServiceUnavailable, ex.StatusCode);
    }

    [Theory]
    [InlineData("gemini", "/v1beta/models/m1:generateContent", "x-goog-api-key")]
    [InlineData("claude", "/v1/messages", "x-api-key")]
    [InlineData("openai", "/v1/chat/completions", "Authorization")]
    public async Task EachAiProviderIsAskedInItsFormatAndItsAnswerMapped(string provider, string path, string keyHeader)
    {
        var answer = JsonSerializer.Serialize(new
        {
            language = "uk", corrected = "як у тебе справи",
            changes = new[] { new { original = "в", replacement = "у", explanation = "милозвучність" }, new { original = "справі", replacement = "справи", explanation = "відмінок" } },
        });
        // Each provider wraps the same answer in its own envelope; Gemini's text is fenced as a
        // json code block, so parsing has to get past the fence.
        string Reply() => provider switch
        {
            "gemini" => JsonSerializer.Serialize(new { candidates = new[] { new { content = new { parts = new[] { new { text = "```json\n" + answer + "\n```" } } } } } }),
            "claude" => JsonSerializer.Serialize(new { content = new[] { new { type = "text", text = answer } }, stop_reason = "end_turn" }),
            _ => JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = answer, refusal = (string?)null } } } }),
        };
        using var server = new FakeServer((p, body) => p == path ? (200, Reply()) : (404, "{}"));
        Environment.SetEnvironmentVariable("WELBEVIO_AI_URL", server.Url);

        var r = await GrammarAi.CheckAsync("як в тебе справі", provider, "KEY1", "m1");
        Assert.Equal("як у тебе справи", r.Corrected);
        // Changes are placed by finding each original in the text: "в" at 3 with length 1 and
        // "справі" at 10 with length 6.
        Assert.Equal(new[] { (3, 1, "у"), (10, 6, "справи") }, r.Issues.Select(i => (i.Offset, i.Length, i.Replacements[0])));
        Assert.All(r.Issues, i => Assert.Equal("ai", i.Kind));
        Assert.Contains("KEY1", server.Requests[0].Headers[keyHeader]);
        Assert.Contains("як в тебе справі", System.Text.RegularExpressions.Regex.Unescape(server.Requests[0].Body));
    }

    [Fact]
    public async Task AiRefusalAndMissingKeyAreTold()
    {
        using var server = new FakeServer((p, body) => (200, """{"content":[],"stop_reason":"refusal"}"""));
        Environment.SetEnvironmentVariable("WELBEVIO_AI_URL", server.Url);
        // A stop_reason of refusal becomes an InvalidOperationException with the user-facing
        // message instead of an empty result.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => GrammarAi.CheckAsync("текст", "claude", "k", "m"));
        Assert.Equal("ШІ відмовився перевіряти цей текст.", ex.Message);

        var s = new AppSettings { GrammarAiProvider = "claude" };
        // A provider chosen without a stored key also fails with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => GrammarAi.CheckAsync("текст", s, CancellationToken.None));
    }

    [Fact]
    public void AiKeysAreStoredEncryptedAndReadBack()
    {
        var s = new AppSettings { GrammarAiProvider = "openai" };
        Assert.False(GrammarAi.HasKey(s));
        // The key is trimmed and stored in a form that does not contain it; an empty key removes
        // it, and a provider with none reads back as "".
        GrammarAi.SetKey(s, "openai", " sk-secret ");
        Assert.DoesNotContain("sk-secret", s.GrammarAiKeys["openai"]);
        Assert.Equal("sk-secret", GrammarAi.GetKey(s, "openai"));
        Assert.True(GrammarAi.HasKey(s));
        Assert.Equal("", GrammarAi.GetKey(s, "gemini"));
        GrammarAi.SetKey(s, "openai", "");
        Assert.False(GrammarAi.HasKey(s));
    }

    [Fact]
    public void GrammarFormTellsTheLimitThenChecksAgainAndAppliesAFix()
    {
        int code = 429;
        // code is captured by the handler, so changing it later changes the next reply without
        // restarting the server.
        using var server = new FakeServer((p, body) => (code, code != 200 ? "{}" : """
            {"language":{"code":"en-US"},"matches":[{"message":"Spelling","offset":5,"length":4,"replacements":[{"value":"test"}],"rule":{"issueType":"misspelling"}}]}
            """));
        Environment.SetEnvironmentVariable("WELBEVIO_LANGUAGETOOL_URL", server.Url);
        Ui.Run(() =>
        {
            using var form = new GrammarForm("This tset", new AppSettings());
            form.Show();
            var status = Ui.All(form).OfType<Label>().First(l => l.Text.StartsWith("Перевіряю") || l.Text.StartsWith("Забагато"));
            void WaitFor(string text) => Ui.Until(() => status.Text.StartsWith(text));
            // The first check on opening hits the 429 reply, and the status label reports the
            // limit instead of errors.
            WaitFor("Забагато");
            Assert.StartsWith("Забагато перевірок за хвилину", status.Text);

            code = 200;
            Ui.All(form).OfType<Button>().Single(b => b.Text == "Перевірити ще раз").PerformClick();
            WaitFor("en-US");
            Assert.Equal("en-US · Знайдено помилок: 1", status.Text);
            var box = Ui.All(form).OfType<RichTextBox>().Single();
            // Character 6 lies inside the flagged span 5..9 ("tset"), so its background differs
            // from the plain card colour.
            box.Select(6, 1);
            Assert.NotEqual(Theme.Card.ToArgb(), box.SelectionBackColor.ToArgb());
            // Each replacement is a button labelled with its text; clicking it rewrites Result
            // and, with no issues left, the status reports all done.
            Ui.All(form).OfType<Button>().Single(b => b.Text == "test").PerformClick();
            Assert.Equal("This test", form.Result);
            Assert.Equal("Усі помилки опрацьовано ✓", status.Text);
        });
    }
}
